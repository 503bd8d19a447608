/*
 * Builds an ordered merge list from a file-selection callback, lets the user reorder and enable or
 * disable entries, and runs the merge through MergeService. RefreshFiles copies the current
 * selection into Files, and MoveUp, MoveDown and ToggleFile then edit that list in place.
 * ExecuteMergeAsync keeps the order of Files when it hands the enabled entries to the service. It
 * reports progress through observable properties and sends the outcome to the message and log
 * services. Whether the merge command can run depends on IsProcessing, the enabled count and the
 * output name, so each change to these re-queries it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seltevan.PdfEditor;
using Microsoft.Win32;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class MergeViewModel : ObservableObject
{
    /// <summary>
    /// Read on each RefreshFiles; its items are copied into new MergeFileItem objects rather than
    /// kept.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly MergeService _mergeService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;

    [ObservableProperty] private bool _includeInPipeline;

    // ── File List ──────────────────────────────────────────────────
    public ObservableCollection<MergeFileItem> Files { get; } = [];

    /// <summary>
    /// Computed on every read and never raise change events by themselves, so RefreshFiles,
    /// ToggleFile and NotifyFileCountChanged raise them by hand.
    /// </summary>
    public int ActiveFileCount => Files.Count;
    public int EnabledFileCount => Files.Count(f => f.IsEnabled);

    // ── Options ────────────────────────────────────────────────────
    [ObservableProperty] private string _outputFileName = "merged.pdf";
    /// <summary>
    /// Empty means the merged file goes into the folder of the first enabled file.
    /// </summary>
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _addBookmarks = true;

    // ── State ──────────────────────────────────────────────────────
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    public MergeViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        MergeService mergeService,
        IMessageService messageService,
        OperationLogService logService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _mergeService = mergeService;
        _messageService = messageService;
        _logService = logService;
    }

    /// <summary>
    /// Rebuilds Files from scratch, so any earlier reordering or toggling is lost; Ids count from 1
    /// in selection order, e.g. three files get 1, 2, 3.
    /// </summary>
    public void RefreshFiles()
    {
        Files.Clear();
        var idx = 1;
        foreach (var f in _getSelectedFiles())
            Files.Add(new MergeFileItem
            {
                Id = idx++,
                Name = f.Name,
                FullPath = f.FullPath,
                Pages = f.Pages,
                SizeDisplay = f.SizeDisplay
            });
        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(EnabledFileCount));
        // Raised after the counts because CanExecuteMerge reads EnabledFileCount.
        ExecuteMergeCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Merge needs two or more enabled files, a non-blank name and no run in progress. RefreshFiles,
    /// ToggleFile, OnOutputFileNameChanged and OnIsProcessingChanged re-query this.
    /// </summary>
    private bool CanExecuteMerge() => !IsProcessing && EnabledFileCount >= 2 && !string.IsNullOrWhiteSpace(OutputFileName);
    [RelayCommand]
    private void MoveUp(MergeFileItem? item)
    {
        if (item is null) return;
        var i = Files.IndexOf(item);
        // The i > 0 test skips both the first item and an item not in Files (index -1).
        if (i > 0) Files.Move(i, i - 1);
    }

    [RelayCommand]
    private void MoveDown(MergeFileItem? item)
    {
        if (item is null) return;
        var i = Files.IndexOf(item);
        // Leaves the last item where it is and ignores items not in Files.
        if (i >= 0 && i < Files.Count - 1) Files.Move(i, i + 1);
    }

    [RelayCommand]
    private void ToggleFile(MergeFileItem? item)
    {
        if (item is null) return;
        item.IsEnabled = !item.IsEnabled;
        OnPropertyChanged(nameof(EnabledFileCount));
        ExecuteMergeCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanExecuteMerge), IncludeCancelCommand = true)]
    private async Task ExecuteMergeAsync(CancellationToken ct)
    {
        // Snapshot taken before any await, so later toggles cannot change what is merged; the
        // count check repeats CanExecuteMerge for direct calls.
        var enabledFiles = Files.Where(f => f.IsEnabled).ToList();
        if (enabledFiles.Count < 2)
        {
            _messageService.AddWarning("At least 2 files are required for merge.");
            return;
        }

        // Usage is recorded before CanProcess is asked; a false answer ends the run silently.
        _licenseGuard.TrackTrialUsage("Merge", enabledFiles.Count);
        if (!_licenseGuard.CanProcess()) return;

        // E.g. a blank folder and a first file C:\Docs\a.pdf give C:\Docs; a null directory falls
        // back to ".".
        var folder = string.IsNullOrWhiteSpace(OutputFolder)
            ? Path.GetDirectoryName(enabledFiles[0].FullPath) ?? "."
            : OutputFolder;
        var outputPath = Path.Combine(folder, OutputFileName);

        // "report" becomes report.pdf, while "Report.PDF" is left as is; the log below still gets
        // the raw OutputFileName.
        if (!outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            outputPath += ".pdf";

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting merge...";

        try
        {
            // Progress is a 0–1 fraction, e.g. file index 2 of 4 gives 0.5; Progress<T> posts
            // callbacks to the context it was created on.
            var progress = new Progress<MergeProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var result = await _mergeService.ExecuteAsync(
                enabledFiles, outputPath, AddBookmarks, _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.docs-tool-store.example", progress, ct);

            if (result.Success)
            {
                // Bytes to MiB: 3,145,728 / 1,048,576 shows as 3.0 MB.
                var sizeMb = result.OutputSize / 1_048_576.0;
                _messageService.AddInfo($"Merge complete in {result.Elapsed.TotalSeconds:F1}s: {enabledFiles.Count} files merged → {Path.GetFileName(outputPath)} ({sizeMb:F1} MB)");
                LastResultSummary = $"{enabledFiles.Count} files merged ({result.Elapsed.TotalSeconds:F1}s)";
            }
            else
            {
                _messageService.AddError($"Merge failed: {result.Error}");
                LastResultSummary = string.IsNullOrWhiteSpace(result.Error) ? "Merge failed" : $"Failed: {result.Error}";
            }

            // Failures while logging are swallowed so the result already shown stands; the log
            // receives all Files, disabled ones included.
            try
            {
                _logService.LogMerge(Files.ToList(), OutputFileName, folder, AddBookmarks, _licenseGuard.RequiresWatermark, result);
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Reached through the generated cancel command's token; nothing is logged for a
            // cancelled run.
            _messageService.AddWarning("Merge cancelled");
            LastResultSummary = "Merge cancelled";
        }
        finally
        {
            // Setting IsProcessing back to false re-enables the command through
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

        // A stored folder that no longer exists is not used as the dialog's start.
        if (!string.IsNullOrEmpty(OutputFolder) && Directory.Exists(OutputFolder))
            dialog.InitialDirectory = OutputFolder;

        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
        }
    }

    /// <summary>
    /// Only raises the count changes; it neither rebuilds Files nor re-queries the merge command.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        OnPropertyChanged(nameof(EnabledFileCount));
    }

    partial void OnOutputFileNameChanged(string value) => ExecuteMergeCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteMergeCommand.NotifyCanExecuteChanged();
}
