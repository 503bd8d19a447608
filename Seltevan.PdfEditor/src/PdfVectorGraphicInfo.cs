namespace Seltevan.PdfEditor;

using System;
using System.Globalization;

/// <summary>
/// One distinct vector graphic found in a PDF — an icon, a logo, a diagram — as drawn out of paths
/// rather than an embedded image.
/// </summary>
/// <remarks>
/// <c>Index</c> refers to the position in the list returned by <see cref="PdfVectorGraphics.Find(string, PdfVectorGraphicsFindOptions?)"/>.
/// </remarks>
public sealed class PdfVectorGraphicInfo
{
	/// <summary>Zero-based index of the graphic within the list returned from <see cref="PdfVectorGraphics.Find(string, PdfVectorGraphicsFindOptions?)"/>.</summary>
	public int Index { get; set; }

	/// <summary>Pages the graphic appears on.</summary>
	public int[] PageNumbers { get; set; } = Array.Empty<int>();

	/// <summary>Bounding box of the first occurrence, in PDF points.</summary>
	public PdfRect Bounds { get; set; } = new PdfRect();

	/// <summary>Bounding box of <b>every</b> place it is drawn; <see cref="Bounds"/> is just the first.</summary>
	public PdfRect[] OccurrenceBounds { get; set; } = Array.Empty<PdfRect>();

	/// <summary>Number of paths in the artwork.</summary>
	public int PathCount { get; set; }

	/// <summary>Distinct colours used to draw it.</summary>
	public PdfColor[] DominantColors { get; set; } = Array.Empty<PdfColor>();

	/// <summary>
	/// PNG bytes rasterized from the vector paths themselves, see also the
	/// <see cref="PdfVectorGraphicsFindOptions.ThumbnailMaxPx"/> option.
	/// </summary>
	public byte[] ThumbnailPng { get; set; } = Array.Empty<byte>();

	/// <summary>The graphic's <b>size</b> as the PDF draws it, in points — the thing a designer means by "the icon is 16×16".</summary>
	public double WidthPt { get; set; }

	/// <summary>Height counterpart of <see cref="WidthPt"/>.</summary>
	public double HeightPt { get; set; }

	/// <summary>What kind of artwork the engine believes the cluster draws.</summary>
	public VectorGraphicKind Kind { get; set; }

	/// <summary>Internal classification signature.</summary>
	public string Signature { get; set; } = string.Empty;

	/// <inheritdoc/>
	public override string ToString()
		=> "#" + this.Index + " " + this.Kind + " " + this.WidthPt.ToString("0.#", CultureInfo.InvariantCulture)
			+ "×" + this.HeightPt.ToString("0.#", CultureInfo.InvariantCulture) + " pt on "
			+ this.PageNumbers.Length + (this.PageNumbers.Length == 1 ? " page" : " pages");
}
