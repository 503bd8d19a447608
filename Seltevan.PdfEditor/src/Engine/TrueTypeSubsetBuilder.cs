/*
 * Builds a smaller TrueType font from a source sfnt or collection face. The directory comes from
 * TrueTypeTableDirectory and glyph offsets from ReadLoca. Both builders take the requested gids
 * plus gid 0, add composite components transitively, then rebuild glyf, loca and hmtx and patch
 * copies of head, hhea and maxp to the new glyph count. Each adds a header-only post table and the
 * listed source tables, and Assemble writes the sfnt directory, table checksums and
 * head.checkSumAdjustment. TryBuild packs kept glyphs into new consecutive gids and returns the
 * mapping; TryBuildPreservingGids leaves every kept glyph at its original gid.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Builds a subset font program (head/hhea/maxp/hmtx/loca/glyf/post, plus the
/// source's cvt/fpgm/prep/OS/2 tables when present) holding glyph 0 and the
/// glyphs a document actually uses. <see cref="TryBuild"/> renumbers the kept
/// glyphs compactly and remaps composite-component references into the subset;
/// <see cref="TryBuildPreservingGids"/> keeps every glyph at its original gid.
///
/// Width metadata is trimmed too: hmtx is rebuilt to exactly one longHorMetric per
/// glyph (mono-advance tail collapsed).
/// </summary>
internal static class TrueTypeSubsetBuilder
{
    /// <summary>
    /// Copied byte for byte when the source has them; "cvt " ends in a space because tags are
    /// exactly four bytes. Any other source table not rebuilt below, cmap and name included, is
    /// left out of the subset.
    /// </summary>
    private static readonly string[] CopyTables = { "cvt ", "fpgm", "prep", "OS/2" };

    /// <summary>
    /// Bits of the composite-glyph component flags word, used to step over each component's
    /// arguments and transform to reach the next record.
    /// </summary>
    private const int ARG_1_AND_2_ARE_WORDS = 0x0001;
    private const int WE_HAVE_A_SCALE = 0x0008;
    private const int MORE_COMPONENTS = 0x0020;
    private const int WE_HAVE_AN_X_AND_Y_SCALE = 0x0040;
    private const int WE_HAVE_A_TWO_BY_TWO = 0x0080;
    private const int WE_HAVE_INSTRUCTIONS = 0x0100;

    /// <param name="gids">gids the document actually draws.</param>
    public static TrueTypeSubsetResult TryBuild(byte[] src, IList<int> gids, int fontIndex = 0)
    {
        // Returning null lets the caller keep the original font program.
        if (src == null || gids == null || gids.Count == 0) return null;
        try
        {
            TrueTypeTableDirectory dir = TrueTypeTableDirectory.Parse(src, fontIndex);
            // Only glyf outlines can be subset here, so a font carrying CFF outlines is rejected.
            if (dir == null || dir.Has("CFF ")) return null;
            if (!dir.Has("glyf") || !dir.Has("loca") || !dir.Has("head")
                || !dir.Has("maxp") || !dir.Has("hhea") || !dir.Has("hmtx")) return null;

            TrueTypeTable head = dir.Get("head");
            TrueTypeTable maxp = dir.Get("maxp");
            // 54 bytes reaches indexToLocFormat at offset 50, and maxp needs numGlyphs at offset
            // 4.
            if (head.Length < 54 || maxp.Length < 6) return null;
            int indexToLocFormat = ReadS16(src, head.Offset + 50);
            int numGlyphs = ReadU16(src, maxp.Offset + 4);
            if (numGlyphs <= 0) return null;

            // Offsets are relative to the glyf table start, with numGlyphs + 1 entries so glyph g
            // spans loca[g] to loca[g + 1].
            int[] loca = ReadLoca(src, dir.Get("loca"), indexToLocFormat, numGlyphs);
            if (loca == null) return null;
            TrueTypeTable glyf = dir.Get("glyf");

            // Keep gid 0 (.notdef) plus every requested gid, pulling in composite
            // components transitively so references stay resolvable in the subset.
            List<int> keep = new List<int> { 0 };
            // A glyph's position in keep becomes its new gid: requested gids {5, 3, 5} give keep
            // [0, 5, 3], so 5 maps to 1 and 3 to 2.
            HashSet<int> keepSet = new HashSet<int> { 0 };
            foreach (int gid in gids)
            {
                // Zero, out-of-range and duplicate gids are skipped; .notdef is already at index
                // 0.
                if (gid <= 0 || gid >= numGlyphs) continue;
                if (keepSet.Add(gid)) keep.Add(gid);
            }
            // keep grows while this loop runs, so components of components are visited too; each
            // gid enters once, which bounds the loop.
            for (int q = 0; q < keep.Count; q++)
            {
                foreach (int component in ComponentGlyphs(src, glyf.Offset, loca, keep[q], numGlyphs))
                {
                    if (component <= 0 || component >= numGlyphs) continue;
                    if (keepSet.Add(component)) keep.Add(component);
                }
            }
            Dictionary<int, int> oldToNew = new Dictionary<int, int>(keep.Count);
            for (int i = 0; i < keep.Count; i++) oldToNew[keep[i]] = i;

            // Rebuild glyf/loca with only the kept glyphs (remapping composite refs).
            List<byte> glyfOut = new List<byte>(1 << 12);
            // Each new glyph starts where the previous one ended; a glyph that is skipped gets the
            // same start as the next, giving it zero length.
            int[] locaOut = new int[keep.Count + 1];
            for (int i = 0; i < keep.Count; i++)
            {
                locaOut[i] = glyfOut.Count;
                int gid = keep[i];
                int begin = loca[gid];
                int end = loca[gid + 1];
                int len = end - begin;
                // Zero-length or truncated glyphs stay in the map but carry no outline data.
                if (len <= 0 || glyf.Offset + end > src.Length) continue; // empty glyph
                byte[] glyph = new byte[len];
                System.Buffer.BlockCopy(src, glyf.Offset + begin, glyph, 0, len);
                // Works on the copy, so the source bytes stay untouched; thanks to the closure
                // above every valid component is in oldToNew.
                RemapComposite(glyph, oldToNew);
                // Padding after each glyph keeps every offset a multiple of 4, matching the long
                // loca entries written next.
                glyfOut.AddRange(glyph);
                while (glyfOut.Count % 4 != 0) glyfOut.Add(0);
            }
            locaOut[keep.Count] = glyfOut.Count;
            // Always the long (u32) loca format, matching indexToLocFormat = 1 written into head
            // below.
            byte[] locaData = new byte[locaOut.Length * 4];
            for (int i = 0; i < locaOut.Length; i++) WriteU32(locaData, i * 4, (uint)locaOut[i]);

            // hmtx: one longHorMetric per glyph — collapses any mono-advance tail.
            TrueTypeTable hhea = dir.Get("hhea");
            if (hhea.Length < 36) return null;
            int numberOfHMetrics = ReadU16(src, hhea.Offset + 34);
            TrueTypeTable hmtx = dir.Get("hmtx");
            // One full record per kept glyph, which is why hhea.numberOfHMetrics is set to
            // keep.Count.
            byte[] hmtxData = new byte[keep.Count * 4];
            for (int i = 0; i < keep.Count; i++)
            {
                int gid = keep[i];
                int advance = 0;
                int lsb = 0;
                // With numberOfHMetrics of 0, advance and bearing stay 0.
                if (numberOfHMetrics > 0)
                {
                    // Glyphs past the long-metric array reuse the last advance: with
                    // numberOfHMetrics 3 and gid 7, the advance comes from record 2 and the
                    // bearing from byte 3 * 4 + (7 - 3) * 2 = 20 of hmtx.
                    int metricGid = Math.Min(gid, numberOfHMetrics - 1);
                    int at = hmtx.Offset + metricGid * 4;
                    if (at + 4 <= src.Length)
                    {
                        advance = ReadU16(src, at);
                        lsb = ReadS16(src, at + 2);
                    }
                    if (gid >= numberOfHMetrics)
                    {
                        // Bearing-only glyphs read the left-side bearing array
                        // (after the longHorMetrics array) instead.
                        int tail = hmtx.Offset + numberOfHMetrics * 4 + (gid - numberOfHMetrics) * 2;
                        if (tail + 2 <= src.Length) lsb = ReadS16(src, tail);
                    }
                }
                WriteU16(hmtxData, i * 4, advance);
                // The short cast keeps a negative bearing in 16-bit two's complement.
                WriteU16(hmtxData, i * 4 + 2, (ushort)(short)lsb);
            }

            // Table payloads for the rebuilt font.
            byte[] hheaOut = CopyOf(src, hhea);
            // numberOfHMetrics lives at hhea offset 34.
            WriteU16(hheaOut, 34, keep.Count);

            // head: indexToLocFormat fixed to long (4-byte) entries; checkSumAdjustment zeroed.
            byte[] headOut = CopyOf(src, head);
            WriteU16(headOut, 50, 1);
            // checkSumAdjustment must be 0 while Assemble sums the whole font; Assemble then
            // stores the final value here.
            WriteU32(headOut, 8, 0);

            // maxp: keep the source version; only numGlyphs changes.
            byte[] maxpOut = CopyOf(src, maxp);
            WriteU16(maxpOut, 4, keep.Count);

            // post: header only (version 3.0, maxMemType42 0) — no name table needed.
            byte[] postOut = new byte[32];
            // Version 3.0 carries no glyph names; every other post field stays 0.
            WriteU32(postOut, 0, 0x00030000);

            List<KeyValuePair<string, byte[]>> tables = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>("head", headOut),
                new KeyValuePair<string, byte[]>("hhea", hheaOut),
                new KeyValuePair<string, byte[]>("maxp", maxpOut),
                new KeyValuePair<string, byte[]>("hmtx", hmtxData),
                new KeyValuePair<string, byte[]>("loca", locaData),
                new KeyValuePair<string, byte[]>("glyf", glyfOut.ToArray()),
                new KeyValuePair<string, byte[]>("post", postOut)
            };
            // CopyOf truncates a table that runs past the end of the source.
            foreach (string tag in CopyTables)
            {
                if (!dir.Has(tag)) continue;
                tables.Add(new KeyValuePair<string, byte[]>(tag, CopyOf(src, dir.Get(tag))));
            }

            byte[] subset = Assemble(tables);
            // unitsPerEm is head offset 18; TrueTypeSubsetResult turns 0 into 1000.
            return new TrueTypeSubsetResult(subset, oldToNew, ReadU16(src, head.Offset + 18));
        }
        catch
        {
            // Out-of-range reads on a truncated or inconsistent source throw and end here.
            return null; // malformed source — caller keeps the font intact
        }
    }

    /// <summary>
    /// Subset build that lays glyphs out at their ORIGINAL gids: glyf/loca/hmtx
    /// span gids 0..maxGid, with empty slots for every glyph that is not kept, so
    /// composite references and code-to-gid mappings stay valid without renumbering.
    /// </summary>
    public static byte[] TryBuildPreservingGids(byte[] src, ICollection<int> gids, int fontIndex = 0)
    {
        if (src == null || gids == null || gids.Count == 0) return null;
        try
        {
            TrueTypeTableDirectory dir = TrueTypeTableDirectory.Parse(src, fontIndex);
            if (dir == null || dir.Has("CFF ")) return null;
            if (!dir.Has("glyf") || !dir.Has("loca") || !dir.Has("head")
                || !dir.Has("maxp") || !dir.Has("hhea") || !dir.Has("hmtx")) return null;

            TrueTypeTable head = dir.Get("head");
            TrueTypeTable maxp = dir.Get("maxp");
            if (head.Length < 54 || maxp.Length < 6) return null;
            int indexToLocFormat = ReadS16(src, head.Offset + 50);
            int numGlyphs = ReadU16(src, maxp.Offset + 4);
            // Same offsets as in TryBuild; since gids are not renumbered, composite references
            // need no rewriting.
            int[] loca = ReadLoca(src, dir.Get("loca"), indexToLocFormat, numGlyphs);
            if (loca == null) return null;
            TrueTypeTable glyf = dir.Get("glyf");

            // Keep-set: glyph 0 + drawn gids + composite components.
            HashSet<int> keepSet = new HashSet<int> { 0 };
            List<int> keepList = new List<int>();
            foreach (int gid in gids)
            {
                if (gid <= 0 || gid >= numGlyphs) continue;
                if (keepSet.Add(gid)) keepList.Add(gid);
            }
            for (int q = 0; q < keepList.Count; q++)
            {
                foreach (int component in ComponentGlyphs(src, glyf.Offset, loca, keepList[q], numGlyphs))
                {
                    if (component <= 0 || component >= numGlyphs) continue;
                    if (keepSet.Add(component)) keepList.Add(component);
                }
            }

            // Original-gid layout: length maxGid + 1.
            int maxGid = 0;
            // The subset ends at the highest kept gid: keep {0, 4, 9} gives 10 slots, where 1 to 3
            // and 5 to 8 are zero-length.
            foreach (int gid in keepSet) if (gid > maxGid) maxGid = gid;
            int subsetGlyphCount = maxGid + 1;

            List<byte> glyfOut = new List<byte>(1 << 12);
            int[] locaOut = new int[subsetGlyphCount + 1];
            for (int gid = 0; gid < subsetGlyphCount; gid++)
            {
                locaOut[gid] = glyfOut.Count;
                // An unkept gid gets the same start as the next slot, so its outline is empty but
                // its index stays valid.
                if (!keepSet.Contains(gid)) continue;
                int begin = loca[gid];
                int end = loca[gid + 1];
                int len = end - begin;
                if (len <= 0 || glyf.Offset + end > src.Length) continue; // empty slot
                // Copied unchanged, since component references already point at original gids.
                for (int i = 0; i < len; i++) glyfOut.Add(src[glyf.Offset + begin + i]);
                while (glyfOut.Count % 4 != 0) glyfOut.Add(0);
            }
            locaOut[subsetGlyphCount] = glyfOut.Count;
            byte[] locaData = new byte[locaOut.Length * 4];
            for (int i = 0; i < locaOut.Length; i++) WriteU32(locaData, i * 4, (uint)locaOut[i]);

            // hmtx: one record per subset glyph id 0..maxGid.
            TrueTypeTable hhea = dir.Get("hhea");
            if (hhea.Length < 36) return null;
            int numberOfHMetrics = ReadU16(src, hhea.Offset + 34);
            TrueTypeTable hmtx = dir.Get("hmtx");
            byte[] hmtxData = new byte[subsetGlyphCount * 4];
            // Every slot up to maxGid keeps its source advance and bearing, kept or not, so widths
            // for any gid in range match the source.
            for (int gid = 0; gid < subsetGlyphCount; gid++)
            {
                int advance = 0;
                int lsb = 0;
                if (numberOfHMetrics > 0)
                {
                    int metricGid = Math.Min(gid, numberOfHMetrics - 1);
                    int at = hmtx.Offset + metricGid * 4;
                    if (at + 4 <= src.Length)
                    {
                        advance = ReadU16(src, at);
                        lsb = ReadS16(src, at + 2);
                    }
                    if (gid >= numberOfHMetrics)
                    {
                        int tail = hmtx.Offset + numberOfHMetrics * 4 + (gid - numberOfHMetrics) * 2;
                        if (tail + 2 <= src.Length) lsb = ReadS16(src, tail);
                    }
                }
                WriteU16(hmtxData, gid * 4, advance);
                WriteU16(hmtxData, gid * 4 + 2, (ushort)(short)lsb);
            }

            byte[] hheaOut = CopyOf(src, hhea);
            // One long metric per slot, matching hmtxData above.
            WriteU16(hheaOut, 34, subsetGlyphCount);

            byte[] headOut = CopyOf(src, head);
            WriteU16(headOut, 50, 1);
            WriteU32(headOut, 8, 0);

            byte[] maxpOut = CopyOf(src, maxp);
            WriteU16(maxpOut, 4, subsetGlyphCount);

            byte[] postOut = new byte[32];
            WriteU32(postOut, 0, 0x00030000);

            List<KeyValuePair<string, byte[]>> tables = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>("head", headOut),
                new KeyValuePair<string, byte[]>("hhea", hheaOut),
                new KeyValuePair<string, byte[]>("maxp", maxpOut),
                new KeyValuePair<string, byte[]>("hmtx", hmtxData),
                new KeyValuePair<string, byte[]>("loca", locaData),
                new KeyValuePair<string, byte[]>("glyf", glyfOut.ToArray()),
                new KeyValuePair<string, byte[]>("post", postOut)
            };
            foreach (string tag in CopyTables)
            {
                if (!dir.Has(tag)) continue;
                tables.Add(new KeyValuePair<string, byte[]>(tag, CopyOf(src, dir.Get(tag))));
            }
            // No mapping is returned, since each gid maps to itself.
            return Assemble(tables);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Skips the 10-byte glyph header (numberOfContours and bounding box) and then walks the
    /// component records. Each record holds flags, a glyph index, 2 or 4 bytes of arguments, and 0,
    /// 2, 4 or 8 bytes of transform. Example: flags 0x0021 (word arguments, more components) steps
    /// 4 + 4 = 8 bytes. Simple, empty or truncated glyphs give an empty list, and indexes are
    /// returned unchecked.
    /// </summary>
    private static IEnumerable<int> ComponentGlyphs(byte[] src, int glyfOffset, int[] loca, int gid, int numGlyphs)
    {
        List<int> refs = new List<int>();
        if (gid < 0 || gid + 1 >= loca.Length) return refs;
        int begin = glyfOffset + loca[gid];
        int end = glyfOffset + loca[gid + 1];
        if (end - begin < 10 || end > src.Length) return refs;
        int numberOfContours = ReadS16(src, begin);
        if (numberOfContours >= 0) return refs; // simple glyph
        int p = begin + 10;
        while (p + 4 <= end)
        {
            int flags = ReadU16(src, p);
            refs.Add(ReadU16(src, p + 2));
            p += 4;
            p += (flags & ARG_1_AND_2_ARE_WORDS) != 0 ? 4 : 2;
            if ((flags & WE_HAVE_A_SCALE) != 0) p += 2;
            else if ((flags & WE_HAVE_AN_X_AND_Y_SCALE) != 0) p += 4;
            else if ((flags & WE_HAVE_A_TWO_BY_TWO) != 0) p += 8;
            if ((flags & MORE_COMPONENTS) == 0) break;
        }
        return refs;
    }

    /// <summary>
    /// Same walk as ComponentGlyphs, but it overwrites each component index in place; an index
    /// missing from oldToNew becomes 0 (.notdef).
    /// </summary>
    private static void RemapComposite(byte[] glyph, Dictionary<int, int> oldToNew)
    {
        if (glyph.Length < 10) return;
        if (ReadS16(glyph, 0) >= 0) return; // simple glyph
        int p = 10;
        while (p + 4 <= glyph.Length)
        {
            int flags = ReadU16(glyph, p);
            int glyphIndex = ReadU16(glyph, p + 2);
            int mapped;
            WriteU16(glyph, p + 2, oldToNew.TryGetValue(glyphIndex, out mapped) ? mapped : 0);
            p += 4;
            p += (flags & ARG_1_AND_2_ARE_WORDS) != 0 ? 4 : 2;
            if ((flags & WE_HAVE_A_SCALE) != 0) p += 2;
            else if ((flags & WE_HAVE_AN_X_AND_Y_SCALE) != 0) p += 4;
            else if ((flags & WE_HAVE_A_TWO_BY_TWO) != 0) p += 8;
            if ((flags & MORE_COMPONENTS) == 0) break;
        }
    }

    /// <summary>
    /// In short format the stored value is half the byte offset, so a stored 0x0010 means byte 32;
    /// any nonzero format is read as long. Returns null when the array would run past the source
    /// end.
    /// </summary>
    internal static int[] ReadLoca(byte[] src, TrueTypeTable loca, int indexToLocFormat, int numGlyphs)
    {
        int[] result = new int[numGlyphs + 1];
        if (indexToLocFormat == 0)
        {
            if (loca.Offset + (numGlyphs + 1) * 2 > src.Length) return null;
            for (int i = 0; i <= numGlyphs; i++) result[i] = ReadU16(src, loca.Offset + i * 2) * 2;
        }
        else
        {
            if (loca.Offset + (numGlyphs + 1) * 4 > src.Length) return null;
            for (int i = 0; i <= numGlyphs; i++) result[i] = (int)ReadU32(src, loca.Offset + i * 4);
        }
        return result;
    }

    /// <summary>
    /// Tables are sorted by ordinal tag because the sfnt directory must list tags in ascending
    /// order.
    /// </summary>
    private static byte[] Assemble(List<KeyValuePair<string, byte[]>> tables)
    {
        tables.Sort((x, y) => string.CompareOrdinal(x.Key, y.Key));
        int tableCount = tables.Count;
        int headerSize = 12 + tableCount * 16;
        int total = headerSize;
        foreach (KeyValuePair<string, byte[]> t in tables) total += Pad4(t.Value.Length);
        byte[] output = new byte[total];

        WriteU32(output, 0, 0x00010000); // sfntVersion
        WriteU16(output, 4, tableCount);
        int pow = 1;
        int log = 0;
        // searchRange uses the largest power of two not above tableCount: for 9 tables pow is 8,
        // entrySelector 3, searchRange 128 and rangeShift 144 - 128 = 16.
        while (pow * 2 <= tableCount) { pow *= 2; log++; }
        WriteU16(output, 6, pow * 16);   // searchRange
        WriteU16(output, 8, log);        // entrySelector
        WriteU16(output, 10, tableCount * 16 - pow * 16); // rangeShift

        int dataOffset = headerSize;
        int headTableOffset = -1;
        for (int i = 0; i < tableCount; i++)
        {
            KeyValuePair<string, byte[]> t = tables[i];
            int rec = 12 + i * 16;
            Encoding.ASCII.GetBytes(t.Key, 0, 4, output, rec);
            // The checksum covers the unpadded payload; Checksum treats missing tail bytes as
            // zeros, so it equals the padded sum.
            WriteU32(output, rec + 4, Checksum(t.Value));
            WriteU32(output, rec + 8, (uint)dataOffset);
            WriteU32(output, rec + 12, (uint)t.Value.Length);
            if (t.Key == "head") headTableOffset = dataOffset;
            Buffer.BlockCopy(t.Value, 0, output, dataOffset, t.Value.Length);
            dataOffset += Pad4(t.Value.Length);
        }

        if (headTableOffset >= 0)
        {
            // The whole-font sum includes head with its adjustment field zeroed and all-zero
            // padding, so this makes the font total come out to the required constant.
            WriteU32(output, headTableOffset + 8, 0xB1B0AFBAu - Checksum(output));
        }
        return output;
    }

    /// <summary>
    /// Sums big-endian u32 words, wrapping on overflow. Leftover tail bytes are left-aligned into
    /// one word, so AA BB CC counts as 0xAABBCC00.
    /// </summary>
    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        int full = data.Length / 4 * 4;
        for (int i = 0; i < full; i += 4) sum += ReadU32(data, i);
        if (full < data.Length)
        {
            uint v = 0;
            for (int i = full; i < data.Length; i++) v |= (uint)data[i] << (24 - (i - full) * 8);
            sum += v;
        }
        return sum;
    }

    private static byte[] CopyOf(byte[] src, TrueTypeTable t)
    {
        // Clamps to the bytes actually present; an offset past the source end yields an empty
        // array.
        int available = Math.Min(t.Length, Math.Max(0, src.Length - t.Offset));
        byte[] copy = new byte[available];
        if (available > 0) Buffer.BlockCopy(src, t.Offset, copy, 0, available);
        return copy;
    }

    /// <summary>
    /// Rounds up to a multiple of 4: 5 becomes 8, 8 stays 8.
    /// </summary>
    private static int Pad4(int n) { return (n + 3) & ~3; }

    private static int ReadU16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
    private static int ReadS16(byte[] d, int o) { return (short)((d[o] << 8) | d[o + 1]); }
    private static uint ReadU32(byte[] d, int o)
    { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }

    /// <summary>
    /// Stores only the low 16 bits of v, big-endian.
    /// </summary>
    private static void WriteU16(byte[] d, int o, int v)
    { d[o] = (byte)((v >> 8) & 0xFF); d[o + 1] = (byte)(v & 0xFF); }
    private static void WriteU32(byte[] d, int o, uint v)
    { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
}
