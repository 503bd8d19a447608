/*
 * Runs regex redaction over a list of PDF files in two separate passes. PreviewAsync extracts each
 * file's text and totals regex matches per pattern label without writing anything. ExecuteAsync
 * rewrites each file through PdfRedactor to an output path resolved by FindReplaceService. Both
 * walk the files in order, report progress before each file and a final Done entry, and check
 * cancellation between files. A failure in one file becomes a message instead of stopping the
 * batch. When subfolders are preserved, output paths share one root from RenameService, and
 * BackupService's RemovePriorRevisions decides whether the redacted bytes go through PdfOptimizer.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Handles batch PDF redaction operations with preview and execution.
/// </summary>
public class RedactService
{
    /// <summary>
    /// Sink for per-file warnings and errors, so the batch methods can report a problem and carry
    /// on instead of throwing.
    /// </summary>
    private readonly IMessageService _messages;
    /// <summary>
    /// Read only for its RemovePriorRevisions setting during execution.
    /// </summary>
    private readonly BackupService _backupService;

    public RedactService(IMessageService messages, BackupService backupService)
    {
        _messages = messages;
        _backupService = backupService;
    }

    /// <summary>
    /// Scan PDFs for pattern matches and returns per-pattern match counts.
    /// </summary>
    public async Task<Dictionary<string, int>> PreviewAsync(
        List<PdfFileItem> files,
        IReadOnlyList<RedactPattern> patterns,
        IProgress<RedactProgress> progress,
        CancellationToken ct)
    {
        // Every configured label starts at zero, so disabled or never-matching patterns still
        // appear in the result, and patterns sharing a label add into one count.
        var matchCounts = new Dictionary<string, int>();
        foreach (var p in patterns)
            matchCounts[p.Label] = 0;

        for (int i = 0; i < files.Count; i++)
        {
            // Checked outside the try, so a cancel ends the whole preview instead of becoming a
            // scan warning.
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            progress.Report(new RedactProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Scanning {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                // Extraction runs on the thread pool, and matches are counted over the whole
                // extracted text at once.
                string text = (await Task.Run(() => PdfTextExtractor.ExtractText(file.FullPath), ct)).FullText;

                foreach (var rp in patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.Pattern)))
                {
                    try
                    {
                        // A fresh Regex is built for each file and pattern, and a pattern that
                        // fails to parse is skipped silently, leaving its label's count unchanged.
                        var regex = new Regex(rp.Pattern);
                        int count = regex.Matches(text).Count;
                        matchCounts[rp.Label] += count;
                    }
                    catch (RegexParseException)
                    {
                        // Invalid regex — skip
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unreadable file, costs only that file's counts and
                // the loop goes on.
                _messages.AddWarning($"Could not scan {file.Name}: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        // An index equal to the file count marks completion for progress consumers.
        progress.Report(new RedactProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return matchCounts;
    }

    /// <summary>
    /// Execute redaction on all files using enabled patterns.
    /// </summary>
    public async Task<RedactResult> ExecuteAsync(
        List<PdfFileItem> files,
        IReadOnlyList<RedactPattern> patterns,
        RedactStyle style,
        string replacementText,
        OutputMode outputMode,
        string suffix,
        string? folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<RedactProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new RedactResult();
        // Enabled patterns are filtered once up front. Unlike the preview, pattern syntax is not
        // checked here, so a bad regex fails each file on the redactor's warning.
        var enabledPatterns = patterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.Pattern)).ToList();

        // An empty common root makes each file fall back to its own SourceRoot below.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            progress.Report(new RedactProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Redacting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var effectiveRootForFile = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, effectiveRootForFile);

                var outputDir = Path.GetDirectoryName(outputPath);
                // Missing output folders are created per file so nested output paths can be
                // written.
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                // Build redaction entries from enabled patterns
                var redactions = new List<PdfRedaction>();
                foreach (var rp in enabledPatterns)
                {
                    // Every pattern is handed over as a regex. ReplaceWith holds the replacement
                    // text only for ReplaceText style, and DrawBox is set only for BlackBox, so
                    // any other style gets neither.
                    redactions.Add(new PdfRedaction
                    {
                        Text = rp.Pattern,
                        IsRegex = true,
                        ReplaceWith = style == RedactStyle.ReplaceText ? replacementText : string.Empty,
                        DrawBox = style == RedactStyle.BlackBox
                    });
                }

                // The source file is fully read before any output is written, and redaction runs
                // between memory streams.
                var fileBytes = await File.ReadAllBytesAsync(file.FullPath, ct);
                using var redactedStream = new MemoryStream();
                var redactionResult = PdfRedactor.Redact(new MemoryStream(fileBytes), redactedStream, redactions);
                // The redactor reports a bad pattern as a warning containing "invalid regex"
                // rather than throwing. Rethrowing that warning routes the file into the failure
                // branch with it as the message.
                if (redactionResult.Warnings.Find(w => w.Contains("invalid regex")) is { } invalidRegexWarning)
                    throw new ArgumentException(invalidRegexWarning);
                byte[] redacted = redactedStream.ToArray();
                // The redaction is an incremental update: the rewrite drops the earlier revision
                // that still holds the redacted text. If it fails, the plain output goes out with
                // a warning.
                if (_backupService.RemovePriorRevisions)
                {
                    try
                    {
                        redacted = PdfOptimizer.Optimize(redacted, new PdfOptimizeOptions { RemoveDuplicateObjects = true });
                    }
                    catch (Exception ex)
                    {
                        _messages.AddWarning(
                            $"{file.Name}: could not finalize a clean rewrite " +
                            $"({ExceptionFormatting.FormatShort(ex)}). The output may retain recoverable " +
                            "original content — verify before sending.");
                    }
                }
                // The output is written before watermarking because ApplyWatermarkAsync works on a
                // file path.
                await File.WriteAllBytesAsync(outputPath, redacted, ct);

                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                {
                    // If stamping throws, the redacted file is already on disk, yet the file is
                    // still counted as failed.
                    await ApplyWatermarkAsync(outputPath, watermarkText);
                }

                // Adds the number of patterns applied to this file, not the number of matches
                // found.
                result.TotalRedactions += redactions.Count;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates out, so no result is returned for a cancelled batch, and
                // files already written stay on disk.
                throw;
            }
            catch (Exception ex)
            {
                // The failure is recorded both in the result and as a message, then the next file
                // is tried.
                result.FilesFailed++;
                var shortMsg = ExceptionFormatting.FormatShort(ex);
                result.FileErrors.Add((file.Name, shortMsg));
                _messages.AddError($"{file.Name}: {shortMsg}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new RedactProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    // ── Private ─────────────────────────────────────────────────────────

    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        // Stamps small semi-transparent text at the bottom position. It writes a watermarked copy
        // to a uniquely named temp file, then copies it over the original. The library call gets
        // CancellationToken.None, so a cancel waits for it to finish.
        var options = new PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.3,
            Position = WatermarkPosition.Bottom
        };

        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // The temp copy is removed whether or not stamping or the copy-back succeeded.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
