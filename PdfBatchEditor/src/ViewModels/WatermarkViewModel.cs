/*
 * View model for the batch watermark page. It holds the watermark and output settings as
 * observable properties, runs WatermarkService over the files that the selection delegate returns,
 * and shows progress, per-file results and a summary. A run first checks the selection, records
 * trial usage, checks the license and, only when overwriting, backs up the originals before it
 * calls the service. It then fills Results, posts messages and writes an operation log. Whether
 * the run command is enabled depends on IsProcessing, Text and the output folder, and the partial
 * change handlers refresh it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class WatermarkViewModel : ObservableObject
{
    /// <summary>
    /// Called on every read, so each run and ActiveFileCount see the current selection.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly WatermarkService _watermarkService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    public ObservableCollection<WatermarkFileResult> Results { get; } = new();

    /// <summary>
    /// Raises no change on its own; the owner calls NotifyFileCountChanged when the selection
    /// changes.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    /// <summary>
    /// Raised by hand after Results is filled; Results.Clear at the start of a run does not raise
    /// it.
    /// </summary>
    public bool HasResults => Results.Count > 0;

    [ObservableProperty] private bool _includeInPipeline;

    // ── Spec fields ── notifying methods are partial

    [ObservableProperty]
    private string _text = "CONFIDENTIAL";

    [ObservableProperty]
    private WatermarkPlacement _placement = WatermarkPlacement.Across;

    [ObservableProperty]
    private double _fontSize = 48;

    /// <summary>
    /// A fraction, passed to the service as it is.
    /// </summary>
    [ObservableProperty]
    private double _opacity = 0.3;

    [ObservableProperty]
    private string _colorHex = "#C0C0C0";

    [ObservableProperty]
    private string _pageRange = string.Empty;

    [ObservableProperty]
    private OutputMode _outputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _outputSuffix = "_watermarked";

    [ObservableProperty]
    private string _outputFolder = string.Empty;

    [ObservableProperty]
    private bool _preserveSubfolders = true;

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _lastResultSummary = string.Empty;

    [ObservableProperty]
    private bool _hasLastLog;

    [ObservableProperty]
    private bool _lastResultHasErrors;

    public WatermarkViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        WatermarkService watermarkService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _watermarkService = watermarkService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    // ── Commands ──

    [RelayCommand]
    private void TrySetOverwrite()
    {
        // Sets Overwrite only when the license allows it; otherwise the mode stays unchanged and a
        // dialog explains why.
        if (_licenseGuard.CanOverwrite)
            OutputMode = OutputMode.Overwrite;
        else
            MessageBox.Show(
                "Overwrite originals is only available with a paid license.\n\nPlease use \"Add suffix\" or \"Save to folder\" instead.",
                "License Required", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// IncludeCancelCommand generates a cancel command that triggers ct. CanExecute is checked
    /// again only when a partial handler below calls NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyWatermark), IncludeCancelCommand = true)]
    private async Task ApplyWatermarkAsync(CancellationToken ct)
    {
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Trial usage is recorded before the license check and the backup, so it counts even when
        // the run stops at either one.
        _licenseGuard.TrackTrialUsage("Watermark", files.Count);

        if (!_licenseGuard.CanProcess()) return;

        // Back up files before in-place overwrite
        string? backupDir = null;
        // Only Overwrite mode backs up. A failed backup has already been reported, so the run ends
        // before any file is touched.
        if (OutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        // Setting this disables the command through OnIsProcessingChanged, which blocks a second
        // run during this one.
        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting watermarking...";
        Results.Clear();

        try
        {
            // Progress posts back to the context it was created on, so these property writes reach
            // the UI thread. For example, index 3 of 12 files gives 0.25.
            var progress = new Progress<WatermarkProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var result = await _watermarkService.ExecuteAsync(
                files,
                Text, Placement, FontSize, Opacity, ColorHex,
                PageRange,
                OutputMode,
                OutputSuffix,
                OutputFolder,
                PreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.product-store.example",
                progress,
                ct);

            foreach (var fr in result.FileResults)
                Results.Add(fr);
            // Needed because Results changing does not notify HasResults.
            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
            {
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed during watermarking");
            }

            _messageService.AddInfo($"Watermarking complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files, {result.TotalPagesWatermarked} pages watermarked");
            LastResultSummary = $"{result.FilesProcessed} files, {result.TotalPagesWatermarked} pages watermarked ({result.Elapsed.TotalSeconds:F1}s)" +
                (result.FilesFailed > 0 ? $" • {result.FilesFailed} failed" : "");
            LastResultHasErrors = result.FilesFailed > 0;
            HasLastLog = true;

            // An error while logging is ignored, so the finished run keeps its results and
            // messages.
            try
            {
                var logPath = _logService.LogWatermark(files, Text, Placement, FontSize, Opacity, ColorHex, PageRange,
                    OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders, _licenseGuard.RequiresWatermark, result);
                // Backup details are added only when a backup folder was actually made.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Results stays empty here, because it was cleared before the run and is filled only
            // after ExecuteAsync returns.
            _messageService.AddWarning("Watermarking cancelled");
            LastResultSummary = "Watermarking cancelled";
        }
        finally
        {
            // Runs on success and on cancellation, and turns the command back on through
            // OnIsProcessingChanged.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }

    [RelayCommand]
    private void BrowseOutputFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select Output Folder"
        };
        // Starts the dialog in the current folder only when that folder still exists.
        if (!string.IsNullOrEmpty(OutputFolder) && Directory.Exists(OutputFolder))
            dialog.InitialDirectory = OutputFolder;

        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
            // Changing the mode fires OnOutputModeChanged. OutputFolder is already set by then, so
            // the dialog does not open again.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    // ── Helpers ──

    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    public void EnforceLicenseConstraints()
    {
        // Moves back to AddSuffix when the license no longer allows overwriting the originals.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }

    // ── Partial Notifying Methods ──

    partial void OnTextChanged(string value) => ApplyWatermarkCommand.NotifyCanExecuteChanged();

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Choosing SaveToFolder with no folder opens the dialog. If it is cancelled, the mode
        // falls back to AddSuffix, which calls this handler again with AddSuffix and only
        // refreshes the command.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolder();
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
        ApplyWatermarkCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value) => ApplyWatermarkCommand.NotifyCanExecuteChanged();

    // ── CanExecute Methods ──

    private bool CanApplyWatermark() => !IsProcessing
        && !string.IsNullOrWhiteSpace(Text)
        && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));
}
