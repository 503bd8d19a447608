using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace Seltevan.PdfEditor.Engine;

internal partial class TextReplacer
{
    private static bool TryCrossLineRewrap(List<ContentOperator> operators, TextRun run,
        int firstSeg, int lastSeg, int[] segStarts, string[] segTexts, string fullText,
        int matchStart, int matchEnd, string prefix, string suffix, string replacement,
        int[] segWidths, PdfFindReplaceOptions options, PdfDocument doc, bool hasClipBetween)
    {
        // Re-wrapping moves text onto new lines, which only makes sense for a plain text run.
        // Formatting or a custom colour fall back to the whole-run behaviour.
        if (options.ReplacementBold || options.ReplacementTextColor != null ||
            options.ReplacementUnderline || options.ReplacementStrikethrough ||
            options.ReplacementHighlightColor != null)
            return false;
        // The recomposed replacement lives in a single font, so runs with mixed fonts are left
        // to the other paths.
        if (run.HasMixedFonts(firstSeg, lastSeg))
            return false;
        // A replacement with its own line breaks (bulleted or numbered items) is laid out line
        // by line as a block; it must not be reflowed as one rewrap run.
        if (TextLineBlock.IsBlockLine(replacement))
            return false;

        // Re-wrapping measures the replacement by character widths, so the font must carry them.
        FontInfo runFont = run.FontAt(firstSeg);
        if (runFont == null || !runFont.HasWidthData) return false;

        // Which visual line each matched segment sits on, plus each line's original geometry.
        int lineCount;
        int[] matchedSegLines = ComputeMatchedSegLines(operators, run, firstSeg, lastSeg,
            out lineCount, out List<MatchedLineGeom> origGeoms);
        if (matchedSegLines == null || lineCount < 2)
            return false;

        int[] lineFirstSeg = new int[lineCount];
        for (int k = 0; k < lineCount; k++) lineFirstSeg[k] = -1;
        // Segments are scanned in order, so each line records its lowest segment index.
        for (int s = firstSeg; s <= lastSeg; s++)
            if (lineFirstSeg[matchedSegLines[s - firstSeg]] < 0)
                lineFirstSeg[matchedSegLines[s - firstSeg]] = s;

        // The prefix must sit on the first line untouched. If the match's own last visual
        // line isn't made of the last segment alone, the suffix would have nowhere to go,
        // so fall back.
        if (suffix.Length > 0 && lineFirstSeg[lineCount - 1] != lastSeg)
            return false;

        // A Symbol/Dingbats-style font carries glyphs that no Unicode code point reaches. If the
        // prefix, replacement, or suffix contains any of those, defer to the other paths.
        var repFallback = FontDecoder.GetFallbackPositions(runFont, prefix + replacement + suffix, doc);
        if (repFallback != null && repFallback.Count > 0)
            return false;

        bool isTwoByte = runFont.IsTwoByte;

        // Width each visual line currently carries from the match.
        int[] matchedPerLine = new int[lineCount];
        for (int s = firstSeg; s <= lastSeg; s++)
        {
            int segStart = segStarts[s];
            int a = Math.Max(matchStart, segStart);
            int b = Math.Min(matchEnd, segStart + segTexts[s].Length);
            if (b > a)
            {
                // A piece that can't be encoded and measured can't be split here; fall back.
                int charsW = MeasureEncodedWidth(runFont, fullText.Substring(a, b - a), isTwoByte);
                if (charsW < 0)
                    return false;
                matchedPerLine[matchedSegLines[s - firstSeg]] += charsW;
            }
        }
        // Every line must have carried part of the match, or the widths that drive the fill would
        // be zero.
        for (int k = 0; k < lineCount; k++)
            if (matchedPerLine[k] <= 0)
                return false; // can't tell which words each line carried; fall back

        int newW = MeasureEncodedWidth(runFont, replacement, isTwoByte);
        if (newW < 0) return false;
        bool adaptive = options.TextFitting == TextFittingMode.Adaptive;

        // A clip between segments or adaptive fitting still goes through the rewrap, even when the
        // replacement fits on the first line.
        if (newW <= matchedPerLine[0] && !hasClipBetween && !adaptive)
            return false;  // the whole replacement fits on the first line

        // Under adaptive fitting the suffix is reflowed together with the replacement;
        // otherwise it is appended after the laid-out words on the last segment.
        bool suffixInReflow = adaptive && suffix.Length > 0;
        string lay = suffixInReflow ? replacement + suffix : replacement;

        // Trailing blanks are kept aside and re-appended on the last segment.
        int layTrimmed = lay.Length;
        while (layTrimmed > 0 && lay[layTrimmed - 1] == ' ') layTrimmed--;
        string layTrailing = lay.Substring(layTrimmed);
        lay = lay.Substring(0, layTrimmed);
        if (lay.IndexOf(' ') < 0)
            return false;  // a single word can't be spread across lines

        string[] words = lay.Split(' ');
        // Split yields empty entries for double spaces or a leading space, and these can't be
        // written back.
        foreach (string w in words)
            if (w.Length == 0) return false; // can't reconstruct multi-space runs or leading blanks

        // Greedy fill of every line but the last against the width that line carried; whatever
        // is left goes onto the last line.
        string[] parts = new string[lineCount];
        int wi = 0;
        // Greedy fill. A word wider than line k leaves that line empty and is tried again on the
        // next one. Whatever remains goes to the last line, even if it is wider than that line.
        for (int k = 0; k < lineCount - 1 && wi < words.Length; k++)
        {
            var sb = new StringBuilder();
            while (wi < words.Length)
            {
                string cand = sb.Length == 0 ? words[wi] : sb + " " + words[wi];
                int cw = MeasureEncodedWidth(runFont, cand, isTwoByte);
                if (cw < 0) return false;
                if (cw > matchedPerLine[k]) break;
                sb.Clear(); sb.Append(cand);
                wi++;
            }
            parts[k] = sb.ToString();
        }
        parts[lineCount - 1] = wi < words.Length ? string.Join(" ", words, wi, words.Length - wi) : "";
        for (int k = 0; k < lineCount; k++) if (parts[k] == null) parts[k] = "";

        // A non-empty line followed by more words keeps the separating space at its end.
        for (int k = 0; k < lineCount - 1; k++)
        {
            if (parts[k].Length == 0) continue;
            bool anyBelow = false;
            for (int j = k + 1; j < lineCount; j++)
                if (parts[j].Length > 0) { anyBelow = true; break; }
            if (anyBelow) parts[k] += " ";
        }

        for (int s = firstSeg; s <= lastSeg; s++)
        {
            int k = matchedSegLines[s - firstSeg];
            // Only the first segment of each line carries text. The line's other segments are
            // emptied so nothing is drawn twice.
            string text = s == lineFirstSeg[k] ? (k == 0 ? prefix + parts[k] : parts[k]) : "";
            // Trailing blanks and an unreflowed suffix always end up on the last segment.
            if (s == lastSeg) text += layTrailing + (suffixInReflow ? "" : suffix);
            UpdateOperatorText(operators[run.OperatorIndices[s]], text, runFont, doc, adaptive);
        }

        // The run's first operator absorbed the reflowed text, so its original cached width is
        // now meaningless.
        operators[run.OperatorIndices[firstSeg]].CrossOpOrigWidth = 0;

        // What each replaced line carried, originally.
        int[] matchedWidthPerLine = new int[lineCount];
        for (int s = firstSeg; s <= lastSeg; s++)
            matchedWidthPerLine[matchedSegLines[s - firstSeg]] += segWidths[s - firstSeg];

        // The farthest right edge the original lines reached.
        bool geomReady = origGeoms.Count == lineCount;
        double farthest = 0;
        for (int k = 0; k < lineCount && geomReady; k++)
        {
            if (origGeoms[k].ScaleA <= 0 || origGeoms[k].FontSize <= 0)
            {
                geomReady = false;
                break;
            }
            // A line's right edge is StartX + width / 1000 × FontSize × ScaleA, the same
            // conversion used for targetW.
            double right = origGeoms[k].StartX
                + matchedWidthPerLine[k] / 1000.0 * origGeoms[k].FontSize * origGeoms[k].ScaleA;
            if (right > farthest) farthest = right;
        }

        for (int k = 0; k < lineCount; k++)
        {
            int origW = matchedWidthPerLine[k];
            if (origW <= 0) continue;

            ContentOperator firstSegOp = operators[run.OperatorIndices[lineFirstSeg[k]]];

            // This line's new text width, measured afresh from the operator's text operand.
            int lineNewW = -1;
            PdfObj lastOperand = firstSegOp.Operands != null && firstSegOp.Operands.Count > 0
                ? firstSegOp.Operands[^1] : null;
            if (lastOperand is PdfStr lineStr) lineNewW = FontDecoder.CalculateTextWidth(runFont, lineStr);
            else if (lastOperand is PdfArray lineArr) lineNewW = FontDecoder.CalculateTJWidth(runFont, lineArr);

            // The line may grow up to the farthest original edge (on the last line, no farther
            // than the text that follows it).
            if (geomReady && lineNewW >= 0)
            {
                double barrierX = farthest;
                // Only the last line's tail follows the replacement on the same line, so only that
                // line is held back by the text after it.
                if (k == lineCount - 1 && origGeoms[k].NextTextXAfterLast < barrierX)
                    barrierX = origGeoms[k].NextTextXAfterLast;

                // Converts the barrier back to glyph-width units. For example, barrier 300, StartX
                // 100, FontSize 10 and ScaleA 1 give 20000.
                int targetW = (int)((barrierX - origGeoms[k].StartX) * 1000.0 / (origGeoms[k].FontSize * origGeoms[k].ScaleA));
                if (targetW < origW) targetW = origW;   // never compress below the original width
                // A limit is recorded only when the new line is wider than the room it may take.
                // Otherwise the value stays 0.
                firstSegOp.CrossOpOrigWidth = lineNewW > targetW ? targetW : 0;
            }
            else
            {
                firstSegOp.CrossOpOrigWidth = origW;
            }

            // The line shrank, so both widths are kept for closing the gap behind it.
            if (options.TextFitting == TextFittingMode.Adaptive && lineNewW >= 0 && lineNewW < origW)
            {
                firstSegOp.GapCloseOrigWidth = origW;
                firstSegOp.GapCloseNewWidth = lineNewW;
            }
        }

        return true;
    }

    // Width of text in 1/1000 of a text unit at a font, encoded exactly as it would be drawn; -1 if one of its glyphs can't be.
    private static int MeasureEncodedWidth(FontInfo font, string text, bool asHex)
    {
        if (text.Length == 0) return 0;
        PdfStr str = FontDecoder.Encode(font, text, asHex);
        return FontDecoder.CalculateTextWidth(font, str);
    }

    private static List<TailShiftTarget> TryPlanSameLineTailShift(List<ContentOperator> operators, TextRun run,
        Dictionary<string, FontInfo> fonts, int firstSeg, int lastSeg, int origW, int newW,
        out double deltaTm, out double lineEndNewTm)
    {
        // Pen-flow tails are not allowed here, so text after the span without its own move gives
        // null.
        return TryPlanSameLineTailShiftAt(operators, fonts, run.FontAt(firstSeg), run.OperatorIndices[firstSeg],
            run.OperatorIndices[lastSeg], origW, newW, out deltaTm, out lineEndNewTm, out _, false);
    }

    // Plans the moves that shift the text after a replaced span on the same baseline by the
    // width the replacement gained. Returns null when the line can't be shifted safely.
    private static List<TailShiftTarget> TryPlanSameLineTailShiftAt(List<ContentOperator> operators,
        Dictionary<string, FontInfo> fonts, FontInfo font, int firstIdx, int lastIdx, int origW, int newW,
        out double deltaTm, out double lineEndNewTm, out double maxDeltaTm, bool allowPenFlowTail = false)
    {
        deltaTm = 0;
        lineEndNewTm = 0;
        maxDeltaTm = double.MaxValue;
        if (newW < 0 || origW <= 0 || font == null) return null;

        double scaleX = 1, scaleY = 1, tdX = 0, tdY = 0;
        double fontSize = 12;
        // Only the ten operators before the span are searched for a Tf. Without one, size 12 is
        // used.
        for (int i = firstIdx - 1; i >= Math.Max(0, firstIdx - 10); i--)
        {
            if (operators[i].Operator == "Tf" && operators[i].Operands?.Count >= 2)
            { fontSize = OperandToDouble(operators[i].Operands[1], 12); break; }
        }

        // Replay the text state up to the replaced span.
        for (int i = PlannerWalkStart(operators, firstIdx); i < firstIdx; i++)
        {
            var op = operators[i];
            if (op.Operator == "Tm" && op.Operands?.Count >= 6)
            {
                double sx = OperandToDouble(op.Operands[0], 1);
                double sy = OperandToDouble(op.Operands[3], 1);
                scaleX = sx == 0 ? 1 : sx;
                scaleY = sy == 0 ? 1 : sy;
                tdX = OperandToDouble(op.Operands[4], 0);
                tdY = OperandToDouble(op.Operands[5], 0);
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands?.Count >= 2)
            {
                tdX += OperandToDouble(op.Operands[0], 0) * scaleX;
                tdY += OperandToDouble(op.Operands[1], 0) * scaleY;
            }
            else if (op.Operator == "Tf" && op.Operands?.Count >= 2)
            {
                fontSize = OperandToDouble(op.Operands[1], fontSize);
            }
            else if (op.Operator == "BT")
            {
                scaleX = 1; scaleY = 1; tdX = 0; tdY = 0;
            }
        }

        double startX = 0, startY = 0, startFontSize = 12, startScaleX = 1;
        bool started = false;
        FontInfo curFont = font;
        for (int i = firstIdx; i <= lastIdx; i++)
        {
            var op = operators[i];
            // ', " and T* move by the text leading, which this walk does not track, so positions
            // past them can't be known.
            if (op.Operator == "'" || op.Operator == "\"" || op.Operator == "T*") return null;
            // A cm inside the span changes the coordinate space mid-line.
            if (op.Operator == "cm") return null;
            if (op.Operator == "BT")
            {
                scaleX = 1; scaleY = 1; tdX = 0; tdY = 0;
            }
            else if (op.Operator == "Tf" && op.Operands?.Count >= 2)
            {
                fontSize = OperandToDouble(op.Operands[1], fontSize);
            }
            else if (op.Operator == "Tm" && op.Operands?.Count >= 6)
            {
                double sx = OperandToDouble(op.Operands[0], 1);
                double sy = OperandToDouble(op.Operands[3], 1);
                scaleX = sx == 0 ? 1 : sx;
                scaleY = sy == 0 ? 1 : sy;
                tdX = OperandToDouble(op.Operands[4], 0);
                tdY = OperandToDouble(op.Operands[5], 0);
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands?.Count >= 2)
            {
                tdX += OperandToDouble(op.Operands[0], 0) * scaleX;
                tdY += OperandToDouble(op.Operands[1], 0) * scaleY;
            }

            if (i == firstIdx)
            {
                startX = tdX;
                startY = tdY;
                startFontSize = fontSize;
                startScaleX = scaleX;
                started = true;
            }
            else if (IsTextOperator(op.Operator) && Math.Abs(tdY - startY) >= 0.5)
            {
                // The replaced span moves its own baseline by half a unit or more, so there is no
                // single line to shift.
                return null; // the replaced span itself leaves its baseline
            }
        }
        if (!started || startFontSize <= 0 || startScaleX <= 0) return null;

        // For example, newW 1500, origW 1000, font size 10 and scaleX 1 give a shift of 5 text
        // units.
        deltaTm = (newW - origW) / 1000.0 * startFontSize * startScaleX;
        double penX = startX + newW / 1000.0 * startFontSize * startScaleX;
        lineEndNewTm = penX;

        var plan = new List<TailShiftTarget>();
        ContentOperator pendingMove = null;
        int pendingIdx = -1;
        double pendingFactor = 1;
        bool tailStarted = false;
        bool penFlow = false;
        bool shiftedTd = false;
        int j = lastIdx + 1;
        int limit = lastIdx + 120;
        for (; j < operators.Count && j <= limit; j++)
        {
            var op = operators[j];
            if (op.Operator == "'" || op.Operator == "\"" || op.Operator == "T*") return null;
            if (op.Operator == "cm") break;
            if (op.Operator == "BT")
            {
                scaleX = 1; scaleY = 1; tdX = 0; tdY = 0;
                tailStarted = false;
                pendingMove = null;
                penFlow = false;
                shiftedTd = false;
            }
            else if (op.Operator == "Tf" && op.Operands?.Count >= 2)
            {
                fontSize = OperandToDouble(op.Operands[1], fontSize);
                if (op.Operands[0] is PdfName fontName && fonts.TryGetValue(fontName.Value, out var f)) curFont = f;
                else curFont = null;
            }
            else if (op.Operator == "Tm" && op.Operands?.Count >= 6)
            {
                double sx = OperandToDouble(op.Operands[0], 1);
                double sy = OperandToDouble(op.Operands[3], 1);
                scaleX = sx == 0 ? 1 : sx;
                scaleY = sy == 0 ? 1 : sy;
                tdX = OperandToDouble(op.Operands[4], 0);
                tdY = OperandToDouble(op.Operands[5], 0);
                if (penFlow)
                {
                    if (Math.Abs(tdY - startY) >= 0.5) break;
                    // The pen here has already been shifted, so deltaTm + (tdX - penX) is the
                    // original gap between the flowing text's end and this positioned piece. The
                    // planned shift is capped by the smallest such gap.
                    double room = deltaTm + (tdX - penX);
                    if (room < maxDeltaTm) maxDeltaTm = room;
                    // A Tm that already starts at or beyond the shifted pen is clear of the grown
                    // text, and everything from here on stays where it is.
                    if (tdX >= penX - 0.01) break;
                    plan.Add(new TailShiftTarget { Op = op, OperandIdx = 4, Factor = 1 });
                    shiftedTd = false;
                    tailStarted = true;
                }
                else
                {
                    // Tm is absolute, so a shift added to an earlier move does not carry past it.
                    // The text that follows needs its own move.
                    tailStarted = false;
                }
                pendingMove = op;
                pendingIdx = 4;
                pendingFactor = 1;
                penX = tdX;
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands?.Count >= 2)
            {
                tdX += OperandToDouble(op.Operands[0], 0) * scaleX;
                tdY += OperandToDouble(op.Operands[1], 0) * scaleY;
                // Td operands are multiplied by scaleX before they reach tdX, so a text-space
                // shift of deltaTm becomes deltaTm / scaleX in the operand. For example, scaleX 2
                // and deltaTm 10 give +5. Tm's x operand is absolute, so its factor is 1.
                double factor = scaleX == 0 ? 1 : 1 / scaleX;
                if (penFlow)
                {
                    if (Math.Abs(tdY - startY) >= 0.5)
                    {
                        // Leaving the line: undo the shift so the next line keeps its place.
                        if (!shiftedTd) break;
                        // Td moves are relative, so the shift added to an earlier Td carries onto
                        // the next line too; subtracting it here puts that line back where it was.
                        plan.Add(new TailShiftTarget { Op = op, OperandIdx = 0, Factor = -factor });
                        break;
                    }
                    double room = deltaTm + (tdX - penX);
                    if (room < maxDeltaTm) maxDeltaTm = room;
                    // In pen-flow mode only the first Td on the line is shifted. Later Tds are
                    // relative to it and inherit the shift.
                    if (!shiftedTd)
                    {
                        if (tdX >= penX - 0.01) break;
                        plan.Add(new TailShiftTarget { Op = op, OperandIdx = 0, Factor = factor });
                        shiftedTd = true;
                        tailStarted = true;
                    }
                }
                pendingMove = op;
                pendingIdx = 0;
                pendingFactor = factor;
                penX = tdX;
            }
            else if (IsTextOperator(op.Operator))
            {
                if (Math.Abs(tdY - startY) >= 0.5) break;
                if (!tailStarted)
                {
                    // Text that follows the span with no positioning operator of its own flows
                    // from the replacement's pen. It is accepted only when the caller allows pen
                    // flow.
                    if (pendingMove == null)
                    {
                        if (!allowPenFlowTail) return null;
                        penFlow = true;
                    }
                    else
                    {
                        // The most recent Td/Tm before the first tail text is the one whose
                        // operand gets shifted.
                        plan.Add(new TailShiftTarget { Op = pendingMove, OperandIdx = pendingIdx, Factor = pendingFactor });
                    }
                    tailStarted = true;
                }

                int width = -1;
                PdfObj last = op.Operands != null && op.Operands.Count > 0 ? op.Operands[^1] : null;
                if (curFont != null)
                {
                    if (last is PdfStr str) width = FontDecoder.CalculateTextWidth(curFont, str);
                    else if (last is PdfArray arr) width = FontDecoder.CalculateTJWidth(curFont, arr);
                }
                if (width < 0)
                {
                    // When a tail piece's width is unknown, the line end can't be found. A shift
                    // of at most 0.25 units is still allowed, and the piece is counted as zero
                    // width.
                    if (deltaTm > 0.25) return null;
                    width = 0;
                }
                penX += width / 1000.0 * fontSize * scaleX;
                // Without a preceding move, the pen already started from the new replacement end
                // (startX + newW), so it needs no extra shift. After a Td/Tm, penX holds the
                // original position, so deltaTm is added.
                double shiftedEnd = penFlow && pendingMove == null ? penX : penX + deltaTm;
                if (shiftedEnd > lineEndNewTm) lineEndNewTm = shiftedEnd;
            }
        }
        // The scan stopped at the 120-operator window with operators still left, so the plan could
        // be incomplete and the line is not shifted at all.
        if (j < operators.Count && j > limit) return null;
        return plan;
    }

    // Farthest right edge, in text space, of the text drawn around aroundIdx within the run; -1 if none.
    private static double ComputeRunRightExtent(List<ContentOperator> operators, TextRun run,
        Dictionary<string, FontInfo> fonts, int aroundIdx)
    {
        if (run.OperatorIndices.Count == 0) return -1;

        // The window is 300 operators each way, clipped to the run.
        int lo = Math.Max(run.OperatorIndices[0], aroundIdx - 300);
        int hi = Math.Min(run.OperatorIndices[^1], aroundIdx + 300);
        if (hi < lo) return -1;

        double scaleX = 1, tdX = 0, penX = 0;
        double fontSize = 12;
        double maxRight = -1;
        FontInfo font = run.FontAtOrAfter(lo);
        for (int i = lo - 1; i >= Math.Max(0, lo - 10); i--)
        {
            if (operators[i].Operator == "Tf" && operators[i].Operands?.Count >= 2)
            { fontSize = OperandToDouble(operators[i].Operands[1], 12); break; }
        }
        for (int i = lo; i <= hi && i < operators.Count; i++)
        {
            var op = operators[i];
            if (op.Operator == "BT")
            {
                scaleX = 1; tdX = 0; penX = 0;
            }
            else if (op.Operator == "Tf" && op.Operands?.Count >= 2)
            {
                fontSize = OperandToDouble(op.Operands[1], fontSize);
                if (op.Operands[0] is PdfName fontName && fonts.TryGetValue(fontName.Value, out var f)) font = f;
                else font = null;
            }
            else if (op.Operator == "Tm" && op.Operands?.Count >= 6)
            {
                double s = OperandToDouble(op.Operands[0], 1);
                scaleX = s == 0 ? 1 : s;
                tdX = OperandToDouble(op.Operands[4], 0);
                penX = tdX;
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands?.Count >= 2)
            {
                tdX += OperandToDouble(op.Operands[0], 0) * scaleX;
                penX = tdX;
            }
            else if (IsTextOperator(op.Operator) && font != null && op.Operands != null && op.Operands.Count > 0)
            {
                int width = -1;
                PdfObj last = op.Operands[^1];
                if (last is PdfStr str) width = FontDecoder.CalculateTextWidth(font, str);
                else if (last is PdfArray arr) width = FontDecoder.CalculateTJWidth(font, arr);
                // Pieces with unknown or zero width don't advance the pen.
                if (width > 0)
                {
                    double right = penX + width / 1000.0 * fontSize * scaleX;
                    if (right > maxRight) maxRight = right;
                    penX = right;
                }
            }
        }
        return maxRight;
    }

    private static bool HasSameBaselineTextAfter(List<ContentOperator> operators, int opIndex,
        Dictionary<string, FontInfo> fonts, FontInfo startFont)
        => HasSameBaselineTextAfter(operators, opIndex, fonts, startFont, out _, out _, 0, 0);

    // Whether visible text follows opIndex on the same baseline. Also yields that text's origin
    // (nextTextX, -1 if unknown) and the line's pen position at opIndex, both in page space.
    private static bool HasSameBaselineTextAfter(List<ContentOperator> operators, int opIndex,
        Dictionary<string, FontInfo> fonts, FontInfo startFont, out double nextTextX, out double penX,
        double ctmScaleX, double ctmTranslateX)
    {
        nextTextX = -1;
        double scaleX = 1, scaleY = 1, tdY = 0, tdX = 0;
        for (int i = BaselineWalkStart(operators, opIndex); i < opIndex; i++)
        {
            var op = operators[i];
            if (op.Operator == "Tm" && op.Operands?.Count >= 6)
            {
                double sx = OperandToDouble(op.Operands[0], 1);
                double sy = OperandToDouble(op.Operands[3], 1);
                scaleX = sx == 0 ? 1 : sx;
                scaleY = sy == 0 ? 1 : sy;
                tdX = OperandToDouble(op.Operands[4], 0);
                tdY = OperandToDouble(op.Operands[5], 0);
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands?.Count >= 2)
            {
                tdX += OperandToDouble(op.Operands[0], 0) * scaleX;
                tdY += OperandToDouble(op.Operands[1], 0) * scaleY;
            }
            else if (op.Operator == "BT")
            {
                scaleX = 1; scaleY = 1; tdX = 0; tdY = 0;
            }
        }

        double baselineY = tdY;
        penX = tdX * ctmScaleX + ctmTranslateX;
        FontInfo font = startFont;
        int j = opIndex + 1;
        for (; j < operators.Count && j <= opIndex + 120; j++)
        {
            var op = operators[j];
            // A line change via leading is treated as text following.
            if (op.Operator == "'" || op.Operator == "\"" || op.Operator == "T*") return true;
            // After a cm, x positions can't be compared, so no text is reported.
            if (op.Operator == "cm") return false;
            if (op.Operator == "BT")
            {
                scaleX = 1; scaleY = 1; tdX = 0; tdY = 0;
            }
            else if (op.Operator == "Tf" && op.Operands?.Count >= 2)
            {
                if (op.Operands[0] is PdfName fontName && fonts.TryGetValue(fontName.Value, out var f)) font = f;
                else font = null;
            }
            else if (op.Operator == "Tm" && op.Operands?.Count >= 6)
            {
                double sx = OperandToDouble(op.Operands[0], 1);
                double sy = OperandToDouble(op.Operands[3], 1);
                scaleX = sx == 0 ? 1 : sx;
                scaleY = sy == 0 ? 1 : sy;
                tdX = OperandToDouble(op.Operands[4], 0);
                tdY = OperandToDouble(op.Operands[5], 0);
            }
            else if ((op.Operator == "Td" || op.Operator == "TD") && op.Operands?.Count >= 2)
            {
                tdX += OperandToDouble(op.Operands[0], 0) * scaleX;
                tdY += OperandToDouble(op.Operands[1], 0) * scaleY;
            }
            else if (IsTextOperator(op.Operator))
            {
                if (Math.Abs(tdY - baselineY) >= 0.5) return false;
                // The font is unknown, so the text is assumed to be visible.
                if (font == null) return true;
                // Blank text doesn't count as text following.
                if (!string.IsNullOrWhiteSpace(ExtractOperatorText(op, font)))
                {
                    nextTextX = tdX * ctmScaleX + ctmTranslateX;
                    return true;
                }
            }
        }
        // Running out of the window with operators left counts as text following.
        return j < operators.Count;
    }

    // Room between the current x and the next text's origin, keeping a 2-unit gap; 0 if unknown.
    private static double RoomToNextText(double nextTextX, double currentX)
    {
        if (nextTextX < 0) return 0;
        // For example, next text at 300 and current x 250 leave 48.
        double room = nextTextX - currentX - 2;
        return room > 0 ? room : 0;
    }

    // Horizontal scale and translation of the CTM in effect before opIndex; the memo lets
    // consecutive calls on the same operator list continue where the last one stopped.
    private static void ComputeCtmXAt(List<ContentOperator> operators, int opIndex,
        out double scaleX, out double translateX, CtmXMemo memo = null)
    {
        int start = 0;
        double sx = 1;
        double tx = 0;
        Stack<(double, double)> stack;
        // The memo is resumed only for the same operator count and a position not past the
        // requested one. Its stack is reused and changed in place.
        if (memo != null && memo.OpCount == operators.Count && memo.Index <= opIndex)
        {
            start = memo.Index;
            sx = memo.ScaleX;
            tx = memo.TranslateX;
            stack = memo.Stack;
        }
        else
        {
            stack = new Stack<(double, double)>();
        }

        int end = Math.Min(opIndex, operators.Count);
        for (int i = start; i < end; i++)
        {
            var op = operators[i];
            if (op.Operator == "q")
            {
                stack.Push((sx, tx));
            }
            else if (op.Operator == "Q")
            {
                // An unmatched Q leaves the state unchanged.
                if (stack.Count > 0)
                {
                    var saved = stack.Pop();
                    sx = saved.Item1;
                    tx = saved.Item2;
                }
            }
            else if (op.Operator == "cm" && op.Operands?.Count >= 6)
            {
                double a = OperandToDouble(op.Operands[0], 1);
                // A new cm is applied inside the current one: x maps to a·x + e first and then
                // through the current matrix. For example, current sx 2, tx 10 and cm a 0.5, e 4
                // give tx 18, sx 1.
                tx = OperandToDouble(op.Operands[4], 0) * sx + tx;
                sx = a * sx;
            }
        }

        scaleX = sx;
        translateX = tx;
        if (memo != null)
        {
            memo.OpCount = operators.Count;
            memo.Index = end;
            memo.ScaleX = sx;
            memo.TranslateX = tx;
            memo.Stack = stack;
        }
    }

    // How far right, in text space, a line around aroundIdx may reach: the page's right margin
    // or a nearer right limit on the page; failing both, a little past the run's own extent.
    private static double ComputeAllowedRightExtent(List<ContentOperator> operators, TextRun run,
        Dictionary<string, FontInfo> fonts, int aroundIdx, PdfDocument doc, int pageNumber,
        CtmXMemo ctmMemo = null, double? knownCtmA = null, double? knownCtmE = null)
    {
        double allowed = -1;
        // Used when the page is unknown.
        double pageWidth = 612;
        if (doc != null && pageNumber >= 1 && pageNumber <= doc.Pages.Count)
            pageWidth = doc.Pages[pageNumber - 1].Width;

        double ctmA, ctmE;
        if (knownCtmA.HasValue && knownCtmE.HasValue)
        {
            ctmA = knownCtmA.Value;
            ctmE = knownCtmE.Value;
        }
        else
        {
            ComputeCtmXAt(operators, aroundIdx, out ctmA, out ctmE, ctmMemo);
        }

        // CTM x scales outside 0.05 to 20 are not used for the page limits.
        if (ctmA > 0.05 && ctmA < 20 && pageWidth > 0)
        {
            // Keeps 36 units (half an inch at 72 per inch) from the page's right edge, mapped back
            // through the CTM's x scale and offset.
            double marginLimit = (pageWidth - 36 - ctmE) / ctmA;
            if (marginLimit > 0) allowed = marginLimit;

            double pageLimit = TextLineBlock.RightLimitPage(operators, aroundIdx);
            if (pageLimit > 0)
            {
                double limit = (pageLimit - ctmE) / ctmA;
                if (limit > 0 && (allowed <= 0 || limit < allowed))
                    allowed = limit;
            }
        }

        if (allowed <= 0 && run != null)
        {
            double runRight = ComputeRunRightExtent(operators, run, fonts, aroundIdx);
            // For example, a run reaching 500 may grow to 518.
            if (runRight > 0) allowed = runRight * 1.02 + 8;
        }
        return allowed;
    }

    // The clipping rectangles (`re W n` / `re W* n`) in effect before opIndex, within the
    // current graphics state; right receives the nearest right edge among them.
    private static List<ContentOperator> ClipRectsBefore(List<ContentOperator> operators, int opIndex, out double right)
    {
        right = 0;
        var rects = new List<ContentOperator>();
        int depth = 0;
        for (int i = opIndex - 1; i >= 0; i--)
        {
            string name = operators[i].Operator;
            if (name == "Q")
            {
                // A Q met while walking backward opens a closed q…Q block, and clips inside that
                // block no longer apply.
                depth++;
            }
            else if (name == "q")
            {
                if (depth > 0) depth--;
            }
            else if (depth <= 0)
            {
                // Clips set before this cm were given in a different coordinate space.
                if (name == "cm") break;
                if (name == "n" && i >= 2)
                {
                    string clip = operators[i - 1].Operator;
                    if (clip == "W" || clip == "W*")
                    {
                        ContentOperator re = operators[i - 2];
                        if (re.Operator == "re" && re.Operands != null && re.Operands.Count >= 4)
                        {
                            // Operands are taken from the end of the list, so only the last four
                            // are read.
                            double x = OperandToDouble(re.Operands[re.Operands.Count - 4], 0);
                            double w = OperandToDouble(re.Operands[re.Operands.Count - 2], 0);
                            // A negative width puts the right edge at x.
                            double rectRight = Math.Max(x, x + w);
                            if (rects.Count == 0 || rectRight < right)
                                right = rectRight;
                            rects.Add(re);
                        }
                    }
                }
            }
        }
        return rects;
    }

    // Widen a clipping rectangle so its right edge reaches at least right.
    private static void WidenClipRect(ContentOperator re, double right)
    {
        List<PdfObj> operands = re.Operands;
        double x = OperandToDouble(operands[operands.Count - 4], 0);
        double w = OperandToDouble(operands[operands.Count - 2], 0);
        if (Math.Max(x, x + w) >= right - 1e-6) return;
        // With a negative width x is the right edge, so x moves instead of the width.
        if (w >= 0)
            operands[operands.Count - 2] = new PdfReal(Math.Round(right - x, 3));
        else
            operands[operands.Count - 4] = new PdfReal(Math.Round(right, 3));
        re.Modified = true;
    }

    // The part of the desired tail shift that still fits before the allowed right extent.
    private static double ClampTailShiftToRoom(double deltaTm, double lineEndNew, double allowed, out double extraTargetTm)
    {
        extraTargetTm = 0;
        if (allowed <= 0 || deltaTm <= 0) return 0;
        // lineEndNew - deltaTm is where the line ended before the shift. For example, allowed 520,
        // end 530 and delta 20 give room 10, so the shift is 10.
        double room = allowed - (lineEndNew - deltaTm);
        // Less than 0.25 units of room means no shift at all.
        if (room <= 0.25) return 0;
        extraTargetTm = room >= deltaTm ? deltaTm : room;
        return extraTargetTm;
    }

    // The width the replacement may take when the tail could only be shifted by part of deltaTm.
    private static int PartialPushTarget(int origW, int newW, double deltaTm, double shiftTm)
    {
        if (deltaTm <= 0 || shiftTm <= 0 || newW <= origW) return origW;
        // The width gain scales with the share of the shift that fits. For example, origW 1000,
        // newW 2000, deltaTm 10 and shiftTm 4 give 1400.
        double gained = (newW - origW) * (shiftTm / deltaTm);
        double target = origW + gained;
        return target >= newW ? newW : (int)Math.Round(target);
    }

    private static void RecordFitOverflow(TextReplacerResult result, List<PdfReplacementDetail> details,
        int pageNumber, string originalText, string replacementText, double overflowPt)
    {
        // Overflow up to half a point is ignored.
        if (overflowPt <= 0.5) return;
        if (details != null && details.Count > 0)
        {
            PdfReplacementDetail last = details[details.Count - 1];
            // The last detail keeps the largest overflow recorded for it.
            if (overflowPt > last.OverflowPt) last.OverflowPt = overflowPt;
        }
        if (result == null) return;

        string warning = "Page " + pageNumber + ": \"" + TrimForWarning(originalText) + "\" → \""
            + TrimForWarning(replacementText) + "\" is "
            + overflowPt.ToString("0.#", CultureInfo.InvariantCulture)
            + " pt wider than the room on its line even at the smallest size; it overlaps the text after it.";
        // The same warning text is added only once.
        if (!result.Warnings.Contains(warning))
            result.Warnings.Add(warning);
    }

    private static string TrimForWarning(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Replace("\r", " ").Replace("\n", " ");
        // At most 60 characters: 57 kept plus "...".
        return s.Length > 60 ? s.Substring(0, 57) + "..." : s;
    }

    private static void ApplyTailShift(List<TailShiftTarget> plan, double deltaTm)
    {
        foreach (TailShiftTarget target in plan)
        {
            double value = OperandToDouble(target.Op.Operands[target.OperandIdx], 0);
            // Each target moves by deltaTm × Factor, rounded to four decimals.
            target.Op.Operands[target.OperandIdx] = new PdfReal(Math.Round(value + deltaTm * target.Factor, 4));
            target.Op.Modified = true;
        }
    }
}
