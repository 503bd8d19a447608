namespace Seltevan.PdfOcr.Engine;

/// <summary>
/// An OCR word positioned in PDF user space (points, origin bottom-left).
/// </summary>
internal struct MappedWord
{
    /// <summary>
    /// Units are points, and Y is the bottom edge of the box.
    /// </summary>
    public string Text;
    public double X;
    public double Y;
    public double Width;
    public double Height;
    public double Confidence;
}
