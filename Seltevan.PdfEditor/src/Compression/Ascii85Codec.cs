/*
 * Decodes Ascii85 (base-85) text into binary. Decompress reads the digits '!' to 'u' into a 32-bit
 * accumulator and writes four bytes for each group of five digits. FlushGroup handles a shorter
 * group and resets the shared accumulator and count through its ref parameters.
 */
namespace Seltevan.PdfEditor.Compression;

internal static class Ascii85Codec
{
    public static byte[] Decompress(byte[] data)
    {
        if (data == null || data.Length == 0) return Array.Empty<byte>();
        using MemoryStream output = new();
        uint accumulator = 0;
        int count = 0;

        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            // EOD marker: ~>
            if (b == (byte)'~')
            {
                // A '~' followed by '>' ends decoding even if more data follows, while a lone '~'
                // is skipped.
                if (i + 1 < data.Length && data[i + 1] == (byte)'>') break;
                else continue;
            }
            if (IsWhitespace(b)) continue;
            // A 'z' stands for four zero bytes.
            if (b == (byte)'z')
            {
                if (count != 0) FlushGroup(output, accumulator, count, ref accumulator, ref count);
                output.WriteByte(0); output.WriteByte(0); output.WriteByte(0); output.WriteByte(0);
                continue;
            }
            // Bytes outside '!'..'u' that are not whitespace are dropped silently.
            if (b < 33 || b > 117) continue;

            // Each digit is its character minus 33. For example, "!!!!#" gives 0,0,0,0,2, so the
            // accumulator is 2 and the output is 00 00 00 02. unchecked lets a group above 2^32−1
            // wrap rather than throw.
            accumulator = unchecked(accumulator * 85 + (uint)(b - 33));
            count++;
            if (count == 5)
            {
                output.WriteByte((byte)((accumulator >> 24) & 0xFF));
                output.WriteByte((byte)((accumulator >> 16) & 0xFF));
                output.WriteByte((byte)((accumulator >> 8) & 0xFF));
                output.WriteByte((byte)(accumulator & 0xFF));
                accumulator = 0;
                count = 0;
            }
        }

        if (count > 0) FlushGroup(output, accumulator, count, ref accumulator, ref count);

        return output.ToArray();
    }

    private static void FlushGroup(MemoryStream output, uint accumulator, int count,
        ref uint accRef, ref int countRef)
    {
        // Partial group: pad with 'u' (84) to make 5 chars
        uint acc = accumulator;
        // Padding with the highest digit, 84, rounds the group up, so n digits yield n−1 bytes and
        // a single leftover digit yields nothing.
        for (int j = count; j < 5; j++) acc = unchecked(acc * 85 + 84);
        // Output count-1 bytes
        int bytesToOutput = count - 1;
        if (bytesToOutput >= 1) output.WriteByte((byte)((acc >> 24) & 0xFF));
        if (bytesToOutput >= 2) output.WriteByte((byte)((acc >> 16) & 0xFF));
        if (bytesToOutput >= 3) output.WriteByte((byte)((acc >> 8) & 0xFF));
        if (bytesToOutput >= 4) output.WriteByte((byte)(acc & 0xFF));
        accRef = 0;
        countRef = 0;
    }

    private static bool IsWhitespace(byte b) =>
        b == 0x00 || b == 0x09 || b == 0x0A || b == 0x0C || b == 0x0D || b == 0x20;
}
