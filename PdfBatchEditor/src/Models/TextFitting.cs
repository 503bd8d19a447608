namespace PdfBatchEditor.Models;

/// <summary>
/// How a replacement text is fitted into the space of the text it replaces (mapped to the
/// library's TextFittingMode).
/// </summary>
public enum TextFitting
{
    None,
    Adaptive,
    PreserveWidth,
    FitToPage
}
