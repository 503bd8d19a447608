using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

// Redact: regular-expression patterns whose matches are removed from the text.

/// <summary>
/// A named regular expression to redact, e.g. "Email" with an e-mail pattern.
/// </summary>
public partial class RedactPattern : ObservableObject
{
    /// <summary>Names the pattern in the preview counts and the log.</summary>
    [ObservableProperty]
    public partial string Label { get; set; } = string.Empty;

    /// <summary>Always a regular expression.</summary>
    [ObservableProperty]
    public partial string Pattern { get; set; } = string.Empty;

    /// <summary>A new pattern takes part until it is switched off.</summary>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; } = true;

    /// <summary>Matches found by the last preview.</summary>
    [ObservableProperty]
    public partial int MatchCount { get; set; }
}

public enum RedactStyle
{
    /// <summary>The text is removed and a filled box drawn over its place.</summary>
    BlackBox,

    /// <summary>The text is replaced with the given replacement text.</summary>
    ReplaceText
}

public class RedactProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class RedactResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }

    /// <summary>Patterns applied, summed over the files (not matches found).</summary>
    public int TotalRedactions { get; set; }

    public TimeSpan Elapsed { get; set; }
    public List<(string FileName, string Error)> FileErrors { get; } = [];
}
