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

// Rename page: find/replace patterns on the file names, a preview, and the run.
public partial class MainViewModel
{
    /// <summary>The patterns, applied in list order.</summary>
    public ObservableCollection<RenamePattern> RenamePatterns { get; } = new();

    /// <summary>Old and new name of each checked file, as the patterns stand.</summary>
    public ObservableCollection<RenameEntry> RenamePreview { get; } = new();

    /// <summary>SaveToSource renames the files where they lie; SaveToFolder copies them under the new names.</summary>
    [ObservableProperty] private OutputMode _renameOutputMode = OutputMode.SaveToSource;
    [ObservableProperty] private string _renameOutputFolder = string.Empty;
    [ObservableProperty] private bool _renamePreserveSubfolders = true;

    /// <summary>The pipeline renames its output files with these patterns.</summary>
    [ObservableProperty] private bool _renameIncludeInPipeline;
    [ObservableProperty] private bool _renameIsProcessing;
    [ObservableProperty] private double _renameProgress;
    [ObservableProperty] private string _renameProgressText = string.Empty;
    [ObservableProperty] private string _renameResultSummary = string.Empty;

    [RelayCommand]
    private void AddRenamePattern() => RenamePatterns.Add(new RenamePattern());

    [RelayCommand]
    private void RemoveRenamePattern(RenamePattern? pattern)
    {
        if (pattern != null)
            RenamePatterns.Remove(pattern);
    }

    [RelayCommand]
    private void PreviewRename()
    {
        RenamePreview.Clear();
        foreach (var file in GetSelectedFiles())
        {
            var name = Path.GetFileName(file.FullPath);
            RenamePreview.Add(new RenameEntry { OriginalName = name, NewName = RenameService.ApplyPatterns(name, RenamePatterns) });
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteRenameAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        _licenseGuard.TrackTrialUsage("Rename", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        // The patterns are snapshotted, so edits during the run change neither the run nor the
        // file list update after it.
        var patterns = RenamePatterns.ToList();

        RenameIsProcessing = true;
        RenameProgress = 0;
        RenameProgressText = "Starting rename...";

        try
        {
            var progress = new Progress<RenameProgress>(p =>
            {
                RenameProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                RenameProgressText = p.StatusMessage;
            });

            var result = await _renameService.ExecuteAsync(
                files, patterns, RenameOutputMode, RenameOutputFolder, RenamePreserveSubfolders, progress, ct);

            if (RenameOutputMode != OutputMode.SaveToFolder)
                UpdateRenamedFiles(files, patterns);
            PreviewRename();

            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Rename complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesRenamed} renamed, {result.FilesSkipped} unchanged{failSuffix}");
            RenameResultSummary = $"{result.FilesRenamed} renamed, {result.FilesSkipped} unchanged{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                _logService.LogRename(files, patterns, RenameOutputMode, RenameOutputFolder, RenamePreserveSubfolders, result);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Rename cancelled");
            RenameResultSummary = "Rename cancelled";
        }
        finally
        {
            RenameIsProcessing = false;
            RenameProgress = 0;
            RenameProgressText = string.Empty;
        }
    }

    /// <summary>
    /// Points the list rows of files renamed in place at their new names. A row whose file is gone
    /// from its old path and found under the name the patterns give was renamed; it is put back
    /// into the list so the grid shows the new name and the session keeps the new path.
    /// </summary>
    private void UpdateRenamedFiles(List<PdfFileItem> files, IReadOnlyList<RenamePattern> patterns)
    {
        foreach (var file in files)
        {
            var newPath = Path.Combine(Path.GetDirectoryName(file.FullPath) ?? ".",
                RenameService.ApplyPatterns(Path.GetFileName(file.FullPath), patterns));
            if (File.Exists(file.FullPath) || !File.Exists(newPath))
                continue;

            file.FullPath = newPath;
            file.Name = Path.GetFileName(newPath);
            var index = Files.IndexOf(file);
            if (index >= 0)
                Files[index] = file;
        }
    }

    /// <summary>
    /// Choosing SaveToFolder with no folder opens the picker; a cancelled picker falls back to
    /// renaming in place.
    /// </summary>
    partial void OnRenameOutputModeChanged(OutputMode value)
    {
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => RenameOutputFolder, BrowseRenameOutputFolder))
            RenameOutputMode = OutputMode.SaveToSource;
    }

    [RelayCommand]
    private void BrowseRenameOutputFolder()
    {
        if (PickOutputFolder(RenameOutputFolder) is { } folder)
        {
            RenameOutputFolder = folder;
            RenameOutputMode = OutputMode.SaveToFolder;
        }
    }
}
