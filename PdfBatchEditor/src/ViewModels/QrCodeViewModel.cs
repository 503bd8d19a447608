/*
 * Backs the page that stamps a QR code or barcode onto each selected PDF. Its editable fields are
 * bindable properties, and change hooks on the content, type, size and error correction re-run a
 * preview check that fills the content's placeholders from the first selected file and validates
 * the result. The apply command checks trial and license rules and backs up originals when
 * overwriting. It then snapshots the settings and runs the stamping service with progress and
 * cancellation. Finally it fills the results list and summary and writes an operation log.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows;
using System.Globalization;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// ViewModel for the QR/barcode stamping page.
/// </summary>
public partial class QrCodeViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on every use, so counts, validation and each run see the current selection instead
    /// of a copy taken at construction.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly QrCodeService _qrCodeService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    /// <summary>
    /// The default is a placeholder, so the page shows a validation preview built from the first
    /// file's name straight away.
    /// </summary>
    [ObservableProperty] private string _content = "{FileNameNoExt}";
    [ObservableProperty] private BarcodeType _barcodeType;
    [ObservableProperty] private QrPosition _position = QrPosition.BottomRight;
    [ObservableProperty] private double _sizePoints = 72.0;
    [ObservableProperty] private double _marginInches = 0.5;
    [ObservableProperty] private QrErrorCorrection _errorCorrection = QrErrorCorrection.M;
    [ObservableProperty] private QrPageSelection _pages;
    [ObservableProperty] private string _pageRange = string.Empty;
    [ObservableProperty] private string _caption = string.Empty;
    [ObservableProperty] private bool _includeInPipeline;
    [ObservableProperty] private bool _showHelp;
    [ObservableProperty] private string _validationText = string.Empty;
    [ObservableProperty] private bool _validationOk = true;
    /// <summary>
    /// Overwrite is only set through TrySetOverwrite, and EnforceLicenseConstraints resets it to
    /// AddSuffix when the license does not allow overwriting.
    /// </summary>
    [ObservableProperty] private OutputMode _outputMode = OutputMode.AddSuffix;
    [ObservableProperty] private string _outputSuffix = "_qr";
    [ObservableProperty] private string _outputFolder = string.Empty;
    [ObservableProperty] private bool _preserveSubfolders = true;
    [ObservableProperty] private bool _isProcessing;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private string _lastResultSummary = string.Empty;
    [ObservableProperty] private bool _hasLastLog;
    [ObservableProperty] private bool _lastResultHasErrors;

    public ObservableCollection<QrCodeFileResult> Results { get; } = new();

    public QrCodeViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        QrCodeService qrCodeService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _qrCodeService = qrCodeService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
        // Runs once here so the default content already has a validation message before any
        // property changes.
        UpdateValidation();
    }

    [RelayCommand]
    private void ToggleHelp() => ShowHelp = !ShowHelp;

    /// <summary>
    /// Recomputed on each read, but the UI only learns of a change when NotifyFileCountChanged
    /// raises the notification.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;
    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    public bool HasResults => Results.Count > 0;

    /// <summary>
    /// Builds a new object on every read. ApplyQrCodesAsync reads it once, so the service and the
    /// log get the same values even if fields are edited mid-run.
    /// </summary>
    public QrCodeSettings Settings => new()
    {
        Content = Content,
        BarcodeType = BarcodeType,
        Position = Position,
        SizePoints = SizePoints,
        MarginInches = MarginInches,
        ErrorCorrection = ErrorCorrection,
        Pages = Pages,
        PageRange = PageRange,
        Caption = Caption,
    };

    /// <summary>
    /// Blank content fails at once. Otherwise the placeholders are expanded into a sample string,
    /// which is passed with the chosen appearance to the library validator, and its verdict is
    /// turned into the page's message and flag.
    /// </summary>
    private void UpdateValidation()
    {
        if (string.IsNullOrWhiteSpace(Content))
        {
            ValidationText = "Enter the text or link to encode.";
            ValidationOk = false;
            return;
        }
        var files = _getSelectedFiles();
        // With no files selected, the sample uses "document.pdf" and one page. A file whose page
        // count is 0 also previews as 1 page.
        var firstName = files.Count > 0 ? System.IO.Path.GetFileName(files[0].FullPath) : "document.pdf";
        var firstPages = files.Count > 0 && files[0].Pages > 0 ? files[0].Pages : 1;
        // Placeholder matching ignores case, so {filename} expands too. {Page} always previews as
        // page 1, and {Date} uses today's local date as yyyy-MM-dd.
        var sample = Content
            .Replace("{FileNameNoExt}", System.IO.Path.GetFileNameWithoutExtension(firstName), StringComparison.OrdinalIgnoreCase)
            .Replace("{FileName}", firstName, StringComparison.OrdinalIgnoreCase)
            .Replace("{PageCount}", firstPages.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{Page}", "1", StringComparison.OrdinalIgnoreCase)
            .Replace("{Date}", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{InputSha256}", new string('0', 64), StringComparison.OrdinalIgnoreCase);
        try
        {
            var appearance = new QrAppearance
            {
                BarcodeType = BarcodeType,
                SizePoints = SizePoints,
                ErrorCorrection = ErrorCorrection,
            };
            // Only the symbology, size and error correction go into the check. Position, margin,
            // pages and caption do not affect the preview result.
            var r = PdfQrStamp.Validate(sample, appearance);
            ValidationOk = r.IsValid;
            // For a QR result with version 4 and a module size of 0.847 mm, the message reads "QR
            // version 4, 0.85 mm modules". Any warning from the validator is appended after a
            // space.
            ValidationText = r.IsValid
                ? (BarcodeType == BarcodeType.QrCode
                    ? $"✓ Scan-ready: QR version {r.Version}, {r.ModuleSizeMm:0.##} mm modules (minimum size {r.MinimumSizePoints:0} pt)."
                    : $"✓ Scan-ready: {r.ModuleSizeMm:0.##} mm bars (minimum width {r.MinimumSizePoints:0} pt).")
                  + (string.IsNullOrEmpty(r.Warning) ? "" : " " + r.Warning)
                : "⚠ " + r.Message;
        }
        catch (Exception ex)
        {
            // An exception thrown during validation is shown as a failed check instead of escaping
            // into the property setter that triggered it.
            ValidationOk = false;
            ValidationText = "⚠ " + ex.Message;
        }
    }

    [RelayCommand]
    private void TrySetOverwrite()
    {
        if (_licenseGuard.CanOverwrite)
        {
            OutputMode = OutputMode.Overwrite;
            return;
        }

        // Without an overwrite license, the mode stays as it was and a dialog explains the
        // alternatives.
        MessageBox.Show(
            "Overwrite originals is only available with a paid license.\n\n" +
            "Please use \"Add suffix\" or \"Save to folder\" instead.",
            "License Required",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// For example, SaveToFolder with an empty folder disables the command, as do blank content and
    /// a run already in progress.
    /// </summary>
    private bool CanApplyQrCodes() => !IsProcessing
        && !string.IsNullOrWhiteSpace(Content)
        && (OutputMode != OutputMode.SaveToFolder || !string.IsNullOrWhiteSpace(OutputFolder));

    /// <summary>
    /// IncludeCancelCommand makes the toolkit generate a companion cancel command that signals ct.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanApplyQrCodes))]
    private async Task ApplyQrCodesAsync(System.Threading.CancellationToken ct)
    {
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Usage is recorded with the file count before the CanProcess gate. When the gate fails,
        // the method returns silently.
        _licenseGuard.TrackTrialUsage("QrCodes", files.Count);
        if (!_licenseGuard.CanProcess()) return;

        string? backupDir = null;
        if (OutputMode == OutputMode.Overwrite)
        {
            // The backup happens before any processing state changes, so a failed backup leaves
            // progress and previous results untouched.
            if (!_backupService.TryBackupFiles(files, _messageService, out backupDir))
                return;
        }

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting...";
        Results.Clear();

        try
        {
            // Created here so its callback runs on the context the command started on. File 3 of
            // 10 gives a progress value of 0.3, and zero total files gives 0.
            var progress = new Progress<QrCodeProgress>(p =>
            {
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var s = Settings;
            var result = await _qrCodeService.ExecuteAsync(
                files, s, OutputMode, OutputSuffix, OutputFolder, PreserveSubfolders,
                _licenseGuard.RequiresWatermark, "PDF Batch Editor trial mode: purchase at www.software-shop.example",
                progress, ct);
            foreach (var r in result.FileResults) Results.Add(r);
            // Results changes do not raise HasResults by themselves, so it is notified after the
            // list is filled.
            OnPropertyChanged(nameof(HasResults));

            if (result.FilesFailed > 0)
                _messageService.AddWarning($"{result.FilesFailed} file(s) failed while adding codes");
            _messageService.AddInfo(
                $"QR codes added in {result.Elapsed.TotalSeconds:F1}s: " +
                $"{result.FilesProcessed} files, {result.TotalCodes} codes");

            // A run with failures produces text such as "12 files, 30 codes (4.2s) • 2 failed".
            var summaryText = $"{result.FilesProcessed} files, " +
                              $"{result.TotalCodes} codes " +
                              $"({result.Elapsed.TotalSeconds:F1}s)";
            if (result.FilesFailed > 0)
                summaryText += $" • {result.FilesFailed} failed";
            LastResultSummary = summaryText;
            LastResultHasErrors = result.FilesFailed > 0;
            HasLastLog = true;
            try
            {
                var logSettings = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Content"] = s.Content,
                    ["Type"] = s.BarcodeType.ToString(),
                    ["Position"] = s.Position.ToString(),
                    ["Size (pt)"] = s.SizePoints.ToString(CultureInfo.InvariantCulture),
                    ["Error Correction"] = s.ErrorCorrection.ToString(),
                    ["Pages"] = string.IsNullOrWhiteSpace(s.PageRange) ? s.Pages.ToString() : s.PageRange,
                    ["Caption"] = s.Caption,
                    ["Output Mode"] = OutputMode.ToString(),
                    ["Trial Watermarked"] = _licenseGuard.RequiresWatermark.ToString(),
                    ["Total Codes"] = result.TotalCodes.ToString(CultureInfo.InvariantCulture),
                };
                var logOps = result.FileResults.Select(f => new OperationFileResult
                {
                    FileName = !string.IsNullOrEmpty(f.SourcePath) ? f.SourcePath : f.FileName,
                    OutputPath = f.OutputPath,
                    Success = f.Success,
                    Details = $"{f.CodesDrawn} codes; page 1 encodes: {f.FirstContent}",
                    Error = f.Error,
                }).ToList();
                var logPath = _logService.LogOperation("QR Codes", logSettings, logOps, result.Elapsed);
                // backupDir is only set in Overwrite mode after a successful backup, so backup
                // details are added to the log only for those runs.
                if (!string.IsNullOrEmpty(backupDir))
                {
                    _logService.AppendBackupInfo(logPath, backupDir);
                }
            }
            catch { }
        }
        catch (OperationCanceledException)
        {
            _messageService.AddWarning("Adding QR codes cancelled");
            LastResultSummary = "Cancelled";
        }
        finally
        {
            // Runs on success, cancellation and any other exception. Clearing IsProcessing also
            // re-enables the apply command through its change hook.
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
        // A remembered folder that no longer exists is not passed to the dialog, so it opens at
        // its default location.
        if (!string.IsNullOrEmpty(OutputFolder) && System.IO.Directory.Exists(OutputFolder))
        {
            dialog.InitialDirectory = OutputFolder;
        }
        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
            // Choosing a folder also switches the mode. When the mode is already SaveToFolder, the
            // setter sees no change and OnOutputModeChanged does not run again.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    partial void OnContentChanged(string value)
    {
        UpdateValidation();
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }

    partial void OnBarcodeTypeChanged(BarcodeType value) => UpdateValidation();
    partial void OnSizePointsChanged(double value) => UpdateValidation();
    partial void OnErrorCorrectionChanged(QrErrorCorrection value) => UpdateValidation();

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Picking SaveToFolder with no folder opens the folder browser at once. If the dialog is
        // cancelled, the folder is still blank and the mode falls back to AddSuffix.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolder();
            if (string.IsNullOrWhiteSpace(OutputFolder))
            {
                OutputMode = OutputMode.AddSuffix;
            }
        }
        // The command is re-checked because SaveToFolder without a folder must disable it.
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }

    partial void OnIsProcessingChanged(bool value)
    {
        // Keeps the apply command disabled while a run is in progress.
        ApplyQrCodesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Called when the selection changes, since the file-count property and the validation sample
    /// both depend on the first selected file.
    /// </summary>
    public void NotifyFileCountChanged()
    {
        OnPropertyChanged(nameof(ActiveFileCount));
        UpdateValidation();
    }

    public void EnforceLicenseConstraints()
    {
        // Moves a disallowed Overwrite choice back to AddSuffix, for example after the license
        // state changes.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
        {
            OutputMode = OutputMode.AddSuffix;
        }
    }
}
