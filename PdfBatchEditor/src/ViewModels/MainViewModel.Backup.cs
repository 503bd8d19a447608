using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

// Backup settings page: the options of BackupService, kept between runs by SettingsService.
public partial class MainViewModel
{
    /// <summary>Copy the originals aside before a job overwrites them.</summary>
    [ObservableProperty] private bool _backupEnabled = true;

    /// <summary>Blank uses the default folder under the application data folder.</summary>
    [ObservableProperty] private string _backupRootFolder = string.Empty;

    /// <summary>Rewrite edited files cleanly, so earlier revisions of the content are not kept in them.</summary>
    [ObservableProperty] private bool _backupRemovePriorRevisions = true;

    // Set while the stored settings are loaded, so loading them does not write them back.
    private bool _loadingBackupSettings;

    /// <summary>The folder the backups go to, as the settings stand.</summary>
    public string BackupEffectiveRoot => _backupService.GetEffectiveBackupRoot();

    /// <summary>Reads the stored backup options into the page and into BackupService.</summary>
    private void LoadBackupSettings()
    {
        var settings = _settingsService.Load();
        _loadingBackupSettings = true;
        try
        {
            BackupEnabled = settings.BackupEnabled;
            BackupRootFolder = settings.BackupRootFolder;
            BackupRemovePriorRevisions = settings.RemovePriorRevisions;
        }
        finally
        {
            _loadingBackupSettings = false;
        }
        ApplyBackupSettings();
    }

    partial void OnBackupEnabledChanged(bool value) => SaveBackupSettings();
    partial void OnBackupRootFolderChanged(string value) => SaveBackupSettings();
    partial void OnBackupRemovePriorRevisionsChanged(bool value) => SaveBackupSettings();

    private void ApplyBackupSettings()
    {
        _backupService.BackupEnabled = BackupEnabled;
        _backupService.BackupRootFolder = BackupRootFolder;
        _backupService.RemovePriorRevisions = BackupRemovePriorRevisions;
        OnPropertyChanged(nameof(BackupEffectiveRoot));
    }

    /// <summary>Hands a changed option to BackupService and stores it.</summary>
    private void SaveBackupSettings()
    {
        if (_loadingBackupSettings)
            return;
        ApplyBackupSettings();
        try
        {
            var settings = _settingsService.Load();
            settings.BackupEnabled = BackupEnabled;
            settings.BackupRootFolder = BackupRootFolder;
            settings.RemovePriorRevisions = BackupRemovePriorRevisions;
            _settingsService.Save(settings);
        }
        catch (Exception ex)
        {
            _messageService.AddWarning("Could not save the backup settings: " + ExceptionFormatting.FormatShort(ex));
        }
    }

    [RelayCommand]
    private void BrowseBackupRootFolder()
    {
        if (PickOutputFolder(BackupEffectiveRoot, "Select Backup Folder") is { } folder)
            BackupRootFolder = folder;
    }
}
