using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

// Rename: find/replace patterns applied to file names.

/// <summary>
/// One find/replace step on the file name, applied in list order.
/// </summary>
public partial class RenamePattern : ObservableObject
{
    [ObservableProperty]
    public partial string FindText { get; set; } = string.Empty;

    /// <summary>Null or empty removes what FindText matches.</summary>
    [ObservableProperty]
    public partial string? ReplaceText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsRegex { get; set; }

    [ObservableProperty]
    public partial bool IsReplaceRegex { get; set; }

    /// <summary>A new pattern takes part until it is switched off.</summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; } = true;
}

public class RenameEntry
{
    public string OriginalName { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
}

public class RenameProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class RenameResult
{
    public int FilesRenamed { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<RenameEntry> Renames { get; } = [];
}
