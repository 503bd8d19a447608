namespace Seltevan.PdfOcr;

/// <summary>Settings for one OCR call.</summary>
public sealed class OcrOptions
{
    /// <summary>Language for the engine (for example eng); null means the engine's default.</summary>
    public string? Language { get; set; }
}
