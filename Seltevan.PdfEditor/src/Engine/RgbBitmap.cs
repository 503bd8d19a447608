using System;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// An 8-bit interleaved RGB canvas (3 bytes per pixel, no alpha), the colour counterpart
    /// of <see cref="GrayBitmap"/>.
    ///
    /// Pixel (x, y) lives at <c>Pixels[(y * Width + x) * 3 .. +2]</c> as (r, g, b).
    /// </summary>
    internal sealed class RgbBitmap
    {
        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Pixels;   // length = Width * Height * 3

        /// <summary>
        /// Allocates a <paramref name="w"/> x <paramref name="h"/> RGB buffer filled with the
        /// given (r, g, b) triple (default opaque white).
        /// A zero or negative dimension is clamped to 1 so callers never hold an unusable handle.
        /// </summary>
        public RgbBitmap(int w, int h, byte r = 255, byte g = 255, byte b = 255)
        {
            if (w < 1) w = 1;
            if (h < 1) h = 1;
            // Width*Height*3 in a 32-bit int would silently overflow/wrap and allocate a garbage-small
            // buffer for a multi-tens-of-megapixel page; refuse anything above int.MaxValue bytes.
            long byteSize = (long)w * h * 3;
            // The size is computed in long first. The cast to int below relies on this check
            // having passed.
            if (byteSize > int.MaxValue) throw new ArgumentException($"Bitmap {w}×{h} is too large ({byteSize} bytes).", nameof(w));
            Width = w;
            Height = h;
            // .NET zero-initialises managed arrays; only byte-fill when a non-black colour is requested.
            Pixels = new byte[(int)byteSize];
            // A black fill needs no pass, because the zero-initialised array already holds (0, 0,
            // 0).
            if (r == 0 && g == 0 && b == 0) return;
            // The fill steps 3 bytes at a time; Pixels.Length is always a multiple of 3.
            for (int i = 0; i < Pixels.Length; i += 3) { Pixels[i] = r; Pixels[i + 1] = g; Pixels[i + 2] = b; }
        }

        /// <summary>
        /// Encodes this RGB canvas as a PNG.
        /// </summary>
        public byte[] ToPng() => PngEncoder.EncodeRgb(Pixels, Width, Height);
    }
}
