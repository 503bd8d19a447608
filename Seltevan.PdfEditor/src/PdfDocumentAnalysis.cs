namespace Seltevan.PdfEditor;

/// <summary>
/// Broad content classification of a PDF page for OCR routing.
/// </summary>
public enum PageContentKind
{
    /// <summary>Normal machine-generated text with a usable Unicode/font text layer.</summary>
    Digital,
    /// <summary>Scanned raster page with meaningful image coverage and little or no text.</summary>
    Scanned,
    /// <summary>Image-only page that already passed through this tool's OCR pipeline.</summary>
    AlreadyOcrd,
    /// <summary>Page with no visible text and no raster payload.</summary>
    Empty,
    /// <summary>Page whose visible glyph path never reaches a Unicode text decode (for example all
    /// text encodings are Type3 or otherwise outline-only) but which has native vector geometry.
    /// Effective label = <see cref="Scanned"/> for OCR batch routing.</summary>
    Outlined,
}

/// <summary>
/// Broad document classification derived from its pages.
/// </summary>
public enum DocumentContentKind
{
    /// <summary>All pages are normal digital-text pages.</summary>
    Digital,
    /// <summary>All pages are recognized scanned raster pages.</summary>
    Scanned,
    /// <summary>All pages are already OCR-output image-only pages.</summary>
    AlreadyOcrd,
    /// <summary>Pages contain a mix of the known kinds.</summary>
    Mixed,
    /// <summary>No pages were found or no pages were classifiable.</summary>
    Empty,
    /// <summary>Every summarized page is outline-only vector.
    /// Effective behavior = all-<see cref="Scanned"/>.</summary>
    Outlined,
}
