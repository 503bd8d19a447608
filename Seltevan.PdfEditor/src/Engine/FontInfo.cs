using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Parsed font information from a PDF font dictionary.
/// Supports simple fonts, fonts with a ToUnicode CMap,
/// and composite Type0 fonts.
/// </summary>
internal class FontInfo
{
    /// <summary>True if this font has a ToUnicode CMap.</summary>
    public bool HasToUnicode { get; set; }
    /// <summary>True if this is a composite (Type0) font.</summary>
    public bool IsTwoByte { get; set; }
    /// <summary>True if the ToUnicode CMap uses 2-byte codes (typical for Type0/Identity-H).</summary>
    public bool ToUnicodeTwoByte { get; set; }
    /// <summary>True if the font has a custom Encoding with Differences.</summary>
    public bool HasEncodingDifferences => EncodingDifferences.Count > 0;
    /// <summary>Map from character code to string (from ToUnicode CMap or Encoding).</summary>
    public Dictionary<int, string> ToUnicodeForward { get; } = new Dictionary<int, string>();
    /// <summary>Inverse map from character to character code (for re-encoding).</summary>
    public Dictionary<char, int> ToUnicodeReverse { get; } = new Dictionary<char, int>();
    /// <summary>The font's Encoding name (e.g. WinAnsiEncoding).</summary>
    public string EncodingName { get; set; } = "WinAnsiEncoding";
    /// <summary>Differences from the encoding dictionary (maps code → glyph name).</summary>
    public Dictionary<int, string> EncodingDifferences { get; } = new Dictionary<int, string>();
    /// <summary>Base encoding table resolved from the Encoding dict's BaseEncoding key.</summary>
    public char[]? BaseEncodingTable { get; private set; }

    /// <summary>Apply the base encoding table and clear any stale reverse map.</summary>
    public void SetBaseEncoding(string encodingName)
    {
        // Composite fonts use multi-byte codes, so they never get a single-byte table. The reverse
        // map is cleared so a stale one is never used.
        BaseEncodingTable = IsTwoByte ? null : TextEncoder.BaseEncodingTable(encodingName);
        _baseReverse = null;

        // Pre-compute reverse map for text lookup.
        if (BaseEncodingTable == null) return;
        _baseReverse = new Dictionary<char, byte>();
        for (int code = 0; code < 256; code++)
        {
            char c = BaseEncodingTable[code];
            // When several codes map to the same character, the lowest code is used for encoding.
            if (c != '\0' && !_baseReverse.ContainsKey(c))
                _baseReverse[c] = (byte)code;
        }
    }

    /// <summary>
    /// True if this is a simple font with its own encoding data
    /// (BaseEncoding or Differences). False for standard base-14 fonts
    /// that should use WinAnsiEncoding as fallback.
    /// </summary>
    public bool HasOwnSimpleEncoding => !IsTwoByte
                                        && (HasEncodingDifferences || BaseEncodingTable != null);

    /// <summary>Decode a single byte code for a simple font.</summary>
    public string DecodeSimpleCode(int code)
    {
        // Only the low byte is used, so codes above 255 wrap into 0 to 255.
        code &= 0xFF;
        // Check Differences first
        if (EncodingDifferences.Count > 0 && EncodingDifferences.TryGetValue(code, out var glyphName))
            return glyphName;
        // Use base encoding table if available.
        if (BaseEncodingTable != null && BaseEncodingTable[code] != '\0')
            return BaseEncodingTable[code].ToString();
        // Default to WinAnsi.
        return TextEncoder.DecodeWinAnsiChar(code).ToString();
    }

    /// <summary>Encode a character using this font's encoding (Differences first, then the
    /// base encoding or WinAnsi). A code whose Differences entry maps to a different
    /// character is rejected to avoid writing codes that render another glyph.</summary>
    public bool TryEncodeSimpleChar(char c, out byte b)
    {
        // First check reverse Differences (prefer custom mappings over WinAnsi)
        if (EncodingDifferencesReverse.Count > 0 && EncodingDifferencesReverse.TryGetValue(c, out int code))
        {
            // A Differences mapping wins even over a base table that also holds the character.
            b = (byte)code;
            return true;
        }
        // Check base encoding reverse table.
        if (_baseReverse!= null ? _baseReverse.TryGetValue(c, out b) : TextEncoder.TryEncodeWinAnsiChar(c, out b))
        {
            // Cross-verify: is this character's code overridden in the Differences?
            if (EncodingDifferences.Count > 0
                && EncodingDifferences.TryGetValue(b, out var glyphName))
            {
                // The Differences entry must be exactly this character.
                if (glyphName.Length != 1 || glyphName[0] != c)
                {
                    // The '?' code is written even on failure, so callers must check the return
                    // value.
                    b = (byte)'?';
                    return false;
                }
            }
            return true;
        }
        // No encoding found: fallback to '?' and report failure.
        b = (byte)'?';
        return false;
    }

    /// <summary>Default glyph width (DW in PDF).</summary>
    public int DefaultWidth { get; set; }
    /// <summary>Whether this font has width data (W or Widths array).</summary>
    public bool HasWidthData { get; set; }

    /// <summary>Font dictionary reference.</summary>
    public PdfRef? FontDictRef { get; set; }
    /// <summary>CIDFont dictionary reference (for locating the /W array).</summary>
    public PdfRef? CidFontRef { get; set; }
    /// <summary>Reference to the ToUnicode CMap stream object.</summary>
    public PdfRef? ToUnicodeStreamRef { get; set; }
    /// <summary>Per-glyph width from W array or Widths array.</summary>
    public Dictionary<int, int> GlyphWidths { get; } = new Dictionary<int, int>();

    /// <summary>Parsed font program (TrueType subset if embedded).</summary>
    public TrueTypeFontProgram? FontProgram { get; set; }
    /// <summary>True if the font program has already been parsed.</summary>
    public bool FontProgramLoaded { get; set; }
    /// <summary>Cached glyph → Unicode map.</summary>
    public Dictionary<int, int>? GlyphToUnicodeCache { get; set; }

    /// <summary>BaseFont name of the font (e.g. "Times-Roman,Bold,Italic").</summary>
    public string FontName { get; set; } = "";

    /// <summary>True if the font is bold.</summary>
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }

    /// <summary>True if the font is a serif font.</summary>
    public bool IsSerif { get; set; }
    /// <summary>True if the font is fixed pitch (monospaced).</summary>
    public bool IsFixedPitch { get; set; }
    /// <summary>True if the underlying font program was augmented with missing glyphs.</summary>
    public bool WasAugmented { get; set; }

    /// <summary>Augmented glyph mappings: GID → character.</summary>
    public Dictionary<int, char> AugmentedMappings { get; } = new Dictionary<int, char>();
    /// <summary>Reverse map from character to byte code for the base encoding table.</summary>
    private Dictionary<char, byte>? _baseReverse;
    /// <summary>Reverse index over EncodingDifferences for fast encoding.</summary>
    public Dictionary<char, int> EncodingDifferencesReverse { get; } = new Dictionary<char, int>();
    /// <summary>The font subtype (e.g. Type1, TrueType, Type0).</summary>
    public string Subtype { get; set; } = "";

}
