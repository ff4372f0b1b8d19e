/*
 * Models server settings as a config path plus a read-only list of values, each pairing a
 * ServerSettingDefinition with its text. ServerSettingKind names the six value kinds.
 */
namespace PalworldSaveConverter.Core;

public enum ServerSettingKind { Text, Number, Integer, Boolean, Choice, Raw }

public sealed class ServerSettingsDocument
{
    public ServerSettingsDocument(string configPath, IReadOnlyList<ServerSettingValue> settings)
    {
        ConfigPath = configPath;
        Settings = settings;
    }

    public string ConfigPath { get; }
    public IReadOnlyList<ServerSettingValue> Settings { get; }
}

public sealed class ServerSettingValue
{
    public ServerSettingValue(ServerSettingDefinition definition, string value)
    {
        Definition = definition;
        Value = value;
    }

    public ServerSettingDefinition Definition { get; }
    /// <summary>
    /// Kept as a string for every kind, and it is the only settable member.
    /// </summary>
    public string Value { get; set; }
}
