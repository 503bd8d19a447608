/*
 * Describes one log file for a bindable list. Only IsChecked raises PropertyChanged, so changes to
 * the other properties after binding do not refresh a view, and two read-only strings format the
 * size and timestamp.
 */
using System;
using System.ComponentModel;

namespace PdfBatchEditor.Services;

public class LogFileInfo : INotifyPropertyChanged
{
    private bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set { _isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public long SizeBytes { get; set; }
    public string OperationType { get; set; } = string.Empty;
    /// <summary>
    /// Thresholds are binary: 1536 bytes gives "1.5 KB" and 1048576 gives "1.0 MB".
    /// </summary>
    public string SizeDisplay => SizeBytes < 1024 ? $"{SizeBytes} B"
        : SizeBytes < 1024 * 1024 ? $"{SizeBytes / 1024.0:F1} KB"
        : $"{SizeBytes / (1024.0 * 1024.0):F1} MB";
    public string DateDisplay => CreatedAt.ToString("yyyy-MM-dd HH:mm:ss");
}
