namespace Seltevan.PdfEditor;

/// <summary>
/// Outcome of a <see cref="PdfVectorText.Replace(string, string, string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/> call.
/// </summary>
public sealed class PdfVectorTextResult
{
    /// <summary>Number of runs rewritten (0 when nothing matched).</summary>
    public int Replacements { get; set; }

    /// <summary>Detail for each run examined.</summary>
    public List<PdfVectorTextReplacement> Details { get; set; } = new();

    /// <summary>Warnings raised during the replacement.</summary>
    public List<string> Warnings { get; set; } = new();
}
