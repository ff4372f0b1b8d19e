/*
 * Wraps a native Oodle library to decompress and compress byte buffers. The library is loaded on
 * the first access to the lazy Api field, from the first candidate path that exists. Each
 * operation copies its input to a managed array and pins both buffers. It then calls the native
 * export through a delegate, checks the returned length and frees the handles in finally. The
 * compressor is read from OODLE_COMPRESSOR on every Compress call.
 */
using System.Runtime.InteropServices;

namespace PalworldSaveConverter.Core;

public sealed class OodleUnavailableException : Exception
{
    public OodleUnavailableException() : base("PlM1 saves require oo2core_9_win64.dll. Place the DLL next to the converter exe or set OODLE_DLL_PATH to its full path.") { }
}

internal static class OodleNative
{
    /// <summary>
    /// Numeric compressor IDs and level passed straight to the native export.
    /// </summary>
    private const int OodleLzCompressorKraken = 8;
    private const int OodleLzCompressorMermaid = 9;
    private const int OodleLzCompressionLevelFast = 3;

    /// <summary>
    /// The caller must know the exact decompressed size. Any other result count is treated as
    /// failure.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed, int rawLength)
    {
        var input = compressed.ToArray();
        var raw = new byte[rawLength];
        var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        var rawHandle = GCHandle.Alloc(raw, GCHandleType.Pinned);
        try
        {
            var result = Api.Value.Decompress(
                inputHandle.AddrOfPinnedObject(), input.Length,
                rawHandle.AddrOfPinnedObject(), raw.Length,
                0, 0, 0, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, 0);
            // A short or negative result raises InvalidDataException, so a truncated buffer is
            // never returned.
            if (result != raw.Length) throw new InvalidDataException($"Oodle decompressed {result} bytes, expected {raw.Length}.");
            return raw;
        }
        finally { inputHandle.Free(); rawHandle.Free(); }
    }

    public static byte[] Compress(ReadOnlySpan<byte> rawData)
    {
        var raw = rawData.ToArray();
        // Oodle can expand incompressible data by a small amount. Use a generous bounded destination buffer.
        var destination = new byte[checked(raw.Length + 65536 + raw.Length / 16)];
        var rawHandle = GCHandle.Alloc(raw, GCHandleType.Pinned);
        var compHandle = GCHandle.Alloc(destination, GCHandleType.Pinned);
        try
        {
            var written = Api.Value.Compress(CompressorFromEnvironment(), rawHandle.AddrOfPinnedObject(), raw.Length,
                compHandle.AddrOfPinnedObject(), OodleLzCompressionLevelFast,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0);
            // A non-positive count, or one larger than the buffer, means the native call failed.
            if (written <= 0 || written > destination.Length) throw new InvalidDataException($"Oodle compression failed with result {written}.");
            // Only the written prefix is copied out, so the returned array has exactly the
            // compressed length.
            return destination.AsSpan(0, checked((int)written)).ToArray();
        }
        finally { rawHandle.Free(); compHandle.Free(); }
    }

    /// <summary>
    /// Unset or blank gives Mermaid (9). Any integer, surrounding whitespace allowed, is returned
    /// unvalidated. Names are matched case-insensitively after trimming, and unknown names also
    /// fall back to Mermaid.
    /// </summary>
    private static int CompressorFromEnvironment()
    {
        var configured = Environment.GetEnvironmentVariable("OODLE_COMPRESSOR");
        if (string.IsNullOrWhiteSpace(configured)) return OodleLzCompressorMermaid;
        if (int.TryParse(configured, out var numeric)) return numeric;
        return configured.Trim().ToLowerInvariant() switch
        {
            "kraken" => OodleLzCompressorKraken,
            "mermaid" => OodleLzCompressorMermaid,
            _ => OodleLzCompressorMermaid
        };
    }

    private static (OodleLzDecompressDelegate Decompress, OodleLzCompressDelegate Compress) LoadApi()
    {
        foreach (var candidate in CandidatePaths())
        {
            // The first existing file wins. Load or export failures throw rather than moving to
            // the next candidate.
            if (!File.Exists(candidate)) continue;
            var module = NativeLibrary.Load(candidate);
            var decompressExport = NativeLibrary.GetExport(module, "OodleLZ_Decompress");
            var compressExport = NativeLibrary.GetExport(module, "OodleLZ_Compress");
            var decompress = Marshal.GetDelegateForFunctionPointer<OodleLzDecompressDelegate>(decompressExport);
            var compress = Marshal.GetDelegateForFunctionPointer<OodleLzCompressDelegate>(compressExport);
            return (decompress, compress);
        }
        // Reached only when none of the candidate files exist.
        throw new OodleUnavailableException();
    }

    private static IEnumerable<string> CandidatePaths()
    {
        var configured = Environment.GetEnvironmentVariable("OODLE_DLL_PATH");
        // The environment override is tried before every built-in location.
        if (!string.IsNullOrWhiteSpace(configured)) yield return configured;
        var baseDirectory = AppContext.BaseDirectory;
        yield return Path.Combine(baseDirectory, "liboo2corelinux64.so.9");
        yield return Path.Combine(baseDirectory, "liboo2corelinux64.so");
        yield return Path.Combine(baseDirectory, "oo2core_9_win64.dll");
        yield return Path.Combine(baseDirectory, "oo2core_8_win64.dll");
        // Fixed Windows and Linux server install roots are probed after the executable's own
        // directory.
        const string palServerRoot = @"C:\SteamCMD\steamapps\common\PalServer";
        yield return Path.Combine(palServerRoot, "oo2core_9_win64.dll");
        yield return Path.Combine(palServerRoot, "Pal", "Binaries", "Win64", "oo2core_9_win64.dll");
        foreach (var root in new[] { "/home/steam/Steam/steamapps/common/PalServer", "/home/steam/steamcmd/steamapps/common/PalServer", "/opt/palserver" })
        {
            yield return Path.Combine(root, "liboo2corelinux64.so.9");
            yield return Path.Combine(root, "liboo2corelinux64.so");
            yield return Path.Combine(root, "Pal", "Binaries", "Linux", "liboo2corelinux64.so.9");
            yield return Path.Combine(root, "Pal", "Binaries", "Linux", "liboo2corelinux64.so");
        }
    }

    /// <summary>
    /// Parameter order and widths must match the native export. Decompress passes zero or null for
    /// every optional argument.
    /// </summary>
    private delegate long OodleLzDecompressDelegate(
        IntPtr compBuf, long compBufSize, IntPtr rawBuf, long rawLen,
        int fuzzSafe, int checkCrc, int verbosity, IntPtr decBufBase, long decBufSize,
        IntPtr fpCallback, IntPtr callbackUserData, IntPtr decoderMemory, long decoderMemorySize, int threadPhase);

    private delegate long OodleLzCompressDelegate(
        int compressor, IntPtr rawBuf, long rawLen, IntPtr compBuf, int level,
        IntPtr options, IntPtr dictionaryBase, IntPtr lrm, IntPtr scratchMem, long scratchSize);

    /// <summary>
    /// The default Lazy mode runs LoadApi once across threads and caches an exception it throws, so
    /// later calls rethrow it.
    /// </summary>
    private static readonly Lazy<(OodleLzDecompressDelegate Decompress, OodleLzCompressDelegate Compress)> Api = new(LoadApi);
}
