/*
 * Drives the Redact page. It holds the pattern list and output settings the page binds to, and
 * runs two cancellable commands on the checked files. Preview asks the redact service for match
 * counts per pattern and writes them back onto each pattern. Execute records trial usage, checks
 * the licence, backs files up when overwriting, then hands a snapshot of the patterns and every
 * setting to the service and logs the outcome. Both commands share the processing flag, progress
 * value and progress text, which are set before the await and always reset in finally.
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

// Redact page: regular-expression patterns whose matches are removed from the checked files.
public partial class MainViewModel
{
    /// <summary>The patterns, edited in the page's grid; the pipeline's redact step reads them too.</summary>
    public ObservableCollection<RedactPattern> RedactPatterns { get; } = new();

    [ObservableProperty]
    private RedactStyle _redactStyle = RedactStyle.BlackBox;

    /// <summary>Used only with <see cref="Models.RedactStyle.ReplaceText"/>.</summary>
    [ObservableProperty]
    private string _redactReplacementText = "[REDACTED]";

    [ObservableProperty]
    private OutputMode _redactOutputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _redactOutputSuffix = "_redacted";

    [ObservableProperty]
    private string _redactOutputFolder = string.Empty;

    [ObservableProperty]
    private bool _redactPreserveSubfolders = true;

    /// <summary>
    /// True while either Preview or Execute runs; both commands set it before awaiting and clear it
    /// in finally.
    /// </summary>
    [ObservableProperty]
    private bool _redactIsProcessing;

    /// <summary>
    /// A fraction from 0 to 1 of files done, not a percentage: file 3 of 4 gives 0.75.
    /// </summary>
    [ObservableProperty]
    private double _redactProgress;

    [ObservableProperty]
    private string _redactProgressText = string.Empty;

    [ObservableProperty]
    private string _redactResultSummary = string.Empty;

    [RelayCommand]
    private void AddRedactPattern() => RedactPatterns.Add(new RedactPattern { Label = $"Pattern {RedactPatterns.Count + 1}" });

    [RelayCommand]
    private void RemoveRedactPattern(RedactPattern? pattern)
    {
        if (pattern != null)
            RedactPatterns.Remove(pattern);
    }

    [RelayCommand]
    private void TrySetRedactOverwrite()
    {
        // Overwrite is set here only after AllowOverwrite agrees; otherwise the current mode is
        // left unchanged.
        if (AllowOverwrite())
            RedactOutputMode = OutputMode.Overwrite;
    }

    /// <summary>SaveToFolder with no folder would write over the input, so it asks for one or falls back.</summary>
    partial void OnRedactOutputModeChanged(OutputMode value)
    {
        // Setting the mode here re-enters this handler with AddSuffix, where the first argument is
        // false, so the fallback happens once.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => RedactOutputFolder, BrowseRedactOutputFolder))
            RedactOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowseRedactOutputFolder()
    {
        if (PickOutputFolder() is { } folder)
        {
            // The folder is stored before the mode changes so the change handler, which reads it
            // through its lambda, finds it set and keeps SaveToFolder.
            RedactOutputFolder = folder;
            RedactOutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>Counts the matches of each pattern in the checked files; nothing is written.</summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task PreviewRedactAsync(CancellationToken ct)
    {
        // A null result means the run should not start; both commands return before touching any
        // progress state.
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        RedactIsProcessing = true;
        RedactProgress = 0;
        RedactProgressText = "Scanning...";
        try
        {
            // Progress captures the current synchronization context here, so its callbacks can set
            // bound properties even when the service reports from another thread.
            var progress = new Progress<RedactProgress>(p =>
            {
                // A TotalFiles of 0 gives 0 instead of dividing by zero.
                RedactProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                RedactProgressText = p.StatusMessage;
            });

            // ToList gives the service a snapshot of the collection, so adding or removing rows in
            // the grid during the scan does not change what it iterates.
            var counts = await _redactService.PreviewAsync(files, RedactPatterns.ToList(), progress, ct);
            foreach (var p in RedactPatterns)
                p.MatchCount = counts.TryGetValue(p.Label, out var n) ? n : 0;
            // The total is summed over the returned counts; for example, counts of 3 and 5 give 8
            // match(es).
            RedactResultSummary = $"Preview: {counts.Values.Sum()} match(es) in {files.Count} file(s)";
        }
        catch (OperationCanceledException)
        {
            RedactResultSummary = "Preview cancelled";
        }
        finally
        {
            // Runs on success, on cancellation and on any other exception, which still propagates
            // after this reset.
            RedactIsProcessing = false;
            RedactProgress = 0;
            RedactProgressText = string.Empty;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteRedactAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Usage is recorded before the licence check, so a refused run is still tracked.
        _licenseGuard.TrackTrialUsage("Redact", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // A backup is taken only when the inputs will be written over. If it fails, the run stops
        // before any progress state changes, and backupDir stays null in every other mode.
        if (RedactOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        RedactIsProcessing = true;
        RedactProgress = 0;
        RedactProgressText = "Starting redaction...";

        try
        {
            var progress = new Progress<RedactProgress>(p =>
            {
                RedactProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                RedactProgressText = p.StatusMessage;
            });

            // One snapshot goes to both the service and the log, so the log lists exactly the
            // patterns that were applied.
            var patterns = RedactPatterns.ToList();
            // Every setting is read once at this point, so later edits on the page do not reach
            // this run; the watermark flag and trial text travel together.
            var result = await _redactService.ExecuteAsync(
                files,
                patterns,
                RedactStyle,
                RedactReplacementText,
                RedactOutputMode,
                RedactOutputSuffix,
                RedactOutputFolder,
                RedactPreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress,
                ct);

            // Failures appear in the text only when there are any; 5 processed with 2 failed gives
            // "5 files redacted, 2 failed".
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Redaction complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files redacted{failSuffix}");
            RedactResultSummary = $"{result.FilesProcessed} files redacted{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The same settings and snapshot go to the log. The backup folder is appended to
                // the returned log file only when Overwrite produced one.
                var logPath = _logService.LogRedact(
                    files, patterns, RedactStyle, RedactReplacementText,
                    RedactOutputMode, RedactOutputSuffix, RedactOutputFolder, RedactPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported both in the message list and in the page summary.
            _messageService.AddWarning("Redaction cancelled");
            RedactResultSummary = "Redaction cancelled";
        }
        finally
        {
            RedactIsProcessing = false;
            RedactProgress = 0;
            RedactProgressText = string.Empty;
        }
    }
}
