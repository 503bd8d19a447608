/*
 * Checks PDF files against a chosen PDF/A level, or converts them to it, one file at a time. Both
 * batch methods read each file with shared access and map the app's level enum to the library's.
 * Each file gets an entry with a status and issues in one result, and passes, fails and errors are
 * counted. Conversion writes the converted bytes to a resolved output path and then validates
 * those same bytes again. Exceptions other than cancellation become an "Error" entry, are sent to
 * the message service, and the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using PdfALevel = PdfBatchEditor.Models.PdfALevel;

namespace PdfBatchEditor.Services;

public class PdfAService
{
    private readonly IMessageService _messages;

    public PdfAService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Only reads files and never writes output. Status is "Pass" or "Fail", taken from the
    /// validator's IsCompliant flag.
    /// </summary>
    public async Task<PdfAResult> ValidateAsync(
        List<PdfFileItem> files,
        PdfALevel level,
        IProgress<PdfAProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new PdfAResult();

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new PdfAProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Validating {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var sourceBytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                var libLevel = MapLevel(level);
                var validationResult = PdfAConverter.Validate(sourceBytes, libLevel);

                // DetectedLevel holds the name of the level that was requested and checked, not a
                // level read from the file.
                var fileResult = new PdfAFileResult
                {
                    Name = file.Name,
                    Status = validationResult.IsCompliant ? "Pass" : "Fail",
                    DetectedLevel = level.ToString()
                };

                // A null violation list yields no issues. Otherwise every violation becomes an
                // issue with Severity "Error", and null codes or messages become empty strings.
                if (validationResult.Violations != null)
                {
                    foreach (var v in validationResult.Violations)
                    {
                        fileResult.Issues.Add(new PdfAIssue
                        {
                            Code = v.Code ?? string.Empty,
                            Description = v.Message ?? string.Empty,
                            Severity = "Error",
                            Fixable = v.CanAutoFix
                        });
                    }
                }

                result.FileResults.Add(fileResult);
                if (validationResult.IsCompliant) result.PassCount++;
                else result.FailCount++;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed file still gets a result entry with Status "Error" and the short
                // exception text as its only issue, so it is listed beside the others. It counts
                // in FilesFailed but in neither PassCount nor FailCount.
                result.FilesFailed++;
                var msg = ExceptionFormatting.FormatShort(ex);
                result.FileResults.Add(new PdfAFileResult
                {
                    Name = file.Name,
                    Status = "Error",
                    Issues = new List<PdfAIssue> { new PdfAIssue { Description = msg, Severity = "Error" } }
                });
                _messages.AddError(file.Name + ": " + msg);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        // The closing report sets CurrentFileIndex to the file count, one past the last zero-based
        // index reported in the loop.
        progress.Report(new PdfAProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// Each written output is validated: a compliant one counts toward PassCount, one with
    /// violations the converter could not fix toward FailCount, with those violations as issues.
    /// </summary>
    public async Task<PdfAResult> ConvertAsync(
        List<PdfFileItem> files,
        PdfALevel level,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        IProgress<PdfAProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new PdfAResult();
        // The root is chosen as in the optimizer: a batch-wide common root when preserving
        // subfolders, otherwise each file's own SourceRoot.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            // Cancellation is checked before each file and passed to the read and the write. The
            // rethrow below lets it end the batch instead of counting it as an error.
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new PdfAProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Converting {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                var root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, root);

                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var sourceBytes = await ReadFileBytesSharedAsync(file.FullPath, ct);
                var libLevel = MapLevel(level);
                // Conversion works on bytes in memory. The same bytes are written and then
                // revalidated, so the file on disk is not read back.
                var convertedBytes = PdfAConverter.Convert(sourceBytes, libLevel);

                await File.WriteAllBytesAsync(outputPath, convertedBytes, ct);

                // Violations the converter cannot fix (e.g. unembedded fonts) remain in the output.
                var remaining = PdfAConverter.Validate(convertedBytes, libLevel);
                // The output file stays written even when the status ends up "Fail".
                var fileResult = new PdfAFileResult
                {
                    Name = file.Name,
                    Status = remaining.IsCompliant ? "Converted" : "Fail",
                    DetectedLevel = level.ToString()
                };
                foreach (var v in remaining.Violations)
                    fileResult.Issues.Add(new PdfAIssue { Code = v.Code ?? string.Empty, Description = v.Message ?? string.Empty, Severity = "Error", Fixable = v.CanAutoFix });

                result.FileResults.Add(fileResult);
                if (remaining.IsCompliant) result.PassCount++;
                else result.FailCount++;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var msg = ExceptionFormatting.FormatShort(ex);
                result.FileResults.Add(new PdfAFileResult
                {
                    Name = file.Name,
                    Status = "Error",
                    Issues = new List<PdfAIssue> { new PdfAIssue { Description = msg, Severity = "Error" } }
                });
                _messages.AddError(file.Name + ": " + msg);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new PdfAProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>
    /// Any value the switch does not list falls back to PDF/A-2b.
    /// </summary>
    private static Seltevan.PdfEditor.PdfALevel MapLevel(PdfALevel level) => level switch
    {
        PdfALevel.PdfA1b => Seltevan.PdfEditor.PdfALevel.PdfA1b,
        PdfALevel.PdfA2b => Seltevan.PdfEditor.PdfALevel.PdfA2b,
        PdfALevel.PdfA3b => Seltevan.PdfEditor.PdfALevel.PdfA3b,
        _ => Seltevan.PdfEditor.PdfALevel.PdfA2b
    };

    /// <summary>
    /// FileShare.ReadWrite lets the read succeed while another process has the file open for
    /// writing. The buffer is sized from the length at open time, and ReadExactlyAsync throws
    /// EndOfStreamException if fewer bytes arrive.
    /// </summary>
    private static async Task<byte[]> ReadFileBytesSharedAsync(string path, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var buffer = new byte[fs.Length];
        await fs.ReadExactlyAsync(buffer, ct);
        return buffer;
    }
}
