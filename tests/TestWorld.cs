using System.IO.Compression;
using System.Text;
using PalworldSaveConverter.Core;

namespace PalworldSaveConverter.Tests;

/// <summary>
/// A dedicated server folder in the layout Palworld uses, with one world, under a temp folder or a
/// given root.
/// </summary>
internal sealed class TestWorld : IDisposable
{
    public const string WorldId = "0123456789ABCDEF0123456789ABCDEF";
    public const string HostId = "00000000000000000000000000000001";
    public const string NewId = "1234ABCD5678EF0000000000000000AA";

    public TestWorld(string? root = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("palworld-").FullName;
        WorldPath = Path.Combine(Root, "Pal", "Saved", "SaveGames", "0", WorldId);
        Directory.CreateDirectory(Path.Combine(WorldPath, "Players"));
        Directory.CreateDirectory(ConfigPath);
    }

    public string Root { get; }
    public string WorldPath { get; }
    public string ConfigPath => Path.Combine(Root, "Pal", "Saved", "Config", "LinuxServer");

    public string PlayerPath(string id) => Path.Combine(WorldPath, "Players", id + ".sav");

    public void WriteSettings(string defaults, string? live = null)
    {
        File.WriteAllText(Path.Combine(Root, "DefaultPalWorldSettings.ini"), defaults);
        if (live is not null) File.WriteAllText(Path.Combine(ConfigPath, "PalWorldSettings.ini"), live);
    }

    /// <summary>
    /// SavFile is only made by Read, so a one-byte save of the wanted magic ("PlZ1" and "PlZ2" are
    /// PlZ types 0x31 and 0x32, or "PlM1") is written first and then rewritten by SavFile.
    /// </summary>
    public static void WriteSave(string path, byte[] payload, string magic = "PlZ1")
    {
        var zlib = Deflate([0]);
        var body = magic == "PlZ2" ? Deflate(zlib) : zlib;
        File.WriteAllBytes(path, [.. BitConverter.GetBytes(1), .. BitConverter.GetBytes(zlib.Length), .. Encoding.ASCII.GetBytes(magic), .. body]);
        SavFile.Read(path).WithPayload(payload).Write(path);
    }

    /// <summary>
    /// Every file under the root with its contents, to show that nothing was written.
    /// </summary>
    public Dictionary<string, string> Files() =>
        Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
            .ToDictionary(path => path, path => Convert.ToHexString(File.ReadAllBytes(path)));

    public static byte[] Text(string text) => Encoding.ASCII.GetBytes(text);

    public void Dispose() => Directory.Delete(Root, true);

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Fastest, true))
            zlib.Write(data);
        return output.ToArray();
    }
}
