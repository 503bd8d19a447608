/*
 * Converts between the bytes of PDF strings and Unicode text for the fonts of a page, and rebuilds
 * TJ arrays after a text edit. LoadFontsFromResources builds one FontInfo per font resource name,
 * filling encoding tables, ToUnicode maps, glyph widths and style flags. Decode and Encode then
 * choose a path from that FontInfo state: ToUnicode map, embedded font program cmap, Differences
 * encoding, or WinAnsi. The rebuild methods decode every string of a TJ array, diff old and new
 * text by common prefix and suffix, re-encode the changed part and may insert a kerning number so
 * the unchanged tail keeps its place. Several paths change the shared FontInfo lazily: font
 * program loading is tried once, and encoding can add GID mappings and widths.
 */
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Decodes and encodes text using PDF font information.
/// Space-aware DistributeTextAcrossSegments, CJK hex encoding,
/// TJ array kerning preservation via common prefix/suffix matching.
/// </summary>
internal static class FontDecoder
{
    public static Dictionary<string, FontInfo> LoadPageFonts(PdfDocument doc, PdfPage page)
    {
        // Resources come from GetInheritedAttribute rather than straight from the page dictionary;
        // a missing or non-dictionary value leads to an empty font map rather than null.
        PdfDict? resources = doc.GetInheritedAttribute(page.PageDict, "Resources") as PdfDict;
        return LoadFontsFromResources(doc, resources);
    }

    public static Dictionary<string, FontInfo> LoadFontsFromResources(PdfDocument doc, PdfDict? resources)
    {
        // Keys are compared ordinally, so resource names match only on exact, case-sensitive
        // spelling.
        var result = new Dictionary<string, FontInfo>(StringComparer.Ordinal);
        if (resources == null) return result;

        PdfDict? fontDict = doc.ResolveIfRef(resources.Get("Font")) as PdfDict;
        if (fontDict == null) return result;

        // Each Font dictionary entry that resolves to a dictionary becomes one FontInfo under its
        // resource name; entries that don't resolve are skipped, so the result can be smaller than
        // the Font dictionary.
        foreach (var (fontName, fontRef) in fontDict.Entries)
        {
            PdfDict? fontObj = doc.ResolveIfRef(fontRef) as PdfDict;
            if (fontObj == null) continue;

            var info = new FontInfo { FontName = fontName };

            // Only indirect font dictionaries record FontDictRef; for an inline simple font it
            // stays null, and TryLoadFontProgram then has no way to reach its FontDescriptor.
            if (fontRef is PdfRef pr)
                info.FontDictRef = pr;

            string? subtype = fontObj.GetName("Subtype");
            info.Subtype = subtype ?? "";

            // Type0 fonts start out as two-byte, but DetectByteWidth may later reset IsTwoByte
            // from the ToUnicode codespace range. Only the first DescendantFonts item is kept, and
            // only when it is an indirect reference.
            if (subtype == "Type0")
            {
                info.IsTwoByte = true;
                // Only a name such as Identity-H is recorded; an embedded CMap stream as Encoding
                // leaves EncodingName unchanged.
                string? enc = fontObj.GetName("Encoding");
                if (enc != null) info.EncodingName = enc;

                PdfArray? descArr = doc.ResolveIfRef(fontObj.Get("DescendantFonts")) as PdfArray;
                if (descArr != null && descArr.Items.Count > 0)
                {
                    PdfRef? descRef = descArr.Items[0] as PdfRef;
                    if (descRef != null) info.CidFontRef = descRef;
                }
            }
            else
            {
                // A simple font's Encoding is either a name or a dictionary with BaseEncoding and
                // Differences. Differences are parsed first, then SetBaseEncoding runs with
                // whatever EncodingName holds, including when no Encoding entry exists.
                PdfObj? encObj = doc.ResolveIfRef(fontObj.Get("Encoding"));
                if (encObj is PdfName encName)
                {
                    info.EncodingName = encName.Value;
                }
                else if (encObj is PdfDict encDict)
                {
                    string? baseEnc = encDict.GetName("BaseEncoding");
                    if (baseEnc != null) info.EncodingName = baseEnc;

                    PdfArray? diffs = doc.ResolveIfRef(encDict.Get("Differences")) as PdfArray;
                    if (diffs != null)
                        ParseEncodingDifferences(diffs, info);
                }
                // Set up base encoding tables (WinAnsi/MacRoman/Standard)
                info.SetBaseEncoding(info.EncodingName);
            }

            // The stream reference is stored even when parsing later fails. HasToUnicode is set
            // only after ParseToUnicodeCMap returns, so an exception can leave a partly filled
            // forward map while HasToUnicode stays false.
            PdfObj? toUniObj = fontObj.Get("ToUnicode");
            if (toUniObj != null)
            {
                if (toUniObj is PdfRef toUniRef)
                    info.ToUnicodeStreamRef = toUniRef;

                PdfStream? toUniStream = doc.ResolveIfRef(toUniObj) as PdfStream;
                if (toUniStream != null)
                {
                    try
                    {
                        byte[] cmapData = toUniStream.GetDecodedData();
                        ParseToUnicodeCMap(cmapData, info);
                        info.HasToUnicode = true;
                    }
                    catch { }
                }
            }

            // Parse glyph widths for precise text editing
            try
            {
                // Width parsing failures are swallowed; HasWidthData then keeps whatever value was
                // set before the exception, and width-based features return -1.
                if (subtype == "Type0")
                    ParseType0Widths(doc, fontObj, info);
                else
                    ParseSimpleFontWidths(doc, fontObj, info);
            }
            catch { }

            // Detect font style from metadata
            DetectFontStyle(doc, fontObj, info);

            // For Identity-H fonts without ToUnicode (common for subset Chinese fonts),
            // load the embedded TrueType program now and derive GID→Unicode from its
            // cmap, so the text is already decodable when it is first displayed.
            if (info.IsTwoByte && !info.HasToUnicode && info.EncodingName == "Identity-H")
            {
                // Loading comes first because BuildToUnicodeFromFontProgram needs FontProgram; if
                // no FontFile2 program loads, the build returns at once and the font keeps
                // HasToUnicode false.
                TryLoadFontProgram(doc, info);
                BuildToUnicodeFromFontProgram(info);
            }

            result[fontName] = info;
        }

        return result;
    }

    // ==================== Decode ====================

    /// <summary>
    /// Decode a simple font (non-TwoByte) string with an embedded
    /// /Encoding/Differences, one byte per character.
    /// </summary>
    private static string DecodeWithEncodingDifferences(FontInfo font, byte[] bytes)
    {
        var sb = new System.Text.StringBuilder(bytes.Length);
        foreach (byte b in bytes)
            sb.Append(font.DecodeSimpleCode(b));
        return sb.ToString();
    }

    /// <summary>
    /// Parse a PDF /Encoding/Differences array. Format per spec:
    ///   [code0]/glyphname0 [code1]/glyphname1 ...
    /// Each /glyphname overrides the char at the running code position.
    /// Populates font.EncodingDifferences with code→Unicode char.
    /// </summary>
    private static void ParseEncodingDifferences(PdfArray diffs, FontInfo info)
    {
        // The running code starts at -1, so glyph names before the first number are ignored.
        // Example: [32 /space /exclam 65 /A] maps 32, 33 and 65; a real such as 65.0 is truncated
        // to 65.
        int currentCode = -1;
        foreach (PdfObj item in diffs.Items)
        {
            if (item is PdfInt ci) { currentCode = (int)ci.Value; continue; }
            if (item is PdfReal cr) { currentCode = (int)cr.Value; continue; }
            if (item is PdfName n && currentCode >= 0)
            {
                if (currentCode <= 0xFF)
                {
                    // An unknown glyph name yields an empty string, so that code keeps its
                    // base-encoding meaning, but the running code still advances.
                    string ch = GlyphNames.ToUnicode(n.Value);
                    if (!string.IsNullOrEmpty(ch))
                    {
                        info.EncodingDifferences[currentCode] = ch;
                        // Populate reverse map for writing. If the same char
                        // appears at multiple codes, the FIRST code wins.
                        if (ch.Length == 1 && !info.EncodingDifferencesReverse.ContainsKey(ch[0]))
                            info.EncodingDifferencesReverse[ch[0]] = currentCode;
                    }
                }
                // Advancing happens for every name after a number, including names for codes above
                // 0xFF that are not stored, so later names stay aligned with their codes.
                currentCode++;
            }
        }
    }

    /// <summary>
    /// Decode a string using font awareness.
    /// </summary>
    public static string Decode(FontInfo? font, PdfStr str)
    {
        // Paths are tried in a fixed order: a ToUnicode map wins, then a two-byte font uses its
        // program's cmap, then a simple font's own Differences encoding, and a null font or
        // anything else falls back to WinAnsi.
        byte[] bytes = str.GetBytes();

        if (font != null && font.HasToUnicode)
            return DecodeWithToUnicode(font, bytes);

        if (font != null && font.IsTwoByte && !font.HasToUnicode)
            return DecodeWithFontProgram(font, bytes);

        // Simple-font encoding differences: when the font has /Encoding/Differences,
        // use that mapping instead of plain WinAnsi.
        if (font != null && font.HasOwnSimpleEncoding)
            return DecodeWithEncodingDifferences(font, bytes);

        return TextEncoder.DecodeWinAnsi(bytes);
    }

    /// <summary>
    /// Document-aware decode: for two-byte fonts without ToUnicode, loads the
    /// embedded font program first and builds the mapping from its cmap.
    /// </summary>
    public static string Decode(FontInfo? font, PdfStr str, PdfDocument? doc)
    {
        // The program is loaded and the map built only while ToUnicodeForward is empty. When that
        // build succeeds it sets HasToUnicode, so the call below takes the ToUnicode path; when no
        // program loads, DecodeWithFontProgram returns WinAnsi text.
        if (font != null && font.IsTwoByte && !font.HasToUnicode && doc != null)
        {
            TryLoadFontProgram(doc, font);
            if (font.FontProgram != null && font.ToUnicodeForward.Count == 0)
                BuildToUnicodeFromFontProgram(font);
        }
        return Decode(font, str);
    }

    /// <summary>
    /// Inverts the program's Unicode-to-GID cmap into ToUnicodeForward (GID to char) and
    /// ToUnicodeReverse (char to GID), so the GID itself serves as the two-byte string code.
    /// Existing entries are never overwritten, GID 0 is skipped, and when several code points share
    /// a GID the first one enumerated wins. HasToUnicode is set only if at least one forward entry
    /// exists.
    /// </summary>
    private static void BuildToUnicodeFromFontProgram(FontInfo font)
    {
        var unicodeToGid = font.FontProgram?.UnicodeToGlyphId;
        if (unicodeToGid == null || font.FontProgram == null) return;
        foreach (var kv in unicodeToGid)
        {
            int unicode = kv.Key;
            int gid = kv.Value;
            if (gid == 0) continue;
            if (!font.ToUnicodeForward.ContainsKey(gid))
                font.ToUnicodeForward[gid] = ((char)unicode).ToString();
            if (!font.ToUnicodeReverse.ContainsKey((char)unicode))
                font.ToUnicodeReverse[(char)unicode] = gid;
        }
        if (font.ToUnicodeForward.Count > 0)
            font.HasToUnicode = true;
    }

    // ==================== Encode ====================

    /// <summary>
    /// Encode text using font awareness.
    /// Fonts with a ToUnicode CMap are encoded via its reverse map; simple fonts
    /// with their own encoding use that encoding; everything else goes through WinAnsi.
    /// </summary>
    public static PdfStr Encode(FontInfo? font, string text, bool wasHex)
    {
        // A two-byte font with no ToUnicode map has no font-program path here; it reaches the
        // HasOwnSimpleEncoding check and otherwise the WinAnsi encoder.
        if (font != null && font.HasToUnicode)
            return EncodeWithToUnicode(font, text, wasHex);

        if (font != null && font.HasOwnSimpleEncoding)
            return EncodeSimple(font, text, wasHex);

        return TextEncoder.EncodeToPdfStr(text, wasHex);
    }

    /// <summary>
    /// Document-aware overload. When a PdfDocument is available,
    /// EncodeWithToUnicode can load the font program and augment the mapping
    /// on demand for characters the ToUnicode CMap doesn't cover.
    /// </summary>
    public static PdfStr Encode(FontInfo? font, string text, bool wasHex, PdfDocument? doc)
    {
        // With no document this is the three-argument overload; with one, only the ToUnicode path
        // differs, gaining glyph checks and on-demand augmentation.
        if (doc == null)
            return Encode(font, text, wasHex);
        if (font != null && font.HasToUnicode)
            return EncodeWithToUnicode(font, text, wasHex, doc);
        if (font != null && font.HasOwnSimpleEncoding)
            return EncodeSimple(font, text, wasHex);
        return TextEncoder.EncodeToPdfStr(text, wasHex);
    }

    /// <summary>
    /// Encode a string into a simple (non-TwoByte, non-ToUnicode) font,
    /// looking up each character's code via TryEncodeSimpleChar.
    /// </summary>
    private static PdfStr EncodeSimple(FontInfo font, string text, bool wasHex)
    {
        // Each character produces exactly one byte, written either as two hex digits or as a char
        // holding the byte value, so the code count always equals text.Length.
        var sb = new System.Text.StringBuilder(text.Length * (wasHex ? 2 : 1));
        foreach (char c in text)
        {
            font.TryEncodeSimpleChar(c, out byte code);
            if (wasHex) sb.Append(code.ToString("X2"));
            else sb.Append((char)code);
        }
        return new PdfStr(sb.ToString(), wasHex);
    }

    // ==================== TJ Array Operations ====================

    public static PdfArray RebuildTJArray(FontInfo? font, PdfArray original, string newText, PdfDocument doc, bool suppressTailCompensation = false)
    {
        // Same contract as the document-free overload, but encoding can load the font program and
        // augment the mapping for characters the CMap lacks.
        return RebuildTJArrayInternal(font, original, newText, doc, suppressTailCompensation);
    }

    /// <summary>
    /// Decode all PdfStr items in a TJ array into a single string (ignoring kerning).
    /// Used by the text editor to read the full text from a multi-segment TJ array.
    /// </summary>
    public static string ExtractTextFromTJ(FontInfo? font, PdfArray array)
    {
        // Kerning numbers are skipped, and the two-argument Decode is used, so no font program is
        // loaded here.
        var sb = new System.Text.StringBuilder();
        foreach (var obj in array.Items)
        {
            if (obj is PdfStr str)
                sb.Append(Decode(font, str));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Overload without a document — augmentation fallback is skipped.
    /// </summary>
    public static PdfArray RebuildTJArray(FontInfo? font, PdfArray original, string newText, bool suppressTailCompensation = false)
    {
        // The byte-preserving path is tried first; it returns null for non-two-byte fonts or when
        // byte and character counts disagree, and only then is text redistributed per segment.
        var bytePreserved = TryRebuildTJPreservingBytes(font, original, newText, doc: null, useDoc: false, suppressTailCompensation);
        if (bytePreserved != null) return bytePreserved;

        var result = new PdfArray();

        var segments = new List<PdfStr>();
        // Lengths are in decoded characters and serve as positions into fullOriginal for
        // DistributeTextAcrossSegments and the tail compensation.
        var segmentLengths = new List<int>();
        var allText = new System.Text.StringBuilder();

        foreach (var obj in original.Items)
        {
            if (obj is PdfStr str)
            {
                string decoded = Decode(font, str);
                segments.Add(str);
                segmentLengths.Add(decoded.Length);
                allText.Append(decoded);
            }
        }

        // An array with no strings, empty or holding only numbers, becomes one string with all
        // numbers dropped; it is hex only for two-byte fonts.
        if (allText.Length == 0)
        {
            bool hex2 = font != null && font.IsTwoByte;
            result.Items.Add(Encode(font, newText, hex2));
            return result;
        }

        string fullOriginal = allText.ToString();
        // The result has one piece per original string in the same order, so idx below walks
        // pieces and strings in step.
        var texts = DistributeTextAcrossSegments(segmentLengths, fullOriginal, newText);

        int idx = 0;
        foreach (var obj in original.Items)
        {
            if (obj is PdfStr origStr)
            {
                string segText = texts[idx++];
                // Each piece keeps its string's hex or literal form, and kerning numbers stay at
                // their original positions between strings.
                result.Items.Add(Encode(font, segText, origStr.IsHex));
            }
            else
            {
                result.Items.Add(obj);
            }
        }

        if (!suppressTailCompensation)
            ApplyLcsTailWidthCompensation(result, original, font, segmentLengths, fullOriginal, newText, texts, doc: null);
        return result;
    }


    // ==================== Width Calculation ====================

    public static int CalculateTextWidth(FontInfo? font, PdfStr str)
    {
        // Widths are summed in the units of the font's width tables; -1 means no width data, and
        // callers treat it as "unknown" rather than zero.
        if (font == null || !font.HasWidthData) return -1;  // -1 = unknown

        byte[] bytes = str.GetBytes();
        int width = 0;

        if (font.IsTwoByte)
        {
            // Two-byte codes are read big-endian, so bytes 01 2C give code 300; a trailing odd
            // byte is ignored and missing codes use DefaultWidth.
            for (int i = 0; i + 1 < bytes.Length; i += 2)
            {
                int cid = (bytes[i] << 8) | bytes[i + 1];
                width += font.GlyphWidths.TryGetValue(cid, out int w) ? w : font.DefaultWidth;
            }
        }
        else
        {
            // Each byte is its own code; codes without a Widths entry take DefaultWidth.
            for (int i = 0; i < bytes.Length; i++)
            {
                int code = bytes[i];
                width += font.GlyphWidths.TryGetValue(code, out int w) ? w : font.DefaultWidth;
            }
        }

        return width;
    }

    /// <summary>
    /// TJ numbers are subtracted because a positive number moves the next glyph left. Example:
    /// [(AB) -120 (C)] with 500 per glyph gives 1000 + 120 + 500 = 1620. Reals are truncated to
    /// int.
    /// </summary>
    public static int CalculateTJWidth(FontInfo? font, PdfArray array)
    {
        if (font == null || !font.HasWidthData) return -1;

        int total = 0;
        foreach (var obj in array.Items)
        {
            if (obj is PdfStr str)
            {
                int w = CalculateTextWidth(font, str);
                if (w < 0) return -1;
                total += w;
            }
            else if (obj is PdfInt adj) total -= (int)adj.Value;
            else if (obj is PdfReal adjR) total -= (int)adjR.Value;
        }
        return total;
    }

    // ==================== Font Style Detection ====================

    private static void DetectFontStyle(PdfDocument doc, PdfDict fontObj, FontInfo info)
    {
        try
        {
            // Name-based detection runs on the upper-cased BaseFont, so "ABCDEF+Arial-BoldMT"
            // counts as bold while SEMIBOLD or DEMIBOLD names do not. Fixed pitch and serif are
            // exclusive here because the serif list sits in an else branch.
            string name = (fontObj.GetName("BaseFont") ?? "").ToUpperInvariant();

            if ((name.Contains("BOLD")
                 && !(name.Contains("SEMIBOLD") || name.Contains("DEMIBOLD")
                      || name.Contains("SEMI-BOLD") || name.Contains("DEMI-BOLD"))))
                info.IsBold = true;
            if (name.Contains("ITALIC") || name.Contains("OBLIQUE")) info.IsItalic = true;
            if (name.Contains("COURIER") || name.Contains("MONO") || name.Contains("CONSOL")) info.IsFixedPitch = true;
            else if (name.Contains("TIMES") || name.Contains("GEORGIA") || name.Contains("GARAMOND") ||
                     name.Contains("CAMBRIA") || name.Contains("PALATINO") || name.Contains("BOOKMAN") ||
                     name.Contains("MINION") || name.Contains("CASLON") || name.Contains("BASKERVILLE") ||
                     name.Contains("CENTURY") || (name.Contains("SERIF") && !name.Contains("SANS")))
                info.IsSerif = true;

            // Type0 fonts take their descriptor from the descendant CID font; all others read
            // FontDescriptor from the font dictionary itself.
            PdfDict? descDict = null;
            if (info.Subtype == "Type0" && info.CidFontRef != null)
            {
                PdfDict? cidFont = doc.ResolveIfRef(doc.ResolveObject(info.CidFontRef)) as PdfDict;
                if (cidFont != null) descDict = doc.ResolveIfRef(cidFont.Get("FontDescriptor")) as PdfDict;
            }
            else
            {
                descDict = doc.ResolveIfRef(fontObj.Get("FontDescriptor")) as PdfDict;
            }

            if (descDict != null)
            {
                // Descriptor flag bits only turn styles on, adding to the name-based results: bit
                // 6 italic, bit 18 bold, bit 0 fixed pitch, bit 1 serif.
                long? flags = descDict.GetInt("Flags");
                if (flags.HasValue)
                {
                    int f = (int)flags.Value;
                    if ((f & (1 << 6)) != 0) info.IsItalic = true;
                    if ((f & (1 << 18)) != 0) info.IsBold = true;
                    if ((f & (1 << 0)) != 0) info.IsFixedPitch = true;
                    if ((f & (1 << 1)) != 0) info.IsSerif = true;
                }
                // FontWeight, when present, overrides IsBold either way: 700 or more sets it, a
                // lower value clears it even for a name like "Foo-Bold" with weight 400.
                long? fw = descDict.GetInt("FontWeight");
                if (fw.HasValue) info.IsBold = fw.Value >= 700;
            }
        }
        catch { }
    }

    // ==================== Width Parsing ====================

    private static void ParseSimpleFontWidths(PdfDocument doc, PdfDict fontObj, FontInfo info)
    {
        // Widths entry i describes code FirstChar + i, with FirstChar defaulting to 0; for example
        // FirstChar 32 makes Widths[0] the width of code 32. Non-numeric entries store 0.
        PdfArray? widths = doc.ResolveIfRef(fontObj.Get("Widths")) as PdfArray;
        if (widths == null || widths.Count == 0)
        {
            // A missing or empty Widths array falls back to built-in tables, which set
            // HasWidthData only for recognised families.
            ApplyStandard14Widths(fontObj, info);
            return;
        }

        long firstChar = fontObj.GetInt("FirstChar") ?? 0;
        for (int i = 0; i < widths.Count; i++)
        {
            int code = (int)(firstChar + i);
            info.GlyphWidths[code] = TryNumber(doc.ResolveIfRef(widths[i]), out double w) ? (int)w : 0;
        }
        info.HasWidthData = true;
    }

    /// <summary>
    /// For standard-14 fonts used without a /Widths array (e.g. Helvetica,
    /// Times-Roman, Courier), substitute width values from the metrics tables
    /// in PdfLayoutEngine for the printable ASCII range.
    ///
    /// Returns silently when the BaseFont doesn't match a known family.
    /// </summary>
    private static void ApplyStandard14Widths(PdfDict fontObj, FontInfo info)
    {
        string baseFont = fontObj.GetName("BaseFont") ?? "";
        // Strip subset tag like "ABCDEF+"
        int plus = baseFont.IndexOf('+');
        // Only a prefix of exactly six characters before '+' is removed; a '+' elsewhere leaves
        // the name unchanged.
        if (plus == 6) baseFont = baseFont.Substring(plus + 1);
        string upper = baseFont.ToUpperInvariant();

        int[] widthsTable;
        bool isFixedPitch = false;
        if (upper.StartsWith("COURIER", StringComparison.Ordinal))
        {
            widthsTable = PdfLayoutEngine.GetCourierWidths();
            // Fixed pitch turns off the bold factor and sets the default to 600.
            isFixedPitch = true; // fixed-pitch 600 for every code
        }
        else if (upper.StartsWith("TIMES", StringComparison.Ordinal))
            widthsTable = PdfLayoutEngine.GetTimesWidths();
        else if (upper.StartsWith("HELVETICA", StringComparison.Ordinal) || upper.StartsWith("ARIAL", StringComparison.Ordinal))
            widthsTable = PdfLayoutEngine.GetHelveticaWidths();
        else
            return; // symbol font or unknown → leave Widths absent

        // Bold names in non-fixed families scale every width by 1.05; Courier is never scaled. For
        // Helvetica-Bold the default becomes Math.Round(556 * 1.05) = Math.Round(583.8) = 584.
        double boldMul = !isFixedPitch && upper.Contains("BOLD") ? 1.05 : 1.0;

        // The tables start at code 32, so widthsTable[0] belongs to code 32; only codes 32 to 126
        // get entries, and every other code uses DefaultWidth.
        for (int code = 32; code <= 126; code++)
        {
            int w = (int)Math.Round(widthsTable[code - 32] * boldMul);
            info.GlyphWidths[code] = w;
        }
        info.DefaultWidth = (int)Math.Round((isFixedPitch ? 600 : 556) * boldMul);
        info.HasWidthData = true;
    }

    private static void ParseType0Widths(PdfDocument doc, PdfDict fontObj, FontInfo info)
    {
        PdfArray? descArr = doc.ResolveIfRef(fontObj.Get("DescendantFonts")) as PdfArray;
        if (descArr == null || descArr.Count == 0) return;

        PdfDict? cidFont = doc.ResolveIfRef(descArr[0]) as PdfDict;
        if (cidFont == null) return;

        // DefaultWidth falls back to 1000 without DW, but HasWidthData is set only when a W array
        // exists or DW is explicit, so a CID font with neither still reports unknown width.
        long? dw = cidFont.GetInt("DW");
        info.DefaultWidth = dw.HasValue ? (int)dw.Value : 1000;

        PdfArray? wArray = doc.ResolveIfRef(cidFont.Get("W")) as PdfArray;
        if (wArray != null && wArray.Count > 0)
        {
            ParseCidWidthArray(doc, wArray, info);
            info.HasWidthData = true;
        }
        else if (dw.HasValue)
        {
            info.HasWidthData = true;
        }
    }

    /// <summary>
    /// Reads both W forms: "c [w1 w2 ...]" gives consecutive codes from c, and "c1 c2 w" gives one
    /// width for the whole range. Example: [1 [500 600] 10 20 250] sets 1=500, 2=600 and 10 to
    /// 20=250. Parsing stops at the first malformed item and keeps what was read.
    /// </summary>
    private static void ParseCidWidthArray(PdfDocument doc, PdfArray wArray, FontInfo info)
    {
        int i = 0;
        while (i < wArray.Count)
        {
            if (!TryNumber(doc.ResolveIfRef(wArray[i]), out double cid1d)) break;
            int cid1 = (int)cid1d;
            i++;
            if (i >= wArray.Count) break;

            PdfObj? next = doc.ResolveIfRef(wArray[i]);
            if (next is PdfArray widthArr)
            {
                for (int j = 0; j < widthArr.Count; j++)
                    info.GlyphWidths[cid1 + j] = TryNumber(doc.ResolveIfRef(widthArr[j]), out double cw) ? (int)cw : 0;
                i++;
            }
            else if (TryNumber(next, out double c2d))
            {
                int cid2 = (int)c2d;
                i++;
                if (i >= wArray.Count) break;
                int width = TryNumber(doc.ResolveIfRef(wArray[i]), out double wd) ? (int)wd : 0;
                // A reversed range or one spanning 65536 or more codes is skipped, but its three
                // items are still consumed, so parsing continues with the next group.
                if (cid2 >= cid1 && cid2 - cid1 < 65536)
                    for (int c = cid1; c <= cid2; c++)
                        info.GlyphWidths[c] = width;
                i++;
            }
            else break;
        }
    }

    /// <summary>
    /// Only direct integer and real objects count as numbers; callers resolve references before
    /// calling.
    /// </summary>
    private static bool TryNumber(PdfObj? o, out double value)
    {
        if (o is PdfInt pi) { value = pi.Value; return true; }
        if (o is PdfReal pr) { value = pr.Value; return true; }
        value = 0;
        return false;
    }

    // ==================== CMap-Free Font Program Decoding ====================


    /// <summary>
    /// Decode bytes for fonts embedded with TrueType data (no ToUnicode CMap).
    /// In these fonts the raw bytes are GIDs: 2 bytes per GID, big-endian.
    /// We look up the GID in the reverse of the font program's cmap table.
    /// </summary>
    private static string DecodeWithFontProgram(FontInfo font, byte[] bytes)
    {
        // Without a program cmap the bytes are read as WinAnsi, which rarely matches two-byte
        // glyph codes.
        var unicodeToGid = font.FontProgram?.UnicodeToGlyphId;
        if (unicodeToGid == null || unicodeToGid.Count == 0)
            return TextEncoder.DecodeWinAnsi(bytes);  // last resort

        // Build reverse map: glyphID → unicode codepoint
        var glyphToUnicode = font.GlyphToUnicodeCache;
        if (glyphToUnicode == null)
        {
            glyphToUnicode = new Dictionary<int, int>();
            foreach (var (uni, gid) in unicodeToGid)
                if (!glyphToUnicode.ContainsKey(gid)) glyphToUnicode[gid] = uni;
            font.GlyphToUnicodeCache = glyphToUnicode;
        }

        var sb = new StringBuilder();
        // Bytes are read in big-endian pairs with any trailing odd byte ignored; GIDs missing from
        // the cmap become U+FFFD.
        for (int i = 0; i + 1 < bytes.Length; i += 2)
        {
            int glyphId = (bytes[i] << 8) | bytes[i + 1];
            if (glyphToUnicode.TryGetValue(glyphId, out int codepoint))
                sb.Append((char)codepoint);
            else
                sb.Append('\uFFFD');
        }
        return sb.ToString();
    }

    // ==================== ToUnicode Decoding ====================


    private static string DecodeWithToUnicode(FontInfo font, byte[] bytes)
    {
        var sb = new StringBuilder();

        // IsTwoByte may have been changed by DetectByteWidth, so a Type0 font with a one-byte
        // codespace decodes byte by byte here.
        if (font.IsTwoByte)
        {
            for (int i = 0; i + 1 < bytes.Length; i += 2)
            {
                int code = (bytes[i] << 8) | bytes[i + 1];
                // A forward entry can hold several characters, such as a ligature, so the decoded
                // length can exceed the code count; TryRebuildTJPreservingBytes rejects such
                // strings.
                if (font.ToUnicodeForward.TryGetValue(code, out string? ch))
                    sb.Append(ch);
                else
                    sb.Append('\uFFFD');
            }
        }
        else
        {
            for (int i = 0; i < bytes.Length; i++)
            {
                int code = bytes[i];
                // Single-byte codes the CMap lacks fall back to the simple encoding rather than
                // U+FFFD, so a partial CMap still decodes every byte.
                if (font.ToUnicodeForward.TryGetValue(code, out string? ch))
                    sb.Append(ch);
                else
                    sb.Append(font.DecodeSimpleCode(code));
            }
        }

        return sb.ToString();
    }

    // ==================== Encoding with ToUnicode ====================

    /// <summary>
    /// Encode Unicode text using the reverse ToUnicode CMap, falling back to the
    /// simple-font encoding for non-TwoByte fonts. Unmappable characters become
    /// 0x0000 (two-byte fonts) or '?' (simple fonts). Output is hex when the
    /// original string was hex or the font is two-byte.
    /// </summary>
    private static PdfStr EncodeWithToUnicode(FontInfo font, string text, bool wasHex)
    {
        var bytes = new List<byte>();

        foreach (char c in text)
        {
            int code;
            // Only single-character forward entries reach ToUnicodeReverse, so multi-character
            // mappings cannot be produced here.
            bool found = font.ToUnicodeReverse.TryGetValue(c, out code);

            // For simple fonts, fall back to the font's own encoding.
            if (!found)
            {
                if (!font.IsTwoByte && font.TryEncodeSimpleChar(c, out byte simpleCode))
                {
                    code = simpleCode;
                    found = true;
                }
            }

            if (found)
            {
                if (font.IsTwoByte)
                {
                    // Composite font: encode as 2-byte code (CID)
                    bytes.Add((byte)((code >> 8) & 0xFF));
                    bytes.Add((byte)(code & 0xFF));
                }
                else
                {
                    // Simple font: single byte
                    bytes.Add((byte)(code & 0xFF));
                }
            }
            else if (font.IsTwoByte)
            {
                // An unmappable character in a two-byte font is written as code 0000, so the code
                // count still equals text.Length.
                bytes.Add(0x00);
                bytes.Add(0x00);
            }
            else
            {
                bytes.Add(0x3F); // '?'
            }
        }

        // Two-byte output is always hex, whatever wasHex says.
        if (wasHex || font.IsTwoByte)
        {
            var hex = new StringBuilder(bytes.Count * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("X2"));
            return new PdfStr(hex.ToString(), isHex: true);
        }
        else
        {
            var sb = new StringBuilder(bytes.Count);
            foreach (byte b in bytes)
                sb.Append((char)b);
            return new PdfStr(sb.ToString(), isHex: false);
        }
    }

    /// <summary>
    /// Returns the positions in <paramref name="text"/> whose characters the
    /// font cannot render through the current encode chain, or null when all
    /// characters are covered (or coverage cannot be checked).
    ///
    /// Simple fonts with a loadable font program: a character needs fallback when
    /// it has no code, the font program has no glyph for it, or its width is zero.
    /// Simple fonts without program or ToUnicode: only characters without a code.
    /// Two-byte fonts without ToUnicode are only checked when they are Identity-H
    /// with a loadable font program.
    /// </summary>
    public static List<int>? GetFallbackPositions(FontInfo? font, string text, PdfDocument? doc)
    {
        // A null return covers both "every character is covered" and "coverage can't be checked",
        // so callers can't tell these apart.
        if (font == null) return null;

        if (!font.IsTwoByte)
        {
            // With a program loaded, each character of a simple font must pass three checks in
            // order: a single-byte code exists, the program's cmap has a glyph for the Unicode
            // character itself, and the declared width is positive.
            if (doc != null && TryLoadFontProgram(doc, font) && font.FontProgram != null)
            {
                List<int>? pos = null;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (!font.TryEncodeSimpleChar(c, out byte code))
                    {
                        // No Differences mapping AND no WinAnsi match.
                        pos ??= new List<int>();
                        pos.Add(i);
                        continue;
                    }

                    // The font's cmap must cover this codepoint.
                    if (!font.FontProgram!.TryGetGlyph(c, out _, out _))
                    {
                        pos ??= new List<int>();
                        pos.Add(i);
                        continue;
                    }

                    // A declared width of 0 usually means the glyph is not renderable.
                    bool widthOk = true;
                    // The width check applies only when widths are known; a code with no entry is
                    // judged by DefaultWidth, so an explicit width of 0 for code 0x41 flags every
                    // 'A'.
                    if (font.GlyphWidths != null && font.GlyphWidths.Count > 0)
                    {
                        if (font.GlyphWidths.TryGetValue(code, out int w))
                            widthOk = w > 0;
                        else
                            widthOk = font.DefaultWidth > 0;
                    }

                    if (!widthOk)
                    {
                        pos ??= new List<int>();
                        pos.Add(i);
                    }
                }
                return pos;
            }

            // Without a program and without ToUnicode, only encodability is checked; a simple font
            // that has ToUnicode continues to the reverse-map loop below.
            if (!font.HasToUnicode)
            {
                List<int>? pos = null;
                for (int i = 0; i < text.Length; i++)
                {
                    if (!font.TryEncodeSimpleChar(text[i], out _))
                    {
                        pos ??= new List<int>();
                        pos.Add(i);
                    }
                }
                return pos;
            }
        }

        // Composite / Type0 font without ToUnicode: coverage can only be
        // verified through an embedded Identity-H font program.
        if (!font.HasToUnicode)
        {
            if (!font.IsTwoByte
                || font.EncodingName != "Identity-H"
                || doc == null
                || !TryLoadFontProgram(doc, font)
                || font.FontProgram == null)
                return null;
        }

        List<int>? fallback = null;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Characters already in the reverse map are accepted without a glyph check. For the
            // rest, hasGlyph applies the same conditions TryAugmentFontForChar uses to accept a
            // character, so the positions listed are those encoding would turn into placeholder
            // codes.
            if (font.ToUnicodeReverse.ContainsKey(c)) continue;
            // Not in ToUnicodeReverse: the Identity-H font program must have a glyph
            // for the char whose GID is not already mapped to another character.
            bool hasGlyph = doc != null
                            && font.IsTwoByte
                            && font.EncodingName == "Identity-H"
                            && TryLoadFontProgram(doc, font)
                            && font.FontProgram != null
                            && font.FontProgram.TryGetGlyph(c, out int gid, out _)
                            && !(font.ToUnicodeForward.TryGetValue(gid, out string? existing)
                                 && (existing.Length != 1 || existing[0] != c));
            if (!hasGlyph)
                (fallback ??= new List<int>()).Add(i);
        }
        return fallback;
    }

    /// <summary>
    /// Overload that receives the PdfDocument so the font program can be checked
    /// and the CMap augmented (TryAugmentFontForChar) for uncovered characters.
    /// </summary>
    private static PdfStr EncodeWithToUnicode(FontInfo font, string text, bool wasHex, PdfDocument? doc)
    {
        // For simple TrueType fonts every fast-path mapping is gated through
        // FontProgram.TryGetGlyph, so chars present in the reverse CMap but
        // missing from the font program are not silently accepted.
        // Composite two-byte fonts keep the fast path without glyph gating.
        bool canLoadProgram = !font.IsTwoByte && doc != null
                               && TryLoadFontProgram(doc, font)
                               && font.FontProgram != null;

        var bytes = new List<byte>();

        foreach (char c in text)
        {
            int code;
            bool found = font.ToUnicodeReverse.TryGetValue(c, out code);

            // A reverse-map hit whose character has no glyph in the program is treated as
            // unmapped, so the simple encoding, gated the same way, gets a chance below.
            if (found && canLoadProgram)
            {
                if (!font.FontProgram!.TryGetGlyph(c, out _, out _))
                    found = false;
            }

            if (!found)
            {
                if (!font.IsTwoByte && font.TryEncodeSimpleChar(c, out byte simpleCode))
                {
                    bool glyphOk = true;
                    if (doc != null && TryLoadFontProgram(doc, font)
                        && font.FontProgram != null)
                    {
                        glyphOk = font.FontProgram.TryGetGlyph(c, out _, out _);
                    }
                    if (glyphOk)
                    {
                        code = simpleCode;
                        found = true;
                    }
                }
            }

            // Augment the font before the '?' fallback: for Identity-H two-byte
            // fonts the font program's cmap supplies the GID for the character.
            if (!found)
            {
                // A returned 0 is ambiguous, so the reverse map is consulted as well, to accept an
                // augmentation whose code is itself 0.
                int augCode = TryAugmentFontForChar(doc, font, c);
                if (augCode != 0 || font.ToUnicodeReverse.ContainsKey(c))
                {
                    code = augCode;
                    found = true;
                }
            }

            if (found)
            {
                if (font.IsTwoByte)
                {
                    bytes.Add((byte)((code >> 8) & 0xFF));
                    bytes.Add((byte)(code & 0xFF));
                }
                else
                {
                    bytes.Add((byte)(code & 0xFF));
                }
            }
            else if (font.IsTwoByte)
            {
                bytes.Add(0x00);
                bytes.Add(0x00);
            }
            else
            {
                bytes.Add(0x3F);
            }
        }

        // Always hex for composite / two-byte fonts.
        if (wasHex || font.IsTwoByte)
        {
            var hex = new StringBuilder(bytes.Count * 2);
            foreach (byte b in bytes)
                hex.Append(b.ToString("X2"));
            return new PdfStr(hex.ToString(), isHex: true);
        }
        else
        {
            var sb = new StringBuilder(bytes.Count);
            foreach (byte b in bytes)
                sb.Append((char)b);
            return new PdfStr(sb.ToString(), isHex: false);
        }
    }

    // ==================== TJ Array Rebuild ====================

    private static PdfArray RebuildTJArrayInternal(FontInfo? font, PdfArray original, string newText, PdfDocument doc, bool suppressTailCompensation = false)
    {
        // Same as the document-free overload, except every Encode call receives the document and
        // may load or augment the font program.
        var bytePreserved = TryRebuildTJPreservingBytes(font, original, newText, doc: doc, useDoc: true, suppressTailCompensation);
        if (bytePreserved != null) return bytePreserved;

        var result = new PdfArray();

        var segments = new List<PdfStr>();
        var segmentLengths = new List<int>();
        var allText = new System.Text.StringBuilder();

        foreach (var obj in original.Items)
        {
            if (obj is PdfStr str)
            {
                string decoded = Decode(font, str);
                segments.Add(str);
                segmentLengths.Add(decoded.Length);
                allText.Append(decoded);
            }
        }

        if (allText.Length == 0)
        {
            bool hex2 = font != null && font.IsTwoByte;
            result.Items.Add(Encode(font, newText, hex2, doc));
            return result;
        }

        string fullOriginal = allText.ToString();
        var texts = DistributeTextAcrossSegments(segmentLengths, fullOriginal, newText);

        int idx = 0;
        foreach (var obj in original.Items)
        {
            if (obj is PdfStr origStr)
            {
                string segText = texts[idx++];
                result.Items.Add(Encode(font, segText, origStr.IsHex, doc));
            }
            else
            {
                result.Items.Add(obj);
            }
        }

        if (!suppressTailCompensation)
            ApplyLcsTailWidthCompensation(result, original, font, segmentLengths, fullOriginal, newText, texts, doc);
        return result;
    }


    /// <summary>
    /// Common-prefix/suffix edit of a two-byte TJ array that preserves the
    /// original bytes of every unchanged character; only the edited island is
    /// re-encoded. Returns null when the font is not two-byte or the original
    /// byte lengths don't match the decoded text.
    /// </summary>
    private static PdfArray? TryRebuildTJPreservingBytes(FontInfo? font, PdfArray original, string newText, PdfDocument? doc, bool useDoc, bool suppressTailCompensation)
    {
        // Byte preservation assumes every character is exactly one two-byte code, so non-two-byte
        // fonts are left to the redistribution path.
        if (font == null || !font.IsTwoByte)
            return null;

        // The original array's bytes are authoritative when their length agrees
        // with Decode(orig).Length * charWidth per segment.
        int charWidth = 2;

        var origSegs = new List<PdfStr>();
        var origSegBytes = new List<byte[]>();
        var origLens = new List<int>();
        var origText = new StringBuilder();
        foreach (var obj in original.Items)
        {
            if (obj is PdfStr s)
            {
                string dec = Decode(font, s);
                var bytes = s.GetBytes();
                // A string whose byte count isn't twice its decoded length (a multi-character
                // mapping or an odd byte) would break the one-to-one mapping of characters to byte
                // pairs, so the whole attempt is abandoned.
                if (bytes.Length != dec.Length * charWidth) return null;
                origSegs.Add(s);
                origSegBytes.Add(bytes);
                origLens.Add(dec.Length);
                origText.Append(dec);
            }
        }

        if (origText.Length == 0) return null;
        string oldS = origText.ToString();
        int oldLen = oldS.Length;
        int newLen = newText.Length;
        int minLen = Math.Min(oldLen, newLen);

        // The suffix is capped at minLen - lcp so prefix and suffix never overlap. Example:
        // "ABCDE" to "ABXDE" gives lcp 2, lcs 2, old island "C", new island "X"; "ABDE" to "ABCDE"
        // gives lcp 2, lcs 2, an empty old island and new island "C".
        int lcp = 0;
        while (lcp < minLen && oldS[lcp] == newText[lcp]) lcp++;
        int lcs = 0;
        while (lcs < minLen - lcp && oldS[oldLen - 1 - lcs] == newText[newLen - 1 - lcs]) lcs++;

        int orgIslandEnd = oldLen - lcs;
        int newIslandStart = lcp;
        int newIslandEnd = newLen - lcs;
        string newIsland = newIslandEnd > newIslandStart
            ? newText.Substring(newIslandStart, newIslandEnd - newIslandStart)
            : "";
        string origIsland = orgIslandEnd > lcp
            ? oldS.Substring(lcp, orgIslandEnd - lcp)
            : "";
        byte[]? islandBytes = null;
        // Island bytes are computed once and cached; the hex flag comes from the first segment
        // that asks, but raw bytes are taken from the encoded string, so that flag doesn't change
        // them.
        byte[] IslandBytes(PdfStr seg)
        {
            if (islandBytes != null) return islandBytes;
            // With equal island lengths, unchanged characters reuse their original byte pairs at
            // offset (lcp + k) * 2 in the joined bytes. Example: "CDE" to "CXE" copies C and E and
            // encodes only "X"; each run of consecutive changes is encoded in one call.
            if (origIsland.Length == newIsland.Length)
            {
                // Per-char substitution: reuse the exact original GIDs of
                // every unchanged char inside the island, and call Encode()
                // only for the sub-runs where origIsland[k] != newIsland[k].
                byte[] orgBytes = new byte[oldLen * charWidth];
                int orgOff = 0;
                foreach (var segBytes in origSegBytes)
                {
                    Array.Copy(segBytes, 0, orgBytes, orgOff, segBytes.Length);
                    orgOff += segBytes.Length;
                }
                var out_ = new List<byte>(newIsland.Length * charWidth);
                int k = 0;
                while (k < newIsland.Length)
                {
                    if (origIsland[k] == newIsland[k])
                    {
                        int gi = (lcp + k) * charWidth;
                        for (int j = 0; j < charWidth; j++)
                            out_.Add(orgBytes[gi + j]);
                        k++;
                    }
                    else
                    {
                        int runStart = k;
                        while (k < newIsland.Length && origIsland[k] != newIsland[k]) k++;
                        string runText = newIsland.Substring(runStart, k - runStart);
                        var enc = useDoc ? Encode(font, runText, seg.IsHex, doc) : Encode(font, runText, seg.IsHex);
                        out_.AddRange(enc.GetBytes());
                    }
                }
                islandBytes = out_.ToArray();
            }
            else
            {
                var enc = useDoc ? Encode(font, newIsland, seg.IsHex, doc) : Encode(font, newIsland, seg.IsHex);
                islandBytes = enc.GetBytes();
            }
            return islandBytes;
        }

        // Always true here, since only two-byte fonts get this far, so every rebuilt string is
        // hex.
        bool hex = font.IsTwoByte;
        var result = new PdfArray();
        var diffLens = new List<int>();
        int segIdx = 0;
        int cum = 0;
        bool islandInserted = false;

        foreach (var obj in original.Items)
        {
            if (obj is not PdfStr)
            {
                // cum is the number of characters before the number. Numbers that fall strictly
                // inside the old island are dropped along with the glyphs they spaced; those at
                // the prefix edge or in the suffix are kept.
                if (cum <= lcp || cum >= orgIslandEnd)
                    result.Items.Add(obj);
                continue;
            }

            var s = origSegs[segIdx];
            var segBytes = origSegBytes[segIdx];
            int segLen = origLens[segIdx];
            bool lastSeg = segIdx == origSegs.Count - 1;
            segIdx++;

            // When the old island ends strictly inside this string, the string is split at that
            // point, so the unchanged suffix starts its own string. diffLens gets the original
            // character count of each output string.
            bool islandInside = cum < orgIslandEnd && cum + segLen > orgIslandEnd;
            int insertedIdentical = 0; // compensation target (identical-prefix portion)
            var m = new List<byte>(segBytes.Length);
            for (int k = 0; k < segLen; k++)
            {
                int pos = cum + k;
                if (islandInside && pos == orgIslandEnd)
                {
                    result.Items.Add(BytesToPdfStr(m, s.IsHex || hex));
                    diffLens.Add(k);
                    insertedIdentical = k;
                    m = new List<byte>(segBytes.Length);
                }

                // Each old character falls in one of three zones: prefix bytes are copied; old
                // island characters are dropped, with the new island spliced in once at the first
                // of them; suffix bytes are copied, with the island spliced before the first
                // suffix character if not yet inserted.
                if (pos < lcp)
                {
                    for (int b = 0; b < charWidth; b++) m.Add(segBytes[k * charWidth + b]);
                }
                else if (pos < orgIslandEnd)
                {
                    // Inside edited island: splice new bytes once at LCP boundary.
                    if (!islandInserted && newIsland.Length > 0)
                    {
                        m.AddRange(IslandBytes(s));
                        islandInserted = true;
                    }
                }
                else
                {
                    if (!islandInserted && newIsland.Length > 0)
                    {
                        m.AddRange(IslandBytes(s));
                        islandInserted = true;
                    }
                    for (int b = 0; b < charWidth; b++) m.Add(segBytes[k * charWidth + b]);
                }
            }

            // A pure append, such as "AB" to "ABC", has no island or suffix character to trigger
            // insertion, so the new island goes at the end of the last string.
            if (lastSeg && !islandInserted && newIsland.Length > 0)
            {
                m.AddRange(IslandBytes(s));
                islandInserted = true;
            }

            result.Items.Add(BytesToPdfStr(m, s.IsHex || hex));
            diffLens.Add(segLen - insertedIdentical);
            cum += segLen;
        }

        // No pieces are passed, so compensation can only put a number before a whole string; the
        // split above ensures the suffix begins on a string boundary.
        if (!suppressTailCompensation)
            ApplyLcsTailWidthCompensation(result, original, font, diffLens, oldS, newText, null, useDoc ? doc : null);
        return result;
    }

    private static PdfStr BytesToPdfStr(System.Collections.Generic.List<byte> bytes, bool hex)
    {
        // Literal output turns each byte into a char of the same value, matching the literal form
        // EncodeWithToUnicode produces.
        if (hex)
        {
            var sb2 = new StringBuilder(bytes.Count * 2);
            foreach (byte b in bytes) sb2.Append(b.ToString("X2"));
            return new PdfStr(sb2.ToString(), isHex: true);
        }
        var sb1 = new StringBuilder(bytes.Count);
        foreach (byte b in bytes) sb1.Append((char)b);
        return new PdfStr(sb1.ToString(), isHex: false);
    }

    /// <summary>
    /// Returns one string per segment: prefix characters stay in their segments, the changed text
    /// goes into the segment that holds the first changed or first suffix character (or the last
    /// segment), and suffix characters stay in their segments. Example: lengths [3,2], "Hello" to
    /// "Helium" gives lcp 3, lcs 0, and ["Hel","ium"].
    /// </summary>
    internal static List<string> DistributeTextAcrossSegments(
        IList<int> segmentLengths, string origText, string newText)
    {
        int n = segmentLengths.Count;
        var result = new List<string>(n);
        int oldLen = origText.Length;
        int newLen = newText.Length;

        // No segments gives an empty list, and callers then index nothing.
        if (n == 0) return result;

        // Common prefix
        int commonPrefix = 0;
        int minLen = Math.Min(oldLen, newLen);
        while (commonPrefix < minLen && origText[commonPrefix] == newText[commonPrefix])
            commonPrefix++;

        // Common suffix
        int commonSuffix = 0;
        while (commonSuffix < minLen - commonPrefix &&
               origText[oldLen - 1 - commonSuffix] == newText[newLen - 1 - commonSuffix])
            commonSuffix++;

        int oldChangeEnd = oldLen - commonSuffix;
        int newChangeStart = commonPrefix;
        int newChangeEnd = newLen - commonSuffix;
        string newChangedPart = newChangeEnd > newChangeStart
            ? newText.Substring(newChangeStart, newChangeEnd - newChangeStart)
            : "";

        int charPos = 0;
        bool insertedChange = false;

        for (int segI = 0; segI < n; segI++)
        {
            int segLen = segmentLengths[segI];
            bool isLastSeg = segI == n - 1;

            var sb = new System.Text.StringBuilder();

            for (int i = 0; i < segLen; i++)
            {
                int pos = charPos + i;
                if (pos < commonPrefix)
                    sb.Append(newText[pos]);
                else if (pos >= oldChangeEnd)
                {
                    if (!insertedChange && newChangedPart.Length > 0)
                    {
                        sb.Append(newChangedPart);
                        insertedChange = true;
                    }
                    // Suffix characters are shifted by the length difference. Example: "ABCD" to
                    // "AXYCD" gives lcp 1, lcs 2 and change "XY"; old position 2 ('C') maps to 2 +
                    // 5 - 4 = 3, which is 'C' in the new text.
                    int newPos = pos + newLen - oldLen;
                    if (newPos >= 0 && newPos < newLen)
                        sb.Append(newText[newPos]);
                }
                else
                {
                    if (!insertedChange)
                    {
                        sb.Append(newChangedPart);
                        insertedChange = true;
                    }
                }
            }

            // Text added after the whole old string lands in the last segment; a pure deletion
            // appends nothing, because the changed part is empty.
            if (isLastSeg && !insertedChange && newChangedPart.Length > 0)
            {
                sb.Append(newChangedPart);
                insertedChange = true;
            }

            charPos += segLen;
            result.Add(sb.ToString());
        }

        return result;
    }

    /// <summary>
    /// When the edited text is narrower, inserts the negative width difference before the common
    /// suffix; since TJ numbers are subtracted from width, this restores the old total. Example:
    /// old 2000, new 1700 gives delta -300 and a total of 1700 + 300 = 2000, so the suffix ends
    /// where it did before. Wider text is not compensated.
    /// </summary>
    private static void ApplyLcsTailWidthCompensation(
        PdfArray newArray,
        PdfArray original,
        FontInfo? font,
        IList<int> segLens,
        string origText,
        string newText,
        IList<string>? pieces,
        PdfDocument? doc)
    {
        if (font == null || !font.HasWidthData) return;

        int oldLen = origText.Length;
        int newLen = newText.Length;
        int minLen = Math.Min(oldLen, newLen);

        int commonPrefix = 0;
        while (commonPrefix < minLen && origText[commonPrefix] == newText[commonPrefix])
            commonPrefix++;

        int commonSuffix = 0;
        while (commonSuffix < minLen - commonPrefix &&
               origText[oldLen - 1 - commonSuffix] == newText[newLen - 1 - commonSuffix])
            commonSuffix++;

        // With no common suffix there is no unchanged tail whose position could be kept.
        if (commonSuffix == 0) return;

        int oldSuffixStart = oldLen - commonSuffix;
        int targetSegment = -1;
        int splitOffsetInTargetSegment = 0;
        int firstAfterChangeSegment = -1;

        int charPos = 0;
        // Finds either the segment that the suffix start falls strictly inside, with the count of
        // suffix characters it holds, or the first segment that begins at or after the suffix
        // start.
        for (int s = 0; s < segLens.Count; s++)
        {
            int segEnd = charPos + segLens[s];
            if (charPos < oldSuffixStart && segEnd > oldSuffixStart)
            {
                targetSegment = s;
                splitOffsetInTargetSegment = segEnd - oldSuffixStart;
            }
            if (charPos >= oldSuffixStart && firstAfterChangeSegment < 0)
            {
                firstAfterChangeSegment = s;
            }
            charPos = segEnd;
        }

        int oldWidth = CalculateTJWidth(font, original);
        int newWidth = CalculateTJWidth(font, newArray);
        if (oldWidth < 0 || newWidth < 0) return;

        double delta = (double)(newWidth - oldWidth);
        // Only a shrink of at least one unit is compensated; growth or a change of less than one
        // unit returns with the array unchanged.
        if (delta > -1.0) return;

        // The segment's piece is split so its last splitOffset characters follow the number.
        // Example: piece "XYCD" with offset 2 becomes [(XY) -300 (CD)]; both halves are re-encoded
        // from text, not copied from the original bytes.
        if (targetSegment >= 0 && splitOffsetInTargetSegment > 0 && pieces != null && targetSegment < pieces.Count)
        {
            string piece = pieces[targetSegment];
            int cutIdx = piece.Length - splitOffsetInTargetSegment;
            if (cutIdx < 0) cutIdx = 0;
            string pre = piece.Substring(0, cutIdx);
            string post = piece.Substring(cutIdx);

            int segOut = 0;
            for (int i = 0; i < newArray.Items.Count; i++)
            {
                if (newArray.Items[i] is PdfStr seg)
                {
                    if (segOut == targetSegment)
                    {
                        newArray.Items.RemoveAt(i);
                        int ins = i;
                        if (pre.Length > 0)
                        {
                            var preEnc = doc != null ? Encode(font, pre, seg.IsHex, doc) : Encode(font, pre, seg.IsHex);
                            newArray.Items.Insert(ins++, preEnc);
                        }
                        newArray.Items.Insert(ins++, new PdfReal(delta));
                        var postEnc = doc != null ? Encode(font, post, seg.IsHex, doc) : Encode(font, post, seg.IsHex);
                        newArray.Items.Insert(ins, postEnc);
                        return;
                    }
                    segOut++;
                }
            }
        }
        else if (firstAfterChangeSegment > 0)
        {
            int segOut = 0;
            for (int i = 0; i < newArray.Items.Count; i++)
            {
                if (newArray.Items[i] is PdfStr)
                {
                    if (segOut == firstAfterChangeSegment)
                    {
                        newArray.Items.Insert(i, new PdfReal(delta));
                        return;
                    }
                    segOut++;
                }
            }
        }
    }


    // ==================== Font Program Loading ====================

    public static bool TryLoadFontProgram(PdfDocument doc, FontInfo info)
    {
        // Loading is attempted only once per font; later calls report the cached result.
        if (info.FontProgramLoaded)
            return info.FontProgram != null;
        // The loaded flag is set before any work, so failures and exceptions are cached too and
        // later calls skip the load.
        info.FontProgramLoaded = true;

        try
        {
            PdfDict? fontDescriptor = null;

            // Type0 fonts reach the descriptor through the descendant CID font, other fonts
            // through FontDictRef; only FontFile2 streams are parsed.
            if (info.Subtype == "Type0" && info.CidFontRef != null)
            {
                PdfDict? cidFont = doc.ResolveObject(info.CidFontRef) as PdfDict;
                if (cidFont != null)
                    fontDescriptor = doc.ResolveIfRef(cidFont.Get("FontDescriptor")) as PdfDict;
            }
            else if (info.FontDictRef != null)
            {
                PdfDict? fd = doc.ResolveObject(info.FontDictRef) as PdfDict;
                if (fd != null)
                    fontDescriptor = doc.ResolveIfRef(fd.Get("FontDescriptor")) as PdfDict;
            }

            if (fontDescriptor == null) return false;

            PdfStream? ff2 = doc.ResolveIfRef(fontDescriptor.Get("FontFile2")) as PdfStream;
            if (ff2 == null) return false;

            byte[] fontData = ff2.GetDecodedData();
            info.FontProgram = TrueTypeFontProgram.Parse(fontData);
        }
        catch { }

        return info.FontProgram != null;
    }

    /// <summary>
    /// Extend the ToUnicode mapping of an Identity-H two-byte font with the glyph
    /// the embedded font program has for <paramref name="c"/>:
    ///   (1) looks up the char's GID in the font program's cmap,
    ///   (2) writes entries char→GID and GID→char plus the glyph width,
    ///   (3) records the mapping in info.AugmentedMappings.
    /// Returns the GID, or 0 when the char can't be added.
    /// </summary>
    private static int TryAugmentFontForChar(PdfDocument? doc, FontInfo font, char c)
    {
        // Augmentation uses the GID directly as the two-byte code, so it is offered only for
        // Identity-H two-byte fonts.
        if (doc == null || font == null) return 0;
        if (!font.IsTwoByte) return 0;
        if (font.EncodingName != "Identity-H") return 0;

        // The font program may not be loaded yet when no decode pass has run.
        if (!TryLoadFontProgram(doc, font)) return 0;

        if (!font.FontProgram!.TryGetGlyph(c, out int gid, out int glyphWidth)) return 0;

        // If the glyph is already in the forward map for some other char, honour
        // that first.
        // If another char already owns this glyph, the char is refused, so decoding stays the
        // same.
        if (font.ToUnicodeForward.TryGetValue(gid, out string? existing))
        {
            if (existing.Length == 1 && existing[0] == c)
            {
                font.ToUnicodeReverse[c] = gid;
                return gid;
            }
            return 0;
        }

        // The width is stored under the GID, the same key CalculateTextWidth uses for this code.
        // BuildToUnicodeCMap writes the whole forward map, so these entries appear in any CMap
        // built afterwards.
        font.ToUnicodeForward[gid] = c.ToString();
        font.ToUnicodeReverse[c]   = gid;
        font.GlyphWidths[gid]     = glyphWidth;
        font.AugmentedMappings[gid] = c;
        font.WasAugmented = true;

        return gid;
    }

    // ==================== CMap Building (for Browser-side Font Rebuild) ====================

    /// <summary>Build a ToUnicode CMap containing all glyphs (for browser font rebuild).</summary>
    public static byte[] BuildToUnicodeCMap(FontInfo font)
    {
        // Builds CMap text with a two-byte or one-byte codespace and bfchar entries sorted by
        // code, in blocks of at most 100. Each destination UTF-16 unit is written as four hex
        // digits, so code 0x41 mapping to "A" in a simple font becomes "<41> <0041>". An empty
        // forward map writes no bfchar block.
        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n");
        sb.Append("12 dict begin\n");
        sb.Append("begincmap\n");
        sb.Append("/CIDSystemInfo\n");
        sb.Append("<< /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n");
        sb.Append("/CMapType 2 def\n");

        // Codespace range
        if (font.IsTwoByte)
        {
            sb.Append("1 begincodespacerange\n");
            sb.Append("<0000> <FFFF>\n");
            sb.Append("endcodespacerange\n");
        }
        else
        {
            sb.Append("1 begincodespacerange\n");
            sb.Append("<00> <FF>\n");
            sb.Append("endcodespacerange\n");
        }

        // Single char mappings (sorted by code)
        var mappings = new List<KeyValuePair<int, string>>(font.ToUnicodeForward);
        mappings.Sort((a, b) => a.Key.CompareTo(b.Key));

        // Write in chunks of 100
        int count = 0;
        while (count < mappings.Count)
        {
            int chunk = Math.Min(100, mappings.Count - count);
            sb.AppendFormat("{0} beginbfchar\n", chunk);
            for (int j = 0; j < chunk; j++)
            {
                var kv = mappings[count + j];
                string srcCode = font.IsTwoByte ? kv.Key.ToString("X4") : kv.Key.ToString("X2");
                var dst = new StringBuilder();
                foreach (char c in kv.Value) dst.AppendFormat("{0:X4}", (int)c);
                sb.AppendFormat("<{0}> <{1}>\n", srcCode, dst);
            }
            sb.Append("endbfchar\n");
            count += chunk;
        }

        sb.Append("endcmap\n");
        sb.Append("CMapName currentdict /CMap defineresource pop\n");
        sb.Append("end\nend\n");

        return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Build a /W array for the CID font from its glyph widths, grouping consecutive codes.</summary>
    public static PdfArray BuildCidWidthArray(FontInfo font)
    {
        // Emits only the "c [w1 w2 ...]" form, one group per run of consecutive codes. Example:
        // widths {3:500, 4:600, 7:250} give [3 [500 600] 7 [250]].
        var arr = new PdfArray();
        var sortedCodes = new List<int>(font.GlyphWidths.Keys);
        sortedCodes.Sort();

        int i = 0;
        while (i < sortedCodes.Count) {
            int startCode = sortedCodes[i];
            var widths = new List<int>();
            widths.Add(font.GlyphWidths[startCode]);
            int j = i + 1;
            // A code extends the group only when it equals startCode plus the group's current
            // size, i.e. one past the last code added.
            while (j < sortedCodes.Count && sortedCodes[j] == startCode + widths.Count) {
                widths.Add(font.GlyphWidths[sortedCodes[j]]);
                j++;
            }
            arr.Items.Add(new PdfInt(startCode));
            var w = new PdfArray();
            foreach (int w2 in widths) w.Items.Add(new PdfInt(w2));
            arr.Items.Add(w);
            i = j;
        }
        return arr;
    }

    // ==================== ToUnicode CMap Parsing ====================

    private static void ParseToUnicodeCMap(byte[] data, FontInfo info)
    {
        // bfrange is parsed after bfchar, so a code listed in both ends with its bfrange value.
        // The reverse map takes only single-character values, and the first code met during
        // enumeration wins.
        string cmap = System.Text.Encoding.ASCII.GetString(data);

        DetectByteWidth(cmap, info);
        ParseBfChar(cmap, info);
        ParseBfRange(cmap, info);

        foreach (var kv in info.ToUnicodeForward)
        {
            if (kv.Value.Length == 1)
            {
                char reverseChar = kv.Value[0];
                if (!info.ToUnicodeReverse.ContainsKey(reverseChar))
                    info.ToUnicodeReverse[reverseChar] = kv.Key;
            }
        }
    }

    /// <summary>
    /// Reads only the first hex token of the first codespace range: four or more digits mean
    /// two-byte, so "&lt;00&gt; &lt;FF&gt;" gives one-byte. IsTwoByte changes only for Type0 fonts;
    /// ToUnicodeTwoByte is set whenever a token is found.
    /// </summary>
    private static void DetectByteWidth(string cmap, FontInfo info)
    {
        int csStart = cmap.IndexOf("begincodespacerange", StringComparison.Ordinal);
        if (csStart < 0) return;
        int csEnd = cmap.IndexOf("endcodespacerange", csStart, StringComparison.Ordinal);
        if (csEnd < 0) return;

        string section = cmap.Substring(csStart, csEnd - csStart);
        int openIdx = section.IndexOf('<');
        if (openIdx < 0) return;
        int closeIdx = section.IndexOf('>', openIdx);
        if (closeIdx < 0) return;

        string hex = section.Substring(openIdx + 1, closeIdx - openIdx - 1).Trim();
        bool twoByte = hex.Length >= 4;

        if (info.Subtype == "Type0")
        {
            info.IsTwoByte = twoByte;
        }
        info.ToUnicodeTwoByte = twoByte;
    }

    /// <summary>
    /// Every bfchar section is read as source/destination pairs; a trailing unpaired token is
    /// ignored, and a repeated code keeps its last mapping.
    /// </summary>
    private static void ParseBfChar(string cmap, FontInfo info)
    {
        int searchFrom = 0;
        while (true)
        {
            int bfCharIdx = cmap.IndexOf("beginbfchar", searchFrom, StringComparison.Ordinal);
            if (bfCharIdx < 0) break;
            int endIdx = cmap.IndexOf("endbfchar", bfCharIdx, StringComparison.Ordinal);
            if (endIdx < 0) break;

            string section = cmap.Substring(bfCharIdx + "beginbfchar".Length, endIdx - bfCharIdx - "beginbfchar".Length);
            var values = ExtractHexValues(section);
            for (int i = 0; i + 1 < values.Count; i += 2)
            {
                int src = ParseHexInt(values[i]);
                string uni = HexToUnicodeString(values[i + 1]);
                info.ToUnicodeForward[src] = uni;
            }
            searchFrom = endIdx + "endbfchar".Length;
        }
    }

    private static void ParseBfRange(string cmap, FontInfo info)
    {
        int searchFrom = 0;
        while (true)
        {
            int bfRangeIdx = cmap.IndexOf("beginbfrange", searchFrom, StringComparison.Ordinal);
            if (bfRangeIdx < 0) break;
            int endIdx = cmap.IndexOf("endbfrange", bfRangeIdx, StringComparison.Ordinal);
            if (endIdx < 0) break;

            string section = cmap.Substring(bfRangeIdx + "beginbfrange".Length, endIdx - bfRangeIdx - "beginbfrange".Length);
            ParseBfRangeSection(section, info);
            searchFrom = endIdx + "endbfrange".Length;
        }
    }

    /// <summary>
    /// Handles both bfrange forms: "&lt;lo&gt; &lt;hi&gt; [&lt;u1&gt; &lt;u2&gt; ...]" maps each
    /// code to its own string, and "&lt;lo&gt; &lt;hi&gt; &lt;base&gt;" maps consecutive codes to
    /// consecutive code points. Example: &lt;0003&gt; &lt;0005&gt; &lt;0041&gt; maps 3, 4 and 5 to
    /// "A", "B" and "C".
    /// </summary>
    private static void ParseBfRangeSection(string section, FontInfo info)
    {
        int i = 0;
        while (i < section.Length)
        {
            while (i < section.Length && char.IsWhiteSpace(section[i])) i++;
            if (i >= section.Length || section[i] != '<') break;

            string? srcLo = ReadHexToken(section, ref i);
            if (srcLo == null) break;
            string? srcHi = ReadHexToken(section, ref i);
            if (srcHi == null) break;

            while (i < section.Length && char.IsWhiteSpace(section[i])) i++;
            if (i >= section.Length) break;

            if (section[i] == '[')
            {
                i++;
                int lo = ParseHexInt(srcLo);
                int hi = ParseHexInt(srcHi);
                for (int code = lo; code <= hi; code++)
                {
                    string? uniHex = ReadHexToken(section, ref i);
                    if (uniHex == null) break;
                    info.ToUnicodeForward[code] = HexToUnicodeString(uniHex);
                }
                while (i < section.Length && section[i] != ']') i++;
                if (i < section.Length) i++;
            }
            else if (section[i] == '<')
            {
                string? uniHex = ReadHexToken(section, ref i);
                if (uniHex == null) break;
                int lo = ParseHexInt(srcLo);
                int hi = ParseHexInt(srcHi);
                int baseUni = ParseHexInt(uniHex);
                // Negative, reversed or 65536-wide ranges are skipped after their tokens are
                // consumed; values that are not valid scalar values are skipped while the counter
                // still advances.
                if (lo < 0 || hi < lo || (long)hi - lo >= 65536) continue;
                for (int code = lo; code <= hi; code++)
                {
                    if (Rune.IsValid(baseUni))
                        info.ToUnicodeForward[code] = char.ConvertFromUtf32(baseUni);
                    baseUni++;
                }
            }
            else break;
        }
    }

    /// <summary>
    /// Returns the trimmed text between '&lt;' and '&gt;' and moves i past '&gt;'; returns null
    /// when the next non-space character isn't '&lt;' or no '&gt;' follows.
    /// </summary>
    private static string? ReadHexToken(string text, ref int i)
    {
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        if (i >= text.Length || text[i] != '<') return null;
        i++;
        int start = i;
        while (i < text.Length && text[i] != '>') i++;
        if (i >= text.Length) return null;
        string hex = text.Substring(start, i - start).Trim();
        i++;
        return hex;
    }

    /// <summary>
    /// Collection stops at the first item that isn't a hex token, so any other text ends the parse
    /// of that section.
    /// </summary>
    private static List<string> ExtractHexValues(string text)
    {
        var result = new List<string>();
        int i = 0;
        while (i < text.Length)
        {
            string? h = ReadHexToken(text, ref i);
            if (h == null) break;
            result.Add(h);
        }
        return result;
    }

    private static int ParseHexInt(string hex)
    {
        // Each character shifts the value by four bits; a character outside 0-9, a-f and A-F
        // counts as digit 0. Beyond eight digits only the low 32 bits remain, and eight digits
        // with a high first digit give a negative value.
        int v = 0;
        foreach (char c in hex)
        {
            v <<= 4;
            if (c >= '0' && c <= '9') v |= c - '0';
            else if (c >= 'a' && c <= 'f') v |= c - 'a' + 10;
            else if (c >= 'A' && c <= 'F') v |= c - 'A' + 10;
        }
        return v;
    }

    /// <summary>
    /// Convert a hex-encoded bytes string to Unicode text.
    ///
    /// <para>UTF-16BE surrogate pairs (e.g. <c>&lt;D842DFB7&gt;</c> for
    /// 𠮷 U+201B7) are combined into a single character.</para>
    /// </summary>
    private static string HexToUnicodeString(string hex)
    {
        // Destinations of one or two digits are treated as a single code, so "41" becomes "A".
        if (hex.Length <= 2)
            return ((char)ParseHexInt(hex)).ToString();

        var sb = new StringBuilder();
        int k = 0;
        // Digits are read as four-digit UTF-16 units, with two digits left over becoming one char
        // and a single leftover digit dropped; "00410042" becomes "AB".
        while (k < hex.Length)
        {
            int remaining = hex.Length - k;
            // Try to parse a full 4-char UTF-16 unit first
            if (remaining >= 4)
            {
                int u1 = ParseHexInt(hex.Substring(k, 4));
                k += 4;

                // Surrogate pair check: if this unit is a high surrogate (D800-DBFF)
                // AND there are more chars for the low surrogate (DC00-DFFF),
                // consume 2 units and combine.
                if (u1 >= 0xD800 && u1 <= 0xDBFF && (hex.Length - k) >= 4)
                {
                    int u2 = ParseHexInt(hex.Substring(k, 4));
                    if (u2 >= 0xDC00 && u2 <= 0xDFFF)
                    {
                        // Example: D83D then DE00 gives 0x10000 + (0x3D << 10) + 0x200 = 0x1F600.
                        // A high surrogate not followed by a low one is appended on its own.
                        int cp = 0x10000 + ((u1 - 0xD800) << 10) + (u2 - 0xDC00);
                        sb.Append(char.ConvertFromUtf32(cp));
                        k += 4; // consumed the low surrogate too
                        continue;
                    }
                }
                // Not a surrogate pair → just append the UTF-16 unit itself.
                sb.Append((char)u1);
            }
            else if (remaining >= 2)
            {
                int v = ParseHexInt(hex.Substring(k, 2));
                k += 2;
                sb.Append((char)v);
            }
            else
            {
                break;
            }
        }
        return sb.ToString();
    }
}
