/*
 * Turns a glyph name into the Unicode text it stands for. ToUnicode drops a leading slash and
 * everything from the first dot onward, then splits names joined by underscores and resolves each
 * part through ResolveSingle. ResolveSingle first looks the name up in a table read from an
 * embedded resource, then tries the uniXXXX and uXXXX–uXXXXXX numeric forms. EnsureLoaded builds
 * that table once under a lock and stores it in _agl, which later lookups read without taking the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Seltevan.PdfEditor.Engine
{
    /// <summary>
    /// Glyph name → Unicode resolution following the Adobe Glyph List conventions:
    ///   1. Strip a variant suffix ("space.lf" → "space") and split ligature components on '_'
    ///   2. AGL lookup (bundled Adobe Glyph List)
    ///   3. uniXXXX / uXXXXX algorithmic names
    /// </summary>
    internal static class GlyphNames
    {
        /// <summary>
        /// Null until EnsureLoaded assigns it, and never replaced after that.
        /// </summary>
        private static Dictionary<string, string>? _agl;

        /// <summary>Returns the mapped Unicode string, or null if the name is unknown.</summary>
        public static string? ToUnicode(string? glyphName)
        {
            if (string.IsNullOrEmpty(glyphName)) return null;

            var name = glyphName!;
            if (name[0] == '/') name = name.Substring(1);
            if (name.Length == 0) return null;

            // `.alt` / `.swash` / `.sc` variant suffix: resolve the base name only
            var dot = name.IndexOf('.');
            // "a.sc" resolves as "a"; a name starting with a dot, such as ".notdef", has no base
            // name and yields null.
            if (dot > 0) name = name.Substring(0, dot);
            else if (dot == 0) return null;

            if (name.IndexOf('_') >= 0)
            {
                // "f_f_i" resolves as three separate parts. "f__i" contains an empty part, which
                // makes ResolveSingle return null, so the whole name fails.
                var parts = name.Split('_');
                var sb = new StringBuilder();
                foreach (var part in parts)
                {
                    var r = ResolveSingle(part);
                    if (r == null) return null; // all-or-nothing: no half-names
                    sb.Append(r);
                }
                return sb.Length > 0 ? sb.ToString() : null;
            }
            return ResolveSingle(name);
        }

        private static string? ResolveSingle(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            EnsureLoaded();

            // A table entry wins even when the name also looks numeric.
            if (_agl!.TryGetValue(name, out var hit)) return hit;

            // Algorithmic names are only tried after the AGL lookup.
            if (name.Length >= 7 && name.Length % 4 == 3 && name.StartsWith("uni", StringComparison.Ordinal))
            {
                var sb = new StringBuilder();
                // The length test admits only lengths 7, 11, 15 and so on, so the loop reads whole
                // four-digit groups. "uni00410042" gives two chars, and one bad group rejects the
                // name.
                for (int p = 3; p + 4 <= name.Length; p += 4)
                {
                    if (!TryHex(name, p, 4, out var u)) return null;
                    if (u >= 0xD800 && u <= 0xDFFF) return null; // no lone surrogates
                    sb.Append((char)u);
                }
                return sb.Length > 0 ? sb.ToString() : null;
            }
            // This covers four to six hex digits. "u1F600" gives 0x1F600, which is above 0xFFFF,
            // so ConvertFromUtf32 returns a surrogate pair.
            if (name.Length >= 5 && name.Length <= 7 && name[0] == 'u')
            {
                if (TryHex(name, 1, name.Length - 1, out var cp) && cp <= 0x10FFFF
                    && (cp < 0xD800 || cp > 0xDFFF))
                    return cp > 0xFFFF ? char.ConvertFromUtf32(cp) : ((char)cp).ToString();
            }
            return null;
        }

        private static bool TryHex(string s, int start, int len, out int value)
        {
            value = 0;
            // The bounds check keeps Substring from throwing. A zero length, such as a double
            // space in ParseCodes, gives an empty string that fails to parse.
            if (start + len > s.Length) return false;
            return int.TryParse(s.Substring(start, len), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out value);
        }

        private static readonly object Gate = new object();

        private static void EnsureLoaded()
        {
            // This is the fast path with no lock. The second check inside the lock stops
            // concurrent first callers from building the table twice.
            if (_agl != null) return;
            lock (Gate)
            {
                if (_agl != null) return;
                var map = new Dictionary<string, string>(4400, StringComparer.Ordinal);
                try
                {
                    var asm = typeof(GlyphNames).Assembly;
                    string? resName = null;
                    foreach (var n in asm.GetManifestResourceNames())
                        if (n.EndsWith("AdobeGlyphList.txt", StringComparison.Ordinal)) { resName = n; break; }

                    // The first resource whose name ends with the file name is used.
                    if (resName != null && asm.GetManifestResourceStream(resName) is Stream s)
                    {
                        using (var sr = new StreamReader(s, Encoding.ASCII))
                        {
                            string? line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                if (line.Length == 0 || line[0] == '#') continue;
                                var semI = line.IndexOf(';');
                                // Lines with no semicolon, or with one in first position, have no
                                // name and are skipped.
                                if (semI <= 0) continue;
                                var name = line.Substring(0, semI);
                                var u = ParseCodes(line, semI + 1);
                                if (u != null) map[name] = u;
                            }
                        }
                    }
                }
                catch { /* empty map: AGL names degrade to unresolved/.notdef */ }
                // The table is assigned even when empty, so a missing resource or a read failure
                // is not retried.
                _agl = map;
            }
        }

        private static string? ParseCodes(string line, int start)
        {
            var sb = new StringBuilder();
            int len = line.Length;
            while (start < len)
            {
                int sp = line.IndexOf(' ', start);
                if (sp < 0) sp = len;
                if (!TryHex(line, start, sp - start, out int u)) return null;
                // One out-of-range or surrogate code discards the whole line's mapping.
                if (u > 0x10FFFF || (u >= 0xD800 && u <= 0xDFFF)) return null;
                if (u <= 0xFFFF) sb.Append((char)u); else sb.Append(char.ConvertFromUtf32(u));
                start = sp + 1;
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }
    }
}
