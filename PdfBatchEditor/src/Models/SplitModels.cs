namespace PdfBatchEditor.Models;

// Split: one PDF into several.

public enum SplitMode
{
    /// <summary>A new file every N pages.</summary>
    EveryN,

    /// <summary>One file per listed page range.</summary>
    ByRanges
}

/// <summary>A page range of a ByRanges split; pages are 1-based and inclusive.</summary>
public class SplitRange
{
    public int From { get; set; }
    public int To { get; set; }
    public string Label { get; set; } = string.Empty;
}

public enum SplitSaveTo
{
    /// <summary>Beside each source file.</summary>
    SourceFolder,

    /// <summary>Into a chosen folder.</summary>
    ChooseFolder
}

public class SplitResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int OutputFilesCreated { get; set; }
    public TimeSpan Elapsed { get; set; }
}

public class SplitProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}
