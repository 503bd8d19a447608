/*
 * Holds the find & replace page's pair list, image cards, preview results and output options, and
 * runs its actions: preview, image scan, image extraction, choosing a replacement per card, and
 * the combined replace. Each pair is watched through PropertyChanged, so the conflict warnings are
 * recomputed whenever a find or replace text or a matching flag changes. The long actions share
 * BeginFindReplace, NewFindReplaceProgress and EndFindReplace, so they all drive the same busy
 * flag, bar and text, and EndFindReplace always runs in a finally. The combined run replaces text
 * first, then images, and feeds the text output into the image pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// Find &amp; replace page, text and images: the pair list with its conflict warnings, the
/// preview, the image scan with a replacement per image card, the extraction of images, and one
/// run that replaces text and images in the checked files. The pipeline's find &amp; replace steps
/// read <see cref="FindReplacePairs"/>, <see cref="FindReplaceImages"/> and
/// <see cref="FindReplaceIncludeOutlinedText"/>.
/// </summary>
public partial class MainViewModel
{
    /// <summary>The text pairs, applied in list order.</summary>
    public ObservableCollection<FindReplacePair> FindReplacePairs { get; } = new();

    /// <summary>The image cards of the last scan; a card with a replacement path is replaced.</summary>
    public ObservableCollection<ImageFindItem> FindReplaceImages { get; } = new();

    /// <summary>Per-file match counts of the last preview.</summary>
    public ObservableCollection<FilePreview> FindReplacePreviewResults { get; } = new();

    /// <summary>
    /// Ids start at 1 and only grow. Removing a pair does not free its id, so ids stay unique for
    /// this view model.
    /// </summary>
    private int _findReplaceNextPairId = 1;

    /// <summary>PairListCheck's warnings for the list as it stands, one per line; empty when clean.</summary>
    [ObservableProperty] private string _findReplacePairWarnings = string.Empty;

    /// <summary>Also find text drawn as outlines (read by OCR).</summary>
    [ObservableProperty] private bool _findReplaceIncludeOutlinedText;

    [ObservableProperty] private bool _findReplaceIncludeInPipeline;
    [ObservableProperty] private bool _findReplaceImagesIncludeInPipeline;

    // Image scan
    [ObservableProperty] private bool _findReplaceIncludeVectorGraphics = true;
    [ObservableProperty] private bool _findReplaceLogosOnly;

    // Output
    [ObservableProperty] private OutputMode _findReplaceOutputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _findReplaceOutputSuffix = "_edited";
    [ObservableProperty] private string _findReplaceOutputFolder = string.Empty;
    [ObservableProperty] private bool _findReplacePreserveSubfolders = true;

    // State
    [ObservableProperty] private bool _findReplaceIsProcessing;
    [ObservableProperty] private double _findReplaceProgress;
    [ObservableProperty] private string _findReplaceProgressText = string.Empty;
    [ObservableProperty] private string _findReplacePreviewSummary = string.Empty;
    [ObservableProperty] private string _findReplaceResultSummary = string.Empty;

    // ── Pair list ──────────────────────────────────────────────────────

    [RelayCommand]
    private void AddFindReplacePair()
    {
        // The handler is attached before the pair joins the list and detached on removal, so a
        // removed pair no longer refreshes the warnings.
        var pair = new FindReplacePair { Id = _findReplaceNextPairId++ };
        pair.PropertyChanged += OnFindReplacePairChanged;
        FindReplacePairs.Add(pair);
        RefreshFindReplacePairWarnings();
    }

    [RelayCommand]
    private void RemoveFindReplacePair(FindReplacePair? pair)
    {
        // A null pair, or one not in the list, is ignored; the handler is detached only after a
        // successful removal.
        if (pair == null || !FindReplacePairs.Remove(pair))
            return;
        pair.PropertyChanged -= OnFindReplacePairChanged;
        RefreshFindReplacePairWarnings();
    }

    private void OnFindReplacePairChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only properties that affect matching refresh the warnings; any other property change on
        // a pair is ignored.
        if (e.PropertyName is nameof(FindReplacePair.FindText) or nameof(FindReplacePair.ReplaceText)
            or nameof(FindReplacePair.IsRegex) or nameof(FindReplacePair.IsCaseSensitive))
            RefreshFindReplacePairWarnings();
    }

    /// <summary>
    /// Checks the whole list, pairs with empty find texts included, unlike the actions below, which
    /// use ActiveFindReplacePairs.
    /// </summary>
    private void RefreshFindReplacePairWarnings() =>
        FindReplacePairWarnings = string.Join(Environment.NewLine, PairListCheck.Conflicts(FindReplacePairs));

    /// <summary>The pairs that can match: those with a find text.</summary>
    private List<FindReplacePair> ActiveFindReplacePairs() =>
        FindReplacePairs.Where(p => !string.IsNullOrEmpty(p.FindText)).ToList();

    /// <summary>
    /// Each action gets a new reporter, created before its await; a report without Completion shows
    /// as 0.
    /// </summary>
    private IProgress<FindReplaceProgress> NewFindReplaceProgress() => new Progress<FindReplaceProgress>(p =>
    {
        FindReplaceProgress = p.Completion ?? 0;
        FindReplaceProgressText = p.StatusMessage;
    });

    /// <summary>
    /// Every caller pairs this with EndFindReplace in a finally block.
    /// </summary>
    private void BeginFindReplace(string text)
    {
        FindReplaceIsProcessing = true;
        FindReplaceProgress = 0;
        FindReplaceProgressText = text;
    }

    private void EndFindReplace()
    {
        FindReplaceIsProcessing = false;
        FindReplaceProgress = 0;
        FindReplaceProgressText = string.Empty;
    }

    // ── Preview ────────────────────────────────────────────────────────

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task PreviewFindReplaceAsync(CancellationToken ct)
    {
        // The preview only counts matches, so it skips the licence check and trial tracking that
        // extraction and the run do.
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;
        var pairs = ActiveFindReplacePairs();
        if (pairs.Count == 0)
        {
            _messageService.AddWarning("Enter a find text first.");
            return;
        }

        BeginFindReplace("Counting matches...");
        // The old results are cleared before the call and new ones are added only after it
        // returns, so a cancelled preview leaves the list empty.
        FindReplacePreviewResults.Clear();
        try
        {
            var result = await _findReplaceService.PreviewAsync(files, pairs, NewFindReplaceProgress(), ct, FindReplaceIncludeOutlinedText);
            foreach (var fp in result.FileResults)
                FindReplacePreviewResults.Add(fp);
            // Counts only files with at least one match. With two of five checked files matching,
            // this gives "7 match(es) in 2 of 5 file(s)".
            FindReplacePreviewSummary = $"{result.TotalMatches} match(es) in {result.FileResults.Count(f => f.TotalMatches > 0)} of {files.Count} file(s)";
        }
        catch (OperationCanceledException)
        {
            FindReplacePreviewSummary = "Preview cancelled";
        }
        finally
        {
            EndFindReplace();
        }
    }

    // ── Images ─────────────────────────────────────────────────────────

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ScanFindReplaceImagesAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        BeginFindReplace("Scanning images...");
        try
        {
            var items = await _findReplaceService.ScanImagesAsync(files, NewFindReplaceProgress(), ct,
                FindReplaceIncludeVectorGraphics, FindReplaceLogosOnly);
            // The old cards are replaced only after the scan returns, so a cancelled scan keeps
            // the previous cards and their chosen replacements.
            FindReplaceImages.Clear();
            foreach (var item in items)
                FindReplaceImages.Add(item);
            _messageService.AddInfo($"Image scan: {items.Count} image(s) found in {files.Count} file(s)");
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Image scan cancelled");
        }
        finally
        {
            EndFindReplace();
        }
    }

    [RelayCommand]
    private void PickFindReplaceImageReplacement(ImageFindItem? item)
    {
        if (item == null)
            return;
        // The path is stored on the card; the run treats any card with a non-empty path as one to
        // replace.
        var path = PickFile("Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", "Choose the Replacement Image", "FindReplaceImage");
        if (path != null)
            item.ReplacementImagePath = path;
    }

    [RelayCommand]
    private void ClearFindReplaceImageReplacement(ImageFindItem? item)
    {
        // A null path drops the card from the next run without removing it from the list.
        if (item != null)
            item.ReplacementImagePath = null;
    }

    /// <summary>Asks for a folder, then writes every raster image of the checked files into it.</summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExtractFindReplaceImagesAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;
        // The folder is asked for before the licence check, so cancelling the picker tracks no
        // usage.
        var folder = PickOutputFolder(title: "Extract Images To");
        if (folder == null)
            return;

        _licenseGuard.TrackTrialUsage("ExtractImages", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        BeginFindReplace("Extracting images...");
        try
        {
            var count = await _findReplaceService.ExtractImagesAsync(files, folder, NewFindReplaceProgress(), ct);
            _messageService.AddInfo($"{count} image(s) extracted to {folder}");
            FindReplaceResultSummary = $"{count} image(s) extracted";
        }
        catch (OperationCanceledException)
        {
            FindReplaceResultSummary = "Extraction cancelled";
        }
        finally
        {
            EndFindReplace();
        }
    }

    // ── Run ────────────────────────────────────────────────────────────

    [RelayCommand]
    private void TrySetFindReplaceOverwrite()
    {
        // Overwrite is set only when AllowOverwrite agrees; a refusal leaves the mode unchanged.
        if (AllowOverwrite())
            FindReplaceOutputMode = OutputMode.Overwrite;
    }

    [RelayCommand]
    private void BrowseFindReplaceOutputFolder()
    {
        // The folder is set before the mode, so the mode change handler finds it and does not
        // reopen the picker.
        if (PickOutputFolder(FindReplaceOutputFolder) is { } folder)
        {
            FindReplaceOutputFolder = folder;
            FindReplaceOutputMode = OutputMode.SaveToFolder;
        }
    }

    /// <summary>Save to folder without a folder asks for one, and falls back to a suffix if none is picked.</summary>
    partial void OnFindReplaceOutputModeChanged(OutputMode value)
    {
        // Setting AddSuffix raises this handler again with a mode that is not save-to-folder, so
        // it ends there.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => FindReplaceOutputFolder, BrowseFindReplaceOutputFolder))
            FindReplaceOutputMode = OutputMode.AddSuffix;
    }

    /// <summary>
    /// Replaces the text pairs, then the images that have a replacement, in the checked files.
    /// When both run, the image pass reads each file's text output and writes over it.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteFindReplaceAsync(CancellationToken ct)
    {
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;
        var pairs = ActiveFindReplacePairs();
        // Only cards with a replacement path take part; a scan alone changes no file.
        var images = FindReplaceImages.Where(i => !string.IsNullOrEmpty(i.ReplacementImagePath)).ToList();
        // Either list may be empty, but not both. With pairs only, the image pass is skipped; with
        // images only, the text pass is skipped.
        if (pairs.Count == 0 && images.Count == 0)
        {
            _messageService.AddWarning("Enter a find text or choose a replacement image first.");
            return;
        }

        _licenseGuard.TrackTrialUsage("Edit", files.Count,
            TrialTelemetryFormatter.BuildFindReplaceDetail(pairs, null, images.Count));
        if (!_licenseGuard.CanProcess())
            return;

        // Warnings are shown only when there are pairs, so an image-only run reports none.
        if (pairs.Count > 0)
            PairListCheck.Warn(pairs, _messageService);

        // The image pass writes the files its scan found them in, which may lie outside the
        // checked ones.
        string? backupDir = null;
        // Loaded files are matched by FullPath against both maps of every chosen card. If the
        // backup fails, the command returns before either pass runs.
        if (FindReplaceOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(Files.Where(f => f.IsSelected ||
                images.Any(i => i.FileImageIndices.ContainsKey(f.FullPath) || i.FileGraphicPages.ContainsKey(f.FullPath))).ToList(),
                _messageService, out backupDir))
            return;

        BeginFindReplace("Starting find & replace...");
        // Timed here because the elapsed time covers both passes, not just one result.
        var sw = Stopwatch.StartNew();
        try
        {
            var progress = NewFindReplaceProgress();
            // A null value marks a pass that did not run; the summary and the choice of log below
            // test for it.
            FindReplaceResult? textResult = null;
            ImageReplaceResult? imageResult = null;

            if (pairs.Count > 0)
                textResult = await _findReplaceService.ExecuteAsync(files, pairs, FindReplaceOutputMode,
                    FindReplaceOutputSuffix, FindReplaceOutputFolder, FindReplacePreserveSubfolders,
                    _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                    progress, ct, FindReplaceIncludeOutlinedText);

            if (images.Count > 0)
            {
                // Files the text pass wrote elsewhere are read from that output (already
                // watermarked); the output path resolves the same, so it is written over.
                var remap = textResult?.FileResults
                    .Where(r => r.Success && !r.Skipped && r.OutputPath != r.InputPath && File.Exists(r.OutputPath))
                    .ToDictionary(r => r.InputPath, r => r.OutputPath);
                var imagePaths = images.SelectMany(i => i.FileImageIndices.Keys.Concat(i.FileGraphicPages.Keys));
                // The image pass stamps its own watermark only if some file it touches was not
                // read from a watermarked text output. With remap null, every file counts; if
                // every image file is remapped, watermark is false, so no page is stamped twice.
                bool watermark = _licenseGuard.RequiresWatermark && imagePaths.Any(p => remap == null || !remap.ContainsKey(p));
                // The common root of the checked files is passed only when subfolders are
                // preserved; otherwise null is passed.
                imageResult = await _findReplaceService.ReplaceImagesAsync(images, FindReplaceOutputMode,
                    FindReplaceOutputSuffix, FindReplaceOutputFolder, FindReplacePreserveSubfolders,
                    watermark, "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                    progress, ct, remap, FindReplacePreserveSubfolders ? RenameService.ComputeCommonRoot(files) : null);
            }
            // Stopped before the summary and the log, so their time leaves out the logging.
            sw.Stop();

            // A run with both passes reads, for example, "3 file(s), 12 text replacement(s); 2
            // image(s) replaced in 1 file(s) (5.0s)".
            var parts = new List<string>();
            if (textResult != null)
                parts.Add($"{textResult.FilesProcessed} file(s), {textResult.TotalReplacements} text replacement(s)" +
                    (textResult.FilesSkipped > 0 ? $", {textResult.FilesSkipped} skipped" : "") +
                    (textResult.FilesFailed > 0 ? $", {textResult.FilesFailed} failed" : ""));
            if (imageResult != null)
                parts.Add($"{imageResult.TotalReplacements} image(s) replaced in {imageResult.FilesProcessed} file(s)" +
                    (imageResult.FilesFailed > 0 ? $", {imageResult.FilesFailed} failed" : ""));
            var summary = string.Join("; ", parts) + $" ({sw.Elapsed.TotalSeconds:F1}s)";
            _messageService.AddInfo("Find & replace complete: " + summary);
            // SummaryNote is also given an empty pair list on an image-only run.
            FindReplaceResultSummary = PairListCheck.SummaryNote(pairs) + summary;

            try
            {
                string logPath;
                // The log entry matches which passes ran. In the last branch, imageResult is set,
                // because a null textResult means there were no pairs, so the guard above required
                // images.
                if (textResult != null && imageResult != null)
                    logPath = _logService.LogFindReplaceCombined(pairs, images, files, FindReplaceOutputMode,
                        FindReplaceOutputSuffix, FindReplaceOutputFolder, FindReplacePreserveSubfolders,
                        _licenseGuard.RequiresWatermark, textResult, imageResult, sw.Elapsed);
                else if (textResult != null)
                    logPath = _logService.LogFindReplace(pairs, files, FindReplaceOutputMode, FindReplaceOutputSuffix,
                        FindReplaceOutputFolder, FindReplacePreserveSubfolders, _licenseGuard.RequiresWatermark, textResult);
                else
                    logPath = _logService.LogImageReplace(images, FindReplaceOutputMode, FindReplaceOutputSuffix,
                        FindReplaceOutputFolder, FindReplacePreserveSubfolders, _licenseGuard.RequiresWatermark, imageResult!);
                // Only an overwrite run sets backupDir, so only such runs note a backup folder.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            // Exceptions other than cancellation are not caught here; EndFindReplace still runs.
            _messageService.AddWarning("Find & replace cancelled");
            FindReplaceResultSummary = "Find & replace cancelled";
        }
        finally
        {
            // Clears the busy flag, bar and text on success, cancellation or error.
            EndFindReplace();
        }
    }
}
