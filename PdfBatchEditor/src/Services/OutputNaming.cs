/*
 * Builds output file names from a pattern with {token} placeholders, filled from rows of tabular
 * data. BuildNamePlan parses the pattern once against the header row into literal and token
 * segments and collects tokens that match no header. BuildNameFromPlan then fills that plan from
 * each row's columns and row number. SanitizeFileName makes the resulting text usable as a file
 * name.
 */
using System.IO;

namespace PdfBatchEditor.Services;

internal static class OutputNaming
{
    /// <summary>
    /// When IsToken is false, Literal holds the text. Otherwise IsRow marks {row}, and ColIdx is
    /// the matching header index, or -1 when no header matched.
    /// </summary>
    internal readonly record struct NameSegment(bool IsToken, string Literal, int ColIdx, bool IsRow);

    internal static List<NameSegment> BuildNamePlan(string pattern, string[] headers, out List<string> unknownTokens)
    {
        var plan = new List<NameSegment>();
        unknownTokens = new List<string>();
        var literal = new System.Text.StringBuilder();
        int i = 0;
        while (i < pattern.Length)
        {
            char c = pattern[i];
            if (c == '{')
            {
                int end = pattern.IndexOf('}', i + 1);
                // An unclosed brace is kept as literal text along with the rest of the pattern, so
                // "a{b" yields the single literal "a{b".
                if (end < 0) { literal.Append(pattern, i, pattern.Length - i); break; }
                string token = pattern.Substring(i + 1, end - i - 1).Trim();
                if (literal.Length > 0) { plan.Add(new NameSegment(false, literal.ToString(), -1, false)); literal.Clear(); }

                if (token.Equals("row", StringComparison.OrdinalIgnoreCase))
                {
                    plan.Add(new NameSegment(true, string.Empty, -1, true));
                }
                else
                {
                    int idx = Array.FindIndex(headers, h => h.Equals(token, StringComparison.OrdinalIgnoreCase));
                    // An unmatched token still gets a segment with index -1, which renders as
                    // nothing. Each unknown name is reported once regardless of case, and an empty
                    // {} is never reported.
                    if (idx < 0 && token.Length > 0 && !unknownTokens.Contains(token, StringComparer.OrdinalIgnoreCase))
                        unknownTokens.Add(token);
                    plan.Add(new NameSegment(true, string.Empty, idx, false));
                }
                i = end + 1;
            }
            else
            {
                literal.Append(c);
                i++;
            }
        }
        if (literal.Length > 0) plan.Add(new NameSegment(false, literal.ToString(), -1, false));
        return plan;
    }

    /// <summary>
    /// HasRowData is true only when {row} appears or some column token gives a non-blank value, so a
    /// name made only of literals can be told apart.
    /// </summary>
    internal static (string Name, bool HasRowData) BuildNameFromPlan(List<NameSegment> plan, string[] cols, int rowNumber)
    {
        var sb = new System.Text.StringBuilder();
        bool hasRowData = false;
        foreach (var seg in plan)
        {
            if (!seg.IsToken)
            {
                sb.Append(seg.Literal);
                continue;
            }
            if (seg.IsRow)
            {
                sb.Append(rowNumber);
                hasRowData = true;
            }
            else if (seg.ColIdx >= 0 && seg.ColIdx < cols.Length)
            {
                // Any out-of-range index, including -1 or a short row, appends nothing. A
                // whitespace-only cell appends nothing and leaves HasRowData unchanged.
                string v = cols[seg.ColIdx].Trim();
                sb.Append(v);
                if (!string.IsNullOrEmpty(v)) hasRowData = true;
            }
        }
        return (sb.ToString(), hasRowData);
    }

    /// <summary>
    /// 將檔名中的非法路徑字元替換為底線，移除前後空白與結尾句點，並限制長度為 150 字元。
    /// </summary>
    internal static string SanitizeFileName(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // For example, " a/b. " becomes "a_b": invalid characters are replaced first, then
        // surrounding spaces and trailing dots are removed.
        string sanitized = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (sanitized.Length > 150) sanitized = sanitized.Substring(0, 150);
        // Truncation happens after trimming. An input that ends up blank, such as "..", falls back
        // to "record".
        return string.IsNullOrWhiteSpace(sanitized) ? "record" : sanitized;
    }

}
