/*
 * Plain data types for the print layout feature: settings that lay a grid of Rows by Columns pages
 * on one sheet of a chosen size and orientation, with margins, gutters and optional cut lines, a
 * per-file progress report, and a result with output size, input pages, sheets produced and
 * elapsed time.
 */
namespace PdfBatchEditor.Models;

// Print Layout (imposition): several pages per sheet.

public enum ImpositionSheet
{
    Letter,
    Legal,
    A4
}

public class ImpositionSettings
{
    public int Rows { get; set; }
    public int Columns { get; set; }
    public ImpositionSheet Sheet { get; set; }
    public bool Landscape { get; set; }
    public double MarginPoints { get; set; }
    public double GutterPoints { get; set; }
    public bool DrawCutLines { get; set; }
}

public class ImpositionProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class ImpositionResult
{
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Error { get; set; }
    public long OutputSize { get; set; }
    public int InputPages { get; set; }
    public int SheetsProduced { get; set; }
    public TimeSpan Elapsed { get; set; }
}
