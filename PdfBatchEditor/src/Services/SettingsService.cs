using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace PdfBatchEditor.Services;

/// <summary>
/// Owns the application data folder (under the user's local application data) and the settings
/// the program keeps between runs, stored there as settings.json.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _appDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdfBatchEditor");

    private readonly object _lock = new();

    /// <summary>The folder that holds logs, backups, counters and settings.</summary>
    public string GetAppDataDirectory() => _appDataDirectory;

    public void EnsureAppDataDirectoryExists() => Directory.CreateDirectory(_appDataDirectory);

    private string SettingsPath => Path.Combine(_appDataDirectory, "settings.json");

    /// <summary>
    /// Reads the stored settings. A missing or unreadable file gives the defaults, so a damaged
    /// file never stops the program from starting.
    /// </summary>
    public AppSettings Load()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings, replacing the stored file.</summary>
    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            EnsureAppDataDirectoryExists();
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}

/// <summary>
/// The settings kept between runs: the backup options of <see cref="BackupService"/> and the
/// files that were loaded when the program last closed.
/// </summary>
public class AppSettings
{
    public bool BackupEnabled { get; set; } = true;
    public string BackupRootFolder { get; set; } = string.Empty;
    public bool RemovePriorRevisions { get; set; } = true;

    /// <summary>The last session's file list, in list order.</summary>
    public List<SessionFile> LastSessionFiles { get; set; } = new();
}

/// <summary>One file of the last session, with the folder it was loaded from.</summary>
public class SessionFile
{
    public string FullPath { get; set; } = string.Empty;
    public string SourceRoot { get; set; } = string.Empty;
}
