using System.Globalization;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Detects AcroForm fields that carry several unnamed widget annotations
/// placed at different positions, so they can be split into separate fields.
/// </summary>
internal static class DuplicateWidgetDetector
{
    /// <summary>
    /// Returns the widget references ordered by page, top-to-bottom, then
    /// left-to-right, if the field has at least two unnamed widgets of which
    /// some lie on different pages or apart from each other; null otherwise.
    /// </summary>
    public static List<PdfRef>? GetSplittableWidgets(PdfDocument doc, FormFieldInfo field)
    {
        var kidsArr = doc.ResolveIfRef(field.FieldDict.Get("Kids")) as PdfArray;
        if (kidsArr == null || kidsArr.Items.Count < 2) return null;
        var refs = new List<(PdfRef r, double cx, double cy, double h, int page)>();
        Dictionary<int, int>? widgetPage = null;
        foreach (var item in kidsArr.Items)
        {
            // Any kid that is not an indirect widget dictionary makes the field non-splittable.
            if (item is not PdfRef r) return null;
            var w = doc.ResolveObject(r) as PdfDict;
            if (w == null) return null;
            // A kid with its own /T is a named child field rather than a bare widget.
            if (w.Get("T") != null) return null; // nested named child
            var rectArr = doc.ResolveIfRef(w.Get("Rect")) as PdfArray;
            // Centre and height come from /Rect; non-numeric entries read as 0 through GetNum.
            if (rectArr == null || rectArr.Count < 4) return null;
            double x1 = GetNum(rectArr[0]), y1 = GetNum(rectArr[1]);
            double x2 = GetNum(rectArr[2]), y2 = GetNum(rectArr[3]);
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2;
            double h = Math.Abs(y2 - y1);
            int page;
            // The page map scans every page, so it is built lazily and only once per call.
            widgetPage ??= BuildWidgetPageMap(doc);
            // Widgets not listed in any page's /Annots get page -1 and so compare as a separate
            // page from located widgets.
            page = widgetPage.TryGetValue(r.ObjNum, out int pn) ? pn : -1;
            refs.Add((r, cx, cy, h, page));
        }

        // At least one pair must lie on different pages or be offset by more
        // than the larger widget height (minimum 4 units).
        bool separated = false;
        for (int i = 0; i < refs.Count && !separated; i++)
        {
            for (int j = i + 1; j < refs.Count; j++)
            {
                if (refs[i].page != refs[j].page)
                {
                    separated = true;
                    break;
                }
                // Tolerance is the taller widget height but at least 4; for heights 12 and 20 two
                // widgets count as apart only if their centres differ by more than 20 in x or y.
                double tolerance = Math.Max(Math.Max(refs[i].h, refs[j].h), 4);
                if (Math.Abs(refs[i].cy - refs[j].cy) > tolerance ||
                    Math.Abs(refs[i].cx - refs[j].cx) > tolerance)
                {
                    separated = true;
                    break;
                }
            }
        }
        if (!separated) return null;

        refs.Sort((a, b) =>
        {
            int cmp = a.page.CompareTo(b.page);
            if (cmp != 0) return cmp;
            // PDF y grows upward, so descending cy orders top to bottom.
            cmp = b.cy.CompareTo(a.cy);
            if (cmp != 0) return cmp;
            return a.cx.CompareTo(b.cx);
        });

        var result = new List<PdfRef>(refs.Count);
        foreach (var entry in refs)
            result.Add(entry.r);
        return result;
    }

    /// <summary>
    /// Splits a name of the form "base_N" (N >= 1) into its base and index.
    /// </summary>
    public static bool TryParseSplitName(string name, out string? baseName, out int index)
    {
        baseName = null;
        index = 0;
        if (string.IsNullOrEmpty(name)) return false;
        int sep = name.LastIndexOf('_');
        // The underscore must be neither first nor last, so "_3" and "a_" are rejected.
        if (sep <= 0 || sep == name.Length - 1) return false;
        // NumberStyles.None rejects signs and whitespace, so "a_-1" and "a_ 2" fail; an index too
        // large for int also fails.
        if (!int.TryParse(name.Substring(sep + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
            return false;
        if (n < 1) return false;
        baseName = name.Substring(0, sep);
        index = n;
        return true;
    }

    private static double GetNum(PdfObj obj)
    {
        if (obj is PdfInt i) return i.Value;
        if (obj is PdfReal r) return r.Value;
        return 0;
    }

    /// <summary>
    /// Maps each annotation object number to the first page whose /Annots lists it.
    /// </summary>
    internal static Dictionary<int, int> BuildWidgetPageMap(PdfDocument doc)
    {
        var map = new Dictionary<int, int>();
        foreach (var page in doc.Pages)
        {
            var annots = doc.ResolveIfRef(page.PageDict.Get("Annots")) as PdfArray;
            if (annots == null) continue;
            foreach (var item in annots.Items)
            {
                // Only the first page listing an annotation is kept.
                if (item is PdfRef r && !map.ContainsKey(r.ObjNum))
                    map[r.ObjNum] = page.PageNumber;
            }
        }
        return map;
    }
}

/// <summary>
/// Font data for an embedded fallback font; Widths has one entry per code 32 to 255.
/// </summary>
internal class FallbackFontData
{
    public string BaseFont = "";
    public byte[] FontFile = Array.Empty<byte>();
    public TrueTypeFontProgram? Program;
    public int[] Widths = Array.Empty<int>();
    public int Ascent;
    public int Descent;
    public int CapHeight;
    public int StemV;
    public double ItalicAngle;
    public int[] BBox = Array.Empty<int>();
    public int Flags;
}
