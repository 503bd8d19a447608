namespace Seltevan.PdfOcr;

/// <summary>An encoded image of one PDF page, with its pixel size and resolution.</summary>
public sealed class RasterizedPage
{
    /// <summary>The encoded image, positioned at its start.</summary>
    public Stream ImageData { get; set; } = Stream.Null;

    /// <summary>Width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>Height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>Horizontal resolution, pixels per inch of the page.</summary>
    public double DpiX { get; set; }

    /// <summary>Vertical resolution, pixels per inch of the page.</summary>
    public double DpiY { get; set; }
}
