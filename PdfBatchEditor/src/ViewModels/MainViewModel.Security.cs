/*
 * Drives the Security page. One command either encrypts the checked files with user and owner
 * passwords and a permission set, or decrypts them with a single password, depending on
 * SecurityMode. The six permission checkboxes feed the computed SecurityPermissions flags, and
 * each checkbox also raises that property's change notification. A run goes in order: file
 * selection, trial tracking and licence check, a backup when overwriting, then the service call
 * with progress reported back onto the page, and finally a log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.ViewModels;

// Security page: add a password with permissions, or remove a password.
public partial class MainViewModel
{
    /// <summary>
    /// Chooses which service call runs and which password fields are read; the other mode's fields
    /// are ignored but not cleared.
    /// </summary>
    [ObservableProperty]
    private SecurityMode _securityMode = SecurityMode.Encrypt;

    /// <summary>Encrypt only: the password that opens the file.</summary>
    [ObservableProperty]
    private string _securityUserPassword = string.Empty;

    /// <summary>Encrypt only: the password that lifts the permissions.</summary>
    [ObservableProperty]
    private string _securityOwnerPassword = string.Empty;

    /// <summary>Decrypt only.</summary>
    [ObservableProperty]
    private string _securityDecryptPassword = string.Empty;

    /// <summary>Only recorded in the log.</summary>
    [ObservableProperty]
    private SecurityPreset _securityPreset = SecurityPreset.Custom;

    // Encrypt only. Every permission starts allowed, as the library's encryption options do.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecurityPermissions))]
    private bool _securityAllowPrint = true;

    /// <summary>
    /// Like the checkbox above, each of these notifies SecurityPermissions, which has no backing
    /// field and is recomputed on every read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecurityPermissions))]
    private bool _securityAllowPrintHighQuality = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecurityPermissions))]
    private bool _securityAllowModifyContents = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecurityPermissions))]
    private bool _securityAllowCopyText = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecurityPermissions))]
    private bool _securityAllowAddAnnotations = true;

    /// <summary>
    /// With all six ticked, the computed flags are the union of all six values; unticking CopyText
    /// removes just that bit, and none ticked gives 0.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SecurityPermissions))]
    private bool _securityAllowFillForms = true;

    /// <summary>Encrypt only: the permissions ticked on the page.</summary>
    public PdfPermissionFlags SecurityPermissions =>
        (SecurityAllowPrint ? PdfPermissionFlags.Print : 0)
        | (SecurityAllowPrintHighQuality ? PdfPermissionFlags.PrintHighQuality : 0)
        | (SecurityAllowModifyContents ? PdfPermissionFlags.ModifyContents : 0)
        | (SecurityAllowCopyText ? PdfPermissionFlags.CopyText : 0)
        | (SecurityAllowAddAnnotations ? PdfPermissionFlags.AddAnnotations : 0)
        | (SecurityAllowFillForms ? PdfPermissionFlags.FillForms : 0);

    [ObservableProperty]
    private OutputMode _securityOutputMode = OutputMode.AddSuffix;

    [ObservableProperty]
    private string _securityOutputSuffix = "_secured";

    [ObservableProperty]
    private string _securityOutputFolder = string.Empty;

    [ObservableProperty]
    private bool _securityPreserveSubfolders = true;

    [ObservableProperty]
    private bool _securityIsProcessing;

    /// <summary>
    /// A fraction from 0 to 1 of files done; 2 of 8 gives 0.25.
    /// </summary>
    [ObservableProperty]
    private double _securityProgress;

    [ObservableProperty]
    private string _securityProgressText = string.Empty;

    [ObservableProperty]
    private string _securityResultSummary = string.Empty;

    [RelayCommand]
    private void TrySetSecurityOverwrite()
    {
        // Overwrite is set here only after AllowOverwrite agrees; otherwise the current mode is
        // left unchanged.
        if (AllowOverwrite())
            SecurityOutputMode = OutputMode.Overwrite;
    }

    /// <summary>SaveToFolder with no folder would write over the input, so it asks for one or falls back.</summary>
    partial void OnSecurityOutputModeChanged(OutputMode value)
    {
        // Setting AddSuffix re-enters this handler with a false first argument, so the fallback
        // happens only once.
        if (OutputFolderMissing(value == OutputMode.SaveToFolder, () => SecurityOutputFolder, BrowseSecurityOutputFolder))
            SecurityOutputMode = OutputMode.AddSuffix;
    }

    [RelayCommand]
    private void BrowseSecurityOutputFolder()
    {
        if (PickOutputFolder() is { } folder)
        {
            // The folder is set before the mode so the change handler, reading it through its
            // lambda, finds it filled and keeps SaveToFolder.
            SecurityOutputFolder = folder;
            SecurityOutputMode = OutputMode.SaveToFolder;
        }
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExecuteSecurityAsync(CancellationToken ct)
    {
        // A null result stops the run before trial tracking or any state change.
        var files = SelectedFilesOrWarn();
        if (files == null)
            return;

        // Usage is recorded before the licence check, so a refused run is still tracked.
        _licenseGuard.TrackTrialUsage("Security", files.Count);
        if (!_licenseGuard.CanProcess())
            return;

        string? backupDir = null;
        // A backup is taken only for Overwrite; if it fails, nothing is processed, and backupDir
        // stays null in the other modes.
        if (SecurityOutputMode == OutputMode.Overwrite && !_backupService.TryBackupFiles(files, _messageService, out backupDir))
            return;

        SecurityIsProcessing = true;
        SecurityProgress = 0;
        // The starting text depends on the mode; later text comes from the service's progress
        // reports.
        SecurityProgressText = SecurityMode == SecurityMode.Encrypt ? "Starting encryption..." : "Starting decryption...";

        try
        {
            // Created on the calling thread so that reports are posted back through its
            // synchronization context to the bound properties.
            var progress = new Progress<SecurityProgress>(p =>
            {
                SecurityProgress = p.TotalFiles > 0 ? (double)p.CurrentFileIndex / p.TotalFiles : 0;
                SecurityProgressText = p.StatusMessage;
            });

            // Both branches receive this same text along with the watermark flag.
            const string trialText = "PDF Batch Editor trial mode: purchase at www.vendor-store.example";
            // Decrypt gets only the single decrypt password; the user and owner passwords and the
            // permissions go to Encrypt alone. Both calls yield a result read the same way below.
            var result = SecurityMode == SecurityMode.Encrypt
                ? await _securityService.EncryptAsync(
                    files, SecurityUserPassword, SecurityOwnerPassword, SecurityPermissions,
                    SecurityOutputMode, SecurityOutputSuffix, SecurityOutputFolder, SecurityPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, trialText, progress, ct)
                : await _securityService.DecryptAsync(
                    files, SecurityDecryptPassword,
                    SecurityOutputMode, SecurityOutputSuffix, SecurityOutputFolder, SecurityPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, trialText, progress, ct);

            // Encrypting 4 files with 1 failure reports "4 files protected, 1 failed".
            var done = SecurityMode == SecurityMode.Encrypt ? "protected" : "unlocked";
            var failSuffix = result.FilesFailed > 0 ? $", {result.FilesFailed} failed" : "";
            _messageService.AddInfo($"Security complete in {result.Elapsed.TotalSeconds:F1}s: {result.FilesProcessed} files {done}{failSuffix}");
            SecurityResultSummary = $"{result.FilesProcessed} files {done}{failSuffix} ({result.Elapsed.TotalSeconds:F1}s)";

            try
            {
                // The log receives only whether each password was filled in, never the passwords
                // themselves; the preset is passed here and is not used anywhere else in this
                // page.
                var logPath = _logService.LogSecurity(
                    files, SecurityMode,
                    !string.IsNullOrEmpty(SecurityUserPassword), !string.IsNullOrEmpty(SecurityOwnerPassword),
                    SecurityPreset, SecurityPermissions,
                    SecurityOutputMode, SecurityOutputSuffix, SecurityOutputFolder, SecurityPreserveSubfolders,
                    _licenseGuard.RequiresWatermark, result);
                // The backup folder is appended only when Overwrite produced one.
                if (!string.IsNullOrEmpty(backupDir))
                    _logService.AppendBackupInfo(logPath, backupDir);
            }
            catch { } // Logging is best-effort
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported both in the message list and in the page summary.
            _messageService.AddWarning("Security cancelled");
            SecurityResultSummary = "Security cancelled";
        }
        finally
        {
            // Runs on every exit, so the page never stays stuck in its processing state after a
            // cancelled or failed run.
            SecurityIsProcessing = false;
            SecurityProgress = 0;
            SecurityProgressText = string.Empty;
        }
    }
}
