/*
 * Turns a list of PDF files into one imposed layout file. Each input is read into memory in caller
 * order, and the bytes go to the imposer with options mapped from the settings. The output is
 * written to disk and optionally watermarked in place, and the result records output size, input
 * pages, sheets and elapsed time. Progress is reported before each file, before imposing and at
 * the end. Cancellation propagates as an exception, while any other failure becomes an error
 * result that is also posted to the message service.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class ImpositionService
{
    private readonly IMessageService _messages;

    public ImpositionService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Builds an imposed PDF from <paramref name="files"/> and writes it to
    /// <paramref name="outputPath"/>. The input files are read in the order
    /// supplied by the caller.
    /// </summary>
    public async Task<ImpositionResult> ExecuteAsync(
        IReadOnlyList<PdfFileItem> files,
        string outputPath,
        ImpositionSettings settings,
        bool applyWatermark,
        string watermarkText,
        IProgress<ImpositionProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new ImpositionResult { OutputPath = outputPath };

        try
        {
            // GetDirectoryName yields null or an empty string for a bare file name; in that case
            // no directory is created and the file lands in the working directory.
            var outDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            var inputs = new List<PdfMergeInput>();
            var inputPages = 0;

            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                progress.Report(new ImpositionProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    StatusMessage = $"Reading {file.Name} ({i + 1}/{files.Count})"
                });

                var bytes = await File.ReadAllBytesAsync(file.FullPath, ct);
                inputs.Add(new PdfMergeInput(bytes));

                // Only positive page counts are summed, so a file with an unknown count of zero or
                // less adds nothing to InputPages or to the fallback sheet estimate.
                if (file.Pages > 0)
                {
                    inputPages += file.Pages;
                }
            }

            // Reached only when files is empty; this early return skips the Elapsed timing and the
            // final Done report below.
            if (inputs.Count == 0)
            {
                result.Error = "No files selected";
                return result;
            }

            // CurrentFileIndex equal to the file count marks every file as read.
            progress.Report(new ImpositionProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Imposing pages..."
            });

            var options = new ImpositionOptions
            {
                Rows = settings.Rows,
                Columns = settings.Columns,
                SheetSize = MapSheet(settings.Sheet),
                Landscape = settings.Landscape,
                MarginPoints = settings.MarginPoints,
                GutterPoints = settings.GutterPoints,
                DrawCutLines = settings.DrawCutLines
            };

            var impositionBytes = await PdfImposer.NUpAsync(inputs, options, ct);
            await File.WriteAllBytesAsync(outputPath, impositionBytes, ct);

            if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
            {
                await ApplyWatermarkAsync(outputPath, watermarkText);
            }

            // Measured from disk after the watermark step, so the size includes any watermark.
            result.OutputSize = new FileInfo(outputPath).Length;
            result.InputPages = inputPages;

            try
            {
                // The sheet count is read back from the written file on a worker thread; passing
                // CancellationToken.None means this step is not tied to ct.
                result.SheetsProduced = await Task.Run(() =>
                    PdfInspector.Inspect(outputPath).PageCount, CancellationToken.None);
            }
            catch
            {
                // Fall back to an estimate based on the pages per sheet.
                var perSheet = Math.Max(1, settings.Rows * settings.Columns);
                // Ceiling division: 10 input pages on a 2x2 grid give (10 + 4 - 1) / 4 = 3 sheets;
                // Math.Max keeps a zero-cell grid from dividing by zero.
                result.SheetsProduced = inputPages > 0 ? (inputPages + perSheet - 1) / perSheet : 0;
            }

            result.Success = true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees cancellation rather than a failed result; Elapsed and
            // the Done report are then skipped.
            throw;
        }
        catch (Exception ex)
        {
            result.Error = ExceptionFormatting.FormatShort(ex);
            _messages.AddError("Print Layout: " + result.Error);
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new ImpositionProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// Legal and A4 map directly; every other value falls back to Letter.
    /// </summary>
    private static PdfPageSize MapSheet(ImpositionSheet sheet) => sheet switch
    {
        ImpositionSheet.Legal => PdfPageSize.Legal,
        ImpositionSheet.A4 => PdfPageSize.A4,
        _ => PdfPageSize.Letter
    };

    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = new PdfWatermarkOptions
        {
            FontSize = 10.0,
            Opacity = 0.3,
            Position = WatermarkPosition.Bottom
        };

        // A unique temp name avoids clashes between runs. The output is overwritten only after the
        // watermarked copy is complete, so a watermark failure leaves the unwatermarked file in
        // place and surfaces as an error result.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_imp_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // Runs whether or not the copy succeeded, so the temp file does not linger.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
