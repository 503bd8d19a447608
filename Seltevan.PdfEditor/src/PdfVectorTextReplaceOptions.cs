using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor;

/// <summary>
/// Options for <see cref="PdfVectorText.Replace(string, string, string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>:
/// how the replacement text is typeset in place of the old vector glyphs.
/// </summary>
public sealed class PdfVectorTextReplaceOptions : PdfVectorTextOptions
{
    /// <summary>How the old glyphs are treated.</summary>
    public VectorTextReplacementMode Mode { get; set; }

    /// <summary>
    /// Font family name to typeset the replacement with, e.g. "Times New Roman", "Arial", "Helvetica".
    /// Null applies the <see cref="MatchFont"/> rules.
    /// </summary>
    public string? FontFamily { get; set; }

    /// <summary>
    /// Match the run's typography to a real font family and typeset the replacement with it. On by default.
    /// Ignored when <see cref="FontFamily"/> is set.
    /// </summary>
    public bool MatchFont { get; set; } = true;

    /// <summary>Options for matching the run's typography to a font family.</summary>
    public PdfFontMatchOptions? FontMatchOptions { get; set; }

    /// <summary>Force bold on or off; null keeps the run's own.</summary>
    public bool? Bold { get; set; }

    /// <summary>Fill colour of the replacement; null keeps each run's own.</summary>
    public PdfColor? Color { get; set; }

    /// <summary>How the new ink is kept inside its slot — see <see cref="VectorTextFit"/>.</summary>
    public VectorTextFit Fit { get; set; }

    /// <summary>
    /// Maximum horizontal shift, in text-space units, applied to the replacement. 0 (default) disables it.
    /// </summary>
    public double MaxShift { get; set; }

    /// <summary>Backward-compatible name for <see cref="Fit"/> = <see cref="VectorTextFit.ShrinkToFit"/>.</summary>
    [Obsolete("Use Fit: VectorTextFit.ShrinkToFit for the old behaviour, VectorTextFit.None for no fitting.")]
    public bool ShrinkToFit
    {
        // Reads true only for the ShrinkToFit mode, so any other Fit value reports false.
        get => Fit == VectorTextFit.ShrinkToFit;
        // Setting false only clears Fit when it is currently ShrinkToFit, so a different fit mode
        // chosen earlier is left alone; setting true always overrides it.
        set { if (value) Fit = VectorTextFit.ShrinkToFit; else if (Fit == VectorTextFit.ShrinkToFit) Fit = VectorTextFit.None; }
    }

    /// <summary>Horizontal alignment of the new ink within its slot — see <see cref="VectorTextAlign"/>.</summary>
    public VectorTextAlign Align { get; set; }

    /// <summary>Wrap the replacement within its slot — see <see cref="VectorTextWrap"/>.</summary>
    public VectorTextWrap Wrap { get; set; }

    /// <summary>With <see cref="Wrap"/> other than <see cref="VectorTextWrap.Off"/>: lines beyond this are dropped; 0 (default) = unlimited.</summary>
    public int MaxLines { get; set; }

    /// <summary>With <see cref="Wrap"/>: wrapped-line pitch as a multiple of the run's own size; 0 (default) = the family's own spacing.</summary>
    public double LineSpacing { get; set; }

    /// <summary>Minimum horizontal scale when <see cref="Fit"/> is <see cref="VectorTextFit.ShrinkToFit"/>, 0..1.</summary>
    public double MinHorizontalScale { get; set; } = 0.8;

    /// <summary>
    /// Move the rest of the line left to close the gap when the replacement is shorter. On by default.
    /// </summary>
    public bool PullTailLeftWhenShorter { get; set; } = true;
}
