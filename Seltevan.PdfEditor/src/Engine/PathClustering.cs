using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>A cluster of related vector paths — a presumed diagram, figure, or chart in the source.</summary>
internal sealed class PathCluster
{
    /// <summary>
    /// Assigned after sorting, so ids follow reading order starting at 0.
    /// </summary>
    public int Id;
    /// <summary>Tight bounding box over all member paths.</summary>
    public double[] Bounds = new double[4];
    public List<ContentItem> Items = new();
    /// <summary>Most common fill/stroke colour across members (best-effort label colour), or null.</summary>
    public double[]? DominantRgb;

    public double Width => Bounds[2] - Bounds[0];
    public double Height => Bounds[3] - Bounds[1];
    public override string ToString() => $"cluster {Id} × {Items.Count} [{Bounds[0]:0.#},{Bounds[1]:0.#} {Bounds[2]:0.#},{Bounds[3]:0.#}]";
}

/// <summary>
/// Knobs for the clusterer. The gap fraction is relative to the page's typical
/// path height (median over the page's surviving paths), so the same value works
/// for a 6-line snippet and a 600-page book.
/// </summary>
internal sealed class ClusterOptions
{
    /// <summary>Link two paths when their bboxes are within this fraction of the
    /// page's median path height.</summary>
    public double GapFactor = 0.6;
    /// <summary>Use <see cref="LineGapFactor"/> instead of <see cref="GapFactor"/>
    /// for the horizontal gap.</summary>
    public bool LineMode;
    /// <summary>Drop paths larger than this fraction of the page — borders,
    /// background swathes. Zero or less disables the limit.</summary>
    public double MaxAreaFraction = 0.25;
    /// <summary>In line mode use this multiple of the median path height as the horizontal gap.</summary>
    public double LineGapFactor = 2.0;
    /// <summary>Minimum gap in points.</summary>
    public double MinGap = 0.25;
    /// <summary>
    /// Gap is taken per item – GapFactor × that item's own height – so a chain can
    /// link a tiny label to a big icon sharing one stream.
    /// </summary>
    public bool LocalGap;
}

internal static class PathClustering
{
    /// <summary>
    /// This caps how many row buckets one item may occupy; taller spans go to the ring that is
    /// checked every time.
    /// </summary>
    private const int MaxRowsPerItem = 64;

    /// <summary>
    /// Group retained vector paths into diagram clusters: union-find over "these two
    /// marks are close enough to be the same figure". Per-page so the threshold is a
    /// ratio, not an absolute.
    /// </summary>
    public static List<PathCluster> Cluster(
        List<ContentItem> paths, double pageW, double pageH, ClusterOptions? opts = null)
    {
        var result = new List<PathCluster>();
        if (paths == null || paths.Count == 0) return result;
        opts ??= new ClusterOptions();

        double pageArea = pageW * pageH;
        // A zero or negative page size would make the area limit meaningless, so a unit area is
        // used instead.
        if (pageArea <= 0) pageArea = 1;
        double maxArea = opts.MaxAreaFraction > 0 ? pageArea * opts.MaxAreaFraction : double.PositiveInfinity;

        // Filter to painted, non-clip paths and drop the over-large ones up front;
        // this keeps the union-find cheaper on pages with many strokes.
        var sel = new List<ContentItem>(paths.Count);
        for (int i = 0; i < paths.Count; i++)
        {
            var it = paths[i];
            if (it == null || it.Kind != ContentItemKind.Path) continue;
            if (it.IsClip) continue;                                      // clip-only paths carry no colour and no ink
            if (it.Paint == PathPaint.None) continue;                     // no-op (re,S) or empty fill
            double w = it.Bounds[2] - it.Bounds[0];
            double h = it.Bounds[3] - it.Bounds[1];
            if (w < 0 || h < 0) continue;
            // Written as a negated comparison so that NaN areas are dropped as well.
            if (!(w * h <= maxArea)) continue;
            sel.Add(it);
        }
        if (sel.Count == 0) return result;

        // Median item height/width define the "page rhythm" for the default gap.
        var heights = new double[sel.Count];
        for (int i = 0; i < sel.Count; i++) heights[i] = sel[i].Bounds[3] - sel[i].Bounds[1];
        Array.Sort(heights);
        // This takes the upper median for even counts. A zero median, e.g. from mostly horizontal
        // rules, falls back to the median width.
        double medH = heights[heights.Length / 2];
        if (medH <= 0)
        {
            for (int i = 0; i < sel.Count; i++) heights[i] = sel[i].Bounds[2] - sel[i].Bounds[0];
            Array.Sort(heights); medH = heights[heights.Length / 2];
        }
        if (medH <= 0) medH = 1;
        double gap = opts.GapFactor * medH;
        if (gap < opts.MinGap) gap = opts.MinGap;
        // Outside line mode the horizontal gap equals the vertical gap.
        double horizontalGap = opts.LineMode ? opts.LineGapFactor * medH : gap;
        if (horizontalGap < opts.MinGap) horizontalGap = opts.MinGap;

        double[]? localGap = null;
        if (opts.LocalGap)
        {
            localGap = new double[sel.Count];
            for (int i = 0; i < sel.Count; i++)
            {
                double ih = sel[i].Bounds[3] - sel[i].Bounds[1];
                if (ih <= 0) ih = sel[i].Bounds[2] - sel[i].Bounds[0];
                double g = opts.GapFactor * ih;
                // Each item's gap is GapFactor times its own height, or its width when flat. With
                // the default 0.6, a 10pt item gives 6pt, and the result never drops below MinGap.
                localGap[i] = g > opts.MinGap ? g : opts.MinGap;
            }
        }

        // Union-find over indices visited in left-edge order. Items are registered in
        // fixed-height row buckets, and Probe drops bucket entries that already lie
        // left of the search box, which avoids an all-pairs scan.
        int n = sel.Count;
        var parent = new int[n];
        for (int i = 0; i < n; i++) parent[i] = i;

        // Sort indices by left edge so that an entry left of the current search box
        // stays left of it for every later item.
        var order = new int[n];
        var lefts = new double[n];
        for (int i = 0; i < n; i++) { order[i] = i; lefts[i] = sel[i].Bounds[0]; }
        Array.Sort(lefts, order);
        // Rows are one gap tall, so a search box spanning the gap above and below covers only a
        // few rows.
        double rowH = gap > 0 ? gap : 1;

        var rowBuckets = new Dictionary<int, List<int>>();
        var bigRing = new List<int>();
        for (int k = 0; k < n; k++)
        {
            int i = order[k];
            double[] bi = sel[i].Bounds;
            double gapX = localGap != null ? localGap[i] : horizontalGap;
            double gapY = localGap != null ? localGap[i] : gap;
            double leftLimit = bi[0] - gapX;

            // A neighbour can only be within the y-gap if it was registered in one of
            // the rows covered by item i's gap-expanded vertical span. Items off the
            // grid are always probed; when i's own span cannot be computed, every
            // bucket is probed.
            bool spanFailed = !RowSpan(bi[1] - gapY, bi[3] + gapY, rowH, out int rFrom, out int rTo);
            // Items on the ring are compared with every later item, whatever rows it covers.
            Probe(sel, parent, bigRing, i, bi, gapX, gapY, leftLimit, localGap);
            if (spanFailed)
            {
                // When the search span is degenerate, every bucket is scanned, which is slow but
                // misses no neighbour.
                foreach (var kv in rowBuckets)
                    Probe(sel, parent, kv.Value, i, bi, gapX, gapY, leftLimit, localGap);
            }
            else
            {
                for (int r = rFrom; r <= rTo; r++)
                {
                    if (!rowBuckets.TryGetValue(r, out var candList) || candList == null) continue;
                    Probe(sel, parent, candList, i, bi, gapX, gapY, leftLimit, localGap);
                }
            }

            // Registration uses the item's unexpanded span; probing later expands by the gap, so
            // each close pair still meets in a shared row.
            if (!RowSpan(bi[1], bi[3], rowH, out int regFrom, out int regTo))
            {
                bigRing.Add(i);
                continue;
            }
            for (int r = regFrom; r <= regTo; r++)
            {
                if (!rowBuckets.TryGetValue(r, out var bucket))
                {
                    bucket = new List<int>();
                    rowBuckets[r] = bucket;
                }
                bucket.Add(i);
            }
        }

        // Materialise clusters.
        var clusters = new Dictionary<int, PathCluster>();
        for (int i = 0; i < n; i++)
        {
            int r = Find(parent, i);
            PathCluster? c;
            if (!clusters.TryGetValue(r, out c))
            {
                c = new PathCluster();
                var b = sel[i].Bounds;
                c.Bounds = new[] { b[0], b[1], b[2], b[3] };
                clusters[r] = c;
            }
            else
            {
                var b = sel[i].Bounds;
                if (b[0] < c.Bounds[0]) c.Bounds[0] = b[0];
                if (b[1] < c.Bounds[1]) c.Bounds[1] = b[1];
                if (b[2] > c.Bounds[2]) c.Bounds[2] = b[2];
                if (b[3] > c.Bounds[3]) c.Bounds[3] = b[3];
            }
            c.Items.Add(sel[i]);
        }

        foreach (var kv in clusters)
        {
            kv.Value.DominantRgb = DominantColor(kv.Value.Items);
            result.Add(kv.Value);
        }
        result.Sort(CompareReadingOrder);
        for (int i = 0; i < result.Count; i++) result[i].Id = i;
        return result;
    }

    /// <summary>
    /// Global vertical row indices an item's vertical extent overlaps, under the
    /// fixed <paramref name="rowH"/> grid. Derived purely from the item's own
    /// bounds. Returns false when the range is degenerate (NaN, extreme coordinates
    /// or too many rows); the caller then keeps the item off the grid and on the
    /// big-item ring, where every later item still examines it.
    /// </summary>
    private static bool RowSpan(double y0, double y1, double rowH, out int lo, out int hi)
    {
        lo = 0; hi = 0;
        // NaN corners cannot be turned into a row index.
        if (double.IsNaN(y0) || double.IsNaN(y1)) return false;
        double fromD = Math.Floor(y0 / rowH), toD = Math.Floor(y1 / rowH);
        // Check the range before the (int) cast so extreme or infinite values never
        // become row keys.
        if (double.IsNaN(fromD) || double.IsNaN(toD)) return false;
        if (fromD < -1_073_741_824d || toD > 1_073_741_823d) return false;
        if (toD - fromD > MaxRowsPerItem) return false;
        lo = (int)fromD; hi = (int)toD;
        return hi >= lo;
    }

    /// <summary>
    /// Compare item i against every index recorded in the candidate bucket. Entries
    /// that lie left of the search box are swap-removed from the bucket, so it stays
    /// the size of the true overlap working set.
    /// </summary>
    private static void Probe(List<ContentItem> sel, int[] parent, List<int> bucket,
        int i, double[] bi, double gapX, double gapY, double leftLimit, double[]? reach)
    {
        for (int k = bucket.Count - 1; k >= 0; k--)
        {
            int c = bucket[k];
            double[] bc = sel[c].Bounds;
            if (reach == null)
            {
                // Items arrive in order of left edge, so an entry this far left stays out of reach
                // for every later item and can be dropped for good.
                if (bc[2] + gapX < leftLimit)
                {
                    // This is a swap-remove that is safe during the backward loop, because the
                    // moved entry has already been visited.
                    bucket[k] = bucket[bucket.Count - 1]; bucket.RemoveAt(bucket.Count - 1);
                    continue;
                }
                if (bi[0] - gapX > bc[2] || bc[0] - gapX > bi[2] || bi[1] - gapY > bc[3] || bc[1] - gapY > bi[3])
                    continue;
            }
            else
            {
                if (bc[2] + reach[c] < bi[0])
                {
                    bucket[k] = bucket[bucket.Count - 1]; bucket.RemoveAt(bucket.Count - 1);
                    continue;
                }
                // With local gaps, the smaller of the two items' gaps is used in both axes, so a
                // small mark only links when close on its own scale.
                double g = gapX < reach[c] ? gapX : reach[c];
                if (bi[0] - g > bc[2] || bc[0] - g > bi[2] || bi[1] - g > bc[3] || bc[1] - g > bi[3])
                    continue;
            }
            // A pair found in several shared rows may be united more than once, which is harmless.
            Union(parent, i, c);
        }
    }

    private static int CompareReadingOrder(PathCluster a, PathCluster b)
    {
        // Clusters are sorted by top edge first, then by left edge, then by bottom edge as a
        // tie-break.
        int c = b.Bounds[3].CompareTo(a.Bounds[3]); // top first (PDF y grows upward)
        if (c != 0) return c;
        c = a.Bounds[0].CompareTo(b.Bounds[0]);
        if (c != 0) return c;
        return a.Bounds[1].CompareTo(b.Bounds[1]);
    }

    /// <summary>Most common fill (or stroke) colour over member items, weighted by ink area.</summary>
    private static double[]? DominantColor(List<ContentItem> items)
    {
        var score = new Dictionary<int, double>();
        var exemplar = new Dictionary<int, double[]>();
        for (int i = 0; i < items.Count; i++)
        {
            // Fill colour wins. Stroke colour counts only for stroke-only paints, and paths
            // without a colour are skipped.
            var c = items[i].FillRgb ?? (items[i].Paint == PathPaint.Stroke ? items[i].StrokeRgb : null);
            if (c == null || c.Length < 3) continue;
            double area = (items[i].Bounds[2] - items[i].Bounds[0]) * (items[i].Bounds[3] - items[i].Bounds[1]);
            // Zero-area marks such as straight lines still get a tiny weight, so they can win a
            // cluster made only of lines.
            if (area <= 0) area = 1e-6;
            // Colours are bucketed to 32 levels per channel, so near-identical shades add up. The
            // first colour seen in each bucket is the one returned.
            int key = Quant(c[0]) << 16 | Quant(c[1]) << 8 | Quant(c[2]);
            score[key] = score.TryGetValue(key, out var s) ? s + area : area;
            if (!exemplar.ContainsKey(key)) exemplar[key] = c;
        }
        double best = -1; double[]? bestC = null;
        foreach (var kv in score)
            if (kv.Value > best) { best = kv.Value; bestC = exemplar[kv.Key]; }
        return bestC;
    }

    private static int Quant(double v)
    {
        // Values are rounded to 0..31 after clamping, so out-of-range components cannot spill into
        // a neighbouring channel.
        int q = (int)(v * 31 + 0.5); if (q < 0) q = 0; else if (q > 31) q = 31;
        return q * 8;
    }

    // Path-compressed Find: keeps each parent pointed closer to the current
    // representative, so amortised lookups stay near-constant.
    private static int Find(int[] parent, int i)
    {
        while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
        return i;
    }

    private static void Union(int[] parent, int a, int b)
    {
        int ra = Find(parent, a), rb = Find(parent, b);
        if (ra == rb) return;
        // The lower root id wins as the cluster representative (deterministic and
        // makes the ordering of clusters less surprising).
        if (ra < rb) parent[rb] = ra; else parent[ra] = rb;
    }
}
