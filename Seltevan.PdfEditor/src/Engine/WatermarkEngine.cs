using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Watermark — draw positioned text on PDF pages by appending operators to each page's
/// content stream.
///
/// Architecture:
///   - Each affected page gets its content stream modified: original ops preserved,
///     watermark ops appended, and the page dictionary rebuilt with merged resources via
///     the shared <see cref="StreamModification"/> mechanism.
///   - One Type1 Helvetica font object is added and shared by all watermarked pages.
///   - Opacity is controlled via an ExtGState <c>ca</c> (non-stroking) and <c>CA</c> entry.
///   - Text is escaped and placed according to the requested <see cref="WatermarkPosition"/>.
///
/// The font uses WinAnsiEncoding and the text is written as ISO-8859-1 bytes.
/// </summary>
internal sealed class WatermarkEngineResult
{
    /// <summary>
    /// Filled by Apply with one entry per watermarked page, holding the original content plus the
    /// appended watermark operators.
    /// </summary>
    public List<StreamModification> StreamModifications { get; } = new();
    /// <summary>
    /// Always exactly two entries after Apply: the shared font object, then the ExtGState object.
    /// </summary>
    public List<ObjectModification> ObjectModifications { get; } = new();
    public int PagesWatermarked { get; set; }
}

/// <summary>
/// Produces modifications only; nothing is written to the document here, so the caller must apply
/// both lists together or the page resources point at objects that do not exist.
/// </summary>
internal static class WatermarkEngine
{
    internal static WatermarkEngineResult Apply(PdfDocument doc, string text, PdfWatermarkOptions options)
    {
        var result = new WatermarkEngineResult();

        // Find next available object number from the XREF table.
        int nextObjNum = 0;
        foreach (var kvp in doc.XrefTable)
            if (kvp.Key > nextObjNum) nextObjNum = kvp.Key;
        // New objects take the numbers right after the highest one in the XREF; an empty table
        // gives 1 for the font and 2 for the ExtGState.
        nextObjNum++;

        int fontObjNum = nextObjNum;       // Helvetica font object
        int gsObjNum = nextObjNum + 1;     // ExtGState (opacity) object

        // --- Font dict (Type1, Helvetica, WinAnsiEncoding) ---
        var fontDict = new PdfDict();
        fontDict.Set("Type", new PdfName("Font"));
        fontDict.Set("Subtype", new PdfName("Type1"));
        fontDict.Set("BaseFont", new PdfName("Helvetica"));
        fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));

        result.ObjectModifications.Add(new ObjectModification
        {
            ObjNum = fontObjNum,
            GenNum = 0,
            NewObject = fontDict,
        });

        // --- ExtGState dict (opacity via ca) ---
        double opacity = Math.Max(0.0, Math.Min(1.0, options.Opacity));
        var gsDict = new PdfDict();
        gsDict.Set("Type", new PdfName("ExtGState"));
        // Opacity is clamped to 0..1 first, so 1.7 becomes 1 and -0.2 becomes 0. Both fill (ca)
        // and stroke (CA) get the same value.
        gsDict.Set("ca", new PdfReal(opacity));
        gsDict.Set("CA", new PdfReal(opacity));

        result.ObjectModifications.Add(new ObjectModification
        {
            ObjNum = gsObjNum,
            GenNum = 0,
            NewObject = gsDict,
        });

        var fontRef = new PdfRef(fontObjNum, 0);
        var gsRef = new PdfRef(gsObjNum, 0);

        // --- Process each page ---
        foreach (var page in doc.Pages)
        {
            // Page range filter.
            if (options.PageRange is not null)
            {
                bool inRange = false;
                // The range holds page numbers compared with PageNumber, so duplicates are
                // harmless and numbers beyond the page count simply match nothing.
                foreach (int pn in options.PageRange)
                {
                    if (pn == page.PageNumber)
                    {
                        inRange = true;
                        break;
                    }
                }
                if (!inRange) continue;
            }

            // Read existing content stream(s).
            byte[] originalContent;
            try
            {
                // A NotSupportedException skips only that page, so PagesWatermarked can be lower
                // than the number of pages in range.
                originalContent = doc.GetPageContentStreamData(page);
            }
            catch (NotSupportedException)
            {
                // Unsupported filter — skip this page rather than crash.
                continue;
            }

            // Compute the effective CTM (Current Transformation Matrix) from the original content.
            var finalCtm = ComputeFinalCtm(originalContent);
            // Effective /Rotate of this page (with inheritance). Text-flow positions
            // (Top/Bottom/Center/Across) must be laid out in the page's displayed
            // (rotated) coordinate system, not the raw MediaBox one.
            int effectiveRotation = GetEffectiveRotation(doc, page);
            // Rotation must be known before the bytes are built, because it decides both the
            // swapped width and height and the extra cm.
            // Each pass takes resource names the page doesn't hold yet, so an earlier watermark
            // keeps its own font and opacity.
            string fontName = FreeResourceName(doc, page, "Font", "_WmF");
            string gsName = FreeResourceName(doc, page, "ExtGState", "_WmGS");
            var watermarkStream = BuildWatermarkBytes(text, options, page, finalCtm, effectiveRotation, fontName, gsName);

            // Compose: original + watermark appended.
            var combined = new byte[originalContent.Length + watermarkStream.Length];
            Array.Copy(originalContent, 0, combined, 0, originalContent.Length);
            // The watermark must come after the original operators so it paints on top and runs
            // under the CTM left at the end of the page.
            Array.Copy(watermarkStream, 0, combined, originalContent.Length, watermarkStream.Length);

            // Build updated page dict with merged resources.
            var updatedPageDict = BuildPageDictWithResources(doc, page, fontRef, gsRef, fontName, gsName);

            result.StreamModifications.Add(new StreamModification
            {
                PageNumber = page.PageNumber,
                PageDictRef = page.PageRef,
                OriginalPageDict = updatedPageDict,
                NewStreamData = combined,
                ReplacementCount = 0,
            });

            // Counts only pages that actually got a stream modification.
            result.PagesWatermarked++;
        }

        return result;
    }

    // =====================================================================
    // Content stream builder
    // =====================================================================

    private static byte[] BuildWatermarkBytes(string text, PdfWatermarkOptions options,
        PdfPage page, (double A, double B, double C, double D, double E, double F) finalCtm, int rotate,
        string fontName, string gsName)
    {
        double fontSize = options.FontSize;
        double r = 0.75, g = 0.75, b = 0.75;
        if (options.TextColor is not null)
        {
            r = options.TextColor.R;
            g = options.TextColor.G;
            b = options.TextColor.B;
        }

        string escaped = EscapePdfString(text);
        // Width is estimated from the character count at 0.52 em per character; for example 10
        // chars at size 48 give 249.6 units. No real glyph metrics are used.
        double estimatedTextWidth = text.Length * 0.52 * fontSize;

        // Compute positioning.
        // Perimeter/text-flow positions must use the page's effective (rotated) dims.
        double effPageWidth  = (rotate == 90 || rotate == 270) ? page.Height : page.Width;
        // For /Rotate 90 or 270 the displayed page is the MediaBox turned sideways, so width and
        // height swap; a 612x792 page is laid out as 792x612.
        double effPageHeight = (rotate == 90 || rotate == 270) ? page.Width  : page.Height;
        string tm = CalculateTextMatrix(options.Position, effPageWidth, effPageHeight, fontSize, estimatedTextWidth);

        var sb = new StringBuilder();
        // Save graphics state (q)
        sb.Append("\nq\n");

        // Undoes whatever CTM the original stream left in force, so the watermark is placed in raw
        // page space. A singular matrix or the identity adds no cm.
        if (TryInvertMatrix(finalCtm, out var inv) && !IsIdentity(finalCtm))
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} cm\n",
                Fmt(inv.A), Fmt(inv.B), Fmt(inv.C), Fmt(inv.D), Fmt(inv.E), Fmt(inv.F));
        }

        // Apply page rotation correction so watermark text appears
        // upright in the page's displayed (rotated) orientation.
        switch (rotate)
        {
            case 90:
                // Rotations are applied after the CTM undo, so they act in raw page space and map
                // the displayed layout back onto the MediaBox.
                sb.AppendFormat(CultureInfo.InvariantCulture, "0 1 -1 0 {0} 0 cm\n", Fmt(page.Width));
                break;
            case 180:
                sb.AppendFormat(CultureInfo.InvariantCulture, "-1 0 0 -1 {0} {1} cm\n",
                    Fmt(page.Width), Fmt(page.Height));
                break;
            case 270:
                sb.AppendFormat(CultureInfo.InvariantCulture, "0 -1 1 0 0 {0} cm\n", Fmt(page.Height));
                break;
        }
        // Apply opacity via ExtGState.
        sb.AppendFormat(CultureInfo.InvariantCulture, "/{0} gs\n", gsName);

        // Set non-stroking fill color (light gray default).
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg\n",
            Fmt(r), Fmt(g), Fmt(b));

        // Begin text.
        sb.Append("BT\n");
        // fontName and gsName must match the keys added in BuildPageDictWithResources.
        sb.AppendFormat(CultureInfo.InvariantCulture, "/{0} {1} Tf\n", fontName, Fmt(fontSize));
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0} Tm\n", tm);
        // The text goes into a literal string with no transcoding, and Latin-1 encoding below
        // turns characters outside ISO-8859-1 into '?'.
        sb.AppendFormat("({0}) Tj\n", escaped);
        sb.Append("ET\n");

        // Restore graphics state.
        sb.Append("Q\n");

        return Encoding.GetEncoding("iso-8859-1").GetBytes(sb.ToString());
    }

    // =====================================================================
    // Effective page rotation (with /Rotate inheritance)
    // =====================================================================

    /// <summary>
    /// Returns the page's effective rotation in degrees, normalized to 0/90/180/270.
    /// Climbs the page tree via the document's inheritance resolver, so an inherited
    /// /Rotate from a parent Pages node is honoured. Non-multiple-of-90 values are
    /// rejected (return 0) so a malformed /Rotate cannot corrupt watermark layout.
    /// </summary>
    private static int GetEffectiveRotation(PdfDocument doc, PdfPage page)
    {
        PdfObj? rotObj = doc.GetInheritedAttribute(page.PageDict, "Rotate");
        int rotation = 0;
        // Real values are truncated toward zero, so 90.7 becomes 90.
        if (rotObj is PdfInt ipr) rotation = (int)ipr.Value;
        else if (rotObj is PdfReal rpr) rotation = (int)rpr.Value;

        // Normalises negatives, so -90 becomes 270 and 450 becomes 90.
        rotation = ((rotation % 360) + 360) % 360;
        return (rotation % 90 == 0) ? rotation : 0;
    }

    /// <summary>
    /// Compute the final CTM by walking the existing content stream. The CTM at the end of the stream
    /// determines what scale/rotation applies when the appended watermark executes.
    /// A watermark is executed after the preceding content, so it inherits the CTM state at the end
    /// of the original ops (with or without final Q).
    /// </summary>
    private static (double A, double B, double C, double D, double E, double F) ComputeFinalCtm(byte[] contentData)
    {
        double a = 1, b = 0, c = 0, d = 1, e = 0, f = 0;
        var stack = new Stack<(double, double, double, double, double, double)>();

        List<ContentOperator> ops;
        // If the content cannot be parsed, the identity is assumed and no undo cm is written.
        try { ops = ContentStreamParser.Parse(contentData); }
        catch { return (1, 0, 0, 1, 0, 0); }

        foreach (var op in ops)
        {
            if (op.Operator == "q")
            {
                stack.Push((a, b, c, d, e, f));
            }
            else if (op.Operator == "Q")
            {
                // An unbalanced Q is ignored rather than popped, so excess restores keep the
                // current matrix.
                if (stack.Count > 0)
                {
                    (a, b, c, d, e, f) = stack.Pop();
                }
            }
            else if (op.Operator == "cm" && op.Operands is not null && op.Operands.Count == 6)
            {
                double a1 = ToDouble(op.Operands[0]);
                double b1 = ToDouble(op.Operands[1]);
                double c1 = ToDouble(op.Operands[2]);
                double d1 = ToDouble(op.Operands[3]);
                double e1 = ToDouble(op.Operands[4]);
                double f1 = ToDouble(op.Operands[5]);

                // New CTM = cm x current, following the PDF rule that cm pre-multiplies the
                // existing matrix.
                double new_a = a1 * a + b1 * c;
                double new_b = a1 * b + b1 * d;
                double new_c = c1 * a + d1 * c;
                double new_d = c1 * b + d1 * d;
                double new_e = e1 * a + f1 * c + e;
                double new_f = e1 * b + f1 * d + f;

                a = new_a;
                b = new_b;
                c = new_c;
                d = new_d;
                e = new_e;
                f = new_f;
            }
        }
        return (a, b, c, d, e, f);
    }

    /// <summary>
    /// Invert a 2D affine matrix [a b 0; c d 0; e f 1] -> [A B 0; C D 0; E F 1].
    /// </summary>
    private static bool TryInvertMatrix((double A, double B, double C, double D, double E, double F) m,
        out (double A, double B, double C, double D, double E, double F) inv)
    {
        double det = m.A * m.D - m.B * m.C;
        // Near-zero determinants count as singular; the identity is returned together with false.
        if (Math.Abs(det) < 1e-12)
        {
            inv = (1, 0, 0, 1, 0, 0);
            return false;
        }

        double A2 = m.D / det;
        double B2 = -m.B / det;
        double C2 = -m.C / det;
        double D2 = m.A / det;
        double E2 = (m.C * m.F - m.D * m.E) / det;
        double F2 = (m.B * m.E - m.A * m.F) / det;

        inv = (A2, B2, C2, D2, E2, F2);
        return true;
    }

    private static bool IsIdentity((double A, double B, double C, double D, double E, double F) m)
    {
        return Math.Abs(m.A - 1) < 1e-9 && Math.Abs(m.B) < 1e-9 && Math.Abs(m.C) < 1e-9 &&
               Math.Abs(m.D - 1) < 1e-9 && Math.Abs(m.E) < 1e-9 && Math.Abs(m.F) < 1e-9;
    }

    private static double ToDouble(PdfObj o)
    {
        if (o is PdfReal r) return r.Value;
        if (o is PdfInt i) return i.Value;
        return 0;
    }

    private static string CalculateTextMatrix(WatermarkPosition position, double pageWidth, double pageHeight, double fontSize, double textWidth)
    {
        double x, y;
        switch (position)
        {
            case WatermarkPosition.Top:
                x = (pageWidth - textWidth) / 2;
                // Baseline sits 20 units plus one font size below the top edge, so the glyphs stay
                // on the page.
                y = pageHeight - fontSize - 20;
                return string.Format(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1}", Fmt(x), Fmt(y));

            case WatermarkPosition.Bottom:
                x = (pageWidth - textWidth) / 2;
                y = 20 + fontSize * 0.3;
                return string.Format(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1}", Fmt(x), Fmt(y));

            case WatermarkPosition.Center:
                x = (pageWidth - textWidth) / 2;
                // Only the baseline is centred vertically, so the glyph body sits slightly above
                // the centre.
                y = pageHeight / 2;
                return string.Format(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1}", Fmt(x), Fmt(y));

            case WatermarkPosition.Across:
            default:
                // Diagonal from bottom-left to top-right.
                double angle = Math.Atan2(pageHeight, pageWidth);
                double cosA = Math.Cos(angle);
                double sinA = Math.Sin(angle);
                double centerX = pageWidth / 2;
                double centerY = pageHeight / 2;
                double ox = (textWidth / 2) * cosA;
                double oy = (textWidth / 2) * sinA;
                double tx = centerX - ox;
                double ty = centerY - oy;
                return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5}",
                    Fmt(cosA), Fmt(sinA), Fmt(-sinA), Fmt(cosA), Fmt(tx), Fmt(ty));
        }
    }

    // =====================================================================
    // Page dict rebuild with resources
    // =====================================================================

    /// <summary>
    /// Build a cloned page dictionary with merged resources. The entries of the page's own or
    /// inherited resources are copied, and the watermark font entry (fontName) and ExtGState entry
    /// (gsName) are added to copies of the existing Font and ExtGState sub-dicts. If no
    /// Resources dict is found, a new one is created with font/ExtGState sub-dicts containing
    /// only the watermark entries.
    /// </summary>
    private static PdfDict BuildPageDictWithResources(PdfDocument doc, PdfPage page,
        PdfRef fontRef, PdfRef gsRef, string fontName, string gsName)
    {
        var pageDict = new PdfDict();
        // Contents is dropped here; the stream modification is expected to supply the new content
        // reference.
        foreach (var kv in page.PageDict.Entries)
        {
            // Don't copy Resources yet — we'll replace it.
            if (kv.Key == "Resources" || kv.Key == "Contents")
                continue;
            pageDict.Set(kv.Key, kv.Value);
        }

        // Resolve inherited resources.
        var resObj = doc.GetInheritedAttribute(page.PageDict, "Resources");
        var resources = resObj as PdfDict;

        // Build merged resources.
        var mergedResources = new PdfDict();
        if (resources is not null)
        {
            // Copy existing resource entries (excluding Font and ExtGState which we modify).
            foreach (var kv in resources.Entries)
            {
                if (kv.Key != "Font" && kv.Key != "ExtGState")
                    mergedResources.Set(kv.Key, kv.Value);
            }
        }

        // Merge Font dict.
        var mergedFonts = new PdfDict();
        if (resources is not null)
        {
            // Existing Font and ExtGState sub-dicts may be indirect, so they are resolved and
            // their entries copied into fresh dicts. Inherited shared dicts are never mutated.
            var fontObj = doc.ResolveIfRef(resources.Get("Font"));
            if (fontObj is PdfDict existingFonts)
            {
                foreach (var kv in existingFonts.Entries)
                    mergedFonts.Set(kv.Key, kv.Value);
            }
        }
        mergedFonts.Set(fontName, fontRef);
        mergedResources.Set("Font", mergedFonts);

        // Merge ExtGState dict.
        var mergedGs = new PdfDict();
        if (resources is not null)
        {
            var gsObj = doc.ResolveIfRef(resources.Get("ExtGState"));
            if (gsObj is PdfDict existingGs)
            {
                foreach (var kv in existingGs.Entries)
                    mergedGs.Set(kv.Key, kv.Value);
            }
        }
        mergedGs.Set(gsName, gsRef);
        mergedResources.Set("ExtGState", mergedGs);

        pageDict.Set("Resources", mergedResources);
        return pageDict;
    }

    /// <summary>
    /// The first of prefix, prefix1, prefix2, ... that the page's (inherited) <paramref name="kind"/>
    /// resources don't hold.
    /// </summary>
    private static string FreeResourceName(PdfDocument doc, PdfPage page, string kind, string prefix)
    {
        var existing = doc.ResolveIfRef((doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict)?.Get(kind)) as PdfDict;
        var name = prefix;
        for (int n = 1; existing?.Get(name) is not null; n++)
            name = prefix + n;
        return name;
    }

    // =====================================================================
    // Text escaping and formatting
    // =====================================================================

    private static string EscapePdfString(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Only the delimiters and backslash are escaped; other bytes, including line breaks,
            // are written raw.
            if (c == '(' || c == ')' || c == '\\')
                sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string Fmt(double v)
    {
        // Whole numbers print without a decimal point; other values are rounded to 4 decimals, for
        // example 0.70710678 gives 0.7071. Below 1e15 the long cast cannot overflow.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            return ((long)v).ToString(CultureInfo.InvariantCulture);
        return v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
