namespace Seltevan.PdfEditor;

/// <summary>Result of <see cref="PdfWatermark.AddText(string, string, string, PdfWatermarkOptions?)"/>.</summary>
public class PdfWatermarkResult
{
    /// <summary>Number of pages that received the watermark.</summary>
    public int PagesWatermarked { get; set; }

    /// <summary>Total pages in the source document.</summary>
    public int TotalPages { get; set; }
}
