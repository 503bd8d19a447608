namespace Seltevan.PdfEditor;

/// <summary>
/// Snapshot of what kind of content a page carries.
/// </summary>
public sealed class PageContentInfo
{
    /// <summary>Page number.</summary>
    public int PageNumber { get; init; }

    /// <summary>Coarse classification — see <see cref="PageContentKind"/>.</summary>
    public PageContentKind Kind { get; init; }

    /// <summary>Number of text characters found on the page.</summary>
    public int TextCharCount { get; init; }

    /// <summary>Share of the page area covered by text.</summary>
    public double TextCoverageRatio { get; init; }

    /// <summary>Share of the page area covered by images.</summary>
    public double ImageCoverageRatio { get; init; }

    /// <summary>True when the page carries an invisible text layer.</summary>
    public bool HasInvisibleTextLayer { get; init; }

    /// <summary>Number of vector paths that look like glyph outlines.</summary>
    public int GlyphLikePathCount { get; init; }
}
