using System.Collections.Generic;
using System.Text;
namespace Seltevan.PdfEditor.Engine;

internal static class TextEncoder
{
    /// <summary>WinAnsiEncoding (cp1252) → Unicode.</summary>
    private static readonly char[] WinAnsiTable = BuildWinAnsiTable();

    /// <summary>MacRomanEncoding → Unicode.</summary>
    private static readonly char[] MacRomanTable = BuildMacRomanTable();

    /// <summary>StandardEncoding → Unicode.</summary>
    private static readonly char[] StandardTable = BuildStandardTable();

    /// <summary>MacRomanEncoding (characters 128-255).</summary>
    private const string MacRomanHigh =
        "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»…\u00A0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄¤‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\0ÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

    private static char[] BuildWinAnsiTable()
    {
        var t = new char[256];
        for (int i = 0; i < 256; i++) t[i] = (char)i; // ASCII & Latin-1
        // Windows-1252 range 0x80-0x9F diverges from Latin-1:
        t[0x80] = '€'; t[0x82] = '‚'; t[0x83] = 'ƒ'; t[0x84] = '„'; t[0x85] = '…';
        t[0x86] = '†'; t[0x87] = '‡'; t[0x88] = 'ˆ'; t[0x89] = '‰'; t[0x8A] = 'Š';
        t[0x8B] = '‹'; t[0x8C] = 'Œ'; t[0x8E] = 'Ž'; t[0x91] = '‘'; t[0x92] = '’';
        t[0x93] = '“'; t[0x94] = '”'; t[0x95] = '•'; t[0x96] = '–'; t[0x97] = '—';
        t[0x98] = '˜'; t[0x99] = '™'; t[0x9A] = 'š'; t[0x9B] = '›'; t[0x9C] = 'œ';
        t[0x9E] = 'ž'; t[0x9F] = 'Ÿ';
        return t;
    }

    private static char[] BuildMacRomanTable()
    {
        var t = new char[256];
        // Bytes below 0x20 and 0x7F stay '\0', so control codes decode to NUL rather than
        // themselves.
        for (int i = 0x20; i < 0x7F; i++) t[i] = (char)i;
        // MacRomanHigh must hold exactly 128 chars; index i maps to byte 0x80+i, e.g. i=0 gives
        // 0x80 → 'Ä'.
        for (int i = 0; i < 0x80; i++) t[0x80 + i] = MacRomanHigh[i];
        return t;
    }

    private static char[] BuildStandardTable()
    {
        var t = new char[256];
        // Codes outside the printable ASCII range and the list below remain '\0'.
        for (int i = 0x20; i < 0x7F; i++) t[i] = (char)i;
        t[0x27] = '’';
        t[0x60] = '‘';
        // codes and chars are parallel arrays and must stay the same length and order; codes[i]
        // decodes to chars[i][0].
        int[] codes = { 161,162,163,164,165,166,167,168,169,170,171,172,173,174,175,177,178,179,180,182,183,184,185,186,187,188,189,191,193,194,195,196,197,198,199,200,202,203,205,206,207,208,225,227,232,233,234,235,241,245,248,249,250,251 };
        string[] chars = { "¡","¢","£","⁄","¥","ƒ","§","¤","'","“","«","‹","›","ﬁ","ﬂ","–","†","‡","·","¶","•","‚","„","”","»","…","‰","¿","`","´","ˆ","˜","¯","˘","˙","¨","˚","¸","˝","˛","ˇ","—","Æ","ª","Ł","Ø","Œ","º","æ","ı","ł","ø","œ","ß" };
        for (int i = 0; i < codes.Length; i++)
        if (!string.IsNullOrEmpty(chars[i])) t[codes[i]] = chars[i][0];
        return t;
    }

    /// <summary>
    /// Returns null for any other name, including WinAnsiEncoding, so callers must check before
    /// indexing.
    /// </summary>
    public static char[] BaseEncodingTable(string encodingName) => encodingName switch
    {
        "MacRomanEncoding" => MacRomanTable,
        "StandardEncoding" => StandardTable,
        _ => null!
    };

    private static readonly Dictionary<char, byte> ReverseWinAnsi = BuildReverseWinAnsi();

    private static Dictionary<char, byte> BuildReverseWinAnsi()
    {
        var d = new Dictionary<char, byte>();
        for (int i = 0; i < 256; i++)
        {
            char c = WinAnsiTable[i];
            // First byte wins on duplicates, so each char maps back to the lowest byte that
            // decodes to it; e.g. 0x80 and 0x20AC never collide, but unmapped 0x81 keeps its
            // Latin-1 identity.
            if (!d.ContainsKey(c)) d[c] = (byte)i;
        }
        return d;
    }

    /// <summary>Converts an encoded byte (WinAnsi) to Unicode.</summary>
    public static char DecodeWinAnsiChar(int byteValue) => WinAnsiTable[byteValue & 0xFF];

    /// <summary>Converts a full WinAnsi byte sequence to Unicode.</summary>
    public static string DecodeWinAnsi(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length);
        foreach (byte b in bytes) sb.Append(WinAnsiTable[b]);
        return sb.ToString();
    }

    /// <summary>
    /// Converts a PDF literal string (byte string) to Unicode using WinAnsi.
    /// PdfStr.Value is a C# string where each char 0-255 represents a byte.
    /// </summary>
    public static string DecodeWinAnsi(string pdfString)
    {
        var sb = new StringBuilder(pdfString.Length);
        foreach (char c in pdfString)
            sb.Append(WinAnsiTable[c & 0xFF]);
        return sb.ToString();
    }

    /// <summary>Encodes Unicode text to a WinAnsi byte string for PDF.</summary>
    public static byte[] EncodeWinAnsi(string text)
    {
        // One output byte per UTF-16 unit: a surrogate pair becomes two '?' bytes.
        var bytes = new byte[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (ReverseWinAnsi.TryGetValue(c, out byte b))
                bytes[i] = b;
            else if (c < 256)
                bytes[i] = (byte)c; // Latin-1 direct
            else
                bytes[i] = (byte)'?'; // replacement
        }
        return bytes;
    }

    public static bool TryEncodeWinAnsiChar(char c, out byte b)
    {
        if (ReverseWinAnsi.TryGetValue(c, out b)) return true;
        // Returns true here too, so callers treat Latin-1 chars as encodable even when cp1252
        // shows them differently.
        if (c < 256) { b = (byte)c; return true; }
        b = (byte)'?'; return false;
    }

    /// <summary>
    /// Extracts Unicode text from a PdfStr operand using WinAnsi.
    /// </summary>
    public static string ExtractTextFromTj(PdfObj operand)
    {
        if (operand is PdfStr str)
        {
            return DecodeWinAnsi(str.Value);
        }

        return string.Empty;
    }

    /// <summary>Extracts concatenated Unicode text from a TJ array (ignores kerning numbers).</summary>
    public static string ExtractTextFromTJ(PdfArray array)
    {
        var sb = new StringBuilder();
        foreach (var item in array.Items)
        {
            if (item is PdfStr str)
            {
                sb.Append(DecodeWinAnsi(str.Value));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Encodes Unicode text to a PdfStr encoded in WinAnsi.
    /// Unsupported characters are replaced by '?'.
    /// </summary>
    public static PdfStr EncodeToPdfStr(string text, bool asHex = false)
    {
        byte[] encoded = EncodeWinAnsi(text);
        if (asHex)
        {
            var sb = new StringBuilder(encoded.Length * 2);
            // Two uppercase digits per byte, e.g. 0xE9 → "E9"; the brackets are left to the
            // writer.
            foreach (byte b in encoded) sb.Append(b.ToString("X2"));
            return new PdfStr(sb.ToString(), isHex: true);
        }
        else
        {
            var sb = new StringBuilder(encoded.Length);
            // Each byte becomes a char 0-255, matching the byte-per-char convention of
            // PdfStr.Value.
            foreach (byte b in encoded) sb.Append((char)b);
            return new PdfStr(sb.ToString(), isHex: false);
        }
    }

    /// <summary>Rebuilds a TJ array preserving kerning by distributing the text in the original arrangement.</summary>
    public static PdfArray RebuildTJArray(PdfArray original, string newText)
    {
        var newArr = new PdfArray();
        var segmentLengths = new List<int>();
        var sbOriginal = new StringBuilder();

        foreach (var item in original.Items)
        {
            if (item is PdfStr s)
            {
                segmentLengths.Add(s.Value.Length);
                sbOriginal.Append(s.Value);
            }
        }

        // Covers arrays holding only numbers or empty arrays, where there is nothing to distribute
        // across.
        if (sbOriginal.Length == 0)
        {
            // No text segments: the new text becomes the only element
            newArr.Items.Add(EncodeToPdfStr(newText));
            return newArr;
        }

        // Splits newText into as many pieces as there are string segments, guided by the original
        // lengths, so each kerning number stays between the same neighbours.
        var distributed = FontDecoder.DistributeTextAcrossSegments(segmentLengths, sbOriginal.ToString(), newText);

        int di = 0;
        foreach (var item in original.Items)
        {
            if (item is PdfStr)
            {
                // di advances only on strings, matching one-to-one the order in which
                // segmentLengths was filled above.
                newArr.Items.Add(EncodeToPdfStr(distributed[di++]));
            }
            else
            {
                newArr.Items.Add(item); // Maintains the original kerning number
            }
        }

        return newArr;
    }

    /// <summary>Formats a value as a PDF literal string, escaping parentheses and backslashes.</summary>
    public static string FormatPdfStringLiteral(string value)
    {
        var sb = new StringBuilder();
        sb.Append('(');
        foreach (char c in value)
        {
            // Other bytes, including CR, LF and non-ASCII, are written raw; only the three
            // delimiters are escaped.
            if (c == '(' || c == ')' || c == '\\')
                sb.Append('\\');
            sb.Append(c);
        }
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>Formats bytes as a PDF hex string.</summary>
    public static string FormatPdfHexString(byte[] bytes)
    {
        // Capacity covers two digits per byte plus the angle brackets, e.g. 3 bytes → 8 chars.
        var sb = new StringBuilder(bytes.Length * 2 + 2);
        sb.Append('<');
        foreach (byte b in bytes) sb.Append(b.ToString("X2"));
        sb.Append('>');
        return sb.ToString();
    }
}
