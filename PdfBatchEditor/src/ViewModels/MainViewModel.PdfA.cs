/*
 * Checks the checked files against the chosen PDF/A level or converts them to it, as PdfAMode
 * selects. Both modes share the level, progress and results properties; the output settings only
 * matter to Convert, which alone can need a backup. Each run records trial usage, fills
 * PdfAResults with one row per file, builds a summary worded for the mode and writes a log entry.
 * The pipeline's PDF/A step reads the level set here.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.ViewModels;

// PDF/A page: validate the checked files against a level (issues listed), or write PDF/A copies.
public partial class MainViewModel
{
    [ObservableProperty]
    private PdfALevel _pdfALevel = PdfALevel.PdfA2b;

    /// <summary>
    /// Validate only reports; Convert writes files using the output settings below.
    /// </summary>
    [ObservableProperty]
    private PdfAMode _pdfAMode = PdfAMode.Validate;

    /// <summary>Convert mode only, like the other output settings.</summary>
    [ObservableProperty]
    private OutputMode _pdfAOutputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _pdfAOutputSuffix = "_pdfa";

    [ObservableProperty]
    private string _pdfAOutputFolder = string.Empty;

    [ObservableProperty]
    private bool _pdfAPreserveSubfolders = true;

    [ObservableProperty]
    private bool _pdfAIsProcessing;

    [ObservableProperty]
    private double _pdfAProgress;

    [ObservableProperty]
    private string _pdfAProgressText = string.Empty;

    [ObservableProperty]
    private string _pdfAResultSummary = string.Empty;

    /// <summary>One row per file of the last run, with its issues.</summary>
    public ObservableCollection<PdfAFileResult> PdfAResults { get; } = new();

    [RelayCommand]
    private void TrySetPdfAOverwrite()
    {
        if (AllowOverwrite())
            PdfAOutputMode = OutputMode.Overwrite;
    }

    /// <summary>SaveToFolder with no folder would write over the input, so it asks for one or falls back.</summary>
    partial void OnPdfAOutputModeChanged(OutputMode value)
    {
        // When no folder is picked the mode goes back to AddSuffix, whatever mode was set before.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => PdfAOutputFolder, BrowsePdfAOutputFolder))
            PdfAOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowsePdfAOutputFolder()
    {
        // The picker opens without a starting folder; storing the folder before the mode lets the
        // mode hook find it set.
        if (PickOutputFolder() is { } folder)
        {
            PdfAOutputFolder = folder;
            PdfAOutputMode = OutputMode.SaveToFolder;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecutePdfAAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Validation counts as usage as well as conversion, and the count is recorded before
        // CanProcess can refuse the run.
        _licenseGuard.TrackTrialUsage("PdfA", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        // Validation writes nothing, so only a conversion over the originals needs a backup.
        string? backupDir = null;
        if (PdfAMode == PdfAMode.Convert && PdfAOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        PdfAIsProcessing = true;
        PdfAProgress = 0;
        PdfAProgressText = PdfAMode == PdfAMode.Validate ? "Starting validation..." : "Starting conversion...";
        // Old rows are dropped before the run, so a cancelled run leaves the list empty.
        PdfAResults.Clear();

        try
        {
            var progress = new Progress<PdfAProgress>(p =>
            {
                // Example: 1 of 4 gives 0.25; zero files gives 0.
                PdfAProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                PdfAProgressText = p.StatusMessage;
            });

            // The PDF/A service takes no trial watermark, so the log records none.
            var result = PdfAMode == PdfAMode.Validate
                ? await _pdfAService.ValidateAsync(files, PdfALevel, progress, ct)
                : await _pdfAService.ConvertAsync(
                    files, PdfALevel, PdfAOutputMode, PdfAOutputSuffix, PdfAOutputFolder,
                    PdfAPreserveSubfolders, progress, ct);

            foreach (var fr in result.FileResults)
                PdfAResults.Add(fr);

            // Example in Validate mode: 6 passing, 2 failing and 1 error in 3.04s give "6 pass, 2
            // fail, 1 failed (3.0s)"; in Convert mode PassCount is reported as the converted
            // count.
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            PdfAResultSummary = PdfAMode == PdfAMode.Validate
                ? $"{result.PassCount} pass, {result.FailCount} fail{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)"
                : $"{result.PassCount} files converted{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";
            // PdfAMode prints by its enum name, so this reads for example "PDF/A Validate
            // complete: ...".
            _messageService.AddInfo($"PDF/A {PdfAMode} complete: {PdfAResultSummary}");

            try
            {
                // The log gets the output settings in both modes, Validate included, where they
                // were not used.
                var logPath = _logService.LogPdfA(
                    files, PdfAMode, PdfALevel,
                    PdfAOutputMode, PdfAOutputSuffix, PdfAOutputFolder, PdfAPreserveSubfolders,
                    false, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("PDF/A cancelled");
            PdfAResultSummary = "PDF/A cancelled";
        }
        finally
        {
            PdfAIsProcessing = false;
            PdfAProgress = 0;
            PdfAProgressText = string.Empty;
        }
    }
}
