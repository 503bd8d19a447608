namespace PdfBatchEditor.Models;

// PDF/A: validate against or convert to an archival level.

/// <summary>
/// The PDF/A levels the program offers (a subset of the library's Seltevan.PdfEditor.PdfALevel,
/// mapped by PdfAService).
/// </summary>
public enum PdfALevel
{
    PdfA1b,
    PdfA2b,
    PdfA3b
}

public enum PdfAMode
{
    /// <summary>Check files and list their violations; nothing is written.</summary>
    Validate,

    /// <summary>Write PDF/A copies.</summary>
    Convert
}

public class PdfAIssue
{
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;

    /// <summary>Conversion can repair it.</summary>
    public bool Fixable { get; set; }
}

public class PdfAFileResult
{
    public string Name { get; set; } = string.Empty;

    /// <summary>"Pass", "Fail", "Converted" or "Error".</summary>
    public string Status { get; set; } = string.Empty;

    public string DetectedLevel { get; set; } = string.Empty;
    public List<PdfAIssue> Issues { get; set; } = [];
}

public class PdfAProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class PdfAResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int PassCount { get; set; }
    public int FailCount { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<PdfAFileResult> FileResults { get; } = [];
}
