namespace Seltevan.PdfEditor;

/// <summary>
/// Progress snapshot reported through <see cref="PdfVectorTextOptions.Progress"/> as pages are processed.
/// </summary>
public sealed class PdfVectorTextProgress
{
    /// <summary>1-based number of the page that was just processed.</summary>
    public int PageNumber { get; set; }

    /// <summary>Total pages in the document (or the subset selected by <c>PdfVectorTextOptions.Pages</c>).</summary>
    public int PageCount { get; set; }

    /// <summary>Vector glyph clusters considered on this page.</summary>
    public int ClustersOnPage { get; set; }

    /// <summary>Clusters on this page excluded from matching.</summary>
    public int ClustersSkipped { get; set; }

    /// <summary>Hits found across all processed pages so far.</summary>
    public int HitsSoFar { get; set; }

    /// <inheritdoc/>
    public override string ToString()
        => $"page {PageNumber}/{PageCount}: {ClustersOnPage} cluster(s)"
         + (ClustersSkipped > 0 ? $", {ClustersSkipped} skipped" : "")
         + $", {HitsSoFar} hit(s) so far";
}
