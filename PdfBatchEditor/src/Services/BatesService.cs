/*
 * Stamps sequential Bates numbers onto a batch of PDF files and can then add a text watermark to
 * each stamped output. ExecuteAsync walks the files in order and carries one counter across them,
 * so each successful file continues numbering where the previous one ended. Output paths come from
 * FindReplaceService.ResolveOutputPath, using a shared common root when subfolders are preserved.
 * A file that fails is recorded and reported through IMessageService, and the loop goes on to the
 * next file. Cancellation stops the whole batch.
 */
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class BatesService
{
    private readonly IMessageService _messages;

    public BatesService(IMessageService messages) => _messages = messages;

    public async Task<BatesResult> ExecuteAsync(
        List<PdfFileItem> files,
        string prefix,
        string suffix,
        int startNumber,
        int digits,
        BatesPosition position,
        int fontSize,
        double marginInches,
        string? confidentialityLabel,
        bool skipFirstPage,
        bool counterAdvancesOnSkippedPages,
        bool allowSignedInput,
        OutputMode outputMode,
        string outputSuffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string? watermarkText,
        IProgress<BatesProgress> progress,
        CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new BatesResult();
        // A start number of zero or below is raised to 1, so numbering never begins below 1.
        int nextNumber = Math.Max(1, startNumber);
        // Tracks whether any file has been stamped yet, so the batch's FirstNumber comes from the
        // first successful file rather than from the first file in the list.
        var numberingStarted = false;
        // With subfolders preserved, all outputs share one computed root. Otherwise this stays
        // empty and each file falls back to its own SourceRoot.
        string effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new BatesProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Stamping {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new BatesFileResult { Name = file.Name };
            try
            {
                var outputRoot = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath,
                    outputMode,
                    outputSuffix,
                    folder,
                    preserveSubfolders,
                    outputRoot);

                var outDir = Path.GetDirectoryName(outputPath);
                // Creates the target directory first, because the stamping call writes straight to
                // outputPath.
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }

                var options = new Seltevan.PdfEditor.BatesStampOptions
                {
                    Prefix = prefix ?? string.Empty,
                    Suffix = suffix ?? string.Empty,
                    StartNumber = nextNumber,
                    Digits = digits,
                    Position = MapPosition(position),
                    FontSize = fontSize,
                    MarginInches = (float)marginInches,
                    ConfidentialityLabel = string.IsNullOrWhiteSpace(confidentialityLabel) ? null : confidentialityLabel,
                    SkipFirstPage = skipFirstPage,
                    CounterAdvancesOnSkippedPages = counterAdvancesOnSkippedPages,
                    AllowSignedInput = allowSignedInput
                };

                var stampRes = await Seltevan.PdfEditor.PdfBatesStamp.ApplyBatesStampAsync(file.FullPath, outputPath, options, ct);

                fileResult.OutputPath = outputPath;
                fileResult.FirstNumber = stampRes.FirstNumber;
                fileResult.LastNumber = stampRes.LastNumber;
                fileResult.PagesStamped = stampRes.PagesStamped;
                fileResult.Success = true;
                // Warnings are copied only when the list is non-null and non-empty.
                if (stampRes.Warnings is { Count: > 0 })
                {
                    fileResult.Warnings.AddRange(stampRes.Warnings);
                }

                if (!numberingStarted)
                {
                    result.FirstNumber = stampRes.FirstNumber;
                    numberingStarted = true;
                }

                result.LastNumber = stampRes.LastNumber;
                result.TotalPagesStamped += stampRes.PagesStamped;
                // Moves the shared counter forward. For example, if this file was stamped 1 to 12,
                // the next file starts at 13. A file that fails before this line leaves the
                // counter unchanged, so the next file reuses those numbers.
                nextNumber = stampRes.LastNumber + 1;

                // The watermark goes onto the already-stamped output. If it throws, the generic
                // catch marks the file failed, but the counter and LastNumber have already
                // advanced.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                {
                    await ApplyWatermarkAsync(outputPath, watermarkText);
                }

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrows so cancellation ends the batch instead of being counted as a failed
                // file. The finally block still records this file's entry.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var msg = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = msg;
                result.FileErrors.Add((file.Name, msg));
                _messages.AddError($"{file.Name}: {msg}");
            }
            finally
            {
                // Every file gets an entry, whether it succeeded or failed.
                result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        // Reports an index equal to the file count, which marks completion.
        progress.Report(new BatesProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// Any value not listed, including BottomRight, maps to BottomRight.
    /// </summary>
    public static Seltevan.PdfEditor.BatesPosition MapPosition(BatesPosition position) => position switch
    {
        BatesPosition.TopLeft => Seltevan.PdfEditor.BatesPosition.TopLeft,
        BatesPosition.TopCenter => Seltevan.PdfEditor.BatesPosition.TopCenter,
        BatesPosition.TopRight => Seltevan.PdfEditor.BatesPosition.TopRight,
        BatesPosition.BottomLeft => Seltevan.PdfEditor.BatesPosition.BottomLeft,
        BatesPosition.BottomCenter => Seltevan.PdfEditor.BatesPosition.BottomCenter,
        _ => Seltevan.PdfEditor.BatesPosition.BottomRight,
    };

    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = new Seltevan.PdfEditor.PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.3,
            Position = Seltevan.PdfEditor.WatermarkPosition.Across
        };
        // The watermark is written to a uniquely named temp file. It is copied over the stamped
        // file only after AddTextAsync completes, and the finally block deletes the temp file
        // whether or not the copy succeeds.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await Seltevan.PdfEditor.PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
