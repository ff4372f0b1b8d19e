/*
 * Thrown for an unrecognized save tag; the message shows only the file name, while FilePath keeps
 * the full path.
 */
namespace PalworldSaveConverter.Core;

public sealed class UnsupportedSaveFormatException : Exception
{
    public UnsupportedSaveFormatException(string path, string format)
        : base($"{Path.GetFileName(path)} uses unsupported Palworld save wrapper '{format}'.")
    {
        FilePath = path;
        Format = format;
    }

    public string FilePath { get; }
    public string Format { get; }
}
