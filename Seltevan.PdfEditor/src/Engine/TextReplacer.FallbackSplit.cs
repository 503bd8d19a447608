using System;
using System.Collections.Generic;
using System.Text;
using static Seltevan.PdfEditor.Engine.TextEncoder;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Find and replace text in a PDF while preserving layout as closely as
    /// possible.
    ///
    /// Flow:
    ///   1. Tokenise each content stream
    ///   2. Walk ops, track font/size/matrix/colour state
    ///   3. On Tj/TJ, decode via our FontDecoder
    ///   4. If match → replace in place + apply style/track replacement
    ///   5. Serialise back + write new stream
    /// </summary>
    internal partial class TextReplacer
    {
        /// <summary>
        /// Replaces the single text operator at opIndex with a run of Tj operators, switching to
        /// the fallback font for the characters listed in fallbackPositions. Returns the net number
        /// of operators added (newOps.Count - 1), so the caller can step past the new run.
        /// </summary>
        internal static int SplitWithFallbackFont(List<ContentOperator> operators, int opIndex, string text,
            List<int> fallbackPositions, FontInfo originalFont, string originalFontName, bool isHex,
            double fontSize, PdfDocument doc, TextReplacerResult result)
        {
            // fallbackPositions are character indexes into text; a set makes each membership test
            // constant time inside the grouping loop.
            var fbSet = new HashSet<int>(fallbackPositions);

            // Group consecutive characters by font (original vs fallback)
            var segments = new List<(string Text, bool UseFallback)>();
            // Splits text into maximal runs of the same font. For example, "aXbY" with fallback
            // positions {1,3} gives ("a",orig), ("X",fb), ("b",orig), ("Y",fb).
            int i = 0;
            while (i < text.Length)
            {
                bool isFb = fbSet.Contains(i);
                int start = i;
                while (i < text.Length && fbSet.Contains(i) == isFb) i++;
                segments.Add((text.Substring(start, i - start), isFb));
            }

            var newOps = new List<ContentOperator>();
            bool inFallbackFont = false;
            string fbFontName = GetFallbackFontResourceName(originalFont);

            // Pick ONE fallback font variant for the entire run of fallbackPositions:
            // a CJK font when the fallback text is CJK and such a font is available.
            var detectedScript = CjkScript.None;
            // The first fallback segment with a detectable CJK script decides the font for every
            // fallback segment. A later segment in a different script still uses that one font.
            foreach (var seg in segments)
            {
                if (!seg.UseFallback) continue;
                var s = CjkFontProvider.DetectScript(seg.Text);
                if (s != CjkScript.None) { detectedScript = s; break; }
            }
            // The CJK variant is used only when a font program for the script resolves. Otherwise
            // the script is recorded as missing and the ordinary fallback font is used.
            if (detectedScript != CjkScript.None && CjkFontProvider.Resolve(detectedScript) != null)
            {
                fbFontName = GetCjkFallbackName(detectedScript);
            }
            else
            {
                // result may be null, so missing scripts are only reported when a result object
                // exists.
                if (detectedScript != CjkScript.None && result != null)
                {
                    result.MissingCjkScripts.Add(detectedScript);
                }
                // Fallback text that needs a Unicode font switches to the Unicode
                // variant, provided its font program is available.
                foreach (var seg in segments)
                {
                    if (!seg.UseFallback) continue;
                    // Only the first segment that needs a Unicode font is checked. The loop breaks
                    // whether or not the Unicode variant is available, so fbFontName changes at
                    // most once.
                    if (!NeedsUnicodeFallback(seg.Text)) continue;
                    var uni = GetUnicodeFallbackName(fbFontName);
                    // Without a loaded font program the Unicode variant cannot render anything, so
                    // the non-Unicode fallback name is kept.
                    if (!FallbackFontProvider.TryGet(uni, out var uniData) || uniData.Program == null) break;
                    fbFontName = uni;
                    break;
                }
            }

            foreach (var (segText, useFb) in segments)
            {
                // A Tf is emitted only on a font change, so consecutive segments never produce
                // back-to-back switches to the same font.
                if (useFb && !inFallbackFont)
                {
                    // Every emitted Tf keeps the current size, rounded to two decimals, so only
                    // the font resource changes.
                    newOps.Add(new ContentOperator
                    {
                        Operator = "Tf",
                        Operands = new List<PdfObj> { new PdfName(fbFontName), new PdfReal(Math.Round(fontSize, 2)) },
                        Modified = true
                    });
                    inFallbackFont = true;
                }
                else if (!useFb && inFallbackFont)
                {
                    newOps.Add(new ContentOperator
                    {
                        Operator = "Tf",
                        Operands = new List<PdfObj> { new PdfName(originalFontName), new PdfReal(Math.Round(fontSize, 2)) },
                        Modified = true
                    });
                    inFallbackFont = false;
                }

                PdfStr encoded;
                if (useFb)
                {
                    encoded = EncodeFallbackText(segText, fbFontName, result);
                }
                else
                {
                    // The document-aware Encode overload is used when a document is available;
                    // otherwise the font-only overload is used.
                    encoded = doc != null ? FontDecoder.Encode(originalFont, segText, isHex, doc)
                                          : FontDecoder.Encode(originalFont, segText, isHex);
                }
                var tjOp = new ContentOperator
                {
                    Operator = "Tj",
                    Operands = new List<PdfObj> { encoded },
                    Modified = true
                };
                // Text shown in a Unicode fallback font keeps its original
                // characters as decoded text.
                if (useFb && IsUnicodeFallbackName(fbFontName))
                    tjOp.DecodedTextOverride = segText;
                // Each segment becomes its own Tj. The glyph advance of one Tj carries the text
                // position into the next, so segments stay contiguous.
                newOps.Add(tjOp);
            }

            // Restore original font if we left it open
            if (inFallbackFont)
            {
                newOps.Add(new ContentOperator
                {
                    Operator = "Tf",
                    Operands = new List<PdfObj> { new PdfName(originalFontName), new PdfReal(Math.Round(fontSize, 2)) },
                    Modified = true
                });
            }

            // Cleanup: if the new ops start with a Tf to the fallback font right after
            // a preceding Tf on the original font, merge them (no point switching twice).
            int prevTfOpIdx = -1;
            // Walks back to find the Tf that governs this run. A text-showing operator ends the
            // search with no merge, because that Tf is already in use by visible text. BT or ET
            // ends it because the font state does not cross that boundary.
            for (int i2 = opIndex - 1; i2 >= 0; i2--)
            {
                var prev = operators[i2].Operator;
                if (prev == "Tj" || prev == "TJ" || prev == "'" || prev == "\"") { prevTfOpIdx = -1; break; }
                if (prev == "Tf") { prevTfOpIdx = i2; break; }
                if (prev == "BT" || prev == "ET") break;
            }

            // Check: does any text follow this run before the next Tf?
            bool textFollows = false;
            if (prevTfOpIdx >= 0)
            {
                // The previous Tf can be repurposed only if no later text before the next Tf
                // relies on the font it selects.
                for (int j = opIndex + 1; j < operators.Count; j++)
                {
                    var opName = operators[j].Operator;
                    if (opName == "Tf") break;
                    if (opName == "Tj" || opName == "TJ" || opName == "'" || opName == "\"") { textFollows = true; break; }
                }
            }

            // The earlier Tf now selects the fallback font for this run, and its size operand
            // stays as it was. The leading and trailing Tf operators in newOps become redundant
            // and are dropped.
            if (prevTfOpIdx >= 0 && !textFollows && segments.Count > 0 && segments[0].UseFallback)
            {
                // Trailing-restore Tf with no text after — repurpose to fallback, drop Tfs in between
                var prevTf = operators[prevTfOpIdx];
                // Only a Tf whose first operand is a name is rewritten. Any other shape leaves
                // newOps untouched.
                if (prevTf.Operands.Count >= 1 && prevTf.Operands[0] is PdfName)
                {
                    prevTf.Operands[0] = new PdfName(fbFontName);
                    prevTf.Modified = true;
                    // Remove redundant Tf switches at the start and end of newOps
                    while (newOps.Count > 0 && newOps[0].Operator == "Tf") newOps.RemoveAt(0);
                    while (newOps.Count > 0 && newOps[newOps.Count - 1].Operator == "Tf") newOps.RemoveAt(newOps.Count - 1);
                }
            }

            // The chosen variant is recorded even when no segment used the fallback font.
            result?.FallbackFontVariants.Add(fbFontName);
            // The original operator is removed before the new run is inserted, so the run occupies
            // exactly the old slot.
            operators.RemoveAt(opIndex);
            operators.InsertRange(opIndex, newOps);
            return newOps.Count - 1;
        }
        private static (int start, int length) OriginalRange(EquivalentText et, int foldedStart, int foldedLength)
        {
            // Converts a range in the folded (normalised) text back to the matching range in the
            // original text. Only the start and length are kept.
            et.Map(foldedStart, foldedLength, out var os, out var ol, out _, out _, out _);
            return (os, ol);
        }

        private static bool IsWholeWordMatch(string text, int start, int length)
        {
            // The match is whole-word when the neighbouring characters on both sides are not
            // letters or digits. The start and end of the text count as boundaries.
            if (start > 0 && char.IsLetterOrDigit(text[start - 1])) return false;
            int end = start + length;
            if (end < text.Length && char.IsLetterOrDigit(text[end])) return false;
            return true;
        }

        private static FontInfo GetFallbackMetricsFont() => _fbMetricsFont.Value;

        /// <summary>
        /// The width a fitted word is measured with. In the width-preserving modes
        /// (Adaptive, PreserveWidth), when fitting operators were inserted and the
        /// natural width exceeds the original width, the original width is used;
        /// otherwise the natural width.
        /// </summary>
        private static int StyledWidthMetric(TextFittingMode mode, int fittingInserted,
            int naturalWidth, int origWidth)
        {
            // Example: in Adaptive mode with fitting inserted, naturalWidth 1200 and origWidth
            // 1000 give 1000. In any other mode, or with no fitting, or with origWidth 0, the
            // result is 1200.
            if (fittingInserted > 0 && origWidth > 0 && naturalWidth > origWidth)
            {
                if (mode == TextFittingMode.Adaptive || mode == TextFittingMode.PreserveWidth)
                    return origWidth;
            }
            return naturalWidth;
        }

        private static int CountSpaces(string s)
        {
            int n = 0;
            foreach (var c in s) if (c == ' ') n++;
            return n;
        }

        /// <summary>
        /// Width the text will occupy once the fitting operators are applied, in user
        /// units: glyphs at the fitted font size, plus the fitted Tc per character and
        /// Tw per space, scaled by the fitted Tz and the horizontal scale.
        /// </summary>
        private static double EstimateFittedWidthUser(TextReplacer.TextFittingResult f, int naturalGlyphW, string text, double scaleX)
        {
            // A zero scale would reduce every width to zero, so it is treated as 1.
            if (scaleX == 0) scaleX = 1.0;
            // Example: naturalGlyphW 500, FontSize 10, text "ab c", Tc 0.1, Tw 1, Tz 100 and
            // scaleX 1 give (5 + 4·0.1 + 1·1)·1·1 = 6.4 user units.
            return (naturalGlyphW / 1000.0 * f.FontSize
                   + text.Length * f.Tc
                   + CountSpaces(text) * f.Tw)
                   * (f.Tz / 100.0) * Math.Abs(scaleX);
        }

        private static int MeasureTextWidth(FontInfo font, string s, bool isHex, PdfDocument doc)
        {
            // Null or empty text measures 0 without calling the encoder.
            if (string.IsNullOrEmpty(s)) return 0;
            var et = doc != null ? FontDecoder.Encode(font, s, isHex, doc)
                                 : FontDecoder.Encode(font, s, isHex);
            return FontDecoder.CalculateTextWidth(font, et);
        }

        /// <summary>
        /// Character-aware split of one TJ <see cref="PdfArray"/> operand into three
        /// new arrays covering the character ranges <c>[0,a)</c>, <c>[a,b)</c> and
        /// <c>[b,n)</c> (<c>n</c> = character count of the string elements). String
        /// elements are cut on character boundaries (2 bytes per character for two-byte
        /// fonts, 1 byte otherwise); kerning numbers go to the range their position falls
        /// in. Returns false when an element cannot be cut cleanly or when the middle
        /// range ends up empty.
        /// </summary>
        private static bool TrySplitTJArrayByChars(FontInfo font, PdfArray arr, int a, int b,
            out PdfArray head, out PdfArray mid, out PdfArray tail)
        {
            head = new PdfArray();
            mid = new PdfArray();
            tail = new PdfArray();
            var bins = new[] { head, mid, tail };
            int idx = 0;   // running char index across the array

            foreach (var item in arr.Items)
            {
                if (!(item is PdfStr s))
                {
                    // Kerning number, survives unchanged - routed by position.
                    int k0 = idx <= a ? 0 : idx <= b ? 1 : 2;
                    bins[k0].Items.Add(item);
                    continue;
                }

                var raw = s.GetBytes();
                int bpc = font != null && font.IsTwoByte ? 2 : 1;
                // An odd byte count in a two-byte font cannot be divided into whole characters.
                if (raw.Length % bpc != 0) return false;   // not CID-aligned - no split
                int nCh = raw.Length / bpc;
                // Empty strings are dropped from the result arrays.
                if (nCh == 0) continue;
                var decoded = font != null ? FontDecoder.Decode(font, s) : null;
                // The split relies on a one-to-one mapping from decoded characters to byte groups.
                // A decode of a different length would misplace the cut.
                if (decoded == null || decoded.Length != nCh)
                    return false;   // decode lost/expanded a character - no split
                // A string value shorter than its byte count implies (an odd or short hex
                // digit run) cannot be cut by the substrings below - reject the split.
                if (s.IsHex && s.Value.Length < nCh * bpc * 2) return false;
                if (!s.IsHex && s.Value.Length < nCh * bpc) return false;

                int j = 0;
                while (j < nCh)
                {
                    int charIdx = idx + j;
                    // Example: with a=2, b=4, and a one-byte string "abcdef" at idx 0, the result
                    // is head "ab", mid "cd" and tail "ef".
                    int k = charIdx < a ? 0 : charIdx < b ? 1 : 2;
                    int nextBound = k == 0 ? a : k == 1 ? b : int.MaxValue;
                    // The next boundary is clamped to the end of this string, so a range that
                    // continues into the next string element ends here. The long arithmetic covers
                    // the int.MaxValue bound of the tail range.
                    int rangeEnd = (int)Math.Min((long)nCh, (long)nextBound - idx);
                    int byteOff = j * bpc;
                    int byteLen = (rangeEnd - j) * bpc;
                    // Hex strings hold two hex digits per byte, so their offsets and lengths are
                    // doubled.
                    bins[k].Items.Add(s.IsHex
                        ? (PdfObj)new PdfStr(s.Value.Substring(byteOff * 2, byteLen * 2), true)
                        : new PdfStr(s.Value.Substring(byteOff, byteLen), false));
                    j = rangeEnd;
                }
                idx += nCh;
            }

            // An empty middle range means nothing was changed inside this array, so the split is
            // reported as failed.
            return mid.Items.Count > 0;
        }

        /// <summary>
        /// Try to fit the changed part of a replacement into its original region and,
        /// when necessary, shift the same-line content to the right to absorb the
        /// remaining growth. Returns the number of operators inserted (split siblings
        /// + fitting operators + styling operators), or -1 if neither the fit nor the
        /// shift can take the replacement.
        /// </summary>
        private static int TryRegionFitAndShift(List<ContentOperator> operators, int opIdx, ContentOperator op,
            PdfArray rebuiltArr, bool isHex, int strOperandIndex, string text, string newText,
            FontInfo font, string fontName, PdfDocument doc, Dictionary<string, FontInfo> fonts, int pageNumber, double pageWidth,
            PdfFindReplaceOptions options, double currentTc, double currentTw, double currentTz, double currentFontSize, double tmScaleX, double tmScaleY,
            double ctmScaleX, double ctmTranslateX, double currentX,
            int origWidth, int newWidth, bool hasStyling,
            double fillR, double fillG, double fillB, double highlightX, double highlightY, int currentTr,
            List<(int Start, int Len)> replacedRanges = null)
        {
            RegionFitState state = default;
            state.operators = operators;
            state.fonts = fonts;
            state.font = font;
            state.opIdx = opIdx;
            state.origWidth = origWidth;
            // changedStart is the length of the shared prefix and suffixLen the length of the
            // shared suffix. Only the text between them is fitted.
            var (changedStart, suffixLen) = FindReplacementBoundaries(text, newText);
            if (replacedRanges != null && replacedRanges.Count > 0)
            {
                int replacedMin = int.MaxValue, replacedMax = 0;
                foreach (var r in replacedRanges)
                {
                    if (r.Start < replacedMin) replacedMin = r.Start;
                    if ((r.Start + r.Len) > replacedMax) replacedMax = r.Start + r.Len;
                }
                // The replaced ranges are clamped into newText, then used to widen the changed
                // span so that every replaced range lies inside it.
                replacedMin = Math.Max(0, Math.Min(replacedMin, newText.Length));
                replacedMax = Math.Max(replacedMin, Math.Min(replacedMax, newText.Length));
                if (replacedMin < changedStart) changedStart = replacedMin;
                if ((newText.Length - replacedMax) < suffixLen) suffixLen = newText.Length - replacedMax;
            }
            // With no stable prefix or suffix the whole operator is the change, and this region
            // fit does not apply.
            if (changedStart == 0 && suffixLen == 0)
            {
                return -1;
            }

            // The changed part of newText must hold at least one character; otherwise there is
            // nothing to fit.
            if (changedStart + suffixLen >= newText.Length)
            {
                return -1;
            }
            string changedOrig = text.Substring(changedStart, text.Length - changedStart - suffixLen);
            state.changedNew = newText.Substring(changedStart, newText.Length - changedStart - suffixLen);
            string stableNewL = changedStart > 0 ? newText.Substring(0, changedStart) : "";
            string stableNewR = suffixLen > 0 ? newText.Substring(newText.Length - suffixLen) : "";
            int changedOrigW = MeasureTextWidth(state.font, changedOrig, isHex, doc);
            state.chgNewW = MeasureTextWidth(state.font, state.changedNew, isHex, doc);
            int stablePrefixW = changedStart > 0 ? MeasureTextWidth(state.font, stableNewL, isHex, doc) : 0;

            // This path handles only growth. A changed part that is no wider than the original
            // returns -1.
            if (state.chgNewW <= 0 || state.chgNewW <= changedOrigW)
                return -1;

            // Effective horizontal scale from text space to user space.
            state.effSX = tmScaleX * ctmScaleX;
            // A zero combined scale is treated as 1 so the conversion factor stays positive.
            if (state.effSX == 0) state.effSX = 1.0;
            double tzMult = currentTz / 100.0;
            // The factor converts glyph units (1/1000 em) to user units. For example, size 12, Tz
            // 100 and effSX 1 give 0.012 per unit.
            state.glyphToUserEff = (currentFontSize / 1000.0) * tzMult * Math.Abs(state.effSX);
            if (state.glyphToUserEff <= 0) return -1;

            // Allowed right extent caps both the expansion the fit may claim and the
            // shift the following content can absorb.
            state.allowed = ComputeAllowedRightExtent(
                state.operators, null, state.fonts, state.opIdx,
                doc, pageNumber, null, ctmScaleX, ctmTranslateX);

            // Let the fit claim the part of the growth a tail shift can carry.
            int excessChoice = 0;
            // A planned tail shift is used to find how much of the growth the following content
            // could absorb. The fit then targets the original width plus that share, instead of
            // squeezing the text back to the original width.
            if (state.chgNewW > changedOrigW
                && TryPlanSameLineTailShiftAt(
                    state.operators, state.fonts, state.font, state.opIdx, state.opIdx,
                    state.origWidth, state.origWidth + (state.chgNewW - changedOrigW),
                    out var pShift, out var pClamped, out _, true) != null
                && pShift > 0d)
            {
                double pMax = ClampTailShiftToRoom(pShift, pClamped, state.allowed, out _);
                if (pMax > 0d)
                    excessChoice = PartialPushTarget(changedOrigW, state.chgNewW, pShift, pMax) - changedOrigW;
            }

            var fitting = CalculateAdaptiveFitting(
                changedOrigW + excessChoice, state.chgNewW,
                changedOrig, state.changedNew,
                currentTc, currentTw, currentTz, currentFontSize,
                options, pageWidth, currentX + stablePrefixW * state.glyphToUserEff, state.effSX,
                true, 0d, 0d, excessChoice > 0, false);

            // Excess of the fitted width over the original width, in glyph units,
            // which the tail shift has to absorb.
            var estW = EstimateFittedWidthUser(fitting, state.chgNewW, state.changedNew, state.effSX);
            state.origUserEff = ((double)changedOrigW / 1000.0 * currentFontSize + changedOrig.Length * currentTc
                 + CountSpaces(changedOrig) * currentTw)
                * tzMult * Math.Abs(state.effSX);
            // The residual excess is converted back to glyph units. For example, 0.6 user units of
            // overflow at 0.012 per unit gives 50 units.
            int excessUnits = (int)Math.Round(Math.Max(0d, estW - state.origUserEff) / state.glyphToUserEff);

            state.plan = null;
            double tailShift = 0d;
            // An excess of 20 units or less is left without a tail shift or a carry attempt.
            if (excessUnits > 20)
            {
                bool carried = TryCarryForExcess(excessUnits, out tailShift, out double clamped, out double spareRoom, ref state);
                if (carried && state.allowed > 0 && excessUnits > 0 && tailShift > 0)
                {
                    // room is the part of the allowed extent still unused after the clamped shift.
                    double room = state.allowed - clamped;
                    if (room > 0.5)
                    {
                        // Room is left after the carried shift: try a wider fit that
                        // uses it, with a 0.95 safety margin.
                        double eff = tailShift / excessUnits;
                        // eff is the user-space shift per excess unit. For example, tailShift 0.6
                        // over 50 units gives 0.012. With 0.3 room, (0.6 + 0.3) / 0.012 · 0.95
                        // gives 71 units.
                        int maxTargetUnits = (int)((tailShift + room) / eff * 0.95);
                        var widerFitting = CalculateAdaptiveFitting(
                            (int)((changedOrigW + maxTargetUnits) / 0.85),
                            state.chgNewW,
                            changedOrig.Length > 0 ? changedOrig : state.changedNew,
                            state.changedNew,
                            currentTc, currentTw, currentTz, currentFontSize,
                            options, pageWidth, currentX + stablePrefixW * state.glyphToUserEff, state.effSX,
                            true, 0d, 0d, false, false);
                        // The wider fit is adopted only if it uses more of the room than the
                        // current fit.
                        int widerExcess = TargetExceedsNatural(widerFitting, ref state);
                        if (widerExcess > excessUnits)
                        {
                            var prevFitting = fitting;
                            int prevExcess = excessUnits;
                            var prevPlan = state.plan;
                            double prevShift = tailShift;
                            double prevClamped = clamped;
                            double prevSpare = spareRoom;
                            fitting = widerFitting;
                            excessUnits = widerExcess;
                            // If the wider excess cannot be carried, the earlier fit, plan and
                            // shift values are restored together, so they always describe the same
                            // attempt.
                            if (!TryCarryForExcess(excessUnits, out tailShift, out clamped, out spareRoom, ref state))
                            {
                                fitting = prevFitting;
                                excessUnits = prevExcess;
                                state.plan = prevPlan;
                                tailShift = prevShift;
                                clamped = prevClamped;
                                spareRoom = prevSpare;
                            }
                        }
                    }
                }
                if (!carried)
                {
                    // The shift cannot carry the whole excess: cap the fit to what
                    // the available room can take.
                    double shiftRoom = double.MaxValue;
                    // With no plan, the spare room reported by the carry attempt is the only
                    // limit. double.MaxValue means that no limit was reported.
                    if (state.plan == null)
                    {
                        if (spareRoom != double.MaxValue) shiftRoom = spareRoom;
                    }
                    else if (state.allowed > 0d)
                    {
                        ClampTailShiftToRoom(tailShift, clamped, state.allowed, out shiftRoom);
                    }
                    double eff = excessUnits > 0 ? tailShift / excessUnits : 0d;
                    // The cap is taken only when a real, positive room and conversion rate exist;
                    // otherwise capUnits stays 0 and this step is skipped.
                    int capUnits = shiftRoom != double.MaxValue && shiftRoom >= 0.5 && eff > 0d
                        ? (int)(shiftRoom / eff * 0.95)
                        : 0;
                    if (capUnits > 0)
                    {
                        var cappedFitting = CalculateAdaptiveFitting(
                            (int)((changedOrigW + capUnits) / 0.85),
                            state.chgNewW,
                            changedOrig.Length > 0 ? changedOrig : state.changedNew,
                            state.changedNew,
                            currentTc, currentTw, currentTz, currentFontSize,
                            options, pageWidth, currentX + stablePrefixW * state.glyphToUserEff, state.effSX,
                            true, 0d, 0d, false, false);
                        int cappedExcess = TargetExceedsNatural(cappedFitting, ref state);
                        // The capped fit replaces the current one only if it leaves a smaller
                        // excess.
                        if (cappedExcess < excessUnits)
                        {
                            fitting = cappedFitting;
                            excessUnits = cappedExcess;
                            carried = TryCarryForExcess(excessUnits, out tailShift, out clamped, out spareRoom, ref state);
                        }
                    }
                }
                // The floor fit targets the original changed width and lets Tz shrink to
                // RegionFitFloorTz. It is kept only if the resulting excess is carried.
                if (!carried)
                {
                    // Last resort: fit into the original width, allowing horizontal
                    // scaling down to the region-fit floor.
                    var floorFitting = CalculateAdaptiveFitting(
                        changedOrigW,
                        state.chgNewW,
                        changedOrig.Length > 0 ? changedOrig : state.changedNew,
                        state.changedNew,
                        currentTc, currentTw, currentTz, currentFontSize,
                        options, pageWidth, currentX + stablePrefixW * state.glyphToUserEff, state.effSX,
                        true, RegionFitFloorTz, 0d, false, false);
                    int floorExcess = TargetExceedsNatural(floorFitting, ref state);
                    if (floorExcess < excessUnits)
                    {
                        var prevFitting = fitting;
                        int prevExcess = excessUnits;
                        fitting = floorFitting;
                        excessUnits = floorExcess;
                        carried = TryCarryForExcess(excessUnits, out tailShift, out clamped, out spareRoom, ref state);
                        if (!carried)
                        {
                            fitting = prevFitting;
                            excessUnits = prevExcess;
                        }
                    }
                }
                // When no attempt can be carried, the method returns -1 before any operator is
                // changed.
                if (!carried)
                    return -1;
            }

            // Splice the edit into up to three sibling operators: the unchanged head
            // stays in the original operator, the changed core and the unchanged tail
            // follow as new operators. Empty siblings are not emitted. coreOp
            // tracks the operator that shows the changed core.
            ContentOperator coreOp = op;
            List<ContentOperator> siblings = new List<ContentOperator>();
            if (rebuiltArr != null)
            {
                // The split bounds are the character indexes of the changed core within newText.
                bool split = TrySplitTJArrayByChars(state.font, rebuiltArr, changedStart, newText.Length - suffixLen,
                    out var head, out var mid, out var tail);
                if (!split)
                {
                    return -1;
                }

                // An empty head means the original operator shows the changed core itself, so
                // coreOp stays as op.
                op.Operands[op.Operands.Count - 1] = head.Items.Count > 0 ? head : mid;
                op.Modified = true;

                if (head.Items.Count > 0)
                {
                    coreOp = new ContentOperator
                    {
                        Operator = "TJ",
                        Operands = new List<PdfObj> { mid },
                        Modified = true,
                    };
                    siblings.Add(coreOp);
                }

                if (tail.Items.Count > 0)
                {
                    siblings.Add(new ContentOperator
                    {
                        Operator = "TJ",
                        Operands = new List<PdfObj> { tail },
                        Modified = true,
                    });
                }
            }
            else
            {
                var tokens = new List<string>();
                if (changedStart > 0) tokens.Add(stableNewL);
                tokens.Add(state.changedNew);
                if (suffixLen > 0) tokens.Add(stableNewR);

                // In the Tj case, tokens[0] is the stable prefix when one exists and the changed
                // core otherwise. The first new sibling is the core only when a prefix exists.
                op.Operands[strOperandIndex] = doc != null ? (PdfObj)FontDecoder.Encode(state.font, tokens[0], isHex, doc)
                                                           : (PdfObj)FontDecoder.Encode(state.font, tokens[0], isHex);
                op.Modified = true;

                for (int ti = 1; ti < tokens.Count; ti++)
                {
                    var extra = new ContentOperator
                    {
                        Operator = "Tj",
                        Operands = new List<PdfObj> { doc != null ? (PdfObj)FontDecoder.Encode(state.font, tokens[ti], isHex, doc) : (PdfObj)FontDecoder.Encode(state.font, tokens[ti], isHex) },
                        Modified = true
                    };
                    if (changedStart > 0 && ti == 1) coreOp = extra;
                    siblings.Add(extra);
                }
            }

            // Siblings go directly after the original operator, in head, core, tail order.
            state.operators.InsertRange(state.opIdx + 1, siblings);
            int injectedCount = siblings.Count;   // split siblings

            // Clear the stale flow flags on the replacement operator; the flow delta is
            // recorded only when the fit leaves an excess, and the group end moves to
            // the last inserted operator.
            op.FlowWidthDeltaUnits = 0;
            op.FlowOrigWidthUnits = 0;
            op.FlowGroupEnd = false;

            if (excessUnits != 0)
            {
                state.operators[state.opIdx].FlowWidthDeltaUnits = excessUnits;
                state.operators[state.opIdx].FlowOrigWidthUnits = state.origWidth;
            }
            // The group end marks the last inserted sibling, or the original operator when nothing
            // was inserted.
            state.operators[state.opIdx + injectedCount].FlowGroupEnd = true;

            // The index is looked up again because the insertion may have shifted the core
            // operator.
            int coreOpIdx = state.operators.IndexOf(coreOp);
            // Fitting operators are injected around the core operator only, so the stable head and
            // tail keep their original spacing.
            int fittingInserted = InjectFittingOperators(state.operators, coreOpIdx, fitting, currentTc, currentTw, currentTz, currentFontSize, fontName);

            // The tail shift is applied after all insertions so that it acts on the final operator
            // list.
            if (state.plan != null && state.plan.Count > 0)
                ApplyTailShift(state.plan, tailShift);

            int stylingInserted = 0;
            if (hasStyling)
            {
                // The highlight rect uses the horizontal text-matrix scale so it lines
                // up with the replacement glyphs.
                double effectiveScaleX = Math.Abs(tmScaleX) < 0.001 ? 1.0 : Math.Abs(tmScaleX);
                double estimatedWidthUser = EstimateFittedWidthUser(fitting, state.chgNewW, state.changedNew, tmScaleX);
                // Converts the fitted user width back into unscaled glyph units for the highlight.
                // When tzMult is not positive, the original changed width is used instead.
                int estimatedWidthUnscaled = tzMult > 0
                    ? (int)Math.Round(estimatedWidthUser * 1000.0 / (currentFontSize * effectiveScaleX * tzMult))
                    : changedOrigW;
                // The highlight starts after the stable prefix, so it covers only the changed
                // glyphs.
                double stableWUser = stablePrefixW / 1000.0 * currentFontSize * effectiveScaleX * tzMult;

                stylingInserted = InjectStylingOperators(
                    state.operators, coreOpIdx, fittingInserted, options, fillR, fillG, fillB, highlightX + stableWUser, highlightY,
                    currentFontSize, tmScaleX, tmScaleY, currentTz, state.changedNew.Length, estimatedWidthUnscaled, currentTr);
            }

            return injectedCount + fittingInserted + stylingInserted;
        }
        private static List<(int Start, int Len)> ComputeChangedStylePositions(string text, string newText)
        {
            // Empty replacement text yields no style ranges, and the result is null.
            if (newText.Length == 0) return null;

            List<(int Start, int Len)> result = null;

            // With equal lengths, each run of differing characters is its own range. For example,
            // "cat" to "cut" gives [(1,1)].
            if (text.Length == newText.Length)
            {
                result = new List<(int Start, int Len)>();
                int i = 0;
                while (i < newText.Length)
                {
                    if (text[i] != newText[i])
                    {
                        int s = i;
                        while (i < newText.Length && text[i] != newText[i]) i++;
                        result.Add((s, i - s));
                    }
                    else i++;
                }
            }
            else
            {
                var (prefixLen, suffixLen) = FindReplacementBoundaries(text, newText);
                int midLen = newText.Length - prefixLen - suffixLen;
                // Mark the entire replacement region — covers both shrink and expand
                // cases and lets bulk word replacements split by font fallback so
                // only non-original-font chars get styled.
                if (midLen > 0 && (prefixLen > 0 || suffixLen > 0))
                    result = new List<(int Start, int Len)> { (prefixLen, midLen) };
            }

            return (result == null || result.Count <= 0) ? null : result;
        }
        private static int StyleFallbackRun(List<ContentOperator> operators, int rangeStart, int rangeLen,
            string newText, List<(int Start, int Len)> stylePositions,
            PdfFindReplaceOptions options, double fillR, double fillG, double fillB,
            double highlightX, double highlightY, double fontSize, double tmScaleX, double tmScaleY,
            double tz, int tr, double strokeR, double strokeG, double strokeB,
            double fitWidthScale = 1.0)
        {
            int targetIdx = -1;
            // The search window includes rangeStart + rangeLen, and the target is the first Tj
            // whose WinAnsi decoding equals newText. If none is found, the method returns -1.
            for (int j = rangeStart; j <= rangeStart + rangeLen && j < operators.Count; j++)
            {
                var op = operators[j];
                if (op.Operator != "Tj" || op.Operands == null || op.Operands.Count == 0) continue;
                var s = op.Operands[op.Operands.Count - 1] as PdfStr;
                if (s == null) continue;
                if (TextEncoder.DecodeWinAnsi(s.GetBytes()) == newText)
                {
                    targetIdx = j;
                    break;
                }
            }
            if (targetIdx < 0) return -1;

            // Carry the flow and gap-close markers of the original Tj over to the
            // split operators: widths on the first text operator, the group end on
            // the last.
            var src = operators[targetIdx];
            // The markers are read before the split, because the split removes the source
            // operator.
            int transferDelta   = src.FlowWidthDeltaUnits;
            int transferOrigW   = src.FlowOrigWidthUnits;
            bool transferEnd    = src.FlowGroupEnd;
            int transferGapOrigW = src.GapCloseOrigWidth;
            int transferGapNewW  = src.GapCloseNewWidth;

            var fontInfo = GetFallbackMetricsFont();
            int oldCount = operators.Count;
            int newCount = SplitAndStyleMatches(
                operators, targetIdx, newText, stylePositions, fontInfo, isHex: false,
                options, fillR, fillG, fillB, highlightX, highlightY, fontSize, tmScaleX, tmScaleY,
                tz, tr, strokeR, strokeG, strokeB, fitWidthScale: fitWidthScale);

            int first = -1, last = -1;
            // Scans the new run to find its first and last text operators.
            for (int k = targetIdx; k <= targetIdx + newCount && k < operators.Count; k++)
            {
                if (IsTextOperator(operators[k].Operator))
                {
                    if (first < 0) first = k;
                    last = k;
                }
            }
            if (first >= 0)
            {
                if (transferDelta != 0)
                {
                    operators[first].FlowWidthDeltaUnits = transferDelta;
                    operators[first].FlowOrigWidthUnits = transferOrigW;
                }
                // GapCloseOrigWidth/NewWidth -- same transfer as FlowWidthDeltaUnits.
                if (transferGapOrigW > 0)
                {
                    operators[first].GapCloseOrigWidth = transferGapOrigW;
                    operators[first].GapCloseNewWidth = transferGapNewW;
                }
                if (transferEnd)
                    operators[last].FlowGroupEnd = true;
            }

            return newCount;
        }

        /// <summary>
        /// matches must be sorted, non-overlapping and inside text; otherwise Substring throws or
        /// segments repeat. Returns the net number of operators added in place of opIndex.
        /// </summary>
        private static int SplitAndStyleMatches(List<ContentOperator> operators, int opIndex, string text,
            List<(int Start, int Len)> matches, FontInfo font, bool isHex,
            PdfFindReplaceOptions options, double currentFillR, double currentFillG, double currentFillB,
            double highlightX, double highlightY,
            double currentFontSize, double tmScaleX, double tmScaleY, double currentTz, int currentTr,
            double strokeR = 0, double strokeG = 0, double strokeB = 0, PdfDocument doc = null,
            double fitWidthScale = 1.0)
        {
            var segments = new List<(string Text, bool IsMatch)>();
            int lastEnd = 0;
            foreach (var (start, len) in matches)
            {
                // The gap before each match becomes an unstyled segment.
                if (start > lastEnd) segments.Add((text.Substring(lastEnd, start - lastEnd), false));
                segments.Add((text.Substring(start, len), true));
                lastEnd = start + len;
            }
            if (lastEnd < text.Length) segments.Add((text.Substring(lastEnd), false));

            var newOps = new List<ContentOperator>();
            double tmX = Math.Abs(tmScaleX);
            if (tmX < 0.001) tmX = 1;
            double currentX = highlightX;

            foreach (var (segText, isMatch) in segments)
            {
                var encoded = doc != null ? FontDecoder.Encode(font, segText, isHex, doc) : FontDecoder.Encode(font, segText, isHex);
                int rawWidth = FontDecoder.CalculateTextWidth(font, encoded);
                // fitWidthScale scales the measured width, so the highlights follow text that was
                // fitted narrower or wider.
                if (fitWidthScale != 1.0 && rawWidth > 0)
                    rawWidth = (int)Math.Round(rawWidth * fitWidthScale);

                // Approximate rendered width so consecutive segments and their
                // highlights follow the actual glyph advance.
                double advance;
                if (rawWidth > 0)
                {
                    advance = (rawWidth / 1000.0) * currentFontSize * tmX * (currentTz / 100.0);
                }
                else
                {
                    // Font didn't expose widths, fall back to a rough
                    // 0.5×fontSize per char estimate.
                    advance = segText.Length * currentFontSize * 0.5 * tmX * fitWidthScale;
                }

                if (isMatch)
                {
                    // The styling operators wrap the Tj: prefix before it, postfix after it.
                    int tjInsertPos = newOps.Count;
                    newOps.Add(new ContentOperator { Operator = "Tj", Operands = new List<PdfObj> { encoded }, Modified = true });
                    var (prefix, postfix) = BuildStylingOperators(options, operators, opIndex,
                        currentFillR, currentFillG, currentFillB,
                        currentX, highlightY,
                        currentFontSize, tmScaleX, tmScaleY, currentTz, segText.Length, rawWidth, currentTr,
                        strokeR, strokeG, strokeB);
                    for (int pi = 0; pi < prefix.Count; pi++)
                        newOps.Insert(tjInsertPos + pi, prefix[pi]);
                    int tjInNewOps = tjInsertPos + prefix.Count;
                    for (int pi = 0; pi < postfix.Count; pi++)
                        newOps.Insert(tjInNewOps + 1 + pi, postfix[pi]);
                }
                else
                {
                    newOps.Add(new ContentOperator { Operator = "Tj", Operands = new List<PdfObj> { encoded }, Modified = true });
                }

                // currentX moves by every segment, styled or not, so each highlight starts at its
                // own glyphs.
                currentX += advance;
            }

            var srcOp = operators[opIndex];
            // Flow and gap-close markers move from the replaced operator to the new run: widths go
            // to the first text operator, the group end to the last.
            if (srcOp.FlowWidthDeltaUnits != 0 || srcOp.FlowGroupEnd || srcOp.GapCloseOrigWidth > 0)
            {
                int firstT = -1, lastT = -1;
                for (int k = 0; k < newOps.Count; k++)
                {
                    if (IsTextOperator(newOps[k].Operator)) { if (firstT < 0) firstT = k; lastT = k; }
                }
                if (firstT >= 0)
                {
                    if (srcOp.FlowWidthDeltaUnits != 0)
                    {
                        newOps[firstT].FlowWidthDeltaUnits = srcOp.FlowWidthDeltaUnits;
                        newOps[firstT].FlowOrigWidthUnits = srcOp.FlowOrigWidthUnits;
                    }
                    if (srcOp.GapCloseOrigWidth > 0)
                    {
                        newOps[firstT].GapCloseOrigWidth = srcOp.GapCloseOrigWidth;
                        newOps[firstT].GapCloseNewWidth = srcOp.GapCloseNewWidth;
                    }
                    if (srcOp.FlowGroupEnd) newOps[lastT].FlowGroupEnd = true;
                }
            }

            // The source operator is replaced by the new run in its original slot.
            operators.RemoveAt(opIndex);
            operators.InsertRange(opIndex, newOps);
            return newOps.Count - 1;
        }

        /// <summary>
        /// Plans a same-line tail shift (pen-flow tails allowed) that moves the text after the
        /// replaced operator right by excessUnits glyph units, and keeps it in state.plan.
        /// tailShift is that shift and clamped the line's right end once shifted, both in text
        /// space; spareRoom is the gap the planner found before positioned text that the flowing
        /// text would reach (double.MaxValue when none). True when the shift carries the whole
        /// excess: a plan exists, the shift stays within spareRoom (otherwise the plan is dropped)
        /// and the shifted line ends within state.allowed. No excess needs no shift and is carried.
        /// </summary>
        private static bool TryCarryForExcess(int excessUnits, out double tailShift, out double clamped,
            out double spareRoom, ref RegionFitState state)
        {
            if (excessUnits <= 0)
            {
                tailShift = clamped = 0d;
                spareRoom = double.MaxValue;
                state.plan = null;
                return true;
            }
            state.plan = TryPlanSameLineTailShiftAt(state.operators, state.fonts, state.font, state.opIdx, state.opIdx,
                state.origWidth, state.origWidth + excessUnits, out tailShift, out clamped, out spareRoom, true);
            if (state.plan == null) return false;
            // A shift past that gap is not carried; the caller then caps the fit to the gap.
            if (tailShift > spareRoom)
            {
                state.plan = null;
                return false;
            }
            return state.allowed <= 0d || ClampTailShiftToRoom(tailShift, clamped, state.allowed, out _) >= tailShift;
        }

        /// <summary>
        /// Excess, in glyph units, of the width the fitted changed text will take over the
        /// width of the original changed text; 0 when it is no wider.
        /// </summary>
        private static int TargetExceedsNatural(TextFittingResult fitting, ref RegionFitState state)
        {
            double estW = EstimateFittedWidthUser(fitting, state.chgNewW, state.changedNew, state.effSX);
            return (int)Math.Round(Math.Max(0d, estW - state.origUserEff) / state.glyphToUserEff);
        }

        /// <summary>
        /// State of one region fit shared with the tail-shift carry and excess helpers.
        /// </summary>
        private struct RegionFitState
        {
            public List<ContentOperator> operators;
            public Dictionary<string, FontInfo> fonts;
            public FontInfo font;
            public int opIdx;
            public int origWidth;
            public string changedNew;
            public int chgNewW;
            public double effSX;
            public double glyphToUserEff;
            public double allowed;
            public double origUserEff;
            public List<TailShiftTarget> plan;
        }
    }
}
