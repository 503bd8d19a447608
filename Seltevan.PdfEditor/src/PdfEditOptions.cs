#pragma warning disable CS1591

namespace Seltevan.PdfEditor;

/// <summary>
/// Common optional arguments passed by editor text and graphics operations.
/// </summary>
/// <param name="DelegateId">Optional delegate id used by <see cref="PdfApiLogger"/>.</param>
public readonly record struct PdfEditOptions(
    string? DelegateId = null
)
{
    /// <summary> Default edit options with no delegate associated. </summary>
    public static PdfEditOptions Default => new();
}
