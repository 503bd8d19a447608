/*
 * Tests redaction of scanned pages and OCR lookup of text drawn only as outlines, with the library
 * reaching recognition through the IOcrProvider interface. ScanPdf writes a two-page file whose
 * first page is the scan image and whose second holds the term as ordinary text. OutlinedPdf
 * assembles a one-page PDF by hand around glyph-outline operators. Temp hands out unique paths
 * that Dispose deletes. Small private providers return fixed words or fixed confidences.
 * FillingRedactor records the boxes the library asks for and blacks them out, so a second OCR pass
 * can show the term is really gone from the pixels.
 */
using System.Text;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfOcr;
using Seltevan.PdfOcr.Tesseract;

namespace Seltevan.PdfEditor.Tests;

/// <summary>
/// Scanned-page redaction and outlined-text OCR, read by Debian's tesseract through the stand-in
/// provider. Data/scan-line.png is "Invoice for ACME Corp", 440x80 grey; tesseract puts ACME at
/// x 188-272, y 30-52.
/// </summary>
public class OcrTests : IDisposable
{
    /// <summary>
    /// Every path from Temp is listed here so Dispose can remove it; xUnit builds a new instance
    /// per test, so the list only ever holds one test's files.
    /// </summary>
    private readonly List<string> _temps = new();

    /// <summary>
    /// Runs before every test method, because xUnit constructs the class afresh for each one.
    /// </summary>
    public OcrTests() => Licensing.SeltevanLicense.Initialize();

    /// <summary>
    /// File.Delete does not throw for a missing file, so a path that was handed out but never
    /// written is passed over without error.
    /// </summary>
    public void Dispose() => _temps.ForEach(File.Delete);

    [Fact]
    public async Task RedactScanned_BurnsTheTermOutOfTheScanAndSkipsTheTextPage()
    {
        // The test's own redactor is used so the boxes the library computes can be checked
        // directly, in scan pixels.
        var redactor = new FillingRedactor();
        var output = Temp();

        var result = await PdfRedaction.RedactScannedAsync(ScanPdf(), output,
            new RedactionOptions { Terms = ["ACME"] }, null, new TesseractOcrProvider(), redactor);

        // Page 2 carries the term as real text, yet it counts as skipped and adds no occurrence:
        // only the scanned page is searched.
        Assert.Equal(1, result.OccurrencesRedacted);
        Assert.Equal(1, result.PagesSkipped);
        // The box covers ACME and stops short of "for" (ends x 178) and "Corp" (starts x 286).
        var box = Assert.Single(redactor.Boxes);
        Assert.InRange(box.X, 179, 188);
        Assert.InRange(box.X + box.Width, 272, 285);
        // Boxes are in pixels of the 440x80 scan, not the 220x40 points of the page. Vertically
        // they may pad out from the word's 30-52 as far as the image edges.
        Assert.InRange(box.Y, 0, 30);
        Assert.InRange(box.Y + box.Height, 52, 80);

        // The redacted page image is pulled back out of the output and recognised again. The
        // neighbouring word must still read while the term must not, which shows the burned image
        // replaced the original.
        var page = FullPageImageExtractor.TryExtract(FullPageImageExtractor.Analyze(output), 1)!;
        var words = (await new TesseractOcrProvider().RecognizeAsync(page.ImageData)).Words.Select(w => w.Text).ToList();
        Assert.Contains("Invoice", words);
        Assert.DoesNotContain("ACME", words);
    }

    /// <summary>
    /// Traced against the recognised word: "ACM" is a prefix, so it matches only with whole-word
    /// off. "acme" fails case-sensitively but matches case-insensitively, even as a whole word.
    /// </summary>
    [Theory]
    [InlineData("ACM", false, false, 1)]
    [InlineData("ACM", false, true, 0)]
    [InlineData("acme", true, false, 0)]
    [InlineData("acme", false, true, 1)]
    public async Task RedactScanned_FollowsWholeWordAndCaseRules(string term, bool caseSensitive, bool wholeWord, int boxes)
    {
        var redactor = new FillingRedactor();
        await PdfRedaction.RedactScannedAsync(ScanPdf(), Temp(),
            new RedactionOptions { Terms = [term], CaseSensitive = caseSensitive, WholeWordOnly = wholeWord },
            null, new TesseractOcrProvider(), redactor);
        Assert.Equal(boxes, redactor.Boxes.Count);
    }

    [Theory]
    [InlineData(29, 28, 30, "for ACME")]    // "for" comes first in centre order
    [InlineData(28, 30, 29, "Invoice for")] // "for" comes last in centre order
    public async Task RedactScanned_TermSpansWordsWhoseTopsDiffer(int invoiceTop, int forTop, int acmeTop, string term)
    {
        // Positions follow tesseract's layout of the scan, e.g. "for" at x 138 with width 40 ends
        // at 178. Only the tops vary between rows, by one or two pixels.
        static OcrWord Word(string text, int x, int y, int width) => new() { Text = text, X = x, Y = y, Width = width, Height = 23, Confidence = 96 };
        var result = await PdfRedaction.RedactScannedAsync(ScanPdf(), Temp(), new RedactionOptions { Terms = [term] }, null,
            new FixedWordsProvider(Word("Invoice", 23, invoiceTop, 103), Word("for", 138, forTop, 40), Word("ACME", 188, acmeTop, 84)),
            new FillingRedactor());
        Assert.Equal(1, result.OccurrencesRedacted);

        // A term that the OCR split into two touching tokens, with no space between them, still matches.
        result = await PdfRedaction.RedactScannedAsync(ScanPdf(), Temp(), new RedactionOptions { Terms = ["ACME"] }, null,
            new FixedWordsProvider(Word("for", 138, forTop, 40), Word("AC", 188, acmeTop, 42), Word("ME", 230, acmeTop, 42)),
            new FillingRedactor());
        // "AC" spans x 188-230 and "ME" starts at 230, so the two tokens share an edge and the
        // joined text still finds the whole term.
        Assert.Equal(1, result.OccurrencesRedacted);
    }

    [Fact]
    public void OutlinedText_IsFoundAndReplacedThroughTheProvider()
    {
        // Wraps the async provider in the recognizer that PdfVectorText takes.
        var ocr = new OcrProviderTextRecognizer(new TesseractOcrProvider());
        var pdf = OutlinedPdf("Invoice ACME paid");
        // The page has no text operators, only outline paths, so a hit can come only through OCR.
        Assert.Single(PdfVectorText.Find(pdf, "ACME", ocr));

        // The replacement is checked by running OCR again on the rewritten page: the new word must
        // be present and the old one absent.
        var replaced = PdfVectorText.Replace(pdf, "ACME", "Zenith", ocr);
        Assert.Single(PdfVectorText.Find(replaced, "Zenith", ocr));
        Assert.Empty(PdfVectorText.Find(replaced, "ACME", ocr));
    }

    [Theory]
    [InlineData(20, 0)] // 0.2 after scaling, under the program's 0.3 floor
    [InlineData(40, 1)]
    public void OutlinedText_ConfidenceIsScaledBeforeTheFloor(double confidence, int hits)
    {
        // Real recognition runs, then every word's confidence is overwritten. On the 0-100 scale,
        // 40 becomes 0.4 and clears the 0.3 floor, so only the scaling decides the outcome.
        var ocr = new OcrProviderTextRecognizer(new FixedConfidenceProvider(confidence));
        var found = PdfVectorText.Find(OutlinedPdf("Invoice ACME paid"), "ACME", ocr,
            new PdfVectorTextOptions { MinConfidence = 0.3 });
        Assert.Equal(hits, found.Count);
    }

    [Fact]
    public void ProviderFailure_IsAnErrorNotAnEmptyResult()
    {
        var ocr = new OcrProviderTextRecognizer(new TesseractOcrProvider());
        // The bytes are plain ASCII text, not an image. The provider's failure must surface as
        // InvalidOperationException rather than as an empty word list.
        Assert.Throws<InvalidOperationException>(() => ocr.Recognize(Encoding.ASCII.GetBytes("no image"), 1, 1, null!));
    }

    private string Temp()
    {
        // The "N" format gives 32 hex digits without hyphens, so parallel tests never share a
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"ocrtest_{Guid.NewGuid():N}.pdf");
        _temps.Add(path);
        return path;
    }

    /// <summary>Page 1 is the scan drawn over the whole page; page 2 has ordinary text.</summary>
    private string ScanPdf()
    {
        var path = Temp();
        var scan = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "scan-line.png"));
        // The 440x80 px scan is drawn over a 220x40 page, at 2 pixels per point.
        PdfBuilder.Create()
            .AddPage(p => p.Size(220, 40).AddImage(scan, 0, 0, 220, 40))
            .AddPage(p => p.Size(220, 40).AddText("ACME on a text page", 10, 15))
            .BuildToFile(path);
        return path;
    }

    /// <summary>A one-page PDF whose text is drawn only as Arimo glyph outlines.</summary>
    private static byte[] OutlinedPdf(string text)
    {
        FallbackFontProvider.TryGet("__FB", out var arimo);
        var font = new FontCandidate { Family = "Arimo", LoadData = () => arimo!.FontFile, LoadProgram = () => arimo!.Program };
        // The operators are decoded as Latin-1 so each byte becomes one char, which keeps
        // ops.Length equal to the byte count written into /Length.
        var ops = Encoding.Latin1.GetString(OutlinedTextWriter.Emit(font, text, 20, 30, 24, null, 0).Ops);
        // Catalog, page tree, page and content stream. The page needs no /Resources because the
        // outlines use no font.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 80] /Contents 4 0 R >>",
            $"<< /Length {ops.Length} >>\nstream\n{ops}\nendstream"
        ];
        // Offsets are taken from the builder's length in chars. This equals the byte position only
        // because Latin-1 writes each char as one byte.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // Recorded before the table is written, so that startxref points at the "xref" keyword.
        int xref = pdf.Length;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, a flag and
        // a two-char line end. Entry 0 is the free-list head.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>Records the boxes and fills them black in the library's 8-bit grey BMP of the scan.</summary>
    private sealed class FillingRedactor : IImageRedactor
    {
        /// <summary>
        /// Boxes accumulate across every Burn call for the test's redactor.
        /// </summary>
        public List<RedactionBox> Boxes { get; } = new();

        public byte[] Burn(byte[] bmp, IReadOnlyList<RedactionBox> boxes)
        {
            Boxes.AddRange(boxes);
            // These are little-endian BMP header fields: the pixel-data offset at byte 10, the
            // width at 18 and the height at 22.
            int offset = BitConverter.ToInt32(bmp, 10), w = BitConverter.ToInt32(bmp, 18), h = BitConverter.ToInt32(bmp, 22);
            // Row stride is (w+3)&~3: a 442-wide image takes 444 bytes per row, while the 440-wide
            // scan has no padding.
            var image = new GrayBitmap(w, h);
            // BMP rows run bottom-up, each padded to 4 bytes.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    image[x, y] = bmp[offset + (h - 1 - y) * ((w + 3) & ~3) + x];
            // Each box is painted black (0) directly in image pixel coordinates.
            foreach (var b in boxes)
                for (int y = b.Y; y < b.Y + b.Height; y++)
                    for (int x = b.X; x < b.X + b.Width; x++)
                        image[x, y] = 0;
            // The filled image is handed back as PNG, not in the BMP form it arrived in.
            return image.ToPng();
        }
    }

    /// <summary>Hands back the same words for any page.</summary>
    private sealed class FixedWordsProvider(params OcrWord[] words) : IOcrProvider
    {
        /// <summary>
        /// The image and options are ignored; every call returns the same word array.
        /// </summary>
        public Task<OcrPageOutput> RecognizeAsync(Stream pageImage, OcrOptions? opts = null, CancellationToken ct = default)
            => Task.FromResult(new OcrPageOutput { Words = words });
    }

    /// <summary>Tesseract's words with every confidence set to one value, on its 0-100 scale.</summary>
    private sealed class FixedConfidenceProvider(double confidence) : IOcrProvider
    {
        public async Task<OcrPageOutput> RecognizeAsync(Stream pageImage, OcrOptions? opts = null, CancellationToken ct = default)
        {
            // Real tesseract output is kept for text and geometry; only the confidences are
            // replaced below.
            var output = await new TesseractOcrProvider().RecognizeAsync(pageImage, opts, ct);
            foreach (var word in output.Words) word.Confidence = confidence;
            return output;
        }
    }
}
