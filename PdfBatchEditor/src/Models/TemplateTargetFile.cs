using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// A destination PDF in the Apply Template dialog, with a per-row checkbox so only
/// some files get the source file's field values.
/// </summary>
public partial class TemplateTargetFile : ObservableObject
{
    /// <summary>
    /// Must be assigned when the row is created; the initializer only suppresses the nullable
    /// warning.
    /// </summary>
    public PdfFileItem File { get; set; } = null!;

    /// <summary>Total named fields in this target, for display.</summary>
    public int FieldCount { get; set; }

    /// <summary>How many of the source's fields also exist here (by name), for an informative row display.</summary>
    public int SharedFieldCount { get; set; }

    /// <summary>
    /// Rows start selected, so every target receives the source values unless unchecked.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; } = true;
}
