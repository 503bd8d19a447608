namespace Seltevan.PdfEditor.Engine;

using System;
using System.Collections.Generic;

/// <summary>
/// Page-level statistical analysis of a PDF page's content streams — invisible-text presence (the
/// OCR-overlay signal), text/image coverage area, and glyph-sized vector-path count. Walks the full
/// content operator stream (including Form XObject streams, following indirect refs) reading the
/// text-state (Tr/Tf), graphics-state (CTM via q/Q/cm), path-construction (m/l/c/v/y/re),
/// path-painting and text-showing (Tj/TJ/'/") operators.
/// </summary>
internal sealed class PageAnalysis
{
    /// <summary>Number of non-whitespace characters in the page's extracted text.</summary>
    public int TextCharCount;

    /// <summary>Estimated area of shown text (about half an em per character, scaled by the CTM)
    /// over page area, clamped to [0,1].</summary>
    public double TextCoverageRatio;

    /// <summary>Summed device-space area of image draws (inline images and image XObjects)
    /// over page area, clamped to [0,1].</summary>
    public double ImageCoverageRatio;

    /// <summary>Invisible text (render mode 3 or 7) coexisting with at least one image draw.</summary>
    public bool HasInvisibleTextLayer;

    /// <summary>Number of filled subpaths whose device-space bounding box is glyph-sized.</summary>
    public int GlyphLikePathCount;
}

internal static class PageContentAnalyzer
{
    /// <summary>Max nested Form XObject depth — safety against pathological self-nesting.</summary>
    private const int MaxFormDepth = 6;

    public static PageAnalysis Analyze(PdfDocument doc, PdfPage page)
    {
        var analysis = new PageAnalysis();
        double pageArea = page.Width * page.Height;
        // A zero or negative page area is replaced with 1, so the ratios below stay finite and are
        // then clamped.
        if (pageArea <= 0) pageArea = 1;

        try
        {
            // Text extraction runs separately from the operator walk, so a failure in one does not
            // zero the other.
            string pageText = TextReplacer.ExtractPageText(doc, page);
            analysis.TextCharCount = CountNonWhitespace(pageText);
        }
        catch { analysis.TextCharCount = 0; }

        double imageArea = 0, textArea = 0;
        bool sawImage = false, sawInvisibleText = false;
        int glyphPaths = 0;
        try
        {
            byte[] content = doc.GetPageContentStreamData(page);
            PdfDict resources = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
            var fonts = FontDecoder.LoadPageFonts(doc, page);
            Walk(doc, content, resources, fonts, Mat.Identity, 0, ref imageArea, ref textArea, ref sawImage, ref sawInvisibleText, ref glyphPaths);
        }
        catch {
            // Corrupt content fails closed: whatever was gathered so far is kept rather than
            // failing the whole analysis.
        }

        analysis.ImageCoverageRatio = Clamp01(imageArea / pageArea);
        analysis.TextCoverageRatio = Clamp01(textArea / pageArea);
        // Invisible text only counts when an image was drawn somewhere on the page or in a nested
        // form.
        analysis.HasInvisibleTextLayer = sawInvisibleText && sawImage;
        analysis.GlyphLikePathCount = glyphPaths;
        return analysis;
    }

    /// <summary>A subpath bbox is "glyph-sized" when its device-space extent is character-scale:
    /// 1-40pt in height and 0.2-40pt in width.</summary>
    internal static bool IsGlyphSized(double w, double h) => h >= 1 && h <= 40 && w >= 0.2 && w <= 40;

    private static void Walk(PdfDocument doc, byte[] content, PdfDict resources, Dictionary<string, FontInfo> fonts, Mat ctm, int depth, ref double imageArea, ref double textArea, ref bool sawImage, ref bool sawInvisibleText, ref int glyphPaths)
    {
        List<ContentOperator> ops;
        try { ops = ContentStreamParser.Parse(content); }
        catch { return; }

        // The text render mode and font are saved with the CTM, so Q restores all of them
        // together.
        var stack = new Stack<(Mat tm, double tr, FontInfo font, double fontSize)>();
        double tr = 0; FontInfo font = null; double fontSize = 0;
        // Current path's subpaths as device-space bounding boxes; counted into glyphPaths when
        // the path is filled (f/F, f*, b, b*, B, B*) — the open path at end of stream is abandoned.
        var subpaths = new List<double[]>();
        double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
        bool inPath = false;

        foreach (var op in ops)
        {
            switch (op.Operator)
            {
                case "q": stack.Push((ctm, tr, font, fontSize)); break;
                case "Q": if (stack.Count > 0) (ctm, tr, font, fontSize) = stack.Pop(); break;
                case "cm":
                    // The new matrix is pre-multiplied onto the current CTM, which matches how PDF
                    // composes cm.
                    if (op.Operands.Count == 6) ctm = MatFromOperands(op.Operands).Concat(ctm);
                    break;
                case "m":
                    // Starting a new subpath pushes the previous one's box, so each subpath is
                    // measured on its own.
                    if (inPath) subpaths.Add(new[] { bx0, by0, bx1, by1 });
                    inPath = false; bx0 = by0 = double.MaxValue; bx1 = by1 = double.MinValue;
                    if (op.Operands.Count >= 2) GrowBox(ctm, Num(op.Operands[0]), Num(op.Operands[1]), ref bx0, ref by0, ref bx1, ref by1, ref inPath);
                    break;
                case "l":
                    if (op.Operands.Count >= 2) GrowBox(ctm, Num(op.Operands[0]), Num(op.Operands[1]), ref bx0, ref by0, ref bx1, ref by1, ref inPath);
                    break;
                // Only the first three point pairs of c are used; v and y carry two pairs.
                case "c": for (var i = 0; i + 1 < op.Operands.Count && i < 6; i += 2) GrowBox(ctm, Num(op.Operands[i]), Num(op.Operands[i + 1]), ref bx0, ref by0, ref bx1, ref by1, ref inPath); break;
                case "v": case "y": for (var i = 0; i + 1 < op.Operands.Count && i < 4; i += 2) GrowBox(ctm, Num(op.Operands[i]), Num(op.Operands[i + 1]), ref bx0, ref by0, ref bx1, ref by1, ref inPath); break;
                case "re":
                    if (inPath) subpaths.Add(new[] { bx0, by0, bx1, by1 });
                    inPath = false; bx0 = by0 = double.MaxValue; bx1 = by1 = double.MinValue;
                    if (op.Operands.Count >= 4)
                    {
                        double x = Num(op.Operands[0]), y = Num(op.Operands[1]), w = Num(op.Operands[2]), h = Num(op.Operands[3]);
                        GrowBox(ctm, x, y, ref bx0, ref by0, ref bx1, ref by1, ref inPath);
                        // All four corners are transformed, so a rotated or sheared rectangle
                        // still gets its full device-space box.
                        GrowBox(ctm, x + w, y, ref bx0, ref by0, ref bx1, ref by1, ref inPath);
                        GrowBox(ctm, x, y + h, ref bx0, ref by0, ref bx1, ref by1, ref inPath);
                        GrowBox(ctm, x + w, y + h, ref bx0, ref by0, ref bx1, ref by1, ref inPath);
                    }
                    break;
                // Fill operators: every subpath of the painted path is checked for glyph size.
                case "f": case "F":
                case "f*": case "B": case "B*":
                case "b": case "b*":
                    if (inPath) subpaths.Add(new[] { bx0, by0, bx1, by1 });
                    // The test uses box width and height in device space, so a glyph drawn under a
                    // scaling CTM is judged by its rendered size.
                    foreach (var r in subpaths) if (IsGlyphSized(r[2] - r[0], r[3] - r[1])) glyphPaths++;
                    subpaths.Clear(); inPath = false; bx0 = by0 = double.MaxValue; bx1 = by1 = double.MinValue;
                    break;
                // Stroke-only and no-op path enders discard the path without counting it.
                case "S": case "n": case "s":
                    // Closing-stroke s and no-op n discard the current path like S, so a path
                    // clipped with W n is never counted.
                    subpaths.Clear(); inPath = false; bx0 = by0 = double.MaxValue; bx1 = by1 = double.MinValue;
                    break;
                case "Tr": if (op.Operands.Count >= 1) tr = Num(op.Operands[0]); break;
                case "Tf":
                    if (op.Operands.Count >= 2)
                    {
                        if (op.Operands[0] is PdfName fn) fonts.TryGetValue(fn.Value, out font);
                        fontSize = Num(op.Operands[1]);
                    }
                    break;
                case "Tj": case "\"": case "'":
                    var s1 = op.Operands.Count >= 1 && op.Operands[op.Operands.Count - 1] is PdfStr ss ? SafeDecode(font, ss) : null;
                    AccumulateText(s1, fontSize, ctm, tr, ref textArea, ref sawInvisibleText);
                    break;
                case "TJ":
                    var s2 = op.Operands.Count >= 1 && op.Operands[op.Operands.Count - 1] is PdfArray aa ? SafeDecodeTJ(font, aa) : null;
                    AccumulateText(s2, fontSize, ctm, tr, ref textArea, ref sawInvisibleText);
                    break;
                // An image's device area is |det(CTM)| because images fill the unit square; a 200
                // by 100 placement adds 20000.
                case "BI": imageArea += Math.Abs(ctm.Det); sawImage = true; break;
                case "Do":
                    if (op.Operands.Count >= 1 && op.Operands[0] is PdfName xn && resources != null)
                    {
                        var xObjs = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
                        var xo = xObjs != null ? doc.ResolveIfRef(xObjs.Get(xn.Value)) as PdfStream : null;
                        if (xo != null)
                        {
                            string sub = xo.Dict.GetName("Subtype");
                            if (sub == "Image") { imageArea += Math.Abs(ctm.Det); sawImage = true; }
                            else if (sub == "Form" && depth < MaxFormDepth)
                            {
                                byte[] fc;
                                try { fc = xo.GetDecodedData(); } catch { break; }
                                Mat fCtm = ctm;
                                var fm = xo.Dict.GetArray("Matrix");
                                // The form matrix is applied first and then the caller's CTM.
                                if (fm != null && fm.Count == 6) fCtm = MatFromArray(fm).Concat(ctm);
                                // A form with no Resources of its own falls back to the calling
                                // stream's resources and fonts.
                                var fRes = doc.ResolveIfRef(xo.Dict.Get("Resources")) as PdfDict ?? resources;
                                var fFonts = fRes != null ? FontDecoder.LoadFontsFromResources(doc, fRes) : fonts;
                                Walk(doc, fc, fRes, fFonts, fCtm, depth + 1, ref imageArea, ref textArea, ref sawImage, ref sawInvisibleText, ref glyphPaths);
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>Transforms a user-space point through the CTM and expands the device-space
    /// bounding box with it; NaN results are ignored.</summary>
    private static void GrowBox(Mat ctm, double x, double y, ref double x0, ref double y0, ref double x1, ref double y1, ref bool inPath)
    {
        double dx = ctm.A * x + ctm.C * y + ctm.E;
        double dy = ctm.B * x + ctm.D * y + ctm.F;
        if (double.IsNaN(dx) || double.IsNaN(dy)) return;
        // Any non-NaN point counts, so a single moveto still yields a zero-sized box, which fails
        // the glyph-size test because the height is below 1.
        if (dx < x0) x0 = dx; if (dy < y0) y0 = dy;
        if (dx > x1) x1 = dx; if (dy > y1) y1 = dy;
        inPath = true;
    }

    /// <summary>Text area estimate: ~0.5em advance per decoded character, scaled by the CTM's text-space magnitude.</summary>
    private static void AccumulateText(string txt, double fontSize, Mat ctm, double tr, ref double textArea, ref bool sawInvisibleText)
    {
        if (string.IsNullOrEmpty(txt)) return;
        if (tr == 3 || tr == 7) sawInvisibleText = true;
        double size = fontSize > 0 ? fontSize : 1.0;
        // 10 characters at size 12 give 10 * 0.5 * 144 = 720 square units before the CTM scale.
        double area = txt.Length * 0.5 * size * size;
        // The square root of |det| is the CTM's linear scale; the squared size above already
        // carries the area.
        textArea += area * Math.Sqrt(Math.Abs(ctm.Det));
    }

    private static string SafeDecode(FontInfo font, PdfStr s) { try { return FontDecoder.Decode(font, s); } catch { return null; } }
    private static string SafeDecodeTJ(FontInfo font, PdfArray arr) { try { return FontDecoder.ExtractTextFromTJ(font, arr); } catch { return null; } }

    private static Mat MatFromOperands(List<PdfObj> o) => new Mat { A = Num(o[0]), B = Num(o[1]), C = Num(o[2]), D = Num(o[3]), E = Num(o[4]), F = Num(o[5]) };
    private static Mat MatFromArray(PdfArray a) => new Mat { A = Num(a[0]), B = Num(a[1]), C = Num(a[2]), D = Num(a[3]), E = Num(a[4]), F = Num(a[5]) };

    /// <summary>
    /// Any operand that is not a number reads as 0, so a malformed operand skews geometry rather
    /// than throwing.
    /// </summary>
    private static double Num(PdfObj o) => o is PdfInt ? ((PdfInt)o).Value : o is PdfReal ? ((PdfReal)o).Value : 0;

    private static int CountNonWhitespace(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int n = 0;
        foreach (char c in s)
            if (!char.IsWhiteSpace(c)) n++;
        return n;
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    private struct Mat
    {
        public double A, B, C, D, E, F;
        public static Mat Identity => new Mat { A = 1, D = 1 };
        public double Det => A * D - B * C;
        /// <summary>
        /// This is the product this × o, so a.Concat(b) applies a first, then b.
        /// </summary>
        public Mat Concat(Mat o) => new Mat
        {
            A = A * o.A + B * o.C, B = A * o.B + B * o.D,
            C = C * o.A + D * o.C, D = C * o.B + D * o.D,
            E = E * o.A + F * o.C + o.E, F = E * o.B + F * o.D + o.F,
        };
    }
}
