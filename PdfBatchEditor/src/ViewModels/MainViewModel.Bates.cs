/*
 * Holds the Bates page's stamp settings, output choices and progress state, and runs the numbering
 * over the checked files through the Bates service. The run tracks trial usage and checks the
 * licence. It backs up the files when they are to be overwritten, then passes every setting to the
 * service. Finally it turns the result into a message, a page summary and a log entry. Changes of
 * output mode go through OnBatesOutputModeChanged, which keeps save-to-folder from being left
 * without a folder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

// Bates page: running page numbers stamped across the checked files.
public partial class MainViewModel
{
    // The defaults are those of the library's BatesStampOptions.
    [ObservableProperty] private string _batesPrefix = string.Empty;
    [ObservableProperty] private string _batesSuffix = string.Empty;
    [ObservableProperty] private int _batesStartNumber = 1;
    [ObservableProperty] private int _batesDigits = 6;
    [ObservableProperty] private BatesPosition _batesPosition = BatesPosition.BottomRight;
    [ObservableProperty] private int _batesFontSize = 10;
    [ObservableProperty] private double _batesMarginInches = 0.5;

    /// <summary>Blank stamps no label.</summary>
    [ObservableProperty] private string _batesConfidentialityLabel = string.Empty;
    [ObservableProperty] private bool _batesSkipFirstPage;
    [ObservableProperty] private bool _batesCounterAdvancesOnSkippedPages = true;
    [ObservableProperty] private bool _batesAllowSignedInput;

    /// <summary>The pipeline stamps these Bates numbers, running on across its files.</summary>
    [ObservableProperty] private bool _batesIncludeInPipeline;

    [ObservableProperty] private OutputMode _batesOutputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _batesOutputSuffix = "_bates";
    [ObservableProperty] private string _batesOutputFolder = string.Empty;
    [ObservableProperty] private bool _batesPreserveSubfolders = true;
    [ObservableProperty] private bool _batesIsProcessing;
    [ObservableProperty] private double _batesProgress;
    [ObservableProperty] private string _batesProgressText = string.Empty;
    [ObservableProperty] private string _batesResultSummary = string.Empty;

    /// <summary>
    /// Overwrite is set only when AllowOverwrite agrees; a refusal leaves the mode as it was.
    /// </summary>
    [RelayCommand]
    private void TrySetBatesOverwrite()
    {
        if (AllowOverwrite())
            BatesOutputMode = OutputMode.Overwrite;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteBatesAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Counted per file and before the licence check, so a refused run is still tracked.
        _licenseGuard.TrackTrialUsage("Bates", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // The backup runs before any file is touched. If it fails, the command returns before any
        // progress state is set.
        if (BatesOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        BatesIsProcessing = true;
        BatesProgress = 0;
        BatesProgressText = "Starting Bates numbering...";

        try
        {
            var progress = new Progress<BatesProgress>(p =>
            {
                // The fraction of files done, from 0 to 1. Index 2 of 4 shows 0.5, and zero files
                // shows 0 instead of dividing by zero.
                BatesProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                BatesProgressText = p.StatusMessage;
            });

            // The arguments must follow the service's parameter order. Several ints and bools sit
            // side by side, such as start number and digits, or the three skip and signed flags,
            // so a swap would still compile.
            var result = await _batesService.ExecuteAsync(
                files,
                BatesPrefix, BatesSuffix, BatesStartNumber, BatesDigits, BatesPosition,
                BatesFontSize, BatesMarginInches, BatesConfidentialityLabel,
                BatesSkipFirstPage, BatesCounterAdvancesOnSkippedPages, BatesAllowSignedInput,
                BatesOutputMode, BatesOutputSuffix, BatesOutputFolder, BatesPreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress,
                ct);

            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Bates numbering complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalPagesStamped} pages stamped{failSuffix}");
            // The number range is shown only when at least one page was stamped; otherwise the
            // summary says that no pages were stamped.
            BatesResultSummary = result.TotalPagesStamped > 0
                ? $"{result.FilesProcessed} files, {result.TotalPagesStamped} pages stamped, numbers {result.FirstNumber}-{result.LastNumber}{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)"
                : $"{result.FilesProcessed} files, no pages stamped{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // Gets the same settings as the run, so the log records what was used.
                var logPath = _logService.LogBates(
                    files, BatesPrefix, BatesSuffix, BatesStartNumber, BatesDigits, BatesPosition,
                    BatesFontSize, BatesMarginInches, BatesConfidentialityLabel,
                    BatesSkipFirstPage, BatesCounterAdvancesOnSkippedPages, BatesAllowSignedInput,
                    BatesOutputMode, BatesOutputSuffix, BatesOutputFolder, BatesPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                // Only an overwrite run sets backupDir, so only such runs note a backup folder in
                // the log.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Bates numbering cancelled");
            BatesResultSummary = "Bates numbering cancelled";
        }
        finally
        {
            // Reset on success, cancellation or error, so the page never stays busy.
            BatesIsProcessing = false;
            BatesProgress = 0;
            BatesProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Choosing SaveToFolder with no folder opens the picker; a cancelled picker falls back to
    /// AddSuffix.
    /// </summary>
    partial void OnBatesOutputModeChanged(OutputMode value)
    {
        // OutputFolderMissing gets whether save-to-folder was chosen, a getter for the current
        // folder and the browse command. When it returns true, the mode is set back to AddSuffix.
        // That raises this handler again with a mode that is not save-to-folder, so it does not
        // loop.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => BatesOutputFolder, BrowseBatesOutputFolder))
            BatesOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowseBatesOutputFolder()
    {
        // The folder is stored before the mode is switched, so the mode change handler finds a
        // folder and does not open the picker again.
        if (PickOutputFolder(BatesOutputFolder) is { } folder)
        {
            BatesOutputFolder = folder;
            BatesOutputMode = OutputMode.SaveToFolder;
        }
    }
}
