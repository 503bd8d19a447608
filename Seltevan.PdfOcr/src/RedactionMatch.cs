namespace Seltevan.PdfOcr;

/// <summary>One occurrence of a term found in OCR output, with the box that covers it.</summary>
internal sealed class RedactionMatch
{
    /// <summary>The term as configured.</summary>
    public string Term { get; set; } = string.Empty;

    /// <summary>Mean confidence of the words the occurrence spans.</summary>
    public double Confidence { get; set; }

    /// <summary>The padded box over the spanned words.</summary>
    public RedactionBox Box { get; set; } = new();
}
