using System.Globalization;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// A barcode (QR code or Code 128) laid out as PDF path operations, optionally
/// with a text caption under it. The caption glyphs come from the built-in
/// fallback font and are drawn as vector outlines.
/// </summary>
internal sealed class BarcodeArtwork
{
    public const double MmPerPoint = 0.35277777777777775;   // 1 point = 1/72 inch = 25.4/72 mm

    public const int DenseVersion = 26;

    public BarcodeType Type;
    public string Content = "";

    public QrSymbol? Qr;
    public int[]? Bars;

    public double Width;
    public double Height;

    public double SymbolWidth;
    public double SymbolHeight;
    public double Module;
    public int QuietZone;

    private PdfColor _fg = PdfColor.Black;
    private PdfColor _bg = PdfColor.White;

    public double ModuleMm => Module * MmPerPoint;

    // Caption (built only when the appearance asks for one).
    private byte[]? _captionFont;
    private List<int>? _captionGlyphs;
    private double _captionSize;
    private double _captionWidth;
    private double _captionBlock;

    // ------------------------------------------------------------ construction

    /// <summary>
    /// Encodes the content and builds the layout. Throws ArgumentException for
    /// bad input (empty content, too much data for the chosen version, a
    /// symbol below the minimum module size while undersizing is not allowed).
    /// Soft problems are reported through <paramref name="warnings"/> instead.
    /// </summary>
    public static BarcodeArtwork Create(string content, QrAppearance a, string? caption,
        List<string> warnings, string where)
    {
        CheckAppearance(a);
        if (string.IsNullOrEmpty(content))
            throw new ArgumentException($"{where}: the code content is empty.");

        var art = new BarcodeArtwork { Content = content, Type = a.BarcodeType,
                                       _fg = a.ForegroundColor, _bg = a.BackgroundColor };
        int recommendedQuiet = a.BarcodeType == BarcodeType.Code128 ? 10 : 4;
        // A negative quiet zone is treated as zero; a null one takes the standard for the type, 10
        // modules for Code 128 and 4 for QR.
        art.QuietZone = Math.Max(0, a.QuietZoneModules ?? recommendedQuiet);
        if (art.QuietZone < recommendedQuiet)
            AddOnce(warnings, $"Quiet zone of {art.QuietZone} modules is below the standard {recommendedQuiet}; some scanners may fail to find the code.");

        if (a.BarcodeType == BarcodeType.Code128)
        {
            art.Bars = Code128Encoder.Encode(content);
            int modules = Code128Encoder.ModuleCount(art.Bars) + 2 * art.QuietZone;
            art.SymbolWidth = a.SizePoints;                    // SizePoints = total width
            // For Code 128 SizePoints is the total width including both quiet zones, so the module
            // comes from the full count.
            art.Module = a.SizePoints / modules;
            // Without an explicit bar height, the bars are a quarter of the width but never under
            // 18 pt.
            art.SymbolHeight = a.BarHeightPoints ?? Math.Max(a.SizePoints * 0.25, 18);
        }
        else
        {
            art.Qr = QrCodeEncoder.Encode(content, a.ErrorCorrection);   // throws if too long
            art.SymbolHeight = art.SymbolWidth = a.SizePoints;
            // The module size includes the quiet zone on both sides, so SizePoints covers symbol
            // plus margins; e.g. 100 pt over 25 + 8 modules gives about 3.03 pt per module.
            art.Module = a.SizePoints / (art.Qr.Size + 2 * art.QuietZone);
            if (art.Qr.Version >= DenseVersion)
            {
                AddOnce(warnings, $"Dense QR code (version {art.Qr.Version} or more, {art.Qr.Size}+ modules across): " +
                    "phone scanners find dense codes harder to lock onto. Keep the content short (e.g. a short URL or an ID rather than the full data), lower the error-correction level, or print it larger.");
            }
        }

        double minMm = MinimumModuleMm(a);
        // The small tolerance keeps a module that equals the minimum, apart from floating-point
        // noise, from being rejected.
        if (art.ModuleMm + 1e-9 < minMm)
        {
            string msg = $"{where}: the code is too small to scan reliably — modules would be " +
                $"{art.ModuleMm.ToString("0.###", CultureInfo.InvariantCulture)} mm, the minimum is {minMm.ToString("0.###", CultureInfo.InvariantCulture)} mm. " +
                $"Make it at least {MinimumSize(art, minMm).ToString("0.#", CultureInfo.InvariantCulture)} pt, shorten the content" +
                (a.BarcodeType == BarcodeType.QrCode ? ", or lower the error-correction level." : ".");
            // An undersized code throws unless AllowUndersized is set, in which case the same
            // message is only a warning.
            if (!a.AllowUndersized) throw new ArgumentException(msg);
            warnings.Add(msg);
        }

        // Width and height start as the symbol and only grow if a caption is laid out.
        art.Width = art.SymbolWidth;
        art.Height = art.SymbolHeight;
        if (!string.IsNullOrEmpty(caption)) art.LayoutCaption(caption!, a.CaptionFontSize, warnings);
        return art;
    }

    private static double MinimumModuleMm(QrAppearance a) =>
        a.MinimumModuleSizeMm ?? (a.BarcodeType == BarcodeType.Code128 ? 0.25 : 0.50);

    private static double MinimumSize(BarcodeArtwork art, double minMm)
    {
        int modules = (art.Type == BarcodeType.Code128 ? Code128Encoder.ModuleCount(art.Bars!) : art.Qr!.Size) + 2 * art.QuietZone;
        // Rounds up to the next 0.1 pt so the suggested size never falls just short; e.g. 33
        // modules at 0.5 mm give 33 * 0.5 / 0.35278 = 46.77, shown as 46.8 pt.
        return Math.Ceiling(modules * minMm / MmPerPoint * 10) / 10;
    }

    private static void CheckAppearance(QrAppearance a)
    {
        // The negated comparison also rejects NaN, which fails every comparison.
        if (!(a.SizePoints > 0) || double.IsInfinity(a.SizePoints)) throw new ArgumentException("SizePoints must be a positive number.");
        if (a.BarHeightPoints is double barHeight && !(barHeight > 0)) throw new ArgumentException("BarHeightPoints must be positive.");
        if (a.ForegroundColor is null || a.BackgroundColor is null) throw new ArgumentException("ForegroundColor and BackgroundColor are required.");
        if (!(a.CaptionFontSize > 0)) throw new ArgumentException("CaptionFontSize must be positive.");
        double lf = Luminance(a.ForegroundColor!), lb = Luminance(a.BackgroundColor!);
        // WCAG contrast ratio, from 1:1 for equal colors to 21:1 for black on white.
        double ratio = (Math.Max(lf, lb) + 0.05) / (Math.Min(lf, lb) + 0.05);
        // Equal luminance is rejected too, so the code is always strictly darker than its
        // background.
        if (lf >= lb) throw new ArgumentException("The foreground (code) color must be darker than the background color; light-on-dark codes are not read by many scanners.");
        if (ratio + 1e-9 < a.MinimumContrastRatio)
            throw new ArgumentException($"Foreground/background contrast is {ratio.ToString("0.0", CultureInfo.InvariantCulture)}:1, " +
                $"below the required {a.MinimumContrastRatio.ToString("0.0", CultureInfo.InvariantCulture)}:1. " +
                "Use a darker foreground or a lighter background.");
    }

    /// <summary>WCAG relative luminance of an sRGB color.</summary>
    internal static double Luminance(PdfColor c)
    {
        // Channels are clamped to 0..1 before the sRGB linearization so out-of-range values cannot
        // produce NaN from Pow.
        static double Lin(double v) { v = Math.Max(0, Math.Min(1, v)); return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    // ----------------------------------------------------------------- caption

    private static void AddOnce(List<string> warnings, string w) { if (!warnings.Contains(w)) warnings.Add(w); }

    private void LayoutCaption(string caption, double fontSize, List<string> warnings)
    {
        // The caption glyphs come from the built-in fallback font and are drawn
        // as plain vector outlines.
        if (!FallbackFontProvider.TryGet(TextReplacer.GetUnicodeFallbackName("__FB"), out var fb) || fb.Program == null)
        {
            // Degrade to a barcode without a caption if the font is unavailable.
            AddOnce(warnings, "Caption skipped: the built-in caption font could not be loaded.");
            return;
        }

        var glyphs = new List<int>();
        var unsupported = new StringBuilder();
        foreach (char ch in caption)
        {
            // Control characters such as line breaks are dropped silently rather than reported as
            // unsupported.
            if (char.IsControl(ch)) continue;
            if (fb.Program.TryGetGlyph(ch, out int gid, out _)) glyphs.Add(gid);
            else if (unsupported.ToString().IndexOf(ch) < 0) unsupported.Append(ch);
        }
        if (unsupported.Length > 0)
            AddOnce(warnings, $"Caption characters not available in the caption font were left out: \"{unsupported}\".");
        // When no glyph is left, no caption is laid out and the box stays the size of the symbol.
        if (glyphs.Count == 0) return;

        // Width at the requested size; shrink (not below 4 pt) if the run is wider
        // than the symbol, and widen the box a little if it still won't fit.
        double size = fontSize;
        double textWidth = OutlinePathEmitter.MeasureRun(fb.FontFile, 0, glyphs, size, 0, 1);
        // Each pass scales the size by the overshoot with a 2% margin, since outline widths need
        // not scale exactly linearly; the 4 pt floor ends the loop even when the run never fits.
        while (textWidth > SymbolWidth && size > 4)
        {
            size = Math.Max(4, size * SymbolWidth / textWidth * 0.98);
            textWidth = OutlinePathEmitter.MeasureRun(fb.FontFile, 0, glyphs, size, 0, 1);
        }
        _captionFont = fb.FontFile;
        _captionGlyphs = glyphs;
        _captionSize = size;
        _captionWidth = textWidth;
        // The caption block is 1.35 times the final font size, leaving room below the baseline for
        // descenders.
        _captionBlock = size * 1.35;
        // Half an em of padding keeps a caption that is still too wide at 4 pt from touching the
        // box edges; the symbol is then centered in the wider box.
        Width = Math.Max(SymbolWidth, textWidth + size * 0.5);
        Height = SymbolHeight + _captionBlock;
    }

    // ------------------------------------------------------------------ render

    /// <summary>
    /// Emits the symbol into a content stream: a background-filled rectangle,
    /// the code in the foreground color, and the caption (if any) in the
    /// foreground color under the code. (x, y) is the lower-left corner of the box.
    /// </summary>
    public void Render(StringBuilder sb, double x, double y, StampColorSpace cs)
    {
        // The q/Q pair keeps the color changes from leaking into the rest of the page's content
        // stream.
        sb.Append("q\n");

        // Background box.
        sb.Append(ColorOp(_bg, cs));
        AppendRect(sb, x, y, Width, Height);
        sb.Append("f\n");

        // The code itself, centered horizontally, sitting above the caption block.
        sb.Append(ColorOp(_fg, cs));
        double sx = x + (Width - SymbolWidth) / 2;
        // The symbol sits at the top of the box, with any caption block below it.
        double sy = y + (Height - SymbolHeight);
        if (Qr != null) DrawQr(sb, sx, sy); else if (Bars != null) DrawBars(sb, sx, sy);

        // The caption, as vector outlines (see LayoutCaption).
        if (_captionGlyphs != null && _captionFont != null)
        {
            double tx = x + (Width - _captionWidth) / 2;
            // The baseline sits 0.30 of the font size above the box bottom, inside the 1.35-size
            // caption block.
            double ty = y + _captionSize * 0.30;        // baseline inside the caption block
            byte[] bytes = OutlinePathEmitter.EmitGlyphRun(_captionFont, 0, _captionGlyphs,
                tx, ty, _captionSize, new[] { _fg.R, _fg.G, _fg.B }, 0.0, 1.0);
            // Latin-1 maps each byte to one char, so the emitted bytes survive the round trip into
            // the string builder unchanged.
            string text = Encoding.GetEncoding("iso-8859-1").GetString(bytes);

            // Outside RGB streams, replace the emitter's "rg" fill operator with
            // the operator of the stream's color space.
            if (cs != StampColorSpace.Rgb)
            {
                // The emitter's own RGB fill line is spliced out from its line start to just past
                // " rg\n", so only the first such operator is replaced; later fills in the run
                // stay in RGB.
                int fillIdx = text.IndexOf(" rg\n", StringComparison.Ordinal);
                int lineStart = fillIdx < 0 ? -1 : text.LastIndexOf('\n', fillIdx) + 1;
                if (fillIdx >= 0)
                    text = text[..lineStart] + ColorOp(_fg, cs) + text[(fillIdx + 4)..];
            }
            sb.Append(text);
            if (!text.EndsWith("\n", StringComparison.Ordinal)) sb.Append('\n');
        }
        sb.Append("Q\n");
    }

    private void DrawQr(StringBuilder sb, double sx, double sy)
    {
        var qr = Qr!;
        double m = Module;
        // PDF y grows upward while QR rows count downward, so each row is placed by stepping down
        // from the top.
        double top = sy + SymbolHeight;            // module row 0 is at the top
        bool any = false;
        for (int row = 0; row < qr.Size; row++)
        {
            double rowY = top - (QuietZone + row + 1) * m;     // bottom edge of this row
            int c = 0;
            while (c < qr.Size)
            {
                if (!qr.Modules[row, c]) { c++; continue; }
                int start = c;
                while (c < qr.Size && qr.Modules[row, c]) c++;
                AppendRect(sb, sx + (QuietZone + start) * m, rowY, (c - start) * m, m);
                any = true;
            }
        }
        // A single fill covers all rectangles; it is only emitted when at least one rectangle was
        // appended.
        if (any) sb.Append("f\n");
    }

    private void DrawBars(StringBuilder sb, double sx, double sy)
    {
        double m = Module;
        double xpos = sx + QuietZone * m;
        // Code 128 widths alternate bar and space starting with a bar, so only every other width
        // is painted.
        bool dark = true;
        bool any = false;
        foreach (int mw in Bars!)
        {
            if (dark) { AppendRect(sb, xpos, sy, mw * m, SymbolHeight); any = true; }
            xpos += mw * m;
            dark = !dark;
        }
        if (any) sb.Append("f\n");
    }

    private static void AppendRect(StringBuilder sb, double x, double y, double w, double h) =>
        sb.Append(F(x)).Append(' ').Append(F(y)).Append(' ').Append(F(w)).Append(' ').Append(F(h)).Append(" re\n");

    /// <summary>Fill color operator in the stream's color space.</summary>
    internal static string ColorOp(PdfColor c, StampColorSpace cs)
    {
        double R = Clamp(c.R), G = Clamp(c.G), B = Clamp(c.B);
        switch (cs)
        {
            case StampColorSpace.Gray:
                return F(0.299 * R + 0.587 * G + 0.114 * B) + " g\n";
            case StampColorSpace.Cmyk:
            {
                double k = 1 - Math.Max(R, Math.Max(G, B));
                // Pure black avoids the division by zero in the formula below and gives K-only
                // black.
                if (k >= 1 - 1e-9) return "0 0 0 1 k\n";                 // pure black: K only
                double cy = (1 - R - k) / (1 - k), mg = (1 - G - k) / (1 - k), yl = (1 - B - k) / (1 - k);
                return $"{F(cy)} {F(mg)} {F(yl)} {F(k)} k\n";
            }
            default:
                return $"{F(R)} {F(G)} {F(B)} rg\n";
        }
    }

    private static double Clamp(double v) => Math.Max(0.0, Math.Min(1.0, v));

    internal static string F(double v)
    {
        // Near-zero values are snapped to 0 so that no "-0" is printed.
        if (Math.Abs(v) < 0.00005) v = 0;
        return v.ToString("0.####", CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------- validation

    /// <summary>Checks whether the content and appearance give a scannable code, without building the artwork (used by the dry run).</summary>
    public static QrValidationResult Validate(string content, QrAppearance a)
    {
        var r = new QrValidationResult();
        try { CheckAppearance(a); }
        catch (ArgumentException ex) { r.Message = ex.Message; return r; }
        if (string.IsNullOrEmpty(content)) { r.Message = "The content is empty."; return r; }
        // This must match the quiet zone default in Create so the dry run reports the same module
        // size.
        int quiet = Math.Max(0, a.QuietZoneModules ?? (a.BarcodeType == BarcodeType.Code128 ? 10 : 4));
        int size;
        try
        {
            if (a.BarcodeType == BarcodeType.Code128)
            {
                int modules = Code128Encoder.ModuleCount(Code128Encoder.Encode(content));
                r.ModuleCount = modules;
                size = modules + 2 * quiet;
            }
            else
            {
                int v = QrCodeEncoder.RequiredVersion(content, a.ErrorCorrection);
                // A negative version means the content does not fit; Encode is called only so its
                // length message reaches the catch below.
                if (v < 0) QrCodeEncoder.Encode(content, a.ErrorCorrection);    // throws with the length message
                r.Version = v;
                r.ModuleCount = QrCodeEncoder.SizeForVersion(v);
                size = r.ModuleCount + 2 * quiet;
            }
        }
        catch (ArgumentException ex) { r.Message = ex.Message; return r; }
        // Fits means the content encodes; IsValid is set further down only if the module size also
        // meets the minimum.
        r.Fits = true;
        double moduleMm = a.SizePoints / size * MmPerPoint;
        double minMm = MinimumModuleMm(a);
        r.ModuleSizeMm = Math.Round(moduleMm, 4);
        r.MinimumSizePoints = Math.Ceiling(size * minMm / MmPerPoint * 10) / 10;
        if (moduleMm + 1e-9 < minMm)
        {
            r.Message = $"Too small to scan reliably: modules would be {moduleMm.ToString("0.###", CultureInfo.InvariantCulture)} mm " +
                        $"(minimum {minMm.ToString("0.###", CultureInfo.InvariantCulture)} mm). " +
                        $"Use at least {r.MinimumSizePoints.ToString("0.#", CultureInfo.InvariantCulture)} pt.";
            return r;
        }
        r.IsValid = true;
        if (a.BarcodeType == BarcodeType.QrCode && r.Version >= DenseVersion)
            r.Warning = $"Dense QR code (version {r.Version}): harder for phone scanners. Shorten the content or print it larger.";
        return r;
    }
}
