/*
 * Rewrites horizontal text offsets after a replacement changes text width, so later pieces of a
 * run follow on from the new text. ReflowMatchedRange walks the operators between two segments of
 * a TextRun. It tracks the active font and size from Tf, adds each Tj/TJ width from
 * CalculateOperatorWidth to a running x, and overwrites later Td/TD x-offsets that drift from it.
 * CalculateOperatorWidth tries glyph metrics, then FontDecoder helpers, then a
 * half-font-size-per-character guess. The short ReplaceInOperators overload forwards to a longer
 * one.
 */
using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

internal partial class TextReplacer {

    /// <summary>
    /// Realigns horizontal Td offsets inside the matched segment range so that each
    /// one follows on from the accumulated width of the text operators before it.
    /// </summary>
    private static void ReflowMatchedRange(
        List<ContentOperator> operators,
        TextRun run,
        int firstSeg,
        int lastSeg,
        Dictionary<string, FontInfo> fonts,
        double fontSize,
        PdfDocument doc) {

        // Nothing to reflow when the first segment has no font or the range holds a single
        // segment.
        if (run.FontAt(firstSeg) == null || firstSeg >= lastSeg)
            return;

        FontInfo firstFont = run.FontAt(firstSeg);
        // Loading the font program lets CalculateOperatorWidth use per-glyph widths instead of
        // estimates.
        if (doc != null)
            FontDecoder.TryLoadFontProgram(doc, firstFont);

        int firstIdx = run.OperatorIndices[firstSeg];
        int lastIdx = run.OperatorIndices[lastSeg];
        // A value of -1 marks these as unset, since valid positions here are non-negative.
        double curX = -1;
        double firstTd = -1;
        FontInfo currentFont = firstFont;

        for (int j = firstIdx; j <= lastIdx; j++) {
            var cop = operators[j];
            if (cop.Operator == "Tf" && cop.Operands != null && cop.Operands.Count >= 2) {
                var fn = cop.Operands[0] as PdfName;
                // A Tf naming a font missing from the dictionary clears currentFont, so width
                // falls back to estimates; a non-name operand leaves it unchanged.
                if (fn != null && !fonts.TryGetValue(fn.Value, out currentFont))
                    currentFont = null;
                if (cop.Operands[1] is PdfReal sizeReal)
                    fontSize = sizeReal.Value;
                else if (cop.Operands[1] is PdfInt sizeInt)
                    fontSize = sizeInt.Value;
            } else if ((cop.Operator == "Td" || cop.Operator == "TD") && cop.Operands != null && cop.Operands.Count >= 2) {
                double tx = 0;
                if (cop.Operands[0] is PdfReal txReal)
                    tx = txReal.Value;
                else if (cop.Operands[0] is PdfInt txInt)
                    tx = txInt.Value;

                // While firstTd is still negative, each Td reseeds the running x rather than being
                // adjusted.
                if (firstTd < 0) {
                    firstTd = tx;
                    curX = tx;
                    continue;
                }
                // Only positive offsets with a known running x are realigned.
                if (!(curX >= 0) || !(tx > 0))
                    continue;

                // Example: seed 100, a Tj of width 30 gives curX 130; a later Td of 120 differs by
                // 10, so it becomes 130. Differences up to 0.5 are left as is.
                if (Math.Abs(curX - tx) > 0.5) {
                    cop.Operands[0] = new PdfReal(Math.Round(curX, 4));
                    cop.Modified = true;
                }
                curX = Math.Round(curX, 4);
            } else if (cop.Operator == "Tj" || cop.Operator == "TJ") {
                if (cop.Operands != null && cop.Operands.Count > 0 && curX >= 0) {
                    // fontSize here is the value last set by a Tf in this range, or the caller's
                    // value.
                    double opWidth = CalculateOperatorWidth(cop, currentFont, fontSize);
                    curX += opWidth;
                }
            }
        }
    }

    /// <summary>
    /// Estimates the advance width of a Tj or TJ operator in text space units.
    /// Falls back to half the font size per character when no metrics are available.
    /// </summary>
    private static double CalculateOperatorWidth(ContentOperator op, FontInfo font, double fontSize) {
        if (op.Operator == "Tj" && op.Operands != null && op.Operands.Count > 0) {
            var str = op.Operands[0] as PdfStr;
            if (str == null)
                return 0;

            // Example: a glyph width of 500 at size 12 adds 6; a character with no glyph adds half
            // the size.
            if (font != null && font.FontProgram != null) {
                string text = font.HasToUnicode
                    ? FontDecoder.Decode(font, str)
                    : str.Value ?? "";
                double width = 0;
                foreach (char ch in text) {
                    if (font.FontProgram.TryGetGlyph(ch, out int glyphId, out int glyphWidth))
                        width += glyphWidth / 1000.0 * fontSize;
                    else
                        width += fontSize * 0.5;
                }
                return width;
            }

            // A computed width of zero falls through to the character-count estimate.
            if (font != null) {
                int textWidth = FontDecoder.CalculateTextWidth(font, str);
                if (textWidth > 0)
                    return textWidth / 1000.0 * fontSize;
            }
            return (str.Value ?? "").Length * fontSize * 0.5;
        }

        if (op.Operator == "TJ" && op.Operands != null && op.Operands.Count > 0) {
            // TJ has no character-count fallback, so a missing font or zero width yields 0.
            if (op.Operands[0] is PdfArray arr && font != null) {
                int tjWidth = FontDecoder.CalculateTJWidth(font, arr);
                if (tjWidth > 0)
                    return tjWidth / 1000.0 * fontSize;
            }
        }
        return 0;
    }

    private static bool ReplaceInOperators(
        List<ContentOperator> operators,
        Dictionary<string, FontInfo> fonts,
        List<FindReplacePair> pairsList,
        PdfFindReplaceOptions options,
        int pageNumber,
        List<PdfReplacementDetail> details,
        TextReplacerResult result) {

        // Passes zero for both numeric arguments and null for the last one.
        return ReplaceInOperators(
            operators,
            fonts,
            pairsList,
            options,
            pageNumber,
            details,
            result,
            0d,
            0d,
            null);
    }
}
