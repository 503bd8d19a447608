/*
 * Drives the Split page. Each checked file is cut either every SplitEveryNPages pages or into the
 * rows of SplitRanges, and each part is named from SplitNamingPattern and saved either beside the
 * source or in a chosen folder. One cancellable command checks the selection and licence,
 * snapshots the ranges, hands everything to the split service, then reports the files processed
 * and the parts created.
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

// Split page: each checked file into parts, every N pages or one part per range. The originals
// are never written, so the page has no overwrite mode and takes no backup.
public partial class MainViewModel
{
    /// <summary>
    /// Both SplitEveryNPages and the ranges are always passed to the service; this mode says which
    /// one applies.
    /// </summary>
    [ObservableProperty]
    private SplitMode _splitMode = SplitMode.EveryN;

    /// <summary>ByRanges mode only; edited in the page's grid.</summary>
    public ObservableCollection<SplitRange> SplitRanges { get; } = new();

    /// <summary>EveryN mode only.</summary>
    [ObservableProperty]
    private int _splitEveryNPages = 1;

    /// <summary>Tokens {name}, {n}, {from}, {to}, {label}; ".pdf" is added.</summary>
    [ObservableProperty]
    private string _splitNamingPattern = "{name}_part{n}";

    [ObservableProperty]
    private SplitSaveTo _splitSaveTo = SplitSaveTo.SourceFolder;

    /// <summary>
    /// Read only with ChooseFolder; switching back to SourceFolder does not clear it, so it is
    /// offered again later.
    /// </summary>
    [ObservableProperty]
    private string _splitSaveToFolder = string.Empty;

    /// <summary>
    /// Set before the await and cleared in finally.
    /// </summary>
    [ObservableProperty]
    private bool _splitIsProcessing;

    [ObservableProperty]
    private double _splitProgress;

    [ObservableProperty]
    private string _splitProgressText = string.Empty;

    [ObservableProperty]
    private string _splitResultSummary = string.Empty;

    /// <summary>
    /// A new row covers page 1 alone, From 1 To 1, ready to be edited in the grid.
    /// </summary>
    [RelayCommand]
    private void AddSplitRange() => SplitRanges.Add(new SplitRange { From = 1, To = 1 });

    [RelayCommand]
    private void RemoveSplitRange(SplitRange? range)
    {
        // A null argument, as when no row is selected, is ignored.
        if (range != null)
            SplitRanges.Remove(range);
    }

    /// <summary>ChooseFolder with no folder has nowhere to write, so it asks for one or falls back.</summary>
    partial void OnSplitSaveToChanged(SplitSaveTo value)
    {
        // Setting SourceFolder re-enters this handler with a false first argument, so the fallback
        // happens once.
        if (OutputFolderMissing(value == SplitSaveTo.ChooseFolder, () => SplitSaveToFolder, BrowseSplitFolder))
            SplitSaveTo = SplitSaveTo.SourceFolder;
    }

    [RelayCommand]
    private void BrowseSplitFolder()
    {
        if (PickOutputFolder() is { } folder)
        {
            // The folder is set before SplitSaveTo so the change handler, reading it through its
            // lambda, finds it filled and keeps ChooseFolder.
            SplitSaveToFolder = folder;
            SplitSaveTo = SplitSaveTo.ChooseFolder;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteSplitAsync(CancellationToken ct)
    {
        // A null result stops the run before trial tracking.
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Usage is recorded before the licence check, so a refused run is still tracked.
        _licenseGuard.TrackTrialUsage("Split", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        SplitIsProcessing = true;
        SplitProgress = 0;
        SplitProgressText = "Starting split...";

        try
        {
            var progress = new Progress<SplitProgress>(p =>
            {
                // A TotalFiles of 0 gives 0 instead of dividing by zero.
                SplitProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                SplitProgressText = p.StatusMessage;
            });

            // One snapshot goes to both the service and the log, so the log records exactly the
            // ranges that were used.
            var ranges = SplitRanges.ToList();
            var result = await _splitService.ExecuteAsync(
                files,
                SplitMode,
                ranges,
                SplitEveryNPages,
                SplitNamingPattern,
                SplitSaveTo,
                SplitSaveToFolder,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress,
                ct);

            // Input files and output parts are counted separately; 3 files cut into 12 parts with
            // none failed gives "3 files split into 12 parts".
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Split complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files into {result.OutputFilesCreated} parts{failSuffix}");
            SplitResultSummary = $"{result.FilesProcessed} files split into {result.OutputFilesCreated} parts{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log path is not kept, because this page has no backup to append.
                _logService.LogSplit(
                    files, SplitMode, ranges, SplitEveryNPages, SplitNamingPattern,
                    SplitSaveTo, SplitSaveToFolder, _licenseGuard.RequiresWatermark, result);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported both in the message list and in the page summary.
            _messageService.AddWarning("Split cancelled");
            SplitResultSummary = "Split cancelled";
        }
        finally
        {
            SplitIsProcessing = false;
            SplitProgress = 0;
            SplitProgressText = string.Empty;
        }
    }
}
