/*
 * Tests the server settings window against a temporary config folder that holds a defaults file
 * and a live PalWorldSettings.ini. xUnit builds a fresh instance for each test, so each test gets
 * its own world from the constructor and disposes it. Editors are found by the label text of their
 * grid row. The live line uses escaped quotes and backslashes and a key missing from the defaults,
 * which lets the tests check unescaping on load, re-escaping on save, keys kept from either file
 * and the lines around OptionSettings.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PalworldSaveConverter.UI;
using static PalworldSaveConverter.Tests.TestApp;

namespace PalworldSaveConverter.Tests;

public sealed class SettingsWindowTests : IDisposable
{
    private const string Defaults = """
        ; default server settings
        [/Script/Pal.PalGameWorldSettings]
        OptionSettings=(Difficulty=None,DayTimeSpeedRate=1.000000,ServerName="Default Palworld Server",bEnableFastTravel=True,DeathPenalty=All,LogFormatType=Text,RandomizerType=None,CrossplayPlatforms=(Steam,Xbox,PS5,Mac))
        """;

    private readonly TestWorld _world = new();

    public SettingsWindowTests()
    {
        // In the live OptionSettings, ServerName has escaped quotes, AdminPassword ends in an
        // escaped backslash, and ExtraKey is absent from the defaults.
        _world.WriteSettings(Defaults, "[/Script/Pal.PalGameWorldSettings]\nOptionSettings=(ServerName=\"Live \\\"Server\\\"\",AdminPassword=\"pass\\\\\",bEnableFastTravel=False,DeathPenalty=Item,ExtraKey=\"x\")\n[Other]\nKeep=1\n");
    }

    private string LivePath => Path.Combine(_world.ConfigPath, "PalWorldSettings.ini");

    [AvaloniaFact]
    public void EditServerSettings_OpensOneTabACategoryWithLiveValues() => WithSettingsDialog(settings =>
    {
        Assert.Equal(["Features", "Game balance", "Performance", "Server management"], settings.GetLogicalDescendants().OfType<TabItem>().Select(tab => tab.Header));
        Assert.Equal("Live \"Server\"", Editor<TextBox>(settings, "ServerName").Text);
        Assert.Equal("pass\\", Editor<TextBox>(settings, "AdminPassword").Text);
        Assert.False(Editor<CheckBox>(settings, "bEnableFastTravel").IsChecked);
        Assert.Equal("Item", Editor<ComboBox>(settings, "DeathPenalty").SelectedItem);
        Assert.True(Editor<TextBox>(settings, "CrossplayPlatforms").AcceptsReturn);
        // DayTimeSpeedRate is missing from the live line, so its editor shows the value from the
        // defaults.
        Assert.Equal("1.000000", Editor<TextBox>(settings, "DayTimeSpeedRate").Text);
    });

    [AvaloniaFact]
    public void SaveSettings_RewritesTheOptionSettingsLine()
    {
        var settings = new ServerSettingsWindow(_world.WorldPath);
        var before = File.ReadAllText(LivePath);
        Editor<TextBox>(settings, "ServerName").Text = "My, \"Server\"";
        Editor<CheckBox>(settings, "bEnableFastTravel").IsChecked = true;
        Editor<ComboBox>(settings, "LogFormatType").SelectedItem = "Json";

        Click(settings, "Save Settings");

        var lines = File.ReadAllLines(LivePath);
        // Only the OptionSettings line may change, while the header and the Other section stay as
        // they were.
        Assert.Equal(["[/Script/Pal.PalGameWorldSettings]", "[Other]", "Keep=1"], lines.Where((_, index) => index != 1));
        var options = lines[1];
        // The expected text includes keys found only in the defaults, such as Difficulty, and
        // ExtraKey found only in the live file. The comma inside the quoted name must not split
        // that value.
        foreach (var pair in new[] { "OptionSettings=(Difficulty=None,", "ServerName=\"My, \\\"Server\\\"\"", "AdminPassword=\"pass\\\\\"", ",bEnableFastTravel=True,", ",DeathPenalty=Item,", ",LogFormatType=Json,", ",RandomizerType=None,", "CrossplayPlatforms=(Steam,Xbox,PS5,Mac)", ",ExtraKey=\"x\"," })
            Assert.Contains(pair, options);
        var status = settings.GetLogicalDescendants().OfType<TextBlock>().Single(block => block.Text?.StartsWith("Saved. Backup created: ") == true).Text!;
        // The backup path is cut from the status text and must hold the file exactly as it was
        // before saving.
        Assert.Equal(before, File.ReadAllText(status["Saved. Backup created: ".Length..]));
    }

    [AvaloniaFact]
    public void SaveSettings_WithoutLiveFile_SeedsItFromTheDefaults()
    {
        File.Delete(LivePath);
        var settings = new ServerSettingsWindow(_world.WorldPath);

        Click(settings, "Save Settings");

        var lines = File.ReadAllLines(LivePath);
        // With no live file, saving copies the defaults' comment and header and builds the
        // OptionSettings line from the defaults, giving three lines in all.
        Assert.Equal(["; default server settings", "[/Script/Pal.PalGameWorldSettings]"], lines[..2]);
        Assert.Contains("ServerName=\"Default Palworld Server\",bEnableFastTravel=True,DeathPenalty=All,", lines[2]);
        Assert.Equal(3, lines.Length);
    }

    [AvaloniaFact]
    public void LoadDefaults_RerendersEditorsWithoutWriting()
    {
        var settings = new ServerSettingsWindow(_world.WorldPath);
        var before = File.ReadAllText(LivePath);

        Click(settings, "Load Defaults");

        Assert.Equal("Default Palworld Server", Editor<TextBox>(settings, "ServerName").Text);
        Assert.True(Editor<CheckBox>(settings, "bEnableFastTravel").IsChecked);
        Assert.Equal("All", Editor<ComboBox>(settings, "DeathPenalty").SelectedItem);
        Assert.Equal(before, File.ReadAllText(LivePath));
    }

    [AvaloniaFact]
    public void Close_ClosesTheSettingsWindow() => WithSettingsDialog(settings =>
    {
        Click(settings, "Close");

        Assert.False(settings.IsVisible);
    });

    public void Dispose() => _world.Dispose();

    /// <summary>
    /// Opens the settings window as a person does, from the main window on the world. The main
    /// window awaits the dialog and the test waits for that, so the dialog is closed at the end.
    /// </summary>
    private void WithSettingsDialog(Action<Window> test)
    {
        RememberWorld(_world.WorldPath);
        var main = new MainWindow();
        main.Show();
        Click(main, "Edit Server Settings");
        // The dialog must be the main window's only owned window.
        var settings = Assert.IsType<ServerSettingsWindow>(main.OwnedWindows.Single());
        try
        {
            test(settings);
        }
        finally
        {
            settings.Close();
        }
    }

    /// <summary>
    /// A row is a Grid whose StackPanel holds the key's label, and the editor is taken to be the
    /// row's second child.
    /// </summary>
    private static T Editor<T>(Window window, string key) where T : Control =>
        Assert.IsType<T>(window.GetLogicalDescendants().OfType<Grid>()
            .First(row => row.Children.OfType<StackPanel>().Any(labels => labels.Children.OfType<TextBlock>().Any(label => label.Text == key)))
            .Children[1]);
}
