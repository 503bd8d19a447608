using Seltevan.PdfEditor.Engine;
using System.Globalization;

namespace Seltevan.PdfEditor;

/// <summary>
/// One location where <see cref="PdfVectorText.Find(string, string, Seltevan.PdfEditor.IOcrTextRecognizer, PdfVectorTextOptions?)"/>
/// matched the requested text in a path-rendered page. All geometry is in PDF default user space
/// (bottom-left origin, points).
/// </summary>
public sealed class PdfVectorTextHit
{
    /// <summary>1-based page number.</summary>
    public int PageNumber { get; set; }

    /// <summary>Recognised text of the whole run as OCR read it (the match is a substring of this).</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>The search string this hit matched (one of the requested terms).</summary>
    public string MatchedFind { get; set; } = string.Empty;

    /// <summary>Tight bounds of the run's vector glyphs, in PDF default user space.</summary>
    public PdfRect Bounds { get; set; } = new PdfRect();

    /// <summary>Estimated font size of the run in PDF points.</summary>
    public double EstimatedFontSize { get; set; }

    /// <summary>Whether the run looks bold. Geometric, so indicative.</summary>
    public bool LikelyBold { get; set; }

    /// <summary>0..1 certainty of the match.</summary>
    public double Confidence { get; set; }

    /// <summary>Colour of the run's glyphs.</summary>
    public PdfColor Color { get; set; } = PdfColor.Black;

    /// <summary>Identifier of the vector glyph cluster used as this run's placement anchor.</summary>
    public int ClusterId { get; set; }

    /// <summary>Index of the text line this run belongs to.</summary>
    public int LineIndex { get; set; }

    /// <summary>
    /// Internal matching state carried from the finder to the replacer; it is not part of the
    /// public hit shape.
    /// </summary>
    internal double BaselineY { get; set; }
    internal List<ContentItem> Items { get; set; } = new();
    internal PathCluster? Cluster { get; set; }
    /// <summary>
    /// Text before and after the match within the run, used together with Text, which holds the
    /// whole recognised run and not just the matched term.
    /// </summary>
    internal string MatchPrefix { get; set; } = string.Empty;
    internal string MatchSuffix { get; set; } = string.Empty;

    /// <inheritdoc/>
    public override string ToString()
    {
        // Invariant culture keeps the decimal separator a dot, so 12.34 renders as "12.3" on every
        // locale.
        var inv = CultureInfo.InvariantCulture;
        // Format "0.#" keeps at most one decimal and drops a trailing zero, so 10.0 prints "10"
        // and 10.26 prints "10.3".
        return $"p{PageNumber} \"{Text}\" [{Bounds.X.ToString("0.#", inv)},{Bounds.Y.ToString("0.#", inv)} "
             + $"{Bounds.Width.ToString("0.#", inv)}x{Bounds.Height.ToString("0.#", inv)}] "
             + $"{EstimatedFontSize.ToString("0.#", inv)}pt{(LikelyBold ? " bold" : string.Empty)}";
    }
}
