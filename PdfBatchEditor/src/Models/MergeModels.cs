using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

// Merge: the rows of the merge list, progress and result.

/// <summary>
/// A file in the merge list. Its place in the list is the merge order; ToggleFile flips IsEnabled.
/// </summary>
public partial class MergeFileItem : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public int Pages { get; set; }
    public string SizeDisplay { get; set; } = string.Empty;

    /// <summary>Pages to take, e.g. "1-3,5"; blank takes every page.</summary>
    public string PageRange { get; set; } = string.Empty;

    /// <summary>
    /// Files join the merge unless switched off; RefreshFiles does not set this.
    /// </summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; } = true;
}

public class MergeProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class MergeResult
{
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
    public long OutputSize { get; set; }
    public TimeSpan Elapsed { get; set; }
}
