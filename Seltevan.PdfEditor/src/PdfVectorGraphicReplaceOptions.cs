namespace Seltevan.PdfEditor;

/// <summary>
/// Options for replacing vector graphics found by
/// <see cref="PdfVectorGraphics.Find(string, PdfVectorGraphicsFindOptions?)"/>.
/// </summary>
public sealed class PdfVectorGraphicReplaceOptions
{
	/// <summary>
	/// How the replacement image is fitted into the old graphic area.
	/// The default preserves the image proportions.
	/// </summary>
	public ImageScaleMode ScaleMode { get; set; } = ImageScaleMode.ScaleToFit;

	/// <summary>
	/// Colour used behind the replacement image; <c>null</c> lets the engine choose.
	/// </summary>
	public PdfColor? BackgroundColor { get; set; }

	/// <summary>
	/// Erase the whole cluster, not only the part under the replacement image.
	/// </summary>
	public bool EraseWholeCluster { get; set; } = true;

	/// <summary>
	/// What to do when the swapped graphic is drawn from shared PDF content that other
	/// graphics reuse.
	/// </summary>
	public SharedFormPolicy SharedForms { get; set; }

	/// <summary>
	/// Options used to find the graphics when all of them are replaced.
	/// </summary>
	public PdfVectorGraphicsFindOptions? FindOptions { get; set; }
}
