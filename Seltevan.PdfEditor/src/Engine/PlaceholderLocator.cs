using System.Text;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// A "{{QR:Name}}" placeholder found in a page's text, with the bounds of its glyphs in the
/// page's content space (before any rotation of the page).
/// </summary>
internal sealed class FoundPlaceholder
{
    public string Name { get; set; } = "";
    public double MinX { get; set; }
    public double MinY { get; set; }
    public double MaxX { get; set; }
    public double MaxY { get; set; }
}

/// <summary>
/// Finds "{{QR:Name}}" placeholders in the text operators of one content stream and strips their
/// glyphs from the operators. A placeholder may be split over several Tj/TJ/'/" operators; the
/// text is decoded code by code with the page fonts (FontDecoder), so each character is tied to
/// the bytes that show it.
/// </summary>
internal static class PlaceholderLocator
{
    // The same default ascent/descent (fractions of the font size) and unknown-glyph width that
    // ContentGeometry boxes text with.
    private const double AscentEm = 0.75;
    private const double DescentEm = 0.25;
    private const int FallbackGlyphWidth = 500;

    // Braces are not allowed in the name, so an unclosed "{{QR:" cannot swallow a later
    // placeholder.
    private static readonly Regex Pattern = new Regex(@"\{\{QR:([^{}]+)\}\}", RegexOptions.CultureInvariant);

    /// <summary>One glyph code shown by a text operator.</summary>
    private sealed class Glyph
    {
        public ContentOperator Op = null!;
        /// <summary>Index of the string in the TJ array; 0 for Tj, ' and ".</summary>
        public int Item;
        public int ByteStart, ByteLength;
        /// <summary>The glyph's advance in TJ units (thousandths of the font size, unscaled).</summary>
        public double Units;
        public double[] Box = null!;
        public bool Removed;
    }

    /// <summary>Graphics state the text positions depend on; saved and restored by q/Q.</summary>
    private struct State
    {
        public Matrix3x2 Ctm;
        public FontInfo? Font;
        public double FontSize, CharSpacing, WordSpacing, HorizScale, Leading, Rise;
    }

    /// <summary>
    /// Returns the placeholders found in <paramref name="ops"/> and removes their glyphs from the
    /// operators. Text before and after a placeholder in the same operator stays where it was: the
    /// removed glyphs become a TJ position adjustment of the same width.
    /// </summary>
    public static List<FoundPlaceholder> FindAndRemove(List<ContentOperator> ops, Dictionary<string, FontInfo> fonts)
    {
        var glyphs = new List<Glyph>();
        var text = new StringBuilder();
        // The glyph that produced each character of text.
        var charGlyph = new List<int>();

        var gs = new State { Ctm = Matrix3x2.Identity, HorizScale = 1 };
        var stack = new Stack<State>();
        Matrix3x2 tm = Matrix3x2.Identity, tlm = Matrix3x2.Identity;

        foreach (var op in ops)
        {
            var o = op.Operands;
            switch (op.Operator)
            {
                case "q": stack.Push(gs); break;
                case "Q": if (stack.Count > 0) gs = stack.Pop(); break;
                case "cm":
                    if (o.Count >= 6) gs.Ctm = Matrix3x2.FromOperands(o, o.Count - 6).Concat(gs.Ctm);
                    break;
                case "BT": tm = tlm = Matrix3x2.Identity; break;
                case "Tf":
                    if (o.Count >= 2)
                    {
                        gs.Font = o[o.Count - 2] is PdfName name && fonts.TryGetValue(name.Value, out var f) ? f : null;
                        gs.FontSize = Num(o[o.Count - 1]);
                    }
                    break;
                case "Tc": if (o.Count >= 1) gs.CharSpacing = Num(o[o.Count - 1]); break;
                case "Tw": if (o.Count >= 1) gs.WordSpacing = Num(o[o.Count - 1]); break;
                case "Tz": if (o.Count >= 1) gs.HorizScale = Num(o[o.Count - 1]) / 100.0; break;
                case "TL": if (o.Count >= 1) gs.Leading = Num(o[o.Count - 1]); break;
                case "Ts": if (o.Count >= 1) gs.Rise = Num(o[o.Count - 1]); break;
                case "Td":
                case "TD":
                    if (o.Count >= 2)
                    {
                        double ty = Num(o[o.Count - 1]);
                        if (op.Operator == "TD") gs.Leading = -ty;
                        tm = tlm = Matrix3x2.Translation(Num(o[o.Count - 2]), ty).Concat(tlm);
                    }
                    break;
                case "Tm":
                    if (o.Count >= 6) tm = tlm = Matrix3x2.FromOperands(o, o.Count - 6);
                    break;
                case "T*":
                    tm = tlm = Matrix3x2.Translation(0, -gs.Leading).Concat(tlm);
                    break;
                case "'":
                case "\"":
                case "Tj":
                    if (op.Operator == "\"" && o.Count >= 3)
                    {
                        gs.WordSpacing = Num(o[o.Count - 3]);
                        gs.CharSpacing = Num(o[o.Count - 2]);
                    }
                    if (op.Operator != "Tj")
                        tm = tlm = Matrix3x2.Translation(0, -gs.Leading).Concat(tlm);
                    if (o.Count >= 1 && o[o.Count - 1] is PdfStr shown)
                        Show(op, 0, shown, gs, ref tm, glyphs, text, charGlyph);
                    break;
                case "TJ":
                    if (o.Count >= 1 && o[o.Count - 1] is PdfArray arr)
                    {
                        for (int i = 0; i < arr.Count; i++)
                        {
                            if (arr[i] is PdfStr s)
                                Show(op, i, s, gs, ref tm, glyphs, text, charGlyph);
                            else
                                tm = Matrix3x2.Translation(-Num(arr[i]) / 1000.0 * gs.FontSize * gs.HorizScale, 0).Concat(tm);
                        }
                    }
                    break;
            }
        }

        var found = new List<FoundPlaceholder>();
        foreach (Match m in Pattern.Matches(text.ToString()))
        {
            string name = m.Groups[1].Value.Trim();
            if (name.Length == 0) continue;
            var p = new FoundPlaceholder
            {
                Name = name,
                MinX = double.MaxValue, MinY = double.MaxValue,
                MaxX = double.MinValue, MaxY = double.MinValue,
            };
            for (int g = charGlyph[m.Index]; g <= charGlyph[m.Index + m.Length - 1]; g++)
            {
                var b = glyphs[g].Box;
                p.MinX = Math.Min(p.MinX, b[0]);
                p.MinY = Math.Min(p.MinY, b[1]);
                p.MaxX = Math.Max(p.MaxX, b[2]);
                p.MaxY = Math.Max(p.MaxY, b[3]);
                glyphs[g].Removed = true;
            }
            found.Add(p);
        }

        if (found.Count > 0)
            Strip(ops, glyphs);
        return found;
    }

    /// <summary>
    /// Records each glyph code of one shown string: its decoded characters, its box in content
    /// space, and advances the text matrix past it.
    /// </summary>
    private static void Show(ContentOperator op, int item, PdfStr str, State gs, ref Matrix3x2 tm,
        List<Glyph> glyphs, StringBuilder text, List<int> charGlyph)
    {
        byte[] bytes = str.GetBytes();
        int step = gs.Font != null && gs.Font.IsTwoByte ? 2 : 1;
        double scale = gs.FontSize * gs.HorizScale;
        // A trailing odd byte of a two-byte font shows nothing, as in FontDecoder.
        for (int b = 0; b + step <= bytes.Length; b += step)
        {
            var code = new PdfStr(Encoding.Latin1.GetString(bytes, b, step));
            int width = FontDecoder.CalculateTextWidth(gs.Font, code);
            if (width < 0) width = FallbackGlyphWidth;
            // Word spacing applies to the single-byte code 32 only.
            double advance = (width / 1000.0 * gs.FontSize + gs.CharSpacing
                              + (step == 1 && bytes[b] == 32 ? gs.WordSpacing : 0)) * gs.HorizScale;

            var box = tm.Concat(gs.Ctm).TransformRect(new[]
                { 0.0, gs.Rise - DescentEm * gs.FontSize, advance, gs.Rise + AscentEm * gs.FontSize });
            glyphs.Add(new Glyph
            {
                Op = op, Item = item, ByteStart = b, ByteLength = step, Box = box,
                Units = scale != 0 ? advance * 1000.0 / scale : 0,
            });
            foreach (char c in FontDecoder.Decode(gs.Font, code))
            {
                text.Append(c);
                charGlyph.Add(glyphs.Count - 1);
            }
            tm = Matrix3x2.Translation(advance, 0).Concat(tm);
        }
    }

    /// <summary>
    /// Rewrites every operator that shows a removed glyph as a TJ whose removed codes are replaced
    /// by a position adjustment of their width. ' and " keep their line move and spacing as
    /// separate operators before the TJ.
    /// </summary>
    private static void Strip(List<ContentOperator> ops, List<Glyph> glyphs)
    {
        var byOp = new Dictionary<ContentOperator, List<Glyph>>(ReferenceEqualityComparer.Instance);
        foreach (var g in glyphs)
        {
            if (!g.Removed) continue;
            if (!byOp.TryGetValue(g.Op, out var list)) byOp[g.Op] = list = new List<Glyph>();
            list.Add(g);
        }

        // Backwards, so operators inserted for ' and " do not move the ones still to visit.
        for (int i = ops.Count - 1; i >= 0; i--)
        {
            var op = ops[i];
            if (!byOp.TryGetValue(op, out var gone)) continue;

            var o = op.Operands;
            var items = op.Operator == "TJ" ? ((PdfArray)o[o.Count - 1]).Items : new List<PdfObj> { o[o.Count - 1] };
            var array = new PdfArray();
            for (int k = 0; k < items.Count; k++)
            {
                if (items[k] is PdfStr s)
                    AppendStripped(array, s, gone.FindAll(g => g.Item == k));
                else
                    array.Items.Add(items[k]);
            }

            var before = new List<ContentOperator>();
            if (op.Operator == "\"")
            {
                before.Add(new ContentOperator { Operator = "Tw", Operands = { o[o.Count - 3] }, Modified = true });
                before.Add(new ContentOperator { Operator = "Tc", Operands = { o[o.Count - 2] }, Modified = true });
            }
            if (op.Operator == "'" || op.Operator == "\"")
                before.Add(new ContentOperator { Operator = "T*", Modified = true });

            op.Operator = "TJ";
            op.Operands = new List<PdfObj> { array };
            op.Modified = true;
            ops.InsertRange(i, before);
        }
    }

    /// <summary>
    /// Appends one string to a TJ array without the codes in <paramref name="gone"/> (in byte
    /// order); each run of removed codes becomes one adjustment of the same width.
    /// </summary>
    private static void AppendStripped(PdfArray array, PdfStr s, List<Glyph> gone)
    {
        byte[] bytes = s.GetBytes();
        int pos = 0;
        double units = 0;
        foreach (var g in gone)
        {
            if (g.ByteStart > pos)
            {
                AddAdjustment(array, units);
                units = 0;
                array.Items.Add(Slice(s, bytes, pos, g.ByteStart - pos));
            }
            units += g.Units;
            pos = g.ByteStart + g.ByteLength;
        }
        AddAdjustment(array, units);
        if (pos < bytes.Length)
            array.Items.Add(Slice(s, bytes, pos, bytes.Length - pos));
    }

    // A TJ number moves the next glyph left by its value, so the removed width goes in negated.
    private static void AddAdjustment(PdfArray array, double units)
    {
        if (units != 0) array.Items.Add(new PdfReal(-Math.Round(units, 3)));
    }

    // Hex strings stay hex, literal strings stay literal.
    private static PdfStr Slice(PdfStr s, byte[] bytes, int start, int length)
        => s.IsHex
            ? new PdfStr(Convert.ToHexString(bytes, start, length), true)
            : new PdfStr(Encoding.Latin1.GetString(bytes, start, length));

    private static double Num(PdfObj o)
    {
        if (o is PdfInt i) return i.Value;
        if (o is PdfReal r) return r.Value;
        return 0;
    }
}
