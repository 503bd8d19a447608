namespace Seltevan.PdfEditor;

/// <summary>
/// Options for <see cref="PdfVectorText.Find(string, string, IOcrTextRecognizer, PdfVectorTextOptions?)"/>.
/// </summary>
public class PdfVectorTextOptions
{
    /// <summary>1-based page numbers to scan; null scans all pages.</summary>
    public int[]? Pages { get; set; }

    /// <summary>
    /// Render scale used for OCR. Higher scales improve recognition of small text but require more memory
    /// for large pages. Default 4.
    /// </summary>
    public double RenderScale { get; set; } = 4.0;

    /// <summary>
    /// BCP 47 language tag for OCR, e.g. "ko", "ja", "zh-Hans"; null lets the recogniser choose.
    /// </summary>
    public string? LanguageTag { get; set; }

    /// <summary>Match the search text case-sensitively. Off by default.</summary>
    public bool CaseSensitive { get; set; }

    /// <summary>Receives a <see cref="PdfVectorTextProgress"/> as pages are processed; null reports nothing.</summary>
    public IProgress<PdfVectorTextProgress>? Progress { get; set; }

    /// <summary>
    /// Minimum OCR confidence (0..1) for a recognised run to be kept. Default 0.5.
    /// </summary>
    public double MinConfidence { get; set; } = 0.5;

    /// <summary>
    /// Glyph height in raster pixels below which a character is treated as unreadable by OCR. Default 24.
    /// </summary>
    public double MinGlyphPixels { get; set; } = 24;

    /// <summary>
    /// Require OCR words to coincide with the target as whole words. <b>Default true</b>: searching "Smith"
    /// does not hit the "smith" inside "Blacksmith". Set false to match mid-word substrings.
    /// </summary>
    public bool WholeWord { get; set; } = true;

    /// <summary>
    /// Fuse adjacent cluster lines into one logical text line before matching OCR, so a search string may
    /// span several PDF lines. On by default.
    /// </summary>
    public bool ClusterLines { get; set; } = true;

    /// <summary>
    /// Maximum vector clusters considered per page. Complex technical illustrations can expose thousands of
    /// small polygons; this cap keeps the OCR-assisted finder bounded.
    /// </summary>
    public int MaxClustersPerPage { get; set; } = 2000;

    /// <summary>
    /// Minimum path cluster height required before OCR-assisted finding considers a run. Default 3.
    /// </summary>
    public double MinClusterHeight { get; set; } = 3;

    /// <summary>
    /// Exclude painted artwork clusters from OCR-assisted vector-text finding. On by default.
    /// </summary>
    public bool SkipArtworkClusters { get; set; } = true;

    /// <summary>
    /// Column-gap threshold for multi-column pages, as a multiple of the cluster height: two clusters on one
    /// line with a horizontal gap larger than <c>ColumnGapFactor × cluster height</c> are treated as
    /// different text columns and are not matched as one run. Default 4.
    /// </summary>
    public double ColumnGapFactor { get; set; } = 4.0;
}
