namespace Seltevan.PdfOcr;

/// <summary>What OCR read on one page image.</summary>
public sealed class OcrPageOutput
{
    /// <summary>The recognized words, in the engine's reading order.</summary>
    public IReadOnlyList<OcrWord> Words { get; set; } = Array.Empty<OcrWord>();
}
