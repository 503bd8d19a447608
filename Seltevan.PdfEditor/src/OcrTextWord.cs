namespace Seltevan.PdfEditor;

/// <summary>One OCR'd word with its bounding box and confidence.</summary>
public sealed class OcrTextWord
{
    /// <summary>The recognised word text.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>X coordinate of the bounding box.</summary>
    public int X { get; set; }

    /// <summary>Y coordinate of the bounding box.</summary>
    public int Y { get; set; }

    /// <summary>Width of the bounding box.</summary>
    public int Width { get; set; }

    /// <summary>Height of the bounding box.</summary>
    public int Height { get; set; }

    /// <summary>Recognition confidence.</summary>
    public double Confidence { get; set; } = 1.0;

    /// <summary>Line index — words on the same line share this value.</summary>
    public int LineIndex { get; set; }

    /// <summary>Compact diagnostic representation, useful for tests.</summary>
    public override string ToString()
        => $"\"{Text}\" [{X},{Y} {Width}x{Height}] line {LineIndex}";
}
