/*
 * Edits the metadata of the checked files through three commands that share one set of output and
 * progress properties. Inspect fills MetadataRows with one editable row per file; Apply sends
 * those rows with the checked files to the metadata service, and files without a row come back as
 * skipped, while Scrub strips every checked file without needing rows. Apply and scrub record
 * trial usage, back up the originals when overwriting, report progress through one shared reporter
 * and write a log entry; inspect does none of these.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

// Metadata page: inspect the checked files into editable rows, write the edits back, or scrub all
// metadata.
public partial class MainViewModel
{
    /// <summary>One editable row per inspected file; Apply writes the rows back to their files.</summary>
    public ObservableCollection<MetadataInspection> MetadataRows { get; } = new();

    /// <summary>Also write the edits to the XMP packet (the only place for them when a file has no /Info).</summary>
    [ObservableProperty] private bool _metadataSyncXmp = true;

    /// <summary>The pipeline scrubs all metadata (the pipeline has no edit step).</summary>
    [ObservableProperty] private bool _metadataIncludeInPipeline;
    /// <summary>
    /// These output settings are shared by apply and scrub; inspect ignores them.
    /// </summary>
    [ObservableProperty] private OutputMode _metadataOutputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _metadataOutputSuffix = "_metadata";
    [ObservableProperty] private string _metadataOutputFolder = string.Empty;
    [ObservableProperty] private bool _metadataPreserveSubfolders = true;
    /// <summary>
    /// Set by inspect, apply and scrub alike, so all three show as running through this one flag.
    /// </summary>
    [ObservableProperty] private bool _metadataIsProcessing;
    [ObservableProperty] private double _metadataProgress;
    [ObservableProperty] private string _metadataProgressText = string.Empty;
    [ObservableProperty] private string _metadataResultSummary = string.Empty;

    [RelayCommand]
    private void TrySetMetadataOverwrite()
    {
        if (AllowOverwrite())
            MetadataOutputMode = OutputMode.Overwrite;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task InspectMetadataAsync(CancellationToken ct)
    {
        // Inspect records no trial usage and makes no backup; it only replaces the rows.
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        MetadataIsProcessing = true;
        // The inspect service gets no progress reporter, so this text stays fixed until the run
        // ends and MetadataProgress does not move.
        MetadataProgressText = $"Reading metadata of {files.Count} file(s)...";
        try
        {
            // The rows are replaced only after the read returns, so a cancelled inspection keeps
            // the previous rows.
            var rows = await _metadataService.InspectAsync(files, ct);
            MetadataRows.Clear();
            foreach (var row in rows)
                MetadataRows.Add(row);
            // A row with a LoadError still counts as inspected; example: 10 rows with 2 errors
            // give "10 file(s) inspected, 2 could not be read".
            var failed = rows.Count(r => r.LoadError != null);
            MetadataResultSummary = $"{rows.Count} file(s) inspected" + (failed > 0 ? $", {failed} could not be read" : "");
        }
        catch (OperationCanceledException)
        {
            // Unlike apply and scrub, a cancelled inspection adds no warning message, only the
            // summary.
            MetadataResultSummary = "Inspection cancelled";
        }
        finally
        {
            MetadataIsProcessing = false;
            MetadataProgressText = string.Empty;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ApplyMetadataAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Usage is recorded before the CanProcess check, so a refused run is still tracked.
        _licenseGuard.TrackTrialUsage("Metadata", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // A backup is made only when the originals will be overwritten; if it fails, the command
        // returns before the service is called.
        if (MetadataOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        MetadataIsProcessing = true;
        MetadataProgress = 0;
        MetadataProgressText = "Starting metadata edit...";

        try
        {
            // The rows go as a copied list; per the warning below, the result counts checked files
            // that have no row as skipped.
            var result = await _metadataService.ApplyAsync(
                files, MetadataRows.ToList(),
                MetadataOutputMode, MetadataOutputSuffix, MetadataOutputFolder, MetadataPreserveSubfolders,
                MetadataSyncXmp,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                MetadataProgressReporter(),
                ct);

            // Example: 8 processed, 30 fields, 1 skipped and none failed give "8 files written, 30
            // fields, 1 not inspected (skipped) (1.2s)"; each suffix is empty when its count is 0.
            var skipSuffix = result.FilesSkipped > 0 ? $", {result.FilesSkipped} not inspected (skipped)" : "";
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            if (result.FilesSkipped > 0)
                _messageService.AddWarning($"{result.FilesSkipped} file(s) have no metadata row: inspect them first");
            _messageService.AddInfo($"Metadata written in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalFieldsWritten} fields{skipSuffix}{failSuffix}");
            MetadataResultSummary = $"{result.FilesProcessed} files written, {result.TotalFieldsWritten} fields{skipSuffix}{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log receives the XMP choice, the output settings and the result, not the
                // edited rows.
                var logPath = _logService.LogMetadataApply(
                    files, MetadataSyncXmp, MetadataOutputMode, MetadataOutputSuffix, MetadataOutputFolder,
                    MetadataPreserveSubfolders, _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Metadata edit cancelled");
            MetadataResultSummary = "Metadata edit cancelled";
        }
        finally
        {
            MetadataIsProcessing = false;
            MetadataProgress = 0;
            MetadataProgressText = string.Empty;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ScrubMetadataAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        _licenseGuard.TrackTrialUsage("Metadata", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        if (MetadataOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        MetadataIsProcessing = true;
        MetadataProgress = 0;
        MetadataProgressText = "Starting metadata scrub...";

        try
        {
            // Scrub takes no rows and no XMP choice, so it works on the checked files whether or
            // not they were inspected.
            var result = await _metadataService.ScrubAsync(
                files,
                MetadataOutputMode, MetadataOutputSuffix, MetadataOutputFolder, MetadataPreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                MetadataProgressReporter(),
                ct);

            // Example: 4 files and 22 removed fields give "4 files scrubbed, 22 fields removed
            // (0.8s)".
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Metadata scrubbed in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalFieldsRemoved} fields removed{failSuffix}");
            MetadataResultSummary = $"{result.FilesProcessed} files scrubbed, {result.TotalFieldsRemoved} fields removed{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The scrub removes the whole /Info dictionary and the XMP packet, so every strip
                // option of the log is on.
                var logPath = _logService.LogMetadata(
                    files, true, true, true, true, true,
                    MetadataOutputMode, MetadataOutputSuffix, MetadataOutputFolder, MetadataPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Metadata scrub cancelled");
            MetadataResultSummary = "Metadata scrub cancelled";
        }
        finally
        {
            MetadataIsProcessing = false;
            MetadataProgress = 0;
            MetadataProgressText = string.Empty;
        }
    }

    /// <summary>Progress of an apply or scrub run, made on the UI thread so its callbacks land there.</summary>
    private Progress<MetadataProgress> MetadataProgressReporter() => new(p =>
    {
        // Example: file 2 of 8 gives 0.25; a zero total gives 0 instead of an infinite or NaN
        // value.
        MetadataProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
        MetadataProgressText = p.StatusMessage;
    });

    /// <summary>
    /// Choosing SaveToFolder with no folder opens the picker; a cancelled picker falls back to
    /// AddSuffix.
    /// </summary>
    partial void OnMetadataOutputModeChanged(OutputMode value)
    {
        // Assigning AddSuffix from inside this hook runs it again with that value.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => MetadataOutputFolder, BrowseMetadataOutputFolder))
            MetadataOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowseMetadataOutputFolder()
    {
        // The current folder seeds the picker; the new folder is stored before the mode so the
        // mode hook finds it set.
        if (PickOutputFolder(MetadataOutputFolder) is { } folder)
        {
            MetadataOutputFolder = folder;
            MetadataOutputMode = OutputMode.SaveToFolder;
        }
    }
}
