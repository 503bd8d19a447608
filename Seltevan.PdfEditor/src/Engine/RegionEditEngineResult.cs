namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Result bundle for region-based content editing.  Collects the stream and
/// object modifications the engine produces, together with any warnings and
/// per-kind erase counts.
/// </summary>
internal sealed class RegionEditEngineResult
{
    public List<StreamModification> StreamModifications { get; } = [];
    public List<ObjectModification> ObjectModifications { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// ItemsErased is a plain field separate from the per-kind counters and is not computed from
    /// them here.
    /// </summary>
    public int ItemsErased;
    public int PathsErased;
    public int TextItemsErased;
    public int ImagesErased;
    public bool ImagePlaced;
    public bool TextPlaced;
}

/// <summary>
/// Counts of each outer-command kind that was dropped (path, text, or image).
/// </summary>
internal struct RegionDeleteStats
{
    public int Paths;
    public int TextRuns;
    public int Images;
    /// <summary>
    /// Derived on each read from the three counters, so Add needs no separate total field; for
    /// example 2 paths, 1 text run and 3 images give 6.
    /// </summary>
    public int Total => Paths + TextRuns + Images;

    /// <summary>
    /// RegionDeleteStats is a struct, so Add only changes a stats value held in a variable or
    /// field, never a returned copy.
    /// </summary>
    public void Add(RegionDeleteStats other)
    {
        Paths += other.Paths;
        TextRuns += other.TextRuns;
        Images += other.Images;
    }
}
