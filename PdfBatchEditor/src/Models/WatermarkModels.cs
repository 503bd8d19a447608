/*
 * Data for a text watermark run: the placement choices, progress reports that name the current
 * file, one result per file with its pages watermarked out of the total, and a batch result that
 * adds up files processed and failed, pages watermarked and elapsed time.
 */
namespace PdfBatchEditor.Models;

// Text watermark: placement, progress and result.

public enum WatermarkPlacement
{
    Top,
    Bottom,
    Center,
    Across
}

public class WatermarkProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class WatermarkFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public int PagesWatermarked { get; set; }
    public int TotalPages { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Error is never null; it starts empty, unlike the nullable Error of the imposition result.
    /// </summary>
    public string Error { get; set; } = string.Empty;
}

public class WatermarkResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int TotalPagesWatermarked { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<WatermarkFileResult> FileResults { get; } = [];
    public List<(string FileName, string Error)> FileErrors { get; } = [];
}
