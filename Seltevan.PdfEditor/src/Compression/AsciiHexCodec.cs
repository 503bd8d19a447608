/*
 * Decodes ASCII hex text into bytes, pairing digits high nibble first. It skips whitespace and
 * non-hex bytes and stops at the first '>'.
 */
namespace Seltevan.PdfEditor.Compression;

internal static class AsciiHexCodec
{
    public static byte[] Decompress(byte[] data)
    {
        if (data == null || data.Length == 0) return Array.Empty<byte>();
        using MemoryStream outStream = new(data.Length / 2 + 1);
        // -1 means no digit is pending; otherwise this holds the first digit of the current pair,
        // so "4 1" decodes to 0x41.
        int highNibble = -1;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            if (b == (byte)'>') break; // EOD marker
            if (IsWhitespace(b)) continue;
            int hex = HexValue(b);
            if (hex < 0) continue;
            if (highNibble < 0) highNibble = hex;
            else { outStream.WriteByte((byte)((highNibble << 4) | hex)); highNibble = -1; }
        }
        // Odd digit at end: treat as high digit with low 0
        if (highNibble >= 0) outStream.WriteByte((byte)(highNibble << 4));
        return outStream.ToArray();
    }

    /// <summary>
    /// Returns 0–15 for a hex digit of either case, or -1 so the caller drops the byte.
    /// </summary>
    private static int HexValue(byte b)
    {
        if (b >= (byte)'0' && b <= (byte)'9') return b - (byte)'0';
        if (b >= (byte)'a' && b <= (byte)'f') return b - (byte)'a' + 10;
        if (b >= (byte)'A' && b <= (byte)'F') return b - (byte)'A' + 10;
        return -1;
    }

    private static bool IsWhitespace(byte b) => b == 0x00 || b == 0x09 || b == 0x0A || b == 0x0C || b == 0x0D || b == 0x20;
}
