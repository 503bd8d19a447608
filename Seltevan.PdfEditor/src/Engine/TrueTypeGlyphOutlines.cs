using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Orthodoxer TrueType-Outline-Reader: <c>cmap → glyf/loca → simple glyphs, composite glyphs
    /// and implied on-curve points → outline in font units with advance width</c>.
    /// <para>Ausschließlich .NET-Bordmittel; liest dieselben Font-Objekt-Bytes
    /// wie <see cref="TrueTypeSubsetBuilder"/> (TrueType/OpenType <b>mit</b> <c>glyf</c> —
    /// CFF-OpenType liefert <c>null</c>).</para>
    /// </summary>
    internal static class TrueTypeGlyphOutlines
    {
        /// <summary>
        /// Component flag bits for composite glyphs.
        /// </summary>
        private const int ARG_1_AND_2_ARE_WORDS = 1;
        private const int ARGS_ARE_XY_VALUES = 2;
        private const int WE_HAVE_A_SCALE = 8;
        private const int MORE_COMPONENTS = 32;
        private const int WE_HAVE_AN_X_AND_Y_SCALE = 64;
        private const int WE_HAVE_A_TWO_BY_TWO = 128;

        // Component offset bits: whether the component translation is scaled by its transform.
        private const int SCALED_COMPONENT_OFFSET = 0x0800;
        private const int UNSCALED_COMPONENT_OFFSET = 0x1000;

        /// <summary>
        /// Point flag bits for simple glyphs.
        /// </summary>
        private const int ON_CURVE = 0x01;
        private const int X_SHORT = 0x02;
        private const int Y_SHORT = 0x04;
        private const int REPEAT_FLAG = 0x08;
        private const int X_SAME_OR_POSITIVE = 0x10;
        private const int Y_SAME_OR_POSITIVE = 0x20;

        private const int MaxCompositeDepth = 8;
        private const int MaxCachedOutlines = 4096;

        // A single simple glyph must never produce an absurd point count.
        private const int MaxPointsPerGlyph = 20000;

        // Parsed font tables and GID→outline results are keyed by the font program
        // byte array instance so text measurement and Type3 extraction avoid reparsing.
        // Cache access is serialized per FaceCache / FaceTables lock object.
        private static readonly ConditionalWeakTable<byte[], FaceCache> Faces =
            new ConditionalWeakTable<byte[], FaceCache>();

        /// <summary>
        /// Glyph outline for <paramref name="glyphId"/>, or <c>null</c> when the font program
        /// is not a TrueType <c>glyf</c> program or the glyph cannot be parsed. An empty glyph
        /// (space etc.) yields an outline with no contours and correct advance width rather
        /// than <c>null</c> — "no outline" means "not metric-capable".
        /// </summary>
        public static GlyphOutline GetOutline(byte[] fontData, int fontIndex, int glyphId)
        {
            var face = GetFace(fontData, fontIndex);
            // Out-of-range glyph ids return null before the cache is touched, so they never take
            // up cache entries.
            if (!face.Usable || glyphId < 0 || glyphId >= face.NumGlyphs)
                return null;

            lock (face)
            {
                if (face.Outlines.TryGetValue(glyphId, out var cached))
                    return cached;
            }

            GlyphOutline g;
            // Any exception from malformed glyph data is turned into null, so a damaged glyph
            // makes only that glyph unusable, not the whole call.
            try { g = BuildOutline(fontData, face, glyphId, 0); }
            catch { g = null; }

            // Null results are cached as well, so a glyph that failed to parse is not parsed
            // again. Two threads may build the same glyph at once; the lock is not held during the
            // build, and the last write wins with an equal result.
            lock (face)
            {
                // When the per-face cache reaches MaxCachedOutlines entries it is emptied
                // completely rather than trimmed, so memory stays bounded and the glyphs still in
                // use are simply rebuilt on their next request.
                if (face.Outlines.Count >= MaxCachedOutlines)
                    face.Outlines.Clear();
                face.Outlines[glyphId] = g;
            }
            return g;
        }

        /// <summary>Font units per em, or 0 when the program is not metric-capable.</summary>
        public static int UnitsPerEm(byte[] fontData, int fontIndex)
        {
            var face = GetFace(fontData, fontIndex);
            return face.Usable ? face.UnitsPerEm : 0;
        }

        /// <summary>Glyph count from <c>maxp</c>, or 0 when the program is not metric-capable.</summary>
        public static int GlyphCount(byte[] fontData, int fontIndex)
        {
            var face = GetFace(fontData, fontIndex);
            return face.Usable ? face.NumGlyphs : 0;
        }

        /// <summary>Advance width in font units from <c>hmtx</c> (0 when unavailable).</summary>
        public static int AdvanceWidth(byte[] fontData, int fontIndex, int glyphId)
        {
            var face = GetFace(fontData, fontIndex);
            if (!face.Usable || glyphId < 0 || glyphId >= face.NumGlyphs) return 0;
            return ReadAdvance(fontData, face, glyphId);
        }

        /// <summary>
        /// Flattens a glyph outline into points in <b>page units</b> using the given
        /// unit→page matrix: one contour per sub-array, quadratic segments sampled
        /// within <paramref name="tol"/>. Contours with fewer than three points are dropped.
        /// </summary>
        public static List<double[][]> ToPolylines(GlyphOutline g, Matrix3x2 unitsToPage, double tol)
            => ToPolylines(g, unitsToPage.A, unitsToPage.B, unitsToPage.C, unitsToPage.D, unitsToPage.E, unitsToPage.F, tol);

        public static List<double[][]> ToPolylines(GlyphOutline g, double a, double b,
            double c, double d, double e, double f, double tol)
        {
            var result = new List<double[][]>();
            if (g == null || g.Contours.Count == 0) return result;
            // A non-positive or NaN tolerance would make the step count undefined, so it falls
            // back to 0.1 page units.
            if (!(tol > 0) || double.IsNaN(tol)) tol = 0.1;

            var pts = new List<double[]>(64);
            // Points are collected per contour and kept only when the contour
            // yields at least three points.
            double cx = 0, cy = 0, sx = 0, sy = 0;
            // sx and sy record the contour start so close() can return to it.
            Action<double, double> moveTo = (px, py) => { pts.Add(new[] { px, py }); cx = sx = px; cy = sy = py; };
            Action<double, double> lineTo = (px, py) => { pts.Add(new[] { px, py }); cx = px; cy = py; };
            Action<double, double, double, double> quadTo = (qx, qy, ex, ey) =>
            {
                FlattenQuad(cx, cy, qx, qy, ex, ey, tol, pts);
                cx = ex; cy = ey;
            };
            // The start point is added only if the path does not already end there, so a closed
            // contour never repeats its first point.
            Action close = () => { if (pts.Count > 0 && (cx != sx || cy != sy)) pts.Add(new[] { sx, sy }); };

            foreach (var contour in g.Contours)
            {
                pts.Clear();
                WalkContour(contour, a, b, c, d, e, f, moveTo, lineTo, quadTo, close);
                // Contours flattened to fewer than three points enclose no area and are dropped.
                if (pts.Count >= 3) result.Add(pts.ToArray());
            }
            return result;
        }

        /// <summary>
        /// Outline walker shared by every TrueType rasterizer consumer.
        /// It handles the point transform (unit→page), the on-curve contour start
        /// (all off-curve → midpoint start), off-curve runs with implied on-curve
        /// points at interpolated midpoints, and reports the result through the
        /// move/line/quad/close callbacks.
        /// </summary>
        internal static void WalkContour(QuadContour contour,
            double a, double b, double c, double d, double e, double f,
            Action<double, double> moveTo, Action<double, double> lineTo,
            Action<double, double, double, double> quadTo, Action close)
        {
            var pts = contour.Points;
            int cnt = pts.Count;
            if (cnt == 0) return;
            var px = new double[cnt];
            var py = new double[cnt];
            var onC = new bool[cnt];
            for (int i = 0; i < cnt; i++)
            {
                // The affine matrix (a b c d e f) maps (x, y) to (a·x + c·y + e, b·x + d·y + f).
                double xu = pts[i].X, yu = pts[i].Y;
                px[i] = a * xu + c * yu + e;
                py[i] = b * xu + d * yu + f;
                onC[i] = pts[i].On;
            }

            // First on-curve index; a contour without any on-curve point starts on
            // the midpoint between its last and first point.
            int firstOn = -1;
            for (int i = 0; i < cnt; i++)
                if (onC[i]) { firstOn = i; break; }

            double startX, startY;
            var seqX = new List<double>(cnt + 1);
            var seqY = new List<double>(cnt + 1);
            var seqOn = new List<bool>(cnt + 1);
            if (firstOn < 0)
            {
                // all off-curve: start on the midpoint, process all points in order,
                // close back to the midpoint.
                startX = (px[cnt - 1] + px[0]) / 2.0;
                startY = (py[cnt - 1] + py[0]) / 2.0;
                for (int i = 0; i < cnt; i++) { seqX.Add(px[i]); seqY.Add(py[i]); seqOn.Add(false); }
            }
            else
            {
                // start at the first on-curve point, process the remaining points
                // in contour order, close back.
                startX = px[firstOn];
                startY = py[firstOn];
                for (int k = 1; k < cnt; k++)
                {
                    int i = firstOn + k;
                    // Wraps the index so that points before firstOn are visited after the end of
                    // the contour.
                    if (i >= cnt) i -= cnt;
                    seqX.Add(px[i]); seqY.Add(py[i]); seqOn.Add(onC[i]);
                }
            }
            // Close back to the contour start as a final on-curve point.
            seqX.Add(startX); seqY.Add(startY); seqOn.Add(true);

            moveTo(startX, startY);
            int n = seqX.Count, j2 = 0;
            while (j2 < n)
            {
                if (seqOn[j2]) { lineTo(seqX[j2], seqY[j2]); j2++; continue; }
                // off-curve control point: implied midpoint when followed by another
                // off-curve point, the explicit endpoint when on-curve, the contour
                // close when it is the last point.
                double cpX = seqX[j2], cpY = seqY[j2], epX, epY;
                // If the next point is on-curve it ends this quad and both points are consumed. If
                // it is off-curve, the implied midpoint ends the quad and only the control point
                // is consumed. For off, off, on this gives a quad to the midpoint of the two off
                // points, then a quad to the on point.
                if (j2 + 1 < n && seqOn[j2 + 1]) { epX = seqX[j2 + 1]; epY = seqY[j2 + 1]; j2 += 2; }
                else if (j2 + 1 < n) { epX = (cpX + seqX[j2 + 1]) / 2.0; epY = (cpY + seqY[j2 + 1]) / 2.0; j2++; }
                else { epX = startX; epY = startY; j2++; }
                quadTo(cpX, cpY, epX, epY);
            }
            close();
        }

        private static void FlattenQuad(double x0, double y0, double qx, double qy, double x2, double y2,
            double tol, List<double[]> into)
        {
            double mx = x0 - 2.0 * qx + x2, my = y0 - 2.0 * qy + y2;
            // The vector P0 - 2Q + P2, divided by 4, is how far the curve midpoint lies from the
            // chord. For a curve bulging 4 units with tol 0.1, steps = ceil(sqrt(40)) = 7.
            var err = Math.Sqrt(mx * mx + my * my) / 4.0;        // max deviation for t=½ bound
            int steps = 1;
            if (err > tol)
            {
                steps = (int)Math.Ceiling(Math.Sqrt(err / tol));
                if (steps < 1) steps = 1;
                // The cap of 64 keeps a huge transform or a tiny tolerance from producing
                // unbounded point lists.
                if (steps > 64) steps = 64;
            }
            // Sampling starts at t = 1/steps because the start point was already emitted as the
            // current point; the last sample, at t = 1, is exactly the endpoint.
            for (int i = 1; i <= steps; i++)
            {
                double t = i / (double)steps, u = 1 - t;
                double bx = u * u * x0 + 2 * u * t * qx + t * t * x2;
                double by = u * u * y0 + 2 * u * t * qy + t * t * y2;
                into.Add(new[] { bx, by });
            }
        }

        // ───────────────────────────── face/table reading ─────────────────────────────

        private static readonly FaceTables Unusable = new FaceTables();

        private sealed class FaceCache
        {
            public readonly Dictionary<int, FaceTables> ByIndex = new Dictionary<int, FaceTables>();
        }

        private sealed class FaceTables
        {
            public bool Usable;
            public int UnitsPerEm;
            public int NumGlyphs;
            public int GlyfOffset;
            public int GlyfEnd;
            public int HmtxEnd;
            public int NumberOfHMetrics;
            public int[] Loca = Array.Empty<int>();
            public int HmtxOffset = -1;
            public readonly Dictionary<int, GlyphOutline> Outlines = new Dictionary<int, GlyphOutline>();
        }

        private static FaceTables GetFace(byte[] fontData, int fontIndex)
        {
            // Twelve bytes is the smallest possible sfnt offset table; anything shorter cannot
            // hold a table directory.
            if (fontData == null || fontData.Length < 12 || fontIndex < 0) return Unusable;
            // Keyed by the array instance, not its contents; the entry is released when the array
            // is collected, so equal bytes in two arrays are parsed twice.
            var cache = Faces.GetValue(fontData, _ => new FaceCache());

            lock (cache)
            {
                if (cache.ByIndex.TryGetValue(fontIndex, out var cached))
                    return cached;

                FaceTables ft;
                try { ft = ParseFace(fontData, fontIndex); }
                catch { ft = Unusable; }

                // Parse failures are cached as Unusable as well, so a damaged face is not parsed
                // again on every call.
                cache.ByIndex[fontIndex] = ft;
                return ft;
            }
        }

        /// <summary>Reads the table directory of a classic/collection font for one face.</summary>
        private static FaceTables ParseFace(byte[] data, int fontIndex)
        {
            // An index past the number of faces in the collection has no table directory.
            if (fontIndex >= TrueTypeTableDirectory.CollectionCount(data)) return Unusable;
            var dir = TrueTypeTableDirectory.Parse(data, fontIndex);
            if (dir == null) return Unusable;

            // CFF-outline OpenType has no glyf (its outline data is in CFF) — not
            // metric-capable through this reader; it has head too, which must NOT be
            // mistaken for a TrueType face.
            if (dir.Has("CFF ") || !dir.Has("glyf") || !dir.Has("loca") || !dir.Has("head") || !dir.Has("maxp"))
                return Unusable;

            var head = dir.Get("head");
            var maxp = dir.Get("maxp");
            // unitsPerEm is read at offset 18 and indexToLocFormat at 50, so at least 54 bytes of
            // head are required.
            if (head.Length < 54 || head.Offset + 54 > data.Length) return Unusable;
            if (maxp.Length < 6 || maxp.Offset + 6 > data.Length) return Unusable;

            int unitsPerEm = ReadU16(data, head.Offset + 18);
            if (unitsPerEm <= 0) return Unusable;
            int indexToLocFormat = ReadS16(data, head.Offset + 50);
            int numGlyphs = ReadU16(data, maxp.Offset + 4);
            if (numGlyphs <= 0) return Unusable;

            var loca = TrueTypeSubsetBuilder.ReadLoca(data, dir.Get("loca"), indexToLocFormat, numGlyphs);
            if (loca == null) return Unusable;
            var glyf = dir.Get("glyf");
            if (glyf.Offset < 0 || glyf.Offset > data.Length) return Unusable;
            // A glyf length of zero is treated as extending to the end of the data; otherwise the
            // end is clamped to the buffer.
            int glyfEnd = glyf.Length > 0 ? Math.Min(data.Length, glyf.Offset + glyf.Length) : data.Length;

            var ft = new FaceTables
            {
                Usable = true,
                UnitsPerEm = unitsPerEm,
                NumGlyphs = numGlyphs,
                Loca = loca,
                GlyfOffset = glyf.Offset,
                GlyfEnd = glyfEnd
            };

            if (dir.Has("hmtx") && dir.Has("hhea"))
            {
                var hhea = dir.Get("hhea");
                var hmtx = dir.Get("hmtx");
                if (hhea.Length >= 36 && hhea.Offset + 36 <= data.Length
                    && hmtx.Offset >= 0 && hmtx.Offset < data.Length)
                {
                    // numberOfHMetrics is at offset 34 of hhea. Without hhea or hmtx, advances
                    // read as 0 while outlines remain available.
                    ft.NumberOfHMetrics = ReadU16(data, hhea.Offset + 34);
                    ft.HmtxOffset = hmtx.Offset;
                    ft.HmtxEnd = hmtx.Length > 0 ? Math.Min(data.Length, hmtx.Offset + hmtx.Length) : data.Length;
                }
            }
            return ft;
        }

        private static int ReadAdvance(byte[] data, FaceTables face, int gid)
        {
            if (face.HmtxOffset < 0 || face.NumberOfHMetrics <= 0) return 0;
            // Glyphs past numberOfHMetrics share the last advance. With 3 metrics, gid 10 reads
            // entry 2 at HmtxOffset + 8.
            int idx = Math.Min(gid, face.NumberOfHMetrics - 1);
            int o = face.HmtxOffset + idx * 4;
            if (o < 0 || o + 2 > face.HmtxEnd) return 0;
            return ReadU16(data, o);
        }

        // ───────────────────────────── glyph parsing ─────────────────────────────

        /// <summary>
        /// Parses one glyph: simple glyph → contours, composite glyph → component contours
        /// (recursive with depth guard). Always returns an outline (possibly empty) when
        /// the glyph record itself is readable — "not metric-capable" is governed by the
        /// font-level <see cref="FaceTables.Usable"/> flag, not by an empty glyph.
        /// </summary>
        private static GlyphOutline BuildOutline(byte[] data, FaceTables face, int gid, int depth)
        {
            // A depth limit stops composite cycles longer than a direct self-reference.
            if (depth > MaxCompositeDepth) return null;
            // loca holds numGlyphs + 1 offsets; glyph gid spans entries gid to gid + 1.
            if (gid < 0 || gid + 1 >= face.Loca.Length) return null;

            var g = new GlyphOutline { GlyphId = gid, AdvanceWidth = ReadAdvance(data, face, gid) };

            int start = face.Loca[gid], end = face.Loca[gid + 1];
            if (start < 0 || end < start) return null;
            if (end == start) return g;                   // empty glyph (space, NUL)

            // absolute document offsets (GlyfEnd is clamped by ParseFace to the data)
            int lim = face.GlyfOffset + end;
            int off = face.GlyfOffset + start;
            // Every non-empty glyph needs its 10-byte header (contour count and bbox) inside its
            // own range.
            if (lim > face.GlyfEnd || off + 10 > lim) return null;

            int numContours = ReadS16(data, off);
            // The bounding box is stored as xMin, yMin, xMax, yMax in font units.
            g.BBox = new[] { ReadS16(data, off + 2), ReadS16(data, off + 4), ReadS16(data, off + 6), ReadS16(data, off + 8) };

            bool ok = numContours >= 0
                ? ParseSimpleGlyph(data, off, lim, numContours, g)
                : ParseCompositeGlyph(data, face, off, lim, gid, depth, g);
            if (!ok) return null;

            // recompute the bounding box from the points when the font header box was
            // degenerate for a non-empty glyph
            if (g.Contours.Count > 0 && (g.BBox[0] == 0 && g.BBox[1] == 0 && g.BBox[2] == 0 && g.BBox[3] == 0))
                ComputeBBoxFromPoints(g);
            return g;
        }

        /// <summary>One simple glyph: contour ends, flag array (with repeat), x/y deltas.</summary>
        private static bool ParseSimpleGlyph(byte[] data, int off, int lim, int numberOfContours, GlyphOutline g)
        {
            int o = off + 10;
            if (numberOfContours == 0) return true;

            // The contour end indices and the 16-bit instruction length must both fit before
            // reading.
            if (o + numberOfContours * 2 + 2 > lim) return false;
            var endPts = new int[numberOfContours];
            int last = -1;
            for (int c = 0; c < numberOfContours; c++)
            {
                endPts[c] = ReadU16(data, o + c * 2);
                if (endPts[c] < last) return false;      // non-monotonic → corrupt
                last = endPts[c];
            }
            o += numberOfContours * 2;

            // The point count follows from the last contour end, because end indices are
            // non-decreasing.
            int numPoints = endPts[numberOfContours - 1] + 1;
            if (numPoints <= 0 || numPoints > MaxPointsPerGlyph) return false;

            int insLen = ReadU16(data, o);                 // hinting instructions skipped
            o += 2 + insLen;
            if (o > lim) return false;

            // flags (with repeat counts)
            var flags = new byte[numPoints];
            int p = 0;
            while (p < numPoints)
            {
                if (o >= lim) return false;
                byte f = data[o++];
                flags[p++] = f;
                if ((f & REPEAT_FLAG) != 0)
                {
                    if (o >= lim) return false;
                    // The repeat count adds that many copies of the flag; copies beyond numPoints
                    // are ignored.
                    int rep = data[o++];
                    while (rep-- > 0 && p < numPoints) flags[p++] = f;
                }
            }

            // x deltas
            var xs = new int[numPoints];
            int x = 0;
            for (int i = 0; i < numPoints; i++)
            {
                byte f = flags[i];
                if ((f & X_SHORT) != 0)
                {
                    if (o >= lim) return false;
                    int dx = data[o++];
                    // A short delta is an unsigned byte whose sign comes from the same-or-positive
                    // bit. Without the short bit, that bit set means a delta of 0 and reads no
                    // bytes.
                    x += (f & X_SAME_OR_POSITIVE) != 0 ? dx : -dx;
                }
                else if ((f & X_SAME_OR_POSITIVE) == 0)
                {
                    if (o + 2 > lim) return false;
                    x += ReadS16(data, o);
                    o += 2;
                }
                xs[i] = x;
            }

            // y deltas
            var ys = new int[numPoints];
            int y = 0;
            for (int i = 0; i < numPoints; i++)
            {
                byte f = flags[i];
                if ((f & Y_SHORT) != 0)
                {
                    if (o >= lim) return false;
                    int dy = data[o++];
                    y += (f & Y_SAME_OR_POSITIVE) != 0 ? dy : -dy;
                }
                else if ((f & Y_SAME_OR_POSITIVE) == 0)
                {
                    if (o + 2 > lim) return false;
                    y += ReadS16(data, o);
                    o += 2;
                }
                ys[i] = y;
            }

            // split into contours by endpoints
            int start = 0;
            for (int c = 0; c < numberOfContours; c++)
            {
                int endPt = endPts[c];
                if (endPt >= numPoints) return false;
                // Equal consecutive end indices describe an empty contour, which is skipped.
                if (endPt < start) { start = endPt + 1; continue; }
                var contour = new QuadContour();
                for (int i = start; i <= endPt; i++)
                    contour.Points.Add((xs[i], ys[i], (flags[i] & ON_CURVE) != 0));
                g.Contours.Add(contour);
                start = endPt + 1;
            }
            return true;
        }

        /// <summary>
        /// Composite glyph: a component references another glyph by GID, a 2×2 transform
        /// and an XY offset (ARGS_ARE_XY bit); the referenced glyph's contours are
        /// transformed and appended. Nesting depth is guarded by
        /// <see cref="MaxCompositeDepth"/>; self-referencing components and point-index
        /// anchored components are skipped.
        /// </summary>
        private static bool ParseCompositeGlyph(byte[] data, FaceTables face, int off, int lim, int selfGid, int depth, GlyphOutline g)
        {
            g.IsComposite = true;
            int o = off + 10;
            // Components are read until MORE_COMPONENTS is clear. Truncated data ends the loop
            // with the contours gathered so far and still counts as success.
            while (o + 4 <= lim)
            {
                int flags = ReadU16(data, o);
                int glyphIndex = ReadU16(data, o + 2);
                o += 4;

                double dx = 0, dy = 0;
                bool xyArgs = (flags & ARGS_ARE_XY_VALUES) != 0;
                if ((flags & ARG_1_AND_2_ARE_WORDS) != 0)
                {
                    if (o + 4 > lim) break;
                    int a1 = ReadS16(data, o), a2 = ReadS16(data, o + 2);
                    o += 4;
                    if (xyArgs) { dx = a1; dy = a2; }
                }
                else
                {
                    if (o + 2 > lim) break;
                    // Byte arguments are signed.
                    int a1 = (sbyte)data[o], a2 = (sbyte)data[o + 1];
                    o += 2;
                    if (xyArgs) { dx = a1; dy = a2; }
                }

                // 2×2 transform: default identity; SCALE / X_AND_Y_SCALE / TWO_BY_TWO
                double m00 = 1, m01 = 0, m10 = 0, m11 = 1;
                if ((flags & WE_HAVE_A_SCALE) != 0)
                {
                    if (o + 2 > lim) break;
                    m00 = m11 = F2Dot14(data, o);
                    o += 2;
                }
                else if ((flags & WE_HAVE_AN_X_AND_Y_SCALE) != 0)
                {
                    if (o + 4 > lim) break;
                    m00 = F2Dot14(data, o);
                    m11 = F2Dot14(data, o + 2);
                    o += 4;
                }
                else if ((flags & WE_HAVE_A_TWO_BY_TWO) != 0)
                {
                    if (o + 8 > lim) break;
                    m00 = F2Dot14(data, o);
                    m01 = F2Dot14(data, o + 2);
                    m10 = F2Dot14(data, o + 4);
                    m11 = F2Dot14(data, o + 6);
                    o += 8;
                }

                // when the scaled-component-offset bit is set without the unscaled one,
                // the translation is pre-multiplied by the transform (otherwise the
                // translation is applied untransformed).
                if ((flags & SCALED_COMPONENT_OFFSET) != 0 && (flags & UNSCALED_COMPONENT_OFFSET) == 0)
                {
                    // Offsets are pre-multiplied by the component transform only when the scaled
                    // bit is set and the unscaled bit is not.
                    double tx = m00 * dx + m10 * dy;
                    double ty = m01 * dx + m11 * dy;
                    dx = tx; dy = ty;
                }

                // append component contours (guard: component glyph id in range, no self-ref)
                if (xyArgs && glyphIndex != selfGid && glyphIndex >= 0 && glyphIndex < face.NumGlyphs)
                {
                    var comp = BuildOutline(data, face, glyphIndex, depth + 1);
                    // A component that fails to parse is left out; the composite still succeeds.
                    if (comp != null)
                    {
                        foreach (var contour in comp.Contours)
                        {
                            var t = new QuadContour();
                            foreach (var pt in contour.Points)
                                t.Points.Add((m00 * pt.X + m10 * pt.Y + dx, m01 * pt.X + m11 * pt.Y + dy, pt.On));
                            g.Contours.Add(t);
                        }
                    }
                }

                if ((flags & MORE_COMPONENTS) == 0) break;
            }
            return true;
        }

        private static void ComputeBBoxFromPoints(GlyphOutline g)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            bool any = false;
            foreach (var c in g.Contours)
                foreach (var pt in c.Points)
                {
                    any = true;
                    if (pt.X < minX) minX = pt.X;
                    if (pt.Y < minY) minY = pt.Y;
                    if (pt.X > maxX) maxX = pt.X;
                    if (pt.Y > maxY) maxY = pt.Y;
                }
            if (!any) return;
            // Floor and ceiling widen the box outward so fractional composite points stay inside
            // it.
            g.BBox = new[] { (int)Math.Floor(minX), (int)Math.Floor(minY), (int)Math.Ceiling(maxX), (int)Math.Ceiling(maxY) };
        }

        // big-endian 2.14 fixed-point scale factor
        private static double F2Dot14(byte[] d, int o) => ReadS16(d, o) / 16384.0;

        /// <summary>
        /// sfnt data is big-endian.
        /// </summary>
        private static int ReadU16(byte[] d, int o) => (d[o] << 8) | d[o + 1];
        private static int ReadS16(byte[] d, int o) => (short)((d[o] << 8) | d[o + 1]);
    }
}
