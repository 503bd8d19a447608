/*
 * Applies a text watermark to each PDF in a batch and gathers per-file results, counts and timing.
 * ExecuteAsync parses the color and page range once, then for each file works out an output path,
 * creates its folder, calls PdfWatermark.AddTextAsync and, if asked, stamps a second trial text
 * over the written output. A failure in one file is recorded and the loop continues, but
 * cancellation stops the whole batch. Placement mapping, hex color parsing and page range parsing
 * are static helpers with fixed fallbacks for bad input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Wraps <see cref="Seltevan.PdfEditor.PdfWatermark"/> with batch processing,
/// color parsing, page range parsing, and per-file error handling.
/// </summary>
public class WatermarkService
{
    /// <summary>
    /// Receives one error line per failed file, in the form "name: message".
    /// </summary>
    private readonly IMessageService _messages;

    public WatermarkService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// The returned result holds one WatermarkFileResult per file attempted, in input order,
    /// whether it succeeded or failed.
    /// </summary>
    public async Task<WatermarkResult> ExecuteAsync(
        List<PdfFileItem> files,
        string text,
        WatermarkPlacement placement,
        double fontSize,
        double opacity,
        string colorHex,
        string? pageRange,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyTrialWatermark,
        string? trialWatermarkText,
        IProgress<WatermarkProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new WatermarkResult();

        // Both are parsed once and shared by every file's options, so a bad color or range affects
        // the whole batch the same way.
        var color = ParseHexColor(colorHex);
        var pages = ParsePageRange(pageRange);

        // With subfolders preserved, all files share one root computed across the whole list;
        // otherwise each file falls back to its own SourceRoot when the output path is resolved.
        string effectiveRoot = preserveSubfolders
            ? RenameService.ComputeCommonRoot(files)
            : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            // Checked before each file, so a cancel takes effect between files as well as inside
            // AddTextAsync.
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            progress.Report(new WatermarkProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Watermarking {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new WatermarkFileResult { FileName = file.Name };
            try
            {
                // A non-empty shared root wins over the file's own SourceRoot.
                string root = !string.IsNullOrEmpty(effectiveRoot)
                    ? effectiveRoot
                    : file.SourceRoot;

                string outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder,
                    preserveSubfolders, root);

                string? outDir = Path.GetDirectoryName(outputPath);
                // The output folder may not exist yet, for example a mirrored subfolder under the
                // output folder.
                if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                {
                    Directory.CreateDirectory(outDir);
                }

                var options = new PdfWatermarkOptions
                {
                    Position = MapPlacement(placement),
                    FontSize = fontSize,
                    Opacity = Math.Clamp(opacity, 0.0, 1.0),
                    TextColor = color,
                    PageRange = pages
                };

                var wmResult = await PdfWatermark.AddTextAsync(
                    file.FullPath, outputPath, text, options, ct);

                fileResult.OutputPath = outputPath;
                fileResult.PagesWatermarked = wmResult.PagesWatermarked;
                fileResult.TotalPages = wmResult.TotalPages;
                fileResult.Success = true;
                result.TotalPagesWatermarked += wmResult.PagesWatermarked;

                if (applyTrialWatermark && !string.IsNullOrEmpty(trialWatermarkText))
                {
                    // Runs on the file just written, after the main stamp's success fields are
                    // set.
                    await ApplyTrialWatermarkAsync(outputPath, trialWatermarkText);
                }

                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation ends the batch instead of being counted as a file
                // failure; no partial result is returned.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                string friendly = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = friendly;
                result.FileErrors.Add((file.Name, friendly));
                _messages.AddError($"{file.Name}: {friendly}");
            }
            finally
            {
                // Runs on success and failure alike.
                result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        // An index equal to the file count marks the batch as finished.
        progress.Report(new WatermarkProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });
        return result;
    }

    /// <summary>
    /// Any placement not listed here maps to Bottom.
    /// </summary>
    public static WatermarkPosition MapPlacement(WatermarkPlacement placement) =>
        placement switch
        {
            WatermarkPlacement.Top => WatermarkPosition.Top,
            WatermarkPlacement.Bottom => WatermarkPosition.Bottom,
            WatermarkPlacement.Center => WatermarkPosition.Center,
            WatermarkPlacement.Across => WatermarkPosition.Across,
            _ => WatermarkPosition.Bottom
        };

    private static PdfColor ParseHexColor(string? hex)
    {
        // Blank, wrong-length or non-hex input falls back to light gray (0.75, 0.75, 0.75).
        if (string.IsNullOrWhiteSpace(hex))
        {
            return new PdfColor(0.75, 0.75, 0.75); // default gray
        }

        string clean = hex.Trim();
        if (clean.StartsWith("#"))
        {
            clean = clean[1..];
        }

        // Only six-digit RRGGBB is accepted; three-digit shorthand such as "fff" gets the gray
        // fallback.
        if (clean.Length != 6)
        {
            return new PdfColor(0.75, 0.75, 0.75);
        }

        try
        {
            // Each byte is scaled to 0..1, e.g. "#FF8000" gives r=1.0, g=128/255≈0.502, b=0.0.
            double r = Convert.ToInt32(clean[..2], 16) / 255.0;
            double g = Convert.ToInt32(clean.Substring(2, 2), 16) / 255.0;
            double b = Convert.ToInt32(clean.Substring(4, 2), 16) / 255.0;
            return new PdfColor(r, g, b);
        }
        catch
        {
            return new PdfColor(0.75, 0.75, 0.75);
        }
    }

    /// <summary>
    /// Parses a page range string into explicit 1-based page numbers.
    /// Format: "1-5,8,10-12". Returns null if blank (all pages).
    /// </summary>
    private static int[]? ParsePageRange(string? range)
    {
        if (string.IsNullOrWhiteSpace(range))
        {
            return null;
        }

        // A set removes pages that overlapping parts repeat, e.g. "1-3,2" yields 1,2,3 once each.
        var set = new HashSet<int>();
        foreach (string part in range.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // A leading minus such as "-3" leaves an empty lower bound, which fails to parse, so
            // the part is ignored.
            if (part.Contains('-'))
            {
                // Limited to two pieces, so "1-2-3" gives "1" and "2-3", and the second fails to
                // parse.
                string[] bounds = part.Split('-', 2);
                if (int.TryParse(bounds[0], out int lo) && int.TryParse(bounds[1], out int hi))
                {
                    // Reversed bounds are swapped, so "5-3" covers 3, 4 and 5.
                    if (lo > hi)
                    {
                        (lo, hi) = (hi, lo);
                    }
                    for (int p = lo; p <= hi; p++)
                    {
                        // Zero and negative pages are dropped, so "-0-2"-style ranges reaching
                        // below 1 keep only 1 and up.
                        if (p > 0)
                        {
                            set.Add(p);
                        }
                    }
                }
            }
            else if (int.TryParse(part, out int single) && single > 0)
            {
                set.Add(single);
            }
        }

        // If nothing valid remains, null is returned, the same as a blank range.
        return set.Count == 0 ? null : set.OrderBy(p => p).ToArray();
    }

    /// <summary>
    /// Applies a small "Trial" watermark after the main watermark is added, by
    /// opening the output file and stamping the trial text in the bottom-right.
    /// Operates on the already-written output.
    /// </summary>
    private static async Task ApplyTrialWatermarkAsync(string filePath, string watermarkText)
    {
        var opts = new PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.30,
            Position = WatermarkPosition.Bottom
        };

        // The output is both the source and the destination here, so the stamp is written to a
        // uniquely named temp file and then copied back over the original.
        string temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(
                filePath, temp, watermarkText, opts, CancellationToken.None);
            // Overwrite replaces the main watermarked output with the version carrying the trial
            // text.
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // The temp file is removed whether the stamp or copy succeeded or threw.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
