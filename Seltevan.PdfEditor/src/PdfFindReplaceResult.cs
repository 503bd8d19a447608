using System.Collections.Generic;

namespace Seltevan.PdfEditor
{
    /// <summary>Result of a Find &amp; Replace operation.</summary>
    public class PdfFindReplaceResult
    {
        /// <summary>Total number of text replacements made</summary>
        public int TotalReplacements { get; set; }

        /// <summary>Number of pages that had replacements</summary>
        public int PagesModified { get; set; }

        /// <summary>Total pages searched</summary>
        public int PagesSearched { get; set; }

        /// <summary>
        /// Named destinations retargeted because their page pointer was displaced onto a page
        /// receiving a replacement, keeping in-document links on the right page.
        /// </summary>
        public int LinkTargetsUpdated { get; set; }

        /// <summary>Details of each replacement</summary>
        public List<PdfReplacementDetail> Details { get; set; } = new();

        /// <summary>Warnings (e.g., text overflow, missing fonts, incremental-save limitations)</summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Pages (0-based) where the source PDF carried an invisible OCR/hidden-searchable text layer
        /// (glyph render mode 3) — text that is selectable in viewers but was NOT matched or replaced
        /// by this operation. Surfaced so a caller doesn't mistake "0 replacements" for a clean miss.
        /// </summary>
        public List<int> InvisibleTextLayerPages { get; set; } = new();
    }

    /// <summary>Details of a single text replacement.</summary>
    public class PdfReplacementDetail
    {
        /// <summary>Page number (0-based)</summary>
        public int PageNumber { get; set; }

        /// <summary>Original text that was found</summary>
        public string OriginalText { get; set; } = string.Empty;

        /// <summary>Text used to replace it</summary>
        public string ReplacementText { get; set; } = string.Empty;

        /// <summary>How far the replacement overflowed the original text, in points</summary>
        public double OverflowPt { get; set; }

        /// <summary>Visual lines the replacement was wrapped onto (1 = one line).</summary>
        public int Lines { get; set; } = 1;

        /// <summary>Line pitch actually used, in em (0 = font's natural leading / single line).</summary>
        public double LineSpacingUsed { get; set; }

        /// <summary>Vertical shift applied so the replacement stays inside its redaction (PreserveHeight; 0 = fits in place).</summary>
        public double VerticalShift { get; set; }

        /// <summary>Number of later text items shifted to make room.</summary>
        public int ItemsMoved { get; set; }
    }
}
