/*
 * Runs the tests that depend on machine-wide state, namely the fixed server folder and a running
 * process named PalServer. They share an xUnit collection with parallelization disabled.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using PalworldSaveConverter.UI;
using static PalworldSaveConverter.Tests.TestApp;
using static PalworldSaveConverter.Tests.TestWorld;
using Converter = PalworldSaveConverter.Core.PalworldSaveConverter;

namespace PalworldSaveConverter.Tests;

[CollectionDefinition(nameof(MachineWideTests), DisableParallelization = true)]
public sealed class MachineWideCollection;

/// <summary>
/// Tests that start a PalServer process or write the server folder /opt/palserver, so that no
/// other test runs beside them.
/// </summary>
[Collection(nameof(MachineWideTests))]
public sealed class MachineWideTests
{
    private const string ServerRoot = "/opt/palserver";

    [AvaloniaFact]
    public void Detect_FindsTheNewestWorldUnderTheServerSaveRoot()
    {
        // A real server installed here is left alone.
        if (Directory.Exists(ServerRoot)) return;
        // An empty remembered world makes the new main window look in the default location and log
        // that nothing was found.
        RememberWorld(string.Empty);
        var window = new MainWindow();
        Assert.Contains("No default PalServer world folder was found.", Log(window));

        using var world = new TestWorld(ServerRoot);
        File.WriteAllBytes(Path.Combine(world.WorldPath, "Level.sav"), []);
        File.WriteAllBytes(world.PlayerPath(NewId), []);
        var saveRoot = Path.GetDirectoryName(world.WorldPath)!;
        // Decoys sit beside the world: a newer folder named with an underscore and an older folder
        // both hold Level.sav, and the newest folder holds none. Detection must still pick the
        // world itself.
        foreach (var other in new[] { "_ABCDEF0123456789ABCDEF0123456789", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF" })
        {
            Directory.CreateDirectory(Path.Combine(saveRoot, other));
            File.WriteAllBytes(Path.Combine(saveRoot, other, "Level.sav"), []);
            Directory.SetLastWriteTimeUtc(Path.Combine(saveRoot, other), other.StartsWith('_') ? DateTime.UtcNow.AddDays(1) : DateTime.UtcNow.AddDays(-1));
        }
        Directory.CreateDirectory(Path.Combine(saveRoot, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE"));
        Directory.SetLastWriteTimeUtc(Path.Combine(saveRoot, "EEEEEEEEEEEEEEEEEEEEEEEEEEEEEEEE"), DateTime.UtcNow.AddDays(1));

        Click(window, "Detect");

        Assert.Contains("Detected world: " + world.WorldPath, Log(window));
        Assert.Equal(world.WorldPath, File.ReadAllText(RememberedWorldPath));
        // The world's only player save, NewId, becomes the selection in the player list.
        Assert.Equal(NewId, window.GetLogicalDescendants().OfType<ComboBox>().Single().SelectedItem);
    }

    [Fact]
    public void ConvertHostToDedicated_PalServerRunning_ThrowsBeforeWriting()
    {
        using var world = new TestWorld();
        WriteSave(world.PlayerPath(HostId), Text("host"));
        WriteSave(world.PlayerPath(NewId), Text("new"));
        WriteSave(Path.Combine(world.WorldPath, "Level.sav"), Text("level"));
        var server = Path.Combine(world.Root, "PalServer");
        // A copy of sleep named PalServer gives a process with that name that lasts 60 seconds.
        File.Copy("/bin/sleep", server);
        var before = world.Files();
        using var process = Process.Start(server, "60");
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() => new Converter().ConvertHostToDedicated(world.WorldPath, HostId, NewId));
            Assert.EndsWith("Running process: PalServer", error.Message);
            Assert.Equal(before, world.Files());
        }
        finally
        {
            // Killing the process and waiting for it ensures no PalServer process outlives the
            // test.
            process.Kill();
            process.WaitForExit();
        }
    }
}
