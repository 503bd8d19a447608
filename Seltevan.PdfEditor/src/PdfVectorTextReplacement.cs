using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor;

/// <summary>One run rewritten by <see cref="PdfVectorText.Replace(string, string, string, string, IOcrTextRecognizer, PdfVectorTextReplaceOptions?)"/>.</summary>
public sealed class PdfVectorTextReplacement
{
    /// <summary>1-based page number.</summary>
    public int PageNumber { get; set; }

    /// <summary>The search string that matched this run.</summary>
    public string Find { get; set; } = string.Empty;

    /// <summary>The replacement typeset in place (empty for removal).</summary>
    public string Replace { get; set; } = string.Empty;

    /// <summary>Where the old glyphs were, in PDF default-user-space points.</summary>
    public PdfRect Bounds { get; set; } = new PdfRect();

    /// <summary>Replaced, or removed.</summary>
    public VectorTextReplacementMode Mode { get; set; }

    /// <summary>Horizontal shift applied, in text-space units.</summary>
    public double Shift { get; set; }

    /// <summary>True when the text was fitted into its slot.</summary>
    public bool Fitted { get; set; }

    /// <summary>Vertical correction applied, in text-space units.</summary>
    public double VerticalShift { get; set; }

    /// <summary>Number of content items moved with the run.</summary>
    public int ItemsMoved { get; set; }

    /// <summary>Line spacing used for wrapped lines.</summary>
    public double LineSpacingUsed { get; set; }

    /// <summary>Font family the replacement text was typeset with (e.g. "Times New Roman").</summary>
    public string? FontFamily { get; set; }

    /// <summary>Font style of the family used.</summary>
    public string? FontStyle { get; set; }

    /// <summary>Score behind the family choice.</summary>
    public double FontScore { get; set; }

    /// <summary>Lines the replacement wrapped into.</summary>
    public int Lines { get; set; } = 1;
}
