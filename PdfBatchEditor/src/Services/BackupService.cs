/*
 * Copies a batch of PDF files into a new timestamped folder under a backup root before a job
 * overwrites them, and keeps each file's folder layout relative to a shared root. BackupFiles does
 * the copying and passes any failure on to the caller. TryBackupFiles wraps it for jobs: it
 * reports the error through the message service and returns false. The root is BackupRootFolder
 * when it is set; otherwise it is a "backup" folder under the directory that SettingsService
 * gives.
 */
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

public class BackupService
{
    private readonly SettingsService _settingsService;

    public bool BackupEnabled { get; set; } = true;
    public string BackupRootFolder { get; set; } = string.Empty;
    public bool RemovePriorRevisions { get; set; } = true;

    public BackupService(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    public string? BackupFiles(List<PdfFileItem> files)
    {
        // Gives null when backups are off or the list is empty. TryBackupFiles still returns true
        // in that case, so the job goes on with no backup folder to log.
        if (!BackupEnabled || files.Count == 0) return null;

        // The folder name goes down to the second. Two runs within one second share a folder, and
        // because File.Copy will not overwrite, it then throws on any file that is already there.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var backupDir = Path.Combine(GetEffectiveBackupRoot(), timestamp);

        try
        {
            Directory.CreateDirectory(backupDir);
            // One root from RenameService is used for every file so that their relative paths line
            // up. When it is empty, GetBackupPath falls back to each file's own SourceRoot.
            var effectiveRoot = RenameService.ComputeCommonRoot(files);

            foreach (var item in files)
            {
                var backupPath = GetBackupPath(backupDir, item, effectiveRoot);
                var backupParent = Path.GetDirectoryName(backupPath);
                // Creates the subfolders that the relative path brings in before the copy.
                if (!string.IsNullOrEmpty(backupParent) && !Directory.Exists(backupParent))
                    Directory.CreateDirectory(backupParent);
                // Overwrite is false, so a file that already exists at the target raises an
                // exception instead of being replaced.
                File.Copy(item.FullPath, backupPath, false);
            }

            return backupDir;
        }
        catch
        {
            // A partial copy is not a usable backup, so the error is passed on to the caller.
            throw;
        }
    }

    /// <summary>
    /// Runs <see cref="BackupFiles"/> for a job about to overwrite the originals. A failed backup
    /// is reported and gives false, so the job stops before any original is changed.
    /// </summary>
    public bool TryBackupFiles(List<PdfFileItem> files, IMessageService messages, out string? backupDir)
    {
        try
        {
            // A null backupDir here means no backup was needed, not that it failed.
            backupDir = BackupFiles(files);
            return true;
        }
        catch (Exception ex)
        {
            backupDir = null;
            messages.AddError("Backup failed, so no file was changed: " + ExceptionFormatting.FormatShort(ex));
            return false;
        }
    }

    public string GetDefaultBackupRoot()
        => Path.Combine(_settingsService.GetAppDataDirectory(), "backup");

    /// <summary>
    /// A blank or whitespace-only setting counts as unset.
    /// </summary>
    public string GetEffectiveBackupRoot()
        => string.IsNullOrWhiteSpace(BackupRootFolder)
            ? GetDefaultBackupRoot()
            : BackupRootFolder;

    /// <summary>
    /// With root C:\in and file C:\in\a\x.pdf, the result is backupDir\a\x.pdf. With no root at
    /// all, files are stored flat by Name, so two files with the same name would meet at one path.
    /// </summary>
    private static string GetBackupPath(string backupDir, PdfFileItem file, string effectiveRoot)
    {
        var root = !string.IsNullOrEmpty(effectiveRoot) ? effectiveRoot : file.SourceRoot;
        if (!string.IsNullOrEmpty(root))
        {
            var relativePath = Path.GetRelativePath(root, file.FullPath);
            return Path.Combine(backupDir, relativePath);
        }

        return Path.Combine(backupDir, file.Name);
    }
}
