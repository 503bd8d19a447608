#pragma warning disable CS1591

namespace Seltevan.PdfEditor;

/// <summary>
/// How replacement text is drawn when replacing text set in an embedded TrueType vector font.
/// </summary>
public enum VectorTextReplacementMode
{
    /// <summary>Draw replacement glyph outlines from the original embedded TrueType font. Most accurate.</summary>
    Outlines,
    /// <summary>Append a subsetted replacement font and rewrite only the target text resource.</summary>
    EmbeddedFont
}

/// <summary>
/// Horizontal alignment for replacement vector text.
/// </summary>
public enum VectorTextAlign
{
    Auto,
    Left,
    Center,
    Right
}

/// <summary>
/// How replacement vector text handles a length different from the original run.
/// </summary>
public enum VectorTextFit
{
    /// <summary>Use glyph artwork outside the replacement text run and shift following text right as needed.</summary>
    ShiftFollowingText,
    /// <summary>Shrink the text-run scale only if needed, bounded by MinHorizontalScale.</summary>
    ShrinkToFit,
    /// <summary>Draw at the original scale. The caller is responsible for length fit.</summary>
    None,
    /// <summary>Preserve the original target-string START X and default ca=1. Matches
    /// the original rendered shape while allowing modest text-run scale adjustment when needed.</summary>
    PreserveWidth
}

/// <summary>
/// Line-breaking mode for replacement vector text.
/// </summary>
public enum VectorTextWrap
{
    Auto,
    Explicit,
    Off
}

/// <summary>
/// Category assigned to a vector graphic.
/// </summary>
public enum VectorGraphicKind
{
    Unknown,
    Logo,
    Drawing,
    TextLike,
    Rule
}

/// <summary>
/// Per-page, per-font note about a limitation met with a font resource.
/// </summary>
public readonly record struct VectorTextFontCaveat(int PageNumber, string ResourceName, string Caveat);
