/*
 * Holds one file's outcome from a batch operation for the UI results table; the string fields
 * start empty rather than null.
 */
namespace PdfBatchEditor.Services;

/// <summary>
/// 單檔作業結果，供 UI 顯示結果表格
/// </summary>
public class OperationFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Details { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
