/*
 * Reads the form fields of one PDF into an editable grid, then fills them into every checked file
 * with one set of values or, in batch mode, once per data row into copies of the file the fields
 * came from. The load command must run first: it sets FormFillFields and FormFillSourceFile, which
 * the execute command checks and, in batch mode, uses as its only input. A run copies the grid,
 * reports progress through a Progress callback, shows the service's audit warnings and writes a
 * log entry, adding backup info only when a single fill overwrote its inputs.
 */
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
using Seltevan.PdfEditor;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// Form fill page: the fields of the first checked file, filled with one set of values into every
/// checked file, or once per row of a CSV/XLSX file into copies of that file.
/// </summary>
public partial class MainViewModel
{
    /// <summary>The fields read from <see cref="FormFillSourceFile"/>; Value and MappedColumn are edited in the grid.</summary>
    public ObservableCollection<FormField> FormFillFields { get; } = new();

    /// <summary>The file the fields were read from; a batch fill uses it as its template.</summary>
    [ObservableProperty] private PdfFileItem? _formFillSourceFile;

    /// <summary>
    /// Single fills every checked file; Batch fills only FormFillSourceFile, once per data row, and
    /// needs a data file that exists.
    /// </summary>
    [ObservableProperty] private FormMode _formFillMode = FormMode.Single;
    /// <summary>
    /// Every field read gets this value, and the change hook below pushes later changes onto the
    /// fields already in the grid.
    /// </summary>
    [ObservableProperty] private FieldNameDisplay _formFillNameDisplay = FieldNameDisplay.SmartLabel;
    [ObservableProperty] private bool _formFillFlatten;

    /// <summary>Lists a field's widgets on several pages as separate fields; a split form is not flattened.</summary>
    [ObservableProperty] private bool _formFillSplitDuplicateWidgets;
    [ObservableProperty] private PdfFormFieldAlignment _formFillTextAlignment = PdfFormFieldAlignment.Auto;

    // Batch data
    [ObservableProperty] private string _formFillDataPath = string.Empty;
    /// <summary>
    /// Used only by a batch fill and its log entry; a single fill ignores it.
    /// </summary>
    [ObservableProperty] private string _formFillFileNameColumn = string.Empty;

    /// <summary>Output name pattern: data columns (batch) or field names and {name} (single).</summary>
    [ObservableProperty] private string _formFillFileNamePattern = string.Empty;

    // Output (a batch fill writes into the folder, the template's own when none is chosen)
    [ObservableProperty] private OutputMode _formFillOutputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _formFillOutputSuffix = "_filled";
    [ObservableProperty] private string _formFillOutputFolder = string.Empty;
    [ObservableProperty] private bool _formFillPreserveSubfolders = true;

    // State
    [ObservableProperty] private bool _formFillIsProcessing;
    [ObservableProperty] private double _formFillProgress;
    [ObservableProperty] private string _formFillProgressText = string.Empty;
    [ObservableProperty] private string _formFillResultSummary = string.Empty;

    partial void OnFormFillNameDisplayChanged(FieldNameDisplay value)
    {
        foreach (var f in FormFillFields)
            f.NameDisplay = value;
    }

    [RelayCommand]
    private async Task LoadFormFillFieldsAsync()
    {
        // The first checked file comes first; with none checked the highlighted file is used, and
        // with neither the command only warns.
        var source = GetSelectedFiles().FirstOrDefault() ?? HighlightedFile;
        if (source == null)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // The read cannot be cancelled, and the grid is cleared only after it returns, so a read
        // that throws leaves the previous fields and source in place.
        var fields = await _formFillService.GetFieldsAsync(source.FullPath, FormFillSplitDuplicateWidgets, CancellationToken.None);
        FormFillFields.Clear();
        foreach (var f in fields)
        {
            f.NameDisplay = FormFillNameDisplay;
            FormFillFields.Add(f);
        }
        FormFillSourceFile = source;
        _messageService.AddInfo($"{fields.Count} form field(s) read from {source.Name}");
    }

    [RelayCommand]
    private void BrowseFormFillData()
    {
        var path = PickFile("Data Files (*.csv;*.xlsx)|*.csv;*.xlsx|All Files (*.*)|*.*", "Choose the Data File", "FormFillData");
        if (path != null)
            FormFillDataPath = path;
    }

    [RelayCommand]
    private void BrowseFormFillOutputFolder()
    {
        // The folder is stored before the mode changes, so the mode hook below runs with the
        // folder already set.
        if (PickOutputFolder(FormFillOutputFolder) is { } folder)
        {
            FormFillOutputFolder = folder;
            FormFillOutputMode = OutputMode.SaveToFolder;
        }
    }

    partial void OnFormFillOutputModeChanged(OutputMode value)
    {
        // Choosing SaveToFolder with no folder asks for one; when that yields none the mode falls
        // back to AddSuffix, and that assignment runs this hook again with AddSuffix.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => FormFillOutputFolder, BrowseFormFillOutputFolder))
            FormFillOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void TrySetFormFillOverwrite()
    {
        if (AllowOverwrite())
            FormFillOutputMode = OutputMode.Overwrite;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteFormFillAsync(CancellationToken ct)
    {
        // In batch mode the only input is the template the fields were read from, not the checked
        // files; with no template read the list is empty and the warning names the batch case.
        bool batch = FormFillMode == FormMode.Batch;
        var files = batch
            ? (FormFillSourceFile != null ? new List<PdfFileItem> { FormFillSourceFile } : new List<PdfFileItem>())
            : GetSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning(batch
                ? "Read the fields of the template first (Read fields)."
                : "No files selected. Load PDF files from the Dashboard first.");
            return;
        }
        if (FormFillFields.Count == 0)
        {
            _messageService.AddWarning("Read the form fields first (Read fields).");
            return;
        }
        // Only a batch fill needs the data file, and File.Exists is false for an empty path as
        // well as for a missing file.
        if (batch && !File.Exists(FormFillDataPath))
        {
            _messageService.AddWarning("Choose a CSV/XLSX data file first.");
            return;
        }

        // Usage is recorded before the CanProcess check, so a run that is then refused is still
        // tracked.
        _licenseGuard.TrackTrialUsage("Autofill", files.Count, TrialTelemetryFormatter.BuildFormFillDetail(FormFillMode, null));
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // Only a single fill in Overwrite mode replaces its inputs, so only it makes a backup; a
        // failed backup stops the run before any state changes.
        if (!batch && FormFillOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        FormFillIsProcessing = true;
        FormFillProgress = 0;
        FormFillProgressText = "Starting form fill...";
        try
        {
            var progress = new Progress<FormProgress>(p =>
            {
                // Example: file 3 of 12 gives 0.25; a zero file count gives 0 instead of an
                // infinite or NaN value.
                FormFillProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                FormFillProgressText = p.StatusMessage;
            });
            // A copy of the list, so reading fields again during the run does not change which
            // fields are filled.
            var fields = FormFillFields.ToList();
            var pattern = string.IsNullOrWhiteSpace(FormFillFileNamePattern) ? null : FormFillFileNamePattern;
            // A blank folder means the template's own folder; Path.GetDirectoryName yields null
            // for a root path, which becomes an empty string. Only a batch fill and its log use
            // this value.
            var batchFolder = string.IsNullOrWhiteSpace(FormFillOutputFolder)
                ? Path.GetDirectoryName(files[0].FullPath) ?? string.Empty
                : FormFillOutputFolder;

            var result = batch
                ? await _formFillService.FillBatchAsync(files[0], FormFillDataPath, fields, FormFillFlatten,
                    FormFillSplitDuplicateWidgets, FormFillTextAlignment, batchFolder, FormFillOutputSuffix,
                    FormFillFileNameColumn, pattern, _licenseGuard.RequiresWatermark,
                    "PDF Batch Editor trial mode: purchase at www.vendor-store.example", progress, ct)
                : await _formFillService.FillSingleAsync(files, fields, FormFillFlatten, FormFillSplitDuplicateWidgets,
                    FormFillTextAlignment, FormFillOutputMode, FormFillOutputSuffix, FormFillOutputFolder,
                    FormFillPreserveSubfolders, _licenseGuard.RequiresWatermark,
                    "PDF Batch Editor trial mode: purchase at www.vendor-store.example", progress, ct, pattern);

            // Example: 5 forms, 40 values, 1 failure and 2.36s give "5 form(s) filled, 40 field
            // value(s), 1 failed (2.4s)"; the failed part is left out when nothing failed.
            var summary = $"{result.FilesProcessed} form(s) filled, {result.FieldsFilled} field value(s)" +
                (result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "") + $" ({result.Elapsed.TotalSeconds:F1}s)";
            var audit = result.BatchAudit;
            if (audit != null && audit.MissingCsvColumns.Count > 0)
                _messageService.AddWarning("Mapped columns not in the data file: " + string.Join(", ", audit.MissingCsvColumns));
            if (audit != null && audit.RowsWithNoMappedValues.Count > 0)
                _messageService.AddWarning("Data rows with no mapped value (lines " + string.Join(", ", audit.RowsWithNoMappedValues) + ")");
            _messageService.AddInfo("Form fill complete: " + summary);
            FormFillResultSummary = summary;

            try
            {
                // A batch fill is logged as SaveToFolder into batchFolder with its data path and
                // name column; a single fill is logged with the page's own mode and folder and
                // null for those batch-only values.
                var logPath = _logService.LogFormFill(files, FormFillMode, FormFillFlatten, batch ? FormFillDataPath : null,
                    fields, batch ? OutputMode.SaveToFolder : FormFillOutputMode, FormFillOutputSuffix,
                    batch ? batchFolder : FormFillOutputFolder, FormFillPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result, batch ? FormFillFileNameColumn : null);
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Form fill cancelled");
            FormFillResultSummary = "Form fill cancelled";
        }
        finally
        {
            FormFillIsProcessing = false;
            FormFillProgress = 0;
            FormFillProgressText = string.Empty;
        }
    }
}
