/*
 * Two immutable records: one describes a server setting, and one carries the result of a settings
 * update.
 */
namespace PalworldSaveConverter.Core;

/// <summary>
/// Choices is null unless it is passed in.
/// </summary>
public sealed record ServerSettingDefinition(
    string Key,
    string DisplayName,
    string Category,
    string Description,
    ServerSettingKind Kind,
    IReadOnlyList<string>? Choices = null);

/// <summary>
/// BackupPath may be null.
/// </summary>
public sealed record ServerSettingsUpdateResult(
    string ConfigPath,
    string? BackupPath,
    string WorldId,
    IReadOnlyList<string> Messages);
