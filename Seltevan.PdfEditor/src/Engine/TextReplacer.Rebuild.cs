using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Replaces "equivalent" text in a PDF by navigating the content stream's text operators.
/// "Equivalent" means the text after normalisation (casefold + accent removal) matches the
/// normalised search term. This handles typographic/encoding differences like
/// "Montreal" (plain C) vs "Montréal" (accented É) vs "Montréal" (French quote style).
///
/// Algorithm:
///   1. For each normalised-equal occurrence in the logical text:
///      a. Find the operand range(s) that cover it
///      b. Re-encode only the replaced text using the same font
///      c. Apply Tc / Tz adjustment to fit within the original bounding box
/// </summary>
internal partial class TextReplacer
{
    /// <summary>
    /// Fallback metrics-probe font for codepoints with no metric source (e.g. CJK characters):
    /// every WinAnsi byte gets its Helvetica glyph width. This keeps the display render's
    /// Tc/Tz auto-fit working instead of treating the insert as unfittable — rejecting it
    /// leaves the char invisible in the canvas preview while the saved PDF still carries it
    /// (the CJK fallback font's own glyphs, which the zero-width metrics don't model) and it
    /// then pops into view after a reload. Shared read-only; never registered in the font
    /// table, so it's a pure measurement stand-in and no save-side logic can see its name.
    /// </summary>
    private static readonly Lazy<FontInfo> _fbMetricsFont = new(() =>
    {
        // The default width of 500 only covers codes below 0x20, since every byte from 0x20 to
        // 0xFF gets an explicit entry below.
        var f = new FontInfo { FontName = "__FBMETRICS", HasWidthData = true, DefaultWidth = 500 };
        for (var b = 0x20; b <= 0xFF; b++)
        {
            var ch = TextEncoder.DecodeWinAnsi([(byte)b]);
            // A byte that WinAnsi decodes to nothing keeps the 500 default, so every probed code
            // has a nonzero width and the fit never divides by an empty run.
            f.GlyphWidths[b] = ch.Length > 0 ? GetHelveticaWidth(ch[0]) : 500;
        }
        return f;
    });

    internal static byte[] RebuildContentStream(List<ContentOperator> operators, byte[]? originalData)
    {
        // Latin-1 maps each char 0-255 to the byte of the same value, so operand strings built
        // from raw PDF bytes come back out unchanged.
        var encoding = Encoding.GetEncoding("iso-8859-1");
        using var ms = new MemoryStream();

        foreach (var op in operators)
        {
            if (op.Deleted) continue;

            // BI is a SYNTHETIC operator (no Operands — Colons/DecodePairs/RawBytes only);
            // the `op.Operands.Count>0` serializer path emits nothing for it, silently
            // dropping every inline image on any content-stream rewrite (~34% of articles
            // render at least one = most magazine pages). RawBytes always holds the complete
            // original `BI … ID … EI` source, so use it as-is; terminate with a newline when
            // the source had none before EI, because the generic `..EI` origin op that
            // RawBytes embeds redundantly would otherwise butt against the preceding operator
            // (e.g. "…Q/P27 gs1 0 0 1 264.03 257.47 cmBI…").
            if (op.Operator == "BI")
            {
                // A BI without RawBytes is dropped from the output, because its Operands hold
                // nothing the generic path could serialise.
                if (op.RawBytes != null)
                {
                    ms.Write(op.RawBytes, 0, op.RawBytes.Length);
                    // The newline keeps the EI from running into the next operator's bytes; an
                    // empty RawBytes writes nothing, so it needs no separator.
                    if (op.RawBytes.Length > 0 && op.RawBytes[^1] != (byte)'\n')
                    {
                        var newline = new byte[] { (byte)'\n' };
                        ms.Write(newline, 0, 1);
                    }
                }
                continue;
            }

            // Byte-identity preservation. Unchanged ops (Modified == false) are
            // written back VERBATIM from the original buffer instead of being transcoded.
            // PDF strings are raw bytes 1:1 with Latin-1 chars, so decode → re-encode
            // through the ISO-8859-1 Encoding is lossless for normal operands, but once an
            // operand carries a lone high surrogate (see TextParser's invalid-UTF-8
            // handling) or is a Form4/5-era string partially morphed by an unrelated edit,
            // the round-trip emits 3-byte UTF-8 and shifts every subsequent downstream byte
            // in the stream — observed on 'Chinese (ancient).pdf' p21: single Tf
            // 499 → 506,535 bytes after Montréal→Montrea-l. Falls back to transcoding if
            // the recorded range is invalid (ByteLength 0 = synthesized op).
            if (!op.Modified && op.ByteLength > 0 && originalData != null
                && op.ByteOffset + op.ByteLength <= originalData.Length)
            {
                // The bounds check above keeps this slice inside originalData, so a bad recorded
                // range falls through to re-serialisation instead of throwing.
                ms.Write(originalData, op.ByteOffset, op.ByteLength);
                // RawSpan never includes the terminator; the original delimiter sits right
                // after it (whitespace), so just make sure the preceding operator is still
                // delimited if the original had none.
                if (originalData[op.ByteOffset + op.ByteLength - 1] is not (byte)'\n')
                    ms.WriteByte((byte)'\n');
                continue;
            }

            // Modified, synthesised or out-of-range ops are rebuilt as operands joined by spaces,
            // then the operator and a newline, so every op ends up delimited.
            var sb = new StringBuilder();
            foreach (var operand in op.Operands)
            {
                sb.Append(operand.ToPdfString());
                sb.Append(' ');
            }
            sb.Append(op.Operator);
            sb.Append('\n');

            var bytes = encoding.GetBytes(sb.ToString());
            ms.Write(bytes, 0, bytes.Length);
        }

        return ms.ToArray();
    }

    private class TextRun
    {
        public FontInfo Font = null!;
        public List<int> OperatorIndices = [];
        public List<FontInfo> SegmentFonts = [];

        /// <summary>
        /// Any segment index outside SegmentFonts, including negatives and the whole list when it
        /// is empty, falls back to the run's Font.
        /// </summary>
        public FontInfo FontAt(int seg)
        {
            if (seg >= 0 && seg < SegmentFonts.Count)
                return SegmentFonts[seg];
            return Font;
        }

        /// <summary>Font of the first segment whose operator index is at or after
        /// <paramref name="opIdx"/> (binary search over the ascending indices).</summary>
        public FontInfo FontAtOrAfter(int opIdx)
        {
            var lo = 0;
            var hi = OperatorIndices.Count - 1;
            // found stays -1 when every recorded index is below opIdx, and the run's Font is
            // returned then.
            var found = -1;
            while (lo <= hi)
            {
                var mid = (lo + hi) >> 1;
                // Keeps the leftmost match by narrowing hi, so equal operator indices resolve to
                // the earliest segment. This relies on OperatorIndices being ascending.
                if (OperatorIndices[mid] >= opIdx)
                {
                    found = mid;
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }
            if (found < 0)
                return Font;
            // found indexes OperatorIndices, and FontAt reuses it as a segment index, so the two
            // lists must stay aligned position for position.
            return FontAt(found);
        }

        /// <summary>
        /// The comparison is by reference, so two equal-valued FontInfo instances still count as
        /// mixed. A run with no segment fonts is never mixed.
        /// </summary>
        public bool HasMixedFonts(int firstSeg, int lastSeg)
        {
            if (SegmentFonts.Count == 0)
                return false;
            var first = FontAt(firstSeg);
            // The loop stops at the end of SegmentFonts, so a lastSeg past the end is clamped
            // rather than throwing.
            for (var i = firstSeg + 1; i <= lastSeg && i < SegmentFonts.Count; i++)
            {
                if (!ReferenceEquals(SegmentFonts[i], first))
                    return true;
            }
            return false;
        }
    }

    private class MatchedLineGeom
    {
        public double StartX;
        public double Y;
        public double FontSize = 12;
        public double ScaleA = 1;
        /// <summary>
        /// MaxValue means no later text was found on the line, so there is no right-hand limit on
        /// the room available.
        /// </summary>
        public double NextTextXAfterLast = double.MaxValue;
    }

    private class TailShiftTarget
    {
        public ContentOperator Op = null!;
        public int OperandIdx;
        public double Factor;
    }

    private class CtmXMemo
    {
        public int Index;
        public double TranslateX;
        public int OpCount = -1;
        public double ScaleX = 1;
        public Stack<(double, double)> Stack = new();
    }

    private sealed class GraphicsStateSnapshot
    {
        public double CtmScaleX;
        public double CtmTranslateX;
        public double FillR;
        public double FillG;
        public double FillB;
        public double StrokeR;
        public double StrokeG;
        public double StrokeB;
        public int Tr;
        public double Tz;
        public double Tc;
        public double Tw;
        public FontInfo? Font;
        public string? FontName;
        public double FontSize;
    }

    private class GapEntry
    {
        public double Y;
        public double Delta;
        public double PenEndOrig;
        public double MatchStartX;
        public int LastFlagOpIdx;
        public int CtmGen;
    }

    private class FlowBlockInfo
    {
        public int BtIdx;
        public int EtIdx;
        public bool HadDelta;
        public List<(double X, double Ox)> Events = [];
        public List<double> Baselines = [];
        public double Size = 12;
    }

    private class GapLine
    {
        public int Gen;
        public double Y;
        public double FlagDelta;
        /// <summary>
        /// Left starts at MaxValue and Right at MinValue, so HasWidth stays false until at least
        /// one extent has widened both.
        /// </summary>
        public bool HasWidth => Right > Left;
        public double Left = double.MaxValue;
        public double Right = double.MinValue;
        public double CtmScale = 1;
        public List<GapAnchor> Anchors = [];
    }

    private class GapAnchor
    {
        public int OpIdx;
        public double TmA = 1;
    }

    internal class TextFittingResult
    {
        public double Tc { get; set; }
        public double Tw { get; set; }
        public double Tz { get; set; }
        public double FontSize { get; set; }
        public double OverflowUser { get; set; }

        /// <summary>
        /// Each tolerance keeps float noise from forcing a rewrite. For example, a Tz that moves
        /// from 100 to 100.05 stays below 0.1 and is left alone.
        /// </summary>
        public bool NeedsTcChange(double originalTc) => Math.Abs(Tc - originalTc) > 0.001;
        public bool NeedsTwChange(double originalTw) => Math.Abs(Tw - originalTw) > 0.001;
        public bool NeedsTzChange(double originalTz) => Math.Abs(Tz - originalTz) > 0.1;
        public bool NeedsFontSizeChange(double originalSize) => Math.Abs(FontSize - originalSize) > 0.01;
    }

    private enum GapLineAlign
    {
        Left,
        Center,
        Right,
    }
}
