using System;
using System.Collections.Generic;
namespace Seltevan.PdfEditor.Engine
{
    /// <summary>Pure, dependency-free geometry/text helpers for organic line editing — kept
    /// separate from the stream surgery so they can be reasoned about and tested in
    /// isolation (no engine state, no fonts).</summary>
    internal static class LineGeometry
    {
        /// <summary>One wrap-candidate source line: its horizontal extent and the vertical extent
        /// of the glyphs it occupies ABOVE/BELOW its baseline. Used to capture a paragraph's own
        /// line pitch (<see cref="MeasuredLeading"/>) so an inserted line lands on the next free
        /// authored line instead of overlapping the existing text.</summary>
        internal struct LineExtent { public double X0, X1, Y0, Y1;
            public LineExtent(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; } }

        /// <summary>Splits host text at explicit line-break markers (so Enter / pasted multi-line
        /// text becomes separate wrap-candidate lines instead of one long wrapped line). Recognized
        /// separators are a real CR / LF and the escape <c>\n</c>; the doubly-escaped <c>\\n</c>
        /// is kept as literal text. Lines are trimmed; leading and trailing blank lines are dropped
        /// and each interior run of blank lines collapses to one empty line. At least one line is
        /// always returned, so a caller's <c>lines[0]</c> guard still works. Pure (no state), so it
        /// is directly testable.</summary>
        internal static List<string> SplitExplicitLines(string text)
        {
            var raw = new List<string>();
            if (string.IsNullOrEmpty(text)) { raw.Add(string.Empty); return raw; }
            var cur = new System.Text.StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // CR LF is consumed as a single break; a lone CR also breaks.
                if (c == '\r') { raw.Add(cur.ToString()); cur.Length = 0; i += (i + 1 < text.Length && text[i + 1] == '\n') ? 2 : 1; continue; }
                if (c == '\n') { raw.Add(cur.ToString()); cur.Length = 0; i++; continue; }
                if (c == '\\')
                {
                    // The doubly escaped form is checked first so "\\n" stays as backslash plus n
                    // and does not split the line.
                    if (i + 2 < text.Length && text[i + 1] == '\\' && text[i + 2] == 'n') { cur.Append('\\').Append('n'); i += 3; continue; }
                    if (i + 1 < text.Length && text[i + 1] == 'n') { raw.Add(cur.ToString()); cur.Length = 0; i += 2; continue; }
                }
                cur.Append(c); i++;
            }
            raw.Add(cur.ToString());
            var outp = new List<string>(raw.Count);
            bool pendingBlank = false;
            for (int k = 0; k < raw.Count; k++)
            {
                string line = raw[k].Trim();
                // Blanks before the first text line are dropped; interior blanks only set a flag,
                // so trailing blanks never emit a line.
                if (line.Length == 0) { if (outp.Count > 0) pendingBlank = true; continue; }
                if (pendingBlank) { outp.Add(string.Empty); pendingBlank = false; }
                outp.Add(line);
            }
            if (outp.Count == 0) outp.Add(string.Empty);
            return outp;
        }

        /// <summary>Flatten explicit line breaks to single spaces for callers that store the
        /// text ONE-LINE by design (a single <c>Tj</c>, e.g. pre-fill at a fixed anchor).
        /// Wrap-candidates must KEEP their breaks — this is for the single-line paths only.
        /// Pure, so it is directly testable.</summary>
        internal static string FlattenBreaks(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            var lines = SplitExplicitLines(text);
            // Several lines join with single spaces; a result from SplitExplicitLines always has
            // at least one entry, so the trailing fallback to the input is not reached.
            return lines.Count > 1 ? string.Join(" ", lines.ToArray()) : (lines.Count == 1 ? lines[0] : text);
        }

        // ── Right-side obstacles (real object bounding boxes) ──────────────────────────
        // Organic line growth must consider the geometry of the objects on the line's right
        // side and below it.

        /// <summary>Stable identity for a content item: its stream + op range + subpath.</summary>
        internal static long ItemKey(ContentItem it)
            => unchecked(((((long)it.StreamObjNum * 1000003L) ^ it.OpStart) * 1000003L ^ it.OpEnd) * 1000003L ^ it.SubpathIndex);

        /// <summary>A FILLED path that encloses the host's band on every side by more than 1pt.
        /// Such a path is the paragraph's own background backdrop, not an ordinary obstacle.</summary>
        internal static bool IsContainingPanel(ContentItem it, double[] hb)
        {
            if (it.Kind != ContentItemKind.Path) return false;
            if (it.Paint != PathPaint.Fill && it.Paint != PathPaint.FillStroke) return false;
            // Each side must clear the host band by more than 1pt; a fill that only matches the
            // band exactly counts as an ordinary obstacle.
            return it.Bounds[0] <= hb[0] - 1.0 && it.Bounds[2] >= hb[2] + 1.0
                && it.Bounds[1] <= hb[1] - 1.0 && it.Bounds[3] >= hb[3] + 1.0;
        }

        /// <summary>A raster that straddles <paramref name="left"/> and fully covers the band
        /// vertically (a tile photo behind its title), so it is context, not a wrap obstacle.</summary>
        internal static bool IsBackdropImage(ContentItem it, double left, double bandY0, double bandY1)
        {
            if (it.Kind != ContentItemKind.Image && it.Kind != ContentItemKind.InlineImage) return false;
            return it.Bounds[0] <= left - 1.0 && it.Bounds[2] >= left + 1.0
                && it.Bounds[1] <= bandY0 - 1.0 && it.Bounds[3] >= bandY1 + 1.0;
        }

        /// <summary>The HIGHEST-reaching obstacle edge at or below <paramref name="under"/>, starting
        /// from <paramref name="top"/>. Items without bounds, items outside the
        /// <paramref name="left"/>..<paramref name="right"/> column and the host's own items are
        /// skipped. An ordinary obstacle contributes its top edge; a containing panel contributes
        /// its bottom edge instead.</summary>
        internal static double HighestObstacle(List<ContentItem> items, HashSet<long> own,
            double[] hb, double left, double right, double under, double top)
        {
            if (items == null) return top;
            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                if (it == null || it.Bounds == null || it.Bounds.Length < 4) continue;
                // Half-open column test with a 0.01pt tolerance: an item merely touching the left
                // or right edge is not in the column.
                if (it.Bounds[0] >= right - 0.01 || it.Bounds[2] <= left + 0.01) continue;
                if (own.Contains(ItemKey(it))) continue;
                if (IsContainingPanel(it, hb))
                {
                    // A containing panel encloses the host band, so its top edge lies above the
                    // text; only its bottom edge can stop growth downward.
                    if (it.Bounds[1] <= under && it.Bounds[1] > top) top = it.Bounds[1];
                }
                else
                {
                    if (it.Bounds[3] <= under && it.Bounds[3] > top) top = it.Bounds[3];
                }
            }
            return top;
        }

        /// <summary>Left edge of the first raster whose left edge is at/right of
        /// <paramref name="from"/> and whose vertical extent overlaps the host band; the obstacle
        /// wrap room clamps to it so a next line never reads through a picture.</summary>
        internal static double FirstImageEdge(List<ContentItem> images, double bandY0, double bandY1, double from)
        {
            if (images == null) return double.PositiveInfinity;
            for (int k = 0; k < images.Count; k++)
            {
                // Entries are not null-checked here; each image must carry a four-element Bounds
                // array.
                var b = images[k].Bounds;
                // Unlike the text scan, this returns the first match in list order, not the
                // leftmost, so the list order decides which picture clamps the room.
                if (b[0] < from - 0.01) continue;
                if (Math.Min(bandY1, b[3]) - Math.Max(bandY0, b[1]) <= 0) continue;
                return b[0];
            }
            return double.PositiveInfinity;
        }

        /// <summary>Leftmost left edge of the non-blank texts whose left edge is at/right of
        /// <paramref name="from"/>, that overlap the host band, and that are a different element
        /// from the host (see <see cref="OtherElement"/>) — the wrap room clamps to it so text
        /// never reaches THROUGH another text.</summary>
        internal static double FirstTextEdge(List<ContentItem> texts, double bandY0, double bandY1,
            double from, double baselineY, double size)
        {
            double best = double.PositiveInfinity;
            if (texts == null || size <= 0) return best;
            for (int k = 0; k < texts.Count; k++)
            {
                var f = texts[k];
                if (f == null || f.Bounds == null || f.Bounds.Length < 4) continue;
                if (f.Bounds[0] < from - 0.01) continue;
                // Skips before the costlier checks any item that cannot improve on the leftmost
                // edge already found.
                if (f.Bounds[0] >= best) continue;
                if (string.IsNullOrWhiteSpace(f.Text)) continue;
                if (Math.Min(bandY1, f.Bounds[3]) - Math.Max(bandY0, f.Bounds[1]) <= 0.1) continue;
                if (!OtherElement(f, baselineY, size)) continue;
                best = f.Bounds[0];
            }
            return best;
        }

        /// <summary>True when <paramref name="it"/> is a DIFFERENT text element from a host line
        /// with baseline <paramref name="baselineY"/> and nominal size <paramref name="size"/>:
        /// its estimated baseline differs by at least 0.35 of the larger size
        /// (superscript/subscript), or the ratio of the two sizes is at least 1.5.</summary>
        internal static bool OtherElement(ContentItem it, double baselineY, double size)
        {
            double sf = it.FontSize > 0.1 ? it.FontSize : size;
            double hi = Math.Max(size, sf), lo = Math.Max(0.1, Math.Min(size, sf));
            // Bounds[1] is treated as the descender bottom, so the estimated baseline sits
            // 0.25×size above it; e.g. host size 10 at baseline 700 and a size 6 item whose bottom
            // is 705.5 estimates 707, 7 ≥ 3.5, so it counts as a separate element.
            bool differentBaseline = Math.Abs(it.Bounds[1] + 0.25 * sf - baselineY) >= 0.35 * hi;
            return differentBaseline || hi / lo >= 1.5;
        }

        /// <summary>Left edge of the first PATH/VECTOR item whose left edge is at/right of
        /// <paramref name="from"/> (ascending stream order) and whose vertical extent overlaps the
        /// host band — the retyped paragraph's wrap room clamps to it so a wrapped word never reads
        /// through a line drawing. Container fills (<see cref="IsContainingPanel"/>) and the items in
        /// <paramref name="skip"/> (the paragraph's own paths) are ignored.</summary>
        internal static double FirstPathEdge(List<ContentItem> paths, HashSet<long> skip,
            double[] hb, double bandY0, double bandY1, double from)
        {
            if (paths == null) return double.PositiveInfinity;
            for (int k = 0; k < paths.Count; k++)
            {
                var it = paths[k];
                if (it == null || it.Bounds == null || it.Bounds.Length < 4) continue;
                if (it.Bounds[0] < from - 0.01) continue;
                if (skip != null && skip.Contains(ItemKey(it))) continue;
                if (IsContainingPanel(it, hb)) continue;
                if (Math.Min(bandY1, it.Bounds[3]) - Math.Max(bandY0, it.Bounds[1]) <= 0.1) continue;
                return it.Bounds[0];
            }
            return double.PositiveInfinity;
        }

        /// <summary>The right bound for new text. Never more restrictive than the old fixed
        /// pre-fill width (max(<paramref name="rightmostContent"/>, page right − 36) — the
        /// established room every existing pre-fill byte had), so previously typed text is never
        /// re-wrapped; organic growth extends only within real body area up to the page margin.</summary>
        internal static double PageRightLimit(double[] box, double rightmostContent)
        {
            // Limit stays between page right − 36 and page right − 2: content reaching past the
            // 36pt margin widens it, but never past 2pt from the edge.
            double hard = box[2] - 2.0;
            double limit = box[2] - 36.0;
            if (rightmostContent > limit) limit = rightmostContent;
            if (limit > hard) limit = hard;
            return limit;
        }

        /// <summary>The paragraph's measured line pitch: the nearest line below and the nearest line
        /// above the band whose extent overlaps its <c>[lx0,lx1]</c> column each yield a pitch, which
        /// is taken only when it lies within <c>[size, 1.6×size]</c>. Of two usable pitches the
        /// tighter one wins; with none, the default of 1.2×<paramref name="size"/> is returned.</summary>
        internal static double MeasuredLeading(double bandY0, double bandY1, IList<LineExtent> pageLines,
            double size, double lx0, double lx1)
        {
            double dflt = 1.2 * size;
            if (pageLines == null || pageLines.Count < 1 || size <= 0) return dflt;
            double bestBelow = 0, distBelow = double.MaxValue;
            double bestAbove = 0, distAbove = double.MaxValue;
            for (int k = 0; k < pageLines.Count; k++)
            {
                var L = pageLines[k];
                if (L.X1 < lx0 || L.X0 > lx1) continue;
                // Lines with Y0 at or above the band's top count as "below" and lines with Y1 at
                // or below the band's bottom count as "above"; a line overlapping the band
                // vertically is ignored, so the host line never measures against itself.
                if (L.Y0 >= bandY1) { double dd = L.Y0 - bandY1; if (dd < distBelow) { distBelow = dd; bestBelow = LinePitch(L, bandY0, bandY1); } }
                else if (L.Y1 <= bandY0) { double dd = bandY0 - L.Y1; if (dd < distAbove) { distAbove = dd; bestAbove = LinePitch(L, bandY0, bandY1); } }
            }
            double lo = 1.0 * size, hi = 1.6 * size;
            double pitch = bestBelow >= lo && bestBelow <= hi ? bestBelow : 0;
            // A pitch outside [size, 1.6×size] is discarded; e.g. size 10 accepts 10..16, so a
            // neighbour 30pt away (a blank gap or another block) falls back to the 12pt default
            // rather than spreading lines.
            if (bestAbove >= lo && bestAbove <= hi && (pitch <= 0 || bestAbove < pitch)) pitch = bestAbove;
            if (pitch <= 0) return dflt;
            return pitch;
        }

        /// <summary>The pitch for a neighbour <paramref name="line"/>: the smaller of the distances
        /// between its top and the band's top and between its bottom and the band's bottom.</summary>
        private static double LinePitch(LineExtent line, double bandY0, double bandY1)
        {
            // Comparing like edges (top to top, bottom to bottom) gives a baseline-to-baseline
            // distance even when the two lines have different glyph heights; the smaller of the
            // two resists one tall glyph inflating the pitch.
            double dFar = Math.Abs(line.Y1 - bandY1), dNear = Math.Abs(line.Y0 - bandY0);
            return Math.Min(dFar, dNear);
        }

        /// <summary>The most lines that fit below <paramref name="baselineY"/> at
        /// <paramref name="leading"/>, given how far the last line's descenders (0.25 em below
        /// baseline, 0.4 em guard) may sink before the highest obstacle below or the bottom margin.
        /// Always at least one.</summary>
        internal static int MaxLinesBelow(List<ContentItem> paths, List<ContentItem> images,
            double[] box, double[] hb, double baselineY, double size, double leading, double left, double right,
            HashSet<long> own, List<ContentItem> texts = null)
        {
            if (leading <= 0) return 1;
            double under = baselineY - 0.25 * size;
            double bottom = box[1] + 36.0;
            bottom = HighestObstacle(paths, own, hb, left, right, under, bottom);
            bottom = HighestObstacle(images, own, hb, left, right, under, bottom);
            bottom = HighestObstacle(texts, own, hb, left, right, under, bottom);
            // Worked example: baseline 700, size 10, leading 12, obstacle top at 640 gives
            // floor((700 - 4 - 640) / 12) = 4, so n = 5 lines; a negative or tiny room still
            // yields the one-line minimum.
            int n = 1 + (int)Math.Floor((baselineY - 0.4 * size - bottom) / leading);
            return n < 1 ? 1 : n;
        }

        /// <summary>Greedy word-boundary wrap: words join with a single space while the candidate
        /// line's measured width stays within <paramref name="room"/>; when <paramref name="room"/>
        /// or <paramref name="measure"/> is unavailable the whole text comes back as one line.
        /// Lines never exceed <paramref name="room"/> except a lone word that is itself wider. Pure.</summary>
        internal static List<string> WrapWords(string text, double room, Func<string, double> measure)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text)) { lines.Add(string.Empty); return lines; }
            if (room <= 0 || measure == null) { lines.Add(text); return lines; }
            // Only the ASCII space separates words; tabs and other whitespace stay inside a word.
            string[] words = text.Split(' ');
            string cur = string.Empty;
            for (int w = 0; w < words.Length; w++)
            {
                string word = words[w];
                // Empty fragments (runs of spaces) fold into the current line verbatim;
                // collapsing them would silently rewrite the user's own spacing.
                if (word.Length == 0) { if (cur.Length > 0) cur += " "; continue; }
                string cand = cur.Length == 0 ? word : cur + " " + word;
                // The first word of a line is always accepted, so a word wider than room goes on
                // its own line instead of looping.
                if (cur.Length > 0 && measure(cand) > room)
                {
                    lines.Add(cur);
                    cur = word;
                }
                else cur = cand;
            }
            lines.Add(cur);
            return lines;
        }
    }
}
