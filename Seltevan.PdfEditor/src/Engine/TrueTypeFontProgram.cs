using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Parses a TrueType (glyf-flavored) font program into cmap + hmtx metrics, and
/// resolves a Unicode code point through the sfnt cmap directly. Only Unicode
/// cmap subtables are used — never a platform (3,0) Windows Symbol table.
/// Maps encoded text to glyph indices and PDF advance widths.
/// </summary>
internal class TrueTypeFontProgram
{
    // glyph ids whose loca range is zero-length (no outline to draw)
    private readonly System.Collections.Generic.HashSet<int> _emptyGlyphs;

    public int UnitsPerEm { get; }

    /// <summary>Unicode code point -> glyph id.</summary>
    public Dictionary<int, int> UnicodeToGlyphId { get; }

    /// <summary>Glyph id -> advance width, font units (UnitsPerEm space).</summary>
    public Dictionary<int, int> GlyphIdToWidth { get; }

    private TrueTypeFontProgram(int unitsPerEm,
        Dictionary<int, int> unicodeToGlyphId,
        Dictionary<int, int> glyphIdToWidth,
        System.Collections.Generic.HashSet<int> emptyGlyphs)
    {
        UnitsPerEm = unitsPerEm;
        UnicodeToGlyphId = unicodeToGlyphId;
        GlyphIdToWidth = glyphIdToWidth;
        _emptyGlyphs = emptyGlyphs;
    }

    /// <summary>
    /// False when loca marks the glyph's outline slot zero-length — the map entry
    /// exists but there is nothing to draw.
    /// </summary>
    public bool HasOutline(int glyphId)
    {
        // A null set means loca was missing or unusable, and every glyph then counts as drawable.
        return _emptyGlyphs == null || !_emptyGlyphs.Contains(glyphId);
    }

    /// <summary>
    /// Encode-time outcome for one UTF-16 code unit.
    /// </summary>
    public bool TryGetGlyph(char c, out int glyphId, out int pdfWidth)
    {
        return TryGetGlyph((int)c, out glyphId, out pdfWidth);
    }

    /// <summary>
    /// Encode-time outcome for one Unicode code point:
    /// glyphId &gt; 0 plus its width in 1000/em units, or glyphId == 0 for .notdef.
    /// A code point without a cmap entry, or whose glyph has no outline and is
    /// not blank by design, yields .notdef with zero width.
    /// </summary>
    public bool TryGetGlyph(int codePoint, out int glyphId, out int pdfWidth)
    {
        // gid 0 is .notdef, so a mapping to it is treated the same as no mapping.
        if (!UnicodeToGlyphId.TryGetValue(codePoint, out glyphId) || glyphId == 0)
        {
            glyphId = 0;
            pdfWidth = 0;
            return false;
        }
        // An outline-less glyph is kept only for spaces and similar characters that should draw
        // nothing but still advance.
        if (!HasOutline(glyphId) && !IsBlankByDesign(codePoint))
        {
            glyphId = 0;
            pdfWidth = 0;
            return false;
        }
        // A missing or zero advance falls back to half an em.
        int rawWidth = GlyphIdToWidth.TryGetValue(glyphId, out int advance) && advance > 0
            ? advance : UnitsPerEm > 0 ? UnitsPerEm / 2 : 500;
        // Widths are scaled to 1000/em. Example: an advance of 1229 at 2048 units per em gives
        // round(600.1) = 600.
        pdfWidth = UnitsPerEm > 0
            ? (int)Math.Round(rawWidth * 1000.0 / UnitsPerEm) : rawWidth;
        return true;
    }

    /// <summary>
    /// True for code points whose glyphs are blank by design: white space, the
    /// soft hyphen, the zero-width space and joiners, the word joiner and the
    /// byte order mark.
    /// </summary>
    private static bool IsBlankByDesign(int codePoint)
    {
        // The char cast only applies inside the BMP. Higher code points are never treated as
        // whitespace here.
        if (codePoint <= 0xFFFF && char.IsWhiteSpace((char)codePoint))
        {
            return true;
        }
        switch (codePoint)
        {
            case 0x00AD:
            case 0x200B:
            case 0x200C:
            case 0x200D:
            case 0x2060:
            case 0xFEFF:
                return true;
            default:
                return false;
        }
    }

    public static TrueTypeFontProgram Parse(byte[] data)
    {
        return Parse(data, 0);
    }

    /// <param name="fontIndex">Directory index for a TrueType Collection; ignored
    /// for a single sfnt.</param>
    public static TrueTypeFontProgram Parse(byte[] data, int fontIndex)
    {
        if (data == null || data.Length < 12) return null;
        try
        {
            // Container table: either a single sfnt or a TrueType Collection
            // ("ttcf"), whose face directory offsets live in the ttcf header.
            int tableBase = 0;
            if (Encoding.ASCII.GetString(data, 0, 4) == "ttcf")
            {
                if (data.Length < 16) return null;
                int numFonts = (int)ReadU32(data, 8);
                if (fontIndex < 0 || fontIndex >= numFonts) return null;
                int entry = 12 + fontIndex * 4;
                if (entry + 4 > data.Length) return null;
                tableBase = (int)ReadU32(data, entry);
                if (tableBase + 12 > data.Length) return null;
            }
            int numTables = ReadU16(data, tableBase + 4);
            // All table records must fit inside data before any of them is read.
            if (data.Length < tableBase + 12 + numTables * 16) return null;

            int headOffset = -1, maxpOffset = -1, hheaOffset = -1;
            int cmapOffset = -1, cmapLength = 0;
            int hmtxOffset = -1, hmtxLength = 0;
            int locaOffset = -1, locaLength = 0, glyfOffset = -1;
            for (int i = 0; i < numTables; i++)
            {
                int rec = tableBase + 12 + i * 16;
                string tag = ReadTag(data, rec);
                int offset = (int)ReadU32(data, rec + 8);
                int length = (int)ReadU32(data, rec + 12);
                // If a tag appears twice, the last record wins.
                if (tag == "head") headOffset = offset;
                else if (tag == "maxp") maxpOffset = offset;
                else if (tag == "hhea") hheaOffset = offset;
                else if (tag == "cmap") { cmapOffset = offset; cmapLength = length; }
                else if (tag == "hmtx") { hmtxOffset = offset; hmtxLength = length; }
                else if (tag == "loca") { locaOffset = offset; locaLength = length; }
                else if (tag == "glyf") glyfOffset = offset;
            }

            if (headOffset < 0 || maxpOffset < 0 || hheaOffset < 0 || cmapOffset < 0 || hmtxOffset < 0)
                return null; // missing required tables

            // head.unitsPerEm @18; head.indexToLocFormat @50 (0 short / 1 long);
            // maxp.numGlyphs @4; hhea.numberOfHMetrics @34.
            if (headOffset + 20 > data.Length) return null;
            int unitsPerEm = ReadU16(data, headOffset + 18);
            // A zero unitsPerEm falls back to 1000, matching TrueTypeSubsetResult.
            if (unitsPerEm <= 0) unitsPerEm = 1000;
            if (maxpOffset + 6 > data.Length) return null;
            int numGlyphs = ReadU16(data, maxpOffset + 4);
            if (hheaOffset + 36 > data.Length) return null;
            int numberOfHMetrics = ReadU16(data, hheaOffset + 34);

            Dictionary<int, int> advances = ParseHmtx(data, hmtxOffset, hmtxLength, numberOfHMetrics, numGlyphs);
            Dictionary<int, int> cmap = ParseCmap(data, cmapOffset, cmapLength);
            if (cmap == null || cmap.Count == 0) return null;

            // Glyphs whose loca range is zero-length — about-to-draw nothing
            // regardless of what cmap claims. Missing loca (CFF) leaves
            // everything in.
            System.Collections.Generic.HashSet<int> emptyGlyphs = null;
            if (locaOffset >= 0 && glyfOffset >= 0 && headOffset + 52 <= data.Length)
            {
                // The signed read keeps an unexpected negative format value from looking like 0.
                int indexToLocFormat = (short)ReadU16(data, headOffset + 50);
                emptyGlyphs = ParseEmptyGlyphs(data, locaOffset,
                    locaLength, indexToLocFormat, numGlyphs);
            }
            return new TrueTypeFontProgram(unitsPerEm, cmap, advances, emptyGlyphs);
        }
        catch
        {
            return null; // malformed/truncated tables — caller falls back
        }
    }

    /// <summary>
    /// Collects the glyphs with zero-length loca ranges; short (u16, ×2) and
    /// long (u32) loca formats from head.indexToLocFormat.
    /// </summary>
    private static System.Collections.Generic.HashSet<int> ParseEmptyGlyphs(byte[] data,
        int offset, int length, int indexToLocFormat, int numGlyphs)
    {
        bool longFormat = indexToLocFormat != 0;
        int entrySize = longFormat ? 4 : 2;
        // The size is computed in long so a large numGlyphs cannot overflow before the bounds
        // check.
        long locaSize = (long)(numGlyphs + 1) * entrySize;
        if (offset < 0 || locaSize > int.MaxValue || offset + locaSize > data.Length)
            return null;
        // A loca record shorter than numGlyphs + 1 entries is rejected, and then no glyph is
        // marked empty.
        if (length > 0 && locaSize > length) return null;
        System.Collections.Generic.HashSet<int> empty = new System.Collections.Generic.HashSet<int>();
        long previous = longFormat ? ReadU32(data, offset) : ReadU16(data, offset) * 2L;
        for (int gid = 0; gid < numGlyphs; gid++)
        {
            int at = offset + (gid + 1) * entrySize;
            long next = longFormat ? ReadU32(data, at) : ReadU16(data, at) * 2L;
            // A non-increasing offset means a zero-length slot for this gid.
            if (next <= previous) empty.Add(gid); // zero-length outline slot
            // previous never moves backwards, so one low entry cannot make the following glyphs
            // look non-empty.
            if (next > previous) previous = next; // defensive: bad loca input
        }
        return empty;
    }

    private static Dictionary<int, int> ParseHmtx(byte[] data, int offset, int length,
        int numberOfHMetrics, int numGlyphs)
    {
        var widths = new Dictionary<int, int>(Math.Max(1, numGlyphs));
        int tail = 0;
        int end = length > 0 ? Math.Min(data.Length, offset + length) : data.Length;
        int valid = 0;
        // Only whole advance fields inside the table bounds are read, and the last one read is
        // remembered for the tail.
        for (int i = 0; i < numberOfHMetrics && offset + i * 4 + 2 <= end; i++)
        {
            int advanceWidth = ReadU16(data, offset + i * 4);
            widths[i] = advanceWidth;
            tail = advanceWidth;
            valid = i + 1;
        }
        // Records missing from a truncated hmtx reuse the last advance that was read, or 0 if none
        // was read.
        for (int i = valid; i < numberOfHMetrics; i++) widths[i] = tail;
        // Glyphs past numberOfHMetrics reuse the final advance.
        for (int i = numberOfHMetrics; i < numGlyphs; i++) widths[i] = tail;
        return widths;
    }

    /// <summary>
    /// Picks the best Unicode-capable cmap encoding record — (3,10) full Unicode,
    /// then (3,1) Unicode BMP, then (0,*) Unicode — whose subtable is format 4 or
    /// format 12. Never a platform (3,0) Windows Symbol table, which would
    /// hand back symbol-encoded glyph ids indistinguishable from real ones.
    /// </summary>
    private static Dictionary<int, int> ParseCmap(byte[] data, int tableOffset, int tableLength)
    {
        if (tableOffset + 4 > data.Length) return null;
        int numSubtables = ReadU16(data, tableOffset + 2);
        int bestOffset = -1;
        int bestRank = 0;
        for (int i = 0; i < numSubtables; i++)
        {
            int rec = tableOffset + 4 + i * 8;
            if (rec + 8 > data.Length) break;
            int platformId = ReadU16(data, rec);
            int encodingId = ReadU16(data, rec + 2);
            int subOffset = (int)ReadU32(data, rec + 4);
            int rank = 0;
            if (platformId == 3 && encodingId == 10) rank = 3;
            else if (platformId == 3 && encodingId == 1) rank = 2;
            else if (platformId == 0) rank = 1;
            // Only a strictly better rank replaces the current choice. Among equal ranks the first
            // usable record wins, and rank 0 (including 3,0) is never chosen.
            if (rank <= bestRank) continue;
            int absOffset = tableOffset + subOffset;
            if (absOffset + 2 > data.Length) continue;
            int format = ReadU16(data, absOffset);
            // A record is only accepted if its subtable has a format this parser can read.
            if (format != 4 && format != 12) continue;
            bestRank = rank;
            bestOffset = absOffset;
        }
        if (bestOffset < 0 || bestOffset + 2 > data.Length) return null;
        int fmt = ReadU16(data, bestOffset);
        if (fmt == 4) return ParseCmapFormat4(data, bestOffset);
        if (fmt == 12) return ParseCmapFormat12(data, bestOffset);
        return null;
    }

    private static Dictionary<int, int> ParseCmapFormat4(byte[] data, int offset)
    {
        if (offset + 14 > data.Length) return null;
        int segCountX2 = ReadU16(data, offset + 6);
        int segCount = segCountX2 / 2;
        int endArr = offset + 14;
        // The +2 skips the reservedPad word that sits between endCode and startCode.
        int startArr = endArr + segCountX2 + 2;
        int deltaArr = startArr + segCountX2;
        int rangeOffArr = deltaArr + segCountX2;
        if (rangeOffArr + segCountX2 > data.Length) return null;
        var map = new Dictionary<int, int>();
        // Segments are sorted by end code and do not overlap; a code already
        // covered by an earlier segment is not visited again.
        int nextCode = 0;
        for (int seg = 0; seg < segCount; seg++)
        {
            int end = ReadU16(data, endArr + seg * 2);
            int start = ReadU16(data, startArr + seg * 2);
            int delta = ReadS16(data, deltaArr + seg * 2);
            int rangeOffset = ReadU16(data, rangeOffArr + seg * 2);
            // The 0xFFFF segment ends the table.
            if (start == 0xFFFF) break;
            // Starting at nextCode means no code point is assigned twice, even if the segments
            // overlap.
            for (int code = Math.Max(start, nextCode); code <= end; code++)
            {
                int glyph;
                if (rangeOffset == 0)
                {
                    // idDelta arithmetic is modulo 65536. Example: code 0x41 with delta -29 gives
                    // glyph 36.
                    glyph = (code + delta) & 0xFFFF;
                }
                else
                {
                    // idRangeOffset is measured from its own slot in the array, which is why the
                    // slot address is the base.
                    int glyphIdAt = rangeOffArr + seg * 2 + rangeOffset + (code - start) * 2;
                    if (glyphIdAt + 2 > data.Length) continue;
                    glyph = ReadU16(data, glyphIdAt);
                    // A glyph id of 0 read from the array stays 0, because the delta is only
                    // applied to non-zero ids.
                    if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                }
                if (glyph != 0) map[code] = glyph;
            }
            if (end + 1 > nextCode) nextCode = end + 1;
        }
        return map;
    }

    private static Dictionary<int, int> ParseCmapFormat12(byte[] data, int offset)
    {
        if (offset + 16 > data.Length) return null;
        uint numGroups = ReadU32(data, offset + 12);
        // The declared group count is capped at the number of 12-byte groups that fit in data.
        long maxGroups = (data.Length - offset - 16) / 12;
        int count = numGroups > (uint)maxGroups ? (int)maxGroups : (int)numGroups;
        var map = new Dictionary<int, int>();
        // Groups are sorted by start code and do not overlap; a code point
        // already covered by an earlier group is not visited again.
        int nextChar = 0;
        for (int i = 0; i < count; i++)
        {
            int g = offset + 16 + i * 12;
            if (g + 12 > data.Length) break;
            uint startChar = ReadU32(data, g);
            uint endChar = ReadU32(data, g + 4);
            int startGlyph = (int)ReadU32(data, g + 8);
            // Groups that start past U+10FFFF, are reversed, or have a start glyph that overflows
            // into a negative int are skipped.
            if (startChar > 0x10FFFF || endChar < startChar || startGlyph < 0) continue;
            int from = (int)startChar;
            // The group end is clamped to U+10FFFF, so at most the valid code-point range is
            // walked.
            int to = endChar > 0x10FFFF ? 0x10FFFF : (int)endChar;
            for (int cp = Math.Max(from, nextChar); cp <= to; cp++)
            {
                int glyph = startGlyph + (cp - from);
                if (glyph != 0) map[cp] = glyph;
            }
            if (to + 1 > nextChar) nextChar = to + 1;
        }
        return map;
    }

    private static int ReadU16(byte[] data, int offset) => (data[offset] << 8) | data[offset + 1];
    private static int ReadS16(byte[] data, int offset) => (short)((data[offset] << 8) | data[offset + 1]);
    private static uint ReadU32(byte[] data, int offset)
        => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16)
           | ((uint)data[offset + 2] << 8) | data[offset + 3];
    private static string ReadTag(byte[] data, int offset) => Encoding.ASCII.GetString(data, offset, 4);
}
