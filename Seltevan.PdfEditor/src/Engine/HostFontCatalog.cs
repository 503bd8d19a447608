/*
 * Builds one font list per process, guarded by Gate. The embedded Arimo, Tinos and Cousine
 * variants come first, followed by the TrueType-outline faces found by walking the system font
 * directories. The walk is bounded by depth, file count and read size. Each host face is probed
 * from only its header, table directory, name table and head style bits. Its full bytes and parsed
 * program load later through the candidate's delegates, via two LRU lists guarded by CacheGate.
 * Find ranks the cached list by family name and style.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Host font inventory for <see cref="CjkFontProvider"/>, <see cref="FontMatcher"/> and <see cref="VectorTextReplacer"/>.
/// Always includes embedded Arimo/Tinos/Cousine;
/// then bounded system-directory scan (TTF/TTC/OTF) with byte-light prefix probes
/// and face hydration on demand.
/// </summary>
internal static class HostFontCatalog
{
    // § Bounded budgets
    private const int MaxDirDepth = 4;
    /// <summary>
    /// Counts distinct font-extension files across every root of one scan through the shared ref
    /// counter, so a huge font tree stops after this many attempts, even if some fail.
    /// </summary>
    private const int MaxFontFiles = 4000;
    /// <summary>
    /// A collection declaring more faces than this is probed only for its first 64.
    /// </summary>
    private const int MaxFacesPerCollection = 64;
    /// <summary>
    /// A face whose directory claims more tables than this is rejected, not truncated.
    /// </summary>
    private const int MaxTablesPerFace = 512;
    /// <summary>
    /// Only the first 512 KiB of a name table is read, and ParseNameTable skips records whose
    /// strings fall past what was read.
    /// </summary>
    private const int MaxNameTableBytes = 512 * 1024;

    /// <summary>Process-wide whole-file data budget (256 MiB) for host-font LRU.
    /// Held behind CacheGate; eviction proceeds LRU-oldest-first while
    /// the running total exceeds this, so cached host font bytes never grow past
    /// a fixed ceiling across many fonts.</summary>
    private const long DataLruByteBudget = 256L * 1024L * 1024L;
    /// <summary>
    /// Running byte total of DataLru values; it changes only under CacheGate, growing on insert and
    /// shrinking on eviction or reset.
    /// </summary>
    private static long _dataLruBytes;

    // § Result-side caches.
    // A stable system font set per process makes the probe work a one-shot cost.
    // Thread-safety: Build()/All() may be called concurrently, so the lists are guarded by Gate.
    private static readonly object Gate = new object();
    /// <summary>
    /// Memoised embedded list, written only while Gate is held; EmbeddedOnly hands out this
    /// instance itself.
    /// </summary>
    private static List<FontCandidate>? _embedded;
    /// <summary>
    /// Memoised full list; once set, All returns it without rescanning until ResetForTest clears
    /// it.
    /// </summary>
    private static List<FontCandidate>? _all;

    // § Embedded metric set is always present; host scan is additive.
    private static readonly string[][] EmbeddedVariants =
    {
        // PostScript name, family, style
        new[] { "__FB", "Arimo", "Regular" },
        new[] { "__FBB", "Arimo", "Bold" },
        new[] { "__FBI", "Arimo", "Italic" },
        new[] { "__FBBI", "Arimo", "BoldItalic" },
        new[] { "__FBT", "Tinos", "Regular" },
        new[] { "__FBTB", "Tinos", "Bold" },
        new[] { "__FBTI", "Tinos", "Italic" },
        new[] { "__FBTBI", "Tinos", "BoldItalic" },
        new[] { "__FBC", "Cousine", "Regular" },
        new[] { "__FBCB", "Cousine", "Bold" },
        new[] { "__FBCI", "Cousine", "Italic" },
        new[] { "__FBCBI", "Cousine", "BoldItalic" },
    };

    /// <summary>Entry-count cap shared by the whole-file and parsed-program LRU lists.</summary>
    private static readonly int LruCapacity = Math.Max(32, Environment.ProcessorCount * 2);

    /// <summary>Guards the whole-file and parsed-program LRU lists.</summary>
    private static readonly object CacheGate = new object();
    /// <summary>
    /// Floor for byte-budget eviction: over budget, oldest entries are dropped only while more than
    /// this many remain, so the newest insert at the end survives. With 8 cores the capacity is 32
    /// and the floor is 8.
    /// </summary>
    private static readonly int MinLruEntries = Math.Max(4, Environment.ProcessorCount);

    /// <summary>Whole system font set (embedded fallbacks first), cached per process.</summary>
    public static IReadOnlyList<FontCandidate> All()
    {
        // The whole check-build-store runs under Gate, so concurrent first callers wait and share
        // one disk scan.
        lock (Gate)
        {
            if (_all != null)
                return _all;

            // Copies the embedded list so that appending host faces never mutates the memoised
            // _embedded list.
            var c = new List<FontCandidate>(BuildEmbedded());
            try
            {
                // Per-file failures are caught inside ScanDirectory; a failure escaping here keeps
                // whatever faces were appended before it.
                AppendHostFonts(c);
            }
            catch
            {
                // Host fonts optional — embedded set still serves.
            }

            // Stored even after a failed scan, so the scan is not retried in this process.
            _all = c;
            return _all;
        }
    }

    /// <summary>Embedded metric-compatible fallbacks only, without any host fonts.</summary>
    public static IReadOnlyList<FontCandidate> EmbeddedOnly()
    {
        lock (Gate)
        {
            return BuildEmbedded();
        }
    }

    /// <summary>
    /// Pick the best <see cref="FontCandidate"/> whose family matches <paramref name="family"/>.
    /// Exact family matches rank ahead of typographic-family matches, then prefix matches;
    /// a matching bold/italic style outweighs the name rank.
    /// </summary>
    public static FontCandidate? Find(string family, bool bold, bool italic)
    {
        // A null or empty family returns null without forcing the host scan.
        if (string.IsNullOrEmpty(family))
            return null;

        var src = All();
        FontCandidate? bestAny = null;
        var bestAnyScore = int.MaxValue;

        foreach (var c in src)
        {
            var exact = Eq(c.Family, family) || Eq(c.TypographicFamily, family);
            // A candidate qualifies when either family name equals the request or starts with it,
            // ignoring case, so a request for "Ari" matches Arimo.
            if (!exact && !StartsWith(c.Family, family) && !StartsWith(c.TypographicFamily, family))
                continue;

            var styleRank = c.IsBold == bold && c.IsItalic == italic ? 0 : 4;
            var nameRank = Eq(c.Family, family) ? 0 : Eq(c.TypographicFamily, family) ? 1
                : StartsWith(c.Family, family) ? 2 : 3;
            // styleRank is 0 or 4, so scores 0–3 (style matches) beat 16–19 (style differs).
            // Example: asked for bold Arimo, Arimo Regular scores 16, while a bold face whose
            // family only starts with "Arimo" scores 2 and wins.
            var score = styleRank * 4 + nameRank;
            // Strict less-than keeps the earliest candidate on ties, so embedded fallbacks, listed
            // first, win equal scores.
            if (score < bestAnyScore)
            {
                bestAny = c;
                bestAnyScore = score;
                // Nothing can beat 0, so the scan stops early.
                if (score == 0)
                    break;
            }
        }

        // Null when no family equals or starts with the request.
        return bestAny;
    }

    /// <summary>Drop the memoised candidate lists and the result-side LRU caches (test hook —
    /// lets a test assert invalidation behaviour without process restarts).</summary>
    internal static void ResetForTest()
    {
        lock (Gate)
        {
            _embedded = null;
            _all = null;
        }
        // The two locks are taken one after the other, never nested.
        lock (CacheGate)
        {
            DataLru.Clear();
            ProgramLru.Clear();
            // Reset together with the list so later budget checks start from zero.
            _dataLruBytes = 0L;
        }
    }

    private static List<FontCandidate> BuildEmbedded()
    {
        // Callers hold Gate, which serialises this check-then-assign.
        if (_embedded != null)
            return _embedded;

        var embedded = new List<FontCandidate>(EmbeddedVariants.Length);
        foreach (var v in EmbeddedVariants)
        {
            var ps = v[0];
            var family = v[1];
            var style = v[2];

            // Variants without bundled data are skipped, so the list can hold fewer than the
            // twelve declared entries.
            if (!FallbackFontProvider.TryGet(ps, out var data) || data == null)
                continue;

            var isBold = style is "Bold" or "BoldItalic";
            var isItalic = style is "Italic" or "BoldItalic";

            // Capture per-iteration locals so the lambdas do not share loop state.
            var capturedData = data;
            // Example: Tinos BoldItalic gets the full name "Tinos Bold Italic", while Regular
            // variants use the bare family; a null Path and index 0 mark it as not file-backed.
            embedded.Add(new FontCandidate
            {
                Family = family,
                TypographicFamily = family,
                Style = style,
                FullName = style == "Regular" ? family : family + " " + StyleWords(style),
                Path = null,
                FontIndex = 0,
                IsEmbeddedFallback = true,
                IsBold = isBold,
                IsItalic = isItalic,
                LoadData = () => capturedData.FontFile,
                LoadProgram = () => capturedData.Program,
            });
        }

        _embedded = embedded;
        return embedded;
    }

    private static string StyleWords(string style) => style == "BoldItalic" ? "Bold Italic" : style;

    private static void AppendHostFonts(List<FontCandidate> into)
    {
        // Full paths already probed, compared case-insensitively and shared across every root, so
        // overlapping roots probe each file once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Threaded by ref through the whole recursion, so MaxFontFiles bounds the scan as a whole,
        // not each directory.
        var probed = 0;

        foreach (var dir in CjkFontProvider.SystemFontDirectories())
            ScanDirectory(dir, 0, into, seen, ref probed);
    }

    private static void ScanDirectory(
        string dir,
        int depth,
        List<FontCandidate> into,
        HashSet<string> seen,
        ref int probed)
    {
        // Depth starts at 0 for each root, so five levels (0 through 4) are walked.
        if (depth > MaxDirDepth || probed >= MaxFontFiles)
            return;

        string[] files;
        try
        {
            // Unlistable or missing directories are skipped silently.
            files = Directory.GetFiles(dir);
        }
        catch
        {
            return;
        }

        for (var i = 0; i < files.Length; i++)
        {
            // Checked per file as well, so the cap can stop a scan midway through a directory.
            if (probed >= MaxFontFiles)
                return;

            var path = files[i];
            if (!IsFontFile(path))
                continue;

            string full;
            try
            {
                // Normalising to a full path lets the seen set catch one file reached through
                // different relative forms.
                full = Path.GetFullPath(path);
            }
            catch
            {
                continue;
            }

            if (!seen.Add(full))
                continue;

            // Counted before probing, so files that fail still use up the budget.
            probed++;

            try
            {
                ProbeFile(full, into);
            }
            catch
            {
                // Oversized / malformed / locked file — skip silently.
            }
        }

        // Files are probed before descending, so a failure to list subdirectories still keeps this
        // directory's faces.
        string[] subs;
        try
        {
            subs = Directory.GetDirectories(dir);
        }
        catch
        {
            return;
        }

        for (var i = 0; i < subs.Length; i++)
            ScanDirectory(subs[i], depth + 1, into, seen, ref probed);
    }

    private static bool IsFontFile(string path)
    {
        string ext;
        try
        {
            ext = Path.GetExtension(path);
        }
        catch
        {
            return false;
        }

        if (string.IsNullOrEmpty(ext))
            return false;

        // Filters on the extension only; an .otf with CFF outlines passes here and is rejected
        // later by its contents.
        return ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".ttc", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".otf", StringComparison.OrdinalIgnoreCase);
    }

    private static void ProbeFile(string path, List<FontCandidate> into)
    {
        // Share-friendly stream.
        using var fs = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            FileOptions.SequentialScan);

        // Twelve bytes covers the largest header read below: the version or "ttcf" tag, plus the
        // face count at offset 8.
        if (fs.Length < 12)
            return;

        var head = ReadAt(fs, 0, 12);
        if (head == null)
            return;

        var offsets = new List<long>();
        // A collection header holds "ttcf", a version, the face count at offset 8, and one 32-bit
        // directory offset per face from offset 12.
        if (Tag(head, 0) == "ttcf")
        {
            // A count above int.MaxValue turns negative in this cast and is rejected by the next
            // check.
            var n = (int)ReadU32(head, 8);
            if (n <= 0)
                return;
            if (n > MaxFacesPerCollection)
                n = MaxFacesPerCollection;

            // With n capped at 64, this reads at most 256 bytes of offsets.
            var arr = ReadAt(fs, 12, checked(n * 4));
            if (arr == null)
                return;

            for (var i = 0; i < n; i++)
                offsets.Add(ReadU32(arr, i * 4));
        }
        else
        {
            var ver = ReadU32(head, 0);
            var t = Tag(head, 0);
            // A single face must start with version 0x00010000 or the tag "true"; any other start,
            // including the CFF-flavoured "OTTO", ends the probe.
            if (ver != 0x00010000 && t != "true")
                return;
            // A lone face's table directory starts at offset 0.
            offsets.Add(0);
        }

        // fi is the face's index within the file; it becomes FontIndex, which LoadProgramCached
        // hands to the parser.
        for (var fi = 0; fi < offsets.Count; fi++)
        {
            var cand = ProbeFace(fs, path, offsets[fi], fi);
            if (cand != null)
                into.Add(cand);
        }
    }

    private static FontCandidate? ProbeFace(
        FileStream fs,
        string path,
        long dirOffset,
        int fontIndex)
    {
        // The offset table has the sfnt version (4 bytes), then numTables (2), then search fields;
        // the 16-byte table records that follow hold tag, checksum, offset and length.
        var hdr = ReadAt(fs, dirOffset, 12);
        if (hdr == null)
            return null;

        var numTables = ReadU16(hdr, 4);
        if (numTables <= 0 || numTables > MaxTablesPerFace)
            return null;

        // Example: 20 tables means 320 bytes of records read right after the 12-byte header.
        var tables = ReadAt(fs, dirOffset + 12, checked(numTables * 16));
        if (tables == null)
            return null;

        long nameOffset = -1;
        long headOffset = -1;
        var nameLength = 0;
        var hasGlyf = false;
        var hasLoca = false;
        var hasMaxp = false;
        var hasHmtx = false;
        var hasCff = false;

        for (var i = 0; i < numTables; i++)
        {
            var o = i * 16;
            var t = Tag(tables, o);
            var off = ReadU32(tables, o + 8);
            // A length above int.MaxValue turns negative here and is rejected by the nameLength
            // check below.
            var len = (int)ReadU32(tables, o + 12);
            switch (t)
            {
                case "name":
                    nameOffset = off;
                    nameLength = len;
                    break;
                case "head":
                    headOffset = off;
                    break;
                case "glyf":
                    hasGlyf = true;
                    break;
                case "loca":
                    hasLoca = true;
                    break;
                case "maxp":
                    hasMaxp = true;
                    break;
                case "hmtx":
                    hasHmtx = true;
                    break;
                case "CFF ":
                    hasCff = true;
                    break;
            }
        }

        // CFF and non-outline faces (bitmap-only / unknown) are skipped.
        if (hasCff || !hasGlyf || !hasLoca || !hasMaxp || !hasHmtx)
            return null;
        // head supplies the style bits and name supplies every string, so a face lacking either is
        // dropped.
        if (headOffset < 0 || nameOffset < 0 || nameLength <= 0)
            return null;

        // An oversized name table is read truncated; ReadAt still returns null if the declared
        // range runs past the end of the file.
        var nameTable = ReadAt(fs, nameOffset, Math.Min(nameLength, MaxNameTableBytes));
        if (nameTable == null)
            return null;

        var names = ParseNameTable(nameTable);
        if (names == null)
            return null;

        // Family prefers name id 1 over 16, while subfamily prefers 17 over 2. The full name (id
        // 4) falls back to family plus subfamily, so "Foo" and "Bold" give "Foo Bold".
        var family = Pick(names, 1) ?? Pick(names, 16) ?? "";
        var typoFamily = Pick(names, 16);
        var subfamily = Pick(names, 17) ?? Pick(names, 2) ?? "";
        var fullName = Pick(names, 4) ?? (family + (subfamily.Length > 0 ? " " + subfamily : ""));

        // An empty family means neither id 1 nor id 16 decoded, so the full name stands in; if
        // that is empty too, the face is dropped.
        if (family.Length == 0)
            family = fullName;
        if (family.Length == 0)
            return null;

        var macBold = false;
        var macItalic = false;
        // macStyle sits at byte 44 of the head table, with bit 0 for bold and bit 1 for italic; if
        // those bytes lie past the end of the file, only the names decide.
        var headFlags = ReadAt(fs, headOffset + 44, 2);
        if (headFlags != null)
        {
            var macStyle = ReadU16(headFlags, 0);
            macBold = (macStyle & 0x01) != 0;
            macItalic = (macStyle & 0x02) != 0;
        }

        ClassifyStyle(subfamily, fullName, macBold, macItalic, out var isBold, out var isItalic);
        var style = isBold && isItalic ? "BoldItalic"
            : isBold ? "Bold"
            : isItalic ? "Italic"
            : "Regular";

        // Captured by the loader lambdas, which key DataLru by path and ProgramLru by path plus
        // face index.
        var filePath = path;
        var index = fontIndex;

        // TypographicFamily is kept only when it differs from Family, so Find's rank 1 applies
        // only to a genuinely distinct second name.
        return new FontCandidate
        {
            Family = family,
            TypographicFamily = typoFamily != null && !Eq(typoFamily, family) ? typoFamily : null,
            Style = style,
            FullName = fullName,
            Path = filePath,
            FontIndex = index,
            IsEmbeddedFallback = false,
            IsBold = isBold,
            IsItalic = isItalic,
            LoadData = () => LoadFileCached(filePath),
            LoadProgram = () => LoadProgramCached(filePath, index),
        };
    }

    private static void ClassifyStyle(
        string subfamily,
        string fullName,
        bool macBold,
        bool macItalic,
        out bool bold,
        out bool italic)
    {
        // The subfamily is preferred, and the full name is scanned only when no subfamily was
        // found; matching uses lower-cased substrings.
        var style = subfamily.Length > 0 ? subfamily : fullName;
        var key = style.ToLowerInvariant();

        italic = macItalic
            || key.IndexOf("italic", StringComparison.Ordinal) >= 0
            || key.IndexOf("oblique", StringComparison.Ordinal) >= 0;

        // Semi and demi weights force non-bold even when macStyle's bold bit is set; "SemiBold
        // Italic" yields italic true and bold false.
        if (key.IndexOf("semibold", StringComparison.Ordinal) >= 0
            || key.IndexOf("semi bold", StringComparison.Ordinal) >= 0
            || key.IndexOf("demibold", StringComparison.Ordinal) >= 0
            || key.IndexOf("demi bold", StringComparison.Ordinal) >= 0)
        {
            bold = false;
        }
        else
        {
            // Otherwise the mac bit or any of "bold", "black" or "heavy" marks the face bold;
            // "ExtraBold" matches through "bold".
            bold = macBold
                || key.IndexOf("bold", StringComparison.Ordinal) >= 0
                || key.IndexOf("black", StringComparison.Ordinal) >= 0
                || key.IndexOf("heavy", StringComparison.Ordinal) >= 0;
        }
    }

    /// <summary>Reads family/subfamily/full-name records, keeping the best-scored record per name id.</summary>
    private static Dictionary<int, KeyValuePair<int, string>>? ParseNameTable(byte[] t)
    {
        // The header holds the format (2 bytes), the record count at offset 2 and the storage
        // offset at 4; 12-byte records follow from offset 6.
        if (t.Length < 6)
            return null;

        int count = ReadU16(t, 2), storageBase = ReadU16(t, 4);
        // Rejects a record array that runs past the bytes read, which can happen when the table
        // was truncated to MaxNameTableBytes.
        if (count <= 0 || 6 + count * 12 > t.Length)
            return null;

        var names = new Dictionary<int, KeyValuePair<int, string>>();
        for (var i = 0; i < count; i++)
        {
            var o = 6 + i * 12;
            int platformId = ReadU16(t, o), encodingId = ReadU16(t, o + 2);
            int languageId = ReadU16(t, o + 4), nameId = ReadU16(t, o + 6);
            int strLen = ReadU16(t, o + 8), strOff = ReadU16(t, o + 10);

            // Keeps only ids 1 (family), 2 (subfamily), 4 (full name), 16 (typographic family) and
            // 17 (typographic subfamily).
            if (nameId != 1 && nameId != 2 && nameId != 4 && nameId != 16 && nameId != 17)
                continue;

            int abs = storageBase + strOff;
            // String offsets are relative to the storage area, and records pointing outside the
            // bytes read are skipped.
            if (strLen <= 0 || abs < 0 || abs + strLen > t.Length)
                continue;

            var score = NameScore(platformId, languageId);
            if (score <= 0)
                continue;

            // An existing record of equal or higher score wins, so among equals the first in table
            // order stays and decoding is skipped.
            if (names.TryGetValue(nameId, out var cur) && cur.Key >= score)
                continue;

            var s = DecodeName(t, abs, strLen, platformId, encodingId);
            // Blank or undecodable strings are not stored, so a lower-scoring record for the same
            // id can still fill the slot.
            if (!string.IsNullOrEmpty(s))
                names[nameId] = new KeyValuePair<int, string>(score, s);
        }

        // With no usable record the result is null, and ProbeFace drops the face.
        return names.Count > 0 ? names : null;
    }

    private static int NameScore(int platformId, int languageId)
    {
        // Windows US English scores 100, other Windows languages 80, the Unicode platform 60,
        // Macintosh language 0 scores 40 and other Macintosh languages 20; any other platform
        // scores 0 and is ignored.
        if (platformId == 3)
            return languageId == 0x0409 ? 100 : 80;
        if (platformId == 0)
            return 60;
        if (platformId == 1)
            return languageId == 0 ? 40 : 20;
        return 0;
    }

    private static string? DecodeName(byte[] t, int start, int length, int platformId, int encodingId)
    {
        string raw;
        if (platformId == 3 || platformId == 0)
        {
            // Windows and Unicode strings are UTF-16 big-endian, and an odd trailing byte is
            // dropped: length 9 decodes 8 bytes as four characters.
            if ((length & 1) != 0)
                length--;
            if (length <= 0)
                return null;
            raw = System.Text.Encoding.BigEndianUnicode.GetString(t, start, length);
        }
        else if (platformId == 1 && encodingId == 0)
        {
            // Macintosh encoding 0 is read one byte per character, each byte taken as the char
            // with the same code.
            var sb = new System.Text.StringBuilder(length);
            for (var k = 0; k < length; k++)
                sb.Append((char)t[start + k]);
            raw = sb.ToString();
        }
        else
        {
            // Any other platform/encoding pair yields null, and the caller skips the record.
            return null;
        }

        return Sanitize(raw);
    }

    private static string? Sanitize(string s)
    {
        // NULs are removed, other control characters become spaces and the result is trimmed; a
        // name left empty returns null.
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch == '\0')
                continue;
            sb.Append(char.IsControl(ch) ? ' ' : ch);
        }

        var cleaned = sb.ToString().Trim();
        return cleaned.Length > 0 ? cleaned : null;
    }

    private static string? Pick(Dictionary<int, KeyValuePair<int, string>> names, int nameId)
        => names.TryGetValue(nameId, out var v) ? v.Value : null;

    /// <summary>
    /// Whole font file read cached per process: repeated lookups resolve the same
    /// system files, and a full file read dominates probe cost. Capacity- and
    /// byte-bounded LRU list. <see langword="null"/> (read failure) is never cached.
    /// </summary>
    private static byte[]? LoadFileCached(string path)
    {
        // LRU hit → move-to-end. Linear scan over a list (LruCapacity = max(32, 2 x core count))
        // is cheap here; removing+adding at end keeps the entry as MRU.
        lock (CacheGate)
        {
            // Paths match case-insensitively, so one file reached with different casing shares a
            // single entry.
            for (var i = 0; i < DataLru.Count; i++)
            {
                if (!string.Equals(DataLru[i].Key, path, StringComparison.OrdinalIgnoreCase))
                    continue;
                var hit = DataLru[i];
                DataLru.RemoveAt(i);
                DataLru.Add(hit);
                return hit.Value;
            }
        }

        byte[]? data;
        // The read runs outside the lock so slow I/O never blocks other lookups; a failed read
        // returns null and stores nothing.
        try { data = File.ReadAllBytes(path); }
        catch { return null; }

        lock (CacheGate)
        {
            // Re-checked because another thread may have cached this path during the unlocked
            // read; a second entry would count the file's bytes twice.
            for (var i = 0; i < DataLru.Count; i++)
            {
                if (!string.Equals(DataLru[i].Key, path, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Lost a probe race: another thread cached first. Promote theirs so MRU
                // stays consistent; the work we spent reading the file is the small loss.
                var hit = DataLru[i];
                DataLru.RemoveAt(i);
                DataLru.Add(hit);
                return hit.Value;
            }

            DataLru.Add(new KeyValuePair<string, byte[]>(path, data));
            _dataLruBytes += data.Length;
            // Dual cap: evict by entry count, and also by byte budget while the running
            // total exceeds DataLruByteBudget. Keep at least MinLruEntries live so a
            // single huge file cannot evict itself.
            while (DataLru.Count > LruCapacity
                || (_dataLruBytes > DataLruByteBudget && DataLru.Count > MinLruEntries))
            {
                // Example with 8 cores (capacity 32, floor 8): ten entries totalling 300 MiB lose
                // their oldest entries until the total is at most 256 MiB or eight remain.
                _dataLruBytes -= DataLru[0].Value.Length;
                DataLru.RemoveAt(0);
            }
        }

        return data;
    }

    /// <summary>
    /// Whole-file bytes keyed by path, oldest first (guarded by <see cref="CacheGate"/>).
    /// </summary>
    private static readonly List<KeyValuePair<string, byte[]>> DataLru
        = new List<KeyValuePair<string, byte[]>>();

    private static TrueTypeFontProgram? LoadProgramCached(string path, int fontIndex)
    {
        // Each face of a collection gets its own entry; face 2 of a file is keyed as the path
        // followed by "#2".
        var key = path + "#" + fontIndex.ToString(CultureInfo.InvariantCulture);
        lock (CacheGate)
        {
            for (var i = 0; i < ProgramLru.Count; i++)
            {
                if (!string.Equals(ProgramLru[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    continue;
                var hit = ProgramLru[i];
                ProgramLru.RemoveAt(i);
                ProgramLru.Add(hit);
                return hit.Value;
            }
        }

        // Goes through the whole-file cache, so one read serves every face of a collection.
        var data = LoadFileCached(path);
        TrueTypeFontProgram? program = null;
        if (data != null)
        {
            // A parse failure yields null, just as an unreadable file does.
            try { program = TrueTypeFontProgram.Parse(data, fontIndex); }
            catch { program = null; }
        }

        lock (CacheGate)
        {
            for (var i = 0; i < ProgramLru.Count; i++)
            {
                if (!string.Equals(ProgramLru[i].Key, key, StringComparison.OrdinalIgnoreCase))
                    continue;
                var hit = ProgramLru[i];
                ProgramLru.RemoveAt(i);
                ProgramLru.Add(hit);
                return hit.Value;
            }

            // Null programs are stored too, so a file that failed to load or parse keeps returning
            // null from cache until evicted or reset; only entry count bounds this list.
            ProgramLru.Add(new KeyValuePair<string, TrueTypeFontProgram?>(key, program));
            while (ProgramLru.Count > LruCapacity)
                ProgramLru.RemoveAt(0);
        }

        return program;
    }

    private static readonly List<KeyValuePair<string, TrueTypeFontProgram?>> ProgramLru
        = new List<KeyValuePair<string, TrueTypeFontProgram?>>();

    private static byte[]? ReadAt(FileStream fs, long offset, int count)
    {
        // Out-of-range or non-positive requests return null instead of throwing, so probe code
        // treats truncated files as unusable faces.
        if (count <= 0 || offset < 0 || offset + count > fs.Length)
            return null;

        // Position is set on every call because ProbeFile and ProbeFace share one stream and read
        // at scattered offsets.
        fs.Position = offset;
        var buf = new byte[count];
        var total = 0;
        while (total < count)
        {
            // Loops because Read may return fewer bytes than asked; a zero read before count bytes
            // arrive returns null.
            var read = fs.Read(buf, total, count - total);
            if (read <= 0)
                return null;
            total += read;
        }

        return buf;
    }

    /// <summary>
    /// A null left side is never equal, even to null, so a missing typographic family never
    /// matches.
    /// </summary>
    private static bool Eq(string? a, string? b)
        => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool StartsWith(string? a, string b)
        => a != null && a.StartsWith(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads four bytes as an OpenType table tag, such as "glyf" or "CFF " with its trailing space.
    /// </summary>
    private static string Tag(byte[] d, int o)
        => new string(new[] { (char)d[o], (char)d[o + 1], (char)d[o + 2], (char)d[o + 3] });

    /// <summary>
    /// Big-endian, like every OpenType field.
    /// </summary>
    private static int ReadU16(byte[] d, int o) => (d[o] << 8) | d[o + 1];

    private static uint ReadU32(byte[] d, int o)
        => ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3];
}
