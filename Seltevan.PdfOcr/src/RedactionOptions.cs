namespace Seltevan.PdfOcr;

/// <summary>What to burn out of scanned page images, and how.</summary>
public sealed class RedactionOptions
{
    /// <summary>Terms to find; blank terms are ignored.</summary>
    public string[] Terms { get; set; } = Array.Empty<string>();

    /// <summary>Match case exactly.</summary>
    public bool CaseSensitive { get; set; }

    /// <summary>Only match where letters or digits don't continue the term on either side.</summary>
    public bool WholeWordOnly { get; set; }

    /// <summary>Colour of the boxes.</summary>
    public RedactionFill Fill { get; set; }

    /// <summary>Text drawn in each box, or null for a plain fill.</summary>
    public string? VisibleReplacement { get; set; }
}
