/*
 * Drives the main window headlessly against a temporary server folder: each test writes empty
 * player saves, sets the remembered world through RememberWorld, builds MainWindow, then checks
 * its log, text boxes and player combo box.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PalworldSaveConverter.UI;
using static PalworldSaveConverter.Tests.TestApp;
using static PalworldSaveConverter.Tests.TestWorld;

namespace PalworldSaveConverter.Tests;

public sealed class WindowTests
{
    [AvaloniaFact]
    public void MainWindow_Start_LoadsRememberedWorldAndPreselectsThePlayer()
    {
        using var world = new TestWorld();
        File.WriteAllBytes(world.PlayerPath(HostId), []);
        File.WriteAllBytes(world.PlayerPath(NewId), []);
        // The remembered value ends in a newline, yet the asserts below expect the bare path in
        // the log and the first text box.
        RememberWorld(world.WorldPath + "\n");

        var window = new MainWindow();

        Assert.Contains("Loaded saved world folder: " + world.WorldPath, Log(window));
        var boxes = window.GetLogicalDescendants().OfType<TextBox>().ToArray();
        Assert.Equal([world.WorldPath, HostId, NewId], boxes[..3].Select(box => box.Text));
        var players = window.GetLogicalDescendants().OfType<ComboBox>().Single();
        Assert.Equal([HostId, NewId], players.Items);
        // NewId is expected selected even though HostId comes first in the items.
        Assert.Equal(NewId, players.SelectedItem);
    }

    [AvaloniaFact]
    public void MainWindow_Browse_SetsRemembersAndListsTheWorld()
    {
        using var world = new TestWorld();
        File.WriteAllBytes(world.PlayerPath(NewId), []);
        // A blank remembered value, so a path in the remembered file afterwards can only come from
        // the Browse click.
        RememberWorld(string.Empty);
        var window = new MainWindow();
        FolderPicker.PickedFolder = world.WorldPath;

        Click(window, "Browse");

        Assert.Equal(world.WorldPath, File.ReadAllText(RememberedWorldPath));
        Assert.Contains("Found player: " + NewId, Log(window));
        Assert.Equal(NewId, window.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem);
    }
}
