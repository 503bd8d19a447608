using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Rasterises captured vector paths into an 8-bit grayscale
    /// coverage bitmap (255 = blank paper, 0 = full coverage), using a vertical 4-sub-row
    /// anti-aliased scanline fill honouring the path's fill rule (nonzero or even-odd).
    /// 
    /// Coordinates throughout this class are in the **rasterised pixel space** (already scaled
    /// by <c>scale</c> and with Y down): <c>px = (x - bounds.minX) * scale</c>,
    /// <c>py = (bounds.maxY - y) * scale</c>.
    /// </summary>
    internal static class PathRasterizer
    {
        /// <summary>4 sub-rows per pixel for the AA fill.</summary>
        private const int SubSamples = 4;

        /// <summary>
        /// Allocates a blank white grayscale canvas sized to <paramref name="bounds"/> * <paramref name="scale"/>.
        /// </summary>
        public static GrayBitmap CreateBitmap(double[] bounds, double scale)
        {
            int width = (int)Math.Ceiling((bounds[2] - bounds[0]) * scale);
            int height = (int)Math.Ceiling((bounds[3] - bounds[1]) * scale);
            // A zero-size box still yields a 1x1 bitmap.
            if (width < 1) width = 1;
            if (height < 1) height = 1;
            return new GrayBitmap(width, height, 255);
        }

        /// <summary>
        /// Scanline fill of the given contours: each covered pixel is blended toward
        /// <paramref name="ink"/> in proportion to its coverage.
        /// <paramref name="ink"/> defaults to black; pass a grey value for a softer stamp.
        /// </summary>
        public static void FillContours(GrayBitmap bmp, List<double[][]> contours, bool evenOdd,
            double[] bounds, double scale, byte ink = 0)
        {
            if (bmp == null || contours == null || contours.Count == 0) return;
            if (bounds == null || bounds.Length < 4) return;
            // Guard non-finite inputs: a NaN/infinite scale would make every clamp/cast degenerate.
            for (int i = 0; i < 4; i++)
                if (double.IsNaN(bounds[i]) || double.IsInfinity(bounds[i])) return;
            if (double.IsNaN(scale) || double.IsInfinity(scale)) return;

            // Upper bound on the edge count; horizontal and non-finite edges are dropped below
            // so the slope division is well defined.
            int maxEdges = 0;
            for (int c = 0; c < contours.Count; c++)
            {
                double[][] k = contours[c];
                if (k != null && k.Length >= 2) maxEdges += k.Length;
            }
            if (maxEdges == 0) return;

            var ex0 = new double[maxEdges];
            var ey0 = new double[maxEdges];
            var slope = new double[maxEdges];
            var ey1 = new double[maxEdges];
            var dir = new int[maxEdges];

            double offX = bounds[0];
            double offY = bounds[3]; // maxY -> pixel row 0
            int n = 0;
            double yLo = double.MaxValue;
            double yHi = double.MinValue;
            double xLo = double.MaxValue;
            double xHi = double.MinValue;

            for (int c = 0; c < contours.Count; c++)
            {
                double[][] contour = contours[c];
                if (contour == null || contour.Length < 2) continue;
                int cl = contour.Length;
                for (int q = 0; q < cl; q++)
                {
                    double[] A = contour[q];
                    double[] B = contour[(q + 1) % cl];
                    if (A == null || B == null || A.Length < 2 || B.Length < 2) continue;

                    double ax = (A[0] - offX) * scale;
                    double ay = (offY - A[1]) * scale;
                    double bx = (B[0] - offX) * scale;
                    double by = (offY - B[1]) * scale;
                    if (ay == by) continue; // exactly horizontal: never crosses any scanline

                    // Reject non-finite coordinates: comparisons against NaN/Infinity are false,
                    // so they would otherwise slip through and smear NaN/Infinity into yLo/yHi,
                    // making the int casts below degenerate.
                    if (!(IsFinite(ax) && IsFinite(ay) && IsFinite(bx) && IsFinite(by))) continue;

                    int w;
                    if (ay < by) w = 1;
                    else { w = -1; double t = ax; ax = bx; bx = t; double u = ay; ay = by; by = u; }

                    ex0[n] = ax;
                    ey0[n] = ay;
                    ey1[n] = by;
                    // slope of x with respect to y along the edge
                    slope[n] = (bx - ax) / (by - ay);
                    dir[n] = w;
                    if (ay < yLo) yLo = ay;
                    // yLo/yHi bound only the rows that get scanned; a contour lying entirely above
                    // or below the bitmap clamps to an empty row range and returns early.
                    if (by > yHi) yHi = by;
                    if (ax < xLo) xLo = ax;
                    if (ax > xHi) xHi = ax;
                    if (bx < xLo) xLo = bx;
                    if (bx > xHi) xHi = bx;
                    n++;
                }
            }
            if (n == 0) return;

            int yStart = ClampToInt(Math.Floor(yLo), 0, bmp.Height);
            int yEnd = ClampToInt(Math.Ceiling(yHi), 0, bmp.Height);
            if (yEnd <= yStart) return;

            int xStart = ClampToInt(Math.Floor(xLo), 0, bmp.Width);
            // Exclusive end: Floor(xHi) + 1 keeps the column holding the rightmost vertex. For xHi
            // = 7.3 the columns run up to 8, so column 7 is included.
            int xEnd = ClampToInt(Math.Floor(xHi) + 1, 0, bmp.Width); // exclusive
            if (xEnd <= xStart) return;

            // Edge list sorted by ascending start y, for the live active-edge table.
            var order = new int[n];
            var keys = new double[n];
            for (int i = 0; i < n; i++) { order[i] = i; keys[i] = ey0[i]; }
            Array.Sort(keys, order, 0, n);

            int width = bmp.Width;
            var coverage = new double[width];
            var active = new int[n];
            int activeCount = 0;
            int nextEdge = 0;
            // Reusable scratch for the active-edge scan at one sub-row: a sub-row crossing
            // carries its intersection abscissa and winding direction together.
            var crossX = new double[n];
            var crossDir = new int[n];
            double coverageStep = 1.0 / SubSamples;
            byte[] paper = bmp.Pixels;

            for (int row = yStart; row < yEnd; row++)
            {
                Array.Clear(coverage, xStart, xEnd - xStart);
                bool any = false;

                for (int sub = 0; sub < SubSamples; sub++)
                {
                    // Sub-rows are sampled at their centres (row + 0.125, 0.375, 0.625, 0.875), so
                    // an edge that ends exactly on a pixel boundary is never sampled twice across
                    // two rows.
                    double scanY = row + (sub + 0.5) * coverageStep;

                    // Activate every edge whose start is at or above this scanline,
                    // then drop every edge that has already ended.
                    while (nextEdge < n && ey0[order[nextEdge]] <= scanY)
                    {
                        active[activeCount++] = order[nextEdge];
                        nextEdge++;
                    }
                    // Removal swaps the last active entry into slot i. Iterating downwards means
                    // the moved entry has already been checked.
                    for (int i = activeCount - 1; i >= 0; i--)
                        if (ey1[active[i]] <= scanY) active[i] = active[--activeCount];

                    // Collect the crossings of the active edges with this sub-row,
                    // then sort them left to right.
                    int countN = 0;
                    for (int k = 0; k < activeCount; k++)
                    {
                        int e = active[k];
                        // Half-open test [ey0, ey1): where two edges meet at a shared vertex,
                        // exactly one of them counts, so the vertex is not counted twice and the
                        // parity or winding stays correct.
                        if (scanY < ey0[e] || scanY >= ey1[e]) continue;
                        crossX[countN] = ex0[e] + (scanY - ey0[e]) * slope[e];
                        crossDir[countN] = dir[e];
                        countN++;
                    }
                    // A single crossing cannot bound a span. This skips sub-rows where the other
                    // edge of the pair was clipped off or dropped as non-finite.
                    if (countN < 2) continue;
                    // Sorting the crossX keys carries crossDir along, so each crossing keeps its
                    // own winding direction.
                    Array.Sort(crossX, crossDir, 0, countN);

                    if (evenOdd)
                    {
                        // Even-odd: alternate in pairs, ignoring direction.
                        for (int i = 0; i + 1 < countN; i += 2)
                            if (AddSpan(coverage, width, crossX[i], crossX[i + 1], coverageStep)) any = true;
                    }
                    else
                    {
                        int winding = 0;
                        double spanStart = 0;
                        for (int i = 0; i < countN; i++)
                        {
                            int wBefore = winding;
                            winding += crossDir[i];
                            // Nonzero rule: a span opens when the winding leaves zero and closes
                            // when it returns to zero. Nested same-direction contours therefore
                            // fill as one span, and opposite-direction holes stay empty.
                            if (wBefore == 0 && winding != 0) spanStart = crossX[i];
                            else if (wBefore != 0 && winding == 0)
                            {
                                if (AddSpan(coverage, width, spanStart, crossX[i], coverageStep)) any = true;
                            }
                        }
                    }
                }

                // No span touched this row, so the pixel write is skipped and the row keeps its
                // current values.
                if (!any) continue;

                // Write the row, blending toward the ink by coverage, clamped at full cover.
                int rowOffset = row * width;
                for (int col = xStart; col < xEnd; col++)
                {
                    double cov = coverage[col];
                    if (cov <= 0) continue;
                    // Overlapping spans within one row can push the summed coverage above 1, so it
                    // is capped here.
                    if (cov > 1) cov = 1;
                    // This blends the existing pixel toward the ink rather than overwriting it.
                    // Successive fills onto one bitmap therefore accumulate. Example: a pixel at
                    // 255 with cov 0.5 and ink 0 becomes 128.
                    int darken = (int)((paper[rowOffset + col] * (1 - cov)) + ink * cov + 0.5);
                    if (darken < 0) darken = 0; else if (darken > 255) darken = 255;
                    paper[rowOffset + col] = (byte)darken;
                }
            }
        }

        /// <summary>Clamps a double to an int range, mapping NaN to <paramref name="lo"/>.</summary>
        private static int ClampToInt(double v, int lo, int hi)
        {
            if (double.IsNaN(v)) return lo;
            if (v <= lo) return lo;
            if (v >= hi) return hi;
            return (int)v;
        }

        private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        /// <summary>
        /// Accumulates the horizontal extent of one filled span into a row's coverage buffer,
        /// adding each covered column's overlap fraction. Returns true if anything was added.
        /// NaN endpoints are skipped so they cannot corrupt the row.
        /// </summary>
        private static bool AddSpan(double[] coverage, int width, double xa, double xb, double weight)
        {
            if (double.IsNaN(xa) || double.IsNaN(xb)) return false;
            // An empty or reversed span adds nothing. With even-odd pairing on sorted crossings,
            // xb is never less than xa.
            if (xb <= xa) return false;
            if (xa < 0) xa = 0;
            if (xb > width) xb = width;
            if (xb <= xa) return false;

            int first = ClampToInt(Math.Floor(xa), 0, width);
            int last = ClampToInt(Math.Floor(xb), 0, width);
            // The span starts at or beyond the right edge. After clamping this happens only when
            // xa == width, and it would otherwise index past the buffer.
            if (first >= width) return false;

            if (first == last)
            {
                coverage[first] += (xb - xa) * weight;
                return true;
            }

            // The partial first column gets the fraction from xa to its right edge. Example: xa =
            // 3.25 adds 0.75 × weight to column 3.
            coverage[first] += (first + 1 - xa) * weight;
            int colEnd = last < width ? last : width;
            for (int col = first + 1; col < colEnd; col++) coverage[col] += weight;
            // When xb was clamped to width, last == width and there is no partial tail column to
            // add.
            if (last < width) coverage[last] += (xb - last) * weight;
            return true;
        }

        /// <summary>
        /// Rasterises a list of contours as a single combined mask: <paramref name="bounds"/>
        /// maps to pixel (0,0)..(W,H)*<paramref name="scale"/>. Allocates the bitmap.
        /// </summary>
        public static GrayBitmap RenderContours(List<double[][]> contours, bool evenOdd,
            double[] bounds, double scale, byte ink = 0)
        {
            GrayBitmap bmp = CreateBitmap(bounds, scale);
            FillContours(bmp, contours, evenOdd, bounds, scale, ink);
            return bmp;
        }

        /// <summary>
        /// Rasterises every filled / stroked <see cref="ContentItemKind.Path"/> item onto a single
        /// bitmap, in order. <paramref name="bounds"/> is the user-space box (minX, minY, maxX, maxY)
        /// and <paramref name="scale"/> the user-unit -> pixel factor; the output bitmap is sized
        /// as by <see cref="CreateBitmap"/> (so pixel (0,0) is user-space (minX, maxY)).
        ///
        /// Clip regions and non-path items are skipped. A stroke is expanded to the fillable quads
        /// of its outline with <see cref="BuildStrokeQuads"/> (width floored at one device pixel)
        /// and filled with the nonzero rule; a fill inks first, the quads second, when both apply.
        /// </summary>
        public static GrayBitmap Render(IEnumerable<ContentItem> items, double[] bounds, double scale, bool useItemColors)
        {
            GrayBitmap bmp = CreateBitmap(bounds, scale);
            RenderInto(bmp, items, bounds, scale, useItemColors);
            return bmp;
        }

        /// <summary>
        /// As <see cref="Render"/> but draws onto a provided bitmap (which must already be sized
        /// and positioned for <paramref name="bounds"/>).
        /// </summary>
        public static void RenderInto(GrayBitmap bmp, IEnumerable<ContentItem> items, double[] bounds, double scale, bool useItemColors)
        {
            if (bmp == null || items == null) return;
            // User-space thickness of one device pixel; a stroke thinner than this is floored to it
            // so hairlines never vanish.
            double oneDevPixel = scale > 0 ? 1.0 / scale : 1.0;
            // Reusable buffer for a stroke's outline quads: cleared between strokes instead of
            // allocating a fresh list for every item.
            List<double[][]> quads = null;

            foreach (ContentItem it in items)
            {
                if (it == null || it.Kind != ContentItemKind.Path) continue;
                if (it.IsClip) continue;
                if (it.Paint == PathPaint.None) continue;
                List<double[][]> contours = it.Contours;
                if (contours == null || contours.Count == 0) continue;

                // Fill first, then the stroke quads; FillStroke gets both in that order.
                if (it.Paint == PathPaint.Fill || it.Paint == PathPaint.FillStroke)
                {
                    // With useItemColors off, every item inks black. This yields a plain coverage
                    // mask rather than a luma rendering.
                    FillContours(bmp, contours, it.EvenOdd, bounds, scale,
                        useItemColors ? InkFor(it.FillRgb) : (byte)0);
                }
                if (it.Paint == PathPaint.Stroke || it.Paint == PathPaint.FillStroke)
                {
                    // Expand the stroke outline to fillable quads rather than inking the centreline,
                    // each stroke with its own line width and colour.
                    if (quads == null) quads = new List<double[][]>();
                    else quads.Clear();
                    // Quads are filled with the nonzero rule so that overlapping quads along a
                    // stroke still cover only once. Coverage is capped at 1 in any case.
                    BuildStrokeQuads(contours, it.ContoursClosed, Math.Max(it.LineWidth, oneDevPixel), quads);
                    if (quads.Count > 0)
                        FillContours(bmp, quads, false, bounds, scale,
                            useItemColors ? InkFor(it.StrokeRgb) : (byte)0);
                }
            }
        }

        /// <summary>
        /// Renders every non-clip <see cref="ContentItemKind.Path"/> item onto a fresh RGB bitmap,
        /// in draw order, compositing each item's fill and stroke colour through its coverage.
        /// The output bitmap is <c>ceil((maxX - minX) * scale)</c> x
        /// <c>ceil((maxY - minY) * scale)</c>. Background (no item) is opaque white.
        ///
        /// Fills use the item's fill colour; strokes are expanded via <see cref="BuildStrokeQuads"/>
        /// and use the item's stroke colour. One mask buffer is reused for all items; only the
        /// item's pixel bounding box is cleared, filled and composited.
        /// </summary>
        public static RgbBitmap RenderRgb(IEnumerable<ContentItem> items, double[] bounds, double scale)
        {
            int w = 1, h = 1;
            if (bounds != null && bounds.Length >= 4)
            {
                // This mirrors CreateBitmap's sizing so that the mask and the output share one
                // pixel grid.
                w = (int)Math.Ceiling((bounds[2] - bounds[0]) * scale);
                h = (int)Math.Ceiling((bounds[3] - bounds[1]) * scale);
            }
            if (w < 1) w = 1;
            if (h < 1) h = 1;

            // Opaque white background: a page with no paths is a flat white canvas.
            RgbBitmap output = new RgbBitmap(w, h, 255, 255, 255);
            if (items == null || bounds == null || bounds.Length < 4) return output;

            // The mask is reused for every item. Each item clears only its own pixel box first, so
            // earlier items' coverage outside that box is left in place but never composited.
            GrayBitmap mask = new GrayBitmap(w, h, 255);
            double oneDevPixel = scale > 0 ? 1.0 / scale : 1.0;
            List<double[][]> strokeQuads = null;

            foreach (ContentItem it in items)
            {
                if (it == null || it.Kind != ContentItemKind.Path) continue;
                if (it.IsClip) continue;
                // Fill and stroke both contribute to the RGB output.
                if (it.Paint == PathPaint.None) continue;

                List<double[][]> contours = it.Contours;
                if (contours == null || contours.Count == 0) continue;

                // FILL — rasterise contours into the mask's cleared box, then composite with
                // the item's fill colour.
                if (it.Paint == PathPaint.Fill || it.Paint == PathPaint.FillStroke)
                {
                    // Fills use a pad of one user unit around the item bounds. PixelBox also adds
                    // one pixel each side for anti-aliased edges.
                    PixelBox(it.Bounds, bounds, scale, 1.0, w, h, out int bx, out int by, out int bx1, out int by1);
                    if (bx1 > bx && by1 > by)
                    {
                        ClearBox(mask, bx, by, bx1, by1);
                        // Filling is not limited to the box. Coverage that falls outside the box
                        // lands in mask pixels that the next item's ClearBox resets before
                        // anything reads them.
                        FillContours(mask, contours, it.EvenOdd, bounds, scale, 0);
                        Composite(output, mask, bx, by, bx1, by1, it.FillRgb);
                    }
                }

                // STROKE — expand the item's stroke outline to fillable quads rather than inking
                // the centreline. A stroke thinner than one device pixel is floored to keep
                // hairlines visible.
                if (it.Paint == PathPaint.Stroke || it.Paint == PathPaint.FillStroke)
                {
                    double lineWidth = it.LineWidth;
                    // This floors the stroke at one device pixel. The same floored value also pads
                    // the pixel box, since the stroke extends half its width beyond the path
                    // bounds.
                    if (lineWidth < oneDevPixel) lineWidth = oneDevPixel;
                    if (strokeQuads == null) strokeQuads = new List<double[][]>();
                    else strokeQuads.Clear();
                    BuildStrokeQuads(contours, it.ContoursClosed, lineWidth, strokeQuads);
                    if (strokeQuads.Count > 0)
                    {
                        PixelBox(it.Bounds, bounds, scale, lineWidth, w, h, out int sx, out int sy, out int sx1, out int sy1);
                        if (sx1 > sx && sy1 > sy)
                        {
                            ClearBox(mask, sx, sy, sx1, sy1);
                            FillContours(mask, strokeQuads, false, bounds, scale, 0);
                            Composite(output, mask, sx, sy, sx1, sy1, it.StrokeRgb);
                        }
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Maps an item's user-space bounds (expanded by <paramref name="pad"/> user units to
        /// cover anti-aliased rasterisation / stroke overshoot) to a clamped pixel bounding box.
        /// Missing or non-finite bounds yield the whole bitmap.
        /// </summary>
        private static void PixelBox(double[] itemBounds, double[] bounds, double scale, double pad, int width, int height,
            out int x0, out int y0, out int x1, out int y1)
        {
            // If the item has no usable bounds, the whole bitmap is the box. That is correct but
            // clears and composites every pixel.
            x0 = 0; y0 = 0; x1 = width; y1 = height;
            if (itemBounds == null || itemBounds.Length < 4) return;
            for (int i = 0; i < 4; i++)
                if (double.IsNaN(itemBounds[i]) || double.IsInfinity(itemBounds[i])) return;
            // Pixel-space Y is flipped, so y0 comes from the item's maxY (itemBounds[3]) and y1
            // from its minY.
            x0 = ClampToInt(Math.Floor((itemBounds[0] - pad - bounds[0]) * scale) - 1, 0, width);
            x1 = ClampToInt(Math.Ceiling((itemBounds[2] + pad - bounds[0]) * scale) + 1, 0, width);
            y0 = ClampToInt(Math.Floor((bounds[3] - itemBounds[3] - pad) * scale) - 1, 0, height);
            y1 = ClampToInt(Math.Ceiling((bounds[3] - itemBounds[1] + pad) * scale) + 1, 0, height);
        }

        private static void ClearBox(GrayBitmap mask, int x0, int y0, int x1, int y1)
        {
            byte[] px = mask.Pixels;
            int width = mask.Width;
            for (int y = y0; y < y1; y++)
            {
                int row = y * width;
                for (int x = x0; x < x1; x++) px[row + x] = 255;
            }
        }

        /// <summary>
        /// Coverage-aware source-over of a solid fill colour (0..1 RGB) through a grayscale
        /// coverage mask into an opaque RGB bitmap, limited to the given pixel window.
        /// </summary>
        private static void Composite(RgbBitmap dst, GrayBitmap mask, int x0, int y0, int x1, int y1, double[] rgb)
        {
            int sr = 0, sg = 0, sb = 0;
            if (rgb != null && rgb.Length >= 3) { sr = ToByte(rgb[0]); sg = ToByte(rgb[1]); sb = ToByte(rgb[2]); }
            byte[] mp = mask.Pixels;
            byte[] op = dst.Pixels;
            int mw = mask.Width;
            for (int y = y0; y < y1; y++)
            {
                int mRow = y * mw;
                for (int x = x0; x < x1; x++)
                {
                    // Mask 255 means paper, so coverage is the inverse: 0 is untouched and 255 is
                    // fully inked.
                    int coverage = 255 - mp[mRow + x];
                    if (coverage <= 0) continue;
                    // The mask and output share width and row layout, so the same pixel index
                    // times 3 addresses the RGB triple.
                    int oi = (mRow + x) * 3;
                    // Full coverage writes the colour directly, skipping the blend.
                    if (coverage >= 255) { op[oi] = (byte)sr; op[oi + 1] = (byte)sg; op[oi + 2] = (byte)sb; continue; }
                    int inv = 255 - coverage;
                    // Integer source-over with round-half-up. Example: dst 255, src 0, coverage
                    // 128 gives (255×127 + 127) / 255 = 127.
                    op[oi] = (byte)((op[oi] * inv + sr * coverage + 127) / 255);
                    op[oi + 1] = (byte)((op[oi + 1] * inv + sg * coverage + 127) / 255);
                    op[oi + 2] = (byte)((op[oi + 2] * inv + sb * coverage + 127) / 255);
                }
            }
        }

        private static int ToByte(double v)
        {
            if (double.IsNaN(v)) return 0;
            int b = (int)(v * 255.0 + 0.5);
            // The clamp happens after the cast, so values outside 0..1 saturate to 0 or 255.
            if (b < 0) return 0; if (b > 255) return 255; return b;
        }

        /// <summary>
        /// Builds fillable quads for the perimeters of the supplied contours: for each non-empty
        /// segment of each contour, appends the four corners offset ±<c>lineWidth/2</c> across the
        /// segment direction. Filling those quads covers the stroke width, so the rasteriser
        /// can ink a border correctly.
        ///
        /// Each contour in <paramref name="contours"/> contributes one quad per edge, and each
        /// <paramref name="closed"/>[i] flag controls whether the wrap-around edge is
        /// included for that contour. Zero-length segments are skipped.
        /// </summary>
        public static void BuildStrokeQuads(List<double[][]> contours, bool[] closed, double lineWidth, List<double[][]> into)
        {
            double half = lineWidth * 0.5;
            if (half <= 0) return;
            for (int ci = 0; ci < contours.Count; ci++)
            {
                double[][] pts = contours[ci];
                if (pts == null || pts.Length < 2) continue;
                bool contourClosed = closed != null && ci < closed.Length && closed[ci];
                // An open contour has one edge fewer, with no edge from the last point back to the
                // first.
                int edgeCount = contourClosed ? pts.Length : pts.Length - 1;
                for (int i = 0; i < edgeCount; i++)
                {
                    double[] A = pts[i];
                    double[] B = pts[(i + 1) % pts.Length];
                    if (A == null || B == null || A.Length < 2 || B.Length < 2) continue;

                    double dx = B[0] - A[0];
                    double dy = B[1] - A[1];
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len <= 1e-12) continue; // zero-length segment contributes nothing

                    // Unit normal (-dy, dx) scaled by half the line width. The quad spans ±half
                    // across the segment. Segments are not joined or capped, so corners may show
                    // notches.
                    double nx = (-dy / len) * half;
                    double ny = (dx / len) * half;

                    into.Add(new[]
                    {
                        new[] { A[0] + nx, A[1] + ny },
                        new[] { B[0] + nx, B[1] + ny },
                        new[] { B[0] - nx, B[1] - ny },
                        new[] { A[0] - nx, A[1] - ny }
                    });
                }
            }
        }

        /// <summary>
        /// Luma-converts a fill RGB triple (components 0..1) into a grayscale byte value
        /// (0 = black, 255 = white), using the BT.601 coefficients (0.299, 0.587, 0.114),
        /// then clamped and rounded. A missing colour yields black.
        /// </summary>
        public static byte InkFor(double[] rgb)
        {
            if (rgb == null || rgb.Length < 3) return 0;
            double yv = 0.299 * rgb[0] + 0.587 * rgb[1] + 0.114 * rgb[2];
            if (yv < 0) yv = 0;
            if (yv > 1) yv = 1;
            // Adding 0.5 before the truncating cast rounds to nearest. Example: luma 0.5 gives
            // 128.
            return (byte)(yv * 255.0 + 0.5);
        }
    }
}
