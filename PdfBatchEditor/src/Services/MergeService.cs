/*
 * Merges the enabled files of a list into one PDF. Each enabled file, with its page range parsed,
 * becomes a merge input in list order. The merged bytes are written to the output path and
 * optionally watermarked in place, and the result carries output size and elapsed time.
 * Cancellation propagates as an exception, while other failures become an error result that is
 * also posted to the message service.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class MergeService
{
    private readonly IMessageService _messages;

    public MergeService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<MergeResult> ExecuteAsync(
        IReadOnlyList<MergeFileItem> files,
        string outputPath,
        bool addBookmarks,
        bool applyWatermark,
        string watermarkText,
        IProgress<MergeProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new MergeResult { OutputPath = outputPath };

        try
        {
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var inputs = new List<PdfMergeInput>();
            for (int i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                // Disabled files are skipped but still counted in TotalFiles and the index, so
                // reported positions can jump, for example from 1/3 straight to 3/3 when the
                // second file is off.
                if (!file.IsEnabled) continue;

                progress.Report(new MergeProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    StatusMessage = $"Reading {file.Name} ({i + 1}/{files.Count})"
                });

                // The parsed range limits which pages of this file enter the merge.
                var rangedPages = FindReplaceService.ParsePageRange(file.PageRange);
                var input = PdfMergeInput.FromFile(file.FullPath, rangedPages);
                inputs.Add(input);
            }

            // Reached when the list is empty or no file is enabled; this return skips Elapsed and
            // the Done report.
            if (inputs.Count == 0)
            {
                result.Error = "No files enabled for merge";
                return result;
            }

            progress.Report(new MergeProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Merging..."
            });

            var merged = await PdfMerger.MergeAsync(inputs, ct);
            await File.WriteAllBytesAsync(outputPath, merged, ct);

            if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
            {
                await ApplyWatermarkAsync(outputPath, watermarkText);
            }

            result.Success = true;
            // This is the length of the merged bytes before any watermark, so it can differ from
            // the size of the file left on disk.
            result.OutputSize = merged.Length;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than recorded as an error.
            throw;
        }
        catch (Exception ex)
        {
            result.Error = ExceptionFormatting.FormatShort(ex);
            _messages.AddError("Merge: " + result.Error);
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new MergeProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });
        return result;
    }

    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = new PdfWatermarkOptions
        {
            FontSize = 10.0,
            Opacity = 0.3,
            Position = WatermarkPosition.Bottom
        };

        // The watermarked copy goes to a uniquely named temp file and replaces the output only
        // once complete; the finally block removes the temp file either way.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
