namespace Seltevan.PdfEditor;

/// <summary>
/// Maps a vector graphic found by
/// <see cref="PdfVectorGraphics.Find(string, PdfVectorGraphicsFindOptions?)"/>
/// to its replacement image.
/// </summary>
public sealed class PdfVectorGraphicReplacement
{
	/// <summary>
	/// Creates an empty replacement.
	/// </summary>
	public PdfVectorGraphicReplacement()
	{
	}

	/// <summary>
	/// Creates a replacement for one graphic.
	/// </summary>
	public PdfVectorGraphicReplacement(int graphicIndex, byte[] imageBytes)
	{
		// The image bytes are stored as given; later changes to the array by the caller are seen
		// at replace time.
		this.GraphicIndex = graphicIndex;
		this.ImageBytes = imageBytes;
	}

	/// <summary>
	/// Zero-based index of the graphic to replace.
	/// </summary>
	public int GraphicIndex { get; set; }

	/// <summary>
	/// Replacement image bytes.
	/// </summary>
	public byte[] ImageBytes { get; set; }

	/// <summary>
	/// Optional per-graphic scale mode override.
	/// </summary>
	public ImageScaleMode? ScaleMode { get; set; }
}
