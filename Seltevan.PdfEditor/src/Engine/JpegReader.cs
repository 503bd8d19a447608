namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Header information read from a JPEG stream.
/// </summary>
internal sealed class JpegHeader
{
    public int Width, Height;
    public int Components;          // 1 = gray, 3 = color
    public int Precision;           // bits per sample
    public bool Progressive;
    public bool Jfif;               // APP0 JFIF marker present
    /// <summary>
    /// Stays -1 unless an APP14 segment sets it, so 0 means an explicit value that was read.
    /// </summary>
    public int AdobeTransform = -1; // APP14 color transform: -1 absent
    public bool Supported;          // embeddable as DCTDecode
}

internal sealed class JpegImage   // decoded pixel data
{
    public int Width, Height;
    public int Components;
    /// <summary>
    /// Length is Width*Height*Components, with no padding at row ends.
    /// </summary>
    public byte[] Samples;          // tightly packed, row-major, `Components` bytes per pixel
}
