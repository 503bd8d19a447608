namespace PdfBatchEditor.Models;

// Optimize: file-size reduction profiles, progress and result.

public enum OptimizeProfile
{
    /// <summary>Smallest files: images down to 72 DPI, metadata removed.</summary>
    Web,

    /// <summary>Images down to 150 DPI, metadata kept.</summary>
    Balanced,

    /// <summary>Print quality: images and streams left as they are.</summary>
    Print,

    /// <summary>The DPI and switches chosen on the page.</summary>
    Custom
}

public class OptimizeProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class OptimizeFileResult
{
    public string Name { get; set; } = string.Empty;
    public long OriginalSize { get; set; }
    public long OptimizedSize { get; set; }

    /// <summary>Size saved as a percentage of the original; negative when the file grew.</summary>
    public double SavingPercent => OriginalSize > 0 ? (OriginalSize - OptimizedSize) * 100.0 / OriginalSize : 0;
}

public class OptimizeResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public long TotalBytesSaved { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<OptimizeFileResult> FileResults { get; } = [];
}
