/*
 * Shrinks an interleaved 8-bit raster by averaging, for each output pixel, the block of source
 * pixels that maps onto it. Source spans come from integer division of the output index by the
 * scale, and each block is summed per component and divided by its area. One- and three-channel
 * images use dedicated loops, while two- and four-channel images share a generic one.
 */
using System;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Pixel-level downsampling for raster images. Area-average box filter per output pixel;
/// deterministic.
/// </summary>
internal static class ImageDownsampler
{
    internal static byte[] Downsample(byte[] pixels, int width, int height, int components, int targetWidth, int targetHeight)
    {
        if (pixels == null) throw new ArgumentNullException(nameof(pixels));
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (components < 1 || components > 4)
            throw new ArgumentOutOfRangeException(nameof(components), "Must be 1, 3, or 4.");
        if (targetWidth <= 0) throw new ArgumentOutOfRangeException(nameof(targetWidth));
        if (targetHeight <= 0) throw new ArgumentOutOfRangeException(nameof(targetHeight));

        // Bytes beyond width × height × components are ignored, and a shorter array is rejected.
        long srcBytes = (long)width * height * components;
        if (pixels.Length < srcBytes)
            throw new ArgumentException(
                $"Pixel array too small: expected at least {srcBytes} bytes, got {pixels.Length}.");

        // When neither dimension shrinks, a trimmed copy is returned instead of an enlarged image;
        // if only one dimension shrinks, the loop below still runs.
        if (targetWidth >= width && targetHeight >= height)
        {
            var copy = new byte[srcBytes];
            Buffer.BlockCopy(pixels, 0, copy, 0, (int)srcBytes);
            return copy;
        }

        int rowStride = width * components;
        int outRowStride = targetWidth * components;
        var output = new byte[targetWidth * targetHeight * components];

        for (var dy = 0; dy < targetHeight; dy++)
        {
            // Example: reducing height 10 to 3 gives row spans 0–3, 3–6 and 6–10, so the last
            // output row averages four rows.
            var sy0 = (int)((long)dy * height / targetHeight);
            var sy1 = (int)((long)(dy + 1) * height / targetHeight);
            // Where the target is larger, a span would be empty, and widening it to one pixel
            // repeats source pixels: width 4 to 8 maps output columns 0 and 1 both to column 0.
            if (sy1 <= sy0) sy1 = sy0 + 1;
            if (sy1 > height) sy1 = height;

            for (var dx = 0; dx < targetWidth; dx++)
            {
                var sx0 = (int)((long)dx * width / targetWidth);
                var sx1 = (int)((long)(dx + 1) * width / targetWidth);
                if (sx1 <= sx0) sx1 = sx0 + 1;
                if (sx1 > width) sx1 = width;

                var areaCount = (sy1 - sy0) * (sx1 - sx0);

                if (components == 1)
                {
                    int sum = 0;
                    for (var sy = sy0; sy < sy1; sy++)
                    {
                        var srcRow = sy * rowStride;
                        for (var sx = sx0; sx < sx1; sx++)
                            sum += pixels[srcRow + sx];
                    }
                    // Integer division truncates, so a sum of 511 over 2 pixels gives 255.
                    output[(dy * outRowStride) + dx] = (byte)(sum / areaCount);
                }
                else if (components == 3)
                {
                    int sumR = 0, sumG = 0, sumB = 0;
                    for (var sy = sy0; sy < sy1; sy++)
                    {
                        var srcRow = sy * rowStride;
                        for (var sx = sx0; sx < sx1; sx++)
                        {
                            var s = srcRow + (sx * 3);
                            sumR += pixels[s];
                            sumG += pixels[s + 1];
                            sumB += pixels[s + 2];
                        }
                    }
                    var dOff = (dy * outRowStride) + (dx * 3);
                    output[dOff] = (byte)(sumR / areaCount);
                    output[dOff + 1] = (byte)(sumG / areaCount);
                    output[dOff + 2] = (byte)(sumB / areaCount);
                }
                else // 2 or 4 components
                {
                    // Allocated per output pixel, so the sums start at zero.
                    var sums = new int[components];
                    for (var sy = sy0; sy < sy1; sy++)
                    {
                        var srcRow = sy * rowStride;
                        for (var sx = sx0; sx < sx1; sx++)
                        {
                            var s = srcRow + (sx * components);
                            for (var k = 0; k < components; k++) sums[k] += pixels[s + k];
                        }
                    }
                    var dOff = (dy * outRowStride) + (dx * components);
                    for (var k = 0; k < components; k++) output[dOff + k] = (byte)(sums[k] / areaCount);
                }
            }
        }

        return output;
    }
}
