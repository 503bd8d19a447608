using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Finds and replaces text in PDF content streams.
/// </summary>
internal partial class TextReplacer
{
    /// <summary>
    /// Hoists decoration operators (flagged q ... Q) out of BT..ET text objects,
    /// BEFORE or AFTER the text object, as the group's flag asks. The hoist is
    /// structural only (BT..ET pairing, q..Q depth).
    /// </summary>
    private static void HoistDecorationsOutsideTextObjects(List<ContentOperator> operators)
    {
        // The scan only checks whether any q carries a hoist flag. Without one, the list is left
        // untouched and nothing is copied.
        bool hasCandidates = false;
        for (int i = 0; i < operators.Count; i++)
        {
            if (operators[i].Operator == "q" && operators[i].DecorationHoist != null)
            {
                hasCandidates = true;
                break;
            }
        }

        if (!hasCandidates)
            return;

        var result = new List<ContentOperator>(operators.Count);

        int pos = 0;
        while (pos < operators.Count)
        {
            if (operators[pos].Operator != "BT")
            {
                result.Add(operators[pos]);
                pos++;
                continue;
            }

            // Find matching ET
            int etIdx = -1;
            // The search stops at a second BT. That BT then gets no ET, so the first BT is copied
            // as-is and the scan moves on to the next operator. The inner BT is handled as its own
            // block on a later pass of the loop.
            for (int j = pos + 1; j < operators.Count; j++)
            {
                if (operators[j].Operator == "ET") { etIdx = j; break; }
                if (operators[j].Operator == "BT") break; // Nested BT (shouldn't happen)
            }

            // A BT with no ET after it is copied unchanged, along with everything up to the next
            // BT. No group is ever moved across an unterminated text object.
            if (etIdx < 0)
            {
                result.Add(operators[pos]);
                pos++;
                continue;
            }

            // Process BT...ET block: scan for flagged q...Q groups
            var beforeBt = new List<ContentOperator>();
            var afterEt = new List<ContentOperator>();
            var remaining = new List<ContentOperator>();

            int j2 = pos + 1;
            while (j2 < etIdx)
            {
                var op = operators[j2];
                if (op.Operator == "q" && op.DecorationHoist != null)
                {
                    // Find matching Q (depth tracking)
                    int depth = 0;
                    int qEndIdx = -1;
                    for (int k = j2; k < etIdx; k++)
                    {
                        if (operators[k].Operator == "q") depth++;
                        else if (operators[k].Operator == "Q")
                        {
                            depth--;
                            if (depth == 0) { qEndIdx = k; break; }
                        }
                    }

                    // If the Q is missing before ET, only the flagged q is kept in place. Its
                    // contents are then scanned as ordinary operators, so a later flagged q inside
                    // it can still be hoisted.
                    if (qEndIdx < 0)
                    {
                        // No matching Q found, keep as-is
                        remaining.Add(op);
                        j2++;
                        continue;
                    }

                    // Extract the q...Q group (with all nested content)
                    var target = op.DecorationHoist == "BeforeBt" ? beforeBt : afterEt;
                    for (int k = j2; k <= qEndIdx; k++)
                        target.Add(operators[k]);

                    j2 = qEndIdx + 1;
                }
                else
                {
                    remaining.Add(op);
                    j2++;
                }
            }

            // Build output: BeforeBt decorations, BT+remaining+ET, AfterEt decorations
            result.AddRange(beforeBt);
            result.Add(operators[pos]); // BT
            result.AddRange(remaining);
            result.Add(operators[etIdx]); // ET
            result.AddRange(afterEt);

            pos = etIdx + 1;
        }

        // The list is replaced in place, so callers holding a reference to it see the rewritten
        // stream.
        operators.Clear();
        operators.AddRange(result);
    }

    /// <summary>
    /// Shifts decoration rules (re f) that SHARE a text line with already-replaced
    /// flowed text, so they sit under the shifted text. Shifted horizontally only,
    /// vertical untouched.
    /// </summary>
    private static void ShiftFlowedDecorations(List<ContentOperator> operators, Dictionary<string, FontInfo> fonts)
    {
        // Need at least one shift.
        bool hasShift = false;
        for (int i = 0; i < operators.Count; i++)
        {
            if (operators[i].FlowWidthDeltaUnits != 0)
            {
                hasShift = true;
                break;
            }
        }

        if (!hasShift)
            return;

        // 1) Analyze BT...ET blocks in source order: font/scale/charspace/wordspace
        //    are tracked statefully and the pen X is advanced per shown text. Every
        //    line start (BT/Tm/Td) opens an event; every closed flowed group records
        //    the correction accumulated on its line at the group's original end.
        var blocks = new List<FlowBlockInfo>();
        FontInfo? activeFont = null;
        bool activeFallback = false;
        double fontSize = 12;
        double hScale = 100;
        double charSpace = 0;
        double wordSpace = 0;
        // The same state as set by the page's own operators only. Operators inserted by fitting
        // (ByteLength 0) change how the new text is drawn, not how the original text was.
        double pageSize = 12, pageHScale = 100, pageCharSpace = 0, pageWordSpace = 0;
        double curA = 1, curD = 1;
        double penX = 0, penY = 0;
        double correction = 0;

        FlowBlockInfo? blk = null;
        bool inGroup = false;
        double groupStart = 0;
        double groupOrig = 0;
        double accum = 0;

        for (int i = 0; i < operators.Count; i++)
        {
            var op = operators[i];
            string name = op.Operator;

            if (name == "BT")
            {
                // EtIdx stays -1 until ET arrives. A block with no ET is never added to the list,
                // so it can never receive a shifted rule.
                blk = new FlowBlockInfo { BtIdx = i, EtIdx = -1 };
                penX = 0; penY = 0;
                correction = 0;
                inGroup = false;
                // The sentinel event at double.MinValue makes sure every rule X finds at least one
                // event. Rules left of the first line origin therefore get a correction of zero.
                blk.Events.Add((double.MinValue, 0));
            }
            else if (name == "ET")
            {
                if (blk != null)
                {
                    blk.EtIdx = i;
                    // The block records the font size active at its ET, not at its first text.
                    // This size bounds the decoration match.
                    blk.Size = fontSize;
                    blocks.Add(blk);
                    blk = null;
                }
            }
            // Text state
            else if (name == "Tf" && op.Operands?.Count >= 2)
            {
                if (op.Operands[0] is PdfName fn)
                {
                    activeFallback = fn.Value.StartsWith(FallbackFontName, StringComparison.Ordinal);
                    activeFont = fonts.TryGetValue(fn.Value, out var fi) ? fi : null;
                }
                else
                {
                    activeFont = null;
                    activeFallback = false;
                }
                fontSize = OperandToDouble(op.Operands[1], fontSize);
                if (op.ByteLength > 0) pageSize = fontSize;
            }
            else if (name == "Tz" && op.Operands?.Count >= 1)
            {
                hScale = OperandToDouble(op.Operands[0], hScale);
                if (op.ByteLength > 0) pageHScale = hScale;
            }
            else if (name == "Tc" && op.Operands?.Count >= 1)
            {
                charSpace = OperandToDouble(op.Operands[0], charSpace);
                if (op.ByteLength > 0) pageCharSpace = charSpace;
            }
            else if (name == "Tw" && op.Operands?.Count >= 1)
            {
                wordSpace = OperandToDouble(op.Operands[0], wordSpace);
                if (op.ByteLength > 0) pageWordSpace = wordSpace;
            }
            else if (blk != null)
            {
                // Text line positioning: a new line starts with no correction.
                if (name == "Tm" && op.Operands?.Count >= 6)
                {
                    double a = OperandToDouble(op.Operands[0], 1);
                    double d = OperandToDouble(op.Operands[3], 1);
                    // A zero scale would collapse every Td offset and width, so it is treated as
                    // 1.
                    curA = a == 0 ? 1 : a;
                    curD = d == 0 ? 1 : d;
                    penX = OperandToDouble(op.Operands[4], 0);
                    penY = OperandToDouble(op.Operands[5], 0);
                    correction = 0;
                    inGroup = false;
                    // A new line origin resets the correction to zero. Rules to the right of this
                    // X stop inheriting shifts from the previous line.
                    blk.Events.Add((penX, 0)); // new line origin
                }
                else if (name == "Td" || name == "TD")
                {
                    if (op.Operands?.Count >= 2)
                    {
                        // Td offsets are in text space and are scaled by the matrix diagonal only.
                        // Rotation and skew terms are ignored here.
                        penX += OperandToDouble(op.Operands[0], 0) * curA;
                        penY += OperandToDouble(op.Operands[1], 0) * curD;
                        correction = 0;
                        inGroup = false;
                        blk.Events.Add((penX, 0));
                    }
                }
                // Text shows: advance the pen by the shown width (only the last
                // operand is shown, TJ numbers are kerning).
                else if (IsTextOperator(name) && op.Operands != null && op.Operands.Count > 0)
                {
                    // The baseline is recorded before the pen advances. A line with only empty
                    // shows still counts for matching.
                    if (!blk.Baselines.Contains(penY))
                        blk.Baselines.Add(penY);

                    double w = 0;
                    double gw = 0;
                    var last = op.Operands[op.Operands.Count - 1];
                    if (activeFont != null)
                    {
                        // A width of zero or less from the font decoder leaves w at 0, so the show
                        // does not move the pen.
                        int units = -1;
                        int spaces = 0;
                        if (last is PdfStr s) { units = FontDecoder.CalculateTextWidth(activeFont, s); }
                        else if (last is PdfArray arr) { units = FontDecoder.CalculateTJWidth(activeFont, arr); }
                        if (units > 0)
                        {
                            string t = ExtractOperatorText(op, activeFont);
                            // Word spacing is applied only to single-byte fonts, matching the rule
                            // that Tw affects byte 32 only.
                            if (!activeFont.IsTwoByte)
                                foreach (char c in t) if (c == ' ') spaces++;
                            // Example: 2500 units at size 10 with Tc 0, Tw 0, Tz 100 and a = 1
                            // gives 25 user units. Two spaces with Tw 1.5 would add 3.
                            w = ((double)units / 1000.0 * fontSize + t.Length * charSpace + spaces * wordSpace)
                                * (hScale / 100.0) * curA;
                            gw = w - (t.Length * pageCharSpace + spaces * pageWordSpace) * (hScale / 100.0) * curA;
                        }
                    }
                    else if (activeFallback && last is PdfStr fs)
                    {
                        string t = TextEncoder.DecodeWinAnsi(fs.GetBytes());
                        int units = 0, spaces = 0;
                        foreach (char c in t) { units += GetHelveticaWidth(c); if (c == ' ') spaces++; }
                        w = ((double)units / 1000.0 * fontSize + t.Length * charSpace + spaces * wordSpace)
                            * (hScale / 100.0) * curA;
                        gw = w - (t.Length * pageCharSpace + spaces * pageWordSpace) * (hScale / 100.0) * curA;
                    }

                    // Open a decoration group at the first flagged text.
                    if (!inGroup && op.FlowOrigWidthUnits > 0 && op.FlowWidthDeltaUnits != 0)
                    {
                        inGroup = true;
                        // groupStart is taken back to where the text started before earlier
                        // corrections on this line. Event X values are therefore compared with
                        // unshifted rule coordinates.
                        groupStart = penX - correction;
                        // The original width is measured in the page's own size and Tz. The page's
                        // own Tc and Tw are left out of both widths (the original character count
                        // is not known); spacing added by fitting stays in the new width.
                        groupOrig = op.FlowOrigWidthUnits / 1000.0 * pageSize * (pageHScale / 100.0) * curA;
                        accum = 0;
                    }
                    if (inGroup)
                    {
                        accum += gw;
                        if (op.FlowGroupEnd)
                        {
                            // The correction accumulates across groups on one line. Example: group
                            // one grows by 4 and group two shrinks by 6, so rules past the second
                            // group shift by -2.
                            correction += accum - groupOrig;
                            blk.HadDelta = true;
                            // The event sits at the group's original right edge. Rules starting at
                            // or after that X take the new correction.
                            blk.Events.Add((groupStart + groupOrig, correction));
                            inGroup = false;
                        }
                    }

                    penX += w;
                }
            }
        }

        if (blocks.Count == 0)
            return;

        // 2) Forward scan: decoration rules draw between the text blocks, in source
        //    order. Each rule picks up the correction of a neighbouring text block
        //    that has a baseline near the rule's Y; its x0 shifts by that correction.
        int bi = 0;
        for (int i = 0; i < operators.Count; i++)
        {
            while (bi < blocks.Count && blocks[bi].EtIdx < i) bi++;
            // Operators between BtIdx and EtIdx are skipped, so only rules drawn outside text
            // objects are moved.
            if (bi < blocks.Count && blocks[bi].BtIdx <= i)
                continue; // inside a text block

            var op = operators[i];
            if (op.Operator != "re" || op.Operands == null || op.Operands.Count < 4)
                continue;
            // Only a rectangle that is filled immediately (re followed by f or F) counts as a
            // rule. Stroked rectangles and paths are left alone.
            if (!(i + 1 < operators.Count && (operators[i + 1].Operator == "f" || operators[i + 1].Operator == "F")))
                continue;

            // Candidate blocks: the nearest preceding or following one.
            var prevBlk = bi > 0 ? blocks[bi - 1] : null;
            var nextBlk = bi < blocks.Count ? blocks[bi] : null;

            // Y + height: prefer the previous block (decoration rules are emitted
            // right AFTER the block they belong to), fall back to the following one.
            double ry = OperandToDouble(op.Operands[1], 0);
            // Height is taken as an absolute value because rectangles with negative height draw
            // the same area.
            double h = Math.Abs(OperandToDouble(op.Operands[3], 0));
            var match = MatchDecorationBlock(prevBlk, ry, h) ?? MatchDecorationBlock(nextBlk, ry, h);
            if (match == null || !match.HadDelta)
                continue;

            // Correction at this rule's position = last event at or before its X.
            double rx = OperandToDouble(op.Operands[0], 0);
            double corr = 0;
            // Events are in source order and the last qualifying one wins. The 0.6 tolerance lets
            // a rule starting just left of a group end still pick up that group's correction.
            for (int e = 0; e < match.Events.Count; e++)
                if (match.Events[e].X <= rx + 0.6)
                    corr = match.Events[e].Ox;
            // Corrections up to 0.05 are treated as noise and the rule is not rewritten.
            if (Math.Abs(corr) <= 0.05)
                continue;

            // x0 += corr (in user space)
            op.Operands[0] = new PdfReal(Math.Round(rx + corr, 4));
            op.Modified = true;
        }
    }

    /// <summary>
    /// A decoration rule shifts with a text block only when it is aligned to that
    /// block: near one of its baselines (within two font sizes), and not taller
    /// than 1.6 times the block's font size.
    /// </summary>
    private static FlowBlockInfo? MatchDecorationBlock(FlowBlockInfo? blk, double ry, double h)
    {
        // Example: a block size of 10 accepts rules up to 16 tall that lie within 20 units of any
        // baseline.
        if (blk == null || h > blk.Size * 1.6)
            return null;
        for (int b = 0; b < blk.Baselines.Count; b++)
            if (Math.Abs(ry - blk.Baselines[b]) <= blk.Size * 2.0)
                return blk;
        return null;
    }


    /// <summary>
    /// Closes the gaps left behind by shrunk replacement text: the positioning
    /// operators after a shrunk segment on the same line are shifted left by the
    /// accumulated shrink, then aligned grid lines are pre-shifted according to
    /// their inferred alignment.
    /// </summary>
    private static void CloseGapsAfterShrink(List<ContentOperator> operators, Dictionary<string, FontInfo> fonts)
    {
        bool hasCandidate = false;
        for (int i = 0; i < operators.Count; i++)
            if (operators[i].GapCloseOrigWidth > 0 && operators[i].GapCloseNewWidth >= 0)
            { hasCandidate = true; break; }

        if (!hasCandidate)
            return;

        // Lines and anchors are collected before the forward scan rewrites any Td or Tm. Pass 1
        // therefore sees the original positions.
        var lines = AnalyzeGapLines(operators, fonts);               // pass 1: lines + anchors
        var aborted = ForwardCloseGaps(operators, fonts);            // pass 2: forward scan
        // Pre-shifts run after the forward scan and stack on top of its shifts for the same
        // anchors.
        ApplyAlignmentPreShifts(operators, lines, aborted);          // pass 3: aligned lines pre-shift
    }

    /// <summary>
    /// Pre-shifts aligned grid lines by -(row shrink) so the columns land where the
    /// inferred alignment expects them (centered by half, right-aligned fully).
    /// Lines aborted by the forward scan are left alone.
    /// </summary>
    private static void ApplyAlignmentPreShifts(List<ContentOperator> operators, List<GapLine> lines, List<(int Gen, double Y)> aborted)
    {
        foreach (var gl in lines)
        {
            // Lines whose total shrink is 0.75 or less, or which have no committed anchor, are not
            // pre-shifted.
            if (gl.FlagDelta <= 0.75 || gl.Anchors.Count == 0)
                continue;

            bool blocked = false;
            for (int i = 0; i < aborted.Count; i++)
                if (aborted[i].Gen == gl.Gen && Math.Abs(aborted[i].Y - gl.Y) < 0.5) { blocked = true; break; }
            if (blocked)
                continue;

            var align = InferGapLineAlignment(gl, lines);
            double frac = align == GapLineAlign.Center ? 0.5 : align == GapLineAlign.Right ? 1 : 0;
            // Example: a shrink of 12 gives 6 for centred lines, 12 for right-aligned lines and 0
            // for left-aligned lines.
            double shift = gl.FlagDelta * frac;

            if (shift < 0.5)
                continue;

            foreach (var an in gl.Anchors)
                ApplyGapShift(operators[an.OpIdx], -shift, an.TmA);
        }
    }


    /// <summary>
    /// Any operand that is not a number, including a null operand, yields the fallback.
    /// </summary>
    private static double OperandToDouble(PdfObj obj, double fallback)
    {
        if (obj is PdfInt pi) return pi.Value;
        if (obj is PdfReal pr) return pr.Value;
        return fallback;
    }

    /// <summary>Packs (ctm generation, floor(y*2)) into one dictionary key, x2 bins.</summary>
    private static long GapKey(int gen, double y) =>
        ((long)gen << 21) ^ (long)Math.Floor(y * 2);

    /// <summary>Finds the gap entry matching (ctm, y) — checks the +-1 half-unit bins.</summary>
    private static GapEntry? FindGapEntry(Dictionary<long, List<GapEntry>> index, double y, int ctmGen)
    {
        // Neighbouring bins are probed because an entry is stored under its own Y's bin. A Y
        // within 0.5 of it can fall into the adjacent bin.
        long bin = (long)Math.Floor(y * 2);
        for (long b = bin - 1; b <= bin + 1; b++)
            if (index.TryGetValue(((long)ctmGen << 21) ^ b, out var list))
                for (int k = 0; k < list.Count; k++)
                    if (list[k].CtmGen == ctmGen && Math.Abs(list[k].Y - y) < 0.5)
                        return list[k];
        return null;
    }

    /// <summary>
    /// Shifts the horizontal coordinate of the positioning op left by delta (user space).
    /// Td/TD: the tx operand is in unscaled text space, so the user-space shift is
    /// divided by the active horizontal scale. Tm: translation shifts directly.
    /// </summary>
    private static void ApplyGapShift(ContentOperator posOp, double delta, double tmA)
    {
        if (posOp.Operator == "Td" || posOp.Operator == "TD")
        {
            if (posOp.Operands.Count < 2) return;
            double tx = OperandToDouble(posOp.Operands[0], 0);
            // Example: delta 10 with tmA 2 lowers tx by 5. Td's tx is multiplied by a when
            // rendered, so the visible shift is 10. A zero a is treated as 1.
            double d = tmA == 0 ? 1 : tmA;
            posOp.Operands[0] = new PdfReal(Math.Round(tx - delta / d, 4));
            posOp.Modified = true;
        }
        else if (posOp.Operator == "Tm")
        {
            if (posOp.Operands.Count < 6) return;
            double tx = OperandToDouble(posOp.Operands[4], 0);
            // The Tm translation is already in text-space origin units, so the delta is applied
            // without scaling.
            posOp.Operands[4] = new PdfReal(Math.Round(tx - delta, 4));
            posOp.Modified = true;
        }
    }

    /// <summary>Finds the gap line for (ctm generation, y), checking the +-1 half-unit
    /// bins of the index, or creates it on a miss.</summary>
    private static GapLine FindOrCreateGapLine(List<GapLine> lines, Dictionary<long, List<GapLine>> index, int gen, double y)
    {
        long bin = (long)Math.Floor(y * 2);
        for (long b = bin - 1; b <= bin + 1; b++)
            if (index.TryGetValue(((long)gen << 21) ^ b, out var list))
                for (int i = 0; i < list.Count; i++)
                    if (list[i].Gen == gen && Math.Abs(list[i].Y - y) < 0.5)
                        return list[i];

        // A new line's Y is fixed at the first segment that creates it. Later segments match
        // within 0.5 of that value, not of each other.
        var gl = new GapLine { Gen = gen, Y = y };
        lines.Add(gl);
        long key = GapKey(gen, y);
        if (!index.TryGetValue(key, out var bucket))
            index[key] = bucket = new List<GapLine>(1);
        bucket.Add(gl);
        return gl;
    }

    /// <summary>
    /// Pre-pass over the whole operator stream: one gap line per
    /// (CTM generation, Y bin), analysed in a single forward sweep — CTM push/pop
    /// tracked in the loop, one anchor per BT block (the positioning op in front of
    /// its first text), blocks with several vertically separate segments dropped.
    /// </summary>
    private static List<GapLine> AnalyzeGapLines(List<ContentOperator> operators, Dictionary<string, FontInfo> fonts)
    {
        var lines = new List<GapLine>();
        var lineIndex = new Dictionary<long, List<GapLine>>();

        FontInfo? activeFont = null;
        double fontSize = 12;
        double hScale = 100;
        double curA = 1, curD = 1;
        double X = 0, Y = 0, penX = 0;
        bool lineOk = true;
        int posOpIdx = -1;
        double tmA = 1;
        int ctmGen = 0, ctmCounter = 0;
        double ctmProd = 1;
        var ctmStack = new Stack<(int Gen, double Prod)>();

        // Current BT block: its anchor is committed only when the block holds
        // text on a single line and never left single-line positioning.
        bool blockHasText = false, blockSingleLine = true, blockValid = true;
        int blockAnchorIdx = -1;
        double blockAnchorTmA = 1, blockY = 0;
        int blockGen = 0;
        void CommitBlock()
        {
            // The anchor is the last Tm or Td before the block's first counted text. A block with
            // text but no positioning op has index -1 and is dropped.
            if (blockHasText && blockValid && blockSingleLine && blockAnchorIdx >= 0)
                FindOrCreateGapLine(lines, lineIndex, blockGen, blockY).Anchors.Add(
                    new GapAnchor { OpIdx = blockAnchorIdx, TmA = blockAnchorTmA });
            blockHasText = false; blockSingleLine = true; blockValid = true; blockAnchorIdx = -1;
        }

        for (int i = 0; i < operators.Count; i++)
        {
            var op = operators[i];
            string name = op.Operator;

            if (name == "Tf" && op.Operands.Count >= 2)
            {
                activeFont = op.Operands[0] is PdfName fn && fonts.TryGetValue(fn.Value, out var fi) ? fi : null;
                fontSize = OperandToDouble(op.Operands[1], fontSize);
            }
            else if (name == "Tz" && op.Operands.Count >= 1) hScale = OperandToDouble(op.Operands[0], hScale);
            else if (name == "cm")
            {
                // Every cm gets a fresh generation, even if it repeats an earlier matrix. Text
                // before and after a cm never shares a line.
                ctmGen = ++ctmCounter;
                if (op.Operands.Count >= 6)
                {
                    double cmA = OperandToDouble(op.Operands[0], 1);
                    // Only the a term is multiplied in, with zero skipped. CtmScale later uses its
                    // absolute value to scale tolerances.
                    if (cmA != 0) ctmProd *= cmA; // sign preserved
                }
            }
            else if (name == "q") ctmStack.Push((ctmGen, ctmProd));
            else if (name == "Q") { if (ctmStack.Count > 0) { (int g, double p) = ctmStack.Pop(); ctmGen = g; ctmProd = p; } }
            else if (name == "BT") { CommitBlock(); curA = 1; curD = 1; X = 0; Y = 0; penX = 0; lineOk = true; posOpIdx = -1; }
            else if (name == "ET") CommitBlock();
            else if (name == "Tm" && op.Operands.Count >= 6)
            {
                double a = OperandToDouble(op.Operands[0], 1);
                double b = OperandToDouble(op.Operands[1], 0);
                double c = OperandToDouble(op.Operands[2], 0);
                double d = OperandToDouble(op.Operands[3], 1);
                // Only upright, unrotated and unskewed matrices with positive a keep the line
                // usable. A mirrored X (a < 0) fails as well.
                lineOk = b == 0 && c == 0 && a > 0 && d != 0;
                curA = a == 0 ? 1 : a;
                curD = d == 0 ? 1 : d;
                X = OperandToDouble(op.Operands[4], 0);
                Y = OperandToDouble(op.Operands[5], 0);
                penX = X;
                posOpIdx = i;
                tmA = curA;
            }
            else if (name == "Td" || name == "TD")
            {
                if (op.Operands.Count >= 2)
                {
                    X += OperandToDouble(op.Operands[0], 0) * curA;
                    Y += OperandToDouble(op.Operands[1], 0) * curD;
                    penX = X;
                    posOpIdx = i;
                    tmA = curA;
                }
            }
            else if (name == "T*" || name == "'" || name == "\"") { lineOk = false; blockValid = false; }
            else if (name == "Tj" || name == "TJ")
            {
                // A show on an unusable line invalidates the whole block, so none of its
                // positioning ops become anchors.
                if (!lineOk) { blockValid = false; continue; }

                bool hasGap = op.GapCloseOrigWidth > 0 && op.GapCloseNewWidth >= 0;
                string textStr = ExtractOperatorText(op, activeFont);
                if (textStr.Length == 0 && !hasGap)
                    continue;

                // Example: size 10, Tz 100, a 1 gives 0.01 user units per thousandth of text
                // space. A flagged width of 3000 spans 30 units.
                double lfFactor = fontSize * (hScale / 100) * curA / 1000.0;
                // Flagged segments are measured by their original width. Left and Right therefore
                // describe the layout before replacement.
                double penW = hasGap ? op.GapCloseOrigWidth * lfFactor : CalculateOperatorWidth(op, activeFont, fontSize) * (hScale / 100) * curA;
                var gl = FindOrCreateGapLine(lines, lineIndex, ctmGen, Y);
                gl.CtmScale = ctmProd == 0 ? 1 : Math.Abs(ctmProd);
                if (penX < gl.Left) gl.Left = penX;
                if (penX + penW > gl.Right) gl.Right = penX + penW;
                if (hasGap)
                {
                    double fd = (op.GapCloseOrigWidth - op.GapCloseNewWidth) * lfFactor;
                    // Shrinks of 0.75 or less, and any growth, are not added to the line's total.
                    if (fd > 0.75)
                        gl.FlagDelta += fd;
                }
                if (!blockHasText)
                {
                    blockHasText = true; blockAnchorIdx = posOpIdx; blockAnchorTmA = tmA;
                    blockY = Y; blockGen = ctmGen;
                }
                else if (Math.Abs(Y - blockY) >= 0.5)
                    blockSingleLine = false;
                penX += penW;
            }
        }
        CommitBlock();
        return lines;
    }

    /// <summary>
    /// Infers a grid line's column alignment from the other lines of the same CTM
    /// generation: CENTERED when its span center matches the group center and it is
    /// staggered on both sides, RIGHT when at least two other lines share its right
    /// edge (more than share its left edge) and its start is staggered. Left is the
    /// default.
    /// </summary>
    private static GapLineAlign InferGapLineAlignment(GapLine line, List<GapLine> lines)
    {
        if (!line.HasWidth)
            return GapLineAlign.Left;

        // Tolerances are given in page units and divided by the CTM scale. Example: with scale 2
        // the stagger needed is 12.5 text units and the centre tolerance is 0.75.
        double s = line.CtmScale > 0 ? line.CtmScale : 1;
        double centerTol = 1.5 / s;
        double edgeTol = 8.0 / s;
        double stagger = 25.0 / s;
        double minSpan = 20.0 / s;

        double gl = line.Left, gr = line.Right;
        int countOthers = 0, countR = 0, countSameRight = 0, countSameLeft = 0;

        for (int i = 0; i < lines.Count; i++)
        {
            var other = lines[i];
            if (ReferenceEquals(other, line) || other.Gen != line.Gen || !other.HasWidth)
                continue;
            // Lines narrower than minSpan neither vote nor widen the group span.
            if (other.Right - other.Left < minSpan)
                continue;
            countOthers++;
            if (other.Left < gl) gl = other.Left;
            if (other.Right > gr) gr = other.Right;
            if (Math.Abs(other.Right - line.Right) <= centerTol) countSameRight++;
            if (Math.Abs(other.Left - line.Left) <= centerTol) countSameLeft++;
        }

        // At least two other qualifying lines in the same generation are needed before anything
        // but Left is inferred.
        if (countOthers < 2)
            return GapLineAlign.Left;

        double ownC = (line.Left + line.Right) * 0.5;
        double groupC = (gl + gr) * 0.5;

        // Centred needs the span centre to be within edgeTol of the group centre and the line to
        // be indented by at least the stagger on both sides. This keeps full-width rows Left.
        if (Math.Abs(ownC - groupC) <= edgeTol && line.Left - gl >= stagger && gr - line.Right >= stagger)
            return GapLineAlign.Center;

        // Right-alignment is checked after Centred, so a row that qualifies as both is treated as
        // centred.
        if (countSameRight >= 2 && countSameRight > countSameLeft && line.Left - gl >= stagger)
            return GapLineAlign.Right;

        return GapLineAlign.Left;
    }

    /// <summary>
    /// Forward gap-closing scan: each text segment on a line picks up the shrink
    /// accumulated by the earlier flagged segments of that line (same CTM generation
    /// and Y bin), and the positioning op in front of it is shifted left by the
    /// change in correction. A segment starting more than 1.2 font sizes past the
    /// line's original pen end aborts the line. Returns the aborted lines.
    /// </summary>
    private static List<(int Gen, double Y)> ForwardCloseGaps(List<ContentOperator> operators, Dictionary<string, FontInfo> fonts)
    {
        var aborted = new List<(int Gen, double Y)>();

        // Gap entries indexed by (ctm generation, y bin): the per-segment line
        // lookup is a dictionary probe instead of a linear scan.
        var lineIndex = new Dictionary<long, List<GapEntry>>();

        FontInfo? activeFont = null;
        double fontSize = 12;
        double hScale = 100;
        double curA = 1, curD = 1;
        double X = 0, Y = 0;
        double penX = 0;
        bool lineOk = true;
        double correction = 0;
        bool posOpUsed = false;
        int prePosOpIdx = -1;
        int ctmGen = 0, ctmCounter = 0;
        var ctmStack = new Stack<int>();

        for (int i = 0; i < operators.Count; i++)
        {
            var op = operators[i];
            string name = op.Operator;

            if (name == "Tf" && op.Operands.Count >= 2)
            {
                activeFont = op.Operands[0] is PdfName fn && fonts.TryGetValue(fn.Value, out var fi) ? fi : null;
                fontSize = OperandToDouble(op.Operands[1], fontSize);
            }
            else if (name == "Tz" && op.Operands.Count >= 1) hScale = OperandToDouble(op.Operands[0], hScale);
            else if (name == "cm")
            {
                // CTM generation: a new token per cm, saved and restored with q/Q.
                ctmGen = ++ctmCounter;
            }
            else if (name == "q") ctmStack.Push(ctmGen);
            else if (name == "Q")
            {
                // An unbalanced Q leaves the generation unchanged instead of failing.
                if (ctmStack.Count > 0) ctmGen = ctmStack.Pop();
            }
            else if (name == "BT")
            {
                // Correction is reset only at BT and Tm. A Td keeps it, so the later step is
                // measured against shifts already applied on this line.
                curA = 1; curD = 1; X = 0; Y = 0; penX = 0; lineOk = true; correction = 0; posOpUsed = false; prePosOpIdx = -1;
            }
            else if (name == "Tm" && op.Operands.Count >= 6)
            {
                double a = OperandToDouble(op.Operands[0], 1);
                double b = OperandToDouble(op.Operands[1], 0);
                double c = OperandToDouble(op.Operands[2], 0);
                double d = OperandToDouble(op.Operands[3], 1);
                lineOk = b == 0 && c == 0 && a > 0 && d != 0;
                curA = a == 0 ? 1 : a;
                curD = d == 0 ? 1 : d;
                X = OperandToDouble(op.Operands[4], 0);
                Y = OperandToDouble(op.Operands[5], 0);
                penX = X;
                correction = 0;
                posOpUsed = false;
                prePosOpIdx = i;
            }
            else if (name == "Td" || name == "TD")
            {
                if (op.Operands.Count >= 2)
                {
                    X += OperandToDouble(op.Operands[0], 0) * curA;
                    Y += OperandToDouble(op.Operands[1], 0) * curD;
                    penX = X;
                    posOpUsed = false;
                    prePosOpIdx = i;
                }
            }
            else if (name == "T*" || name == "'" || name == "\"")
            {
                lineOk = false; // text leaves single-line positioning
            }
            else if (name == "Tj" || name == "TJ")
            {
                if (!lineOk) continue;

                bool hasGap = op.GapCloseOrigWidth > 0 && op.GapCloseNewWidth >= 0;
                string textStr = ExtractOperatorText(op, activeFont);
                if (textStr.Length == 0 && !hasGap)
                    continue;

                var entry = FindGapEntry(lineIndex, Y, ctmGen);
                double entryDelta;
                if (entry == null)
                {
                    entryDelta = 0;
                }
                else if (penX < entry.MatchStartX - 0.5)
                {
                    // Left of the line's first flagged segment: a different column
                    // that merely shares the bin.
                    entryDelta = 0;
                }
                else if (prePosOpIdx <= entry.LastFlagOpIdx)
                {
                    // No Td/Tm since the last flagged text: the same column keeps
                    // the current correction.
                    entryDelta = correction;
                }
                else
                {
                    // Example: size 10, Tz 100, a 1 gives a threshold of 12 past the original pen
                    // end. The threshold is never less than 1.
                    double minGap = 1.2 * fontSize * (hScale / 100) * Math.Abs(curA);
                    if (minGap < 1.0) minGap = 1.0;

                    if (penX - entry.PenEndOrig > minGap)
                    {
                        // Segment starts well past the line's original pen end:
                        // the line is not closable, abort it.
                        aborted.Add((ctmGen, entry.Y));
                        // Removing the entry from its bucket makes later segments on this Y start
                        // a fresh entry with its own MatchStartX.
                        if (lineIndex.TryGetValue(GapKey(entry.CtmGen, entry.Y), out var bucket))
                            bucket.Remove(entry);
                        entry = null;
                        entryDelta = 0;
                    }
                    else
                    {
                        entryDelta = entry.Delta;
                    }
                }

                // Shift the positioning op in front of the first text after it by
                // the change in correction.
                double step = entryDelta - correction;
                // posOpUsed stops one Td or Tm from being shifted twice when several shows follow
                // it. Steps of 0.01 or less are ignored.
                if (Math.Abs(step) > 0.01 && prePosOpIdx >= 0 && !posOpUsed)
                {
                    // Example: correction 0 and entry delta 8 give a step of 8. A Td with a = 1
                    // loses 8 from tx, moving the rest of the line left by 8.
                    ApplyGapShift(operators[prePosOpIdx], step, curA);
                    correction = entryDelta;
                }

                double lineFactor = fontSize * (hScale / 100) * curA / 1000.0;

                if (hasGap)
                {
                    double origWidth = op.GapCloseOrigWidth * lineFactor;
                    double newWidth = op.GapCloseNewWidth * lineFactor;
                    double groupFd = origWidth - newWidth;

                    // Changes of 0.75 or less are not recorded. Growth above that threshold is
                    // recorded as a negative delta.
                    if (Math.Abs(groupFd) > 0.75)
                    {
                        if (entry != null)
                        {
                            entry.Delta += groupFd;
                            // The pen end grows with the original widths, so the abort test
                            // compares against the layout before replacement.
                            entry.PenEndOrig = Math.Max(entry.PenEndOrig, penX + origWidth);
                            entry.LastFlagOpIdx = i;
                        }
                        else
                        {
                            // No entry on this line yet: the first flagged segment
                            // seeds it.
                            var fresh = new GapEntry { Delta = groupFd, Y = Y, PenEndOrig = penX + origWidth, MatchStartX = penX, LastFlagOpIdx = i, CtmGen = ctmGen };
                            long key = GapKey(ctmGen, Y);
                            if (!lineIndex.TryGetValue(key, out var b))
                                lineIndex[key] = b = new List<GapEntry>();
                            b.Add(fresh);
                        }
                    }

                    // The pen advances by the original width, keeping penX in pre-replacement
                    // coordinates like the entries.
                    penX += origWidth;
                }
                else
                {
                    double w = CalculateOperatorWidth(op, activeFont, fontSize) * (hScale / 100) * curA;
                    if (entry != null && penX >= entry.MatchStartX - 0.5)
                        entry.PenEndOrig = Math.Max(entry.PenEndOrig, penX + w);
                    penX += w;
                }
                posOpUsed = true;
            }
        }
        return aborted;
    }
}
