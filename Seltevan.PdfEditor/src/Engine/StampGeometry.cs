using System.Globalization;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// The two coordinate spaces a stamp has to bridge when applied to a page: stamp *content* space
/// (/MediaBox origin, /Rotate ignored) and *visual* space — where the rotated page is actually read.
/// A 90/270 page's visual width/height are its content height/width, so conflating the two either
/// mirrors a rotated stamp's own text or pushes it off the target page into the margin.
/// </summary>
internal sealed class StampGeometry
{
    /// <summary>Lower-left x of the visible page box</summary>
    public double Llx;

    /// <summary>Lower-left y</summary>
    public double Lly;

    /// <summary>Upper-right x</summary>
    public double Urx;

    /// <summary>Upper-right y</summary>
    public double Ury;

    /// <summary>/Rotate normalised to 0/90/180/270</summary>
    public int Rotation;

    /// <summary>Box width in content units</summary>
    public double BoxWidth => Urx - Llx;

    /// <summary>Box height in content units</summary>
    public double BoxHeight => Ury - Lly;

    /// <summary>Width of the visible page: content height for a 90/270-rotated page</summary>
    public double VisualWidth
    {
        // The visible width is the box height for a 90 or 270 page, e.g. a 612x792 box rotated 90
        // reads as 792 wide.
        get { return Rotation == 90 || Rotation == 270 ? BoxHeight : BoxWidth; }
    }

    /// <summary>Height of the visible page: content width for a 90/270-rotated page</summary>
    public double VisualHeight
    {
        get { return Rotation == 90 || Rotation == 270 ? BoxWidth : BoxHeight; }
    }

    /// <summary>Reads page geometry the way a reader does: /MediaBox with /CropBox intersected</summary>
    public static StampGeometry For(PdfDocument doc, PdfPage page)
    {
        StampGeometry g = new();

        // Without a readable MediaBox, the page's own width and height are used, or 612x792 when
        // those are not positive.
        double[] media = ReadBox(doc, page, "MediaBox") ?? new[] { 0d, 0d,
            page.Width > 0 ? page.Width : 612d, page.Height > 0 ? page.Height : 792d };
        double[]? crop = ReadBox(doc, page, "CropBox");

        // Visible area = MediaBox intersect CropBox (fall back to MediaBox if disjoint)
        double[] visible = media;
        if (crop != null)
        {
            double llx = Math.Max(media[0], crop[0]), lly = Math.Max(media[1], crop[1]);
            double urx = Math.Min(media[2], crop[2]), ury = Math.Min(media[3], crop[3]);
            // An overlap of 1 unit or less on either axis counts as disjoint and keeps the
            // MediaBox.
            if (urx - llx > 1.0 && ury - lly > 1.0)
                visible = new[] { llx, lly, urx, ury };
        }

        g.Llx = visible[0];
        g.Lly = visible[1];
        g.Urx = visible[2];
        g.Ury = visible[3];
        g.Rotation = ResolveRotation(doc, page);
        return g;
    }

    /// <summary>Reads an inherited page box as normalised [llx lly urx ury], or null when it is missing</summary>
    private static double[]? ReadBox(PdfDocument doc, PdfPage page, string key)
    {
        PdfArray? arr = doc.GetInheritedAttribute(page.PageDict, key) as PdfArray;
        if (arr == null || arr.Count < 4) return null;

        // Non-numeric box entries read as 0 instead of rejecting the box.
        double x0 = Num(doc, arr[0]), y0 = Num(doc, arr[1]), x1 = Num(doc, arr[2]), y1 = Num(doc, arr[3]);
        return new[] { Math.Min(x0, x1), Math.Min(y0, y1), Math.Max(x0, x1), Math.Max(y0, y1) };
    }

    private static double Num(PdfDocument doc, PdfObj o)
    {
        o = doc.ResolveIfRef(o);
        if (o is PdfInt i) return i.Value;
        if (o is PdfReal r) return r.Value;
        return 0d;
    }

    /// <summary>Inherited /Rotate normalised to 0..359; anything other than a right angle counts as 0</summary>
    public static int ResolveRotation(PdfDocument doc, PdfPage page)
    {
        PdfObj? rot = doc.GetInheritedAttribute(page.PageDict, "Rotate");
        if (rot is not PdfInt ri) return 0;

        // Negative angles are wrapped into range, e.g. -90 becomes 270; 45 or a non-integer value
        // becomes 0.
        int r = (int)(ri.Value % 360);
        if (r < 0) r += 360;
        return r is 0 or 90 or 180 or 270 ? r : 0;
    }

    /// <summary>
    /// Matrix (a,b,c,d,e,f) taking visual coordinates (u,v), measured from the visible bottom-left,
    /// to content coordinates.
    /// </summary>
    public double[] VisualToContentMatrix()
    {
        switch (Rotation)
        {
            case 90: // x = Urx - v, y = Lly + u
                // Rotation 90: visual (0,0) maps to content (Urx, Lly), the lower-right corner of
                // the box.
                return new[] { 0d, 1d, -1d, 0d, Urx, Lly };
            case 180: // x = Urx - u, y = Ury - v
                return new[] { -1d, 0d, 0d, -1d, Urx, Ury };
            case 270: // x = Llx + v, y = Ury - u
                return new[] { 0d, -1d, 1d, 0d, Llx, Ury };
            default:  // x = Llx + u, y = Lly + v
                return new[] { 1d, 0d, 0d, 1d, Llx, Lly };
        }
    }

    /// <summary>Forward map: content-space (cx,cy) -> visual (vx,vy) measured from the visible bottom-left</summary>
    public (double vx, double vy) ContentToVisual(double cx, double cy)
    {
        switch (Rotation)
        {
            case 90: return (cy - Lly, Urx - cx);
            case 180: return (Urx - cx, Ury - cy);
            case 270: return (Ury - cy, cx - Llx);
            default: return (cx - Llx, cy - Lly);
        }
    }

    /// <summary>`a b c d e f cm` operand string for VisualToContentMatrix, or "" for the identity (0, no offset)</summary>
    public string VisualToContentCm()
    {
        // The cm is only left out for rotation 0 with the box at the origin; any other box origin
        // still needs a translation.
        if (Rotation == 0 && Llx == 0 && Lly == 0) return "";
        double[] m = VisualToContentMatrix();
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "{0} {1} {2} {3} {4} {5} cm\n", Fmt(m[0]), Fmt(m[1]), Fmt(m[2]), Fmt(m[3]), Fmt(m[4]), Fmt(m[5]));
    }

    internal static string Fmt(double v)
    {
        // Never serialise E-notation or -0
        if (Math.Abs(v) < 0.00005) return "0";
        // Whole numbers under 1e15 print through long, so large values never show in exponent
        // form.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            return ((long)v).ToString(CultureInfo.InvariantCulture);
        return v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
