/*
 * Holds the batch merge page's paths, naming options and progress state, and runs the merge. The
 * run first checks that the template and data file exist, that an output folder is set, and that
 * at least one pair has a find text. It then reads the data file only to count its data rows for
 * trial usage tracking, before the licence check. The find & replace service's batch merge does
 * the generation, one document per data row, and its progress is mapped onto this page's
 * properties.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// Find &amp; replace page, batch merge: the find &amp; replace pairs applied to one template PDF once
/// per row of a CSV/XLSX file, with <c>{Column}</c> and <c>{row}</c> tokens in the replace texts
/// and in the output name pattern.
/// </summary>
public partial class MainViewModel
{
    [ObservableProperty] private string _batchMergeTemplatePath = string.Empty;
    [ObservableProperty] private string _batchMergeDataPath = string.Empty;
    [ObservableProperty] private string _batchMergeOutputFolder = string.Empty;

    /// <summary>A data column whose value names each output; the pattern wins when both are set.</summary>
    [ObservableProperty] private string _batchMergeFileNameColumn = string.Empty;

    /// <summary>Output name pattern such as "{Name}_{row}"; empty gives template_1, template_2...</summary>
    [ObservableProperty] private string _batchMergeFileNamePattern = string.Empty;

    [ObservableProperty] private bool _batchMergeIsProcessing;
    [ObservableProperty] private double _batchMergeProgress;
    [ObservableProperty] private string _batchMergeProgressText = string.Empty;
    [ObservableProperty] private string _batchMergeResultSummary = string.Empty;

    [RelayCommand]
    private void BrowseBatchMergeTemplate()
    {
        var path = PickFile("PDF Files (*.pdf)|*.pdf", "Choose the Template PDF", "BatchMerge");
        if (path != null)
            BatchMergeTemplatePath = path;
    }

    [RelayCommand]
    private void BrowseBatchMergeData()
    {
        var path = PickFile("Data Files (*.csv;*.xlsx)|*.csv;*.xlsx|All Files (*.*)|*.*", "Choose the Data File", "BatchMerge");
        if (path != null)
            BatchMergeDataPath = path;
    }

    [RelayCommand]
    private void BrowseBatchMergeOutputFolder()
    {
        if (PickOutputFolder() is { } folder)
            BatchMergeOutputFolder = folder;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteBatchMergeAsync(CancellationToken ct)
    {
        // File.Exists returns false for an empty path, so a path that was never chosen also ends
        // here.
        if (!File.Exists(BatchMergeTemplatePath) || !File.Exists(BatchMergeDataPath))
        {
            _messageService.AddWarning("Choose a template PDF and a CSV/XLSX data file first.");
            return;
        }
        if (string.IsNullOrWhiteSpace(BatchMergeOutputFolder))
        {
            _messageService.AddWarning("Choose an output folder first.");
            return;
        }
        var pairs = ActiveFindReplacePairs();
        if (pairs.Count == 0)
        {
            _messageService.AddWarning("Enter a find text first (the replace text may use {Column} tokens).");
            return;
        }

        int dataRows;
        try
        {
            // The header is the first row that is neither blank nor a # comment; the rest are data.
            var rows = await TabularDataReader.ReadRowsAsync(BatchMergeDataPath, ct);
            // Counts the rows that are neither blank nor comments, minus one for the header. A
            // header, two data rows and a # comment give 3 - 1 = 2. A file with only a header, or
            // with nothing, gives 0 rather than -1.
            dataRows = Math.Max(0, rows.Count(r => !FindReplaceService.IsBlankRow(r) && !FindReplaceService.IsCommentRow(r)) - 1);
        }
        catch (Exception ex)
        {
            _messageService.AddError("Could not read the data file: " + ExceptionFormatting.FormatShort(ex));
            return;
        }

        // Usage is tracked before CanProcess, so a run that the licence refuses is still counted.
        _licenseGuard.TrackTrialUsage("BatchMerge", 1,
            TrialTelemetryFormatter.BuildBatchMergeDetail(pairs, null, dataRows, null));
        if (!_licenseGuard.CanProcess())
            return;
        // Placed after the licence check, so pair warnings appear only for a run that goes ahead.
        PairListCheck.Warn(pairs, _messageService);

        // The template is wrapped as a file item so it can be handed to the log below as a
        // one-item list, in the same way as checked files.
        var template = new PdfFileItem { Name = Path.GetFileName(BatchMergeTemplatePath), FullPath = BatchMergeTemplatePath };
        BatchMergeIsProcessing = true;
        BatchMergeProgress = 0;
        BatchMergeProgressText = "Starting batch merge...";
        try
        {
            // The reporter is created before the await, so its callback runs on the context this
            // command started on.
            var progress = new Progress<FindReplaceProgress>(p =>
            {
                // A report without a Completion value shows as 0.
                BatchMergeProgress = p.Completion ?? 0;
                BatchMergeProgressText = p.StatusMessage;
            });

            var result = await _findReplaceService.ExecuteBatchMergeAsync(template, BatchMergeDataPath, pairs,
                BatchMergeOutputFolder, BatchMergeFileNameColumn, BatchMergeFileNamePattern,
                _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress, ct);

            // With 12 documents, 30 replacements, none failed and 4.26 s, this reads "12
            // document(s) generated, 30 replacement(s) (4.3s)".
            var summary = $"{result.FilesProcessed} document(s) generated, {result.TotalReplacements} replacement(s)" +
                (result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "") + $" ({result.Elapsed.TotalSeconds:F1}s)";
            _messageService.AddInfo("Batch merge complete: " + summary);
            // The SummaryNote text is put in front of the page summary only, not the info message.
            BatchMergeResultSummary = PairListCheck.SummaryNote(pairs) + summary;

            try
            {
                // Logged as a save-to-folder run over the one template, with no suffix and
                // subfolders off.
                _logService.LogFindReplace(pairs, [template], OutputMode.SaveToFolder, string.Empty,
                    BatchMergeOutputFolder, false, _licenseGuard.RequiresWatermark, result);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Batch merge cancelled");
            BatchMergeResultSummary = "Batch merge cancelled";
        }
        finally
        {
            // Reset on success, cancellation or error, so the page never stays busy.
            BatchMergeIsProcessing = false;
            BatchMergeProgress = 0;
            BatchMergeProgressText = string.Empty;
        }
    }
}
