namespace Seltevan.PdfOcr;

/// <summary>
/// Destroys content inside regions of a rasterized page image.
///
/// This MUST be destructive: the box covers text that still exists in the
/// page, so the pixels have to be painted over and re-encoded. A filled
/// rectangle is drawn in each region.
/// </summary>
public interface IImageRedactor
{
    /// <summary>
    /// Returns a copy of <paramref name="imageBytes"/> with each region filled
    /// with solid black or white. Regions are in image-pixel space of the
    /// supplied bytes, top-left origin.
    /// </summary>
    byte[] Burn(byte[] imageBytes, IReadOnlyList<RedactionBox> boxes);
}
