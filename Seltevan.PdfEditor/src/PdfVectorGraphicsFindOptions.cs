namespace Seltevan.PdfEditor;

/// <summary>Tuning for <see cref="PdfVectorGraphics.Find(string, PdfVectorGraphicsFindOptions?)"/>.</summary>
public sealed class PdfVectorGraphicsFindOptions
{
	/// <summary>Only look on these pages; <c>null</c> for all pages.</summary>
	public int[]? Pages { get; set; }

	/// <summary>Minimum size of a graphic, in points.</summary>
	public double MinSizePt { get; set; } = 12;

	/// <summary>A graphic covering more than this fraction of the page is a background, not an icon, and is dropped.</summary>
	public double MaxPageFraction { get; set; } = 0.35;

	/// <summary>Drawing clusters whose area is at least this fraction of the page's are treated as panels.</summary>
	public double PanelAreaFraction { get; set; } = 0.04;

	/// <summary>Gap factor used when grouping nearby shapes into clusters.</summary>
	public double GapFactor { get; set; } = 0.6;

	/// <summary>Merge graphics that repeat on several pages into one entry.</summary>
	public bool DeduplicateAcrossPages { get; set; } = true;

	/// <summary>
	/// Maximum thumbnail size, in pixels.
	/// </summary>
	public int ThumbnailMaxPx { get; set; } = 256;

	/// <summary>Upper limit on the number of graphics.</summary>
	public int MaxGraphics { get; set; } = 500;

	/// <summary>Include text-like drawings such as small labels and border rules. Off by default.</summary>
	public bool IncludeTextLike { get; set; }
}
