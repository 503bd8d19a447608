namespace Seltevan.PdfEditor
{
    /// <summary>
    /// Settings for one Bates run. The number on a page comes from StartNumber and the page's place
    /// in the sequence, zero-padded to Digits, between Prefix and Suffix. For example, StartNumber
    /// 1, Digits 6 and Prefix "EX-" give "EX-000001".
    /// </summary>
    public class BatesStampOptions
    {
        /// <summary>Text color of the bates number.</summary>
        public PdfColor? TextColor { get; set; }

        /// <summary>
        /// Background fill painted behind each label. Null (the default) paints no background.
        /// </summary>
        public PdfColor? BackgroundColor { get; set; }

        /// <summary>
        /// Optional confidentiality label (e.g. "CONFIDENTIAL", "PRIVILEGED") stamped
        /// alongside the bates number. Null/empty disables it.
        /// </summary>
        public string? ConfidentialityLabel { get; set; }

        /// <summary>
        /// Position of the confidentiality label. When null it follows <see cref="Position"/>.
        /// </summary>
        public BatesPosition? ConfidentialityPosition { get; set; }

        /// <summary>Font size of the confidentiality label. When null it follows <see cref="FontSize"/>.</summary>
        public float? ConfidentialityFontSize { get; set; }

        /// <summary>
        /// Optional 0-based page indices to stamp. When null, every page of the
        /// document is stamped.
        /// </summary>
        public int[]? PageRange { get; set; }

        /// <summary>When true, the first page is not stamped.</summary>
        public bool SkipFirstPage { get; set; }

        /// <summary>Prefix prepended to every stamped number, e.g. "EX-".</summary>
        public string Prefix { get; set; } = "";

        /// <summary>Suffix appended to every stamped number, e.g. "-A".</summary>
        public string Suffix { get; set; } = "";

        /// <summary>First number in the sequence (before zero-padding).</summary>
        public int StartNumber { get; set; } = 1;

        /// <summary>Minimum number of digits; the number is left-padded with zeros to this width.</summary>
        public int Digits { get; set; } = 6;

        /// <summary>Corner of the page the stamp is placed in.</summary>
        public BatesPosition Position { get; set; } = BatesPosition.BottomRight;

        /// <summary>Font size in points.</summary>
        public float FontSize { get; set; } = 10f;

        /// <summary>
        /// Distance, in inches, between the page edge and the stamp.
        /// </summary>
        public float MarginInches { get; set; } = 0.5f;

        /// <summary>
        /// When true (default), pages that are not stamped still advance the number sequence.
        /// When false, numbers run contiguously across the stamped pages only.
        /// </summary>
        public bool CounterAdvancesOnSkippedPages { get; set; } = true;

        /// <summary>
        /// When true (default) an XMP metadata packet describing the Bates
        /// sequence is written to the document.
        /// </summary>
        public bool WriteXmpMetadata { get; set; } = true;

        /// <summary>
        /// When false (default), signed documents are not stamped. Adding a bates
        /// stamp changes the file's bytes, so any existing signature would turn
        /// invalid; set this to true to stamp anyway and re-sign afterwards.
        /// </summary>
        public bool AllowSignedInput { get; set; } = false;

        /// <summary>
        /// Optional pairing: a QR code placed on the same pages in the Bates
        /// number's corner, supplied as ordinary <see cref="QrStampOptions"/>.
        /// Null (the default) stamps Bates numbers only. Warnings from the QR
        /// pass are added to the result's <c>Warnings</c>.
        /// </summary>
        public QrStampOptions? QrCode { get; set; }
    }

    /// <summary>
    /// What a Bates run stamped. When PagesStamped is zero, the source document was returned
    /// unchanged.
    /// </summary>
    public class BatesStampResult
    {
        /// <summary>First number stamped, before padding/prefix/suffix.</summary>
        public int FirstNumber { get; set; }

        /// <summary>Last number stamped, before padding/prefix/suffix.</summary>
        public int LastNumber { get; set; }

        /// <summary>Number of pages that received a stamp.</summary>
        public int PagesStamped { get; set; }

        /// <summary>Actual digit count used.</summary>
        public int DigitsUsed { get; set; }

        /// <summary>
        /// Non-fatal issues encountered while stamping.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
