/*
 * Checks a find/replace list for pairs whose find text matches inside another pair's replacement
 * text, comparing every pair with every other one. Pairs with empty find text are skipped both as
 * searchers and as writers. Conflicts builds full warning sentences, and Warn sends them to the
 * message service. ConflictingPairs supplies the data for SummaryNote, a short capped status line.
 * Replacement text and plain find text go through Normalize before they are compared.
 */
using System.Text.RegularExpressions;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

// Operator-facing analysis of a find/replace pair list. A conflicting list produces output with
// text that no entry intended and says nothing about it.
internal static class PairListCheck
{
    // One warning per conflicting pair.
    internal static List<string> Conflicts(IReadOnlyList<FindReplacePair> pairs)
    {
        List<string> warnings = new();

        for (int i = 0; i < pairs.Count; i++)
        {
            FindReplacePair target = pairs[i];
            // A pair with no find text cannot collide with anything, so it produces no warning.
            if (string.IsNullOrEmpty(target.FindText))
                continue;

            List<int> collisions = new();
            for (int j = 0; j < pairs.Count; j++)
            {
                if (j == i || string.IsNullOrEmpty(pairs[j].FindText))
                    continue;

                // Example: pair #1 finds "Inc" and pair #2 writes "Acme Inc", so #1 records writer
                // 2. Collision numbers are one-based and ascending because j runs upward.
                if (FindsIn(target, Normalize(pairs[j].ReplaceText)))
                    collisions.Add(j + 1);
            }

            if (collisions.Count == 0)
                continue;

            // Range depends on the ascending order from the loop above to detect unbroken runs.
            string writtenBy = Range(collisions);
            warnings.Add(
                $"Conflicting entries: pair #{i + 1} searches for \"{Shorten(target.FindText)}\", " +
                $"which is part of the text pair {writtenBy} writes. Where both apply to the same page, pair #{i + 1} " +
                "replaces inside that new text and the replacement can appear twice. " +
                $"Remove pair #{i + 1} or change its find text if that is not intended.");
        }

        return warnings;
    }

    // Each conflicting pair number with the numbers of the pairs whose replacement it finds.
    internal static List<(int Pair, List<int> Writers)> ConflictingPairs(IReadOnlyList<FindReplacePair> pairs)
    {
        // Same scan as Conflicts, but it returns the pair numbers in place of sentences.
        List<(int Pair, List<int> Writers)> result = new();
        for (int i = 0; i < pairs.Count; i++)
        {
            if (string.IsNullOrEmpty(pairs[i].FindText))
                continue;

            List<int> writers = new();
            for (int j = 0; j < pairs.Count; j++)
            {
                if (j == i || string.IsNullOrEmpty(pairs[j].FindText))
                    continue;
                if (FindsIn(pairs[i], Normalize(pairs[j].ReplaceText)))
                    writers.Add(j + 1);
            }

            if (writers.Count > 0)
                result.Add((i + 1, writers));
        }
        return result;
    }

    // Human readable, capped. Empty string when the list is clean.
    internal static string SummaryNote(IReadOnlyList<FindReplacePair> pairs)
    {
        List<(int Pair, List<int> Writers)> conflicts = ConflictingPairs(pairs);
        if (conflicts.Count == 0)
            return string.Empty;

        List<string> parts = new();
        // Only the first three conflicts are spelled out; the rest are reduced to a count.
        foreach ((int pair, List<int> writers) in conflicts.Take(3))
            parts.Add($"#{pair} finds text that {Range(writers)} write{(writers.Count == 1 ? "s" : "")}");
        string detail = string.Join("; ", parts);
        if (conflicts.Count > 3)
            detail += $"; {conflicts.Count - 3} more";

        // The returned note ends with a bullet separator.
        return "⚠ Conflicting pairs: " + detail + " — text may be replaced twice (View Log) • ";
    }

    // "#4", "#3-#5" for an unbroken run of three or more, "#2, #4" otherwise; past four, "... and n more".
    private static string Range(List<int> numbers)
    {
        // A single number returns early, so the run check below always sees at least two entries.
        if (numbers.Count == 1)
            return "#" + numbers[0];

        bool consecutive = true;
        // The loop stops at the first gap. Example: [1,2] is consecutive but has only two entries,
        // so it prints "#1, #2".
        for (int i = 1; i < numbers.Count && consecutive; i++)
            consecutive = numbers[i] == numbers[i - 1] + 1;
        if (consecutive && numbers.Count > 2)
            return $"#{numbers[0]}-#{numbers[^1]}";

        // Example: [1,3,5,7,9,11] gives "#1, #3, #5, #7 and 2 more". An unbroken run is never cut
        // off this way because it returned above.
        if (numbers.Count > 4)
        {
            string listed = string.Join(", ", numbers.Take(4).Select(n => "#" + n));
            return $"{listed} and {numbers.Count - 4} more";
        }

        return string.Join(", ", numbers.Select(n => "#" + n));
    }

    internal static int Warn(IReadOnlyList<FindReplacePair> pairs, IMessageService messages)
    {
        List<string> warnings = Conflicts(pairs);

        foreach (string warning in warnings)
            messages.AddWarning(warning);

        // Returns how many warnings were added, which is zero for a list with no conflicts.
        return warnings.Count;
    }

    // Typed line-break escapes and runs of whitespace count as a single space.
    internal static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        // Replaces escapes typed as literal backslash sequences, not actual control characters.
        string result = text.Replace("\\r\\n", " ").Replace("\\n", " ").Replace("\\r", " ");
        // Collapses real whitespace runs, including newlines and tabs, to one space and trims the
        // ends. Example: "a\\n  b" becomes "a b".
        return Regex.Replace(result, "\\s+", " ").Trim();
    }

    private static bool FindsIn(FindReplacePair pair, string written)
    {
        if (written.Length == 0)
            return false;

        // A regex pattern is used as typed, without Normalize, against the normalized replacement
        // text.
        if (pair.IsRegex)
        {
            try
            {
                RegexOptions options = pair.IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
                // The one-second timeout keeps a runaway pattern from stalling the check.
                return Regex.IsMatch(written, pair.FindText, options, TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException)
            {
                // An invalid pattern counts as no conflict, as does a timeout below.
                return false;
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        string needle = Normalize(pair.FindText);
        // Find text made only of whitespace or escapes normalizes to empty and never matches.
        return needle.Length > 0 &&
               written.Contains(needle, pair.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the result at 60 characters: 57 plus the three dots.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length > 60 ? text[..57] + "..." : text;
}
