/*
 * Reads, rewrites and removes PDF metadata for a batch of files, reporting per-file outcomes
 * instead of stopping at the first failure. InspectAsync merges several readers into one editable
 * MetadataInspection row per file. ApplyAsync turns those rows back into an info dictionary and
 * passes each file through a chain of temporary copies (info write, optional XMP write, optional
 * watermark) before copying the result to its resolved output path. ScrubAsync strips metadata
 * straight into the output path. Both write methods resolve output locations the same way, share
 * the watermark helper and fill a MetadataResult with counts, errors and elapsed time.
 */
using System.Diagnostics;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Inspects, edits, syncs and scrubs PDF metadata in the document information
/// dictionary and (optionally) the catalog XMP packet.
/// </summary>
public class MetadataService
{
    /// <summary>
    /// Receives one error line per failed file from ApplyAsync and ScrubAsync, in addition to the
    /// error stored in the result.
    /// </summary>
    private readonly IMessageService _messages;

    public MetadataService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Reads every metadata surface of each file for the editable listing:
    /// the /Info dictionary, the catalog XMP packet, and simple GPS /
    /// AcroForm / signature flags.
    /// </summary>
    public async Task<List<MetadataInspection>> InspectAsync(
        List<PdfFileItem> files, CancellationToken ct)
    {
        // One entry is added per input file, in input order, even when reading that file fails.
        var results = new List<MetadataInspection>();
        foreach (var file in files)
        {
            // Cancellation is checked between files, so a file already being read is finished or
            // fails before the loop stops.
            ct.ThrowIfCancellationRequested();
            var entry = new MetadataInspection
            {
                FileName = file.Name,
                FullPath = file.FullPath
            };

            // Any failure in the reads below is stored on the entry as LoadError; fields filled
            // before the failure keep their values.
            try
            {
                PdfDocumentInfo docInfo = await PdfInspector.InspectAsync(file.FullPath, ct);
                // Values from the inspector take precedence; the /Info dictionary read further
                // down only fills fields left null here.
                entry.Title = docInfo.Title;
                entry.Author = docInfo.Author;
                entry.Producer = docInfo.Producer;
                entry.Creator = docInfo.Creator;
                entry.CreationDate = docInfo.CreationDate;
                entry.ModificationDate = docInfo.ModificationDate;
                entry.HasAcroForm = docInfo.HasFormFields;
                entry.HasDigitalSignature = docInfo.HasDigitalSignatures;

                PdfMetadataInfo meta = await PdfXmpMetadata.ExtractAsync(file.FullPath, ct);
                entry.XmpXml = meta.XmpXml;
                entry.HasInfoDict = meta.HasInfo;

                PdfInfoDict? info = meta.Info;
                if (info != null)
                {
                    // Subject and Keywords come only from /Info, since the inspector result
                    // supplies neither.
                    entry.Subject = info.Subject;
                    entry.Keywords = info.Keywords;
                    // For example, an inspector Title of null and an /Info Title of "Report"
                    // leaves "Report"; a non-null inspector Title is kept.
                    entry.Title ??= info.Title;
                    entry.Author ??= info.Author;
                    entry.Producer ??= info.Producer;
                    entry.Creator ??= info.Creator;
                    entry.CreationDate ??= info.CreationDate;
                    entry.ModificationDate ??= info.ModificationDate;
                    // The custom keys are copied into a new dictionary, so edits to the row do not
                    // change the extracted dictionary.
                    if (info.Custom is { Count: > 0 })
                        entry.Custom = new Dictionary<string, string>(info.Custom);
                }

                PdfStructureDump dump = await PdfInspector.DumpStructureAsync(file.FullPath, ct);
                entry.HasEmbeddedFiles = dump.HasEmbeddedFiles;
                // The structure dump can only turn these flags on, never clear a true value set by
                // the inspector.
                if (dump.HasDigitalSignature) entry.HasDigitalSignature = true;
                if (dump.HasAcroForm) entry.HasAcroForm = true;

                // GPS detection on the XMP part.
                entry.HasXmp = DetectXmp(file.FullPath);
                // The short-circuit skips a second full read of the file when no XMP packet was
                // found, so GPS is only reported for files with XMP.
                entry.HasGps = entry.HasXmp && DetectGps(file.FullPath);
            }
            catch (Exception ex)
            {
                entry.LoadError = ExceptionFormatting.FormatShort(ex);
            }

            results.Add(entry);
        }

        return results;
    }

    /// <summary>
    /// Writes the edited metadata to each PDF: the /Info dictionary, an
    /// optional XMP packet next to it, and an optional watermark stamp.
    /// </summary>
    public async Task<MetadataResult> ApplyAsync(
        List<PdfFileItem> files,
        IReadOnlyList<MetadataInspection> edits,
        OutputMode outputMode,
        string? outputSuffix,
        string? folder,
        bool preserveSubfolders,
        bool syncXmp,
        bool applyWatermark,
        string? watermarkText,
        IProgress<MetadataProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new MetadataResult();

        // One edit row per file (duplicate sources collapse to the first).
        var byPath = edits
            .GroupBy(e => e.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // With preserveSubfolders, every file is placed relative to one common root of the whole
        // batch; otherwise each file falls back to its own SourceRoot.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new MetadataProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Writing metadata to {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new MetadataFileResult { FileName = file.Name };

            // A file without a matching row is recorded as skipped before the try block, so none
            // of the cleanup below runs for it.
            if (!byPath.TryGetValue(file.FullPath, out MetadataInspection? edit))
            {
                fileResult.Skipped = true;
                fileResult.Error = "No metadata row for this file — scan or import first.";
                result.FilesSkipped++;
                result.FileResults.Add(fileResult);
                continue;
            }

            // temp always names the current working copy; each stage replaces it, and the finally
            // block deletes whichever copy it names last.
            string? temp = null;
            try
            {
                var baseRoot = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, outputSuffix, folder, preserveSubfolders, baseRoot);

                var dir = Path.GetDirectoryName(outputPath);
                // The output folder is created up front so the final copy does not fail on a
                // missing directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Built once and used for the /Info write, the XMP packet and the field count, so
                // all three see the same trimmed values.
                PdfInfoDict info = BuildInfoDict(edit);
                temp = Path.Combine(Path.GetTempPath(), $"pbe_md_{Guid.NewGuid():N}.pdf");

                var wroteInfo = false;
                // When the row reports no /Info dictionary, the info write is not attempted and
                // the XMP-only path is taken directly.
                if (edit.HasInfoDict)
                {
                    try
                    {
                        await PdfXmpMetadata.SetInfoAsync(file.FullPath, temp, info, ct);
                        wroteInfo = true;
                    }
                    catch (InvalidOperationException ex) when (IsMissingInfoDictionary(ex))
                    {
                        // fall through to the XMP-only path below
                    }
                }

                if (!wroteInfo)
                {
                    // Without XMP there is nowhere to store the metadata, so the file fails with a
                    // message telling the user which option to turn on.
                    if (!syncXmp)
                        throw new InvalidOperationException(
                            "This PDF has no /Info dictionary, which cannot be created. Turn on \"Also write XMP\" to store the metadata as XMP instead.");
                    // The untouched source becomes the working copy, so the XMP step below still
                    // has an input file.
                    File.Copy(file.FullPath, temp, overwrite: true);
                    fileResult.InfoSkipped = true;
                    result.FilesXmpOnly++;
                }

                if (syncXmp)
                {
                    var xmpTemp = Path.Combine(Path.GetTempPath(), $"pbe_xmp_{Guid.NewGuid():N}.pdf");
                    try
                    {
                        // The new packet is built from the row's existing XMP text together with
                        // the info values.
                        var xmp = XmpMetadataWriter.Build(edit.XmpXml, info);
                        await PdfXmpMetadata.SetXmpAsync(temp, xmpTemp, xmp, ct);
                        // The previous working copy is deleted only after the XMP write succeeds,
                        // and temp then points at the new file.
                        File.Delete(temp);
                        temp = xmpTemp;
                    }
                    catch
                    {
                        // On failure the partial XMP copy is removed here, while the older working
                        // copy is still named by temp and removed by the outer finally.
                        if (File.Exists(xmpTemp)) File.Delete(xmpTemp);
                        throw;
                    }
                }

                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkAsync(temp, watermarkText!);

                // The output is only written after every stage succeeded; a failure in any earlier
                // stage leaves the output path untouched.
                File.Copy(temp, outputPath, overwrite: true);

                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                fileResult.FieldsWritten = CountFieldsWritten(info);
                result.TotalFieldsWritten += fileResult.FieldsWritten;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var message = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = message;
                result.FileErrors.Add((file.Name, message));
                _messages.AddError($"{file.Name}: {message}");
            }
            finally
            {
                if (temp != null && File.Exists(temp))
                {
                    // Cleanup errors are ignored so they cannot replace the file's real outcome.
                    try { File.Delete(temp); } catch { }
                }

                if (!fileResult.Skipped)
                    result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        // The closing report sets the index to the file count to signal that all files have been
        // handled.
        progress.Report(new MetadataProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>Converts an edited grid row to the write-side info dictionary.</summary>
    private static PdfInfoDict BuildInfoDict(MetadataInspection edit)
    {
        // Dates are copied as they are, while every text field is trimmed, and blank text becomes
        // null.
        var info = new PdfInfoDict
        {
            Title = TrimOrNull(edit.Title),
            Author = TrimOrNull(edit.Author),
            Subject = TrimOrNull(edit.Subject),
            Keywords = TrimOrNull(edit.Keywords),
            Creator = TrimOrNull(edit.Creator),
            Producer = TrimOrNull(edit.Producer),
            CreationDate = edit.CreationDate,
            ModificationDate = edit.ModificationDate
        };
        // Custom entries are copied only when present, so an empty set leaves the dictionary's
        // Custom unset.
        if (edit.Custom.Count > 0)
            info.Custom = new Dictionary<string, string>(edit.Custom);
        return info;
    }

    /// <summary>Trims a grid cell value; blank clears the field.</summary>
    internal static string? TrimOrNull(string? v)
        => string.IsNullOrWhiteSpace(v) ? null : v!.Trim();

    private static bool IsMissingInfoDictionary(InvalidOperationException ex)
        => ex.Message.Contains("/Info", StringComparison.Ordinal);

    /// <summary>Counts the fields that hold a value in the final dictionary.</summary>
    private static int CountFieldsWritten(PdfInfoDict info)
    {
        var count = 0;
        if (!string.IsNullOrWhiteSpace(info.Title)) count++;
        if (!string.IsNullOrWhiteSpace(info.Author)) count++;
        if (!string.IsNullOrWhiteSpace(info.Subject)) count++;
        if (!string.IsNullOrWhiteSpace(info.Keywords)) count++;
        if (!string.IsNullOrWhiteSpace(info.Creator)) count++;
        if (!string.IsNullOrWhiteSpace(info.Producer)) count++;
        if (info.CreationDate != null) count++;
        if (info.ModificationDate != null) count++;
        return count;
    }

    /// <summary>
    /// Removes the /Info dictionary and the XMP catalog packet from each
    /// file (metadata scrub).
    /// </summary>
    public async Task<MetadataResult> ScrubAsync(
        List<PdfFileItem> files,
        OutputMode outputMode,
        string? outputSuffix,
        string? folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string? watermarkText,
        IProgress<MetadataProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new MetadataResult();

        // Output paths are resolved exactly as in ApplyAsync, so both operations place files the
        // same way for the same options.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new MetadataProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Scrubbing {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new MetadataFileResult { FileName = file.Name };

            try
            {
                var baseRoot = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, outputSuffix, folder, preserveSubfolders, baseRoot);

                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // The count is taken from the source before removal, since the output no longer
                // holds these fields afterwards.
                var fieldsRemoved = CountFieldsToRemove(file.FullPath);

                // Unlike ApplyAsync, the source is written straight to the output path with no
                // intermediate copy.
                await PdfXmpMetadata.RemoveAllAsync(file.FullPath, outputPath, ct);

                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkAsync(outputPath, watermarkText!);

                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                fileResult.FieldsRemoved = fieldsRemoved;
                result.TotalFieldsRemoved += fieldsRemoved;
                result.FilesProcessed++;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                var message = ExceptionFormatting.FormatShort(ex);
                fileResult.Success = false;
                fileResult.Error = message;
                result.FileErrors.Add((file.Name, message));
                _messages.AddError($"{file.Name}: {message}");
            }
            finally
            {
                // Every file, whether it succeeded or failed, gets exactly one result entry.
                result.FileResults.Add(fileResult);
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new MetadataProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done"
        });

        return result;
    }

    /// <summary>Counts the user-visible /Info fields currently present.</summary>
    private static int CountFieldsToRemove(string path)
    {
        try
        {
            PdfDocumentInfo info = PdfInspector.Inspect(path);
            var count = 0;
            if (!string.IsNullOrWhiteSpace(info.Title)) count++;
            if (!string.IsNullOrWhiteSpace(info.Author)) count++;
            if (!string.IsNullOrWhiteSpace(info.Producer)) count++;
            if (!string.IsNullOrWhiteSpace(info.Creator)) count++;
            if (info.CreationDate != null) count++;
            if (info.ModificationDate != null) count++;
            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>True when the file has an XMP packet in its catalog.</summary>
    private static bool DetectXmp(string path)
    {
        try
        {
            // Loads the whole file and searches the raw bytes as ASCII text; both markers must
            // appear somewhere in the file, not necessarily in the same object.
            var bytes = File.ReadAllBytes(path);
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            return text.Contains("/Metadata", StringComparison.Ordinal)
                   && text.Contains("x:xmpmeta", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when the file's XMP carries GPS position fields.</summary>
    private static bool DetectGps(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            // The search is case-insensitive, and a match on any one of the three names anywhere
            // in the file is enough.
            return text.Contains("GPSLatitude", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("GPSLongitude", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("exif:GPS", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds text as a watermark — diagonal and translucent.
    /// </summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        // These values are fixed and cannot be set by the caller.
        var watermarkOptions = new PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.30,   // translucent so the document text stays readable
            Position = WatermarkPosition.Across
        };

        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            // The stamp is written to a separate temporary file and then copied over the input, so
            // a failed stamp leaves the input as it was; the finally block removes the temporary
            // file either way.
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, watermarkOptions, CancellationToken.None);
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
