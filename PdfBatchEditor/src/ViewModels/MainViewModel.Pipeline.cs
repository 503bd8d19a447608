/*
 * Runs the steps ticked on the job pages over the checked files in one pass. ChosenPipelineSteps
 * filters a fixed order by each page's include flag, so the run order never depends on which box
 * was ticked first; the Build methods then copy each chosen step's page settings into a config,
 * and steps not chosen get null. The pipeline service runs the per-file steps, then merge and
 * print layout over the results, and the page shows per-file rows, a summary and a log entry. The
 * step list on the page is computed text, refreshed when the page is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

// Pipeline page: the steps chosen on the job pages ("Include in pipeline"), run on each checked
// file in one pass with those pages' settings, then merge and print layout over the results.
public partial class MainViewModel
{
    // The pages whose own files have no pipeline option get theirs here; the pipeline page shows
    // them.
    [ObservableProperty] private bool _redactIncludeInPipeline;
    [ObservableProperty] private bool _optimizeIncludeInPipeline;
    [ObservableProperty] private bool _pdfAIncludeInPipeline;
    [ObservableProperty] private bool _signIncludeInPipeline;
    [ObservableProperty] private bool _securityIncludeInPipeline;

    /// <summary>
    /// Output settings for the per-file results; merge and print layout use their own pages' folder
    /// and file name instead.
    /// </summary>
    [ObservableProperty] private OutputMode _pipelineOutputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _pipelineOutputSuffix = "_processed";
    [ObservableProperty] private string _pipelineOutputFolder = string.Empty;
    [ObservableProperty] private bool _pipelinePreserveSubfolders = true;
    [ObservableProperty] private bool _pipelineIsProcessing;
    [ObservableProperty] private double _pipelineProgress;
    [ObservableProperty] private string _pipelineProgressText = string.Empty;
    [ObservableProperty] private string _pipelineResultSummary = string.Empty;

    /// <summary>
    /// One row per input file of the last run, cleared when a run starts.
    /// </summary>
    public ObservableCollection<PipelineFileResult> PipelineResults { get; } = new();

    /// <summary>
    /// The order the chosen steps run in on each file: edits of the content first, then stamps,
    /// then the steps that rewrite the whole file (optimize, PDF/A), signing and encryption last.
    /// Rename names the output; merge and print layout run after every file is done.
    /// </summary>
    private static readonly PipelineStepType[] PipelineStepOrder =
    [
        PipelineStepType.FindReplace, PipelineStepType.ImageReplace, PipelineStepType.Redact,
        PipelineStepType.Metadata, PipelineStepType.Bates, PipelineStepType.Watermark,
        PipelineStepType.Optimize, PipelineStepType.PdfA, PipelineStepType.Sign,
        PipelineStepType.Security, PipelineStepType.Rename, PipelineStepType.Merge,
        PipelineStepType.Imposition
    ];

    /// <summary>The steps chosen on the pages, in the order they run.</summary>
    private List<PipelineStepType> ChosenPipelineSteps() => PipelineStepOrder.Where(s => s switch
    {
        PipelineStepType.FindReplace => FindReplaceIncludeInPipeline,
        PipelineStepType.ImageReplace => FindReplaceImagesIncludeInPipeline,
        PipelineStepType.Redact => RedactIncludeInPipeline,
        PipelineStepType.Optimize => OptimizeIncludeInPipeline,
        PipelineStepType.PdfA => PdfAIncludeInPipeline,
        PipelineStepType.Sign => SignIncludeInPipeline,
        PipelineStepType.Security => SecurityIncludeInPipeline,
        PipelineStepType.Merge => Merge.IncludeInPipeline,
        PipelineStepType.Imposition => Imposition.IncludeInPipeline,
        PipelineStepType.Rename => RenameIncludeInPipeline,
        PipelineStepType.Bates => BatesIncludeInPipeline,
        PipelineStepType.Metadata => MetadataIncludeInPipeline,
        PipelineStepType.Watermark => Watermark.IncludeInPipeline,
        _ => false
    }).ToList();

    /// <summary>The chosen steps as the page lists them.</summary>
    public string PipelineStepsText => ChosenPipelineSteps() is { Count: > 0 } steps
        ? string.Join(" → ", steps)
        : "No step chosen: tick \"Include in pipeline\" on the job pages or below.";

    /// <summary>The step list, and the log list, is read again whenever its page is shown.</summary>
    partial void OnCurrentPageChanged(string value)
    {
        // Only the pipeline and logs pages refresh on showing; any other page name does nothing
        // here. The step text is computed, so without this refresh the page would keep the steps
        // as they were when its change was last raised.
        if (value == "pipeline")
            RefreshPipelineSteps();
        else if (value == "logs")
            RefreshLogs();
    }

    [RelayCommand]
    private void RefreshPipelineSteps()
    {
        // The text is computed from include flags set on other pages, so the page only reads it
        // again when this change is raised.
        OnPropertyChanged(nameof(PipelineStepsText));
    }

    [RelayCommand]
    private void TrySetPipelineOverwrite()
    {
        if (AllowOverwrite())
            PipelineOutputMode = OutputMode.Overwrite;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecutePipelineAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // The step list is fixed here; flags changed while the run is awaited do not affect it.
        var steps = ChosenPipelineSteps();
        if (steps.Count == 0)
        {
            _messageService.AddWarning("No pipeline step chosen. Tick \"Include in pipeline\" on the job pages.");
            return;
        }
        // A ticked QR code option only warns: the run still goes ahead without it.
        if (QrCode.IncludeInPipeline)
            _messageService.AddWarning("QR codes have no pipeline step; run them from their page.");

        // Usage is recorded before CanProcess, so a refused run still counts.
        _licenseGuard.TrackTrialUsage("Pipeline", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // Only Overwrite replaces the inputs, and only the checked files are backed up; the merge
        // and print layout outputs are separate files.
        if (PipelineOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        // Snapshots of the page settings, so the log reports what ran.
        var textPairs = steps.Contains(PipelineStepType.FindReplace)
            ? FindReplacePairs.Where(p => !string.IsNullOrEmpty(p.FindText)).ToList() : [];
        // Images without a replacement path are left out, as pairs with an empty search text are
        // above; an unchosen step gets an empty list.
        var images = steps.Contains(PipelineStepType.ImageReplace)
            ? FindReplaceImages.Where(i => !string.IsNullOrEmpty(i.ReplacementImagePath)).ToList() : [];
        // Merge and print layout configs are built once and kept, since the summary and log below
        // test them for null.
        var merge = steps.Contains(PipelineStepType.Merge) ? BuildPipelineMergeConfig() : null;
        // The print layout output defaults to the first checked file's folder.
        var imposition = steps.Contains(PipelineStepType.Imposition) ? BuildPipelineImpositionConfig(files) : null;

        PipelineIsProcessing = true;
        PipelineProgress = 0;
        PipelineProgressText = "Starting pipeline...";
        PipelineResults.Clear();

        try
        {
            var progress = new Progress<PipelineProgress>(p =>
            {
                // Example: 2 of 8 gives 0.25; zero files gives 0.
                PipelineProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                PipelineProgressText = p.StatusMessage;
            });

            // Each per-file step gets a config only when chosen, null otherwise; the PDF/A step
            // takes only the level from its page, and the metadata step gets an empty config with
            // no page settings.
            var result = await _pipelineService.ExecuteAsync(
                files, steps, textPairs, images,
                steps.Contains(PipelineStepType.Redact) ? BuildPipelineRedactConfig() : null,
                steps.Contains(PipelineStepType.Optimize) ? BuildPipelineOptimizeConfig() : null,
                steps.Contains(PipelineStepType.PdfA) ? new PipelinePdfAConfig { Level = PdfALevel } : null,
                steps.Contains(PipelineStepType.Sign) ? BuildPipelineSignConfig() : null,
                steps.Contains(PipelineStepType.Security) ? BuildPipelineSecurityConfig() : null,
                steps.Contains(PipelineStepType.Rename) ? new PipelineRenameConfig { Patterns = RenamePatterns.ToList() } : null,
                steps.Contains(PipelineStepType.Bates) ? BuildPipelineBatesConfig() : null,
                steps.Contains(PipelineStepType.Metadata) ? new PipelineMetadataConfig() : null,
                steps.Contains(PipelineStepType.Watermark) ? BuildPipelineWatermarkConfig() : null,
                merge,
                imposition,
                PipelineOutputMode, PipelineOutputSuffix, PipelineOutputFolder, PipelinePreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress,
                ct,
                FindReplaceIncludeOutlinedText);

            foreach (var fr in result.FileResults)
                PipelineResults.Add(fr);

            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            // Merge and print layout each add a suffix only when they were chosen; example: ",
            // merged, print layout failed".
            var mergeSuffix = merge != null ? (result.MergeSuccess ? ", merged" : ", merge failed") : "";
            var imposeSuffix = imposition != null ? (result.ImpositionSuccess ? ", print layout made" : ", print layout failed") : "";
            _messageService.AddInfo($"Pipeline complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.StepsExecuted} steps{failSuffix}{mergeSuffix}{imposeSuffix}");
            PipelineResultSummary = $"{result.FilesProcessed} files, {result.StepsExecuted} steps{failSuffix}{mergeSuffix}{imposeSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log gets the step flags, text summaries of the snapshots and the merge
                // target; example pair text: "2 pair(s): draft → final; old → new". The merge text
                // counts only the enabled merge files.
                var logPath = _logService.LogPipeline(
                    files,
                    steps.Contains(PipelineStepType.FindReplace), steps.Contains(PipelineStepType.ImageReplace),
                    merge != null, imposition != null,
                    $"{textPairs.Count} pair(s): " + string.Join("; ", textPairs.Select(p => $"{p.FindText} → {p.ReplaceText}")),
                    $"{images.Count} image(s): " + string.Join("; ", images.Select(i => i.Label)),
                    merge != null ? $"{merge.Files.Count(f => f.IsEnabled)} file(s) → {merge.OutputPath}" : "",
                    PipelineOutputMode, PipelineOutputSuffix, PipelineOutputFolder, PipelinePreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips the per-file rows, summary and log; the finally block still
            // resets the processing state.
            _messageService.AddWarning("Pipeline cancelled");
            PipelineResultSummary = "Pipeline cancelled";
        }
        finally
        {
            PipelineIsProcessing = false;
            PipelineProgress = 0;
            PipelineProgressText = string.Empty;
        }
    }

    // ── The steps' configs, from the pages' settings ───────────────────

    /// <summary>The enabled patterns: the pipeline applies every pattern it is given.</summary>
    private PipelineRedactConfig BuildPipelineRedactConfig() => new()
    {
        Patterns = RedactPatterns.Where(p => p.IsEnabled && !string.IsNullOrEmpty(p.Pattern)).ToList(),
        RedactStyle = RedactStyle,
        ReplacementText = RedactReplacementText
    };

    /// <summary>
    /// Copies the profile and custom options from the optimize page as they stand when the run
    /// starts.
    /// </summary>
    private PipelineOptimizeConfig BuildPipelineOptimizeConfig() => new()
    {
        Profile = OptimizeProfile,
        ImageDpi = OptimizeImageDpi,
        CompressStreams = OptimizeCompressStreams,
        RemoveMetadata = OptimizeRemoveMetadata
    };

    /// <summary>
    /// The certificate path and password are copied from the sign page as they stand when the run
    /// starts.
    /// </summary>
    private PipelineSignConfig BuildPipelineSignConfig() => new()
    {
        CertificatePath = Sign.CertificatePath,
        CertificatePassword = Sign.CertificatePassword,
        Reason = Sign.Reason,
        Location = Sign.Location,
        SignatureType = Sign.SignatureType
    };

    /// <summary>
    /// The security page's mode, passwords and permissions are copied as they stand.
    /// </summary>
    private PipelineSecurityConfig BuildPipelineSecurityConfig() => new()
    {
        Mode = SecurityMode,
        UserPassword = SecurityUserPassword,
        OwnerPassword = SecurityOwnerPassword,
        Permissions = SecurityPermissions,
        DecryptPassword = SecurityDecryptPassword
    };

    /// <summary>
    /// Every Bates setting of its page is copied, including the skipped-first-page and counter
    /// rules.
    /// </summary>
    private PipelineBatesConfig BuildPipelineBatesConfig() => new()
    {
        Prefix = BatesPrefix,
        Suffix = BatesSuffix,
        StartNumber = BatesStartNumber,
        Digits = BatesDigits,
        Position = BatesPosition,
        FontSize = BatesFontSize,
        MarginInches = BatesMarginInches,
        ConfidentialityLabel = BatesConfidentialityLabel,
        SkipFirstPage = BatesSkipFirstPage,
        CounterAdvancesOnSkippedPages = BatesCounterAdvancesOnSkippedPages,
        AllowSignedInput = BatesAllowSignedInput
    };

    /// <summary>
    /// Text, placement, size, opacity, color and page range come from the watermark page as they
    /// stand.
    /// </summary>
    private PipelineWatermarkConfig BuildPipelineWatermarkConfig() => new()
    {
        Text = Watermark.Text,
        Placement = Watermark.Placement,
        FontSize = Watermark.FontSize,
        Opacity = Watermark.Opacity,
        ColorHex = Watermark.ColorHex,
        PageRange = Watermark.PageRange
    };

    /// <summary>
    /// The merge page's list and output, resolved as that page resolves them: a blank folder is
    /// the first enabled file's folder, and ".pdf" is added when the name lacks it.
    /// </summary>
    private PipelineMergeConfig BuildPipelineMergeConfig()
    {
        // The whole list, disabled files included, is passed; first falls back to the first file
        // when none is enabled and is null for an empty list, so the folder then becomes the
        // current directory.
        var list = Merge.Files.ToList();
        var first = list.FirstOrDefault(f => f.IsEnabled) ?? list.FirstOrDefault();
        return new PipelineMergeConfig
        {
            Files = list,
            OutputPath = PipelineOutputPath(Merge.OutputFolder, Merge.OutputFileName, first?.FullPath),
            AddBookmarks = Merge.AddBookmarks
        };
    }

    /// <summary>The print layout page's settings and output, resolved as that page resolves them.</summary>
    private PipelineImpositionConfig BuildPipelineImpositionConfig(List<PdfFileItem> files) => new()
    {
        OutputPath = PipelineOutputPath(Imposition.OutputFolder, Imposition.OutputFileName, files[0].FullPath),
        Settings = Imposition.BuildSettings()
    };

    /// <summary>
    /// Example: a blank folder, the name "combined" and the first file "D:\docs\a.pdf" give
    /// "D:\docs\combined.pdf"; a name ending in ".PDF" is kept as is, since the check ignores case.
    /// </summary>
    private static string PipelineOutputPath(string folder, string fileName, string? firstFile)
    {
        if (string.IsNullOrWhiteSpace(folder))
            folder = Path.GetDirectoryName(firstFile) ?? ".";
        // Path.Combine returns fileName alone when it is an absolute path, so an absolute name
        // overrides the folder.
        var path = Path.Combine(folder, fileName);
        return path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? path : path + ".pdf";
    }

    /// <summary>
    /// Choosing SaveToFolder with no folder opens the picker; a cancelled picker falls back to
    /// AddSuffix.
    /// </summary>
    partial void OnPipelineOutputModeChanged(OutputMode value)
    {
        // Falls back to AddSuffix, not to the previous mode, when no folder is picked.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => PipelineOutputFolder, BrowsePipelineOutputFolder))
            PipelineOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowsePipelineOutputFolder()
    {
        // The current folder seeds the picker; it is stored before the mode so the mode hook finds
        // it set.
        if (PickOutputFolder(PipelineOutputFolder) is { } folder)
        {
            PipelineOutputFolder = folder;
            PipelineOutputMode = OutputMode.SaveToFolder;
        }
    }
}
