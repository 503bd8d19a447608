namespace Seltevan.PdfOcr;

/// <summary>
/// Runs OCR over a single rasterized page image and returns word-level
/// positions, text, and per-word confidence.
/// </summary>
public interface IOcrProvider
{
    /// <summary>
    /// Recognizes text in <paramref name="pageImage"/>. The stream position is
    /// assumed to be at the start of encoded image data.
    /// </summary>
    Task<OcrPageOutput> RecognizeAsync(
        Stream pageImage,
        OcrOptions? opts = null,
        CancellationToken ct = default);
}
