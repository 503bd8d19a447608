using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Builds the free-text trial-telemetry <c>detail</c> line. It only builds strings and does no I/O,
/// so it can be unit-tested in isolation.
/// </summary>
public static class TrialTelemetryFormatter
{
    /// <summary>Caps the per-pair profile so a pathological batch can't bloat the record.</summary>
    private const int MaxProfiledPairs = 30;

    /// <summary>
    /// Detail line for an Edit (find/replace) session. Reports the pair count plus the run profile
    /// (lengths, word counts, content flags, per-pair formatting/behaviour). A null replacement count
    /// is reported as "(not run)".
    /// </summary>
    public static string BuildFindReplaceDetail(IReadOnlyList<FindReplacePair> textPairs, int? totalReplacements, int imagePairs = 0, int? imageReplacements = null)
    {
        // Null input is treated as an empty list, and pairs with an empty find text are dropped,
        // so TextPairs counts only pairs that can actually match.
        var pairs = (textPairs ?? Array.Empty<FindReplacePair>()).Where(p => !string.IsNullOrEmpty(p.FindText)).ToList();

        var detail = new StringBuilder();
        detail.Append("TextPairs: ").Append(pairs.Count);
        // A null count means the run never happened. It prints "(not run)" so it can't be confused
        // with a run that replaced nothing.
        detail.Append("\nTotalReplacements: ").Append(totalReplacements.HasValue ? totalReplacements.Value.ToString() : "(not run)");
        detail.Append("\nParamProfile: ").Append(BuildParamProfile(pairs));

        // Image lines are written only when image pairs exist. A text-only session keeps the
        // shorter detail shape, and BatchMerge never adds them because it passes the default of
        // zero.
        if (imagePairs > 0)
        {
            detail.Append("\nImagePairs: ").Append(imagePairs);
            detail.Append("\nImageReplacements: ").Append(imageReplacements.HasValue ? imageReplacements.Value.ToString() : "(not run)");
        }

        return detail.ToString();
    }


    /// <summary>
    /// Detail line for a BatchMerge (template merge) session: the find/replace profile plus the
    /// dataset rows and how many docs were generated.
    /// </summary>
    public static string BuildBatchMergeDetail(IReadOnlyList<FindReplacePair> pairs, int? totalReplacements, int dataRows, int? documentsGenerated)
    {
        // Compose, don't duplicate: append the BatchMerge-specific fields to the shared find/replace
        // body so the two modes can never drift apart.
        var detail = new StringBuilder(BuildFindReplaceDetail(pairs, totalReplacements));
        // These lines come after the shared body, so a merge record reads as a find/replace record
        // plus merge fields.
        detail.Append("\nMode: BatchMerge");
        detail.Append("\nDataRows: ").Append(dataRows);
        detail.Append("\nDocumentsGenerated: ").Append(documentsGenerated.HasValue ? documentsGenerated.Value.ToString() : "(not run)");
        return detail.ToString();
    }

    /// <summary>
    /// Detail line for an Autofill (forms) session: which fill mode ran plus how many PDFs / fields
    /// were filled. <paramref name="result"/> is null when the run did not take place.
    /// </summary>
    public static string BuildFormFillDetail(FormMode mode, FormFillResult? result)
    {
        var detail = new StringBuilder();
        detail.Append("FormMode: ").Append(DescribeFormMode(mode));

        // A null result means the fill did not run. It reports a single "(not run)" line instead
        // of zero counts.
        if (result == null)
        {
            detail.Append("\nFormsFilled: (not run)");
        }
        else
        {
            detail.Append("\nFormsFilled: ").Append(result.FilesProcessed);
            detail.Append("\nFieldsFilled: ").Append(result.FieldsFilled);
            detail.Append("\nFormsFailed: ").Append(result.FilesFailed);
        }

        return detail.ToString();
    }

    /// <summary>
    /// Unlisted enum values fall back to the enum name, so a new mode still shows up without a
    /// change here.
    /// </summary>
    private static string DescribeFormMode(FormMode mode) => mode switch
    {
        FormMode.Single => "Single (single fill)",
        FormMode.Batch => "Batch",
        FormMode.Template => "Template (merge)",
        _ => mode.ToString()
    };

    // ---------------------------------------------------------------- profile

    /// <summary>
    /// Compact roll-up of the pairs: "Params(N): [F<chars>/<words> R<chars>/<words>
    /// [flags]] | ...". Flags: q=smart-quotes s=straight-quotes d=dash u=non-ascii n=unicode-space
    /// m=multi-word 0=digits w=whole-word i=ignore-case R=regex g=formatted p=ranged t<fit> k=skip-
    /// if-no-match. Truncates past <see cref="MaxProfiledPairs"/> with a "+N more" marker.
    /// </summary>
    private static string BuildParamProfile(List<FindReplacePair> pairs)
    {
        var sb = new StringBuilder();
        sb.Append("Params(").Append(pairs.Count).Append("): [");

        // Example: with 45 pairs, 30 tokens are written and then " +15 more", while the header
        // still reads Params(45).
        var profiled = Math.Min(pairs.Count, MaxProfiledPairs);
        for (var i = 0; i < profiled; i++)
        {
            if (i > 0) sb.Append(" | ");
            sb.Append(BuildToken(pairs[i]));
        }

        if (pairs.Count > MaxProfiledPairs)
            sb.Append(" +").Append(pairs.Count - MaxProfiledPairs).Append(" more");

        sb.Append(']');
        return sb.ToString();
    }

    private static string BuildToken(FindReplacePair p)
    {
        var find = p.FindText ?? string.Empty;
        var replace = p.ReplaceText ?? string.Empty;

        var sb = new StringBuilder();
        // Lengths are UTF-16 char counts. Word counts split on plain spaces only, so "a\tb" counts
        // as one word.
        sb.Append('F').Append(find.Length).Append('/').Append(WordCount(find));
        sb.Append(" R").Append(replace.Length).Append('/').Append(WordCount(replace));

        var flags = BuildFlags(p, find, replace);
        if (flags.Length > 0)
            sb.Append(' ').Append(flags);

        return sb.ToString();
    }

    private static int WordCount(string s) =>
        string.IsNullOrEmpty(s) ? 0 : s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    private static string BuildFlags(FindReplacePair p, string find, string repl)
    {
        // The newline joins the two strings so each character test runs once over both. None of
        // the tests below match a newline, so it adds no flag.
        var both = find + "\n" + repl;

        var f = new StringBuilder();
        if (both.Any(IsSmartQuote)) f.Append('q');
        if (both.Any(c => c is '"' or '\'')) f.Append('s');
        if (both.Any(IsDash)) f.Append('d');
        // This is any char above 127, so smart quotes and dashes also set 'u' alongside 'q' or
        // 'd'.
        if (both.Any(c => c > 127)) f.Append('u');
        if (both.Any(IsUnicodeSpace)) f.Append('n');
        // Only the find text sets 'm', and only for a plain space.
        if (find.Contains(' ')) f.Append('m');
        if (both.Any(char.IsDigit)) f.Append('0');

        if (p.IsWholeWord) f.Append('w');
        // Here 'i' is set when case sensitivity is off, so it marks the default-style pairs.
        if (!p.IsCaseSensitive) f.Append('i');
        if (p.IsRegex || p.IsReplaceRegex) f.Append('R');
        if (HasFormatting(p)) f.Append('g');
        if (!string.IsNullOrWhiteSpace(p.PageRange)) f.Append('p');

        // Any other fitting value adds no 't' token.
        switch (p.TextFitting)
        {
            case TextFitting.Adaptive: f.Append("ta"); break;
            case TextFitting.PreserveWidth: f.Append("tp"); break;
            case TextFitting.FitToPage: f.Append("tf"); break;
        }

        if (p.SkipIfNoMatch) f.Append('k');
        return f.ToString();
    }

    private static bool HasFormatting(FindReplacePair p) =>
        !string.IsNullOrWhiteSpace(p.HighlightColor) || !string.IsNullOrWhiteSpace(p.FontColor)
        || p.IsBold || p.IsUnderline || p.IsStrikethrough;

    private static bool IsSmartQuote(char c) => c is '’' or '‘' or '”' or '“';

    private static bool IsDash(char c) => c is '–' or '—' or '−';

    /// <summary>
    /// The listed code points include zero-width and BOM characters that char.IsWhiteSpace misses.
    /// The second clause catches every other whitespace except the ordinary space, tab, CR and LF.
    /// </summary>
    private static bool IsUnicodeSpace(char c) =>
        c is '\u00A0' or '\u2007' or '\u200B' or '\u202F' or '\u2060' or '\uFEFF'
        || (char.IsWhiteSpace(c) && c is not (' ' or '\t' or '\r' or '\n'));
}
