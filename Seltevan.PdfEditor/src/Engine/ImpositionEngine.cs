/*
 * Builds a new PDF that lays the source pages out several to a sheet. Each source page's content
 * is first written as a Form XObject whose BBox is the page's visible box and whose resources are
 * copied into the new writer. Each sheet then draws its slots with one "q cm Do Q" per page,
 * scaling, rotating and centring the form into the layout's slot rectangle. Cut lines are added
 * when the layout asks for them. The catalog and page-tree object numbers are reserved first so
 * that sheets can name their Parent before it is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace Seltevan.PdfEditor.Engine;
internal static class ImpositionEngine
{
    /// <summary>
    /// Cancellation is checked once per source page and once per sheet; the bytes come from
    /// writer.Finalize.
    /// </summary>
    public static byte[] Build(PdfDocument src, ImpositionLayout layout, System.Threading.CancellationToken ct = default)
    {
        PdfDocumentWriter writer = new PdfDocumentWriter(src.Version);
        int catalogNum = writer.AllocateObjectNumber();
        int pagesRootNum = writer.AllocateObjectNumber();
        PdfObjectCopier copier = new PdfObjectCopier(src, writer);
        List<FormInfo> forms = new List<FormInfo>(src.Pages.Count);
        foreach (PdfPage page in src.Pages)
        {
            ct.ThrowIfCancellationRequested();
            byte[] content = src.GetPageContentStreamData(page);
            double[] box = GetVisibleBox(src, page);
            int rotation = GetRotation(src, page);
            PdfObj? inheritedRes = src.GetInheritedAttribute(page.PageDict, "Resources");
            // Indirect resources go through the copier. Direct dictionaries and arrays are rebuilt
            // so that references nested in them are copied too. A page with no Resources gets an
            // empty dictionary.
            PdfObj resources = (inheritedRes != null ? CopyValue(inheritedRes, copier) : new PdfDict());
            PdfDict form = new PdfDict();
            form.Set("Type", new PdfName("XObject"));
            form.Set("Subtype", new PdfName("Form"));
            form.Set("FormType", new PdfInt(1));
            form.Set("BBox", Arr(box[0], box[1], box[2], box[3]));
            // The identity Matrix leaves all placement to the cm written on each sheet.
            form.Set("Matrix", Arr(1.0, 0.0, 0.0, 1.0, 0.0, 0.0));
            form.Set("Resources", resources);
            // Group is read from the page dictionary only, without inheritance.
            PdfObj? group = page.PageDict.Get("Group");
            if (group != null)
            {
                form.Set("Group", CopyValue(group, copier));
            }
            int formNum = writer.AllocateObjectNumber();
            writer.WriteStream(formNum, form, content, compress: true);
            forms.Add(new FormInfo(new PdfRef(formNum, 0), box, rotation));
        }
        int slotsPerSheet = layout.Rows * layout.Columns;
        // Ceiling division: 10 pages on a 2x2 layout give 3 sheets, and the last sheet fills only
        // 2 slots.
        int sheetCount = (forms.Count + slotsPerSheet - 1) / slotsPerSheet;
        List<PdfRef> pageRefs = new List<PdfRef>(sheetCount);
        for (int sheet = 0; sheet < sheetCount; sheet++)
        {
            ct.ThrowIfCancellationRequested();
            PdfDict xobjects = new PdfDict();
            StringBuilder ops = new StringBuilder();
            for (int slot = 0; slot < slotsPerSheet; slot++)
            {
                int idx = sheet * slotsPerSheet + slot;
                if (idx >= forms.Count)
                {
                    break;
                }
                FormInfo fi = forms[idx];
                double bw = fi.Box[2] - fi.Box[0];
                double bh = fi.Box[3] - fi.Box[1];
                // A page with a zero or inverted box leaves its slot empty but still uses it up,
                // so later pages keep their positions.
                if (bw <= 0 || bh <= 0)
                {
                    continue;
                }
                double[] rect = layout.SlotRect(slot);
                double rw = rect[2] - rect[0];
                double rh = rect[3] - rect[1];
                // For 90 and 270 the page shows on its side, so the fit uses the swapped width and
                // height.
                bool swap = fi.Rotation == 90 || fi.Rotation == 270;
                double effW = swap ? bh : bw;
                double effH = swap ? bw : bh;
                // Uses one uniform scale for both axes and centres the result in the slot.
                // Example: a 612x792 page in a 300x400 slot gives a scale of about 0.4902 and a
                // display size of 300x388.2. The page is then shifted up by about 5.9.
                double scale = Math.Min(rw / effW, rh / effH);
                double dispW = effW * scale;
                double dispH = effH * scale;
                double tx = rect[0] + (rw - dispW) / 2.0;
                double ty = rect[1] + (rh - dispH) / 2.0;
                double a, b, c, d, e, f;
                double llx = fi.Box[0];
                double lly = fi.Box[1];
                double urx = fi.Box[2];
                double ury = fi.Box[3];
                // Each matrix maps the visible box exactly onto tx..tx+dispW by ty..ty+dispH. For
                // 0, (llx, lly) lands on (tx, ty). For 90, a point (x, y) maps to (tx + scale*(y -
                // lly), ty + scale*(urx - x)).
                switch (fi.Rotation)
                {
                    case 90:
                        a = 0;
                        b = -scale;
                        c = scale;
                        d = 0;
                        e = tx - scale * lly;
                        f = ty + scale * urx;
                        break;
                    case 180:
                        a = -scale;
                        b = 0;
                        c = 0;
                        d = -scale;
                        e = tx + scale * urx;
                        f = ty + scale * ury;
                        break;
                    case 270:
                        a = 0;
                        b = scale;
                        c = -scale;
                        d = 0;
                        e = tx + scale * ury;
                        f = ty - scale * llx;
                        break;
                    default:
                        a = scale;
                        b = 0;
                        c = 0;
                        d = scale;
                        e = tx - scale * llx;
                        f = ty - scale * lly;
                        break;
                }
                // Names X0, X1 and so on only need to be unique within a sheet, because each sheet
                // gets its own resource dictionary.
                string xn = "X" + slot;
                xobjects.Set(xn, fi.Ref);
                ops.Append("q ")
                   .Append(F(a)).Append(' ')
                   .Append(F(b)).Append(' ')
                   .Append(F(c)).Append(' ')
                   .Append(F(d)).Append(' ')
                   .Append(F(e)).Append(' ')
                   .Append(F(f))
                   .Append(" cm /").Append(xn).Append(" Do Q\n");
            }
            if (layout.DrawCutLines)
            {
                ops.Append(layout.CutLineContent());
            }
            byte[] streamBytes = Latin1(ops.ToString());
            int contentNum = writer.AllocateObjectNumber();
            writer.WriteStream(contentNum, new PdfDict(), streamBytes, compress: true);
            PdfDict resDict = new PdfDict();
            resDict.Set("XObject", xobjects);
            PdfDict pageDict = new PdfDict();
            pageDict.Set("Type", new PdfName("Page"));
            pageDict.Set("Parent", new PdfRef(pagesRootNum, 0));
            pageDict.Set("MediaBox", Arr(0.0, 0.0, layout.SheetWidth, layout.SheetHeight));
            pageDict.Set("Resources", resDict);
            pageDict.Set("Contents", new PdfRef(contentNum, 0));
            int pageNum = writer.AllocateObjectNumber();
            writer.WriteObject(pageNum, pageDict);
            pageRefs.Add(new PdfRef(pageNum, 0));
        }
        PdfDict catalog = new PdfDict();
        catalog.Set("Type", new PdfName("Catalog"));
        catalog.Set("Pages", new PdfRef(pagesRootNum, 0));
        writer.WriteObject(catalogNum, catalog);
        PdfArray kids = new PdfArray();
        foreach (PdfRef pr in pageRefs)
        {
            kids.Items.Add(pr);
        }
        PdfDict pages = new PdfDict();
        pages.Set("Type", new PdfName("Pages"));
        pages.Set("Kids", kids);
        pages.Set("Count", new PdfInt(pageRefs.Count));
        writer.WriteObject(pagesRootNum, pages);
        int infoNum = writer.AllocateObjectNumber();
        PdfDict info = new PdfDict();
        info.Set("Producer", new PdfStr("Seltevan.PdfEditor", false));
        writer.WriteObject(infoNum, info);
        PdfDict trailer = new PdfDict();
        trailer.Set("Root", new PdfRef(catalogNum, 0));
        trailer.Set("Info", new PdfRef(infoNum, 0));
        return writer.Finalize(trailer);
    }
    /// <summary>
    /// Takes MediaBox from the page or its ancestors. If there is none, it uses the page size, or
    /// 612x792 when that is not positive. The result is clipped to any CropBox. Example: media 0 0
    /// 612 792 and crop 36 36 700 756 give 36 36 612 756. An empty intersection falls back to the
    /// media box.
    /// </summary>
    private static double[] GetVisibleBox(PdfDocument doc, PdfPage page)
    {
        double[]? media = GetBox(doc, page.PageDict, "MediaBox");
        if (media == null)
        {
            double w = (page.Width > 0 ? page.Width : 612.0);
            double h = (page.Height > 0 ? page.Height : 792.0);
            media = new double[]
            {
                0,
                0,
                w,
                h
            };
        }
        double[]? crop = GetBox(doc, page.PageDict, "CropBox");
        if (crop == null)
        {
            return media;
        }
        double lx = Math.Max(crop[0], media[0]);
        double ly = Math.Max(crop[1], media[1]);
        double ux = Math.Min(crop[2], media[2]);
        double uy = Math.Min(crop[3], media[3]);
        if (ux <= lx || uy <= ly)
        {
            return media;
        }
        return new double[]
        {
            lx,
            ly,
            ux,
            uy
        };
    }
    /// <summary>
    /// Normalises an inherited integer Rotate to 0, 90, 180 or 270. Example: -90 becomes 270, and
    /// 100 becomes 90. A missing or non-integer value gives 0.
    /// </summary>
    private static int GetRotation(PdfDocument doc, PdfPage page)
    {
        PdfObj? rotObj = doc.GetInheritedAttribute(page.PageDict, "Rotate");
        if (rotObj is not PdfInt rot)
        {
            return 0;
        }
        int r = (int)(rot.Value % 360L);
        if (r < 0)
        {
            r += 360;
        }
        return r / 90 * 90;
    }
    /// <summary>
    /// Follows Parent links for at most 32 levels so that an inherited box is found. An array with
    /// fewer than 4 items counts as absent. The corners are reordered so that the result is always
    /// lower-left, then upper-right.
    /// </summary>
    private static double[]? GetBox(PdfDocument doc, PdfDict pageDict, string key)
    {
        PdfDict? cur = pageDict;
        for (int depth = 0; cur != null && depth < 32; depth++)
        {
            PdfArray? a = doc.ResolveIfRef(cur.Get(key)) as PdfArray;
            if (a != null && a.Count >= 4)
            {
                double x0 = Num(a[0]);
                double y0 = Num(a[1]);
                double x1 = Num(a[2]);
                double y1 = Num(a[3]);
                return new double[]
                {
                    Math.Min(x0, x1),
                    Math.Min(y0, y1),
                    Math.Max(x0, x1),
                    Math.Max(y0, y1)
                };
            }
            cur = doc.ResolveIfRef(cur.Get("Parent")) as PdfDict;
        }
        return null;
    }
    /// <summary>
    /// Values other than references, dictionaries and arrays are returned as the same object rather
    /// than copied.
    /// </summary>
    private static PdfObj CopyValue(PdfObj obj, PdfObjectCopier copier)
    {
        if (obj is PdfRef r)
        {
            return copier.CopyObject(r);
        }
        if (obj is PdfDict d)
        {
            PdfDict copy = new PdfDict();
            foreach (KeyValuePair<string, PdfObj> kvp in d.Entries)
            {
                copy.Set(kvp.Key, CopyValue(kvp.Value, copier));
            }
            return copy;
        }
        if (obj is PdfArray a)
        {
            List<PdfObj> items = new List<PdfObj>(a.Count);
            foreach (PdfObj it in a.Items)
            {
                items.Add(CopyValue(it, copier));
            }
            return new PdfArray(items);
        }
        return obj;
    }
    private static double Num(PdfObj? o)
    {
        if (o is PdfReal r)
        {
            return r.Value;
        }
        if (o is not PdfInt i)
        {
            return 0.0;
        }
        return i.Value;
    }
    /// <summary>
    /// Every value is stored as a PdfReal rounded to 4 decimals, including whole numbers.
    /// </summary>
    private static PdfArray Arr(params double[] values)
    {
        PdfArray a = new PdfArray();
        foreach (double v in values)
        {
            a.Items.Add(new PdfReal(Math.Round(v, 4)));
        }
        return a;
    }
    /// <summary>
    /// Uses the invariant culture so the decimal separator is always '.' in content operators.
    /// Trailing zeros are dropped: 0.49019 gives "0.4902" and 2.0 gives "2".
    /// </summary>
    internal static string F(double v)
    {
        return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
    }
    private static byte[] Latin1(string s)
    {
        return Encoding.GetEncoding("iso-8859-1").GetBytes(s);
    }
    /// <summary>
    /// Holds the reference to a page's written form, its visible box and its normalised rotation,
    /// for use when the sheets are built.
    /// </summary>
    private sealed class FormInfo
    {
        public PdfRef Ref
        {
            get;
        }
        public double[] Box
        {
            get;
        }
        public int Rotation
        {
            get;
        }
        public FormInfo(PdfRef reference, double[] box, int rotation)
        {
            Ref = reference;
            Box = box;
            Rotation = rotation;
        }
    }
}
