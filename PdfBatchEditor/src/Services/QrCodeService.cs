/*
 * Stamps barcodes or QR codes on a batch of PDFs one file at a time and gathers per-file and total
 * results. Each file's output path is resolved and its folder created, then the library draws the
 * stamp and the outcome is recorded. A trial watermark goes on top last when requested.
 * Cancellation stops the whole batch, while any other exception is logged and counted against that
 * file only. TrialWatermark keeps the watermark style in one shared place.
 */
using PdfBatchEditor.Models;
using System.Diagnostics;
using System.IO;

namespace PdfBatchEditor.Services;

// Barcode and QR code stamping. The stamp is an edit, not an export format,
// so one call handles one file and the batch loop just calls it.
internal static class TrialWatermark
{
    /// <summary>
    /// Builds a new color object on every access.
    /// </summary>
    internal static Seltevan.PdfEditor.PdfColor Color => new(0.2, 0.2, 0.2);

    // One place, so the preview box and the stamped file cannot drift apart.
    internal const double FontSize = 20;
    internal const double Opacity = 0.55;

    /// <summary>
    /// Returns a fresh options object on each call, so callers can change theirs without affecting
    /// others.
    /// </summary>
    internal static Seltevan.PdfEditor.PdfWatermarkOptions Options() => new()
    {
        FontSize = FontSize,
        Opacity = Opacity,
        TextColor = Color,
        Position = Seltevan.PdfEditor.WatermarkPosition.Across,
    };
}

public class QrCodeService
{
    private readonly IMessageService _messages;

    public QrCodeService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<QrCodeResult> ExecuteAsync(
        List<PdfFileItem> files,
        QrCodeSettings settings,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyTrialWatermark,
        string trialWatermarkText,
        IProgress<QrCodeProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new QrCodeResult();

        string effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            // Checked only between files; during a file, the token is passed on to the stamp call.
            ct.ThrowIfCancellationRequested();
            PdfFileItem file = files[i];

            progress.Report(new QrCodeProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Adding codes to {file.Name} ({i + 1}/{files.Count})",
            });

            // Created before the try so the finally block can record it whether the file succeeds
            // or fails.
            var fileResult = new QrCodeFileResult { FileName = file.Name, SourcePath = file.FullPath };

            try
            {
                string rootDirectory = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                string outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, rootDirectory);

                string outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                Seltevan.PdfEditor.QrStampResult stamp = await Seltevan.PdfEditor.PdfQrStamp.ApplyQrStampAsync(
                    file.FullPath, outputPath, settings.ToOptions(Path.GetFileName(file.FullPath)), ct);

                fileResult.OutputPath = outputPath;
                fileResult.CodesDrawn = stamp.CodesDrawn;
                // Empty when the stamp drew no codes.
                fileResult.FirstContent = stamp.Codes.Count > 0 ? stamp.Codes[0].Content : string.Empty;
                fileResult.Warnings = string.Join(" ", stamp.Warnings);
                fileResult.Success = true;
                result.TotalCodes += stamp.CodesDrawn;

                // A stamp can succeed and still come with warnings, so they reach the log too.
                foreach (string w in stamp.Warnings)
                    _messages.AddWarning(file.Name + ": " + w);

                // Last, so the watermark is written over the saved stamps. Trial copies only.
                if (applyTrialWatermark && !string.IsNullOrEmpty(trialWatermarkText))
                    await ApplyTrialWatermarkAsync(outputPath, trialWatermarkText);

                // Counted only after the watermark step. If the watermark throws, the catch marks
                // the file failed even though the stamped output was already written.
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Must come before the general catch, or cancellation would be logged as a file
                // error and the loop would go on.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                string error = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = error;
                _messages.AddError(file.Name + ": " + error);
            }
            finally
            {
                result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        // Final report with the index equal to the total and no file name.
        progress.Report(new QrCodeProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done",
        });

        return result;
    }

    private static async Task ApplyTrialWatermarkAsync(string filePath, string watermarkText)
    {
        // The "N" format gives 32 hex digits with no hyphens, so parallel calls never share a temp
        // file.
        string temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            // Reads the stamped file and writes to the temp path, then copies over the original.
            // Uses CancellationToken.None, so this step cannot be cancelled once started.
            await Seltevan.PdfEditor.PdfWatermark.AddTextAsync(
                filePath, temp, watermarkText, TrialWatermark.Options(), CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // Deletes the temp file whether the watermark or the copy succeeded or threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
