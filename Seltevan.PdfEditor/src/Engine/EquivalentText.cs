/*
 * Folds ligatures, special spaces and curly quotes in a string to plain equivalents while keeping
 * index maps, so that a search or regex can run on the folded Text and its hits can be carried
 * back to Original. Create builds the folded text and three parallel maps. ToFolded, Map and
 * IsClean read those maps to convert positions in either direction. ExpandRegexReplacement uses
 * them to fill group references with the original characters wherever a group covers whole
 * original characters. Fold produces the same folded string without any maps, for strings that
 * only need comparing.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// A text with typographic variants (ligatures, special spaces, curly quotes)
/// folded to plain equivalents, keeping a mapping back to the original indices.
/// </summary>
internal sealed class EquivalentText
{
    private readonly int[]? _orig;
    private readonly byte[]? _sub;
    private readonly int[]? _foldedAt;

    public string Original { get; }
    public string Text { get; }

    private EquivalentText(string original, string text, int[]? orig, byte[]? sub, int[]? foldedAt)
    {
        Original = original;
        Text = text;
        _orig = orig;
        _sub = sub;
        _foldedAt = foldedAt;
    }

    /// <summary>
    /// All three maps are null together when nothing was folded, so every position maps to itself.
    /// </summary>
    public bool IsIdentity => _orig == null;

    public static EquivalentText Create(string original, bool fold)
    {
        original ??= string.Empty;
        // A null input is treated as empty. If folding is off or no character would change, no
        // maps are built and Text is the same string as Original.
        if (!fold || !NeedsFolding(original))
            return new EquivalentText(original, original, null, null, null);

        var sb = new StringBuilder(original.Length + 8);
        var origIndex = new List<int>(original.Length + 8);
        var subIndex = new List<byte>(original.Length + 8);
        // One extra slot so that the end of the original text has a folded position, which Map
        // reads as _foldedAt[last + 1].
        var foldedAt = new int[original.Length + 1];
        for (int i = 0; i < original.Length; i++)
        {
            foldedAt[i] = sb.Length;
            string? exp = Expansion(original[i]);
            if (exp == null)
            {
                sb.Append(Single(original[i]));
                origIndex.Add(i);
                subIndex.Add(0);
                continue;
            }
            for (int j = 0; j < exp.Length; j++)
            {
                sb.Append(exp[j]);
                origIndex.Add(i);
                subIndex.Add((byte)j);
            }
        }
        foldedAt[original.Length] = sb.Length;
        return new EquivalentText(original, sb.ToString(), origIndex.ToArray(), subIndex.ToArray(), foldedAt);
    }

    /// <summary>
    /// Gives the same folded text that Create would produce, for when no position mapping is
    /// needed.
    /// </summary>
    public static string Fold(string s, bool fold)
    {
        if (!fold || string.IsNullOrEmpty(s) || !NeedsFolding(s))
            return s;
        var sb = new StringBuilder(s.Length + 4);
        foreach (char ch in s)
        {
            string? exp = Expansion(ch);
            if (exp != null) sb.Append(exp);
            else sb.Append(Single(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Indices at or below zero clamp to 0, and indices at or beyond the original length clamp to
    /// Text.Length.
    /// </summary>
    public int ToFolded(int originalIndex)
    {
        if (_orig == null) return originalIndex;
        if (originalIndex <= 0) return 0;
        if (originalIndex >= Original.Length) return Text.Length;
        return _foldedAt![originalIndex];
    }

    /// <summary>
    /// Maps a folded range back to the original text. Partial expansions at the
    /// edges are returned as the folded text before and after the range.
    /// </summary>
    public void Map(int foldedStart, int foldedLength, out int start, out int length,
        out string before, out string after, out int foldedResume)
    {
        before = after = string.Empty;
        if (_orig == null)
        {
            start = foldedStart;
            length = foldedLength;
            foldedResume = foldedStart + foldedLength;
            return;
        }
        int foldedEnd = foldedStart + foldedLength;
        if (foldedLength <= 0)
        {
            start = foldedStart < _orig.Length ? _orig[foldedStart] : Original.Length;
            length = 0;
            foldedResume = foldedStart;
            return;
        }
        start = _orig[foldedStart];
        int last = _orig[foldedEnd - 1];
        // The range widens to whole original characters: from the one holding the first folded
        // character through the one holding the last.
        length = last + 1 - start;
        foldedResume = _foldedAt![last + 1];
        if (_sub![foldedStart] > 0)
            before = Text.Substring(_foldedAt[start], foldedStart - _foldedAt[start]);
        if (foldedEnd < foldedResume)
            after = Text.Substring(foldedEnd, foldedResume - foldedEnd);
    }

    /// <summary>True if the folded range starts and ends on whole original characters.</summary>
    public bool IsClean(int foldedStart, int foldedLength)
    {
        // A range is clean when it starts at sub-index 0 and ends either at the end of Text or
        // where the next folded character begins a new original character.
        if (_orig == null) return true;
        if (foldedStart < _sub!.Length && _sub[foldedStart] > 0) return false;
        int end = foldedStart + foldedLength;
        return end >= Text.Length || _sub[end] == 0;
    }

    /// <summary>
    /// Expands a regex replacement template, substituting groups with the
    /// original (unfolded) text where the group maps cleanly.
    /// </summary>
    public string ExpandRegexReplacement(Match m, Regex regex, string template)
    {
        template ??= string.Empty;
        // With no folding or no '$' in the template, Match.Result does the work. If Result throws
        // on a malformed template, the template comes back literally.
        if (_orig == null || template.IndexOf('$') < 0)
        {
            try
            {
                return m.Result(template);
            }
            catch
            {
                return template;
            }
        }

        var sb = new StringBuilder(template.Length + 16);
        int pos = 0;
        while (pos < template.Length)
        {
            char ch = template[pos];
            if (ch != '$' || pos + 1 >= template.Length)
            {
                sb.Append(ch);
                pos++;
                continue;
            }

            // "$$" is a literal dollar and "$&" is the whole match. Both are filled through
            // GroupText, so clean spans keep their original characters.
            char next = template[pos + 1];
            if (next == '$')
            {
                sb.Append('$');
                pos += 2;
            }
            else if (next == '&')
            {
                sb.Append(GroupText(m.Groups[0]));
                pos += 2;
            }
            else if (next == '{')
            {
                // "${...}" needs at least one character between the braces and must name an
                // existing group, by number or by name. Otherwise the '$' is copied literally and
                // the scan continues at the next character.
                int close = template.IndexOf('}', pos + 2);
                if (close > pos + 2)
                {
                    string name = template.Substring(pos + 2, close - pos - 2);
                    Group? group;
                    if (int.TryParse(name, out int number))
                        group = regex.GroupNameFromNumber(number).Length > 0 ? m.Groups[number] : null;
                    else
                        group = regex.GroupNumberFromName(name) >= 0 ? m.Groups[name] : null;
                    if (group != null)
                    {
                        sb.Append(GroupText(group));
                        pos = close + 1;
                        continue;
                    }
                }
                sb.Append(ch);
                pos++;
            }
            else if (next >= '0' && next <= '9')
            {
                // Longest digit prefix that names an existing group.
                int scan = pos + 1;
                // Each added digit is kept only if it names a group, and the scan stops after six
                // digits at most. With groups 0 to 12, "$12" uses group 12. With groups 0 and 1
                // only, "$12" uses group 1 followed by a literal "2".
                int bestGroup = -1;
                int bestEnd = -1;
                int number = 0;
                while (scan < template.Length && template[scan] >= '0' && template[scan] <= '9' && number < 100000)
                {
                    number = number * 10 + (template[scan] - '0');
                    scan++;
                    if (regex.GroupNameFromNumber(number).Length > 0)
                    {
                        bestGroup = number;
                        bestEnd = scan;
                    }
                }
                if (bestGroup >= 0)
                {
                    sb.Append(GroupText(m.Groups[bestGroup]));
                    pos = bestEnd;
                }
                else
                {
                    sb.Append(ch);
                    pos++;
                }
            }
            else if (next == '`' || next == '\'' || next == '+' || next == '_')
            {
                // Prematch, postmatch, last group and whole input are left to Match.Result, so
                // they come from the folded text. If Result throws, the two characters are copied
                // literally.
                try
                {
                    sb.Append(m.Result(template.Substring(pos, 2)));
                }
                catch
                {
                    sb.Append(template, pos, 2);
                }
                pos += 2;
            }
            else
            {
                sb.Append(ch);
                pos++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// A failed or absent group yields empty text. A group that cuts through an expansion falls
    /// back to its folded value, because it has no exact original substring.
    /// </summary>
    private string GroupText(Group? g)
    {
        if (g == null || !g.Success) return string.Empty;
        if (!IsClean(g.Index, g.Length)) return g.Value;
        Map(g.Index, g.Length, out int start, out int length, out _, out _, out _);
        return Original.Substring(start, length);
    }

    /// <summary>
    /// Every character that Single or Expansion changes is at code 160 or above, so lower
    /// characters are skipped without a lookup.
    /// </summary>
    private static bool NeedsFolding(string s)
    {
        foreach (char ch in s)
        {
            if (ch >= 160 && (Expansion(ch) != null || Single(ch) != ch))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Maps one character to one character, so folded and original positions stay in step for these
    /// characters.
    /// </summary>
    private static char Single(char c)
    {
        switch (c)
        {
            case '\u00A0':
            case '\u2000':
            case '\u2001':
            case '\u2002':
            case '\u2003':
            case '\u2004':
            case '\u2005':
            case '\u2006':
            case '\u2007':
            case '\u2008':
            case '\u2009':
            case '\u200A':
            case '\u202F':
            case '\u205F':
                return ' ';
            case '\u02BC':
            case '\u2018':
            case '\u2019':
            case '\u201B':
                return '\'';
            case '\u201C':
            case '\u201D':
            case '\u201E':
            case '\u201F':
                return '"';
            default:
                return c;
        }
    }

    /// <summary>
    /// Ligatures expand to two or three letters. These are the only characters that make the folded
    /// text longer than the original.
    /// </summary>
    private static string? Expansion(char c)
    {
        switch (c)
        {
            case '\uFB00': return "ff";
            case '\uFB01': return "fi";
            case '\uFB02': return "fl";
            case '\uFB03': return "ffi";
            case '\uFB04': return "ffl";
            case '\uFB05': return "st";
            case '\uFB06': return "st";
            default: return null;
        }
    }
}
