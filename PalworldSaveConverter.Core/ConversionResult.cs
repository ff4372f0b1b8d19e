/*
 * Sealed record carrying a backup path, changed file names and messages.
 */
using System.Collections.Generic;

namespace PalworldSaveConverter.Core;

/// <summary>
/// Record equality compares the two lists by reference, not by contents.
/// </summary>
public sealed record ConversionResult(string BackupPath, IReadOnlyList<string> ChangedFiles, IReadOnlyList<string> Messages);
