using System;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// A simple 8-bit luminance buffer for OCR rendering: grayscale renders straight
    /// into this (no RGB expansion, no floating point), with helpers for rotation,
    /// cropping and ink measurement.
    /// </summary>
    internal sealed class GrayBitmap
    {
        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Pixels;

        public GrayBitmap(int w, int h, byte fill = 255)
        {
            // Sizes below 1 are raised to 1, so the buffer is never empty and the ratio methods
            // never divide by zero.
            if (w < 1) w = 1;
            if (h < 1) h = 1;
            // Multiplied as long so an oversized request is rejected instead of overflowing the
            // int size.
            long need = (long)w * (long)h;
            if (need > int.MaxValue)
                throw new ArgumentException("Bitmap " + w + "×" + h + " is too large (" + need + " pixels).", "w");
            Width = w;
            Height = h;
            Pixels = new byte[(int)need];
            // A new array is already all zero, so filling is needed only for other values.
            if (fill != 0)
                for (int i = 0; i < Pixels.Length; i++) Pixels[i] = fill;
        }

        public byte this[int x, int y]
        {
            // Reads outside the buffer return white and writes there are ignored, so callers can
            // draw past the edges.
            get => (x < 0 || y < 0 || x >= Width || y >= Height) ? (byte)255 : Pixels[y * Width + x];
            set { if (x >= 0 && y >= 0 && x < Width && y < Height) Pixels[y * Width + x] = value; }
        }

        /// <summary>Returns a copy rotated clockwise by the given angle; any other angle returns this instance.</summary>
        /// <param name="degrees">90/180/270 or -90/-180/-270.</param>
        public GrayBitmap RotateClockwise(int degrees)
        {
            // C# remainder keeps the sign: -90 gives -90, which becomes 270.
            int d = degrees % 360;
            if (d < 0) d += 360;
            switch (d)
            {
                case 90:
                case 180:
                case 270:
                    {
                        bool swap = d != 180;
                        // Filled with 0 since every destination pixel is written below.
                        var dst = new GrayBitmap(swap ? Height : Width, swap ? Width : Height, 0);
                        var src = Pixels;
                        var dstPx = dst.Pixels;
                        int dstW = dst.Width;
                        for (int y = 0; y < Height; y++)
                        {
                            int row = y * Width;
                            for (int x = 0; x < Width; x++)
                            {
                                int nx, ny;
                                // Width 3, height 2 at 90 degrees: source (0,0) lands at (1,0),
                                // the top-right of the 2x3 result.
                                if (d == 90) { nx = Height - 1 - y; ny = x; }
                                else if (d == 180) { nx = Width - 1 - x; ny = Height - 1 - y; }
                                else { nx = y; ny = Width - 1 - x; }
                                dstPx[ny * dstW + nx] = src[row + x];
                            }
                        }
                        return dst;
                    }
                default:
                    return this;
            }
        }

        /// <summary>PNG bytes for this buffer.</summary>
        public byte[] ToPng() => PngEncoder.EncodeGray(Pixels, Width, Height);

        /// <summary>
        /// Copies a rectangle out of this buffer; area outside the source reads as white.
        /// </summary>
        public GrayBitmap Crop(int x, int y, int w, int h)
        {
            // The constructor raises a size below 1 to 1, so loops use the crop's real size, not w
            // and h.
            var crop = new GrayBitmap(w, h, 255);
            int cw = crop.Width;
            int ch = crop.Height;
            for (int cy = 0; cy < ch; cy++)
            {
                int sy = y + cy;
                if (sy < 0 || sy >= Height) continue;
                int srcRow = sy * Width;
                int dstRow = cy * cw;
                for (int cx = 0; cx < cw; cx++)
                {
                    int sx = x + cx;
                    if (sx < 0 || sx >= Width) continue;
                    crop.Pixels[dstRow + cx] = Pixels[srcRow + sx];
                }
            }
            return crop;
        }

        /// <summary>0..1, darker pixels carry more ink; a blank page is ~0, solid black ~1.</summary>
        public double InkRatio()
        {
            long sum = 0;
            // Summed as long; each pixel adds at most 255.
            for (int i = 0; i < Pixels.Length; i++) sum += 255 - Pixels[i];
            // All-black gives 1, all-white gives 0.
            return sum / (255.0 * Pixels.Length);
        }

        /// <summary>Fraction of pixels below the threshold (mid-gray by default).</summary>
        public double InkPixelRatio(byte threshold = 128)
        {
            int n = 0;
            for (int i = 0; i < Pixels.Length; i++) if (Pixels[i] < threshold) n++;
            return (double)n / Pixels.Length;
        }

        /// <summary>Bounding box (left, top, right, bottom) of pixels below the threshold, or null when blank.</summary>
        public int[]? InkBounds(byte threshold = 128)
        {
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int y = 0; y < Height; y++)
            {
                int row = y * Width;
                for (int x = 0; x < Width; x++)
                {
                    if (Pixels[row + x] >= threshold) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            // maxX stays -1 only when no pixel is below the threshold.
            return maxX < 0 ? null : new[] { minX, minY, maxX, maxY };
        }

        public void Fill(byte value)
        {
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = value;
        }
    }
}
