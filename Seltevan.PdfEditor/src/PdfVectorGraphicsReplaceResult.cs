namespace Seltevan.PdfEditor;

using System.Collections.Generic;

/// <summary>Report returned by vector graphics replacement.</summary>
public sealed class PdfVectorGraphicsReplaceResult
{
	/// <summary>Distinct graphics swapped.</summary>
	public int GraphicsReplaced { get; set; }

	/// <summary>Individual occurrences replaced.</summary>
	public int OccurrencesReplaced { get; set; }

	/// <summary>Drawings erased.</summary>
	public int ItemsErased { get; set; }

	/// <summary>Graphics detected (<see cref="PdfVectorGraphics.Find(string, PdfVectorGraphicsFindOptions?)"/>).</summary>
	public int GraphicsFound { get; set; }

	/// <summary>Clusters left alone, with the reason for each.</summary>
	public List<string> Warnings { get; set; } = new List<string>();
}
