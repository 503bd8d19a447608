using System.Buffers.Binary;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Minimal PNG writer: 8-bit gray or RGB, no filtering, zlib through <see cref="FlateCodec"/>.
/// </summary>
internal static class PngEncoder
{
    public static byte[] EncodeGray(byte[] pixels, int w, int h) => Encode(pixels, w, h, 1, 0);

    public static byte[] EncodeRgb(byte[] pixels, int w, int h) => Encode(pixels, w, h, 3, 2);

    private static byte[] Encode(byte[] pixels, int w, int h, int comps, byte colorType)
    {
        int stride = w * comps;
        // Each scanline is preceded by its filter type byte (0 = None).
        var raw = new byte[(stride + 1) * h];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(pixels, y * stride, raw, y * (stride + 1) + 1, stride);

        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
        ihdr[8] = 8;            // bit depth
        ihdr[9] = colorType;    // 0 = gray, 2 = RGB; compression, filter and interlace stay 0

        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", FlateCodec.Compress(raw));
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        byte[] typeBytes = Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        // The CRC covers the chunk type and data, not the length.
        uint crc = Crc(0xFFFFFFFF, typeBytes);
        crc = Crc(crc, data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        s.Write(word);
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(uint crc, byte[] data)
    {
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
