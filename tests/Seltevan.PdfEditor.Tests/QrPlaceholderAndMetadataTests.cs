/*
 * Tests QR placeholder stamping and document metadata editing on PDFs built by hand in Pdf. The QR
 * test splits a placeholder across two text operators and checks the code's content, position and
 * removal of the placeholder text. The metadata tests chain files in a per-test temp directory:
 * set /Info, then set XMP, read both back, and finally remove all metadata with a full rewrite.
 * The last test needs an input without an /Info dictionary, which SetInfoAsync rejects.
 */
using System.Text;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor.Tests;

public class QrPlaceholderAndMetadataTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory, which Dispose deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("qrxmp").FullName;

    public QrPlaceholderAndMetadataTests() => SeltevanLicense.Initialize();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A one-page PDF with Helvetica as /F1, the given content and an optional /Info dictionary.</summary>
    private static byte[] Pdf(string content, string? info = null)
    {
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        };
        // The info object, when present, becomes object 6 after the five fixed ones.
        if (info != null) objs.Add(info);
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // After the Add, objs.Count is 6, which equals the info object's number, so the trailer's
        // /Info reference points at it.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R{(info != null ? $" /Info {objs.Count} 0 R" : "")} >>\n");
        sb.Append($"startxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }

    [Fact]
    public void PlaceholderSplitOverTwoTextOperatorsIsReplacedByQrCode()
    {
        // The placeholder "{{QR:Order}}" is split between two Tj operators, so it can only be
        // found across text operators.
        var input = Pdf("BT /F1 12 Tf 72 700 Td (Scan {{QR:Or) Tj (der}} now) Tj ET");
        // The placeholder name "Order" is looked up in Values to get the code's content.
        var output = PdfQrStamp.ApplyQrPlaceholders(input,
            new QrPlaceholderOptions { Values = new Dictionary<string, string> { ["Order"] = "A-17" } }, out var result);

        var code = Assert.Single(result.Codes);
        Assert.Equal(1, result.CodesDrawn);
        Assert.Equal("Order", code.PlaceholderName);
        Assert.Equal("A-17", code.Content);
        // Left end of the placeholder: 72 + width of "Scan " in Helvetica (2557/1000 x 12);
        // top: baseline 700 + 0.75 x 12.
        Assert.Equal(102.684, code.Bounds.X, 2);
        Assert.Equal(709, code.Bounds.Y + code.Bounds.Height, 2);

        var text = PdfTextExtractor.ExtractText(new MemoryStream(output)).FullText;
        // Text on either side of the placeholder remains, while both of its pieces are removed.
        Assert.Contains("Scan", text);
        Assert.Contains("now", text);
        Assert.DoesNotContain("QR", text);
        Assert.DoesNotContain("der}}", text);
    }

    [Fact]
    public async Task MetadataIsSetReadBackAndRemoved()
    {
        string src = Path.Combine(_dir, "src.pdf"), info = Path.Combine(_dir, "info.pdf"),
            xmp = Path.Combine(_dir, "xmp.pdf"), clean = Path.Combine(_dir, "clean.pdf");
        File.WriteAllBytes(src, Pdf("BT /F1 12 Tf 72 700 Td (Hi) Tj ET",
            "<< /Title (Old title) /Dept (Ops) /Trapped /False >>"));
        var created = new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);

        // The author has non-ASCII letters, so the /Info string encoding must keep them.
        await PdfXmpMetadata.SetInfoAsync(src, info, new PdfInfoDict
        {
            Title = "Quarterly", Author = "Zoë Łukasz", CreationDate = created,
            Custom = new Dictionary<string, string> { ["Project"] = "X1" },
        }, CancellationToken.None);
        // The XMP is written on top of the file that already holds the new /Info.
        await PdfXmpMetadata.SetXmpAsync(info, xmp, "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"/>", CancellationToken.None);

        var read = await PdfXmpMetadata.ExtractAsync(xmp, CancellationToken.None);
        Assert.True(read.HasInfo);
        Assert.Equal("Quarterly", read.Info!.Title);
        Assert.Equal("Zoë Łukasz", read.Info.Author);
        // PdfInspector reads the same author, so the encoding is readable outside PdfXmpMetadata
        // too.
        Assert.Equal("Zoë Łukasz", PdfInspector.Inspect(xmp).Author);
        // The creation date is given in UTC and must come back equal.
        Assert.Equal(created, read.Info.CreationDate);
        // The custom text entries are replaced; /Dept is gone.
        Assert.Equal("X1", Assert.Single(read.Info.Custom!).Value);
        Assert.Equal("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"/>", read.XmpXml);

        // Removes both /Info and XMP into a new file.
        await PdfXmpMetadata.RemoveAllAsync(xmp, clean, CancellationToken.None);
        var removed = await PdfXmpMetadata.ExtractAsync(clean, CancellationToken.None);
        Assert.False(removed.HasInfo);
        Assert.Null(removed.XmpXml);
        // A full rewrite: the old values are not left in earlier revisions of the file.
        Assert.DoesNotContain("Quarterly", Encoding.Latin1.GetString(File.ReadAllBytes(clean)));
        // The page content must survive the metadata removal.
        Assert.Equal("Hi", PdfTextExtractor.ExtractText(clean).FullText.Trim());
    }

    [Fact]
    public async Task SetInfoWithoutInfoDictionaryThrowsInvalidOperation()
    {
        string src = Path.Combine(_dir, "noinfo.pdf");
        File.WriteAllBytes(src, Pdf("BT /F1 12 Tf 72 700 Td (Hi) Tj ET"));

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PdfXmpMetadata.SetInfoAsync(src, Path.Combine(_dir, "out.pdf"), new PdfInfoDict { Title = "T" }, CancellationToken.None));
        // The error message names /Info as the missing piece.
        Assert.Contains("/Info", ex.Message);
    }
}
