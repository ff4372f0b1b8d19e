/*
 * Drives the converter end to end on temporary worlds built by TestWorld. The tests cover moving
 * the host's saves and references to a new ID for zlib-wrapped and Oodle-wrapped saves, and
 * rejecting bad input before any file changes. They also cover listing player IDs and setting
 * DedicatedServerName in GameUserSettings.ini. GvasGuidPatcher is also run directly on payloads
 * from Gvas to check its swap counts and its failures on cut or mislabelled data.
 */
using PalworldSaveConverter.Core;
using static PalworldSaveConverter.Tests.TestWorld;
using Converter = PalworldSaveConverter.Core.PalworldSaveConverter;

namespace PalworldSaveConverter.Tests;

public sealed class ConverterTests
{
    private static readonly byte[] HostGuid = GuidCodec.ToUnrealGuidBytes(HostId);
    private static readonly byte[] NewGuid = GuidCodec.ToUnrealGuidBytes(NewId);
    /// <summary>
    /// These are the dashed uppercase text forms of the two IDs, and the first test expects them to
    /// be swapped along with the binary GUIDs.
    /// </summary>
    private static readonly byte[] HostText = Text("00000000-0000-0000-0000-000000000001");
    private static readonly byte[] NewText = Text("1234ABCD-5678-EF00-0000-0000000000AA");

    [Theory]
    [InlineData("PlZ1")]
    [InlineData("PlZ2")]
    public void ConvertHostToDedicated_ZlibSaves_MovesTheHostToTheNewPlayer(string magic)
    {
        using var world = new TestWorld();
        // After conversion, the new player's save holds this host content with the GUID and text
        // replaced, and the host's _dps save reappears under the new ID.
        WriteSave(world.PlayerPath(HostId), [.. Text("host"), .. HostGuid, .. HostText], magic);
        WriteSave(world.PlayerPath(NewId), Text("fresh character"), magic);
        WriteSave(Path.Combine(world.WorldPath, "Players", HostId + "_dps.sav"), [.. HostGuid, .. Text("pals")], magic);
        // Level.sav holds both IDs, so it must come out swapped both ways, with host to new and
        // new to host.
        WriteSave(Path.Combine(world.WorldPath, "Level.sav"), [.. HostGuid, .. NewGuid, .. HostText, .. NewText], magic);
        WriteSave(Path.Combine(world.WorldPath, "LevelMeta.sav"), Text("meta"), magic);

        // The IDs are passed in lowercase, and the new one with dashes, so matching the expected
        // payloads also shows that the IDs are normalised first.
        var result = new Converter().ConvertHostToDedicated(world.WorldPath, HostId.ToLowerInvariant(), "1234abcd-5678-ef00-0000-0000000000aa");

        Assert.Equal([.. Text("host"), .. NewGuid, .. NewText], SavFile.Read(world.PlayerPath(NewId)).GvasPayload);
        Assert.Equal([.. NewGuid, .. Text("pals")], SavFile.Read(Path.Combine(world.WorldPath, "Players", NewId + "_dps.sav")).GvasPayload);
        var level = SavFile.Read(Path.Combine(world.WorldPath, "Level.sav"));
        // The save type follows the magic that was written: 0x32 for PlZ2 and 0x31 for PlZ1.
        Assert.Equal(magic == "PlZ2" ? 0x32 : 0x31, level.SaveType);
        Assert.Equal([.. NewGuid, .. HostGuid, .. NewText, .. HostText], level.GvasPayload);
        Assert.Contains("LevelMeta.sav: no player GUID references found.", result.Messages);
        Assert.Contains("Level.sav: old->new 1/1, new->old 1/1.", result.Messages);
        Assert.Equal(3, result.ChangedFiles.Count);
        Assert.Contains("Backup created: " + result.BackupPath, result.Messages);
        // Backups go in a folder beside the world folder, and the backed-up Level.sav still holds
        // the unswapped payload.
        Assert.Equal(Path.Combine(Path.GetDirectoryName(world.WorldPath)!, "_PalworldSaveConverterBackups"), Path.GetDirectoryName(result.BackupPath));
        Assert.Equal([.. HostGuid, .. NewGuid, .. HostText, .. NewText], SavFile.Read(Path.Combine(result.BackupPath, "Level.sav")).GvasPayload);
    }

    /// <summary>
    /// The first three cases fail on the new ID: it is empty, holds a non-hex G, or is dashed text
    /// equal to HostText, which is still rejected. The last two name an ID with no player save.
    /// </summary>
    [Theory]
    [InlineData(HostId, "", typeof(ArgumentException))]
    [InlineData(HostId, "0000000000000000000000000000000G", typeof(ArgumentException))]
    [InlineData(HostId, "00000000-0000-0000-0000-000000000001", typeof(ArgumentException))]
    [InlineData(HostId, "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB", typeof(FileNotFoundException))]
    [InlineData("BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB", NewId, typeof(FileNotFoundException))]
    public void ConvertHostToDedicated_BadInput_ThrowsBeforeWriting(string oldId, string newId, Type error)
    {
        using var world = new TestWorld();
        WriteSave(world.PlayerPath(HostId), HostGuid);
        WriteSave(world.PlayerPath(NewId), NewGuid);
        WriteSave(Path.Combine(world.WorldPath, "Level.sav"), HostGuid);
        // This snapshot is compared after the throw to show that the world's files were left
        // exactly as they were.
        var before = world.Files();

        Assert.Throws(error, () => new Converter().ConvertHostToDedicated(world.WorldPath, oldId, newId));

        Assert.Equal(before, world.Files());
    }

    [Fact]
    public void ConvertHostToDedicated_WorldWithoutLevelSave_Throws()
    {
        using var world = new TestWorld();
        WriteSave(world.PlayerPath(HostId), HostGuid);
        WriteSave(world.PlayerPath(NewId), NewGuid);

        var error = Assert.Throws<FileNotFoundException>(() => new Converter().ConvertHostToDedicated(world.WorldPath, HostId, NewId));
        Assert.Equal("World folder must contain Level.sav.", error.Message);
    }

    [Fact]
    public void ConvertHostToDedicated_OodleSaves_PatchesLevelReferences()
    {
        using var world = new TestWorld();
        WriteSave(world.PlayerPath(HostId), [.. HostGuid, .. HostText], "PlM1");
        WriteSave(world.PlayerPath(NewId), Text("fresh"), "PlM1");
        var levelPath = Path.Combine(world.WorldPath, "Level.sav");
        // An Oodle-wrapped Level.sav with a structured world goes through the GVAS walker, whose
        // counts show in the message, and the PlM1 wrapper is kept on write.
        WriteSave(levelPath, Gvas.World(HostId, NewId), "PlM1");

        var result = new Converter().ConvertHostToDedicated(world.WorldPath, HostId, NewId, createBackup: false);

        Assert.Contains("Level.sav: patched Palworld 1.0 player and guild references (4 old->new, 3 new->old).", result.Messages);
        var level = SavFile.Read(levelPath);
        Assert.Equal(SavWrapper.PlM1, level.Wrapper);
        Assert.Equal(Gvas.World(NewId, HostId), level.GvasPayload);
        Assert.Equal([.. NewGuid, .. NewText], SavFile.Read(world.PlayerPath(NewId)).GvasPayload);
    }

    [Fact]
    public void ConvertHostToDedicated_OodleLevelWithoutReferences_LeavesLevelAsItWas()
    {
        using var world = new TestWorld();
        WriteSave(world.PlayerPath(HostId), HostGuid, "PlM1");
        WriteSave(world.PlayerPath(NewId), NewGuid, "PlM1");
        var levelPath = Path.Combine(world.WorldPath, "Level.sav");
        // OwnerPlayerUId holds the host but is not a patched position, so zero swaps leave the
        // file byte-for-byte unchanged and out of ChangedFiles.
        WriteSave(levelPath, Gvas.Level(Gvas.StructGuid("OwnerPlayerUId", HostId)), "PlM1");
        var before = File.ReadAllBytes(levelPath);

        var result = new Converter().ConvertHostToDedicated(world.WorldPath, HostId, NewId, createBackup: false);

        Assert.Contains("Level.sav: no structured player or guild GUID references found.", result.Messages);
        Assert.DoesNotContain(levelPath, result.ChangedFiles);
        Assert.Equal(before, File.ReadAllBytes(levelPath));
    }

    [Fact]
    public void GvasGuidPatcher_SwapsOnlyPlayerAndGuildReferences()
    {
        var patched = GvasGuidPatcher.Patch(Gvas.World(HostId, NewId), HostId, NewId);

        Assert.Equal(Gvas.World(NewId, HostId), patched.Payload);
        // There are 4 old-to-new swaps: the host's character PlayerUId, guild handle, guild admin
        // and guild player. There are 3 the other way: the new player's character, handle and
        // guild player.
        Assert.Equal(4, patched.OldToNew);
        Assert.Equal(3, patched.NewToOld);
    }

    [Fact]
    public void GvasGuidPatcher_CutPayload_ThrowsInvalidData()
    {
        var payload = Gvas.World(HostId, NewId);

        // Half a payload runs out inside a value, and a PlZ1 magic in place of GVAS fails the
        // header check.
        Assert.Throws<InvalidDataException>(() => GvasGuidPatcher.Patch(payload[..(payload.Length / 2)], HostId, NewId));
        Assert.Throws<InvalidDataException>(() => GvasGuidPatcher.Patch([.. "PlZ1"u8, .. payload[4..]], HostId, NewId));
    }

    [Fact]
    public void GetPlayerIds_ListsNormalizedPlayerSavesWithoutContainers()
    {
        using var world = new TestWorld();
        foreach (var name in new[] { "ffffffffffffffffffffffffffffffff", HostId, HostId + "_dps" })
            File.WriteAllBytes(world.PlayerPath(name), []);

        // The lowercase file name comes back uppercase, and the _dps container is not listed.
        Assert.Equal(new[] { HostId, "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF" }, Converter.GetPlayerIds(world.WorldPath));
    }

    /// <summary>
    /// A present key is replaced and keeps its indentation, a missing key goes right under its
    /// section header, and a missing section is appended after a blank line; each result ends with
    /// a newline.
    /// </summary>
    [Theory]
    [InlineData("[/Script/Pal.PalGameLocalSettings]\n  DedicatedServerName=OLD\nOther=1", "[/Script/Pal.PalGameLocalSettings]\n  DedicatedServerName=0123456789ABCDEF0123456789ABCDEF\nOther=1")]
    [InlineData("[/Script/Pal.PalGameLocalSettings]\nOther=1", "[/Script/Pal.PalGameLocalSettings]\nDedicatedServerName=0123456789ABCDEF0123456789ABCDEF\nOther=1")]
    [InlineData("[Other]\nA=1", "[Other]\nA=1\n\n[/Script/Pal.PalGameLocalSettings]\nDedicatedServerName=0123456789ABCDEF0123456789ABCDEF")]
    public void UpdateServerSettingsForWorld_SetsDedicatedServerName(string before, string after)
    {
        using var world = new TestWorld();
        File.WriteAllBytes(Path.Combine(world.WorldPath, "Level.sav"), []);
        var settingsPath = Path.Combine(world.ConfigPath, "GameUserSettings.ini");
        File.WriteAllText(settingsPath, before);

        var result = new Converter().UpdateServerSettingsForWorld(world.WorldPath);

        Assert.Equal(after + "\n", File.ReadAllText(settingsPath));
        Assert.Equal(before, File.ReadAllText(result.BackupPath!));
        Assert.Equal(WorldId, result.WorldId);
    }
}
