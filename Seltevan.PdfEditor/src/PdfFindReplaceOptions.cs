using System;
using Seltevan.PdfEditor.Engine;

namespace Seltevan.PdfEditor
{
    /// <summary>Options controlling Find &amp; Replace behavior.</summary>
    public class PdfFindReplaceOptions
    {
        /// <summary>
        /// When <see langword="true"/> (default), the search is case sensitive.
        /// Set to <see langword="false"/> to match regardless of case.
        /// </summary>
        public bool CaseSensitive { get; set; } = true;

        /// <summary>Match whole words only (checks for word boundaries like spaces/punctuation)</summary>
        public bool WholeWordOnly { get; set; }

        /// <summary>Use regular expression for search pattern</summary>
        public bool UseRegex { get; set; }

        /// <summary>Page range to search (null = all pages)</summary>
        public int[]? PageRange { get; set; }

        /// <summary>
        /// How size-limited replacement text is adjusted (see <see cref="TextFittingMode"/>).
        /// Applies only when the replacement is at least as long as the original text.
        /// Shortening replacements always render at the original font size.
        /// </summary>
        public TextFittingMode TextFitting { get; set; }

        /// <summary>Path to a CJK TrueType/OpenType font for replacement text (embedded with subsetting)</summary>
        public string? CjkFontPath { get; set; }

        /// <summary>
        /// Face index inside <see cref="CjkFontPath"/> when it points at a TrueType
        /// collection (.ttc/.otc/.dfont). It is ignored for plain .ttf files.
        /// </summary>
        public int CjkFontIndex { get; set; }

        /// <summary>Text color for replacement (null = keep original color)</summary>
        public PdfColor? ReplacementTextColor { get; set; }

        /// <summary>Background highlight color for replacement text (null = no highlight)</summary>
        public PdfColor? ReplacementHighlightColor { get; set; }

        /// <summary>Apply bold to replacement text (synthesized if no bold font variant available)</summary>
        public bool ReplacementBold { get; set; }

        /// <summary>Draw underline under replacement text</summary>
        public bool ReplacementUnderline { get; set; }

        /// <summary>Draw strikethrough through replacement text</summary>
        public bool ReplacementStrikethrough { get; set; }

        /// <summary>
        /// How replacement text is wrapped when it does not fit its original width
        /// (see <see cref="TextWrapMode"/>).
        /// </summary>
        public TextWrapMode Wrap { get; set; }

        /// <summary>Maximum visual lines per replacement item. 0 = as many as needed.</summary>
        public int MaxLines { get; set; }

        /// <summary>
        /// Line pitch for replacement text, expressed as a multiple of the font size.
        /// </summary>
        public double LineSpacing { get; set; }

        /// <summary>Preserve the original text width by compressing glyph spacing</summary>
        [Obsolete("Use TextFitting = TextFittingMode.PreserveWidth instead")]
        public bool PreserveTextWidth
        {
            // Reports true only while the fitting mode is PreserveWidth, so a caller who set the
            // mode directly still reads a consistent value.
            get => TextFitting == TextFittingMode.PreserveWidth;
            // Setting false deliberately leaves TextFitting untouched; clearing this flag never
            // resets a mode chosen through the newer property.
            set { if (value) TextFitting = TextFittingMode.PreserveWidth; }
        }

        /// <summary>Use incremental update for save (only appends changes)</summary>
        public bool UseIncrementalUpdate { get; set; } = true;

        /// <summary>Preserve PDF form fields (AcroForm) during save</summary>
        public bool PreserveFormFields { get; set; } = true;

        /// <summary>
        /// Also match using Unicode compatibility equivalences: typographic →
        /// ASCII variants (ﬁ ligature → "fi", ＭＳ full-width → "MS"), NBSP → space.
        /// Disable for the strict byte-exact match of earlier versions.
        /// </summary>
        public bool MatchEquivalentCharacters { get; set; } = true;

        /// <summary>
        /// Keep internal cross-references correct: named destinations whose page pointer is
        /// displaced by a text replacement are retargeted. Display text and
        /// user-visible link contents are never modified.
        /// </summary>
        public bool UpdateLinkTargets { get; set; } = true;

        /// <summary>
        /// Embed fallback fonts for CJK/symbol glyphs that are absent from
        /// every document font. Unavailable fallback fonts are reported as warnings
        /// while the rest of the replacement still succeeds.
        /// </summary>
        public bool EmbedFallbackFonts { get; set; } = true;

        /// <summary>
        /// Lowest percentage of its original advance a glyph may be scaled horizontally when
        /// its replacement does not fit. 70 = never shrink below 70%. Set 100 to forbid
        /// horizontal scaling entirely. 0 = no floor (allow full squash).
        /// </summary>
        public int MinHorizontalScale { get; set; } = 70;

        /// <summary>
        /// Limit on how much of its original font size the size-limited reflow may
        /// remove to fit a replacement whose natural width exceeds its measure.
        /// </summary>
        public double MaxFontSizeReduction { get; set; } = 1.5;
    }
}
