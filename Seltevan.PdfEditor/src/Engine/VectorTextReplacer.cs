/*
 * Replaces phrases that a page draws as filled glyph shapes, not as text operators, and writes the
 * result as an incremental update of the PDF. Execute finds the outlined words, groups them by
 * page and line, turns non-overlapping phrase matches into jobs and sorts those jobs down each
 * page. Apply then handles one job: it picks a font, decides how the new text gets its width
 * (fitted in place, with the rest of the line moved sideways, or wrapped with the content below
 * pushed down), deletes the old outlines and draws the new text. Every job shares one
 * ShiftContext, which caches page geometry and records the moves already made, and one
 * EmbeddedFontRegistry, whose font objects are written once at the end. Content-stream edits are
 * collected and flushed once after the last job.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Replaces text drawn as outlined vector glyph paths (no text show operators).
    ///
    ///  - the words are found by <see cref="VectorTextFinder"/>, which groups the page's
    ///    fill paths into glyph outlines, words and lines;
    ///  - the outlines being replaced are deleted from the content stream;
    ///  - the typeface is either the one requested, the best match from
    ///    <see cref="PdfFontMatcher"/>, or the embedded Arimo fallback, with a CJK font
    ///    substituted when the text needs one;
    ///  - the new text is drawn either as filled glyph outlines or with an embedded
    ///    Type0/Identity-H font, placed at the left edge, right edge or middle of the
    ///    original according to the line's alignment;
    ///  - depending on <see cref="PdfVectorTextReplaceOptions.Fit"/> the rest of the line
    ///    may be moved sideways, the text wrapped onto more lines with the content below
    ///    pushed down, or the text shrunk (MinHorizontalScale is the floor).
    ///
    /// Anything that could not be done as asked is reported in the result's warnings.
    /// </summary>
    internal static class VectorTextReplacer
    {
        /// <summary>Resource-name prefix for the embedded fonts added to a page's Resources.</summary>
        private const string FontResourcePrefix = "_VT_F";

        /// <summary>Slack, in points, allowed in geometric comparisons.</summary>
        private const double EdgeTolerance = 2.0;

        /// <summary>Cap height as a fraction of the point size, used to recover a size for
        /// outlines that carry no estimated font size.</summary>
        private const double CapHeightRatio = 0.72;

        /// <summary>Lowest <see cref="PdfFontMatch.Score"/> accepted for matched outlines;
        /// below it the embedded Arimo base font is used instead.</summary>
        internal const double MinUsableFontScore = 0.30;

        /// <summary>Factor applied to the squeezed width of a single line that cannot be
        /// wrapped; above the room it means the replacement will be hard to read, which is
        /// then reported.</summary>
        private const double SevereSqueeze = 0.75;


        /// <summary>
        /// Returns the caller's own array untouched when no outlined word, no job or no
        /// modification comes out. Otherwise it returns a new byte array from the incremental
        /// writer. The steps run in a fixed order: group the words, build the line tables, select
        /// jobs, sort them, apply them all, flush the streams, write the fonts and collect the new
        /// objects.
        /// </summary>
        public static byte[] Execute(PdfDocument doc, byte[] original,
            IList<KeyValuePair<string, string>> pairs, IOcrTextRecognizer ocr,
            PdfVectorTextReplaceOptions opts, PdfVectorTextResult result,
            System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // All words are kept, not only the matched ones, because line extents, neighbours and
            // column runs are measured from every word that the finder placed on a line.
            List<PdfVectorTextHit> words = VectorTextFinder.FindAllWords(doc, ocr, opts, ct);
            if (words.Count == 0)
            {
                return original;   // no outlined words found: nothing to edit
            }
            // Finding the words is the slow step, so cancellation is checked again before any edit
            // starts.
            ct.ThrowIfCancellationRequested();

            // pageOrder keeps page numbers in the order they first appear in the finder's output.
            // SelectJobs and SortForShifting use that order rather than numeric page order.
            List<int> pageOrder = new List<int>();
            Dictionary<int, List<PdfVectorTextHit>> byPage = new Dictionary<int, List<PdfVectorTextHit>>();
            for (int i = 0; i < words.Count; i++)
            {
                PdfVectorTextHit w = words[i];
                List<PdfVectorTextHit> list;
                if (!byPage.TryGetValue(w.PageNumber, out list))
                {
                    list = new List<PdfVectorTextHit>();
                    byPage[w.PageNumber] = list;
                    pageOrder.Add(w.PageNumber);
                }
                list.Add(w);
            }

            // These LineInfo objects live for the whole run. ApplyPush lowers their Y0/Y1 in place
            // after a push, so later jobs see each line where it now is.
            Dictionary<long, LineInfo> lineExtents = BuildLineExtents(words);
            // The per-page lists hold the same LineInfo instances as lineExtents, not copies. A
            // lowering done through one table therefore shows in the other.
            Dictionary<int, List<LineInfo>> pageLines = BuildPageLines(lineExtents);
            // Jobs come out in page, pair and match order. Where two find strings hit the same
            // outlines, the earlier pair wins.
            List<Job> jobs = SelectJobs(pairs, pageOrder, byPage, opts, result.Warnings);
            if (jobs.Count == 0)
            {
                return original;
            }

            // Each job must run after every job above it on its page, because a push or tail move
            // made by an earlier job changes where later jobs' hits and neighbours are.
            SortForShifting(jobs, pageOrder);

            List<StreamModification> streamMods = new List<StreamModification>();
            List<ObjectModification> objectMods = new List<ObjectModification>();
            // The sink hands out new object numbers and receives new objects. The font registry
            // and the per-job edits all write through this one sink.
            ObjectModificationSink objectSink = RegionEditEngine.CreateObjectSink(doc);

            EmbeddedFontRegistry fonts = new EmbeddedFontRegistry(objectSink);
            // One ShiftContext serves every job, so the geometry of each page is extracted once
            // and every recorded shift adds up across jobs.
            ShiftContext shifts = new ShiftContext();
            // Computed from all jobs before any runs. A push planned by one job then neither moves
            // nor counts as an obstacle any outline that another job on the page is about to
            // delete.
            Dictionary<int, HashSet<long>> erasedByPage = ErasedItemKeys(jobs);

            // Marks the start of the per-job edits that the FlushPending call after the loop
            // closes.
            RegionEditEngine.BeginDeferredFlush(streamMods);
            for (int i = 0; i < jobs.Count; i++)
            {
                Apply(doc, jobs[i], lineExtents, pageLines, erasedByPage, opts, objectSink, fonts, shifts, streamMods, objectMods, result);
            }

            // Edit every touched content stream once, after all jobs have been applied.
            RegionEditEngine.FlushPending(doc, streamMods, objectMods, objectSink, result.Warnings);
            // Fonts are written only after every job has drawn. EmbeddedFont.Use records glyph
            // widths and Unicode mappings while lines are emitted, so writing earlier would leave
            // out glyphs used by later jobs.
            fonts.Flush();
            // Runs after fonts.Flush so that the font objects just written to the sink are
            // gathered into objectMods too.
            RegionEditEngine.CollectNewObjects(objectSink, objectMods);

            // When every job was skipped or failed before editing, the input bytes are returned
            // unchanged instead of writing an empty update.
            if (streamMods.Count == 0 && objectMods.Count == 0)
            {
                return original;
            }
            return PdfRewriter.WriteIncrementalWithObjectMods(doc, streamMods, objectMods);
        }

        /// <summary>
        /// Turns the phrase matches into edits. The replacement keeps the match's own prefix
        /// and suffix. Matches without outline items, below the minimum confidence, or
        /// overlapping outlines already claimed by an earlier match are skipped.
        /// </summary>
        private static List<Job> SelectJobs(IList<KeyValuePair<string, string>> pairs,
            List<int> pageOrder, Dictionary<int, List<PdfVectorTextHit>> byPage,
            PdfVectorTextReplaceOptions opts, List<string> warnings)
        {
            // claimed holds the exact outline items already taken on each page. claimedBounds
            // holds the taken rectangles as [x0, y0, x1, y1].
            List<Job> jobs = new List<Job>();
            Dictionary<int, HashSet<ContentItem>> claimed = new Dictionary<int, HashSet<ContentItem>>();
            Dictionary<int, List<double[]>> claimedBounds = new Dictionary<int, List<double[]>>();

            // Loops nest as pages, then find strings, then matches. For example, with the pairs
            // "New York" and "York", the "York" inside an already claimed "New York" is skipped
            // with a warning.
            for (int p = 0; p < pageOrder.Count; p++)
            {
                int pageNumber = pageOrder[p];
                List<PdfVectorTextHit> words = byPage[pageNumber];
                for (int f = 0; f < pairs.Count; f++)
                {
                    string find = pairs[f].Key;
                    List<PdfVectorTextHit> matches = VectorTextFinder.MatchPhrase(
                        words, find, opts.CaseSensitive, opts.WholeWord, false);
                    for (int m = 0; m < matches.Count; m++)
                    {
                        PdfVectorTextHit hit = matches[m];
                        if (hit.Items == null || hit.Items.Count == 0)
                        {
                            continue;   // no outlines to replace
                        }
                        // A match below the minimum confidence is dropped without a warning,
                        // unlike an overlapping one.
                        if (hit.Confidence < opts.MinConfidence)
                        {
                            continue;
                        }
                        // A match is claimed only after it passes every check, so a skipped match
                        // never blocks a later one.
                        if (IsClaimed(pageNumber, hit, claimed, claimedBounds))
                        {
                            warnings.Add("Page " + pageNumber + ": \"" + hit.Text
                                + "\" overlaps outlined text that has already been replaced; it was skipped.");
                            continue;
                        }
                        Claim(pageNumber, hit, claimed, claimedBounds);
                        // A null replacement value becomes empty. Apply treats an empty result (no
                        // prefix or suffix either) as a request to erase the outlines only.
                        jobs.Add(new Job
                        {
                            PageNumber = pageNumber,
                            Hit = hit,
                            Find = find,
                            Replace = hit.MatchPrefix + (pairs[f].Value ?? string.Empty) + hit.MatchSuffix,
                        });
                    }
                }
            }

            return jobs;
        }

        /// <summary>
        /// Two tests, in this order: any item object shared with an earlier claim, then any
        /// intersection between this hit's rectangle and a claimed rectangle on the same page.
        /// Either one makes the hit count as claimed.
        /// </summary>
        private static bool IsClaimed(int page, PdfVectorTextHit hit,
            Dictionary<int, HashSet<ContentItem>> items, Dictionary<int, List<double[]>> bounds)
        {
            HashSet<ContentItem> set;
            if (items.TryGetValue(page, out set) && set != null)
            {
                for (int i = 0; i < hit.Items.Count; i++)
                {
                    if (set.Contains(hit.Items[i]))
                    {
                        return true;
                    }
                }
            }

            // Rectangles are compared in the same [x0, y0, x1, y1] layout that ToBounds produces.
            List<double[]> rects;
            if (bounds.TryGetValue(page, out rects) && rects != null)
            {
                double[] box = ToBounds(hit.Bounds);
                for (int i = 0; i < rects.Count; i++)
                {
                    // Same drawn area, but made of different items.
                    if (ContentGeometry.RectsIntersect(rects[i], box))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Records the hit's items and its rectangle for its page, creating the per-page set and
        /// list on first use.
        /// </summary>
        private static void Claim(int page, PdfVectorTextHit hit,
            Dictionary<int, HashSet<ContentItem>> items, Dictionary<int, List<double[]>> bounds)
        {
            HashSet<ContentItem> set;
            if (!items.TryGetValue(page, out set) || set == null)
            {
                set = new HashSet<ContentItem>();
                items[page] = set;
            }
            for (int i = 0; i < hit.Items.Count; i++)
            {
                set.Add(hit.Items[i]);
            }

            List<double[]> rects;
            if (!bounds.TryGetValue(page, out rects) || rects == null)
            {
                rects = new List<double[]>();
                bounds[page] = rects;
            }
            rects.Add(ToBounds(hit.Bounds));
        }

        /// <summary>
        /// Turns an x, y, width, height rectangle into [x0, y0, x1, y1], the layout that
        /// ContentItem.Bounds uses in the rest of this class. For example X=10, Y=20, W=30, H=5
        /// gives [10, 20, 40, 25].
        /// </summary>
        private static double[] ToBounds(PdfRect r)
        {
            return new double[] { r.X, r.Y, r.X + r.Width, r.Y + r.Height };
        }

        /// <summary>
        /// Bounding box and word spans of one finder line. The extents start inverted, so the first
        /// word sets them. A Y0 still at MaxValue means no word was added, which LineBand and
        /// CollectTail check for.
        /// </summary>
        private sealed class LineInfo
        {
            public double X0 = double.MaxValue;
            public double X1 = double.MinValue;
            public double Y0 = double.MaxValue;
            public double Y1 = double.MinValue;
            /// <summary>
            /// Each entry is a word's [x0, x1]. BuildLineExtents sorts them by left edge, and
            /// ColumnRun relies on that order when it stops at the first wide gap.
            /// </summary>
            public readonly List<double[]> Words = new List<double[]>();
        }

        /// <summary>
        /// A matched phrase waiting to be replaced. Apply may rewrite Replace, joining explicit
        /// line breaks with spaces before it measures.
        /// </summary>
        private sealed class Job
        {
            public int PageNumber;
            public PdfVectorTextHit Hit;
            public string Find = "";
            public string Replace = "";
        }

        // Line extents come from every word the finder placed, not only the matched ones.

        private static Dictionary<long, LineInfo> BuildLineExtents(List<PdfVectorTextHit> words)
        {
            // Folds every word into its line's box and word list. Lines are keyed by LineKey, so
            // the same line index on different pages stays separate.
            Dictionary<long, LineInfo> by = new Dictionary<long, LineInfo>();
            for (int i = 0; i < words.Count; i++)
            {
                PdfVectorTextHit w = words[i];
                long key = LineKey(w.PageNumber, w.LineIndex);
                double x0 = w.Bounds.X, x1 = w.Bounds.X + w.Bounds.Width;
                double y0 = w.Bounds.Y, y1 = w.Bounds.Y + w.Bounds.Height;
                LineInfo li;
                if (!by.TryGetValue(key, out li) || li == null)
                {
                    li = new LineInfo();
                    by[key] = li;
                }
                if (x0 < li.X0) li.X0 = x0;
                if (x1 > li.X1) li.X1 = x1;
                if (y0 < li.Y0) li.Y0 = y0;
                if (y1 > li.Y1) li.Y1 = y1;
                li.Words.Add(new double[] { x0, x1 });
            }

            foreach (LineInfo li in by.Values)
            {
                // The sort happens once, after all words are in. Both ColumnRun loops assume
                // ascending left edges.
                li.Words.Sort(delegate(double[] a, double[] b) { return a[0].CompareTo(b[0]); });
            }
            return by;
        }

        private static long LineKey(int page, int line)
        {
            return ((long)page << 32) ^ (uint)line;
        }

        /// <summary>
        /// Regroups the line table by page for leading measurement and push bookkeeping. A null
        /// entry is skipped.
        /// </summary>
        private static Dictionary<int, List<LineInfo>> BuildPageLines(Dictionary<long, LineInfo> lineExtents)
        {
            Dictionary<int, List<LineInfo>> by = new Dictionary<int, List<LineInfo>>();
            foreach (KeyValuePair<long, LineInfo> pair in lineExtents)
            {
                if (pair.Value == null)
                {
                    continue;
                }
                // Recovers the page number from the upper half of the key that LineKey built.
                int page = (int)(pair.Key >> 32);
                List<LineInfo> lines;
                if (!by.TryGetValue(page, out lines) || lines == null)
                {
                    lines = new List<LineInfo>();
                    by[page] = lines;
                }
                lines.Add(pair.Value);
            }
            return by;
        }

        /// <summary>
        /// Reorders jobs in place. Pages missing from the rank table sort after all known pages.
        /// </summary>
        private static void SortForShifting(List<Job> jobs, List<int> pageOrder)
        {
            // Page order first, then from the top of the page down, then along the line.
            Dictionary<int, int> rank = new Dictionary<int, int>();
            for (int i = 0; i < pageOrder.Count; i++)
            {
                rank[pageOrder[i]] = i;
            }
            int[] order = new int[jobs.Count];
            for (int i = 0; i < jobs.Count; i++)
            {
                order[i] = i;
            }

            // Sort indices into a copy so the comparer never reads a list being reordered.
            List<Job> copy = new List<Job>(jobs);
            // Array.Sort is not stable, so the comparer ends on the original index. That keeps
            // equal jobs in selection order.
            Array.Sort(order, delegate(int a, int b)
            {
                Job ja = copy[a];
                Job jb = copy[b];
                int ra;
                if (!rank.TryGetValue(ja.PageNumber, out ra))
                {
                    ra = int.MaxValue;
                }
                int rb;
                if (!rank.TryGetValue(jb.PageNumber, out rb))
                {
                    rb = int.MaxValue;
                }
                int c = ra.CompareTo(rb);
                if (c != 0)
                {
                    return c;
                }

                // Baselines are rounded to 0.1 pt and compared in reverse, so higher baselines
                // (larger PDF y) come first. Baselines of 700.04 and 700.01 both round to 700.0
                // and fall through to line index, then left edge.
                c = Math.Round(jb.Hit.BaselineY, 1).CompareTo(Math.Round(ja.Hit.BaselineY, 1));
                if (c != 0)
                {
                    return c;
                }
                c = ja.Hit.LineIndex.CompareTo(jb.Hit.LineIndex);
                if (c != 0)
                {
                    return c;
                }
                c = ja.Hit.Bounds.X.CompareTo(jb.Hit.Bounds.X);
                if (c != 0)
                {
                    return c;
                }
                return a.CompareTo(b);
            });

            // The sorted indices are read from the untouched copy, so writing back into jobs
            // cannot disturb them.
            for (int i = 0; i < order.Length; i++)
            {
                jobs[i] = copy[order[i]];
            }
        }

        /// <summary>
        /// Per-run cache of page geometry, plus a record of the sideways and downward moves already
        /// made. Images, Texts and Clips each call Paths first, because Paths fills all four caches
        /// in one extraction. A null cache entry marks a page whose geometry could not be read.
        /// </summary>
        private sealed class ShiftContext
        {
            /// <summary>
            /// Painted, non-clip paths per page, sorted by left edge. ApplyPush lowers their cached
            /// bounds in place after a push.
            /// </summary>
            private readonly Dictionary<int, List<ContentItem>> _paths = new Dictionary<int, List<ContentItem>>();
            private readonly Dictionary<int, List<ContentItem>> _images = new Dictionary<int, List<ContentItem>>();
            private readonly Dictionary<int, List<ContentItem>> _texts = new Dictionary<int, List<ContentItem>>();
            private readonly Dictionary<int, List<ContentItem>> _clips = new Dictionary<int, List<ContentItem>>();

            /// <summary>
            /// Right edge of all paths and images per page, computed on first request.
            /// NegativeInfinity when the page has neither.
            /// </summary>
            private readonly Dictionary<int, double> _rightmost = new Dictionary<int, double>();
            /// <summary>
            /// Running total of the horizontal tail moves made on each line, keyed by LineKey.
            /// </summary>
            private readonly Dictionary<long, double> _lineShift = new Dictionary<long, double>();
            /// <summary>
            /// Each entry is [page, under, dy, floor], as passed to AddVertical. VerticalShift
            /// reads it back.
            /// </summary>
            private readonly List<double[]> _vertical = new List<double[]>();

            /// <summary>
            /// A null result means the page's geometry could not be extracted, which is not the
            /// same as a page with no images.
            /// </summary>
            public List<ContentItem> Images(PdfDocument doc, PdfPage page)
            {
                if (Paths(doc, page) == null)
                {
                    return null;   // geometry unreadable for this page: nothing to consult
                }
                List<ContentItem> imgs;
                return _images.TryGetValue(page.PageNumber, out imgs) ? imgs : null;
            }

            /// <summary>The visible text items of the page, sorted by left edge.</summary>
            public List<ContentItem> Texts(PdfDocument doc, PdfPage page)
            {
                if (Paths(doc, page) == null)
                {
                    return null;
                }
                List<ContentItem> texts;
                return _texts.TryGetValue(page.PageNumber, out texts) ? texts : null;
            }

            /// <summary>
            /// Records that everything on the page at or below <paramref name="under"/> and above
            /// <paramref name="floor"/> was lowered by <paramref name="dy"/>.
            /// </summary>
            public void AddVertical(int pageNumber, double under, double dy, double floor)
            {
                // The page number is stored as a double in the same array and cast back to int in
                // VerticalShift.
                _vertical.Add(new double[] { pageNumber, under, dy, floor });
            }

            /// <summary>
            /// How far a baseline has already been carried down the page by earlier vertical moves.
            /// </summary>
            public double VerticalShift(int pageNumber, double y)
            {
                // Adds up every recorded push on the page whose band holds y, where band means y
                // at or below under and strictly above floor. With one push (under 500, dy 12, no
                // floor), a baseline at 480 gets 12 and one at 510 gets 0. Overlapping pushes add.
                double shift = 0.0;
                for (int i = 0; i < _vertical.Count; i++)
                {
                    double[] s = _vertical[i];
                    if ((int)s[0] == pageNumber && s[1] >= y && y > s[3])
                    {
                        shift += s[2];
                    }
                }
                return shift;
            }

            /// <summary>True once <see cref="AddVertical"/> has been called at least once.</summary>
            public bool HasVerticalShift
            {
                get { return _vertical.Count > 0; }
            }

            /// <summary>
            /// The right edge of all paths and images drawn on <paramref name="page"/>.
            /// </summary>
            public double RightmostContent(PdfDocument doc, PdfPage page)
            {
                // Computed once per page from the bounds cached at that moment and then reused.
                double cached;
                if (_rightmost.TryGetValue(page.PageNumber, out cached))
                {
                    return cached;
                }

                double right = double.NegativeInfinity;
                List<ContentItem> paths = Paths(doc, page);
                if (paths != null)
                {
                    for (int i = 0; i < paths.Count; i++)
                    {
                        if (paths[i].Bounds[2] > right)
                        {
                            right = paths[i].Bounds[2];
                        }
                    }
                }
                List<ContentItem> images = Images(doc, page);
                if (images != null)
                {
                    for (int i = 0; i < images.Count; i++)
                    {
                        if (images[i].Bounds[2] > right)
                        {
                            right = images[i].Bounds[2];
                        }
                    }
                }

                _rightmost[page.PageNumber] = right;
                return right;
            }

            /// <summary>
            /// How far the content on <paramref name="lineKey"/> has already been moved along it.
            /// </summary>
            public double ShiftOnLine(long lineKey)
            {
                double d;
                return _lineShift.TryGetValue(lineKey, out d) ? d : 0.0;
            }

            public void Add(long lineKey, double delta)
            {
                // Moves add up. Shifts of +6 and then −2 on one line leave the next job offsetting
                // by 4.
                _lineShift[lineKey] = ShiftOnLine(lineKey) + delta;
            }

            /// <summary>
            /// Extracts the page once, sorts it into four kinds and caches each kind. Only the path
            /// list is returned. The other kinds are read through their own accessors.
            /// </summary>
            public List<ContentItem> Paths(PdfDocument doc, PdfPage page)
            {
                List<ContentItem> cached;
                if (_paths.TryGetValue(page.PageNumber, out cached))
                {
                    return cached;
                }

                List<ContentItem> geometry;
                try
                {
                    // Subpaths are split, so each subpath can be found, moved or stretched on its
                    // own, and shared forms are detected.
                    geometry = ContentGeometry.Extract(doc, page, new ContentGeometryOptions
                    {
                        IncludeText = true,
                        IncludeImages = true,
                        IncludePaths = true,
                        IncludeContours = false,
                        SplitSubpaths = true,
                        DetectSharedForms = true,
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the run still stops. Only other failures turn
                    // into a null cache entry.
                    throw;
                }
                catch
                {
                    // An unreadable page degrades to "no move attempted", never to a failed job.
                    _paths[page.PageNumber] = null;
                    _images[page.PageNumber] = null;
                    _texts[page.PageNumber] = null;
                    _clips[page.PageNumber] = null;
                    return null;
                }

                // Items of any other kind are left out of every list.
                List<ContentItem> paths = new List<ContentItem>(geometry.Count);
                List<ContentItem> images = new List<ContentItem>();
                List<ContentItem> texts = new List<ContentItem>();
                List<ContentItem> clips = new List<ContentItem>();
                for (int i = 0; i < geometry.Count; i++)
                {
                    ContentItem it = geometry[i];
                    if (it == null)
                    {
                        continue;
                    }

                    if (it.Kind == ContentItemKind.Image || it.Kind == ContentItemKind.InlineImage)
                    {
                        images.Add(it);
                    }
                    else if (it.Kind == ContentItemKind.Text)
                    {
                        // Invisible text (render modes 3 and 7) is left out.
                        if (it.TextRenderMode != 3 && it.TextRenderMode != 7)
                        {
                            texts.Add(it);
                        }
                    }
                    else if (it.Kind == ContentItemKind.Path)
                    {
                        if (it.IsClip)
                        {
                            clips.Add(it);
                        }
                        else if (it.Paint != PathPaint.None)
                        {
                            paths.Add(it);
                        }
                    }
                }
                // Every list is sorted by left edge. CollectTail and LineRoomLimit walk left to
                // right and stop early on that basis.
                paths.Sort(delegate(ContentItem a, ContentItem b) { return a.Bounds[0].CompareTo(b.Bounds[0]); });
                images.Sort(delegate(ContentItem a, ContentItem b) { return a.Bounds[0].CompareTo(b.Bounds[0]); });
                texts.Sort(delegate(ContentItem a, ContentItem b) { return a.Bounds[0].CompareTo(b.Bounds[0]); });

                _paths[page.PageNumber] = paths;
                _images[page.PageNumber] = images;
                _texts[page.PageNumber] = texts;
                _clips[page.PageNumber] = clips;
                return paths;
            }

            /// <summary>
            /// The clip paths of the page, in page coordinates.
            /// </summary>
            public List<ContentItem> Clips(PdfDocument doc, PdfPage page)
            {
                // Same null rule as Images: null means unreadable, not empty.
                if (Paths(doc, page) == null)
                {
                    return null;
                }
                List<ContentItem> clips;
                return _clips.TryGetValue(page.PageNumber, out clips) ? clips : null;
            }
        }

        /// <summary>
        /// The lines the replacement is set in, at its chosen size; see
        /// <see cref="PlanLines"/>.
        /// </summary>
        private sealed class LinePlan
        {
            /// <summary>
            /// One string per drawn line. Blank strings stand for empty lines, which keep their
            /// leading step but draw nothing.
            /// </summary>
            public List<string> Lines = new List<string>();
            public double Leading;
            public double Size;
            /// <summary>Set when the content below the cell has to be pushed down to make room
            /// for the extra lines.</summary>
            public PushPlan Push;
        }

        /// <summary>
        /// Everything needed to lay a replacement across lines.
        /// </summary>
        private sealed class LayoutContext
        {
            /// <summary>
            /// Bundles the inputs that LayOut, Shrink and PlanPush need, so one job's layout is
            /// measured against the same column, neighbours and shifts at every trial size.
            /// </summary>
            public PdfDocument Doc;
            public PdfPage Page;
            public PdfVectorTextHit Hit;
            public FontCandidate Font;
            public VectorTextReplacementMode Mode;
            public PdfVectorTextReplaceOptions Opts;
            public LineInfo OwnLine;
            public List<LineInfo> Neighbours;
            public HashSet<long> Erased;
            public ShiftContext Shifts;
            public VectorTextAlign Align;
            /// <summary>
            /// Width limit for each line. It is zero when the fit imposes none.
            /// </summary>
            public double Room;
            /// <summary>
            /// How far earlier edits moved the cell's line sideways. It is added to the cell's left
            /// edge when placing the block's column.
            /// </summary>
            public double AnchorShift;
            /// <summary>
            /// Lx0 and Lx1 give the span of the column run holding the cell on its line, from
            /// ColumnRunOf. MeasuredLeading uses it to find lines of the same column.
            /// </summary>
            public double Lx0;
            public double Lx1;
            public double MinHs;
            /// <summary>
            /// Already false unless the line is open on the right, since wrapping onto lines below
            /// is only tried when nothing follows the cell on its line.
            /// </summary>
            public bool AutoWrap;
        }

        /// <summary>A size, the lines it produces, and how many lines fit below the cell.</summary>
        private sealed class LayoutAttempt
        {
            /// <summary>
            /// Lines at this size, with the leading used for them and the number of lines the space
            /// below the cell allows.
            /// </summary>
            public List<string> Lines = new List<string>();
            public int MaxLines = 1;
            public double Leading;
            public double Size;

            /// <summary>
            /// Positive when more lines are needed than fit. With 4 lines and MaxLines 2, Over is
            /// 2, and PlanLines asks PlanPush for 2 × leading of room.
            /// </summary>
            public int Over
            {
                get { return Lines.Count - MaxLines; }
            }
        }

        /// <summary>
        /// The content moved down by one push: paths, images and text below the line, and
        /// filled shapes straddling it that are stretched instead.
        /// </summary>
        private sealed class PushPlan
        {
            /// <summary>
            /// Dy is the positive distance to lower by. Under is the height whose items, when
            /// entirely at or below it, count as below the line.
            /// </summary>
            public double Dy;
            public double Under;
            public readonly List<ContentItem> Paths = new List<ContentItem>();
            public readonly List<ContentItem> Images = new List<ContentItem>();
            public readonly List<ContentItem> Texts = new List<ContentItem>();
            /// <summary>Text that stays where it is.</summary>
            public readonly List<ContentItem> StayTexts = new List<ContentItem>();
            /// <summary>Filled shapes crossing the line whose points below it are moved.</summary>
            public readonly List<ContentItem> Stretch = new List<ContentItem>();
            /// <summary>Clip paths that move along with the pushed content.</summary>
            public readonly List<ContentItem> Clips = new List<ContentItem>();
            /// <summary>
            /// Content at or below this height is not moved; negative infinity when everything
            /// below the line moves.
            /// </summary>
            public double Floor = double.NegativeInfinity;
            /// <summary>
            /// Filled in by ApplyPush from the counts the translations report. The planner never
            /// sets it.
            /// </summary>
            public int ItemsMoved;
        }

        /// <summary>
        /// Embedded replacement fonts for one Execute, one per font file, shared by every
        /// line that uses it.
        /// </summary>
        private sealed class EmbeddedFontRegistry
        {
            /// <summary>
            /// Sink that supplies object numbers when a font is first requested and receives the
            /// font objects in Flush.
            /// </summary>
            private readonly ObjectModificationSink _sink;
            /// <summary>
            /// Key: the font's file path, or family and style for one without a path, plus its font
            /// index. A font that failed to load is stored as null, so it is warned about once and
            /// then silently returns null.
            /// </summary>
            private readonly Dictionary<string, EmbeddedFont> _byKey =
                new Dictionary<string, EmbeddedFont>(StringComparer.Ordinal);
            /// <summary>
            /// Fonts in the order they were created, so Flush writes them in a fixed order.
            /// </summary>
            private readonly List<EmbeddedFont> _order = new List<EmbeddedFont>();

            public EmbeddedFontRegistry(ObjectModificationSink sink)
            {
                _sink = sink;
            }

            /// <summary>Null when the font's bytes cannot be read.</summary>
            public EmbeddedFont GetOrCreate(FontCandidate font, int pageNumber, List<string> warnings)
            {
                // Two faces of one collection file share a path but not an index, so the index is
                // part of the key.
                string key = (font.Path ?? "embedded:" + font.Family + "/" + font.Style)
                    + "#" + font.FontIndex.ToString(CultureInfo.InvariantCulture);

                EmbeddedFont cached;
                if (_byKey.TryGetValue(key, out cached))
                {
                    return cached;
                }

                // Both the raw bytes (for embedding) and the parsed program (for glyph lookup)
                // must be usable. A nonpositive units-per-em counts as unreadable.
                byte[] data = font.LoadData();
                TrueTypeFontProgram program = font.LoadProgram();
                if (data == null || data.Length == 0 || program == null || program.UnitsPerEm <= 0)
                {
                    warnings.Add("Page " + pageNumber + ": " + font.Family
                        + " could not be read, so it could not be embedded.");
                    _byKey[key] = null;
                    return null;
                }

                // Five numbers are taken up front: Type0 font, CID font, descriptor, font file and
                // ToUnicode. The resource name comes from the Type0 number, so each embedded font
                // gets its own name on the page.
                int fontObjNum = _sink.AllocateObjectNumber();
                EmbeddedFont ef = new EmbeddedFont(font, data, program,
                    fontObjNum,
                    _sink.AllocateObjectNumber(),
                    _sink.AllocateObjectNumber(),
                    _sink.AllocateObjectNumber(),
                    _sink.AllocateObjectNumber(),
                    FontResourcePrefix + fontObjNum.ToString(CultureInfo.InvariantCulture));
                _byKey[key] = ef;
                _order.Add(ef);
                return ef;
            }

            public void Flush()
            {
                // A font that was created but never had a glyph used writes nothing (Write returns
                // early).
                for (int i = 0; i < _order.Count; i++)
                {
                    _order[i].Write(_sink);
                }
            }
        }

        /// <summary>
        /// One font prepared for a Type0/Identity-H CID run, with a ToUnicode map so the
        /// drawn text stays searchable.
        /// </summary>
        private sealed class EmbeddedFont
        {
            /// <summary>
            /// Source candidate and the full font bytes. The bytes are subset when written.
            /// </summary>
            private readonly FontCandidate _font;
            private readonly byte[] _data;

            public readonly TrueTypeFontProgram Program;
            public readonly int FontObjNum;
            public readonly string ResourceName;

            private readonly int _cidObjNum;
            private readonly int _descriptorObjNum;
            private readonly int _fileObjNum;
            private readonly int _toUnicodeObjNum;

            /// <summary>
            /// Glyph id to advance width in 1/1000 em. Sorted so the W array comes out in glyph
            /// order.
            /// </summary>
            private readonly SortedDictionary<int, int> _widths = new SortedDictionary<int, int>();
            /// <summary>
            /// Glyph id to Unicode code point for the ToUnicode map. When two code points use one
            /// glyph, only the last recorded survives.
            /// </summary>
            private readonly Dictionary<int, int> _toUnicode = new Dictionary<int, int>();

            public EmbeddedFont(FontCandidate font, byte[] data, TrueTypeFontProgram program,
                int fontObjNum, int cidObjNum, int descriptorObjNum, int fileObjNum, int toUnicodeObjNum,
                string resourceName)
            {
                _font = font;
                _data = data;
                Program = program;
                FontObjNum = fontObjNum;
                _cidObjNum = cidObjNum;
                _descriptorObjNum = descriptorObjNum;
                _fileObjNum = fileObjNum;
                _toUnicodeObjNum = toUnicodeObjNum;
                ResourceName = resourceName;
            }

            /// <summary>
            /// Called for each glyph as it is drawn. A repeated glyph id overwrites its entry with
            /// the same values.
            /// </summary>
            public void Use(int gid, int codePoint, int width1000)
            {
                _widths[gid] = width1000;
                _toUnicode[gid] = codePoint;
            }

            /// <summary>
            /// Writes the five objects whose numbers were reserved in GetOrCreate. Each refers to
            /// the others by those numbers.
            /// </summary>
            public void Write(ObjectModificationSink sink)
            {
                if (_widths.Count == 0)
                {
                    return;
                }

                // A subset that keeps the original glyph ids; when none can be built the
                // whole font is embedded.
                byte[] sub = _data;
                // Glyph ids must stay as they were, because the content stream writes them
                // directly as two-byte codes and CIDToGIDMap is Identity.
                byte[] preserved = TrueTypeSubsetBuilder.TryBuildPreservingGids(
                    _data, _widths.Keys, _font.FontIndex);
                if (preserved != null && preserved.Length > 0)
                {
                    sub = preserved;
                }

                string baseFont = SanitizeName(_font.Family, _font.Style);

                PdfDict fileDict = new PdfDict();
                fileDict.Set("Filter", new PdfName("FlateDecode"));
                // Length1 is the byte length of the font program before compression, as a
                // FontFile2 stream expects.
                fileDict.Set("Length1", new PdfInt(sub.Length));
                sink.WriteObject(_fileObjNum, new PdfStream(fileDict, FlateCodec.Compress(sub)));

                // Written before the descriptor and fonts, though each object only refers to the
                // others by number.
                sink.WriteObject(_toUnicodeObjNum, BuildToUnicode(_toUnicode));
                sink.WriteObject(_descriptorObjNum, BuildDescriptor(baseFont, _font, _fileObjNum));
                sink.WriteObject(_cidObjNum, BuildCidFont(baseFont, _descriptorObjNum, _widths));
                sink.WriteObject(FontObjNum, BuildType0(baseFont, _cidObjNum, _toUnicodeObjNum));
            }

            /// <summary>
            /// Keeps printable ASCII from the family, except space and the PDF delimiter and '#'
            /// characters, up to 60 characters, then adds "-Style" unless the style is Regular. "My
            /// Font" with Bold becomes "MyFont-Bold".
            /// </summary>
            private static string SanitizeName(string family, string style)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < family.Length && sb.Length < 60; i++)
                {
                    char c = family[i];
                    if (c > ' ' && c < 127 && c != '/' && c != '#' && c != '('
                        && c != ')' && c != '<' && c != '>' && c != '[' && c != ']'
                        && c != '{' && c != '}' && c != '%')
                    {
                        sb.Append(c);
                    }
                }
                if (sb.Length == 0)
                {
                    sb.Append("EmbeddedFont");
                }
                if (!string.IsNullOrEmpty(style) && style != "Regular")
                {
                    sb.Append('-').Append(style);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Builds the descriptor from fixed values in 1000-unit glyph space, not from the
            /// font's own tables. Only the flags, ItalicAngle and StemV change with bold and
            /// italic.
            /// </summary>
            private static PdfDict BuildDescriptor(string baseFont, FontCandidate font, int fileObjNum)
            {
                // PDF descriptor flags: bit 6 nonsymbolic, bit 7 italic, bit 19 force bold.
                int flags = 1 << 5;
                if (font.IsItalic)
                {
                    flags |= 1 << 6;
                }
                if (font.IsBold)
                {
                    flags |= 1 << 18;
                }

                PdfDict d = new PdfDict();
                d.Set("Type", new PdfName("FontDescriptor"));
                d.Set("FontName", new PdfName(baseFont));
                d.Set("Flags", new PdfInt(flags));
                // A fixed, generous box rather than the font's real bounds.
                d.Set("FontBBox", new PdfArray(new List<PdfObj>
                {
                    new PdfInt(-1000), new PdfInt(-350), new PdfInt(2000), new PdfInt(1100),
                }));
                d.Set("ItalicAngle", new PdfInt(font.IsItalic ? -12 : 0));
                d.Set("Ascent", new PdfInt(900));
                d.Set("Descent", new PdfInt(-250));
                d.Set("CapHeight", new PdfInt(700));
                d.Set("StemV", new PdfInt(font.IsBold ? 160 : 80));
                d.Set("FontFile2", new PdfRef(fileObjNum, 0));
                return d;
            }

            /// <summary>
            /// Descendant font for Identity-H. Each two-byte code is a CID, and through the
            /// Identity map it is the glyph id as well.
            /// </summary>
            private static PdfDict BuildCidFont(string baseFont, int descriptorObjNum,
                SortedDictionary<int, int> widths)
            {
                PdfDict d = new PdfDict();
                d.Set("Type", new PdfName("Font"));
                d.Set("Subtype", new PdfName("CIDFontType2"));
                d.Set("BaseFont", new PdfName(baseFont));

                PdfDict info = new PdfDict();
                info.Set("Registry", new PdfStr("Adobe", false));
                info.Set("Ordering", new PdfStr("Identity", false));
                info.Set("Supplement", new PdfInt(0));
                d.Set("CIDSystemInfo", info);
                d.Set("FontDescriptor", new PdfRef(descriptorObjNum, 0));
                d.Set("CIDToGIDMap", new PdfName("Identity"));
                // Any glyph missing from W gets the default width of 1000.
                d.Set("DW", new PdfInt(1000));

                // One "gid [width]" entry per used glyph, skipping glyph 0. Widths {36: 667, 72:
                // 556} give W [36 [667] 72 [556]].
                PdfArray w = new PdfArray();
                foreach (KeyValuePair<int, int> kv in widths)
                {
                    if (kv.Key == 0)
                    {
                        continue;
                    }
                    w.Items.Add(new PdfInt(kv.Key));
                    w.Items.Add(new PdfArray(new List<PdfObj> { new PdfInt(kv.Value) }));
                }
                if (w.Count > 0)
                {
                    d.Set("W", w);
                }
                return d;
            }

            private static PdfDict BuildType0(string baseFont, int cidObjNum, int toUnicodeObjNum)
            {
                PdfDict d = new PdfDict();
                d.Set("Type", new PdfName("Font"));
                d.Set("Subtype", new PdfName("Type0"));
                d.Set("BaseFont", new PdfName(baseFont));
                // Identity-H reads the shown string as two-byte codes, matching the four-hex-digit
                // glyph ids written by EmitEmbedded.
                d.Set("Encoding", new PdfName("Identity-H"));
                d.Set("DescendantFonts", new PdfArray(new List<PdfObj> { new PdfRef(cidObjNum, 0) }));
                d.Set("ToUnicode", new PdfRef(toUnicodeObjNum, 0));
                return d;
            }

            /// <summary>
            /// Writes a CMap whose source codes are glyph ids and whose targets are UTF-16BE. This
            /// lets text extraction recover the characters drawn with this font.
            /// </summary>
            private static PdfStream BuildToUnicode(Dictionary<int, int> map)
            {
                List<int> gids = new List<int>(map.Keys);
                gids.Sort();

                StringBuilder sb = new StringBuilder();
                sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
                sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
                sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
                // One two-byte code space, <0000> to <FFFF>, the same width as the codes in the
                // content stream.
                sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

                // At most 100 entries per bfchar block; a code point above the BMP is
                // written as its UTF-16 surrogate pair.
                const int chunkMax = 100;
                // 250 mapped glyphs give three blocks, of 100, 100 and 50 entries.
                for (int i = 0; i < gids.Count; i += chunkMax)
                {
                    int n = Math.Min(chunkMax, gids.Count - i);
                    sb.Append(n).Append(" beginbfchar\n");
                    for (int k = 0; k < n; k++)
                    {
                        int g = gids[i + k];
                        sb.Append('<').Append(g.ToString("X4", CultureInfo.InvariantCulture)).Append("> <")
                          .Append(Utf16BeHex(map[g])).Append(">\n");
                    }
                    sb.Append("endbfchar\n");
                }
                sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");

                // Latin-1 puts each character of the all-ASCII CMap text into one byte.
                byte[] raw = Latin1.GetBytes(sb.ToString());
                PdfDict d = new PdfDict();
                d.Set("Filter", new PdfName("FlateDecode"));
                return new PdfStream(d, FlateCodec.Compress(raw));
            }

            /// <summary>
            /// U+0041 gives "0041". U+1F600 becomes the pair D83D DE00 and gives "D83DDE00".
            /// </summary>
            private static string Utf16BeHex(int codePoint)
            {
                if (codePoint <= 0xFFFF)
                {
                    return codePoint.ToString("X4", CultureInfo.InvariantCulture);
                }
                string units = char.ConvertFromUtf32(codePoint);
                int hi = units[0];
                int lo = units[1];
                return hi.ToString("X4", CultureInfo.InvariantCulture) + lo.ToString("X4", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Encodes the generated CMap and content-stream text one byte per character.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        // ----------------------------------------------------------------------
        // One job
        // ----------------------------------------------------------------------

        private static void Apply(PdfDocument doc, Job job, Dictionary<long, LineInfo> lineExtents,
            Dictionary<int, List<LineInfo>> pageLines,
            Dictionary<int, HashSet<long>> erased, PdfVectorTextReplaceOptions opts,
            ObjectModificationSink objectSink, EmbeddedFontRegistry fonts,
            ShiftContext shifts, List<StreamModification> streamMods,
            List<ObjectModification> objectMods, PdfVectorTextResult result)
        {
            // Jobs hold 1-based page numbers, and the page list is 0-based.
            PdfVectorTextHit hit = job.Hit;
            PdfPage page = doc.Pages[job.PageNumber - 1];

            // A block lowered earlier this run is found where the page now has it.
            OffsetForPush(hit, shifts);

            // Segments are split before the explicit breaks are joined. PlanLines gets the line
            // structure, while PlanShift, MeasureNatural and the warnings see one space-joined
            // line.
            List<string> segments = SplitExplicitLines(job.Replace);
            if (HasExplicitBreak(job.Replace))
            {
                job.Replace = string.Join(" ", segments.ToArray());
            }
            // remaining is the text actually drawn, and is also reported as the replacement in the
            // details.
            string remaining = job.Replace;

            // When no size was estimated, it comes from the cap height. A 7.2 pt tall hit gives
            // 7.2 / 0.72 = 10 pt. If that is also zero or NaN, 1 pt keeps later divisions finite.
            double size = hit.EstimatedFontSize;
            if (!(size > 0.0))
            {
                size = hit.Bounds.Height / CapHeightRatio;
            }
            if (!(size > 0.0))
            {
                size = 1.0;
            }

            // A requested colour overrides the colour sampled from the original outlines.
            PdfColor glyphColor = opts.Color ?? hit.Color;
            double[] rgb = new double[] { glyphColor.R, glyphColor.G, glyphColor.B };

            byte[] inserted = new byte[0];
            Dictionary<string, PdfObj> insertedFonts = new Dictionary<string, PdfObj>();
            string fontFamily = "";
            string fontStyle = "";
            double fontScore = 0.0;
            double shift = 0.0;
            // A local copy of the mode, because ResolveScript may switch it from outlines to an
            // embedded font for CJK text.
            VectorTextReplacementMode mode = opts.Mode;
            double columnRight = 0.0;   // room available to the replacement
            bool fitted = false;
            // Shifts already recorded for this line move the anchor, so the new text lands where
            // earlier tail moves left the cell.
            long ownLineKey = LineKey(job.PageNumber, hit.LineIndex);
            // How far earlier edits have already moved this line.
            double lineShiftSoFar = shifts.ShiftOnLine(ownLineKey);
            List<ContentItem> tail = null;
            double tailDx = 0.0;
            int drawnLines = 1;
            double drawnLeading = 0.0;
            // These defaults describe one line, no push and no move. They stay as they are for an
            // empty replacement, which skips drawing.
            PushPlan downShift = null;

            // An empty replacement only blanks the outlines.
            if (remaining.Length > 0)
            {
                // The family, score and font are chosen first for the Latin text. ResolveScript
                // may then replace the font, and its family and score with it, when the text needs
                // CJK glyphs.
                FontCandidate font = ResolveFont(hit, opts, out fontFamily, out fontScore, result.Warnings);
                font = ResolveScript(font, remaining, ref mode, ref fontFamily, ref fontScore, job.PageNumber, result.Warnings);
                if (font != null)
                {
                    fontFamily = font.Family;
                    fontStyle = font.Style;
                }

                if (font == null)
                {
                    result.Warnings.Add("Page " + job.PageNumber + ": no usable font was found for \""
                        + remaining + "\"; \"" + hit.Text + "\" was left alone.");
                    return;
                }

                // Gives the anchor, the room at that anchor, whether the line is open to the
                // right, and where the next column on the line starts.
                VectorTextAlign align = ResolveAlign(hit, lineExtents, opts.Align, opts.ColumnGapFactor,
                    out columnRight, out bool openRight, out double colNext);
                // Extra room is measured beside the existing words only for a left-aligned cell
                // that nothing follows, under a fit that may use it, on an unrotated page.
                if (openRight
                    && opts.Fit != VectorTextFit.None && opts.Fit != VectorTextFit.PreserveWidth
                    && VectorTextFinder.PageRotation(doc, page) == 0)
                {
                    // Free width beside the words already there can be used by a longer replacement.
                    LineInfo growLine;
                    lineExtents.TryGetValue(ownLineKey, out growLine);
                    double limit = LineRoomLimit(doc, page, hit, growLine, size, lineShiftSoFar,
                        opts.ColumnGapFactor, shifts, colNext);
                    // Room runs from the cell's current left edge to the measured limit. With
                    // X=100, an earlier shift of 5 and a limit of 400, grown is 295 and replaces a
                    // smaller columnRight.
                    double grown = limit - (hit.Bounds.X + lineShiftSoFar);
                    if (grown > columnRight)
                    {
                        columnRight = grown;
                    }
                }

                // How the replacement is given a size and width.
                List<string> squeezeWarnings = new List<string>();
                double toReserve;
                switch (opts.Fit)
                {
                    case VectorTextFit.None:
                        // Replace only: no width limit.
                        toReserve = 0.0;
                        break;

                    case VectorTextFit.PreserveWidth:
                        // Drawn into the cell's own width.
                        toReserve = hit.Bounds.Width;
                        break;

                    case VectorTextFit.ShrinkToFit:
                        // Fitted into the room its line leaves.
                        toReserve = columnRight;
                        break;

                    // ShiftFollowingText asks `PlanShift`. A result of 0 means "draw at natural
                    // width and move the tail". Otherwise the result is the width to fit into.
                    default:
                        toReserve = PlanShift(doc, page, job, font, mode, size,
                            align, columnRight, lineShiftSoFar, opts, lineExtents, shifts, squeezeWarnings,
                            out tail, out tailDx);
                        break;
                }

                // True when PlanShift chose natural width, with or without moving the tail.
                // PlanLines then does not auto-wrap.
                bool shiftFits = opts.Fit == VectorTextFit.ShiftFollowingText && toReserve == 0.0;
                double room = RoomFor(opts.Fit, columnRight, hit.Bounds.Width);
                HashSet<long> erasedOnPage;
                erased.TryGetValue(job.PageNumber, out erasedOnPage);
                // A non-null plan means several lines, so any tail move from PlanShift is dropped
                // and the block is fitted to the room. The explained flag stops PlanLines from
                // adding a second squeeze warning when PlanShift already gave one.
                LinePlan drawn = PlanLines(doc, page, job, font, mode, size, align, room,
                    lineShiftSoFar, opts, segments, lineExtents, pageLines, erasedOnPage,
                    shifts, openRight, shiftFits, squeezeWarnings.Count > 0, streamMods, objectMods, objectSink,
                    result.Warnings);
                if (drawn != null)
                {
                    tail = null;
                    tailDx = 0.0;
                    size = drawn.Size;
                    toReserve = room;
                    drawnLines = drawn.Lines.Count;
                    drawnLeading = drawn.Leading;
                    downShift = drawn.Push;
                }
                else
                {
                    // PlanShift's warnings are kept only when its single-line decision stands.
                    for (int k = 0; k < squeezeWarnings.Count; k++)
                    {
                        result.Warnings.Add(squeezeWarnings[k]);
                    }
                }

                // Per-line limits are needed only for wrapped blocks, so that every line is
                // squeezed by one common factor.
                double[] lineLimits = drawn != null && drawnLines > 1
                    ? BlockLineLimits(drawn.Lines, mode, font, size, rgb,
                        toReserve, opts.MinHorizontalScale, fonts, job.PageNumber, result.Warnings)
                    : null;

                // A wrapped block is drawn one line at a time at descending baselines, each line
                // into its own buffer, then joined in order.
                List<byte[]> perLine = new List<byte[]>(drawnLines);
                int perLineLen = 0;
                for (int line = 0; line < drawnLines; line++)
                {
                    string text = drawn != null ? drawn.Lines[line] : remaining;
                    // Each further line sits one leading lower. For a single line the leading is 0
                    // and the baseline is the hit's own.
                    double baselineY = hit.BaselineY - line * drawnLeading;
                    // An empty line still takes its leading step, because the baseline is worked
                    // out from the line index.
                    if (text.Length == 0)
                    {
                        continue;
                    }

                    // For a single line the limit is toReserve, which is 0 when the fit imposes
                    // none or PlanShift chose natural width.
                    double lineFit = lineLimits == null ? toReserve : lineLimits[line];
                    byte[] lineBytes;
                    double drawnUpTo;
                    bool lineFitted;
                    if (mode == VectorTextReplacementMode.EmbeddedFont)
                    {
                        lineBytes = EmitEmbedded(font, text, hit, baselineY, align, size, rgb, lineFit, lineShiftSoFar,
                            opts.MinHorizontalScale, fonts, insertedFonts, job.PageNumber, result.Warnings, out drawnUpTo,
                            out lineFitted);
                    }
                    else
                    {
                        lineBytes = EmitOutlines(font, text, hit, baselineY, align, size, rgb, lineFit, lineShiftSoFar,
                            opts.MinHorizontalScale, job.PageNumber, result.Warnings, out drawnUpTo, out lineFitted);
                    }

                    if (lineBytes.Length > 0)
                    {
                        perLine.Add(lineBytes);
                        perLineLen += lineBytes.Length;
                        if (drawnUpTo > shift)
                        {
                            shift = drawnUpTo;
                        }
                        fitted = fitted || lineFitted;
                    }
                }
                // The buffers are concatenated in line order, so the block goes into the page as
                // one append.
                if (perLine.Count == 1)
                {
                    inserted = perLine[0];
                }
                else if (perLine.Count > 1)
                {
                    inserted = new byte[perLineLen];
                    int offset = 0;
                    for (int k = 0; k < perLine.Count; k++)
                    {
                        Buffer.BlockCopy(perLine[k], 0, inserted, offset, perLine[k].Length);
                        offset += perLine[k].Length;
                    }
                }

                // Nothing is deleted when nothing could be drawn. The original outlines stay and
                // the job counts as not done.
                if (inserted.Length == 0)
                {
                    result.Warnings.Add("Page " + job.PageNumber + ": \"" + remaining + "\" could not be drawn with "
                        + fontFamily + "; \"" + hit.Text + "\" was left alone.");
                    return;
                }
            }

            // Remove the targeted letterform outlines.
            RegionEditEngine.DeleteItems(doc, page, hit.Items, SharedFormPolicy.Clone,
                streamMods, objectMods, objectSink, result.Warnings);

            // The outlines are deleted before the push and tail moves. Those moves skip erased
            // items, so the two never touch the same item.
            double verticalShift = 0.0;
            int movedItems = 0;
            // The planned push runs only now, after drawing succeeded and the old outlines are
            // deleted.
            if (downShift != null)
            {
                ApplyPush(doc, page, downShift, lineExtents, pageLines, shifts, streamMods,
                    objectMods, objectSink, result.Warnings);
                verticalShift = downShift.Dy;
                movedItems = downShift.ItemsMoved;
            }

            // A move under a millionth of a point is treated as none. The line's recorded shift
            // grows only when the translation reports at least one moved item; otherwise tailDx is
            // reset, so the details show no move.
            if (tail != null && tail.Count > 0 && Math.Abs(tailDx) > 0.000001)
            {
                if (RegionEditEngine.TranslateSubpaths(doc, page, tail, tailDx, 0.0, streamMods,
                    objectMods, objectSink, result.Warnings, false) > 0)
                {
                    shifts.Add(ownLineKey, tailDx);
                }
                else
                {
                    tailDx = 0.0;
                }
            }
            else
            {
                tailDx = 0.0;
            }

            // The block's font resources go in with it, so each embedded font's resource name
            // resolves on this page.
            if (inserted.Length > 0)
            {
                RegionEditEngine.AppendToPageContent(doc, page, inserted, null,
                    insertedFonts.Count > 0 ? insertedFonts : null,
                    streamMods, objectMods, objectSink, result.Warnings);
            }

            // Also counted for an erase-only job, where the font family and style are reported as
            // null.
            result.Replacements++;
            result.Details.Add(new PdfVectorTextReplacement
            {
                PageNumber = job.PageNumber,
                Find = job.Find,
                Replace = remaining,
                Bounds = hit.Bounds,
                FontFamily = remaining.Length > 0 ? fontFamily : null,
                FontStyle = remaining.Length > 0 ? fontStyle : null,
                FontScore = fontScore,
                Mode = mode,
                Shift = tailDx,
                Fitted = fitted,
                Lines = drawnLines,
                LineSpacingUsed = drawnLines > 1 ? drawnLeading : 0.0,
                VerticalShift = verticalShift,
                ItemsMoved = movedItems,
            });
        }

        /// <summary>
        /// Decides whether the rest of the line moves sideways to make room for (or close up
        /// after) the replacement. Returns the width limit the replacement is fitted to: 0 when
        /// it is drawn at its natural width (with <paramref name="tail"/> moved by
        /// <paramref name="shift"/>), or <paramref name="available"/> when it is fitted in place.
        /// </summary>
        private static double PlanShift(PdfDocument doc, PdfPage page, Job job, FontCandidate font, VectorTextReplacementMode mode,
            double size, VectorTextAlign align, double available, double anchorShift, PdfVectorTextReplaceOptions opts,
            Dictionary<long, LineInfo> lineExtents, ShiftContext shifts, List<string> warnings,
            out List<ContentItem> tail, out double shift)
        {
            // A cell whose natural width matches within a quarter point needs no move. Example:
            // cell 40 pt, new ink 55 pt, so needed = 15 and the tail moves 15 pt right if every
            // limit allows.
            tail = null;
            shift = 0.0;
            PdfVectorTextHit hit = job.Hit;

            // Fails for an unreadable font, an empty run or text with no known glyph. The cell is
            // then fitted in place.
            if (!MeasureNatural(font, job.Replace, mode, size, out double inkLeft, out double inkRight))
            {
                return available;   // unreadable font: keep the cell's own width
            }

            double needed = (inkRight - inkLeft) - hit.Bounds.Width;
            if (Math.Abs(needed) < 0.25)
            {
                return 0.0;
            }

            // Tail moves assume the page's x axis is the line direction, so they are not tried on
            // rotated pages.
            if (VectorTextFinder.PageRotation(doc, page) != 0)
            {
                warnings.Add("Page " + job.PageNumber + ": the page is rotated, so the rest of the line could not "
                    + "be moved; \"" + job.Replace + "\" was fitted in place instead.");
                return available;
            }

            if (align != VectorTextAlign.Left)
            {
                // Right and center aligned text is fitted to its own room.
                if (inkRight - inkLeft > available + 0.000001)
                {
                    warnings.Add("Page " + job.PageNumber + ": \"" + hit.Text + "\" → \"" + job.Replace
                        + "\" is wider than the room its line leaves at that anchor; it was fitted in place instead.");
                }
                return available;
            }

            // MaxShift refuses a push that is too long but clamps a pull. With MaxShift 10, needed
            // −14 becomes −10, while needed +14 refuses the move.
            if (opts.MaxShift > 0.0)
            {
                if (needed > opts.MaxShift)
                {
                    warnings.Add("Page " + job.PageNumber + ": \"" + hit.Text + "\" → \"" + job.Replace
                        + "\" needs " + Fmt(Math.Round(needed, 2)) + " pt of room but MaxShift is "
                        + Fmt(opts.MaxShift) + "; fitted in place instead.");
                    return available;
                }
                if (needed < -opts.MaxShift)
                {
                    needed = -opts.MaxShift;
                }
            }

            LineInfo line;
            lineExtents.TryGetValue(LineKey(job.PageNumber, hit.LineIndex), out line);
            // Current right end of the cell, including moves made earlier on this line.
            double oldEnd = hit.Bounds.X + hit.Bounds.Width + anchorShift;

            // The words after the cell on its line, and where the next column starts.
            double gap = size * 0.25;
            // The gap is a quarter of the size, at least 0.5 pt. At 12 pt it is 3 pt.
            if (gap <= 0.5) gap = 0.5;
            double columnEdge;
            // The tail is the run of paths after the cell. The first item too far right ends the
            // run and sets columnEdge.
            tail = CollectTail(doc, page, hit, line, anchorShift, size, opts.ColumnGapFactor, shifts, out columnEdge);

            // tailEdge is the rightmost tail edge and restLeft the leftmost tail start, both moved
            // by the shift so far. With no tail, tailEdge stays at the cell's end.
            double tailEdge = oldEnd;
            double restLeft = double.MaxValue;
            if (tail != null)
            {
                for (int t = 0; t < tail.Count; t++)
                {
                    double left = tail[t].Bounds[0] + anchorShift;
                    double right = tail[t].Bounds[2] + anchorShift;
                    if (right > tailEdge)
                    {
                        tailEdge = right;
                    }
                    if (left < restLeft)
                    {
                        restLeft = left;
                    }
                }
            }

            if (needed < 0.0)
            {
                // A shorter replacement pulls the following words left, but never closer
                // than one gap to its own ink.
                if (!opts.PullTailLeftWhenShorter || tail == null || tail.Count == 0)
                {
                    return 0.0;
                }

                // pull is how far left the tail may go while keeping one gap after the new ink.
                // The shift takes the larger of needed and pull, then is capped at 0. Cell X=100
                // W=60, ink 40, gap 3: a tail at 170 gives pull −27 and shift −20; a tail at 162
                // gives pull −19 and shift −19.
                double pull = hit.Bounds.X + anchorShift + (inkRight - inkLeft) + gap - restLeft;
                shift = needed;
                if (shift < pull)
                {
                    shift = pull;
                }
                if (shift > 0.0)
                {
                    shift = 0.0;
                }
                return 0.0;
            }

            // A longer replacement pushes the line right, up to the page's right limit, the
            // next column and the first image on the line.
            double limit = PageRightLimit(doc, page, shifts);
            // Infinity means no next column was found, so only a finite edge can lower the limit.
            if (!double.IsPositiveInfinity(columnEdge) && columnEdge - gap < limit)
            {
                limit = columnEdge - gap;
            }

            // The first image to the right of the tail's current end, on the same band, bounds the
            // push as well.
            double firstImage = FirstImageEdge(doc, page, hit, line, tailEdge, shifts);
            double imageLimit = firstImage - gap;
            if (imageLimit < limit)
            {
                limit = imageLimit;
            }

            // The whole tail must fit after the move. Otherwise the tail is dropped and the cell
            // is fitted in place.
            if (tailEdge + needed > limit + 0.000001)
            {
                warnings.Add("Page " + job.PageNumber + ": \"" + hit.Text + "\" → \"" + job.Replace
                    + "\" would push the line " + Fmt(Math.Round(tailEdge + needed - limit, 2))
                    + " pt past its limit; fitted in place instead.");
                tail = null;
                return available;
            }

            // Returning 0 tells Apply to draw at natural width. The tail and the shift are carried
            // out after the old outlines are deleted.
            shift = needed;
            return 0.0;
        }

        /// <summary>
        /// The paths on the cell's line after its own ink, up to the next column. The left
        /// edge of that next column comes back in <paramref name="columnEdge"/> (positive
        /// infinity when there is none).
        /// </summary>
        private static List<ContentItem> CollectTail(PdfDocument doc, PdfPage page,
            PdfVectorTextHit hit, LineInfo line, double anchorShift, double size, double columnGapFactor, ShiftContext shifts,
            out double columnEdge)
        {
            // Stays at infinity when every qualifying path lies within the gap limit.
            columnEdge = double.PositiveInfinity;
            List<ContentItem> result = new List<ContentItem>();

            List<ContentItem> paths = shifts.Paths(doc, page);
            if (paths == null || paths.Count == 0)
            {
                return result;
            }

            // The band covers both the hit and its whole line, so taller or lower neighbours on
            // the line still count.
            double bandY0 = hit.Bounds.Y;
            double bandY1 = hit.Bounds.Y + hit.Bounds.Height;
            if (line != null && line.Y0 < double.MaxValue)
            {
                if (line.Y0 < bandY0) bandY0 = line.Y0;
                if (line.Y1 > bandY1) bandY1 = line.Y1;
            }

            // The cell's own items are not part of what follows it.
            HashSet<long> own = OwnItemKeys(hit);

            // Walk right from the cell; a gap wider than the column gap ends the run.
            double cellRight = hit.Bounds.X + hit.Bounds.Width - 0.01;
            // A nonpositive factor turns off column detection, so every qualifying path on the
            // band joins the tail.
            double maxGap = columnGapFactor > 0.0 ? columnGapFactor * size : double.MaxValue;
            double ownEdge = hit.Bounds.X + hit.Bounds.Width;

            for (int i = 0; i < paths.Count; i++)
            {
                ContentItem item = paths[i];
                // Paths starting inside the cell are skipped. The 0.01 pt slack keeps a path
                // starting right at the cell's edge.
                if (item.Bounds[0] < cellRight)
                {
                    continue;
                }
                if (own.Contains(ItemKey(item)))
                {
                    continue;
                }
                // A path joins only if at least half of its height lies within the band. A
                // zero-height rule only needs to touch the band.
                double itemHeight = item.Bounds[3] - item.Bounds[1];
                double overlap = Math.Min(bandY1, item.Bounds[3]) - Math.Max(bandY0, item.Bounds[1]);
                if (itemHeight > 0
                    ? overlap < 0.5 * itemHeight
                    : overlap < 0.0)
                {
                    continue;
                }
                // The gap is measured from the running right edge, not the cell's. Factor 2 at
                // size 10 gives maxGap 20: after an edge at 160, a path starting at 200 (40 away)
                // becomes the next column and ends the walk.
                if (item.Bounds[0] - ownEdge > maxGap)
                {
                    columnEdge = item.Bounds[0];
                    break;
                }

                result.Add(item);
                // Extends the run, so the next path's gap is measured from the farthest edge
                // reached so far.
                if (item.Bounds[2] > ownEdge)
                {
                    ownEdge = item.Bounds[2];
                }
            }

            return result;
        }

        /// <summary>
        /// The left edge of the first image on the cell's line at or past <paramref name="from"/>.
        /// </summary>
        private static double FirstImageEdge(PdfDocument doc, PdfPage page, PdfVectorTextHit hit,
            LineInfo line, double from, ShiftContext shifts)
        {
            // Uses the same vertical band as CollectTail, so images beside taller words on the
            // line also count.
            double bandY0, bandY1;
            LineBand(hit, line, out bandY0, out bandY1);
            return LineGeometry.FirstImageEdge(shifts.Images(doc, page), bandY0, bandY1, from);
        }

        /// <summary>
        /// How far right the content of the cell's line may extend: the page's right limit,
        /// the next column, the following words, other paths on the line and the first image,
        /// each less one gap.
        /// </summary>
        private static double LineRoomLimit(PdfDocument doc, PdfPage page, PdfVectorTextHit hit,
            LineInfo line, double size, double anchorShift, double columnGapFactor, ShiftContext shifts,
            double nextColumnStart)
        {
            // Same quarter-size gap, with a 0.5 pt floor, as in PlanShift.
            double gap = size * 0.25;
            if (gap <= 0.5)
            {
                gap = 0.5;
            }

            // Starts from the page's right limit and lowers it in turn by each constraint; the
            // smallest wins.
            double limit = PageRightLimit(doc, page, shifts);
            // An infinite next-column start leaves the limit unchanged.
            if (nextColumnStart - gap < limit)
            {
                limit = nextColumnStart - gap;
            }

            double columnEdge;
            // Both the column edge found by the walk and every tail item lower the limit.
            List<ContentItem> tail = CollectTail(doc, page, hit, line, anchorShift, size,
                columnGapFactor, shifts, out columnEdge);
            double ownLimit = columnEdge - gap;
            if (ownLimit < limit)
            {
                limit = ownLimit;
            }

            // Tail items are remembered so the next loop does not count them twice as other paths
            // on the line.
            HashSet<long> tailKeys = new HashSet<long>();
            for (int i = 0; i < tail.Count; i++)
            {
                tailKeys.Add(ItemKey(tail[i]));
                double left = tail[i].Bounds[0] + anchorShift - gap;
                if (left < limit)
                {
                    limit = left;
                }
            }

            // The search starts at the cell's current right edge, including earlier shifts on its
            // line.
            double searchFromX = hit.Bounds.X + hit.Bounds.Width + anchorShift;
            List<ContentItem> paths = shifts.Paths(doc, page);
            if (paths != null && paths.Count > 0)
            {
                double bandY0, bandY1;
                LineBand(hit, line, out bandY0, out bandY1);
                HashSet<long> own = OwnItemKeys(hit);
                for (int i = 0; i < paths.Count; i++)
                {
                    // Paths starting before the cell's right edge are skipped, with 0.01 pt slack.
                    if (paths[i].Bounds[0] < searchFromX - 0.01)
                    {
                        continue;
                    }
                    // Stops once a path's left edge minus the gap cannot lower the limit any more.
                    if (paths[i].Bounds[0] - gap >= limit)
                    {
                        break;   // sorted by left edge: nothing further right can lower it
                    }
                    long key = ItemKey(paths[i]);
                    if (own.Contains(key) || tailKeys.Contains(key))
                    {
                        continue;
                    }
                    // The first other path that overlaps the band by more than 0.1 pt sets the
                    // limit, one gap before its left edge.
                    if (Math.Min(bandY1, paths[i].Bounds[3]) - Math.Max(bandY0, paths[i].Bounds[1]) <= 0.1)
                    {
                        continue;
                    }
                    limit = paths[i].Bounds[0] - gap;
                    break;
                }
            }

            // The image edge is searched from the cell's current right end and lowers the limit by
            // one gap.
            double image = FirstImageEdge(doc, page, hit, line, searchFromX, shifts);
            if (image - gap < limit)
            {
                limit = image - gap;
            }
            return limit;
        }

        /// <summary>
        /// The right limit of the page, from its box and the rightmost content drawn on it.
        /// </summary>
        private static double PageRightLimit(PdfDocument doc, PdfPage page, ShiftContext shifts)
        {
            // Combines the page box with the rightmost content, which ShiftContext caches per
            // page.
            return LineGeometry.PageRightLimit(ContentGeometry.GetPageBox(doc, page), shifts.RightmostContent(doc, page));
        }

        /// <summary>
        /// The vertical band the cell's line occupies, from its own ink and the rest of its line.
        /// </summary>
        private static void LineBand(PdfVectorTextHit hit, LineInfo line, out double bandY0, out double bandY1)
        {
            // Union of the hit's box and its line's box. A line with no recorded word is ignored.
            bandY0 = hit.Bounds.Y;
            bandY1 = hit.Bounds.Y + hit.Bounds.Height;
            if (line != null && line.Y0 < double.MaxValue)
            {
                if (line.Y0 < bandY0) bandY0 = line.Y0;
                if (line.Y1 > bandY1) bandY1 = line.Y1;
            }
        }

        private static long ItemKey(ContentItem it)
        {
            return LineGeometry.ItemKey(it);
        }

        /// <summary>
        /// Item keys of every job's outlines, grouped by page. PlanPush and MaxLinesBelow use them
        /// so outlines due for deletion are neither moved nor treated as obstacles.
        /// </summary>
        private static Dictionary<int, HashSet<long>> ErasedItemKeys(List<Job> jobs)
        {
            Dictionary<int, HashSet<long>> by = new Dictionary<int, HashSet<long>>();
            for (int i = 0; i < jobs.Count; i++)
            {
                PdfVectorTextHit hit = jobs[i].Hit;
                if (hit == null || hit.Items == null)
                {
                    continue;
                }
                HashSet<long> keys;
                if (!by.TryGetValue(jobs[i].PageNumber, out keys) || keys == null)
                {
                    keys = new HashSet<long>();
                    by[jobs[i].PageNumber] = keys;
                }
                for (int k = 0; k < hit.Items.Count; k++)
                {
                    if (hit.Items[k] != null)
                    {
                        keys.Add(ItemKey(hit.Items[k]));
                    }
                }
            }
            return by;
        }

        /// <summary>
        /// Keys of the hit's own items, with null items skipped. An empty set when the hit has no
        /// item list.
        /// </summary>
        private static HashSet<long> OwnItemKeys(PdfVectorTextHit hit)
        {
            HashSet<long> keys = new HashSet<long>();
            if (hit.Items == null)
            {
                return keys;
            }
            for (int i = 0; i < hit.Items.Count; i++)
            {
                ContentItem it = hit.Items[i];
                if (it != null)
                {
                    keys.Add(ItemKey(it));
                }
            }
            return keys;
        }

        /// <summary>
        /// Gives the new text's natural extent at size. For an embedded font it uses advance widths
        /// from 0. For outlines it uses painted ink, which can start right of 0 and end before the
        /// last advance.
        /// </summary>
        private static bool MeasureNatural(FontCandidate font, string text, VectorTextReplacementMode mode,
            double size, out double inkLeft, out double inkRight)
        {
            inkLeft = 0.0;
            inkRight = 0.0;

            // Embedded-font width is the sum of glyph advances in 1/1000 em times size. Widths
            // 556, 556 and 278 at 10 pt give 13.9 pt. Characters with no glyph add nothing.
            if (mode == VectorTextReplacementMode.EmbeddedFont)
            {
                TrueTypeFontProgram program = font.LoadProgram();
                if (program == null)
                {
                    return false;
                }
                double width = 0.0;
                for (int i = 0; i < text.Length; i += OutlinedTextWriter.CodePointLength(text, i))
                {
                    int gid, w;
                    if (program.TryGetGlyph(OutlinedTextWriter.CodePointAt(text, i), out gid, out w) && gid > 0)
                    {
                        width += w / 1000.0;
                    }
                }
                // Text with no known glyph fails, so the caller fits in place rather than sizing
                // from zero.
                if (width <= 0.0)
                {
                    return false;
                }
                inkRight = width * size;
                return true;
            }

            // A probe run at the origin, used only to read the glyph ids and width that InkExtent
            // needs. Its operators are thrown away.
            OutlinedTextRun probe = OutlinedTextWriter.EmitDetailed(font, text, 0.0, 0.0, size, null, 0.0, 0.8);
            if (!probe.HasContent)
            {
                return false;
            }
            InkExtent(font, probe, out inkLeft, out inkRight);
            return inkRight > inkLeft;
        }

        /// <summary>
        /// The explicit lines a replacement asks for, as split by <see cref="LineGeometry"/>.
        /// </summary>
        internal static List<string> SplitExplicitLines(string text)
        {
            // Exposed internally so the split can be used outside this class too.
            return LineGeometry.SplitExplicitLines(text);
        }

        /// <summary>
        /// True for a newline or carriage return, or a backslash followed by 'n'. A doubled
        /// backslash before 'n' is skipped over and does not count as a break.
        /// </summary>
        private static bool HasExplicitBreak(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n' || c == '\r')
                {
                    return true;
                }
                if (c == '\\')
                {
                    if (i + 2 < text.Length && text[i + 1] == '\\' && text[i + 2] == 'n')
                    {
                        i += 2;
                    }
                    else if (i + 1 < text.Length && text[i + 1] == 'n')
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The room the fit has to stay inside: nothing for no fit, the original cell's own
        /// width when the width is preserved, and the measured room otherwise.
        /// </summary>
        private static double RoomFor(VectorTextFit fit, double available, double ownWidth)
        {
            // ShiftFollowingText and ShrinkToFit both get the measured room.
            switch (fit)
            {
                case VectorTextFit.None:
                    return 0.0;
                case VectorTextFit.PreserveWidth:
                    return ownWidth;
                default:
                    return available;
            }
        }

        // ----------------------------------------------------------------------
        // Fit and wrap
        // ----------------------------------------------------------------------

        /// <summary>The natural advance width of <paramref name="text"/> at <paramref name="size"/>.</summary>
        private static double MeasureWidth(FontCandidate font, string text, VectorTextReplacementMode mode, double size)
        {
            // Returns 0 for no font, empty text or a nonpositive size, so callers can compare it
            // freely.
            if (font == null || string.IsNullOrEmpty(text) || !(size > 0.0))
            {
                return 0.0;
            }
            if (mode == VectorTextReplacementMode.EmbeddedFont)
            {
                TrueTypeFontProgram program = font.LoadProgram();
                if (program == null)
                {
                    return 0.0;
                }
                double width = 0.0;
                for (int i = 0; i < text.Length; i += OutlinedTextWriter.CodePointLength(text, i))
                {
                    int gid;
                    int w;
                    if (program.TryGetGlyph(OutlinedTextWriter.CodePointAt(text, i), out gid, out w) && gid > 0)
                    {
                        width += w / 1000.0;
                    }
                }
                return width * size;
            }
            // The outline writer measures widths for the outline path.
            return OutlinedTextWriter.MeasureWidth(font, text, size);
        }

        /// <summary>
        /// The lines the replacement is set on, with the size and leading to draw them — or
        /// null when it stays on one line.
        ///
        /// Explicit breaks and, with automatic wrapping, segments too wide for the room give
        /// several lines. When more lines are needed than fit below the cell, the automatic
        /// fit first tries to push the content below down; otherwise the block is shrunk and,
        /// if that is not enough, its breaks are merged from the end.
        /// </summary>
        private static LinePlan PlanLines(PdfDocument doc, PdfPage page, Job job, FontCandidate font,
            VectorTextReplacementMode mode,
            double size, VectorTextAlign align, double room, double anchorShift, PdfVectorTextReplaceOptions opts,
            List<string> segments, Dictionary<long, LineInfo> lineExtents, Dictionary<int, List<LineInfo>> pageLines, HashSet<long> erased,
            ShiftContext shifts, bool openRight, bool shiftFits, bool explained,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, List<string> warnings)
        {
            // Each early return gives a single-line draw at the width Apply already chose.
            if (opts.Wrap == VectorTextWrap.Off)
            {
                return null;
            }
            // A MaxLines of 1 forbids extra lines.
            if (opts.MaxLines == 1)
            {
                return null;
            }
            PdfVectorTextHit hit = job.Hit;
            if (VectorTextFinder.PageRotation(doc, page) != 0)
            {
                // Rotated pages are fitted in place.
                return null;
            }

            // A missing or out-of-range minimum scale falls back to 0.8, the same default the
            // emitters use.
            double minHs = opts.MinHorizontalScale;
            if (!(minHs > 0.0) || minHs > 1.0)
            {
                minHs = 0.8;
            }

            // Automatic wrapping needs a positive room and a fit that uses the measured room. It
            // is turned off when the shift plan already fits the text at natural width.
            bool autoWrap = opts.Wrap == VectorTextWrap.Auto && room > 0.0 && !shiftFits
                && opts.Fit != VectorTextFit.PreserveWidth && opts.Fit != VectorTextFit.None;
            if (segments.Count <= 1)
            {
                if (!autoWrap)
                {
                    return null;
                }
                // With one segment, wrapping is worth trying only when even the minimum squeeze
                // cannot fit it. With room 100 and scale 0.8, text up to 125 pt returns null here.
                double one = MeasureWidth(font, segments[0], mode, size);
                if (one <= room / minHs)
                {
                    return null;   // shrinking still fits it: nothing for wrapping to do
                }
                // When other text follows the cell, the line cannot take more lines. Width above
                // room ÷ (0.8 × 0.75) is reported, which for room 100 means over about 166.7 pt,
                // unless PlanShift already warned.
                if (!openRight)
                {
                    // Other text follows on the line, so it cannot wrap; report a severe squeeze.
                    if (!explained && one * minHs * SevereSqueeze > room)
                    {
                        warnings.Add("Page " + job.PageNumber + ": \"" + hit.Text + "\" → \"" + job.Replace
                            + "\" is far wider than the room beside it and could not be wrapped onto "
                            + "further lines, because other text follows it on that line; it was "
                            + "squeezed in place instead.");
                    }
                    return null;
                }
            }

            LineInfo line;
            lineExtents.TryGetValue(LineKey(job.PageNumber, hit.LineIndex), out line);
            double lx0, lx1;
            // Column run and neighbour lines feed the leading measurement, so lines of another
            // column are kept out of it.
            ColumnRunOf(hit, line, opts.ColumnGapFactor, size, out lx0, out lx1);
            List<LineInfo> neighbours;
            pageLines.TryGetValue(job.PageNumber, out neighbours);

            // Built once here, so every LayOut and Shrink trial sees the same room, anchor and
            // erased set.
            LayoutContext context = new LayoutContext
            {
                Doc = doc,
                Page = page,
                Hit = hit,
                Font = font,
                Mode = mode,
                Opts = opts,
                OwnLine = line,
                Neighbours = neighbours,
                Erased = erased,
                Shifts = shifts,
                Align = align,
                Room = room,
                AnchorShift = anchorShift,
                Lx0 = lx0,
                Lx1 = lx1,
                MinHs = minHs,
                AutoWrap = autoWrap && openRight,
            };

            // With no fit, only the explicit lines are honoured, at the original size. No
            // auto-wrap, push or space check happens.
            if (opts.Fit == VectorTextFit.None)
            {
                // Replace only: the explicit lines at their own size.
                List<string> noFitLines = LayOutLines(font, mode, segments, size, room, false, minHs);
                if (noFitLines.Count <= 1)
                {
                    return null;
                }
                double noFitLeading = opts.LineSpacing > 0.0 ? opts.LineSpacing * size
                    : MeasuredLeading(hit, line, neighbours, size, lx0, lx1);
                return new LinePlan
                {
                    Lines = noFitLines,
                    Leading = noFitLeading,
                    Size = size,
                };
            }

            // The first attempt is at the full size. One line means wrapping added nothing and the
            // caller's single-line fit applies.
            LayoutAttempt at = LayOut(context, segments, size);
            if (at.Lines.Count <= 1)
            {
                return null;
            }
            // Fits in the space below as it is: no push and no shrink.
            if (at.Over <= 0)
            {
                return new LinePlan { Lines = at.Lines, Leading = at.Leading, Size = at.Size };
            }

            // Only the ShiftFollowingText fit may move content down. If the push is refused, its reason is
            // reported and the block falls back to shrinking.
            if (opts.Fit == VectorTextFit.ShiftFollowingText)
            {
                string pushReason;
                // Asks for exactly the missing lines' worth of room: Over × leading.
                PushPlan pushed = PlanPush(context, size, at.Over * at.Leading, at.Leading, streamMods, objectMods, sink, out pushReason);
                if (pushed != null)
                {
                    return new LinePlan { Lines = at.Lines, Leading = at.Leading, Size = at.Size, Push = pushed };
                }
                warnings.Add("Page " + job.PageNumber + ": \"" + hit.Text + "\" → \"" + job.Replace
                    + "\" needs " + at.Over.ToString(CultureInfo.InvariantCulture)
                    + " more line(s) but the content below it could not be moved (" + pushReason
                    + "); the block was shrunk instead.");
            }

            // Shrinking works on the original segments. When even half size overflows, the last
            // two segments are merged, one pair at a time, and the shrink is tried again.
            LayoutAttempt squeezed = Shrink(context, segments, size);
            List<string> lines = segments;
            // Ends when the block fits or only one segment is left.
            while (squeezed.Over > 0 && lines.Count > 1)
            {
                lines = MergeLastBreak(lines);
                squeezed = Shrink(context, lines, size);
            }

            string head = "Page " + job.PageNumber + ": \"" + hit.Text + "\" → \"" + job.Replace
                + "\" needed " + at.Lines.Count + " lines; only " + at.MaxLines + " fit below it; ";
            // Collapsing to one line returns null, so Apply draws the joined text on one line with
            // its single-line fit.
            if (squeezed.Over > 0 || squeezed.Lines.Count <= 1)
            {
                warnings.Add(head + "the breaks were dropped and it was fitted on one line.");
                return null;
            }
            warnings.Add(head + "it was drawn as " + squeezed.Lines.Count + " line(s) at "
                + Fmt(Math.Round(squeezed.Size, 2)) + " pt.");
            return new LinePlan { Lines = squeezed.Lines, Leading = squeezed.Leading, Size = squeezed.Size };
        }

        /// <summary>
        /// Lays out, measures and counts at one size. The leading comes from the line-spacing
        /// option when set, otherwise from measuring nearby lines at this size.
        /// </summary>
        private static LayoutAttempt LayOut(LayoutContext c, List<string> segments, double size)
        {
            List<string> lines = LayOutLines(c.Font, c.Mode, segments, size, c.Room, c.AutoWrap, c.MinHs);
            double leading = c.Opts.LineSpacing > 0.0
                ? c.Opts.LineSpacing * size
                : MeasuredLeading(c.Hit, c.OwnLine, c.Neighbours, size, c.Lx0, c.Lx1);
            // How many lines fit below depends on the widest line at this size, so the count
            // changes between Shrink steps.
            int maxLines = MaxLinesBelow(c.Doc, c.Page, c.Hit, size, leading, c.Room, c.AnchorShift, c.Align,
                c.Erased, c.Shifts, WidestLine(c.Font, c.Mode, lines, size));
            // The count is capped by opts.MaxLines when positive and never drops below 1.
            if (c.Opts.MaxLines > 0 && maxLines > c.Opts.MaxLines)
            {
                maxLines = c.Opts.MaxLines;
            }
            if (maxLines < 1)
            {
                maxLines = 1;
            }
            return new LayoutAttempt { Lines = lines, Leading = leading, Size = size, MaxLines = maxLines };
        }

        /// <summary>
        /// Shrinks the size in 5% steps, down to half the original, until the lines fit below
        /// the cell; returns the attempt with the least overflow.
        /// </summary>
        private static LayoutAttempt Shrink(LayoutContext c, List<string> segments, double size)
        {
            // Tries sizes falling 5% a step down to half. From 10 pt: 10, 9.5, 9.025 … and the
            // last step is clamped to 5, about fifteen attempts in all.
            double floor = size * 0.5;
            double current = size;
            LayoutAttempt best = null;
            while (true)
            {
                LayoutAttempt attempt = LayOut(c, segments, current);
                // A strict comparison keeps the first, larger size when several attempts overflow
                // by the same number of lines.
                if (best == null || attempt.Over < best.Over)
                {
                    best = attempt;
                }
                if (attempt.Over <= 0 || current <= floor + 1e-9)
                {
                    break;
                }
                current *= 0.95;
                if (current < floor)
                {
                    current = floor;
                }
            }
            return best;
        }

        /// <summary>Joins the last two segments into one.</summary>
        private static List<string> MergeLastBreak(List<string> segments)
        {
            // Needs at least two segments. ["a", "b", "c"] becomes ["a", "b c"], and an empty side
            // is dropped instead of adding a space: ["a", ""] becomes ["a"].
            List<string> merged = new List<string>(segments.Count - 1);
            for (int i = 0; i < segments.Count - 2; i++)
            {
                merged.Add(segments[i]);
            }
            string before = segments[segments.Count - 2];
            string after = segments[segments.Count - 1];
            merged.Add(before.Length == 0 ? after : after.Length == 0 ? before : before + " " + after);
            return merged;
        }

        /// <summary>
        /// Plans moving the content below the cell's line down by <paramref name="dy"/>. Paths,
        /// images and text entirely below the line move; filled shapes straddling the replacement's
        /// column are stretched; anything else straddling it refuses the push. Content far enough
        /// below stays put (<see cref="PushPlan.Floor"/>). Returns null with a
        /// <paramref name="reason"/> when the push cannot be done.
        /// </summary>
        private static PushPlan PlanPush(LayoutContext c, double size, double dy, double leading,
            List<StreamModification> streamMods, List<ObjectModification> objectMods,
            ObjectModificationSink sink, out string reason)
        {
            // Checks every item that would move before committing. Dry runs of the translations
            // find what cannot move on its own, so a refused push leaves the page as it was.
            reason = "";
            PdfDocument doc = c.Doc;
            PdfPage page = c.Page;
            PdfVectorTextHit hit = c.Hit;
            // A nonpositive or NaN distance has nothing to plan.
            if (!(dy > 0.0))
            {
                reason = "there was no room to be made";
                return null;
            }

            // All three lists come from one cached extraction, so a null path list means the page
            // could not be read.
            List<ContentItem> paths = c.Shifts.Paths(doc, page);
            List<ContentItem> images = c.Shifts.Images(doc, page);
            List<ContentItem> texts = c.Shifts.Texts(doc, page);
            if (paths == null)
            {
                reason = "the page's content could not be read";
                return null;
            }

            double left, right;
            // The horizontal span the block will take. Only content crossing this span can refuse
            // the push.
            BlockColumn(hit, c.Room > 0.0 ? c.Room : hit.Bounds.Width, c.AnchorShift, c.Align, out left, out right);
            // The dividing height sits a quarter of the size below the baseline. Baseline 700 at
            // 12 pt gives 697; items whose top is at or below 697 count as below the line.
            double under = hit.BaselineY - 0.25 * size;
            // Without a page-wide erased set, only the hit's own outlines are left out.
            HashSet<long> erased = c.Erased ?? OwnItemKeys(hit);
            PushPlan plan = new PushPlan { Dy = dy, Under = under };
            List<ContentItem> pending = new List<ContentItem>();
            // own always holds just this hit's items. Outlines of other jobs below the line then
            // go into pending for the floor search.
            HashSet<long> own = c.Erased != null ? OwnItemKeys(hit) : erased;
            double lowest = double.MaxValue;
            List<string> probeWarnings = new List<string>();

            // Pass 0 checks paths and pass 1 images, with the same rules except that only paths
            // may be stretched.
            for (int pass = 0; pass < 2; pass++)
            {
                List<ContentItem> list = pass == 0 ? paths : images;
                if (list == null)
                {
                    continue;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    ContentItem it = list[i];
                    if (it == null || it.Bounds == null || it.Bounds.Length < 4)
                    {
                        continue;
                    }
                    // Outlines due for deletion are never moved.
                    if (erased.Contains(ItemKey(it)))
                    {
                        // Outlines other jobs replace: not moved, but still taken into account
                        // when looking for a floor.
                        if (it.Bounds[3] <= under && !own.Contains(ItemKey(it)))
                        {
                            pending.Add(it);
                        }
                        continue;
                    }
                    // Entirely below the line: it moves. Its bottom updates lowest for the margin
                    // check.
                    if (it.Bounds[3] <= under)
                    {
                        if (pass == 0)
                        {
                            plan.Paths.Add(it);
                        }
                        else
                        {
                            plan.Images.Add(it);
                        }
                        if (it.Bounds[1] < lowest)
                        {
                            lowest = it.Bounds[1];
                        }
                        continue;
                    }
                    // Items wholly above the line, or outside the block's span (with 0.01 pt
                    // slack), neither move nor block the push.
                    if (it.Bounds[1] >= under || it.Bounds[2] <= left + 0.01 || it.Bounds[0] >= right - 0.01)
                    {
                        continue;
                    }
                    // A filled shape crossing the line can be stretched by lowering its points
                    // below the line. The call here is a dry run (flag true) with warnings thrown
                    // away; ApplyPush repeats it for real.
                    if (pass == 0 && (it.Paint == PathPaint.Fill || it.Paint == PathPaint.FillStroke)
                        && RegionEditEngine.TranslatePointsBelow(doc, page, it, under, 0.0, -dy, true,
                            streamMods, objectMods, sink, probeWarnings) > 0)
                    {
                        plan.Stretch.Add(it);
                        if (it.Bounds[1] < lowest)
                        {
                            lowest = it.Bounds[1];
                        }
                        continue;
                    }
                    reason = (pass == 0 ? "artwork" : "an image") + " at " + Fmt(Math.Round(it.Bounds[0], 1))
                        + ", " + Fmt(Math.Round(it.Bounds[1], 1)) + " straddles the line";
                    return null;
                }
            }

            // Text is sorted by its top alone. Text reaching above the line stays, and
            // TranslateTextBlocks is given it so it can tell moving from staying text.
            if (texts != null)
            {
                for (int i = 0; i < texts.Count; i++)
                {
                    ContentItem it = texts[i];
                    if (it == null || it.Bounds == null || it.Bounds.Length < 4)
                    {
                        continue;
                    }
                    if (it.Bounds[3] <= under)
                    {
                        plan.Texts.Add(it);
                        if (it.Bounds[1] < lowest)
                        {
                            lowest = it.Bounds[1];
                        }
                    }
                    else
                    {
                        plan.StayTexts.Add(it);
                    }
                }
            }

            // Returning null with nothing to move makes PlanLines fall back to shrinking.
            if (plan.Paths.Count == 0 && plan.Images.Count == 0 && plan.Texts.Count == 0 && plan.Stretch.Count == 0)
            {
                reason = "it would run past the page's bottom margin";
                return null;
            }

            double[] box = ContentGeometry.GetPageBox(doc, page);
            // Looks for a gap deep enough to absorb the push and still leave max(leading, 4) pt.
            // With dy 24 and leading 12, the gap must be 36. When no gap is found and the moved
            // content would fall into the 36 pt bottom margin, it retries needing only half the
            // leading.
            double floor = PushFloor(plan, pending, under, dy + Math.Max(leading, 4.0));
            if (double.IsNaN(floor) && lowest < double.MaxValue && lowest - dy < box[1] + 36.0 - 0.01)
            {
                floor = PushFloor(plan, pending, under, dy + Math.Max(0.5 * leading, 4.0));
            }
            // Content from the floor down stays. Only the band between the line and the floor
            // moves, and lowest is then recomputed over what still moves.
            if (!double.IsNaN(floor))
            {
                plan.Floor = floor;
                KeepAbove(plan.Paths, floor);
                KeepAbove(plan.Images, floor);
                // Text dropped from the move joins StayTexts, so the text translator still knows
                // it must not move.
                for (int i = plan.Texts.Count - 1; i >= 0; i--)
                {
                    if (!(plan.Texts[i].Bounds[3] > floor))
                    {
                        plan.StayTexts.Add(plan.Texts[i]);
                        plan.Texts.RemoveAt(i);
                    }
                }

                lowest = double.MaxValue;
                List<ContentItem>[] moving = { plan.Paths, plan.Images, plan.Texts, plan.Stretch };
                for (int k = 0; k < moving.Length; k++)
                {
                    List<ContentItem> list = moving[k];
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].Bounds[1] < lowest)
                        {
                            lowest = list[i].Bounds[1];
                        }
                    }
                }
                // When the floor leaves nothing to move, the gap below already holds the new
                // lines, so the plan succeeds without moving anything.
                if (plan.Paths.Count == 0 && plan.Images.Count == 0 && plan.Texts.Count == 0 && plan.Stretch.Count == 0)
                {
                    return plan;
                }
            }

            // The lowest moving item must stay 36 pt above the page box bottom after the move. A
            // bottom of 50 moved 20 reaches 30 and refuses.
            if (lowest < double.MaxValue && lowest - dy < box[1] + 36.0 - 0.01)
            {
                reason = "it would run past the page's bottom margin";
                return null;
            }

            List<ContentItem> clips = c.Shifts.Clips(doc, page);
            if (clips != null)
            {
                for (int i = 0; i < clips.Count; i++)
                {
                    ContentItem clip = clips[i];
                    // A clip moves only when it lies wholly below the line and above the floor,
                    // the same band as the content.
                    if (clip != null && clip.Bounds != null && clip.Bounds.Length >= 4
                        && clip.Bounds[3] <= under && clip.Bounds[1] > plan.Floor)
                    {
                        plan.Clips.Add(clip);
                    }
                }
            }

            // Content moved out from under a clip that stays would be cut off.
            List<ContentItem>[] clipped = { plan.Paths, plan.Images, plan.Texts };
            // An item whose clip stays put, and which would drop more than 1 pt below that clip's
            // bottom, refuses the push. An item already below its clip is left alone.
            for (int k = 0; k < clipped.Length; k++)
            {
                List<ContentItem> list = clipped[k];
                for (int i = 0; i < list.Count; i++)
                {
                    double[] clipBounds = list[i].ClipBounds;
                    if (clipBounds == null || clipBounds.Length < 4)
                    {
                        continue;
                    }
                    if (clipBounds[3] <= under && clipBounds[1] > plan.Floor)
                    {
                        continue;   // the clip moves too
                    }
                    if (!(list[i].Bounds[1] < clipBounds[1] - 1.0) && list[i].Bounds[1] - dy < clipBounds[1] - 1.0)
                    {
                        reason = "what is below it would be cut off by a clipping area that cannot move";
                        return null;
                    }
                }
            }

            ContentItem failed;
            // Another dry run (flag true): a negative result means some image cannot be moved by
            // itself, and failed names it.
            if (plan.Images.Count > 0 && RegionEditEngine.TranslateImages(doc, page, plan.Images, 0.0, -dy, true,
                streamMods, objectMods, sink, probeWarnings, out failed) < 0)
            {
                reason = "an image at " + Fmt(Math.Round(failed.Bounds[0], 1)) + ", "
                    + Fmt(Math.Round(failed.Bounds[1], 1)) + " could not be moved on its own";
                return null;
            }
            // Same dry run for text. Text that cannot be split from staying text refuses the push.
            if (plan.Texts.Count > 0 && RegionEditEngine.TranslateTextBlocks(doc, page, plan.Texts, plan.StayTexts, 0.0, -dy, true,
                streamMods, objectMods, sink, probeWarnings, out failed) < 0)
            {
                reason = "text at " + Fmt(Math.Round(failed.Bounds[0], 1)) + ", "
                    + Fmt(Math.Round(failed.Bounds[1], 1)) + " straddles the line";
                return null;
            }
            return plan;
        }

        /// <summary>
        /// The top of the first item, going down from <paramref name="under"/>, that lies at
        /// least <paramref name="need"/> below everything above it; NaN when there is none.
        /// </summary>
        private static double PushFloor(PushPlan plan, List<ContentItem> pending, double under, double need)
        {
            // Candidates are the moving items plus the pending outlines of other jobs. Stretched
            // shapes only set the starting depth.
            List<ContentItem> all = new List<ContentItem>(plan.Paths.Count + plan.Images.Count + plan.Texts.Count + pending.Count);
            all.AddRange(pending);
            all.AddRange(plan.Paths);
            all.AddRange(plan.Images);
            all.AddRange(plan.Texts);
            if (all.Count == 0)
            {
                return double.NaN;
            }
            // Sorted by top, highest first, so the walk goes down the page.
            all.Sort(delegate(ContentItem x, ContentItem y) { return y.Bounds[3].CompareTo(x.Bounds[3]); });

            // reached is the lowest bottom seen so far, starting from the line or from any
            // stretched shape's bottom.
            double reached = under;
            for (int i = 0; i < plan.Stretch.Count; i++)
            {
                if (plan.Stretch[i].Bounds[1] < reached)
                {
                    reached = plan.Stretch[i].Bounds[1];
                }
            }
            // Gives the first top that lies at least need below everything above it. Under 697,
            // need 36: a top of 690 (bottom 680) gives 7 and moves reached to 680; a next top of
            // 640 gives 40 and becomes the floor.
            for (int i = 0; i < all.Count; i++)
            {
                double top = all[i].Bounds[3];
                if (reached - top >= need)
                {
                    return top;
                }
                if (all[i].Bounds[1] < reached)
                {
                    reached = all[i].Bounds[1];
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Removes items whose top is at or below the floor. A NaN top is removed as well.
        /// </summary>
        private static void KeepAbove(List<ContentItem> items, double floor)
        {
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (!(items[i].Bounds[3] > floor))
                {
                    items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Carries out a planned push and records it, so later jobs measure the page where
        /// it now is.
        /// </summary>
        private static void ApplyPush(PdfDocument doc, PdfPage page, PushPlan push,
            Dictionary<long, LineInfo> lineExtents, Dictionary<int, List<LineInfo>> pageLines,
            ShiftContext shifts, List<StreamModification> streamMods,
            List<ObjectModification> objectMods, ObjectModificationSink sink, List<string> warnings)
        {
            // Order: paths, clips, images, text, then stretched shapes. The counts from each call
            // add up in moved.
            double dy = push.Dy;
            int moved = 0;

            if (push.Paths.Count > 0)
            {
                moved += RegionEditEngine.TranslateSubpaths(doc, page, push.Paths, 0.0, -dy,
                    streamMods, objectMods, sink, warnings, false);
            }
            // Clips are passed with the final flag true.
            if (push.Clips.Count > 0)
            {
                // Clips are moved but not counted.
                RegionEditEngine.TranslateSubpaths(doc, page, push.Clips, 0.0, -dy,
                    streamMods, objectMods, sink, warnings, true);
            }
            if (push.Images.Count > 0)
            {
                // Unlike the dry run in PlanPush, this call carries the move out (flag false). A
                // negative result adds nothing to the count.
                int images = RegionEditEngine.TranslateImages(doc, page, push.Images, 0.0, -dy, false, streamMods,
                    objectMods, sink, warnings, out _);
                if (images > 0)
                {
                    moved += images;
                }
            }
            if (push.Texts.Count > 0)
            {
                ContentItem text;
                int texts = RegionEditEngine.TranslateTextBlocks(doc, page, push.Texts, push.StayTexts, 0.0, -dy,
                    false, streamMods, objectMods, sink, warnings, out text);
                if (texts > 0)
                {
                    moved += texts;
                }
            }
            // Each stretched shape counts once when any of its points moved.
            for (int i = 0; i < push.Stretch.Count; i++)
            {
                if (RegionEditEngine.TranslatePointsBelow(doc, page, push.Stretch[i], push.Under, 0.0,
                    -dy, false, streamMods, objectMods, sink, warnings) > 0)
                {
                    moved++;
                }
            }
            // The cached bounds are lowered next, since they are the same arrays that ShiftContext
            // holds. Later jobs on the page then measure from the new positions. Stretched shapes
            // only lose their bottom.
            push.ItemsMoved = moved;

            // Everything moved is tracked where it now is.
            LowerBounds(push.Paths, dy, false);
            LowerBounds(push.Images, dy, false);
            LowerBounds(push.Texts, dy, false);
            LowerBounds(push.Clips, dy, false);
            LowerBounds(push.Stretch, dy, true);

            // Lines between the push line and its floor moved as well.
            List<LineInfo> pageBoxes;
            // Line boxes whose top is at or below the push line and above the floor are lowered,
            // matching the items that moved.
            if (pageLines.TryGetValue(page.PageNumber, out pageBoxes) && pageBoxes != null)
            {
                for (int i = 0; i < pageBoxes.Count; i++)
                {
                    LineInfo line = pageBoxes[i];
                    if (line != null && !(line.Y1 > push.Under) && !(line.Y1 <= push.Floor))
                    {
                        line.Y0 -= dy;
                        line.Y1 -= dy;
                    }
                }
            }

            // Recorded so OffsetForPush moves later hits in this band before they are measured.
            shifts.AddVertical(page.PageNumber, push.Under, dy, push.Floor);
        }

        /// <summary>
        /// Changes the bounds arrays in place. Entries that are null or too short are skipped.
        /// </summary>
        private static void LowerBounds(List<ContentItem> items, double dy, bool bottomOnly)
        {
            for (int i = 0; i < items.Count; i++)
            {
                double[] b = items[i].Bounds;
                if (b == null || b.Length < 4)
                {
                    continue;
                }
                b[1] -= dy;
                if (!bottomOnly)
                {
                    b[3] -= dy;
                }
            }
        }

        /// <summary>
        /// Moves a hit down by the total of the earlier pushes covering its baseline, changing both
        /// BaselineY and Bounds on the hit object itself.
        /// </summary>
        private static void OffsetForPush(PdfVectorTextHit hit, ShiftContext shifts)
        {
            if (!shifts.HasVerticalShift)
            {
                return;
            }
            // The lookup uses the baseline before any move. A baseline of 480 under a push with
            // under 500 and dy 12 ends at 468.
            double dy = shifts.VerticalShift(hit.PageNumber, hit.BaselineY);
            if (!(dy > 0.0))
            {
                return;
            }
            hit.BaselineY -= dy;
            PdfRect r = hit.Bounds;
            hit.Bounds = new PdfRect(r.X, r.Y - dy, r.Width, r.Height);
        }

        private static List<string> LayOutLines(FontCandidate font, VectorTextReplacementMode mode, List<string> segments,
            double size, double room, bool autoWrap, double minHorizontalScale)
        {
            List<string> lines = new List<string>();
            // A segment wraps only when even the minimum squeeze cannot fit it, but once it wraps
            // its lines are filled to the room itself. With room 100 and scale 0.8, a 120 pt
            // segment stays whole and a 130 pt one wraps at 100.
            double limit = room > 0.0 ? room / minHorizontalScale : double.MaxValue;
            for (int i = 0; i < segments.Count; i++)
            {
                string segment = segments[i];
                // Empty segments stay as blank lines, so explicit empty lines survive.
                if (segment.Length == 0)
                {
                    lines.Add(string.Empty);
                }
                else if (!autoWrap || !(room > 0.0) || !(MeasureWidth(font, segment, mode, size) > limit))
                {
                    lines.Add(segment);
                }
                else
                {
                    WrapSegment(font, mode, segment, size, room, lines);
                }
            }
            if (lines.Count == 0)
            {
                lines.Add(string.Empty);
            }
            return lines;
        }

        /// <summary>
        /// Greedy fill: words are added while the joined line measures within room. Runs of spaces
        /// and tabs collapse to one space, and a single word wider than room gets a line of its own
        /// without being split.
        /// </summary>
        private static void WrapSegment(FontCandidate font, VectorTextReplacementMode mode, string segment,
            double size, double room, List<string> into)
        {
            string[] words = segment.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                into.Add(segment);
                return;
            }
            StringBuilder sb = new StringBuilder(segment.Length);
            for (int i = 0; i < words.Length; i++)
            {
                if (sb.Length == 0)
                {
                    sb.Append(words[i]);
                    continue;
                }
                int before = sb.Length;
                sb.Append(' ').Append(words[i]);
                // Each check measures the whole line so far, so kerning and spacing match the
                // final run.
                if (!(MeasureWidth(font, sb.ToString(), mode, size) <= room))
                {
                    sb.Length = before;
                    into.Add(sb.ToString());
                    sb.Length = 0;
                    sb.Append(words[i]);
                }
            }
            if (sb.Length > 0)
            {
                into.Add(sb.ToString());
            }
        }

        /// <summary>
        /// Natural width of the widest line. MaxLinesBelow uses it when no room is set.
        /// </summary>
        private static double WidestLine(FontCandidate font, VectorTextReplacementMode mode, List<string> lines, double size)
        {
            double widest = 0.0;
            for (int i = 0; i < lines.Count; i++)
            {
                double w = MeasureWidth(font, lines[i], mode, size);
                if (w > widest)
                {
                    widest = w;
                }
            }
            return widest;
        }

        private static void ColumnRunOf(PdfVectorTextHit hit, LineInfo line, double columnGapFactor, double size,
            out double x0, out double x1)
        {
            x0 = hit.Bounds.X;
            x1 = hit.Bounds.X + hit.Bounds.Width;
            if (line == null || line.Words.Count == 0)
            {
                return;
            }
            // A nonpositive factor or size makes the whole line one run.
            double maxGap = columnGapFactor > 0.0 && size > 0.0 ? columnGapFactor * size : double.MaxValue;
            ColumnRun(line.Words, x0, x1, maxGap, out x0, out x1);
        }

        /// <summary>
        /// Drops the cell's own line by reference (the lists share instances) and passes the
        /// others' boxes with the column run. With fewer than two lines on the page, no neighbour
        /// list is passed at all.
        /// </summary>
        private static double MeasuredLeading(PdfVectorTextHit hit, LineInfo ownLine, List<LineInfo> pageLines,
            double size, double lx0, double lx1)
        {
            double bandY0, bandY1;
            LineBand(hit, ownLine, out bandY0, out bandY1);
            List<LineGeometry.LineExtent> others = null;
            if (pageLines != null)
            {
                others = new List<LineGeometry.LineExtent>(pageLines.Count);
                for (int i = 0; i < pageLines.Count; i++)
                {
                    LineInfo line = pageLines[i];
                    if (line != null && !ReferenceEquals(line, ownLine))
                    {
                        others.Add(new LineGeometry.LineExtent(line.X0, line.Y0, line.X1, line.Y1));
                    }
                }
                if (pageLines.Count < 2)
                {
                    others = null;
                }
            }
            return LineGeometry.MeasuredLeading(bandY0, bandY1, others, size, lx0, lx1);
        }

        private static int MaxLinesBelow(PdfDocument doc, PdfPage page, PdfVectorTextHit hit, double size, double leading,
            double room, double anchorShift, VectorTextAlign align, HashSet<long> erased, ShiftContext shifts,
            double blockWidth)
        {
            // A nonpositive or NaN leading allows just the first line.
            if (!(leading > 0.0))
            {
                return 1;
            }
            double left, right;
            BlockColumn(hit, room > 0.0 ? room : blockWidth, anchorShift, align, out left, out right);
            double[] hitBounds = new double[]
            {
                hit.Bounds.X, hit.Bounds.Y, hit.Bounds.X + hit.Bounds.Width, hit.Bounds.Y + hit.Bounds.Height
            };
            // Uses the page's current paths and images, so earlier pushes are already counted.
            // Erased outlines are not treated as obstacles.
            return LineGeometry.MaxLinesBelow(shifts.Paths(doc, page), shifts.Images(doc, page),
                ContentGeometry.GetPageBox(doc, page), hitBounds, hit.BaselineY, size, leading, left, right,
                erased ?? OwnItemKeys(hit), null);
        }

        /// <summary>
        /// Span of a block of the given width at the cell's anchor. For a cell at 100..140: Left
        /// with width 200 gives 100..300, Center with 80 gives 80..160, Right with 80 gives
        /// 60..140.
        /// </summary>
        private static void BlockColumn(PdfVectorTextHit hit, double width, double anchorShift, VectorTextAlign align,
            out double left, out double right)
        {
            if (!(width > 0.0))
            {
                width = hit.Bounds.Width;
            }
            double x0 = hit.Bounds.X + anchorShift;
            double x1 = hit.Bounds.X + hit.Bounds.Width + anchorShift;
            if (align == VectorTextAlign.Center)
            {
                double mid = (x0 + x1) * 0.5;
                left = mid - width * 0.5;
                right = mid + width * 0.5;
                return;
            }
            if (align == VectorTextAlign.Right)
            {
                right = x1;
                left = x1 - width;
                return;
            }
            left = x0;
            right = x0 + width;
        }

        private static double HighestObstacle(List<ContentItem> items, HashSet<long> own, double[] hb,
            double left, double right, double under, double top)
        {
            return LineGeometry.HighestObstacle(items, own, hb, left, right, under, top);
        }

        private static bool IsContainingPanel(ContentItem it, double[] hb)
        {
            return LineGeometry.IsContainingPanel(it, hb);
        }

        // ----------------------------------------------------------------------
        // Fonts
        // ----------------------------------------------------------------------

        private static FontCandidate ResolveFont(PdfVectorTextHit hit, PdfVectorTextReplaceOptions opts,
            out string family, out double score, List<string> warnings)
        {
            // An explicit bold option wins over the boldness estimated from the outlines.
            bool bold = opts.Bold.HasValue ? opts.Bold.Value : hit.LikelyBold;
            family = "";
            score = 0.0;

            // Precedence: a named family, then font matching, then the default embedded family. A
            // named family that is not installed goes straight to the default, without matching.
            if (!string.IsNullOrEmpty(opts.FontFamily))
            {
                FontCandidate named = HostFontCatalog.Find(opts.FontFamily, bold, false);
                if (named != null)
                {
                    family = named.Family;
                    return named;
                }
                warnings.Add("Font family \"" + opts.FontFamily + "\" is not installed; the embedded Arimo was used instead.");
                return Default(bold, out family);
            }

            // With matching off and no family named, the default is used with a score of 0.
            if (opts.MatchFont)
            {
                IReadOnlyList<PdfFontMatch> matches;
                try
                {
                    matches = PdfFontMatcher.Match(hit, opts.FontMatchOptions);
                }
                catch (Exception ex)
                {
                    warnings.Add("Font matching failed for \"" + hit.Text + "\" (" + ex.Message
                        + "); the embedded Arimo was used instead.");
                    return Default(bold, out family);
                }

                if (matches.Count > 0)
                {
                    PdfFontMatch best = matches[0];
                    // When boldness was requested, the first match with that weight replaces the
                    // top match. If none has it, the top match stays.
                    if (opts.Bold.HasValue)
                    {
                        for (int i = 0; i < matches.Count; i++)
                        {
                            if (matches[i].IsBold == opts.Bold.Value)
                            {
                                best = matches[i];
                                break;
                            }
                        }
                    }
                    // A weak best match is replaced by the default, and the score is reset so the
                    // details show no match.
                    if (best.Score < MinUsableFontScore)
                    {
                        warnings.Add("Page " + hit.PageNumber + ": no installed font resembles \"" + hit.Text
                            + "\" (best match " + best.Family + " scored "
                            + best.Score.ToString("0.00", CultureInfo.InvariantCulture)
                            + "); the embedded Arimo was used instead.");
                        score = 0.0;
                        return Default(bold, out family);
                    }
                    // A match that maps to no catalogue font falls through to the default without
                    // a warning.
                    FontCandidate candidate = ToCandidate(best);
                    if (candidate != null)
                    {
                        family = best.Family;
                        score = best.Score;
                        return candidate;
                    }
                }
            }

            return Default(bold, out family);
        }

        /// <summary>
        /// Asks the catalogue for the default family at this weight. Failing that, it takes the
        /// first embedded-only font. It may return null, in which case Apply reports that no usable
        /// font was found.
        /// </summary>
        private static FontCandidate Default(bool bold, out string family)
        {
            FontCandidate font = HostFontCatalog.Find("Arimo", bold, false);
            if (font == null)
            {
                IReadOnlyList<FontCandidate> embedded = HostFontCatalog.EmbeddedOnly();
                font = embedded.Count > 0 ? embedded[0] : null;
            }
            family = font != null ? font.Family : "";
            return font;
        }

        private static FontCandidate ToCandidate(PdfFontMatch match)
        {
            IReadOnlyList<FontCandidate> all = HostFontCatalog.All();
            for (int i = 0; i < all.Count; i++)
            {
                FontCandidate c = all[i];
                // Looks for an exact catalogue entry: same file (path compared
                // case-insensitively), index, family, weight, slant and embedded-fallback flag.
                // Otherwise it searches by family, weight and slant.
                if (c.IsEmbeddedFallback == match.IsEmbeddedFallback
                    && c.FontIndex == match.FontIndex
                    && string.Equals(c.Path, match.Path, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Family, match.Family, StringComparison.Ordinal)
                    && c.IsBold == match.IsBold
                    && c.IsItalic == match.IsItalic)
                {
                    return c;
                }
            }
            return HostFontCatalog.Find(match.Family, match.IsBold, match.IsItalic);
        }

        /// <summary>
        /// Substitutes a CJK font when the text needs one the chosen font does not cover.
        /// </summary>
        private static FontCandidate ResolveScript(FontCandidate font, string text, ref VectorTextReplacementMode mode,
            ref string family, ref double score, int pageNumber, List<string> warnings)
        {
            // Text that needs no CJK font keeps the chosen font, and the chosen font is also kept
            // when it covers every character.
            if (!CjkFontProvider.NeedsCjkFont(text))
            {
                return font;
            }
            if (font != null && Covers(font, text))
            {
                return font;
            }

            // The script is detected from the text itself. The substituted font reports a score of
            // 0, since it was not matched to the outlines.
            CjkFont cjk = CjkFontProvider.Resolve(CjkFontProvider.DetectScript(text));
            if (cjk != null)
            {
                family = FamilyOf(cjk.Path);
                score = 0.0;
                return CjkCandidate(cjk, family);
            }

            // Without a CJK font, outline mode switches to embedded mode. Because mode is passed
            // by reference, Apply draws with that mode.
            if (mode == VectorTextReplacementMode.Outlines)
            {
                mode = VectorTextReplacementMode.EmbeddedFont;
                warnings.Add("Page " + pageNumber + ": no CJK font is installed on this machine, so \"" + text
                    + "\" was drawn with an embedded font instead of outlines.");
            }
            else
            {
                warnings.Add("Page " + pageNumber + ": no CJK font is installed on this machine; \"" + text
                    + "\" may be missing characters.");
            }
            return font;
        }

        private static bool Covers(FontCandidate font, string text)
        {
            TrueTypeFontProgram program = font.LoadProgram();
            if (program == null)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i += OutlinedTextWriter.CodePointLength(text, i))
            {
                int cp = OutlinedTextWriter.CodePointAt(text, i);
                // BMP whitespace needs no glyph. Every other character, including all code points
                // above the BMP, must map to a glyph id above 0.
                if (cp > 0xFFFF || !char.IsWhiteSpace((char)cp))
                {
                    int gid;
                    if (!program.UnicodeToGlyphId.TryGetValue(cp, out gid) || gid <= 0)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Family label from the file name: ".../SomeFont.ttc" gives "SomeFont". An empty path, or
        /// any exception, gives "CJK".
        /// </summary>
        private static string FamilyOf(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "CJK";
            }
            try
            {
                return System.IO.Path.GetFileNameWithoutExtension(path);
            }
            catch
            {
                return "CJK";
            }
        }

        private static FontCandidate CjkCandidate(CjkFont cjk, string family)
        {
            // The loaders capture the resolved CJK font and return the data and program it already
            // holds.
            return new FontCandidate
            {
                Family = family,
                TypographicFamily = family,
                Style = "Regular",
                FullName = family,
                Path = cjk.Path,
                FontIndex = cjk.FontIndex,
                IsEmbeddedFallback = false,
                IsBold = false,
                IsItalic = false,
                LoadData = () => cjk.Data,
                LoadProgram = () => cjk.Program,
            };
        }

        // ----------------------------------------------------------------------
        // Alignment
        // ----------------------------------------------------------------------

        /// <summary>
        /// The alignment to place the replacement with, the room it has at that anchor, whether
        /// nothing follows it on its line, and where the next column on the line starts.
        /// </summary>
        private static VectorTextAlign ResolveAlign(PdfVectorTextHit hit, Dictionary<long, LineInfo> lineExtents,
            VectorTextAlign requested, double columnGapFactor, out double available, out bool openRight,
            out double nextColumnStart)
        {
            // Starts from the cell's own span. With no line entry, the cell is its own run and has
            // no neighbours.
            double x0 = hit.Bounds.X;
            double x1 = hit.Bounds.X + hit.Bounds.Width;
            double lx0 = x0;
            double lx1 = x1;
            double leftNeighbour = double.NegativeInfinity;
            double rightNeighbour = double.PositiveInfinity;
            nextColumnStart = double.PositiveInfinity;

            double size = hit.EstimatedFontSize;
            if (!(size > 0.0))
            {
                size = hit.Bounds.Height / CapHeightRatio;
            }
            // Same column-gap rule as ColumnRunOf, with the size recovered from the cap height
            // when none was estimated.
            double maxGap = columnGapFactor > 0.0 && size > 0.0 ? columnGapFactor * size : double.MaxValue;

            LineInfo line;
            if (lineExtents.TryGetValue(LineKey(hit.PageNumber, hit.LineIndex), out line) && line != null)
            {
                ColumnRun(line.Words, x0, x1, maxGap, out lx0, out lx1);
                // Sorts each word of the line: one starting right of the run gives the next column
                // start, and one inside the run becomes the nearest left neighbour (ending at or
                // before the cell) or the nearest right neighbour (starting at or after it).
                for (int i = 0; i < line.Words.Count; i++)
                {
                    double[] w = line.Words[i];
                    if (w[0] > lx1 + 0.01)
                    {
                        if (w[0] < nextColumnStart)
                        {
                            nextColumnStart = w[0];
                        }
                    }
                    else if (!(w[1] < lx0 - 0.01))
                    {
                        if (w[1] <= x0 + 0.01)
                        {
                            if (w[1] > leftNeighbour)
                            {
                                leftNeighbour = w[1];
                            }
                        }
                        else if (w[0] >= x1 - 0.01 && w[0] < rightNeighbour)
                        {
                            rightNeighbour = w[0];
                        }
                    }
                }
            }

            VectorTextAlign align = requested;
            if (align == VectorTextAlign.Auto)
            {
                // Auto picks Left when the cell has no neighbour at all or starts within 2 pt of
                // its run's start. It picks Right when the cell ends within 2 pt of the run's end
                // and the nearby block is not ragged right. Anything else is Center.
                if (double.IsNegativeInfinity(leftNeighbour) && double.IsPositiveInfinity(rightNeighbour) || x0 - lx0 <= 2.0)
                {
                    align = VectorTextAlign.Left;
                }
                else if (lx1 - x1 <= 2.0)
                {
                    align = BlockIsRaggedRight(hit, lineExtents, lx0, lx1, maxGap, size)
                        ? VectorTextAlign.Left
                        : VectorTextAlign.Right;
                }
                else
                {
                    align = VectorTextAlign.Center;
                }
            }

            // Only a left-aligned cell with no word after it in its run is open to the right.
            openRight = align == VectorTextAlign.Left && double.IsPositiveInfinity(rightNeighbour);

            // This gap uses the estimated size directly, so a missing estimate gives the 0.5 pt
            // minimum.
            double gap = hit.EstimatedFontSize * 0.25;
            if (!(gap > 0.5))
            {
                gap = 0.5;
            }
            // The room stops one gap short of a neighbouring word, or at the run's edge when there
            // is no neighbour on that side.
            double roomLeft = double.IsNegativeInfinity(leftNeighbour) ? lx0 : Math.Max(lx0, leftNeighbour + gap);
            double roomRight = double.IsPositiveInfinity(rightNeighbour) ? lx1 : Math.Min(lx1, rightNeighbour - gap);
            double ownWidth = x1 - x0;

            // For Center the room is twice the smaller half-distance to either side, so the block
            // stays centred. A nonpositive half falls back to the cell's own width.
            if (align == VectorTextAlign.Center)
            {
                double mid = (x0 + x1) * 0.5;
                double half = Math.Min(mid - roomLeft, roomRight - mid);
                available = half > 0.0 ? half * 2.0 : ownWidth;
            }
            else if (align == VectorTextAlign.Right)
            {
                available = x1 - roomLeft;
            }
            else
            {
                available = roomRight - x0;
            }
            // The room is never less than the cell's own width.
            if (available < ownWidth)
            {
                available = ownWidth;
            }
            return align;
        }

        /// <summary>
        /// True when nearby lines of the same column share its left edge but none its right edge.
        /// </summary>
        private static bool BlockIsRaggedRight(PdfVectorTextHit hit, Dictionary<long, LineInfo> lineExtents,
            double lx0, double lx1, double maxGap, double size)
        {
            // With fewer than two lines on the whole document there is nothing to compare, so the
            // cell counts as not ragged.
            if (lineExtents == null || lineExtents.Count < 2)
            {
                return false;
            }
            long ownKey = LineKey(hit.PageNumber, hit.LineIndex);
            // Nearby means a line whose middle lies within 3 units of the cell's middle. Words
            // count for the column when they lie within slack of the run, which is maxGap or 4
            // units.
            double unit = size > 0.0 ? size : hit.Bounds.Height;
            double midY = hit.Bounds.Y + hit.Bounds.Height * 0.5;
            double reach = unit * 3.0;
            double slack = maxGap < double.MaxValue ? maxGap : unit * 4.0;
            int leftMatches = 0;
            int rightMatches = 0;

            foreach (KeyValuePair<long, LineInfo> pair in lineExtents)
            {
                if (pair.Key == ownKey || (int)(pair.Key >> 32) != hit.PageNumber)
                {
                    continue;
                }
                LineInfo line = pair.Value;
                if (line == null || line.Words.Count == 0 || Math.Abs((line.Y0 + line.Y1) * 0.5 - midY) > reach)
                {
                    continue;
                }
                double left = double.MaxValue;
                double right = double.MinValue;
                for (int i = 0; i < line.Words.Count; i++)
                {
                    double[] w = line.Words[i];
                    if (w[1] < lx0 - slack || w[0] > lx1 + slack)
                    {
                        continue;
                    }
                    if (w[0] < left)
                    {
                        left = w[0];
                    }
                    if (w[1] > right)
                    {
                        right = w[1];
                    }
                }
                // Each line contributes its column span, and its edges match when within 2 pt of
                // the cell's run.
                if (right > left)
                {
                    if (Math.Abs(left - lx0) <= 2.0)
                    {
                        leftMatches++;
                    }
                    if (Math.Abs(right - lx1) <= 2.0)
                    {
                        rightMatches++;
                    }
                }
            }
            // Some left edge matches and no right edge matches, so the column is left-aligned
            // text. Right alignment is then not assumed.
            return leftMatches > 0 && rightMatches == 0;
        }

        /// <summary>
        /// Widens [hx0, hx1] over the neighbouring words that are no more than
        /// <paramref name="maxGap"/> apart.
        /// </summary>
        private static void ColumnRun(List<double[]> words, double hx0, double hx1, double maxGap,
            out double x0, out double x1)
        {
            // Words [0,20], [30,50], [100,140] with the hit at [30,50] and maxGap 15: the right
            // walk stops at 100 (gap 50), and the left walk takes [0,20] (gap 10), giving 0..50.
            x0 = hx0;
            x1 = hx1;
            if (words == null || words.Count == 0)
            {
                return;
            }
            // Left to right: the first word too far past the current end stops the walk. Words
            // before the hit are passed over without extending it.
            for (int i = 0; i < words.Count; i++)
            {
                double[] w = words[i];
                if (w[0] - x1 > maxGap)
                {
                    break;
                }
                if (w[1] > x1)
                {
                    x1 = w[1];
                }
            }
            // Right to left over all words, without stopping: any word within maxGap left of the
            // current start extends it.
            for (int i = words.Count - 1; i >= 0; i--)
            {
                double[] w = words[i];
                if (!(x0 - w[1] > maxGap) && w[0] < x0)
                {
                    x0 = w[0];
                }
            }
        }

        /// <summary>
        /// Pen origin that puts the ink where the alignment wants it. For Left with inkLeft 0.6,
        /// the origin is x0 − 0.6, so the ink starts exactly at the cell's left edge.
        /// </summary>
        private static double AnchorX(PdfVectorTextHit hit, VectorTextAlign align, double inkLeft, double inkRight)
        {
            double x0 = hit.Bounds.X;
            double x1 = hit.Bounds.X + hit.Bounds.Width;
            if (align == VectorTextAlign.Center)
            {
                return (x0 + x1) * 0.5 - (inkLeft + inkRight) * 0.5;
            }
            if (align == VectorTextAlign.Right)
            {
                return x1 - inkRight;
            }
            return x0 - inkLeft;
        }

        // ----------------------------------------------------------------------
        // Drawing
        // ----------------------------------------------------------------------

        /// <summary>
        /// The left and right edges of a run's painted ink, relative to its origin; falls back
        /// to 0 and the run's width when the outlines cannot be read.
        /// </summary>
        private static void InkExtent(FontCandidate font, OutlinedTextRun run, out double left, out double right)
        {
            // Starts from the fallback of 0 to the run width, used when the data, glyphs or units
            // per em are missing.
            left = 0.0;
            right = run.Width;
            byte[] data = font.LoadData();
            if (data == null || run.GlyphIds.Count == 0)
            {
                return;
            }
            int unitsPerEm = TrueTypeGlyphOutlines.UnitsPerEm(data, font.FontIndex);
            if (unitsPerEm <= 0)
            {
                return;
            }
            // Font units to points, including any horizontal squeeze. At 2048 units per em and 10
            // pt, one unit is about 0.00488 pt.
            double scale = run.Size / unitsPerEm;
            double hs = run.HorizontalScale > 0.0 ? run.HorizontalScale : 1.0;
            double pen = 0.0;
            double inkLeft = double.MaxValue;
            double inkRight = double.MinValue;
            for (int i = 0; i < run.GlyphIds.Count; i++)
            {
                int gid = run.GlyphIds[i];
                GlyphOutline outline = TrueTypeGlyphOutlines.GetOutline(data, font.FontIndex, gid);
                // Glyphs with no contours, such as spaces, move the pen but add no ink.
                if (outline != null && outline.Contours.Count > 0)
                {
                    double l = pen + outline.BBox[0] * scale * hs;
                    double r = pen + outline.BBox[2] * scale * hs;
                    if (l < inkLeft)
                    {
                        inkLeft = l;
                    }
                    if (r > inkRight)
                    {
                        inkRight = r;
                    }
                }
                // The advance comes from the outline when there is one, and from the font's
                // metrics otherwise.
                int advance = outline != null
                    ? outline.AdvanceWidth
                    : TrueTypeGlyphOutlines.AdvanceWidth(data, font.FontIndex, gid);
                pen += advance * scale * hs;
            }
            // No inked glyph at all leaves the fallback extent in place.
            if (inkLeft > inkRight)
            {
                return;
            }
            left = inkLeft;
            right = inkRight;
        }

        /// <summary>
        /// Width limits for each line of a wrapped block, so every line is squeezed by the same
        /// factor (no lower than the minimum horizontal scale); null when all lines fit.
        /// </summary>
        private static double[] BlockLineLimits(List<string> lines, VectorTextReplacementMode mode, FontCandidate font,
            double size, double[] rgb, double room, double minHorizontalScale, EmbeddedFontRegistry fonts,
            int pageNumber, List<string> warnings)
        {
            // With no room, nothing is squeezed and each line draws at natural width.
            if (!(room > 0.0))
            {
                return null;
            }
            if (!(minHorizontalScale > 0.0) || minHorizontalScale > 1.0)
            {
                minHorizontalScale = 0.8;
            }
            double[] widths = new double[lines.Count];
            double scale = 1.0;
            // The common factor is the tightest room ÷ width over the lines that are too wide.
            // Room 100 with widths 120 and 90 gives 0.833, so the limits are 100 and 75 and both
            // lines share one squeeze.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Length == 0)
                {
                    continue;
                }
                widths[i] = NaturalWidth(lines[i], mode, font, size, rgb, fonts, pageNumber, warnings);
                if (widths[i] > room && widths[i] > 0.0)
                {
                    scale = Math.Min(scale, room / widths[i]);
                }
            }
            // Every line already fits, so the emitters get the plain room.
            if (scale >= 0.999999999)
            {
                return null;
            }
            // Clamped to the minimum scale. A line that is still too wide keeps room as its limit,
            // and its emitter shrinks the size to make up the rest.
            if (scale < minHorizontalScale)
            {
                scale = minHorizontalScale;
            }
            double[] limits = new double[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                // Empty lines get the plain room, though they are never drawn.
                limits[i] = widths[i] > 0.0 ? Math.Min(room, widths[i] * scale) : room;
            }
            return limits;
        }

        private static double NaturalWidth(string text, VectorTextReplacementMode mode, FontCandidate font, double size,
            double[] rgb, EmbeddedFontRegistry fonts, int pageNumber, List<string> warnings)
        {
            // Embedded mode goes through the registry, so this call creates the font's entry and
            // object numbers if it has none yet.
            if (mode == VectorTextReplacementMode.EmbeddedFont)
            {
                EmbeddedFont ef = fonts.GetOrCreate(font, pageNumber, warnings);
                if (ef == null)
                {
                    return 0.0;
                }
                double width = 0.0;
                for (int i = 0; i < text.Length; i += OutlinedTextWriter.CodePointLength(text, i))
                {
                    int gid, w;
                    if (ef.Program.TryGetGlyph(OutlinedTextWriter.CodePointAt(text, i), out gid, out w) && gid > 0)
                    {
                        width += w / 1000.0;
                    }
                }
                return width * size;
            }
            // Measured with no width limit and full horizontal scale, so the width is natural.
            OutlinedTextRun run = OutlinedTextWriter.EmitDetailed(font, text, 0.0, 0.0, size, rgb, 0.0, 1.0);
            if (!run.HasContent)
            {
                return 0.0;
            }
            return run.Width;
        }

        /// <summary>
        /// Draws <paramref name="text"/> as filled glyph outlines at the anchor of the hit.
        /// </summary>
        private static byte[] EmitOutlines(FontCandidate font, string text, PdfVectorTextHit hit, double baselineY,
            VectorTextAlign align, double size, double[] rgb, double maxWidth, double anchorShift,
            double minHorizontalScale, int pageNumber, List<string> warnings, out double width, out bool fitted)
        {
            // Two passes: a probe at the origin gives the glyphs, missing characters and ink
            // extent; the real run is then emitted at the aligned origin with the same limits.
            fitted = false;
            // The probe already applies the width limit, so the ink extent it gives is the fitted
            // one used for alignment.
            OutlinedTextRun probe = OutlinedTextWriter.EmitDetailed(font, text, 0.0, 0.0, size, rgb, maxWidth, minHorizontalScale);
            width = probe.Width;
            if (!probe.HasContent)
            {
                return Array.Empty<byte>();
            }
            if (probe.MissingChars.Count > 0)
            {
                WarnMissing(font, text, probe.MissingChars, pageNumber, warnings);
            }
            double inkLeft, inkRight;
            InkExtent(font, probe, out inkLeft, out inkRight);
            // The anchor comes from the cell's original edges plus this line's shift so far.
            double x = AnchorX(hit, align, inkLeft, inkRight) + anchorShift;
            OutlinedTextRun run = OutlinedTextWriter.EmitDetailed(font, text, x, baselineY, size, rgb, maxWidth, minHorizontalScale);
            width = run.Width;
            // Counts as fitted when the writer cut the size or squeezed horizontally.
            fitted = run.Size < size - 1e-9 || run.HorizontalScale < 0.999999999;
            return run.Ops;
        }

        private static void WarnMissing(FontCandidate font, string text, List<string> missing, int pageNumber,
            List<string> warnings)
        {
            StringBuilder list = new StringBuilder();
            // At most eight missing characters are listed, each in quotes.
            for (int i = 0; i < missing.Count && i < 8; i++)
            {
                if (list.Length > 0)
                {
                    list.Append(' ');
                }
                list.Append('\'').Append(missing[i]).Append('\'');
            }
            warnings.Add("Page " + pageNumber + ": " + font.Family + " has no glyph for " + list
                + " in \"" + text + "\"; those characters were omitted.");
        }

        /// <summary>
        /// Draws <paramref name="text"/> as a text run in an embedded Type0 font, squeezed
        /// horizontally and then shrunk when it is wider than <paramref name="maxWidth"/>.
        /// </summary>
        private static byte[] EmitEmbedded(FontCandidate font, string text, PdfVectorTextHit hit, double baselineY,
            VectorTextAlign align, double size, double[] rgb, double maxWidth, double anchorShift,
            double minHorizontalScale, EmbeddedFontRegistry fonts, Dictionary<string, PdfObj> fontResources,
            int pageNumber, List<string> warnings, out double width, out bool fitted)
        {
            width = 0.0;
            fitted = false;
            double requestedSize = size;
            // A font that cannot be embedded gives no bytes, and Apply then reports the text as
            // not drawn.
            EmbeddedFont ef = fonts.GetOrCreate(font, pageNumber, warnings);
            if (ef == null)
            {
                return Array.Empty<byte>();
            }

            TrueTypeFontProgram program = ef.Program;
            List<int> gids = new List<int>(text.Length);
            List<string> missing = new List<string>();
            double advance = 0.0;
            // Walks code points so surrogate pairs map to one glyph. Each glyph found is recorded
            // with the font for its W and ToUnicode entries.
            for (int i = 0; i < text.Length; i += OutlinedTextWriter.CodePointLength(text, i))
            {
                int cp = OutlinedTextWriter.CodePointAt(text, i);
                int gid, w;
                if (program.TryGetGlyph(cp, out gid, out w) && gid > 0)
                {
                    gids.Add(gid);
                    ef.Use(gid, cp, w);
                    advance += w / 1000.0;
                }
                else if (cp > 0xFFFF || !char.IsWhiteSpace((char)cp))
                {
                    // Missing whitespace is ignored. Other missing characters are collected for
                    // one warning.
                    missing.Add(cp <= 0xFFFF ? ((char)cp).ToString() : char.ConvertFromUtf32(cp));
                }
            }
            if (gids.Count == 0)
            {
                return Array.Empty<byte>();
            }
            if (missing.Count > 0)
            {
                WarnMissing(font, text, missing, pageNumber, warnings);
            }

            if (!(minHorizontalScale > 0.0) || minHorizontalScale > 1.0)
            {
                minHorizontalScale = 0.8;
            }
            double hs = 1.0;
            double natural = advance * size;
            // The text is squeezed first, down to the minimum scale. Only then is the size shrunk
            // for the rest, with a floor of 0.5 pt. Natural 150, limit 100, scale 0.8: the squeeze
            // stops at 0.8 (120 pt), and the size is cut by 100/120.
            if (maxWidth > 0.0 && natural > maxWidth && natural > 0.0)
            {
                hs = maxWidth / natural;
                if (hs < minHorizontalScale)
                {
                    hs = minHorizontalScale;
                }
                double squeezed = natural * hs;
                if (squeezed > maxWidth && squeezed > 0.0)
                {
                    size *= maxWidth / squeezed;
                    if (size < 0.5)
                    {
                        size = 0.5;
                    }
                }
            }
            // Width is the squeezed advance at the final size. It stands in for ink in AnchorX,
            // since embedded runs are aligned by advance.
            fitted = size < requestedSize - 1e-9 || hs < 0.999999999;
            width = advance * size * hs;
            double x = AnchorX(hit, align, 0.0, width) + anchorShift;

            // Registers the page resource name that the Tf line below refers to.
            fontResources[ef.ResourceName] = new PdfRef(ef.FontObjNum, 0);

            // Sets the fill colour, begins text, sets the font and size, a horizontal scale in
            // percent, and a translation-only text matrix at the anchor. It then shows the glyph
            // ids as one hex string of four digits per glyph.
            StringBuilder sb = new StringBuilder(96 + gids.Count * 4);
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} rg\n",
                Fmt(Clamp01(rgb[0])), Fmt(Clamp01(rgb[1])), Fmt(Clamp01(rgb[2])));
            sb.Append("BT\n");
            sb.AppendFormat(CultureInfo.InvariantCulture, "/{0} {1} Tf\n", ef.ResourceName, Fmt(size));
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0} Tz\n", Fmt(hs * 100.0));
            sb.AppendFormat(CultureInfo.InvariantCulture, "1 0 0 1 {0} {1} Tm\n", Fmt(x), Fmt(baselineY));
            sb.Append('<');
            for (int i = 0; i < gids.Count; i++)
            {
                sb.Append(gids[i].ToString("X4", CultureInfo.InvariantCulture));
            }
            sb.Append("> Tj\nET\n");
            return Latin1.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Colour parts are clamped to 0..1, since the rg operator takes values in that range. NaN
        /// becomes 0.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (double.IsNaN(v))
            {
                return 0.0;
            }
            if (v < 0.0)
            {
                return 0.0;
            }
            if (v > 1.0)
            {
                return 1.0;
            }
            return v;
        }

        /// <summary>
        /// Numbers for content streams: whole values with no decimals, others with up to four, and
        /// never exponent notation. 12.0 gives "12" and 0.123456 gives "0.1235". NaN and infinities
        /// become "0".
        /// </summary>
        private static string Fmt(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                return "0";
            }
            if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            {
                return ((long)v).ToString(CultureInfo.InvariantCulture);
            }
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
