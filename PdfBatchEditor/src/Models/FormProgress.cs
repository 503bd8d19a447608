/*
 * Carries file-level progress: current index, total files, file name and status message.
 */
namespace PdfBatchEditor.Models;

public class FormProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}
