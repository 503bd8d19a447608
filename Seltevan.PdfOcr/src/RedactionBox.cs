namespace Seltevan.PdfOcr;

/// <summary>
/// A region of a page image to destroy, in image pixels with a top-left origin.
/// </summary>
public sealed class RedactionBox
{
    /// <summary>Left edge in pixels.</summary>
    public int X { get; set; }

    /// <summary>Top edge in pixels.</summary>
    public int Y { get; set; }

    /// <summary>Width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Colour the region is filled with.</summary>
    public RedactionFill Fill { get; set; }

    /// <summary>Text drawn inside the filled region, or null for a plain fill.</summary>
    public string? Text { get; set; }
}
