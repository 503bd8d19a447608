/*
 * Runs an ordered chain of PDF edits over a batch of files, then optional merge and imposition
 * passes over the results. ExecuteAsync first builds per-run plans: replacement image bytes
 * grouped by source path, redaction entries, optimize options and a Bates counter. For each file
 * it passes a current input path through the per-file steps; each active step writes a fresh temp
 * file that becomes the next input, and the previous temp is deleted. The final file is copied to
 * the resolved output path, and an optional trial stamp goes on either before signing or
 * encryption or at the very end. Per-file failures are recorded instead of thrown, and the failed
 * sources are left out of the merge and imposition passes, which read each file's final output
 * path from a shared map.
 */
using System.Diagnostics;
using System.IO;
using Seltevan.PdfEditor;
using PdfBatchEditor.Models;
using FindReplacePair = PdfBatchEditor.Models.FindReplacePair;

namespace PdfBatchEditor.Services;

public class PipelineService
{
    /// <summary>
    /// Collects warnings, info and errors for the run, because per-file, merge and imposition
    /// failures are reported here rather than thrown to the caller.
    /// </summary>
    private readonly IMessageService _messages;
    private readonly FindReplaceService _findReplaceService;
    private readonly MergeService _mergeService;
    private readonly ImpositionService _impositionService;
    private readonly RedactService _redactService;
    /// <summary>
    /// Only its RemovePriorRevisions flag is read here, and it decides whether a clean rewrite pass
    /// is added to each file.
    /// </summary>
    private readonly BackupService _backupService;

    /// <summary>
    /// Stores the injected services unchanged; no argument is checked for null.
    /// </summary>
    public PipelineService(IMessageService messages, FindReplaceService findReplaceService,
        MergeService mergeService, ImpositionService impositionService,
        RedactService redactService, BackupService backupService)
    {
        _messages = messages;
        _findReplaceService = findReplaceService;
        _mergeService = mergeService;
        _impositionService = impositionService;
        _redactService = redactService;
        _backupService = backupService;
    }

    /// <summary>
    /// The order of stepOrder sets the per-file order; Merge and Imposition always run after every
    /// file, wherever they appear. A step whose config is null, or whose inputs are empty, is
    /// passed over without counting. Only OperationCanceledException escapes from the per-file
    /// loop, merge or imposition. Every other error there becomes a message, a failed file entry or
    /// an unset success flag on the returned result.
    /// </summary>
    public async Task<PipelineResult> ExecuteAsync(
        List<PdfFileItem> files,
        IReadOnlyList<PipelineStepType> stepOrder,
        IReadOnlyList<FindReplacePair> textPairs,
        IReadOnlyList<ImageFindItem> imageReplacements,
        PipelineRedactConfig? redactConfig,
        PipelineOptimizeConfig? optimizeConfig,
        PipelinePdfAConfig? pdfAConfig,
        PipelineSignConfig? signConfig,
        PipelineSecurityConfig? securityConfig,
        PipelineRenameConfig? renameConfig,
        PipelineBatesConfig? batesConfig,
        PipelineMetadataConfig? metadataConfig,
        PipelineWatermarkConfig? watermarkConfig,
        PipelineMergeConfig? mergeConfig,
        PipelineImpositionConfig? impositionConfig,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<PipelineProgress> progress,
        CancellationToken ct,
        bool includeOutlinedText = false)
    {
        // Times the whole run, including the merge and imposition passes; the value is stored in
        // result.Elapsed just before returning.
        var sw = Stopwatch.StartNew();
        var result = new PipelineResult();

        // OCR cannot match regex replacements — surface the limitation once per run.
        if (includeOutlinedText && stepOrder.Contains(PipelineStepType.FindReplace)
            && FindReplaceService.HasOutlinedTextWorkFor(textPairs)
            && textPairs.Any(p => !string.IsNullOrEmpty(p.FindText) && (p.IsRegex || p.IsReplaceRegex)))
        {
            _messages.AddWarning("Regex patterns are not applied to outlined text — the OCR pass matches literal phrases only.");
        }

        // A line break in a replacement is flattened to a space for real text.
        if (stepOrder.Contains(PipelineStepType.FindReplace)
            && FindReplaceService.AnyLineBreakToFlatten(textPairs))
        {
            _messages.AddInfo(FindReplaceService.LineBreakNotice);
        }

        // Steps that run per-file (all but merge and imposition)
        var perFileSteps = stepOrder.Where(s =>
            s != PipelineStepType.Merge && s != PipelineStepType.Imposition).ToList();

        // A Merge or Imposition step listed without its config is silently dropped, the same as if
        // it were absent.
        var hasMerge = stepOrder.Contains(PipelineStepType.Merge) && mergeConfig is not null;
        var hasImposition = stepOrder.Contains(PipelineStepType.Imposition) && impositionConfig is not null;
        // When false, the whole per-file loop is skipped. No file results are then recorded, the
        // output map stays empty, and merge and imposition read the original sources.
        var hasPerFileSteps = perFileSteps.Count > 0;

        // Track output paths for post-processing steps
        var outputPathMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Pre-load replacement image data for image replace step
        var imageFilePlan = new Dictionary<string, List<(byte[] data, int[] indices, ImageScaleMode fit)>>();
        // Pre-plan vector page content replacements: FileGraphicPages is keyed by
        // source path, so each file's targets are exactly that file's scan hits.
        var vectorFilePlan = new Dictionary<string, List<FindReplaceService.VectorReplacementPlanItem>>();
        // Replacement files are read once per run and the same byte arrays are shared by every
        // file they target. Both plan dictionaries use the default case-sensitive key comparison,
        // so the lookup by file.FullPath further down must match the scan's path exactly.
        if (perFileSteps.Contains(PipelineStepType.ImageReplace) && imageReplacements.Count > 0)
        {
            // Keyed by img.Id. If two replacements share an Id, the later read wins. A failed read
            // is reported and leaves that Id absent.
            var replacementData = new Dictionary<int, byte[]>();
            foreach (var img in imageReplacements)
            {
                if (!string.IsNullOrEmpty(img.ReplacementImagePath))
                {
                    try { replacementData[img.Id] = await File.ReadAllBytesAsync(img.ReplacementImagePath, ct); }
                    catch (Exception ex) { _messages.AddError($"Failed to read replacement for {img.Label}: {ExceptionFormatting.FormatShort(ex)}"); }
                }
            }

            foreach (var img in imageReplacements)
            {
                // Replacements with no path, or whose file could not be read, are dropped from
                // both plans. A file targeted only by those gets no plan entry, and its
                // ImageReplace step writes nothing.
                if (!replacementData.ContainsKey(img.Id)) continue;
                var fitMode = MapFitMode(img.FitMode);

                // Vector graphics are matched by signature. Only the keys of FileGraphicPages are
                // used, giving one plan item per file that contains the graphic, whatever pages
                // are listed.
                if (img.IsVector)
                {
                    foreach (var path in img.FileGraphicPages.Keys)
                    {
                        if (!vectorFilePlan.ContainsKey(path))
                            vectorFilePlan[path] = [];
                        vectorFilePlan[path].Add(new FindReplaceService.VectorReplacementPlanItem(
                            replacementData[img.Id], img.GraphicSignature, fitMode));
                    }
                    continue;
                }
                // Raster items carry the image indices found in that file. A file hit by several
                // replacements accumulates several entries, in the order of imageReplacements.
                foreach (var (path, indices) in img.FileImageIndices)
                {
                    if (!imageFilePlan.ContainsKey(path))
                        imageFilePlan[path] = [];
                    imageFilePlan[path].Add((replacementData[img.Id], indices, fitMode));
                }
            }
        }

        // Pre-compute redaction entries
        List<PdfRedaction>? redactions = null;
        // Every pattern is passed as a regex. ReplaceText style supplies the replacement text,
        // BlackBox draws a box with an empty replacement, and any other style gives neither. An
        // empty Patterns list yields an empty list, which the Redact case below then skips.
        if (perFileSteps.Contains(PipelineStepType.Redact) && redactConfig is not null)
        {
            redactions = [.. redactConfig.Patterns.Select(p => new PdfRedaction
            {
                Text = p.Pattern,
                IsRegex = true,
                ReplaceWith = redactConfig.RedactStyle == RedactStyle.ReplaceText
                    ? redactConfig.ReplacementText
                    : string.Empty,
                DrawBox = redactConfig.RedactStyle == RedactStyle.BlackBox
            })];
        }

        // Pre-compute optimization options
        PdfOptimizeOptions? optimizeOptions = null;
        if (perFileSteps.Contains(PipelineStepType.Optimize) && optimizeConfig is not null)
        {
            // Web downsamples to 72 dpi, compresses, strips metadata and removes duplicates. Print
            // keeps 300 dpi with no downsampling or compression. Custom downsamples only when
            // ImageDpi > 0, so 0 turns downsampling off. Any other profile gets 150 dpi. Print and
            // Custom leave RemoveDuplicateObjects at the library default.
            optimizeOptions = optimizeConfig.Profile switch
            {
                OptimizeProfile.Web => new PdfOptimizeOptions
                {
                    MaxImageDpi = 72, DownsampleImages = true, CompressStreams = true,
                    RemoveMetadata = true, RemoveDuplicateObjects = true
                },
                OptimizeProfile.Print => new PdfOptimizeOptions
                {
                    MaxImageDpi = 300, DownsampleImages = false, CompressStreams = false,
                    RemoveMetadata = false
                },
                OptimizeProfile.Custom => new PdfOptimizeOptions
                {
                    MaxImageDpi = optimizeConfig.ImageDpi,
                    DownsampleImages = optimizeConfig.ImageDpi > 0,
                    CompressStreams = optimizeConfig.CompressStreams,
                    RemoveMetadata = optimizeConfig.RemoveMetadata
                },
                _ => new PdfOptimizeOptions
                {
                    MaxImageDpi = 150, DownsampleImages = true, CompressStreams = true,
                    RemoveMetadata = false, RemoveDuplicateObjects = true
                }
            };
        }

        // Precompute Bates running counter and subfolder-preserve root.
        int nextBatesNumber = batesConfig is null ? 1 : Math.Max(1, batesConfig.StartNumber);
        // The counter above starts at StartNumber, raised to 1 when lower (0 becomes 1). When
        // preserving subfolders, the relative layout is taken from one root shared by the whole
        // batch. Otherwise the empty string makes each file fall back to its own SourceRoot below.
        var effectiveRoot = preserveSubfolders ? RenameService.ComputeCommonRoot(files) : string.Empty;

        if (hasPerFileSteps)
        {
            for (var i = 0; i < files.Count; i++)
            {
                // Cancellation is checked between files; the steps inside also receive ct.
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                var overallProgress = new PipelineProgress
                {
                    CurrentFileIndex = i,
                    TotalFiles = files.Count,
                    CurrentFileName = file.Name,
                    StatusMessage = $"Processing {file.Name} ({i + 1}/{files.Count})"
                };
                progress.Report(overallProgress);

                // Added to result.FileResults in the finally block, so each file gets exactly one
                // entry whether it succeeds, fails or is cancelled.
                var fileResult = new PipelineFileResult { SourcePath = file.FullPath, FileName = file.Name };
                try
                {
                    var effectiveSource = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
                    // The output path is resolved from the source path before any step runs; a
                    // Rename step later changes only the file-name part.
                    var outputPath = FindReplaceService.ResolveOutputPath(
                        file.FullPath, outputMode, suffix, folder, preserveSubfolders, effectiveSource);
                    var directory = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        Directory.CreateDirectory(directory);

                    // Steps only ever read the source and write temps, so the source file is
                    // untouched until the final copy and optional delete. previousTemp holds only
                    // temp paths, which keeps the source out of every delete in the loop.
                    var currentInput = file.FullPath;
                    string? previousTemp = null;
                    var stepIdx = 0;
                    // Set once the trial stamp has been applied before a sealing step, which stops
                    // a second stamp at the end.
                    var stamped = false;
                    // True only when prior revisions must be removed, no Optimize step already
                    // rewrites the file, and a text, image or redact step is in the list. For
                    // example, [FindReplace, Sign] gives true, and the rewrite then runs just
                    // before Sign.
                    var rewritePending = _backupService.RemovePriorRevisions
                        && !perFileSteps.Contains(PipelineStepType.Optimize)
                        && (perFileSteps.Contains(PipelineStepType.FindReplace)
                            || perFileSteps.Contains(PipelineStepType.ImageReplace)
                            || perFileSteps.Contains(PipelineStepType.Redact));

                    foreach (var step in perFileSteps)
                    {
                        var stepProgress = new PipelineProgress
                        {
                            CurrentFileIndex = i,
                            TotalFiles = files.Count,
                            CurrentStepIndex = stepIdx,
                            TotalSteps = perFileSteps.Count,
                            CurrentFileName = file.Name,
                            StatusMessage = $"{file.Name}: {GetStepLabel(step)} ({stepIdx + 1}/{perFileSteps.Count})"
                        };
                        progress.Report(stepProgress);

                        // Stays null when the current step does nothing for this file; the input
                        // then carries over unchanged and nothing is counted.
                        var tempOutput = (string?)null;

                        // As SignService and SecurityService do, the trial text goes on before a
                        // file is signed or encrypted, and the clean rewrite after it: a later
                        // stamp or rewrite would break the signature or fail on the encrypted file.
                        var seals = (step == PipelineStepType.Sign && signConfig is not null)
                            || (step == PipelineStepType.Security && securityConfig?.Mode == SecurityMode.Encrypt);
                        // Stamps a copy so that currentInput, which may still be the source, is
                        // never changed. Any earlier temp is deleted, and the stamp is applied at
                        // most once per file.
                        if (seals && applyWatermark && !stamped && !string.IsNullOrEmpty(watermarkText))
                        {
                            var stampedTemp = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                            File.Copy(currentInput, stampedTemp);
                            await ApplyWatermarkAsync(stampedTemp, watermarkText);
                            if (previousTemp is not null && File.Exists(previousTemp))
                                File.Delete(previousTemp);
                            previousTemp = currentInput = stampedTemp;
                            stamped = true;
                        }
                        // RewriteClean clears rewritePending, so the end-of-steps call below does
                        // nothing once this has run.
                        if (seals && rewritePending) RewriteClean();

                        switch (step)
                        {
                            case PipelineStepType.FindReplace:
                                // With no pairs the step is skipped and produces no temp.
                                if (textPairs.Count > 0)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // Relays page-level progress from the text pass, with the same
                                    // file and step fields as the step report above.
                                    var stepProg = new Progress<FindReplaceProgress>(pp =>
                                    {
                                        progress.Report(new PipelineProgress
                                        {
                                            CurrentFileIndex = i,
                                            TotalFiles = files.Count,
                                            CurrentStepIndex = stepIdx,
                                            TotalSteps = perFileSteps.Count,
                                            CurrentFileName = file.Name,
                                            PageNumber = pp.PageNumber,
                                            PageCount = pp.PageCount,
                                            StatusMessage = pp.StatusMessage
                                        });
                                    });
                                    await _findReplaceService.ExecuteTextOnFileAsync(
                                        currentInput, tempOutput, textPairs, ct, includeOutlinedText, stepProg);
                                }
                                break;

                            case PipelineStepType.ImageReplace:
                                // Runs only when this file has a raster or vector plan. A
                                // vector-only file gets an empty raster list, and the vector plan
                                // is null when there are only raster items.
                                if (imageFilePlan.ContainsKey(file.FullPath) || vectorFilePlan.ContainsKey(file.FullPath))
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    imageFilePlan.TryGetValue(file.FullPath, out var plan);
                                    vectorFilePlan.TryGetValue(file.FullPath, out var vPlan);
                                    await _findReplaceService.ExecuteImageOnFileAsync(
                                        currentInput, tempOutput, plan ?? [], ct, vPlan);
                                }
                                break;

                            case PipelineStepType.Redact:
                                // A warning that mentions an invalid regex is raised as an
                                // exception. The catch block below then marks the whole file
                                // failed instead of keeping a partly redacted output.
                                if (redactions is { Count: > 0 })
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var redactionResult = PdfRedactor.Redact(currentInput, tempOutput, redactions);
                                    if (redactionResult.Warnings.Find(w => w.Contains("invalid regex")) is { } invalidRegexWarning)
                                        throw new ArgumentException(invalidRegexWarning);
                                }
                                break;

                            // Works on the whole file in memory: it reads all bytes, optimizes
                            // them and writes the result to the temp path.
                            case PipelineStepType.Optimize:
                                if (optimizeOptions is not null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var optimized = PdfOptimizer.Optimize(
                                        await File.ReadAllBytesAsync(currentInput, ct), optimizeOptions);
                                    await File.WriteAllBytesAsync(tempOutput, optimized, ct);
                                }
                                break;

                            case PipelineStepType.PdfA:
                                if (pdfAConfig is not null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var bytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    // Unknown model levels fall back to PDF/A-2b.
                                    var level = pdfAConfig.Level switch
                                    {
                                        Models.PdfALevel.PdfA1b => Seltevan.PdfEditor.PdfALevel.PdfA1b,
                                        Models.PdfALevel.PdfA2b => Seltevan.PdfEditor.PdfALevel.PdfA2b,
                                        Models.PdfALevel.PdfA3b => Seltevan.PdfEditor.PdfALevel.PdfA3b,
                                        _ => Seltevan.PdfEditor.PdfALevel.PdfA2b
                                    };
                                    var pdfABytes = Seltevan.PdfEditor.PdfAConverter.Convert(bytes, level);
                                    await File.WriteAllBytesAsync(tempOutput, pdfABytes, ct);
                                }
                                break;

                            case PipelineStepType.Security:
                                if (securityConfig is not null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var bytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    // Any mode other than Encrypt is handled as decryption with
                                    // DecryptPassword.
                                    if (securityConfig.Mode == SecurityMode.Encrypt)
                                    {
                                        var encryptOptions = new Seltevan.PdfEditor.PdfEncryptOptions
                                        {
                                            UserPassword = securityConfig.UserPassword,
                                            OwnerPassword = securityConfig.OwnerPassword,
                                            Permissions = SecurityService.MapPermissions(securityConfig.Permissions)
                                        };
                                        var encrypted = PdfSecurity.Encrypt(bytes, encryptOptions);
                                        await File.WriteAllBytesAsync(tempOutput, encrypted, ct);
                                    }
                                    else
                                    {
                                        var decrypted = PdfSecurity.Decrypt(bytes, securityConfig.DecryptPassword);
                                        await File.WriteAllBytesAsync(tempOutput, decrypted, ct);
                                    }
                                }
                                break;

                            case PipelineStepType.Bates:
                                if (batesConfig is not null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // StartNumber comes from the run-wide counter, so numbering
                                    // continues across files in batch order. Blank or whitespace
                                    // labels become null.
                                    var batesOptions = new BatesStampOptions
                                    {
                                        Prefix = batesConfig.Prefix ?? string.Empty,
                                        Suffix = batesConfig.Suffix ?? string.Empty,
                                        StartNumber = nextBatesNumber,
                                        Digits = batesConfig.Digits,
                                        Position = BatesService.MapPosition(batesConfig.Position),
                                        FontSize = (float)batesConfig.FontSize,
                                        MarginInches = (float)batesConfig.MarginInches,
                                        ConfidentialityLabel = string.IsNullOrWhiteSpace(batesConfig.ConfidentialityLabel)
                                            ? null
                                            : batesConfig.ConfidentialityLabel,
                                        SkipFirstPage = batesConfig.SkipFirstPage,
                                        CounterAdvancesOnSkippedPages = batesConfig.CounterAdvancesOnSkippedPages,
                                        AllowSignedInput = batesConfig.AllowSignedInput
                                    };
                                    var batesResult = await PdfBatesStamp.ApplyBatesStampAsync(currentInput, tempOutput, batesOptions, ct);
                                    // If file A's stamp ends at LastNumber 3, the next file starts
                                    // at 4. The counter advances as soon as stamping returns, even
                                    // if a later step of the same file fails.
                                    nextBatesNumber = batesResult.LastNumber + 1;
                                }
                                break;

                            case PipelineStepType.Metadata:
                                if (metadataConfig is not null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    // The config only switches this step on; all XMP metadata is
                                    // removed whatever it contains.
                                    await PdfXmpMetadata.RemoveAllAsync(currentInput, tempOutput, ct);
                                }
                                break;

                            case PipelineStepType.Watermark:
                                // This configurable watermark is separate from the fixed trial
                                // stamp and needs non-blank text. Opacity is clamped, so 1.5
                                // becomes 1 and -0.2 becomes 0.
                                if (watermarkConfig is not null && !string.IsNullOrWhiteSpace(watermarkConfig.Text))
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var wmOptions = new PdfWatermarkOptions
                                    {
                                        Position = MapWatermarkPlacement(watermarkConfig.Placement),
                                        FontSize = watermarkConfig.FontSize,
                                        Opacity = Math.Clamp(watermarkConfig.Opacity, 0, 1),
                                        TextColor = ParseHexColor(watermarkConfig.ColorHex),
                                        PageRange = ParsePageRange(watermarkConfig.PageRange)
                                    };
                                    await PdfWatermark.AddTextAsync(currentInput, tempOutput, watermarkConfig.Text, wmOptions, ct);
                                }
                                break;

                            case PipelineStepType.Sign:
                                if (signConfig is not null)
                                {
                                    tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_pipe_{Guid.NewGuid():N}.pdf");
                                    var bytes = await File.ReadAllBytesAsync(currentInput, ct);
                                    // The PKCS#12 certificate is loaded again for each file and
                                    // disposed when this block exits.
                                    using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                                        signConfig.CertificatePath, signConfig.CertificatePassword);
                                    var signOptions = new Seltevan.PdfEditor.PdfSignOptions
                                    {
                                        Certificate = cert,
                                        Reason = signConfig.Reason,
                                        Location = signConfig.Location,
                                        Visible = signConfig.SignatureType == SignatureType.Visible
                                    };
                                    var signed = Seltevan.PdfEditor.PdfSigner.Sign(bytes, signOptions);
                                    await File.WriteAllBytesAsync(tempOutput, signed, ct);
                                }
                                break;
                        }

                        // Only a step that wrote a temp advances the chain. The replaced temp is
                        // deleted, so at most one temp per file stays on disk between steps.
                        if (tempOutput is not null)
                        {
                            if (previousTemp is not null && File.Exists(previousTemp))
                                File.Delete(previousTemp);
                            previousTemp = tempOutput;
                            currentInput = tempOutput;
                            result.StepsExecuted++;
                            fileResult.StepsCompleted++;
                        }

                        stepIdx++;
                        tempOutput = null;
                    }

                    // When prior revisions are to be removed and a text, image or redact step changed
                    // the document without an optimize step, a clean rewrite pass is injected so
                    // alterations become unrecoverable in the saved file. It runs here unless
                    // it ran before the first sign or encrypt step.
                    if (rewritePending) RewriteClean();
                    // Local function that shares currentInput, previousTemp and rewritePending
                    // with the loop. It clears the flag first, so it runs at most once per file.
                    // When no step has produced a temp yet, there is nothing to rewrite and the
                    // source is left alone. On failure the last temp stays as input and the file
                    // still succeeds, with a warning.
                    void RewriteClean()
                    {
                        rewritePending = false;
                        if (currentInput == file.FullPath) return;
                        var finalized = Path.Combine(Path.GetTempPath(), $"pbe_pipe_finalize_{Guid.NewGuid():N}.pdf");
                        try
                        {
                            // A dedupe-only optimize into a new file writes a fresh copy of the
                            // document.
                            PdfOptimizer.Optimize(currentInput, finalized,
                                new PdfOptimizeOptions { RemoveDuplicateObjects = true });
                            if (File.Exists(currentInput))
                            {
                                // Deleting the old temp is best effort; a failure here is ignored
                                // so the finalized file is still used.
                                try { File.Delete(currentInput); } catch { }
                            }
                            previousTemp = finalized;
                            currentInput = finalized;
                        }
                        catch (Exception cleanEx)
                        {
                            if (File.Exists(finalized))
                            {
                                try { File.Delete(finalized); } catch { }
                            }
                            _messages.AddWarning($"{file.Name}: could not finalize a clean rewrite "
                                + $"({ExceptionFormatting.FormatShort(cleanEx)}). The output may retain recoverable "
                                + "original content — verify before sending.");
                        }
                    }

                    // Apply rename step before writing output file
                    if (perFileSteps.Contains(PipelineStepType.Rename) && renameConfig is not null
                        && renameConfig.Patterns is { Count: > 0 })
                    {
                        // The patterns apply to the resolved output name, suffix included. A
                        // changed name counts toward result.StepsExecuted but not toward the
                        // file's StepsCompleted.
                        var currentName = Path.GetFileName(outputPath);
                        var renamedName = RenameService.ApplyPatterns(currentName, renameConfig.Patterns);
                        if (renamedName != currentName)
                        {
                            var dir = Path.GetDirectoryName(outputPath) ?? ".";
                            outputPath = Path.Combine(dir, renamedName);
                            // In place, another file already under the new name would be
                            // overwritten and the original then deleted, so the file fails instead.
                            if (outputMode == OutputMode.Overwrite && File.Exists(outputPath) &&
                                !string.Equals(outputPath, file.FullPath, StringComparison.OrdinalIgnoreCase))
                                throw new IOException($"{renamedName} already exists.");
                            result.StepsExecuted++;
                        }
                    }

                    // Created again because the rename step can change outputPath after the
                    // directory was made above.
                    var outDir = Path.GetDirectoryName(outputPath);
                    if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                        Directory.CreateDirectory(outDir);

                    // If any step produced a temp, the last temp is copied over the output and
                    // then deleted. With no changes, the source is copied only when the output
                    // path differs; otherwise nothing is written.
                    if (currentInput != file.FullPath)
                    {
                        File.Copy(currentInput, outputPath, true);
                        if (File.Exists(currentInput)) File.Delete(currentInput);
                    }
                    else if (file.FullPath != outputPath)
                    {
                        File.Copy(file.FullPath, outputPath, true);
                    }

                    // In-place output must not leave the untouched original beside the
                    // rewritten file — Acrobat would otherwise open whichever sorts first.
                    if (outputMode == OutputMode.Overwrite &&
                        !string.Equals(outputPath, file.FullPath, StringComparison.OrdinalIgnoreCase) &&
                        File.Exists(file.FullPath))
                    {
                        // A failed delete is reported as a warning only; the file still counts as
                        // processed.
                        try { File.Delete(file.FullPath); }
                        catch (Exception ex) { _messages.AddWarning($"Could not remove original {file.Name}: {ExceptionFormatting.FormatShort(ex)}"); }
                    }

                    // Stamps the final output in place, after the original may already have been
                    // deleted, unless a sign or encrypt step had it stamped before.
                    if (applyWatermark && !stamped && !string.IsNullOrEmpty(watermarkText))
                        await ApplyWatermarkAsync(outputPath, watermarkText);

                    // Only successful files enter the map, so merge and imposition look up paths
                    // only for files that finished.
                    outputPathMap[file.FullPath] = outputPath;
                    result.FilesProcessed++;
                    fileResult.OutputPath = outputPath;
                    fileResult.Success = true;
                    // The last temp was already deleted above, so nothing is left to track.
                    previousTemp = null;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other error fails just this file, and the loop goes on with the next
                    // one.
                    result.FilesFailed++;
                    var shortError = ExceptionFormatting.FormatShort(ex);
                    _messages.AddError($"Pipeline {file.Name}: {shortError}");
                    fileResult.Success = false;
                    fileResult.Error = shortError;
                }
                finally
                {
                    result.FileResults.Add(fileResult);
                }
            }
        }

        // Snapshot sources whose per-file actions failed, so the merge/imposition passes
        // below can keep them out.
        var failedSources = new HashSet<string>(
            result.FileResults.Where(r => !r.Success).Select(r => r.SourcePath),
            StringComparer.OrdinalIgnoreCase);

        // The trial stamp is put on the merged or imposed document only when no per-file steps
        // ran. Otherwise every per-file output has already been stamped and would be stamped
        // twice.
        var aggregateWatermark = applyWatermark && !hasPerFileSteps;

        // The merge reads its own file list from mergeConfig rather than the batch. Disabled
        // entries and failed sources are skipped, and each path is swapped for its per-file output
        // when one exists.
        if (hasMerge)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new PipelineProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Merging files..."
            });

            try
            {
                // For merge, use output paths from per-file processing where available,
                // but skip sources whose per-file processing failed.
                var mergeItems = new List<MergeFileItem>();
                // hasMerge already ensured mergeConfig is not null.
                foreach (var f in mergeConfig!.Files)
                {
                    if (!f.IsEnabled) continue;
                    if (failedSources.Contains(f.FullPath))
                    {
                        _messages.AddWarning($"Pipeline merge: skipping {f.Name} — its per-file processing failed.");
                        continue;
                    }
                    // A file with no map entry, such as one outside the batch or any file when no
                    // per-file steps ran, is merged from its original path.
                    var path = outputPathMap.TryGetValue(f.FullPath, out var op) ? op : f.FullPath;
                    mergeItems.Add(new MergeFileItem
                    {
                        Id = f.Id, Name = f.Name, FullPath = path,
                        Pages = f.Pages, PageRange = f.PageRange, IsEnabled = true
                    });
                }

                var mergeProg = new Progress<MergeProgress>(p =>
                    progress.Report(new PipelineProgress
                    {
                        CurrentFileIndex = files.Count,
                        TotalFiles = files.Count,
                        StatusMessage = $"Merge: {p.StatusMessage}"
                    }));

                var mergeResult = await _mergeService.ExecuteAsync(
                    mergeItems, mergeConfig!.OutputPath, mergeConfig.AddBookmarks,
                    aggregateWatermark, watermarkText, mergeProg, ct);

                // A successful merge counts as one executed step; a failed result is reported
                // without throwing.
                if (mergeResult.Success) { result.MergeSuccess = true; result.StepsExecuted++; }
                else _messages.AddError($"Pipeline merge failed: {mergeResult.Error}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _messages.AddError($"Pipeline merge: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        // Imposition takes the batch list in its given order, mapping each file to its per-file
        // output like the merge does.
        if (hasImposition)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(new PipelineProgress
            {
                CurrentFileIndex = files.Count,
                TotalFiles = files.Count,
                StatusMessage = "Imposing pages..."
            });

            try
            {
                var imposeFiles = new List<PdfFileItem>();
                foreach (var f in files)
                {
                    if (failedSources.Contains(f.FullPath))
                    {
                        _messages.AddWarning($"Pipeline imposition: skipping {f.Name} — its per-file processing failed.");
                        continue;
                    }
                    imposeFiles.Add(new PdfFileItem
                    {
                        Name = f.Name,
                        FullPath = outputPathMap.TryGetValue(f.FullPath, out var op) ? op : f.FullPath,
                        Pages = f.Pages
                    });
                }

                // When every file failed, the imposition service is not called and an error is
                // reported instead.
                if (imposeFiles.Count == 0)
                {
                    _messages.AddError("Pipeline imposition: no files left to impose — all per-file processing failed.");
                }
                else
                {
                var impositionProg = new Progress<ImpositionProgress>(p =>
                    progress.Report(new PipelineProgress
                    {
                        CurrentFileIndex = files.Count,
                        TotalFiles = files.Count,
                        StatusMessage = $"Imposition: {p.StatusMessage}"
                    }));

                var impResult = await _impositionService.ExecuteAsync(
                    imposeFiles,
                    impositionConfig!.OutputPath, impositionConfig.Settings,
                    aggregateWatermark, watermarkText, impositionProg, ct);

                // A successful imposition counts as one executed step.
                if (impResult.Success) { result.ImpositionSuccess = true; result.StepsExecuted++; }
                else _messages.AddError($"Pipeline imposition failed: {impResult.Error}");
                } // imposeFiles.Count > 0
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _messages.AddError($"Pipeline imposition: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Labels for progress text; unlisted values fall back to the enum name.
    /// </summary>
    private static string GetStepLabel(PipelineStepType type) => type switch
    {
        PipelineStepType.FindReplace => "Text Find & Replace",
        PipelineStepType.ImageReplace => "Image Replace",
        PipelineStepType.Redact => "Redact",
        PipelineStepType.Optimize => "Optimize",
        PipelineStepType.PdfA => "PDF/A Convert",
        PipelineStepType.Sign => "Sign",
        PipelineStepType.Security => "Security",
        PipelineStepType.Merge => "Merge",
        PipelineStepType.Imposition => "Print Layout",
        PipelineStepType.Rename => "Rename",
        PipelineStepType.Bates => "Bates Numbering",
        PipelineStepType.Metadata => "Metadata Scrub",
        PipelineStepType.Watermark => "Watermark",
        _ => type.ToString()
    };

    /// <summary>
    /// Any placement not listed, including an undefined value, maps to Across.
    /// </summary>
    private static WatermarkPosition MapWatermarkPlacement(WatermarkPlacement placement) => placement switch
    {
        WatermarkPlacement.Top => WatermarkPosition.Top,
        WatermarkPlacement.Bottom => WatermarkPosition.Bottom,
        WatermarkPlacement.Center => WatermarkPosition.Center,
        _ => WatermarkPosition.Across,
    };

    /// <summary>
    /// Accepts six hex digits with an optional leading '#'. "#FF8000" gives (1.0, about 0.502,
    /// 0.0). Blank input, other lengths such as "FFF", and non-hex digits all give light gray
    /// (0.75, 0.75, 0.75).
    /// </summary>
    private static Seltevan.PdfEditor.PdfColor ParseHexColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return new Seltevan.PdfEditor.PdfColor(0.75, 0.75, 0.75);
        var h = hex.Trim();
        if (h.StartsWith("#")) h = h[1..];
        if (h.Length != 6) return new Seltevan.PdfEditor.PdfColor(0.75, 0.75, 0.75);
        try
        {
            double r = Convert.ToInt32(h[..2], 16) / 255.0;
            double g = Convert.ToInt32(h.Substring(2, 2), 16) / 255.0;
            double b = Convert.ToInt32(h.Substring(4, 2), 16) / 255.0;
            return new Seltevan.PdfEditor.PdfColor(r, g, b);
        }
        catch { return new Seltevan.PdfEditor.PdfColor(0.75, 0.75, 0.75); }
    }

    /// <summary>
    /// Parses comma-separated pages and ranges into a sorted, distinct 1-based list. "1-3, 5, 3"
    /// gives [1,2,3,5], and "5-2" is swapped to 2..5. Zero, negatives and unparsable parts such as
    /// "-3" or "a" are dropped. Returns null when nothing valid remains.
    /// </summary>
    private static int[]? ParsePageRange(string? range)
    {
        if (string.IsNullOrWhiteSpace(range)) return null;
        var pages = new HashSet<int>();
        foreach (var part in range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Contains('-'))
            {
                var segs = part.Split('-', 2);
                if (int.TryParse(segs[0], out var start) && int.TryParse(segs[1], out var end))
                {
                    if (start > end) (start, end) = (end, start);
                    for (var p = start; p <= end; p++) if (p > 0) pages.Add(p);
                }
            }
            else if (int.TryParse(part, out var p) && p > 0)
            {
                pages.Add(p);
            }
        }
        return pages.Count > 0 ? [.. pages.OrderBy(p => p)] : null;
    }

    /// <summary>
    /// Undefined fit modes fall back to keeping the original image size.
    /// </summary>
    private static ImageScaleMode MapFitMode(ImageFitMode fitMode) => fitMode switch
    {
        ImageFitMode.KeepOriginalSize => ImageScaleMode.MatchOriginalSize,
        ImageFitMode.KeepReplacementSize => ImageScaleMode.KeepReplacementSize,
        ImageFitMode.ScaleToFit => ImageScaleMode.ScaleToFit,
        _ => ImageScaleMode.MatchOriginalSize,
    };

    /// <summary>
    /// Fixed trial stamp: 10 pt text at 30% opacity across the page. It writes to a temp file,
    /// copies that back over filePath and always deletes the temp. It ignores the run's
    /// cancellation token, and any error reaches the caller.
    /// </summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = new PdfWatermarkOptions
        {
            FontSize = 10,
            Opacity = 0.3,
            Position = WatermarkPosition.Across
        };

        var tempOutput = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, tempOutput, watermarkText, options, CancellationToken.None);
            File.Copy(tempOutput, filePath, true);
        }
        finally
        {
            if (File.Exists(tempOutput)) File.Delete(tempOutput);
        }
    }
}
