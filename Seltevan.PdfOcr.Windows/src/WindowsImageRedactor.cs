/*
 * Burns redaction boxes into an image. The bytes are decoded and redrawn onto a 32-bit ARGB
 * bitmap. Each box is clamped to the image and filled solid black or white, and any label text is
 * drawn in the opposite colour at the largest size that fits. Input that starts with the JPEG
 * start-of-image marker is written back as JPEG at quality 90 when a JPEG encoder is found; any
 * other input comes back as PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Versioning;
namespace Seltevan.PdfOcr.Windows
{
    [SupportedOSPlatform("windows")]
    public sealed class WindowsImageRedactor : IImageRedactor
    {
        private const long JpegQuality = 90L;
        public byte[] Burn(byte[] imageBytes, IReadOnlyList<RedactionBox> boxes)
        {
            if (imageBytes == null) throw new ArgumentNullException(nameof(imageBytes));
            // A null or empty box list returns the caller's own array, with no decode or
            // re-encode, so the format is left as it was.
            if (boxes == null || boxes.Count == 0) return imageBytes;
            // 0xFF 0xD8 is the JPEG start-of-image marker; the input must be at least three bytes
            // long before the marker is checked.
            bool wasJpeg = imageBytes.Length > 2
                && imageBytes[0] == 0xFF && imageBytes[1] == 0xD8;
            using (var inMs = new MemoryStream(imageBytes))
            using (var source = Image.FromStream(inMs))
            using (var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
            {
                using (var gfx = Graphics.FromImage(bitmap))
                {
                    gfx.DrawImage(source, 0, 0, source.Width, source.Height);
                    gfx.SmoothingMode = SmoothingMode.AntiAlias;
                    gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    foreach (RedactionBox b in boxes)
                    {
                        Rectangle r = Clamp(b, bitmap.Width, bitmap.Height);
                        // Boxes that lie fully outside the image clamp to zero width or height and
                        // are skipped.
                        if (r.Width <= 0 || r.Height <= 0) continue;
                        using (var brush = new SolidBrush(
                            b.Fill == RedactionFill.Black ? Color.Black : Color.White))
                            gfx.FillRectangle(brush, r);
                        if (!string.IsNullOrEmpty(b.Text))
                        {
                            // The text takes the colour opposite the fill so it stays readable on
                            // it.
                            var textColor = b.Fill == RedactionFill.Black ? Color.White : Color.Black;
                            DrawFittedText(gfx, b.Text, r, textColor);
                        }
                    }
                }
                using (var outMs = new MemoryStream())
                {
                    if (wasJpeg && TryGetJpegEncoder(out ImageCodecInfo jpeg))
                    {
                        using (EncoderParameters ep = new EncoderParameters(1))
                        {
                            ep.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                            bitmap.Save(outMs, jpeg, ep);
                        }
                    }
                    else
                    {
                        bitmap.Save(outMs, ImageFormat.Png);
                    }
                    return outMs.ToArray();
                }
            }
        }
        private static bool TryGetJpegEncoder(out ImageCodecInfo codec)
        {
            foreach (var c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) { codec = c; return true; }
            codec = null;
            return false;
        }
        /// <summary>
        /// Intersects the box with the image bounds. For a 100-pixel-wide image, X=-10 and Width=30
        /// give x1=0 and x2=20, so the width is 20. X=120 and Width=10 give x1=120 and x2=100, so
        /// the width clamps to 0.
        /// </summary>
        private static Rectangle Clamp(RedactionBox box, int imgW, int imgH)
        {
            int x1 = Math.Max(0, box.X);
            int y1 = Math.Max(0, box.Y);
            int x2 = Math.Min(imgW, box.X + box.Width);
            int y2 = Math.Min(imgH, box.Y + box.Height);
            return new Rectangle(x1, y1, Math.Max(0, x2 - x1), Math.Max(0, y2 - y1));
        }
        private static void DrawFittedText(Graphics g, string text, Rectangle rect, Color color)
        {
            using (var brush = new SolidBrush(color))
            {
                var fmt = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                    FormatFlags = StringFormatFlags.NoWrap
                };
                // Tries pixel font sizes from 72% of the box height downward in 1-pixel steps and
                // draws at the first size whose measured text fits both width and height; a
                // 50-pixel box tries 36, 35 and so on down to 4. Boxes under about 6 pixels tall
                // start below 4, so the loop body never runs.
                for (float size = rect.Height * 0.72f; size >= 4f; size -= 1f)
                {
                    using (var font = new Font("Arial", size, GraphicsUnit.Pixel))
                    {
                        SizeF s = g.MeasureString(text, font);
                        if (s.Width <= rect.Width && s.Height <= rect.Height)
                        {
                            g.DrawString(text, font, brush, rect, fmt);
                            return;
                        }
                    }
                }
                // When no size fits, the text is still drawn at the 4-pixel floor.
                using (var smallFont = new Font("Arial", 4f, GraphicsUnit.Pixel))
                    g.DrawString(text, smallFont, brush, rect, fmt);
            }
        }
    }
}
