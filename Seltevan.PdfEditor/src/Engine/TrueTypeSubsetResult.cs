using System.Collections.Generic;

namespace Seltevan.PdfEditor.Engine;

/// <summary>
/// Output of <see cref="TrueTypeSubsetBuilder.TryBuild"/>: the rebuilt, smaller
/// font plus the old-gid -> new-gid mapping.
/// </summary>
internal class TrueTypeSubsetResult
{
    public byte[] FontData { get; }
    /// <summary>
    /// Maps each source gid kept in the subset to its new gid. .notdef always maps 0→0.
    /// </summary>
    public Dictionary<int, int> OldToNewGid { get; }
    /// <summary>The source font's units per em (1000 when the source gives none).</summary>
    public int UnitsPerEm { get; }

    public TrueTypeSubsetResult(byte[] fontData, Dictionary<int, int> oldToNewGid, int unitsPerEm)
    {
        FontData = fontData;
        OldToNewGid = oldToNewGid;
        // A zero unitsPerEm from head falls back to 1000.
        UnitsPerEm = unitsPerEm > 0 ? unitsPerEm : 1000;
    }
}
