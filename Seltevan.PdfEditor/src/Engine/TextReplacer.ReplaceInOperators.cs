/*
 * Runs find-and-replace over one page's decoded content stream operators. It walks the operators
 * once, in order, while mirroring the graphics and text state that later rewriting needs: CTM
 * x-scale and x-offset, fill and stroke colors, font, spacing, and the text and line matrices.
 * Each Tj, ', " and TJ string is decoded with the current font and run through the find/replace
 * pairs. When the text changes, the string is either re-encoded in place or split into
 * fallback-font slices, and tail shifting, region fitting, text fitting and styling insertion may
 * then add operators, returning counts that the loop adds to its index. A line-block session and a
 * cross-operator pass run before the loop; gap closing, decoration shifting, decoration hoisting
 * and the session flush run after it on the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Replaces text within decoded content stream operators.
    /// Handles CID/Identity-H encoding and TJ array splitting.
    /// </summary>
    internal partial class TextReplacer
    {
        /// <summary>
        /// Returns true when anything on the page was rewritten, whether by the session, the
        /// cross-operator pass, the per-operator loop or the closing flush. Replacement records go
        /// into details, counters and fallback pages into result, and the operators list is edited
        /// in place. When doc is null, the doc-less overloads of FontDecoder are used for decoding
        /// and encoding.
        /// </summary>
        private static bool ReplaceInOperators(List<ContentOperator> operators,
            Dictionary<string, FontInfo> fonts, List<FindReplacePair> pairsList,
            PdfFindReplaceOptions options, int pageNumber, List<PdfReplacementDetail> details,
            TextReplacerResult result, double pageWidth, double pageHeight, PdfDocument doc = null)
        {
            // Begin may return null. When it returns a session, the session's Pairs replace the
            // caller's list for the rest of the method, so both the cross-operator pass and the
            // per-operator matching use them. The same session object, null or not, is handed to
            // Flush at the end.
            var session = TextLineBlock.Begin(doc, pageNumber, operators, pairsList, options, result);
            if (session != null)
            {
                pairsList = session.Pairs;
            }

            // The cross-operator pass runs before any state tracking, and its result seeds
            // pageModified. Operators it touches can carry Modified or CrossOpOrigWidth, which the
            // loop reads below to skip re-matching or to finish a pending fit.
            bool modified = CrossOperatorReplace(operators, fonts, pairsList, options, pageNumber, details, result, doc);

            FontInfo currentFont = null;
            string currentFontName = null;
            bool pageModified = modified;
            bool fallbackFontUsedOnPage = false;
            // State starts at PDF defaults: 100 percent horizontal scale, zero spacing and
            // leading, identity matrices, black fill and stroke, render mode 0. The font size of
            // 12 is used until the first Tf sets one.
            double currentHorizontalScaling = 100.0;
            double currentLeading = 0;
            double currentCharSpacing = 0;
            double currentWordSpacing = 0;
            double currentFontSize = 12;
            double currentTextMatrixA = 1.0;
            double currentFillColorR = 0;
            double currentFillColorG = 0;
            double currentFillColorB = 0;
            double currentStrokeColorR = 0;
            double currentStrokeColorG = 0;
            double currentStrokeColorB = 0;
            // textMatrixE is the text origin's x after the tracked CTM is applied, and it feeds
            // the width and room checks. lineMatrixE and lineMatrixF stay in pre-CTM coordinates
            // and are passed to the styling helpers.
            double textMatrixE = 0;
            double lineMatrixE = 0;
            double lineMatrixF = 0;
            double currentTextMatrixD = 1.0;
            // Only the CTM's x-scale (a) and x-translation (e) are tracked. Rotation, skew and
            // vertical terms of cm are not folded in.
            double currentCTM_a = 1.0;
            int currentTextRenderingMode = 0;
            double currentCTM_e = 0;
            // Each q pushes a snapshot of the tracked state and each Q pops one, so nested
            // save/restore pairs restore colors, font and text state as the content stream
            // expects.
            var gsStack = new Stack<GraphicsStateSnapshot>();

            // pageWidth is reassigned whenever a match narrows it. contentPageWidth keeps the
            // caller's value so each narrowing starts from the full page width and not from an
            // earlier narrowed one.
            double contentPageWidth = pageWidth;
            TextFittingMode textFittingMode = options.TextFitting;
            // True when any bold, underline, strikethrough, text color or highlight option is set.
            // It decides whether styled ranges are computed, and whether a match that leaves the
            // text unchanged still gets split and styled.
            bool needsDecorationPass = options.ReplacementBold || options.ReplacementUnderline
                || options.ReplacementStrikethrough
                || options.ReplacementTextColor != null || options.ReplacementHighlightColor != null;

            // operators.Count is read on every pass because helpers insert operators during the
            // loop. Each branch ends with continue or adds the helper counts to i, so the next
            // iteration lands after the operators just produced.
            for (int i = 0; i < operators.Count; i++)
            {
                var op = operators[i];

                // Track CTM 'cm' operator
                if (op.Operator == "cm" && op.Operands.Count >= 6)
                {
                    // Non-numeric operands leave a at 1 and e at 0, so a malformed cm changes
                    // nothing.
                    double a = 1, e = 0;
                    if (op.Operands[0] is PdfInt pa) a = pa.Value; else if (op.Operands[0] is PdfReal pra) a = pra.Value;
                    
                    if (op.Operands[4] is PdfInt pe) e = pe.Value; else if (op.Operands[4] is PdfReal pre) e = pre.Value;
                    // Keep only the horizontal scale; translation is folded into currentCTM_e.
                    currentCTM_e = currentCTM_a * e + currentCTM_e;
                    currentCTM_a *= a;
                    continue;
                }
                // The snapshot holds CTM a and e, fill and stroke RGB, Tr, Tz, Tc, Tw, the font
                // object with its resource name, and the font size. The text matrix, line matrix
                // and leading are not in it.
                if (op.Operator == "q")
                {
                    gsStack.Push(new GraphicsStateSnapshot
                    {
                        CtmScaleX = currentCTM_a, CtmTranslateX = currentCTM_e,
                        FillR = currentFillColorR, FillG = currentFillColorG, FillB = currentFillColorB,
                        StrokeR = currentStrokeColorR, StrokeG = currentStrokeColorG, StrokeB = currentStrokeColorB,
                        Tr = currentTextRenderingMode,
                        Tz = currentHorizontalScaling,
                        Tc = currentCharSpacing,
                        Tw = currentWordSpacing,
                        Font = currentFont, FontName = currentFontName, FontSize = currentFontSize
                    });
                    continue;
                }
                if (op.Operator == "Q")
                {
                    // A Q with no matching q leaves the tracked state as it is, instead of
                    // throwing on an empty stack.
                    if (gsStack.Count > 0)
                    {
                        var snap = gsStack.Pop();
                        currentCTM_a = snap.CtmScaleX;
                        currentCTM_e = snap.CtmTranslateX;
                        currentFillColorR = snap.FillR; currentFillColorG = snap.FillG; currentFillColorB = snap.FillB;
                        currentStrokeColorR = snap.StrokeR; currentStrokeColorG = snap.StrokeG; currentStrokeColorB = snap.StrokeB;
                        currentTextRenderingMode = snap.Tr;
                        currentHorizontalScaling = snap.Tz;
                        currentCharSpacing = snap.Tc;
                        currentWordSpacing = snap.Tw;
                        currentFont = snap.Font; currentFontName = snap.FontName; currentFontSize = snap.FontSize;
                    }
                    continue;
                }

                // Track font changes
                if (op.Operator == "Tf" && op.Operands.Count >= 1)
                {
                    // TryGetValue sets currentFont to null when the name is not in the fonts
                    // dictionary. Later decoding, encoding and width calls then receive a null
                    // font while currentFontName still holds the name.
                    if (op.Operands[0] is PdfName fn)
                    {
                        currentFontName = fn.Value;
                        fonts.TryGetValue(fn.Value, out currentFont);
                    }
                    if (op.Operands.Count >= 2)
                    {
                        // A non-numeric size operand keeps the previous font size.
                        if (op.Operands[1] is PdfInt fs) currentFontSize = fs.Value;
                        else if (op.Operands[1] is PdfReal fr) currentFontSize = fr.Value;
                    }
                    continue;
                }

                // Track text state operators
                if (op.Operator == "Tz" && op.Operands.Count >= 1)
                {
                    // Tz is kept as a percentage; the fitting math divides it by 100, so 100 means
                    // no scaling.
                    if (op.Operands[0] is PdfInt tz) currentHorizontalScaling = tz.Value;
                    else if (op.Operands[0] is PdfReal tzr) currentHorizontalScaling = tzr.Value;
                    continue;
                }
                if (op.Operator == "Tc" && op.Operands.Count >= 1)
                {
                    if (op.Operands[0] is PdfInt tc) currentCharSpacing = tc.Value;
                    else if (op.Operands[0] is PdfReal tcr) currentCharSpacing = tcr.Value;
                    continue;
                }
                if (op.Operator == "Tw" && op.Operands.Count >= 1)
                {
                    if (op.Operands[0] is PdfInt tw) currentWordSpacing = tw.Value;
                    else if (op.Operands[0] is PdfReal twr) currentWordSpacing = twr.Value;
                    continue;
                }
                if (op.Operator == "Tr" && op.Operands.Count >= 1)
                {
                    // The render mode is truncated to an int, so a real operand such as 2.0
                    // becomes 2.
                    if (op.Operands[0] is PdfInt tr) currentTextRenderingMode = (int)tr.Value;
                    else if (op.Operands[0] is PdfReal trr) currentTextRenderingMode = (int)trr.Value;
                    continue;
                }
                if (op.Operator == "rg" && op.Operands.Count >= 3)
                {
                    // Each component is updated only when its operand is numeric; otherwise the
                    // previous component stays.
                    if (op.Operands[0] is PdfInt rr) currentFillColorR = rr.Value; else if (op.Operands[0] is PdfReal rrr) currentFillColorR = rrr.Value;
                    if (op.Operands[1] is PdfInt rg) currentFillColorG = rg.Value; else if (op.Operands[1] is PdfReal rgr) currentFillColorG = rgr.Value;
                    if (op.Operands[2] is PdfInt rb) currentFillColorB = rb.Value; else if (op.Operands[2] is PdfReal rbr) currentFillColorB = rbr.Value;
                    continue;
                }
                if (op.Operator == "g" && op.Operands.Count >= 1)
                {
                    // Gray fill sets all three RGB components to the same value, and a non-numeric
                    // operand gives black (0).
                    double v = 0;
                    if (op.Operands[0] is PdfInt g) v = g.Value; else if (op.Operands[0] is PdfReal gr) v = gr.Value;
                    currentFillColorR = v; currentFillColorG = v; currentFillColorB = v;
                    continue;
                }
                if (op.Operator == "RG" && op.Operands.Count >= 3)
                {
                    // OperandToDouble receives the current component as its fallback, so
                    // non-numeric stroke operands keep the previous stroke color, as rg does for
                    // fill.
                    currentStrokeColorR = OperandToDouble(op.Operands[0], currentStrokeColorR);
                    currentStrokeColorG = OperandToDouble(op.Operands[1], currentStrokeColorG);
                    currentStrokeColorB = OperandToDouble(op.Operands[2], currentStrokeColorB);
                    continue;
                }
                if (op.Operator == "G" && op.Operands.Count >= 1)
                {
                    // The fallback here is 0, so a non-numeric gray stroke operand gives black.
                    double g = OperandToDouble(op.Operands[0], 0);
                    currentStrokeColorR = g; currentStrokeColorG = g; currentStrokeColorB = g;
                    continue;
                }

                // Track Tm (Text Matrix)
                if (op.Operator == "Tm" && op.Operands.Count >= 6)
                {
                    // A zero a or d in Tm is replaced by 1.0, so the later Td, T* and scale
                    // products never collapse to zero.
                    if (op.Operands[0] is PdfInt tma) currentTextMatrixA = tma.Value; else if (op.Operands[0] is PdfReal tmra) currentTextMatrixA = tmra.Value;
                    if (currentTextMatrixA == 0) currentTextMatrixA = 1.0;
                    if (op.Operands[3] is PdfInt tmd) currentTextMatrixD = tmd.Value; else if (op.Operands[3] is PdfReal tmrd) currentTextMatrixD = tmrd.Value;
                    if (currentTextMatrixD == 0) currentTextMatrixD = 1.0;
                    
                    double tmE = 0;
                    if (op.Operands[4] is PdfInt tme) tmE = tme.Value; else if (op.Operands[4] is PdfReal tmre) tmE = tmre.Value;
                    // Tm replaces the text origin outright and maps it through the tracked CTM.
                    // Example: with CTM a=1, e=50 and "2 0 0 2 100 700 Tm", textMatrixE becomes
                    // 100*1+50 = 150, lineMatrixE becomes 100 and lineMatrixF becomes 700.
                    textMatrixE = tmE * currentCTM_a + currentCTM_e;
                    lineMatrixE = tmE;

                    double tmF = 0;
                    if (op.Operands[5] is PdfInt tmf) tmF = tmf.Value; else if (op.Operands[5] is PdfReal tmrf) tmF = tmrf.Value;
                    lineMatrixF = tmF;
                    continue;
                }

                // Track Td / TD (Move Text Position)
                if (op.Operator == "Td" || op.Operator == "TD")
                {
                    // A Td or TD with fewer than two operands is consumed without moving the
                    // position.
                    if (op.Operands.Count >= 2)
                    {
                        double tx = 0;
                        if (op.Operands[0] is PdfInt tdx) tx = tdx.Value; else if (op.Operands[0] is PdfReal tdrx) tx = tdrx.Value;
                        
                        double ty = 0;
                        if (op.Operands[1] is PdfInt tdy) ty = tdy.Value; else if (op.Operands[1] is PdfReal tdry) ty = tdry.Value;
                        
                        // The offset is scaled by the text matrix, and for textMatrixE also by the
                        // CTM. Continuing the Tm example (a=2, CTM a=1), "10 0 Td" adds 20 to
                        // both: textMatrixE goes from 150 to 170 and lineMatrixE from 100 to 120.
                        textMatrixE += tx * currentTextMatrixA * currentCTM_a;
                        lineMatrixE += tx * currentTextMatrixA;
                        lineMatrixF += ty * currentTextMatrixD;
                        if (op.Operator == "TD")
                        {
                            // TD also sets leading to the negated y offset. For example, "0 -14
                            // TD" gives a leading of 14, which a later T*, ' or " uses.
                            currentLeading = -ty;
                        }
                    }
                    continue;
                }

                // Track TL (Set Leading)
                if (op.Operator == "TL" && op.Operands.Count >= 1)
                {
                    currentLeading = OperandToDouble(op.Operands[0], currentLeading);
                    continue;
                }

                // Track T* (Move to Next Line)
                if (op.Operator == "T*")
                {
                    // T* moves only the line's y down by leading times d. The x values are left
                    // unchanged.
                    lineMatrixF -= currentLeading * currentTextMatrixD;
                    continue;
                }

                // Track BT (Begin Text Object)
                if (op.Operator == "BT")
                {
                    // BT resets only the text and line matrices. Font, size, spacing, scaling,
                    // colors and the CTM carry over from before the text object, as PDF text state
                    // does.
                    textMatrixE = 0;
                    currentTextMatrixA = 1.0;
                    lineMatrixE = 0;
                    lineMatrixF = 0;
                    currentTextMatrixD = 1.0;
                    continue;
                }

                // Tj, ' and " each show a single string. ' and " also move to the next line first,
                // which the following step mirrors.
                if (op.Operator == "Tj" || op.Operator == "'" || op.Operator == "\"")
                {
                    if (op.Operands.Count == 0) continue;
                    // The y position drops by the current leading before the string is examined,
                    // so styling inserted for this string uses the new line's y.
                    if (op.Operator != "Tj") lineMatrixF -= currentLeading * currentTextMatrixD;

                    PdfStr tjStr = null;
                    int tjIdx = -1;
                    // The string is taken from the last operand; for ", the two spacing operands
                    // come first, so at least three operands are required. When the last operand
                    // is not a PdfStr, tjStr stays null and the operator is skipped.
                    if (op.Operator == "Tj" && op.Operands.Count >= 1) { tjStr = op.Operands[op.Operands.Count - 1] as PdfStr; tjIdx = op.Operands.Count - 1; }
                    else if (op.Operator == "'" && op.Operands.Count >= 1) { tjStr = op.Operands[op.Operands.Count - 1] as PdfStr; tjIdx = op.Operands.Count - 1; }
                    else if (op.Operator == "\"" && op.Operands.Count >= 3) { tjStr = op.Operands[op.Operands.Count - 1] as PdfStr; tjIdx = op.Operands.Count - 1; }

                    if (tjStr != null)
                    {
                        // rawText keeps the decoded original for comparisons and detail records.
                        // text receives each successive replacement.
                        string rawText = doc != null ? FontDecoder.Decode(currentFont, tjStr, doc) : FontDecoder.Decode(currentFont, tjStr);
                        string text = rawText;

                        bool thisMatched = false;
                        var styledRanges = new List<(int, int)>();

                        // Operators already rewritten, here or by the cross-operator pass, are not
                        // matched again, which keeps a replacement from being applied twice to its
                        // own output.
                        if (!op.Modified)
                        {
                            // Pairs are applied in order to the text as changed by earlier pairs.
                            // Example: with pairs A→B and B→C on "A", the first pair gives "B" and
                            // the second matches that "B" and gives "C". Two details are recorded,
                            // both with OriginalText "A".
                            foreach (var pair in pairsList)
                            {
                                if (ContainsMatch(text, pair.Search, options.CaseSensitive, options.WholeWordOnly,
                                    pair.IsRegex || options.UseRegex, options.MatchEquivalentCharacters))
                                {
                                    thisMatched = true;
                                    // The narrowed width is kept in pageWidth for later operators,
                                    // until the next match recomputes it from contentPageWidth.
                                    pageWidth = TextLineBlock.NarrowedPageWidth(operators, i, contentPageWidth);
                                    string newText = ApplyReplacement(text, pair.Search, pair.Replace,
                                        options.CaseSensitive, options.WholeWordOnly,
                                        pair.IsRegex || options.UseRegex, styledRanges, options.MatchEquivalentCharacters);
                                    // styledRanges is handed to ApplyReplacement for each pair. It
                                    // is normalized against the final text length further down,
                                    // when styling is needed.
                                    details.Add(new PdfReplacementDetail
                                    {
                                        PageNumber = pageNumber,
                                        OriginalText = rawText,
                                        ReplacementText = newText
                                    });
                                    text = newText;
                                    // The counter rises once per matching pair, not once per
                                    // occurrence inside the string.
                                    result.TotalReplacements++;
                                }
                            }
                        }

                        // Only a real change of text reaches rewriting. A match whose replacement
                        // equals the original falls through to the style-only branch below.
                        if (text != rawText)
                        {
                            pageModified = true;
                            bool solidHandled = false;

                            // Combined x-scale of text matrix and CTM, used by the width math and
                            // passed to the fitting helpers.
                            var textMatrixA = currentTextMatrixA * currentCTM_a;

                            if (textFittingMode == TextFittingMode.Adaptive || textFittingMode == TextFittingMode.FitToPage)
                            {
                                // Targeted splitting is tried only when the text grew, the page
                                // width is known, and the original string has at least 20
                                // characters.
                                if (text.Length > rawText.Length && pageWidth > 0 && rawText.Length >= 20)
                                {
                                    var (matchStart, remainderLength) = FindReplacementBoundaries(rawText, text);
                                    // matchStart and remainderLength are the unchanged prefix and
                                    // suffix lengths. When both are zero the whole string changed,
                                    // so no split is attempted and the string goes on to the paths
                                    // below.
                                    if (matchStart > 0 || remainderLength > 0)
                                    {
                                        // The horizontal scale in effect is Tz/100 times the
                                        // combined matrix x-scale. A zero matrix scale is treated
                                        // as 1, and a non-positive result falls back to 1.
                                        double hScale = currentHorizontalScaling / 100.0 * (textMatrixA == 0 ? 1.0 : textMatrixA);
                                        if (hScale <= 0) hScale = 1.0;

                                        // Room from the text origin to a 36-unit right margin.
                                        // Example: pageWidth 612 and textMatrixE 72 give 612-36-72
                                        // = 504.
                                        double gapWidth = pageWidth - 36 - textMatrixE;
                                        int tjWidth = FontDecoder.CalculateTextWidth(currentFont, tjStr);
                                        // Average glyph advance in thousandths of the font size,
                                        // taken from the original string. Example: a width of
                                        // 11000 over 22 characters gives 500. When the width is
                                        // zero, 500 is assumed.
                                        double thousandthSize = tjWidth > 0 && rawText.Length > 0 ? (double)tjWidth / rawText.Length : 500.0;

                                        // changedLength counts characters of the new text between
                                        // the kept prefix and suffix, so it is the length of the
                                        // replacement part.
                                        int changedLength = text.Length - matchStart - remainderLength;

                                        double prefixWidth = matchStart * thousandthSize / 1000.0 * currentFontSize * hScale;
                                        double suffixWidth = remainderLength * thousandthSize / 1000.0 * currentFontSize * hScale;
                                        double changedWidth = changedLength * thousandthSize / 1000.0 * currentFontSize * hScale;

                                        // Only the changed part is assumed to compress, and never
                                        // below 50 percent. Example: MinHorizontalScale 30 is
                                        // raised to 50, so a changed width of 40 counts as 20,
                                        // while the prefix and suffix keep their full widths.
                                        double reducedChangedWidth = changedWidth * Math.Max(options.MinHorizontalScale, 50) / 100.0;

                                        // Example at size 10, hScale 1 and advance 500: a
                                        // 4-character prefix is 4*500/1000*10 = 20 wide. When
                                        // prefix plus compressed change plus suffix fits inside
                                        // gapWidth, the string is split and fitted in targeted
                                        // segments.
                                        if (prefixWidth + (reducedChangedWidth + suffixWidth) <= gapWidth)
                                        {
                                            // The final flag is true for every mode except
                                            // Adaptive. In Adaptive it is true only when
                                            // HasSameBaselineTextAfter finds later text on the
                                            // same baseline; the fitting calls below use the same
                                            // rule.
                                            int skip = SplitTjWithTargetedFitting(operators, i, tjStr, rawText, text,
                                                matchStart, remainderLength, currentFont, tjStr.IsHex,
                                                textFittingMode, options, currentCharSpacing, currentWordSpacing, currentHorizontalScaling,
                                                currentFontSize, textMatrixE, pageWidth, textMatrixA, currentFontName,
                                                textFittingMode != TextFittingMode.Adaptive || HasSameBaselineTextAfter(operators, i, fonts, currentFont));
                                            // i advances by the count SplitTjWithTargetedFitting
                                            // returns, and solidHandled keeps the fallback and
                                            // encode paths below from running on this string.
                                            i += skip;
                                            solidHandled = true;
                                        }
                                    }
                                }
                            }

                            // What decides between the two paths is whether any fallback position
                            // exists. With one, the string is split into fallback-font slices;
                            // with none, it is re-encoded in the current font.
                            if (!solidHandled)
                            {
                            // Without a document no font positions are looked up, so the block
                            // seed alone decides.
                            var fallbackPositions = doc != null ? FontDecoder.GetFallbackPositions(currentFont, text, doc) : null;
                            if (fallbackPositions == null || fallbackPositions.Count == 0)
                                fallbackPositions = TextLineBlock.BlockFallbackSeed(text);
                            if (fallbackPositions != null && fallbackPositions.Count > 0)
                            {
                                // Any list shorter than the text is replaced by every index from 0
                                // to text.Length-1. A partial position list therefore sends the
                                // whole string to the fallback font.
                                if (fallbackPositions.Count < text.Length)
                                {
                                    fallbackPositions = new List<int>(text.Length);
                                    for (int pos = 0; pos < text.Length; pos++) fallbackPositions.Add(pos);
                                }

                                // originalTjWidth is in thousandths of text space. injectedWidth
                                // starts equal to it and is lowered below only after a partial
                                // tail push, giving the fitter a smaller starting width.
                                int originalTjWidth = FontDecoder.CalculateTextWidth(currentFont, tjStr);
                                int fitExtra = 0;
                                int fallbackWidth = -1;
                                bool tailFullyPushed = false;
                                int injectedWidth = originalTjWidth;

                                // In Adaptive mode, a growing string first tries to push the text
                                // that follows it on the same line rightward, before any
                                // compression is considered.
                                if (textFittingMode == TextFittingMode.Adaptive && originalTjWidth > 0)
                                {
                                    int preWidth = CalculateFallbackTextWidth(text, currentFont);
                                    if (preWidth > originalTjWidth)
                                    {
                                        var prePlan = TryPlanSameLineTailShiftAt(operators, fonts, currentFont, i, i,
                                            originalTjWidth, preWidth, out double preRightGap, out double preTailRoom, out _, true);
                                        if (prePlan != null)
                                        {
                                            // The shift is clamped to the room
                                            // ComputeAllowedRightExtent reports, measured against
                                            // the tracked CTM x-scale and offset.
                                            double preAllowed = ComputeAllowedRightExtent(operators, null, fonts, i, doc, pageNumber, null, currentCTM_a, currentCTM_e);
                                            double preFinal = ClampTailShiftToRoom(preRightGap, preTailRoom, preAllowed, out double preReq);
                                            // A full push needs no fitting at all. A partial push
                                            // is applied now, and injectedWidth becomes the width
                                            // PartialPushTarget computes, so the fitter only has
                                            // to absorb the rest.
                                            if (preFinal >= preRightGap)
                                            {
                                                tailFullyPushed = true;
                                                ApplyTailShift(prePlan, preRightGap);
                                            }
                                            else if (preFinal > 0)
                                            {
                                                ApplyTailShift(prePlan, preFinal);
                                                injectedWidth = PartialPushTarget(originalTjWidth, preWidth, preRightGap, preFinal);
                                            }
                                        }
                                    }
                                }

                                // Fitting is skipped after a full push, when fitting is off, or
                                // when the original width is unknown (zero).
                                if (!tailFullyPushed && textFittingMode != TextFittingMode.None && originalTjWidth > 0)
                                {
                                    fallbackWidth = 0;
                                    HashSet<int> fallbackSet = new HashSet<int>(fallbackPositions);
                                    // After the widening above the list has at least text.Length
                                    // entries, so the set falls short only when entries repeat.
                                    // Then positions are summed one by one.
                                    if (fallbackSet.Count >= text.Length)
                                        fallbackWidth = CalculateFallbackTextWidth(text, currentFont);
                                    else
                                    {
                                        for (int pos = 0; pos < text.Length; pos++)
                                        {
                                            // Fallback positions count 550 each; other characters
                                            // use the font program's glyph width or 500 when the
                                            // glyph is missing. Without a font program they use
                                            // the font's DefaultWidth when positive, else 500.
                                            if (fallbackSet.Contains(pos)) fallbackWidth += 550;
                                            else if (currentFont?.FontProgram != null)
                                            {
                                                if (currentFont.FontProgram.TryGetGlyph(text[pos], out int _, out int glyphWidth))
                                                    fallbackWidth += glyphWidth;
                                                else fallbackWidth += 500;
                                            }
                                            else fallbackWidth += currentFont?.DefaultWidth > 0 ? currentFont.DefaultWidth : 500;
                                        }
                                    }

                                    // Fitting runs only when the fallback text is wider than the
                                    // width it must fit into.
                                    if (fallbackWidth > injectedWidth)
                                {
                                        // The final flag is true only after a partial push has
                                        // raised injectedWidth above the original width.
                                        fitExtra = ApplyTextFitting(operators, i, textFittingMode, options,
                                            injectedWidth, fallbackWidth, rawText, text,
                                            currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                            textMatrixE, pageWidth, textMatrixA, currentFont, currentFontName,
                                            textFittingMode != TextFittingMode.Adaptive || HasSameBaselineTextAfter(operators, i, fonts, currentFont), 0, result, details, pageNumber,
                                            (injectedWidth > originalTjWidth));
                                    }
                                }

                                // Splits/style-injects operate on the STABLE op index.
                                int opIdx = fitExtra > 0 ? IndexOfFrom(operators, op, i) : i;
                                // The split runs at opIdx, which is re-resolved when fitting
                                // inserted operators, so it acts on this operator and not on
                                // whatever now sits at i. sliceExtra is the count returned for the
                                // slices.
                                int sliceExtra = SplitWithFallbackFont(operators, opIdx, text, fallbackPositions,
                                    currentFont, currentFontName, tjStr.IsHex, currentFontSize, doc, result);

                                // The width change is recorded on the first text operator of the
                                // slice group and the group end is marked on the last one.
                                // Example: original 4000 and new 4600 record a delta of 600 with
                                // original 4000. ShiftFlowedDecorations later receives the marked
                                // list.
                                int flowNewWidth = CalculateFallbackTextWidth(text, currentFont);
                                if (originalTjWidth > 0 && flowNewWidth >= 0 && flowNewWidth != originalTjWidth)
                                {
                                    int firstText = -1, lastText = -1;
                                    // The scan covers opIdx through opIdx+sliceExtra, clamped to
                                    // the list end, which is the range SplitWithFallbackFont
                                    // reported.
                                    for (int k = opIdx; k <= opIdx + sliceExtra && k < operators.Count; k++)
                                    {
                                        if (IsTextOperator(operators[k].Operator)) { if (firstText < 0) firstText = k; lastText = k; }
                                    }
                                    if (firstText >= 0)
                                    {
                                        operators[firstText].FlowWidthDeltaUnits = flowNewWidth - originalTjWidth;
                                        operators[firstText].FlowOrigWidthUnits = originalTjWidth;
                                        operators[lastText].FlowGroupEnd = true;
                                    }
                                }

                                // Adaptive: register the shrink on the first Tj of the slice.
                                if (textFittingMode == TextFittingMode.Adaptive && originalTjWidth > 0)
                                {
                                    // Only a narrower result is recorded, and only on the first Tj
                                    // in the slice range. The loop breaks there, so later slices
                                    // carry no shrink record.
                                    int shrinkNewWidth = CalculateFallbackTextWidth(text, currentFont);
                                    if (shrinkNewWidth < originalTjWidth)
                                    {
                                        for (int k = opIdx; k <= opIdx + sliceExtra && k < operators.Count; k++)
                                        {
                                            if (operators[k].Operator == "Tj")
                                            {
                                                operators[k].GapCloseOrigWidth = originalTjWidth;
                                                operators[k].GapCloseNewWidth = shrinkNewWidth;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // -1 means no styling count yet. It stays negative when the
                                // fallback-run styler is not called or itself returns a negative
                                // count, and the next step keys on that.
                                int extraOps = -1;

                                List<(int, int)> normalizedFbRanges;
                                if (!needsDecorationPass)
                                {
                                    normalizedFbRanges = null;
                                }
                                else
                                {
                                    // When NormalizeStyledRanges gives null, the changed positions
                                    // are computed by comparing the original and new text.
                                    normalizedFbRanges = NormalizeStyledRanges(styledRanges, text.Length) ?? ComputeChangedStylePositions(rawText, text);
                                }
                                int fallbackNewWidth = CalculateFallbackTextWidth(text, currentFont);
                                // Ratio of the width the styling should span to the fallback
                                // text's natural width. It is 1.0 when that width is zero, to
                                // avoid dividing by zero.
                                double fallbackMatchWidthRatio = fallbackNewWidth > 0 ? (double)StyledWidthMetric(textFittingMode, fitExtra, fallbackNewWidth, injectedWidth) / fallbackNewWidth : 1.0;
                                if (normalizedFbRanges != null)
                                {
                                    extraOps = StyleFallbackRun(operators, opIdx, sliceExtra, text, normalizedFbRanges,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, currentTextRenderingMode,
                                        currentStrokeColorR, currentStrokeColorG, currentStrokeColorB, fallbackMatchWidthRatio);
                                }
                                // With no decoration options normalizedFbRanges is null, so this
                                // whole-slice injection is the path taken then.
                                if (extraOps < 0)
                                {
                                    HashSet<int> fallbackSet = new HashSet<int>(fallbackPositions);
                                    int glyphFallbackWidth = 0;
                                    // The width used for styling sums per-character advances.
                                    // Fallback positions use Helvetica widths, and other
                                    // characters try the font's simple-code width table, then its
                                    // font program, then Helvetica.
                                    for (int ci = 0; ci < text.Length; ci++)
                                    {
                                        char c = text[ci];
                                        if (fallbackSet.Contains(ci))
                                        {
                                            glyphFallbackWidth += GetHelveticaWidth(c);
                                        }
                                        else
                                        {
                                            int gw = 0;
                                            if (currentFont?.GlyphWidths != null && currentFont.TryEncodeSimpleChar(c, out byte code))
                                                currentFont.GlyphWidths.TryGetValue(code, out gw);
                                            // A width of zero is treated as not found, so both a
                                            // missing table entry and a genuine zero width fall
                                            // through to the next source.
                                            if (gw == 0) { if (currentFont?.FontProgram != null) { currentFont.FontProgram.TryGetGlyph(c, out _, out gw); } }
                                            if (gw == 0) gw = GetHelveticaWidth(c);
                                            glyphFallbackWidth += gw;
                                        }
                                    }
                                    // The styled width passed here comes from StyledWidthMetric
                                    // over the fit count, the computed glyph width and
                                    // injectedWidth.
                                    extraOps = InjectStylingOperators(operators, opIdx, sliceExtra,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, text.Length, StyledWidthMetric(textFittingMode, fitExtra, glyphFallbackWidth, injectedWidth), currentTextRenderingMode);
                                }
                                // All three counts are added so the loop steps over the slices,
                                // the fitting operators and the styling operators together.
                                i += sliceExtra + fitExtra + extraOps;
                                // Recorded once per page after the loop, which puts this page
                                // number in result.FallbackFontPages.
                                fallbackFontUsedOnPage = true;
                            }
                            else
                            {
                                // The string is re-encoded in the current font and written back
                                // into the same operand slot, so the operator's other operands
                                // (the spacing values of ") stay as they were.
                                int originalWidth = FontDecoder.CalculateTextWidth(currentFont, tjStr);
                                PdfStr encodedStr = doc != null
                                    ? FontDecoder.Encode(currentFont, text, tjStr.IsHex, doc)
                                    : FontDecoder.Encode(currentFont, text, tjStr.IsHex);
                                op.Operands[tjIdx] = encodedStr;
                                // Marked so that neither this loop nor any later visit matches the
                                // rewritten string again.
                                op.Modified = true;
                                int newWidth = FontDecoder.CalculateTextWidth(currentFont, encodedStr);
                                // Always record the exact per-string width delta so symbol-only stylings can be preserved.
                                if (originalWidth > 0 && newWidth >= 0 && newWidth != originalWidth)
                                {
                                    // Example: original 5200 and new 4800 record -400 with
                                    // original 5200. The group end is on this operator itself,
                                    // since no split happened.
                                    op.FlowWidthDeltaUnits = newWidth - originalWidth;
                                    op.FlowOrigWidthUnits = originalWidth;
                                    op.FlowGroupEnd = true;
                                }
                                bool tailFullyPushed = false;
                                List<TailShiftTarget> partialPlan = null;
                                double partialFinal = 0;
                                int injectedWidth = originalWidth;
                                // Same tail-push attempt as the fallback path, but a partial push
                                // is only planned here, not applied yet.
                                if (textFittingMode == TextFittingMode.Adaptive && originalWidth > 0
                                    && newWidth > originalWidth)
                                {
                                    var tailPlan = TryPlanSameLineTailShiftAt(operators, fonts, currentFont, i, i,
                                        originalWidth, newWidth, out double tailShift, out double lineEnd, out _, true);
                                    if (tailPlan != null)
                                    {
                                        double allowed = ComputeAllowedRightExtent(operators, null, fonts, i, doc, pageNumber, null, currentCTM_a, currentCTM_e);
                                        double clampedShift = ClampTailShiftToRoom(tailShift, lineEnd, allowed, out _);
                                        // A full push is applied immediately. A partial push's
                                        // plan and amount are kept, so they can be dropped when
                                        // region fitting succeeds.
                                        if (clampedShift >= tailShift)
                                        {
                                            tailFullyPushed = true;
                                            ApplyTailShift(tailPlan, tailShift);
                                        }
                                        else if (clampedShift > 0)
                                        {
                                            partialPlan = tailPlan;
                                            partialFinal = clampedShift;
                                            injectedWidth = PartialPushTarget(originalWidth, newWidth, tailShift, clampedShift);
                                        }
                                    }
                                }
                                // Deterministic 2D first: region relocation beats
                                // the legacy squeeze AND the balanced tail shift.
                                int twoDExtra = -1;
                                // Region fitting is tried before compression whenever Adaptive
                                // mode has a grown string that was not fully pushed. A negative
                                // return means it did not apply.
                                if (!tailFullyPushed && textFittingMode == TextFittingMode.Adaptive
                                    && originalWidth > 0 && newWidth > originalWidth)
                                {
                                    twoDExtra = TryRegionFitAndShift(operators, i, op, null, tjStr.IsHex,
                                        tjIdx, rawText, text, currentFont, currentFontName,
                                        doc, fonts, pageNumber, pageWidth, options,
                                        currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentCTM_a, currentCTM_e,
                                        textMatrixE, originalWidth, newWidth,
                                        needsDecorationPass,
                                        currentFillColorR, currentFillColorG, currentFillColorB,
                                        lineMatrixE, lineMatrixF, currentTextRenderingMode,
                                        NormalizeStyledRanges(styledRanges, text.Length));
                                }
                                // When region fitting applied, the deferred partial push is never
                                // applied and no squeeze runs, so only its returned count moves i.
                                if (twoDExtra >= 0)
                                {
                                    i += twoDExtra;
                                }
                                else
                                {
                                int fitExtra = 0;
                                if (!tailFullyPushed)
                                {
                                    // The deferred partial push is applied only now, once region
                                    // fitting has declined, and fitting then starts from the
                                    // reduced injectedWidth.
                                    if (partialPlan != null) ApplyTailShift(partialPlan, partialFinal);
                                    fitExtra = ApplyTextFitting(operators, i, textFittingMode, options,
                                        injectedWidth, newWidth, rawText, text,
                                        currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                        textMatrixE, pageWidth, textMatrixA, currentFont, currentFontName,
                                        textFittingMode != TextFittingMode.Adaptive || HasSameBaselineTextAfter(operators, i, fonts, currentFont), 0, result, details, pageNumber,
                                        (injectedWidth > originalWidth));
                                }
                                // Closing move: this Tj SHRANK. Register so following
                                // decorations are counter-shifted, and a room-gated
                                // right-tail closing move retracts flowed texts.
                                if (textFittingMode == TextFittingMode.Adaptive && op.Operator == "Tj"
                                    && originalWidth > 0 && newWidth >= 0 && newWidth < originalWidth)
                                {
                                    // Only the Tj form records a shrink. ' and " strings that got
                                    // narrower record none here.
                                    op.GapCloseOrigWidth = originalWidth;
                                    op.GapCloseNewWidth = newWidth;
                                }
                                List<(int, int)> normalizedRanges;
                                if (!needsDecorationPass)
                                {
                                    normalizedRanges = null;
                                }
                                else
                                {
                                    // As in the fallback path, missing replacement ranges are
                                    // derived by comparing the original and new text.
                                    normalizedRanges = NormalizeStyledRanges(styledRanges, text.Length) ?? ComputeChangedStylePositions(rawText, text);
                                }
                                // A single range that starts at 0 with its second value equal to
                                // the text length covers the whole string. Example: "foo" replaced
                                // by "bar" gives (0,3) on length 3, which is dropped so the whole
                                // operator is styled below without splitting.
                                if (normalizedRanges != null && normalizedRanges.Count == 1 && normalizedRanges[0].Item1 == 0 && normalizedRanges[0].Item2 == text.Length)
                                    normalizedRanges = null;
                                if (normalizedRanges != null && normalizedRanges.Count > 0)
                                {
                                    // Fitting may have inserted operators before this one, so the
                                    // operator is found again by identity starting at i.
                                    int opIdx = IndexOfFrom(operators, op, i);
                                    // Ratio of the width the styling should span to the encoded
                                    // width, or 1.0 when that width is zero.
                                    double tjMatchWidthRatio = newWidth > 0 ? (double)StyledWidthMetric(textFittingMode, fitExtra, newWidth, injectedWidth) / newWidth : 1.0;
                                    int styleNew = SplitAndStyleMatches(operators, opIdx, text, normalizedRanges, currentFont, tjStr.IsHex,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, currentTextRenderingMode,
                                        currentStrokeColorR, currentStrokeColorG, currentStrokeColorB, doc, tjMatchWidthRatio);
                                    // The index advances past both the fitting operators and the
                                    // split and styling operators.
                                    i += fitExtra + styleNew;
                                }
                                else if (needsDecorationPass)
                                {
                                    // With decorations requested but no partial range to split,
                                    // styling is injected around the whole operator. The width
                                    // passed comes from StyledWidthMetric, with the original width
                                    // as the pre-fit value.
                                    int styleNew = InjectStylingOperators(operators, i, fitExtra,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, text.Length, StyledWidthMetric(textFittingMode, fitExtra, newWidth, originalWidth), currentTextRenderingMode);
                                    i += fitExtra + styleNew;
                                }
                                else
                                {
                                    // Without decoration options only the fitting operators, if
                                    // any, are stepped over.
                                    i += fitExtra;
                                }
                                }
                            }
                            }
                        }
                        else if (thisMatched && needsDecorationPass)
                        {
                            // A pair matched but the text is unchanged, as when "Total" is
                            // replaced by "Total" only to style it. The matches are split out of
                            // the unchanged string and styled.
                            pageModified = true;
                            var matchPositions = FindAllMatchPositions(rawText, pairsList, options);
                            if (matchPositions.Count > 0)
                            {
                                // The ratio is 1.0 because the string's width is unchanged.
                                int skip = SplitAndStyleMatches(operators, i, rawText, matchPositions, currentFont,
                                    tjStr.IsHex, options, currentFillColorR, currentFillColorG, currentFillColorB,
                                    lineMatrixE, lineMatrixF, currentFontSize, currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, currentTextRenderingMode, currentStrokeColorR, currentStrokeColorG, currentStrokeColorB, doc, 1.0);
                                // Skip the Tj operator we just split plus any inserted styling operators
                                i += skip;
                            }
                        }
                        else if (op.CrossOpOrigWidth > 0)
                        {
                            // Fitting injected only because of a cross-operator match: finish the fit here
                            pageWidth = TextLineBlock.NarrowedPageWidth(operators, i, contentPageWidth);
                            // The combined matrix x-scale, passed as the fitter's scale argument.
                            double combinedScaleX = currentTextMatrixA * currentCTM_a;
                            // This operator was already rewritten by the cross-operator pass, so
                            // its current string is the new width, and CrossOpOrigWidth is the
                            // width it had before.
                            int newTjWidthF = FontDecoder.CalculateTextWidth(currentFont, tjStr);
                            int fitExtra = 0;
                            if (textFittingMode != TextFittingMode.None)
                            {
                                // nextLeft is the left edge of the next text on the baseline.
                                // RoomToNextText turns it into the room available after
                                // textMatrixE and passes that to the fitter.
                                bool hasTextAfter = HasSameBaselineTextAfter(operators, i, fonts, currentFont, out double nextLeft, out _, currentCTM_a, currentCTM_e);
                                // The same text is passed as both old and new text, since the
                                // replacement was made elsewhere. CrossOpTargetIsExact is passed
                                // as the final flag.
                                fitExtra = ApplyTextFitting(operators, i, textFittingMode, options,
                                    op.CrossOpOrigWidth, newTjWidthF, text, text,
                                    currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                    textMatrixE, pageWidth, combinedScaleX, currentFont, currentFontName,
                                    (textFittingMode != TextFittingMode.Adaptive) | hasTextAfter,
                                    RoomToNextText(nextLeft, textMatrixE), result, details, pageNumber, op.CrossOpTargetIsExact);
                            }
                            // A narrower result is recorded as a shrink only for Tj, and only when
                            // the cross-operator pass marked the operator GapCloseEligible.
                            if (textFittingMode == TextFittingMode.Adaptive
                                && op.Operator == "Tj" && op.GapCloseEligible
                                && newTjWidthF >= 0 && newTjWidthF < op.CrossOpOrigWidth)
                            {
                                op.GapCloseOrigWidth = op.CrossOpOrigWidth;
                                op.GapCloseNewWidth = newTjWidthF;
                            }
                            // Styling injection runs on this path whether or not decoration
                            // options are set, with the current width as the styled width.
                            int crossNormalExtra = InjectStylingOperators(operators, i, fitExtra, options,
                                currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling,
                                text.Length, newTjWidthF, currentTextRenderingMode);
                            i += fitExtra + crossNormalExtra;
                        }
                    }
                }
                else if (op.Operator == "TJ" && op.Operands.Count > 0)
                {
                    // Only a TJ whose last operand is an array is handled; any other TJ is passed
                    // over without change.
                    if (op.Operands[op.Operands.Count - 1] is PdfArray tjArr)
                    {
                        // The text is extracted without the document, even when one is available.
                        string rawText = FontDecoder.ExtractTextFromTJ(currentFont, tjArr);
                        string text = rawText;
                        bool thisMatched = false;
                        var styledRanges = new List<(int, int)>();

                        if (!op.Modified)
                        {
                            foreach (var pair in pairsList)
                            {
                                if (ContainsMatch(text, pair.Search, options.CaseSensitive, options.WholeWordOnly,
                                    pair.IsRegex || options.UseRegex, options.MatchEquivalentCharacters))
                                {
                                    thisMatched = true;
                                    pageWidth = TextLineBlock.NarrowedPageWidth(operators, i, contentPageWidth);
                                    string newText = ApplyReplacement(text, pair.Search, pair.Replace,
                                        options.CaseSensitive, options.WholeWordOnly,
                                        pair.IsRegex || options.UseRegex, styledRanges, options.MatchEquivalentCharacters);
                                    details.Add(new PdfReplacementDetail
                                    {
                                        PageNumber = pageNumber,
                                        OriginalText = rawText,
                                        ReplacementText = newText
                                    });
                                    text = newText;
                                    result.TotalReplacements++;
                                }
                            }
                        }

                        if (text != rawText)
                        {
                            List<int> fallbackPositions = null;
                            if (doc != null)
                            {
                                // For two-byte fonts only the changed runs are searched for
                                // characters needing a fallback, so unchanged text does not
                                // trigger one. Other fonts search the whole new text.
                                var changed = (currentFont != null && currentFont.IsTwoByte)
                                    ? ComputeChangedStylePositions(rawText, text) : null;
                                if (changed == null)
                                    fallbackPositions = FontDecoder.GetFallbackPositions(currentFont, text, doc);
                                else
                                    foreach (var (cs, cl) in changed)
                                    {
                                        var cp = FontDecoder.GetFallbackPositions(currentFont, text.Substring(cs, cl), doc);
                                        // The first fallback character found in any changed run is
                                        // kept as a single absolute position, and the search stops
                                        // there.
                                        if (cp != null && cp.Count > 0) { fallbackPositions = new List<int> { cs + cp[0] }; break; }
                                    }
                            }
                            // Block fallback: when the first changed char is not on the
                            // base font, match only the contiguous fallback block.
                            if (fallbackPositions == null || fallbackPositions.Count == 0)
                                fallbackPositions = TextLineBlock.BlockFallbackSeed(text);
                            if (fallbackPositions != null && fallbackPositions.Count > 0)
                            {
                                // Because a single found position is shorter than text longer than
                                // one character, the widening here sends the whole string to the
                                // fallback font.
                                if (fallbackPositions.Count < text.Length)
                                {
                                    fallbackPositions = new List<int>(text.Length);
                                    for (int pos = 0; pos < text.Length; pos++) fallbackPositions.Add(pos);
                                }

                                int originalTjWidth = FontDecoder.CalculateTJWidth(currentFont, tjArr);
                                double textMatrixA = currentTextMatrixA * currentCTM_a;
                                int fitExtra = 0;
                                if (textFittingMode != TextFittingMode.None && originalTjWidth > 0)
                                {
                                    // The new width is estimated in proportion to the character
                                    // count. Example: an original width of 6000 over 25 characters
                                    // becoming 30 characters gives 6000*30/25 = 7200.
                                    int estimatedNewWidth = rawText.Length > 0 ? (int)((double)originalTjWidth * text.Length / rawText.Length) : originalTjWidth;
                                    if (estimatedNewWidth > originalTjWidth)
                                    {
                                        // Fitting runs only for a wider estimate. No result,
                                        // details or page number are passed on this call.
                                        fitExtra = ApplyTextFitting(operators, i, textFittingMode, options,
                                            originalTjWidth, estimatedNewWidth, rawText, text,
                                            currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                            textMatrixE, pageWidth, textMatrixA, currentFont, currentFontName,
                                            textFittingMode != TextFittingMode.Adaptive || HasSameBaselineTextAfter(operators, i, fonts, currentFont), 0, null, null, 0, false);
                                    }
                                }

                                // The hex flag is taken from the first string element of the
                                // array, and stays false when the array holds only numbers.
                                bool tjStrIsHex = false;
                                for (int argIdx = 0; argIdx < tjArr.Items.Count; argIdx++)
                                {
                                    if (tjArr.Items[argIdx] is PdfStr s) { tjStrIsHex = s.IsHex; break; }
                                }
                                // STABLE index: re-resolve by identity, never trust `i`
                                // after an insert that moved operators.
                                int opIdx = fitExtra > 0 ? IndexOfFrom(operators, op, i) : i;
                                // The split runs at the re-resolved opIdx; sliceExtra is the count
                                // it returns.
                                int sliceExtra = SplitWithFallbackFont(operators, opIdx, text, fallbackPositions,
                                    currentFont, currentFontName, tjStrIsHex, currentFontSize, doc, result);

                                int flowNewWidth = CalculateFallbackTextWidth(text, currentFont);
                                if (originalTjWidth > 0 && flowNewWidth >= 0 && flowNewWidth != originalTjWidth)
                                {
                                    // a and b are the first and last text operators in the slice
                                    // range; they receive the width delta and the group-end mark.
                                    int a = -1, b = -1;
                                    for (int k = opIdx; k <= opIdx + sliceExtra && k < operators.Count; k++)
                                    {
                                        if (IsTextOperator(operators[k].Operator)) { if (a < 0) a = k; b = k; }
                                    }
                                    if (a >= 0)
                                    {
                                        operators[a].FlowWidthDeltaUnits = flowNewWidth - originalTjWidth;
                                        operators[a].FlowOrigWidthUnits = originalTjWidth;
                                        operators[b].FlowGroupEnd = true;
                                    }
                                }

                                // Adaptive: register the shrink on the first Tj of the slice.
                                if (textFittingMode == TextFittingMode.Adaptive && originalTjWidth > 0)
                                {
                                    // Same shrink record as the Tj path: only a narrower result,
                                    // on the first Tj of the slice.
                                    int shrinkNewWidth = CalculateFallbackTextWidth(text, currentFont);
                                    if (shrinkNewWidth < originalTjWidth)
                                    {
                                        for (int k = opIdx; k <= opIdx + sliceExtra && k < operators.Count; k++)
                                        {
                                            if (operators[k].Operator == "Tj")
                                            {
                                                operators[k].GapCloseOrigWidth = originalTjWidth;
                                                operators[k].GapCloseNewWidth = shrinkNewWidth;
                                                break;
                                            }
                                        }
                                    }
                                }

                                int extraOps = -1;

                                List<(int, int)> normalizedFbRanges;
                                if (!needsDecorationPass)
                                {
                                    normalizedFbRanges = null;
                                }
                                else
                                {
                                    normalizedFbRanges = NormalizeStyledRanges(styledRanges, text.Length) ?? ComputeChangedStylePositions(rawText, text);
                                }
                                int fallbackNewWidth = CalculateFallbackTextWidth(text, currentFont);
                                // Unlike the Tj fallback path there is no partial push here, so
                                // the original array width is the pre-fit width in the
                                // styled-width metric.
                                double fallbackMatchWidthRatio = fallbackNewWidth > 0 ? (double)StyledWidthMetric(textFittingMode, fitExtra, fallbackNewWidth, originalTjWidth) / fallbackNewWidth : 1.0;
                                if (normalizedFbRanges != null)
                                {
                                    extraOps = StyleFallbackRun(operators, opIdx, sliceExtra, text, normalizedFbRanges,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, currentTextRenderingMode,
                                        currentStrokeColorR, currentStrokeColorG, currentStrokeColorB, fallbackMatchWidthRatio);
                                }
                                if (extraOps < 0)
                                {
                                    // The same per-character width chain as the Tj path: Helvetica
                                    // for fallback positions, else the font's simple-code widths,
                                    // then its font program, then Helvetica.
                                    HashSet<int> fallbackSet = new HashSet<int>(fallbackPositions);
                                    int glyphFallbackWidth = 0;
                                    for (int ci = 0; ci < text.Length; ci++)
                                    {
                                        char c = text[ci];
                                        if (fallbackSet.Contains(ci))
                                        {
                                            glyphFallbackWidth += GetHelveticaWidth(c);
                                        }
                                        else
                                        {
                                            int gw = 0;
                                            if (currentFont?.GlyphWidths != null && currentFont.TryEncodeSimpleChar(c, out byte code))
                                                currentFont.GlyphWidths.TryGetValue(code, out gw);
                                            if (gw == 0) { if (currentFont?.FontProgram != null) { currentFont.FontProgram.TryGetGlyph(c, out _, out gw); } }
                                            if (gw == 0) gw = GetHelveticaWidth(c);
                                            glyphFallbackWidth += gw;
                                        }
                                    }
                                    // The returned styling count joins sliceExtra and fitExtra in
                                    // the index step below.
                                    extraOps = InjectStylingOperators(operators, opIdx, sliceExtra,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, text.Length, StyledWidthMetric(textFittingMode, fitExtra, glyphFallbackWidth, originalTjWidth), currentTextRenderingMode);
                                }
                                i += sliceExtra + fitExtra + extraOps;
                                // Set here directly, because no width or flag test on this path
                                // sets it.
                                pageModified = true;
                                fallbackFontUsedOnPage = true;
                            }
                            else
                            {
                                // The array is rebuilt around the new text and replaces the last
                                // operand. The adaptive flag is passed to RebuildTJArray.
                                int originalWidth = FontDecoder.CalculateTJWidth(currentFont, tjArr);
                                bool isAdaptiveReplace = textFittingMode == TextFittingMode.Adaptive;
                                PdfArray newTJ = doc != null
                                    ? FontDecoder.RebuildTJArray(currentFont, tjArr, text, doc, isAdaptiveReplace)
                                    : FontDecoder.RebuildTJArray(currentFont, tjArr, text, isAdaptiveReplace);
                                op.Operands[op.Operands.Count - 1] = newTJ;
                                op.Modified = true;
                                pageModified = true;
                            // Always record the exact per-array width delta (works for symbol-only edits on simple fonts where layout is unchanged).
                            int newTJWidth = FontDecoder.CalculateTJWidth(currentFont, newTJ);
                            // The exact width change of the rebuilt array is recorded on the
                            // operator itself, which is also its own group end.
                            if (originalWidth > 0 && newTJWidth >= 0 && newTJWidth != originalWidth)
                            {
                                op.FlowWidthDeltaUnits = newTJWidth - originalWidth;
                                op.FlowOrigWidthUnits = originalWidth;
                                op.FlowGroupEnd = true;
                            }
                                double textMatrixA = currentTextMatrixA * currentCTM_a;
                                bool tailFullyPushed = false;
                                List<TailShiftTarget> partialPlanTj = null;
                                double partialFinalTj = 0;
                                int injectedWidthTj = originalWidth;
                                // Same pattern as the Tj path: a full push is applied at once, and
                                // a partial push is kept until region fitting declines.
                                if (textFittingMode == TextFittingMode.Adaptive && originalWidth > 0
                                    && newTJWidth > originalWidth)
                                {
                                    var tjPlan = TryPlanSameLineTailShiftAt(operators, fonts, currentFont, i, i,
                                        originalWidth, newTJWidth, out double tailShift, out double tjRoom, out _, true);
                                    if (tjPlan != null)
                                    {
                                        double allowed = ComputeAllowedRightExtent(operators, null, fonts, i, doc, pageNumber, null, currentCTM_a, currentCTM_e);
                                        double clampedShift = ClampTailShiftToRoom(tailShift, tjRoom, allowed, out _);
                                        if (clampedShift >= tailShift)
                                        {
                                            tailFullyPushed = true;
                                            ApplyTailShift(tjPlan, tailShift);
                                        }
                                        else if (clampedShift > 0)
                                        {
                                            partialPlanTj = tjPlan;
                                            partialFinalTj = clampedShift;
                                            injectedWidthTj = PartialPushTarget(originalWidth, newTJWidth, tailShift, clampedShift);
                                        }
                                    }
                                }
                                // Deterministic 2D first (before the squeeze /
                                // balanced-tail fallbacks).
                                int twoDTj = -1;
                                if (!tailFullyPushed && textFittingMode == TextFittingMode.Adaptive
                                    && originalWidth > 0 && newTJWidth > originalWidth)
                                {
                                    // Region fitting needs the hex form of the rebuilt array,
                                    // taken from its first string element.
                                    bool tjArrIsHex = false;
                                    for (int tii = 0; tii < newTJ.Items.Count; tii++)
                                        if (newTJ.Items[tii] is PdfStr ts) { tjArrIsHex = ts.IsHex; break; }
                                    // The operand index of the array (the last one) is passed so
                                    // the region fitter addresses the rebuilt TJ.
                                    twoDTj = TryRegionFitAndShift(operators, i, op, newTJ, tjArrIsHex,
                                        op.Operands.Count - 1, rawText, text, currentFont, currentFontName,
                                        doc, fonts, pageNumber, pageWidth, options,
                                        currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentCTM_a, currentCTM_e,
                                        textMatrixE, originalWidth, newTJWidth,
                                        needsDecorationPass,
                                        currentFillColorR, currentFillColorG, currentFillColorB,
                                        lineMatrixE, lineMatrixF, currentTextRenderingMode,
                                        NormalizeStyledRanges(styledRanges, text.Length));
                                }

                                // A successful region fit replaces both the deferred partial push
                                // and the squeeze.
                                if (twoDTj >= 0)
                                {
                                    i += twoDTj;
                                }
                                else
                                {
                                int fitExtra = 0;
                                if (!tailFullyPushed)
                                {
                                    // The deferred partial push is applied only once region
                                    // fitting has declined.
                                    if (partialPlanTj != null) ApplyTailShift(partialPlanTj, partialFinalTj);
                                    fitExtra = ApplyTextFitting(operators, i, textFittingMode, options,
                                        injectedWidthTj, newTJWidth, rawText, text,
                                        currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                        textMatrixE, pageWidth, textMatrixA, currentFont, currentFontName,
                                        textFittingMode != TextFittingMode.Adaptive || HasSameBaselineTextAfter(operators, i, fonts, currentFont), 0, result, details, pageNumber,
                                        (injectedWidthTj > originalWidth));
                                }
                                // Closing move mirror for TJ.
                                if (textFittingMode == TextFittingMode.Adaptive && originalWidth > 0
                                    && newTJWidth >= 0 && newTJWidth < originalWidth)
                                {
                                    // The shrink is recorded on the TJ operator itself; no
                                    // operator-name check is needed, since this branch only
                                    // handles TJ.
                                    op.GapCloseOrigWidth = originalWidth;
                                    op.GapCloseNewWidth = newTJWidth;
                                }
                                List<(int, int)> normalizedTJRanges;
                                if (!needsDecorationPass)
                                {
                                    normalizedTJRanges = null;
                                }
                                else
                                {
                                    normalizedTJRanges = NormalizeStyledRanges(styledRanges, text.Length) ?? ComputeChangedStylePositions(rawText, text);
                                }
                                var changedRanges = normalizedTJRanges;
                                // A single range covering the whole text is dropped, so the entire
                                // array is styled as one unit.
                                if (changedRanges != null && changedRanges.Count == 1 && changedRanges[0].Item1 == 0 && changedRanges[0].Item2 == text.Length)
                                    changedRanges = null;
                                if (changedRanges != null && changedRanges.Count > 0)
                                {
                                    bool tjArrIsHex = false;
                                    for (int argIdx = 0; argIdx < newTJ.Items.Count; argIdx++)
                                    {
                                        if (newTJ.Items[argIdx] is PdfStr s) { tjArrIsHex = s.IsHex; break; }
                                    }
                                    // The operator is found again by identity, because fitting may
                                    // have shifted it from i.
                                    int opIdx = IndexOfFrom(operators, op, i);
                                    int styleNew = SplitAndStyleMatches(operators, opIdx, text, changedRanges, currentFont,
                                        tjArrIsHex, options, currentFillColorR, currentFillColorG, currentFillColorB,
                                        lineMatrixE, lineMatrixF, currentFontSize, currentTextMatrixA,
                                        currentTextMatrixD, currentHorizontalScaling, currentTextRenderingMode, currentStrokeColorR, currentStrokeColorG, currentStrokeColorB, doc, 1.0);
                                    i += fitExtra + styleNew;
                                }
                                else
                                {
                                    // This call runs even without decoration options and passes
                                    // the rebuilt array's width directly, without
                                    // StyledWidthMetric.
                                    int styleNew = InjectStylingOperators(operators, i, fitExtra,
                                        options, currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                        currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling, text.Length, newTJWidth, currentTextRenderingMode);
                                    i += fitExtra + styleNew;
                                }
                                }
                            }
                        }
                        else if (thisMatched && needsDecorationPass)
                        {
                            // A style-only match on a TJ: the unchanged array is split at the
                            // matches, with the hex form taken from the original array.
                            pageModified = true;
                            var matchPositions = FindAllMatchPositions(rawText, pairsList, options);
                            if (matchPositions.Count > 0)
                            {
                                bool tjArrIsHex = false;
                                for (int argIdx = 0; argIdx < tjArr.Items.Count; argIdx++)
                                {
                                    if (tjArr.Items[argIdx] is PdfStr s) { tjArrIsHex = s.IsHex; break; }
                                }
                                int skip = SplitAndStyleMatches(operators, i, rawText, matchPositions, currentFont,
                                    tjArrIsHex, options, currentFillColorR, currentFillColorG, currentFillColorB,
                                    lineMatrixE, lineMatrixF, currentFontSize, currentTextMatrixA,
                                    currentTextMatrixD, currentHorizontalScaling, currentTextRenderingMode, currentStrokeColorR, currentStrokeColorG, currentStrokeColorB, doc, 1.0);
                                // Skip the TJ operator we just split plus any inserted styling operators
                                i += skip;
                            }
                        }
                        else if (op.CrossOpOrigWidth > 0)
                        {
                            // Fitting injected only because of a cross-operator match: finish the fit here
                            pageWidth = TextLineBlock.NarrowedPageWidth(operators, i, contentPageWidth);
                            // As in the Tj cross-operator branch, the combined matrix x-scale is
                            // passed as the fitter's scale argument.
                            double combinedScaleX = currentTextMatrixA * currentCTM_a;
                            int newTjWidthF = FontDecoder.CalculateTJWidth(currentFont, tjArr);
                            int fitExtra = 0;
                            if (textFittingMode != TextFittingMode.None)
                            {
                                bool hasTextAfter = HasSameBaselineTextAfter(operators, i, fonts, currentFont, out double nextLeft, out _, currentCTM_a, currentCTM_e);
                                // The raw text is passed as both old and new text, because the
                                // array was already rewritten by the cross-operator pass.
                                fitExtra = ApplyTextFitting(operators, i, textFittingMode, options,
                                    op.CrossOpOrigWidth, newTjWidthF, rawText, rawText,
                                    currentCharSpacing, currentWordSpacing, currentHorizontalScaling, currentFontSize,
                                    textMatrixE, pageWidth, combinedScaleX, currentFont, currentFontName,
                                    (textFittingMode != TextFittingMode.Adaptive) | hasTextAfter,
                                    RoomToNextText(nextLeft, textMatrixE), result, details, pageNumber, op.CrossOpTargetIsExact);
                            }
                            // No operator-name check is needed here because this branch only
                            // handles TJ.
                            if (textFittingMode == TextFittingMode.Adaptive && op.GapCloseEligible
                                && newTjWidthF >= 0 && newTjWidthF < op.CrossOpOrigWidth)
                            {
                                op.GapCloseOrigWidth = op.CrossOpOrigWidth;
                                op.GapCloseNewWidth = newTjWidthF;
                            }
                            // The styled width comes from StyledWidthMetric over the fit count,
                            // the current width and CrossOpOrigWidth.
                            int crossNormalExtra = InjectStylingOperators(operators, i, fitExtra, options,
                                currentFillColorR, currentFillColorG, currentFillColorB, lineMatrixE, lineMatrixF, currentFontSize,
                                currentTextMatrixA, currentTextMatrixD, currentHorizontalScaling,
                                rawText.Length, StyledWidthMetric(textFittingMode, fitExtra, newTjWidthF, op.CrossOpOrigWidth), currentTextRenderingMode);
                            i += fitExtra + crossNormalExtra;
                        }
                    }
                }
            }

            // Any fallback-font use on the page marks it modified and records the page number
            // once.
            if (fallbackFontUsedOnPage)
            {
                pageModified = true;
                result.FallbackFontPages.Add(pageNumber);
            }

            // Gap closing runs only in Adaptive mode, after every string on the page has been
            // processed and its shrink records are in place.
            if (pageModified && textFittingMode == TextFittingMode.Adaptive)
                CloseGapsAfterShrink(operators, fonts);

            // Counter-shift path decorations by each preceding flow's delta.
            if (pageModified)
                ShiftFlowedDecorations(operators, fonts);

            // Hoisting runs only when decorations were requested and the page changed.
            if (pageModified && needsDecorationPass)
                HoistDecorationsOutsideTextObjects(operators);

            // The session is flushed last, after the post-loop passes. A true result marks the
            // page modified and, when the session used a fallback font, records the page number as
            // well.
            if (TextLineBlock.Flush(session, operators, fonts, details))
            {
                pageModified = true;
                if (session.UsedFallback)
                    result.FallbackFontPages.Add(pageNumber);
            }

            // True when the session, the cross-operator pass or any operator in the loop changed
            // the page.
            return pageModified;
        }
    }
}
