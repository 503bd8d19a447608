/*
 * Decodes run-length data. A length byte below 128 copies the next b+1 bytes, one above 128
 * repeats the next byte 257−b times, and 128 ends the data.
 */
namespace Seltevan.PdfEditor.Compression;

internal static class RunLengthCodec
{
    public static byte[] Decompress(byte[] data)
    {
        if (data == null || data.Length == 0) return Array.Empty<byte>();
        using MemoryStream output = new(data.Length);
        int pos = 0;

        while (pos < data.Length)
        {
            byte b = data[pos++];
            if (b == 0x80) break; // EOD
            if (b < 0x80)
            {
                int literalLen = b + 1;
                // A literal run cut short by the end of the data is copied only as far as the data
                // goes.
                if (pos + literalLen > data.Length) literalLen = data.Length - pos;
                if (literalLen > 0) { output.Write(data, pos, literalLen); pos += literalLen; }
            }
            else
            {
                // For example, 0xFE gives 257−254 = 3 copies.
                int runLen = 257 - b;
                if (pos >= data.Length) break;
                byte value = data[pos++];
                for (int j = 0; j < runLen; j++) output.WriteByte(value);
            }
        }

        return output.ToArray();
    }
}
