using Seltevan.PdfEditor;

namespace Seltevan.PdfOcr;

/// <summary>
/// Finds pages that are one embedded full-page scan and hands out that scan as the PDF stores
/// it, so OCR and redaction work on the original pixels instead of a fresh render.
/// </summary>
public static class FullPageImageExtractor
{
    /// <summary>
    /// Share of the page area the image draws must cover for the page to count as a scan.
    /// </summary>
    private const double MinImageCoverage = 0.9;

    /// <summary>One read of a PDF: its pages, their content and its images.</summary>
    public sealed class DocumentAnalysis
    {
        /// <summary>Page count and page sizes.</summary>
        public PdfDocumentInfo Info { get; init; } = null!;

        internal IReadOnlyList<PageContentInfo> Pages { get; init; } = Array.Empty<PageContentInfo>();

        internal IReadOnlyList<PdfImageInfo> Images { get; init; } = Array.Empty<PdfImageInfo>();
    }

    /// <summary>Reads the PDF at <paramref name="fullPath"/> once for later extractions.</summary>
    public static DocumentAnalysis Analyze(string fullPath) => new()
    {
        Info = PdfInspector.Inspect(fullPath),
        Pages = PdfInspector.AnalyzePages(fullPath),
        Images = PdfImageEditor.FindImages(fullPath).Images
    };

    /// <summary>
    /// The scan of page <paramref name="pageNumber"/> (1-based), JPEG as stored or other images
    /// as the library's BMP, or null when the page is not one embedded full-page image.
    /// </summary>
    public static RasterizedPage? TryExtract(DocumentAnalysis analysis, int pageNumber)
    {
        PdfImageInfo? scan = FindScan(analysis, pageNumber);
        if (scan == null) return null;

        PdfPageInfo page = analysis.Info.Pages[pageNumber - 1];
        return new RasterizedPage
        {
            ImageData = new MemoryStream(scan.Data, writable: false),
            Width = scan.PixelWidth,
            Height = scan.PixelHeight,
            // A 2550-pixel-wide scan on a 612-point page is 300 DPI.
            DpiX = scan.PixelWidth * 72.0 / page.WidthInPoints,
            DpiY = scan.PixelHeight * 72.0 / page.HeightInPoints
        };
    }

    /// <summary>
    /// The one image a page is made of, or null. Visible text beside the image rules the page
    /// out; an invisible OCR text layer over it does not.
    /// </summary>
    internal static PdfImageInfo? FindScan(DocumentAnalysis analysis, int pageNumber)
    {
        PageContentInfo? content = analysis.Pages.FirstOrDefault(p => p.PageNumber == pageNumber);
        if (content == null || content.ImageCoverageRatio < MinImageCoverage) return null;
        if (content.TextCharCount > 0 && !content.HasInvisibleTextLayer) return null;

        var images = analysis.Images
            .Where(i => !i.IsMask && i.PageNumbers.Contains(pageNumber))
            .ToList();
        if (images.Count != 1) return null;

        // The library keeps JPEG as stored and decodes other images to BMP; data in any other
        // form (JPEG 2000, or a stream it could not decode) is not an image OCR can read.
        byte[] data = images[0].Data;
        bool jpeg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
        bool bmp = data.Length > 2 && data[0] == (byte)'B' && data[1] == (byte)'M';
        return jpeg || bmp ? images[0] : null;
    }
}
