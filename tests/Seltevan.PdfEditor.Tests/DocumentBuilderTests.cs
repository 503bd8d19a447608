/*
 * Builds PDFs with the fluent PdfDocumentBuilder and checks each result only by reading it back
 * through PdfInspector and PdfTextExtractor. The tests therefore pin layout outcomes rather than
 * builder internals: pagination with a repeated table header and a page-number footer, hard
 * breaking of a word wider than the line, and where fixed and relative column widths put a cell.
 * The constructor initializes the license before every test, ahead of any library call.
 */
using System.IO.Compression;
using System.Text;

namespace Seltevan.PdfEditor.Tests;

public class DocumentBuilderTests
{
    public DocumentBuilderTests() => Licensing.SeltevanLicense.Initialize();

    [Fact]
    public void FlowingDocumentSpansThreePagesWithTableImageAndFooter()
    {
        var doc = PdfDocumentBuilder.Create()
            .WithMetadata(m => m.Title("Flow"))
            .Footer(f => f.AddPageNumber("Page {page} of {pages}"));
        // Ten filler paragraphs, then a 50-row table and an image, are enough content to run onto
        // exactly three pages.
        for (int i = 1; i <= 10; i++)
            doc.AddParagraph($"Intro paragraph {i}. " + string.Concat(Enumerable.Repeat("Some filler words here. ", 4)));
        doc.AddTable(t =>
        {
            t.Columns(1, 3).HeaderRow(r => r.AddCell("Item").AddCell("Note"));
            for (int i = 1; i <= 50; i++)
                t.AddRow(r => r.AddCell($"Row {i:D2}").AddCell("note"));
        });
        doc.AddImage(Png(), 200, 100).AddParagraph("Closing paragraph.");
        byte[] pdf = doc.Build();

        Assert.Equal(3, PdfInspector.GetPageCount(pdf));
        Assert.Equal("Flow", PdfInspector.Inspect(new MemoryStream(pdf)).Title);
        var pages = PdfTextExtractor.ExtractText(new MemoryStream(pdf)).Pages;
        string all = string.Join("\n", pages.Select(p => p.Text));
        // Takes the first index of each marker in the joined text of all pages. A value of -1
        // means that marker is missing.
        int[] order = new[] { "Intro paragraph 1.", "Intro paragraph 10.", "Row 01", "Row 50", "Closing paragraph." }
            .Select(s => all.IndexOf(s, StringComparison.Ordinal)).ToArray();
        Assert.DoesNotContain(-1, order);
        // The indices must equal their own sorted copy. This proves the content came out in the
        // order it was added, across the page breaks.
        Assert.Equal(order.Order(), order);
        Assert.Contains("Row 01", pages[0].Text);
        Assert.Contains("Item", pages[1].Text); // header row repeated on the continuation page
        Assert.Contains("Row 50", pages[2].Text);
        Assert.Contains("Page 1 of 3", pages[0].Text);
        Assert.Contains("Page 3 of 3", pages[2].Text);
        // Index 2 is the third page. A positive image coverage there shows the trailing image
        // landed after the table.
        Assert.True(PdfInspector.AnalyzePages(new MemoryStream(pdf))[2].ImageCoverageRatio > 0);
    }

    [Fact]
    public void WordLongerThanTheLineIsCutAcrossLines()
    {
        byte[] pdf = PdfDocumentBuilder.Create().AddParagraph("Start " + new string('W', 120)).Build();

        var blocks = PdfTextExtractor.ExtractStructured(new MemoryStream(pdf)).Pages[0].TextBlocks;
        Assert.Equal("Start", blocks[0].Text);
        var pieces = blocks.Skip(1).Select(b => b.Text).ToList();
        Assert.Equal(new string('W', 120), string.Concat(pieces));
        // Helvetica W is 944/1000 em: at 12 pt, 41 fit in the 468 pt between the margins.
        Assert.Equal(new[] { 41, 41, 38 }, pieces.Select(p => p.Length));
    }

    [Theory]
    [InlineData(true, 72 + 50 + 4)]
    [InlineData(false, 72 + 234 + 4)]
    public void FixedColumnWidthsArePointsAndRelativeOnesShareTheContentWidth(bool fixedWidths, double expectedX)
    {
        byte[] pdf = PdfDocumentBuilder.Create().AddTable(t =>
        {
            if (fixedWidths) t.ColumnsFixed(50, 50); else t.Columns(1, 1);
            t.AddRow(r => r.AddCell("A").AddCell("B"));
        }).Build();

        var b = PdfTextExtractor.ExtractStructured(new MemoryStream(pdf)).Pages[0].TextBlocks.Single(x => x.Text == "B");
        // ColumnsFixed(50, 50) puts the second cell at 72 + 50. Columns(1, 1) splits the 468 pt
        // content width evenly, so each column is 234. Both cases add the same 4 pt before the
        // text starts.
        Assert.Equal(expectedX, b.X, 3);
    }

    /// <summary>A 1x1 RGB PNG (CRCs left zero).</summary>
    private static byte[] Png()
    {
        // Zlib-compresses the single pixel row into idat. leaveOpen keeps the MemoryStream
        // readable after the ZLibStream is disposed, and that disposal is what flushes the
        // compressed bytes.
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
            z.Write(new byte[] { 0, 200, 30, 30 });
        // Every PNG begins with this fixed eight-byte signature.
        var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        void Chunk(string type, byte[] data)
        {
            // Each chunk is written as its data length (four bytes, big-endian), its ASCII type,
            // the data, then the four-byte CRC field.
            png.AddRange(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
            png.AddRange(Encoding.ASCII.GetBytes(type));
            png.AddRange(data);
            png.AddRange(new byte[4]);
        }
        // IHDR must come first, then the image data, and IEND closes the file.
        Chunk("IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0 });
        Chunk("IDAT", idat.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }
}
