using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// The dark pixels of a placed image, held as one bitmap, so callers can ask which bands of the
/// page the image actually paints instead of treating its whole rectangle as painted.
///
/// A gray or RGB smask gates the test by its own alpha, so a dark sample that is mostly transparent
/// is not held as part of the picture.
/// </summary>
internal sealed class BackdropRaster
{
    private const int DarkBelow = 200;
    private const int AlphaAbove = 64;
    // Upper bound on the number of cells in the dark table.
    private const long MaxCells = 4_000_000;
    private readonly byte[] _dark;
    private readonly int _w;
    private readonly int _h;
    private readonly Matrix3x2 _ctm;
    private readonly double[] _clip;

    private BackdropRaster(byte[] dark, int w, int h, Matrix3x2 ctm, double[] clip)
    {
        _dark = dark;
        _w = w;
        _h = h;
        _ctm = ctm;
        _clip = clip;
    }

    /// <summary>Quadrilateral of the painted image: unit square through its content matrix.</summary>
    internal double[] Bounds => _ctm.TransformRect(new double[] { 0, 0, 1, 1 });

    /// <summary>Decodes what an image paints, or null when the image is not one this reader takes:
    /// it must be an image XObject drawn directly on the page, without shear or rotation, without an
    /// explicit /Mask, and with samples that decode to gray.</summary>
    internal static BackdropRaster Load(PdfDocument doc, PdfPage page, ContentItem image)
    {
        if (image is not { Kind: ContentItemKind.Image })
            return null;

        if (string.IsNullOrEmpty(image.XObjectName))
            return null;

        if (image.FormPath is { Length: > 0 })
            return null;

        var ctm = image.Ctm;
        // Only axis-aligned scaling can be inverted per axis by Cols and Rows. A zero or NaN A or
        // D is rejected, because both are later used as divisors.
        if (Math.Abs(ctm.B) > 1e-6 || Math.Abs(ctm.C) > 1e-6 ||
            !(Math.Abs(ctm.A) > 1e-9) || !(Math.Abs(ctm.D) > 1e-9))
            return null;

        var resources = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
        // When the page has no direct /Resources, the inherited one is used.
        resources ??= doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
        var xobjs = resources != null
            ? doc.ResolveIfRef(resources.Get("XObject")) as PdfDict
            : null;
        if (xobjs == null || doc.ResolveIfRef(xobjs.Get(image.XObjectName)) is not PdfStream imageStream)
            return null;

        // An explicit /Mask is left to the rectangle path.
        if (imageStream.Dict.Get("Mask") != null)
            return null;

        if (!TryDecodeGray(doc, imageStream, out var gray, out var gw, out var gh))
            return null;

        var alpha = (byte[])null;
        var aw = 0;
        var ah = 0;
        if (doc.ResolveIfRef(imageStream.Dict.Get("SMask")) is PdfStream smask)
        {
            if (!TryDecodeGray(doc, smask, out alpha, out aw, out ah))
                return null;
            if (aw <= 0 || ah <= 0)
                alpha = null;
        }

        // Diminished by the smallest integer factor that makes the table fit. Every image pixel marks
        // the cell it falls in, so no dark pixel is dropped by the reduction.
        var d = 1;
        // Grow the reduction factor until the reduced table fits MaxCells. Example: a 4000 x 3000
        // image has 12,000,000 cells, so d becomes 2 and the table is 2000 x 1500, which is
        // 3,000,000 cells.
        while ((long)((gw + d - 1) / d) * ((gh + d - 1) / d) > MaxCells)
            d++;
        var w = (gw + d - 1) / d;
        var h = (gh + d - 1) / d;
        var dark = new byte[w * h];
        for (var y = 0; y < gh; y++)
        {
            // A dark pixel counts unless the soft mask at its position is nearly transparent.
            var src = y * gw;
            var row = y / d * w;
            // The smask may differ in size from the image, so its row is found by scaling.
            // Example: a 1000-row image over a 250-row smask reads smask row 25 for image row 100.
            // The product is taken in long so that y times ah cannot overflow.
            var ay = alpha != null ? (int)((long)y * ah / gh) * aw : 0;
            for (var x = 0; x < gw; x++)
            {
                if (gray[src + x] >= DarkBelow)
                    continue;
                // Without an smask every dark pixel counts. With one, the sample must be at least
                // AlphaAbove, so mostly transparent dark pixels are not marked.
                if (alpha == null || alpha[ay + (int)((long)x * aw / gw)] >= AlphaAbove)
                    dark[row + x / d] = 1;
            }
        }
        return new BackdropRaster(dark, w, h, ctm, image.ClipBounds);
    }

    /// <summary>
    /// Bands of rows that hold dark inside the given column range, each as { low, high } in page
    /// space, limited to the image bounds, its clip and 'under'. Adjacent painted rows are merged
    /// into one band.
    /// </summary>
    internal List<double[]> PaintedBands(double x0, double x1, double under)
    {
        var bands = new List<double[]>();
        if (!Cols(x0, x1, out var c0, out var c1))
            return bands;
        var b = Bounds;
        var lo = b[1];
        if (under > b[3])
            under = b[3];
        if (_clip is { Length: >= 4 })
        {
            if (_clip[1] > lo)
                lo = _clip[1];
            if (_clip[3] < under)
                under = _clip[3];
        }
        // The range is empty or inverted once 'under' is clamped to the bounds and the clip, so
        // there are no bands.
        if (!(under > lo))
            return bands;
        Rows(lo, under, out var r0, out var r1);

        // With a negative D, table row 0 lies at the bottom of the page. The walk is then reversed
        // so bands still come out from the top of the page downward, which keeps the merge below
        // working and lets HighestPaintBelow read the first band.
        var down = _ctm.D < 0;
        double[] cur = null;
        for (var i = r0; i <= r1; i++)
        {
            var r = down ? r1 - (i - r0) : i;
            RowRange(r, out var t0, out var t1);
            // The 0.01 slack skips a row that only touches 'under' at its edge, so that row does
            // not form a thin band.
            if (t0 >= under - 0.01 || t1 <= lo)
                continue;
            if (t1 > under)
                t1 = under;
            if (t0 < lo)
                t0 = lo;
            if (!RowPainted(r, c0, c1))
            {
                // An unpainted row ends the current band, so the next painted row opens a new one.
                cur = null;
                continue;
            }
            // Rows are visited top down, so a painted row that starts where the current band ends
            // extends that band downward.
            if (cur != null && Math.Abs(cur[0] - t1) < 1e-6)
                cur[0] = t0;
            else
                bands.Add(cur = new[] { t0, t1 });
        }
        return bands;
    }

    /// <summary>The upper edge of the first painted band below 'under', or NaN when it paints none.</summary>
    internal double HighestPaintBelow(double x0, double x1, double under)
    {
        var b = PaintedBands(x0, x1, under);
        return b.Count > 0 ? b[0][1] : double.NaN;
    }

    /// <summary>
    /// True when the image paints nothing between y0 and y1 in the given column range.
    /// </summary>
    internal bool IsBlank(double x0, double x1, double y0, double y1)
    {
        var bands = PaintedBands(x0, x1, y1);
        for (var i = 0; i < bands.Count; i++)
            if (bands[i][1] > y0)
                return false;
        return true;
    }

    // Page space to cell: the picture maps the unit square onto the page through the content matrix,
    // so a page coordinate is normalized through E and A for columns and F and D for rows. Table rows
    // grow downward while page y grows up, so rows are taken from 1 minus the normalized value.
    private bool Cols(double x0, double x1, out int c0, out int c1)
    {
        if (_clip is { Length: >= 4 })
        {
            if (_clip[0] > x0)
                x0 = _clip[0];
            if (_clip[2] < x1)
                x1 = _clip[2];
        }
        var p = (x0 - _ctm.E) / _ctm.A;
        var q = (x1 - _ctm.E) / _ctm.A;
        if (p > q)
        {
            var t = p;
            p = q;
            q = t;
        }
        c0 = (int)Math.Floor(p * _w);
        // Ceiling minus one gives the last cell the range touches. Example: with _w of 100 and q
        // of 0.505, c1 is 50.
        c1 = (int)Math.Ceiling(q * _w) - 1;
        if (c0 < 0) c0 = 0;
        if (c1 > _w - 1) c1 = _w - 1;
        return c1 >= c0;
    }

    private void Rows(double y0, double y1, out int r0, out int r1)
    {
        var p = (y0 - _ctm.F) / _ctm.D;
        var q = (y1 - _ctm.F) / _ctm.D;
        if (p > q)
        {
            var t = p;
            p = q;
            q = t;
        }
        // Rows count downward from the top of the unit square, so the upper bound q gives the
        // first row.
        r0 = (int)Math.Floor((1 - q) * _h);
        r1 = (int)Math.Ceiling((1 - p) * _h) - 1;
        if (r0 < 0) r0 = 0;
        if (r1 > _h - 1) r1 = _h - 1;
    }

    private void RowRange(int r, out double lo, out double hi)
    {
        // RowRange is the inverse of Rows: row r covers normalized y from 1 minus r/_h down to 1
        // minus (r+1)/_h. Min and max keep the result ordered when D is negative.
        var a = _ctm.F + _ctm.D * (1 - (double)r / _h);
        var b = _ctm.F + _ctm.D * (1 - (double)(r + 1) / _h);
        lo = Math.Min(a, b);
        hi = Math.Max(a, b);
    }

    private bool RowPainted(int r, int c0, int c1)
    {
        var row = r * _w;
        for (var c = c0; c <= c1; c++)
            if (_dark[row + c] != 0)
                return true;
        return false;
    }

    /// <summary>
    /// Bitmap as 8-bit gray, 0 dark to 255 light. JPEG goes through the baseline decoder; JPX, CCITT
    /// and JBIG2 streams are refused. Only 8- and 16-bit samples with 1, 3 or 4 components and 1-bit
    /// single-component samples are taken.
    /// </summary>
    private static bool TryDecodeGray(PdfDocument doc, PdfStream stream, out byte[] gray, out int w, out int h)
    {
        gray = Array.Empty<byte>();
        var d = stream.Dict;
        w = (int)d.GetInt("Width").GetValueOrDefault();
        h = (int)d.GetInt("Height").GetValueOrDefault();
        // This caps the decoded gray buffer at 80,000,000 bytes and keeps w * h within the int
        // range.
        if (w <= 0 || h <= 0 || (long)w * h > 80_000_000)
            return false;

        var bpc = (int)d.GetInt("BitsPerComponent").GetValueOrDefault(8);
        var isMask = doc.ResolveIfRef(d.Get("ImageMask")) is PdfBool mask && mask.Value;
        if (isMask)
            bpc = 1;

        var comps = isMask ? 1 : PdfOptimizer.ColorComponents(doc, d);
        // Two-component color spaces are not handled.
        if (comps is < 1 or > 4 or 2)
            return false;

        var filter = LastFilter(doc, d);

        byte[] samples;
        if (filter == "DCTDecode")
        {
            if (bpc != 8)
                return false;
            var jpeg = stream.GetDecodedData();
            var head = JpegDecoder.ReadHeader(jpeg);
            if (head is not { Supported: true } || head.Width != w || head.Height != h)
                return false;
            // The header was already matched against Width and Height, so only the component count
            // is checked here.
            var s = JpegDecoder.Decode(jpeg, -1);
            if (s is not { Components: var sc } || sc != comps || s.Samples == null)
                return false;
            samples = s.Samples;
        }
        else if (filter is "JPXDecode" or "CCITTFaxDecode" or "JBIG2Decode")
        {
            return false;
        }
        else
        {
            samples = stream.GetDecodedData();
            if (samples == null)
                return false;
        }

        var inv = DecodeInverted(doc, d);
        gray = new byte[w * h];

        if (bpc is 8 or 16)
        {
            var bytesPer = bpc / 8;
            // For 16-bit samples only the first, high-order byte of each component is read.
            var stride = (long)w * comps * bytesPer;
            if (samples.Length < stride * h)
                return false;
            for (var y = 0; y < h; y++)
            {
                var o = y * stride;
                var g = y * w;
                for (var x = 0; x < w; x++)
                {
                    var p = o + (long)x * comps * bytesPer;
                    var v = comps == 1
                        ? samples[p]
                        : comps == 3
                            ? (samples[p] * 77 + samples[p + bytesPer] * 151 + samples[p + 2 * bytesPer] * 28) >> 8
                            : 0;
                    if (comps == 4)
                    {
                        int c = samples[p];
                        int m = samples[p + bytesPer];
                        int yy = samples[p + 2 * bytesPer];
                        int k = samples[p + 3 * bytesPer];
                        if (inv)
                        {
                            c = 255 - c;
                            m = 255 - m;
                            yy = 255 - yy;
                            k = 255 - k;
                        }
                        var mx = Math.Max(c, Math.Max(m, yy));
                        // CMYK to gray is (1-k)(1-max(c,m,y)). Example: c=0, m=0, y=0, k=128 gives
                        // 127*255/255, which is 127.
                        gray[g + x] = (byte)((255 - k) * (255 - mx) / 255);
                        continue;
                    }
                    if (inv)
                        v = 255 - v;
                    gray[g + x] = (byte)v;
                }
            }
            return true;
        }

        if (bpc == 1 && comps == 1)
        {
            var stride = (w + 7) / 8;
            if (samples.Length < (long)stride * h)
                return false;
            for (var y = 0; y < h; y++)
            {
                var o = y * stride;
                var g = y * w;
                for (var x = 0; x < w; x++)
                {
                    var bit = (samples[o + (x >> 3)] & (0x80 >> (x & 7))) != 0;
                    if (inv)
                        bit = !bit;
                    // A set bit is stored as 255, which is light. A Decode of [1 0] flips it to 0,
                    // which is dark.
                    gray[g + x] = bit ? (byte)255 : (byte)0;
                }
            }
            return true;
        }

        return false;
    }

    private static string LastFilter(PdfDocument doc, PdfDict d)
    {
        if (doc.ResolveIfRef(d.Get("Filter")) is PdfName n)
            return n.Value;
        if (doc.ResolveIfRef(d.Get("Filter")) is PdfArray { Count: > 0 } a)
            return (doc.ResolveIfRef(a[^1]) as PdfName)?.Value;
        return null;
    }

    private static bool DecodeInverted(PdfDocument doc, PdfDict d)
    {
        if (doc.ResolveIfRef(d.Get("Decode")) is not PdfArray f || f.Count < 2)
            return false;
        // Only a first pair that decreases, such as [1 0], counts as inverted. Any other values
        // leave the samples as they are.
        return Num(doc.ResolveIfRef(f[0])) > 0.5 && Num(doc.ResolveIfRef(f[1])) < 0.5;
    }

    private static double Num(PdfObj o)
    {
        // Anything that is not a number reads as 0.
        return o is PdfInt i ? i.Value : (o as PdfReal)?.Value ?? 0;
    }
}
