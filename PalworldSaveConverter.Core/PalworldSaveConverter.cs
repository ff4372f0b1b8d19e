/*
 * Converts a Palworld world save made by a co-op host so that a dedicated-server account owns the
 * host's character, and points the dedicated server's GameUserSettings.ini at a chosen world
 * folder. ConvertHostToDedicated first checks the paths and reads every affected save, then makes
 * sure no PalServer process is running and backs up the whole world folder. It then rewrites the
 * old player's save and container files under the new ID, and swaps the two IDs in Level.sav and
 * any metadata saves. The GUID and text replacements run on the decompressed payload that SavFile
 * exposes, and each save is written back through the same wrapper. Changed paths and status
 * messages collect in shared lists that become the ConversionResult.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PalworldSaveConverter.Core;

public sealed class PalworldSaveConverter
{
    /// <summary>
    /// Default for the old player ID, exposed through DefaultOldPlayerId.
    /// </summary>
    private const string HostPlayerId = "00000000000000000000000000000001";
    private const string DedicatedServerNameKey = "DedicatedServerName";

    public ConversionResult ConvertHostToDedicated(
        string worldPath,
        string oldPlayerId,
        string newPlayerId,
        bool createBackup = true)
    {
        // Both IDs are normalized before they are compared, so two spellings of the same ID are
        // rejected as equal rather than producing a no-op conversion.
        worldPath = Path.GetFullPath(worldPath.Trim());
        oldPlayerId = GuidCodec.NormalizePlayerId(oldPlayerId);
        newPlayerId = GuidCodec.NormalizePlayerId(newPlayerId);

        if (oldPlayerId == newPlayerId)
        {
            throw new ArgumentException("Old and new player IDs must be different.");
        }

        ValidateWorldPath(worldPath);
        var playersPath = Path.Combine(worldPath, "Players");
        var oldPlayerPath = Path.Combine(playersPath, oldPlayerId + ".sav");
        var newPlayerPath = Path.Combine(playersPath, newPlayerId + ".sav");

        if (!File.Exists(oldPlayerPath))
        {
            throw new FileNotFoundException("Old co-op host player save was not found.", oldPlayerPath);
        }

        if (!File.Exists(newPlayerPath))
        {
            throw new FileNotFoundException("New dedicated-server player save was not found.", newPlayerPath);
        }

        // Every save that will be touched is read once here, so a format or decompression failure
        // throws before the backup or any write happens.
        EnsureSupportedSave(oldPlayerPath);
        EnsureSupportedSave(Path.Combine(worldPath, "Level.sav"));
        foreach (var containerPath in Directory.EnumerateFiles(playersPath, oldPlayerId + "_*.sav"))
        {
            EnsureSupportedSave(containerPath);
        }

        // The server check runs after validation but before the backup, so a running server stops
        // the conversion before anything is copied or written.
        EnsurePalServerIsStopped();
        var containerSwaps = EmptyContainerSwaps();
        var changedFiles = new List<string>();
        var messages = new List<string>();
        var backup = createBackup ? CreateBackup(worldPath) : string.Empty;
        if (createBackup)
        {
            messages.Add("Backup created: " + backup);
        }

        // The old player's content is written to the new player's file name, replacing the
        // dedicated account's save; the old file itself is left in place.
        ConvertPlayerFile(oldPlayerPath, newPlayerPath, oldPlayerId, newPlayerId, containerSwaps, changedFiles, messages);
        foreach (var containerPath in Directory.EnumerateFiles(playersPath, oldPlayerId + "_*.sav"))
        {
            // For a container named "<oldId>_abc.sav" the suffix is "_abc.sav", and the copy is
            // written as "<newId>_abc.sav".
            var suffix = Path.GetFileName(containerPath)[oldPlayerId.Length..];
            var newContainerPath = Path.Combine(playersPath, newPlayerId + suffix);
            ConvertPlayerFile(containerPath, newContainerPath, oldPlayerId, newPlayerId, EmptyContainerSwaps(), changedFiles, messages);
        }

        // Level.sav is required, so SwapWorldFile writes it even when no reference is found; the
        // metadata saves below are optional and are only written when something changed.
        SwapWorldFile(Path.Combine(worldPath, "Level.sav"), oldPlayerId, newPlayerId, containerSwaps, changedFiles, messages);
        foreach (var file in new[] { "LevelMeta.sav", "WorldOption.sav" })
        {
            var path = Path.Combine(worldPath, file);
            if (File.Exists(path))
            {
                SwapWorldFile(path, oldPlayerId, newPlayerId, EmptyContainerSwaps(), changedFiles, messages, required: false);
            }
        }

        messages.Add("Conversion complete. Start the server and join with the dedicated-server account to validate.");
        return new ConversionResult(backup, changedFiles, messages);
    }

    public static string GuessWorldPath()
    {
        // The first of these fixed install locations that exists is taken as the save root; later
        // ones are not searched.
        var savesRoot = new[]
        {
            @"C:\SteamCMD\steamapps\common\PalServer\Pal\Saved\SaveGames\0",
            "/home/steam/Steam/steamapps/common/PalServer/Pal/Saved/SaveGames/0",
            "/home/steam/steamcmd/steamapps/common/PalServer/Pal/Saved/SaveGames/0",
            "/opt/palserver/Pal/Saved/SaveGames/0"
        }.FirstOrDefault(Directory.Exists);
        if (savesRoot is null)
        {
            return string.Empty;
        }

        return Directory.EnumerateDirectories(savesRoot)
            .Where(path =>
            {
                var name = Path.GetFileName(path);
                // Only folders whose first 32 characters are hex digits and that hold a Level.sav
                // count as worlds; the backup folder this class creates starts with an underscore
                // and is excluded. The most recently written match wins.
                return name.Length >= 32 &&
                       name[..32].All(Uri.IsHexDigit) &&
                       !name.StartsWith("_", StringComparison.Ordinal) &&
                       File.Exists(Path.Combine(path, "Level.sav"));
            })
            .OrderByDescending(path => Directory.GetLastWriteTimeUtc(path))
            .FirstOrDefault() ?? string.Empty;
    }

    public static IReadOnlyList<string> GetPlayerIds(string worldPath)
    {
        var playersPath = Path.Combine(worldPath, "Players");
        if (!Directory.Exists(playersPath))
        {
            return [];
        }

        // File names containing an underscore are per-player container saves ("<id>_suffix"), so
        // only bare "<id>.sav" files yield IDs, returned normalized and sorted.
        return Directory.EnumerateFiles(playersPath, "*.sav")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => name is not null && !name.Contains('_'))
            .Select(name => GuidCodec.NormalizePlayerId(name!))
            .Order()
            .ToArray();
    }

    public ServerSettingsUpdateResult UpdateServerSettingsForWorld(string worldPath)
    {
        worldPath = Path.GetFullPath(worldPath.Trim());
        ValidateWorldPath(worldPath);
        EnsurePalServerIsStopped();

        // Trailing separators are trimmed first, otherwise GetFileName would return an empty
        // string for "…\WorldId\".
        var dedicatedWorldId = Path.GetFileName(worldPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(dedicatedWorldId) ||
            dedicatedWorldId.Length < 32 ||
            !dedicatedWorldId[..32].All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("The selected world folder name does not look like a Palworld world ID.");
        }
        // A folder named "abcdef…(32 hex)-extra" yields its first 32 characters in upper case;
        // anything after them is dropped.
        dedicatedWorldId = dedicatedWorldId[..32].ToUpperInvariant();

        var settingsPath = GetGameUserSettingsPath(worldPath);
        if (!File.Exists(settingsPath))
        {
            throw new FileNotFoundException("GameUserSettings.ini was not found. Start the dedicated server once so Palworld creates its config files.", settingsPath);
        }

        // The backup name has one-second resolution and File.Copy is called without overwrite, so
        // a second run within the same second throws before the settings are changed.
        var backupPath = settingsPath + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak";
        File.Copy(settingsPath, backupPath);
        var lines = File.ReadAllLines(settingsPath);
        var found = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();
            // Matching is case-insensitive and ignores leading whitespace; only the first matching
            // line is rewritten.
            if (!trimmed.StartsWith(DedicatedServerNameKey + "=", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keeps the original indentation: "  DedicatedServerName=old" becomes "
            // DedicatedServerName=<ID>".
            var indentation = line[..(line.Length - trimmed.Length)];
            lines[i] = indentation + DedicatedServerNameKey + "=" + dedicatedWorldId;
            found = true;
            break;
        }

        if (!found)
        {
            lines = InsertDedicatedServerName(lines, dedicatedWorldId);
        }

        File.WriteAllLines(settingsPath, lines);
        return new ServerSettingsUpdateResult(
            settingsPath,
            backupPath,
            dedicatedWorldId,
            [
                "Server settings backup created: " + backupPath,
                "Updated DedicatedServerName to " + dedicatedWorldId + ".",
                "Config file: " + settingsPath
            ]);
    }

    public static string DefaultOldPlayerId => HostPlayerId;

    /// <summary>
    /// The world folder must sit at Saved/SaveGames/0/&lt;WorldId&gt;; three parents up gives the
    /// Saved directory, whose Config subfolder holds the settings.
    /// </summary>
    private static string GetGameUserSettingsPath(string worldPath)
    {
        var worldDirectory = new DirectoryInfo(worldPath);
        var saveSlot = worldDirectory.Parent;
        var saveGames = saveSlot?.Parent;
        var saved = saveGames?.Parent;
        if (saveSlot is null ||
            saveGames is null ||
            saved is null ||
            !saveGames.Name.Equals("SaveGames", StringComparison.OrdinalIgnoreCase) ||
            !saveSlot.Name.Equals("0", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Select a world folder under Pal\\Saved\\SaveGames\\0\\<WorldId> so the app can find the matching server settings file.");
        }

        return Path.Combine(saved.FullName, "Config", GetConfigPlatformDirectory(saved.FullName), "GameUserSettings.ini");
    }

    /// <summary>
    /// Prefers the folder for the current OS, falls back to the other OS's folder if only that
    /// exists, and returns the preferred name when neither exists, so the caller's existence check
    /// reports the missing file.
    /// </summary>
    internal static string GetConfigPlatformDirectory(string savedDirectory)
    {
        var configDirectory = Path.Combine(savedDirectory, "Config");
        var preferred = OperatingSystem.IsWindows() ? "WindowsServer" : "LinuxServer";
        var fallback = OperatingSystem.IsWindows() ? "LinuxServer" : "WindowsServer";
        if (Directory.Exists(Path.Combine(configDirectory, preferred)))
        {
            return preferred;
        }
        return Directory.Exists(Path.Combine(configDirectory, fallback)) ? fallback : preferred;
    }

    /// <summary>
    /// The key is added directly after the first PalGameLocalSettings section header; without that
    /// header, the section and key are appended, with a blank line first when the file doesn't
    /// already end in one.
    /// </summary>
    private static string[] InsertDedicatedServerName(string[] lines, string worldId)
    {
        var updated = new List<string>(lines.Length + 2);
        var inserted = false;
        for (var i = 0; i < lines.Length; i++)
        {
            updated.Add(lines[i]);
            if (!inserted && lines[i].Trim().Equals("[/Script/Pal.PalGameLocalSettings]", StringComparison.OrdinalIgnoreCase))
            {
                updated.Add(DedicatedServerNameKey + "=" + worldId);
                inserted = true;
            }
        }

        if (!inserted)
        {
            if (updated.Count > 0 && !string.IsNullOrWhiteSpace(updated[^1]))
            {
                updated.Add(string.Empty);
            }
            updated.Add("[/Script/Pal.PalGameLocalSettings]");
            updated.Add(DedicatedServerNameKey + "=" + worldId);
        }

        return updated.ToArray();
    }

    /// <summary>
    /// Only the folder layout is checked here; the saves' contents are checked later by reading
    /// them.
    /// </summary>
    private static void ValidateWorldPath(string worldPath)
    {
        if (!Directory.Exists(worldPath))
        {
            throw new DirectoryNotFoundException(worldPath);
        }

        if (!File.Exists(Path.Combine(worldPath, "Level.sav")))
        {
            throw new FileNotFoundException("World folder must contain Level.sav.");
        }

        if (!Directory.Exists(Path.Combine(worldPath, "Players")))
        {
            throw new DirectoryNotFoundException("World folder must contain a Players folder.");
        }
    }

    /// <summary>
    /// A one-way replacement: a player file belongs to one player, so every occurrence of the old
    /// ID, both as Unreal GUID bytes and as dashed text, becomes the new ID.
    /// </summary>
    private static void ConvertPlayerFile(
        string sourcePath,
        string targetPath,
        string oldPlayerId,
        string newPlayerId,
        IReadOnlyDictionary<string, (byte[] Old, byte[] New)> containerSwaps,
        List<string> changedFiles,
        List<string> messages)
    {
        var oldGuid = GuidCodec.ToUnrealGuidBytes(oldPlayerId);
        var newGuid = GuidCodec.ToUnrealGuidBytes(newPlayerId);
        var sav = SavFile.Read(sourcePath);
        var payload = BytePattern.Replace(sav.GvasPayload, oldGuid, newGuid, out var binaryCount);

        var oldAscii = Encoding.ASCII.GetBytes(GuidCodec.ToDashed(oldPlayerId));
        var newAscii = Encoding.ASCII.GetBytes(GuidCodec.ToDashed(newPlayerId));
        payload = BytePattern.Replace(payload, oldAscii, newAscii, out var textCount);
        // The swaps are applied in place on the payload and run only one way.
        var containerCount = ReplaceContainerIds(payload, containerSwaps, bidirectional: false);

        sav.WithPayload(payload).Write(targetPath);
        changedFiles.Add(targetPath);
        // The message reports counts for the binary and text passes separately, because an ID may
        // appear in either form.
        messages.Add($"{Path.GetFileName(targetPath)}: replaced {binaryCount} binary, {textCount} text GUID, and {containerCount} player container references.");
    }

    private static void SwapWorldFile(
        string path,
        string oldPlayerId,
        string newPlayerId,
        IReadOnlyDictionary<string, (byte[] Old, byte[] New)> containerSwaps,
        List<string> changedFiles,
        List<string> messages,
        bool required = true)
    {
        if (!File.Exists(path))
        {
            if (required)
            {
                throw new FileNotFoundException("Required world save was not found.", path);
            }
            return;
        }

        var oldGuid = GuidCodec.ToUnrealGuidBytes(oldPlayerId);
        var newGuid = GuidCodec.ToUnrealGuidBytes(newPlayerId);
        var sav = SavFile.Read(path);
        var payload = sav.GvasPayload;

        // Level.sav in the PlM1 wrapper is patched structurally by GvasGuidPatcher, which reports
        // both directions; if it finds nothing the file is left unwritten and not listed as
        // changed.
        if (sav.Wrapper == SavWrapper.PlM1 && Path.GetFileName(path).Equals("Level.sav", StringComparison.OrdinalIgnoreCase))
        {
            var patched = GvasGuidPatcher.Patch(payload, oldPlayerId, newPlayerId);
            if (patched.OldToNew + patched.NewToOld == 0)
            {
                messages.Add("Level.sav: no structured player or guild GUID references found.");
                return;
            }

            sav.WithPayload(patched.Payload).Write(path);
            changedFiles.Add(path);
            messages.Add($"Level.sav: patched Palworld 1.0 player and guild references ({patched.OldToNew} old->new, {patched.NewToOld} new->old).");
            return;
        }

        // The copy keeps the static seed intact; the marker is rehashed until its bytes don't
        // appear in the payload, so restoring it cannot hit unrelated data.
        var marker = TemporaryBinaryMarker.ToArray();
        while (BytePattern.Count(payload, marker) > 0)
        {
            marker = SHA256.HashData(marker).AsSpan(0, oldGuid.Length).ToArray();
        }

        // Three passes swap the two IDs without one overwriting the other: with payload "…A…B…",
        // new→marker gives "…A…M…", old→new gives "…B…M…", and marker→old gives "…B…A…".
        payload = BytePattern.Replace(payload, newGuid, marker, out var toTemporaryCount);
        payload = BytePattern.Replace(payload, oldGuid, newGuid, out var toNewCount);
        payload = BytePattern.Replace(payload, marker, oldGuid, out var returnedCount);

        var oldAscii = Encoding.ASCII.GetBytes(GuidCodec.ToDashed(oldPlayerId));
        var newAscii = Encoding.ASCII.GetBytes(GuidCodec.ToDashed(newPlayerId));
        // The dashed text forms trade places the same way, through the marker, which the binary
        // pass has left absent from the payload.
        payload = BytePattern.Replace(payload, newAscii, marker, out var toTemporaryTextCount);
        payload = BytePattern.Replace(payload, oldAscii, newAscii, out var toNewTextCount);
        payload = BytePattern.Replace(payload, marker, oldAscii, out _);

        // Only optional files are skipped when nothing matched; a required file is written even
        // with zero replacements.
        if (toNewCount + toTemporaryCount + toNewTextCount + toTemporaryTextCount == 0 && !required)
        {
            messages.Add(Path.GetFileName(path) + ": no player GUID references found.");
            return;
        }

        sav.WithPayload(payload).Write(path);
        changedFiles.Add(path);
        messages.Add($"{Path.GetFileName(path)}: old->new {toNewCount}/{toNewTextCount}, new->old {returnedCount}/{toTemporaryTextCount}.");
    }

    /// <summary>
    /// An ordinal comparer, so keys must match exactly.
    /// </summary>
    private static IReadOnlyDictionary<string, (byte[] Old, byte[] New)> EmptyContainerSwaps() =>
        new Dictionary<string, (byte[] Old, byte[] New)>(StringComparer.Ordinal);

    /// <summary>
    /// With bidirectional set, each pair trades places through SwapPattern; otherwise Old is
    /// replaced by New. Either way the result is copied back over the caller's array, and the count
    /// sums over all pairs.
    /// </summary>
    private static int ReplaceContainerIds(
        byte[] payload,
        IReadOnlyDictionary<string, (byte[] Old, byte[] New)> containerSwaps,
        bool bidirectional)
    {
        var count = 0;
        foreach (var (_, swap) in containerSwaps)
        {
            if (bidirectional)
            {
                SwapPattern(payload, swap.Old, swap.New, out var changed);
                count += changed;
            }
            else
            {
                var replaced = BytePattern.Replace(payload, swap.Old, swap.New, out var changed);
                replaced.CopyTo(payload, 0);
                count += changed;
            }
        }

        return count;
    }

    private static void EnsurePalServerIsStopped()
    {
        // Matches "PalServer" and names starting "PalServer-", case-insensitively; repeated
        // instances appear once in the message.
        var processNames = Process.GetProcesses()
            .Where(process => process.ProcessName.Equals("PalServer", StringComparison.OrdinalIgnoreCase) ||
                              process.ProcessName.StartsWith("PalServer-", StringComparison.OrdinalIgnoreCase))
            .Select(process => process.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (processNames.Length != 0)
        {
            throw new InvalidOperationException("Stop the Palworld dedicated server before converting. Running process: " + string.Join(", ", processNames));
        }
    }

    /// <summary>
    /// The marker must be absent from the payload and differ from both patterns, or the last pass
    /// would turn unrelated bytes into first. Its length follows first.
    /// </summary>
    private static void SwapPattern(byte[] payload, byte[] first, byte[] second, out int count)
    {
        var marker = TemporaryBinaryMarker.ToArray();
        while (BytePattern.Count(payload, marker) > 0 || marker.SequenceEqual(first) || marker.SequenceEqual(second))
        {
            marker = SHA256.HashData(marker).AsSpan(0, first.Length).ToArray();
        }

        var swapped = BytePattern.Replace(payload, second, marker, out var firstPass);
        swapped = BytePattern.Replace(swapped, first, second, out var secondPass);
        BytePattern.Replace(swapped, marker, first, out _).CopyTo(payload, 0);
        // The marker-to-first pass restores exactly the firstPass occurrences, so it isn't added
        // again.
        count = firstPass + secondPass;
    }

    private static string CreateBackup(string worldPath)
    {
        // Backups go next to the world folder, e.g.
        // SaveGames/0/_PalworldSaveConverterBackups/<WorldId>-20240101-120000, so a new
        // timestamped folder is made per run.
        var parent = Directory.GetParent(worldPath)?.FullName
            ?? throw new InvalidOperationException("World folder has no parent directory.");
        var backupsPath = Path.Combine(parent, "_PalworldSaveConverterBackups");
        var backupPath = Path.Combine(backupsPath, $"{Path.GetFileName(worldPath)}-{DateTime.Now:yyyyMMdd-HHmmss}");
        CopyDirectory(worldPath, backupPath);
        return backupPath;
    }

    /// <summary>
    /// The result is discarded; the read only proves the file can be parsed, and any exception it
    /// throws, OodleUnavailableException included, reaches the caller.
    /// </summary>
    private static void EnsureSupportedSave(string path)
    {
        try
        {
            _ = SavFile.Read(path);
        }
        catch (OodleUnavailableException)
        {
            throw;
        }
    }

    /// <summary>
    /// 16-byte seed for the temporary marker used by the swap passes.
    /// </summary>
    private static readonly byte[] TemporaryBinaryMarker = [0xf1, 0x7e, 0xc0, 0xde, 0xa5, 0x4b, 0x49, 0xb7, 0x91, 0x62, 0x31, 0xd5, 0x72, 0x4c, 0x6a, 0x88];

    /// <summary>
    /// Directories are created first so empty subfolders are copied too; files are then copied with
    /// overwrite, which keeps a reused backup folder from failing.
    /// </summary>
    private static void CopyDirectory(string sourcePath, string targetPath)
    {
        Directory.CreateDirectory(targetPath);
        foreach (var directory in Directory.EnumerateDirectories(sourcePath, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(targetPath, Path.GetRelativePath(sourcePath, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(targetPath, Path.GetRelativePath(sourcePath, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }
}
