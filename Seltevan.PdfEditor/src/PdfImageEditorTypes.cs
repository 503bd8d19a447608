namespace Seltevan.PdfEditor;

/// <summary>
/// Options for <see cref="PdfImageEditor.Replace(string,string,byte[],PdfImageReplaceOptions)"/> and
/// <see cref="PdfImageEditor.Replace(Stream,Stream,byte[],PdfImageReplaceOptions)"/>.
/// </summary>
public class PdfImageReplaceOptions
{
    /// <summary>
    /// Optional page numbers restricting which distinct images are replaced. A distinct image is
    /// eligible when at least one of its referencing pages is in this set. When <c>null</c>, all distinct
    /// image objects in the document are eligible.
    /// </summary>
    public int[]? PageRange { get; set; }

    /// <summary>
    /// Optional values of <see cref="PdfImageInfo.Index"/> selecting which images to target. When <c>null</c>,
    /// all eligible (per <see cref="PageRange"/>) distinct images are targeted.
    /// </summary>
    public int[]? ImageIndices { get; set; }

    /// <summary>
    /// Controls how the replacement image is sized relative to the original.
    /// </summary>
    public ImageScaleMode ScaleMode { get; set; }
}

/// <summary>
/// Describes one distinct raster image object found in a PDF. The pages that reference it are recorded in
/// <see cref="PageNumbers"/>.
/// </summary>
public class PdfImageInfo
{
    /// <summary>Index across the enumeration of distinct image objects.</summary>
    public int Index { get; set; }

    /// <summary>Pixel width of the image.</summary>
    public int PixelWidth { get; set; }

    /// <summary>Pixel height of the image.</summary>
    public int PixelHeight { get; set; }

    /// <summary>Bits per component.</summary>
    public int BitsPerComponent { get; set; }

    /// <summary>Color space name (for example "DeviceRGB", "DeviceGray", "DeviceCMYK").</summary>
    public string ColorSpace { get; set; } = "Unknown";

    /// <summary>Format description of the stored image data.</summary>
    public string Format { get; set; } = "Raw";

    /// <summary>Image data bytes.</summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Page numbers that reference this image object. May contain more than one entry when the
    /// same image is reused across pages.
    /// </summary>
    public int[] PageNumbers { get; set; } = Array.Empty<int>();

    /// <summary>True when this image is an image mask.</summary>
    public bool IsMask { get; set; }

    /// <summary>Index of the image this is a mask of, when <see cref="IsMask"/> is true, else null.</summary>
    public int? MaskOfIndex { get; set; }

    /// <summary>Internal: PDF object number for this image. Used for replacement. Not part of public API.</summary>
    internal int ObjectNumber { get; set; }
}

/// <summary>Results of <see cref="PdfImageEditor.FindImages(string)"/>.</summary>
public class PdfImageFinderResult
{
    /// <summary>All distinct raster image objects found. Each image appears exactly once.</summary>
    public List<PdfImageInfo> Images { get; set; } = new List<PdfImageInfo>();

    /// <summary>Total number of distinct raster image objects found.</summary>
    public int TotalImages { get; set; }

    /// <summary>Number of pages scanned.</summary>
    public int PagesSearched { get; set; }
}

/// <summary>Results of replacing images in a PDF.</summary>
public class PdfImageReplaceResult
{
    /// <summary>Number of distinct image objects that were replaced.</summary>
    public int ImagesReplaced { get; set; }

    /// <summary>Total number of distinct raster image objects found in the document (before replacement).</summary>
    public int ImagesFound { get; set; }

    /// <summary>Number of pages scanned.</summary>
    public int PagesSearched { get; set; }
}
