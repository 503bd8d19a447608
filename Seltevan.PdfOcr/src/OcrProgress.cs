namespace Seltevan.PdfOcr;

/// <summary>Progress of a page-by-page OCR pass.</summary>
public sealed class OcrProgress
{
    /// <summary>The page being read, 1-based.</summary>
    public int PageNumber { get; init; }

    /// <summary>Pages in the document.</summary>
    public int TotalPages { get; init; }
}
