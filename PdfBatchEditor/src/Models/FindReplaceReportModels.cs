/*
 * Plain data carriers for find/replace progress, per-run and per-file results, preview match
 * counts and image replacement totals; only FindReplaceProgress.Completion computes anything.
 * FindReplaceResult collects FileReplaceResult entries, and each of those may carry
 * OutlinedReplacementDetail entries; PreviewResult nests FilePreview, which nests PairMatchCount.
 */
namespace PdfBatchEditor.Models;

public class FindReplaceProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public int PageCount { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Returns a 0–1 fraction, or null when progress can't be measured. With one file it follows
    /// pages until CurrentFileIndex reaches 1, e.g. page 3 of 12 gives 0.25. With several files it
    /// follows finished files, e.g. 2 of 8 gives 0.25, and it is null while CurrentFileIndex is 0.
    /// No files, or one file with PageCount 0, also gives null.
    /// </summary>
    public double? Completion => TotalFiles > 0
        ? TotalFiles == 1
            ? CurrentFileIndex >= 1 ? 1.0
                : PageCount > 0
                    ? Math.Clamp(PageNumber / (double)PageCount, 0.0, 1.0)
                    : (double?)null
            : CurrentFileIndex > 0
                ? Math.Clamp(CurrentFileIndex / (double)TotalFiles, 0.0, 1.0)
                : (double?)null
        : (double?)null;
}

public class FindReplaceResult
{
    public int FilesProcessed { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    public int TotalReplacements { get; set; }
    public int TotalPagesModified { get; set; }
    public int TotalOutlinedReplacements { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add entries without a null check.
    /// </summary>
    public List<FileReplaceResult> FileResults { get; set; } = [];
}

public class FileReplaceResult
{
    public string FileName { get; set; } = string.Empty;
    public string InputPath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int Replacements { get; set; }
    public int OutlinedReplacements { get; set; }
    public int PagesModified { get; set; }
    public bool Skipped { get; set; }
    public List<string> Warnings { get; set; } = [];
    public List<OutlinedReplacementDetail> OutlinedDetails { get; set; } = [];
}

public class OutlinedReplacementDetail
{
    public string FindText { get; set; } = string.Empty;
    public string ReplaceText { get; set; } = string.Empty;
    public int PageNumber { get; set; }
    public double FontScore { get; set; }
    public string FontFamily { get; set; } = string.Empty;
    public string FontStyle { get; set; } = string.Empty;
    public double Shift { get; set; }
    /// <summary>
    /// Lines defaults to 1, unlike the other numeric fields here, which start at 0.
    /// </summary>
    public int Lines { get; set; } = 1;
    public bool Fitted { get; set; }
    public double VerticalShift { get; set; }
}

public class PreviewResult
{
    public List<FilePreview> FileResults { get; set; } = [];
    public int TotalMatches { get; set; }
}

public class FilePreview
{
    public string FileName { get; set; } = string.Empty;
    public int TotalMatches { get; set; }
    public List<PairMatchCount> PairMatches { get; set; } = [];
}

public class PairMatchCount
{
    public string FindText { get; set; } = string.Empty;
    public int MatchCount { get; set; }
    public int OutlinedMatchCount { get; set; }
    public List<int> OutlinedPages { get; set; } = [];
}

public class ImageReplaceResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalReplacements { get; set; }
    public TimeSpan Elapsed { get; set; }
}
