namespace PdfBatchEditor.Models;

// Bates numbering: running page numbers stamped across a batch.

/// <summary>
/// Where the Bates number goes on the page (mapped one to one to the library's
/// Seltevan.PdfEditor.BatesPosition by BatesService.MapPosition).
/// </summary>
public enum BatesPosition
{
    TopLeft,
    TopCenter,
    TopRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

public class BatesProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class BatesFileResult
{
    public string Name { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public int FirstNumber { get; set; }
    public int LastNumber { get; set; }
    public int PagesStamped { get; set; }
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
    public List<string> Warnings { get; } = [];
}

public class BatesResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalPagesStamped { get; set; }
    public int FirstNumber { get; set; }
    public int LastNumber { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<BatesFileResult> FileResults { get; } = [];
    public List<(string FileName, string Error)> FileErrors { get; } = [];
}
