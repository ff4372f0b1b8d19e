/*
 * Reads and writes Palworld .sav containers, which hold a 12-byte header followed by a compressed
 * GVAS payload. The header has the uncompressed length, the compressed length and a four-byte
 * wrapper tag. Read accepts either the PlM1 tag, whose body goes to OodleNative, or the PlZ tag,
 * whose fourth byte picks single (0x31) or double (0x32) zlib, and it checks both stored lengths.
 * The instance keeps its wrapper and type byte, so Write, often called on a copy from WithPayload,
 * rebuilds the same layout around a new payload.
 */
using System.IO.Compression;

namespace PalworldSaveConverter.Core;

public sealed class SavFile
{
    /// <summary>
    /// This magic is only three bytes because the fourth tag byte is the compression type, so Read
    /// compares bytes 8 to 10 and Write appends SaveType.
    /// </summary>
    private static readonly byte[] ZlibMagic = "PlZ"u8.ToArray();
    private static readonly byte[] OodleMagic = "PlM1"u8.ToArray();

    private SavFile(byte[] gvasPayload, SavWrapper wrapper, byte saveType)
    {
        GvasPayload = gvasPayload;
        Wrapper = wrapper;
        SaveType = saveType;
    }

    public byte[] GvasPayload { get; }
    public SavWrapper Wrapper { get; }
    public byte SaveType { get; }

    public static SavFile Read(string path)
    {
        var raw = File.ReadAllBytes(path);
        // Twelve bytes is the bare header: two Int32 lengths at offsets 0 and 4, then the tag at
        // offset 8.
        if (raw.Length < 12) throw new InvalidDataException($"{path} is too small to be a Palworld save.");
        var uncompressed = BitConverter.ToInt32(raw.AsSpan(0, 4));
        var compressed = BitConverter.ToInt32(raw.AsSpan(4, 4));
        if (raw.AsSpan(8, 4).SequenceEqual(OodleMagic))
        {
            if (compressed != raw.Length - 12) throw new InvalidDataException($"{path} has an unexpected PlM1 compressed length.");
            return new SavFile(OodleNative.Decompress(raw.AsSpan(12), uncompressed), SavWrapper.PlM1, 0);
        }
        if (!raw.AsSpan(8, 3).SequenceEqual(ZlibMagic))
        {
            var format = raw.Length >= 12
                ? System.Text.Encoding.ASCII.GetString(raw, 8, 4)
                : "unknown";
            throw new UnsupportedSaveFormatException(path, format);
        }
        var compressionType = raw[11];
        if (compressionType is not 0x31 and not 0x32) throw new InvalidDataException($"{path} uses unsupported save compression type 0x{compressionType:X2}.");
        var body = raw.AsSpan(12).ToArray();
        // For 0x31 the stored compressed length is the size of the body; for 0x32 it is checked
        // after the first inflate instead.
        if (compressionType == 0x31 && compressed != body.Length) throw new InvalidDataException($"{path} has an unexpected compressed length.");
        var inner = Inflate(body);
        // Type 0x32 nests one zlib stream inside another, so it needs two inflates, and the
        // header's compressed field must equal the byte count of the inner stream.
        var payload = compressionType == 0x32 ? Inflate(inner) : inner;
        if (compressionType == 0x32 && compressed != inner.Length) throw new InvalidDataException($"{path} has an unexpected inner compressed length.");
        if (uncompressed != payload.Length) throw new InvalidDataException($"{path} has an unexpected uncompressed length.");
        return new SavFile(payload, SavWrapper.PlZ, compressionType);
    }

    public void Write(string path)
    {
        if (Wrapper == SavWrapper.PlM1)
        {
            var compressed = OodleNative.Compress(GvasPayload);
            using var stream = new MemoryStream();
            stream.Write(BitConverter.GetBytes(GvasPayload.Length));
            stream.Write(BitConverter.GetBytes(compressed.Length));
            stream.Write(OodleMagic);
            stream.Write(compressed);
            File.WriteAllBytes(path, stream.ToArray());
            return;
        }

        var body = Deflate(GvasPayload);
        var compressedLength = body.Length;
        // The header records the single-deflated length taken before this second pass, which
        // matches the check Read makes against inner.Length.
        if (SaveType == 0x32) body = Deflate(body);
        using var output = new MemoryStream();
        output.Write(BitConverter.GetBytes(GvasPayload.Length));
        output.Write(BitConverter.GetBytes(compressedLength));
        output.Write(ZlibMagic);
        output.WriteByte(SaveType);
        output.Write(body);
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>
    /// Copies the wrapper and type byte, so Write reproduces the source container format around the
    /// new payload.
    /// </summary>
    public SavFile WithPayload(byte[] payload) => new(payload, Wrapper, SaveType);

    private static byte[] Inflate(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var zlib = new ZLibStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        zlib.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the zlib stream is disposed, and disposing first
        // flushes the final block before ToArray.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
            zlib.Write(data);
        return output.ToArray();
    }
}
