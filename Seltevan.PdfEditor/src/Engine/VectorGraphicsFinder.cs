#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Seltevan.PdfEditor.Engine;

// Vector Graphics Finder — a logo / illustration / drawing that originates
// as PDF vector drawing (paths), not as a raster image.
//
// For each requested page, ContentGeometry.Extract collects paths and images.
// Panel/background fills are removed, the remaining non-clip painted paths are
// grouped by PathClustering.Cluster, and each cluster is classified (Rule,
// TextLike, Logo, Drawing). Occurrences on several pages may be merged when
// their shape signature, colour set and aspect agree.
//
// All bounds are in PDF user-space points, as ContentGeometry reports them.
internal sealed class VectorGraphic
{
    public VectorGraphicKind Kind;

    // First occurrence's content bounds.
    public double[] Bounds => OccurrenceBounds[0];
    /// <summary>
    /// Bounds are [x0, y0, x1, y1], so width and height are right minus left and top minus bottom.
    /// </summary>
    public double Width => Bounds[2] - Bounds[0];
    public double Height => Bounds[3] - Bounds[1];
    public int PathCount => Occurrences[0].Count;
    public double Aspect
    {
        get
        {
            double h = Height;
            // Written as !(h > 0) so a NaN height also yields an aspect of 0 instead of NaN.
            if (!(h > 0.0)) return 0.0;
            return Width / h;
        }
    }
    /// <summary>
    /// PageNumbers, OccurrenceBounds and Occurrences are parallel lists: index i of each describes
    /// the same occurrence, and index 0 is always filled on creation.
    /// </summary>
    public readonly List<int> PageNumbers = new();                 // 1-based (parallel)
    public readonly List<double[]> OccurrenceBounds = new();
    public readonly List<System.Collections.Generic.List<ContentItem>> Occurrences = new();
    public List<double[]> Colors = new();                // dominant colours, up to 4, area-weighted
    public string Signature = string.Empty;            // shape signature + colour-set hash
    public byte[] ThumbnailPng = new byte[0];
    public bool[] Bits = new bool[0];                            // 24x24 ink bitmap
    /// <summary>
    /// Sorted ascending, so the same colour set always hashes the same way regardless of which
    /// colour dominates.
    /// </summary>
    public int[] ColorKeys = new int[0];               // quantised colour-set keys baked into Signature
}
internal static class VectorGraphicsFinder
{
    // Rendered square side of the shape signature, pixels.
    private const int SignaturePx = 24;
    // Occurrences of the same illustration must agree on aspect within 5%.
    private const double AspectTolerance = 0.05;
    // Aspect ratio above which a one-item cluster is a rule, not a logo.
    private const double RuleAspect = 20.0;
    // Colour channels are quantised to this many steps.
    private const int ColorLevels = 31;
    /// <summary>
    /// Upper clamp on the caller's thumbnail size, so a huge request cannot allocate an unbounded
    /// bitmap.
    /// </summary>
    private const int MaxThumbnailPx = 2048;
    /// <summary>
    /// A text line needs at least this many glyph groups; also the floor for the count of groups of
    /// normal height.
    /// </summary>
    internal const int MinGlyphGroups = 4;
    // No glyph group may be taller than this multiple of the median group height.
    private const double TallGlyphFactor = 2.2;

    /// <summary>
    /// Standard 64-bit FNV-1a offset basis and prime; changing either changes every signature.
    /// </summary>
    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static List<VectorGraphic> Find(
        PdfDocument doc, PdfVectorGraphicsFindOptions? opts, bool withThumbnails = true, CancellationToken ct = default)
    {
        var found = new List<VectorGraphic>();
        if (doc == null) return found;
        if (opts == null) opts = new PdfVectorGraphicsFindOptions();

        // MaxGraphics <= 0 means no cap.
        int max = opts.MaxGraphics > 0 ? opts.MaxGraphics : int.MaxValue;
        var pages = SelectPages(doc, opts.Pages);
        for (int i = 0; i < pages.Count; i++)
        {
            // With deduplication on, later pages must still be scanned after the cap is reached,
            // because they can add occurrences to graphics already found.
            if (!opts.DeduplicateAcrossPages && found.Count >= max) break;
            ct.ThrowIfCancellationRequested();
            int pn = pages[i];
            // Page numbers are 1-based while doc.Pages is 0-based.
            FindOnPage(doc, doc.Pages[pn - 1], pn, opts, found, max, ct);
        }

        if (withThumbnails)
        {
            int thumbPx = opts.ThumbnailMaxPx > 0 ? opts.ThumbnailMaxPx : 256;
            if (thumbPx > MaxThumbnailPx) thumbPx = MaxThumbnailPx;
            for (int i = 0; i < found.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                found[i].ThumbnailPng = RenderThumbnail(found[i], thumbPx);
            }
        }

        return found;
    }

    /// <summary>
    /// Returns the pages to scan in ascending order without duplicates; null or empty means every
    /// page. Throws on any number outside 1..PageCount, before any page is scanned.
    /// </summary>
    private static List<int> SelectPages(PdfDocument doc, int[]? pages)
    {
        var list = new List<int>();
        int n = doc.PageCount;
        if (pages == null || pages.Length == 0)
        {
            for (int p = 1; p <= n; p++) list.Add(p);
            return list;
        }
        var seen = new HashSet<int>();
        for (int i = 0; i < pages.Length; i++)
        {
            int p = pages[i];
            if (p < 1 || p > n)
                throw new ArgumentOutOfRangeException("pages",
                    "Page " + p + " is out of range (document has " + n + " pages).");
            if (seen.Add(p)) list.Add(p);
        }
        // Sorted so graphics are numbered in page order whatever order the caller listed pages in,
        // keeping indices stable between a find and a replace.
        list.Sort();
        return list;
    }

    private static void FindOnPage(PdfDocument doc, PdfPage page, int pageNumber,
        PdfVectorGraphicsFindOptions opts, List<VectorGraphic> found, int max,
        CancellationToken ct)
    {
        List<ContentItem>? content;
        try
        {
            content = ContentGeometry.Extract(doc, page, new ContentGeometryOptions
            {
                IncludeText = false,
                IncludeImages = true,
                IncludePaths = true,
                IncludeContours = true,
                SplitSubpaths = false,
                DetectSharedForms = true,
            });
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return; // a page that cannot be geometry-walked has no graphics to report
        }

        // content is non-null here, since any failed Extract has already returned.
        var work = new List<ContentItem>(content!.Count);
        var images = new List<ContentItem>();
        for (int i = 0; i < content.Count; i++)
        {
            var c = content[i];
            if (c.Kind == ContentItemKind.Image)
            {
                images.Add(c);
                continue;
            }
            if (c.Kind != ContentItemKind.Path) continue;
            // Clip paths are dropped before clustering so they cannot pull unrelated paint into
            // one cluster.
            if (c.IsClip) continue;              // a clip region has no paint of its own
            if (c.Paint == PathPaint.None) continue;
            work.Add(c);
        }
        if (work.Count == 0) return;

        double pageW = page.Width;
        double pageH = page.Height;
        double pageArea = pageW * pageH;
        // A degenerate page size falls back to 1 so the area fractions below never divide into
        // zero or a negative.
        if (pageArea <= 0.0) pageArea = 1.0;

        // Panel/background filler removal before clustering: left in, a page
        // background would fold the whole page into one cluster.
        double panelFraction = opts.PanelAreaFraction > 0.0
            ? opts.PanelAreaFraction : 0.0;
        // Walked backwards so RemoveAt does not shift items not yet visited.
        for (int i = work.Count - 1; i >= 0; i--)
        {
            if (IsPanel(work[i], images, pageArea, panelFraction)) work.RemoveAt(i);
        }
        if (work.Count == 0) return;

        // Group by proximity.
        var raw = PathClustering.Cluster(work, pageW, pageH, new ClusterOptions
        {
            GapFactor = opts.GapFactor > 0.0 ? opts.GapFactor : 0.6,
            LineMode = false,
            MaxAreaFraction = opts.MaxPageFraction,
            LocalGap = true,
        });

        for (int n = 0; n < raw.Count; n++)
        {
            ct.ThrowIfCancellationRequested();
            var cluster = raw[n];
            if (!Keep(cluster, pageArea, opts)) continue;
            if (IsImageBacking(cluster, images)) continue;

            int[] keys;
            var colors = DominantColors(cluster.Items, out keys);
            var kind = ClassifyKind(cluster, colors);
            if (kind == VectorGraphicKind.Rule) continue;
            // Text-like clusters are only reported when the caller asks for them.
            if (kind == VectorGraphicKind.TextLike && !opts.IncludeTextLike) continue;

            var bits = ShapeSignature(cluster);
            string signature = BuildSignature(bits, keys);

            // Copied so the stored bounds do not alias the cluster's own array.
            var bounds = new double[] { cluster.Bounds[0], cluster.Bounds[1], cluster.Bounds[2], cluster.Bounds[3] };
            // A match only adds an occurrence; the new cluster's kind, colours and bits are
            // discarded in favour of the first one's.
            var match = opts.DeduplicateAcrossPages ? FindEquivalent(found, signature, bounds) : null;
            if (match != null)
            {
                match.PageNumbers.Add(pageNumber);
                match.OccurrenceBounds.Add(bounds);
                match.Occurrences.Add(cluster.Items);
            }
            else if (found.Count < max)
            {
                var entry = new VectorGraphic
                {
                    Kind = kind,
                    Colors = colors,
                    ColorKeys = keys,
                    Bits = bits,
                    Signature = signature,
                };
                entry.PageNumbers.Add(pageNumber);
                entry.OccurrenceBounds.Add(bounds);
                entry.Occurrences.Add(cluster.Items);
                found.Add(entry);
            }
        }
    }

    // True when the cluster falls inside the caller's size limits.
    private static bool Keep(PathCluster cluster, double pageArea, PdfVectorGraphicsFindOptions opts)
    {
        double w = cluster.Width;
        double h = cluster.Height;
        if (double.IsNaN(w) || double.IsNaN(h)) return false;

        // MinSizePt <= 0 disables the minimum; both sides must reach it, so a 2 x 50 pt line fails
        // a 5 pt minimum.
        double min = opts.MinSizePt;
        if (min > 0.0)
        {
            if (w < min || h < min) return false;
        }

        double maxFrac = opts.MaxPageFraction;
        // Compares bounding-box area, not painted area: with MaxPageFraction 0.5 on a 612 x 792
        // page, anything over 242352 square points is dropped.
        if (maxFrac > 0.0 && w * h > maxFrac * pageArea) return false;

        return true;
    }

    // Background/panel filler is not a drawing. A single simple fill is a
    // panel when it covers a large share of the page, or when it is the
    // backing of an image it encloses and is not much larger than it.
    internal static bool IsPanel(ContentItem item, List<ContentItem> images, double pageArea, double panelFraction)
    {
        // Only one contour of at most 64 points counts; compound or detailed shapes are never
        // treated as panels.
        if (!IsSimpleSingleContour(item, 64)) return false;

        double[] b = item.Bounds!;
        double area = (b[2] - b[0]) * (b[3] - b[1]);
        if (panelFraction > 0.0 && area > panelFraction * pageArea) return true;

        for (int i = 0; i < images.Count; i++)
        {
            var ib = images[i].Bounds;
            if (ib == null || ib.Length < 4) continue;
            if (ib[2] <= ib[0] || ib[3] <= ib[1]) continue;
            // The 0.5 pt slack tolerates rounding between the image's placement and the path's
            // edges.
            if (ib[0] >= b[0] - 0.5 && ib[1] >= b[1] - 0.5 &&
                ib[2] <= b[2] + 0.5 && ib[3] <= b[3] + 0.5)
            {
                double ia = (ib[2] - ib[0]) * (ib[3] - ib[1]);
                // The backing may be up to 1.5 times the image area plus 4 square points: a 100 x
                // 100 image accepts a fill of up to 15004.
                if (area <= ia * 1.5 + 4.0) return true;
            }
        }
        return false;
    }

    internal static bool IsSimpleSingleContour(ContentItem item, int maxPoints)
    {
        if (item == null || item.Kind != ContentItemKind.Path) return false;
        var contours = item.Contours;
        if (contours == null || contours.Count != 1) return false;
        var pts = contours[0];
        if (pts == null || pts.Length < 3 || pts.Length > maxPoints) return false;
        var b = item.Bounds;
        return b != null && b.Length >= 4 && b[2] > b[0] && b[3] > b[1];
    }

    internal static bool IsRectangleContour(ContentItem item)
    {
        if (item == null || item.Kind != ContentItemKind.Path) return false;
        var contours = item.Contours;
        if (contours == null || contours.Count != 1) return false;
        var pts = contours[0];
        // Four corners, or five with the closing point repeated.
        if (pts == null || pts.Length < 4 || pts.Length > 5) return false;

        double minX = double.MaxValue;
        double minY = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = double.MinValue;
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            if (p == null || p.Length < 2) return false;
            if (p[0] < minX) minX = p[0];
            if (p[0] > maxX) maxX = p[0];
            if (p[1] < minY) minY = p[1];
            if (p[1] > maxY) maxY = p[1];
        }
        double w = maxX - minX;
        double h = maxY - minY;
        if (!(w > 0.0) || !(h > 0.0)) return false;
        // Tolerance scales with size: a 1000 pt rectangle allows corners 0.100001 pt off its
        // edges.
        double eps = 1e-6 + 1e-4 * Math.Max(w, h);
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            bool xEdge = Math.Abs(p[0] - minX) <= eps || Math.Abs(p[0] - maxX) <= eps;
            bool yEdge = Math.Abs(p[1] - minY) <= eps || Math.Abs(p[1] - maxY) <= eps;
            // Every point must lie on both an x edge and a y edge, that is, on a corner of the
            // box.
            if (!xEdge || !yEdge) return false;
        }
        return true;
    }

    // True when the cluster is a single axis-aligned rectangle that encloses
    // an image on the page.
    private static bool IsImageBacking(PathCluster cluster, List<ContentItem> images)
    {
        if (images.Count == 0) return false;
        if (cluster.Items.Count != 1) return false;
        var item = cluster.Items[0];
        // Unlike IsPanel, there is no size limit here: any single rectangle enclosing an image is
        // skipped however much larger it is.
        if (!IsAxisAlignedRectangle(item)) return false;

        var b = item.Bounds!;
        for (int i = 0; i < images.Count; i++)
        {
            var ib = images[i].Bounds;
            if (ib == null || ib.Length < 4) continue;
            if (ib[2] <= ib[0] || ib[3] <= ib[1]) continue;
            if (ib[0] >= b[0] - 0.5 && ib[1] >= b[1] - 0.5 &&
                ib[2] <= b[2] + 0.5 && ib[3] <= b[3] + 0.5)
                return true;
        }
        return false;
    }

    internal static bool IsAxisAlignedRectangle(ContentItem item)
    {
        if (item == null || item.Kind != ContentItemKind.Path) return false;
        var contours = item.Contours;
        if (contours == null || contours.Count != 1) return false;
        var pts = contours[0];
        // 4 corners, or 5 with the closing point repeated
        if (pts == null || pts.Length < 4 || pts.Length > 5) return false;
        // Unlike IsRectangleContour, this checks the points against the reported bounds rather
        // than the points' own extent.
        var b = item.Bounds!;               // paths always report bounds
        double w = b[2] - b[0], h = b[3] - b[1];
        if (!(w > 0.0) || !(h > 0.0)) return false;
        double eps = 1e-6 + 1e-4 * Math.Max(w, h);
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            if (p == null || p.Length < 2) return false;
            bool xEdge = Math.Abs(p[0] - b[0]) <= eps || Math.Abs(p[0] - b[2]) <= eps;
            bool yEdge = Math.Abs(p[1] - b[1]) <= eps || Math.Abs(p[1] - b[3]) <= eps;
            if (!xEdge || !yEdge) return false;
        }
        return true;
    }

    internal static VectorGraphicKind ClassifyKind(PathCluster cluster, List<double[]> colors)
    {
        var items = cluster.Items;
        double w = cluster.Width;
        double h = cluster.Height;

        // A thin item on its own is a rule.
        if (items.Count == 1)
        {
            double min = Math.Min(w, h), max = Math.Max(w, h);
            // min > 0 guards the division; a zero-thickness item is not classified as a rule here.
            // A 100 x 4 item (ratio 25) is a rule.
            if (min > 0.0 && (max / min) > RuleAspect)
                return VectorGraphicKind.Rule;
        }

        if (IsTextLike(items))
            return VectorGraphicKind.TextLike;

        // No colour means no item had a usable RGB; such clusters are Unknown rather than logo or
        // drawing.
        if (colors == null || colors.Count == 0) return VectorGraphicKind.Unknown;

        // Logo heuristic: few colours, a moderate number of items, and not a
        // thin wide strip. Everything else with colour is a drawing.
        double aspect = h > 0.0 ? (w / h) : 0.0;
        if (items.Count <= 40 && colors.Count <= 4 &&
            aspect >= 0.25 && aspect <= 4.0)
        {
            return VectorGraphicKind.Logo;
        }
        return VectorGraphicKind.Drawing;
    }

    // A cluster is text-like when at least 75% of its items are outlined text.
    internal static bool IsTextLike(List<ContentItem>? items)
    {
        if (items == null || items.Count == 0) return false;

        int text = 0;
        for (int i = 0; i < items.Count; i++)
        {
            if (IsOutlinedTextLine(items[i])) text++;
        }

        // For example 5 items need 4 outlined-text items (ceil 3.75).
        int need = (int)Math.Ceiling(0.75 * items.Count);
        if (need < 1) need = 1;
        return text >= need;
    }

    // True when a single path looks like glyph-outline text: several contours
    // whose glyph groups have similar heights.
    internal static bool IsOutlinedTextLine(ContentItem item)
    {
        if (item == null || item.Kind != ContentItemKind.Path) return false;
        var contours = item.Contours;
        // Fewer than four contours cannot make the MinGlyphGroups groups required later.
        if (contours == null || contours.Count < MinGlyphGroups) return false;

        int n = 0;
        var x0 = new double[contours.Count];
        var y0 = new double[contours.Count];
        var x1 = new double[contours.Count];
        var y1 = new double[contours.Count];
        for (int c = 0; c < contours.Count; c++)
        {
            var pts = contours[c];
            if (pts == null || pts.Length < 2) continue;
            // Contour AABB.
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int p = 0; p < pts.Length; p++)
            {
                var q = pts[p];
                if (q == null || q.Length < 2) continue;
                double x = q[0], y = q[1];
                if (double.IsNaN(x) || double.IsNaN(y)) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            // A contour with no usable point keeps its sentinels (max < min) and is skipped, so n
            // counts only real boxes.
            if (maxX < minX || maxY < minY) continue;
            x0[n] = minX; y0[n] = minY; x1[n] = maxX; y1[n] = maxY;
            n++;
        }
        if (n < MinGlyphGroups) return false;

        return IsGlyphGroupTextLike(GlyphGroupHeights(x0, y0, x1, y1, n));
    }

    // Per-glyph-group heights for the contours given by their AABBs: sort by
    // left edge and merge horizontally — a contour extends the running
    // group while its left edge lies within the group's horizontal extent.
    // A group's height is the vertical extent of the contours merged into it.
    internal static List<double> GlyphGroupHeights(double[] bx0, double[] by0, double[] bx1, double[] by1, int n)
    {
        var heights = new List<double>(n > 0 ? n : 1);
        if (n <= 0) return heights;
        var order = new int[n];
        var left = new double[n];
        for (int i = 0; i < n; i++) { order[i] = i; left[i] = bx0[i]; }
        // Sorts the indices by left edge alongside a copy of the left edges, leaving the caller's
        // arrays unchanged.
        Array.Sort(left, order, 0, n);

        // Running group: its right edge and the vertical extent of the
        // contours merged into it.
        double groupRight = double.NegativeInfinity;
        double gy0 = 0.0, gy1 = 0.0;
        bool open = false;
        for (int k = 0; k < n; k++)
        {
            int j = order[k];
            // Touching or overlapping boxes (left edge <= current right edge) merge, so a letter
            // and its accent or dot form one group.
            if (open && bx0[j] <= groupRight)
            {
                if (bx1[j] > groupRight) groupRight = bx1[j];
                if (by0[j] < gy0) gy0 = by0[j];
                if (by1[j] > gy1) gy1 = by1[j];
            }
            else
            {
                if (open) heights.Add(gy1 - gy0);
                groupRight = bx1[j]; gy0 = by0[j]; gy1 = by1[j];
                open = true;
            }
        }
        if (open) heights.Add(gy1 - gy0);
        return heights;
    }

    // Text verdict for a set of glyph-group heights: at least four groups,
    // none taller than 2.2x the median, and at least 75% of them (and at
    // least four) no shorter than 0.3x the median.
    internal static bool IsGlyphGroupTextLike(List<double>? groupHeights)
    {
        if (groupHeights == null) return false;
        int k = groupHeights.Count;
        if (k < MinGlyphGroups) return false;

        var sorted = new double[k];
        groupHeights.CopyTo(sorted);
        Array.Sort(sorted);
        // Upper median for even counts: heights {1,2,3,4} give 3.
        double median = sorted[k / 2];
        if (median <= 0.0) return false;

        double tallLimit = TallGlyphFactor * median;
        for (int i = 0; i < k; i++)
            if (groupHeights[i] > tallLimit) return false;

        int limit = (int)Math.Ceiling(0.75 * k);
        // Never fewer than four normal-height groups, even when 75% of k would be fewer.
        if (limit < MinGlyphGroups) limit = MinGlyphGroups;
        int normalHeight = 0;
        for (int i = 0; i < k; i++)
            if (groupHeights[i] >= 0.3 * median) normalHeight++;
        if (normalHeight < limit) return false;
        return true;
    }

    // Up to four dominant colours by painted area, with their quantised keys
    // sorted ascending.
    internal static List<double[]> DominantColors(List<ContentItem> items, out int[] keys)
    {
        var weight = new Dictionary<int, double>();
        var firstColor = new Dictionary<int, double[]>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            double[] rgb = item.Paint == PathPaint.Stroke ? item.StrokeRgb : item.FillRgb;
            if (rgb == null || rgb.Length < 3) continue;
            double area = item.Width * item.Height;
            // Zero-area or NaN items still count with a tiny weight so their colour can appear,
            // ranked below any real area.
            if (!(area > 0.0)) area = 1e-6;
            int key = Quant(rgb[0]) << 16 | Quant(rgb[1]) << 8 | Quant(rgb[2]);
            double prev;
            weight[key] = weight.TryGetValue(key, out prev) ? prev + area : area;
            // Each colour bucket reports the first exact RGB seen in it, not an average.
            if (!firstColor.ContainsKey(key)) firstColor[key] = rgb;
        }

        var order = new List<int>(weight.Keys);
        order.Sort((a, b) =>
        {
            int cmp = weight[b].CompareTo(weight[a]);
            // Ties in area are broken by key, so the order is deterministic.
            return cmp != 0 ? cmp : a.CompareTo(b);
        });

        var colors = new List<double[]>();
        for (int i = 0; i < order.Count && i < 4; i++)
            colors.Add(firstColor[order[i]]);

        var colorKeys = new int[colors.Count];
        for (int i = 0; i < colorKeys.Length; i++)
            colorKeys[i] = order[i];
        Array.Sort(colorKeys);
        keys = colorKeys;
        return colors;
    }

    private static int Quant(double v)
    {
        if (double.IsNaN(v)) return 0;
        // Rounds to 0..31 and multiplies by 8, so each key field is 0..248 and fits in one byte of
        // the packed key.
        int q = (int)(v * ColorLevels + 0.5);
        if (q < 0) q = 0;
        else if (q > ColorLevels) q = ColorLevels;
        return q * 8;
    }

    // Renders the cluster into a SignaturePx square centred on its bounds;
    // a pixel darker than mid-grey is ink.
    internal static bool[] ShapeSignature(PathCluster cluster)
    {
        var bits = new bool[SignaturePx * SignaturePx];
        double w = cluster.Width;
        double h = cluster.Height;
        // Uses the longer side for both axes so aspect is kept and the shape is centred,
        // letterboxed in the square.
        double side = Math.Max(w, h);
        // Returns an empty (all-false) bitmap for degenerate or infinite bounds; such clusters all
        // share one bit pattern.
        if (!(side > 0.0) || double.IsInfinity(side)) return bits;

        double cx = (cluster.Bounds[0] + cluster.Bounds[2]) * 0.5;
        double cy = (cluster.Bounds[1] + cluster.Bounds[3]) * 0.5;
        var view = new double[] { cx - side * 0.5, cy - side * 0.5, cx + side * 0.5, cy + side * 0.5 };
        var bitmap = new GrayBitmap(SignaturePx, SignaturePx, 255);
        PathRasterizer.RenderInto(bitmap, cluster.Items, view, SignaturePx / side, false);
        for (int i = 0; i < bits.Length; i++)
            bits[i] = bitmap.Pixels[i] < 128;
        return bits;
    }

    // 64-bit FNV-1a over the packed bits, a separator, and the colour keys.
    internal static string BuildSignature(bool[] bits, int[] colorKeys)
    {
        ulong hash = FnvOffset;
        byte acc = 0;
        for (int i = 0; i < bits.Length; i++)
        {
            // Packs bits most-significant first, one byte per eight pixels; 576 bits make exactly
            // 72 bytes.
            acc = (byte)(acc << 1 | (bits[i] ? 1 : 0));
            if ((i & 7) == 7)
            {
                hash = (hash ^ acc) * FnvPrime;
                acc = 0;
            }
        }
        if ((bits.Length & 7) != 0) hash = (hash ^ acc) * FnvPrime;
        // The 0xFF separator keeps the bit bytes from running into the colour bytes.
        hash = (hash ^ 0xFFUL) * FnvPrime;
        for (int i = 0; i < colorKeys.Length; i++)
        {
            int key = colorKeys[i];
            // Each key contributes its three bytes, red field first.
            hash = (hash ^ (byte)(key >> 16)) * FnvPrime;
            hash = (hash ^ (byte)(key >> 8)) * FnvPrime;
            hash = (hash ^ (byte)key) * FnvPrime;
        }

        var sb = new StringBuilder(20);
        sb.Append("vg1-");
        // Sixteen hex digits, high nibble first, after the "vg1-" prefix.
        for (int shift = 60; shift >= 0; shift -= 4)
            sb.Append("0123456789abcdef"[(int)((hash >> shift) & 15UL)]);
        return sb.ToString();
    }

    private static VectorGraphic? FindEquivalent(List<VectorGraphic> found, string signature, double[] bounds)
    {
        double h = bounds[3] - bounds[1];
        double aspect = h > 0.0 ? (bounds[2] - bounds[0]) / h : 0.0;
        for (int i = 0; i < found.Count; i++)
        {
            var g = found[i];
            if (g.Signature != signature) continue;
            double ga = g.Aspect;
            // When either aspect is zero (zero height), only an exact match counts, because the
            // relative tolerance below is meaningless there.
            if (ga <= 0.0 || aspect <= 0.0)
            {
                if (ga == aspect) return g;
            }
            else if (Math.Abs(aspect - ga) <= AspectTolerance * ga)
            {
                return g;
            }
        }
        return null;
    }

    private static byte[] RenderThumbnail(VectorGraphic g, int maxPx)
    {
        double side = Math.Max(g.Width, g.Height);
        if (!(side > 0.0) || double.IsInfinity(side)) return new byte[0];
        // The longer side maps to maxPx, so a 200 x 50 pt graphic at 256 px gives 1.28 px per
        // point.
        double scale = maxPx / side;
        if (!(scale > 0.0) || double.IsInfinity(scale)) return new byte[0];
        try
        {
            // Only the first occurrence is rendered, at its own bounds.
            return PathRasterizer.RenderRgb(g.Occurrences[0], g.Bounds, scale).ToPng();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return new byte[0];
        }
    }
}
