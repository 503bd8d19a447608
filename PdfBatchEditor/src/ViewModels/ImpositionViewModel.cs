/*
 * Runs a print-layout (imposition) job that combines the currently selected PDF files into one
 * output PDF with a grid of pages on each sheet. The bound layout fields are clamped into an
 * ImpositionSettings object by BuildSettings. The execute command then checks the selection and
 * license, resolves the output path and awaits ImpositionService with a progress reporter. It
 * reports the outcome through the message service and the log, and resets the progress state in a
 * finally block. Changes to OutputFileName and IsProcessing re-query whether the command can run,
 * and changes to Rows or Columns refresh LayoutSummary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// ViewModel for the professional PDF imposition workflow (Print Layout).
/// </summary>
public partial class ImpositionViewModel : ObservableObject
{
    /// <summary>
    /// The delegate is called on every read of SelectedFileCount and at the start of each run, so
    /// it always yields the current selection rather than a list captured at construction.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly ImpositionService _impositionService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;

    public ImpositionViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        ImpositionService impositionService,
        IMessageService messageService,
        OperationLogService logService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _impositionService = impositionService;
        _messageService = messageService;
        _logService = logService;
    }

    // ── Selection summary ─────────────────────────────────────────────────

    /// <summary>Number of files currently selected on the Dashboard.</summary>
    public int SelectedFileCount => _getSelectedFiles().Count;

    /// <summary>Re-evaluates dependent bindings.</summary>
    public void RefreshCounts()
    {
        // SelectedFileCount is computed rather than stored, so bound views re-read it only when
        // this raises the change notification.
        OnPropertyChanged(nameof(SelectedFileCount));
    }

    /// <summary>
    /// Built from Rows and Columns as entered rather than the clamped values; for example, Rows 2
    /// and Columns 2 gives "2 row(s) × 2 column(s) = 4 per sheet".
    /// </summary>
    public string LayoutSummary => $"{Rows} row(s) × {Columns} column(s) = {Rows * Columns} per sheet";

    // ── Layout ────────────────────────────────────────────────────────────

    [ObservableProperty] private int _rows = 2;
    [ObservableProperty] private int _columns = 1;
    [ObservableProperty] private int _sheetIndex;   // 0=Letter, 1=Legal, 2=A4
    [ObservableProperty] private bool _landscape;
    [ObservableProperty] private bool _drawCutLines = true;
    [ObservableProperty] private double _marginPoints = 18;
    [ObservableProperty] private double _gutterPoints = 12;
    [ObservableProperty] private string _outputFileName = "imposed.pdf";
    [ObservableProperty] private string _outputFolder = string.Empty;

    /// <summary>Whether Print Layout runs as the final step of batch processing.</summary>
    [ObservableProperty] private bool _includeInPipeline;

    /// <summary>Refresh summary text when grid size changes.</summary>
    partial void OnRowsChanged(int value) => OnPropertyChanged(nameof(LayoutSummary));
    partial void OnColumnsChanged(int value) => OnPropertyChanged(nameof(LayoutSummary));

    // ── Progress ──────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;

    /// <summary>Whether the last Print Layout run failed (drives error-coloured result text).</summary>
    [ObservableProperty] private bool _lastRunFailed;

    /// <summary>
    /// The command's enabled state depends on these two properties, so each change must re-run
    /// CanExecuteImposition.
    /// </summary>
    partial void OnOutputFileNameChanged(string value) => ExecuteImpositionCommand.NotifyCanExecuteChanged();
    partial void OnIsProcessingChanged(bool value) => ExecuteImpositionCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Grid counts have a floor of 1, and margin and gutter are clamped to 0–144 points (two inches
    /// at 72 points per inch). For example, Rows 0 becomes 1 and a 200-point margin becomes 144.
    /// Any SheetIndex other than 1 or 2 maps to Letter.
    /// </summary>
    public ImpositionSettings BuildSettings() => new()
    {
        Rows = Math.Max(1, Rows),
        Columns = Math.Max(1, Columns),
        Sheet = SheetIndex switch
        {
            1 => ImpositionSheet.Legal,
            2 => ImpositionSheet.A4,
            _ => ImpositionSheet.Letter
        },
        Landscape = Landscape,
        MarginPoints = Math.Clamp(MarginPoints, 0, 144),
        GutterPoints = Math.Clamp(GutterPoints, 0, 144),
        DrawCutLines = DrawCutLines
    };

    // ── Preset commands ───────────────────────────────────────────────────

    [RelayCommand]
    private void PresetTwoUpStacked()
    {
        // Each preset also resets the sheet to Letter and turns cut lines on; setting Rows and
        // Columns triggers the LayoutSummary refresh through the change handlers.
        Rows = 2; Columns = 1; SheetIndex = 0; Landscape = false; DrawCutLines = true;
    }

    [RelayCommand]
    private void PresetTwoUpSideBySide()
    {
        Rows = 1; Columns = 2; SheetIndex = 0; Landscape = true; DrawCutLines = true;
    }

    [RelayCommand]
    private void PresetFourUp()
    {
        Rows = 2; Columns = 2; SheetIndex = 0; Landscape = false; DrawCutLines = true;
    }

    // ── Execute ───────────────────────────────────────────────────────────

    [RelayCommand]
    private void BrowseOutputFolder()
    {
        // The previous folder is used as the starting location only if it still exists. ShowDialog
        // returns a nullable bool, so cancelling leaves OutputFolder unchanged.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Select Output Folder" };
        if (!string.IsNullOrEmpty(OutputFolder) && Directory.Exists(OutputFolder))
            dialog.InitialDirectory = OutputFolder;
        if (dialog.ShowDialog() == true)
            OutputFolder = dialog.FolderName;
    }

    private bool CanExecuteImposition() =>
        !IsProcessing && !string.IsNullOrWhiteSpace(OutputFileName);

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that signals ct while the run is
    /// in progress.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteImposition))]
    private async Task ExecuteImpositionAsync(CancellationToken ct)
    {
        // The selection is read once, so the service and the log both receive the same list even
        // if the selection changes mid-run.
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load and select PDF files on the Dashboard first.");
            return;
        }

        // Trial usage is recorded before the license check. When CanProcess is false, the method
        // returns without adding any message of its own.
        _licenseGuard.TrackTrialUsage("Imposition", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        // Resolve output folder: fall back to the first file's folder when none is given.
        string folder;
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            // For example, a first file at "scans/a.pdf" gives "scans". GetDirectoryName returns
            // null for a root path, which falls back to ".".
            folder = Path.GetDirectoryName(files[0].FullPath) ?? ".";
        }
        else
        {
            folder = OutputFolder;
        }

        var outputPath = Path.Combine(folder, OutputFileName);
        // A name typed as "imposed" becomes "imposed.pdf", while "out.PDF" is kept as it is
        // because the comparison ignores case.
        if (!outputPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            outputPath += ".pdf";

        var settings = BuildSettings();

        // Setting this before the try disables the command; the finally block guarantees it is
        // cleared again.
        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting imposition...";

        try
        {
            var progressReporter = new Progress<ImpositionProgress>(p =>
            {
                // The service's progress is mapped to the range 0–0.9; for example, file index 3
                // of 10 gives 0.27. Progress<T> runs this callback on the synchronization context
                // captured when it is constructed.
                Progress = p.TotalFiles > 0 ? Math.Min(0.9, p.CurrentFileIndex / (double)p.TotalFiles * 0.9) : 0;
                ProgressText = p.StatusMessage;
            });

            var result = await _impositionService.ExecuteAsync(
                files,
                outputPath,
                settings,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progressReporter,
                ct);

            if (result.Success)
            {
                // OutputSize is converted from bytes; for example, 3,145,728 bytes shows as 3.0
                // MB.
                var mb = result.OutputSize / (1024.0 * 1024.0);
                _messageService.AddInfo($"Print Layout complete in {result.Elapsed.TotalSeconds:F1}s: {result.SheetsProduced} sheet(s) → {Path.GetFileName(outputPath)} ({mb:F1} MB)");
                LastResultSummary = $"{result.SheetsProduced} sheet(s) produced ({result.Elapsed.TotalSeconds:F1}s)";
                LastRunFailed = false;
            }
            else
            {
                _messageService.AddError("Print Layout failed: " + result.Error);
                LastResultSummary = string.IsNullOrWhiteSpace(result.Error) ? "Print Layout failed" : "Failed: " + result.Error;
                LastRunFailed = true;
            }

            // The log call is wrapped so a logging exception cannot turn a finished run into a
            // failure. It is reached only when the service returns, not on cancellation.
            try { _logService.LogImposition(files, settings, OutputFileName, folder, _licenseGuard.RequiresWatermark, result); }
            catch { }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not marked as a failure. Other exceptions are not caught here and
            // propagate after the finally block runs.
            _messageService.AddWarning("Print Layout cancelled");
            LastResultSummary = "Print Layout cancelled";
            LastRunFailed = false;
        }
        finally
        {
            // Progress returns to 0 even after success, so LastResultSummary is the result that
            // stays visible.
            IsProcessing = false;
            Progress = 0;
            ProgressText = string.Empty;
        }
    }
}
