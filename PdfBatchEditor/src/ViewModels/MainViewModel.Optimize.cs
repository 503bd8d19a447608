/*
 * Runs the size-reduction job over the checked files with the chosen profile and the custom image,
 * JPEG, stream and metadata values, all of which go to the optimize service whatever the profile.
 * A run records trial usage, backs up the originals when overwriting, reports progress, fills
 * OptimizeResults with each file's result and builds a summary of megabytes saved before writing a
 * log entry. The profile and custom values are also read by the pipeline's optimize step.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.ViewModels;

// Optimize page: file-size reduction by profile, or by the options below with the Custom profile.
public partial class MainViewModel
{
    [ObservableProperty]
    private OptimizeProfile _optimizeProfile = OptimizeProfile.Balanced;

    /// <summary>Custom profile only; 0 or less leaves images as they are.</summary>
    [ObservableProperty]
    private int _optimizeImageDpi = 150;

    /// <summary>Custom profile only; 1-100.</summary>
    [ObservableProperty]
    private int _optimizeJpegQuality = 75;

    /// <summary>Custom profile only.</summary>
    [ObservableProperty]
    private bool _optimizeCompressStreams = true;

    /// <summary>Custom profile only.</summary>
    [ObservableProperty]
    private bool _optimizeRemoveMetadata;

    [ObservableProperty]
    private OutputMode _optimizeOutputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _optimizeOutputSuffix = "_optimized";

    [ObservableProperty]
    private string _optimizeOutputFolder = string.Empty;

    [ObservableProperty]
    private bool _optimizePreserveSubfolders = true;

    [ObservableProperty]
    private bool _optimizeIsProcessing;

    /// <summary>
    /// Fraction from 0 to 1 of files done, reset to 0 when a run ends.
    /// </summary>
    [ObservableProperty]
    private double _optimizeProgress;

    [ObservableProperty]
    private string _optimizeProgressText = string.Empty;

    [ObservableProperty]
    private string _optimizeResultSummary = string.Empty;

    /// <summary>Size per file of the last run.</summary>
    public ObservableCollection<OptimizeFileResult> OptimizeResults { get; } = new();

    [RelayCommand]
    private void TrySetOptimizeOverwrite()
    {
        if (AllowOverwrite())
            OptimizeOutputMode = OutputMode.Overwrite;
    }

    /// <summary>SaveToFolder with no folder would write over the input, so it asks for one or falls back.</summary>
    partial void OnOptimizeOutputModeChanged(OutputMode value)
    {
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => OptimizeOutputFolder, BrowseOptimizeOutputFolder))
            OptimizeOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowseOptimizeOutputFolder()
    {
        // Unlike the metadata and pipeline pages, the picker gets no starting folder; the folder
        // is stored before the mode so the mode hook finds it set.
        if (PickOutputFolder() is { } folder)
        {
            OptimizeOutputFolder = folder;
            OptimizeOutputMode = OutputMode.SaveToFolder;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteOptimizeAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Usage is recorded even when CanProcess then refuses the run.
        _licenseGuard.TrackTrialUsage("Optimize", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // Only Overwrite replaces the inputs, so only it needs a backup; a failed backup ends the
        // command before any processing state is set.
        if (OptimizeOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        OptimizeIsProcessing = true;
        OptimizeProgress = 0;
        OptimizeProgressText = "Starting optimization...";
        // Cleared before the run, so after a cancelled run the list is empty instead of showing
        // the previous run.
        OptimizeResults.Clear();

        try
        {
            var progress = new Progress<OptimizeProgress>(p =>
            {
                // Example: 5 of 20 gives 0.25; zero files gives 0.
                OptimizeProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                OptimizeProgressText = p.StatusMessage;
            });

            var result = await _optimizeService.ExecuteAsync(
                files,
                OptimizeProfile,
                OptimizeImageDpi,
                OptimizeJpegQuality,
                OptimizeCompressStreams,
                OptimizeRemoveMetadata,
                OptimizeOutputMode,
                OptimizeOutputSuffix,
                OptimizeOutputFolder,
                OptimizePreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress,
                ct);

            // The per-file rows are added only after the whole run returns, not as each file
            // finishes.
            foreach (var fr in result.FileResults)
                OptimizeResults.Add(fr);

            // Bytes to megabytes at 1024 × 1024; example: 5,767,168 bytes saved show as "5.50 MB
            // saved".
            var savedMb = result.TotalBytesSaved / (1024.0 * 1024.0);
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Optimization complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {savedMb:F2} MB saved{failSuffix}");
            OptimizeResultSummary = $"{result.FilesProcessed} files optimized, {savedMb:F2} MB saved{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log gets the same profile and custom values that were passed to the service.
                var logPath = _logService.LogOptimize(
                    files, OptimizeProfile, OptimizeImageDpi, OptimizeJpegQuality,
                    OptimizeCompressStreams, OptimizeRemoveMetadata,
                    OptimizeOutputMode, OptimizeOutputSuffix, OptimizeOutputFolder, OptimizePreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Optimization cancelled");
            OptimizeResultSummary = "Optimization cancelled";
        }
        finally
        {
            OptimizeIsProcessing = false;
            OptimizeProgress = 0;
            OptimizeProgressText = string.Empty;
        }
    }
}
