/*
 * Round-trips the engine's JPEG encoder and decoder for RGB and CMYK, checks the Code128 bar
 * widths and module count, and checks that the QR encoder rejects content too long for any
 * version.
 */
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor.Tests;

public class CodecTests
{
    [Theory]
    [InlineData(3)]   // RGB, stored as YCbCr
    [InlineData(4)]   // CMYK, stored as is under an Adobe marker
    public void JpegEncodedThenDecodedKeepsSizeAndPixels(int comps)
    {
        int w = 40, h = 24;
        var px = new byte[w * h * comps];
        for (int i = 0; i < px.Length; i++)
        {
            int p = i / comps;
            // Samples change with column, row and component, so a swapped or shifted channel would
            // fall outside the tolerance.
            px[i] = (byte)(30 + p % w * 3 + p / w * 2 + i % comps * 25);
        }

        // The encoding is lossy at quality 90, so each sample may differ from the original by up
        // to 12.
        var decoded = JpegDecoder.Decode(JpegEncoder.Encode(px, w, h, comps, 90), -1);

        Assert.NotNull(decoded);
        Assert.Equal((w, h, comps), (decoded!.Width, decoded.Height, decoded.Components));
        Assert.Equal(px.Length, decoded.Samples.Length);
        Assert.All(Enumerable.Range(0, px.Length), i => Assert.InRange(decoded.Samples[i] - px[i], -12, 12));
    }

    [Fact]
    public void Code128WidthsRunFromStartBarToStopBar()
    {
        int[] bars = Code128Encoder.Encode("ABC");

        Assert.Equal([2, 1, 1, 2, 1, 4], bars[..6]);          // Start B opens with a bar
        Assert.Equal([2, 3, 3, 1, 1, 1, 2], bars[^7..]);      // stop pattern closes with a bar
        // Start, the three characters and the check symbol take 11 modules each, and the stop
        // pattern takes 13: 11 × 5 + 13 = 68.
        Assert.Equal(11 * 5 + 13, Code128Encoder.ModuleCount(bars));   // start, 3 chars, check, stop
    }

    [Fact]
    public void QrContentTooLongThrowsAndHasNoVersion()
    {
        // At error correction level H, 3000 bytes don't fit in any QR version. RequiredVersion
        // returns a negative number, and Encode throws with "too long" in its message.
        string content = new('x', 3000);

        Assert.True(QrCodeEncoder.RequiredVersion(content, QrErrorCorrection.H) < 0);
        var ex = Assert.Throws<ArgumentException>(() => QrCodeEncoder.Encode(content, QrErrorCorrection.H));
        Assert.Contains("too long", ex.Message);
    }
}
