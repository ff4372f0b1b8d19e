using System.Buffers.Binary;
using System.Globalization;

namespace PalworldSaveConverter.Core;

/// <summary>
/// Converts a 32-hex player ID (a Players\&lt;id&gt;.sav file name) to the forms found in save payloads.
/// </summary>
public static class GuidCodec
{
    /// <summary>
    /// Trims the value and drops "-" separators; anything but 32 hex digits is rejected.
    /// </summary>
    public static string NormalizePlayerId(string value)
    {
        var normalized = value.Trim().Replace("-", string.Empty, StringComparison.Ordinal);
        if (normalized.Length != 32 || !normalized.All(Uri.IsHexDigit))
        {
            throw new ArgumentException($"A player ID must be 32 hexadecimal characters: '{value}'.");
        }

        return normalized.ToUpperInvariant();
    }

    /// <summary>
    /// Each 8-hex group is one uint32, stored little-endian.
    /// </summary>
    public static byte[] ToUnrealGuidBytes(string id)
    {
        var bytes = new byte[16];
        for (var i = 0; i < 4; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), uint.Parse(id.AsSpan(i * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        return bytes;
    }

    public static string ToDashed(string id) =>
        $"{id[..8]}-{id[8..12]}-{id[12..16]}-{id[16..20]}-{id[20..]}".ToUpperInvariant();
}
