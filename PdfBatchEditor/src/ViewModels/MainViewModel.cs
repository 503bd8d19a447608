using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// The main window's view model: the file list that every page works on, navigation between the
/// pages, the messages panel and the operation log. Each job page has its own view model (or, for
/// the pages without one, a partial file of this class) and reads the checked files through
/// <see cref="GetSelectedFiles"/>.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly SettingsService _settingsService;
    private readonly FileService _fileService;
    private readonly IMessageService _messageService;
    private readonly ILicenseClientService _licenseClient;
    private readonly LicenseGuard _licenseGuard;
    private readonly FindReplaceService _findReplaceService;
    private readonly RedactService _redactService;
    private readonly OptimizeService _optimizeService;
    private readonly PdfAService _pdfAService;
    private readonly SignService _signService;
    private readonly SecurityService _securityService;
    private readonly MergeService _mergeService;
    private readonly ImpositionService _impositionService;
    private readonly SplitService _splitService;
    private readonly FormFillService _formFillService;
    private readonly RenameService _renameService;
    private readonly BatesService _batesService;
    private readonly WatermarkService _watermarkService;
    private readonly MetadataService _metadataService;
    private readonly PipelineService _pipelineService;
    private readonly BackupService _backupService;
    private readonly OperationLogService _logService;

    // Messages can be added from worker threads; the panel's collection is changed on the thread
    // that created this view model.
    private readonly SynchronizationContext? _uiContext = SynchronizationContext.Current;

    // While the last session is restored the list is not saved back item by item.
    private bool _restoring;

    public ObservableCollection<PdfFileItem> Files { get; } = new();
    public ObservableCollection<AppMessage> Messages { get; } = new();
    public ObservableCollection<LogFileInfo> Logs { get; } = new();

    /// <summary>Key of the page shown: "files", "logs", or a job page's key.</summary>
    [ObservableProperty] private string _currentPage = "files";

    /// <summary>The highlighted row, used by the diagnostics window.</summary>
    [ObservableProperty] private PdfFileItem? _highlightedFile;

    [ObservableProperty] private bool _includeSubfolders = true;
    [ObservableProperty] private bool _isLoadingFiles;

    public int SelectedFileCount => Files.Count(f => f.IsSelected);
    public int InfoCount => _messageService.GetMessageCounts().Info;
    public int WarningCount => _messageService.GetMessageCounts().Warning;
    public int ErrorCount => _messageService.GetMessageCounts().Error;

    public QrCodeViewModel QrCode { get; }
    public SignViewModel Sign { get; }
    public WatermarkViewModel Watermark { get; }
    public MergeViewModel Merge { get; }
    public ImpositionViewModel Imposition { get; }

    public MainViewModel(
        SettingsService settingsService,
        FileService fileService,
        IMessageService messageService,
        ILicenseClientService licenseClient,
        LicenseGuard licenseGuard,
        FindReplaceService findReplaceService,
        RedactService redactService,
        OptimizeService optimizeService,
        PdfAService pdfAService,
        SignService signService,
        SecurityService securityService,
        MergeService mergeService,
        ImpositionService impositionService,
        SplitService splitService,
        FormFillService formFillService,
        RenameService renameService,
        BatesService batesService,
        WatermarkService watermarkService,
        MetadataService metadataService,
        PipelineService pipelineService,
        BackupService backupService,
        OperationLogService logService)
    {
        _settingsService = settingsService;
        _fileService = fileService;
        _messageService = messageService;
        _licenseClient = licenseClient;
        _licenseGuard = licenseGuard;
        _findReplaceService = findReplaceService;
        _redactService = redactService;
        _optimizeService = optimizeService;
        _pdfAService = pdfAService;
        _signService = signService;
        _securityService = securityService;
        _mergeService = mergeService;
        _impositionService = impositionService;
        _splitService = splitService;
        _formFillService = formFillService;
        _renameService = renameService;
        _batesService = batesService;
        _watermarkService = watermarkService;
        _metadataService = metadataService;
        _pipelineService = pipelineService;
        _backupService = backupService;
        _logService = logService;

        // The QR code service is not among the services the splash hands over; it needs only the
        // message service.
        QrCode = new QrCodeViewModel(GetSelectedFiles, licenseGuard, new QrCodeService(messageService), messageService, logService, backupService);
        Sign = new SignViewModel(GetSelectedFiles, licenseGuard, signService, messageService, logService, backupService);
        Watermark = new WatermarkViewModel(GetSelectedFiles, licenseGuard, watermarkService, messageService, logService, backupService);
        Merge = new MergeViewModel(GetSelectedFiles, licenseGuard, mergeService, messageService, logService);
        Imposition = new ImpositionViewModel(GetSelectedFiles, licenseGuard, impositionService, messageService, logService);

        foreach (var m in messageService.GetMessages())
            Messages.Add(m);
        messageService.MessageAdded += OnMessageAdded;
        Files.CollectionChanged += OnFilesChanged;
        LoadBackupSettings();
    }

    /// <summary>The checked files, in list order: what every job runs on.</summary>
    public List<PdfFileItem> GetSelectedFiles() => Files.Where(f => f.IsSelected).ToList();

    /// <summary>The checked files, or null after a warning when none is checked: a page's run stops there.</summary>
    private List<PdfFileItem>? SelectedFilesOrWarn()
    {
        var files = GetSelectedFiles();
        if (files.Count > 0)
            return files;
        _messageService.AddWarning("No files selected. Load PDF files from the Dashboard first.");
        return null;
    }

    // ── File list ──────────────────────────────────────────────────────

    /// <summary>
    /// Reopens the files that were loaded when the program last closed. Files deleted or moved
    /// since then are skipped.
    /// </summary>
    public async Task RestoreLoadedFilesAsync(IProgress<string> progress)
    {
        var session = _settingsService.Load().LastSessionFiles;
        if (session.Count == 0)
            return;

        progress.Report($"Restoring {session.Count} file(s) from the last session");
        _restoring = true;
        try
        {
            foreach (var file in session.Where(s => File.Exists(s.FullPath)))
            {
                var root = string.IsNullOrEmpty(file.SourceRoot) ? null : file.SourceRoot;
                AddItems(await _fileService.LoadFilesAsync(new[] { file.FullPath }, root, progress));
            }
        }
        finally
        {
            _restoring = false;
        }
        SaveSession();
    }

    /// <summary>Adds loaded items to the list, leaving out files that are already in it.</summary>
    public void AddItems(IEnumerable<PdfFileItem> items)
    {
        foreach (var item in items)
            if (!Files.Any(f => string.Equals(f.FullPath, item.FullPath, StringComparison.OrdinalIgnoreCase)))
                Files.Add(item);
    }

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PDF Files (*.pdf)|*.pdf",
            Multiselect = true,
            Title = "Add PDF Files"
        };
        var dir = DialogMemory.GetDirectory("AddFiles");
        if (dir != null)
            dialog.InitialDirectory = dir;
        if (dialog.ShowDialog() != true)
            return;

        DialogMemory.SetDirectory("AddFiles", dialog.FileName);
        await LoadAsync(() => _fileService.LoadFilesAsync(dialog.FileNames, Path.GetDirectoryName(dialog.FileName)));
    }

    [RelayCommand]
    private async Task AddFolderAsync()
    {
        var dialog = new OpenFolderDialog { Title = "Add a Folder of PDF Files" };
        if (dialog.ShowDialog() != true)
            return;
        await LoadAsync(() => _fileService.LoadFolderAsync(dialog.FolderName, IncludeSubfolders));
    }

    private async Task LoadAsync(Func<Task<List<PdfFileItem>>> load)
    {
        IsLoadingFiles = true;
        try
        {
            var items = await load();
            AddItems(items);
            _messageService.AddInfo($"{items.Count} file(s) loaded");
        }
        catch (Exception ex)
        {
            _messageService.AddError("Could not load files: " + ExceptionFormatting.FormatShort(ex));
        }
        finally
        {
            IsLoadingFiles = false;
        }
    }

    /// <summary>Removes the checked files from the list (the files themselves stay on disk).</summary>
    [RelayCommand]
    private void RemoveSelected()
    {
        foreach (var f in GetSelectedFiles())
            Files.Remove(f);
    }

    [RelayCommand]
    private void ClearFiles() => Files.Clear();

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var f in Files)
            f.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var f in Files)
            f.IsSelected = false;
    }

    private void OnFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (PdfFileItem f in e.OldItems)
                f.PropertyChanged -= OnFileItemChanged;
        if (e.NewItems != null)
            foreach (PdfFileItem f in e.NewItems)
                f.PropertyChanged += OnFileItemChanged;
        // Clear() reports no old items, so the handlers of cleared rows stay attached; those rows
        // are no longer in the list and their changes select nothing.
        OnSelectionChanged();
        if (!_restoring)
            SaveSession();
    }

    private void OnFileItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PdfFileItem.IsSelected))
            OnSelectionChanged();
    }

    /// <summary>Tells every page that the set of checked files changed.</summary>
    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedFileCount));
        QrCode.NotifyFileCountChanged();
        Sign.NotifyFileCountChanged();
        Watermark.NotifyFileCountChanged();
        Merge.RefreshFiles();
        Imposition.RefreshCounts();
    }

    /// <summary>Stores the file list, so the next start reopens it.</summary>
    private void SaveSession()
    {
        try
        {
            var settings = _settingsService.Load();
            settings.LastSessionFiles = Files
                .Select(f => new SessionFile { FullPath = f.FullPath, SourceRoot = f.SourceRoot })
                .ToList();
            _settingsService.Save(settings);
        }
        catch (Exception ex)
        {
            _messageService.AddWarning("Could not save the file list: " + ExceptionFormatting.FormatShort(ex));
        }
    }

    // ── Navigation, licence ────────────────────────────────────────────

    [RelayCommand]
    private void NavigateTo(string? page)
    {
        CurrentPage = string.IsNullOrEmpty(page) ? "files" : page;
        if (CurrentPage == "logs")
            RefreshLogs();
    }

    /// <summary>
    /// Call after the licence changed (activation window closed), so no page keeps an option
    /// that only a licence allows.
    /// </summary>
    public void OnLicenseChanged()
    {
        QrCode.EnforceLicenseConstraints();
        Sign.EnforceLicenseConstraints();
        Watermark.EnforceLicenseConstraints();
        // Pages of the find & replace and form fill files
        if (!_licenseGuard.CanOverwrite && FindReplaceOutputMode == OutputMode.Overwrite)
            FindReplaceOutputMode = OutputMode.AddSuffix;
        if (!_licenseGuard.CanOverwrite && FormFillOutputMode == OutputMode.Overwrite)
            FormFillOutputMode = OutputMode.AddSuffix;

        // Pages of the redact, optimize, PDF/A, security and split files
        if (!_licenseGuard.CanOverwrite && RedactOutputMode == OutputMode.Overwrite)
            RedactOutputMode = OutputMode.AddSuffix;
        if (!_licenseGuard.CanOverwrite && OptimizeOutputMode == OutputMode.Overwrite)
            OptimizeOutputMode = OutputMode.AddSuffix;
        if (!_licenseGuard.CanOverwrite && PdfAOutputMode == OutputMode.Overwrite)
            PdfAOutputMode = OutputMode.AddSuffix;
        if (!_licenseGuard.CanOverwrite && SecurityOutputMode == OutputMode.Overwrite)
            SecurityOutputMode = OutputMode.AddSuffix;

        // Pages of the rename, Bates, metadata and pipeline files
        if (!_licenseGuard.CanOverwrite && BatesOutputMode == OutputMode.Overwrite)
            BatesOutputMode = OutputMode.AddSuffix;
        if (!_licenseGuard.CanOverwrite && MetadataOutputMode == OutputMode.Overwrite)
            MetadataOutputMode = OutputMode.AddSuffix;
        if (!_licenseGuard.CanOverwrite && PipelineOutputMode == OutputMode.Overwrite)
            PipelineOutputMode = OutputMode.AddSuffix;
    }

    // ── Dialogs shared by the job pages ────────────────────────────────

    /// <summary>True when the licence allows overwriting the originals; otherwise says so and returns false.</summary>
    private bool AllowOverwrite()
    {
        if (_licenseGuard.CanOverwrite)
            return true;
        MessageBox.Show(
            "Overwrite originals is only available with a paid license.\n\nPlease use \"Add suffix\" or \"Save to folder\" instead.",
            "License Required", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Asks for a folder, opening in <paramref name="initial"/> when it exists; null when cancelled.</summary>
    private static string? PickOutputFolder(string? initial = null, string title = "Select Output Folder")
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (!string.IsNullOrEmpty(initial) && Directory.Exists(initial))
            dialog.InitialDirectory = initial;
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>
    /// For a page's output-mode change: choosing the save-to-folder mode with no folder yet runs the
    /// page's folder picker; true when still no folder is set, so the page falls back to another mode.
    /// </summary>
    private static bool OutputFolderMissing(bool savesToFolder, Func<string> folder, Action browse)
    {
        if (!savesToFolder || !string.IsNullOrWhiteSpace(folder()))
            return false;
        browse();
        return string.IsNullOrWhiteSpace(folder());
    }

    /// <summary>
    /// Asks for one file, opening in the folder last used under <paramref name="memoryKey"/>; null when
    /// cancelled.
    /// </summary>
    private static string? PickFile(string filter, string title, string memoryKey)
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title };
        var dir = DialogMemory.GetDirectory(memoryKey);
        if (dir != null)
            dialog.InitialDirectory = dir;
        if (dialog.ShowDialog() != true)
            return null;
        DialogMemory.SetDirectory(memoryKey, dialog.FileName);
        return dialog.FileName;
    }

    // ── Messages ───────────────────────────────────────────────────────

    private void OnMessageAdded(object? sender, AppMessage message)
    {
        if (_uiContext != null && SynchronizationContext.Current != _uiContext)
            _uiContext.Post(_ => AddMessage(message), null);
        else
            AddMessage(message);
    }

    private void AddMessage(AppMessage message)
    {
        Messages.Add(message);
        OnPropertyChanged(nameof(InfoCount));
        OnPropertyChanged(nameof(WarningCount));
        OnPropertyChanged(nameof(ErrorCount));
    }

    [RelayCommand]
    private void ClearMessages()
    {
        _messageService.ClearMessages();
        Messages.Clear();
        OnPropertyChanged(nameof(InfoCount));
        OnPropertyChanged(nameof(WarningCount));
        OnPropertyChanged(nameof(ErrorCount));
    }

    // ── Operation log ──────────────────────────────────────────────────

    [RelayCommand]
    private void RefreshLogs()
    {
        Logs.Clear();
        foreach (var log in _logService.GetAllLogs())
            Logs.Add(log);
    }

    [RelayCommand]
    private void OpenLog(LogFileInfo? log)
    {
        if (log != null)
            _logService.OpenLog(log.FullPath);
    }

    [RelayCommand]
    private void OpenLogFolder() => _logService.OpenLogDirectory();

    /// <summary>Deletes the checked logs, or the given one when none is checked.</summary>
    [RelayCommand]
    private void DeleteLogs(LogFileInfo? log)
    {
        var targets = Logs.Where(l => l.IsChecked).ToList();
        if (targets.Count == 0 && log != null)
            targets.Add(log);
        foreach (var l in targets)
            if (!_logService.DeleteLog(l.FullPath))
                _messageService.AddWarning($"Could not delete log {l.FileName}");
        RefreshLogs();
    }
}
