/*
 * Replaces find-and-replace matches whose text is split across two or more text-showing operators
 * of a page's content stream. Operators are grouped into runs, and each run's decoded operator
 * texts are joined into one string with per-operator character offsets. Each find/replace pair is
 * then searched in that string, literally or as a regular expression, after optional folding of
 * equivalent characters. A match is mapped back to the operators it covers, and matches inside one
 * operator are skipped. Unless TryCrossLineRewrap takes the match, the first operator gets the
 * text before the match plus the replacement, the middle ones are emptied and the last keeps the
 * text after it, either through a fallback font when clipping operators sit inside the span or by
 * in-place rewriting with fitting, tail shifting and position collapsing. Inserted operators shift
 * the stored indices, and after each replacement the changed operators are re-decoded and the
 * search resumes past the inserted text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Seltevan.PdfEditor;
namespace Seltevan.PdfEditor.Engine
{
    internal partial class TextReplacer
    {
        /// <summary>
        /// Returns true when at least one match on this page was replaced. operators is edited in
        /// place and can grow, because Tz, fallback-font, fitting and styling operators are
        /// inserted; every insertion is followed by raising the affected OperatorIndices of the
        /// current run and passing the count to ShiftSubsequentRuns. details gets one entry per
        /// replacement, and result collects the replacement count, fallback-font pages and
        /// variants, and missing CJK scripts. doc may be null: the fallback-position lookup is then
        /// skipped and page-width lookups use 612.
        /// </summary>
        private static bool CrossOperatorReplace(List<ContentOperator> operators, Dictionary<string, FontInfo> fonts, List<FindReplacePair> pairsList, PdfFindReplaceOptions options, int pageNumber, List<PdfReplacementDetail> details, TextReplacerResult result, PdfDocument? doc = null)
        {
            bool anyReplaced = false;
            // Each run lists in OperatorIndices the positions in operators of the text operators
            // whose texts are joined for matching, and FontAt(i) gives the font used to decode the
            // i-th of them; all index bookkeeping below is in terms of these run positions.
            List<TextRun> textRuns = BuildTextRuns(operators, fonts);
            // One memo is created per call and handed to every ComputeAllowedRightExtent and
            // ComputeCtmXAt call below, across all runs and matches of this page.
            CtmXMemo ctmXMemo = new CtmXMemo();
            for (int runIdx = 0; runIdx < textRuns.Count; runIdx++)
            {
                TextRun run = textRuns[runIdx];
                int opCount = run.OperatorIndices.Count;
                // justTexts[i] holds the decoded text of the run's i-th operator and
                // charOffsets[i] its start in fullText. Both arrays and fullText live across all
                // pairs of the run; only operators in firstModified..lastModified are re-decoded.
                // The initial range 0..opCount-1 together with a null fullText forces a full
                // decode on the first pass.
                string[] justTexts = new string[opCount];
                int[] charOffsets = new int[opCount];
                string fullText = null;
                int firstModified = 0;
                int lastModified = opCount - 1;
                // Pairs run in list order over the same run, so a later pair searches text already
                // rewritten by earlier pairs, because fullText is rebuilt from DecodedTextOverride
                // values where they are set.
                foreach (FindReplacePair pair in pairsList)
                {
                    // A pair is searched as a regex when the pair itself or the global options ask
                    // for it; case sensitivity always comes from the options.
                    bool isRegex = pair.IsRegex || options.UseRegex;
                    bool shouldContinueOuterLoop = true;
                    // searchFromChar is the raw position in fullText where the next pass starts;
                    // it resets to 0 for every pair and moves past each inserted replacement so
                    // the same pair does not match inside its own output.
                    int searchFromChar = 0;
                    Regex regex = null;
                    StringComparison comparison = options.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    if (isRegex)
                    {
                        RegexOptions regexOptions = RegexOptions.None;
                        if (!options.CaseSensitive)
                        {
                            regexOptions |= RegexOptions.IgnoreCase;
                        }

                        // The pattern is folded the same way the text is, because the regex runs
                        // over the folded text. Whole-word mode wraps it in a non-capturing group
                        // between \b anchors so every alternative of the pattern is bounded.
                        string regexPattern = EquivalentText.Fold(pair.Search, options.MatchEquivalentCharacters);
                        if (options.WholeWordOnly)
                        {
                            regexPattern = "\\b(?:" + regexPattern + ")\\b";
                        }
                        // A pattern Regex rejects with ArgumentException drops this pair for the
                        // run only; the continue moves to the next pair, and the remaining pairs
                        // are still applied.
                        try
                        {
                            regex = new Regex(regexPattern, regexOptions);
                        }
                        catch (ArgumentException)
                        {
                            continue;
                        }

                    }

                    // The folded literal search string is used only by the non-regex path and is
                    // compared with the comparison chosen from CaseSensitive.
                    string compareSearch = EquivalentText.Fold(pair.Search, options.MatchEquivalentCharacters);
                    EquivalentText foldedText = null;

                    // Each pass of this loop performs at most one replacement; a replacement sets
                    // shouldContinueOuterLoop and breaks out of the inner search so the text can
                    // be rebuilt, while a pass that finds nothing ends the loop and moves to the
                    // next pair.
                    while (shouldContinueOuterLoop)
                    {
                        shouldContinueOuterLoop = false;
                        // The cache is rebuilt only when a range is pending or nothing was decoded
                        // yet. Operator texts are re-decoded from the current OperatorIndices, so
                        // insertions made during the last replacement are already reflected.
                        if (firstModified <= lastModified || fullText == null)
                        {
                            for (int i = firstModified; i <= lastModified && i < opCount; i++)
                            {
                                ContentOperator op = operators[run.OperatorIndices[i]];
                                // An operator rewritten by this method carries DecodedTextOverride
                                // with the text it was meant to show, which is preferred over
                                // decoding its new bytes with the run's font.
                                justTexts[i] = op.DecodedTextOverride ?? ExtractOperatorText(op, run.FontAt(i));
                            }

                            // Offsets before firstModified are unchanged, so the running offset
                            // restarts at the end of the operator before it, and every later
                            // offset is recomputed because a changed length moves all that follow.
                            // Example: texts "Hel","lo ","World" with the second rewritten to "p"
                            // and firstModified 1 give a start of 0+3=3, offsets 0,3,4 and
                            // fullText "HelpWorld".
                            int runningOffset = ((firstModified > 0) ? (charOffsets[firstModified - 1] + justTexts[firstModified - 1].Length) : 0);
                            for (int j = Math.Min(firstModified, opCount); j < opCount; j++)
                            {
                                charOffsets[j] = runningOffset;
                                runningOffset += justTexts[j].Length;
                            }

                            fullText = string.Concat(justTexts);
                            // An empty range (int.MaxValue..-1) marks the cache as current until
                            // the next replacement sets it to that match's firstOp..lastOp.
                            firstModified = int.MaxValue;
                            lastModified = -1;
                        }

                        // An empty run text cannot contain a match, so the pair ends here and the
                        // next pair is tried.
                        if (fullText.Length == 0)
                        {
                            break;
                        }

                        // The folded view is rebuilt only when fullText is a different string
                        // instance, so it is reused across pairs while the run's text has not
                        // changed.
                        if (foldedText == null || !object.ReferenceEquals(foldedText.Original, fullText))
                        {
                            foldedText = EquivalentText.Create(fullText, options.MatchEquivalentCharacters);
                        }
                        string compareText = foldedText.Text;

                        // from is a raw index into fullText; each search converts it with
                        // ToFolded, and every result is mapped back to raw positions before
                        // operators are located.
                        int from = searchFromChar;
                        while (from < fullText.Length)
                        {
                            int matchFoldedStart;
                            int matchFoldedLength;
                            string replacementText;
                            int matchCompareStart = foldedText.ToFolded(from);
                            if (isRegex)
                            {
                                // The regex scans the folded text from the folded start position,
                                // so the match index and length are folded positions.
                                Match match = regex.Match(compareText, matchCompareStart);
                                if (!match.Success)
                                {
                                    break;
                                }

                                // Map below converts these folded positions back to raw
                                // positions.
                                matchFoldedStart = match.Index;
                                matchFoldedLength = match.Length;
                                // ExpandRegexReplacement builds the replacement text from the
                                // match, the regex and pair.Replace.
                                replacementText = foldedText.ExpandRegexReplacement(match, regex, pair.Replace);
                            }
                            else
                            {
                                int idx;
                                // A literal hit counts in whole-word mode only when the characters
                                // on both sides, where they exist, are not letters or digits;
                                // otherwise the search retries one character later. Example: "cat"
                                // in "concat cat" is found at 3, rejected because 'n' precedes it,
                                // and then accepted at 7.
                                if (options.WholeWordOnly)
                                {
                                    idx = -1;
                                    int pos = matchCompareStart;
                                    while (pos < compareText.Length)
                                    {
                                        int found = compareText.IndexOf(compareSearch, pos, comparison);
                                        if (found < 0)
                                        {
                                            break;
                                        }

                                        bool leftBoundary = found == 0 || !char.IsLetterOrDigit(compareText[found - 1]);
                                        bool rightBoundary = found + compareSearch.Length >= compareText.Length || !char.IsLetterOrDigit(compareText[found + compareSearch.Length]);
                                        if (leftBoundary && rightBoundary)
                                        {
                                            idx = found;
                                            break;
                                        }

                                        pos = found + 1;
                                    }
                                }
                                else
                                {
                                    idx = compareText.IndexOf(compareSearch, matchCompareStart, comparison);
                                }

                                if (idx < 0)
                                {
                                    break;
                                }

                                matchFoldedStart = idx;
                                matchFoldedLength = compareSearch.Length;
                                // A null Replace is treated as an empty string, so the matched
                                // text is deleted.
                                replacementText = pair.Replace ?? "";
                            }

                            // Map turns the folded match into a raw start and length in fullText,
                            // and returns text to put back on either side of the replacement.
                            foldedText.Map(matchFoldedStart, matchFoldedLength, out var rawStart, out var rawLength, out var removedBefore, out var removedAfter, out var expectedLength);
                            // Folding can map a match to a raw start before the current search
                            // position. Such a match is passed over by moving from forward at
                            // least one character, so the inner loop always makes progress.
                            if (rawStart < from)
                            {
                                from = Math.Max(from + 1, rawStart + Math.Max(1, rawLength));
                                continue;
                            }

                            if (removedBefore.Length > 0 || removedAfter.Length > 0)
                            {
                                // The text Map reports as removed before and after the match is
                                // put back around the replacement, so it survives the rewrite and
                                // appears in the recorded replacement text.
                                replacementText = removedBefore + replacementText + removedAfter;
                            }

                            // A zero-length raw match, such as an empty regex match or an empty
                            // literal search, changes nothing and is stepped past one raw
                            // character at a time.
                            if (rawLength == 0)
                            {
                                from = rawStart + 1;
                                continue;
                            }

                            int matchEnd = rawStart + rawLength;
                            int firstOp = -1;
                            int lastOp = -1;
                            int lo = 0;
                            int hi = opCount - 1;
                            // Binary search for the first operator whose text ends after rawStart,
                            // using that offsets rise with index. Example: texts "Hel","lo
                            // ","World" at offsets 0,3,6 end at 3,6,11; for rawStart 2 the search
                            // settles on lo = 0.
                            while (lo <= hi)
                            {
                                int mid = (lo + hi) / 2;
                                if (charOffsets[mid] + justTexts[mid].Length <= rawStart)
                                {
                                    lo = mid + 1;
                                }
                                else
                                {
                                    hi = mid - 1;
                                }
                            }

                            // From lo on, every operator starting before matchEnd and ending after
                            // rawStart belongs to the match; empty operators sitting exactly at
                            // rawStart are left out. Example: "llo W" at rawStart 2, matchEnd 7
                            // over the texts above gives firstOp 0 and lastOp 2.
                            for (int i = lo; i < opCount && charOffsets[i] < matchEnd; i++)
                            {
                                if (rawStart < charOffsets[i] + justTexts[i].Length)
                                {
                                    if (firstOp < 0)
                                    {
                                        firstOp = i;
                                    }

                                    lastOp = i;
                                }
                            }

                            // A match inside a single operator, or one no operator covers, is
                            // skipped here and the search continues after it.
                            if (firstOp < 0 || firstOp == lastOp)
                            {
                                from = rawStart + Math.Max(1, rawLength);
                                continue;
                            }

                            // The part of the first operator before the match stays in place. In
                            // the example, prefixChars is 2-0=2 and keptPrefix is "He".
                            int prefixChars = rawStart - charOffsets[firstOp];
                            string keptPrefix = justTexts[firstOp].Substring(0, prefixChars);

                            FontInfo firstFont = run.FontAt(firstOp);
                            ContentOperator firstTextOp = operators[run.OperatorIndices[firstOp]];
                            // Each spanned operator's shown width is measured from its last
                            // operand, as an array for TJ or as a string otherwise, in thousandths
                            // of a text-space unit; operators measuring 0 add nothing to the span
                            // total.
                            int spanOriginalWidth = 0;
                            int[] opWidths = new int[lastOp - firstOp + 1];
                            for (int idx2 = firstOp; idx2 <= lastOp; idx2++)
                            {
                                var op = operators[run.OperatorIndices[idx2]];
                                var fontInfo = run.FontAt(idx2);
                                int w = 0;
                                if (op.Operator == "TJ")
                                {
                                    if (op.Operands != null && op.Operands.Count > 0 && op.Operands[op.Operands.Count - 1] is PdfArray tjArr)
                                        w = FontDecoder.CalculateTJWidth(fontInfo, tjArr);
                                }
                                else
                                {
                                    if (op.Operands != null && op.Operands.Count > 0 && op.Operands[op.Operands.Count - 1] is PdfStr s)
                                        w = FontDecoder.CalculateTextWidth(fontInfo, s);
                                }
                                if (w > 0)
                                {
                                    opWidths[idx2 - firstOp] = w;
                                    spanOriginalWidth += w;
                                }
                            }
                            // The original span width is stored on the first operator when
                            // measurable; the clip-fallback branch clears it again and the
                            // in-place branch can replace it after a tail shift.
                            if (spanOriginalWidth > 0) firstTextOp.CrossOpOrigWidth = spanOriginalWidth;

                            string combinedNewText = keptPrefix + replacementText;
                            // Text after the match stays in the last operator. In the example,
                            // matchEnd 7 minus offset 6 gives "orld".
                            string trailingText = justTexts[lastOp].Substring(matchEnd - charOffsets[lastOp]);
                            // A rectangle or clip operator lying strictly between the first and
                            // last spanned operators sends the match to the fallback-font branch
                            // when rewrapping does not handle it.
                            bool clipOpBetween = false;
                            int betweenStart = run.OperatorIndices[firstOp] + 1;
                            int lastIdx = run.OperatorIndices[lastOp];
                            for (int j = betweenStart; j < lastIdx; j++)
                            {
                                string opName = operators[j].Operator;
                                if (opName == "re" || opName == "W" || opName == "W*")
                                {
                                    clipOpBetween = true;
                                    break;
                                }
                            }

                            int spanOpCount = lastOp - firstOp + 1;
                            // The horizontal scale percent chosen in the fallback branch.
                            // Styling later reuses it.
                            int fallbackTzPercent = 100;
                            // fallbackSegmentWidth holds the replacement's native width in glyph
                            // thousandths from the clip branch; it stays 0 otherwise, and styling
                            // uses it only when it is positive.
                            int fallbackSegmentWidth = 0;
                            bool crossLineRewrapHandled = false;
                            // Cross-line rewrapping is tried first; when it succeeds neither
                            // branch below runs and the styling step is skipped.
                            if (TryCrossLineRewrap(operators, run, firstOp, lastOp, charOffsets, justTexts, fullText, rawStart, matchEnd, keptPrefix, trailingText, replacementText, opWidths, options, doc, clipOpBetween))
                            {
                                crossLineRewrapHandled = true;
                            }
                            else if (clipOpBetween && spanOpCount > 1)
                            {
                                // The clip branch rewrites the spanned operators with a fallback
                                // font and, where the text is too wide for the room before the
                                // next text or the page edge, compresses only the first operator
                                // with a Tz scale.
                                string fallbackName = GetFallbackFontResourceName(firstFont);
                                int spanFirstOpIdx = run.OperatorIndices[firstOp];
                                // The font size comes from the nearest Tf among the ten operators
                                // before the span; if its size operand is neither real nor
                                // integer, the search stops with 12.
                                double cjkFontSize = 12d;
                                for (int j = spanFirstOpIdx - 1; j >= Math.Max(0, spanFirstOpIdx - 10); j--)
                                {
                                    if (operators[j].Operator == "Tf")
                                    {
                                        if (operators[j].Operands != null && operators[j].Operands.Count >= 2)
                                        {
                                            if (operators[j].Operands[1] is PdfReal cjkFontSizeReal)
                                            {
                                                cjkFontSize = cjkFontSizeReal.Value;
                                                break;
                                            }

                                            if (!(operators[j].Operands[1] is PdfInt cjkFontSizeInt))
                                            {
                                                break;
                                            }

                                            cjkFontSize = cjkFontSizeInt.Value;
                                            break;
                                        }
                                    }
                                }

                                double cjkTextMatrixFontHeight = cjkFontSize;
                                double cjkLineX = 0d;
                                double cjkLineY = 0d;
                                double cjkMatrixXScale = 1d;
                                // The nearest Tm among the ten operators before the span supplies
                                // the line's x and y and the absolute x scale; an x scale of about
                                // zero is ignored so widths are never scaled to nothing.
                                for (int j = spanFirstOpIdx - 1; j >= Math.Max(0, spanFirstOpIdx - 10); j--)
                                {
                                    if (operators[j].Operator != "Tm" || operators[j].Operands == null || operators[j].Operands.Count < 6)
                                    {
                                        continue;
                                    }

                                    double matrixXScale = Math.Abs(OperandToDouble(operators[j].Operands[0], 1d));
                                    if (matrixXScale > 1E-06d)
                                    {
                                        cjkMatrixXScale = matrixXScale;
                                    }

                                    if (operators[j].Operands[4] is PdfReal cjkLineReal)
                                    {
                                        cjkLineX = cjkLineReal.Value;
                                    }
                                    else if (operators[j].Operands[4] is PdfInt cjkLineInt)
                                    {
                                        cjkLineX = cjkLineInt.Value;
                                    }

                                    if (operators[j].Operands[5] is PdfReal cjkYReal)
                                    {
                                        cjkLineY = cjkYReal.Value;
                                    }
                                    else if (operators[j].Operands[5] is PdfInt cjkYInt)
                                    {
                                        cjkLineY = cjkYInt.Value;
                                    }

                                    break;
                                }

                                // Despite its name, this is the factor that turns glyph
                                // thousandths into horizontal points. Example: size 10 with a Tm x
                                // scale of 1.2 gives 12, so a width of 5000 is 5000/1000*12 = 60
                                // points.
                                cjkTextMatrixFontHeight = cjkFontSize * cjkMatrixXScale;

                                double nextTextX = double.MaxValue;
                                int opIdxAfterSpan = run.OperatorIndices[lastOp] + 1;
                                double tailSearchX = cjkLineX;
                                double tailSearchY = cjkLineY;
                                // Walks forward from the operator after the span, tracking
                                // position through Tm only, to the first text operator showing
                                // non-blank text. Its x becomes the right limit only when it sits
                                // on the same baseline (within 1 point) and to the right of the
                                // line start.
                                for (int j = opIdxAfterSpan; j < operators.Count; j++)
                                {
                                    ContentOperator aheadOp = operators[j];
                                    if (aheadOp.Operator == "Tm")
                                    {
                                        if (aheadOp.Operands == null || aheadOp.Operands.Count < 6)
                                        {
                                            continue;
                                        }

                                        if (aheadOp.Operands[4] is PdfReal aheadXReal)
                                        {
                                            tailSearchX = aheadXReal.Value;
                                        }
                                        else if (aheadOp.Operands[4] is PdfInt aheadXInt)
                                        {
                                            tailSearchX = aheadXInt.Value;
                                        }

                                        if (aheadOp.Operands[5] is PdfReal aheadYReal)
                                        {
                                            tailSearchY = aheadYReal.Value;
                                            continue;
                                        }

                                        if (!(aheadOp.Operands[5] is PdfInt aheadYInt))
                                        {
                                            continue;
                                        }

                                        tailSearchY = aheadYInt.Value;
                                        continue;
                                    }

                                    if (IsTextOperator(aheadOp.Operator) && !string.IsNullOrWhiteSpace(ExtractOperatorText(aheadOp, firstFont)))
                                    {
                                        if (!(Math.Abs(tailSearchY - cjkLineY) < 1d) || !(tailSearchX > cjkLineX))
                                        {
                                            break;
                                        }

                                        nextTextX = tailSearchX;
                                        break;
                                    }
                                }

                                double availableWidth;
                                // With a neighbour, the room is the gap to it. Otherwise it is
                                // page width minus line x minus a 36-point margin; example: 612
                                // wide and x 72 give 504. A match spanning several lines gets at
                                // least 40, and a single-line match at least its original width in
                                // points.
                                if (nextTextX > cjkLineX && nextTextX != double.MaxValue)
                                {
                                    availableWidth = nextTextX - cjkLineX;
                                }
                                else
                                {
                                    double pageRight = 612d;
                                    if (doc != null && pageNumber >= 1 && pageNumber <= doc.Pages.Count)
                                    {
                                        pageRight = doc.Pages[pageNumber - 1].Width;
                                    }

                                    if (ComputeMatchedSegLines(operators, run, firstOp, lastOp, out int matchedLineCount) != null && matchedLineCount > 1)
                                    {
                                        availableWidth = Math.Max(40d, pageRight - cjkLineX - 36d);
                                    }
                                    else
                                    {
                                        availableWidth = Math.Max((spanOriginalWidth / 1000d) * cjkTextMatrixFontHeight, pageRight - cjkLineX - 36d);
                                    }
                                }

                                // When the first clip rectangle's x falls inside the planned text
                                // area, existing rectangles are marked for widening up to the
                                // area's end, or, with none returned, the room is cut to end at
                                // that x.
                                List<ContentOperator> clipRects = ClipRectsBefore(operators, spanFirstOpIdx, out double cjkFirstClipRect);
                                ContentOperator cjkLastClipRect = clipRects.Count > 0 ? clipRects[0] : null;
                                double cjkClipIntrusion = 0d;
                                if (cjkFirstClipRect > cjkLineX && cjkFirstClipRect < cjkLineX + availableWidth)
                                {
                                    if (cjkLastClipRect != null)
                                    {
                                        cjkClipIntrusion = cjkLineX + availableWidth;
                                    }
                                    else
                                    {
                                        availableWidth = cjkFirstClipRect - cjkLineX;
                                    }
                                }

                                string cjkCandidateText = keptPrefix + replacementText;
                                // The script is detected over the whole new text, including the
                                // trailing part. A CJK script with a resolvable font selects the
                                // CJK fallback; otherwise text needing a Unicode fallback switches
                                // to the Unicode variant only when its font program is present,
                                // and a detected but unavailable CJK script is recorded as
                                // missing.
                                CjkScript cjkScript = CjkFontProvider.DetectScript(cjkCandidateText + trailingText);
                                if (cjkScript != CjkScript.None && CjkFontProvider.Resolve(cjkScript) != null)
                                {
                                    fallbackName = GetCjkFallbackName(cjkScript);
                                }
                                else if (NeedsUnicodeFallback(cjkCandidateText + trailingText))
                                {
                                    if (cjkScript != CjkScript.None)
                                    {
                                        result.MissingCjkScripts.Add(cjkScript);
                                    }

                                    string unicodeName = GetUnicodeFallbackName(fallbackName);
                                    if (FallbackFontProvider.TryGet(unicodeName, out var unicodeProg) && unicodeProg.Program != null)
                                    {
                                        fallbackName = unicodeName;
                                    }
                                }

                                // The new text's width, measured for the fallback font in glyph
                                // thousandths, is turned into points; if wider than the room, the
                                // percentage is floored and kept at 30 or more. Example: 60 points
                                // into 45 gives Tz 75, and 60 into 15 gives 30 instead of 25.
                                int cjkNativeW = CalculateFallbackTextWidth(cjkCandidateText, firstFont);
                                double cjkNativeSegW = (cjkNativeW / 1000d) * cjkTextMatrixFontHeight;
                                int adaptiveHScale = 100;
                                if (availableWidth > 0d && cjkNativeSegW > availableWidth)
                                {
                                    adaptiveHScale = (int)Math.Floor(availableWidth / cjkNativeSegW * 100d);
                                    if (adaptiveHScale < 30)
                                    {
                                        adaptiveHScale = 30;
                                    }
                                }

                                fallbackTzPercent = adaptiveHScale;
                                fallbackSegmentWidth = cjkNativeW;
                                // Clip rectangles are widened only to the compressed text's end
                                // plus one point, never beyond the planned area's end, and only
                                // when that end lies right of the first clip x. Example: x 72, 60
                                // points at 75 percent gives 72+45+1 = 118.
                                if (cjkLastClipRect != null && cjkClipIntrusion > 0d)
                                {
                                    double cjkAllowedEndX = cjkLineX + cjkNativeSegW * adaptiveHScale / 100d + 1d;
                                    if (cjkAllowedEndX < cjkClipIntrusion)
                                    {
                                        cjkClipIntrusion = cjkAllowedEndX;
                                    }

                                    if (cjkClipIntrusion > cjkFirstClipRect)
                                    {
                                        for (int k = 0; k < clipRects.Count; k++)
                                        {
                                            WidenClipRect(clipRects[k], cjkClipIntrusion);
                                        }
                                    }
                                }

                                // The nearest Tf among the ten operators before the span is
                                // switched to the fallback font; tfIdx records whether one was
                                // found, because without it no Tz is inserted.
                                int tfIdx = -1;
                                for (int j = spanFirstOpIdx - 1; j >= Math.Max(0, spanFirstOpIdx - 10); j--)
                                {
                                    if (operators[j].Operator == "Tf")
                                    {
                                        if (operators[j].Operands != null && operators[j].Operands.Count >= 1)
                                        {
                                            operators[j].Operands[0] = new PdfName(fallbackName);
                                            operators[j].Modified = true;
                                            tfIdx = j;
                                            break;
                                        }
                                    }
                                }

                                int cjkTzOpsInsertedCount = 0;
                                // A Tz with the computed percentage is inserted directly before
                                // the first spanned text operator, which moves it and every later
                                // operator one place; run indices from firstOp on and later runs
                                // are shifted by one.
                                if (adaptiveHScale < 100 && tfIdx >= 0)
                                {
                                    ContentOperator cjkTzOp = new ContentOperator();
                                    cjkTzOp.Operator = "Tz";
                                    cjkTzOp.Operands = new List<PdfObj> { new PdfInt(adaptiveHScale) };
                                    cjkTzOp.Modified = true;
                                    operators.Insert(spanFirstOpIdx, cjkTzOp);
                                    cjkTzOpsInsertedCount = 1;
                                    for (int k = firstOp; k < run.OperatorIndices.Count; k++)
                                    {
                                        run.OperatorIndices[k] += 1;
                                    }

                                    ShiftSubsequentRuns(textRuns, runIdx, 1);
                                    // spanFirstOpIdx now points at the first text operator again
                                    // after the shift.
                                    spanFirstOpIdx = run.OperatorIndices[firstOp];
                                }

                                // The first spanned operator gets the kept prefix plus replacement
                                // encoded for the fallback font: a TJ gets a one-element array,
                                // while Tj, ' and " get the string in their last operand.
                                ContentOperator firstCjkTextOp = operators[spanFirstOpIdx];
                                if (firstCjkTextOp.Operator == "TJ" && firstCjkTextOp.Operands?.Count > 0)
                                {
                                    PdfStr cjkFallbackStr = EncodeFallbackText(cjkCandidateText, fallbackName, result);
                                    firstCjkTextOp.Operands[firstCjkTextOp.Operands.Count - 1] = new PdfArray(new List<PdfObj> { cjkFallbackStr });
                                    firstCjkTextOp.Modified = true;
                                }
                                else if ((firstCjkTextOp.Operator == "Tj" || firstCjkTextOp.Operator == "'" || firstCjkTextOp.Operator == "\"") && firstCjkTextOp.Operands?.Count > 0)
                                {
                                    firstCjkTextOp.Operands[firstCjkTextOp.Operands.Count - 1] = EncodeFallbackText(cjkCandidateText, fallbackName, result);
                                    firstCjkTextOp.Modified = true;
                                }

                                firstCjkTextOp.DecodedTextOverride = cjkCandidateText;
                                // A Tz 100 is inserted right after the first text operator so the
                                // compression applies only to it; indices after firstOp and later
                                // runs move by one more.
                                if (cjkTzOpsInsertedCount > 0)
                                {
                                    ContentOperator cjkResetTz = new ContentOperator();
                                    cjkResetTz.Operator = "Tz";
                                    cjkResetTz.Operands = new List<PdfObj>
                                    {
                                        new PdfInt(100L)
                                    };
                                    cjkResetTz.Modified = true;
                                    operators.Insert(spanFirstOpIdx + 1, cjkResetTz);
                                    cjkTzOpsInsertedCount++;
                                    for (int k = firstOp + 1; k < run.OperatorIndices.Count; k++)
                                    {
                                        run.OperatorIndices[k] += 1;
                                    }

                                    ShiftSubsequentRuns(textRuns, runIdx, 1);
                                }

                                // Each later spanned operator gets its nearest preceding Tf,
                                // within ten operators, switched to the fallback font; the middle
                                // ones are emptied and the last gets the trailing text, with
                                // DecodedTextOverride set so re-decoding sees the intended text.
                                for (int k = firstOp + 1; k <= lastOp; k++)
                                {
                                    int opIdx = run.OperatorIndices[k];
                                    string segText = k == lastOp ? trailingText : "";
                                    ContentOperator segTextOp = operators[opIdx];
                                    for (int m = opIdx - 1; m >= Math.Max(0, opIdx - 10); m--)
                                    {
                                        if (operators[m].Operator == "Tf")
                                        {
                                            if (operators[m].Operands?.Count >= 1)
                                            {
                                                operators[m].Operands[0] = new PdfName(fallbackName);
                                                operators[m].Modified = true;
                                                break;
                                            }
                                        }
                                    }

                                    if (segTextOp.Operator == "TJ" && segTextOp.Operands?.Count > 0)
                                    {
                                        PdfStr segStr = EncodeFallbackText(segText, fallbackName, result);
                                        segTextOp.Operands[segTextOp.Operands.Count - 1] = new PdfArray(new List<PdfObj> { segStr });
                                        segTextOp.Modified = true;
                                    }
                                    else if (segTextOp.Operands?.Count > 0)
                                    {
                                        segTextOp.Operands[segTextOp.Operands.Count - 1] = EncodeFallbackText(segText, fallbackName, result);
                                        segTextOp.Modified = true;
                                    }

                                    segTextOp.DecodedTextOverride = segText;
                                }

                                result.FallbackFontPages.Add(pageNumber);
                                result.FallbackFontVariants.Add(fallbackName);
                                // The span width stored earlier is cleared on the first text
                                // operator after the rewrite.
                                operators[spanFirstOpIdx].CrossOpOrigWidth = 0;
                            }
                            else
                            {
                                // The in-place branch puts the kept prefix and replacement into
                                // the first operator and keeps the trailing text in the last,
                                // unless the trailing text is pulled into the first operator.
                                string newOpText = combinedNewText;
                                string newTrailingText = trailingText;
                                bool spansLines = false;
                                int firstLineTextWidth = 0;
                                List<int> newLineOpIndices = new List<int>();
                                List<int> newLineOpWidths = new List<int>();
                                // In adaptive fitting mode the spanned operators are grouped into
                                // visual lines, so widths and gap closing can be handled per line.
                                if (options.TextFitting == TextFittingMode.Adaptive && spanOriginalWidth > 0)
                                {
                                    int firstTextOpIdx = run.OperatorIndices[firstOp];
                                    double parentYScale = 1d;
                                    double parentY = 0d;
                                    // A walk over up to five operators before the span
                                    // reconstructs the current baseline y: Tm sets y and the y
                                    // scale (d, with 0 treated as 1), Td and TD add dy times that
                                    // scale, and BT resets both.
                                    for (int m = Math.Max(0, firstTextOpIdx - 5); m < firstTextOpIdx; m++)
                                    {
                                        var parentPreOp = operators[m];
                                        if (parentPreOp.Operator == "Tm" && parentPreOp.Operands?.Count >= 6)
                                        {
                                            double parentScale = OperandToDouble(parentPreOp.Operands[3], 1d);
                                            parentYScale = ((parentScale != 0d) ? parentScale : 1d);
                                            parentY = OperandToDouble(parentPreOp.Operands[5], 0d);
                                        }
                                        else if ((parentPreOp.Operator == "Td" || parentPreOp.Operator == "TD") && parentPreOp.Operands?.Count >= 2)
                                        {
                                            parentY += OperandToDouble(parentPreOp.Operands[1], 0d) * parentYScale;
                                        }
                                        else if (parentPreOp.Operator == "BT")
                                        {
                                            parentYScale = 1d;
                                            parentY = 0d;
                                        }
                                    }

                                    int curLineFirstOp = firstOp;
                                    double currentLineY = 0d;
                                    bool currentLineStarted = false;
                                    bool containsCtm = false;
                                    // Continues the same y tracking through the span. At each
                                    // spanned operator, a new line starts for the first one, after
                                    // any cm (whose effect is not tracked), or when y moved by
                                    // half a point or more. Example: operators at y 700, 700 and
                                    // 686 form two lines.
                                    for (int k = firstTextOpIdx; k <= run.OperatorIndices[lastOp]; k++)
                                    {
                                        var spanOp = operators[k];
                                        if (spanOp.Operator == "cm")
                                        {
                                            containsCtm = true;
                                        }
                                        else if (spanOp.Operator == "BT")
                                        {
                                            parentYScale = 1d;
                                            parentY = 0d;
                                        }
                                        else if (spanOp.Operator == "Tm" && spanOp.Operands?.Count >= 6)
                                        {
                                            double tmD = OperandToDouble(spanOp.Operands[3], 1d);
                                            parentYScale = ((tmD != 0d) ? tmD : 1d);
                                            parentY = OperandToDouble(spanOp.Operands[5], 0d);
                                        }
                                        else if ((spanOp.Operator == "Td" || spanOp.Operator == "TD") && spanOp.Operands?.Count >= 2)
                                        {
                                            parentY += OperandToDouble(spanOp.Operands[1], 0d) * parentYScale;
                                        }

                                        if (curLineFirstOp <= lastOp && k == run.OperatorIndices[curLineFirstOp])
                                        {
                                            if (!currentLineStarted || containsCtm || Math.Abs(parentY - currentLineY) >= 0.5)
                                            {
                                                currentLineStarted = true;
                                                containsCtm = false;
                                                currentLineY = parentY;
                                                newLineOpIndices.Add(curLineFirstOp);
                                                newLineOpWidths.Add(0);
                                            }

                                            // Each spanned operator's width is added to the line
                                            // it starts on or continues, giving per-line widths in
                                            // glyph thousandths.
                                            newLineOpWidths[newLineOpWidths.Count - 1] += opWidths[curLineFirstOp - firstOp];
                                            curLineFirstOp++;
                                        }
                                    }

                                    spansLines = newLineOpIndices.Count > 1;
                                    // With no line data, because fitting is not adaptive or the
                                    // width is unknown, the first line's width falls back to the
                                    // whole span width.
                                    firstLineTextWidth = ((newLineOpWidths.Count > 0) ? newLineOpWidths[0] : spanOriginalWidth);
                                }

                                // Trailing text on a single line is merged into the first operator
                                // in adaptive mode. Otherwise it is merged only when the new
                                // text's Helvetica width exceeds the measured width of all spanned
                                // operators except the last, so the last operator would end up
                                // shown overlapping the longer text.
                                if (newTrailingText.Length > 0 && !spansLines)
                                {
                                    bool canPushTrailing = options.TextFitting == TextFittingMode.Adaptive;
                                    if (!canPushTrailing)
                                    {
                                        int opsBoundingBoxWidth = 0;
                                        for (int k = firstOp; k < lastOp; k++)
                                        {
                                            opsBoundingBoxWidth += opWidths[k - firstOp];
                                        }
                                        int helveticaWidthOfReplacement = 0;
                                        for (int k = 0; k < combinedNewText.Length; k++)
                                        {
                                            char c = combinedNewText[k];
                                            helveticaWidthOfReplacement += GetHelveticaWidth(c);
                                        }
                                        canPushTrailing = opsBoundingBoxWidth > 0 && helveticaWidthOfReplacement > opsBoundingBoxWidth;
                                    }

                                    if (canPushTrailing)
                                    {
                                        newOpText = combinedNewText + newTrailingText;
                                        newTrailingText = "";
                                    }
                                }

                                // Gap closing is allowed only when everything now sits in the
                                // first operator on a single line.
                                firstTextOp.GapCloseEligible = newTrailingText.Length == 0 && !spansLines;

                                // Positions from FontDecoder.GetFallbackPositions route the new
                                // text through SplitWithFallbackFont; with no doc or an empty list
                                // the plain in-place rewrite is used.
                                List<int> fallbackEligiblePositions = doc != null ? FontDecoder.GetFallbackPositions(firstFont, newOpText, doc) : null;
                                bool hasTrustedPositions = fallbackEligiblePositions != null && fallbackEligiblePositions.Count > 0;
                                if (fallbackEligiblePositions != null && fallbackEligiblePositions.Count > 0)
                                {
                                    // When fewer positions than characters come back, every
                                    // character position is treated as eligible.
                                    if (fallbackEligiblePositions.Count < newOpText.Length)
                                    {
                                        fallbackEligiblePositions = new List<int>(newOpText.Length);
                                        for (int pos = 0; pos < newOpText.Length; pos++)
                                        {
                                            fallbackEligiblePositions.Add(pos);
                                        }
                                    }

                                    // The first operator's string encoding (hex or literal) is
                                    // read before rewriting and passed to the split.
                                    bool fallbackIsHex = false;
                                    if (firstTextOp.Operands?.Count > 0 && firstTextOp.Operands[firstTextOp.Operands.Count - 1] is PdfStr fallbackPdfStr)
                                    {
                                        fallbackIsHex = fallbackPdfStr.IsHex;
                                    }

                                    string fallbackSplitFontResource = "";
                                    double fallbackSplitFontSize = 12d;
                                    // The font resource name and size come from the nearest
                                    // preceding Tf, searched back to the start of the list; a size
                                    // operand of another type ends the search with 12 while
                                    // keeping any name already read.
                                    for (int k = run.OperatorIndices[firstOp] - 1; k >= 0; k--)
                                    {
                                        if (operators[k].Operator == "Tf")
                                        {
                                            if (operators[k].Operands?.Count >= 2)
                                            {
                                                if (operators[k].Operands[0] is PdfName split)
                                                {
                                                    fallbackSplitFontResource = split.Value;
                                                }

                                                if (operators[k].Operands[1] is PdfReal reals)
                                                {
                                                    fallbackSplitFontSize = reals.Value;
                                                    break;
                                                }

                                                if (!(operators[k].Operands[1] is PdfInt sizeInt))
                                                {
                                                    break;
                                                }

                                                fallbackSplitFontSize = sizeInt.Value;
                                                break;
                                            }
                                        }
                                    }

                                    List<TailShiftTarget> fallbackTailTargets = null;
                                    double fallbackTailShiftPt = 0d;
                                    int fallbackWriteWidth = spanOriginalWidth;
                                    // For an adaptive single-line match, a shift of the following
                                    // same-line text is planned. A shift of more than a quarter
                                    // point is clamped to the room available on the right; no room
                                    // cancels it, and a partial clamp changes the width written
                                    // for the text via PartialPushTarget.
                                    if (options.TextFitting == TextFittingMode.Adaptive && !spansLines && spanOriginalWidth > 0)
                                    {
                                        int fallbackNewWidth = CalculateFallbackTextWidth(newOpText, firstFont);
                                        fallbackTailTargets = TryPlanSameLineTailShift(operators, run, fonts, firstOp, lastOp, spanOriginalWidth, fallbackNewWidth, out fallbackTailShiftPt, out var fallbackTailOverflow);
                                        if (fallbackTailTargets != null && fallbackTailShiftPt > 0.25)
                                        {
                                            double fallbackRight = ComputeAllowedRightExtent(operators, run, fonts, run.OperatorIndices[firstOp], doc, pageNumber, ctmXMemo);
                                            double fallbackClampedPt = ClampTailShiftToRoom(fallbackTailShiftPt, fallbackTailOverflow, fallbackRight, out _);
                                            if (fallbackClampedPt <= 0d)
                                            {
                                                fallbackTailTargets = null;
                                            }
                                            else if (fallbackClampedPt < fallbackTailShiftPt)
                                            {
                                                fallbackWriteWidth = PartialPushTarget(spanOriginalWidth, fallbackNewWidth, fallbackTailShiftPt, fallbackClampedPt);
                                                fallbackTailShiftPt = fallbackClampedPt;
                                            }
                                        }
                                    }

                                    int fittingOpsAdded = 0;
                                    int fallbackNewTextWidth = -1;
                                    // Fitting runs when there is no tail shift or the clamp left
                                    // the text wider than the original span, and only for a
                                    // non-default fitting mode with a measured original width.
                                    if (fallbackTailTargets == null || fallbackWriteWidth > spanOriginalWidth)
                                    {
                                        if (options.TextFitting != default(TextFittingMode) && spanOriginalWidth > 0)
                                        {
                                            HashSet<int> fallbackKnownPositions = new HashSet<int>(fallbackEligiblePositions);
                                            FontDecoder.TryLoadFontProgram(doc, firstFont);
                                            // With every position eligible, the fallback width is
                                            // measured directly; otherwise eligible characters
                                            // count 550 each and the rest use the font program's
                                            // glyph width, the font's default width or 500.
                                            if (fallbackKnownPositions.Count >= newOpText.Length)
                                            {
                                                fallbackNewTextWidth = CalculateFallbackTextWidth(newOpText, firstFont);
                                            }
                                            else
                                            {
                                                fallbackNewTextWidth = 0;
                                                for (int k = 0; k < newOpText.Length; k++)
                                                {
                                                    if (fallbackKnownPositions.Contains(k))
                                                    {
                                                        fallbackNewTextWidth += 550;
                                                        continue;
                                                    }

                                                    if (firstFont?.FontProgram != null)
                                                    {
                                                        fallbackNewTextWidth += (firstFont.FontProgram.TryGetGlyph(newOpText[k], out var _, out var dw)) ? dw : 500;
                                                    }
                                                    else
                                                    {
                                                        fallbackNewTextWidth += ((firstFont is { DefaultWidth: > 0 }) ? firstFont.DefaultWidth : 500);
                                                    }
                                                }
                                            }

                                            // Fitting is applied only when the new text is wider
                                            // than the width it may take. Its inputs are the row's
                                            // x scale times the CTM x scale, the start x in page
                                            // terms (start x times CTM a plus e), the right edge
                                            // narrowed from the page width, and the room before
                                            // the next same-baseline text.
                                            if (fallbackNewTextWidth > fallbackWriteWidth)
                                            {
                                                int fallbackFirstOpIdx = run.OperatorIndices[firstOp];
                                                double fallbackRowSx = TmScaleXAt(operators, fallbackFirstOpIdx);
                                                HasSameBaselineTextAfter(operators, fallbackFirstOpIdx, fonts, firstFont, out _, out double fallbackStartX, 1d, 0d);
                                                bool fallbackHasNeighbour = HasSameBaselineTextAfter(operators, run.OperatorIndices[lastOp], fonts, run.FontAt(lastOp), out double fallbackNextTextX, out _, 1d, 0d);
                                                ComputeCtmXAt(operators, fallbackFirstOpIdx, out var fallbackCmA, out var fallbackCmE, ctmXMemo);
                                                // A CTM x scale outside 0.05..20, or NaN, is
                                                // replaced by identity so the start x cannot be
                                                // pushed to an extreme position.
                                                if (!(fallbackCmA > 0.05) || !(fallbackCmA < 20d))
                                                {
                                                    fallbackCmA = 1d;
                                                    fallbackCmE = 0d;
                                                }

                                                double fallbackTfPageRight = ((doc != null && pageNumber >= 1 && pageNumber <= doc.Pages.Count) ? doc.Pages[pageNumber - 1].Width : 612d);
                                                double fallbackNarrowedRight = TextLineBlock.NarrowedPageWidth(operators, fallbackFirstOpIdx, fallbackTfPageRight);
                                                double fallbackEffectiveLocalX = fallbackStartX * fallbackCmA + fallbackCmE;
                                                fittingOpsAdded = ApplyTextFitting(operators, fallbackFirstOpIdx, options.TextFitting, options, fallbackWriteWidth, fallbackNewTextWidth, fullText.Substring(rawStart, rawLength), newOpText, 0d, 0d, 100d, fallbackSplitFontSize, fallbackEffectiveLocalX, fallbackNarrowedRight, fallbackRowSx * fallbackCmA, firstFont, fallbackSplitFontResource, options.TextFitting != TextFittingMode.Adaptive || fallbackHasNeighbour, RoomToNextText(fallbackNextTextX, fallbackStartX), result, null, pageNumber, fallbackWriteWidth > spanOriginalWidth);
                                            }
                                        }
                                    }

                                    UpdateOperatorText(firstTextOp, newOpText, firstFont, doc, false);
                                    // Fitting can insert operators before the first text operator,
                                    // so its new index is looked up from the old one before
                                    // splitting.
                                    int fallbackSplitStart = ((fittingOpsAdded > 0) ? IndexOfFrom(operators, firstTextOp, run.OperatorIndices[firstOp]) : run.OperatorIndices[firstOp]);
                                    int fallbackSplitAdded = SplitWithFallbackFont(operators, fallbackSplitStart, newOpText, fallbackEligiblePositions, firstFont, fallbackSplitFontResource, fallbackIsHex, fallbackSplitFontSize, doc, result);
                                    int fallbackTotalAdded = fallbackSplitAdded + fittingOpsAdded;
                                    // Operators added by fitting and splitting move every later
                                    // spanned operator; firstOp itself is repointed below instead.
                                    for (int k = firstOp + 1; k < run.OperatorIndices.Count; k++)
                                    {
                                        run.OperatorIndices[k] += fallbackTotalAdded;
                                    }

                                    ShiftSubsequentRuns(textRuns, runIdx, fallbackTotalAdded);
                                    int fallbackStart = fallbackSplitStart;
                                    // The first Tj within the split range becomes the run's first
                                    // operator and carries the full new text as its override; if
                                    // none is found, the split start is used.
                                    for (int k = fallbackSplitStart; k <= fallbackSplitStart + fallbackSplitAdded && k < operators.Count; k++)
                                    {
                                        if (operators[k].Operator == "Tj")
                                        {
                                            fallbackStart = k;
                                            break;
                                        }
                                    }

                                    operators[fallbackStart].DecodedTextOverride = newOpText;
                                    run.OperatorIndices[firstOp] = fallbackStart;
                                    result.FallbackFontPages.Add(pageNumber);
                                    if (fallbackTailTargets != null)
                                    {
                                        ApplyTailShift(fallbackTailTargets, fallbackTailShiftPt);
                                    }

                                    // Without a tail shift and with nothing trailing, a narrower
                                    // new text marks the first Tj in the split range for gap
                                    // closing, using the first line's width as original when the
                                    // match spans lines.
                                    if (options.TextFitting == TextFittingMode.Adaptive && fallbackTailTargets == null && newTrailingText.Length == 0 && spanOriginalWidth > 0)
                                    {
                                        int fallbackGapOrig = ((spansLines) ? firstLineTextWidth : spanOriginalWidth);
                                        int fallbackGapNew = CalculateFallbackTextWidth(newOpText, firstFont);
                                        if (fallbackGapOrig > 0 && fallbackGapNew < fallbackGapOrig)
                                        {
                                            for (int k = fallbackSplitStart; k <= fallbackSplitStart + fallbackSplitAdded && k < operators.Count; k++)
                                            {
                                                if (operators[k].Operator == "Tj")
                                                {
                                                    operators[k].GapCloseOrigWidth = fallbackGapOrig;
                                                    operators[k].GapCloseNewWidth = fallbackGapNew;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The in-place path rewrites the first operator with its own
                                    // font, and in adaptive single-line mode measures the result
                                    // from its last operand; an unmeasurable operand leaves the
                                    // width at -1.
                                    UpdateOperatorText(firstTextOp, newOpText, firstFont, doc, false);
                                    if (options.TextFitting == TextFittingMode.Adaptive && !spansLines && spanOriginalWidth > 0)
                                    {
                                        int newTextWidth = -1;
                                        PdfObj tailDstOperand = firstTextOp.Operands != null && firstTextOp.Operands.Count > 0 ? firstTextOp.Operands[firstTextOp.Operands.Count - 1] : null;
                                        PdfStr tailDstStr = tailDstOperand as PdfStr;
                                        if (tailDstStr != null)
                                        {
                                            // The new text width stays -1 when the operand
                                            // cannot be measured.
                                            newTextWidth = FontDecoder.CalculateTextWidth(firstFont, tailDstStr);
                                        }
                                        else
                                        {
                                            PdfArray tailDstArr = tailDstOperand as PdfArray;
                                            if (tailDstArr != null)
                                            {
                                                newTextWidth = FontDecoder.CalculateTJWidth(firstFont, tailDstArr);
                                            }
                                        }

                                        // The same plan and clamp as the fallback path. When a
                                        // shift is applied, the first operator keeps a width
                                        // target only if the clamp left the text wider than the
                                        // original, marks that target exact, and loses gap-close
                                        // eligibility.
                                        List<TailShiftTarget> tailTargets = TryPlanSameLineTailShift(operators, run, fonts, firstOp, lastOp, spanOriginalWidth, newTextWidth, out double tailShiftPt, out var tailOverflow);
                                        int tailWriteWidth = 0;
                                        if (tailTargets != null && tailShiftPt > 0.25)
                                        {
                                            double tailRight = ComputeAllowedRightExtent(operators, run, fonts, run.OperatorIndices[firstOp], doc, pageNumber, ctmXMemo);
                                            double tailClampedPt = ClampTailShiftToRoom(tailShiftPt, tailOverflow, tailRight, out _);
                                            if (tailClampedPt <= 0d)
                                            {
                                                tailTargets = null;
                                            }
                                            else if (tailClampedPt < tailShiftPt)
                                            {
                                                tailWriteWidth = PartialPushTarget(spanOriginalWidth, newTextWidth, tailShiftPt, tailClampedPt);
                                                tailShiftPt = tailClampedPt;
                                            }
                                        }

                                        if (tailTargets != null)
                                        {
                                            ApplyTailShift(tailTargets, tailShiftPt);
                                            firstTextOp.CrossOpOrigWidth = ((tailWriteWidth > spanOriginalWidth) ? tailWriteWidth : 0);
                                            firstTextOp.CrossOpTargetIsExact = tailWriteWidth > spanOriginalWidth;
                                            firstTextOp.GapCloseEligible = false;
                                        }
                                    }

                                    // The per-operator pass styles the first operator while it
                                    // still carries CrossOpOrigWidth, so the styling pass below
                                    // runs only when it no longer does.
                                    crossLineRewrapHandled = firstTextOp.CrossOpOrigWidth > 0;
                                }

                                // Middle spanned operators are emptied and the last keeps only
                                // what remains of the trailing text, which is empty after merging.
                                for (int k = firstOp + 1; k < lastOp; k++)
                                {
                                    UpdateOperatorText(operators[run.OperatorIndices[k]], "", run.FontAt(k), doc, false);
                                }

                                UpdateOperatorText(operators[run.OperatorIndices[lastOp]], newTrailingText, run.FontAt(lastOp), doc, false);
                                int spanFirstIdx = run.OperatorIndices[firstOp];
                                int spanLastIdx = run.OperatorIndices[lastOp];
                                double[] refTm = null;
                                // The reference matrix is the nearest Tm among the first spanned
                                // operator and up to five before it; operands of other types stay
                                // 0.
                                for (int j = spanFirstIdx; j >= Math.Max(0, spanFirstIdx - 5); j--)
                                {
                                    if (operators[j].Operator == "Tm")
                                    {
                                        if (operators[j].Operands?.Count >= 6)
                                        {
                                            refTm = new double[6];
                                            for (int m = 0; m < 6; m++)
                                            {
                                                if (operators[j].Operands[m] is PdfReal matrixReal)
                                                {
                                                    refTm[m] = matrixReal.Value;
                                                    continue;
                                                }
                                                if (!(operators[j].Operands[m] is PdfInt matrixInt))
                                                {
                                                    continue;
                                                }
                                                refTm[m] = matrixInt.Value;
                                            }
                                            break;
                                        }
                                    }
                                }
                                // With trailing text kept, collapsing stops before the last
                                // positioning operator preceding the last spanned operator, so
                                // that operator still places the trailing text.
                                int collapseEnd = spanLastIdx;
                                if (newTrailingText.Length > 0)
                                {
                                    for (int m = spanLastIdx - 1; m > spanFirstIdx; m--)
                                    {
                                        string opName = operators[m].Operator;
                                        if (opName == "Tm" || opName == "Td" || opName == "TD")
                                        {
                                            collapseEnd = m - 1;
                                            break;
                                        }
                                    }
                                }

                                double pendingShiftX = 0d;
                                bool baselineChanged = false;
                                // Same-baseline moves between the spanned operators are
                                // neutralised so the merged text is not displaced. Td and TD with
                                // |dy| under 0.5 are zeroed and their dx summed; the first
                                // line-changing move takes the pending sum; a same-line Tm is
                                // reset to the reference matrix and its x offset, divided by the
                                // reference a, becomes pending.
                                for (int m = spanFirstIdx + 1; m <= collapseEnd; m++)
                                {
                                    ContentOperator combOp = operators[m];
                                    if (combOp.Operator == "Td" || combOp.Operator == "TD")
                                    {
                                        if (combOp.Operands == null || combOp.Operands.Count < 2)
                                        {
                                            continue;
                                        }

                                        double tdDY = 0d;
                                        if (combOp.Operands[1] is PdfInt tdYInt)
                                        {
                                            tdDY = tdYInt.Value;
                                        }
                                        else if (combOp.Operands[1] is PdfReal tdYReal)
                                        {
                                            tdDY = tdYReal.Value;
                                        }

                                        if (Math.Abs(tdDY) >= 0.5)
                                        {
                                            if (!baselineChanged && pendingShiftX != 0d)
                                            {
                                                double tdX = OperandToDouble(combOp.Operands[0], 0d);
                                                combOp.Operands[0] = new PdfReal(Math.Round(tdX + pendingShiftX, 4));
                                                combOp.Modified = true;
                                                pendingShiftX = 0d;
                                            }

                                            baselineChanged = true;
                                        }
                                        else if (!baselineChanged)
                                        {
                                            double tdShiftAmount = 0d;
                                            if (combOp.Operands[0] is PdfInt tdXInt)
                                            {
                                                tdShiftAmount = tdXInt.Value;
                                            }
                                            else if (combOp.Operands[0] is PdfReal tdXReal)
                                            {
                                                tdShiftAmount = tdXReal.Value;
                                            }

                                            pendingShiftX += tdShiftAmount;
                                            combOp.Operands[0] = new PdfInt(0L);
                                            combOp.Operands[1] = new PdfInt(0L);
                                            combOp.Modified = true;
                                        }
                                    }
                                    else if (combOp.Operator == "Tm" && combOp.Operands != null && combOp.Operands.Count >= 6)
                                    {
                                        double tmE = OperandToDouble(combOp.Operands[4], 0d);
                                        double tmF = OperandToDouble(combOp.Operands[5], 0d);
                                        pendingShiftX = 0d;
                                        if (refTm != null)
                                        {
                                            if (Math.Abs(tmF - refTm[5]) >= 0.5)
                                            {
                                                baselineChanged = true;
                                            }
                                            else if (!baselineChanged)
                                            {
                                                double refA = ((Math.Abs(refTm[0]) > 1E-09d) ? refTm[0] : 1d);
                                                pendingShiftX = (tmE - refTm[4]) / refA;
                                                for (int q = 0; q < 6; q++)
                                                {
                                                    combOp.Operands[q] = new PdfReal(Math.Round(refTm[q], 4));
                                                }
                                                combOp.Modified = true;
                                            }
                                        }
                                    }
                                }
                                // A pending shift is added to the first Td or TD after the
                                // collapsed range, before any Tm or ET, so later text keeps its
                                // position. Example: zeroed moves of 30 and 20 turn a following Td
                                // 25 0 into 75 0.
                                if (pendingShiftX != 0d)
                                {
                                    for (int m = collapseEnd + 1; m < operators.Count; m++)
                                    {
                                        ContentOperator follOp = operators[m];
                                        if (follOp.Operator == "Tm" || follOp.Operator == "ET")
                                        {
                                            break;
                                        }

                                        if ((follOp.Operator == "Td" || follOp.Operator == "TD") && follOp.Operands != null && follOp.Operands.Count >= 2)
                                        {
                                            double tdOriginalX = 0d;
                                            if (follOp.Operands[0] is PdfInt tdXInt2)
                                            {
                                                tdOriginalX = tdXInt2.Value;
                                            }
                                            else if (follOp.Operands[0] is PdfReal tdXReal2)
                                            {
                                                tdOriginalX = tdXReal2.Value;
                                            }

                                            follOp.Operands[0] = new PdfReal(Math.Round(tdOriginalX + pendingShiftX, 4));
                                            follOp.Modified = true;
                                            break;
                                        }
                                    }
                                }
                                // For an adaptive multi-line match with nothing trailing, gap
                                // closing is set per line: the first operator records its
                                // first-line width and new width when the new text is narrower and
                                // no fallback positions were returned, and each later line's first
                                // operator records its width with a new width of 0.
                                if (options.TextFitting == TextFittingMode.Adaptive && spansLines && newTrailingText.Length == 0)
                                {
                                    if (!hasTrustedPositions && firstLineTextWidth > 0)
                                    {
                                        int mergedLastOpTextWidth = -1;
                                        PdfObj mergedLastOperand = firstTextOp.Operands.Count > 0 ? firstTextOp.Operands[firstTextOp.Operands.Count - 1] : null;
                                        PdfStr mergedLastStr = mergedLastOperand as PdfStr;
                                        if (mergedLastStr != null)
                                        {
                                            mergedLastOpTextWidth = FontDecoder.CalculateTextWidth(firstFont, mergedLastStr);
                                        }
                                        else
                                        {
                                            PdfArray mergedLastArr = mergedLastOperand as PdfArray;
                                            if (mergedLastArr != null)
                                            {
                                                mergedLastOpTextWidth = FontDecoder.CalculateTJWidth(firstFont, mergedLastArr);
                                            }
                                        }

                                        if (mergedLastOpTextWidth >= 0 && mergedLastOpTextWidth < firstLineTextWidth)
                                        {
                                            firstTextOp.GapCloseOrigWidth = firstLineTextWidth;
                                            firstTextOp.GapCloseNewWidth = mergedLastOpTextWidth;
                                        }
                                    }

                                    for (int i = 1; i < newLineOpIndices.Count; i++)
                                    {
                                        if (newLineOpWidths[i] > 0)
                                        {
                                            ContentOperator trailOp = operators[run.OperatorIndices[newLineOpIndices[i]]];
                                            trailOp.GapCloseOrigWidth = newLineOpWidths[i];
                                            trailOp.GapCloseNewWidth = 0;
                                        }
                                    }
                                }
                            }

                            // Styling inputs are read around the first spanned operator: size from
                            // a Tf within nine operators back (12 by default), fill colour from
                            // the nearest rg or g in the same text object (black by default), and
                            // x, y and scales from Tm and Td within five operators back, with Td
                            // offsets scaled by the matrix scales.
                            int stylingAnchorIdx = run.OperatorIndices[firstOp];
                            double stylingFontSize = 12d;
                            double stylingScaleX = 1d;
                            double stylingScaleY = 1d;
                            double stylingX = 0d;
                            double stylingY = 0d;
                            double stylingHScale = 100d;
                            double fillR = 0d;
                            double fillG = 0d;
                            double fillB = 0d;
                            int stylingBaseOpIndex = 0;
                            for (int i = stylingAnchorIdx - 1; i >= 0 && i > stylingAnchorIdx - 10; i--)
                            {
                                if (operators[i].Operator == "Tf")
                                {
                                    if (operators[i].Operands?.Count >= 2)
                                    {
                                        if (operators[i].Operands[1] is PdfReal realFs)
                                        {
                                            stylingFontSize = realFs.Value;
                                            break;
                                        }
                                        if (!(operators[i].Operands[1] is PdfInt intFs))
                                        {
                                            break;
                                        }
                                        stylingFontSize = intFs.Value;
                                        break;
                                    }
                                }
                            }
                            for (int i = stylingAnchorIdx - 1; i >= 0; i--)
                            {
                                var fillOp = operators[i];
                                if (fillOp.Operator == "rg" && fillOp.Operands?.Count >= 3)
                                {
                                    fillR = OperandToDouble(fillOp.Operands[0], 0d);
                                    fillG = OperandToDouble(fillOp.Operands[1], 0d);
                                    fillB = OperandToDouble(fillOp.Operands[2], 0d);
                                    break;
                                }
                                else if (fillOp.Operator == "g" && fillOp.Operands?.Count >= 1)
                                {
                                    double grayVal = OperandToDouble(fillOp.Operands[0], 0d);
                                    fillB = grayVal;
                                    fillG = grayVal;
                                    fillR = grayVal;
                                    break;
                                }
                                else if (fillOp.Operator == "BT")
                                {
                                    break;
                                }

                            }
                            for (int i = Math.Max(0, stylingAnchorIdx - 5); i <= stylingAnchorIdx; i++)
                            {
                                ContentOperator matrixOp = operators[i];
                                if (matrixOp.Operator == "Tm")
                                {
                                    if (matrixOp.Operands?.Count >= 6)
                                    {
                                        if (matrixOp.Operands[0] is PdfReal scaleReal)
                                        {
                                            stylingScaleX = scaleReal.Value;
                                        }
                                        else
                                        {
                                            PdfInt scaleInt = matrixOp.Operands[0] as PdfInt;
                                            if (scaleInt != null)
                                            {
                                                stylingScaleX = scaleInt.Value;
                                            }
                                        }

                                        if (matrixOp.Operands[3] is PdfReal yScaleReal)
                                        {
                                            stylingScaleY = yScaleReal.Value;
                                        }
                                        else
                                        {
                                            PdfInt yScaleInt = matrixOp.Operands[3] as PdfInt;
                                            if (yScaleInt != null)
                                            {
                                                stylingScaleY = yScaleInt.Value;
                                            }
                                        }

                                        double posX = 0d;
                                        double posY = 0d;
                                        if (matrixOp.Operands[4] is PdfReal posXReal)
                                        {
                                            posX = posXReal.Value;
                                        }
                                        else
                                        {
                                            PdfInt posXInt = matrixOp.Operands[4] as PdfInt;
                                            if (posXInt != null)
                                            {
                                                posX = posXInt.Value;
                                            }
                                        }

                                        if (matrixOp.Operands[5] is PdfReal posYReal)
                                        {
                                            posY = posYReal.Value;
                                        }
                                        else
                                        {
                                            PdfInt posYInt = matrixOp.Operands[5] as PdfInt;
                                            if (posYInt != null)
                                            {
                                                posY = posYInt.Value;
                                            }
                                        }

                                        stylingX = posX;
                                        stylingY = posY;
                                        continue;
                                    }
                                }

                                if (matrixOp.Operator == "Td")
                                {
                                    if (matrixOp.Operands?.Count >= 2)
                                    {
                                        double tX = 0d;
                                        double tY = 0d;
                                        if (matrixOp.Operands[0] is PdfReal dxReal)
                                        {
                                            tX = dxReal.Value;
                                        }
                                        else
                                        {
                                            PdfInt dxInt = matrixOp.Operands[0] as PdfInt;
                                            if (dxInt != null)
                                            {
                                                tX = dxInt.Value;
                                            }
                                        }

                                        if (matrixOp.Operands[1] is PdfReal dyReal)
                                        {
                                            tY = dyReal.Value;
                                        }
                                        else
                                        {
                                            PdfInt dyInt = matrixOp.Operands[1] as PdfInt;
                                            if (dyInt != null)
                                            {
                                                tY = dyInt.Value;
                                            }
                                        }

                                        stylingX += tX * stylingScaleX;
                                        stylingY += tY * stylingScaleY;
                                    }
                                }
                            }
                            // Styling is skipped when rewrapping handled the match or the in-place
                            // path kept a width target on the first operator.
                            if ((options.ReplacementBold || options.ReplacementTextColor != null || options.ReplacementUnderline || options.ReplacementStrikethrough || options.ReplacementHighlightColor != null) && !crossLineRewrapHandled)
                            {
                                int stylingTotalOpCount = run.OperatorIndices[lastOp] - run.OperatorIndices[firstOp];
                                int styleExtraTextWidth;
                                double styleExtraHScale = stylingHScale;
                                string testReplChars = keptPrefix + replacementText;
                                // The clip branch reuses its fallback width and Tz percentage;
                                // otherwise width comes from the font program's glyphs with
                                // Helvetica widths for missing ones, or entirely from Helvetica
                                // widths.
                                if (clipOpBetween && fallbackSegmentWidth > 0)
                                {
                                    styleExtraTextWidth = fallbackSegmentWidth;
                                    styleExtraHScale = fallbackTzPercent;
                                }
                                else if (firstFont?.FontProgram != null)
                                {
                                    styleExtraTextWidth = 0;
                                    for (int i = 0; i < testReplChars.Length; i++)
                                    {
                                        char c = testReplChars[i];
                                        if (firstFont.FontProgram.TryGetGlyph(c, out var _, out var widthVal))
                                        {
                                            styleExtraTextWidth += widthVal;
                                            continue;
                                        }

                                        styleExtraTextWidth += GetHelveticaWidth(c);
                                    }
                                }
                                else
                                {
                                    styleExtraTextWidth = 0;
                                    for (int i = 0; i < testReplChars.Length; i++)
                                    {
                                        char c = testReplChars[i];
                                        styleExtraTextWidth += GetHelveticaWidth(c);
                                    }
                                }

                                // Operators inside the span move by the count
                                // StylingInsertedBefore reports, while later operators and later
                                // runs move by the count InjectStylingOperators returns.
                                int trueAppendedOperatorsCount = InjectStylingOperators(operators, run.OperatorIndices[firstOp], stylingTotalOpCount, options, fillR, fillG, fillB, stylingX, stylingY, stylingFontSize, stylingScaleX, stylingScaleY, styleExtraHScale, testReplChars.Length, styleExtraTextWidth, stylingBaseOpIndex);
                                int finalPreambleCount = StylingInsertedBefore(options);
                                for (int i = firstOp; i <= lastOp && i < run.OperatorIndices.Count; i++)
                                {
                                    run.OperatorIndices[i] += finalPreambleCount;
                                }

                                for (int i = lastOp + 1; i < run.OperatorIndices.Count; i++)
                                {
                                    run.OperatorIndices[i] += trueAppendedOperatorsCount;
                                }

                                if (trueAppendedOperatorsCount > 0)
                                {
                                    ShiftSubsequentRuns(textRuns, runIdx, trueAppendedOperatorsCount);
                                }
                            }

                            // The recorded original text is taken from fullText before the
                            // rewrite, and the replacement includes any text Map put back around
                            // it.
                            details.Add(new PdfReplacementDetail
                            {
                                PageNumber = pageNumber,
                                OriginalText = fullText.Substring(rawStart, rawLength),
                                ReplacementText = replacementText
                            });
                            result.TotalReplacements++;
                            anyReplaced = true;
                            shouldContinueOuterLoop = true;
                            // The next pass resumes right after the inserted replacement in the
                            // rebuilt text and re-decodes only this match's operators. Example:
                            // replacing "a" with "aa" at 5 resumes at 7, so the new "a"s are not
                            // matched again.
                            searchFromChar = rawStart + replacementText.Length;
                            firstModified = firstOp;
                            lastModified = lastOp;
                            break;
                        }
                    }
                }
            }
            // True when any pair replaced a cross-operator match in any run of this page.
            return anyReplaced;
        }
    }
}
