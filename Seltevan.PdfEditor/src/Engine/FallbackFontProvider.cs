/*
 * Supplies embedded TrueType fonts and their PDF font-descriptor metrics under fixed variant keys.
 * The static constructor doubles the table with an extended-coverage variant of each key. TryGet
 * looks up the key, then loads the font once under a lock and caches the result. Loading reads the
 * embedded resource, parses it and measures the WinAnsi codes 32 to 255.
 */
using System.Reflection;

namespace Seltevan.PdfEditor.Engine;

internal static class FallbackFontProvider
{
    /// <summary>
    /// Guards _cache; the cache also stores null for loads that failed.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly Dictionary<string, FallbackFontData> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Bit values of the PDF font descriptor Flags entry: FixedPitch is bit 1, Serif bit 2,
    /// Nonsymbolic bit 6 and Italic bit 7.
    /// </summary>
    private const int FlagFixedPitch = 1;
    private const int FlagSerif = 2;
    private const int FlagNonsymbolic = 32;
    private const int FlagItalic = 64;

    /// <summary>
    /// Static description of one variant: the embedded file to load and the descriptor metrics
    /// copied into the FallbackFontData.
    /// </summary>
    private sealed class VariantDef
    {
        public string Resource = "";
        public string BaseFont = "";
        public int Ascent, Descent, CapHeight, StemV, Flags;
        public double ItalicAngle;
        public int[] BBox = Array.Empty<int>();
    }

    /// <summary>
    /// Keys select a family and a style. The Arimo, Tinos and Cousine families carry no flag, the
    /// Serif flag and the FixedPitch flag respectively, and the italic styles add the Italic flag.
    /// </summary>
    private static readonly Dictionary<string, VariantDef> _variants =
        new(StringComparer.Ordinal)
        {
            ["__FB"] = new VariantDef { Resource = "Arimo-Regular.ttf",    BaseFont = "Arimo",              Ascent = 905,  Descent = -212, CapHeight = 688, StemV = 80,  ItalicAngle = 0,                           BBox = new[] {-544,-389,2797,1043}, Flags = FlagNonsymbolic },
            ["__FBB"] = new VariantDef { Resource = "Arimo-Bold.ttf",       BaseFont = "Arimo-Bold",         Ascent = 905,  Descent = -212, CapHeight = 688, StemV = 140, ItalicAngle = 0,                           BBox = new[] {-482,-389,2797,1043}, Flags = FlagNonsymbolic },
            ["__FBI"] = new VariantDef { Resource = "Arimo-Italic.ttf",     BaseFont = "Arimo-Italic",       Ascent = 905,  Descent = -212, CapHeight = 688, StemV = 80,  ItalicAngle = -12,                          BBox = new[] {-664,-389,2797,1043}, Flags = FlagNonsymbolic|FlagItalic },
            ["__FBBI"]= new VariantDef { Resource = "Arimo-BoldItalic.ttf", BaseFont = "Arimo-BoldItalic",   Ascent = 905,  Descent = -212, CapHeight = 688, StemV = 140, ItalicAngle = -12,                          BBox = new[] {-477,-389,2797,1043}, Flags = FlagNonsymbolic|FlagItalic },
            ["__FBT"] = new VariantDef { Resource = "Tinos-Regular.ttf",    BaseFont = "Tinos",              Ascent = 693,  Descent = -216, CapHeight = 655, StemV = 80,  ItalicAngle = 0,                           BBox = new[] {-544,-389,2797,1010}, Flags = FlagSerif|FlagNonsymbolic },
            ["__FBTB"]= new VariantDef { Resource = "Tinos-Bold.ttf",       BaseFont = "Tinos-Bold",         Ascent = 677,  Descent = -216, CapHeight = 655, StemV = 140, ItalicAngle = 0,                           BBox = new[] {-544,-389,2797,1010}, Flags = FlagSerif|FlagNonsymbolic },
            ["__FBTI"]= new VariantDef { Resource = "Tinos-Italic.ttf",     BaseFont = "Tinos-Italic",       Ascent = 694,  Descent = -216, CapHeight = 655, StemV = 80,  ItalicAngle = -16.33,                      BBox = new[] {-544,-389,2797,1010}, Flags = FlagSerif|FlagNonsymbolic|FlagItalic },
            ["__FBTBI"]=new VariantDef { Resource = "Tinos-BoldItalic.ttf", BaseFont = "Tinos-BoldItalic",   Ascent = 677,  Descent = -216, CapHeight = 655, StemV = 140, ItalicAngle = -16.33,                      BBox = new[] {-544,-389,2797,1010}, Flags = FlagSerif|FlagNonsymbolic|FlagItalic },
            ["__FBC"] = new VariantDef { Resource = "Cousine-Regular.ttf",  BaseFont = "Cousine",            Ascent = 833,  Descent = -300, CapHeight = 659, StemV = 80,  ItalicAngle = 0,                           BBox = new[] {-482,-300,743,981},   Flags = FlagFixedPitch|FlagNonsymbolic },
            ["__FBCB"]= new VariantDef { Resource = "Cousine-Bold.ttf",     BaseFont = "Cousine-Bold",       Ascent = 833,  Descent = -300, CapHeight = 659, StemV = 140, ItalicAngle = 0,                           BBox = new[] {-482,-376,697,988},   Flags = FlagFixedPitch|FlagNonsymbolic },
            ["__FBCI"]= new VariantDef { Resource = "Cousine-Italic.ttf",   BaseFont = "Cousine-Italic",     Ascent = 833,  Descent = -300, CapHeight = 659, StemV = 80,  ItalicAngle = -12,                         BBox = new[] {-482,-300,824,981},   Flags = FlagFixedPitch|FlagNonsymbolic|FlagItalic },
            ["__FBCBI"]=new VariantDef { Resource = "Cousine-BoldItalic.ttf",BaseFont = "Cousine-BoldItalic",Ascent = 833,  Descent = -300, CapHeight = 659, StemV = 140, ItalicAngle = -12,                         BBox = new[] {-482,-376,791,988},   Flags = FlagFixedPitch|FlagNonsymbolic|FlagItalic },
        };

    /// <summary>
    /// Each "-Ext" entry reuses the base metrics, and its resource name swaps the last four
    /// characters (".ttf"). For example, "Arimo-Bold.ttf" becomes "Arimo-Bold-Ext.ttf".
    /// </summary>
    static FallbackFontProvider()
    {
        // Each variant also has an extended-coverage "-Ext" font under its Unicode fallback name.
        var extended = new List<KeyValuePair<string, VariantDef>>();
        foreach (var kv in _variants)
        {
            var v = kv.Value;
            extended.Add(new KeyValuePair<string, VariantDef>(
                TextReplacer.GetUnicodeFallbackName(kv.Key),
                new VariantDef
                {
                    Resource = v.Resource.Substring(0, v.Resource.Length - 4) + "-Ext.ttf",
                    BaseFont = v.BaseFont,
                    Ascent = v.Ascent,
                    Descent = v.Descent,
                    CapHeight = v.CapHeight,
                    StemV = v.StemV,
                    ItalicAngle = v.ItalicAngle,
                    BBox = v.BBox,
                    Flags = v.Flags,
                }));
        }
        // The new entries are gathered in a separate list first, because adding to a Dictionary
        // while enumerating it throws InvalidOperationException.
        foreach (var kv in extended)
            _variants[kv.Key] = kv.Value;
    }

    public static bool TryGet(string resourceName, out FallbackFontData? data)
    {
        data = null;
        // Unknown or null keys return false without taking the lock. After the static constructor
        // finishes, _variants is only read.
        if (resourceName is null || !_variants.TryGetValue(resourceName, out var def))
            return false;

        lock (_lock)
        {
            // A cached null also counts as a hit, so a resource that failed to load is not
            // retried.
            if (_cache.TryGetValue(resourceName, out data))
                return data != null;

            data = Load(def);
            _cache[resourceName] = data;
            return data != null;
        }
    }

    private static FallbackFontData? Load(VariantDef def)
    {
        try
        {
            byte[]? bytes = LoadResource(def.Resource);
            if (bytes is null) return null;

            var prog = TrueTypeFontProgram.Parse(bytes);
            if (prog is null) return null;

            // Index code - 32 holds the width for WinAnsi code 32 to 255. Codes that do not decode
            // to one character, or that have no glyph, keep width 0.
            var widths = new int[224];
            for (int code = 32; code <= 255; code++)
            {
                string u = TextEncoder.DecodeWinAnsi(new[] { (byte)code });
                if (u.Length == 1 && prog.TryGetGlyph(u[0], out _, out int pdfWidth))
                    widths[code - 32] = pdfWidth;
            }
            return new FallbackFontData
            {
                BaseFont = def.BaseFont,
                FontFile = bytes,
                Program = prog,
                Widths = widths,
                Ascent = def.Ascent,
                Descent = def.Descent,
                CapHeight = def.CapHeight,
                StemV = def.StemV,
                ItalicAngle = def.ItalicAngle,
                BBox = def.BBox,
                Flags = def.Flags,
            };
        }
        catch
        {
            // Fallback is best-effort: a failed load yields no font, never a crash.
            return null;
        }
    }

    /// <summary>
    /// Manifest resource names carry a dot-separated prefix, so matching is by the "." + file-name
    /// suffix, ignoring case. The first matching name in enumeration order wins, and null means no
    /// resource matched.
    /// </summary>
    private static byte[]? LoadResource(string fileName)
    {
        var asm = typeof(FallbackFontProvider).Assembly;
        string suffix = "." + fileName;
        string? key = null;
        foreach (string n in asm.GetManifestResourceNames())
        {
            if (n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { key = n; break; }
        }
        if (key is null) return null;
        using var s = asm.GetManifestResourceStream(key);
        if (s is null) return null;
        using var ms = new System.IO.MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
