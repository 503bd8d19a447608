/*
 * Finds a TrueType font that can draw Chinese, Japanese or Korean text. DetectScript picks a
 * script from the characters of a string. Resolve then tries a configured override, then a fixed
 * list of per-platform file paths, then a scan of every installed font from HostFontCatalog, using
 * Covers to check glyph coverage only in that scan. Load parses each file and caches the result,
 * null included, under a path-and-index key, while ScanInstalledFonts caches one result per
 * script. Both caches and the override share the Gate lock, and ResetForTest clears them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Seltevan.PdfEditor.Engine
{
    internal static class CjkFontProvider
    {
        /// <summary>
        /// Guards Cache, ScanCache and the override pair. It is held only around reads and writes
        /// of them, never during file I/O or parsing, so two threads may load the same font and the
        /// later write wins.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by path + "#" + face index, ignoring case, so a.ttc#0 and a.ttc#1 are separate
        /// entries. Failed loads are stored as null and are not retried until ResetForTest.
        /// </summary>
        private static readonly Dictionary<string, CjkFont> Cache = new Dictionary<string, CjkFont>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one scan result per script, null when no installed font covers it; a null entry
        /// still stops later rescans.
        /// </summary>
        private static readonly Dictionary<CjkScript, CjkFont> ScanCache = new Dictionary<CjkScript, CjkFont>();

        private static string _overridePath;
        private static int _overrideIndex;

        /// <summary>
        /// When set, Resolve goes straight from the override to the installed-font scan and skips
        /// the Candidates list.
        /// </summary>
        internal static bool SkipNamedCandidatesForTest;

        /// <summary>
        /// Path and face index are written together under Gate, so Resolve never pairs a path with
        /// another call's index. A null or empty path turns the override off.
        /// </summary>
        public static void SetOverride(string path, int fontIndex)
        {
            lock (Gate) { _overridePath = path; _overrideIndex = fontIndex; }
        }

        /// <summary>
        /// Priority is kana, then Hangul, then Han, whatever their order in the text. "漢字です" has
        /// kana and gives Japanese, "한국 漢字" gives Korean, and Han alone gives HanSimplified. This
        /// method never returns HanTraditional.
        /// </summary>
        public static CjkScript DetectScript(string text)
        {
            if (string.IsNullOrEmpty(text)) return CjkScript.None;
            bool hasKana = false, hasHangul = false, hasHan = false;
            foreach (char c in text)
            {
                // The ranges are the Hiragana, Katakana and Katakana Phonetic Extensions blocks;
                // then Hangul Syllables, Hangul Jamo and Hangul Compatibility Jamo; then CJK
                // Unified Ideographs, Extension A and Compatibility Ideographs.
                if ((c >= 0x3040 && c <= 0x30FF) || (c >= 0x31F0 && c <= 0x31FF)) hasKana = true;
                else if ((c >= 0xAC00 && c <= 0xD7AF) || (c >= 0x1100 && c <= 0x11FF) || (c >= 0x3130 && c <= 0x318F)) hasHangul = true;
                else if ((c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF) || (c >= 0xF900 && c <= 0xFAFF)) hasHan = true;
            }
            if (hasKana) return CjkScript.Japanese;
            if (hasHangul) return CjkScript.Korean;
            if (hasHan) return CjkScript.HanSimplified;
            return CjkScript.None;
        }

        public static bool NeedsCjkFont(string text) => DetectScript(text) != CjkScript.None;

        /// <summary>
        /// Returns null for None or when no source yields a font. An override or named candidate is
        /// returned as soon as it loads (the file exists, has TrueType outlines and a non-empty
        /// cmap), with no Covers check; only the installed-font scan checks coverage.
        /// </summary>
        public static CjkFont Resolve(CjkScript script)
        {
            if (script == CjkScript.None) return null;

            string overridePath;
            int overrideIndex;
            // The pair is copied under the lock so that Load can run outside it.
            lock (Gate) { overridePath = _overridePath; overrideIndex = _overrideIndex; }
            if (!string.IsNullOrEmpty(overridePath))
            {
                var custom = Load(overridePath, overrideIndex);
                // An override that fails to load falls through silently to the other sources.
                if (custom != null) return custom;
            }

            if (!SkipNamedCandidatesForTest)
            {
                foreach (var candidate in Candidates(script))
                {
                    var font = Load(candidate.Key, candidate.Value);
                    if (font != null) return font;
                }
            }

            return ScanInstalledFonts(script);
        }

        /// <summary>
        /// Fonts are opened through Load, so each file parsed during a scan also lands in Cache for
        /// later calls.
        /// </summary>
        private static CjkFont ScanInstalledFonts(CjkScript script)
        {
            lock (Gate)
            {
                CjkFont cachedScan;
                // A cached null also returns at once, because TryGetValue succeeds for it.
                if (ScanCache.TryGetValue(script, out cachedScan)) return cachedScan;
            }

            CjkFont found = null;
            try
            {
                var all = new List<FontCandidate>();
                foreach (var fc in HostFontCatalog.All())
                    if (!fc.IsEmbeddedFallback && !string.IsNullOrEmpty(fc.Path)) all.Add(fc);

                // Try CJK-named fonts first (fast path) before falling through to the rest.
                var ordered = new List<FontCandidate>(all.Count);
                // Two passes keep catalog order inside each group. Fonts whose names look CJK are
                // tried first, but every font is still tried if none of them covers the script.
                foreach (var fc in all) if (LooksCjk(fc)) ordered.Add(fc);
                foreach (var fc in all) if (!LooksCjk(fc)) ordered.Add(fc);

                foreach (var fc in ordered)
                {
                    var font = Load(fc.Path, fc.FontIndex);
                    // The first font that loads and has every sample glyph for the script wins.
                    if (font != null && Covers(font.Program, script)) { found = font; break; }
                }
            }
            catch { found = null; }

            // Any exception from the catalog or from loading ends the scan with null. That null is
            // cached like a found font.
            lock (Gate) { ScanCache[script] = found; }
            return found;
        }

        /// <summary>
        /// Tests a few characters typical of the script rather than whole ranges. Korean needs
        /// three Hangul syllables; Japanese needs hiragana, katakana and two kanji; HanTraditional
        /// needs 們 and 這; anything else needs the simplified forms 们 and 这. Both Han cases also
        /// need 中 and 文.
        /// </summary>
        internal static bool Covers(TrueTypeFontProgram program, CjkScript script)
        {
            if (program == null) return false;
            var map = program.UnicodeToGlyphId;
            switch (script)
            {
                case CjkScript.Korean: return Has(map, '한') && Has(map, '글') && Has(map, '큐');
                case CjkScript.Japanese: return Has(map, 'あ') && Has(map, 'ア') && Has(map, '漢') && Has(map, '字');
                case CjkScript.HanTraditional: return Has(map, '中') && Has(map, '文') && Has(map, '們') && Has(map, '這');
                default: return Has(map, '中') && Has(map, '文') && Has(map, '们') && Has(map, '这');
            }
        }

        /// <summary>
        /// Glyph id 0 is the TrueType missing-glyph slot, so a code point mapped to 0 counts as
        /// absent.
        /// </summary>
        private static bool Has(Dictionary<int, int> map, int cp) { int gid; return map.TryGetValue(cp, out gid) && gid != 0; }

        /// <summary>
        /// Lowercases the family, typographic family, full name and file name into one string and
        /// substring-matches the hints. A short hint like "han" or "song" therefore also matches
        /// inside longer words, which only affects scan order. Null name parts concatenate as empty
        /// text.
        /// </summary>
        private static bool LooksCjk(FontCandidate c)
        {
            var hay = (c.Family + " " + c.TypographicFamily + " " + c.FullName + " " + Path.GetFileName(c.Path ?? "")).ToLowerInvariant();
            foreach (var hint in CjkNameHints) if (hay.Contains(hint)) return true;
            return false;
        }

        private static readonly string[] CjkNameHints = {
            "gothic", "myungjo", "myeongjo", "batang", "gulim", "dotum", "nanum", "malgun",
            "noto", "cjk", "unicode", "hei", "song", "sung", "ming", "kai", "fang", "yuan",
            "mincho", "osaka", "meiryo", "yu ", "hiragino", "pingfang", "droid", "wenquanyi",
            "sarasa", "source han", "apple sd", "stheiti", "stsong", "stkaiti", "stfang",
            "korea", "japan", "chinese", "han",
        };

        /// <summary>
        /// Returns null when the file is missing or unreadable, has a CFF table, lacks a glyf
        /// table, or has an empty cmap. Data holds the whole file, so for a collection the program
        /// is parsed at the given face index from the same bytes.
        /// </summary>
        private static CjkFont Load(string path, int index)
        {
            var key = path + "#" + index;
            lock (Gate) { CjkFont existing; if (Cache.TryGetValue(key, out existing)) return existing; }
            CjkFont loaded = null;
            try
            {
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    var dir = TrueTypeTableDirectory.Parse(data, index);
                    // Only faces with glyf outlines are accepted. A font that carries a CFF table
                    // is rejected even if it also has glyf.
                    if (dir != null && !dir.Has("CFF ") && dir.Has("glyf"))
                    {
                        var program = TrueTypeFontProgram.Parse(data, index);
                        if (program != null && program.UnicodeToGlyphId.Count > 0)
                            loaded = new CjkFont(path, index, data, program);
                    }
                }
            }
            catch { loaded = null; }
            // The result is stored even when null, so a missing candidate path is checked on disk
            // only once.
            lock (Gate) { Cache[key] = loaded; }
            return loaded;
        }

        /// <summary>
        /// Builds paths for every platform whatever the running OS and does not check that they
        /// exist, since Load does that. List order sets priority. The Windows Fonts folder comes
        /// first, and only when that special folder resolves. Next, each macOS folder gets the
        /// script's files plus a shared fallback. Last, each Linux folder gets the same four files.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, int>> Candidates(CjkScript script)
        {
            var list = new List<KeyValuePair<string, int>>();
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(winDir))
            {
                string fonts = Path.Combine(winDir, "Fonts");
                switch (script)
                {
                    case CjkScript.Japanese:
                        Add(list, fonts, "YuGothM.ttc", 0);
                        Add(list, fonts, "msgothic.ttc", 0);
                        Add(list, fonts, "meiryo.ttc", 0);
                        Add(list, fonts, "msmincho.ttc", 0);
                        break;
                    case CjkScript.Korean:
                        Add(list, fonts, "malgun.ttf", 0);
                        Add(list, fonts, "gulim.ttc", 0);
                        Add(list, fonts, "batang.ttc", 0);
                        break;
                    case CjkScript.HanTraditional:
                        Add(list, fonts, "msjh.ttc", 0);
                        Add(list, fonts, "mingliub.ttc", 0);
                        Add(list, fonts, "msyh.ttc", 0);
                        Add(list, fonts, "simsun.ttc", 0);
                        break;
                    default:
                        Add(list, fonts, "msyh.ttc", 0);
                        Add(list, fonts, "simsun.ttc", 0);
                        Add(list, fonts, "simhei.ttf", 0);
                        Add(list, fonts, "msjh.ttc", 0);
                        break;
                }
            }

            var macDirs = new[] { "/System/Library/Fonts/Supplemental", "/System/Library/Fonts", "/Library/Fonts" };
            foreach (var dir in macDirs)
            {
                switch (script)
                {
                    case CjkScript.Japanese: Add(list, dir, "Osaka.ttf", 0); break;
                    case CjkScript.Korean: Add(list, dir, "AppleGothic.ttf", 0); Add(list, dir, "AppleMyungjo.ttf", 0); Add(list, dir, "NanumGothic.ttc", 0); break;
                    case CjkScript.HanTraditional: Add(list, dir, "STHeiti Medium.ttc", 0); Add(list, dir, "STHeiti Light.ttc", 0); break;
                    default: Add(list, dir, "STHeiti Light.ttc", 0); Add(list, dir, "STHeiti Medium.ttc", 0); break;
                }
                Add(list, dir, "Arial Unicode.ttf", 0);
            }

            var linuxDirs = new[]
            {
                "/usr/share/fonts/opentype/noto", "/usr/share/fonts/truetype/noto",
                "/usr/share/fonts/noto-cjk", "/usr/share/fonts/truetype/droid",
                "/usr/share/fonts", "/usr/local/share/fonts",
            };
            foreach (var dir in linuxDirs)
            {
                // This collection file holds several faces, and ScriptIndexInNotoCjk picks one per
                // script. For example, Korean gives index 1, so the cache key ends in "#1".
                Add(list, dir, "NotoSansCJK-Regular.ttc", ScriptIndexInNotoCjk(script));
                Add(list, dir, "NotoSansCJKsc-Regular.otf", 0);
                Add(list, dir, "DroidSansFallbackFull.ttf", 0);
                Add(list, dir, "DroidSansFallback.ttf", 0);
            }

            return list;
        }

        private static int ScriptIndexInNotoCjk(CjkScript script)
        {
            switch (script)
            {
                case CjkScript.Japanese: return 0;
                case CjkScript.Korean: return 1;
                case CjkScript.HanTraditional: return 3;
                default: return 2;
            }
        }

        /// <summary>
        /// Skips empty directories. Path.Combine joins the file name with the running OS's
        /// separator.
        /// </summary>
        private static void Add(List<KeyValuePair<string, int>> list, string dir, string file, int index)
        {
            if (string.IsNullOrEmpty(dir)) return;
            list.Add(new KeyValuePair<string, int>(Path.Combine(dir, file), index));
        }

        /// <summary>
        /// Gathers the font folders that exist on this machine across Windows, macOS and Linux
        /// layouts, listing system folders before per-user ones. A lookup that throws just leaves
        /// that folder out.
        /// </summary>
        internal static List<string> SystemFontDirectories()
        {
            var dirs = new List<string>();
            string user = null;
            // Read once and reused for the macOS and Linux per-user folders; if it fails, those
            // folders are left out.
            try { user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }

            try
            {
                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (!string.IsNullOrEmpty(windows)) AddIfExists(dirs, Path.Combine(windows, "Fonts"));
            }
            catch { }
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(local)) AddIfExists(dirs, Path.Combine(local, "Microsoft", "Windows", "Fonts"));
            }
            catch { }

            AddIfExists(dirs, "/System/Library/Fonts");
            AddIfExists(dirs, "/Library/Fonts");
            if (!string.IsNullOrEmpty(user)) AddIfExists(dirs, Path.Combine(user, "Library", "Fonts"));

            AddIfExists(dirs, "/usr/share/fonts");
            AddIfExists(dirs, "/usr/local/share/fonts");
            if (!string.IsNullOrEmpty(user))
            {
                AddIfExists(dirs, Path.Combine(user, ".fonts"));
                AddIfExists(dirs, Path.Combine(user, ".local", "share", "fonts"));
            }

            return dirs;
        }

        /// <summary>
        /// Skips empty paths and folders that do not exist or cannot be checked.
        /// </summary>
        private static void AddIfExists(List<string> dirs, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try { if (Directory.Exists(dir)) dirs.Add(dir); } catch { }
        }

        /// <summary>
        /// Clears both caches, including cached nulls, and the override, and turns
        /// SkipNamedCandidatesForTest back off.
        /// </summary>
        internal static void ResetForTest()
        {
            lock (Gate) { Cache.Clear(); ScanCache.Clear(); _overridePath = null; _overrideIndex = 0; SkipNamedCandidatesForTest = false; }
        }
    }

    /// <summary>
    /// Holds the result of a successful Load: the file's path and face index, its full raw bytes
    /// and the parsed program. Instances are shared through Cache.
    /// </summary>
    internal class CjkFont
    {
        public string Path { get; }
        public int FontIndex { get; }
        public byte[] Data { get; }
        public TrueTypeFontProgram Program { get; }

        public CjkFont(string path, int fontIndex, byte[] data, TrueTypeFontProgram program)
        { Path = path; FontIndex = fontIndex; Data = data; Program = program; }
    }
}
