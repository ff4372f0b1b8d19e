using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using PalworldSaveConverter.UI;

[assembly: AvaloniaTestApplication(typeof(PalworldSaveConverter.Tests.TestApp))]

namespace PalworldSaveConverter.Tests;

public static class TestApp
{
    /// <summary>
    /// The app's own App on the headless platform, with the app-data folder (where the main window
    /// remembers the world) in a temp folder, and the folder picker answered by FolderPicker.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("palworld-config-").FullName);
        return AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With(DispatchProxy.Create<IStorageProviderFactory, FolderPicker>());
    }

    public static string RememberedWorldPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PalworldSaveConverter", "world-path.txt");

    public static void RememberWorld(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RememberedWorldPath)!);
        File.WriteAllText(RememberedWorldPath, path);
    }

    public static void Click(Window window, string button)
    {
        window.GetLogicalDescendants().OfType<Button>().Single(candidate => candidate.Content as string == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static string Log(Window window) =>
        window.GetLogicalDescendants().OfType<TextBox>().Single(textBox => textBox.IsReadOnly).Text ?? string.Empty;
}

/// <summary>
/// Stands in for the desktop's folder picker, which the headless platform lacks: it is the storage
/// provider factory, the provider and the picked folder, and picks PickedFolder.
/// </summary>
public class FolderPicker : DispatchProxy
{
    public static string PickedFolder { get; set; } = string.Empty;

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => targetMethod!.Name switch
    {
        "CreateProvider" => Create<IStorageProvider, FolderPicker>(),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder, FolderPicker>()]),
        "get_Path" => new Uri(PickedFolder),
        _ => throw new NotSupportedException(targetMethod.Name)
    };
}
