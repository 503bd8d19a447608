/*
 * Holds the settings of one find/replace row as observable properties, so a bound view updates
 * whenever any of them changes. Setting FindText runs the generated change hook, which recomputes
 * HasTrailingSpace. TrimFindText strips trailing whitespace and, through the same hook, clears
 * that flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Models;

/// <summary>
/// A single find/replace pair for the form editor's text replacement.
/// Supports plain text or regex mode with capture group references ($1, $2, etc.).
/// </summary>
public partial class FindReplacePair : ObservableObject
{
    /// <summary>Stable identifier used to match rows to insertion points after bulk reordering.</summary>
    public int Id { get; set; }

    [ObservableProperty]
    public partial string FindText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string ReplaceText { get; set; } = string.Empty;

    /// <summary>
    /// Derived from FindText rather than set directly: true only when the text ends in a space
    /// character, e.g. "Total " gives true and "Total\t" gives false.
    /// </summary>
    [ObservableProperty]
    public partial bool HasTrailingSpace { get; set; }

    [ObservableProperty]
    public partial bool IsRegex { get; set; }

    [ObservableProperty]
    public partial bool IsReplaceRegex { get; set; }

    [ObservableProperty]
    public partial bool IsCaseSensitive { get; set; }

    [ObservableProperty]
    public partial bool IsWholeWord { get; set; }

    [ObservableProperty]
    public partial TextFitting TextFitting { get; set; } = TextFitting.None;

    [ObservableProperty]
    public partial string PageRange { get; set; } = string.Empty;

    // UI-only — not persisted
    [ObservableProperty]
    public partial bool IsExpanded { get; set; }

    [ObservableProperty]
    public partial string HighlightColor { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string FontColor { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsBold { get; set; }

    [ObservableProperty]
    public partial bool IsUnderline { get; set; }

    [ObservableProperty]
    public partial bool IsStrikethrough { get; set; }

    /// <summary>
    /// IncrementalSave and UpdateLinks start true, while every other bool here starts false.
    /// </summary>
    [ObservableProperty]
    public partial bool IncrementalSave { get; set; } = true;

    [ObservableProperty]
    public partial bool SkipIfNoMatch { get; set; }

    [ObservableProperty]
    public partial bool UpdateLinks { get; set; } = true;

    public void TrimFindText() => FindText = FindText.TrimEnd();

    partial void OnFindTextChanged(string value)
    {
        // The null/empty check comes first, so an empty or null value yields false without
        // reaching EndsWith.
        HasTrailingSpace = !string.IsNullOrEmpty(value) && value.EndsWith(' ');
    }
}
