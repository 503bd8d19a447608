using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// A loaded PDF in the Dashboard file list. The jobs run on the selected rows.
/// </summary>
public partial class PdfFileItem : ObservableObject
{
    public string Name { get; set; } = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public int Pages { get; set; }

    /// <summary>File size as shown in the list, e.g. "1.2 MB".</summary>
    public string SizeDisplay { get; set; } = string.Empty;

    /// <summary>
    /// The folder the file was loaded from (the picked folder for a folder load), so outputs and
    /// backups can mirror the layout below it. Empty when unknown; callers then use the file's own
    /// directory.
    /// </summary>
    public string SourceRoot { get; set; } = string.Empty;

    /// <summary>
    /// Rows start selected: the pages say "No files selected. Load PDF files from the Dashboard
    /// first." when the selection is empty, so loading a file selects it.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; } = true;
}
