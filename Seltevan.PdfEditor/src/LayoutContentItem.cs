using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor;

/// <summary>
/// Base type for addition to the main layout of the pdf.
/// </summary>
internal abstract class LayoutContentItem
{
    protected LayoutContentItem()
    {
    }
}

/// <summary>
/// A QR item with a null Artwork is allowed by this type.
/// </summary>
internal class LayoutQrItem : LayoutContentItem
{
    public BarcodeArtwork? Artwork { get; set; }
    public PdfHorizontalAlignment Alignment { get; set; }
}
