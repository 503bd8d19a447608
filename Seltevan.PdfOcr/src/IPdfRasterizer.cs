namespace Seltevan.PdfOcr;

/// <summary>
/// Renders a PDF page to an image for OCR, and reports page counts.
/// </summary>
public interface IPdfRasterizer
{
    /// <summary>
    /// Rasterizes a single page. <paramref name="pageNumber"/> is 1-based.
    /// </summary>
    Task<RasterizedPage> RasterizePageAsync(
        string pdfPath,
        int pageNumber,
        int dpi,
        CancellationToken ct = default);

    /// <summary>
    /// Total number of pages in the PDF at <paramref name="pdfPath"/>.
    /// </summary>
    int GetPageCount(string pdfPath);
}
