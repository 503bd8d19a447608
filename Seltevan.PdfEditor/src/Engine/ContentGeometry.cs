/*
 * Walks a PDF page's content stream operator by operator and turns what it draws into ContentItem
 * records whose bounds are in page space. Extract resolves the page's resources and media box,
 * builds a Ctx holding the output list and recursion guards, and hands the decoded stream to Walk.
 * Walk keeps a graphics-state struct, a q/Q stack, the path being built and the text matrices.
 * Paths are transformed and flattened as they are built, then emitted when painted, either as one
 * item or as groups of nested contours; text, images, shadings and Form XObjects are handled as
 * well, with forms walked recursively. Colour operators are reduced to RGB triples along the way,
 * and a per-document index marks forms used by more than one page.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Seltevan.PdfEditor.Engine
{
    // ============================================================================
    // PERFORMANCE CORE — the visibility / hidden-content pipeline.
    // Priorities, in order:
    //   1. Throughput: no LINQ, no per-point allocations, bounding boxes are
    //      accumulated in page space as points are added.
    //   2. Stability: a thrown stream-parse error must never kill the render —
    //      we catch and return whatever geometry we have managed to extract.
    //   3. Recursion safety: active-form set for Form XObjects + depth cap.
    // ============================================================================

    /// <summary>
    /// Standalone content-stream geometry extractor. Walks a page content stream
    /// (via ContentStreamParser) and produces <see cref="ContentItem"/>
    /// records with page-space bounds — text, paths, images, shadings — recursing
    /// into Form XObjects.
    /// </summary>
    internal static class ContentGeometry
    {
        /// <summary>
        /// Unit square of image space; mapping it through the CTM gives an image's page-space
        /// bounds, because image XObjects and inline images are drawn into the unit square of user
        /// space.
        /// </summary>
        private static readonly double[] UnitSquare = new[] { 0.0, 0.0, 1.0, 1.0 };
        /// <summary>
        /// Em fractions used for every text item's vertical extent instead of the font's own ascent
        /// and descent; with a 12-point font the box runs 9 above and 3 below the baseline.
        /// </summary>
        private const double DefaultAscentEm = 0.75;
        private const double DefaultDescentEm = 0.25;
        /// <summary>
        /// Width, in thousandths of an em, charged per glyph code when neither the font nor a
        /// Standard-14 table supplies widths.
        /// </summary>
        private const int FallbackGlyphWidth = 500;
        /// <summary>
        /// Upper bound on the chords one cubic is split into; it also seeds the capacity of the
        /// flat point list in Walk.
        /// </summary>
        private const int MaxFlattenSegments = 64;

        /// Maximum number of subpaths in one path for which the O(n²)
        /// nested-contour grouping runs. Beyond this cap every subpath becomes
        /// its own group.
        private const int MaxSubpathsForNesting = 4000;

        /// <summary>
        /// Extracts positioned content items for one page. The walk is bounded by
        /// <see cref="ContentGeometryOptions.MaxItems"/> and Form-XObject depth.
        /// </summary>
        public static List<ContentItem> Extract(
            PdfDocument doc, PdfPage page, ContentGeometryOptions opts = null)
        {
            // Items are collected into this list by reference through Ctx, so whatever was added
            // before a failure is still returned.
            var items = new List<ContentItem>();
            // A null document or page yields an empty list rather than an exception; missing
            // options fall back to defaults.
            if (doc == null || page == null) return items;
            if (opts == null) opts = new ContentGeometryOptions();

            byte[] content;
            // A failure reading or decoding the page content means there is nothing to walk, so
            // the empty list is returned.
            try { content = doc.GetPageContentStreamData(page); }
            catch { return items; }
            if (content == null || content.Length == 0) return items;

            // Resources on the page itself win; the inherited value from the page tree is used
            // only when they are absent or not a dictionary. A null result is allowed, and every
            // resource lookup in Walk checks for it.
            PdfDict resources = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict;
            if (resources == null)
                resources = doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;

            // Ctx is the state shared by all recursion levels: the output list, the options, the
            // page box used for shadings with no bounds, and the set of forms currently being
            // walked. The shared-form index is built only when the option asks for it, and it is
            // cached per document.
            var ctx = new Ctx
            {
                Doc = doc,
                Page = page,
                Opts = opts,
                Items = items,
                PageBox = GetPageBox(doc, page),
                SharedForms = opts.DetectSharedForms ? SharedFormIndex.For(doc) : null
            };

            // The stream object number is recorded only when /Contents is a single indirect
            // reference to a stream; a direct stream or an array of streams leaves -1, because the
            // concatenated data then has no single owning object.
            int contentsObjNum = -1;
            PdfRef contentsRef = page.PageDict.Get("Contents") as PdfRef;
            if (contentsRef != null && doc.ResolveObject(contentsRef) is PdfStream)
                contentsObjNum = contentsRef.ObjNum;

            // Walk starts from the initial graphics state with an empty form path and depth 0;
            // GState is a struct, so nothing Walk does to its copy is seen here.
            GState gs = GState.Initial();
            try { Walk(ctx, content, resources, contentsObjNum, ContentItem.EmptyFormPath, gs, 0); }
            catch { /* swallow — one bad stream degrades, never crashes the render */ }
            return items;
        }

        /// <summary>Flattens a cubic Bezier (control points in page space) into <paramref name="into"/>, appending (x,y) pairs and NOT the first point.</summary>
        public static void FlattenCubic(
            double[] p0, double[] p1, double[] p2, double[] p3, double tol, List<double[]> into)
        {
            if (into == null) return;
            // Uses the same tolerance-driven segment count as Walk and appends n points at t =
            // 1/n, 2/n, ..., 1. It skips t = 0 because the caller already holds p0. For
            // (0,0),(0,10),(10,10),(10,0) at tolerance 0.1 this appends 11 points.
            int n = SegmentCount(p0[0], p0[1], p1[0], p1[1], p2[0], p2[1], p3[0], p3[1], tol);
            for (int i = 1; i <= n; i++)
            {
                double t = (double)i / n;
                double x, y;
                CubicAt(p0[0], p0[1], p1[0], p1[1], p2[0], p2[1], p3[0], p3[1], t, out x, out y);
                into.Add(new[] { x, y });
            }
        }

        /// <summary>Intersects two [minX,minY,maxX,maxY] rects. A null rect is "unbounded".</summary>
        public static double[] IntersectRect(double[] a, double[] b)
        {
            // A null side means no limit, so the other rect is returned as is (the same array, not
            // a copy); two nulls give null.
            if (a == null) return b;
            if (b == null) return a;
            double x0 = Math.Max(a[0], b[0]);
            double y0 = Math.Max(a[1], b[1]);
            double x1 = Math.Min(a[2], b[2]);
            double y1 = Math.Min(a[3], b[3]);
            // Disjoint rects collapse to a zero-area rect instead of an inverted one. [0,0,10,10]
            // with [20,0,30,10] gives x0 = 20 and x1 = 10 raised to 20, so the result is
            // [20,0,20,10] and callers never see max below min.
            if (x1 < x0) x1 = x0;
            if (y1 < y0) y1 = y0;
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>
        /// Inclusive overlap test on [minX,minY,maxX,maxY] rects: rects that share only an edge or
        /// a corner count as intersecting.
        /// </summary>
        public static bool RectsIntersect(double[] a, double[] b)
        {
            return a[0] <= b[2] && b[0] <= a[2] && a[1] <= b[3] && b[1] <= a[3];
        }

        /// <summary>The page's (inherited) MediaBox as a normalized rect; US Letter when missing or empty.</summary>
        public static double[] GetPageBox(PdfDocument doc, PdfPage page)
        {
            // MediaBox is looked up through page-tree inheritance; entries may be indirect, so
            // each one is resolved before reading, and non-numbers read as 0.
            PdfArray box = doc.GetInheritedAttribute(page.PageDict, "MediaBox") as PdfArray;
            if (box != null && box.Count >= 4)
            {
                double x0 = Num(doc.ResolveIfRef(box[0]));
                double y0 = Num(doc.ResolveIfRef(box[1]));
                double x1 = Num(doc.ResolveIfRef(box[2]));
                double y1 = Num(doc.ResolveIfRef(box[3]));
                // Corners may come in either order, so [612 792 0 0] normalizes to [0,0,612,792].
                // A box that is still zero-width or zero-height after this falls through to the
                // default.
                if (x1 < x0) { double t = x0; x0 = x1; x1 = t; }
                if (y1 < y0) { double t = y0; y0 = y1; y1 = t; }
                if (x1 > x0 && y1 > y0) return new[] { x0, y0, x1, y1 };
            }
            // 612 x 792 points, the size of US Letter, used when no usable MediaBox exists.
            return new[] { 0.0, 0.0, 612.0, 792.0 };
        }

        // =====================================================================
        // INTERPRETER
        // =====================================================================

        private sealed class Ctx
        {
            public PdfDocument Doc;
            public PdfPage Page;
            public ContentGeometryOptions Opts;
            public List<ContentItem> Items;
            public double[] PageBox;
            /// <summary>
            /// Maps a form object number to "used by more than one page"; it is null when
            /// shared-form detection is off, which makes IsFormPathShared report false.
            /// </summary>
            public Dictionary<int, bool> SharedForms;
            /// <summary>
            /// Object numbers of the Form XObjects on the current recursion chain. Do skips a form
            /// already in the set, so a form that draws itself, directly or through others, is not
            /// re-entered. Forms without an object number are not tracked here and rely on the
            /// depth cap.
            /// </summary>
            public readonly HashSet<int> ActiveForms = new HashSet<int>();
        }

        /// <summary>
        /// Graphics and text state carried through the walk. As a struct it is copied by q, by the
        /// call into Walk and into each form's child state, so changes inside a q/Q pair or a form
        /// never leak outward. Copies share the arrays it holds, but this file only replaces those
        /// arrays and never writes into them, which keeps the copies independent.
        /// </summary>
        private struct GState
        {
            public Matrix3x2 Ctm;
            public double[] FillRgb;
            public double[] StrokeRgb;
            public ColorSpaceInfo FillCs;
            public ColorSpaceInfo StrokeCs;
            public double LineWidth;
            /// <summary>
            /// Page-space bounding box of the current clip; null means unclipped. It is only ever
            /// narrowed, by IntersectRect or by the all-zero rect for an empty clip path, and Q can
            /// restore an earlier value.
            /// </summary>
            public double[] ClipBounds;
            public double CharSpacing;
            public double WordSpacing;
            public double HorizScale;
            public double Leading;
            public double Rise;
            /// <summary>
            /// Tr text render mode, copied onto text items.
            /// </summary>
            public int RenderMode;
            public string FontName;
            /// <summary>
            /// Decoded font for the current Tf name. It is null when text is excluded, when the
            /// name is unknown or when font loading failed; widths and decoding then use fallbacks.
            /// </summary>
            public FontInfo Font;
            public double FontSize;

            /// <summary>
            /// Fields not set here start at the default zero or null: no clip, no colour space, no
            /// font, and zero size and spacing.
            /// </summary>
            public static GState Initial()
            {
                return new GState
                {
                    Ctm = Matrix3x2.Identity,
                    FillRgb = new double[3],   // device gray 0 → black under PDF initial state
                    StrokeRgb = new double[3],
                    LineWidth = 1.0,
                    HorizScale = 1.0            // minimal, not the zero-value
                };
            }
        }

        /// <summary>
        /// Interprets one content stream, either the page's or a form's, and appends its items to
        /// ctx.Items. gs arrives by value as the state at the point of invocation. formPath lists
        /// the object numbers of the forms entered to reach this stream, and depth counts them
        /// against MaxFormDepth. Each call has its own q/Q stack, path buffers, text matrices and
        /// lazily loaded fonts, so nothing but ctx and its items crosses a recursion boundary.
        /// </summary>
        private static void Walk(
            Ctx ctx, byte[] content, PdfDict resources, int streamObjNum, int[] formPath, GState gs, int depth)
        {
            // Tokenization is delegated to ContentStreamParser, which returns the
            // flat (operands, operator) list the walker iterates.
            List<ContentOperator> ops;
            // A parse failure skips this stream only; items already emitted by enclosing streams
            // stay.
            try { ops = ContentStreamParser.Parse(content); }
            catch { return; }
            if (ops.Count == 0) return;

            ContentGeometryOptions opts = ctx.Opts;
            // Computed once per stream, because every item from this stream carries the same form
            // path.
            bool formShared = IsFormPathShared(ctx, formPath);

            // Lazily-resolved resource tables — fonts are only needed when a text
            // operator actually renders, so path-only pages never pay for them.
            Dictionary<string, FontInfo> fonts = null;
            Dictionary<string, string> baseFonts = null;

            // Stack of saved states for q/Q. A Q with nothing saved is ignored, and states left on
            // the stack at the end are discarded, so unbalanced streams do not throw.
            var stack = new Stack<GState>();
            // ── Per-path state ───────────────────────────────────────────────
            // The path under construction is held in PAGE space. `pts` is a flat
            // stream of x,y pairs and `subStart[i]`/`subClosed[i]` index each subpath's
            // points within it, so the grouping algorithm can work per subpath
            // rather than over one merged path.
            var pts = new List<double>(MaxFlattenSegments);
            // Index, counted in points rather than doubles, where each subpath begins in pts; a
            // subpath runs to the next entry or to the end of pts.
            var subStart = new List<int>(8);
            var subClosed = new List<bool>(8);
            double px = 0, py = 0;                      // current point (user space)
            double spx = 0, spy = 0;                    // subpath start point (user space)
            bool hasCurrent = false;
            // Operator index of the first construction operator of the current path, or -1 when no
            // path is open; together with the painting operator's index it gives the item's
            // OpStart..OpEnd range.
            int pathOpStart = -1;
            double mnX = 0, mnY = 0, mxX = 0, mxY = 0;  // bounds over the whole path
            bool pathValid = false;                     // path has at least one point
            // Set by W or W*; the clip takes effect at the next painting operator (n included),
            // which then narrows ClipBounds and resets the flag.
            bool clipPending = false;
            bool clipEvenOdd = false;

            // Text matrix and text line matrix.
            Matrix3x2 tm = Matrix3x2.Identity;
            Matrix3x2 tlm = Matrix3x2.Identity;

            // Operators are processed in stream order; opIdx is the index recorded in items, so
            // callers can map an item back to the operators that produced it.
            for (int opIdx = 0; opIdx < ops.Count; opIdx++)
            {
                // Nested forms share ctx.Items, so once the cap is reached every level of the walk
                // stops at its next operator. The check runs before each operator, so one operator
                // that emits several items can finish past the cap.
                if (ctx.Items.Count >= opts.MaxItems) return;

                var tok = ops[opIdx];
                var operands = tok.Operands;
                string op = tok.Operator;
                if (op.Length == 0) continue;

                switch (op)
                {
                    // ── Graphics state ──
                    case "q":
                        // Saves a copy of the whole struct, so Q restores the clip, colours, CTM
                        // and text state together.
                        stack.Push(gs);
                        break;
                    case "Q":
                        if (stack.Count > 0) gs = stack.Pop();
                        break;
                    case "cm":
                        if (operands.Count >= 6)
                        {
                            // Operands are read from the end of the list throughout this switch,
                            // so stray leading operands are ignored; here the last six give a b c
                            // d e f.
                            int i = operands.Count - 6;
                            Matrix3x2 m = Matrix3x2.FromOperands(operands, i);
                            // The operand matrix is concatenated with the current CTM, operand
                            // first, so later coordinates go through the new transform and then
                            // the old one.
                            gs.Ctm = m.Concat(gs.Ctm);
                        }
                        break;
                    case "w":
                        // Line width is kept in user space; it is scaled by the CTM's ScaleFactor
                        // only when it is written to items or used for stroke padding.
                        if (operands.Count >= 1) gs.LineWidth = Num(operands[operands.Count - 1]);
                        break;
                    case "gs":
                    {
                        // ExtGState params we care about: LW.
                        PdfName gname = operands.Count >= 1 ? operands[operands.Count - 1] as PdfName : null;
                        // Only /LW is read from the named ExtGState. A missing name, resources
                        // entry or dictionary leaves the state unchanged, and a non-numeric LW is
                        // ignored.
                        if (gname == null || resources == null) break;
                        PdfDict ext = ctx.Doc.ResolveIfRef(resources.Get("ExtGState")) as PdfDict;
                        PdfDict p = ext == null ? null : ctx.Doc.ResolveIfRef(ext.Get(gname.Value)) as PdfDict;
                        if (p == null) break;
                        PdfObj lw = ctx.Doc.ResolveIfRef(p.Get("LW"));
                        if (lw is PdfInt || lw is PdfReal) gs.LineWidth = Num(lw);
                        break;
                    }

                    // ── Colour — device, ICC, Indexed, Pattern ──
                    case "g":
                        // Device colour operators set both the space and the colour, so a later
                        // sc/scn reads its operands in the matching family.
                        gs.FillCs = ColorSpaceInfo.DeviceGray;
                        gs.FillRgb = GrayToRgb(operands);
                        break;
                    case "G":
                        gs.StrokeCs = ColorSpaceInfo.DeviceGray;
                        gs.StrokeRgb = GrayToRgb(operands);
                        break;
                    case "rg":
                        gs.FillCs = ColorSpaceInfo.DeviceRgb;
                        gs.FillRgb = RgbFromOperands(operands);
                        break;
                    case "RG":
                        gs.StrokeCs = ColorSpaceInfo.DeviceRgb;
                        gs.StrokeRgb = RgbFromOperands(operands);
                        break;
                    case "k":
                        gs.FillCs = ColorSpaceInfo.DeviceCmyk;
                        gs.FillRgb = CmykFromOperands(operands);
                        break;
                    case "K":
                        gs.StrokeCs = ColorSpaceInfo.DeviceCmyk;
                        gs.StrokeRgb = CmykFromOperands(operands);
                        break;
                    case "cs":
                        // PDF initial colour is BLACK, not "unknown", so the colour
                        // MUST follow the colour space.
                        gs.FillCs = ResolveColorSpaceOperand(ctx, resources, operands);
                        // An unresolved space gives null and still resets the colour to black; a
                        // Pattern space gives a null colour.
                        gs.FillRgb = InitialColorFor(gs.FillCs);
                        break;
                    case "CS":
                        gs.StrokeCs = ResolveColorSpaceOperand(ctx, resources, operands);
                        gs.StrokeRgb = InitialColorFor(gs.StrokeCs);
                        break;
                    case "sc":
                    case "scn":
                        // Conversion depends on the space set by cs. Any exception keeps the
                        // previous colour, and an indeterminate result, such as a pattern or an
                        // unknown space, sets the colour to null.
                        gs.FillRgb = SafeComponentsToRgb(gs.FillCs, operands, gs.FillRgb);
                        break;
                    case "SC":
                    case "SCN":
                        gs.StrokeRgb = SafeComponentsToRgb(gs.StrokeCs, operands, gs.StrokeRgb);
                        break;

                    // ── Path construction ──
                    // Coordinates are transformed through the CTM AT CONSTRUCTION
                    // into PAGE space, and the x,y are recorded per subpath so
                    // nested contours can be grouped.
                    case "m":
                        // Each m opens a new subpath even when the previous one has only its start
                        // point, so "m m" leaves a one-point subpath behind.
                        if (operands.Count < 2) break;
                        {
                            int n = operands.Count - 2;
                            px = Num(operands[n]);
                            py = Num(operands[n + 1]);
                            spx = px; spy = py;
                            // Only the first construction operator sets pathOpStart; later ones
                            // extend the same path.
                            if (pathOpStart < 0) pathOpStart = opIdx;
                            StartSubpath(pts, subStart, subClosed);
                            // The point is stored in page space and folded into the running
                            // bounds. px/py stay in user space because v and the curve start are
                            // computed from them before transforming.
                            AddTransformed(ref gs, pts, px, py, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                            hasCurrent = true;
                        }
                        break;
                    case "l":
                        // A lineto with no current point is dropped.
                        if (operands.Count < 2 || !hasCurrent) break;
                        {
                            int n = operands.Count - 2;
                            px = Num(operands[n]);
                            py = Num(operands[n + 1]);
                            if (pathOpStart < 0) pathOpStart = opIdx;
                            AddTransformed(ref gs, pts, px, py, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                        }
                        break;
                    case "c":
                    case "v":
                    case "y":
                        // Curves also need a current point; px,py is the curve's start in user
                        // space.
                        if (!hasCurrent) break;
                    {
                        double x2, y2, x3, y3, x4, y4;
                        if (op == "c")
                        {
                            if (operands.Count < 6) break;
                            int n = operands.Count - 6;
                            x2 = Num(operands[n]); y2 = Num(operands[n + 1]);
                            x3 = Num(operands[n + 2]); y3 = Num(operands[n + 3]);
                            x4 = Num(operands[n + 4]); y4 = Num(operands[n + 5]);
                        }
                        else if (op == "v")
                        {
                            if (operands.Count < 4) break;
                            int n = operands.Count - 4;
                            // v repeats the current point as the first control point.
                            x2 = px; y2 = py;
                            x3 = Num(operands[n]); y3 = Num(operands[n + 1]);
                            x4 = Num(operands[n + 2]); y4 = Num(operands[n + 3]);
                        }
                        else
                        {
                            if (operands.Count < 4) break;
                            int n = operands.Count - 4;
                            x2 = Num(operands[n]); y2 = Num(operands[n + 1]);
                            x4 = Num(operands[n + 2]); y4 = Num(operands[n + 3]);
                            x3 = x4; y3 = y4; // 'y' is cubic with c2 == the final point
                        }
                        if (pathOpStart < 0) pathOpStart = opIdx;

                        // Flatten in PAGE space so the bounds match the contour
                        // exactly. One flatten drives both the bounds update and
                        // the contour.
                        double lpx, lpy, qx, qy, rx, ry, ex, ey;
                        // All four control points go through the CTM first. An affine map carries
                        // a cubic onto the cubic of the mapped control points, so flattening in
                        // page space traces the same curve and keeps the tolerance in page units.
                        gs.Ctm.Apply(px, py, out lpx, out lpy);
                        gs.Ctm.Apply(x2, y2, out qx, out qy);
                        gs.Ctm.Apply(x3, y3, out rx, out ry);
                        gs.Ctm.Apply(x4, y4, out ex, out ey);
                        // The segment count comes from the page-space control points, so the same
                        // curve under a 4x CTM gets more chords than at 1x.
                        int nSeg = SegmentCount(lpx, lpy, qx, qy, rx, ry, ex, ey, opts.FlattenTolerance);
                        // Starting at i = 1 skips t = 0, the current point that is already stored
                        // in pts.
                        for (int i = 1; i <= nSeg; i++)
                        {
                            double t = (double)i / nSeg;
                            double ox, oy;
                            CubicAt(lpx, lpy, qx, qy, rx, ry, ex, ey, t, out ox, out oy);
                            AddPagePoint(pts, ox, oy, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                        }
                        // The current point becomes the curve's end, in user space, ready for the
                        // next construction operator.
                        px = x4;
                        py = y4;
                    }
                        break;
                    case "h":
                        // Close the current subpath; the current point returns to
                        // the subpath's start so a following l/c chains off it.
                        if (subClosed.Count == 0) break;
                        // Only the flag changes and no closing point is appended, so the contour's
                        // last stored point is not a copy of its first; closure is read from
                        // ContoursClosed.
                        subClosed[subClosed.Count - 1] = true;
                        px = spx;
                        py = spy;
                        break;
                    case "re":
                        if (operands.Count < 4) break;
                    {
                        int n = operands.Count - 4;
                        double rx = Num(operands[n]);
                        double ry = Num(operands[n + 1]);
                        double rw = Num(operands[n + 2]);
                        double rh = Num(operands[n + 3]);
                        if (pathOpStart < 0) pathOpStart = opIdx;
                        // A rect is its own self-contained closed subpath.
                        StartSubpath(pts, subStart, subClosed);
                        // The four corners go in the order (x,y), (x+w,y), (x+w,y+h), (x,y+h), and
                        // a negative width or height reverses the winding. Each corner goes
                        // through the CTM, so a rotated rect gets a rotated contour, and its
                        // bounds are those of the four transformed corners.
                        AddTransformed(ref gs, pts, rx, ry, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                        AddTransformed(ref gs, pts, rx + rw, ry, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                        AddTransformed(ref gs, pts, rx + rw, ry + rh, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                        AddTransformed(ref gs, pts, rx, ry + rh, ref mnX, ref mnY, ref mxX, ref mxY, ref pathValid);
                        // The rect is marked closed right away, so it contributes a closed contour
                        // without needing h.
                        if (subClosed.Count > 0) subClosed[subClosed.Count - 1] = true;
                        // After re the current point reverts to the rect's start point, so a
                        // following l/c chains off (rx, ry), not wherever it ended.
                        px = rx;
                        py = ry;
                        spx = rx;
                        spy = ry;
                        hasCurrent = true;
                    }
                        break;
                    case "W":
                        // W and W* only arm the clip; the fill rule is kept for the case where the
                        // path ends with n.
                        clipPending = true;
                        clipEvenOdd = false;
                        break;
                    case "W*":
                        clipPending = true;
                        clipEvenOdd = true;
                        break;
                    case "f*": case "B*": case "b*": case "B": case "F":
                    case "S": case "b": case "f": case "n": case "s":
                        // s/b close the path first.
                        if (op == "s" || op == "b" || op == "b*")
                        {
                            // s, b and b* close the last subpath before painting; S, f, B and the
                            // rest leave it as built.
                            if (subClosed.Count > 0) subClosed[subClosed.Count - 1] = true;
                        }
                        PathPaint paint;
                        bool evenOdd;
                        ClassifyPaint(op, out paint, out evenOdd);
                        // Per PDF, `W n` applies the pending clip with NO path-painting
                        // operator; the fill rule then comes from the clip operator.
                        if (paint == PathPaint.None && clipPending) evenOdd = clipEvenOdd;

                        // A painting operator with no points, such as a bare n, emits nothing but
                        // still runs the clip and reset steps below.
                        if (pathValid && pathOpStart >= 0)
                        {
                            // Curves are flattened at construction, so the bounds
                            // are the exact span of every emitted point; only
                            // stroked paths get padded by half the line width.
                            double strokePad = 0;
                            if (paint == PathPaint.Stroke || paint == PathPaint.FillStroke)
                            {
                                // Pads half the line width on each side, scaled to page space:
                                // LineWidth 2 under a CTM whose ScaleFactor is 1.5 pads the bounds
                                // by 1.5 on every side. A negative result is clamped to 0.
                                strokePad = 0.5 * gs.LineWidth * gs.Ctm.ScaleFactor;
                                if (strokePad < 0) strokePad = 0;
                            }

                            if (opts.IncludePaths)
                            {
                                // When subpaths are split and there are several,
                                // nested subpaths are grouped and each group becomes
                                // its own item; otherwise the whole path is one item.
                                bool subpathSplit = opts.SplitSubpaths && subStart.Count > 1;
                                // Point count, used by the grouping code as the end of the last
                                // subpath.
                                int totalPts = pts.Count >= 2 ? pts.Count / 2 : 0;
                                // Splitting needs both the option and at least two subpaths, so a
                                // single-subpath path is always emitted whole.
                                if (!subpathSplit)
                                {
                                    // The whole path becomes one item spanning every subpath,
                                    // bounded by the running bounds plus the stroke pad.
                                    // ClipBounds is the clip in force before this operator's own W
                                    // takes effect.
                                    var whole = new ContentItem
                                    {
                                        Kind = ContentItemKind.Path,
                                        PageNumber = ctx.Page.PageNumber,
                                        StreamObjNum = streamObjNum,
                                        FormPath = formPath,
                                        FormIsShared = formShared,
                                        OpStart = pathOpStart, OpEnd = opIdx,
                                        Bounds = new[] { mnX - strokePad, mnY - strokePad,
                                                          mxX + strokePad, mxY + strokePad },
                                        Paint = paint, IsClip = clipPending, EvenOdd = evenOdd,
                                        FillRgb = gs.FillRgb, StrokeRgb = gs.StrokeRgb,
                                        LineWidth = gs.LineWidth * gs.Ctm.ScaleFactor,
                                        Ctm = gs.Ctm, ClipBounds = gs.ClipBounds,
                                        SubpathIndex = 0, SubpathCount = 1
                                    };
                                    if (opts.IncludeContours)
                                        BuildContours(pts, subStart, subClosed, whole);
                                    ctx.Items.Add(whole);
                                }
                                else
                                {
                                    double[][] subBounds;
                                    // Each group is [outermost, inner...] in subpath indices, and
                                    // subBounds gives each subpath's own page-space box.
                                    var groups = GroupNestedSubpaths(
                                        pts, subStart, totalPts, out subBounds);
                                    for (int gi = 0; gi < groups.Count; gi++)
                                    {
                                        int[] localIdx = groups[gi];
                                        // A group's bounds are those of its outermost subpath,
                                        // which encloses the inner ones up to the 0.01 tolerance
                                        // used when grouping.
                                        double[] bb = subBounds[localIdx[0]];
                                        // All group items share OpStart/OpEnd, paint, colours and
                                        // clip; SubpathIndex, SubpathCount and SubpathIndices tell
                                        // them apart.
                                        var gitem = new ContentItem
                                        {
                                            Kind = ContentItemKind.Path,
                                            PageNumber = ctx.Page.PageNumber,
                                            StreamObjNum = streamObjNum,
                                            FormPath = formPath,
                                            FormIsShared = formShared,
                                            OpStart = pathOpStart, OpEnd = opIdx,
                                            Bounds = new[] { bb[0] - strokePad, bb[1] - strokePad,
                                                              bb[2] + strokePad, bb[3] + strokePad },
                                            Paint = paint, IsClip = clipPending,
                                            EvenOdd = evenOdd,
                                            FillRgb = gs.FillRgb, StrokeRgb = gs.StrokeRgb,
                                            LineWidth = gs.LineWidth * gs.Ctm.ScaleFactor,
                                            Ctm = gs.Ctm, ClipBounds = gs.ClipBounds,
                                            SubpathIndex = localIdx[0],
                                            SubpathCount = subStart.Count,
                                            SubpathIndices = localIdx
                                        };
                                        if (opts.IncludeContours)
                                            BuildGroupContours(pts, subStart, subClosed, localIdx, totalPts, gitem);
                                        ctx.Items.Add(gitem);
                                    }
                                }
                            }
                        }

                        // The clip is narrowed by the unpadded path bounds, which
                        // over-approximates the real region of a non-rectangular clip. A clip with
                        // no points clips everything and is recorded as a zero-area rect at the
                        // origin.
                        if (clipPending && pathValid && pathOpStart >= 0)
                            gs.ClipBounds = IntersectRect(gs.ClipBounds,
                                new[] { mnX, mnY, mxX, mxY });
                        else if (clipPending)
                            gs.ClipBounds = new double[] { 0, 0, 0, 0 };

                        // Every painting operator ends the path, so the buffers, the current point
                        // and the pending clip are reset for the next one.
                        pts.Clear();
                        subStart.Clear();
                        subClosed.Clear();
                        pathOpStart = -1;
                        pathValid = false;
                        hasCurrent = false;
                        clipPending = false;
                        clipEvenOdd = false;
                        break;

                    // ── Text — Standard-14 metrics, decoded strings, render mode ──
                    case "BT":
                        // Text matrices reset; text state persists across BT.
                        tm = Matrix3x2.Identity;
                        tlm = Matrix3x2.Identity;
                        break;
                    case "Tc":
                        // Tc, Tw, TL and Ts are stored in unscaled text-space units and used when
                        // measuring and placing text.
                        if (operands.Count >= 1) gs.CharSpacing = Num(operands[operands.Count - 1]);
                        break;
                    case "Tw":
                        if (operands.Count >= 1) gs.WordSpacing = Num(operands[operands.Count - 1]);
                        break;
                    case "Tz":
                        // Tz is a percentage, so 100 becomes 1.0.
                        if (operands.Count >= 1) gs.HorizScale = Num(operands[operands.Count - 1]) / 100.0;
                        break;
                    case "TL":
                        if (operands.Count >= 1) gs.Leading = Num(operands[operands.Count - 1]);
                        break;
                    case "Ts":
                        if (operands.Count >= 1) gs.Rise = Num(operands[operands.Count - 1]);
                        break;
                    case "Tr":
                        // The cast truncates fractional modes toward zero.
                        if (operands.Count >= 1) gs.RenderMode = (int)Num(operands[operands.Count - 1]);
                        break;
                    case "Tf":
                    {
                        if (operands.Count < 2) break;
                        PdfName fontName = operands[operands.Count - 2] as PdfName;
                        // The size is set even when the name operand is not a name, and the font
                        // is cleared first so a failed lookup does not keep the previous font.
                        gs.FontSize = Num(operands[operands.Count - 1]);
                        gs.FontName = fontName != null ? fontName.Value : null;
                        gs.Font = null;
                        // Fonts are loaded only when text is being extracted; with IncludeText
                        // off, gs.Font stays null.
                        if (fontName == null || !opts.IncludeText) break;
                        EnsureFonts(ctx, resources, ref fonts, ref baseFonts);
                        FontInfo fi;
                        if (fonts != null && fonts.TryGetValue(fontName.Value, out fi)) gs.Font = fi;
                        break;
                    }
                    case "Td":
                    {
                        if (operands.Count < 2) break;
                        int n = operands.Count - 2;
                        // Td moves the start of the line: the translation is combined with the
                        // line matrix and the text matrix is reset to it. From the identity, Td 0
                        // -14 puts the next string at y = -14 in text space.
                        Matrix3x2 m = Matrix3x2.Translation(Num(operands[n]), Num(operands[n + 1]));
                        tlm = m.Concat(tlm);
                        tm = tlm;
                        break;
                    }
                    case "TD":
                    {
                        if (operands.Count < 2) break;
                        int n = operands.Count - 2;
                        double tx = Num(operands[n]), ty = Num(operands[n + 1]);
                        // TD also sets leading to the negated vertical offset, so TD 0 -14 gives
                        // Leading 14 and a later T* moves down another 14.
                        gs.Leading = -ty;
                        Matrix3x2 m = Matrix3x2.Translation(tx, ty);
                        tlm = m.Concat(tlm);
                        tm = tlm;
                        break;
                    }
                    case "Tm":
                        if (operands.Count < 6) break;
                        // Tm replaces both matrices outright instead of combining with them.
                        tlm = Matrix3x2.FromOperands(operands, operands.Count - 6);
                        tm = tlm;
                        break;
                    case "T*":
                    {
                        // T* behaves as Td 0 -Leading.
                        Matrix3x2 m = Matrix3x2.Translation(0, -gs.Leading);
                        tlm = m.Concat(tlm);
                        tm = tlm;
                        break;
                    }
                    case "Tj":
                    case "\"":
                    case "'":
                    {
                        // ' and " start a new line exactly as T* does before showing the string; "
                        // first takes word and character spacing from the first two of its three
                        // operands.
                        if (op == "'")
                        {
                            Matrix3x2 m = Matrix3x2.Translation(0, -gs.Leading);
                            tlm = m.Concat(tlm);
                            tm = tlm;
                        }
                        else if (op == "\"")
                        {
                            if (operands.Count >= 3)
                            {
                                gs.WordSpacing = Num(operands[operands.Count - 3]);
                                gs.CharSpacing = Num(operands[operands.Count - 2]);
                            }
                            Matrix3x2 m = Matrix3x2.Translation(0, -gs.Leading);
                            tlm = m.Concat(tlm);
                            tm = tlm;
                        }

                        // For all three operators the string is the last operand.
                        PdfStr str = operands.Count >= 1 ? operands[operands.Count - 1] as PdfStr : null;
                        if (str == null || !opts.IncludeText) break;

                        EnsureFonts(ctx, resources, ref fonts, ref baseFonts);
                        // The advance is measured before emitting because it is the item's width;
                        // fonts are loaded first so the Standard-14 fallback can find the base
                        // font.
                        double adv = MeasureString(gs, baseFonts, str);
                        EmitText(ctx, ref gs, tm, adv, streamObjNum, formPath, formShared,
                            opIdx, DecodeSafe(gs.Font, str));
                        // The text matrix moves right by the advance (horizontal writing only), so
                        // a following Tj without Td continues after this string.
                        Matrix3x2 adm = Matrix3x2.Translation(adv, 0);
                        tm = adm.Concat(tm);
                        break;
                    }
                    case "TJ":
                    {
                        // TJ emits one item for the whole array, and its advance includes the
                        // kerning numbers.
                        PdfArray arr = operands.Count >= 1 ? operands[operands.Count - 1] as PdfArray : null;
                        if (arr == null || !opts.IncludeText) break;
                        EnsureFonts(ctx, resources, ref fonts, ref baseFonts);
                        double adv = MeasureTJ(gs, baseFonts, arr);
                        EmitText(ctx, ref gs, tm, adv, streamObjNum, formPath, formShared,
                            opIdx, DecodeTJSafe(gs.Font, arr));
                        Matrix3x2 adm = Matrix3x2.Translation(adv, 0);
                        tm = adm.Concat(tm);
                        break;
                    }

                    // ── Images & shadings ──
                    case "BI":
                    {
                        // Inline image: the parser consumes the BI/ID/EI binary
                        // body up-front, so the walker sees a single `BI` operator.
                        if (!opts.IncludeImages) break;
                        // Inline image bounds are the CTM image of the unit square; the image's
                        // own width and height do not matter because it fills that square.
                        double[] b = gs.Ctm.TransformRect(UnitSquare);
                        ctx.Items.Add(new ContentItem
                        {
                            Kind = ContentItemKind.InlineImage,
                            PageNumber = ctx.Page.PageNumber,
                            StreamObjNum = streamObjNum,
                            FormPath = formPath,
                            FormIsShared = formShared,
                            OpStart = opIdx, OpEnd = opIdx,
                            Bounds = b, Ctm = gs.Ctm,
                            FillRgb = gs.FillRgb, StrokeRgb = gs.StrokeRgb,
                            ClipBounds = gs.ClipBounds
                        });
                        break;
                    }
                    case "sh":
                    {
                        // Shadings are reported when either paths or images are requested.
                        if (!opts.IncludePaths && !opts.IncludeImages) break;
                        // An sh fill paints the whole clip region, so its bounds start as the
                        // current clip.
                        double[] shb = gs.ClipBounds;
                        PdfName shName = operands.Count >= 1 ? operands[operands.Count - 1] as PdfName : null;
                        if (shName != null && resources != null)
                        {
                            PdfDict sh = ctx.Doc.ResolveIfRef(resources.Get("Shading")) as PdfDict;
                            PdfObj so = sh == null ? null : ctx.Doc.ResolveIfRef(sh.Get(shName.Value));
                            PdfDict shDict = so as PdfDict;
                            // A shading resource may be a dictionary or a stream, so the
                            // dictionary is taken from either.
                            if (shDict == null && so is PdfStream shStream) shDict = shStream.Dict;
                            PdfArray bbox = shDict == null
                                ? null : ctx.Doc.ResolveIfRef(shDict.Get("BBox")) as PdfArray;
                            // A shading BBox is in the shading's user space, so it is transformed
                            // through the CTM before it narrows the clip.
                            if (bbox != null && bbox.Count >= 4)
                                shb = IntersectRect(shb,
                                    gs.Ctm.TransformRect(RectFromArray(ctx.Doc, bbox)));
                        }
                        // With neither a clip nor a BBox, the shading is taken to cover the page
                        // box.
                        if (shb == null) shb = ctx.PageBox;
                        // Bounds is built as a fresh copy, so the item does not alias ClipBounds
                        // or the shared page box.
                        ctx.Items.Add(new ContentItem
                        {
                            Kind = ContentItemKind.Shading,
                            PageNumber = ctx.Page.PageNumber,
                            StreamObjNum = streamObjNum,
                            FormPath = formPath,
                            FormIsShared = formShared,
                            OpStart = opIdx, OpEnd = opIdx,
                            Bounds = new[] { shb[0], shb[1], shb[2], shb[3] },
                            XObjectName = shName != null ? shName.Value : null,
                            FillRgb = gs.FillRgb,
                            ClipBounds = gs.ClipBounds
                        });
                        break;
                    }

                    case "Do":
                    {
                        PdfName xoName = operands.Count >= 1 ? operands[operands.Count - 1] as PdfName : null;
                        // Do needs a name and a resources dictionary with an /XObject entry;
                        // otherwise it is skipped.
                        if (xoName == null || resources == null) break;

                        PdfDict xobjects = ctx.Doc.ResolveIfRef(resources.Get("XObject")) as PdfDict;
                        if (xobjects == null) break;
                        PdfObj xoObj = xobjects.Get(xoName.Value);
                        // Stays -1 when the XObject entry is a direct stream rather than an
                        // indirect reference.
                        int xoObjNum = -1;

                        PdfRef xoRef = xoObj as PdfRef;
                        if (xoRef != null) xoObjNum = xoRef.ObjNum;

                        PdfStream xostream = ctx.Doc.ResolveIfRef(xoObj) as PdfStream;
                        if (xostream == null) break;
                        // Subtypes other than Image and Form are ignored.
                        string subtype = xostream.Dict.GetName("Subtype");

                        if (subtype == "Image")
                        {
                            if (!opts.IncludeImages) break;
                            // Image XObjects, like inline images, occupy the unit square mapped
                            // through the CTM.
                            double[] b = gs.Ctm.TransformRect(UnitSquare);
                            ctx.Items.Add(new ContentItem
                            {
                                Kind = ContentItemKind.Image,
                                PageNumber = ctx.Page.PageNumber,
                                StreamObjNum = streamObjNum,
                                FormPath = formPath,
                                FormIsShared = formShared,
                                OpStart = opIdx, OpEnd = opIdx,
                                Bounds = b, Ctm = gs.Ctm,
                                XObjectName = xoName.Value, XObjectNum = xoObjNum,
                                FillRgb = gs.FillRgb, StrokeRgb = gs.StrokeRgb,
                                ClipBounds = gs.ClipBounds
                            });
                        }
                        else if (subtype == "Form" && depth < opts.MaxFormDepth)
                        {
                            // Add returns false when this form is already being walked further up
                            // the chain, so a self-referencing form is skipped. The finally below
                            // removes the number again, so a form drawn several times in sequence
                            // is walked each time.
                            if (xoObjNum >= 0 && !ctx.ActiveForms.Add(xoObjNum)) break;
                            try
                            {
                                byte[] fc;
                                // Undecodable or empty form data skips the form; a break inside
                                // the try still runs the finally.
                                try { fc = xostream.GetDecodedData(); }
                                catch { break; }
                                if (fc == null || fc.Length == 0) break;

                                // The child starts from a copy of the current state, so unbalanced
                                // q/Q or colour changes inside the form do not affect the caller.
                                GState childGs = gs;
                                PdfArray mat = ctx.Doc.ResolveIfRef(xostream.Dict.Get("Matrix")) as PdfArray;
                                if (mat != null && mat.Count >= 6)
                                {
                                    Matrix3x2 fm = Matrix3x2.FromArray(mat);
                                    // The form Matrix maps form space into the user space in force
                                    // at the Do, so it is combined ahead of the current CTM.
                                    childGs.Ctm = fm.Concat(gs.Ctm);
                                }
                                // Form BBox clips in form (local) space → page space.
                                PdfArray bbox = ctx.Doc.ResolveIfRef(xostream.Dict.Get("BBox")) as PdfArray;
                                if (bbox != null && bbox.Count >= 4)
                                {
                                    // For example, BBox [0 0 100 50] under a CTM that scales by 2
                                    // and translates by (10,10) becomes [10,10,210,110], which
                                    // then narrows the inherited clip.
                                    double[] fb = childGs.Ctm.TransformRect(RectFromArray(ctx.Doc, bbox));
                                    childGs.ClipBounds = IntersectRect(childGs.ClipBounds, fb);
                                }

                                PdfDict childRes = ctx.Doc.ResolveIfRef(xostream.Dict.Get("Resources")) as PdfDict;
                                // A form without its own /Resources uses the resources of the
                                // stream that drew it.
                                if (childRes == null) childRes = resources; // fallback to parent
                                // The child gets a fresh array, so the form paths already recorded
                                // on earlier items are not changed.
                                int[] childPath = new int[formPath.Length + 1];
                                Array.Copy(formPath, childPath, formPath.Length);
                                childPath[formPath.Length] = xoObjNum;
                                // The form's object number becomes the child's StreamObjNum, so
                                // items inside forms point at the form stream, not at the page.
                                Walk(ctx, fc, childRes, xoObjNum, childPath, childGs, depth + 1);
                            }
                            finally
                            {
                                if (xoObjNum >= 0) ctx.ActiveForms.Remove(xoObjNum);
                            }
                        }
                        break;
                    }
                }
            }
        }

        // =====================================================================
        // Path construction: bounds + contour
        // =====================================================================

        /// <summary>Opens a new subpath (records where it starts in the flat point array).</summary>
        private static void StartSubpath(
            List<double> pts, List<int> subStart, List<bool> subClosed)
        {
            // Stored in points, not doubles: with 6 doubles already in pts, the next subpath
            // starts at point 3.
            subStart.Add(pts.Count / 2);
            subClosed.Add(false);
        }

        /// <summary>
        /// Transforms a LOCAL point through the CTM into PAGE space, appends it to the
        /// subpath's points and folds it into the path bounds. Applying the CTM here —
        /// rather than to unit-square corners after the path is done — is what makes the
        /// bounds represent the real ink extent.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddTransformed(
            ref GState gs, List<double> pts, double x, double y,
            ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool has)
        {
            double px, py;
            gs.Ctm.Apply(x, y, out px, out py);
            AddPagePoint(pts, px, py, ref minX, ref minY, ref maxX, ref maxY, ref has);
        }

        /// <summary>
        /// Appends a page-space point and widens the running bounds. The first point sets all four
        /// bounds; after that the else-if pairs are enough, because a value below the minimum
        /// cannot also be above the maximum.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPagePoint(
            List<double> pts, double px, double py,
            ref double minX, ref double minY, ref double maxX, ref double maxY, ref bool has)
        {
            pts.Add(px);
            pts.Add(py);
            if (!has)
            {
                minX = maxX = px;
                minY = maxY = py;
                has = true;
            }
            else
            {
                if (px < minX) minX = px;
                else if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                else if (py > maxY) maxY = py;
            }
        }

        /// <summary>Attaches per-subpath point lists (page space) to a finished item.</summary>
        private static void BuildContours(
            List<double> pts, List<int> subStart, List<bool> subClosed, ContentItem item)
        {
            int n = subStart.Count;
            if (n == 0) return;

            var contours = new List<double[][]>(n);
            var closed = new bool[n];
            int totalPts = pts.Count / 2;
            for (int i = 0; i < n; i++)
            {
                int s = subStart[i];
                // Subpath i runs from its start to the next subpath's start, or to the end of pts
                // for the last one.
                int e = i + 1 < n ? subStart[i + 1] : totalPts;
                int count = e - s;
                // An empty slice still gets an entry, which keeps Contours and ContoursClosed
                // aligned with subpath indices.
                if (count <= 0)
                {
                    closed[i] = subClosed[i];
                    contours.Add(new double[0][]);
                    continue;
                }

                var pts2 = new double[count][];
                for (int k = 0; k < count; k++)
                {
                    int o = (s + k) * 2;
                    // Each point is copied into its own two-element array, so the item does not
                    // depend on the reusable buffer that is cleared after the paint.
                    pts2[k] = new[] { pts[o], pts[o + 1] };
                }
                contours.Add(pts2);
                closed[i] = subClosed[i];
            }
            item.Contours = contours;
            item.ContoursClosed = closed;
        }

        // ─────────────────────────────────────────────────────────────────────
        // NESTED-CONTOUR GROUPING
        // ─────────────────────────────────────────────────────────────────────
        // Picks the OUTERMOST subpath of a group as its head and keeps every
        // other subpath whose bounding box sits INSIDE it as a member, so the
        // inner contours can be recognised as holes.

        /// <summary>
        /// Returns the groups of sibling subpaths for one fill path. Each group
        /// becomes its own top-level item: group[0] is the OUTERMOST subpath
        /// (largest bbox area) and group[1..] are the INNER subpaths whose
        /// bboxes were found to sit inside it. A path whose contours are all
        /// disjoint (e.g. multi-letter glyph) returns N single-element groups.
        /// </summary>
        internal static List<int[]> GroupNestedSubpaths(
            List<double> pts, List<int> subStart, int totalPoints, out double[][] subBounds)
        {
            // subBounds and area are indexed by subpath. A subpath with no points keeps a null box
            // and area 0, and it is left out of every group.
            int n = subStart.Count;
            subBounds = new double[n][];
            var area = new double[n];
            for (int i = 0; i < n; i++)
            {
                int s = subStart[i];
                int e = i + 1 < n ? subStart[i + 1] : totalPoints;
                if (e <= s) continue;
                double mnX = pts[s * 2], mxX = mnX;
                double mnY = pts[s * 2 + 1], mxY = mnY;
                for (int k = s + 1; k < e; k++)
                {
                    double cx = pts[k * 2], cy = pts[k * 2 + 1];
                    if (cx < mnX) mnX = cx; else if (cx > mxX) mxX = cx;
                    if (cy < mnY) mnY = cy; else if (cy > mxY) mxY = cy;
                }
                subBounds[i] = new[] { mnX, mnY, mxX, mxY };
                // The area of the bounding box, not of the contour, decides the nesting order.
                area[i] = (mxX - mnX) * (mxY - mnY);
            }

            var groups = new List<int[]>();
            // Over the cap, each non-empty subpath becomes its own one-element group, in index
            // order.
            if (n > MaxSubpathsForNesting)
            {
                // Pathologically wide path (>cap subpaths). Emit one group per
                // subpath instead of running an O(n²) containment loop.
                for (int i = 0; i < n; i++)
                {
                    if (subBounds[i] == null) continue;
                    groups.Add(new[] { i });
                }
                return groups;
            }

            var order = new List<int>(n);
            for (int i = 0; i < n; i++) if (subBounds[i] != null) order.Add(i);
            // Sorts by largest area first, breaking ties by lower index, so a subpath can only
            // nest inside one that has already been placed.
            order.Sort((x, y) =>
            {
                int c = area[y].CompareTo(area[x]); // descending
                return c != 0 ? c : x.CompareTo(y);
            });

            var ownerLocal = new int[n];     // group index per subpath
            var groupMembers = new List<List<int>>();
            // Containment tolerance in page units, which lets contours that touch or nearly touch
            // their container's edge still count as inside.
            const double eps = 0.01;
            for (int o = 0; o < order.Count; o++)
            {
                int i = order[o];
                var bi = subBounds[i];

                int parent = -1;
                // Scans every subpath already placed. The last match in this order is the smallest
                // larger box that still contains this one, and it becomes the parent.
                for (int c = 0; c < o; c++)
                {
                    int j = order[c];
                    // Equal areas never nest, so two identical boxes, such as a contour drawn
                    // twice, end up in separate groups.
                    if (area[j] <= area[i]) continue;
                    var bj = subBounds[j];
                    if (bi[0] >= bj[0] - eps && bi[1] >= bj[1] - eps &&
                        bi[2] <= bj[2] + eps && bi[3] <= bj[3] + eps)
                    {
                        parent = j;
                    }
                }

                if (parent >= 0)
                {
                    // The subpath joins its parent's group, so deeper levels, such as an island
                    // inside a hole, are folded into the outermost group instead of forming groups
                    // of their own.
                    int g = ownerLocal[parent];
                    ownerLocal[i] = g;
                    groupMembers[g].Add(i);
                }
                else
                {
                    ownerLocal[i] = groupMembers.Count;
                    groupMembers.Add(new List<int> { i });
                }
            }

            // For example, subpath 0 has area 4 and lies inside subpath 1 (area 100), and subpath
            // 2 (area 9) lies apart. They are placed in the order 1, 2, 0, giving the groups [1,0]
            // and [2]. Members are then sorted by index, with the outermost moved back to the
            // front.
            for (int gIdx = 0; gIdx < groupMembers.Count; gIdx++)
            {
                var m = groupMembers[gIdx];
                // The first member added is the one that founded the group, which is the outermost
                // by area.
                int outerLocal = m[0];
                m.Sort();
                var idx = m.ToArray();
                if (idx[0] != outerLocal)
                {
                    // The head moves to slot 0 and the rest are re-sorted, giving [outermost,
                    // others in index order].
                    int outerPos = Array.IndexOf(idx, outerLocal);
                    idx[outerPos] = idx[0];
                    idx[0] = outerLocal;
                    Array.Sort(idx, 1, idx.Length - 1);
                }
                groups.Add(idx);
            }

            return groups;
        }

        /// <summary>
        /// Attaches per-member contours (page space) to a grouped item, the
        /// OUTERMOST member first.
        /// </summary>
        private static void BuildGroupContours(
            List<double> pts, List<int> subStart, List<bool> subClosed,
            int[] members, int totalPoints, ContentItem item)
        {
            // Contours follow the group's member order, so Contours[0] and ContoursClosed[0]
            // describe the outermost subpath. Subpath k ends where k+1 begins, or at totalPoints.
            var contours = new List<double[][]>(members.Length);
            var closed = new bool[members.Length];
            for (int gi = 0; gi < members.Length; gi++)
            {
                int k = members[gi];
                int s = subStart[k];
                int e = k + 1 < subStart.Count ? subStart[k + 1] : totalPoints;
                int count = e - s;
                // An empty slice keeps a placeholder, so positions stay aligned with members.
                if (count <= 0)
                {
                    contours.Add(new double[0][]);
                    closed[gi] = subClosed[k];
                    continue;
                }
                var cs = new double[count][];
                for (int t = 0; t < count; t++)
                {
                    int o = (s + t) * 2;
                    cs[t] = new[] { pts[o], pts[o + 1] };
                }
                contours.Add(cs);
                closed[gi] = subClosed[k];
            }
            item.Contours = contours;
            item.ContoursClosed = closed;
        }

        /// <summary>
        /// Attaches just subpath k as a one-contour list in page space; an empty subpath leaves the
        /// item's contours untouched.
        /// </summary>
        private static void BuildOneContour(
            List<double> pts, List<int> subStart, List<bool> subClosed, int k, int totalPoints, ContentItem item)
        {
            int s = subStart[k];
            int e = k + 1 < subStart.Count ? subStart[k + 1] : totalPoints;
            int count = e - s;
            if (count <= 0) return;
            var cs = new double[count][];
            for (int i = 0; i < count; i++)
            {
                int o = (s + i) * 2;
                cs[i] = new[] { pts[o], pts[o + 1] };
            }
            item.Contours = new List<double[][]> { cs };
            item.ContoursClosed = new[] { subClosed[k] };
        }

        // =====================================================================
        // Paint inference
        // =====================================================================

        /// <summary>
        /// Classifies a PDF path-PAINTING operator (fill / stroke / fill+stroke / end)
        /// and its fill rule. Clipping is decided by the caller, not here: `W`/`W*` are
        /// CLIP-ONLY operators that establish the clip consumed by the following paint.
        /// </summary>
        private static void ClassifyPaint(string op, out PathPaint paint, out bool evenOdd)
        {
            switch (op)
            {
                case "n":                       // end path, no paint
                    paint = PathPaint.None; evenOdd = false; return;
                // The caller does the closing for s, so here s maps the same way as S.
                case "S": case "s":
                    paint = PathPaint.Stroke; evenOdd = false; return;
                // F is the same nonzero fill as f.
                case "F": case "f":
                    paint = PathPaint.Fill; evenOdd = false; return;
                case "f*":
                    paint = PathPaint.Fill; evenOdd = true; return;
                case "B": case "b":
                    paint = PathPaint.FillStroke; evenOdd = false; return;
                case "B*": case "b*":
                    paint = PathPaint.FillStroke; evenOdd = true; return;
                // Any other operator string paints nothing and uses the nonzero rule.
                default:
                    paint = PathPaint.None; evenOdd = false; return;
            }
        }

        // =====================================================================
        // Curve flattening
        // =====================================================================

        /// <summary>
        /// Chooses a segment count for one cubic Bezier by estimating its maximum
        /// deviation from the straight chords, evaluated over the supplied control points.
        /// </summary>
        private static int SegmentCount(
            double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, double tol)
        {
            // A non-positive tolerance falls back to 0.1 page units.
            if (tol <= 0) tol = 0.1;
            // Deviation bound for a cubic from its own control polygon.
            double dux = x0 - 2 * x1 + x2, dvx = x1 - 2 * x2 + x3;
            double duy = y0 - 2 * y1 + y2, dvy = y1 - 2 * y2 + y3;
            double flat2 = dux * dux + duy * duy;
            double flat2v = dvx * dvx + dvy * dvy;
            // flatness is the larger of the two second differences of the control polygon, a
            // measure of how far the polygon bends away from a straight line.
            double flatness = Math.Sqrt(flat2 > flat2v ? flat2 : flat2v);
            // A cubic with collinear, evenly spaced controls, or one with NaN coordinates, needs
            // only one chord.
            if (flatness <= 0 || double.IsNaN(flatness)) return 1;

            // Subdivide until the bound drops below the tolerance, capped for bounds.
            int segs = (int)Math.Ceiling(Math.Sqrt(3.0 * flatness / (4.0 * tol)));
            // segs is ceil(sqrt(3·flatness / (4·tol))). For (0,0),(0,10),(10,10),(10,0) both
            // differences have length sqrt(200) ≈ 14.14, so at tol 0.1 the count is
            // ceil(sqrt(106.07)) = ceil(10.3) = 11.
            if (segs < 1) segs = 1;
            // The cap of 64 bounds the work for huge or extreme curves.
            if (segs > MaxFlattenSegments) segs = MaxFlattenSegments;
            return segs;
        }

        /// <summary>Evaluates the cubic at parameter t.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void CubicAt(
            double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3,
            double t, out double x, out double y)
        {
            // Bernstein form: the weights (1-t)³, 3(1-t)²t, 3(1-t)t² and t³ sum to 1, so t = 0
            // gives p0 and t = 1 gives p3 exactly.
            double it = 1 - t;
            double b0 = it * it * it;
            double b1 = 3 * it * it * t;
            double b2 = 3 * it * t * t;
            double b3 = t * t * t;
            x = b0 * x0 + b1 * x1 + b2 * x2 + b3 * x3;
            y = b0 * y0 + b1 * y1 + b2 * y2 + b3 * y3;
        }

        // =====================================================================
        // Text: fonts, measurement, emission
        // =====================================================================

        /// <summary>Loads the font dictionaries once per content stream (lazily, on first text use).</summary>
        private static void EnsureFonts(
            Ctx ctx, PdfDict resources,
            ref Dictionary<string, FontInfo> fonts, ref Dictionary<string, string> baseFonts)
        {
            // fonts doubles as the "loaded" flag, so the work happens once per Walk call; each
            // nested form stream loads from its own resources.
            if (fonts != null) return;
            try
            {
                fonts = resources != null
                    ? FontDecoder.LoadFontsFromResources(ctx.Doc, resources)
                    : new Dictionary<string, FontInfo>(StringComparer.Ordinal);
            }
            catch
            {
                // A loading failure leaves an empty map instead of null, so later text operators
                // do not retry.
                fonts = new Dictionary<string, FontInfo>(StringComparer.Ordinal);
            }
            // FontDecoder does not expose the BaseFont name, so we keep our
            // own light name→BaseFont map for the Standard-14 width fallback.
            baseFonts = LoadBaseFontNames(ctx.Doc, resources);
        }

        /// <summary>Maps each Font resource name to its /BaseFont name (for the Standard-14 fallback).</summary>
        private static Dictionary<string, string> LoadBaseFontNames(PdfDocument doc, PdfDict resources)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (resources == null) return map;
            try
            {
                PdfDict fonts = doc.ResolveIfRef(resources.Get("Font")) as PdfDict;
                if (fonts == null) return map;
                foreach (var kv in fonts.Entries)
                {
                    // Only entries that resolve to a dictionary with a /BaseFont name are mapped;
                    // strings in other fonts fall back to FallbackGlyphWidth.
                    PdfDict fd = doc.ResolveIfRef(kv.Value) as PdfDict;
                    if (fd == null) continue;
                    string bf = fd.GetName("BaseFont");
                    if (bf != null) map[kv.Key] = bf;
                }
            }
            catch { /* no name fallback — sizes fall back to the default glyph width */ }
            return map;
        }

        /// <summary>
        /// Builds a text item from a shown string. The glyph quad spans
        /// [0..advance] × [Rise−descent .. Rise+ascent] in text space; the corners
        /// are mapped through text-matrix × CTM.
        /// </summary>
        private static void EmitText(
            Ctx ctx, ref GState gs, Matrix3x2 textMatrix, double advance,
            int streamObjNum, int[] formPath, bool formShared, int opIdx, string text)
        {
            // The string is placed at the current text matrix and then
            // concatenated with the CTM.
            Matrix3x2 m = textMatrix.Concat(gs.Ctm);
            double fs = gs.FontSize;
            double ascent = DefaultAscentEm * fs;   // default metrics, not the font's own
            double descent = DefaultDescentEm * fs;

            double yTop = gs.Rise + ascent;
            double yBot = gs.Rise - descent;
            // The text-space box is [0, Rise-descent, advance, Rise+ascent]; with 12-point text,
            // Rise 0 and advance 30, that is [0,-3,30,9] before it is mapped to page space.
            double[] b = m.TransformRect(new[] { 0.0, yBot, advance, yTop });

            double sm = Math.Sqrt(m.C * m.C + m.D * m.D);           // vertical scale ≈ rendered glyph height / fs
            // The rendered height spans ascent + descent.
            double fontHeight = (ascent + descent) * sm;

            // FontSize on the item is the rendered height: with Tf size 12 and C, D entries of 0
            // and 2 in the combined matrix, sm is 2 and the height is (9 + 3) × 2 = 24.
            ctx.Items.Add(new ContentItem
            {
                Kind = ContentItemKind.Text,
                PageNumber = ctx.Page.PageNumber,
                StreamObjNum = streamObjNum,
                FormPath = formPath,
                FormIsShared = formShared,
                OpStart = opIdx, OpEnd = opIdx,
                Bounds = b,
                Ctm = gs.Ctm,
                Text = text ?? string.Empty,
                FontSize = fontHeight,      // rendered height, NOT Tf FontSize
                FontResourceName = gs.FontName,
                TextRenderMode = gs.RenderMode,
                FillRgb = gs.FillRgb, StrokeRgb = gs.StrokeRgb,
                LineWidth = gs.LineWidth * gs.Ctm.ScaleFactor,
                ClipBounds = gs.ClipBounds
            });
        }

        /// <summary>Text-space advance of one string, using real widths when available.</summary>
        private static double MeasureString(
            GState gs, Dictionary<string, string> baseFonts, PdfStr str)
        {
            int widthMille, glyphs, spaces;
            MeasureCodes(gs.Font, baseFonts, gs.FontName, str, out widthMille, out glyphs, out spaces);
            // The advance is (w/1000)·size + Tc·glyphs + Tw·spaces, all scaled by Tz. For example,
            // three codes with no width source at size 12, with Tc 0.5 and one space at Tw 2, give
            // 1.5·12 + 1.5 + 2 = 21.5, times 1.0.
            double adv = widthMille / 1000.0 * gs.FontSize
                       + gs.CharSpacing * glyphs
                       + gs.WordSpacing * spaces;
            return adv * gs.HorizScale;
        }

        /// <summary>TJ advance: string widths plus the numeric kerning operands (thousandths, subtracted).</summary>
        private static double MeasureTJ(
            GState gs, Dictionary<string, string> baseFonts, PdfArray array)
        {
            double adv = 0;
            var items = array.Items;
            for (int i = 0; i < items.Count; i++)
            {
                PdfStr s = items[i] as PdfStr;
                if (s != null)
                {
                    adv += MeasureString(gs, baseFonts, s);
                    continue;
                }
                // Numbers are kerning in thousandths of an em and are subtracted, so -250 at size
                // 10 with Tz 100 adds 2.5 to the advance. Elements that are neither strings nor
                // numbers read as 0 and are skipped.
                double d = Num(items[i]);
                if (d != 0) adv -= d / 1000.0 * gs.FontSize * gs.HorizScale;
            }
            return adv;
        }

        /// <summary>
        /// Glyph-space width of a string in /1000 units. When the font supplies width
        /// data it is used for all glyph codes. Composite Type0 fonts without width
        /// data fall back to the default glyph width per code (codes are 2 bytes).
        /// </summary>
        private static void MeasureCodes(
            FontInfo font, Dictionary<string, string> baseFonts, string fontResName, PdfStr str,
            out int widthMille, out int glyphCount, out int spaceCount)
        {
            // Count glyph codes (not raw bytes) so Tc applies per glyph. Composite
            // Type0 fonts use two-byte codes.
            byte[] bytes;
            // Unreadable string bytes measure as zero width with no glyphs.
            try { bytes = str.GetBytes(); }
            catch { widthMille = 0; glyphCount = 0; spaceCount = 0; return; }

            bool twoByte = font != null && font.IsTwoByte;
            // Two-byte fonts count half the byte length, so an odd trailing byte drops out. Word
            // spacing is counted only for the single-byte code 32.
            glyphCount = twoByte ? bytes.Length / 2 : bytes.Length;
            spaceCount = 0;
            if (!twoByte)
                for (int i = 0; i < bytes.Length; i++)
                    if (bytes[i] == 32) spaceCount++;

            // 1) Font-supplied widths.
            if (font != null && font.HasWidthData)
            {
                // A negative width means there is no usable width data, and measuring falls
                // through to the tables below.
                int w = FontDecoder.CalculateTextWidth(font, str);
                if (w >= 0)
                {
                    widthMille = w;
                    return;
                }
            }

            // 2) Standard-14 metrics — single-byte fonts only (WinAnsi/ASCII range).
            int[] std14 = null;
            string baseFont;
            if (!twoByte && fontResName != null && baseFonts != null
                && baseFonts.TryGetValue(fontResName, out baseFont) && baseFont != null)
                std14 = Standard14Widths(baseFont);

            int sum = 0;
            if (std14 != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    int b = bytes[i];
                    // The table is indexed from code 32; codes outside 32..126 take the space
                    // width at index 0.
                    sum += (b >= 32 && b <= 126) ? std14[b - 32] : std14[0]; // non-ASCII → width of ' '
                }
            }
            else
            {
                // 3) Fallback: default glyph width per CODE (not per byte) so a
                // 2-byte CID font without /Widths still measures sanely.
                sum = glyphCount * FallbackGlyphWidth;
            }
            widthMille = sum;
        }

        /// <summary>Picks the Standard-14 width table for a /BaseFont (subset prefixes stripped).</summary>
        private static int[] Standard14Widths(string baseFont)
        {
            // Only a '+' at position 6 counts as a subset prefix, so names with a '+' elsewhere
            // are matched as given.
            int plus = baseFont.IndexOf('+');                       // strip an embedded "ABCDEF+"
            string name = plus == 6 ? baseFont.Substring(plus + 1) : baseFont;
            if (name.StartsWith("Courier", StringComparison.OrdinalIgnoreCase))
                return PdfLayoutEngine.GetCourierWidths();
            if (name.StartsWith("Times", StringComparison.OrdinalIgnoreCase))
                return PdfLayoutEngine.GetTimesWidths();
            // Arial is matched to the Helvetica table. Matching is by prefix and ignores case, so
            // bold and oblique variants share the regular widths.
            if (name.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Arial", StringComparison.OrdinalIgnoreCase))
                return PdfLayoutEngine.GetHelveticaWidths();
            return null; // Symbol / ZapfDingbats / unknown → unit fallback
        }

        /// <summary>Decodes a string to its Unicode text, never throwing.</summary>
        private static string DecodeSafe(FontInfo font, PdfStr s)
        {
            // Without a decoded font the string's own text decoding is used; any failure or null
            // yields an empty string.
            if (font == null)
            {
                try { return s.DecodeText() ?? string.Empty; } catch { return string.Empty; }
            }
            try { return FontDecoder.Decode(font, s) ?? string.Empty; } catch { return string.Empty; }
        }

        /// <summary>TJ-array decode honouring per-string font state, never throwing.</summary>
        private static string DecodeTJSafe(FontInfo font, PdfArray arr)
        {
            if (font != null)
            {
                try { return FontDecoder.ExtractTextFromTJ(font, arr) ?? string.Empty; }
                catch { /* fall through */ }
            }
            // Fallback: concatenates the decoded string elements and ignores the kerning numbers,
            // so no spaces are inferred from large gaps.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < arr.Count; i++)
            {
                PdfStr s = arr[i] as PdfStr;
                if (s == null) continue;
                try { sb.Append(s.DecodeText()); } catch { }
            }
            return sb.ToString();
        }

        // =====================================================================
        // Colour conversion
        // =====================================================================

        private static double[] GrayToRgb(List<PdfObj> operands)
        {
            // A missing operand gives 0, which is black; values outside 0..1 are clamped.
            double g = operands.Count >= 1 ? Clamp01(Num(operands[operands.Count - 1])) : 0;
            return new[] { g, g, g };
        }

        private static double[] RgbFromOperands(List<PdfObj> operands)
        {
            // Fewer than three operands yields black.
            if (operands.Count < 3) return new double[3];
            int n = operands.Count - 3;
            return new[] { Clamp01(Num(operands[n])), Clamp01(Num(operands[n + 1])), Clamp01(Num(operands[n + 2])) };
        }

        private static double[] CmykFromOperands(List<PdfObj> operands)
        {
            // Fewer than four operands yields black.
            if (operands.Count < 4) return new double[3];
            int n = operands.Count - 4;
            return CmykToRgb(Num(operands[n]), Num(operands[n + 1]), Num(operands[n + 2]), Num(operands[n + 3]));
        }

        private static double[] CmykToRgb(double c, double m, double y, double k)
        {
            c = Clamp01(c);
            m = Clamp01(m);
            y = Clamp01(y);
            k = Clamp01(k);
            // Plain complement conversion without a colour profile: c 0, m 1, y 1, k 0 gives
            // (1,0,0), and k 0.5 halves every channel.
            return new[] { (1 - c) * (1 - k), (1 - m) * (1 - k), (1 - y) * (1 - k) };
        }

        /// <summary>
        /// Minimal description of a colour space: its family and component count, plus the base
        /// space and lookup bytes for Indexed. The four statics are shared by every caller, and the
        /// code here tests the Family string rather than identity.
        /// </summary>
        private sealed class ColorSpaceInfo
        {
            public static readonly ColorSpaceInfo DeviceGray = new ColorSpaceInfo { Family = "Gray", Components = 1 };
            public static readonly ColorSpaceInfo DeviceRgb = new ColorSpaceInfo { Family = "RGB", Components = 3 };
            public static readonly ColorSpaceInfo DeviceCmyk = new ColorSpaceInfo { Family = "CMYK", Components = 4 };
            /// <summary>
            /// Pattern has no colour of its own, so sc/scn under it give null.
            /// </summary>
            public static readonly ColorSpaceInfo Pattern = new ColorSpaceInfo { Family = "Pattern", Components = 1 };

            // Family: Gray | RGB | CMYK | Lab | Indexed | Separation | Pattern | Unknown
            public string Family = "Unknown";
            public int Components = 1;
            // Indexed only
            public ColorSpaceInfo Base;
            public byte[] Lookup;
            /// <summary>
            /// Highest valid index, taken from the Indexed array.
            /// </summary>
            public int HiVal;
        }

        /// <summary>Initial colour for a colour space. PDF: the initial colour is
        /// BLACK for a known device/CIE space — NOT the previous colour.</summary>
        private static double[] InitialColorFor(ColorSpaceInfo cs)
        {
            if (cs == null) return new double[3]; // unknown family — device-style zeros
            if (cs.Family == "Pattern") return null; // initial pattern is the null pattern
            // Gray / RGB / CMYK / Lab / tint-based families all initialise to black.
            return new double[3];
        }

        /// <summary>Resolve `cs /Name` operand (a Resources→ColorSpace name) to a ColorSpaceInfo. Unknown → null.</summary>
        private static ColorSpaceInfo ResolveColorSpaceOperand(Ctx ctx, PdfDict resources, System.Collections.Generic.List<PdfObj> operands)
        {
            // The cs operand is the last one; a non-name leaves the space unresolved.
            PdfName n = operands.Count >= 1 ? operands[operands.Count - 1] as PdfName : null;
            if (n == null) return null;
            return ResolveColorSpace(ctx, resources, new PdfName(n.Value), 0);
        }

        private static ColorSpaceInfo ResolveColorSpace(Ctx ctx, PdfDict resources, PdfObj obj, int depth)
        {
            // The depth cap stops chains of named colour spaces that point at one another, as well
            // as deeply nested base or alternate spaces.
            if (obj == null || depth > 6) return null;
            obj = ctx.Doc.ResolveIfRef(obj);
            // Spec-defined names (Device*, Pattern, the CIE aliases) are recognised
            // before any /Resources /ColorSpace lookup.
            if (obj is PdfName nm)
            {
                switch (nm.Value)
                {
                    // G, RGB and CMYK are the abbreviated names, and calibrated spaces are treated
                    // as their device counterparts.
                    case "DeviceGray": case "G": case "CalGray": return ColorSpaceInfo.DeviceGray;
                    case "DeviceRGB": case "RGB": case "CalRGB": return ColorSpaceInfo.DeviceRgb;
                    case "DeviceCMYK": case "CMYK": return ColorSpaceInfo.DeviceCmyk;
                    case "Pattern": return ColorSpaceInfo.Pattern;
                    default:
                        // Other names are looked up in /Resources /ColorSpace and resolved again
                        // one level deeper.
                        if (resources == null) return null;
                        PdfDict csd = ctx.Doc.ResolveIfRef(resources.Get("ColorSpace")) as PdfDict;
                        if (csd == null) return null;
                        PdfObj nv = csd.Get(nm.Value);
                        if (nv == null) return null;
                        return ResolveColorSpace(ctx, resources, nv, depth + 1);
                }
            }
            // Array colour spaces are identified by their first element.
            PdfArray arr = obj as PdfArray;
            if (arr == null || arr.Count == 0) return null;
            PdfName famName = ctx.Doc.ResolveIfRef(arr[0]) as PdfName;
            if (famName == null) return null;
            switch (famName.Value)
            {
                // PDF distinguishes CalGray (1 component) from CalRGB (3 components).
                case "DeviceGray": case "CalGray": return ColorSpaceInfo.DeviceGray;
                case "DeviceRGB": case "CalRGB": return ColorSpaceInfo.DeviceRgb;
                case "DeviceCMYK": return ColorSpaceInfo.DeviceCmyk;
                case "Pattern": return ColorSpaceInfo.Pattern;
                case "Lab": return new ColorSpaceInfo { Family = "Lab", Components = 3 };
                case "ICCBased":
                {
                    PdfStream prof = arr.Count >= 2 ? ctx.Doc.ResolveIfRef(arr[1]) as PdfStream : null;
                    // ICCBased takes its component count from /N, defaulting to 3 when the profile
                    // stream is missing. A count of 1 maps to gray, 4 maps to CMYK, and any other
                    // count maps to RGB.
                    int nn = 3;
                    if (prof != null)
                    {
                        long? nVal = prof.Dict.GetInt("N");
                        if (nVal.HasValue) nn = (int)nVal.Value;
                        else
                        {
                            // An ICCBased stream without /N: its /Alternate is
                            // authoritative; defaulting to 3 would misread a CMYK
                            // profile as RGB.
                            PdfObj alt = prof.Dict.Get("Alternate");
                            ColorSpaceInfo altSpace = ResolveColorSpace(ctx, resources, alt, depth + 1);
                            if (altSpace != null) return altSpace;
                        }
                    }
                    if (nn == 1) return ColorSpaceInfo.DeviceGray;
                    if (nn == 4) return ColorSpaceInfo.DeviceCmyk;
                    return ColorSpaceInfo.DeviceRgb;
                }
                case "Indexed": case "I":
                {
                    if (arr.Count < 4) return null;
                    // Indexed has the form [/Indexed base hival lookup]. The lookup table may be a
                    // byte string or a stream; a read failure leaves it null, which later makes
                    // colour lookups indeterminate.
                    ColorSpaceInfo b = ResolveColorSpace(ctx, resources, arr[1], depth + 1);
                    int hi = (int)Num(ctx.Doc.ResolveIfRef(arr[2]));
                    byte[] lookup = null;
                    PdfObj lookupObj = ctx.Doc.ResolveIfRef(arr[3]);
                    if (lookupObj is PdfStr ls)
                    {
                        try { lookup = ls.GetBytes(); } catch { lookup = null; }
                    }
                    else if (lookupObj is PdfStream lstream)
                    {
                        try { lookup = lstream.GetDecodedData(); } catch { lookup = null; }
                    }
                    return new ColorSpaceInfo { Family = "Indexed", Components = 1, Base = b, Lookup = lookup, HiVal = hi };
                }
                case "Separation":
                    // Separation is treated as a single tint; its alternate space and tint
                    // function are not read.
                    return new ColorSpaceInfo { Family = "Separation", Components = 1 };
                case "DeviceN":
                {
                    PdfArray names = arr.Count >= 2 ? ctx.Doc.ResolveIfRef(arr[1]) as PdfArray : null;
                    // DeviceN is folded into the Separation family, with one component per
                    // colorant name.
                    return new ColorSpaceInfo { Family = "Separation", Components = names != null ? names.Count : 1 };
                }
                default:
                    return null;
            }
        }

        /// <summary>Converts operand components under the current colour space to RGB (clamped 0..1). Null for indeterminate (Pattern, unknown).</summary>
        private static double[] ComponentsToRgb(ColorSpaceInfo cs, System.Collections.Generic.List<PdfObj> operands)
        {
            // Count numeric operands; any name marks a Pattern / named-colour operand.
            int nNums = 0; bool hasName = false;
            // Names, such as a pattern name in scn, are noted but not converted; numbers keep
            // their order.
            for (int i = 0; i < operands.Count; i++)
            {
                if (operands[i] is PdfName) hasName = true;
                else if (operands[i] is PdfInt || operands[i] is PdfReal) nNums++;
            }
            // With no numbers there is no colour to compute, as with "scn /P1" under a Pattern
            // space.
            if (nNums == 0) return null;
            double[] comp = new double[nNums];
            int k = 0;
            for (int i = 0; i < operands.Count && k < nNums; i++)
                if (operands[i] is PdfInt || operands[i] is PdfReal) comp[k++] = Num(operands[i]);

            if (cs != null)
            {
                switch (cs.Family)
                {
                    case "Gray":
                        // Gray uses the first number only.
                        return new[] { Clamp01(comp[0]), Clamp01(comp[0]), Clamp01(comp[0]) };
                    case "RGB":
                        // RGB or CMYK with too few numbers drops through to the arity-based
                        // fallback below.
                        if (nNums < 3) break;
                        return new[] { Clamp01(comp[0]), Clamp01(comp[1]), Clamp01(comp[2]) };
                    case "CMYK":
                        if (nNums < 4) break;
                        return CmykToRgb(comp[0], comp[1], comp[2], comp[3]);
                    case "Lab":
                    {
                        // L* 0..100 → approximate grayscale.
                        double L = Clamp01(comp[0] / 100.0);
                        return new[] { L, L, L };
                    }
                    case "Separation":
                    {
                        // Tints are inverted to gray using the strongest colorant, so tints 0.2
                        // and 0.7 give 0.3 gray.
                        double mx = 0;
                        for (int i = 0; i < nNums; i++) if (comp[i] > mx) mx = comp[i];
                        mx = Clamp01(mx);
                        return new[] { 1 - mx, 1 - mx, 1 - mx };
                    }
                    case "Indexed":
                        // The first component, truncated to an int, is the palette index.
                        return IndexedToRgb(cs, (int)comp[0]);
                    case "Pattern":
                        return null;
                }
            }
            // No resolved colour space yet hasName (malformed): indeterminate.
            if (hasName && cs == null) return null;
            // Fallback by numeric arity.
            switch (nNums)
            {
                case 1: return new[] { Clamp01(comp[0]), Clamp01(comp[0]), Clamp01(comp[0]) };
                case 3: return new[] { Clamp01(comp[0]), Clamp01(comp[1]), Clamp01(comp[2]) };
                case 4: return CmykToRgb(comp[0], comp[1], comp[2], comp[3]);
                // Two components, or more than four, cannot be interpreted.
                default: return null;
            }
        }

        private static double[] SafeComponentsToRgb(ColorSpaceInfo cs, System.Collections.Generic.List<PdfObj> operands, double[] current)
        {
            // A thrown conversion keeps the previous colour instead of ending the walk.
            try { return ComponentsToRgb(cs, operands); }
            catch { return current; }
        }

        private static double[] IndexedToRgb(ColorSpaceInfo cs, int index)
        {
            ColorSpaceInfo baseCs = cs.Base;
            if (baseCs == null || cs.Lookup == null) return null;
            // Known device bases use fixed component widths; other bases use their recorded
            // component count.
            int comps = baseCs.Family == "RGB" ? 3
                      : baseCs.Family == "CMYK" ? 4
                      : baseCs.Family == "Gray" ? 1
                      : baseCs.Components;
            // The index must leave room for a full entry. With 768 lookup bytes and an RGB base,
            // (768-3)/3 = 255, so indices 0..255 are accepted and 256 is not.
            if (index < 0 || comps <= 0 || index > (cs.Lookup.Length - comps) / comps) return null;
            int off = index * comps;
            switch (baseCs.Family)
            {
                case "Gray":
                {
                    // Lookup bytes are scaled from 0..255 to 0..1.
                    double g = cs.Lookup[off] / 255.0;
                    return new[] { g, g, g };
                }
                case "RGB":
                    return new[] { cs.Lookup[off] / 255.0, cs.Lookup[off + 1] / 255.0, cs.Lookup[off + 2] / 255.0 };
                case "CMYK":
                    return CmykToRgb(cs.Lookup[off] / 255.0, cs.Lookup[off + 1] / 255.0, cs.Lookup[off + 2] / 255.0, cs.Lookup[off + 3] / 255.0);
                default:
                    return null; // other bases: indeterminate
            }
        }

        /// <summary>True when any Form XObject on the form path is used by more than one page.</summary>
        private static bool IsFormPathShared(Ctx ctx, int[] formPath)
        {
            // Page-level content, with an empty form path, is never shared. A form whose number is
            // -1 has no entry and counts as not shared.
            if (formPath.Length == 0 || ctx.SharedForms == null) return false;
            for (int i = 0; i < formPath.Length; i++)
            {
                bool shared;
                // One shared form anywhere on the chain makes everything drawn inside it count as
                // shared.
                if (ctx.SharedForms.TryGetValue(formPath[i], out shared) && shared)
                    return true;
            }
            return false;
        }

        /// <summary>Per-document cache of which Form XObjects are used by more than one page, built once and reused by later pages.</summary>
        private static class SharedFormIndex
        {
            /// <summary>
            /// Keyed weakly by document, so an entry lives no longer than its document.
            /// </summary>
            private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PdfDocument, Dictionary<int, bool>> Cache =
                new System.Runtime.CompilerServices.ConditionalWeakTable<PdfDocument, Dictionary<int, bool>>();
            private static readonly object Gate = new object();

            public static Dictionary<int, bool> For(PdfDocument doc)
            {
                Dictionary<int, bool> shared;
                // The first read takes no lock; the lookup is repeated under the lock so that two
                // threads racing on a new document build the index only once between them.
                if (Cache.TryGetValue(doc, out shared) && shared != null) return shared;
                lock (Gate)
                {
                    if (Cache.TryGetValue(doc, out shared) && shared != null) return shared;
                    shared = Build(doc);
                    try { Cache.Add(doc, shared); } catch { /* raced cache creation; caller still has the value */ }
                    return shared;
                }
            }

            private static Dictionary<int, bool> Build(PdfDocument doc)
            {
                // owner records the first page that reached each form. resolvedForms caches each
                // form's resources so later visits from other pages can descend without resolving
                // the stream again. stack is the current chain of forms and is used to stop
                // cycles.
                var owner = new Dictionary<int, int>();
                var shared = new Dictionary<int, bool>();
                var resolvedForms = new Dictionary<int, PdfDict>();
                var stack = new List<int>();
                // Pages are scanned in order with the same resource rule as Extract: the page's
                // own Resources first, the inherited value otherwise.
                for (int p = 0; p < doc.Pages.Count; p++)
                {
                    PdfPage page = doc.Pages[p];
                    PdfDict res;
                    try { res = doc.ResolveIfRef(page.PageDict.Get("Resources")) as PdfDict; }
                    catch { continue; }
                    if (res == null)
                    {
                        try { res = doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict; }
                        catch { res = null; }
                    }
                    if (res == null) continue;
                    stack.Clear();
                    Visit(doc, res, page.PageNumber, owner, shared, resolvedForms, stack, 0);
                }
                return shared;
            }

            private static void Visit(
                PdfDocument doc, PdfDict resources, int pageNumber,
                Dictionary<int, int> owner, Dictionary<int, bool> shared,
                Dictionary<int, PdfDict> resolvedForms, List<int> stack, int depth)
            {
                // Recursion stops after 8 levels of nested forms.
                if (depth > 8) return;
                PdfDict xobjects;
                try { xobjects = doc.ResolveIfRef(resources.Get("XObject")) as PdfDict; }
                catch { return; }
                if (xobjects == null) return;
                foreach (var kv in xobjects.Entries)
                {
                    // Only indirect XObjects have object numbers to compare across pages, so
                    // direct ones are skipped.
                    PdfRef r = kv.Value as PdfRef;
                    if (r == null) continue;
                    int objNum = r.ObjNum;
                    // A form already on the current chain is skipped to avoid cycles.
                    if (stack.Contains(objNum)) continue;
                    int prevPage;
                    if (owner.TryGetValue(objNum, out prevPage))
                    {
                        // A form seen before from another page is marked shared, and its resources
                        // are walked again for this page so that the forms nested inside it are
                        // marked too. A form seen before on the same page adds nothing.
                        if (prevPage != pageNumber) shared[objNum] = true;
                        PdfDict cached;
                        if (prevPage != pageNumber && resolvedForms.TryGetValue(objNum, out cached) && cached != null)
                        {
                            stack.Add(objNum);
                            Visit(doc, cached, pageNumber, owner, shared, resolvedForms, stack, depth + 1);
                            stack.RemoveAt(stack.Count - 1);
                        }
                        continue;
                    }
                    PdfStream fs;
                    try { fs = doc.ResolveObject(r) as PdfStream; }
                    catch { continue; }
                    // Images and non-streams are not recorded.
                    if (fs == null || fs.Dict.GetName("Subtype") != "Form") continue;

                    // On first sighting this page owns the form, and it starts as not shared
                    // unless an earlier entry already says so.
                    owner[objNum] = pageNumber;
                    if (!shared.ContainsKey(objNum)) shared[objNum] = false;
                    PdfDict childRes;
                    try { childRes = doc.ResolveIfRef(fs.Dict.Get("Resources")) as PdfDict; }
                    catch { childRes = null; }
                    resolvedForms[objNum] = childRes;
                    // A form without its own resources has no nested XObjects to visit.
                    if (childRes == null) continue;
                    stack.Add(objNum);
                    Visit(doc, childRes, pageNumber, owner, shared, resolvedForms, stack, depth + 1);
                    stack.RemoveAt(stack.Count - 1);
                }
            }
        }

        /// <summary>Resolves a rect array [x0 y0 x1 y1] through the document and normalizes it.</summary>
        private static double[] RectFromArray(PdfDocument doc, PdfArray a)
        {
            // Expects at least four entries. Each corner is resolved, non-numbers read as 0, and
            // the values are swapped into min/max order; unlike GetPageBox, an empty rect is
            // returned as is.
            double x0 = Num(doc.ResolveIfRef(a[0]));
            double y0 = Num(doc.ResolveIfRef(a[1]));
            double x1 = Num(doc.ResolveIfRef(a[2]));
            double y1 = Num(doc.ResolveIfRef(a[3]));
            if (x1 < x0) { double t = x0; x0 = x1; x1 = t; }
            if (y1 < y0) { double t = y0; y0 = y1; y1 = t; }
            return new[] { x0, y0, x1, y1 };
        }

        private static double Num(PdfObj o)
        {
            // Integers and reals convert; anything else, including null, reads as 0.
            PdfInt i = o as PdfInt; if (i != null) return i.Value;
            PdfReal r = o as PdfReal; if (r != null) return r.Value;
            return 0;
        }

        private static double Clamp01(double v)
        {
            if (v < 0) return 0;
            if (v > 1) return 1;
            // NaN fails both comparisons above, so it is caught here and mapped to 0.
            if (double.IsNaN(v)) return 0;
            return v;
        }
    }
}
