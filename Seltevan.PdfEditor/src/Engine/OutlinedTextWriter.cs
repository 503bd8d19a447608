/*
 * Draws a string as filled glyph outlines taken from a font file instead of using a text-showing
 * operator, and can squeeze the run to fit a maximum width. EmitDetailed maps each code point,
 * surrogate pairs included, to a glyph id through the font program's Unicode map and records
 * unmapped characters that are not blank. It then narrows the run horizontally down to a floor
 * scale, and shrinks the size if the floor still overflows, before asking OutlinePathEmitter for
 * the path operators. Emit returns just the ops, width and size of that run, and MeasureWidth
 * repeats the mapping with no fitting.
 */
using System;
using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine
{
    internal sealed class OutlinedTextRun
    {
        public byte[] Ops = Array.Empty<byte>();
        public double Width;
        public double Size;
        public double HorizontalScale = 1.0;
        public List<string> MissingChars = new();
        public List<int> GlyphIds = new();

        /// <summary>
        /// A run counts as drawn only when it has both operators and at least one glyph.
        /// </summary>
        public bool HasContent => Ops.Length > 0 && GlyphIds.Count > 0;
    }

    /// <summary>
    /// Renders text as glyph outline paths (via <see cref="OutlinePathEmitter"/>)
    /// instead of emitting a <c>Tj</c>/<c>TJ</c> text-showing operator against
    /// a font resource.
    /// </summary>
    internal static class OutlinedTextWriter
    {
        private const double MinFontSize = 0.5;

        public static (byte[] Ops, double Width, double Size) Emit(
            FontCandidate font, string text,
            double x, double baselineY, double fontSize, double[]? rgb,
            double maxWidth, double minHorizontalScale = 0.8)
        {
            var run = EmitDetailed(font, text, x, baselineY, fontSize, rgb,
                maxWidth, minHorizontalScale);
            return (run.Ops, run.Width, run.Size);
        }

        public static OutlinedTextRun EmitDetailed(
            FontCandidate font, string text,
            double x, double baselineY, double fontSize, double[]? rgb,
            double maxWidth, double minHorizontalScale = 0.8)
        {
            // Its Size starts at the requested size so that early returns still report it.
            var run = new OutlinedTextRun { Size = fontSize };

            // For null font or empty text, the run keeps empty ops, zero width and the requested
            // size.
            if (font == null || string.IsNullOrEmpty(text)) return run;
            // The !(fontSize > 0) form also rejects NaN, since every comparison with NaN is false.
            if (!(fontSize > 0) || double.IsNaN(fontSize) || double.IsInfinity(fontSize))
                return run;

            byte[] data = font.LoadData();
            if (data == null || data.Length == 0) return run;
            if (TrueTypeGlyphOutlines.UnitsPerEm(data, font.FontIndex) <= 0)
                return run;

            var program = font.LoadProgram();
            if (program == null) return run;

            // Resolve every code point up front; characters without a glyph
            // are recorded as missing.
            for (int i = 0; i < text.Length; i += CodePointLength(text, i))
            {
                int cp = CodePointAt(text, i);
                // Glyph id 0 or below counts as unmapped, just like a missing code point.
                if (!program.UnicodeToGlyphId.TryGetValue(cp, out var glyphId) || glyphId <= 0)
                {
                    // Unmapped whitespace is left out of both lists, so it adds no width to the
                    // run.
                    if (cp <= 0xFFFF && char.IsWhiteSpace((char)cp))
                        continue; // Blank space needs no outline.

                    run.MissingChars.Add(cp <= 0xFFFF ? ((char)cp).ToString() : char.ConvertFromUtf32(cp));
                }
                else
                {
                    run.GlyphIds.Add(glyphId);
                }
            }

            // When no character has a glyph, the run is returned with no ops even if MissingChars
            // is filled.
            if (run.GlyphIds.Count == 0) return run;

            double size = fontSize;
            double hScale = 1.0;

            // A floor outside (0, 1], or NaN, falls back to 0.8.
            if (!(minHorizontalScale > 0) || minHorizontalScale > 1.0)
                minHorizontalScale = 0.8;

            double naturalWidth = OutlinePathEmitter.MeasureRun(
                data, font.FontIndex, run.GlyphIds, size, 0, 1.0);
            if (maxWidth > 0 && naturalWidth > maxWidth && naturalWidth > 0)
            {
                // Example: natural width 200 and maxWidth 150 give ratio 0.75, which the 0.8 floor
                // raises. The scaled width of 160 still overflows, so size is multiplied by
                // 150/160, taking 12 to 11.25.
                double ratio = maxWidth / naturalWidth;
                if (ratio < minHorizontalScale) ratio = minHorizontalScale;

                double scaledWidth = naturalWidth * ratio;
                if (scaledWidth > maxWidth && scaledWidth > 0)
                {
                    // hScale floor may leave the run wider than maxWidth;
                    // a smaller overall size restores a strict fit.
                    size *= maxWidth / scaledWidth;
                    // The size never drops below 0.5, even if the run then stays wider than
                    // maxWidth.
                    if (size < MinFontSize) size = MinFontSize;
                }

                hScale = ratio;
            }

            run.HorizontalScale = hScale;
            run.Size = size;
            // Width is measured again with the final size and scale, so callers get the drawn
            // width rather than the estimate.
            run.Width = OutlinePathEmitter.MeasureRun(
                data, font.FontIndex, run.GlyphIds, size, 0, hScale);
            // The same glyph list, size and scale are used for the operators as for the width, so
            // the two stay consistent.
            run.Ops = OutlinePathEmitter.EmitGlyphRun(
                data, font.FontIndex, run.GlyphIds,
                x, baselineY, size, rgb, 0, hScale);
            return run;
        }

        // Natural width of the text's supported glyphs at the given size.
        public static double MeasureWidth(FontCandidate font, string text, double fontSize)
        {
            if (font == null || string.IsNullOrEmpty(text)) return 0;
            if (!(fontSize > 0) || double.IsNaN(fontSize) || double.IsInfinity(fontSize))
                return 0;

            byte[] data = font.LoadData();
            if (data == null || data.Length == 0) return 0;

            var program = font.LoadProgram();
            if (program == null) return 0;

            var glyphIds = new List<int>(text.Length);
            for (int i = 0; i < text.Length; i += CodePointLength(text, i))
            {
                int cp = CodePointAt(text, i);
                // Unlike EmitDetailed, this skips unmapped characters silently and applies no
                // width limit.
                if (program.UnicodeToGlyphId.TryGetValue(cp, out var glyphId) && glyphId > 0)
                {
                    glyphIds.Add(glyphId);
                }
            }

            if (glyphIds.Count == 0) return 0;
            return OutlinePathEmitter.MeasureRun(data, font.FontIndex, glyphIds, fontSize, 0, 1.0);
        }

        internal static int CodePointAt(string s, int i)
        {
            // A lone or unpaired surrogate is returned as its own UTF-16 value.
            if (!char.IsHighSurrogate(s[i]) || i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]))
                return s[i];
            return char.ConvertToUtf32(s[i], s[i + 1]);
        }

        internal static int CodePointLength(string s, int i)
        {
            // Returns 2 only for a valid high/low surrogate pair, so the loops step over both
            // halves together.
            return (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) ? 2 : 1;
        }
    }
}
