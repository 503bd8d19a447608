/*
 * Holds the user's barcode and QR stamping choices and turns them into the per-file options the
 * PDF library takes, parsing the page range text along the way. The progress, per-file result and
 * batch result classes carry no logic; the stamping service fills them while it walks the batch.
 */
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Models;

// Barcode and QR code stamping: plain settings, progress and result classes with no WPF
// or ObservableObject dependencies.

public class QrCodeSettings
{
    /// <summary>
    /// The default is a placeholder token, not literal text; this class passes it through
    /// unchanged.
    /// </summary>
    public string Content { get; set; } = "{FileNameNoExt}";
    public BarcodeType BarcodeType { get; set; }
    public QrPosition Position { get; set; } = QrPosition.BottomRight;
    public double SizePoints { get; set; } = 72;
    public double MarginInches { get; set; } = 0.5;

    public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.M;

    // "" → every page. "3" / "1-3,5" otherwise.
    public QrPageSelection Pages { get; set; }
    public string PageRange { get; set; } = string.Empty;

    // Blank = no caption line.
    public string Caption { get; set; } = string.Empty;

    /// <summary>
    /// Called once per file with that file's name. A blank or whitespace-only caption is sent as
    /// null, and the page range text is parsed fresh on each call.
    /// </summary>
    public QrStampOptions ToOptions(string fileName) => new()
    {
        Content = Content,
        BarcodeType = BarcodeType,
        Position = Position,
        SizePoints = SizePoints,
        MarginInches = MarginInches,
        ErrorCorrection = ErrorCorrection,
        Pages = Pages,
        PageRange = ParsePageRange(PageRange),
        Caption = string.IsNullOrWhiteSpace(Caption) ? null : Caption,
        FileName = fileName,
    };

    // Tolerant parse: reversed ranges are swapped, pages below 1 and text are ignored.
    // Null when nothing usable remains.
    public static int[] ParsePageRange(string range)
    {
        // Empty or whitespace input returns null before any splitting, the same result as input
        // with no usable numbers.
        if (string.IsNullOrWhiteSpace(range))
            return null;

        // A SortedSet removes duplicates and keeps pages ascending, so "5,2,2" yields [2,5].
        var pages = new SortedSet<int>();
        foreach (string part in range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The limit of 2 keeps any further dashes in the second bound, so "-3" splits into ""
            // and "3", fails as a range, and then fails the single-page test because it is
            // negative.
            string[] bounds = part.Split('-', 2);
            if (bounds.Length == 2 && int.TryParse(bounds[0], out int a) && int.TryParse(bounds[1], out int b))
            {
                if (a > b) (a, b) = (b, a);
                // Example "5-3,x,0,2": "5-3" is swapped to 3..5, "x" and "0" are dropped, and "2"
                // is added, giving [2,3,4,5]. "0-2" starts at 1, and a range ending below 1 adds
                // nothing.
                for (int i = Math.Max(1, a); i <= b; i++) pages.Add(i);
            }
            else if (int.TryParse(part, out int single) && single > 0)
            {
                pages.Add(single);
            }
        }
        // Returns null rather than an empty array when nothing survives.
        return pages.Count == 0 ? null : pages.ToArray();
    }
}

public class QrCodeProgress
{
    /// <summary>
    /// Zero-based while a file is being processed; the final report sets it to TotalFiles.
    /// </summary>
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class QrCodeFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public int CodesDrawn { get; set; }

    // First drawn content, for the log.
    public string FirstContent { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
    /// <summary>
    /// The library's warnings for this file, joined with single spaces.
    /// </summary>
    public string Warnings { get; set; } = string.Empty;
}

public class QrCodeResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    /// <summary>
    /// Sum of codes drawn over the files whose stamp call succeeded.
    /// </summary>
    public int TotalCodes { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>
    /// Failed files are included too, in input order.
    /// </summary>
    public List<QrCodeFileResult> FileResults { get; } = new();
}
