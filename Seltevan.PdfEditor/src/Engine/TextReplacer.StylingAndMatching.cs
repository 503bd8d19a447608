using System.Text;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Text replacement engine:
/// 1. Fine-grained content stream parsing (individual Tj operators)
/// 2. Partial match splitting (preserve prefix/suffix styling)
/// 3. Font-aware character encoding
/// 4. Text matrix aware positioning for overlay alignment
/// </summary>
internal partial class TextReplacer
{
    /// <summary>
    /// Builds styling operators for text/highlight colors, underline, strikethrough, and bold.
    /// Returns two lists:
    /// - preOps: styling ops to insert BEFORE Tj (color changes)
    /// - postOps: decoration ops + color restore to insert AFTER Tj
    /// </summary>
    private static (List<ContentOperator> preOps, List<ContentOperator> postOps) BuildStylingOperators(
        PdfFindReplaceOptions options, List<ContentOperator> operators, int opIndex,
        double currentFillR, double currentFillG, double currentFillB,
        double segX, double highlightY, double currentFontSize,
        double tmScaleX, double tmScaleY, double currentTz, int textLength,
        int widthMetric, int currentTr,
        double strokeR = 0, double strokeG = 0, double strokeB = 0)
    {
        // preOps run before the show operator and postOps after it; postOps order matters because
        // restores are inserted at fixed indexes 0 and 1.
        var preOps = new List<ContentOperator>();
        var postOps = new List<ContentOperator>();

        // Determine the color to use for text
        double textR = options.ReplacementTextColor?.R ?? currentFillR;
        double textG = options.ReplacementTextColor?.G ?? currentFillG;
        double textB = options.ReplacementTextColor?.B ?? currentFillB;

        // scaleX = horizontal text scale from the text matrix
        double absScaleX = Math.Abs(tmScaleX);
        // A near-zero scale would collapse every derived width and height, so 1.0 is used instead
        // of a degenerate matrix value.
        if (absScaleX < 0.001) absScaleX = 1.0;
        // scaleY sign matches the baseline direction (positive for normal upright text).
        double absScaleY = Math.Abs(tmScaleY);
        if (absScaleY < 0.001) absScaleY = 1.0;
        // A negative vertical scale means the baseline points downward; dirSign flips the
        // highlight, underline and strikethrough offsets so they stay on the glyph side.
        double dirSign = tmScaleY >= 0 ? 1.0 : -1.0;

        // Calculate visual text width (horizontal extent).
        // Uses the measured glyph width when available; otherwise a heuristic
        // of half the font size per character.
        double segmentWidth;
        if (widthMetric > 0)
        {
            // widthMetric is in thousandths of the font size. Example: 2500 units at size 12,
            // scale 1, Tz 100 gives 2500/1000*12 = 30 user units.
            segmentWidth = (widthMetric / 1000.0 * currentFontSize * absScaleX) * (currentTz / 100.0);
        }
        else
        {
            // Fallback heuristic when no widths are found
            segmentWidth = textLength * currentFontSize * 0.5 * absScaleX;
        }

        // Highlight: colored rectangle behind the replacement segment
        if (options.ReplacementHighlightColor != null)
        {
            // The height carries dirSign, so for flipped text the rectangle extends downward.
            // Example: size 10, scale 1, upright gives height 12 starting 1.5 below the baseline.
            double highlightHeight = dirSign * currentFontSize * absScaleY * 1.2;
            double highlightExtY = highlightY - (dirSign * currentFontSize * absScaleY * 0.15);
            var hl = options.ReplacementHighlightColor;
            // The DecorationHoist marker lets a later pass move this q..Q block before BT, so the
            // filled rectangle is painted under the text rather than over it.
            preOps.AddRange([
                new ContentOperator { Operator = "q", Modified = true, DecorationHoist = "BeforeBt" },
                MakeRgOp(hl.R, hl.G, hl.B),
                MakeReOp(segX, highlightExtY, segmentWidth, highlightHeight),
                new ContentOperator { Operator = "f", Modified = true },
                new ContentOperator { Operator = "Q", Modified = true },
            ]);
        }

        // Underline
        if (options.ReplacementUnderline)
        {
            // Underline is 5% of the scaled font size, placed 15% below the baseline; at size 20
            // that is a 1-unit bar 3 units below.
            double underlineThickness = currentFontSize * absScaleY * 0.05;
            double underlineY = highlightY - (dirSign * currentFontSize * absScaleY * 0.15);
            // The underline goes into preOps like the highlight, but it is hoisted after ET, so it
            // draws on top of the text.
            preOps.AddRange([
                new ContentOperator { Operator = "q", Modified = true, DecorationHoist = "AfterEt" },
                MakeRgOp(textR, textG, textB),
                MakeReOp(segX, underlineY, segmentWidth, underlineThickness),
                new ContentOperator { Operator = "f", Modified = true },
                new ContentOperator { Operator = "Q", Modified = true },
            ]);
        }

        // Bold (synthetic): wider stroke + Tr=2 (fill+stroke).
        // Relative to current font size (Tf) and the vertical text scale.
        if (options.ReplacementBold)
        {
            // The floor of 0.2 keeps the synthetic bold visible for very small text; at size 10
            // and scale 1 the width is 0.25.
            double lineWidth = Math.Max(0.2, currentFontSize * Math.Abs(tmScaleY) * 0.025);
            preOps.Add(new ContentOperator
            {
                Operator = "w",
                Operands = [new PdfReal(Math.Round(lineWidth, 2))],
                Modified = true,
            });
            // Stroke uses the replacement text color
            preOps.Add(new ContentOperator
            {
                Operator = "RG",
                Operands = [new PdfReal(Math.Round(textR, 4)), new PdfReal(Math.Round(textG, 4)), new PdfReal(Math.Round(textB, 4))],
                Modified = true,
            });
            // Mode 2 fills and strokes each glyph, and the stroke of width w thickens the outline
            // to imitate a bold weight.
            preOps.Add(new ContentOperator
            {
                Operator = "Tr",
                Operands = [new PdfInt(2)],
                Modified = true,
            });
            // Inserted at index 0 so the rendering mode is restored first among the postOps,
            // before any colour restore lands ahead of it.
            postOps.Insert(0, new ContentOperator
            {
                Operator = "Tr",
                Operands = [new PdfInt(currentTr)],
                Modified = true,
            });
            // The w and RG outlast the text object, so the stroke state in force before the
            // replaced operator follows the Tr restore.
            postOps.AddRange(StrokeStateBefore(operators, opIndex));
        }

        // Text color: set fill color before Tj + restore to original fill after Tj
        if (options.ReplacementTextColor != null)
        {
            var tc = options.ReplacementTextColor;
            preOps.Add(MakeRgOp(tc.R, tc.G, tc.B));
            // The original fill colour is restored immediately after the show operator so
            // following text keeps its own colour.
            postOps.Insert(0, MakeRgOp(currentFillR, currentFillG, currentFillB));
            // Also update stroke color for text rendering modes that use stroke
            // (Tr 1=stroke, 2=fill+stroke, 5=clip+stroke, 6=fill+stroke+clip).
            // Skip if bold — bold already sets RG to the replacement text color.
            bool fontUsesStroke = currentTr == 1 || currentTr == 2 || currentTr == 5 || currentTr == 6;
            // Bold already set RG to the replacement colour, so a second RG here would be
            // redundant.
            if (fontUsesStroke && !options.ReplacementBold)
            {
                preOps.Add(MakeColorOp("RG", tc.R, tc.G, tc.B));
                // Index 1 relies on the fill restore just inserted at 0; with bold active this
                // branch is skipped, so the bold Tr restore cannot be pushed out of place.
                postOps.Insert(1, MakeColorOp("RG", strokeR, strokeG, strokeB));
            }
        }

        // Strikethrough: line through middle of text
        if (options.ReplacementStrikethrough)
        {
            double strikeThickness = currentFontSize * absScaleY * 0.05;
            // The strike bar sits 30% of the scaled size above the baseline, roughly through the
            // middle of lower-case letters.
            double strikeY = highlightY + (dirSign * currentFontSize * absScaleY * 0.3);
            // Strikethrough is added to postOps, after the restores, and it is hoisted after ET
            // together with the underline.
            postOps.AddRange([
                new ContentOperator { Operator = "q", Modified = true, DecorationHoist = "AfterEt" },
                MakeRgOp(textR, textG, textB),
                MakeReOp(segX, strikeY, segmentWidth, strikeThickness),
                new ContentOperator { Operator = "f", Modified = true },
                new ContentOperator { Operator = "Q", Modified = true },
            ]);
        }

        return (preOps, postOps);
    }

    /// <summary>Build a color operator with the specified operator name (rg, RG).</summary>
    private static ContentOperator MakeColorOp(string opName, double r, double g, double b) => new()
    {
        Operator = opName,
        Operands = [new PdfReal(Math.Round(r, 4)), new PdfReal(Math.Round(g, 4)), new PdfReal(Math.Round(b, 4))],
        Modified = true,
    };

    /// <summary>Create an "rg" (fill color) operator.</summary>
    private static ContentOperator MakeRgOp(double r, double g, double b) => MakeColorOp("rg", r, g, b);

    /// <summary>Create a "re" (rectangle) operator.</summary>
    private static ContentOperator MakeReOp(double x, double y, double w, double h) => new()
    {
        Operator = "re",
        Operands = [new PdfReal(Math.Round(x, 2)), new PdfReal(Math.Round(y, 2)), new PdfReal(Math.Round(w, 2)), new PdfReal(Math.Round(h, 2))],
        Modified = true,
    };

    // ==================== Partial Match Splitting ====================

    /// <summary>
    /// Finds the common prefix and suffix between original and replaced text.
    /// Prefix = unchanged characters before the first difference.
    /// Suffix = unchanged characters after the last difference.
    /// </summary>
    private static (int prefixLen, int suffixLen) FindReplacementBoundaries(string original, string replaced)
    {
        int prefixLen = 0;
        int minLen = Math.Min(original.Length, replaced.Length);

        // Find common prefix
        while (prefixLen < minLen && original[prefixLen] == replaced[prefixLen])
            prefixLen++;

        // Find common suffix (not overlapping with prefix)
        int suffixLen = 0;
        // The suffix may only use characters the prefix has not consumed in the shorter string, so
        // the two never overlap. Example: "aaa" and "aa" gives prefix 2, suffix 0.
        int maxSuffix = minLen - prefixLen;
        while (suffixLen < maxSuffix &&
               original[original.Length - 1 - suffixLen] == replaced[replaced.Length - 1 - suffixLen])
            suffixLen++;

        return (prefixLen, suffixLen);
    }

    /// <summary>
    /// When a Tj string has a partial match, replaces it with multiple Tj operators
    /// splitting into prefix (unchanged) + replaced segment [wrapped in fitting operators] + suffix (unchanged)
    /// to preserve original font colors.
    /// Returns the number of extra operators inserted (relative to one original Tj).
    /// </summary>
    private static int SplitTjWithTargetedFitting(
        List<ContentOperator> operators, int tjIndex,
        PdfStr originalStr, string originalText, string newText,
        int prefixLen, int suffixLen,
        FontInfo? currentFont, bool isHex,
        TextFittingMode mode, PdfFindReplaceOptions options,
        double currentTc, double currentTw, double currentTz, double currentFontSize,
        double currentX, double pageWidth,
        double tmScaleX,
        string? fontResourceName,
        bool hasSameLineTail = true)
    {
        // Extract segments
        string? prefixText = prefixLen > 0 ? newText[..prefixLen] : null;
        // Because prefixLen + suffixLen is never more than either length, these slices are always
        // valid, though the replaced segment may be empty.
        string replacedSegment = newText[prefixLen..^suffixLen];
        string? suffixText = suffixLen > 0 ? newText[^suffixLen..] : null;

        // Original segment text (for width measurement)
        string originalSegment = originalText[prefixLen..^suffixLen];

        // Font-aware encoding of each segment
        PdfStr? prefixStr = prefixText != null ? FontDecoder.Encode(currentFont, prefixText, isHex) : null;
        PdfStr replacedStr = FontDecoder.Encode(currentFont, replacedSegment, isHex);
        PdfStr? suffixStr = suffixText != null ? FontDecoder.Encode(currentFont, suffixText, isHex) : null;

        // Encoded original segment for width measurement
        PdfStr originalSegmentEnc = FontDecoder.Encode(currentFont, originalSegment, isHex);
        // Widths are measured in font units on the encoded bytes, so both segments are compared in
        // the same metric that the fitting uses.
        int origSegmentWidth = FontDecoder.CalculateTextWidth(currentFont, originalSegmentEnc);
        int replacedSegmentWidth = FontDecoder.CalculateTextWidth(currentFont, replacedStr);

        // Calculate prefix advance offset in horizontal Tz-scaled space
        double horizScale = (currentTz / 100.0) * tmScaleX;
        // A zero or negative horizontal scale (mirrored or degenerate matrix) falls back to 1 so
        // the advances keep a usable sign.
        if (horizScale <= 0) horizScale = 1.0;
        double prefixAdvance = 0;
        if (prefixStr != null)
        {
            int prefixWidth = FontDecoder.CalculateTextWidth(currentFont, prefixStr);
            if (prefixWidth > 0)
                prefixAdvance = (prefixWidth / 1000.0 * currentFontSize + prefixLen * currentTc) * horizScale;
            else
                prefixAdvance = (prefixLen * 500.0 / 1000.0) * currentFontSize * horizScale;
        }

        // Calculate suffix required width in horizontal Tz-scaled space
        double suffixAdvance = 0;
        if (suffixStr != null)
        {
            int suffixWidth = FontDecoder.CalculateTextWidth(currentFont, suffixStr);
            if (suffixWidth > 0)
                suffixAdvance = (suffixWidth / 1000.0 * currentFontSize + suffixLen * currentTc) * horizScale;
            else
                suffixAdvance = (suffixLen * 500.0 / 1000.0) * currentFontSize * horizScale;
        }

        // Effective X used for fitting the replaced string between prefix and suffix
        double fittingX = currentX + prefixAdvance + suffixAdvance;

        // Compute fitting parameters
        TextFittingResult result;
        if (mode == TextFittingMode.Adaptive)
        {
            result = CalculateAdaptiveFitting(
                origSegmentWidth, replacedSegmentWidth,
                originalSegment, replacedSegment,
                currentTc, currentTw, currentTz, currentFontSize,
                options, pageWidth, fittingX, tmScaleX, hasSameLineTail);
        }
        else // FitToPage
        {
            double tz = CalculateFitToPageTz(origSegmentWidth, replacedSegmentWidth,
                originalSegment, replacedSegment,
                currentTz, fittingX, pageWidth, currentFontSize, options.MinHorizontalScale, tmScaleX);
            result = new TextFittingResult { Tc = currentTc, Tw = currentTw, Tz = tz, FontSize = currentFontSize };
        }

        // Only parameters that actually differ are emitted, so an unchanged segment adds no state
        // operators.
        bool needsFit = result.NeedsTcChange(currentTc) ||
                        result.NeedsTwChange(currentTw) ||
                        result.NeedsTzChange(currentTz) ||
                        result.NeedsFontSizeChange(currentFontSize);

        // Build replacement sequence: prefix Tj + [label wrap] + replaced Tj + [unwrap] + suffix Tj
        var newOps = new List<ContentOperator>();

        // Prefix: drawn with current (restored) graphics state
        if (prefixStr != null)
        {
            newOps.Add(new ContentOperator
            {
                Operator = "Tj",
                Operands = [prefixStr],
                Modified = true
            });
        }

        // Replacement label wrap: modify graphics state for ONLY the replaced string
        if (needsFit)
        {
            // Tf needs the font resource name; without it the size change is skipped even when
            // fitting asked for one.
            if (result.NeedsFontSizeChange(currentFontSize) && fontResourceName != null)
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tf",
                    Operands = [new PdfName(fontResourceName), new PdfReal(Math.Round(result.FontSize, 2))],
                    Modified = true
                });
            }
            if (result.NeedsTcChange(currentTc))
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tc",
                    Operands = [new PdfReal(Math.Round(result.Tc, 3))],
                    Modified = true
                });
            }
            if (result.NeedsTwChange(currentTw))
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tw",
                    Operands = [new PdfReal(Math.Round(result.Tw, 3))],
                    Modified = true
                });
            }
            if (result.NeedsTzChange(currentTz))
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tz",
                    Operands = [new PdfReal(Math.Round(result.Tz, 2))],
                    Modified = true
                });
            }
        }

        // Replaced Tj
        newOps.Add(new ContentOperator
        {
            Operator = "Tj",
            Operands = [replacedStr],
            Modified = true
        });

        // Replacement label unwrap: restore original graphics state after replaced string
        if (needsFit)
        {
            // The restore runs in reverse order of the wrap, so the prefix and suffix draw with
            // the original Tc, Tw, Tz and size.
            if (result.NeedsTzChange(currentTz))
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tz",
                    Operands = [new PdfReal(Math.Round(currentTz, 2))],
                    Modified = true
                });
            }
            if (result.NeedsTwChange(currentTw))
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tw",
                    Operands = [new PdfReal(Math.Round(currentTw, 3))],
                    Modified = true
                });
            }
            if (result.NeedsTcChange(currentTc))
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tc",
                    Operands = [new PdfReal(Math.Round(currentTc, 3))],
                    Modified = true
                });
            }
            if (result.NeedsFontSizeChange(currentFontSize) && fontResourceName != null)
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tf",
                    Operands = [new PdfName(fontResourceName), new PdfReal(Math.Round(currentFontSize, 2))],
                    Modified = true
                });
            }
        }

        // Suffix Tj: drawn with current (restored) graphics state
        if (suffixStr != null)
        {
            newOps.Add(new ContentOperator
            {
                Operator = "Tj",
                Operands = [suffixStr],
                Modified = true
            });
        }

        // Replace original Tj with the new label-wrapped operators in-place (preserving order)
        operators.RemoveAt(tjIndex);
        // Replacing the operator in place keeps every later index shifted by the value returned
        // below, which callers use to continue scanning.
        operators.InsertRange(tjIndex, newOps);

        // The new list always has at least the replaced Tj, so the result is zero or more.
        return newOps.Count - 1; // inserted count
    }
    // ==================== Text Extraction ====================

    /// <summary>
    /// Extracts all text from a page using font-aware decoding.
    /// </summary>
    public static string ExtractPageText(PdfDocument doc, PdfPage page)
    {
        var sb = new StringBuilder();

        // Content stream text
        byte[] data;
        // An unreadable content stream is treated as empty so Form XObject text can still be
        // extracted.
        try { data = doc.GetPageContentStreamData(page); }
        catch { data = []; }

        if (data.Length > 0)
        {
            var fonts = FontDecoder.LoadPageFonts(doc, page);
            ExtractTextFromStream(data, fonts, sb);
        }

        // Form XObject text (e.g., cover pages embedded as Form XObjects)
        var resDict = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
        if (resDict != null)
        {
            var xobjDict = doc.ResolveIfRef(resDict.Get("XObject")) as PdfDict;
            if (xobjDict != null)
            {
                foreach (var kv in xobjDict.Entries)
                {
                    var xobj = doc.ResolveIfRef(kv.Value) as PdfStream;
                    // Only Form XObjects carry content streams with text; images and other
                    // subtypes are skipped.
                    if (xobj == null || xobj.Dict.GetName("Subtype") != "Form") continue;

                    byte[] formData;
                    try { formData = xobj.GetDecodedData(); }
                    catch { continue; }
                    if (formData.Length == 0) continue;

                    var formResources = doc.ResolveIfRef(xobj.Dict.Get("Resources")) as PdfDict;
                    // A form without its own Resources falls back to the page fonts, so its Tf
                    // names still resolve.
                    var formFonts = formResources != null
                        ? FontDecoder.LoadFontsFromResources(doc, formResources)
                        : FontDecoder.LoadPageFonts(doc, page);

                    // Each form starts on a new line so its text does not run into the text before
                    // it.
                    if (sb.Length > 0 && sb[^1] != '\n')
                        sb.Append('\n');
                    ExtractTextFromStream(formData, formFonts, sb);
                }
            }
        }

        return sb.ToString().TrimEnd();
    }

    private static void ExtractTextFromStream(byte[] data, Dictionary<string, FontInfo> fonts, StringBuilder sb)
    {
        FontInfo? currentFont = null;
        var operators = ContentStreamParser.Parse(data);
        // lastY NaN marks "no text yet", so no newline is forced before the first text run. A page
        // without Tm keeps textRunY at 0, so its Td line moves are still compared.
        double textRunY = 0;                // y of the current text run (Tm operand 5)
        double lineShiftY = double.NaN;     // summed vertical Td/TD moves since BT or Tm
        double lastY = double.NaN;
        double lastLineShiftY = double.NaN;

        foreach (var op in operators)
        {
            // Track font changes
            if (op.Operator == "Tf" && op.Operands.Count >= 1)
            {
                if (op.Operands[0] is PdfName fontName)
                    fonts.TryGetValue(fontName.Value, out currentFont);
                continue;
            }

            // The quote operators move to the next line before they show their text, as T* does.
            if ((op.Operator == "'" || op.Operator == "\"") && sb.Length > 0 && sb[^1] != '\n')
                sb.Append('\n');

            // Extract text
            string? text = null;
            if ((op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"") &&
                op.Operands.Count >= 1 &&
                op.Operands[^1] is PdfStr str)
            {
                text = FontDecoder.Decode(currentFont, str);
            }
            else if (op.Operator == "TJ" && op.Operands.Count > 0 &&
                     op.Operands[^1] is PdfArray arr)
            {
                text = FontDecoder.ExtractTextFromTJ(currentFont, arr);
            }

            if (text != null && text.Length > 0)
            {
                // Start a new line when the run's Y changed, or when Td moved to another line within the same run
                if (text.Trim().Length > 0 && !double.IsNaN(lastY))
                {
                    bool shouldAddNewline = false;
                    if (!double.IsNaN(textRunY) && Math.Abs(textRunY - lastY) > 0.01)
                    {
                        shouldAddNewline = true;
                    }
                    if (!shouldAddNewline && !double.IsNaN(lineShiftY) && !double.IsNaN(lastLineShiftY))
                    {
                        // This catches line breaks made by relative Td moves under an unchanged
                        // Tm: the summed moves must differ by more than 1 unit.
                        bool lineShifted = Math.Abs(textRunY - lastY) < 0.01 &&
                                           Math.Abs(lineShiftY - lastLineShiftY) > 1.0;
                        if (lineShifted)
                        {
                            shouldAddNewline = true;
                        }
                    }

                    if (shouldAddNewline && sb.Length > 0 && sb[^1] != '\n')
                        sb.Append('\n');
                }
                sb.Append(text);
                if (text.Trim().Length > 0)
                {
                    lastY = textRunY;
                    lastLineShiftY = lineShiftY;
                }
            }
            else if (op.Operator == "T*")
            {
                if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
            }
            else if (op.Operator == "Tm" && op.Operands != null && op.Operands.Count >= 6)
            {
                // Tm operand 5 is the f value, the y translation of the text matrix; both real and
                // integer forms occur.
                if (op.Operands[5] is PdfReal r)
                    textRunY = r.Value;
                else if (op.Operands[5] is PdfInt i)
                    textRunY = i.Value;
                // Tm sets the line matrix, so the Td moves after it count from 0 again.
                lineShiftY = 0;
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands != null && op.Operands.Count >= 2)
            {
                // Each Td moves from the previous line start, so the moves add up; equal steps
                // down still give each line its own offset.
                if (double.IsNaN(lineShiftY)) lineShiftY = 0;
                if (op.Operands[1] is PdfReal r)
                    lineShiftY += r.Value;
                else if (op.Operands[1] is PdfInt i)
                    lineShiftY += i.Value;
            }
            else if (op.Operator == "BT")
            {
                // Td shifts are relative to the current text object, so a new BT must not compare
                // them with the previous object.
                lineShiftY = double.NaN; // Reset at the start of a new text object
            }
        }
    }

    // ==================== Replacement Helpers ====================

    /// <summary>
    /// Checks for a match with wholeword, regex, and case-sensitivity support.
    /// </summary>
    internal static bool ContainsMatch(string input, string search,
        bool caseSensitive, bool wholeWord, bool useRegex, bool equivalentChars = false)
    {
        if (string.IsNullOrEmpty(search) || string.IsNullOrEmpty(input))
            return false;

        if (equivalentChars)
        {
            // Folding is always case-insensitive here, so caseSensitive only affects the later
            // comparison on already folded text.
            input = EquivalentText.Fold(input, fold: true);
            search = EquivalentText.Fold(search, fold: true);
        }

        if (useRegex)
        {
            var options = RegexOptions.None;
            if (!caseSensitive) options |= RegexOptions.IgnoreCase;
            string pattern = search;
            // The non-capturing group keeps \b applied to the whole alternation, not only to its
            // first and last branches.
            if (wholeWord) pattern = $@"\b(?:{pattern})\b";
            // An invalid user pattern counts as no match rather than an error.
            try { return Regex.IsMatch(input, pattern, options); }
            catch (ArgumentException) { return false; }
        }

        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        int idx = input.IndexOf(search, comparison);
        if (idx < 0) return false;
        if (!wholeWord) return true;

        // Whole word: the match must be bounded by non-letter/digit chars.
        int searchIdx = 0;
        // The earlier IndexOf only proves there is some occurrence; this loop looks for one that
        // is also bounded by non-word characters.
        while (searchIdx < input.Length)
        {
            idx = input.IndexOf(search, searchIdx, comparison);
            if (idx < 0) return false;

            bool leftOk = idx == 0 || !char.IsLetterOrDigit(input[idx - 1]);
            bool rightOk = idx + search.Length >= input.Length ||
                           !char.IsLetterOrDigit(input[idx + search.Length]);
            if (leftOk && rightOk) return true;
            // Advancing by one rather than by the search length also finds overlapping
            // occurrences.
            searchIdx = idx + 1;
        }
        return false;
    }

    private static string ApplyReplacement(string input, string search, string replace,
        bool caseSensitive, bool wholeWord, bool useRegex)
        => ApplyReplacement(input, search, replace, caseSensitive, wholeWord, useRegex, null);

    /// <summary>
    /// Applies replacement while keeping <paramref name="styledRanges"/> — character ranges in the
    /// ORIGINAL string that must be highlight/underline/strike styled — aligned INTO the result.
    /// Without this, a styled range index-shifts when the replacement changes length, so a later
    /// replacement in the same block styles the text that merely slid into the old index instead of
    /// its own matches.
    /// Ranges are (start, length); they are translated in place as edits are made.
    /// </summary>
    internal static string ApplyReplacement(string input, string search, string replace,
        bool caseSensitive, bool wholeWord, bool useRegex,
        List<(int start, int length)>? styledRanges, bool equivalentChars = false)
    {
        if (string.IsNullOrEmpty(search)) return input;
        // Edits are only recorded when ranges must be realigned, so the plain path allocates
        // nothing extra.
        var edits = styledRanges != null ? new List<(int pos, int removed, int inserted)>() : null;

        string result;

        // Accent/dash-INSENSITIVE matching: fold both the text and the search with the same
        // equivalence table, find matches in the folded text, and splice the (unfolded) replace
        // string against the ORIGINAL. Unmatched text is copied from the original verbatim.
        EquivalentText? et = null;
        string foldedSearch = search;
        if (equivalentChars)
        {
            et = EquivalentText.Create(input, true);
            foldedSearch = EquivalentText.Fold(search, true);
            // When folding changes neither the text nor the search, the ordinary paths give the
            // same result and are used instead.
            if (et.IsIdentity && foldedSearch == search) et = null; // nothing to fold → unchanged path
        }

        if (et != null)
            result = ReplaceEquivalent(et, foldedSearch, replace, caseSensitive, wholeWord, useRegex, edits);
        else if (useRegex)
        {
            var options = RegexOptions.None;
            if (!caseSensitive) options |= RegexOptions.IgnoreCase;
            string pattern = search;
            if (wholeWord) pattern = $@"\b(?:{pattern})\b";

            try
            {
                result = edits == null
                    ? Regex.Replace(input, pattern, replace, options)
                    : Regex.Replace(input, pattern, m =>
                    {
                        string sub;
                        // m.Result expands group references; a malformed replacement falls back to
                        // the literal text.
                        try { sub = m.Result(replace ?? ""); } // honors $1/$&/... in the replacement
                        catch { sub = replace ?? ""; }
                        edits.Add((m.Index, m.Length, sub.Length));
                        return sub;
                    }, options);
            }
            catch (ArgumentException) { return input; }
        }
        else if (wholeWord)
        {
            result = ReplaceWholeWord(input, search, replace, caseSensitive, edits);
        }
        else
        {
            result = ReplaceSimple(input, search, replace, caseSensitive, edits);
        }

        // Align the styled ranges with the edits: each edit that ends at/before a range's start
        // shifts it by (new − old); the replaced text itself is newly marked as styled.
        if (styledRanges != null && edits != null)
        {
            for (int i = 0; i < styledRanges.Count; i++)
            {
                int shift = 0;
                foreach (var e in edits)
                    if (e.pos + e.removed <= styledRanges[i].start)
                        shift += e.inserted - e.removed;
                styledRanges[i] = (styledRanges[i].start + shift, styledRanges[i].length);
            }
            int acc = 0;
            foreach (var e in edits)
            {
                // Edit positions are in original coordinates; acc adds the growth from earlier
                // edits. Example: edits (2,3,5) and (10,1,1) add ranges (2,5) and (12,1).
                if (e.inserted > 0) styledRanges.Add((e.pos + acc, e.inserted));
                acc += e.inserted - e.removed;
            }
        }
        return result;
    }

    /// <summary>
    /// Clamps styled ranges to the text, drops empty ones, sorts them by start and merges
    /// overlapping or touching ranges. Returns null when nothing remains.
    /// </summary>
    private static List<(int start, int length)>? NormalizeStyledRanges(
        List<(int start, int length)>? ranges, int textLength)
    {
        if (ranges == null || ranges.Count == 0) return null;

        var clamped = new List<(int start, int length)>();
        foreach (var r in ranges)
        {
            // Ranges may lie partly outside the text after edits; clamping keeps them inside [0,
            // textLength).
            int start = Math.Max(0, r.start);
            int end = Math.Min(textLength, r.start + r.length);
            if (end > start) clamped.Add((start, end - start));
        }
        if (clamped.Count == 0) return null;

        clamped.Sort((a, b) => a.start.CompareTo(b.start));
        var merged = new List<(int start, int length)> { clamped[0] };
        for (int i = 1; i < clamped.Count; i++)
        {
            var last = merged[^1];
            // Using <= also merges ranges that only touch, so (0,3) and (3,2) become (0,5).
            if (clamped[i].start <= last.start + last.length)
            {
                int end = Math.Max(last.start + last.length, clamped[i].start + clamped[i].length);
                merged[^1] = (last.start, end - last.start);
            }
            else
            {
                merged.Add(clamped[i]);
            }
        }
        return merged;
    }

    private static string ReplaceEquivalent(
        EquivalentText et, string search, string replace,
        bool caseSensitive, bool wholeWord, bool useRegex,
        List<(int pos, int removed, int inserted)>? edits)
    {
        string text = et.Text;   // folded view
        string original = et.Original;
        replace = replace ?? "";
        var sb = new StringBuilder(original.Length + 16);
        int origPos = 0; // next unconsumed original index

        // mStart/mLength are folded indexes. The original text between the previous match and
        // this one is copied, then the replacement; a match starting or ending inside an
        // expansion keeps the unmatched part of it. originalEnd reports the folded index to
        // resume at.
        void Emit(int mStart, int mLength, Func<string> makeReplacement, out int originalEnd)
        {
            et.Map(mStart, mLength, out int oStart, out int oLength, out string before, out string after, out originalEnd);
            if (oStart > origPos) sb.Append(original, origPos, oStart - origPos);
            string sub = before + makeReplacement() + after;
            // The edit is recorded in original coordinates so ApplyReplacement can realign ranges
            // against the input.
            edits?.Add((oStart, oLength, sub.Length));
            sb.Append(sub);
            origPos = Math.Max(origPos, oStart + oLength);
        }

        if (useRegex)
        {
            var options = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            string pattern = wholeWord ? $@"\b(?:{search})\b" : search;
            Regex rx;
            try { rx = new Regex(pattern, options); }
            catch (ArgumentException) { return original; }

            for (int start = 0; start <= text.Length; )
            {
                var m = rx.Match(text, start);
                if (!m.Success) break;
                Emit(m.Index, m.Length, () =>
                {
                    try { return m.Result(replace); } // honours $1/$& in the replacement
                    catch (ArgumentException) { return replace; }
                }, out int originalEnd);

                // Empty matches advance by one; otherwise continue after the later of the
                // match end and the end reported by Emit.
                int end = m.Index + m.Length;
                // Empty matches step forward by one so the loop always advances and cannot repeat
                // at the same index.
                start = m.Length == 0
                    ? m.Index + 1
                    : Math.Max(originalEnd, end);
            }
        }
        else
        {
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string foldedReplace = EquivalentText.Fold(replace, true);
            // Skip matches that already sit inside an occurrence of the folded replacement text.
            int foldOffset = foldedReplace.Length > search.Length
                ? foldedReplace.IndexOf(search, comparison) : -1;

            int pos = 0;
            while (pos < text.Length)
            {
                int idx = text.IndexOf(search, pos, comparison);
                if (idx < 0) break;

                if (wholeWord && !IsWholeWordMatch(text, idx, search.Length))
                {
                    pos = idx + 1;
                    continue;
                }

                // ANTI-CASCADE PROTECTION
                if (foldOffset >= 0)
                {
                    int chk = idx - foldOffset;
                    if (chk >= 0 && chk + foldedReplace.Length <= text.Length
                        && string.Compare(text, chk, foldedReplace, 0, foldedReplace.Length, comparison) == 0)
                    {
                        // An occurrence already inside the replacement text is skipped, so running
                        // the same replacement again leaves it unchanged.
                        pos = idx + search.Length;
                        continue;
                    }
                }

                Emit(idx, search.Length, () => replace, out int originalEnd);
                // Advancing by at least one ensures progress even when Emit reports an end at or
                // before the match.
                pos = Math.Max(originalEnd, idx + 1);
            }
        }

        // Everything after the last consumed original index is copied verbatim, including the
        // whole input when nothing matched.
        sb.Append(original, origPos, original.Length - origPos);
        return sb.ToString();
    }

    private static string ReplaceSimple(string input, string search, string replace,
        bool caseSensitive, List<(int, int, int)>? edits = null)
    {
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var result = new StringBuilder();
        int lastEnd = 0;
        
        // Offset of the search text inside the replacement, when the replacement contains it ("cascade")
        int cascadeOffset = (replace != null && replace.Length > search.Length)
            ? replace.IndexOf(search, comparison)
            : -1;

        while (lastEnd < input.Length)
        {
            int idx = input.IndexOf(search, lastEnd, comparison);
            if (idx < 0)
            {
                result.Append(input, lastEnd, input.Length - lastEnd);
                break;
            }

            // ANTI-CASCADE PROTECTION: if the match already sits inside an occurrence of the
            // replacement text, leave it as is, so replacing again does not grow the text.
            // E.g. replacing "ANCIENT" with "ANCIENT-SURGICAL" a second time would otherwise
            // produce "ANCIENT-SURGICAL-SURGICAL".
            if (cascadeOffset >= 0)
            {
                int chk = idx - cascadeOffset;
                // chk is where the full replacement would start if this match were part of it.
                // Example: replace "ANCIENT-SURGICAL" contains "ANCIENT" at offset 0.
                if (chk >= 0 && chk + replace.Length <= input.Length &&
                    string.Compare(input, chk, replace, 0, replace.Length, comparison) == 0)
                {
                    // The skipped match is copied as it stands and recorded as no edit, so styled
                    // ranges are not marked for it.
                    result.Append(input, lastEnd, (idx - lastEnd) + search.Length);
                    lastEnd = idx + search.Length;
                    continue;
                }
            }

            result.Append(input, lastEnd, idx - lastEnd);
            result.Append(replace);
            // A null replacement appends nothing and is recorded as zero inserted characters.
            edits?.Add((idx, search.Length, replace?.Length ?? 0));
            lastEnd = idx + search.Length;
        }
        return result.ToString();
    }

    private static string ReplaceWholeWord(string input, string search, string replace,
        bool caseSensitive, List<(int, int, int)>? edits = null)
    {
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var result = new StringBuilder();
        int lastEnd = 0;

        // Offset of the search text inside the replacement, when the replacement contains it ("cascade")
        int cascadeOffset = (replace != null && replace.Length > search.Length)
            ? replace.IndexOf(search, comparison)
            : -1;

        while (lastEnd < input.Length)
        {
            int idx = input.IndexOf(search, lastEnd, comparison);
            if (idx < 0)
            {
                result.Append(input, lastEnd, input.Length - lastEnd);
                break;
            }

            // Check word boundaries
            bool leftOk = idx == 0 || !char.IsLetterOrDigit(input[idx - 1]);
            bool rightOk = idx + search.Length >= input.Length ||
                           !char.IsLetterOrDigit(input[idx + search.Length]);

            if (leftOk && rightOk)
            {
                // ANTI-CASCADE PROTECTION
                if (cascadeOffset >= 0)
                {
                    int chk = idx - cascadeOffset;
                    if (chk >= 0 && chk + replace.Length <= input.Length &&
                        string.Compare(input, chk, replace, 0, replace.Length, comparison) == 0)
                    {
                        result.Append(input, lastEnd, (idx - lastEnd) + search.Length);
                        lastEnd = idx + search.Length;
                        continue;
                    }
                }

                result.Append(input, lastEnd, idx - lastEnd);
                result.Append(replace);
                edits?.Add((idx, search.Length, replace?.Length ?? 0));
                lastEnd = idx + search.Length;
            }
            else
            {
                // On a boundary failure only one character is consumed, so a valid whole-word
                // match starting inside this occurrence is still found.
                result.Append(input, lastEnd, (idx + 1) - lastEnd);
                lastEnd = idx + 1;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// Drops ActualText from a BDC property dict whose wrapped show operators were rewritten.
    /// ActualText takes precedence over the glyph stream when text is extracted, so a stale value
    /// would still report the old text. Walks with a parent stack so a Modified show inside a nest
    /// marks EVERY unmodified ActualText wrapper open at that point.
    /// </summary>
    internal static void DropStaleActualText(List<ContentOperator> operators)
    {
        List<int>? actualStack = null;
        HashSet<int>? stale = null;
        for (int i = 0; i < operators.Count; i++)
        {
            var op = operators[i];
            if (op.Deleted) continue;
            switch (op.Operator)
            {
                case "BDC":
                    (actualStack ??= new List<int>()).Add(
                        !op.Modified && ActualTextProps(op) != null ? i : -1);
                    break;
                case "BMC":
                    (actualStack ??= new List<int>()).Add(-1);
                    break;
                case "EMC":
                    // An unmatched EMC is ignored instead of underflowing the stack.
                    if (actualStack is { Count: > 0 }) actualStack.RemoveAt(actualStack.Count - 1);
                    break;
                case "Tj": case "TJ": case "\"": case "'":
                    // Every ActualText wrapper open at a rewritten show becomes stale, not only
                    // the innermost one.
                    if (op.Modified && actualStack != null)
                        foreach (var m in actualStack)
                            if (m >= 0) (stale ??= new HashSet<int>()).Add(m);
                    break;
            }
        }
        if (stale == null) return;
        foreach (int m in stale)
        {
            var dict = ActualTextProps(operators[m]);
            if (dict == null) continue;
            dict.Entries.Remove("ActualText");
            // The BDC is flagged Modified so the changed property dict is written back out.
            operators[m].Modified = true;
        }
    }

    private static PdfDict? ActualTextProps(ContentOperator bdc)
    {
        if (bdc.Operands == null || bdc.Operands.Count < 2) return null;
        // Only the last operand is checked, because BDC takes the tag first and the inline
        // property dict last.
        if (bdc.Operands[^1] is not PdfDict d || !d.Entries.ContainsKey("ActualText")) return null;
        return d;
    }
}
