namespace Seltevan.PdfEditor.Engine;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Converts per-glyph outlines (<see cref="TrueTypeGlyphOutlines"/>) of an embedded TrueType
/// font into content-stream vector path-paint operators (filled paths in a single colour).
///
/// Path emission:
///   * one <c>q</c>/<c>Q</c> wrapping the whole run, so graphics-state changes cannot leak
///     into or out of the glyph paint;
///   * one non-stroking <c>rg</c> emitted ONCE for the whole run;
///   * per glyph only <c>m</c>/<c>l</c>/<c>c</c>/<c>h</c> geometry plus one terminating
///     non-zero-winding <c>f</c> — no per-glyph colour;
///   * a contour made only of straight edges (three edges, optionally closed by a fourth
///     landing on the start point) gets an extra vertex at the midpoint of its first edge;
///   * TrueType's quadratic Béziers are encoded as cubic <c>c</c> curves:
///       c1 = B + (2/3)(P1 - B), c2 = P2 + (2/3)(P1 - P2), c3 = P2;
///   * every number formatted <c>InvariantCulture</c> with at most 3 fraction digits, a
///     near-zero or non-finite value emitted as <c>0</c>;
///   * the whole return value is Latin-1-safe: every char is <c>&lt; 256</c>, and a font without
///     usable units-per-em returns an empty array, never a throw.
/// </summary>
internal static class OutlinePathEmitter
{
    /// <summary>
    /// Smallest coordinate magnitude emitted as a real number (anything below this,
    /// positive or negative, prints as a bare <c>0</c>).
    /// </summary>
    private const double Epsilon = 0.0005;

    /// <summary>
    /// Emits the full q/rg/Q-wrapped path-paint snippet for <paramref name="glyphIds"/>, laid out
    /// consecutively along the baseline (<paramref name="letterSpacing"/> default 0, applied as
    /// an extra advance-only term). One fill colour is emitted once for the whole run; every
    /// contour adds path geometry, with one <c>f</c> closing each glyph's paint.
    /// </summary>
    /// <param name="fontData">The embedded TrueType font's raw bytes.</param>
    /// <param name="fontIndex">Collection face to parse (<c>0</c> for a standalone font file).</param>
    /// <param name="glyphIds">Font GIDs, one per run position; a gid with no outline (e.g. a space
    /// glyph) contributes only its advance.</param>
    /// <param name="x">PDF x of the run's baseline origin.</param>
    /// <param name="baselineY">PDF y of the run's baseline.</param>
    /// <param name="fontSize">Size in PDF points — drives the font-unit->point scale.</param>
    /// <param name="rgb">
    /// <c>[r, g, b]</c> each 0..1. Values are clamped; a missing or short array paints black.
    /// </param>
    /// <param name="letterSpacing">Optional extra advance added after every glyph.</param>
    /// <param name="horizontalScale">
    /// Optional horizontal-scaling factor (e.g. <c>0.85</c>) applied to every glyph's outline
    /// and advance; non-positive or NaN values fall back to 1.
    /// </param>
    public static byte[] EmitGlyphRun(byte[] fontData, int fontIndex, IList<int> glyphIds, double x, double baselineY, double fontSize, double[] rgb, double letterSpacing = 0, double horizontalScale = 1)
    {
        // An empty or null run returns an empty array before the font is parsed, so no stray q/Q
        // pair is written for nothing.
        if (glyphIds == null || glyphIds.Count == 0) return System.Array.Empty<byte>();
        var units = TrueTypeGlyphOutlines.UnitsPerEm(fontData, fontIndex);
        // Zero or negative units-per-em would make the font-unit scale infinite or flip its sign,
        // so such a font yields an empty array instead.
        if (units <= 0) return System.Array.Empty<byte>();
        if (horizontalScale <= 0 || double.IsNaN(horizontalScale)) horizontalScale = 1;
        // A non-finite size would turn every coordinate into NaN or infinity; those would print as
        // 0 and collapse every glyph onto the origin, so nothing is emitted.
        if (double.IsNaN(fontSize) || double.IsInfinity(fontSize)) return System.Array.Empty<byte>();

        var scale = fontSize / units;
        // Only x takes the horizontal scale; y keeps the plain scale. With a 1000-unit em, size 12
        // and scale 0.85: scale = 0.012, scaleX = 0.0102.
        var scaleX = scale * horizontalScale;

        // Sizing up front to a conservative per-glyph estimate keeps the builder from
        // repeatedly growing across a typical run.
        var sb = new StringBuilder(256 + glyphIds.Count * 192);
        // The leading newline keeps the snippet's first operator apart from whatever token ends
        // the content it is appended to.
        sb.Append('\n');
        sb.Append("q\n");
        // The colour is set once inside q, so it is restored by the closing Q and does not reach
        // later content.
        AppendColor(sb, rgb);

        var buf = new ContourBuffer(sb);
        // Delegates created once so the per-contour walk below does not allocate new ones
        // for every contour.
        System.Action<double, double> moveTo = buf.MoveTo;
        System.Action<double, double> lineTo = buf.LineTo;
        System.Action<double, double, double, double> quadTo = buf.QuadTo;
        System.Action closeContour = buf.Close;

        var penX = x;
        for (var i = 0; i < glyphIds.Count; i++)
        {
            var gid = glyphIds[i];
            // A gid with no outline at all (e.g. a space glyph) costs nothing but its advance:
            // no path-paint operators are emitted for it.
            var outline = TrueTypeGlyphOutlines.GetOutline(fontData, fontIndex, gid);
            // A null outline or one with no contours writes no f, so an empty path is never
            // painted.
            if (outline != null && outline.Contours.Count > 0)
            {
                foreach (var contour in outline.Contours)
                    TrueTypeGlyphOutlines.WalkContour(contour, scaleX, 0, 0, scale, penX, baselineY, moveTo, lineTo, quadTo, closeContour);
                // f (non-zero winding) fills the glyph's contours.
                sb.Append("f\n");
            }

            // When the outline was already fetched, its advance is reused so the font is not
            // parsed a second time for it.
            penX += AdvanceOf(fontData, fontIndex, gid, outline, scale, letterSpacing, horizontalScale);
        }

        sb.Append("Q\n");
        return ToLatin1(sb);
    }

    /// <summary>
    /// Total advance length of <paramref name="glyphIds"/> in PDF points at
    /// <paramref name="fontSize"/> — the same per-glyph advance the run walk adds to its cursor
    /// (advance-only space glyphs included), so a caller can right-align or centre a run first
    /// and then pass the resulting x to <see cref="EmitGlyphRun"/>.
    /// </summary>
    public static double MeasureRun(byte[] fontData, int fontIndex, IList<int> glyphIds, double fontSize, double letterSpacing = 0, double horizontalScale = 1)
    {
        if (glyphIds == null || glyphIds.Count == 0) return 0;
        var units = TrueTypeGlyphOutlines.UnitsPerEm(fontData, fontIndex);
        if (units <= 0) return 0;
        if (horizontalScale <= 0 || double.IsNaN(horizontalScale)) horizontalScale = 1;
        var scale = fontSize / units;
        double length = 0;
        for (var i = 0; i < glyphIds.Count; i++)
            length += AdvanceOf(fontData, fontIndex, glyphIds[i], known: null, scale, letterSpacing, horizontalScale);
        return length;
    }

    static double AdvanceOf(byte[] fontData, int fontIndex, int gid, GlyphOutline known, double scale, double letterSpacing, double horizontalScale)
    {
        var adv = known != null ? known.AdvanceWidth : TrueTypeGlyphOutlines.AdvanceWidth(fontData, fontIndex, gid);
        // Letter spacing is added before the horizontal scale, so it is scaled too: advance 500
        // units, scale 0.012, spacing 1, scale factor 0.5 gives (6 + 1) * 0.5 = 3.5.
        return (adv * scale + letterSpacing) * horizontalScale;
    }

    /// <summary>
    /// Writes a DeviceRGB <c>rg</c> operator. Each component is clamped to 0..1 (NaN as 0);
    /// a null or short <paramref name="rgb"/> yields black.
    /// </summary>
    static void AppendColor(StringBuilder sb, double[] rgb)
    {
        double r = 0, g = 0, b = 0;
        // With fewer than three components none of them are used, not even the first, and the
        // colour stays black.
        if (rgb != null && rgb.Length >= 3)
        {
            r = Clamp01(rgb[0]);
            g = Clamp01(rgb[1]);
            b = Clamp01(rgb[2]);
        }

        AppendNum(sb, r);
        sb.Append(' ');
        AppendNum(sb, g);
        sb.Append(' ');
        AppendNum(sb, b);
        sb.Append(" rg\n");
    }

    static double Clamp01(double v)
    {
        if (double.IsNaN(v)) return 0;
        if (v < 0) return 0;
        if (v > 1) return 1;
        return v;
    }

    /// <summary>
    /// Near-zero and non-finite values all collapse to a verbatim <c>0</c>; everything else goes
    /// through <c>ToString("0.###")</c> on <see cref="CultureInfo.InvariantCulture"/>.
    /// </summary>
    static void AppendNum(StringBuilder sb, double v)
    {
        // The check also catches infinities, which a plain "0.###" format would print as the
        // culture's infinity symbol instead of a number.
        if (double.IsNaN(v) || double.IsInfinity(v) || System.Math.Abs(v) < Epsilon)
        {
            sb.Append('0');
            return;
        }
        // Round-trip: 12.34567 prints as 12.346, and 0.0004 is caught above and prints as 0. A
        // value just over Epsilon, such as 0.0006, rounds to 0.001.
        sb.Append(v.ToString("0.###", CultureInfo.InvariantCulture));
    }

    /// <summary>Latin-1 projection of the run's builder; characters above 0xFF become '?'.</summary>
    static byte[] ToLatin1(StringBuilder sb)
    {
        var n = sb.Length;
        var bytes = new byte[n];
        for (var i = 0; i < n; i++)
        {
            var ch = sb[i];
            // Output built here is digits, spaces, operator letters and newlines, so the '?'
            // substitution only guards against an unexpected character.
            bytes[i] = ch > 0xFF ? (byte)'?' : (byte)ch;
        }
        return bytes;
    }

    /// <summary>
    /// Per-contour accumulator holding a contour's segments until the whole contour is known,
    /// so an all-straight contour can be recognised and given its extra midpoint vertex on the
    /// first edge before anything is written.
    /// </summary>
    private sealed class ContourBuffer
    {
        readonly StringBuilder _sb;
        double _sx, _sy;
        double _cx, _cy;
        /// <summary>
        /// The segment kind is told apart by array length alone: 2 for a line, 6 for a cubic.
        /// </summary>
        readonly List<double[]> _segments = new(16); // buffered: 2 values = l(x,y), 6 values = c

        public ContourBuffer(StringBuilder sb)
        {
            _sb = sb;
        }

        /// <summary>
        /// Starts a new contour, first writing out a previous contour that still has buffered
        /// segments (left open, without <c>h</c>).
        /// </summary>
        public void MoveTo(double x, double y)
        {
            // A MoveTo with nothing buffered writes nothing. A contour with only a start point and
            // no segments therefore emits no m.
            if (_segments.Count > 0)
                Flush(false);
            _sx = _cx = x;
            _sy = _cy = y;
        }

        public void LineTo(double x, double y)
        {
            _segments.Add(new[] { x, y });
            _cx = x;
            _cy = y;
        }

        /// <summary>
        /// The cubic's first control point is measured from the current point, so _cx/_cy must hold
        /// the previous segment's end before this runs.
        /// </summary>
        public void QuadTo(double qx, double qy, double ex, double ey)
        {
            // Quadratic Bézier (qx, qy) -> (ex, ey) expressed as the equivalent cubic with
            // both inner control points at 2/3 of the way from their endpoint to the
            // quadratic control point.
            var c1x = _cx + (2.0 / 3.0) * (qx - _cx);
            var c1y = _cy + (2.0 / 3.0) * (qy - _cy);
            var c2x = ex + (2.0 / 3.0) * (qx - ex);
            var c2y = ey + (2.0 / 3.0) * (qy - ey);
            _segments.Add(new[] { c1x, c1y, c2x, c2y, ex, ey });
            _cx = ex;
            _cy = ey;
        }

        /// <summary>
        /// Close always flushes, even with no segments, which still writes the m and h for a
        /// degenerate contour.
        /// </summary>
        public void Close() => Flush(true);

        void Flush(bool close)
        {
            AppendNum(_sb, _sx);
            _sb.Append(' ');
            AppendNum(_sb, _sy);
            _sb.Append(" m\n");
            // This check must run before the loop, because it inspects the whole buffered contour,
            // including its last edge.
            var fourStraight = IsFourStraightEdges();
            for (var i = 0; i < _segments.Count; i++)
            {
                var seg = _segments[i];
                if (seg.Length == 2)
                {
                    // The extra vertex is the midpoint of the start point and the first edge's
                    // end: start (0,0), first edge to (10,0) writes "5 0 l" before "10 0 l".
                    if (i == 0 && fourStraight)
                    {
                        AppendNum(_sb, (_sx + seg[0]) / 2.0);
                        _sb.Append(' ');
                        AppendNum(_sb, (_sy + seg[1]) / 2.0);
                        _sb.Append(" l\n");
                    }
                    AppendNum(_sb, seg[0]);
                    _sb.Append(' ');
                    AppendNum(_sb, seg[1]);
                    _sb.Append(" l\n");
                    continue;
                }
                for (var j = 0; j < 6; j++)
                {
                    AppendNum(_sb, seg[j]);
                    _sb.Append(j == 5 ? " c\n" : " ");
                }
            }
            if (close)
                _sb.Append("h\n");

            // Clearing here is what lets the next MoveTo tell an already flushed contour from a
            // pending one.
            _segments.Clear();
        }

        /// <summary>
        /// True when the buffered contour consists only of straight edges: exactly three that do
        /// not land on the start point, optionally followed by a final one that does.
        /// </summary>
        bool IsFourStraightEdges()
        {
            var straights = 0; // straight edges that do not land on the start point
            for (var i = 0; i < _segments.Count; i++)
            {
                var s = _segments[i];
                if (s.Length != 2) return false; // any curve segment
                // Closeness to the start uses the same Epsilon as number printing, so endpoints
                // that would print identically count as landing on the start.
                if (Math.Abs(s[0] - _sx) < Epsilon && Math.Abs(s[1] - _sy) < Epsilon)
                {
                    // Landing on the start point is only allowed as the contour's final edge.
                    if (i != _segments.Count - 1) return false;
                }
                else straights++;
            }
            // Three edges away from the start is required: a triangle whose closing edge lands on
            // the start still counts as true, while a four-sided box with no closing edge does
            // not.
            return straights == 3;
        }
    }
}
