/*
 * Drives a batch digital-signing screen: the user picks a PFX/P12 certificate and password,
 * chooses signature and output options, and runs signing over the files returned by the selection
 * delegate. The loaded certificate, the processing flag and the output mode and folder together
 * decide whether the sign command is enabled, and each change handler re-raises its can-execute
 * state. A run first tracks trial usage and checks the license, then backs up originals when
 * overwriting. It then calls the sign service with a progress callback, reports and logs the
 * result, and always resets the progress state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

public partial class SignViewModel : ObservableObject
{
    /// <summary>
    /// Invoked on each read rather than captured once, so the count and the signing run use
    /// whatever selection is current at that moment.
    /// </summary>
    private readonly Func<List<PdfFileItem>> _getSelectedFiles;
    private readonly LicenseGuard _licenseGuard;
    private readonly SignService _signService;
    private readonly IMessageService _messageService;
    private readonly OperationLogService _logService;
    private readonly BackupService _backupService;

    [ObservableProperty]
    private string _certificatePath = string.Empty;

    [ObservableProperty]
    private string _certificatePassword = string.Empty;

    [ObservableProperty]
    private CertificateInfo? _loadedCertificate;

    /// <summary>
    /// Computed through the delegate with no backing field, so the view only refreshes it when
    /// NotifyFileCountChanged is called.
    /// </summary>
    public int ActiveFileCount => _getSelectedFiles().Count;

    [ObservableProperty]
    private SignatureType _signatureType = SignatureType.Invisible;

    [ObservableProperty]
    private string _reason = string.Empty;

    [ObservableProperty]
    private string _location = string.Empty;

    [ObservableProperty]
    private OutputMode _outputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _outputSuffix = "_signed";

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

    public bool CanOverwrite => _licenseGuard.CanOverwrite;
    /// <summary>
    /// Derived from LoadedCertificate; its change notification is raised by hand in
    /// OnLoadedCertificateChanged.
    /// </summary>
    public bool HasCertificate => LoadedCertificate != null;

    public SignViewModel(
        Func<List<PdfFileItem>> getSelectedFiles,
        LicenseGuard licenseGuard,
        SignService signService,
        IMessageService messageService,
        OperationLogService logService,
        BackupService backupService)
    {
        _getSelectedFiles = getSelectedFiles;
        _licenseGuard = licenseGuard;
        _signService = signService;
        _messageService = messageService;
        _logService = logService;
        _backupService = backupService;
    }

    [RelayCommand]
    private void TrySetOverwrite()
    {
        if (_licenseGuard.CanOverwrite)
        {
            OutputMode = OutputMode.Overwrite;
        }
        else
        {
            // Refused requests leave OutputMode as it was.
            MessageBox.Show(
                "Overwrite originals is only available with a paid license.\n\n" +
                "Please use \"Add suffix\" or \"Save to folder\" instead.",
                "License Required",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    partial void OnCertificatePasswordChanged(string value)
    {
        // Auto-load certificate when password is typed after entering path
        if (!string.IsNullOrEmpty(CertificatePath) && !HasCertificate)
        {
            // Retries on every keystroke while no certificate has loaded; once one loads, later
            // password edits do not reload it.
            LoadCertificateFromPath();
        }
    }

    partial void OnLoadedCertificateChanged(CertificateInfo? value)
    {
        OnPropertyChanged(nameof(HasCertificate));
        // The sign command depends on HasCertificate, so it must be re-evaluated whenever the
        // certificate is replaced or cleared.
        ExecuteSignCommand.NotifyCanExecuteChanged();
    }

    partial void OnOutputModeChanged(OutputMode value)
    {
        // Keeps the rule that SaveToFolder always has a folder: choosing that mode without one
        // opens the picker, and cancelling falls back to AddSuffix. That fallback raises this
        // handler again with AddSuffix, so it does not loop.
        if (value == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
        {
            BrowseOutputFolder();
            if (string.IsNullOrWhiteSpace(OutputFolder))
                OutputMode = OutputMode.AddSuffix;
        }
        ExecuteSignCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Re-enables the command once a run finishes and disables it while one is running.
    /// </summary>
    partial void OnIsProcessingChanged(bool value) => ExecuteSignCommand.NotifyCanExecuteChanged();

    private bool CanExecuteSign()
    {
        if (IsProcessing || !HasCertificate) return false;
        // Mirrors the folder rule from OnOutputModeChanged, in case the folder is cleared after
        // the mode was set.
        if (OutputMode == OutputMode.SaveToFolder && string.IsNullOrWhiteSpace(OutputFolder))
            return false;
        return true;
    }

    [RelayCommand]
    private void BrowseCertificate()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PFX/P12 Files (*.pfx;*.p12)|*.pfx;*.p12|All Files (*.*)|*.*",
            Title = "Select Certificate File"
        };

        var certDir = Services.DialogMemory.GetDirectory("SignBrowseCertificate");
        if (certDir != null)
            dialog.InitialDirectory = certDir;

        if (dialog.ShowDialog() == true)
        {
            Services.DialogMemory.SetDirectory("SignBrowseCertificate", dialog.FileName);
            CertificatePath = dialog.FileName;
            LoadCertificateFromPath();
        }
    }

    [RelayCommand]
    private void LoadCertificateFromPath()
    {
        // A missing path only warns, and any previously loaded certificate stays in place.
        if (string.IsNullOrEmpty(CertificatePath) || !System.IO.File.Exists(CertificatePath))
        {
            _messageService.AddWarning("Certificate file not found.");
            return;
        }

        // Replaces the prior certificate; a null result from the service clears HasCertificate and
        // disables signing without a message here.
        LoadedCertificate = _signService.LoadCertificate(CertificatePath, CertificatePassword);

        if (LoadedCertificate != null)
        {
            if (!LoadedCertificate.IsValid)
            {
                var reason = LoadedCertificate.Expires < DateTime.Now
                    ? $"expired on {LoadedCertificate.Expires:d}"
                    : $"not yet valid (starts {LoadedCertificate.Expires:d})";
                _messageService.AddWarning($"Certificate loaded but {reason}: {LoadedCertificate.Subject}");
            }
            else
            {
                _messageService.AddInfo($"Certificate loaded: {LoadedCertificate.Subject} (expires {LoadedCertificate.Expires:d})");
            }
        }
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that triggers the token passed to
    /// this method.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanExecuteSign))]
    private async Task ExecuteSignAsync(CancellationToken ct)
    {
        var files = _getSelectedFiles();
        if (files.Count == 0)
        {
            _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
            return;
        }

        // Usage is recorded before CanProcess is consulted, and a refusal returns before any state
        // changes.
        _licenseGuard.TrackTrialUsage("Sign", files.Count, null);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // The backup runs only in Overwrite mode, because of short-circuit evaluation; a failed
        // backup aborts before IsProcessing is set, so the UI is untouched.
        if (OutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        IsProcessing = true;
        Progress = 0;
        ProgressText = "Starting signing...";

        try
        {
            // The Progress instance is created on the UI thread, so its callback runs there and
            // may set bound properties directly.
            var progress = new Progress<SignProgress>(p =>
            {
                // Produces a 0–1 fraction; for example, file index 3 of 12 gives 0.25. A total of
                // zero yields 0 instead of dividing by zero.
                Progress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                ProgressText = p.StatusMessage;
            });

            var result = await _signService.SignAsync(
                files,
                CertificatePath,
                CertificatePassword,
                SignatureType,
                Reason,
                Location,
                OutputMode,
                OutputSuffix,
                OutputFolder,
                PreserveSubfolders,
                _licenseGuard.RequiresWatermark,
                "PDF Batch Editor trial mode: purchase at www.vendor-store.example",
                progress,
                ct);

            // With 10 processed and 2 failed, the summary reads "10 signed, 2 failed (4.3s)"; with
            // no failures the failed part is omitted.
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Signing complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files signed{failSuffix}");
            LastResultSummary = result.FilesFailed > 0
                ? $"{result.FilesProcessed} signed, {result.FilesFailed} failed ({result.Elapsed.TotalSeconds:F1}s)"
                : $"{result.FilesProcessed} files signed ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log receives the same options that were passed to SignAsync, plus the
                // result, so it records exactly what was run.
                var logPath = _logService.LogSign(
                    files, CertificatePath, LoadedCertificate,
                    SignatureType, Reason, Location, OutputMode, OutputSuffix,
                    OutputFolder, PreserveSubfolders, _licenseGuard.RequiresWatermark, result);

                // The backup folder is only set when Overwrite mode made a backup.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here; other exceptions propagate after the finally
            // block has reset the state.
            _messageService.AddWarning("Signing cancelled");
            LastResultSummary = "Signing cancelled";
        }
        finally
        {
            // Clearing IsProcessing re-enables the sign command through OnIsProcessingChanged.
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

        // A stale or deleted folder is not used as the starting directory.
        if (!string.IsNullOrEmpty(OutputFolder) && System.IO.Directory.Exists(OutputFolder))
            dialog.InitialDirectory = OutputFolder;

        if (dialog.ShowDialog() == true)
        {
            OutputFolder = dialog.FolderName;
            // The folder is assigned before the mode, so OnOutputModeChanged sees a non-empty
            // folder and does not reopen this dialog.
            OutputMode = OutputMode.SaveToFolder;
        }
    }

    public void NotifyFileCountChanged()
    {
        // Must be called by the owner whenever the selection changes, since ActiveFileCount raises
        // no notification of its own.
        OnPropertyChanged(nameof(ActiveFileCount));
    }

    public void EnforceLicenseConstraints()
    {
        // Drops Overwrite back to AddSuffix when the license no longer permits it, for example
        // after a license change.
        if (!_licenseGuard.CanOverwrite && OutputMode == OutputMode.Overwrite)
            OutputMode = OutputMode.AddSuffix;
    }
}
