namespace Seltevan.PdfOcr;

/// <summary>Outcome of a scanned-page redaction.</summary>
public sealed class ScannedRedactionResult
{
    /// <summary>Occurrences burned out of page images.</summary>
    public int OccurrencesRedacted { get; set; }

    /// <summary>Pages left as they were because they are not one full-page scan.</summary>
    public int PagesSkipped { get; set; }
}
