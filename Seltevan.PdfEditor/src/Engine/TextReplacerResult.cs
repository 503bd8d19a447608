namespace Seltevan.PdfEditor.Engine;

internal class TextReplacerResult
{
    public int TotalReplacements { get; set; }
    public int PagesModified { get; set; }
    public int PagesSearched { get; set; }
    /// <summary>
    /// Modifications, Details and Warnings are get-only lists that start empty, so callers append
    /// to them and never replace them.
    /// </summary>
    public List<StreamModification> Modifications { get; } = [];
    public List<PdfReplacementDetail> Details { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>Fonts synthesized by fallback insertion (no original font had the glyph)
    /// — the save pass must write these as indirect objects. Deduplicated by FontName.</summary>
    public List<FontInfo> AugmentedFonts { get; } = [];

    /// <summary>Pages whose <c>/Resources/Font</c> the save pass must write back as an
    /// INDIRECT dict. Datasheet-class PDFs keep a page's font table as a direct dict
    /// inside the 1-in-60 active object stream, and mutating it without persisting makes
    /// the new F{n} keys vanish on the next render. Recorded here instead of eagerly
    /// externalizing at edit time, so an edit that changes nothing leaves the PDF
    /// byte-untouched.</summary>
    public HashSet<int> FallbackFontPages { get; } = [];

    /// <summary>Original xref located the page dict at exactly this offset. Only withdraw a
    /// redundant xref entry when the current file still proves that same location.</summary>
    public Dictionary<int, (PdfRef PageRef, PdfDict PageDict)> FallbackPageDicts { get; } = [];

    /// <summary>Fallback variants the doc had NO content of their own for —
    /// HasIndirectFallback must not trust these: the save pass runs PruneFontResources
    /// before WriteFallbackFonts, so an existing-but-empty registry-ref variant whose
    /// key is still listed in the head-FK gets pruned out of the rewritten table and
    /// (since the save path never persists the registry's own table) vanishes. Only
    /// variants a page already used on its own are safe to leave unwritten on a no-op.
    /// </summary>
    public HashSet<string> FallbackFontVariants { get; } = [];

    /// <summary>Per-Identity-H fallback font, the GIDs it owns, and each GID's original CJK
    /// char; the save pass backfills a ToUnicode CMap from this so Find still sees the
    /// inserted glyphs. Enriched across pages so shared fallback fonts keep earlier mappings.</summary>
    public Dictionary<string, Dictionary<int, char>> FallbackCidUsage { get; } = [];

    /// <summary>Per-CJK-script fallback-font identity: GIDs (CID = variant-local index + 1)
    /// and their original char. Feeds the shared CID-keyed /FontFile2 (min-GID→max-GID
    /// span) and per-page Font(slash)W arrays; the ToUnicode CMap reads this same
    /// structure as a char-keyed view (CidToChar).</summary>
    public Dictionary<string, CjkVariantUsage> CjkUsage { get; } = [];

    /// <summary>CJK scripts the fallback pool could NOT serve (hb-subset unloadable / zero
    /// GIDs). The caller rejects the insert instead of shipping .notdef boxes.</summary>
    public HashSet<CjkScript> MissingCjkScripts { get; } = [];

    /// <summary>Pages that carry only the invisible search text layer because the original
    /// page had no extractable text. Keep these edits out of optional third-party PDF
    /// sanitizers, whose matchers can be too aggressive for search-only text streams.</summary>
    public HashSet<int> InvisibleTextLayerPages { get; } = [];
}

/// <summary>One variant's glyph usage: the GIDs in CID order (CID = index + 1,
/// Identity-H) paired with the original char each CID stands for.</summary>
internal sealed class CjkVariantUsage(CjkFont font)
{
    public CjkFont Font { get; } = font;

    /// <summary>GIDs in allocation order; CID = index + 1 (Identity-H 1:1).</summary>
    public List<int> OrderedGids { get; } = [];

    /// <summary>CID → original char (same source data as the ToUnicode CMap backfill).</summary>
    public Dictionary<int, char> CidToChar { get; } = [];

    /// <summary>Char → CID dedupe index. Kept in lockstep with OrderedGids/CidToChar via
    /// CidFor — two chars sharing a glyph still get distinct CIDs.</summary>
    private readonly Dictionary<char, int> _charToCid = [];

    /// <summary>CID for <paramref name="c"/>, allocating a fresh ascending slot for <paramref name="gid"/>
    /// when the char hasn't been seen yet.</summary>
    public int CidFor(char c, int gid)
    {
        // Dedupe is by char, not by GID, so a repeated char keeps its first CID even when a
        // different gid is passed later.
        if (_charToCid.TryGetValue(c, out var existing))
            return existing;
        OrderedGids.Add(gid);
        // The CID is the new count, so the first char gets CID 1, the third gets CID 3, and CID 0
        // is never handed out.
        var cid = OrderedGids.Count;
        _charToCid[c] = cid;
        // Both maps are written together so that CidToChar[CidFor(c, g)] always returns c.
        CidToChar[cid] = c;
        return cid;
    }
}

/// <summary>One glyph's parsed TrueType outline: contours of on/off-curve points in
/// font units (y-up). <see cref="BBox"/> is xMin, yMin, xMax, yMax with +y UP — the
/// caller owns the conversion to PDF's y-down /FontMatrix space.</summary>
internal sealed class GlyphOutline
{
    public int GlyphId;
    public int AdvanceWidth;
    public bool IsComposite;
    public List<QuadContour> Contours = [];
    /// <summary>
    /// The four entries are in the order xMin, yMin, xMax, yMax. All zeros stays the value until an
    /// outline parse fills them in.
    /// </summary>
    public int[] BBox = new int[4];
}

/// <summary>Closed quadratic contour: points carry an On flag; two OFF points in a row
/// imply an on-curve midpoint (TrueType's implicit-on-curve convention).</summary>
internal sealed class QuadContour
{
    /// <summary>
    /// On is false for off-curve control points. Two off points in a row imply an on-curve point at
    /// their midpoint, for example (0,0) and (10,0) imply (5,0).
    /// </summary>
    public List<(double X, double Y, bool On)> Points = [];
}
