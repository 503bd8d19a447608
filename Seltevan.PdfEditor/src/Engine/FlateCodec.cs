using System;
using System.IO;
using System.IO.Compression;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Wrapper around System.IO.Compression.DeflateStream.
/// Accepts data with or without a Zlib header (first 2 bytes).
/// </summary>
internal static class FlateCodec
{
    /// <summary>
    /// The header is detected only by the low nibble being 8. A raw deflate stream whose first byte
    /// matches is retried from offset 0 if decoding at offset 2 fails.
    /// </summary>
    public static byte[] Decompress(byte[] data)
    {
        int offset = 0;
        // If the first byte looks like a zlib header (compression method 8), skip the header
        if (data.Length >= 2 && (data[0] & 0x0F) == 0x08)
            offset = 2;

        // Try with detected offset first
        Exception firstError;
        try
        {
            return DeflateDecompress(data, offset);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException or ArgumentException or InvalidOperationException)
        {
            firstError = ex;
        }

        // Try the other offset
        int alternateOffset = offset == 2 ? 0 : 2;
        // A stream shorter than 2 bytes can still be retried from offset 2 when the detected
        // offset was 0 and the length is greater than 2.
        if (alternateOffset < data.Length)
        {
            try
            {
                return DeflateDecompress(data, alternateOffset);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException or ArgumentException or InvalidOperationException)
            {
                // Fall through to report the first error
            }
        }

        // If all attempts failed, report the first error
        if (firstError is InvalidDataException)
            throw firstError;
        // Callers always receive InvalidDataException, wrapping other failure types, and the error
        // refers to the first attempt, not the fallback.
        throw new InvalidDataException("FlateDecode failed: " + firstError.Message, firstError);
    }

    private static byte[] DeflateDecompress(byte[] data, int offset)
    {
        using var input = new MemoryStream(data, offset, data.Length - offset);
        // DeflateStream reads raw deflate only, so the zlib header must be skipped by the offset
        // and the trailing Adler-32 is left unread.
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflate.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Compress data with zlib header + deflate (RFC 1950).
    /// Used when re-encoding PDF stream data after modifications.
    /// </summary>
    public static byte[] Compress(byte[] data)
    {
        using var output = new MemoryStream();
        // Zlib header: CMF=0x78, FLG=0x9C (default compression)
        output.WriteByte(0x78);
        // 0x789C passes the zlib check: 0x789C = 30876 = 31 * 996.
        output.WriteByte(0x9C);
        // The stream must be disposed before the checksum is written, so that the final deflate
        // block is flushed ahead of the trailer.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(data, 0, data.Length);
        }
        // Adler32 checksum (big-endian)
        uint adler = Adler32(data);
        // Adler-32 is written big-endian over the uncompressed data, as zlib requires.
        output.WriteByte((byte)(adler >> 24));
        output.WriteByte((byte)(adler >> 16));
        output.WriteByte((byte)(adler >> 8));
        output.WriteByte((byte)adler);
        return output.ToArray();
    }

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        for (int i = 0; i < data.Length; i++)
        {
            // Taking the modulo on every byte keeps both sums below 65521, so they never overflow
            // uint.
            a = (a + data[i]) % 65521;
            b = (b + a) % 65521;
        }
        return (b << 16) | a;
    }
}
