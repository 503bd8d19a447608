/*
 * Runs batch text find-and-replace, template-driven batch merge, match preview, and image scan,
 * replace and extract over PDF files. Text work on a file chains temporary PDFs through several
 * stages. Scanned or OCR'd pages can be redacted first. The engine then makes one pass per pair,
 * and a later pass reads an earlier pass's output only when that pass replaced something.
 * OCR-driven passes follow for text drawn as vector outlines, with pairs grouped by their shared
 * options. Watermarking and either an optimizing rewrite or a copy deliver the result. Batch
 * methods fan out with Parallel.ForEachAsync into index-ordered result arrays, so totals and rows
 * keep input order, and they share a completion counter for progress. Image work groups raster
 * images by size and format and vector graphics by signature, then replays a per-file plan built
 * from each file's own scan indices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor;
using Seltevan.PdfOcr;
using Seltevan.PdfOcr.Tesseract;
using Seltevan.PdfOcr.Windows;
using PdfBatchEditor.Models;
using FindReplacePair = PdfBatchEditor.Models.FindReplacePair;

namespace PdfBatchEditor.Services;

public partial class FindReplaceService
{
    /// <summary>
    /// Sink for every info, warning and error notice. It is called from inside the parallel file
    /// workers as well as from the calling thread.
    /// </summary>
    private readonly IMessageService _messages;
    /// <summary>
    /// Only its RemovePriorRevisions flag is read here. That flag decides whether ProcessFileAsync
    /// finishes with an optimizer rewrite or a plain copy.
    /// </summary>
    private readonly BackupService _backupService;

    /// <summary>
    /// The outlined-text preview skips files over this page count (logged
    /// so it's not a silent skip); Replace still processes every page.
    /// </summary>
    private const int OutlinedPreviewPageLimit = 50;

    /// <summary>
    /// Shown once per Replace run when any replacement text carried a line
    /// break, so the lost break never looks like a silent failure.
    /// </summary>
    internal const string LineBreakNotice =
        "Line breaks in a replacement apply to text drawn as outlines; for regular text they were treated as spaces.";

    public FindReplaceService(IMessageService messages, BackupService backupService)
    {
        _messages = messages;
        _backupService = backupService;
    }

    /// <summary>
    /// Batch operations spend much of their per-file time idle in OCR,
    /// so files overlap usefully past the core count.
    /// </summary>
    private static int MaxParallelFiles(int fileCount) =>
        Math.Clamp((int)(Environment.ProcessorCount * 1.5), 1, Math.Max(1, fileCount));

    /// <summary>
    /// Batch Find &amp; Replace. Each file's output path is resolved and ProcessFileAsync runs
    /// concurrently, then the per-file results are folded into totals in input order.
    /// includeOutlinedText does two things: it creates one shared OCR provider up front, and it is
    /// passed to ProcessFileAsync as forceOcr, which widens the routing into the image-redaction
    /// path.
    /// </summary>
    public async Task<FindReplaceResult> ExecuteAsync(
        List<PdfFileItem> files,
        IReadOnlyList<FindReplacePair> pairs,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        bool includeOutlinedText = false)
    {
        // Times the whole run, including result aggregation, for FindReplaceResult.Elapsed.
        var sw = Stopwatch.StartNew();
        var result = new FindReplaceResult();
        // A common root computed across all files keeps their relative layout under the output
        // folder. When it is empty (no preserve, or no common root), each file falls back to its
        // own SourceRoot at the worker.
        var sourceRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        // One OCR provider serves every outlined-text pass in the run and
        // is disposed when it completes.
        TesseractOcrProvider? outlinedProvider = null;
        // The shared provider is created only when a literal pair with find text exists. Otherwise
        // it stays null, and ProcessFileAsync may still create a per-file provider through
        // AutoOutlinedProvider when a file has outlined pages.
        if (includeOutlinedText && HasOutlinedTextWork(pairs))
        {
            // Regex pairs (find-as-regex or replace-as-regex) are dropped by OutlinedTextGroups,
            // so this warns that they won't touch outlined text.
            if (pairs.Any(p => !string.IsNullOrEmpty(p.FindText) && (p.IsRegex || p.IsReplaceRegex)))
                _messages.AddWarning(
                    "Regex patterns are not applied to outlined text — the OCR pass matches literal phrases only.");
            outlinedProvider = new TesseractOcrProvider();
        }

        // Checked once before any worker starts, so the notice appears once per run rather than
        // once per file or pair.
        if (AnyLineBreakToFlatten(pairs))
            _messages.AddInfo(LineBreakNotice);

        // Worked example: with 8 processors, (int)(8 * 1.5) = 12 workers, clamped to the file
        // count, so 3 files get 3 workers. With 0 files the upper bound becomes Math.Max(1, 0) =
        // 1.
        var parallel = MaxParallelFiles(files.Count);
        // The parallel notice appears only when there is more than one file and more than one
        // worker.
        if (files.Count > 1 && parallel > 1)
            _messages.AddInfo($"Processing {files.Count} files in parallel ({parallel} workers)");
        progress.Report(new FindReplaceProgress
        {
            CurrentFileIndex = 0,
            TotalFiles = files.Count,
            StatusMessage = $"Processing {files.Count} file(s)..."
        });

        // Indexed by file position. Each worker writes only its own slot, so no locking is needed
        // and the aggregation below sees files in list order.
        var fileResults = new FileReplaceResult?[files.Count];
        // Counts finished files. Workers bump it with Interlocked.Increment, and the OCR page
        // relay above reads it with Volatile.Read, so page-level reports keep the tray at the
        // current file percentage.
        var completed = 0;

        // Per-page OCR progress from whichever file's passes are running —
        // mapped onto the file percentage already in the tray.
        var outlinedReporter = new Progress<FindReplaceProgress>(p => progress.Report(new FindReplaceProgress
        {
            CurrentFileIndex = Volatile.Read(ref completed),
            TotalFiles = files.Count,
            CurrentFileName = p.CurrentFileName,
            StatusMessage = p.StatusMessage,
            PageNumber = p.PageNumber,
            PageCount = p.PageCount
        }));
        // The finally disposes the shared provider even when a worker throws or cancellation stops
        // the loop.
        try
        {
            // Cancellation through ct stops new workers starting and surfaces as
            // OperationCanceledException, which ProcessFileAsync rethrows rather than recording as
            // a file failure.
            await Parallel.ForEachAsync(Enumerable.Range(0, files.Count),
                new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = ct },
                async (i, token) =>
                {
                    var file = files[i];
                    // Prefer the run-wide common root and fall back to the root recorded on the
                    // file item.
                    var root = !string.IsNullOrEmpty(sourceRoot) ? sourceRoot : file.SourceRoot;
                    var outputPath = ResolveOutputPath(file.FullPath, outputMode, suffix, folder, preserveSubfolders, root);
                    // includeOutlinedText is passed as forceOcr, so NeedsImagePath also routes
                    // files with large page images through redaction.
                    var fileResult = await ProcessFileAsync(file.FullPath, outputPath, pairs, applyWatermark, watermarkText, token,
                        outlinedProvider, outlinedReporter, includeOutlinedText);
                    // Results carry the display name. InputPath and OutputPath were already set
                    // inside ProcessFileAsync.
                    fileResult.FileName = file.Name;
                    fileResults[i] = fileResult;

                    // The post-increment value is this file's completion ordinal, used in the
                    // progress caption, for example "(3/10)".
                    var done = Interlocked.Increment(ref completed);
                    progress.Report(new FindReplaceProgress
                    {
                        CurrentFileIndex = done,
                        TotalFiles = files.Count,
                        CurrentFileName = file.Name,
                        StatusMessage = $"Processed {file.Name} ({done}/{files.Count})"
                    });
                });
        }
        finally
        {
            // Only the run-wide provider is disposed here. Per-file auto providers are disposed
            // inside ProcessFileAsync.
            outlinedProvider?.Dispose();
        }

        // Null slots are skipped. Skipped is tested before Success because skipped files also
        // carry Success = true and would otherwise count as processed.
        foreach (var fr in fileResults)
        {
            if (fr is null) continue;
            result.FileResults.Add(fr);
            if (fr.Skipped)
                result.FilesSkipped++;
            else if (fr.Success)
                result.FilesProcessed++;
            else
                result.FilesFailed++;

            // fr.Replacements already includes outlined replacements (ProcessFileAsync adds them
            // in), so TotalOutlinedReplacements is a subset of TotalReplacements, not an addition
            // to it.
            result.TotalReplacements += fr.Replacements;
            result.TotalOutlinedReplacements += fr.OutlinedReplacements;
            result.TotalPagesModified += fr.PagesModified;
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // The final report sets the index equal to the total so the bar reads complete.
        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Batch Merge: apply the Find &amp; Replace pairs to one template PDF and
    /// produce one output per data row, substituting <c>{Column}</c> tokens.
    /// </summary>
    public async Task<FindReplaceResult> ExecuteBatchMergeAsync(
        PdfFileItem templateFile,
        string dataPath,
        IReadOnlyList<FindReplacePair> pairs,
        string outputFolder,
        string? fileNameColumn,
        string? fileNamePattern,
        bool applyWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct)
    {
        // Times header parsing, naming and all merges.
        var sw = Stopwatch.StartNew();
        var result = new FindReplaceResult();

        // Created up front because every merged output lands directly in this folder.
        if (!Directory.Exists(outputFolder))
            Directory.CreateDirectory(outputFolder);

        // Rows arrive as raw cell arrays. Header detection and filtering happen below.
        var rows = await TabularDataReader.ReadRowsAsync(dataPath, ct);
        string[]? headers = null;
        var dataRows = new List<string[]>();
        // The first row that is neither blank nor a comment becomes the header, trimmed cell by
        // cell. Later rows are kept untrimmed as data, and comment or blank rows after the header
        // are dropped too.
        foreach (var row in rows)
        {
            if (IsCommentRow(row) || IsBlankRow(row))
                continue;

            if (headers is null)
                headers = row.Select(h => h.Trim()).ToArray();
            else
                dataRows.Add(row);
        }

        // If there is no header or only a header, the method returns an empty result with a
        // warning and sends no progress reports.
        if (headers is null || dataRows.Count == 0)
        {
            _messages.AddWarning("Data file is empty or has no data rows.");
            return result;
        }

        // Blank header cells are left out, so a token like "{ }" never counts as a known column.
        // Matching is case-insensitive, in line with SubstituteRowTokens.
        var knownHeaders = new HashSet<string>(
            headers.Where(h => !string.IsNullOrWhiteSpace(h)), StringComparer.OrdinalIgnoreCase);

        // Warn once per unknown token; it is inserted literally.
        var warnedTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every replace text is scanned before merging. For example, "Dear {Name}, ref {Ref}" with
        // only a Name column warns once for Ref, however many pairs or rows use it.
        foreach (var pair in pairs)
        {
            foreach (Match m in TokenRegex().Matches(pair.ReplaceText))
            {
                // The token text is trimmed, so "{ Name }" is checked as "Name", the same way
                // substitution reads it.
                var name = m.Groups[1].Value.Trim();
                // "{row}" is the built-in row-number token and never needs a column.
                if (name.Equals("row", StringComparison.OrdinalIgnoreCase)) continue;
                if (!knownHeaders.Contains(name) && warnedTokens.Add(name))
                    _messages.AddWarning($"Replace token \"{{{name}}}\" doesn't match any data column — it will be inserted literally.");
            }
        }

        // Token-based naming overrides the single-column mode. Unknown
        // tokens warn once and resolve to empty.
        List<OutputNaming.NameSegment>? namePlan = null;
        // A filename pattern, when given, replaces the single-column naming entirely. The column
        // lookup below is still computed and can still warn.
        if (!string.IsNullOrWhiteSpace(fileNamePattern))
        {
            namePlan = OutputNaming.BuildNamePlan(
                fileNamePattern, headers, out var unknown);
            foreach (var name in unknown)
                _messages.AddWarning(
                    $"Filename pattern token \"{{{name}}}\" doesn't match any column — it will be left blank.");
        }

        // The column name is compared case-insensitively against the trimmed headers. -1 means row
        // numbering.
        var fileNameColumnIndex = string.IsNullOrWhiteSpace(fileNameColumn)
            ? -1
            : Array.FindIndex(headers, h => h.Equals(fileNameColumn, StringComparison.OrdinalIgnoreCase));
        // This warns only when a column was asked for but not found. A blank setting falls back to
        // numbering silently.
        if (!string.IsNullOrWhiteSpace(fileNameColumn) && fileNameColumnIndex < 0)
            _messages.AddWarning($"Filename column \"{fileNameColumn}\" was not found in the data file — falling back to row numbering.");

        // The template name is the prefix for the default names, for example "Invoice" giving
        // "Invoice_1", "Invoice_2".
        var templateName = Path.GetFileNameWithoutExtension(templateFile.Name);

        // Names are decided up front (data rows are known) so the parallel
        // merges below never compete for one output path. Collisions get a
        // numeric suffix even when they come from the data column.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All paths are fixed before the parallel loop, so each worker writes a distinct file.
        var outputPaths = new string[dataRows.Count];
        // i is 1-based here so the default names and the {row} number line up.
        for (var i = 1; i <= dataRows.Count; i++)
        {
            var cols = dataRows[i - 1];
            // Default name, for example template "Invoice" and row 3 give "Invoice_3". The
            // branches below replace it only when they produce something usable.
            var baseName = $"{templateName}_{i}";

            // The rendered pattern is used only when BuildNameFromPlan reports it drew on row
            // data. Otherwise the numbered default stays.
            if (namePlan is not null)
            {
                var (rendered, userData) = OutputNaming.BuildNameFromPlan(namePlan, cols, i);
                if (userData)
                    baseName = OutputNaming.SanitizeFileName(rendered);
            }
            else if (fileNameColumnIndex >= 0 && fileNameColumnIndex < cols.Length)
            {
                var candidate = cols[fileNameColumnIndex].Trim();
                if (!string.IsNullOrEmpty(candidate))
                    baseName = OutputNaming.SanitizeFileName(candidate);
            }

            // Duplicates get _2, _3 and so on. Three rows named "Acme" give Acme, Acme_2 and
            // Acme_3. The set ignores case, so "acme" also collides with "Acme".
            var name = baseName;
            var dup = 2;
            while (!usedNames.Add(name))
                name = $"{baseName}_{dup++}";

            // ".pdf" is appended to the chosen name, whatever the template's own extension.
            outputPaths[i - 1] = Path.Combine(outputFolder, name + ".pdf");
        }

        // The same worker-count rule as file batches, applied to the number of data rows.
        var parallel = MaxParallelFiles(dataRows.Count);
        if (dataRows.Count > 1 && parallel > 1)
            _messages.AddInfo($"Generating {dataRows.Count} documents in parallel ({parallel} workers)");
        progress.Report(new FindReplaceProgress
        {
            CurrentFileIndex = 0,
            TotalFiles = dataRows.Count,
            StatusMessage = $"Generating {dataRows.Count} document(s)..."
        });

        // One slot per data row, written only by that row's worker.
        var fileResults = new FileReplaceResult?[dataRows.Count];
        var completed = 0;
        await Parallel.ForEachAsync(Enumerable.Range(0, dataRows.Count),
            new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = ct },
            async (i, token) =>
            {
                // i is 0-based here, so the row number passed to SubstituteRowTokens is i + 1,
                // matching the naming loop.
                var cols = dataRows[i];
                var outputName = Path.GetFileName(outputPaths[i]);

                // Each row gets its own copy of every pair with tokens substituted into
                // ReplaceText only. FindText and all options are copied unchanged, so the shared
                // pairs list is never mutated by concurrent rows.
                var rowPairs = pairs.Select(p => new FindReplacePair
                {
                    Id = p.Id,
                    FindText = p.FindText,
                    ReplaceText = SubstituteRowTokens(p.ReplaceText, headers, cols, i + 1),
                    IsRegex = p.IsRegex,
                    IsReplaceRegex = p.IsReplaceRegex,
                    IsCaseSensitive = p.IsCaseSensitive,
                    IsWholeWord = p.IsWholeWord,
                    TextFitting = p.TextFitting,
                    PageRange = p.PageRange,
                    HighlightColor = p.HighlightColor,
                    FontColor = p.FontColor,
                    IsBold = p.IsBold,
                    IsUnderline = p.IsUnderline,
                    IsStrikethrough = p.IsStrikethrough,
                    IncrementalSave = p.IncrementalSave,
                    SkipIfNoMatch = p.SkipIfNoMatch,
                    UpdateLinks = p.UpdateLinks
                }).ToList();

                // Every row reads the same template file. No shared OCR provider and no forceOcr
                // are passed, but ProcessFileAsync can still create its own provider when the
                // template has outlined pages.
                var fileResult = await ProcessFileAsync(templateFile.FullPath, outputPaths[i],
                    rowPairs, applyWatermark, watermarkText, token);
                // The output file name doubles as the row's display name in results.
                fileResult.FileName = outputName;
                fileResults[i] = fileResult;

                var done = Interlocked.Increment(ref completed);
                progress.Report(new FindReplaceProgress
                {
                    CurrentFileIndex = done,
                    TotalFiles = dataRows.Count,
                    CurrentFileName = outputName,
                    StatusMessage = $"Generated {outputName} ({done}/{dataRows.Count})"
                });
            });

        // Same classification as ExecuteAsync: Skipped first, then success or failure.
        foreach (var fr in fileResults)
        {
            if (fr is null) continue;
            result.FileResults.Add(fr);
            if (fr.Skipped)
                result.FilesSkipped++;
            else if (fr.Success)
                result.FilesProcessed++;
            else
                result.FilesFailed++;

            result.TotalReplacements += fr.Replacements;
            result.TotalPagesModified += fr.PagesModified;
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // The final report marks every row as done.
        progress.Report(new FindReplaceProgress { CurrentFileIndex = dataRows.Count, TotalFiles = dataRows.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Matches a brace pair with no braces inside, capturing the inner text. "{Name}" captures
    /// "Name", and in "{a{b}" only "{b}" matches.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Substitute <c>{Column}</c> tokens (case-insensitive, trimmed header
    /// match) with the row's values.
    /// <c>{row}</c> inserts the 1-based row number. Unknown tokens are left
    /// as-is (warned about once per batch run).
    /// </summary>
    private static string SubstituteRowTokens(string template, string[] headers, string[] cols, int rowNumber)
    {
        // This fast path returns the template untouched (null included) when no brace can start a
        // token.
        if (string.IsNullOrEmpty(template) || !template.Contains('{'))
            return template;

        return TokenRegex().Replace(template, m =>
        {
            // Token names are trimmed the same way as in the pre-merge warning scan.
            var token = m.Groups[1].Value.Trim();
            // The row number uses the current culture's ToString. Example: the third data row
            // gives "3".
            if (token.Equals("row", StringComparison.OrdinalIgnoreCase))
                return rowNumber.ToString();
            // Returns the first header that matches, ignoring case, so a later duplicate header is
            // never used.
            var index = Array.FindIndex(headers,
                h => h.Equals(token, StringComparison.OrdinalIgnoreCase));
            // An unknown token, or a column past the end of a short row, leaves the original
            // "{Token}" text in place. With headers [Name, City] and row ["Ann"], "{City}" stays
            // literal. The cell value is trimmed before insertion.
            return index < 0 || index >= cols.Length ? m.Value : cols[index].Trim();
        });
    }

    /// <summary>
    /// Read-only match counting per file and pair, run in parallel. No output or temporary PDFs are
    /// written. The outlined-text OCR preview runs with a shared provider when includeOutlinedText
    /// is on; otherwise PreviewFileAsync may create a per-file provider when pages carry outlined
    /// text.
    /// </summary>
    public async Task<PreviewResult> PreviewAsync(
        List<PdfFileItem> files,
        IReadOnlyList<FindReplacePair> pairs,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        bool includeOutlinedText = false)
    {
        var result = new PreviewResult();

        var parallel = MaxParallelFiles(files.Count);
        // Filled by index so preview rows keep the file-list order no matter which worker finishes
        // first.
        var previews = new FilePreview?[files.Count];
        var completed = 0;
        TesseractOcrProvider? outlinedProvider = null;
        // The provider is created only when the caller asked for outlined text and some literal
        // pair exists. It is disposed in the finally below.
        if (includeOutlinedText && HasOutlinedTextWork(pairs))
            outlinedProvider = new TesseractOcrProvider();

        try
        {
            // Scan every file in parallel, but collect results in file order
            // so the preview rows match the file list.
            await Parallel.ForEachAsync(Enumerable.Range(0, files.Count),
                new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = ct },
                async (i, token) =>
                {
                    var file = files[i];
                    // PreviewFileAsync catches its own non-cancellation errors, so each slot
                    // normally ends up with a preview, possibly showing zero matches.
                    previews[i] = await PreviewFileAsync(file.FullPath, file.Name, pairs, token, outlinedProvider);

                    var done = Interlocked.Increment(ref completed);
                    progress.Report(new FindReplaceProgress
                    {
                        CurrentFileIndex = done,
                        TotalFiles = files.Count,
                        CurrentFileName = file.Name,
                        StatusMessage = $"Scanned {file.Name} ({done}/{files.Count})"
                    });
                });
        }
        finally
        {
            outlinedProvider?.Dispose();
        }

        // File totals are summed in file order. Null slots are skipped.
        foreach (var preview in previews)
        {
            if (preview is null) continue;
            result.FileResults.Add(preview);
            result.TotalMatches += preview.TotalMatches;
        }

        // Unlike ExecuteAsync, there is no starting report. This final report is the one that sets
        // the bar to complete.
        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Baseline outlined-text options. The group overload replaces Pages, CaseSensitive, WholeWord
    /// and Fit, while Mode, MinConfidence, MatchFont, RenderScale and Wrap stay as set here.
    /// </summary>
    private static PdfVectorTextReplaceOptions BuildOutlinedTextOptions() => new()
    {
        Mode = VectorTextReplacementMode.Outlines,
        Fit = VectorTextFit.ShiftFollowingText,
        MinConfidence = 0.3,
        MatchFont = true,   // "Match document font style" default on
        RenderScale = 4,    // higher resolution reads smaller outlined text
        Wrap = VectorTextWrap.Auto
    };

    // Line breaks in replacement text: regex-mode replacements keep their
    // escapes untouched. For plain replacements a real newline or carriage
    // return, or a "\n" escape, becomes a space (one notice per run), and
    // an escaped "\\n" stays as the literal text "\n".

    internal static bool HasLineBreak(string? text)
    {
        // Null or empty text has no break to flatten.
        if (string.IsNullOrEmpty(text)) return false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A raw CR or LF anywhere counts as a break.
            if (c == '\n' || c == '\r') return true;
            // An escaped backslash before "n" is literal text, not a break.
            if (c == '\\')
            {
                // A two-backslash "\\n" spelling is skipped as a whole. In the characters a, \, \,
                // n, b the index jumps past the n, so no break is reported.
                if (i + 2 < text.Length && text[i + 1] == '\\' && text[i + 2] == 'n')
                { i += 2; continue; }
                // A single backslash followed by n is the "\n" escape and counts as a break. A
                // lone trailing backslash is ordinary text.
                if (i + 1 < text.Length && text[i + 1] == 'n') return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Line-break flatten for plain (non-regex) replacements: CR, LF, CRLF
    /// and the "\n" escape each become one space; the escaped "\\n"
    /// spelling becomes the literal text "\n". Regex-mode fields are never
    /// passed through here.
    /// </summary>
    internal static string FlattenLineBreaks(string? text)
    {
        // Text without a break is returned as is, with null mapped to empty, so no builder is
        // allocated.
        if (!HasLineBreak(text)) return text ?? string.Empty;
        // The output is never longer than the input because each replaced sequence shrinks or
        // stays the same length.
        var sb = new StringBuilder(text!.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A CR followed by LF collapses into one space, so "a\r\nb" becomes "a b" rather than
            // "a  b".
            if (c == '\r')
            {
                sb.Append(' ');
                // Consumes the LF of a CRLF pair. The loop's own increment then moves past it.
                i += i + 1 < text.Length && text[i + 1] == '\n' ? 1 : 0;
            }
            else if (c == '\n')
            {
                // A bare LF becomes one space.
                sb.Append(' ');
            }
            else if (c == '\\' && i + 2 < text.Length && text[i + 1] == '\\' && text[i + 2] == 'n')
            {
                // The two-backslash spelling is emitted as the two literal characters backslash
                // and n, and the index skips the consumed three.
                sb.Append("\\n");
                i += 2;
            }
            else if (c == '\\' && i + 1 < text.Length && text[i + 1] == 'n')
            {
                // The "\n" escape (backslash, n) becomes one space.
                sb.Append(' ');
                i += 1;
            }
            else
            {
                sb.Append(c);
            }
        }
        // Example: "Line1\nLine2" written with the escape yields "Line1 Line2".
        return sb.ToString();
    }

    /// <summary>
    /// True when any non-regex pair's replacement text carries a line
    /// break that will flatten — drives the once-per-run notice.
    /// </summary>
    internal static bool AnyLineBreakToFlatten(IEnumerable<FindReplacePair> pairs) =>
        pairs.Any(p => p is not null && !p.IsRegex && !p.IsReplaceRegex && HasLineBreak(p.ReplaceText));

    /// <summary>
    /// Outlined-text options for one group: page scope, case, whole-word
    /// and fitting come from the group's pairs.
    /// </summary>
    private static PdfVectorTextReplaceOptions BuildOutlinedTextOptions(OutlinedTextGroup group)
    {
        // Starts from the baseline, then overlays the group-wide settings.
        var options = BuildOutlinedTextOptions();
        // Null when the group's pairs had no usable page range. Those pairs share the "*" scope in
        // the group key.
        options.Pages = group.Pages;
        options.CaseSensitive = group.CaseSensitive;
        options.WholeWord = group.WholeWord;
        // The fit comes from MapOutlinedFitting via the group, replacing the baseline fit.
        options.Fit = group.Fit;
        return options;
    }

    /// <summary>
    /// One outlined-text pass per distinct find-option shape —
    /// page scope, case-sensitivity, whole-word and fitting are
    /// pass-wide, so pairs that share a shape share a pass.
    /// </summary>
    private sealed record OutlinedTextGroup(
        string Key,
        int[]? Pages,
        bool CaseSensitive,
        bool WholeWord,
        VectorTextFit Fit,
        List<(string Find, string Replace)> Pairs);

    /// <summary>
    /// A vector-graphic replacement planned for one file: the replacement
    /// image bytes, the graphic's signature and the scale mode.
    /// </summary>
    public readonly record struct VectorReplacementPlanItem(byte[] Bytes, string Signature, ImageScaleMode ScaleMode);

    /// <summary>
    /// Pairs that find and replace literally (no regex) are the outlined
    /// pass's scope.
    /// </summary>
    private static bool HasOutlinedTextWork(IReadOnlyList<FindReplacePair> pairs) =>
        OutlinedTextGroups(pairs).Count > 0;

    /// <summary>
    /// The file needs the image-redaction pipeline when a page is a
    /// scanned full-page image or carries an OCR text layer, or when
    /// Force OCR is on and some page carries a sizable image.
    /// </summary>
    private static bool NeedsImagePath(IReadOnlyList<PageContentInfo> pages, bool forceOcr)
    {
        // Any scanned or already-OCR'd page forces the image path whether or not forceOcr is on.
        if (pages.Any(p => p.Kind is PageContentKind.Scanned or PageContentKind.AlreadyOcrd))
            return true;
        // With forceOcr, any page other than an outlined-text page whose image coverage is above
        // 0.4 qualifies. A page at 0.5 qualifies; one at exactly 0.4 does not.
        return forceOcr && pages.Any(p =>
            p.Kind != PageContentKind.Outlined && p.ImageCoverageRatio > 0.4);
    }

    /// <summary>
    /// Creates an OCR provider for a file whose pages carry text drawn as
    /// vector shapes, when no provider was supplied and some pair
    /// qualifies for the outlined-text pass; otherwise null.
    /// </summary>
    private TesseractOcrProvider? AutoOutlinedProvider(
        IReadOnlyList<PageContentInfo> inspection,
        IReadOnlyList<FindReplacePair> pairs,
        string fileName,
        IOcrProvider? existing)
    {
        // When a provider was supplied, null is returned so the caller never disposes the shared,
        // caller-owned provider.
        if (existing is not null) return null;
        // Counts outlined pages only for the notice and the zero check.
        var outlinedPages = inspection.Count(p => p.Kind == PageContentKind.Outlined);
        // There is nothing for OCR to do without outlined pages, or without a literal pair to
        // group.
        if (outlinedPages == 0 || !HasOutlinedTextWork(pairs)) return null;
        _messages.AddInfo($"{fileName}: text drawn as vector shapes on {outlinedPages} page(s) — reading it with OCR");
        // The caller owns the new provider and must dispose it, as ProcessFileAsync and
        // PreviewFileAsync do.
        return new TesseractOcrProvider();
    }

    /// <summary>
    /// Whether any pair qualifies for the outlined-text pass at all.
    /// </summary>
    internal static bool HasOutlinedTextWorkFor(IReadOnlyList<FindReplacePair> pairs) => HasOutlinedTextWork(pairs);

    /// <summary>
    /// Per-file replacement pipeline. It runs optional scanned-page redaction, then the text pairs,
    /// a rerouted redaction when matches hit only an invisible OCR layer, and the outlined-text
    /// groups, then delivers the result by optimizer rewrite, copy, or skip. Ordinary failures are
    /// returned as an unsuccessful result; only cancellation escapes.
    /// </summary>
    private async Task<FileReplaceResult> ProcessFileAsync(
        string inputPath,
        string outputPath,
        IReadOnlyList<FindReplacePair> pairs,
        bool applyWatermark,
        string watermarkText,
        CancellationToken ct,
        IOcrProvider? outlinedTextProvider = null,
        IProgress<FindReplaceProgress>? outlinedProgress = null,
        bool forceOcr = false)
    {
        // The paths are recorded first so even a failed result shows which file and target were
        // involved.
        var fileResult = new FileReplaceResult { InputPath = inputPath, OutputPath = outputPath };
        var fileName = Path.GetFileName(inputPath);

        // Intermediate PDFs get deleted at the end; the final output lands
        // at outputPath (possibly with a watermark).
        var temps = new List<string>();
        // Holds a provider created here for this file only, so the finally can dispose it without
        // touching a provider passed in by the caller.
        TesseractOcrProvider? autoOutlined = null;

        // Every exit path, including the early Skipped return, runs the finally that disposes the
        // auto provider and deletes the temporary files.
        try
        {
            // Creates nested output folders (from preserve-subfolders or the merge folder) before
            // any write.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                Directory.CreateDirectory(outputDir);

            // Without any find text, inspection, redaction, OCR and all text passes do nothing.
            // The file is then either skipped or copied unchanged below.
            var anyFind = pairs.Any(p => !string.IsNullOrEmpty(p.FindText));

            // A scanned page has no extractable text, so files with a
            // scanned or OCR'd page go through the image-redaction pipeline
            // first (matched text is burned out of the page images, with the
            // replacement drawn in its place), then the normal text pipeline
            // runs over the redacted result.
            string currentInput = inputPath;
            // Ensures redaction runs at most once: either up front or through the invisible-layer
            // reroute.
            var ranImagePath = false;
            int redactedOccurrences = 0;
            if (anyFind)
            {
                // Page analysis runs on the thread pool because it parses the whole document.
                var inspection = await Task.Run(() => PdfInspector.AnalyzePages(inputPath), ct);
                var needsImagePath = NeedsImagePath(inspection, forceOcr);
                autoOutlined = AutoOutlinedProvider(inspection, pairs, fileName, outlinedTextProvider);
                // From here on, the auto provider is the one that drives the outlined pass for
                // this file.
                if (autoOutlined is not null) outlinedTextProvider = autoOutlined;
                if (needsImagePath)
                {
                    // Without forceOcr, reaching this point implies scanned or OCR'd pages, so the
                    // first message is used. With forceOcr and no such page, the routing came from
                    // large page images alone.
                    _messages.AddInfo(!forceOcr || inspection.Any(p => p.Kind is PageContentKind.Scanned or PageContentKind.AlreadyOcrd)
                        ? $"{fileName}: scanned or OCR'd page image detected — burning matched text out of the page image (redaction)"
                        : $"{fileName}: Force OCR — reading the page images for matched text (redaction)");
                    (currentInput, redactedOccurrences) = await RedactScannedPages(inputPath);
                    ranImagePath = true;
                    // Redacted occurrences count as replacements alongside the text-pass counts
                    // added inside ApplyTextPairs.
                    fileResult.Replacements += redactedOccurrences;
                }
            }

            // Reads the redacted temp when redaction ran, otherwise the original input.
            var (next, anyTextReplacements, invisible) = await ApplyTextPairs(currentInput);
            currentInput = next;

            // When the text pass replaced something in an invisible OCR
            // text layer, the visible page image still shows the original,
            // so the file is re-run through the image path.
            if (anyFind && !ranImagePath && invisible)
            {
                // Redaction must work from the original file, so the first text pass's output is
                // discarded. Its temp files remain listed and are deleted in the finally.
                _messages.AddWarning($"{fileName}: replacements landed in an invisible OCR text layer — the visible page image still shows the original text. Re-routing through the image redaction pipeline.");
                // Counts from the discarded text pass are reset so they are not counted twice
                // after the rerun.
                fileResult.Replacements = 0;
                fileResult.PagesModified = 0;
                (currentInput, redactedOccurrences) = await RedactScannedPages(inputPath);
                ranImagePath = true;
                // The rerun's text pass adds its own counts again through ApplyTextPairs.
                fileResult.Replacements += redactedOccurrences;
                (currentInput, anyTextReplacements, _) = await ApplyTextPairs(currentInput);
            }

            // Stays zero when no provider exists or nothing matched in the outlined pass.
            var outlinedReplacements = 0;
            // A provider exists only when a shared one was passed in or AutoOutlinedProvider
            // created one for this file.
            if (anyFind && outlinedTextProvider is not null)
            {
                int outlinedPagesModified;
                (currentInput, outlinedReplacements, outlinedPagesModified) = await ApplyOutlinedGroups(currentInput);
                // Outlined replacements are added into the total and also kept separately for the
                // result breakdown.
                fileResult.Replacements += outlinedReplacements;
                fileResult.OutlinedReplacements = outlinedReplacements;
                fileResult.PagesModified += outlinedPagesModified;
            }

            // Any of the three stages producing a change means currentInput now points at a temp
            // file, not at the source.
            var hadReplacements = anyTextReplacements || redactedOccurrences > 0 || outlinedReplacements > 0;

            // When nothing matched and every pair opts to skip on no match,
            // leave the file untouched: no copy to the output folder.
            if (!hadReplacements && pairs.All(p => p.SkipIfNoMatch))
            {
                // A skipped file still reports success. Note that pairs.All is true for an empty
                // pairs list, so with no pairs every file is skipped.
                fileResult.Skipped = true;
                fileResult.Success = true;
                return fileResult;
            }

            // Only this branch writes a modified document. The else-if below only duplicates the
            // untouched input.
            if (hadReplacements)
            {
                // The watermark is stamped onto the temporary result before delivery, so the
                // source file is never modified here.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkInPlaceAsync(currentInput, watermarkText);

                // The optimizer writes straight to outputPath. The plain copy is the fallback when
                // it fails.
                if (_backupService.RemovePriorRevisions)
                {
                    // The optimize pass rewrites the file so earlier
                    // revisions don't ride along. If it fails, fall back to
                    // the plain copy and say so.
                    try
                    {
                        // Rewrites the document into a fresh file rather than copying the chained
                        // temp, with duplicate objects removed.
                        PdfOptimizer.Optimize(currentInput, outputPath, new PdfOptimizeOptions { RemoveDuplicateObjects = true });
                    }
                    catch (Exception ex)
                    {
                        // Overwrites any partial optimizer output with the unoptimized result,
                        // then warns that earlier revisions may remain.
                        File.Copy(currentInput, outputPath, overwrite: true);
                        _messages.AddWarning(
                            $"{fileName}: could not finalize a clean rewrite " +
                            $"({ExceptionFormatting.FormatShort(ex)}). The output may retain recoverable " +
                            "original content — verify before sending.");
                    }
                }
                else
                {
                    // Without the rewrite option, the last temp in the chain is copied as the
                    // final output.
                    File.Copy(currentInput, outputPath, overwrite: true);
                }
            }
            else if (inputPath != outputPath)
            {
                // With no replacements and a distinct target, the untouched input is copied. The
                // watermark is then applied to the copy. In overwrite mode (same path) nothing is
                // written and no watermark is added.
                File.Copy(inputPath, outputPath, overwrite: true);
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkInPlaceAsync(outputPath, watermarkText);
            }

            // Reached only when every stage above completed without throwing.
            fileResult.Success = true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so Parallel.ForEachAsync stops the batch instead of logging cancellation as
            // a file error.
            throw;
        }
        catch (Exception ex)
        {
            // The short error goes on the result and the full formatted error goes to the message
            // log.
            fileResult.Success = false;
            fileResult.Error = ExceptionFormatting.FormatShort(ex);
            _messages.AddError(ExceptionFormatting.FormatFileError(fileName, ex));
        }
        finally
        {
            // Disposes only the provider created for this file. A caller-supplied provider is left
            // alone.
            autoOutlined?.Dispose();
            // Deletes every intermediate PDF registered by the local passes, including the one
            // just copied to the output.
            foreach (var temp in temps)
            {
                if (!File.Exists(temp)) continue;
                try { File.Delete(temp); } catch { /* cleanup is best-effort */ }
            }
        }

        // Reached after success, a recorded failure, or the cleanup of the early skip path.
        return fileResult;

        // Redact recognized text out of the page images so a replacement
        // drawn on a scanned page actually shows. Returns the redacted PDF
        // (a temp) plus the occurrence count.
        async Task<(string Path, int Occurrences)> RedactScannedPages(string source)
        {
            // A dedicated OCR provider is used for redaction, separate from the outlined-text
            // provider, and is disposed when the method returns.
            using var provider = new TesseractOcrProvider();
            var redactor = new WindowsImageRedactor();
            var current = source;
            var unsafePages = false;
            var occurrences = 0;

            // One redaction pass per pair, each with its own progress caption.
            var activePairs = pairs.Where(q => !string.IsNullOrEmpty(q.FindText)).ToList();
            // One redaction pass per pair with find text, in pair order, each burning out one
            // term.
            for (var passIndex = 0; passIndex < activePairs.Count; passIndex++)
            {
                var pair = activePairs[passIndex];
                ct.ThrowIfCancellationRequested();
                // A new GUID-named temp per pass, registered for cleanup at the end of the file.
                var redOut = Path.Combine(Path.GetTempPath(), $"pbe_redact_{Guid.NewGuid():N}.pdf");
                temps.Add(redOut);
                // The progress maps this pass's pages onto one bar spanning all passes. It is null
                // when no relay was supplied.
                var pageProgress = OcrPageReporter(outlinedProgress, fileName, "reading scanned page", passIndex, activePairs.Count);
                // VisibleReplacement is null for an empty replace text, so those matches are only
                // blanked.
                var pass = await PdfRedaction.RedactScannedAsync(current, redOut,
                    new RedactionOptions
                    {
                        Terms = [pair.FindText],
                        CaseSensitive = pair.IsCaseSensitive,
                        // The pair's replace text is drawn in place of the
                        // redacted text; null/empty keeps the plain fill.
                        VisibleReplacement = string.IsNullOrEmpty(pair.ReplaceText) ? null : pair.ReplaceText
                    },
                    pageProgress, provider, redactor, ct);
                occurrences += pass.OccurrencesRedacted;
                // Any pass that skipped pages triggers the review warning once, after all passes.
                if (pass.PagesSkipped > 0) unsafePages = true;
                // Each pass reads the previous pass's output, even when that pass redacted
                // nothing.
                current = redOut;
            }

            // The count is logged even when it is zero, so a redaction that found nothing is
            // visible.
            _messages.AddInfo($"{fileName}: redacted {occurrences} occurrence(s) from the page image");
            if (unsafePages)
                _messages.AddWarning(fileName + ": some image pages could not be safely redacted (not a single full-page image). Review before sending.");
            return (current, occurrences);
        }

        // Runs each pair that has find text, in list order. The chain advances only when a pair
        // replaced something, so a pair with no match leaves its temp unused and the next pair
        // reads the same input. Returns the last productive path (startInput if none), whether
        // anything changed, and whether any pair touched an invisible OCR layer.
        async Task<(string Path, bool Any, bool Invisible)> ApplyTextPairs(string startInput)
        {
            var current = startInput;
            var any = false;
            var invisible = false;
            for (var i = 0; i < pairs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var pair = pairs[i];
                // Pairs with empty find text are skipped; they also contribute nothing to
                // redaction or outlined groups.
                if (string.IsNullOrEmpty(pair.FindText)) continue;

                // Each pair gets its own output temp, registered for deletion even if the engine
                // never writes to it.
                var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_{Guid.NewGuid():N}.pdf");
                temps.Add(tempOutput);
                // Diagnostic only, and it logs the pair's find text, so it is gated by the
                // environment-variable switch.
                if (DebugLogTextFitting)
                    _messages.AddInfo($"{fileName}: pair #{i + 1} \"{pair.FindText}\" → app {pair.TextFitting} → library {MapTextFitting(pair.TextFitting)}");
                var result = await ExecutePairAsync(current, tempOutput, pair, ct);

                // Engine warnings go both to the file result and to the shared message log,
                // prefixed with the file name.
                if (result.Warnings is { Count: > 0 })
                {
                    foreach (var w in result.Warnings)
                    {
                        fileResult.Warnings.Add(w);
                        _messages.AddWarning($"{fileName}: {w}");
                    }
                }

                if (result.LinkTargetsUpdated > 0)
                    _messages.AddInfo($"{fileName}: updated {result.LinkTargetsUpdated} hyperlink target(s)");
                // The invisible flag is set even when the pair found nothing else, and it drives
                // the reroute in the caller.
                if (result.InvisibleTextLayerPages is { Count: >0 })
                    invisible = true;

                // Counts accumulate straight into the captured fileResult, which is why the caller
                // resets them before a rerun.
                if (result.TotalReplacements > 0)
                {
                    any = true;
                    fileResult.Replacements += result.TotalReplacements;
                    fileResult.PagesModified += result.PagesModified;
                    current = tempOutput;
                }
            }
            return (current, any, invisible);
        }

        // Outlined text — text drawn as vector shapes is invisible to the
        // text pass above. OCR locates the drawn occurrences and the
        // replacement glyphs are drawn over them. Per-group failures log
        // and continue; the rest of the replacement stands.
        async Task<(string Path, int Replacements, int PagesModified)> ApplyOutlinedGroups(string startInput)
        {
            // Starts from the text pass's output.
            var current = startInput;
            var total = 0;
            // A set, so a page touched by several groups or occurrences counts once toward
            // PagesModified.
            var outlinedPages = new HashSet<int>();

            // One vector pass per distinct find-option shape; pairs with an
            // identical shape share one pass.
            var outlinedGroups = OutlinedTextGroups(pairs);
            // Groups come in the order of their first pair, so passes run predictably.
            for (var groupIndex = 0; groupIndex < outlinedGroups.Count; groupIndex++)
            {
                var group = outlinedGroups[groupIndex];
                // Copied into a loop-local variable so the progress lambda keeps this pass's
                // index.
                var passIndex = groupIndex;
                var groupPairs = group.Pairs;
                ct.ThrowIfCancellationRequested();
                // A temp per group, registered for cleanup whether or not the pass succeeds.
                var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_outlined_{Guid.NewGuid():N}.pdf");
                temps.Add(tempOutput);
                // Each group has its own try, so one failing group leaves earlier and later
                // groups' results in place.
                try
                {
                    // The caller enters this function only with a non-null provider, hence the
                    // null-forgiving operator.
                    var recognizer = new OcrProviderTextRecognizer(outlinedTextProvider!);
                    var options = BuildOutlinedTextOptions(group);
                    if (DebugLogTextFitting)
                        _messages.AddInfo($"{fileName}: outlined pass: fit={options.Fit} " +
                            $"wrap={options.Wrap} pairs={groupPairs.Count}");
                    // Example: 2 groups over a 10-page file, with the second group on page 3,
                    // reports page 13 of 20.
                    if (outlinedProgress is not null)
                        options.Progress = new Progress<PdfVectorTextProgress>(p => outlinedProgress.Report(new FindReplaceProgress
                        {
                            CurrentFileName = fileName,
                            // One page cadence across every pass, so the bar
                            // never snaps back when a second shape starts.
                            PageNumber = passIndex * p.PageCount + p.PageNumber,
                            PageCount = outlinedGroups.Count * p.PageCount,
                            StatusMessage = $"{fileName}: reading outlined text, page {p.PageNumber}/{p.PageCount}"
                                + (outlinedGroups.Count > 1 ? $" (pass {passIndex + 1} of {outlinedGroups.Count})" : string.Empty)
                        }));
                    // All of the group's find and replace pairs go to one OCR pass over the
                    // current file.
                    var result = await PdfVectorText.ReplaceAsync(current, tempOutput, groupPairs, recognizer, options, ct);

                    foreach (var w in result.Warnings)
                    {
                        fileResult.Warnings.Add(w);
                        _messages.AddWarning($"{fileName}: {w}");
                    }

                    // One OutlinedReplacementDetail per occurrence, kept even
                    // when Replacements == 0.
                    foreach (var detail in result.Details)
                    {
                        // Pages are collected from every detail, including details from a pass
                        // that reports zero replacements.
                        outlinedPages.Add(detail.PageNumber);
                        fileResult.OutlinedDetails.Add(new OutlinedReplacementDetail
                        {
                            PageNumber = detail.PageNumber,
                            FindText = detail.Find,
                            ReplaceText = detail.Replace,
                            FontFamily = detail.FontFamily ?? string.Empty,
                            FontStyle = detail.FontStyle ?? string.Empty,
                            FontScore = detail.FontScore,
                            Shift = detail.Shift,
                            Fitted = detail.Fitted,
                            Lines = detail.Lines,
                            VerticalShift = detail.VerticalShift
                        });
                        // A multi-line draw is logged, with the shift of the
                        // content below where the replacement pushed it down.
                        if (detail.Lines > 1)
                        {
                            // Single-line draws are not logged. Multi-line draws are, with the
                            // downward shift when it is positive.
                            _messages.AddInfo(
                                $"{fileName}: page {detail.PageNumber} — \"{detail.Replace}\" drawn on {detail.Lines} lines" +
                                (detail.VerticalShift > 0
                                    ? $", content below moved {detail.VerticalShift:0.#} pt"
                                    : string.Empty));
                        }
                    }

                    // The chain advances only on a real replacement. Otherwise the next group
                    // reads the same input.
                    if (result.Replacements > 0)
                    {
                        _messages.AddInfo($"{fileName}: replaced {result.Replacements} occurrence(s) of text drawn as outlines");
                        current = tempOutput;
                        total += result.Replacements;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation still ends the whole file rather than being logged as a group
                    // failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // The group's failure becomes a warning. current is unchanged, so the next
                    // group reads the last good output.
                    var message = $"could not read text drawn as outlines ({ExceptionFormatting.FormatShort(ex)}). The rest of the replacement was applied.";
                    fileResult.Warnings.Add(message);
                    _messages.AddWarning($"{fileName}: {message}");
                }
            }
            // Returns the last good path, the replacement total and the count of distinct pages.
            return (current, total, outlinedPages.Count);
        }
    }

    /// <summary>
    /// Runs one Find &amp; Replace pair from <paramref name="inputPath"/> to
    /// <paramref name="outputPath"/>. Styled replacements (bold, underline,
    /// strikethrough, colors) go through the stream overload.
    /// </summary>
    private static async Task<PdfFindReplaceResult> ExecutePairAsync(string inputPath, string outputPath, FindReplacePair pair, CancellationToken ct)
    {
        // Either regex flag switches the engine into regex mode. A literal find is escaped below
        // to keep its meaning.
        var useRegex = pair.IsRegex || pair.IsReplaceRegex;
        // Page range and colors are left at their defaults unless parsing below yields a value.
        var options = new PdfFindReplaceOptions
        {
            UseRegex = useRegex,
            CaseSensitive = pair.IsCaseSensitive,
            WholeWordOnly = pair.IsWholeWord,
            UseIncrementalUpdate = pair.IncrementalSave,
            TextFitting = MapTextFitting(pair.TextFitting),
            UpdateLinkTargets = pair.UpdateLinks
        };

        // Null (blank or unparsable) leaves the option's default scope in place.
        var pages = ParsePageRange(pair.PageRange);
        if (pages is not null)
            options.PageRange = pages;

        // An invalid hex string parses to null and is ignored, not reported.
        var highlightColor = ParseColor(pair.HighlightColor);
        if (highlightColor is not null)
            options.ReplacementHighlightColor = highlightColor;

        var fontColor = ParseColor(pair.FontColor);
        if (fontColor is not null)
            options.ReplacementTextColor = fontColor;

        if (pair.IsBold)
            options.ReplacementBold = true;
        if (pair.IsUnderline)
            options.ReplacementUnderline = true;
        if (pair.IsStrikethrough)
            options.ReplacementStrikethrough = true;

        // Replace-as-regex with a literal find: the find text is escaped so
        // it still matches literally.
        var findText = pair.FindText;
        // Example: find "a.b" with only replace-as-regex becomes "a\.b", so the dot still matches
        // only a literal dot.
        if (!pair.IsRegex && pair.IsReplaceRegex)
            findText = Regex.Escape(findText);

        // Regex-mode replacements pass through untouched, keeping any escapes. Plain ones get line
        // breaks flattened.
        var replaceText = useRegex ? pair.ReplaceText : FlattenLineBreaks(pair.ReplaceText);

        // Any style flag or a non-empty color string sends the pair down the stream path, even
        // when the color string later fails to parse.
        var styled = pair.IsBold || pair.IsUnderline || pair.IsStrikethrough
            || !string.IsNullOrEmpty(pair.FontColor) || !string.IsNullOrEmpty(pair.HighlightColor);
        if (styled)
        {
            // The stream overload is synchronous, so it runs on the thread pool. The whole input
            // and output are held in memory, and the output is written only after Execute returns.
            return await Task.Run(() =>
            {
                using var input = new MemoryStream(File.ReadAllBytes(inputPath));
                using var output = new MemoryStream();
                var result = PdfFindReplace.Execute(input, output, findText, replaceText, options);
                File.WriteAllBytes(outputPath, output.ToArray());
                return result;
            }, ct);
        }

        // Plain replacements use the engine's async file-to-file overload.
        return await PdfFindReplace.ExecuteAsync(inputPath, outputPath, findText, replaceText, options, ct);
    }

    /// <summary>
    /// Counts matches for one file without writing anything. Extracted text is searched per pair
    /// with CountMatches, and outlined-text hits from an OCR preview are merged in under a key
    /// rebuilt from the pair's options. Ordinary errors become a warning and a preview with
    /// whatever was counted.
    /// </summary>
    private async Task<FilePreview> PreviewFileAsync(string filePath, string fileName, IReadOnlyList<FindReplacePair> pairs, CancellationToken ct, IOcrProvider? outlinedTextProvider = null)
    {
        var preview = new FilePreview { FileName = fileName };
        try
        {
            // Preview never writes a temp output.
            // Off the UI thread: extraction is CPU-heavy on large docs.
            var textResult = await Task.Run(() => PdfTextExtractor.ExtractText(filePath), ct);
            // Used for every pair's count. An empty value means the document yielded no text
            // layer.
            var fullText = textResult.FullText;

            // Outlined-text matches — separately counted, shown per pair,
            // and merged into each pair's totals.
            TesseractOcrProvider? autoOutlined = null;
            // Inspects for outlined pages only when the caller supplied no provider and some
            // literal pair could use one.
            if (outlinedTextProvider is null && HasOutlinedTextWork(pairs))
            {
                var inspection = await Task.Run(() => PdfInspector.AnalyzePages(filePath), ct);
                autoOutlined = AutoOutlinedProvider(inspection, pairs, fileName, null);
            }
            // Disposes the auto provider, if one was created, when the method returns. A null is
            // allowed in a using declaration.
            using var _ = autoOutlined;
            // The caller's provider wins. Otherwise the auto one is used, and with neither,
            // PreviewOutlinedAsync returns an empty map.
            var outlinedHits = await PreviewOutlinedAsync(filePath, fileName, pairs, ct, outlinedTextProvider ?? autoOutlined);

            // Nothing to scan — without this warning the file would just
            // show "0 matches".
            if (string.IsNullOrEmpty(fullText) && outlinedHits.Count == 0)
            {
                // Returns a preview that has the file name and no pair rows.
                _messages.AddWarning($"No text extracted from {fileName} — file may be scanned/image-only");
                return preview;
            }

            // Pairs keep their list order in the preview rows.
            foreach (var pair in pairs)
            {
                if (string.IsNullOrEmpty(pair.FindText)) continue;
                // Extracted text is empty for scanned/drawn-glyph PDFs —
                // the outlined hits are where matches live there.
                var matchCount = string.IsNullOrEmpty(fullText) ? 0 : CountMatches(fullText, pair);
                // MatchCount starts as the text-layer count and is raised below when outlined hits
                // exist.
                var match = new PairMatchCount { FindText = pair.FindText, MatchCount = matchCount };
                // The key is rebuilt with the same helpers OutlinedTextGroups uses, so it matches
                // the keys PreviewOutlinedAsync stored. Regex pairs produce a key that is never
                // found because they form no group.
                var key = OutlinedPreviewKey(pair.FindText,
                    OutlinedGroupKey(ParsePageRange(pair.PageRange), pair.IsCaseSensitive, pair.IsWholeWord,
                        MapOutlinedFitting(pair.TextFitting)));
                if (outlinedHits.TryGetValue(key, out var pages))
                {
                    // One entry per outlined hit, so a page that matched twice counts twice.
                    match.OutlinedMatchCount = pages.Count;
                    match.OutlinedPages = pages;
                    matchCount += pages.Count;
                    match.MatchCount = matchCount;
                }
                preview.PairMatches.Add(match);
                preview.TotalMatches += matchCount;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation stops the preview batch instead of showing up as a file warning.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors leave the preview with whatever pair rows were already added.
            _messages.AddWarning($"{fileName}: {ExceptionFormatting.FormatShort(ex)}");
        }

        return preview;
    }

    /// <summary>
    /// Builds the group identity from the four pass-wide settings. Pairs with equal keys share one
    /// outlined pass.
    /// </summary>
    private static string OutlinedGroupKey(
        int[]? pages, bool caseSensitive, bool wholeWord, VectorTextFit fit)
    {
        // Example: pages [1, 2, 5], case-insensitive, whole word, ShiftFollowingText gives
        // "1,2,5|ci|ww|fit:ShiftFollowingText". No range gives the "*" scope.
        var scope = pages is null ? "*" : string.Join(",", pages);
        return $"{scope}|{(caseSensitive ? "cs" : "ci")}|{(wholeWord ? "ww" : "any")}|fit:{fit}";
    }

    /// <summary>
    /// Maps the app's fitting choice onto the outlined engine's. Adaptive and any value not listed
    /// fall back to ShiftFollowingText.
    /// </summary>
    private static VectorTextFit MapOutlinedFitting(TextFitting fitting) => fitting switch
    {
        TextFitting.FitToPage => VectorTextFit.ShrinkToFit,
        TextFitting.PreserveWidth => VectorTextFit.PreserveWidth,
        TextFitting.None => VectorTextFit.None,
        _ => VectorTextFit.ShiftFollowingText
    };

    /// <summary>
    /// Groups literal pairs by option shape, keeping groups in the order of their first pair and
    /// pairs in list order within each group.
    /// </summary>
    private static List<OutlinedTextGroup> OutlinedTextGroups(IReadOnlyList<FindReplacePair> pairs)
    {
        var groups = new List<OutlinedTextGroup>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var pair in pairs)
        {
            // Regex pairs and pairs without find text never reach the outlined pass.
            if (string.IsNullOrEmpty(pair.FindText) || pair.IsRegex || pair.IsReplaceRegex) continue;
            var pages = ParsePageRange(pair.PageRange);
            var fit = MapOutlinedFitting(pair.TextFitting);
            // Page range and fitting are normalized before keying, so "1,2" and "2, 1" parse to
            // the same pages and share a group.
            var key = OutlinedGroupKey(pages, pair.IsCaseSensitive, pair.IsWholeWord, fit);
            // The index dictionary maps a key to its position in groups, so new groups append and
            // keep first-seen order.
            if (!index.TryGetValue(key, out var gi))
            {
                gi = groups.Count;
                index[key] = gi;
                groups.Add(new OutlinedTextGroup(key, pages, pair.IsCaseSensitive, pair.IsWholeWord, fit, new List<(string, string)>()));
            }
            // A null replacement is sent as empty text.
            groups[gi].Pairs.Add((pair.FindText, pair.ReplaceText ?? string.Empty));
        }
        return groups;
    }

    /// <summary>
    /// Read-only counterpart of the outlined-text replace pass: finds text
    /// drawn as outlines and collects the pages per group and find text.
    /// Returns an empty map when no provider is supplied, no pair
    /// qualifies, the file is over the page limit, or matching fails.
    /// </summary>
    private async Task<Dictionary<string, List<int>>> PreviewOutlinedAsync(
        string filePath,
        string fileName,
        IReadOnlyList<FindReplacePair> pairs,
        CancellationToken ct,
        IOcrProvider? provider)
    {
        // Keys are group key plus find text, compared ordinally to match OutlinedPreviewKey
        // exactly.
        var found = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // With no provider, nothing can be read, so an empty map comes back and preview shows
        // text-layer counts only.
        if (provider is null) return found;

        var groups = OutlinedTextGroups(pairs);
        // No literal pair means no group to search for.
        if (groups.Count == 0) return found;

        // Errors inside this block become one warning and return whatever hits were collected.
        try
        {
            // Preview is advisory: its OCR pass is capped so a long file
            // never stalls a preview. Replace still processes every page;
            // the skip is logged, not silent.
            var pageCount = await Task.Run(() => PdfInspector.Inspect(filePath).PageCount, ct);
            // The limit is exclusive: a 50-page file is previewed and a 51-page file is skipped.
            if (pageCount > OutlinedPreviewPageLimit)
            {
                _messages.AddInfo($"{fileName}: {pageCount} pages — skipping the outlined-text preview " +
                    $"(over {OutlinedPreviewPageLimit}). Replace still processes every page.");
                return found;
            }

            // One recognizer over the provider serves all groups in this file.
            var recognizer = new OcrProviderTextRecognizer(provider);
            foreach (var group in groups)
            {
                ct.ThrowIfCancellationRequested();
                // Several pairs in a group can share a find text, and each distinct text is
                // searched only once.
                var searchTerms = group.Pairs.Select(p => p.Find).Distinct(StringComparer.Ordinal).ToList();
                // Defensive skip. Groups are built only from pairs with find text, so they are
                // never empty in practice.
                if (searchTerms.Count == 0) continue;
                var findOptions = BuildOutlinedTextOptions(group);
                // Uses the same options builder as the replace pass, so preview and replace search
                // with the same settings.
                var hits = await PdfVectorText.FindAsync(filePath, searchTerms, recognizer, findOptions, ct);
                foreach (var hit in hits)
                {
                    // A hit is credited to the find text it matched within this group.
                    var key = OutlinedPreviewKey(hit.MatchedFind, group.Key);
                    if (!found.TryGetValue(key, out var pages))
                    {
                        pages = new List<int>();
                        found[key] = pages;
                    }
                    // One page entry per hit. PreviewFileAsync uses the list length as the
                    // outlined match count.
                    pages.Add(hit.PageNumber);
                }
            }

            // Sorted so the page list reads in ascending order.
            foreach (var list in found.Values) list.Sort();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown for the caller's batch loop.
            throw;
        }
        catch (Exception ex)
        {
            // The warning names the file, and preview carries on with text-layer counts only.
            _messages.AddWarning($"{fileName}: could not preview text drawn as outlines " +
                $"({ExceptionFormatting.FormatShort(ex)})");
        }

        return found;
    }

    /// <summary>PreviewOutlinedAsync keys: group key + NUL + find text.</summary>
    private static string OutlinedPreviewKey(string find, string groupKey) => groupKey + "\0" + find;

    /// <summary>
    /// Counts matches of one pair in extracted text. It mirrors ExecutePairAsync's choice between
    /// regex and literal matching, so the preview count follows the same find rules.
    /// </summary>
    private static int CountMatches(string text, FindReplacePair pair)
    {
        // Either regex flag uses the regex path. With replace-as-regex alone, the find text is
        // escaped to keep it literal.
        if (pair.IsRegex || pair.IsReplaceRegex)
        {
            var options = RegexOptions.None;
            // Only the ignore-case flag is set. No culture or multiline options are added.
            if (!pair.IsCaseSensitive) options |= RegexOptions.IgnoreCase;

            // Only the Find side matters for the count: with Replace-as-regex
            // alone the find text is matched literally.
            var patternSource = pair.IsRegex ? pair.FindText : Regex.Escape(pair.FindText);
            // Whole word wraps the pattern in word boundaries. Example: find "cat" in "cat catalog
            // cat." matches twice.
            var pattern = pair.IsWholeWord ? @"\b" + patternSource + @"\b" : patternSource;
            try
            {
                // Matches are non-overlapping, as Regex.Matches returns them.
                return Regex.Matches(text, pattern, options).Count;
            }
            catch (RegexParseException)
            {
                // A pattern that fails to parse shows zero matches rather than an error in
                // preview.
                return 0;
            }
        }
        else
        {
            // Ordinal comparison, ignoring case when asked, with no culture-specific folding.
            var comparison = pair.IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var findText = pair.FindText;
            var count = 0;
            var index = 0;
            // Non-overlapping: after each hit the search resumes past it. "aaaa" with find "aa"
            // counts 2, not 3. Callers skip empty find text, which would never advance this loop.
            while ((index = text.IndexOf(findText, index, comparison)) >= 0)
            {
                if (pair.IsWholeWord)
                {
                    // A boundary here is any character that is not a letter or digit, so
                    // underscore counts as a boundary, unlike \b in the regex path.
                    var atStart = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
                    // The end of the text also counts as a boundary.
                    var atEnd = index + findText.Length >= text.Length || !char.IsLetterOrDigit(text[index + findText.Length]);
                    if (atStart && atEnd) count++;
                }
                else
                {
                    count++;
                }
                // Advances past the whole match even when the word check rejected it.
                index += findText.Length;
            }
            return count;
        }
    }

    /// <summary>
    /// Parses a page list such as "3, 1-2, 2, x, 5-4" into sorted, distinct, 1-based pages. That
    /// example yields [1, 2, 3]: "x" is ignored and "5-4" is dropped because its end is before its
    /// start.
    /// </summary>
    internal static int[]? ParsePageRange(string? pageRange)
    {
        // Blank input means no restriction, and callers leave their page option unset.
        if (string.IsNullOrWhiteSpace(pageRange)) return null;

        var pages = new List<int>();
        // Parts are trimmed and empty parts dropped, so "1,,2 ," parses as 1 and 2.
        foreach (var part in pageRange.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Contains('-'))
            {
                // Splits at the first dash only. "-3" and "2-" fail to parse and are ignored.
                var rangeParts = part.Split('-', 2);
                // Start must be at least 1 and end no smaller than start. A single-page range like
                // "4-4" is allowed.
                if (int.TryParse(rangeParts[0].Trim(), out var start) &&
                    int.TryParse(rangeParts[1].Trim(), out var end) &&
                    start > 0 && end >= start)
                {
                    for (var i = start; i <= end; i++)
                        pages.Add(i);
                }
            }
            else
            {
                // Zero, negative or non-numeric single pages are dropped.
                if (int.TryParse(part, out var page) && page > 0)
                    pages.Add(page);
            }
        }

        // Returns null rather than an empty array when nothing valid remains, so an all-invalid
        // range also means no restriction.
        return pages.Count > 0 ? pages.Distinct().OrderBy(p => p).ToArray() : null;
    }

    /// <summary>
    /// Parses "#RRGGBB" or "#AARRGGBB" into a color with 0–1 channels. Example: "#FF8000" gives
    /// r=255, g=128, b=0, which is (1.0, 0.502, 0.0). Null means no color.
    /// </summary>
    internal static PdfColor? ParseColor(string? colorHex)
    {
        if (string.IsNullOrWhiteSpace(colorHex)) return null;
        // TrimStart removes every leading '#', not just one.
        var hex = colorHex.TrimStart('#');
        // For 8 digits the first two are taken as alpha and dropped: "#80FF8000" becomes "FF8000".
        if (hex.Length == 8) hex = hex[2..]; // strip alpha
        // Other lengths, such as the 3-digit "#F80", are rejected.
        if (hex.Length != 6) return null;
        if (byte.TryParse(hex[..2], NumberStyles.HexNumber, null, out var r) &&
            byte.TryParse(hex[2..4], NumberStyles.HexNumber, null, out var g) &&
            byte.TryParse(hex[4..6], NumberStyles.HexNumber, null, out var b))
        {
            // Dividing by 255.0 scales each byte into the 0–1 range.
            return new PdfColor(r / 255.0, g / 255.0, b / 255.0);
        }
        return null;
    }

    /// <summary>
    /// Maps the app's fitting enum onto the text engine's. Unlisted values fall back to Adaptive.
    /// </summary>
    private static TextFittingMode MapTextFitting(TextFitting fitting) => fitting switch
    {
        TextFitting.Adaptive => TextFittingMode.Adaptive,
        TextFitting.PreserveWidth => TextFittingMode.PreserveWidth,
        TextFitting.FitToPage => TextFittingMode.FitToPage,
        TextFitting.None => TextFittingMode.None,
        _ => TextFittingMode.Adaptive
    };

    // Dev-only text-fitting diagnostics, off by default (env
    // PBE_DEBUG_TEXTFITTING=1) — per-pair option dumps include find text.
    public static bool DebugLogTextFitting { get; set; } =
        Environment.GetEnvironmentVariable("PBE_DEBUG_TEXTFITTING") == "1";

    /// <summary>
    /// Computes where a file's result is written. Example: AddSuffix with "_edited" turns
    /// "C:\in\a.pdf" into "C:\in\a_edited.pdf". SaveToFolder with preserve and root "C:\in" maps
    /// "C:\in\sub\a.pdf" to "&lt;folder&gt;\sub\a.pdf". A path outside the root, whose relative
    /// form starts with "..", is flattened to "&lt;folder&gt;\a.pdf".
    /// </summary>
    internal static string ResolveOutputPath(string inputPath, OutputMode mode, string suffix, string folder, bool preserveSubfolders = false, string? sourceRoot = null)
    {
        // SaveToFolder with a blank folder matches no arm except the default, which returns the
        // input path, the same as Overwrite.
        return mode switch
        {
            OutputMode.Overwrite => inputPath,
            OutputMode.AddSuffix =>
                Path.Combine(Path.GetDirectoryName(inputPath) ?? "", Path.GetFileNameWithoutExtension(inputPath) + suffix + Path.GetExtension(inputPath)),
            OutputMode.SaveToFolder when !string.IsNullOrWhiteSpace(folder) =>
                preserveSubfolders && !string.IsNullOrEmpty(sourceRoot)
                    && !Path.IsPathRooted(Path.GetRelativePath(sourceRoot, inputPath))
                    && !Path.GetRelativePath(sourceRoot, inputPath).StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                    && !Path.GetRelativePath(sourceRoot, inputPath).StartsWith("../", StringComparison.Ordinal)
                    ? Path.Combine(folder, Path.GetRelativePath(sourceRoot, inputPath))
                    : Path.Combine(folder, Path.GetFileName(inputPath)),
            _ => inputPath
        };
    }

    // Accent colors cycled per image entry so the cards each read as a
    // distinct subject.
    private static readonly string[] ImageAccentColors =
    [
        "#e94560", "#4ecdc4", "#f39c12", "#9b59b6",
        "#3498db", "#2ecc71", "#e67e22", "#1abc9c",
    ];

    /// <summary>
    /// One shared option set bounds the scan, the re-find before replacement and the replacement's
    /// own search, so signatures are looked up under the same limit each time.
    /// </summary>
    private static readonly PdfVectorGraphicsFindOptions VectorFindOptions = new() { MaxGraphics = 200 };

    /// <summary>
    /// Scan the given PDFs and return logical image entries in first-occurrence
    /// order: raster images grouped by identical pixel metadata, then
    /// (when <paramref name="includeVectorGraphics"/> is true) vector graphics
    /// such as logos, grouped by signature.
    /// </summary>
    public async Task<List<ImageFindItem>> ScanImagesAsync(
        List<PdfFileItem> files,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        bool includeVectorGraphics = true,
        bool logosOnlyVectorGraphics = false)
    {
        // === Raster images ===
        var grouped = new Dictionary<(int Width, int Height, string Format), ImageFindItem>();
        // Vector entries are grouped by signature across all files, compared ordinally.
        var vectorGrouped = new Dictionary<string, ImageFindItem>(StringComparer.Ordinal);
        // Keeps vector entries in first-seen order for Id assignment and for the returned list.
        var vectorOrder = new List<ImageFindItem>();
        // Raster entries take Ids as they are found. Vector entries get theirs after all files, so
        // they always number after every raster entry.
        var nextId = 1;

        // Files are scanned one at a time because every iteration updates the shared grouping
        // dictionaries.
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            // Reports the file as started, with a 1-based ordinal in the caption.
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Scanning {file.Name} ({i + 1}/{files.Count})"
            });

            // Raster and vector scans have separate try blocks, so one failing does not discard
            // the other's results for this file.
            try
            {
                // Image indices from this scan are what the per-file plan later replays in
                // ReplaceImagesAsync.
                var result = await PdfImageEditor.FindImagesAsync(file.FullPath, ct);

                // Groups this file's images by size and format before merging into the cross-file
                // groups, collecting every index and page per key.
                var perFile = new Dictionary<(int Width, int Height, string Format), (List<int> Indices, byte[] Data, string Space, int Bpc, SortedSet<int> Pages)>();
                foreach (var img in result.Images)
                {
                    // Masks are never offered for replacement.
                    if (img.IsMask) continue;
                    // Two images with the same width, height and format form one logical image,
                    // within a file and across files.
                    var key = (img.PixelWidth, img.PixelHeight, Format: img.Format.ToString());
                    // The first image seen under a key supplies the group's data, color space and
                    // bit depth, which are used for the thumbnail and details.
                    if (!perFile.ContainsKey(key))
                        perFile[key] = (new List<int>(), img.Data, img.ColorSpace ?? string.Empty, img.BitsPerComponent, new SortedSet<int>());
                    perFile[key].Indices.Add(img.Index);
                    foreach (var p in img.PageNumbers) perFile[key].Pages.Add(p);
                }

                // Merges each per-file group into the cross-file entry, creating the entry on
                // first sight.
                foreach (var kvp in perFile)
                {
                    var key = kvp.Key;
                    var value = kvp.Value;
                    // The lookup uses the same triple as the per-file key, so files with matching
                    // images share one entry.
                    if (!grouped.TryGetValue((key.Width, key.Height, key.Format), out var item))
                    {
                        // Whole kilobytes by integer division: 1,500 bytes show as 1 KB, and
                        // missing data as 0.
                        var kb = value.Data is not null ? value.Data.Length / 1024 : 0;
                        item = new ImageFindItem
                        {
                            Id = nextId,
                            Label = $"Image {grouped.Count + 1}",
                            Width = key.Width,
                            Height = key.Height,
                            Format = key.Format,
                            ColorSpace = value.Space,
                            BitsPerComponent = value.Bpc,
                            SizeKb = kb,
                            AccentColor = ImageAccentColors[(nextId - 1) % ImageAccentColors.Length],
                            Thumbnail = ImageFindItem.CreateThumbnail(value.Data)
                        };
                        // Only a new raster entry consumes an Id here.
                        nextId++;
                        grouped[key] = item;
                    }

                    // A file is listed once per entry even when it holds several matching images.
                    if (!item.FoundInFiles.Contains(file.Name))
                        item.FoundInFiles.Add(file.Name);

                    // Indices and pages are stored per full path, because names may repeat across
                    // folders and replacement is keyed by path.
                    item.FileImageIndices[file.FullPath] = value.Indices.ToArray();
                    item.FilePages[file.FullPath] = value.Pages.ToArray();
                    // Occurrences count image objects, so three matching images in one file add 3.
                    item.TotalOccurrences += value.Indices.Count;
                }
            }
            catch (Exception ex)
            {
                // A failed raster scan becomes a warning and the loop moves on to this file's
                // vector scan.
                _messages.AddWarning($"{file.Name}: {ExceptionFormatting.FormatShort(ex)}");
            }

            // === Vector graphics ===
            // Separate enumeration so a failure on one file never loses the
            // raster results.
            if (includeVectorGraphics)
            {
                try
                {
                    // A separate status line for the vector phase of the same file.
                    progress.Report(new FindReplaceProgress
                    {
                        CurrentFileIndex = i,
                        TotalFiles = files.Count,
                        CurrentFileName = file.Name,
                        StatusMessage = $"Scanning {file.Name} for vector graphics ({i + 1}/{files.Count})"
                    });
                    // Bounded by the shared MaxGraphics limit.
                    var vectors = await PdfVectorGraphics.FindAsync(file.FullPath, VectorFindOptions, ct);
                    // Optionally only logos are offered. Thumbnails render
                    // off the UI thread.
                    var offered = new List<PdfVectorGraphicInfo>();
                    foreach (var g in vectors)
                    {
                        // Graphics without a signature can be neither grouped nor found again at
                        // replace time, so they are left out.
                        if (string.IsNullOrEmpty(g.Signature)) continue;
                        if (logosOnlyVectorGraphics && g.Kind != VectorGraphicKind.Logo) continue;
                        offered.Add(g);
                    }
                    // Thumbnails are rendered only for signatures not already grouped, and at most
                    // once per signature within this file.
                    var thumbs = await Task.Run(() =>
                    {
                        var map = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource?>(StringComparer.Ordinal);
                        foreach (var g in offered)
                            if (!vectorGrouped.ContainsKey(g.Signature) && !map.ContainsKey(g.Signature))
                                map[g.Signature] = ImageFindItem.CreateThumbnail(g.ThumbnailPng);
                        return map;
                    }, ct);

                    foreach (var g in offered)
                    {
                        // The signature is the cross-file identity of a vector entry.
                        if (!vectorGrouped.TryGetValue(g.Signature, out var item))
                        {
                            item = new ImageFindItem
                            {
                                Label = $"Vector {vectorGrouped.Count + 1}",
                                Kind = ImageItemKind.Vector,
                                // On-page points stand in for pixels.
                                Width = (int)Math.Round(g.WidthPt),
                                Height = (int)Math.Round(g.HeightPt),
                                Format = "Vector",
                                GraphicSignature = g.Signature,
                                VectorKind = g.Kind.ToString(),
                                Thumbnail = thumbs.TryGetValue(g.Signature, out var t) ? t : null
                            };
                            // New entries go both into the lookup and into the ordered list.
                            vectorGrouped[g.Signature] = item;
                            vectorOrder.Add(item);
                        }
                        if (!item.FoundInFiles.Contains(file.Name))
                            item.FoundInFiles.Add(file.Name);
                        // Page sets are merged rather than replaced, and occurrences grow only by
                        // pages not seen before.
                        MergeGraphicPages(item, file.FullPath, g.PageNumbers);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is excluded from this catch and still propagates. Other vector
                    // errors become a warning.
                    _messages.AddWarning($"{file.Name}: vector graphics scan failed — {ExceptionFormatting.FormatShort(ex)}");
                }
            }
        }

        // Vector Ids continue from the last raster Id.
        foreach (var item in vectorOrder)
        {
            item.Id = nextId;
            // Colors cycle through the palette by Id. With 8 colors, Id 9 reuses the first.
            item.AccentColor = ImageAccentColors[(nextId - 1) % ImageAccentColors.Length];
            nextId++;
        }

        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        // Raster entries come first, followed by vector entries in first-seen order.
        return grouped.Values.Concat(vectorOrder).ToList();
    }

    /// <summary>
    /// Fold pages into a vector entry's per-file page set and grow the
    /// occurrence count by the genuinely new pages.
    /// </summary>
    private static void MergeGraphicPages(ImageFindItem item, string filePath, int[] pages)
    {
        // existing is null for a file seen for the first time.
        item.FileGraphicPages.TryGetValue(filePath, out var existing);
        // The page count before merging is the baseline for the occurrence increase.
        var before = existing?.Length ?? 0;
        var merged = new SortedSet<int>(existing ?? []);
        foreach (var p in pages) merged.Add(p);
        // Stored sorted and distinct.
        item.FileGraphicPages[filePath] = merged.ToArray();
        // Example: existing [2, 5] plus new [5, 7] gives [2, 5, 7] and adds 1 occurrence.
        item.TotalOccurrences += merged.Count - before;
    }

    /// <summary>
    /// Replace found images across files. Raster images are replaced by
    /// index; vector graphics are matched again by signature and replaced
    /// with the replacement image — both chain in one pass when a file has
    /// both. Files run in parallel.
    /// </summary>
    public async Task<ImageReplaceResult> ReplaceImagesAsync(
        List<ImageFindItem> images,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        Dictionary<string, string>? inputPathRemap = null,
        string? sourceRoot = null)
    {
        // Elapsed is read at the end without stopping the watch.
        var sw = Stopwatch.StartNew();
        var result = new ImageReplaceResult();

        // Load replacement bytes once — all files reuse the same array.
        var replacementData = new Dictionary<int, byte[]>();
        // Each entry's replacement file is read once and its bytes reused by every file and plan.
        foreach (var image in images)
        {
            try
            {
                replacementData[image.Id] = await File.ReadAllBytesAsync(image.ReplacementImagePath, ct);
            }
            catch (Exception ex)
            {
                // An entry whose replacement can't be read is logged and left out of every plan
                // below.
                _messages.AddError($"{image.Label}: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        // Build a per-file plan: which raster slots and vector graphics get
        // which replacement. All indices/keys in the plan come from each
        // file's own scan results — never assumed to be the same across files.
        var filePlan = new Dictionary<string, List<(byte[] Data, int[] Indices, ImageScaleMode ScaleMode)>>();
        // Vector plans are keyed by file path, separately from raster plans, and one file can have
        // both.
        var vectorPlan = new Dictionary<string, List<VectorReplacementPlanItem>>();
        foreach (var image in images)
        {
            // Skips the entries whose replacement failed to load above.
            if (!replacementData.ContainsKey(image.Id)) continue;
            // The entry's fit choice is mapped once and applies to every file it appears in.
            var scaleMode = MapFitMode(image.FitMode);
            // Vector entries plan by signature for each file where the graphic was seen. The
            // raster index map is not used for them.
            if (image.IsVector)
            {
                foreach (var filePath in image.FileGraphicPages.Keys)
                {
                    if (!vectorPlan.ContainsKey(filePath))
                        vectorPlan[filePath] = [];
                    vectorPlan[filePath].Add(new VectorReplacementPlanItem(replacementData[image.Id], image.GraphicSignature!, scaleMode));
                }
                // Vector entries never enter the raster plan.
                continue;
            }
            // Raster entries replay the indices recorded for each file during the scan.
            foreach (var (filePath, indices) in image.FileImageIndices)
            {
                if (!filePlan.ContainsKey(filePath))
                    filePlan[filePath] = [];
                filePlan[filePath].Add((replacementData[image.Id], indices, scaleMode));
            }
        }

        // Every file named in either plan, once.
        var fileList = filePlan.Keys.Concat(vectorPlan.Keys).Distinct(StringComparer.Ordinal).ToList();
        // Workers are counted from the distinct files named in either plan.
        var parallel = MaxParallelFiles(fileList.Count);
        // Written by index from workers and tallied after the loop, so no locking is needed.
        var succeeded = new bool[fileList.Count];
        var replacedCounts = new int[fileList.Count];
        var completed = 0;
        // Each worker handles one file: raster passes, then vector passes, then watermark and
        // delivery.
        await Parallel.ForEachAsync(Enumerable.Range(0, fileList.Count),
            new ParallelOptions { MaxDegreeOfParallelism = parallel, CancellationToken = ct },
            async (i, token) =>
            {
                // The plan's key path is also the base for output resolution.
                var filePath = fileList[i];
                var fileName = Path.GetFileName(filePath);

                // Reports the file as started at the current completion count.
                progress.Report(new FindReplaceProgress
                {
                    CurrentFileIndex = Volatile.Read(ref completed),
                    TotalFiles = fileList.Count,
                    CurrentFileName = fileName,
                    StatusMessage = "Replacing images in " + fileName + "..."
                });

                // A file that has only vector work gets an empty raster list.
                var replacements = filePlan.TryGetValue(filePath, out var planned)
                    ? planned
                    : [];
                // Null when the file has no vector work.
                vectorPlan.TryGetValue(filePath, out var vectorReplacements);
                // A pipeline may hand over a copy to load from; the output
                // is still resolved from filePath.
                var inputPath = inputPathRemap is not null && inputPathRemap.TryGetValue(filePath, out var redirected)
                    ? redirected
                    : filePath;

                // Errors other than cancellation mark this file failed and the batch continues.
                try
                {
                    // Each operation writes to a separate temp file and the
                    // next operation reads that temp file as its source.
                    //
                    // Output path is resolved per file: files may come from
                    // several folders, and SaveToFolder without "preserve
                    // subfolders" flattens by file name.
                    var outputPath = ResolveOutputPath(filePath, outputMode, suffix, folder, preserveSubfolders, sourceRoot);
                    // Creates nested output folders before writing.
                    var outputDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                        Directory.CreateDirectory(outputDir);

                    // currentInput starts at the (possibly remapped) source and is advanced to
                    // each pass's temp.
                    string currentInput = inputPath;
                    // Tracks the newest temp so it can be deleted once the next pass has read it.
                    string? previousTemp = null;
                    int totalReplaced = 0;

                    // One raster pass per planned entry, each reading the previous pass's output.
                    for (var r = 0; r < replacements.Count; r++)
                    {
                        token.ThrowIfCancellationRequested();

                        var (data, indices, scaleMode) = replacements[r];
                        // The temp is not registered anywhere. It is deleted by the next pass, or
                        // after delivery if it is the last.
                        var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_img_{Guid.NewGuid():N}.pdf");

                        var options = new PdfImageReplaceOptions
                        {
                            ImageIndices = indices,
                            ScaleMode = scaleMode
                        };

                        // Writes this entry's replacement bytes over the listed image indices.
                        await PdfImageEditor.ReplaceAsync(currentInput, tempOutput, data, options, token);

                        // Clean up previous temp file (if this isn't the first iteration)
                        if (previousTemp is not null && File.Exists(previousTemp))
                            File.Delete(previousTemp);

                        // This pass's output becomes the next pass's input.
                        previousTemp = tempOutput;
                        currentInput = tempOutput;
                        // Counts the indices requested, not a count reported back by the engine.
                        totalReplaced += indices.Length;
                    }

                    // Vector work runs on top of the raster output in the same chain.
                    if (vectorReplacements is not null && vectorReplacements.Count > 0)
                    {
                        try
                        {
                            (currentInput, previousTemp, var vecReplaced) = await ApplyVectorReplacementsAsync(
                                currentInput, previousTemp, vectorReplacements, "pbe_vec", fileName, token);
                            // Adds the engine's reported count of replaced vector occurrences.
                            totalReplaced += vecReplaced;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception vex)
                        {
                            // The raster output is still complete — deliver it.
                            _messages.AddWarning($"{fileName}: vector graphics could not be replaced " +
                                $"({ExceptionFormatting.FormatShort(vex)}). The other replacements were applied.");
                        }
                    }

                    // Apply watermark on top if requested
                    if (applyWatermark && !string.IsNullOrEmpty(watermarkText) && currentInput != inputPath)
                        await ApplyWatermarkInPlaceAsync(currentInput, watermarkText);

                    // Copy final result to output path
                    if (currentInput != inputPath)
                    {
                        // Runs only when some pass produced output. A file where nothing changed
                        // writes no output and still counts as succeeded.
                        File.Copy(currentInput, outputPath, overwrite: true);
                        // Removes the final temp once it has been copied.
                        if (File.Exists(currentInput))
                            File.Delete(currentInput);
                    }

                    // Marks success only after delivery.
                    succeeded[i] = true;
                    replacedCounts[i] = totalReplaced;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates to stop the batch.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failed file has its slot left false and counts as failed in the tally.
                    _messages.AddError(ExceptionFormatting.FormatFileError(fileName, ex));
                }

                // Reports completion whether the file succeeded or failed.
                var done = Interlocked.Increment(ref completed);
                progress.Report(new FindReplaceProgress
                {
                    CurrentFileIndex = done,
                    TotalFiles = fileList.Count,
                    CurrentFileName = fileName,
                    StatusMessage = $"Replaced in {fileName} ({done}/{fileList.Count})"
                });
            });

        // Replacements are summed only for succeeded files.
        for (var i = 0; i < fileList.Count; i++)
        {
            if (succeeded[i])
            {
                result.FilesProcessed++;
                result.TotalReplacements += replacedCounts[i];
            }
            else
            {
                result.FilesFailed++;
            }
        }

        // Elapsed is read while the stopwatch is still running.
        result.Elapsed = sw.Elapsed;
        // The final report marks every file as done.
        progress.Report(new FindReplaceProgress { CurrentFileIndex = fileList.Count, TotalFiles = fileList.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Progress reporter for per-page OCR during scanned-page redaction:
    /// page ticks across all passes, with the pass number in the status
    /// line when there is more than one.
    /// </summary>
    private static IProgress<OcrProgress>? OcrPageReporter(
        IProgress<FindReplaceProgress>? target,
        string fileName,
        string verb,
        int passIndex,
        int passCount)
    {
        // Without a target there is no reporter, and the redaction call receives null progress.
        if (target is null) return null;
        // Example: 3 terms over 4 pages, on the second term's page 2, reports 6 of 12 with "(term
        // 2 of 3)".
        return new Progress<OcrProgress>(o => target.Report(new FindReplaceProgress
        {
            CurrentFileName = fileName,
            PageNumber = passIndex * o.TotalPages + o.PageNumber,
            PageCount = passCount * o.TotalPages,
            StatusMessage = $"{fileName}: {verb} {o.PageNumber}/{o.TotalPages}" +
                (passCount > 1 ? $" (term {passIndex + 1} of {passCount})" : string.Empty)
        }));
    }

    /// <summary>
    /// Pipeline text pass for one file: redact scanned pages when needed,
    /// apply the pairs, optionally replace outlined text, and deliver the
    /// result to <paramref name="outputPath"/>.
    /// </summary>
    public async Task ExecuteTextOnFileAsync(
        string inputPath,
        string outputPath,
        IReadOnlyList<FindReplacePair> pairs,
        CancellationToken ct,
        bool includeOutlinedText = false,
        IProgress<FindReplaceProgress>? pageProgress = null)
    {
        // Used in every notice for this file.
        var fileName = Path.GetFileName(inputPath);
        // Every intermediate PDF from the local passes is listed here and deleted in the finally.
        var temps = new List<string>();
        // Without find text, no inspection, redaction or outlined pass runs, and the input is
        // copied to the output unchanged.
        var anyFind = pairs.Any(p => !string.IsNullOrEmpty(p.FindText));

        // An up-front provider, created only when outlined text is requested and a literal pair
        // exists.
        TesseractOcrProvider? outlinedProvider = null;
        if (includeOutlinedText && anyFind && HasOutlinedTextWork(pairs))
            outlinedProvider = new TesseractOcrProvider();

        // There is no catch here. Failures propagate to the pipeline caller after cleanup.
        try
        {
            // Becomes the redacted temp when the image path runs.
            var effectiveInput = inputPath;
            var ranImagePath = false;
            if (anyFind)
            {
                // Page analysis runs off the calling thread.
                var inspection = await Task.Run(() => PdfInspector.AnalyzePages(inputPath), ct);
                // includeOutlinedText also acts as the Force OCR switch for image routing here.
                var needsImagePath = NeedsImagePath(inspection, includeOutlinedText);
                // Keeps the requested provider. Otherwise one may be created for outlined pages.
                // Either way the finally disposes it.
                outlinedProvider ??= AutoOutlinedProvider(inspection, pairs, fileName, null);
                if (needsImagePath)
                {
                    _messages.AddInfo($"{fileName}: scanned or OCR'd page image detected — burning matched text out of the page image (redaction)");
                    // Only the redacted path is kept. The occurrence count is not used by this
                    // method.
                    effectiveInput = (await RedactScannedPages(inputPath)).Path;
                    ranImagePath = true;
                }
            }

            // Text pairs run over the redacted or original input.
            var (current, invisible) = await ApplyTextPairs(effectiveInput);

            // The reroute mirrors ProcessFileAsync: redaction restarts from the original input,
            // then the text pairs run again.
            if (anyFind && !ranImagePath && invisible)
            {
                _messages.AddWarning($"{fileName}: replacements landed in an invisible OCR text layer — the visible page image still shows the original text. Re-routing through the image redaction pipeline.");
                effectiveInput = (await RedactScannedPages(inputPath)).Path;
                current = (await ApplyTextPairs(effectiveInput)).Path;
            }

            // A provider exists only when some pair has find text, so this is skipped when there
            // is nothing to find.
            if (outlinedProvider is not null)
                current = await ApplyOutlinedGroups(current);

            // Always copies the final path, which is the untouched input when nothing matched.
            File.Copy(current, outputPath, overwrite: true);
        }
        finally
        {
            // Disposes the outlined provider, whichever way it was created.
            outlinedProvider?.Dispose();
            foreach (var temp in temps)
            {
                if (!File.Exists(temp)) continue;
                try { File.Delete(temp); } catch { /* cleanup is best-effort */ }
            }
        }

        // Same per-term redaction chain as in ProcessFileAsync, with its own temp prefix and
        // reporting progress to pageProgress.
        async Task<(string Path, int Occurrences)> RedactScannedPages(string source)
        {
            // A dedicated provider for redaction, disposed when the function returns.
            using var provider = new TesseractOcrProvider();
            var redactor = new WindowsImageRedactor();
            var current = source;
            var unsafePages = false;
            var occurrences = 0;

            var activePairs = pairs.Where(q => !string.IsNullOrEmpty(q.FindText)).ToList();
            // One pass per term, each reading the previous pass's output.
            for (var passIndex = 0; passIndex < activePairs.Count; passIndex++)
            {
                var pair = activePairs[passIndex];
                ct.ThrowIfCancellationRequested();
                var redOut = Path.Combine(Path.GetTempPath(), $"pbe_pipe_redact_{Guid.NewGuid():N}.pdf");
                temps.Add(redOut);
                var ocrProgress = OcrPageReporter(pageProgress, fileName, "reading scanned page", passIndex, activePairs.Count);
                // VisibleReplacement is null for an empty replace text, so the match is only
                // blanked.
                var pass = await PdfRedaction.RedactScannedAsync(current, redOut,
                    new RedactionOptions
                    {
                        Terms = [pair.FindText],
                        CaseSensitive = pair.IsCaseSensitive,
                        VisibleReplacement = string.IsNullOrEmpty(pair.ReplaceText) ? null : pair.ReplaceText
                    },
                    ocrProgress, provider, redactor, ct);
                occurrences += pass.OccurrencesRedacted;
                // Any skipped page triggers the review warning once.
                if (pass.PagesSkipped > 0) unsafePages = true;
                current = redOut;
            }

            // The total is logged even when it is zero.
            _messages.AddInfo($"{fileName}: redacted {occurrences} occurrence(s) from the page image");
            if (unsafePages)
                _messages.AddWarning(fileName + ": some image pages could not be safely redacted (not a single full-page image). Review before sending.");
            return (current, occurrences);
        }

        // Same per-pair chain as ProcessFileAsync's, advancing only on a real replacement.
        // Warnings go only to the message log because there is no result object here.
        async Task<(string Path, bool Invisible)> ApplyTextPairs(string startInput)
        {
            var current = startInput;
            var invisible = false;
            for (var i = 0; i < pairs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var pair = pairs[i];
                // Pairs without find text are skipped.
                if (string.IsNullOrEmpty(pair.FindText)) continue;

                var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_text_{Guid.NewGuid():N}.pdf");
                temps.Add(tempOutput);
                // Each pair writes to its own registered temp.
                var result = await ExecutePairAsync(current, tempOutput, pair, ct);

                if (result.Warnings is { Count: > 0 })
                {
                    foreach (var w in result.Warnings)
                        _messages.AddWarning($"{fileName}: {w}");
                }

                if (result.LinkTargetsUpdated > 0)
                    _messages.AddInfo($"{fileName}: updated {result.LinkTargetsUpdated} hyperlink target(s)");
                // Flags an invisible OCR layer for the reroute check above.
                if (result.InvisibleTextLayerPages is { Count: > 0 })
                    invisible = true;

                // The chain advances only when this pair replaced something.
                if (result.TotalReplacements > 0)
                    current = tempOutput;
            }
            return (current, invisible);
        }

        // Outlined pass per option group, mirroring ProcessFileAsync's but without collecting
        // counts or per-occurrence details.
        async Task<string> ApplyOutlinedGroups(string startInput)
        {
            var current = startInput;
            var outlinedGroups = OutlinedTextGroups(pairs);
            for (var groupIndex = 0; groupIndex < outlinedGroups.Count; groupIndex++)
            {
                var group = outlinedGroups[groupIndex];
                // Copied for the progress lambda so each group reports its own pass index.
                var passIndex = groupIndex;
                ct.ThrowIfCancellationRequested();
                var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_outlined_{Guid.NewGuid():N}.pdf");
                temps.Add(tempOutput);
                try
                {
                    // The caller runs this only with a non-null provider.
                    var recognizer = new OcrProviderTextRecognizer(outlinedProvider!);
                    var options = BuildOutlinedTextOptions(group);
                    // Page ticks are spread across all groups on one bar, as in ProcessFileAsync.
                    if (pageProgress is not null)
                        options.Progress = new Progress<PdfVectorTextProgress>(p => pageProgress.Report(new FindReplaceProgress
                        {
                            CurrentFileName = fileName,
                            PageNumber = passIndex * p.PageCount + p.PageNumber,
                            PageCount = outlinedGroups.Count * p.PageCount,
                            StatusMessage = $"{fileName}: reading outlined text, page {p.PageNumber}/{p.PageCount}"
                                + (outlinedGroups.Count > 1 ? $" (pass {passIndex + 1} of {outlinedGroups.Count})" : string.Empty)
                        }));
                    // All of the group's pairs run in one OCR pass.
                    var result = await PdfVectorText.ReplaceAsync(current, tempOutput, group.Pairs, recognizer, options, ct);

                    foreach (var w in result.Warnings)
                        _messages.AddWarning($"{fileName}: {w}");

                    // Only a productive pass becomes the next group's input.
                    if (result.Replacements > 0)
                    {
                        _messages.AddInfo($"{fileName}: replaced {result.Replacements} occurrence(s) of text drawn as outlines");
                        current = tempOutput;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not swallowed as a group warning.
                    throw;
                }
                catch (Exception ex)
                {
                    // A failing group is logged. current stays at the last good output and the
                    // next group continues.
                    _messages.AddWarning($"{fileName}: could not read text drawn as outlines ({ExceptionFormatting.FormatShort(ex)}). The rest of the replacement was applied.");
                }
            }
            // The final path may still be the input to this function when no group replaced
            // anything.
            return current;
        }
    }

    /// <summary>
    /// Apply vector-graphic replacements onto <paramref name="currentInput"/>:
    /// the graphics are found again by signature, replaced into a new temp,
    /// and the previous temp is deleted. Plans whose graphic is no longer
    /// found log and skip rather than faulting the whole file.
    /// </summary>
    private async Task<(string Current, string? Previous, int Replaced)> ApplyVectorReplacementsAsync(
        string currentInput,
        string? previousTemp,
        List<VectorReplacementPlanItem> vectorReplacements,
        string tempPrefix,
        string fileName,
        CancellationToken ct)
    {
        // Checks for cancellation before the potentially long re-scan.
        ct.ThrowIfCancellationRequested();
        // Graphics are found again in the current file, so replacement uses indices from this
        // document rather than from the scan-time results. The signature is the link between the
        // two.
        var fresh = await PdfVectorGraphics.FindAsync(currentInput, VectorFindOptions, ct);
        var replacements = new List<PdfVectorGraphicReplacement>();
        // Every graphic whose signature matches a plan is replaced, so a logo repeated on several
        // pages is replaced in each instance.
        foreach (var plan in vectorReplacements)
        {
            var matched = false;
            foreach (var g in fresh)
            {
                if (!string.Equals(g.Signature, plan.Signature, StringComparison.Ordinal)) continue;
                matched = true;
                replacements.Add(new PdfVectorGraphicReplacement(g.Index, plan.Bytes) { ScaleMode = plan.ScaleMode });
            }
            // A plan with no match is warned about once and skipped. Other plans still proceed.
            if (!matched)
                _messages.AddWarning($"{fileName}: vector graphic no longer found — skipped");
        }
        // With nothing to replace, the inputs are returned unchanged. previousTemp stays with the
        // caller for later cleanup.
        if (replacements.Count == 0) return (currentInput, previousTemp, 0);

        // The prefix distinguishes batch and pipeline temps.
        var tempOutput = Path.Combine(Path.GetTempPath(), $"{tempPrefix}_{Guid.NewGuid():N}.pdf");
        // Uses the same find limit as the re-scan above, so the engine resolves the same graphics.
        var options = new PdfVectorGraphicReplaceOptions { FindOptions = VectorFindOptions };
        PdfVectorGraphicsReplaceResult result;
        try
        {
            // Writes all vector replacements in one pass.
            result = await PdfVectorGraphics.ReplaceAsync(currentInput, tempOutput, replacements, options, ct);
        }
        catch
        {
            // A partial temp is removed before the failure propagates to the caller.
            if (File.Exists(tempOutput))
                try { File.Delete(tempOutput); } catch { /* best-effort cleanup */ }
            throw;
        }
        foreach (var w in result.Warnings)
            _messages.AddWarning($"{fileName}: {w}");
        // The earlier temp is deleted only after the new output exists.
        if (previousTemp is not null && File.Exists(previousTemp))
            File.Delete(previousTemp);
        // The new temp is both the current input and the one to delete next, which is how callers
        // delete the final temp after delivery.
        return (tempOutput, tempOutput, result.OccurrencesReplaced);
    }

    /// <summary>
    /// Pipeline image pass for one file: apply an already-computed plan of
    /// raster and vector replacements, then deliver to
    /// <paramref name="outputPath"/>.
    /// </summary>
    public async Task ExecuteImageOnFileAsync(
        string inputPath,
        string outputPath,
        List<(byte[] Data, int[] Indices, ImageScaleMode ScaleMode)> replacements,
        CancellationToken ct,
        List<VectorReplacementPlanItem>? vectorReplacements = null)
    {
        // The chain starts at the pipeline's input.
        string currentInput = inputPath;
        // The newest temp, deleted once the next pass has read it.
        string? previousTemp = null;

        // One pass per planned raster entry, in plan order.
        for (var i = 0; i < replacements.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var (data, indices, scaleMode) = replacements[i];
            // The temp is deleted by the next pass or after delivery.
            var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_img_{Guid.NewGuid():N}.pdf");
            var options = new PdfImageReplaceOptions { ImageIndices = indices, ScaleMode = scaleMode };
            // Writes this entry's bytes over its planned indices.
            await PdfImageEditor.ReplaceAsync(currentInput, tempOutput, data, options, ct);

            // The earlier intermediate is no longer needed once the new output exists.
            if (previousTemp is not null && File.Exists(previousTemp))
                File.Delete(previousTemp);
            previousTemp = tempOutput;
            currentInput = tempOutput;
        }

        // Unlike ReplaceImagesAsync, a vector failure here propagates to the pipeline caller.
        if (vectorReplacements is not null && vectorReplacements.Count > 0)
            (currentInput, previousTemp, _) = await ApplyVectorReplacementsAsync(
                currentInput, previousTemp, vectorReplacements, "pbe_pipe_vec", Path.GetFileName(inputPath), ct);

        // Deliver the final image-pipeline output to the output path.
        if (currentInput != inputPath)
        {
            // Delivers the final temp and removes it.
            File.Copy(currentInput, outputPath, overwrite: true);
            if (File.Exists(currentInput)) File.Delete(currentInput);
        }
        else
        {
            // With no passes producing output, the input is copied through so the pipeline still
            // gets a file at outputPath.
            File.Copy(inputPath, outputPath, overwrite: true);
        }
    }

    /// <summary>
    /// Extract all found raster images to separate files in the output
    /// folder. Each image is named <c>{pdfName}_image_{index}.{ext}</c>:
    /// JPEG sources as .jpg, JPEG 2000 as .jp2, all others as .png.
    /// </summary>
    public async Task<int> ExtractImagesAsync(
        List<PdfFileItem> files,
        string outputFolder,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct)
    {
        // Counts the files written across all PDFs.
        var totalExtracted = 0;

        // Files are processed one at a time.
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Extracting from {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                // Scans for images the same way as ScanImagesAsync, but masks are not filtered out
                // here.
                var result = await PdfImageEditor.FindImagesAsync(file.FullPath, ct);
                // Names are prefixed with the PDF's name without its extension.
                var pdfName = Path.GetFileNameWithoutExtension(file.Name);

                foreach (var img in result.Images)
                {
                    // Images with no data are skipped and not counted.
                    if (img.Data is null || img.Data.Length == 0) continue;

                    // The extension is chosen from the format's name text. Only JPEG and JPEG 2000
                    // names get their own extension.
                    var ext = img.Format.ToString() switch
                    {
                        "JPEG" or "DCTDecode" => ".jpg",
                        "JPX" or "JPXDecode" => ".jp2",
                        _ => ".png"
                    };

                    // Example: "report.pdf" with image index 4 in JPEG gives "report_image_4.jpg".
                    var fileName = $"{pdfName}_image_{img.Index}{ext}";

                    var filePath = Path.Combine(outputFolder, fileName);
                    // An existing file with the same name is overwritten.
                    await File.WriteAllBytesAsync(filePath, img.Data, ct);
                    totalExtracted++;
                }
            }
            catch (Exception ex)
            {
                // A failing file becomes a warning. Images already written from it stay counted.
                _messages.AddWarning($"{file.Name}: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return totalExtracted;
    }

    /// <summary>
    /// Maps the app's fit choice onto the engine's scale mode. Unlisted values fall back to
    /// matching the original size.
    /// </summary>
    private static ImageScaleMode MapFitMode(ImageFitMode fitMode) => fitMode switch
    {
        ImageFitMode.KeepOriginalSize => ImageScaleMode.MatchOriginalSize,
        ImageFitMode.KeepReplacementSize => ImageScaleMode.KeepReplacementSize,
        ImageFitMode.ScaleToFit => ImageScaleMode.ScaleToFit,
        _ => ImageScaleMode.MatchOriginalSize
    };

    /// <summary>
    /// Stamp a text watermark onto <paramref name="filePath"/> in place
    /// (via a temp file, since the engine reads and writes whole-document
    /// PDFs).
    /// </summary>
    private static async Task ApplyWatermarkInPlaceAsync(string filePath, string watermarkText)
    {
        // The watermark style is fixed: 10 pt, 30% opacity, at the bottom.
        var options = new PdfWatermarkOptions { FontSize = 10, Opacity = 0.3, Position = WatermarkPosition.Bottom };
        // The engine writes to a separate file, which is then copied over the target.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            // Reads the target and writes the watermarked copy to the temp.
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options);
            // Replaces the target only after the watermark succeeded. On failure the target is
            // unchanged.
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // The temp is removed on success and on failure.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Blank rows and #-comment rows in a merge data file are skipped, so
    /// the header is the first row with content.
    /// </summary>
    internal static bool IsBlankRow(string[] r) => r.Length == 0 || r.All(string.IsNullOrWhiteSpace);
    /// <summary>
    /// A row is a comment when its first cell, after leading whitespace, starts with '#'. "  #
    /// note" is a comment; "Name#1" is not.
    /// </summary>
    internal static bool IsCommentRow(string[] r) => r.Length > 0 && r[0].TrimStart().StartsWith('#');
}
