/*
 * Lays out find/replace replacements that need several lines on a PDF page, because of explicit
 * breaks or, in Auto wrap mode, too little room. Begin measures the page, plans a Block per such
 * pair and cuts its replacement to the first line. Flush, given the same session and the edited
 * operator list, inserts the other lines as text objects below. Lines that do not fit either push
 * the content below down, splitting backdrop images into shifted pieces, or are merged with a
 * warning. Stored indexes refer to OriginalOps, the list taken at Begin, and Current finds each
 * operator's live position by reference.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    internal static class TextLineBlock
    {
        /// <summary>
        /// Fraction of the font size used three ways: as the gap kept before an obstacle on the
        /// right (never under 0.5), as the depth of an item's bottom below its baseline (baseline =
        /// bottom + 0.25 × size), and as the gap that makes Flatten insert a space between items.
        /// At size 12 it is 3 units.
        /// </summary>
        private const double SpaceFactor = 0.25;

        /// <summary>
        /// Upper bound on the lowest horizontal scale LineScale may choose. Its floor is
        /// MinHorizontalScale clamped to at least 10 and then capped at this value, so an option of
        /// 70 gives 50, 30 gives 30 and 5 gives 10.
        /// </summary>
        private const double FloorTz = 50;

        /// <summary>
        /// A column narrower than this many font sizes is never word-wrapped; at size 10 that is 80
        /// units of room.
        /// </summary>
        private const double MinWrapColumn = 8;

        /// <summary>
        /// Session made by the latest Begin on this thread, or null; the internal helpers read it
        /// so callers need not pass a session. Each thread sees only its own value.
        /// </summary>
        [ThreadStatic]
        private static Session _current;

        /// <summary>
        /// Most rows one match may cover in MultiRowHits: the row it starts on plus at most two
        /// following rows.
        /// </summary>
        private const int MaxJoinedRows = 3;

        /// <summary>
        /// Shared empty key set passed to MaxLinesBelow when a hit spans no following rows.
        /// </summary>
        private static readonly HashSet<long> EmptyKeys = new HashSet<long>();

        /// <summary>
        /// Shared empty list that BlockFallbackSeed returns on every call without a match.
        /// </summary>
        private static readonly List<int> NoSeed = new List<int>();

        /// <summary>
        /// Builds the session for one page and returns it, or returns null when an argument is null
        /// or there is nothing for this class to do. Only literal pairs with a non-empty search
        /// (not regex by pair or by option) are considered for multi-line layout; regex pairs
        /// always keep their replacement. The returned session's Pairs is the list to replace with,
        /// and it may differ from the input.
        /// </summary>
        internal static Session Begin(
            PdfDocument doc,
            int pageNumber,
            List<ContentOperator> operators,
            List<FindReplacePair> pairs,
            PdfFindReplaceOptions options,
            TextReplacerResult result)
        {
            // Cleared first so that an early return never leaves the previous page's session
            // visible to the helpers.
            _current = null;
            if (operators == null || pairs == null || options == null)
                return null;

            TextWrapMode wrap = options.Wrap;
            bool anyHasBreaks = false, anyGrows = false;
            // A replacement that splits into more than one explicit line sets anyHasBreaks; a
            // single-line one longer than its search sets anyGrows, the only case that Auto
            // wrapping can act on.
            for (int i = 0; i < pairs.Count; i++)
            {
                FindReplacePair p = pairs[i];
                if (p == null || string.IsNullOrEmpty(p.Search) || p.IsRegex || options.UseRegex)
                    continue;
                if (LineGeometry.SplitExplicitLines(p.Replace).Count > 1)
                    anyHasBreaks = true;
                else if ((p.Replace ?? string.Empty).Length > p.Search.Length)
                    anyGrows = true;
            }

            // Rotation comes from the page's inherited Rotate entry; layout works in unrotated
            // page coordinates, so any non-zero rotation takes the flat path below.
            bool rotated = doc != null && pageNumber >= 1 && pageNumber <= doc.Pages.Count
                && IsRotated(doc, doc.Pages[pageNumber - 1 < 0 ? 0 : pageNumber - 1]);

            // No page geometry is usable here, so no block is planned. If no replacement has
            // breaks there is nothing to do; otherwise every break is flattened into one line.
            // This session carries no document or page and is not made current.
            if (doc == null || pageNumber < 1 || pageNumber > doc.Pages.Count || rotated)
            {
                if (!anyHasBreaks)
                    return null;

                var flat = new Session
                {
                    Options = options,
                    Result = result,
                    Pairs = Flattened(pairs, options),
                    OriginalOps = new List<ContentOperator>(operators),
                };
                return flat;
            }

            // Layout is active unless wrapping is Off, or no replacement has breaks and Auto mode
            // has no growing replacement to act on. For example, Auto with one pair whose
            // single-line replacement is longer than its search gives activated = true.
            bool activated = !(wrap == TextWrapMode.Off
                || (!anyHasBreaks && !(wrap == TextWrapMode.Auto && anyGrows)));
            // Nothing multi-line and nothing to wrap: pairs pass through unchanged, but the
            // session is still made current so RightLimitPage and NarrowedPageWidth can measure
            // the page.
            if (!anyHasBreaks && !activated)
            {
                var plain = new Session
                {
                    Doc = doc,
                    Page = doc.Pages[pageNumber - 1],
                    PageNumber = pageNumber,
                    Options = options,
                    Result = result,
                    Pairs = pairs,
                    OriginalOps = new List<ContentOperator>(operators),
                };
                _current = plain;
                return plain;
            }

            var s = new Session
            {
                Doc = doc,
                Page = doc.Pages[pageNumber - 1],
                PageNumber = pageNumber,
                Options = options,
                Result = result,
                Pairs = pairs,
                OriginalOps = new List<ContentOperator>(operators),
            };
            _current = s;

            // Breaks exist but wrapping is Off: the session stays current, yet every break is
            // flattened so each replacement draws as one line.
            if (!activated)
            {
                s.Pairs = Flattened(pairs, options);
                return s;
            }

            // Maps each planned pair, by reference, to its block's lines so the rewrite below can
            // find the first line.
            var plans = new Dictionary<FindReplacePair, List<string>>();
            for (int i = 0; i < pairs.Count; i++)
            {
                FindReplacePair p = pairs[i];
                if (p == null || string.IsNullOrEmpty(p.Search) || p.IsRegex || options.UseRegex)
                    continue;

                List<string> segments = LineGeometry.SplitExplicitLines(p.Replace);
                bool grows = (p.Replace ?? string.Empty).Length > p.Search.Length;
                // A single-line replacement is planned only when Auto mode could wrap it, which
                // needs it to be longer than its search.
                if (segments.Count <= 1 && !(wrap == TextWrapMode.Auto && grows))
                    continue;

                // PlanBlock returns null when geometry is unavailable, the search is not found on
                // the page, or no occurrence yields more than one line.
                Block block = PlanBlock(s, p, segments, wrap);
                if (block != null)
                {
                    s.Blocks.Add(block);
                    plans[p] = block.Lines;
                }
            }

            // Every candidate failed to plan, so the outcome matches layout being off: breaks are
            // flattened.
            if (s.Blocks.Count == 0)
            {
                s.Pairs = Flattened(pairs, options);
                return s;
            }

            // Planned pairs now replace with their first line only, and Flush draws the remaining
            // lines. Other literal pairs have their breaks flattened, and regex pairs keep their
            // replacement.
            s.Pairs = Rewrite(pairs, p =>
            {
                List<string> lines;
                if (plans.TryGetValue(p, out lines))
                    return lines[0];
                return p.IsRegex || options.UseRegex ? p.Replace : LineGeometry.FlattenBreaks(p.Replace);
            });
            return s;
        }

        /// <summary>
        /// Normalises the Rotate value into 0..359, so -90 becomes 270 and 360 becomes 0; a missing
        /// or non-numeric value counts as 0. Any exception while reading it counts as not rotated.
        /// </summary>
        private static bool IsRotated(PdfDocument doc, PdfPage page)
        {
            try
            {
                PdfObj r = doc.GetInheritedAttribute(page.PageDict, "Rotate");
                int angle = ((int)Num(doc.ResolveIfRef(r) ?? new PdfInt(0)) % 360 + 360) % 360;
                return angle != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the pairs with breaks flattened out of every literal replacement; regex
        /// replacements are left as they are.
        /// </summary>
        private static List<FindReplacePair> Flattened(List<FindReplacePair> pairs, PdfFindReplaceOptions options)
        {
            return Rewrite(pairs, p => p.IsRegex || options.UseRegex
                ? p.Replace
                : LineGeometry.FlattenBreaks(p.Replace));
        }

        /// <summary>
        /// Returns a new list with the same order and length, null entries kept in place. A pair
        /// whose computed replacement equals its current one is reused as is; otherwise a new pair
        /// is made with the same Search and IsRegex and the new Replace.
        /// </summary>
        private static List<FindReplacePair> Rewrite(
            List<FindReplacePair> pairs,
            Func<FindReplacePair, string> replacement)
        {
            var rewritten = new List<FindReplacePair>(pairs.Count);
            for (int i = 0; i < pairs.Count; i++)
            {
                FindReplacePair p = pairs[i];
                if (p == null)
                {
                    rewritten.Add(p);
                    continue;
                }

                string r = replacement(p);
                rewritten.Add(ReferenceEquals(r, p.Replace) || r == p.Replace ? p : new FindReplacePair
                {
                    Search = p.Search,
                    Replace = r,
                    IsRegex = p.IsRegex,
                });
            }
            return rewritten;
        }

        /// <summary>
        /// Lays the replacement out at every occurrence of the search on the page and keeps the
        /// layout with the least room to its right, so the line split suits the tightest
        /// occurrence. Only that occurrence's position is used later to draw the extra lines. A
        /// warning is recorded when its lines were merged below the count the text needed.
        /// </summary>
        private static Block PlanBlock(Session s, FindReplacePair pair, List<string> segments, TextWrapMode mode)
        {
            if (!EnsureGeometry(s))
                return null;

            List<Hit> hits = FindHits(s, pair.Search);
            if (hits.Count == 0)
                return null;

            Block best = null;
            for (int i = 0; i < hits.Count; i++)
            {
                Block b = LayOut(s, pair, segments, mode, hits[i]);
                if (b == null)
                    continue;

                if (best == null || b.Room < best.Room)
                    best = b;
            }

            // Needed is fixed in LayOut before any merge, so fewer lines than that means Merge
            // joined some.
            if (best != null && best.Lines.Count < best.Needed)
                Warn(s, best, best.Lines.Count, best.Refusal);

            return best;
        }

        /// <summary>
        /// Splits the replacement into lines at one hit and measures the room they have. Returns
        /// null when the size is unusable, there is at most one font size of room to the right, or
        /// only one line results. Each explicit segment may be word-wrapped. Afterwards the count
        /// is limited by the free space below, backdrop images, the MaxLines option and the fitting
        /// mode, either by planning to push content down or by merging lines.
        /// </summary>
        private static Block LayOut(Session s, FindReplacePair pair, List<string> segments, TextWrapMode mode, Hit hit)
        {
            double size = hit.Size;
            // Text at or below 0.1 units is treated as having no usable size.
            if (size <= 0.1)
                return null;

            FontInfo font = FontFor(s, hit.Item);

            double space = Math.Max(size * SpaceFactor, 0.5);
            // Room runs from the match's start to the nearest obstacle in the same band, less one
            // space. A match at x 100 at size 12, with an image edge at 400 and nothing nearer,
            // gives 400 − 3 − 100 = 297.
            double right = LineRightLimit(s, hit.BandY0, hit.BandY1, hit.EndX, space, hit.BaselineY, size)
                - hit.X;

            if (right <= size)
                return null;

            // An explicit LineSpacing is a multiple of the size (1.5 at size 10 gives 15).
            // Otherwise the leading is measured from neighbouring lines, and 1.2 × size is used
            // when neither gives a positive value.
            double leading = s.Options.LineSpacing > 0
                ? s.Options.LineSpacing * size
                : LineGeometry.MeasuredLeading(hit.BandY0, hit.BandY1, s.LineExtents, size, hit.LineX0, hit.LineX1);
            if (leading <= 0)
                leading = 1.2 * size;

            // If any segment has a character the font reports it cannot encode, the whole block is
            // measured, and later written, with the fallback font.
            bool allFallback = false;
            for (int i = 0; i < segments.Count && !allFallback; i++)
                allFallback = NeedsFallback(s, font, segments[i]);

            Func<string, double> measure = Measurer(s, font, size, allFallback);
            // Smallest horizontal scale, as a fraction, that the wrap test assumes text may still
            // be squeezed to: MinHorizontalScale clamped to 10..100, so 70 gives 0.7.
            double tzFloor = Math.Max(10, Math.Min(100, s.Options.MinHorizontalScale)) / 100.0;

            var lines = new List<string>();
            for (int i = 0; i < segments.Count; i++)
            {
                string seg = segments[i];
                // Wrapping needs Auto mode, a match that ends its line, a mode other than
                // None, and a column at least MinWrapColumn sizes wide.
                bool wrapThis = mode == TextWrapMode.Auto && hit.EndsLine
                    && s.Options.TextFitting != TextFittingMode.None
                    && right >= MinWrapColumn * size
                    && measure(seg) > right / tzFloor;

                // A segment is wrapped only if it would not fit even at the minimum scale. With
                // 200 units of room and a 0.7 floor, only segments wider than about 285.7 are
                // wrapped; narrower ones stay whole and are later narrowed by Tz.
                if (wrapThis)
                    lines.AddRange(LineGeometry.WrapWords(seg, right, measure));
                else
                    lines.Add(seg);
            }

            // A single line needs nothing from this class, so no block is made.
            if (lines.Count <= 1)
                return null;

            // The widest line, capped at the room, sets the block's right edge, which bounds the
            // area searched for free space and for content to push.
            double natural = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                double w = measure(lines[i]);
                if (w > natural)
                    natural = w;
            }
            double grown = Math.Min(right, natural);

            var b = new Block
            {
                Search = pair.Search,
                FullReplacement = pair.Replace,
                Lines = lines,
                Leading = leading,
                Size = size,
                BaselineY = hit.BaselineY,
                AnchorX = hit.X,
                Room = right,
                Left = hit.X,
                Right = hit.X + grown,
                AnchorOp = hit.Item.OpStart,
                PrefixChars = hit.CharIndex,
                FontName = hit.Item.FontResourceName ?? string.Empty,
                TfSize = size,
                AllFallback = allFallback,
                EndsLine = hit.EndsLine,
                Consumed = hit.Consumed,
            };
            // Line count before any merge; Warn compares the drawn count with it.
            b.Needed = lines.Count;

            // Walks back from the match's operator to the nearest Tf with two operands and takes
            // the font resource name and size as written in the stream. The first such Tf ends the
            // search even if its first operand is not a name. TfSize is what each extra line's Tf
            // repeats, while Size stays the measured size.
            for (int i = b.AnchorOp - 1; i >= 0 && i < s.OriginalOps.Count; i--)
            {
                ContentOperator o = s.OriginalOps[i];
                if (o.Operator != "Tf" || o.Operands.Count < 2)
                    continue;

                PdfName n = o.Operands[0] as PdfName;
                if (n != null)
                    b.FontName = n.Value;

                double ts = Num(o.Operands[1]);
                if (ts > 0)
                    b.TfSize = ts;
                break;
            }

            // The limit becomes the smallest of the free space below, the room above painted parts
            // of backdrop images, and the MaxLines option when it is positive.
            b.MaxLines = VerticalRoom(s, b);

            int rasterRoom = RasterRoom(s, b);
            if (rasterRoom < b.MaxLines)
                b.MaxLines = rasterRoom;

            if (s.Options.MaxLines > 0 && b.MaxLines > s.Options.MaxLines)
                b.MaxLines = s.Options.MaxLines;

            // None keeps every line and ignores all room limits.
            if (s.Options.TextFitting == TextFittingMode.None)
                b.MaxLines = lines.Count;

            // Too many lines for the room. Adaptive fitting probes whether the content below can
            // move down by the overflow; 4 lines with room for 2 at leading 14 need 28 units. If
            // the probe finds something to move, the lines are kept and PushDy makes DrawBlock
            // perform the push. Otherwise, and in every other fitting mode, Merge joins trailing
            // lines until MaxLines remain.
            if (lines.Count > b.MaxLines && s.Options.TextFitting != TextFittingMode.None)
            {
                if (s.Options.TextFitting == TextFittingMode.Adaptive)
                {
                    double overflow = (lines.Count - b.MaxLines) * b.Leading;
                    string refusal;
                    int moved = PlanPush(s, b, overflow, s.OriginalOps, true, out refusal);
                    if (moved > 0)
                    {
                        b.PushDy = overflow;
                    }
                    else
                    {
                        // Kept so that PlanBlock's warning can say why nothing was moved.
                        b.Refusal = refusal;
                    }
                }

                if (!(b.PushDy > 0))
                    Merge(lines, b.MaxLines);
            }

            return b;
        }

        /// <summary>
        /// Counts how many lines of this leading fit below the first line before other content gets
        /// in the way. The box spans the first line from a quarter size below its baseline to three
        /// quarters above, across Left..Right. The keys of rows the match itself spans, or an empty
        /// set, are handed on with the text items.
        /// </summary>
        private static int VerticalRoom(Session s, Block b)
        {
            var box = new double[] { b.Left, b.BaselineY - SpaceFactor * b.Size, b.Right, b.BaselineY + 0.75 * b.Size };
            return LineGeometry.MaxLinesBelow(
                s.Paths,
                s.Images,
                s.Box,
                box,
                b.BaselineY,
                b.Size,
                b.Leading,
                b.Left,
                b.Right,
                b.Consumed ?? EmptyKeys,
                s.Texts);
        }

        /// <summary>
        /// Limits the lines by painted areas of backdrop images drawn before the match, that is,
        /// beneath it. For each image the value HighestPaintBelow gives is turned into lines: 1 +
        /// floor((baseline − 0.4 × size − value) / leading), never under 1. Baseline 700, size 10,
        /// leading 12 and paint at 660 give 1 + floor(36 / 12) = 4. Returns int.MaxValue when no
        /// image limits the block.
        /// </summary>
        private static int RasterRoom(Session s, Block b)
        {
            if (s.Images == null || b.Leading <= 0)
                return int.MaxValue;

            double under = b.BaselineY - SpaceFactor * b.Size;
            int limit = int.MaxValue;
            for (int i = 0; i < s.Images.Count; i++)
            {
                ContentItem it = s.Images[i];
                if (it.OpStart >= b.AnchorOp)
                    continue;

                if (!LineGeometry.IsBackdropImage(it, b.Left, under, b.BaselineY + 0.75 * b.Size))
                    continue;

                BackdropRaster raster = Raster(s, it);
                if (raster == null)
                    continue;

                double lowest = raster.HighestPaintBelow(b.Left, b.Right, under);
                if (double.IsNaN(lowest))
                    continue;

                int room = 1 + (int)Math.Floor((b.BaselineY - 0.4 * b.Size - lowest) / b.Leading);
                if (room < 1)
                    room = 1;
                if (room < limit)
                    limit = room;
            }
            return limit;
        }

        /// <summary>
        /// Loads each image's raster once per session, keyed by its original operator index. A
        /// failed load is cached as null too, so it is not retried and the image is skipped
        /// wherever a raster is needed.
        /// </summary>
        private static BackdropRaster Raster(Session s, ContentItem it)
        {
            if (s.Rasters == null)
                s.Rasters = new Dictionary<int, BackdropRaster>();

            BackdropRaster have;
            if (s.Rasters.TryGetValue(it.OpStart, out have))
                return have;

            try { have = BackdropRaster.Load(s.Doc, s.Page, it); }
            catch { have = null; }

            s.Rasters[it.OpStart] = have;
            return have;
        }

        /// <summary>
        /// Right edge that a line starting at 'from' may reach: the page's right limit, pulled in
        /// to one space before the first image, path or text edge found to the right within the
        /// band bandY0..bandY1.
        /// </summary>
        private static double LineRightLimit(
            Session s,
            double bandY0,
            double bandY1,
            double from,
            double space,
            double baselineY,
            double size)
        {
            double limit = LineGeometry.PageRightLimit(s.Box, s.Rightmost);

            double images = LineGeometry.FirstImageEdge(s.Images, bandY0, bandY1, from);
            if (images - space < limit)
                limit = images - space;

            // A zero-width vertical segment at 'from' covering the band, handed to the path
            // search.
            var passOver = new[] { from, bandY0, from, bandY1 };
            double paths = LineGeometry.FirstPathEdge(s.Paths, null, passOver, bandY0, bandY1, from);
            if (paths - space < limit)
                limit = paths - space;

            double texts = LineGeometry.FirstTextEdge(s.Texts, bandY0, bandY1, from, baselineY, size);
            if (texts - space < limit)
                limit = texts - space;

            return limit;
        }

        /// <summary>
        /// Right-hand limit for text near operator aroundIdx in the caller's list, using the
        /// current session's geometry. Returns 0 when there is no session or geometry, when the
        /// page has no images or paths and fewer than two text items, when no text item lies near
        /// the index, or when the limit is not positive or is unbounded.
        /// </summary>
        internal static double RightLimitPage(List<ContentOperator> operators, int aroundIdx)
        {
            Session s = _current;
            if (s == null || operators == null)
                return 0;
            if (!EnsureGeometry(s))
                return 0;
            if (s.Images == null || s.Paths == null)
                return 0;
            if (s.Images.Count == 0 && s.Paths.Count == 0 && (s.Texts == null || s.Texts.Count < 2))
                return 0;

            ContentItem around = TextItemNear(s, operators, aroundIdx);
            if (around == null)
                return 0;

            // The nearby item's own bounds give the band and the start point. A size of 0.1 or
            // less falls back to 10, and the baseline is placed a quarter size above the item's
            // bottom.
            double aroundSize = around.FontSize > 0.1 ? around.FontSize : 10;
            double aroundSpace = Math.Max(aroundSize * SpaceFactor, 0.5);
            double right = LineRightLimit(
                s,
                around.Bounds[1],
                around.Bounds[3],
                around.Bounds[2],
                aroundSpace,
                around.Bounds[1] + SpaceFactor * aroundSize,
                aroundSize);
            if (!(right > 0) || right >= double.MaxValue)
                return 0;

            return right;
        }

        /// <summary>
        /// Returns a narrower page width when a right limit is known: the limit plus 36 units (half
        /// an inch at the default 72 per inch), never more than pageWidth. A limit of 400 on a
        /// 612-wide page gives 436; with no limit pageWidth comes back unchanged.
        /// </summary>
        internal static double NarrowedPageWidth(List<ContentOperator> operators, int aroundIdx, double pageWidth)
        {
            double limit = RightLimitPage(operators, aroundIdx);
            if (!(limit > 0))
                return pageWidth;

            double w = limit + 36;
            return w < pageWidth ? w : pageWidth;
        }

        /// <summary>
        /// Walks back from aroundIdx over at most 64 operators of the caller's list and returns the
        /// text item that starts at the first of them it finds one for. Operators are matched to
        /// original indexes by reference, so ones inserted after Begin are passed over, as are
        /// indexes past the list's end.
        /// </summary>
        private static ContentItem TextItemNear(Session s, List<ContentOperator> operators, int aroundIdx)
        {
            if (s.IndexOf == null || s.TextByOp == null)
                return null;

            for (int i = aroundIdx; i >= 0 && i > aroundIdx - 64; i--)
            {
                int cur;
                ContentItem it;
                if (i < operators.Count
                    && s.IndexOf.TryGetValue(operators[i], out cur)
                    && s.TextByOp.TryGetValue(cur, out it))
                {
                    return it;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the drawn text contains the first line of any multi-line block in the current
        /// session. First lines shorter than four characters never match, and with no session the
        /// answer is false.
        /// </summary>
        internal static bool IsBlockLine(string drawnText)
        {
            Session s = _current;
            if (s == null || string.IsNullOrEmpty(drawnText))
                return false;

            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Block b = s.Blocks[i];
                if (b.Lines.Count <= 1)
                    continue;

                string first = b.Lines[0];
                if (first.Length >= 4 && drawnText.IndexOf(first, StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// For drawn text that holds the first line of a block laid out entirely in the fallback
        /// font, returns a new list holding 0; otherwise the shared empty list. The matching rule
        /// is the same as in IsBlockLine.
        /// </summary>
        internal static List<int> BlockFallbackSeed(string drawnText)
        {
            Session s = _current;
            if (s == null || string.IsNullOrEmpty(drawnText))
                return NoSeed;

            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Block b = s.Blocks[i];
                if (!b.AllFallback || b.Lines.Count <= 1)
                    continue;

                string first = b.Lines[0];
                if (first.Length >= 4 && drawnText.IndexOf(first, StringComparison.Ordinal) >= 0)
                    return new List<int> { 0 };
            }
            return NoSeed;
        }

        /// <summary>
        /// Second step after Begin: draws each planned block's extra lines into the live operator
        /// list, applies any recorded image splits, and copies line counts and shifts into the
        /// matching details. Returns whether the list changed; false when there are no blocks or
        /// the page geometry cannot be read.
        /// </summary>
        internal static bool Flush(
            Session s,
            List<ContentOperator> operators,
            Dictionary<string, FontInfo> fonts,
            List<PdfReplacementDetail> details)
        {
            if (s == null || s.Blocks.Count == 0)
                return false;

            if (!EnsureGeometry(s))
                return false;

            bool changed = false;
            // Blocks are drawn in order of rising baseline, so the block lowest on the page comes
            // first.
            s.Blocks.Sort((a, b) => a.BaselineY.CompareTo(b.BaselineY));
            for (int i = 0; i < s.Blocks.Count; i++)
            {
                if (DrawBlock(s, s.Blocks[i], operators, fonts))
                    changed = true;
            }

            // Image splits come last because the pushes that record them run inside DrawBlock.
            if (EmitRasterPieces(s, operators))
                changed = true;

            Report(s, details);
            return changed;
        }

        /// <summary>
        /// Redraws each pushed backdrop image as horizontal pieces, each shifted down by the total
        /// push covering it and clipped to where it lands. Pushes on the same image are grouped by
        /// its operator index, and groups are handled from the highest opening q index down.
        /// </summary>
        private static bool EmitRasterPieces(Session s, List<ContentOperator> operators)
        {
            if (s.RasterPushes.Count == 0)
                return false;

            bool changed = false;
            var byImage = new Dictionary<int, List<RasterPush>>();
            var order = new List<int>();
            for (int i = 0; i < s.RasterPushes.Count; i++)
            {
                RasterPush p = s.RasterPushes[i];
                List<RasterPush> group;
                if (!byImage.TryGetValue(p.Image.OpStart, out group))
                {
                    group = new List<RasterPush>();
                    byImage[p.Image.OpStart] = group;
                    order.Add(p.Image.OpStart);
                }
                group.Add(p);
            }

            order.Sort((a, b) => byImage[b][0].Open.CompareTo(byImage[a][0].Open));

            for (int oi = 0; oi < order.Count; oi++)
            {
                List<RasterPush> pushes = byImage[order[oi]];
                ContentItem image = pushes[0].Image;
                int open = pushes[0].Open;
                int close = pushes[0].Close;
                double top = image.Bounds[3];
                double bottom = image.Bounds[1];

                // Boundaries are the image's bottom and top plus each push's floor and line
                // bottom, clamped into the image. An image spanning 0..800 with one push from 300
                // to 500 gives edges 0, 300, 500 and 800.
                var boundaries = new SortedSet<double> { bottom, top };
                for (int i = 0; i < pushes.Count; i++)
                {
                    boundaries.Add(Math.Max(bottom, Math.Min(top, pushes[i].Floor)));
                    boundaries.Add(Math.Max(bottom, Math.Min(top, pushes[i].Under)));
                }
                var edges = new List<double>(boundaries);

                var pieces = new List<double[]>();
                // Pieces are built from the top down. A piece's shift is the sum of Dy over the
                // pushes whose range contains its midpoint, and a piece with the same shift as the
                // one above just extends that one downwards. The example above gives 500..800
                // unshifted, 300..500 shifted and 0..300 unshifted.
                for (int i = edges.Count - 1; i > 0; i--)
                {
                    double lo = edges[i - 1];
                    double hi = edges[i];
                    if (hi - lo < 1e-6)
                        continue;

                    double mid = 0.5 * (lo + hi);
                    double dy = 0;
                    for (int j = 0; j < pushes.Count; j++)
                    {
                        if (mid >= pushes[j].Floor && mid <= pushes[j].Under)
                            dy += pushes[j].Dy;
                    }

                    if (pieces.Count > 0 && Math.Abs(pieces[pieces.Count - 1][2] - dy) < 1e-9)
                    {
                        pieces[pieces.Count - 1][0] = lo;
                        continue;
                    }
                    pieces.Add(new[] { lo, hi, dy });
                }

                bool split = false;
                for (int i = 0; i < pieces.Count; i++)
                    if (pieces[i][2] > 0)
                        split = true;
                // An image none of whose pieces moves is left untouched.
                if (!split)
                    continue;

                int openIdx = Current(operators, s.OriginalOps[open]);
                int closeIdx = Current(operators, s.OriginalOps[close]);
                if (openIdx < 0 || closeIdx <= openIdx)
                    continue;

                // Clip rectangles and offsets are worked out in page space and converted with the
                // inverse of the transform in force at the group's q, because the new operators
                // take the group's place there.
                Matrix3x2 toCm = CtmScaleMatrix(s, open);
                Matrix3x2 fromCm;
                if (!toCm.Invert(out fromCm))
                    continue;

                var draws = operators.GetRange(openIdx, closeIdx - openIdx + 1);
                var emitted = new List<ContentOperator>();
                for (int i = 0; i < pieces.Count; i++)
                {
                    double lo = pieces[i][0];
                    double hi = pieces[i][1];
                    double dy = pieces[i][2];

                    emitted.Add(Op("q"));

                    // Each clip is the piece's destination: content that lay between lo and hi,
                    // moved down by dy, lands between lo − dy and hi − dy.
                    double[] r = fromCm.TransformRect(image.Bounds[0], lo - dy, image.Bounds[2], hi - dy);
                    emitted.Add(Op("re", Real(r[0]), Real(r[1]), Real(r[2] - r[0]), Real(r[3] - r[1])));
                    emitted.Add(Op("W"));
                    emitted.Add(Op("n"));

                    if (dy > 0)
                    {
                        double x, y;
                        // The page-space downward shift is converted into the group's user space
                        // before it is written as a translation.
                        fromCm.ApplyVector(0, -dy, out x, out y);
                        emitted.Add(Op("cm", new PdfInt(1), new PdfInt(0), new PdfInt(0), new PdfInt(1), Real(x), Real(y)));
                    }

                    // The first piece reuses the original operators and later pieces get copies,
                    // so no operator object appears twice in the list.
                    if (i == 0)
                        emitted.AddRange(draws);
                    else
                        for (int d = 0; d < draws.Count; d++)
                            emitted.Add(Clone(draws[d]));
                    emitted.Add(Op("Q"));
                }

                // The group, including its own q and Q, is swapped for the run of pieces, each of
                // which draws the whole group.
                operators.RemoveRange(openIdx, closeIdx - openIdx + 1);
                operators.InsertRange(openIdx, emitted);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Inserts lines two onward after the text object that draws line one. Each extra line gets
        /// its own q … Q holding a cm that moves it down i × leading, the font, the common
        /// horizontal scale, zero character and word spacing, and a BT with copies of line one's
        /// carried state and offset and a placeholder Tj. Enclosing clip rectangles are then
        /// widened and a planned push of the content below is applied. Returns false when line one,
        /// its font name or its text object cannot be found.
        /// </summary>
        private static bool DrawBlock(
            Session s,
            Block b,
            List<ContentOperator> operators,
            Dictionary<string, FontInfo> fonts)
        {
            if (b.Lines.Count <= 1)
                return false;

            if (!LocateLineOne(s, b, operators, out int btIdx, out int etIdx, out int showIdx))
                return false;

            List<string> lines = b.Lines;
            // PushDy is non-zero only when LayOut's probe found content it could move.
            double moveDy = b.PushDy;

            FontInfo liveFont = FontFor(s, b.AnchorOp);
            string fontName;
            double fontSize;
            List<ContentOperator> prologue = Prologue(s, operators, btIdx, showIdx, b, liveFont,
                out fontName, out fontSize);
            if (prologue == null)
                return false;

            double ctmY = CtmScaleY(s, b.AnchorOp);
            if (Math.Abs(ctmY) <= 1e-9)
                return false;

            FontInfo drawFont;
            // The caller's font table is preferred for the resource name being written; otherwise
            // the font found through the page geometry is used.
            if (!fonts.TryGetValue(fontName, out drawFont) || drawFont == null)
                drawFont = liveFont;

            double tz = BlockScale(s, b, drawFont, operators, btIdx, ref showIdx, ref etIdx);

            var emitted = new List<ContentOperator>();
            var emittedAt = new List<int>();
            var emittedText = new List<string>();
            for (int i = 1; i < lines.Count; i++)
            {
                // The offset is in user space, so the page leading is divided by the vertical
                // scale in force: leading 14 under a scale of 2 gives −7 for the second line and
                // −14 for the third.
                double dyText = -(i * b.Leading) / ctmY;
                emitted.Add(Op("q"));
                emitted.Add(Op("cm", new PdfInt(1), new PdfInt(0), new PdfInt(0), new PdfInt(1), new PdfInt(0), Real(dyText)));
                emitted.Add(Op("Tf", new PdfName(fontName), Real(fontSize)));
                emitted.Add(Op("Tz", Real(tz)));
                emitted.Add(Op("Tc", new PdfInt(0)));
                emitted.Add(Op("Tw", new PdfInt(0)));
                emitted.Add(Op("BT"));
                for (int j = 0; j < prologue.Count; j++)
                    emitted.Add(Clone(prologue[j]));
                // Records where this line's placeholder Tj sits within the emitted run, so it can
                // be filled once the run is inserted.
                emittedAt.Add(emitted.Count);
                emittedText.Add(lines[i]);
                emitted.Add(Op("Tj", new PdfStr(string.Empty)));
                emitted.Add(Op("ET"));
                emitted.Add(Op("Q"));
            }

            int insert = etIdx + 1;
            operators.InsertRange(insert, emitted);

            // Placeholders are filled from the last one back, so operators added while writing one
            // cannot move those still to be filled.
            for (int i = emittedAt.Count - 1; i >= 0; i--)
                WriteLine(s, operators, insert + emittedAt[i], emittedText[i], drawFont, fontName, fontSize, b.AllFallback);

            // Marked as drawn before the later steps, so Report picks the block up even if the
            // push moves nothing.
            b.Emitted = true;

            WidenEnclosingClips(s, operators, btIdx, b, drawFont, tz);

            if (moveDy > 0)
            {
                string refusal;
                int moved = PlanPush(s, b, moveDy, operators, false, out refusal);
                if (moved > 0)
                {
                    b.VerticalShift = moveDy;
                    b.ItemsMoved = moved;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the horizontal scale, in percent, for the extra lines: the smallest scale that
        /// fits each of them in the room. Unless fitting is None, the result never exceeds line
        /// one's scale. When the match starts its item, ends its line, carries no highlight,
        /// underline or strikethrough, follows a scale of 100 and the mode is not PreserveWidth,
        /// line one is rescaled to the common value too, by editing a Modified Tz before it or by
        /// bracketing its show operator with new Tz operators.
        /// </summary>
        private static double BlockScale(
            Session s,
            Block b,
            FontInfo font,
            List<ContentOperator> operators,
            int btIdx,
            ref int showIdx,
            ref int etIdx)
        {
            double tz = 100;
            for (int i = 1; i < b.Lines.Count; i++)
                tz = Math.Min(tz, LineScale(s, font, b.Lines[i], b));

            if (s.Options.TextFitting == TextFittingMode.None)
                return tz;

            // Looks between line one's show operator and BT for a Tz already marked Modified,
            // stopping at any earlier show operator.
            int priorTz = -1;
            for (int i = showIdx - 1; i > btIdx; i--)
            {
                ContentOperator prev = operators[i];
                if (Shows(prev))
                    break;

                if (prev.Operator == "Tz" && prev.Modified && prev.Operands.Count >= 1)
                {
                    priorTz = i;
                    break;
                }
            }

            // Scale in effect before that point: the nearest Tz earlier in the stream, possibly in
            // an earlier text object, or 100 when there is none.
            double beforeOur = 100;
            for (int i = (priorTz >= 0 ? priorTz : showIdx) - 1; i >= 0; i--)
            {
                if (operators[i].Operator == "Tz" && operators[i].Operands.Count >= 1)
                {
                    beforeOur = Num(operators[i].Operands[0]);
                    break;
                }
            }

            double priorWas = priorTz >= 0 ? Num(operators[priorTz].Operands[0]) : beforeOur;

            bool carried = s.Options.ReplacementHighlightColor != null
                || s.Options.ReplacementUnderline
                || s.Options.ReplacementStrikethrough;
            if (!(b.EndsLine && b.PrefixChars == 0 && !carried && Math.Abs(beforeOur - 100) < 0.01
                && s.Options.TextFitting != TextFittingMode.PreserveWidth))
                return Math.Min(tz, priorWas);

            tz = Math.Min(tz, LineScale(s, font, b.Lines[0], b));
            if (Math.Abs(tz - priorWas) < 0.01)
                return tz;

            // Inserting the restore after the show operator first keeps showIdx valid for the
            // second insert. With the show at 10 and ET at 14, the new Tz lands at 10, the show at
            // 11, the restore at 12 and ET at 16.
            if (priorTz >= 0)
            {
                operators[priorTz].Operands[0] = Real(tz);
            }
            else
            {
                operators.Insert(showIdx + 1, Op("Tz", Real(beforeOur)));
                operators.Insert(showIdx, Op("Tz", Real(tz)));
                showIdx = showIdx + 1;
                etIdx = etIdx + 2;
            }
            return tz;
        }

        /// <summary>
        /// Widens rectangular clips still in force at line one so the block's widest and lowest
        /// lines are not cut off. The target right edge is Left plus the widest line at scale tz
        /// plus 1; the target bottom is baseline − (lines − 1) × leading − 0.3 × size, so three
        /// lines at leading 14 and size 10 from baseline 700 need 669. Only re W n and re W* n
        /// clips under a transform without rotation or skew change, and their edges only move
        /// outward.
        /// </summary>
        private static void WidenEnclosingClips(
            Session s,
            List<ContentOperator> operators,
            int btIdx,
            Block b,
            FontInfo font,
            double tz)
        {
            if (s.IndexOf == null)
                return;

            Func<string, double> measure = Measurer(s, font, b.Size, b.AllFallback);
            double widest = 0;
            for (int i = 0; i < b.Lines.Count; i++)
            {
                double w = measure(b.Lines[i]) * tz / 100.0;
                if (w > widest)
                    widest = w;
            }

            double reach = b.Left + widest + 1;
            double needBottom = b.BaselineY - (b.Lines.Count - 1) * b.Leading - 0.3 * b.Size;
            int depth = 0;
            // Walking backwards, each Q raises the depth and each q lowers it, so a clip counts
            // only at depth zero, inside a group still open at line one. Stopping at 2 keeps i − 2
            // a valid index for the path operator.
            for (int i = btIdx - 1; i >= 2; i--)
            {
                switch (operators[i].Operator)
                {
                    case "Q":
                        depth++;
                        break;

                    case "q":
                        if (depth > 0)
                            depth--;
                        break;

                    case "n":
                    {
                        // Each break in this case ends only the switch; the walk goes on to clips
                        // further out.
                        if (depth > 0)
                            break;

                        string clipOp = operators[i - 1].Operator;
                        if (clipOp != "W" && clipOp != "W*")
                            break;

                        ContentOperator path = operators[i - 2];
                        if (path.Operator != "re" || path.Operands == null || path.Operands.Count < 4)
                            break;

                        int pathAt;
                        // Only rectangles present at Begin have an original index, and that index
                        // is needed to find their transform.
                        if (!s.IndexOf.TryGetValue(path, out pathAt))
                            break;

                        Matrix3x2 toCm = CtmScaleMatrix(s, pathAt);
                        if (Math.Abs(toCm.B) > 1e-6 || Math.Abs(toCm.C) > 1e-6)
                            break;

                        Matrix3x2 fromCm;
                        if (!toCm.Invert(out fromCm))
                            break;

                        List<PdfObj> o = path.Operands;
                        int n = o.Count;
                        double px = Num(o[n - 4]);
                        double py = Num(o[n - 3]);
                        double pw = Num(o[n - 2]);
                        double ph = Num(o[n - 1]);

                        double[] page = toCm.TransformRect(
                            Math.Min(px, px + pw), Math.Min(py, py + ph),
                            Math.Max(px, px + pw), Math.Max(py, py + ph));
                        double newRight = Math.Max(page[2], reach);
                        double newBottom = Math.Min(page[1], needBottom);
                        // The rectangle already reaches both targets, so it stays as it is.
                        if (newRight <= page[2] + 1e-6 && newBottom >= page[1] - 1e-6)
                            break;

                        double[] back = fromCm.TransformRect(page[0], newBottom, newRight, page[3]);
                        o[n - 4] = Real(back[0]);
                        o[n - 3] = Real(back[1]);
                        o[n - 2] = Real(back[2] - back[0]);
                        o[n - 1] = Real(back[3] - back[1]);
                        path.Modified = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Horizontal scale in percent that fits text into the block's room, rounded to two
        /// decimals. It is 100 when fitting is None, the text fits, or there is no room; otherwise
        /// room / width × 100, never below the floor built from FloorTz. Room 180 and width 240
        /// give 75; width 500 gives 36, raised to 50 when MinHorizontalScale is 50.
        /// </summary>
        private static double LineScale(Session s, FontInfo font, string text, Block b)
        {
            if (s.Options.TextFitting == TextFittingMode.None)
                return 100;

            double need = Measurer(s, font, b.Size, b.AllFallback)(text);
            if (need <= b.Room || b.Room <= 0)
                return 100;

            double tz = b.Room / need * 100.0;
            double floor = Math.Min(FloorTz, Math.Max(10, s.Options.MinHorizontalScale));
            if (tz < floor)
                tz = floor;
            return Math.Round(tz, 2);
        }

        /// <summary>
        /// Fills a placeholder show operator with encoded text: in the font's encoding, two-byte
        /// when the font says so, or as a plain string when there is no font. For a block laid out
        /// in the fallback font, every character position is handed to SplitWithFallbackFont and
        /// the session is marked as having used the fallback.
        /// </summary>
        private static void WriteLine(
            Session s,
            List<ContentOperator> operators,
            int idx,
            string text,
            FontInfo font,
            string fontName,
            double size,
            bool allFallback)
        {
            bool twoByte = font != null && font.IsTwoByte;

            List<int> seed = null;
            if (font != null && allFallback)
            {
                seed = new List<int>(text.Length);
                for (int i = 0; i < text.Length; i++)
                    seed.Add(i);
            }

            ContentOperator op = operators[idx];
            op.Operands = new List<PdfObj> { font != null ? FontDecoder.Encode(font, text, twoByte, s.Doc) : new PdfStr(text) };
            op.Modified = true;

            // Empty text leaves the seed empty, so nothing is split.
            if (font == null || seed == null || seed.Count == 0)
                return;

            s.UsedFallback = true;
            TextReplacer.SplitWithFallbackFont(operators, idx, text, seed, font, fontName, twoByte, size, s.Doc, s.Result);
        }

        /// <summary>
        /// Finds, in the live list, the BT and ET around the match's original operator and the show
        /// operator that draws line one. Among show operators in that object whose text, decoded
        /// with the font or byte for byte, contains line one's first word, the first one marked
        /// Modified wins, else the first one found. An empty first word lets every show operator
        /// qualify.
        /// </summary>
        private static bool LocateLineOne(
            Session s,
            Block b,
            List<ContentOperator> operators,
            out int btIdx,
            out int etIdx,
            out int showIdx)
        {
            btIdx = etIdx = showIdx = -1;
            if (s.IndexOf == null)
                return false;

            int origBt = -1, origEt = -1;
            for (int i = b.AnchorOp; i >= 0 && i < s.OriginalOps.Count; i--)
            {
                if (s.OriginalOps[i].Operator == "BT")
                {
                    origBt = i;
                    break;
                }
            }
            for (int i = b.AnchorOp; i < s.OriginalOps.Count; i++)
            {
                if (s.OriginalOps[i].Operator == "ET")
                {
                    origEt = i;
                    break;
                }
            }
            if (origBt < 0 || origEt < 0)
                return false;

            // BT and ET are found in the original list and then mapped by reference to where they
            // now sit.
            btIdx = Current(operators, s.OriginalOps[origBt]);
            etIdx = Current(operators, s.OriginalOps[origEt]);
            if (btIdx < 0 || etIdx <= btIdx)
                return false;

            FontInfo font = FontFor(s, b.AnchorOp);
            string line1Word = FirstWord(b.Lines[0]);

            int untouchedShow = -1;
            for (int i = btIdx + 1; i < etIdx; i++)
            {
                ContentOperator o = operators[i];
                if (!Shows(o))
                    continue;

                if (line1Word.Length > 0
                    && ShownText(o, font).IndexOf(line1Word, StringComparison.Ordinal) < 0
                    && ShownText(o, null).IndexOf(line1Word, StringComparison.Ordinal) < 0)
                    continue;

                if (o.Modified)
                {
                    showIdx = i;
                    break;
                }

                if (untouchedShow < 0)
                    untouchedShow = i;
            }

            if (showIdx < 0)
                showIdx = untouchedShow;

            return showIdx > 0;
        }

        private static bool Shows(ContentOperator op)
        {
            string o = op.Operator;
            return o == "Tj" || o == "TJ" || o == "'" || o == "\"";
        }

        /// <summary>
        /// Text up to the first space, cut to 24 characters: "Hello world" gives "Hello". A string
        /// with no space, or starting with one, is taken whole before the cut.
        /// </summary>
        private static string FirstWord(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            int at = s.IndexOf(' ');
            string word = at > 0 ? s.Substring(0, at) : s;
            return word.Length > 24 ? word.Substring(0, 24) : word;
        }

        /// <summary>
        /// Position of an operator object in the live list, found by reference in a linear scan; -1
        /// when it is no longer there.
        /// </summary>
        private static int Current(List<ContentOperator> operators, ContentOperator op)
        {
            for (int i = 0; i < operators.Count; i++)
                if (ReferenceEquals(operators[i], op))
                    return i;
            return -1;
        }

        /// <summary>
        /// Collects what each extra line must repeat inside its own text object, and the horizontal
        /// offset from line one's last positioning operator to the match. Colour, graphics state,
        /// TL, Ts, Tr and positioning operators are carried as the same objects, which DrawBlock
        /// clones. The offset adds the advance of each show after the last Tm, Td, TD or T*, plus
        /// the characters before the match in its item, and becomes a final Td. Returns null when
        /// no font name is known.
        /// </summary>
        private static List<ContentOperator> Prologue(
            Session s,
            List<ContentOperator> operators,
            int btIdx,
            int showIdx,
            Block b,
            FontInfo font,
            out string fontName,
            out double fontSize)
        {
            fontName = b.FontName;
            // Falls back to the measured size when no Tf size was found.
            fontSize = b.TfSize > 0 ? b.TfSize : b.Size;

            var carried = new List<ContentOperator>();
            double doneDx = 0;
            double tz = 100, tc = 0, tw = 0;
            // Size stays 0 until a Tf is seen, so shows before any Tf in this object add no
            // advance.
            double size = 0;
            FontInfo fnt = font;

            for (int i = btIdx + 1; i < showIdx; i++)
            {
                ContentOperator op = operators[i];
                switch (op.Operator)
                {
                    case "Tf":
                    {
                        if (op.Operands.Count < 2)
                            break;

                        PdfName n = op.Operands[0] as PdfName;
                        size = Num(op.Operands[1]);
                        FontInfo f;
                        if (n != null && s.Fonts != null && s.Fonts.TryGetValue(n.Value, out f))
                            fnt = f;
                        break;
                    }
                    case "Tz":
                        if (op.Operands.Count >= 1)
                            tz = Num(op.Operands[0]);
                        break;

                    case "Tc":
                        if (op.Operands.Count >= 1)
                            tc = Num(op.Operands[0]);
                        break;

                    case "Tw":
                        if (op.Operands.Count >= 1)
                            tw = Num(op.Operands[0]);
                        break;

                    case "sc":
                    case "TL":
                    case "Ts":
                    case "cs":
                    case "gs":
                    case "Tr":
                    case "rg":
                    case "RG":
                    case "SC":
                    case "CS":
                    case "scn":
                    case "SCN":
                    case "G":
                    case "K":
                    case "g":
                    case "k":
                        carried.Add(op);
                        break;

                    // A positioning operator resets the offset, since the carried operator itself
                    // moves to the start of the new line.
                    case "Tm":
                    case "Td":
                    case "TD":
                    case "T*":
                        doneDx = 0;
                        carried.Add(op);
                        break;

                    // These move to the next line and then show text, so the offset restarts with
                    // their own text's advance.
                    case "\"":
                    case "'":
                        doneDx = 0;
                        doneDx += Advance(s, fnt, ShownText(op, fnt), size, tz, tc, tw);
                        break;

                    case "Tj":
                    case "TJ":
                        doneDx += Advance(s, fnt, ShownText(op, fnt), size, tz, tc, tw);
                        break;
                }
            }

            if (fontName.Length == 0)
                return null;

            // A match starting mid-item adds the advance of the item's first PrefixChars
            // characters, measured at the Tf size.
            if (b.PrefixChars > 0)
            {
                ContentItem hit = null;
                if (s.TextByOp != null)
                    s.TextByOp.TryGetValue(b.AnchorOp, out hit);

                string whole = hit == null ? string.Empty : hit.Text ?? string.Empty;
                int take = Math.Min(b.PrefixChars, whole.Length);
                if (take > 0)
                    doneDx += Advance(s, fnt, whole.Substring(0, take), fontSize, tz, tc, tw);
            }

            var prologue = new List<ContentOperator>(carried.Count + 1);
            for (int i = 0; i < carried.Count; i++)
                prologue.Add(carried[i]);
            if (Math.Abs(doneDx) > 0.001)
                prologue.Add(Op("Td", Real(doneDx), new PdfInt(0)));

            return prologue;
        }

        /// <summary>
        /// Width in text space of text shown with the given state: glyph widths in thousandths
        /// times size, plus tc per character and tw per space, all times tz / 100. Widths totalling
        /// 2500 at size 10 give 25; five characters with tc 0.5 add 2.5 and one space with tw 1
        /// adds 1, and tz 80 gives (25 + 2.5 + 1) × 0.8 = 22.8. TJ adjustments are not counted.
        /// </summary>
        private static double Advance(Session s, FontInfo font, string text, double size, double tz, double tc, double tw)
        {
            if (string.IsNullOrEmpty(text) || size <= 0)
                return 0;

            double glyphAdvance = Glyphs(s, font, text) / 1000.0 * size;
            int spaces = 0;
            for (int i = 0; i < text.Length; i++)
                if (text[i] == ' ')
                    spaces++;

            return (glyphAdvance + text.Length * tc + spaces * tw) * (tz / 100.0);
        }

        /// <summary>
        /// Plans and, unless probeOnly, applies a downward move of dy page units for what lies
        /// below the block's first line. Items wholly below move, straddling filled shapes stretch,
        /// and straddling backdrop images drawn beneath are split into bands. Any other straddling
        /// item, form content below, a bottom margin breach or a fixed clip refuses with a reason.
        /// A large enough gap can set a floor under which content stays put. Returns the number of
        /// items that would move or moved; 0 means refused or nothing to do.
        /// </summary>
        private static int PlanPush(
            Session s,
            Block b,
            double dy,
            List<ContentOperator> operators,
            bool probeOnly,
            out string refusal)
        {
            refusal = null;
            if (!(dy > 0.01))
                return 0;

            if (s.Texts == null || s.Paths == null || s.Images == null || s.Box == null)
                return 0;

            // Bottom of the first line, a quarter size below its baseline; items whose top is at
            // or under it count as below.
            double under = b.BaselineY - SpaceFactor * b.Size;
            var texts = new List<ContentItem>();
            var paths = new List<ContentItem>();
            var images = new List<ContentItem>();
            var stretch = new List<ContentItem>();
            var raster = new List<ContentItem>();
            var splits = new List<RasterPush>();
            double lowest = double.MaxValue;

            var kinds = new List<List<ContentItem>> { s.Texts, s.Paths, s.Images };
            for (int k = 0; k < kinds.Count; k++)
            {
                List<ContentItem> items = kinds[k];
                for (int i = 0; i < items.Count; i++)
                {
                    ContentItem it = items[i];
                    if (it.Bounds == null || it.Bounds.Length < 4)
                        continue;

                    // Content inside a form XObject cannot be moved: below the line it refuses the
                    // push, anywhere else it is ignored.
                    if (it.FormPath != null && it.FormPath.Length != 0)
                    {
                        if (it.Bounds[3] <= under)
                        {
                            refusal = "it is drawn inside a form that is used elsewhere";
                            return 0;
                        }
                        continue;
                    }

                    if (it.Bounds[3] <= under)
                    {
                        if (it.Bounds[1] < lowest)
                            lowest = it.Bounds[1];

                        if (k == 0)
                            texts.Add(it);
                        else if (k == 1)
                            paths.Add(it);
                        else
                            images.Add(it);
                        continue;
                    }

                    // Items wholly above the line stay where they are.
                    if (it.Bounds[1] >= under)
                        continue;

                    if (k == 0)
                    {
                        double size = it.FontSize > 0.1 ? it.FontSize : b.Size;
                        // Text on the block's baseline, within 0.3 of the larger size, belongs to
                        // its line and is ignored.
                        if (Math.Abs(it.Bounds[1] + SpaceFactor * size - b.BaselineY) <= 0.3 * Math.Max(size, b.Size))
                            continue;
                    }

                    // Straddling items that do not overlap the block horizontally are left alone.
                    if (it.Bounds[0] >= b.Right - 0.01 || it.Bounds[2] <= b.Left + 0.01)
                        continue;

                    if (k == 1 && (it.Paint == PathPaint.Fill || it.Paint == PathPaint.FillStroke))
                    {
                        stretch.Add(it);
                        continue;
                    }

                    // A straddling image drawn before the match that passes the backdrop test is
                    // split into painted bands instead of refusing the push.
                    if (k == 2 && it.OpStart < b.AnchorOp
                        && LineGeometry.IsBackdropImage(it, b.Left, under, b.BaselineY + 0.75 * b.Size))
                    {
                        if (!PlanRaster(s, it, under, raster, splits, out refusal))
                            return 0;
                    }
                    else
                    {
                        refusal = k == 0 ? "text beside it straddles the line" : "a picture or shape straddles the line";
                        return 0;
                    }
                }
            }

            for (int i = 0; i < raster.Count; i++)
            {
                if (raster[i].Bounds[1] < lowest)
                    lowest = raster[i].Bounds[1];
            }

            // Nothing below needs to move.
            if (texts.Count == 0 && paths.Count == 0 && images.Count == 0 && stretch.Count == 0 && raster.Count == 0)
                return 0;

            var clips = new List<ContentItem>();
            if (s.Clips != null)
            {
                for (int i = 0; i < s.Clips.Count; i++)
                {
                    ContentItem clip = s.Clips[i];
                    if (clip.Bounds == null || clip.Bounds.Length < 4)
                        continue;

                    if ((clip.FormPath == null || clip.FormPath.Length == 0) && clip.Bounds[3] <= under)
                        clips.Add(clip);
                }
            }

            // The floor needs a gap of dy plus one leading, at least 4 units. If none exists and
            // the lowest item would come within 36 units of the page box bottom, the search is
            // retried with half a leading.
            double floor = PushFloor(s, texts, paths, images, clips, stretch, raster, under, dy + Math.Max(b.Leading, 4));
            if (double.IsNaN(floor) && lowest < double.MaxValue && lowest - dy < s.Box[1] + 36)
                floor = PushFloor(s, texts, paths, images, clips, stretch, raster, under, dy + Math.Max(0.5 * b.Leading, 4));

            // With a floor, only items above it move and the gap absorbs the push. If nothing
            // remains above it, the push succeeds without moving anything and counts as 1.
            if (!double.IsNaN(floor))
            {
                Above(texts, floor);
                Above(paths, floor);
                Above(images, floor);
                Above(clips, floor);
                Above(raster, floor);

                lowest = double.MaxValue;
                var kept = new[] { texts, paths, images, raster };
                for (int k = 0; k < kept.Length; k++)
                {
                    List<ContentItem> items = kept[k];
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i].Bounds[1] < lowest)
                            lowest = items[i].Bounds[1];
                    }
                }

                if (texts.Count == 0 && paths.Count == 0 && images.Count == 0 && stretch.Count == 0 && raster.Count == 0)
                    return 1;
            }

            // The lowest moving item must stay at least 36 units above the page box bottom; with
            // the box starting at 0, an item at 50 cannot move down 20.
            if (lowest < double.MaxValue && lowest - dy < s.Box[1] + 36)
            {
                refusal = "it would run past the page's bottom margin";
                return 0;
            }

            if (LeavesItsClip(texts, under, dy) || LeavesItsClip(paths, under, dy) || LeavesItsClip(images, under, dy))
            {
                refusal = "what is below it would be cut off by a clipping area that cannot move";
                return 0;
            }

            var blocks = new List<int[]>();
            var nudges = new List<int>();
            var unnudges = new List<int>();
            var seenBt = new HashSet<int>();
            // Each text object is planned once, through the first of its items met.
            for (int i = 0; i < texts.Count; i++)
            {
                int bt = -1, et = -1;
                for (int j = texts[i].OpStart; j >= 0; j--)
                {
                    if (s.OriginalOps[j].Operator == "BT")
                    {
                        bt = j;
                        break;
                    }
                }
                for (int j = texts[i].OpStart; j < s.OriginalOps.Count; j++)
                {
                    if (s.OriginalOps[j].Operator == "ET")
                    {
                        et = j;
                        break;
                    }
                }
                if (bt < 0 || et < 0)
                {
                    refusal = "text below it is not inside a text object";
                    return 0;
                }

                string why;
                if (seenBt.Add(bt) && !PlanTextObject(s, bt, et, under, floor, blocks, nudges, unnudges, out why))
                {
                    refusal = why;
                    return 0;
                }
            }

            var groups = new List<int[]>();
            for (int i = 0; i < images.Count; i++)
            {
                // Images move by wrapping their enclosing q … Q group in a translation, so each
                // needs one that closes after the image.
                int open = OpeningQ(s.OriginalOps, images[i].OpStart);
                int close = open >= 0 ? ClosingQ(s.OriginalOps, open) : -1;
                if (open < 0 || close < images[i].OpEnd)
                {
                    refusal = "a picture below it is not drawn inside its own graphics group";
                    return 0;
                }

                bool known = false;
                for (int g = 0; g < groups.Count; g++)
                {
                    if (groups[g][0] == open)
                    {
                        known = true;
                        break;
                    }
                }
                if (!known)
                    groups.Add(new[] { open, close });
            }

            // When text is the only thing below besides raster bands and none of its objects gave
            // anything to shift, the push is given up.
            if (blocks.Count == 0 && nudges.Count == 0 && texts.Count > 0
                && paths.Count == 0 && images.Count == 0 && stretch.Count == 0)
                return 0;

            // A probe stops here, before any operator changes, and reports the number of
            // candidates.
            if (probeOnly)
                return texts.Count + paths.Count + images.Count + stretch.Count + raster.Count;

            int moved = 0;
            var done = new HashSet<long>();
            // Paths move first, then clips fully below; only paths count as moved. Items inside an
            // image group are skipped because the group's translation carries them. The key,
            // OpStart shifted left 32 bits XOR OpEnd, keeps an item from being moved twice.
            for (int pass = 0; pass < 2; pass++)
            {
                List<ContentItem> items = pass == 0 ? paths : clips;
                for (int i = 0; i < items.Count; i++)
                {
                    ContentItem it = items[i];
                    if (InGroup(groups, it.OpStart))
                        continue;

                    long key = (long)it.OpStart << 32 ^ (uint)it.OpEnd;
                    if (done.Add(key) && TranslatePath(s, operators, it, -dy) && pass == 0)
                        moved++;
                }
            }

            for (int i = 0; i < stretch.Count; i++)
            {
                if (StretchPath(s, operators, stretch[i], under, -dy))
                    moved++;
            }

            for (int i = 0; i < blocks.Count; i++)
            {
                int bt = blocks[i][0];
                int et = blocks[i][1];
                if (InGroup(groups, bt))
                    continue;

                int first = -1;
                for (int j = bt + 1; j < et; j++)
                {
                    if (Shows(s.OriginalOps[j]))
                    {
                        first = j;
                        break;
                    }
                }
                if (first >= 0 && ShiftText(s, operators, bt, et, first, -dy))
                    moved++;
            }

            for (int i = 0; i < nudges.Count; i++)
            {
                int bt = -1, et = -1;
                for (int j = nudges[i]; j >= 0; j--)
                {
                    if (s.OriginalOps[j].Operator == "BT")
                    {
                        bt = j;
                        break;
                    }
                }
                for (int j = nudges[i]; j < s.OriginalOps.Count; j++)
                {
                    if (s.OriginalOps[j].Operator == "ET")
                    {
                        et = j;
                        break;
                    }
                }
                if (bt >= 0 && et >= 0 && !InGroup(groups, bt) && ShiftText(s, operators, bt, et, nudges[i], -dy))
                    moved++;
            }

            for (int i = 0; i < unnudges.Count; i++)
            {
                int bt = -1, et = -1;
                for (int j = unnudges[i]; j >= 0; j--)
                {
                    if (s.OriginalOps[j].Operator == "BT")
                    {
                        bt = j;
                        break;
                    }
                }
                for (int j = unnudges[i]; j < s.OriginalOps.Count; j++)
                {
                    if (s.OriginalOps[j].Operator == "ET")
                    {
                        et = j;
                        break;
                    }
                }
                // Text past the gap in the same object is shifted back up by dy so it ends where
                // it was.
                if (bt >= 0 && et >= 0 && !InGroup(groups, bt))
                    ShiftText(s, operators, bt, et, unnudges[i], dy);
            }

            // For each group the closing Q is inserted before the q and cm, so the close index
            // just found is still valid.
            groups.Sort((x, y) => y[0].CompareTo(x[0]));
            for (int i = 0; i < groups.Count; i++)
            {
                int open = Current(operators, s.OriginalOps[groups[i][0]]);
                int close = Current(operators, s.OriginalOps[groups[i][1]]);
                if (open < 0 || close < open)
                    continue;

                double ctmY = CtmScaleY(s, groups[i][0]);
                if (!(Math.Abs(ctmY) > 1e-9))
                    continue;

                operators.Insert(close + 1, Op("Q"));
                operators.Insert(open, Op("cm", new PdfInt(1), new PdfInt(0), new PdfInt(0), new PdfInt(1), new PdfInt(0), Real(-dy / ctmY)));
                operators.Insert(open, Op("q"));
                moved++;
            }

            // A split is recorded only when some of its image's bands survived the floor. Its
            // floor is the push floor, or the image's bottom when there is none.
            for (int i = 0; i < splits.Count; i++)
            {
                bool kept = false;
                for (int r = 0; r < raster.Count && !kept; r++)
                    kept = raster[r].OpStart == splits[i].Image.OpStart;
                if (!kept)
                    continue;

                splits[i].Floor = double.IsNaN(floor) ? splits[i].Image.Bounds[1] : floor;
                splits[i].Dy = dy;
                s.RasterPushes.Add(splits[i]);
                moved++;
            }

            return moved;
        }

        /// <summary>
        /// Prepares a backdrop image for splitting. Each painted band below the line, measured 18
        /// units in from each side of the page box, becomes a synthetic image item over the same
        /// operators, so the floor search sees the bands separately, and one split is recorded for
        /// the image. An image that cannot be loaded or has no painted band below is ignored. Fails
        /// only when its group cannot be drawn in pieces.
        /// </summary>
        private static bool PlanRaster(
            Session s,
            ContentItem it,
            double under,
            List<ContentItem> bands,
            List<RasterPush> splits,
            out string refusal)
        {
            refusal = null;
            BackdropRaster raster = Raster(s, it);
            if (raster == null)
                return true;

            List<double[]> painted = raster.PaintedBands(s.Box[0] + 18, s.Box[2] - 18, under);
            if (painted.Count == 0)
                return true;

            int open = OpeningQ(s.OriginalOps, it.OpStart);
            int close = open >= 0 ? ClosingQ(s.OriginalOps, open) : -1;
            if (!SplittableGroup(s, open, close, it.OpStart))
            {
                refusal = "the picture the page is drawn on cannot be drawn in parts";
                return false;
            }

            for (int i = 0; i < painted.Count; i++)
            {
                bands.Add(new ContentItem
                {
                    Kind = ContentItemKind.Image,
                    PageNumber = it.PageNumber,
                    OpStart = it.OpStart,
                    OpEnd = it.OpEnd,
                    Bounds = new[] { it.Bounds[0], painted[i][0], it.Bounds[2], painted[i][1] },
                    Ctm = it.Ctm,
                });
            }

            splits.Add(new RasterPush { Image = it, Open = open, Close = close, Under = under });
            return true;
        }

        /// <summary>
        /// True when the image operator lies strictly between the group's q and Q and every other
        /// operator between them is cm or gs, so the whole group can be repeated once per piece.
        /// </summary>
        private static bool SplittableGroup(Session s, int open, int close, int doIdx)
        {
            if (open < 0 || close <= open || doIdx <= open || doIdx >= close)
                return false;

            for (int i = open + 1; i < close; i++)
            {
                if (i == doIdx)
                    continue;

                string name = s.OriginalOps[i].Operator;
                if (name != "cm" && name != "gs")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Page y at which pushed content may stop. Items below, stretched paths excepted, are
        /// sorted by top from highest down and walked while tracking the lowest bottom so far,
        /// which starts at the line's bottom and is lowered by stretched paths. The first item
        /// whose top leaves a gap of at least need, without splitting a text object or image group,
        /// sets the floor. Bottom 650, tops 640 and 560, bottoms 600 and 500 and need 30 give 560.
        /// Returns NaN when there is none.
        /// </summary>
        private static double PushFloor(
            Session s,
            List<ContentItem> texts,
            List<ContentItem> paths,
            List<ContentItem> images,
            List<ContentItem> clips,
            List<ContentItem> stretch,
            List<ContentItem> raster,
            double under,
            double need)
        {
            var all = new List<ContentItem>(texts.Count + paths.Count + images.Count + clips.Count + raster.Count);
            all.AddRange(texts);
            all.AddRange(paths);
            all.AddRange(images);
            all.AddRange(clips);
            all.AddRange(raster);
            if (all.Count == 0)
                return double.NaN;

            all.Sort((x, y) => y.Bounds[3].CompareTo(x.Bounds[3]));

            // Owner is the BT index for text and the opening q for an image with a closed group,
            // whose q..Q range is kept in groups. Paths, clips and raster bands have neither.
            var owner = new int[all.Count];
            var groups = new int[all.Count][];
            for (int i = 0; i < all.Count; i++)
            {
                ContentItem it = all[i];
                owner[i] = -1;

                bool isText = false;
                for (int j = 0; j < texts.Count; j++)
                {
                    if (ReferenceEquals(texts[j], it))
                    {
                        isText = true;
                        break;
                    }
                }

                if (isText)
                {
                    for (int j = it.OpStart; j >= 0; j--)
                    {
                        if (s.OriginalOps[j].Operator == "BT")
                        {
                            owner[i] = j;
                            break;
                        }
                    }
                    continue;
                }

                bool isImage = false;
                for (int j = 0; j < images.Count; j++)
                {
                    if (ReferenceEquals(images[j], it))
                    {
                        isImage = true;
                        break;
                    }
                }
                if (!isImage)
                    continue;

                int open = OpeningQ(s.OriginalOps, it.OpStart);
                int close = open >= 0 ? ClosingQ(s.OriginalOps, open) : -1;
                if (open >= 0 && close > open)
                {
                    owner[i] = open;
                    groups[i] = new[] { open, close };
                }
            }

            double bottom = under;
            for (int i = 0; i < stretch.Count; i++)
            {
                if (stretch[i].Bounds[1] < bottom)
                    bottom = stretch[i].Bounds[1];
            }

            for (int i = 0; i < all.Count; i++)
            {
                double top = all[i].Bounds[3];
                if (bottom - top >= need && !Straddles(s, all, owner, groups, i))
                    return top;

                if (all[i].Bounds[1] < bottom)
                    bottom = all[i].Bounds[1];
            }
            return double.NaN;
        }

        /// <summary>
        /// Whether splitting the sorted items before index split separates things that must move
        /// together: an item inside an image group on the other side, or text of one object where a
        /// lower item is drawn before an upper one, or where no positioning operator (or own-line
        /// show) separates the last upper item from the first lower one.
        /// </summary>
        private static bool Straddles(Session s, List<ContentItem> items, int[] owner, int[][] groups, int split)
        {
            for (int above = 0; above < split; above++)
            {
                for (int below = split; below < items.Count; below++)
                {
                    if (groups[above] != null
                        && items[below].OpStart > groups[above][0] && items[below].OpStart < groups[above][1])
                        return true;

                    if (groups[below] != null
                        && items[above].OpStart > groups[below][0] && items[above].OpStart < groups[below][1])
                        return true;
                }
            }

            var seen = new HashSet<int>();
            for (int i = 0; i < split; i++)
            {
                if (owner[i] < 0 || !seen.Add(owner[i]))
                    continue;

                int lastAbove = -1;
                int firstBelow = int.MaxValue;
                for (int j = 0; j < items.Count; j++)
                {
                    if (owner[j] != owner[i])
                        continue;

                    if (j < split)
                    {
                        if (items[j].OpStart > lastAbove)
                            lastAbove = items[j].OpStart;
                    }
                    else if (items[j].OpStart < firstBelow)
                    {
                        firstBelow = items[j].OpStart;
                    }
                }

                if (firstBelow == int.MaxValue)
                    continue;

                if (firstBelow < lastAbove || !Repositioned(s, lastAbove + 1, firstBelow, true))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps only items whose top lies above floor; an item whose top is exactly on it stays
        /// put.
        /// </summary>
        private static void Above(List<ContentItem> items, double floor)
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (!(items[i].Bounds[3] > floor))
                    items.RemoveAt(i);
            }
        }

        /// <summary>
        /// True when the original index lies strictly inside any group's q and Q.
        /// </summary>
        private static bool InGroup(List<int[]> groups, int originalIdx)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                if (originalIdx > groups[i][0] && originalIdx < groups[i][1])
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when moving an item down by dy would take its bottom more than 1 unit below the
        /// bottom of a clip that reaches above the line and so does not move. Items already below
        /// their clip are not checked.
        /// </summary>
        private static bool LeavesItsClip(List<ContentItem> items, double under, double dy)
        {
            for (int i = 0; i < items.Count; i++)
            {
                ContentItem it = items[i];
                double[] clip = it.ClipBounds;
                if (clip == null || clip.Length < 4 || clip[3] <= under)
                    continue;

                if (it.Bounds[1] < clip[1] - 1)
                    continue;

                if (it.Bounds[1] - dy < clip[1] - 1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sorts one text object's items by their tops into beside the line (at or above it),
        /// moving, or past the floor, and decides how to shift it. An object with only moving text
        /// is shifted whole. Otherwise drawing order must be beside, then moving, then past, with
        /// repositioning at each border; the moving part gets a nudge down and the past part one
        /// back up. Returns false with a reason when order or positioning forbids that.
        /// </summary>
        private static bool PlanTextObject(
            Session s,
            int bt,
            int et,
            double under,
            double floor,
            List<int[]> blocks,
            List<int> nudges,
            List<int> unnudges,
            out string why)
        {
            why = null;
            int firstMove = -1;
            int lastMove = -1;
            int lastBeside = -1;
            int firstPast = -1;
            bool beside = false;
            for (int i = bt + 1; i < et; i++)
            {
                ContentItem it;
                if (s.TextByOp == null || !s.TextByOp.TryGetValue(i, out it))
                    continue;

                double top = it.Bounds[3];
                if (top > under)
                {
                    beside = true;
                    lastBeside = i;
                }
                else if (!double.IsNaN(floor) && top <= floor)
                {
                    if (firstPast < 0)
                        firstPast = i;
                }
                else
                {
                    if (firstMove < 0)
                        firstMove = i;
                    lastMove = i;
                }
            }

            if (firstMove < 0)
                return true;

            if (!beside && firstPast < 0)
            {
                blocks.Add(new[] { bt, et });
                return true;
            }

            if (lastBeside > firstMove)
            {
                why = "text below it is drawn after text beside it in the same text object";
                return false;
            }

            if (firstPast >= 0 && firstPast < lastMove)
            {
                why = "text past the gap under it is drawn before text that has to move, in the same text object";
                return false;
            }

            if (beside && !Repositioned(s, lastBeside + 1, firstMove, false))
            {
                why = "text below it shares its position with text beside it";
                return false;
            }

            if (firstPast >= 0 && !Repositioned(s, lastMove + 1, firstPast, true))
            {
                why = "text past the gap under it shares its position with text that has to move";
                return false;
            }

            nudges.Add(firstMove);
            if (firstPast >= 0)
                unnudges.Add(firstPast);
            return true;
        }

        /// <summary>
        /// True when a Tm, Td, TD or T* occurs in [from, to), or, with ownLine, when the operator
        /// at 'to' is ' or ", which start a new line themselves.
        /// </summary>
        private static bool Repositioned(Session s, int from, int to, bool ownLine)
        {
            for (int i = Math.Max(0, from); i < to && i < s.OriginalOps.Count; i++)
            {
                string o = s.OriginalOps[i].Operator;
                if (o == "Tm" || o == "Td" || o == "TD" || o == "T*")
                    return true;
            }

            if (ownLine && to >= 0 && to < s.OriginalOps.Count)
            {
                string at = s.OriginalOps[to].Operator;
                if (at == "'" || at == "\"")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The d entry of the last Tm before originalIdx in this text object, or 1; Td operands are
        /// scaled by it, so a vertical shift in text space is divided by it.
        /// </summary>
        private static double TextScaleY(Session s, int bt, int originalIdx)
        {
            double d = 1;
            for (int i = bt + 1; i < originalIdx && i < s.OriginalOps.Count; i++)
            {
                ContentOperator op = s.OriginalOps[i];
                if (op.Operator == "Tm" && op.Operands.Count >= 6)
                    d = Num(op.Operands[op.Operands.Count - 3]);
            }
            return Math.Abs(d) > 1e-9 ? d : 1;
        }

        /// <summary>
        /// Moves text drawn from fromIdx to the object's end by dyPage in page space. The nearest
        /// earlier Tm gets its f entry changed, or a Td its ty; otherwise Td(0, ty) is inserted
        /// after a TD or T*, before an own-line show, or right after BT. Tm and Td edits go to the
        /// objects in OriginalOps, which are the ones the live list holds while they remain in it.
        /// </summary>
        private static bool ShiftText(Session s, List<ContentOperator> operators, int bt, int et, int fromIdx, double dyPage)
        {
            double ctm = CtmScaleY(s, fromIdx);
            if (Math.Abs(ctm) <= 1e-9)
                return false;

            // Page units become user space by dividing by the vertical scale: 20 under a scale of
            // 2 gives 10.
            double dyText = dyPage / ctm;

            string at = s.OriginalOps[fromIdx].Operator;
            bool own = at == "'" || at == "\"";

            int mover = -1;
            if (!own)
            {
                for (int i = fromIdx - 1; i > bt; i--)
                {
                    string o = s.OriginalOps[i].Operator;
                    if (o == "Tm" || o == "Td" || o == "TD" || o == "T*")
                    {
                        mover = i;
                        break;
                    }
                }
            }

            bool changed = false;
            if (mover >= 0 && s.OriginalOps[mover].Operator == "Tm")
            {
                changed = AddToOperand(s.OriginalOps[mover], 6, 5, dyText);
            }
            else if (mover >= 0 && s.OriginalOps[mover].Operator == "Td")
            {
                changed = AddToOperand(s.OriginalOps[mover], 2, 1, dyText / TextScaleY(s, bt, mover));
            }
            else
            {
                int anchor = mover >= 0 ? mover : own ? fromIdx : bt;
                int anchorIdx = Current(operators, s.OriginalOps[anchor]);
                if (anchorIdx < 0)
                    return false;

                int after = own ? anchorIdx : anchorIdx + 1;
                double td = dyText / TextScaleY(s, bt, anchor + 1);
                operators.Insert(after, Op("Td", new PdfInt(0), Real(td)));
                changed = true;
            }

            // Each later Tm sets an absolute position that would undo the shift, so it gets the
            // same change.
            for (int i = fromIdx + 1; i < et; i++)
            {
                if (s.OriginalOps[i].Operator == "Tm" && AddToOperand(s.OriginalOps[i], 6, 5, dyText))
                    changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Adds delta to one of the last count operands, index counted from the first of them:
        /// count 6 and index 5 pick f of a six-operand Tm. Fails when there are fewer than count
        /// operands.
        /// </summary>
        private static bool AddToOperand(ContentOperator op, int count, int index, double delta)
        {
            List<PdfObj> o = op.Operands;
            if (o == null || o.Count < count)
                return false;

            int at = o.Count - count + index;
            o[at] = Real(Num(o[at]) + delta);
            op.Modified = true;
            return true;
        }

        /// <summary>
        /// Moves every construction point of a path by dyPage in page space, converted into the
        /// path's user space through the inverse of its transform; operators no longer in the live
        /// list are skipped.
        /// </summary>
        private static bool TranslatePath(Session s, List<ContentOperator> operators, ContentItem it, double dyPage)
        {
            Matrix3x2 inv;
            if (!it.Ctm.Invert(out inv))
                return false;

            double dx, dy;
            inv.ApplyVector(0, dyPage, out dx, out dy);

            bool changed = false;
            for (int i = it.OpStart; i <= it.OpEnd; i++)
            {
                int at = Current(operators, s.OriginalOps[i]);
                if (at < 0)
                    continue;

                if (Offset(operators[at], dx, dy))
                    changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Stretches a filled shape that straddles the line so its part below moves down while its
        /// top stays. For a rectangle, the edge lying lower on the page moves when it is under the
        /// line: re 100 600 200 100 with an identity transform, line bottom 650 and a push of −20
        /// becomes re 100 580 200 120. For other segments only points below the line move, control
        /// points included.
        /// </summary>
        private static bool StretchPath(
            Session s,
            List<ContentOperator> operators,
            ContentItem it,
            double underPage,
            double dyPage)
        {
            Matrix3x2 inv;
            if (!it.Ctm.Invert(out inv))
                return false;

            double dx, dy;
            inv.ApplyVector(0, dyPage, out dx, out dy);

            bool changed = false;
            for (int i = it.OpStart; i <= it.OpEnd; i++)
            {
                int at = Current(operators, s.OriginalOps[i]);
                if (at < 0)
                    continue;

                ContentOperator op = operators[at];
                List<PdfObj> args = op.Operands;
                switch (op.Operator)
                {
                    case "re":
                    {
                        if (args.Count < 4)
                            break;
                        double x = Num(args[args.Count - 4]);
                        double y = Num(args[args.Count - 3]);
                        double h = Num(args[args.Count - 1]);
                        double x2, y1, y2;
                        it.Ctm.Apply(x, y, out x2, out y1);
                        it.Ctm.Apply(x, y + h, out x2, out y2);
                        if (y1 > y2)
                        {
                            if (y2 < underPage)
                            {
                                args[args.Count - 1] = Real(h + dy);
                                op.Modified = true;
                                changed = true;
                            }
                            break;
                        }
                        if (y1 >= underPage)
                            break;
                        args[args.Count - 3] = Real(y + dy);
                        args[args.Count - 1] = Real(h - dy);
                        op.Modified = true;
                        changed = true;
                        break;
                    }
                    case "m":
                    case "l":
                        if (args.Count < 2 || !Below(it, args, args.Count - 2, underPage))
                            break;
                        Shift(args, args.Count - 2, dx, dy);
                        op.Modified = true;
                        changed = true;
                        break;

                    case "c":
                        if (args.Count < 6)
                            break;
                        for (int k = 6; k >= 2; k -= 2)
                        {
                            if (Below(it, args, args.Count - k, underPage))
                            {
                                Shift(args, args.Count - k, dx, dy);
                                op.Modified = true;
                                changed = true;
                            }
                        }
                        break;

                    case "v":
                    case "y":
                        if (args.Count < 4)
                            break;
                        for (int k = 4; k >= 2; k -= 2)
                        {
                            if (Below(it, args, args.Count - k, underPage))
                            {
                                Shift(args, args.Count - k, dx, dy);
                                op.Modified = true;
                                changed = true;
                            }
                        }
                        break;
                }
            }
            return changed;
        }

        /// <summary>
        /// Whether point i of the operands maps below the line in page space.
        /// </summary>
        private static bool Below(ContentItem it, List<PdfObj> o, int i, double underPage)
        {
            double x, y;
            it.Ctm.Apply(Num(o[i]), Num(o[i + 1]), out x, out y);
            return y < underPage;
        }

        /// <summary>
        /// Shifts all points of a construction operator; a rectangle moves its corner and keeps its
        /// size. Any other operator is left alone and gives false.
        /// </summary>
        private static bool Offset(ContentOperator op, double dx, double dy)
        {
            List<PdfObj> a = op.Operands;
            int n = a.Count;
            switch (op.Operator)
            {
                case "m":
                case "l":
                    if (n < 2)
                        return false;
                    Shift(a, n - 2, dx, dy);
                    break;

                case "c":
                    if (n < 6)
                        return false;
                    Shift(a, n - 6, dx, dy);
                    Shift(a, n - 4, dx, dy);
                    Shift(a, n - 2, dx, dy);
                    break;

                case "v":
                case "y":
                    if (n < 4)
                        return false;
                    Shift(a, n - 4, dx, dy);
                    Shift(a, n - 2, dx, dy);
                    break;

                case "re":
                    if (n < 4)
                        return false;
                    Shift(a, n - 4, dx, dy);
                    break;

                default:
                    return false;
            }
            op.Modified = true;
            return true;
        }

        private static void Shift(List<PdfObj> o, int i, double dx, double dy)
        {
            o[i] = Real(Num(o[i]) + dx);
            o[i + 1] = Real(Num(o[i + 1]) + dy);
        }

        /// <summary>
        /// Index of the innermost q still open at 'at', skipping balanced q … Q pairs before it; -1
        /// when there is none.
        /// </summary>
        private static int OpeningQ(List<ContentOperator> ops, int at)
        {
            int depth = 0;
            for (int i = at - 1; i >= 0; i--)
            {
                string name = ops[i].Operator;
                if (name == "Q")
                {
                    depth++;
                }
                else if (name == "q")
                {
                    if (depth == 0)
                        return i;
                    depth--;
                }
            }
            return -1;
        }

        /// <summary>
        /// Index of the Q matching the q at 'open', counting nested pairs; -1 when it never closes.
        /// </summary>
        private static int ClosingQ(List<ContentOperator> ops, int open)
        {
            int depth = 0;
            for (int i = open + 1; i < ops.Count; i++)
            {
                string name = ops[i].Operator;
                if (name == "q")
                {
                    depth++;
                }
                else if (name == "Q")
                {
                    if (depth == 0)
                        return i;
                    depth--;
                }
            }
            return -1;
        }

        /// <summary>
        /// Joins the last two lines with a space until at most maxLines, never under 1, remain: a,
        /// b, c, d with a limit of 2 become "a" and "b c d".
        /// </summary>
        private static void Merge(List<string> lines, int maxLines)
        {
            if (maxLines < 1)
                maxLines = 1;

            while (lines.Count > maxLines && lines.Count > 1)
            {
                int last = lines.Count - 1;
                lines[last - 1] = (lines[last - 1] + " " + lines[last]).Trim();
                lines.RemoveAt(last);
            }
        }

        /// <summary>
        /// Adds one warning naming the page, search and replacement, the lines needed and fitted,
        /// the refusal reason if any, and the lines drawn. An identical warning already present is
        /// not added again.
        /// </summary>
        private static void Warn(Session s, Block b, int drawn, string refusal)
        {
            if (s.Result == null)
                return;

            var sb = new StringBuilder();
            sb.Append("Page ").Append(s.PageNumber)
              .Append(": \"").Append(Trim(b.Search)).Append("\" → \"")
              .Append(Trim(b.FullReplacement)).Append("\" needed ")
              .Append(b.Needed).Append(b.Needed == 1 ? " line" : " lines")
              .Append(" but only ").Append(b.MaxLines)
              .Append(b.MaxLines == 1 ? " fits" : " fit")
              .Append(" below it");
            if (refusal != null)
                sb.Append(" and ").Append(refusal);
            sb.Append("; it was drawn on ").Append(drawn)
              .Append(drawn == 1 ? " line." : " lines.");

            string msg = sb.ToString();
            if (!s.Result.Warnings.Contains(msg))
                s.Result.Warnings.Add(msg);
        }

        /// <summary>
        /// Replaces line breaks with spaces and cuts text longer than 60 characters to 57 plus
        /// "...", so the result is at most 60.
        /// </summary>
        private static string Trim(string v)
        {
            if (string.IsNullOrEmpty(v))
                return string.Empty;

            v = v.Replace("\r", " ").Replace("\n", " ");
            return v.Length > 60 ? v.Substring(0, 57) + "..." : v;
        }

        /// <summary>
        /// For each drawn block, updates the first replacement detail on this page that still has
        /// at most one line and whose text contains the block's first line; the break keeps each
        /// block to one detail.
        /// </summary>
        private static void Report(Session s, List<PdfReplacementDetail> details)
        {
            if (details == null)
                return;

            for (int i = 0; i < s.Blocks.Count; i++)
            {
                Block b = s.Blocks[i];
                if (!b.Emitted)
                    continue;

                for (int j = 0; j < details.Count; j++)
                {
                    PdfReplacementDetail d = details[j];
                    if (d.PageNumber == s.PageNumber
                        && d.Lines <= 1
                        && d.ReplacementText != null
                        && d.ReplacementText.IndexOf(b.Lines[0], StringComparison.Ordinal) >= 0)
                    {
                        d.Lines = b.Lines.Count;
                        d.LineSpacingUsed = b.Leading;
                        d.VerticalShift = b.VerticalShift;
                        d.ItemsMoved = b.ItemsMoved;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the page's content geometry once per session; later calls return the first
        /// outcome, success meaning Texts is not null. Keeps text outside render modes 3 and 7,
        /// marking paths, clip paths and images, notes the rightmost edge of what it keeps, and
        /// builds the index maps, fonts and line extents. Any exception leaves Texts null, so
        /// geometry stays unavailable for the rest of the session.
        /// </summary>
        private static bool EnsureGeometry(Session s)
        {
            if (s.GeometryTried)
                return s.Texts != null;
            if (s.Doc == null || s.Page == null)
            {
                s.GeometryTried = true;
                return false;
            }
            s.GeometryTried = true;

            try
            {
                var options = new ContentGeometryOptions { IncludeText = true, IncludeImages = true, IncludePaths = true, IncludeContours = false };
                List<ContentItem> all = ContentGeometry.Extract(s.Doc, s.Page, options);
                var texts = new List<ContentItem>();
                var paths = new List<ContentItem>();
                var images = new List<ContentItem>();
                var clips = new List<ContentItem>();
                double rightmost = double.NegativeInfinity;
                for (int i = 0; i < all.Count; i++)
                {
                    ContentItem it = all[i];
                    if (it.Bounds == null || it.Bounds.Length < 4)
                        continue;

                    switch (it.Kind)
                    {
                        case ContentItemKind.Text:
                            int rm = it.TextRenderMode;
                            // Render mode 3 draws text invisibly and 7 only adds it to the clip,
                            // so neither shows on the page.
                            if (rm == 3 || rm == 7)
                                continue;
                            texts.Add(it);
                            break;

                        case ContentItemKind.Path:
                            if (it.IsClip)
                            {
                                clips.Add(it);
                                // This continue skips the rest of the loop step, so clips and
                                // non-marking paths do not count towards Rightmost.
                                continue;
                            }
                            if (!it.Marks)
                                continue;
                            paths.Add(it);
                            break;

                        case ContentItemKind.Image:
                        case ContentItemKind.InlineImage:
                            images.Add(it);
                            break;

                        default:
                            continue;
                    }
                    if (it.Bounds[2] > rightmost)
                        rightmost = it.Bounds[2];
                }
                Comparison<ContentItem> byLeft = (a, b) => a.Bounds[0].CompareTo(b.Bounds[0]);
                paths.Sort(byLeft);
                images.Sort(byLeft);

                s.Texts = texts;
                s.Paths = paths;
                s.Images = images;
                s.Clips = clips;
                s.Rightmost = rightmost;
                s.Box = ContentGeometry.GetPageBox(s.Doc, s.Page);

                // Text items by starting operator, outside forms only; an item sharing another's
                // start replaces it.
                s.TextByOp = new Dictionary<int, ContentItem>();
                for (int i = 0; i < texts.Count; i++)
                    if (texts[i].FormPath == null || texts[i].FormPath.Length == 0)
                        s.TextByOp[texts[i].OpStart] = texts[i];

                // Keys compare by identity, so two operators with equal content still map to their
                // own indexes.
                s.IndexOf = new Dictionary<ContentOperator, int>(ReferenceComparer.Instance);
                for (int i = 0; i < s.OriginalOps.Count; i++)
                    s.IndexOf[s.OriginalOps[i]] = i;

                s.Fonts = FontDecoder.LoadPageFonts(s.Doc, s.Page);
                BuildLines(s);
                return true;
            }
            catch
            {
                s.Texts = null;
                return false;
            }
        }

        /// <summary>
        /// Stores one extent per text row for the leading measurement in LayOut.
        /// </summary>
        private static void BuildLines(Session s)
        {
            var lines = new List<LineGeometry.LineExtent>();
            List<Row> rows = Rows(s);
            for (int i = 0; i < rows.Count; i++)
            {
                Row r = rows[i];
                lines.Add(new LineGeometry.LineExtent(r.X0, r.Y0, r.X1, r.Y1));
            }
            s.LineExtents = lines;
        }

        /// <summary>
        /// Groups text items into rows. Items sorted top to bottom by bottom edge, then left to
        /// right, each join one of the last four rows whose baseline is within 0.3 of the larger
        /// size, or start a new row. Rows grow to cover their items, which end up sorted by left
        /// edge. Items without text are left out.
        /// </summary>
        private static List<Row> Rows(Session s)
        {
            var rows = new List<Row>();
            if (s.Texts == null)
                return rows;

            var sorted = new List<ContentItem>(s.Texts);
            sorted.Sort((a, b) =>
            {
                int c = b.Bounds[1].CompareTo(a.Bounds[1]);
                return c != 0 ? c : a.Bounds[0].CompareTo(b.Bounds[0]);
            });

            for (int i = 0; i < sorted.Count; i++)
            {
                ContentItem it = sorted[i];
                if (string.IsNullOrEmpty(it.Text))
                    continue;

                double size = it.FontSize > 0.1 ? it.FontSize : 10;
                double baseline = it.Bounds[1] + SpaceFactor * size;
                Row row = null;
                for (int j = rows.Count - 1; j >= 0 && j >= rows.Count - 4; j--)
                {
                    if (Math.Abs(rows[j].Baseline - baseline) > 0.3 * Math.Max(size, rows[j].Size))
                        continue;

                    row = rows[j];
                    break;
                }

                if (row == null)
                {
                    row = new Row { Baseline = baseline, Size = size };
                    rows.Add(row);
                }
                if (size > row.Size)
                    row.Size = size;
                if (it.Bounds[0] < row.X0)
                    row.X0 = it.Bounds[0];
                if (it.Bounds[2] > row.X1)
                    row.X1 = it.Bounds[2];
                if (it.Bounds[1] < row.Y0)
                    row.Y0 = it.Bounds[1];
                if (it.Bounds[3] > row.Y1)
                    row.Y1 = it.Bounds[3];
                row.Items.Add(it);
            }

            for (int i = 0; i < rows.Count; i++)
                rows[i].Items.Sort((a, b) => a.Bounds[0].CompareTo(b.Bounds[0]));

            return rows;
        }

        /// <summary>
        /// Joins a row's text, adding a space where the gap between items exceeds a quarter of the
        /// row size and the text does not already end in one. Owner and Offset give, per character,
        /// the item index and the offset within it; an added space belongs to the next item at
        /// offset 0. With fold, each folded character maps to the start of its source in the raw
        /// text.
        /// </summary>
        private static RowText Flatten(Row row, bool fold)
        {
            var rt = new RowText { Row = row };
            var sb = new StringBuilder();
            double prevRight = double.NaN;
            for (int i = 0; i < row.Items.Count; i++)
            {
                ContentItem it = row.Items[i];
                string raw = it.Text ?? string.Empty;
                if (raw.Length == 0)
                    continue;

                if (!double.IsNaN(prevRight) && it.Bounds[0] - prevRight > SpaceFactor * row.Size
                    && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                {
                    sb.Append(' ');
                    rt.Owner.Add(i);
                    rt.Offset.Add(0);
                }

                if (fold)
                {
                    EquivalentText eq = EquivalentText.Create(raw, true);
                    for (int c = 0; c < eq.Text.Length; c++)
                    {
                        int cs, ce, rc;
                        string ns, ne;
                        eq.Map(c, 1, out cs, out ce, out ns, out ne, out rc);
                        rt.Owner.Add(i);
                        rt.Offset.Add(cs);
                    }
                    sb.Append(eq.Text);
                }
                else
                {
                    for (int j = 0; j < raw.Length; j++)
                    {
                        rt.Owner.Add(i);
                        rt.Offset.Add(j);
                    }
                    sb.Append(raw);
                }

                prevRight = it.Bounds[2];
            }
            rt.Text = sb.ToString();
            return rt;
        }

        /// <summary>
        /// Finds every occurrence of the search, folded like the rows, within single rows and
        /// across up to MaxJoinedRows rows. Occurrences may overlap, since scanning resumes one
        /// character after each match.
        /// </summary>
        private static List<Hit> FindHits(Session s, string search)
        {
            var hits = new List<Hit>();
            if (string.IsNullOrEmpty(search) || s.Texts == null)
                return hits;

            bool fold = s.Options.MatchEquivalentCharacters;
            search = EquivalentText.Fold(search, fold);

            StringComparison comparison = s.Options.CaseSensitive
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            List<Row> rows = Rows(s);
            var texts = new List<RowText>(rows.Count);
            for (int r = 0; r < rows.Count; r++)
                texts.Add(Flatten(rows[r], fold));

            for (int r = 0; r < rows.Count; r++)
            {
                RowText rt = texts[r];
                string line = rt.Text;
                int pos = 0;
                while (pos <= line.Length - search.Length)
                {
                    int at = line.IndexOf(search, pos, comparison);
                    if (at < 0)
                        break;

                    pos = at + 1;
                    if (s.Options.WholeWordOnly && !WholeWord(line, at, search.Length))
                        continue;

                    if (at >= rt.Owner.Count)
                        break;

                    hits.Add(MakeHit(rt, at, search.Length, null, 0));
                }

                MultiRowHits(s, texts, r, search, comparison, hits);
            }

            return hits;
        }

        /// <summary>
        /// Finds matches that start in row r and end in following rows. From each start the row
        /// part must end at an item boundary and be a strict prefix of the search; the rest must be
        /// whole following rows, each lower by at most 2.5 sizes and starting within 4 sizes of
        /// this row's left edge, the last equal to what remains. The hit covers only the first
        /// row's part, and the other rows' items go into its consumed keys.
        /// </summary>
        private static void MultiRowHits(
            Session s,
            List<RowText> texts,
            int r,
            string search,
            StringComparison cmp,
            List<Hit> hits)
        {
            RowText rt = texts[r];
            string line = rt.Text;
            if (line.Length == 0 || rt.Owner.Count == 0)
                return;

            double size = rt.Row.Size;
            for (int start = 0; start < line.Length; start++)
            {
                for (int end = start + 1; end <= line.Length; end++)
                {
                    // Row parts are only tried at item boundaries, where the owning item changes
                    // or the row ends.
                    if (end < line.Length && rt.Owner[end] == rt.Owner[end - 1])
                        continue;

                    int inRow = end - start;
                    // Once the row part is as long as the search, or differs from it, longer row
                    // parts cannot match either.
                    if (inRow >= search.Length
                        || string.Compare(line, start, search, 0, inRow, cmp) != 0
                        || (s.Options.WholeWordOnly && !WholeWord(line, start, inRow)))
                        break;

                    string remaining = search.Substring(inRow);
                    // The break between rows stands in for a space: for "Total amount due" over
                    // rows "Total amount" and "due", the remaining " due" loses its space and then
                    // equals the next row.
                    if (line[end - 1] != ' ' && remaining.Length > 0 && remaining[0] == ' ')
                        remaining = remaining.Substring(1);
                    // Only spaces remain, so no following row is needed and this is not a
                    // multi-row match; a longer row part is tried.
                    if (remaining.Trim().Length == 0)
                        continue;

                    var consumed = new HashSet<long>();
                    int rowsTaken = 0;
                    bool complete = false;
                    for (int n = r + 1; n < texts.Count && rowsTaken < MaxJoinedRows - 1; n++)
                    {
                        RowText nxt = texts[n];
                        double descent = texts[n - 1].Row.Baseline - nxt.Row.Baseline;
                        if (descent <= 0 || descent > 2.5 * size
                            || Math.Abs(nxt.Row.X0 - rt.Row.X0) > 4 * size)
                            break;

                        string t = nxt.Text;
                        if (t.Length == 0)
                            break;

                        rowsTaken++;
                        if (string.Compare(t.TrimEnd(), remaining.TrimEnd(), cmp) == 0)
                        {
                            ConsumeRow(consumed, nxt.Row);
                            complete = true;
                            break;
                        }

                        if (remaining.Length <= t.Length
                            || string.Compare(remaining, 0, t, 0, t.Length, cmp) != 0)
                            break;

                        ConsumeRow(consumed, nxt.Row);
                        remaining = remaining.Substring(t.Length);
                        if (t[t.Length - 1] != ' ' && remaining.Length > 0 && remaining[0] == ' ')
                            remaining = remaining.Substring(1);
                    }

                    if (!complete)
                        continue;

                    hits.Add(MakeHit(rt, start, inRow, consumed, rowsTaken));
                    // Scanning resumes just after this row part.
                    start = end - 1;
                    break;
                }
            }
        }

        private static void ConsumeRow(HashSet<long> consumed, Row row)
        {
            for (int i = 0; i < row.Items.Count; i++)
            {
                if (!string.IsNullOrEmpty(row.Items[i].Text))
                    consumed.Add(LineGeometry.ItemKey(row.Items[i]));
            }
        }

        /// <summary>
        /// Builds a hit from a row match: its first item and the match's offset in it, an x
        /// estimated from that offset, the right edge of the last item, a band covering the items
        /// it spans, and a baseline a quarter size above the first item's bottom.
        /// </summary>
        private static Hit MakeHit(RowText rt, int idx, int len, HashSet<long> consumed, int rowsConsumed)
        {
            Row row = rt.Row;
            ContentItem it = row.Items[rt.Owner[idx]];
            int lastOwner = Math.Min(idx + len, rt.Owner.Count) - 1;
            ContentItem last = row.Items[rt.Owner[lastOwner]];

            double size = it.FontSize > 0.1 ? it.FontSize : row.Size;
            double baseline = it.Bounds[1] + SpaceFactor * size;
            double bandY0 = double.MaxValue;
            double bandY1 = double.MinValue;
            for (int i = idx; i <= lastOwner; i++)
            {
                ContentItem w = row.Items[rt.Owner[i]];
                if (w.Bounds[1] < bandY0) bandY0 = w.Bounds[1];
                if (w.Bounds[3] > bandY1) bandY1 = w.Bounds[3];
            }

            // EndsLine stays true only if every non-space character after the match in the row
            // belongs to an item for which OtherElement returns true.
            bool endsLine = true;
            for (int i = idx + len; i < rt.Text.Length && endsLine; i++)
            {
                if (char.IsWhiteSpace(rt.Text[i]))
                    continue;

                if (i < rt.Owner.Count && !LineGeometry.OtherElement(row.Items[rt.Owner[i]], baseline, size))
                    endsLine = false;
            }

            return new Hit
            {
                Item = it,
                CharIndex = rt.Offset[idx],
                X = CharX(it, rt.Offset[idx]),
                EndX = last.Bounds[2],
                Size = size,
                BaselineY = baseline,
                BandY0 = bandY0,
                BandY1 = bandY1,
                LineX0 = row.X0,
                LineX1 = row.X1,
                EndsLine = endsLine,
                Consumed = consumed,
                RowsConsumed = rowsConsumed,
            };
        }

        /// <summary>
        /// False when the character just before or just after the range is a letter, digit or
        /// underscore.
        /// </summary>
        private static bool WholeWord(string line, int at, int len)
        {
            if (at > 0 && (char.IsLetterOrDigit(line[at - 1]) || line[at - 1] == '_'))
                return false;

            int end = at + len;
            if (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '_'))
                return false;

            return true;
        }

        /// <summary>
        /// Estimates a character's x by assuming equal widths: bounds 100..160 with six characters
        /// put index 2 at 120.
        /// </summary>
        private static double CharX(ContentItem it, int charIndex)
        {
            string text = it.Text ?? string.Empty;
            if (charIndex <= 0 || text.Length == 0)
                return it.Bounds[0];

            if (charIndex >= text.Length)
                return it.Bounds[2];

            double width = it.Bounds[2] - it.Bounds[0];
            return it.Bounds[0] + width * charIndex / text.Length;
        }

        private static FontInfo FontFor(Session s, ContentItem it)
        {
            if (s.Fonts == null || it.FontResourceName == null)
                return null;

            FontInfo font;
            return s.Fonts.TryGetValue(it.FontResourceName, out font) ? font : null;
        }

        private static FontInfo FontFor(Session s, int opIndex)
        {
            ContentItem it;
            if (s.TextByOp != null && s.TextByOp.TryGetValue(opIndex, out it))
                return FontFor(s, it);
            return null;
        }

        /// <summary>
        /// Returns a width function in page units for one font and size, with its own cache of
        /// character widths.
        /// </summary>
        private static Func<string, double> Measurer(Session s, FontInfo font, double size, bool allFallback = false)
        {
            var cache = new Dictionary<char, int>();
            return text => string.IsNullOrEmpty(text)
                ? 0
                : Glyphs(s, font, text, cache, allFallback) / 1000.0 * size;
        }

        /// <summary>
        /// True when the font reports positions it cannot encode; any error counts as no.
        /// </summary>
        private static bool NeedsFallback(Session s, FontInfo font, string text)
        {
            if (font == null || string.IsNullOrEmpty(text))
                return false;

            try
            {
                List<int> positions = FontDecoder.GetFallbackPositions(font, text, s.Doc);
                return positions != null && positions.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sum of character widths in thousandths of the size. Characters needing the fallback font
        /// use its WinAnsi width table, indexed from code 32; others use the font's width for the
        /// encoded character, cached per character when a cache is given. A width of 0 or less
        /// becomes 278 for a space and 500 otherwise.
        /// </summary>
        private static double Glyphs(
            Session s,
            FontInfo font,
            string text,
            Dictionary<char, int> cache = null,
            bool allFallback = false)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            HashSet<int> fallbackAt = null;
            if (font != null && !allFallback)
            {
                try
                {
                    List<int> positions = FontDecoder.GetFallbackPositions(font, text, s.Doc);
                    if (positions != null && positions.Count > 0)
                        fallbackAt = new HashSet<int>(positions);
                }
                catch
                {
                }
            }

            FallbackFontData fallback = null;
            FallbackFontData found;
            // The fallback font's data is only looked up when some character needs it.
            if ((fallbackAt != null || allFallback)
                && FallbackFontProvider.TryGet(TextReplacer.GetFallbackFontResourceName(font), out found))
                fallback = found;

            double total = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                bool viaFallback = allFallback || (fallbackAt != null && fallbackAt.Contains(i));
                int width = 0;
                if (viaFallback)
                {
                    byte code;
                    if (fallback != null && TextEncoder.TryEncodeWinAnsiChar(ch, out code) && code >= 32)
                        width = fallback.Widths[code - 32];
                }
                else if (font != null)
                {
                    int known;
                    if (cache != null && cache.TryGetValue(ch, out known))
                    {
                        width = known;
                    }
                    else
                    {
                        try
                        {
                            width = FontDecoder.CalculateTextWidth(font, FontDecoder.Encode(font, ch.ToString(), font.IsTwoByte));
                        }
                        catch
                        {
                            width = 0;
                        }
                        if (cache != null)
                            cache[ch] = width;
                    }
                }

                if (width <= 0)
                    width = ch == ' ' ? 278 : 500;
                total += width;
            }
            return total;
        }

        /// <summary>
        /// Transform in force just before an original operator, replayed from the start of
        /// OriginalOps through q, Q and cm and cached per index. Each cm is applied before the
        /// current matrix, and a Q with nothing saved is ignored.
        /// </summary>
        private static Matrix3x2 CtmScaleMatrix(Session s, int originalIdx)
        {
            if (s.CtmAt == null)
                s.CtmAt = new Dictionary<int, Matrix3x2>();

            Matrix3x2 have;
            if (s.CtmAt.TryGetValue(originalIdx, out have))
                return have;

            Matrix3x2 ctm = Matrix3x2.Identity;
            var saved = new Stack<Matrix3x2>();
            for (int i = 0; i < originalIdx && i < s.OriginalOps.Count; i++)
            {
                ContentOperator op = s.OriginalOps[i];
                if (op.Operator == "q")
                {
                    saved.Push(ctm);
                }
                else if (op.Operator == "Q")
                {
                    if (saved.Count > 0)
                        ctm = saved.Pop();
                }
                else if (op.Operator == "cm" && op.Operands.Count >= 6)
                {
                    ctm = Matrix3x2.FromOperands(op.Operands, op.Operands.Count - 6).Concat(ctm);
                }
            }

            s.CtmAt[originalIdx] = ctm;
            return ctm;
        }

        /// <summary>
        /// Vertical scale entry d of that transform, or 1 when it is near zero.
        /// </summary>
        private static double CtmScaleY(Session s, int originalIdx)
        {
            double d = CtmScaleMatrix(s, originalIdx).D;
            return Math.Abs(d) > 1e-9 ? d : 1;
        }

        /// <summary>
        /// Text shown by an operator: its decoded override if set; for Tj, ' and " the last string
        /// operand; for TJ the strings joined, kerning numbers skipped. Without a font each byte
        /// becomes one character.
        /// </summary>
        private static string ShownText(ContentOperator op, FontInfo font)
        {
            if (op.DecodedTextOverride != null)
                return op.DecodedTextOverride;

            switch (op.Operator)
            {
                case "Tj":
                case "'":
                case "\"":
                {
                    for (int i = op.Operands.Count - 1; i >= 0; i--)
                    {
                        PdfStr str = op.Operands[i] as PdfStr;
                        if (str != null)
                            return font != null ? FontDecoder.Decode(font, str) : Latin(str);
                    }
                    return string.Empty;
                }
                case "TJ":
                {
                    PdfArray array = op.Operands.Count > 0 ? op.Operands[0] as PdfArray : null;
                    if (array == null)
                        return string.Empty;

                    var sb = new StringBuilder();
                    foreach (PdfObj item in array.Items)
                    {
                        PdfStr part = item as PdfStr;
                        if (part != null)
                            sb.Append(font != null ? FontDecoder.Decode(font, part) : Latin(part));
                    }
                    return sb.ToString();
                }
                default:
                    return string.Empty;
            }
        }

        private static string Latin(PdfStr str)
        {
            byte[] bytes = str.GetBytes();
            var sb = new StringBuilder(bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
                sb.Append((char)bytes[i]);
            return sb.ToString();
        }

        /// <summary>
        /// Every operator this class creates is marked Modified.
        /// </summary>
        private static ContentOperator Op(string name, params PdfObj[] operands)
        {
            return new ContentOperator
            {
                Operator = name,
                Operands = new List<PdfObj>(operands),
                Modified = true,
            };
        }

        /// <summary>
        /// Copy with its own operand list, so replacing an operand in it leaves the source alone;
        /// the operand objects themselves are shared.
        /// </summary>
        private static ContentOperator Clone(ContentOperator op)
        {
            return new ContentOperator
            {
                Operator = op.Operator,
                Operands = new List<PdfObj>(op.Operands),
                Modified = true,
            };
        }

        /// <summary>
        /// Values are rounded to four decimals before being written.
        /// </summary>
        private static PdfReal Real(double v)
        {
            return new PdfReal(Math.Round(v, 4));
        }

        /// <summary>
        /// Numeric value of an integer or real operand; anything else counts as 0.
        /// </summary>
        private static double Num(PdfObj o)
        {
            PdfReal r = o as PdfReal;
            if (r != null)
                return r.Value;

            PdfInt n = o as PdfInt;
            if (n != null)
                return n.Value;

            return 0;
        }

        /// <summary>
        /// One planned multi-line replacement at one occurrence of its search.
        /// </summary>
        internal sealed class Block
        {
            public string Search = string.Empty;

            public string FullReplacement = string.Empty;

            public List<string> Lines = new List<string>();

            public double Leading;

            public double Size;

            public double BaselineY;

            public double AnchorX;

            /// <summary>
            /// Distance from the match start to the nearest obstacle on the right, less one space;
            /// LineScale fits lines into it.
            /// </summary>
            public double Room;

            /// <summary>
            /// Horizontal span of the block in page space: the match start, and that plus the
            /// widest line capped at Room.
            /// </summary>
            public double Left;

            public double Right;

            /// <summary>
            /// Lines allowed after the free-space, raster, option and fitting checks.
            /// </summary>
            public int MaxLines;

            /// <summary>
            /// Original index of the operator that starts the matched text item.
            /// </summary>
            public int AnchorOp = -1;

            /// <summary>
            /// Characters of the matched item that come before the match.
            /// </summary>
            public int PrefixChars;

            public string FontName = string.Empty;

            /// <summary>
            /// Size operand of the nearest earlier Tf, repeated in each extra line's Tf.
            /// </summary>
            public double TfSize;

            public bool Emitted;

            /// <summary>
            /// Distance the content below was pushed, and the number of items moved, both copied
            /// out by Report.
            /// </summary>
            public double VerticalShift;

            public int ItemsMoved;

            /// <summary>
            /// Line count before any merge.
            /// </summary>
            public int Needed;

            public string Refusal;

            /// <summary>
            /// Downward push planned by LayOut's probe; 0 when lines were merged instead.
            /// </summary>
            public double PushDy;

            /// <summary>
            /// Whether every line is measured and written with the fallback font.
            /// </summary>
            public bool AllFallback;

            /// <summary>
            /// Whether the match ends its row; wrapping and rescaling line one depend on it.
            /// </summary>
            public bool EndsLine;

            /// <summary>
            /// Keys of items on following rows the match spans, or null for a single-row match.
            /// </summary>
            public HashSet<long> Consumed;
        }

        /// <summary>
        /// Per-page state shared by Begin, Flush and the helpers.
        /// </summary>
        internal sealed class Session
        {
            public PdfDocument Doc;

            public PdfPage Page;

            public int PageNumber;

            public PdfFindReplaceOptions Options;

            public TextReplacerResult Result;

            public List<FindReplacePair> Pairs;

            /// <summary>
            /// Copy of the operator list at Begin; every stored index refers to it, and it holds
            /// the same operator objects as the live list.
            /// </summary>
            public List<ContentOperator> OriginalOps;

            /// <summary>
            /// Original index of each operator object, by identity.
            /// </summary>
            internal Dictionary<ContentOperator, int> IndexOf;

            internal List<ContentItem> Texts;

            internal List<ContentItem> Paths;

            internal List<ContentItem> Images;

            internal List<ContentItem> Clips;

            internal Dictionary<int, ContentItem> TextByOp;

            internal List<LineGeometry.LineExtent> LineExtents;

            /// <summary>
            /// Page box as x0, y0, x1, y1.
            /// </summary>
            internal double[] Box;

            /// <summary>
            /// Right edge of the rightmost kept item, used for the page's right limit.
            /// </summary>
            internal double Rightmost = double.NegativeInfinity;

            /// <summary>
            /// Set once EnsureGeometry has run, whatever the outcome.
            /// </summary>
            internal bool GeometryTried;

            /// <summary>
            /// Cache of transforms by original index.
            /// </summary>
            internal Dictionary<int, Matrix3x2> CtmAt;

            internal Dictionary<string, FontInfo> Fonts;

            public List<Block> Blocks = new List<Block>();

            public bool UsedFallback;

            /// <summary>
            /// Loaded backdrop rasters by original index, null for failed loads.
            /// </summary>
            internal Dictionary<int, BackdropRaster> Rasters;

            /// <summary>
            /// Splits recorded by real pushes, applied by EmitRasterPieces.
            /// </summary>
            internal List<RasterPush> RasterPushes = new List<RasterPush>();
        }

        /// <summary>
        /// A downward push over part of one backdrop image.
        /// </summary>
        internal sealed class RasterPush
        {
            public ContentItem Image;

            /// <summary>
            /// Original indexes of the q and Q around the image.
            /// </summary>
            public int Open;

            public int Close;

            /// <summary>
            /// The part of the image moved by Dy runs from Floor up to Under, the bottom of the
            /// block's first line.
            /// </summary>
            public double Floor;

            public double Under;

            public double Dy;
        }

        /// <summary>
        /// One occurrence of the search on the page.
        /// </summary>
        private sealed class Hit
        {
            public ContentItem Item;

            /// <summary>
            /// Offset of the match within its first item's text.
            /// </summary>
            public int CharIndex;

            public double X;

            public double EndX;

            public double Size;

            public double BaselineY;

            /// <summary>
            /// Vertical extent of the items the match spans.
            /// </summary>
            public double BandY0;

            public double BandY1;

            public double LineX0;

            public double LineX1;

            public bool EndsLine;

            public HashSet<long> Consumed;

            public int RowsConsumed;
        }

        /// <summary>
        /// Compares operators by identity and hashes them by identity, ignoring content.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<ContentOperator>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(ContentOperator a, ContentOperator b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(ContentOperator o)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }

        private sealed class Row
        {
            public double Baseline;

            public double Size;

            /// <summary>
            /// Extents start at extreme values so the first item sets them.
            /// </summary>
            public double X0 = double.MaxValue;

            public double X1 = double.MinValue;

            public double Y0 = double.MaxValue;

            public double Y1 = double.MinValue;

            public readonly List<ContentItem> Items = new List<ContentItem>();
        }

        private sealed class RowText
        {
            public Row Row;

            public string Text = string.Empty;

            /// <summary>
            /// Per character of Text, the index in Row.Items it came from.
            /// </summary>
            public List<int> Owner = new List<int>();

            /// <summary>
            /// Per character, its offset within that item's text.
            /// </summary>
            public List<int> Offset = new List<int>();
        }
    }
}
