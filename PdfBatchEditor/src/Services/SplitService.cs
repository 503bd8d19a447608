/*
 * Reads each file of a batch into memory once and works out its list of page spans. It then
 * extracts each span into a new PDF, stamps the trial watermark when asked, and writes the part
 * under a name built from the pattern. Spans come from EveryN or ClampRanges, depending on the
 * mode. A file that throws is counted as failed and reported through the message service, and the
 * loop goes on with the next file. Cancellation is rethrown and ends the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PdfBatchEditor.Models;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Services;

/// <summary>
/// Splits each file of a batch into parts over <see cref="PdfSplitter"/>: every N pages, or one
/// part per page range. Part names come from a pattern with the tokens {name} (source file name
/// without extension), {n} (part number, from 1), {from} and {to} (page numbers) and {label}
/// (the range's label; empty in every-N mode).
/// </summary>
public class SplitService
{
    private readonly IMessageService _messages;

    public SplitService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<SplitResult> ExecuteAsync(
        List<PdfFileItem> files,
        SplitMode splitMode,
        List<SplitRange> ranges,
        int everyNPages,
        string namingPattern,
        SplitSaveTo saveTo,
        string saveToFolder,
        bool applyTrialWatermark,
        string trialWatermarkText,
        IProgress<SplitProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new SplitResult();

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new SplitProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Splitting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var data = await File.ReadAllBytesAsync(file.FullPath, ct);
                int pageCount = PdfInspector.GetPageCount(data);
                // An unknown mode throws inside the try, so it is recorded as this file's failure
                // rather than ending the batch.
                var parts = splitMode switch
                {
                    SplitMode.EveryN => EveryN(pageCount, everyNPages),
                    SplitMode.ByRanges => ClampRanges(file.Name, ranges, pageCount),
                    _ => throw new ArgumentOutOfRangeException(nameof(splitMode), splitMode, null)
                };

                // With ChooseFolder, every file's parts go into that one folder; otherwise each
                // file's parts go beside the file.
                string outDir = saveTo == SplitSaveTo.ChooseFolder
                    ? saveToFolder
                    : Path.GetDirectoryName(file.FullPath) ?? string.Empty;
                Directory.CreateDirectory(outDir);
                string baseName = Path.GetFileNameWithoutExtension(file.FullPath);

                for (int p = 0; p < parts.Count; p++)
                {
                    ct.ThrowIfCancellationRequested();
                    var (from, to, label) = parts[p];
                    // Spans are 1-based and inclusive: from 3 to 5 gives the page array 3, 4, 5.
                    var pages = Enumerable.Range(from, to - from + 1).ToArray();
                    var bytes = await PdfSplitter.ExtractPagesAsync(data, pages, ct);
                    // The watermark is added after extraction, so it stamps only this part's
                    // pages.
                    if (applyTrialWatermark && !string.IsNullOrEmpty(trialWatermarkText))
                        bytes = await PdfWatermark.AddTextAsync(bytes, trialWatermarkText, TrialWatermark.Options(), ct);

                    // Tokens are replaced in this order and ignore case, so {N} also works. With
                    // pattern "{name}_part{n}", the second part of report.pdf is named
                    // report_part2.
                    string name = namingPattern
                        .Replace("{name}", baseName, StringComparison.OrdinalIgnoreCase)
                        .Replace("{n}", (p + 1).ToString(), StringComparison.OrdinalIgnoreCase)
                        .Replace("{from}", from.ToString(), StringComparison.OrdinalIgnoreCase)
                        .Replace("{to}", to.ToString(), StringComparison.OrdinalIgnoreCase)
                        .Replace("{label}", label, StringComparison.OrdinalIgnoreCase);
                    // An existing file of the same name is replaced.
                    string outputPath = Path.Combine(outDir, OutputNaming.SanitizeFileName(name) + ".pdf");
                    await File.WriteAllBytesAsync(outputPath, bytes, ct);
                    // This counts parts across all files. A file that fails after writing some
                    // parts keeps them in this count, but it adds to FilesFailed, not
                    // FilesProcessed.
                    result.OutputFilesCreated++;
                }
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that the general catch below does not count cancellation as a file
                // failure.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // An index equal to TotalFiles marks the run as finished.
        progress.Report(new SplitProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });
        return result;
    }

    /// <summary>Pages 1..N, N+1..2N, ...; the last part takes what is left.</summary>
    private static List<(int From, int To, string Label)> EveryN(int pageCount, int n)
    {
        // An N of 0 would never move the loop forward. With 10 pages and N of 4, the parts are
        // 1-4, 5-8 and 9-10; a document with no pages gives no parts.
        if (n < 1)
            throw new ArgumentOutOfRangeException(nameof(n), n, "Every N pages needs N of at least 1.");
        var parts = new List<(int, int, string)>();
        for (int from = 1; from <= pageCount; from += n)
            parts.Add((from, Math.Min(from + n - 1, pageCount), string.Empty));
        return parts;
    }

    /// <summary>
    /// Ranges are cut to the document's length; a range that starts past the last page, or ends
    /// before it starts, is skipped with a warning.
    /// </summary>
    private List<(int From, int To, string Label)> ClampRanges(string fileName, List<SplitRange> ranges, int pageCount)
    {
        var parts = new List<(int, int, string)>();
        foreach (var r in ranges)
        {
            // For a 10-page file, 0-3 becomes 1-3, 8-20 becomes 8-10, and 12-15 becomes 12-10,
            // which fails the test below and is skipped.
            int from = Math.Max(1, r.From);
            int to = Math.Min(r.To, pageCount);
            if (from > to)
            {
                _messages.AddWarning($"{fileName}: pages {r.From}-{r.To} are not in the document ({pageCount} pages); range skipped.");
                continue;
            }
            // A null label becomes empty, so the {label} token always has a string to put in.
            parts.Add((from, to, r.Label ?? string.Empty));
        }
        return parts;
    }
}
