/*
 * Reads and writes the OptionSettings line of a Palworld dedicated server's PalWorldSettings.ini
 * for a chosen world folder. It finds both ini files by walking up from the world folder to the
 * server root. DefaultPalWorldSettings.ini there gives the baseline values, and the live file's
 * non-empty values override them when loading. Parsing splits the parenthesized list at top-level
 * commas and unquotes Text values for editing. Saving reverses this by quoting per kind and
 * merging over the default and live values. It then writes a timestamped backup and replaces only
 * the OptionSettings line, leaving the rest of the file as it was.
 */
using System.Globalization;
using System.Text;

namespace PalworldSaveConverter.Core;

public static class PalworldServerSettings
{
    /// <summary>
    /// Used only when the text has neither an OptionSettings line nor this header, so the header is
    /// appended before the new line.
    /// </summary>
    private const string SectionName = "[/Script/Pal.PalGameWorldSettings]";
    /// <summary>
    /// Parsing and replacing both use the first ordinal occurrence of this prefix; any later
    /// occurrence in the file is ignored.
    /// </summary>
    private const string OptionSettingsPrefix = "OptionSettings=";

    /// <summary>
    /// Starts from the default file's values and overlays each live value that is neither empty nor
    /// "". A blank entry in the live file therefore falls back to the default: default
    /// ServerName="Srv" with live ServerName="" shows Srv. Throws when the folder layout is wrong
    /// or the default file is missing.
    /// </summary>
    public static ServerSettingsDocument LoadForWorld(string worldPath)
    {
        var configPath = GetPalWorldSettingsPath(worldPath);
        var values = LoadDefaultValues(worldPath);

        foreach (var pair in LoadLiveValues(configPath))
        {
            if (!IsMissingValue(pair.Value))
                values[pair.Key] = pair.Value;
        }

        return BuildDocument(configPath, values);
    }

    /// <summary>
    /// Ignores the live file completely, but the document still carries the live config path, so
    /// saving this document writes the defaults there.
    /// </summary>
    public static ServerSettingsDocument LoadDefaultsForWorld(string worldPath)
    {
        var configPath = GetPalWorldSettingsPath(worldPath);
        return BuildDocument(configPath, LoadDefaultValues(worldPath));
    }

    private static ServerSettingsDocument BuildDocument(
        string configPath,
        Dictionary<string, string> values)
    {
        // Yields one entry per Definitions item, in Definitions order. Keys in the files that have
        // no definition are left out of the document, and defined keys absent from the files get
        // an empty string.
        var settings = Definitions
            .Select(definition => new ServerSettingValue(
                definition,
                values.TryGetValue(definition.Key, out var value)
                    ? DenormalizeValue(definition, value)
                    : string.Empty))
            .ToArray();
        return new ServerSettingsDocument(configPath, settings);
    }

    /// <summary>
    /// The template text is the live file if it is non-empty, otherwise the default file, so a
    /// first save seeds the config with the default file's other lines. Values merge in three
    /// layers (defaults, template values, then the passed settings), so keys without a definition
    /// survive from the files. Returns the backup file's path.
    /// </summary>
    public static string SaveForWorld(
        string worldPath,
        IEnumerable<ServerSettingValue> settings)
    {
        var configPath = GetPalWorldSettingsPath(worldPath);
        // The Config/<platform> folder must exist before the backup and the config can be written
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        var baseText = GetLiveConfigTextOrDefault(worldPath, configPath);
        var values = LoadDefaultValues(worldPath);

        foreach (var pair in ParseOptionSettings(baseText))
        {
            // A missing template value replaces an entry only when the defaults lack that key: an
            // empty live entry keeps its default, while a key found only in the live file is kept
            // even when empty.
            if (!IsMissingValue(pair.Value) || !values.ContainsKey(pair.Key))
                values[pair.Key] = pair.Value;
        }

        // Every passed setting overwrites its key; an empty Integer, Number or Raw value is
        // written as "Key=" with nothing after it.
        foreach (var setting in settings)
            values[setting.Definition.Key] = NormalizeValue(setting);

        // The timestamp has one-second resolution and File.Copy is called with overwrite false. A
        // second save within the same second makes the copy throw, and the config is then left
        // unwritten.
        var backupPath = configPath + "." +
                         DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                         ".bak";
        // With no live file, an empty backup is created so the returned path always names an
        // existing file.
        if (File.Exists(configPath))
            File.Copy(configPath, backupPath, false);
        else
            File.WriteAllText(backupPath, string.Empty);

        // Only the OptionSettings line of the template changes; every other line is written back
        // as read.
        File.WriteAllText(configPath, ReplaceOptionSettings(baseText, values));
        return backupPath;
    }

    /// <summary>
    /// Default values underlie both loading and saving, so a missing default file stops either one
    /// with a FileNotFoundException carrying the expected path.
    /// </summary>
    private static Dictionary<string, string> LoadDefaultValues(string worldPath)
    {
        var defaultPath = GetDefaultSettingsPath(worldPath);
        if (!File.Exists(defaultPath))
        {
            throw new FileNotFoundException(
                "DefaultPalWorldSettings.ini was not found. The settings editor needs it to load Palworld's default values.",
                defaultPath);
        }

        return ParseOptionSettings(File.ReadAllText(defaultPath));
    }

    /// <summary>
    /// An absent or zero-length live file yields no values, so the defaults stand unchanged.
    /// </summary>
    private static Dictionary<string, string> LoadLiveValues(string configPath)
    {
        if (!File.Exists(configPath) || new FileInfo(configPath).Length == 0)
            return new Dictionary<string, string>(StringComparer.Ordinal);
        return ParseOptionSettings(File.ReadAllText(configPath));
    }

    /// <summary>
    /// Uses the same zero-length test as LoadLiveValues, so an empty live file is treated as absent
    /// and replaced by the default file's text.
    /// </summary>
    private static string GetLiveConfigTextOrDefault(string worldPath, string configPath)
    {
        if (File.Exists(configPath) && new FileInfo(configPath).Length > 0)
            return File.ReadAllText(configPath);

        var defaultPath = GetDefaultSettingsPath(worldPath);
        if (!File.Exists(defaultPath))
        {
            throw new FileNotFoundException(
                "DefaultPalWorldSettings.ini was not found. The settings editor needs it to seed PalWorldSettings.ini.",
                defaultPath);
        }

        return File.ReadAllText(defaultPath);
    }

    /// <summary>
    /// Builds Saved/Config/&lt;platform&gt;/PalWorldSettings.ini, where the platform folder name
    /// comes from GetConfigPlatformDirectory given the Saved folder.
    /// </summary>
    private static string GetPalWorldSettingsPath(string worldPath)
    {
        var paths = ResolveServerPaths(worldPath);
        var platform = PalworldSaveConverter.GetConfigPlatformDirectory(paths.Saved.FullName);
        return Path.Combine(paths.Saved.FullName, "Config", platform, "PalWorldSettings.ini");
    }

    /// <summary>
    /// The default file sits in the server root, the folder that contains Pal.
    /// </summary>
    private static string GetDefaultSettingsPath(string worldPath)
    {
        return Path.Combine(
            ResolveServerPaths(worldPath).PalServer.FullName,
            "DefaultPalWorldSettings.ini");
    }

    /// <summary>
    /// Expects &lt;root&gt;\Pal\Saved\SaveGames\0\&lt;WorldId&gt;. Names are compared ignoring
    /// case, while the world folder's name and the root's name are not checked. For
    /// D:\Srv\Pal\Saved\SaveGames\0\ABC, palServer is D:\Srv and saved is D:\Srv\Pal\Saved. Trim
    /// removes surrounding whitespace before the path is made absolute.
    /// </summary>
    private static (DirectoryInfo PalServer, DirectoryInfo Pal, DirectoryInfo Saved) ResolveServerPaths(
        string worldPath)
    {
        worldPath = Path.GetFullPath(worldPath.Trim());
        var world = new DirectoryInfo(worldPath);
        var saveSlot = world.Parent;
        var saveGames = saveSlot?.Parent;
        var saved = saveGames?.Parent;
        var pal = saved?.Parent;
        var palServer = pal?.Parent;

        // A path too shallow to have five parents, or any mismatched folder name, ends in the same
        // InvalidOperationException.
        if (saveSlot is null || saveGames is null || saved is null ||
            pal is null || palServer is null ||
            !saveSlot.Name.Equals("0", StringComparison.OrdinalIgnoreCase) ||
            !saveGames.Name.Equals("SaveGames", StringComparison.OrdinalIgnoreCase) ||
            !saved.Name.Equals("Saved", StringComparison.OrdinalIgnoreCase) ||
            !pal.Name.Equals("Pal", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Select a world folder under Pal\\Saved\\SaveGames\\0\\<WorldId> so the app can find the matching server settings file.");
        }

        return (palServer, pal, saved);
    }

    /// <summary>
    /// Values keep their quotes and parentheses: (ServerName="A,B",CrossplayPlatforms=(Steam,Xbox))
    /// gives ServerName → "A,B" with its quotes, and CrossplayPlatforms → (Steam,Xbox). When a key
    /// repeats, the later value wins.
    /// </summary>
    private static Dictionary<string, string> ParseOptionSettings(string text)
    {
        var settingsText = ExtractOptionSettings(text);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(settingsText))
            return result;

        var inner = settingsText.Trim();
        // One outer pair is stripped only when both ends are present; otherwise the text is split
        // as it is.
        if (inner.StartsWith('(') && inner.EndsWith(')'))
            inner = inner[1..^1];

        foreach (var token in SplitTopLevel(inner))
        {
            var separator = token.IndexOf('=');
            // Skips tokens with no '=' (index -1) and tokens with an empty key (index 0).
            if (separator <= 0)
                continue;
            result[token[..separator].Trim()] = token[(separator + 1)..].Trim();
        }

        return result;
    }

    /// <summary>
    /// Takes the rest of the line after the first prefix, trimmed, without checking that the prefix
    /// starts the line or lies in any section; returns an empty string when the prefix is absent.
    /// </summary>
    private static string ExtractOptionSettings(string text)
    {
        var start = text.IndexOf(OptionSettingsPrefix, StringComparison.Ordinal);
        if (start < 0)
            return string.Empty;

        start += OptionSettingsPrefix.Length;
        var end = text.IndexOfAny(['\r', '\n'], start);
        return (end < 0 ? text[start..] : text[start..end]).Trim();
    }

    /// <summary>
    /// Each dictionary entry becomes Key=Value joined by commas inside one pair of parentheses;
    /// values are written exactly as stored, since quoting happened in NormalizeValue.
    /// </summary>
    private static string ReplaceOptionSettings(
        string text,
        Dictionary<string, string> values)
    {
        var serialized = "OptionSettings=(" + string.Join(",", values.Select(pair =>
            pair.Key + "=" + pair.Value)) + ")";
        var start = text.IndexOf(OptionSettingsPrefix, StringComparison.Ordinal);
        if (start >= 0)
        {
            // Backs up to the start of the line, so any text before the prefix on that same line
            // is replaced as well.
            var lineStart = text.LastIndexOf('\n', start);
            lineStart = lineStart < 0 ? 0 : lineStart + 1;
            var lineEnd = text.IndexOfAny(['\r', '\n'], start);
            // When no line break follows, the serialized line becomes the end of the file.
            if (lineEnd < 0)
                return text[..lineStart] + serialized;
            // text[lineEnd..] keeps the original line ending (\r\n or \n) and everything after it.
            return text[..lineStart] + serialized + text[lineEnd..];
        }

        // When the section header exists but the OptionSettings line does not, the new line goes
        // at the end of the text, not directly under the header.
        var builder = new StringBuilder(text);
        if (!text.Contains(SectionName, StringComparison.Ordinal))
        {
            // Only Environment.NewLine counts as a trailing newline, so on Windows a text ending
            // in a bare \n gets one more line break before the header.
            if (builder.Length > 0 &&
                !text.EndsWith(Environment.NewLine, StringComparison.Ordinal))
            {
                builder.AppendLine();
            }
            builder.AppendLine(SectionName);
        }
        builder.AppendLine(serialized);
        return builder.ToString();
    }

    /// <summary>
    /// Splits on commas only at parenthesis depth zero and outside double quotes, so values like
    /// (Steam,Xbox) or "a,b" stay one token. A quote escaped by a backslash, one that is not itself
    /// escaped, does not toggle string state. For an empty input it yields one empty token, which
    /// ParseOptionSettings drops because it has no '='.
    /// </summary>
    private static IEnumerable<string> SplitTopLevel(string value)
    {
        var start = 0;
        var depth = 0;
        var inString = false;
        var escaped = false;
        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            // A quote preceded by an unescaped backslash leaves inString alone; the continue skips
            // the depth and comma checks for the quote itself.
            if (character == '"' && !escaped)
            {
                inString = !inString;
                continue;
            }

            // Becomes true only for a backslash not itself escaped, so in \\" the second backslash
            // resets it and the quote still toggles.
            escaped = character == '\\' && !escaped;

            if (!inString && character == '(') depth++;
            // An unmatched ')' drives depth below zero, and no comma splits until depth returns to
            // zero.
            if (!inString && character == ')') depth--;
            if (!inString && depth == 0 && character == ',')
            {
                yield return value[start..i];
                start = i + 1;
            }
        }

        // start never exceeds the length, so a final token is always yielded; after a trailing
        // comma it is empty and gets dropped by ParseOptionSettings.
        if (start <= value.Length)
            yield return value[start..];
    }

    /// <summary>
    /// Boolean gives True only for "true" in any case; anything else, including empty, gives False.
    /// Text is quoted, Choice is quoted unless bare, and Integer, Number and Raw are passed through
    /// trimmed, with whitespace-only becoming empty. For example, the Text value My "Srv" becomes
    /// "My \"Srv\"".
    /// </summary>
    private static string NormalizeValue(ServerSettingValue setting)
    {
        var value = setting.Value.Trim();
        return setting.Definition.Kind switch
        {
            ServerSettingKind.Boolean => value.Equals("true", StringComparison.OrdinalIgnoreCase)
                ? "True"
                : "False",
            ServerSettingKind.Text => Quote(value),
            ServerSettingKind.Choice => QuoteUnlessBareChoice(value, setting),
            _ => string.IsNullOrWhiteSpace(value) ? string.Empty : value
        };
    }

    /// <summary>
    /// An empty value or a bare pair of quotes both count as missing, so a default's value is kept
    /// over either one.
    /// </summary>
    private static bool IsMissingValue(string value)
    {
        value = value.Trim();
        return value.Length == 0 || value == "\"\"";
    }

    /// <summary>
    /// Only Text values are unquoted; \" is unescaped before \\, which undoes Quote. For example,
    /// "a\"b" becomes a"b. Values of other kinds come back trimmed, with any quotes kept.
    /// </summary>
    private static string DenormalizeValue(
        ServerSettingDefinition definition,
        string value)
    {
        value = value.Trim();
        if (definition.Kind == ServerSettingKind.Text &&
            value.Length >= 2 &&
            value.StartsWith('"') &&
            value.EndsWith('"'))
        {
            return value[1..^1]
                .Replace("\\\"", "\"", StringComparison.Ordinal)
                .Replace("\\\\", "\\", StringComparison.Ordinal);
        }

        return value;
    }

    /// <summary>
    /// These keys are written bare, as in DeathPenalty=All; any other Choice key is quoted like
    /// Text.
    /// </summary>
    private static string QuoteUnlessBareChoice(
        string value,
        ServerSettingValue setting)
    {
        return setting.Definition.Key is "DeathPenalty" or
                   "LogFormatType" or
                   "RandomizerType"
            ? value
            : Quote(value);
    }

    /// <summary>
    /// A value already wrapped in quotes passes through unescaped. Backslashes are doubled before
    /// quotes are escaped so that the added escape backslashes are not doubled again: a"b\ becomes
    /// "a\"b\\".
    /// </summary>
    private static string Quote(string value)
    {
        if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
            return value;
        return "\"" +
               value.Replace("\\", "\\\\", StringComparison.Ordinal)
                    .Replace("\"", "\\\"", StringComparison.Ordinal) +
               "\"";
    }

    /// <summary>
    /// The order of these entries sets the order of the document. Each first argument is the ini
    /// key matched by ordinal comparison, and the kind picks the quoting. The Raw kinds
    /// CrossplayPlatforms and DenyTechnologyList are written verbatim, so parenthesized lists
    /// survive.
    /// </summary>
    public static IReadOnlyList<ServerSettingDefinition> Definitions { get; } =
    [
        new("ServerName", "Server name", "Server management", "Name shown for the server.", ServerSettingKind.Text),
        new("ServerDescription", "Server description", "Server management", "Description shown for the server.", ServerSettingKind.Text),
        new("AdminPassword", "Admin password", "Server management", "Password used to obtain admin privileges.", ServerSettingKind.Text),
        new("ServerPassword", "Server password", "Server management", "Password required to join the server.", ServerSettingKind.Text),
        new("ServerPlayerMaxNum", "Max players", "Server management", "Maximum number of players who can join.", ServerSettingKind.Integer),
        new("PublicIP", "Public IP", "Server management", "External public IP for community servers.", ServerSettingKind.Text),
        new("PublicPort", "Public port", "Server management", "External public port for community servers.", ServerSettingKind.Integer),
        new("RCONEnabled", "Enable RCON", "Server management", "Enable the RCON interface.", ServerSettingKind.Boolean),
        new("RCONPort", "RCON port", "Server management", "Port number used for RCON.", ServerSettingKind.Integer),
        new("RESTAPIEnabled", "Enable REST API", "Server management", "Enable the REST API.", ServerSettingKind.Boolean),
        new("RESTAPIPort", "REST API port", "Server management", "Listening port for the REST API.", ServerSettingKind.Integer),
        new("bIsShowJoinLeftMessage", "Show join/leave messages", "Server management", "Show in-game messages when players join or leave.", ServerSettingKind.Boolean),
        new("bIsUseBackupSaveData", "Enable server backups", "Server management", "Enable Palworld's built-in world backups.", ServerSettingKind.Boolean),
        new("ChatPostLimitPerMinute", "Chat posts per minute", "Server management", "Maximum chat messages allowed per minute.", ServerSettingKind.Integer),
        new("CrossplayPlatforms", "Crossplay platforms", "Server management", "Allowed platforms, for example (Steam,Xbox,PS5,Mac).", ServerSettingKind.Raw),
        new("LogFormatType", "Log format", "Server management", "Server log format.", ServerSettingKind.Choice, ["Text", "Json"]),
        new("bAllowClientMod", "Allow client mods", "Server management", "Allow modded clients to join.", ServerSettingKind.Boolean),

        new("bShowPlayerList", "Show player list", "Features", "Enable the player list on the ESC menu.", ServerSettingKind.Boolean),
        new("bEnableFastTravel", "Enable fast travel", "Features", "Allow fast travel.", ServerSettingKind.Boolean),
        new("bEnableFastTravelOnlyBaseCamp", "Fast travel only between bases", "Features", "Restrict fast travel to between bases only.", ServerSettingKind.Boolean),
        new("bIsStartLocationSelectByMap", "Allow start location map", "Features", "Allow players to choose starting location.", ServerSettingKind.Boolean),
        new("bExistPlayerAfterLogout", "Sleeping after logout", "Features", "Players remain at their location after logging out.", ServerSettingKind.Boolean),
        new("bEnableVoiceChat", "Enable voice chat", "Features", "Enable in-game voice chat.", ServerSettingKind.Boolean),
        new("VoiceChatMaxVolumeDistance", "Voice chat max distance", "Features", "Distance where voice chat stays at max volume.", ServerSettingKind.Number),
        new("VoiceChatZeroVolumeDistance", "Voice chat zero distance", "Features", "Distance where voice chat becomes silent.", ServerSettingKind.Number),
        new("bHardcore", "Hardcore mode", "Features", "Characters cannot respawn after death.", ServerSettingKind.Boolean),
        new("bCharacterRecreateInHardcore", "Recreate character in hardcore", "Features", "Allow character recreation after hardcore death.", ServerSettingKind.Boolean),
        new("bPalLost", "Permanent Pal loss", "Features", "Permanently lose Pals on death.", ServerSettingKind.Boolean),
        new("bAutoResetGuildNoOnlinePlayers", "Auto reset inactive guilds", "Features", "Delete guild structures and base Pals after inactivity.", ServerSettingKind.Boolean),
        new("AutoResetGuildTimeNoOnlinePlayers", "Inactive guild reset hours", "Features", "Offline duration before inactive guild reset triggers.", ServerSettingKind.Number),
        new("bBuildAreaLimit", "Limit building near structures", "Features", "Prevent building near structures such as fast-travel points.", ServerSettingKind.Boolean),
        new("bEnableInvaderEnemy", "Enable invaders", "Features", "Enable invader events.", ServerSettingKind.Boolean),
        new("bAllowGlobalPalboxExport", "Allow Global Palbox export", "Features", "Allow saving to the Global Palbox.", ServerSettingKind.Boolean),
        new("bAllowGlobalPalboxImport", "Allow Global Palbox import", "Features", "Allow loading from the Global Palbox.", ServerSettingKind.Boolean),
        new("bAllowEnhanceStat_Health", "Allow HP stat points", "Features", "Allow assigning stat points to HP.", ServerSettingKind.Boolean),
        new("bAllowEnhanceStat_Attack", "Allow Attack stat points", "Features", "Allow assigning stat points to Attack.", ServerSettingKind.Boolean),
        new("bAllowEnhanceStat_Stamina", "Allow Stamina stat points", "Features", "Allow assigning stat points to Stamina.", ServerSettingKind.Boolean),
        new("bAllowEnhanceStat_Weight", "Allow Weight stat points", "Features", "Allow assigning stat points to Carry Weight.", ServerSettingKind.Boolean),
        new("bAllowEnhanceStat_WorkSpeed", "Allow Work Speed stat points", "Features", "Allow assigning stat points to Work Speed.", ServerSettingKind.Boolean),

        new("BaseCampMaxNum", "Total bases", "Performance", "Total number of bases across the server.", ServerSettingKind.Integer),
        new("BaseCampMaxNumInGuild", "Bases per guild", "Performance", "Maximum number of bases per guild.", ServerSettingKind.Integer),
        new("BaseCampWorkerMaxNum", "Pals per base", "Performance", "Maximum number of Pals assigned to a base.", ServerSettingKind.Integer),
        new("MaxBuildingLimitNum", "Building limit per player", "Performance", "Per-player building cap. Use 0 for unlimited.", ServerSettingKind.Integer),
        new("PhysicsActiveDropItemMaxNum", "Physics dropped item limit", "Performance", "Maximum dropped items that use physics behavior.", ServerSettingKind.Integer),
        new("ServerReplicatePawnCullDistance", "Pal sync distance", "Performance", "Pal sync distance from players in centimeters.", ServerSettingKind.Number),
        new("ItemContainerForceMarkDirtyInterval", "Container sync interval", "Performance", "Forced container UI sync interval in seconds.", ServerSettingKind.Number),

        new("DayTimeSpeedRate", "Day speed", "Game balance", "Daytime progression speed multiplier.", ServerSettingKind.Number),
        new("NightTimeSpeedRate", "Night speed", "Game balance", "Nighttime progression speed multiplier.", ServerSettingKind.Number),
        new("ExpRate", "EXP rate", "Game balance", "Experience gain multiplier.", ServerSettingKind.Number),
        new("PalCaptureRate", "Pal capture rate", "Game balance", "Capture rate multiplier.", ServerSettingKind.Number),
        new("PalSpawnNumRate", "Pal spawn rate", "Game balance", "Pal spawn multiplier. Higher values affect performance.", ServerSettingKind.Number),
        new("PalEggDefaultHatchingTime", "Egg hatch time", "Game balance", "Huge Egg hatch time in hours.", ServerSettingKind.Number),
        new("DeathPenalty", "Death penalty", "Game balance", "Items and Pals dropped on death.", ServerSettingKind.Choice, ["None", "Item", "ItemAndEquipment", "All"]),
        new("PlayerDamageRateAttack", "Player attack damage", "Game balance", "Damage dealt by players.", ServerSettingKind.Number),
        new("PlayerDamageRateDefense", "Player damage taken", "Game balance", "Damage taken by players.", ServerSettingKind.Number),
        new("PalDamageRateAttack", "Pal attack damage", "Game balance", "Damage dealt by Pals.", ServerSettingKind.Number),
        new("PalDamageRateDefense", "Pal damage taken", "Game balance", "Damage taken by Pals.", ServerSettingKind.Number),
        new("BuildObjectDamageRate", "Building damage", "Game balance", "Damage multiplier to buildings.", ServerSettingKind.Number),
        new("BuildObjectDeteriorationDamageRate", "Building decay", "Game balance", "Building decay speed multiplier.", ServerSettingKind.Number),
        new("CollectionDropRate", "Gather drop rate", "Game balance", "Gatherable item quantity multiplier.", ServerSettingKind.Number),
        new("CollectionObjectHpRate", "Gather object HP", "Game balance", "Gatherable object health multiplier.", ServerSettingKind.Number),
        new("CollectionObjectRespawnSpeedRate", "Gather respawn speed", "Game balance", "Gatherable object respawn interval multiplier.", ServerSettingKind.Number),
        new("EnemyDropItemRate", "Enemy drop rate", "Game balance", "Enemy item drop quantity multiplier.", ServerSettingKind.Number),
        new("ItemWeightRate", "Item weight rate", "Game balance", "Item weight multiplier.", ServerSettingKind.Number),
        new("SupplyDropSpan", "Supply drop interval", "Game balance", "Meteorite and supply drop interval in minutes.", ServerSettingKind.Integer),
        new("BlockRespawnTime", "Respawn cooldown", "Game balance", "Cooldown before respawn after death.", ServerSettingKind.Number),
        new("RespawnPenaltyDurationThreshold", "Respawn penalty threshold", "Game balance", "Survival-time threshold for respawn penalty.", ServerSettingKind.Number),
        new("RespawnPenaltyTimeScale", "Respawn penalty multiplier", "Game balance", "Multiplier applied to respawn cooldown.", ServerSettingKind.Number),
        new("GuildPlayerMaxNum", "Guild player max", "Game balance", "Maximum number of players in a guild.", ServerSettingKind.Integer),
        new("GuildRejoinCooldownMinutes", "Guild rejoin cooldown", "Game balance", "Guild rejoin cooldown in minutes.", ServerSettingKind.Integer),
        new("DenyTechnologyList", "Denied technologies", "Game balance", "Disabled technologies. Use Palworld technology IDs.", ServerSettingKind.Raw)
    ];
}
