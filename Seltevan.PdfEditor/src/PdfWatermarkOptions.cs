namespace Seltevan.PdfEditor;

/// <summary>
/// Options for adding a text watermark to pages.
/// </summary>
public class PdfWatermarkOptions
{
    /// <summary>
    /// Where the watermark is placed on the page. Default: <see cref="WatermarkPosition.Across"/>.
    /// </summary>
    public WatermarkPosition Position { get; set; } = WatermarkPosition.Across;

    /// <summary>Watermark font size in points. Default: 48.</summary>
    public double FontSize { get; set; } = 48;

    /// <summary>Watermark opacity, 0.0 (invisible) to 1.0 (opaque). Default: 0.3.</summary>
    public double Opacity { get; set; } = 0.3;

    /// <summary>
    /// Watermark text color. Null uses the default colour.
    /// </summary>
    public PdfColor? TextColor { get; set; }

    /// <summary>
    /// 1-based inclusive page range <c>[firstPage, lastPage]</c> to watermark. Null watermarks all pages.
    /// </summary>
    public int[]? PageRange { get; set; }
}
