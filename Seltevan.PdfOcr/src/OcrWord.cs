namespace Seltevan.PdfOcr;

/// <summary>
/// One recognized word: its text, its box in image pixels (top-left origin, Y grows downward)
/// and the engine's confidence.
/// </summary>
public sealed class OcrWord
{
    /// <summary>The recognized text.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Left edge in pixels.</summary>
    public int X { get; set; }

    /// <summary>Top edge in pixels.</summary>
    public int Y { get; set; }

    /// <summary>Width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Confidence on Tesseract's scale, 0 to 100.</summary>
    public double Confidence { get; set; }
}
