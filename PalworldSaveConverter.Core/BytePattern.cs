namespace PalworldSaveConverter.Core;

/// <summary>
/// Finds non-overlapping occurrences of a byte pattern, scanning left to right.
/// </summary>
public static class BytePattern
{
    /// <summary>
    /// Returns a new array; the source array is never changed.
    /// </summary>
    public static byte[] Replace(byte[] source, byte[] pattern, byte[] replacement, out int count)
    {
        using var output = new MemoryStream(source.Length);
        count = 0;
        var start = 0;
        for (var index = IndexOf(source, pattern, 0); index >= 0; index = IndexOf(source, pattern, start))
        {
            output.Write(source, start, index - start);
            output.Write(replacement);
            start = index + pattern.Length;
            count++;
        }

        output.Write(source, start, source.Length - start);
        return output.ToArray();
    }

    public static int Count(byte[] source, byte[] pattern)
    {
        var count = 0;
        for (var index = IndexOf(source, pattern, 0); index >= 0; index = IndexOf(source, pattern, index + pattern.Length))
        {
            count++;
        }

        return count;
    }

    private static int IndexOf(byte[] source, byte[] pattern, int start)
    {
        var index = source.AsSpan(start).IndexOf(pattern);
        return index < 0 ? index : start + index;
    }
}
