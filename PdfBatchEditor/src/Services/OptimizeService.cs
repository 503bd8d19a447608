/*
 * Optimizes a batch of PDF files one at a time and totals the results. ExecuteAsync builds library
 * options from the profile once, resolves each file's output path, reads the file into memory,
 * runs the optimizer, writes the bytes and can then stamp a text watermark onto the written file.
 * Failures other than cancellation are counted and sent to the message service while the loop goes
 * on. Cancellation ends the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class OptimizeService
{
    private readonly IMessageService _messages;

    public OptimizeService(IMessageService messages)
    {
        _messages = messages;
    }

    public async Task<OptimizeResult> ExecuteAsync(
        List<PdfFileItem> files,
        OptimizeProfile profile,
        int imageDpi,
        int jpegQuality,
        bool compressStreams,
        bool removeMetadata,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<OptimizeProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new OptimizeResult();
        // Options are built once before the loop, so every file in the batch gets the same
        // settings.
        var options = BuildOptions(profile, imageDpi, jpegQuality, compressStreams, removeMetadata);
        // With preserveSubfolders, one common root is used for the whole batch. If that comes back
        // empty, each file falls back to its own SourceRoot below.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            // Cancellation is checked before each file. The token also goes to the file read and
            // write, so cancelling mid-file stops there too.
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new OptimizeProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Optimizing {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, root);

                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var sourceBytes = await File.ReadAllBytesAsync(file.FullPath, ct);
                var originalSize = sourceBytes.Length;

                var optimizedBytes = PdfOptimizer.Optimize(sourceBytes, options);

                await File.WriteAllBytesAsync(outputPath, optimizedBytes, ct);

                var optimizedSize = optimizedBytes.Length;
                var saved = originalSize - optimizedSize;

                result.FileResults.Add(new OptimizeFileResult
                {
                    Name = file.Name,
                    OriginalSize = originalSize,
                    OptimizedSize = optimizedSize
                });
                // Growth is clamped. A 500000-byte file that comes out at 520000 bytes adds 0
                // rather than -20000, though its result entry still records both sizes.
                result.TotalBytesSaved += Math.Max(0, saved);

                // The watermark is stamped after the sizes were recorded, so OptimizedSize does
                // not include it.
                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                {
                    await ApplyWatermarkAsync(outputPath, watermarkText);
                }

                result.FilesProcessed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation was rethrown above and is never counted here. Any other error marks
                // the file failed, and the loop moves on. This includes a watermark error raised
                // after the file's size entry was already added.
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new OptimizeProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    private static PdfOptimizeOptions BuildOptions(OptimizeProfile profile, int imageDpi, int jpegQuality, bool compressStreams, bool removeMetadata)
    {
        // Only Custom uses the caller's DPI, quality, compression and metadata values; the other
        // profiles ignore them. Print sets no RemoveDuplicateObjects, and an unknown profile gets
        // an untouched options object, so those values come from the library's defaults. In
        // Custom, an imageDpi of 0 turns downsampling off.
        return profile switch
        {
            OptimizeProfile.Web => new PdfOptimizeOptions
            {
                MaxImageDpi = 72,
                DownsampleImages = true,
                CompressStreams = true,
                RemoveMetadata = true,
                RemoveDuplicateObjects = true
            },
            OptimizeProfile.Balanced => new PdfOptimizeOptions
            {
                MaxImageDpi = 150,
                DownsampleImages = true,
                CompressStreams = true,
                RemoveMetadata = false,
                RemoveDuplicateObjects = true
            },
            OptimizeProfile.Print => new PdfOptimizeOptions
            {
                MaxImageDpi = 300,
                DownsampleImages = false,
                CompressStreams = false,
                RemoveMetadata = false
            },
            OptimizeProfile.Custom => new PdfOptimizeOptions
            {
                MaxImageDpi = imageDpi,
                JpegQuality = jpegQuality,
                DownsampleImages = imageDpi > 0,
                CompressStreams = compressStreams,
                RemoveMetadata = removeMetadata
            },
            _ => new PdfOptimizeOptions()
        };
    }

    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = new PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.3,
            Position = WatermarkPosition.Bottom
        };

        // Stamping writes to a uniquely named temp file, which is then copied over the output, so
        // the library call reads and writes different paths. The finally block deletes the temp
        // file even if stamping or copying throws.
        var tempPath = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, tempPath, watermarkText, options, CancellationToken.None);
            File.Copy(tempPath, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }
}
