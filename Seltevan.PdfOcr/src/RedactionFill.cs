namespace Seltevan.PdfOcr;

/// <summary>Solid fill used when destroying content beneath a redaction box.</summary>
public enum RedactionFill
{
    /// <summary>White box, for redacting on a light background.</summary>
    White = 0,

    /// <summary>Black box, the traditional censor bar.</summary>
    Black = 1
}
