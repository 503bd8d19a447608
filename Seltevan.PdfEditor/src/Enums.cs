using System;

namespace Seltevan.PdfEditor;

/// <summary>PDF/A conformance levels.</summary>
public enum PdfALevel
{
    /// <summary>PDF/A-1b — basic conformance (PDF 1.4 base).</summary>
    PdfA1b,
    /// <summary>PDF/A-2b — PDF 1.7 base, JPEG2000, transparency.</summary>
    PdfA2b,
    /// <summary>PDF/A-3b — PDF 1.7 base, embedded files allowed.</summary>
    PdfA3b,
    /// <summary>PDF/A-2u — PDF 1.7 base with Unicode ToUnicode CMaps.</summary>
    PdfA2u,
    /// <summary>PDF/A-3u — PDF 1.7 base with embedded files and Unicode ToUnicode CMaps.</summary>
    PdfA3u,
}

/// <summary>Level of permissions encryption/viewer restriction.</summary>
[Flags]
public enum PdfPermissions
{
    /// <summary>No permissions (completely restricted).</summary>
    None = 0,
    /// <summary>Allow printing.</summary>
    Print = 1 << 0,
    /// <summary>Allow modifying document contents.</summary>
    ModifyContents = 1 << 1,
    /// <summary>Allow copying text or images.</summary>
    CopyText = 1 << 2,
    /// <summary>Allow adding annotations.</summary>
    AddAnnotations = 1 << 3,
    /// <summary>Allow filling form fields.</summary>
    FillForms = 1 << 4,
    /// <summary>Allow high-quality printing.</summary>
    PrintHighQuality = 1 << 5,
    /// <summary>All permissions granted.</summary>
    All = Print | ModifyContents | CopyText | AddAnnotations | FillForms | PrintHighQuality,
}

/// <summary>Watermark placement position on the PDF page.</summary>
public enum WatermarkPosition
{
    /// <summary>Top center of the page.</summary>
    Top,
    /// <summary>Bottom center of the page.</summary>
    Bottom,
    /// <summary>Geometric center of the page.</summary>
    Center,
    /// <summary>Diagonal across the page center.</summary>
    Across,
}

/// <summary>Position style for Bates stamping numbering.</summary>
public enum BatesPosition
{
    /// <summary>Top left corner of the page.</summary>
    TopLeft,
    /// <summary>Top center of the page.</summary>
    TopCenter,
    /// <summary>Top right corner of the page.</summary>
    TopRight,
    /// <summary>Bottom left corner of the page.</summary>
    BottomLeft,
    /// <summary>Bottom center of the page.</summary>
    BottomCenter,
    /// <summary>Bottom right corner of the page.</summary>
    BottomRight,
}

/// <summary>Type of barcode encoding.</summary>
public enum BarcodeType
{
    /// <summary>QR Code.</summary>
    QrCode,
    /// <summary>Code 128 barcode.</summary>
    Code128,
}

/// <summary>Level of error correction for barcode/QR code matrix.</summary>
public enum QrErrorCorrection
{
    /// <summary>Low error correction (7% recovery).</summary>
    L,
    /// <summary>Medium error correction (15% recovery).</summary>
    M,
    /// <summary>Quartile error correction (25% recovery).</summary>
    Q,
    /// <summary>High error correction (30% recovery).</summary>
    H,
}

/// <summary>Located placement position on the document page.</summary>
public enum QrPosition
{
    /// <summary>Top-left corner.</summary>
    TopLeft,
    /// <summary>Top-center.</summary>
    TopCenter,
    /// <summary>Top-right corner.</summary>
    TopRight,
    /// <summary>Bottom-left corner.</summary>
    BottomLeft,
    /// <summary>Bottom-center.</summary>
    BottomCenter,
    /// <summary>Bottom-right corner.</summary>
    BottomRight,
    /// <summary>Page geometric center.</summary>
    Center,
    /// <summary>Custom coordinates.</summary>
    Custom,
}

/// <summary>Page selection rule for placing barcode placement.</summary>
public enum QrPageSelection
{
    /// <summary>Apply to all pages.</summary>
    AllPages,
    /// <summary>Apply to only the first page.</summary>
    FirstPage,
    /// <summary>Apply to only the last page.</summary>
    LastPage,
}

/// <summary>How a replacement image is resized to fit the source region.</summary>
public enum ImageScaleMode
{
    /// <summary>Match original image bounds.</summary>
    MatchOriginalSize,
    /// <summary>Keep replacement aspect ratio.</summary>
    KeepReplacementSize,
    /// <summary>Scale to fit bounds without cropping.</summary>
    ScaleToFit,
}

/// <summary>How text is vertically and horizontally aligned in a rectangular region.</summary>
public enum PdfHorizontalAlignment
{
    /// <summary>Left-aligned text.</summary>
    Left,
    /// <summary>Horizontally centered text.</summary>
    Center,
    /// <summary>Right-aligned text.</summary>
    Right
}

/// <summary>Vertical alignment of text within a region.</summary>
public enum PdfVerticalAlignment
{
    /// <summary>Align to the top of the region.</summary>
    Top,
    /// <summary>Align to the vertical center of the region.</summary>
    Middle,
    /// <summary>Align to the bottom of the region.</summary>
    Bottom
}

/// <summary>Horizontal alignment of text placed in a page region.</summary>
public enum PdfRegionTextAlign
{
    /// <summary>Left-aligned text.</summary>
    Left,
    /// <summary>Horizontally centered text.</summary>
    Center,
    /// <summary>Right-aligned text.</summary>
    Right,
}

/// <summary>Vertical alignment of text placed in a page region.</summary>
public enum PdfRegionTextVAlign
{
    /// <summary>Align to the top of the region.</summary>
    Top,
    /// <summary>Align to the vertical center of the region.</summary>
    Middle,
    /// <summary>Align to the bottom of the region.</summary>
    Bottom,
}

/// <summary>How content is matched against a page region.</summary>
public enum RegionMatchMode
{
    /// <summary>Content must lie inside the region.</summary>
    Inside,
    /// <summary>Content only needs to intersect the region.</summary>
    Intersects,
}

/// <summary>How text line breaking is performed.</summary>
public enum TextWrapMode
{
    /// <summary>Auto-wrap text within the region width.</summary>
    Auto,
    /// <summary>Only split at explicit \n newlines.</summary>
    Explicit,
    /// <summary>Do not break lines at all (overflows width).</summary>
    Off
}

/// <summary>Auto-fitting strategy for region text overflows.</summary>
public enum TextFittingMode
{
    /// <summary>No scaling or reflow (may overflow region bounds).</summary>
    None,
    /// <summary>Shrink font only if line exceeds region width.</summary>
    PreserveWidth,
    /// <summary>Shrink font so all text lines fit inside region height.</summary>
    FitToPage,
    /// <summary>Shrink font if needed while respecting minimum legibility size.</summary>
    Adaptive
}

/// <summary>Page rectangle size type.</summary>
public enum PdfPageSize
{
    /// <summary>Letter (8.5 x 11 inches)</summary>
    Letter,
    /// <summary>Legal (8.5 x 14 inches)</summary>
    Legal,
    /// <summary>A4 (210 x 297 mm)</summary>
    A4,
    /// <summary>A3 (297 x 420 mm)</summary>
    A3,
    /// <summary>A5 (148 x 210 mm)</summary>
    A5,
    /// <summary>Tabloid (11 x 17 inches)</summary>
    Tabloid
}

/// <summary>Raster image format encoding.</summary>
public enum PdfImageFormat
{
    /// <summary>JPEG loss-compressed file.</summary>
    Jpeg,
    /// <summary>Loss-less PNG file.</summary>
    Png
}

/// <summary>Shared form field handling policy.</summary>
public enum SharedFormPolicy
{
    /// <summary>Clone the shared field independently before editing.</summary>
    Clone,
    /// <summary>Update the shared field in place.</summary>
    EditInPlace,
    /// <summary>Skip any shared fields.</summary>
    Skip,
}

/// <summary>AcroForm field type indicator.</summary>
public enum PdfFormFieldType
{
    /// <summary>Text input field.</summary>
    Text,
    /// <summary>Checkbox button.</summary>
    Checkbox,
    /// <summary>Radio button group.</summary>
    Radio,
    /// <summary>Drop-down menu list.</summary>
    Dropdown,
    /// <summary>List box choice field.</summary>
    Listbox,
    /// <summary>Digital signature field.</summary>
    Signature,
    /// <summary>Unknown or unsupported field type.</summary>
    Unknown,
}

/// <summary>Text alignment for AcroForm fields (Quadding).</summary>
public enum PdfFormFieldAlignment
{
    /// <summary>Auto-detect alignment from the DA string.</summary>
    Auto,
    /// <summary>Left-aligned text field.</summary>
    Left,
    /// <summary>Center-aligned text field.</summary>
    Center,
    /// <summary>Right-aligned text field.</summary>
    Right,
}
