using System.Text;
using System.Text.RegularExpressions;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor.Tests;

public class EditingJobsTests
{
    public EditingJobsTests() => SeltevanLicense.Initialize();

    [Fact]
    public void FindReplaceChangesTextOnTheChosenPagesOnly()
    {
        var input = PdfBuilder.Create()
            .AddPage(p => p.AddText("Invoice 2023-01 for ACME", 72, 700))
            .AddPage(p => p.AddText("Invoice 2023-02 for ACME", 72, 700)).Build();

        var output = Fr(input, "2023-(\\d+)", "2024/$1", new() { UseRegex = true, PageRange = [2] }, out var r);

        Assert.Equal(1, r.TotalReplacements);
        var pages = Pages(output);
        Assert.Equal("Invoice 2023-01 for ACME", pages[0]);
        Assert.Equal("Invoice 2024/02 for ACME", pages[1]);
    }

    [Fact]
    public void FindReplaceKeepsWholeWordAndCaseRules()
    {
        var input = Doc(p => p.AddText("cat Cat concat", 72, 700));

        Assert.Equal("dog Cat concat", Text(Fr(input, "cat", "dog", new() { WholeWordOnly = true }, out _)));
        Assert.Equal("dog dog condog", Text(Fr(input, "cat", "dog", new() { CaseSensitive = false }, out _)));
    }

    [Fact]
    public void FindReplaceSqueezesLongerReplacementIntoItsRoom()
    {
        var input = Doc(p => p.AddText("Name: Bob", 72, 700));

        var output = Fr(input, "Bob", "Bobby Jo", new() { TextFitting = TextFittingMode.PreserveWidth }, out var r);

        Assert.Equal("Name: Bobby Jo", Text(output));
        // The run is squeezed to its old width: "Name: Bob" is 5002/1000 em in Helvetica, "Name: Bobby Jo" 7392.
        Assert.Equal("67.67", Regex.Match(Content(output), @"([\d.]+) Tz").Groups[1].Value);
    }

    [Fact]
    public void FindReplaceDrawsCharactersTheStandardFontLacksWithAFallbackFont()
    {
        var output = Fr(Doc(p => p.AddText("City: Lodz", 72, 700)), "Lodz", "Łódź", null, out _);

        Assert.Equal("City: Łódź", Text(output));
        Assert.Contains("Arimo", PdfInspector.Inspect(new MemoryStream(output)).FontsUsed.First(f => f.Contains("Arimo")));
    }

    [Fact]
    public void FindReplaceMatchesLigaturesAndCurlyQuotesAsPlainText()
    {
        var input = Raw("BT /F1 12 Tf 72 700 Td (\u0080ne \u0080sh, \u0093quoted\u0094) Tj ET",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /BaseEncoding /WinAnsiEncoding /Differences [128 /fi] >> >>");

        Assert.Equal("\ufb01ne X, \u201cquoted\u201d", Text(Fr(input, "fish", "X", null, out _)));
        Assert.Equal("\ufb01ne \ufb01sh, Y", Text(Fr(input, "\"quoted\"", "Y", null, out _)));
    }

    [Fact]
    public void RedactRemovesTextAndAreasFromTheFile()
    {
        var input = Doc(p => p.AddText("SSN 123-45-6789 on file", 72, 700).AddText("Top secret line", 72, 600));

        var output = PdfRedactor.Redact(input, [new PdfRedaction { Text = "123-45-6789" },
            new PdfRedaction { Area = new PdfRect(60, 590, 300, 25), PageNumber = 1 }]);

        var text = Text(output);
        Assert.Contains("SSN  on file", text);
        Assert.Contains("Top secret line", text);
        Assert.DoesNotContain("6789", Content(output));
        Assert.Contains("60.0 590.0 300.0 25.0 re", Content(output));   // an area is covered by a box
        // The text after the removed number keeps its place: 72 + (2334 + 5670) / 1000 x 12.
        var doc = PdfDocument.Load(output);
        Assert.Equal(168.048, ContentGeometry.Extract(doc, doc.Pages[0], new()).Single(i => i.Text == " on file").Bounds[0], 3);
    }

    [Fact]
    public void RedactRemovesTextSplitAcrossTextOperators()
    {
        var input = Raw("BT /F1 12 Tf 72 700 Td (Account 98) Tj (76 closed) Tj ET");

        var output = PdfRedactor.Redact(input, [new PdfRedaction { Text = "9876" }]);

        var text = Text(output);
        Assert.Contains("Account", text);
        Assert.Contains("closed", text);
        Assert.DoesNotContain("98", text);
        Assert.DoesNotContain("76", text);
    }

    [Fact]
    public void EditingJobsRefuseEncryptedInput()
    {
        var enc = PdfSecurity.Encrypt(Doc(p => p.AddText("Hi", 72, 700)), new PdfEncryptOptions { OwnerPassword = "o" });

        Assert.Throws<NotSupportedException>(() => Fr(enc, "Hi", "Ho", null, out _));
        Assert.Throws<NotSupportedException>(() => PdfRedactor.Redact(enc, [new PdfRedaction { Text = "Hi" }]));
        Assert.Throws<NotSupportedException>(() => PdfRegionEditor.Erase(enc, 1, new PdfRect(0, 0, 10, 10)));
        Assert.Throws<NotSupportedException>(() => PdfImageEditor.FindImages(new MemoryStream(enc)));
    }

    [Fact]
    public void RegionEditorErasesReplacesAndApplies()
    {
        var input = Doc(p => p.AddText("Keep this", 72, 700).AddText("Old label", 72, 500));
        var region = new PdfRect(60, 490, 200, 30);

        Assert.Equal("Keep this", Text(PdfRegionEditor.Erase(input, 1, region)).Trim());

        var replaced = PdfRegionEditor.Replace(input, 1, region,
            new PdfRegionReplacement { Text = new PdfRegionText { Text = "New label", FontSize = 12 } });
        Assert.Contains("New label", Text(replaced));
        Assert.DoesNotContain("Old", Text(replaced));

        var applied = PdfRegionEditor.Apply(input, [new PdfRegionEdit { Region = region,
            Replacement = new PdfRegionReplacement { ImageBytes = Png(8, 8) } }]);
        Assert.DoesNotContain("Old", Text(applied));
        Assert.Equal(8, Assert.Single(PdfImageEditor.FindImages(new MemoryStream(applied)).Images).PixelWidth);
    }

    [Fact]
    public void ImagesAreFoundAndReplacedWithJpegOrPng()
    {
        var input = Doc(p => p.AddImage(Jpeg(20, 10), 100, 500, 200, 100).AddImage(Png(6, 6), 100, 300, 60, 60));

        var found = PdfImageEditor.FindImages(new MemoryStream(input)).Images;
        Assert.Equal([(20, 10), (6, 6)], found.Select(i => (i.PixelWidth, i.PixelHeight)));

        var one = new MemoryStream();
        var r = PdfImageEditor.Replace(new MemoryStream(input), one, Png(4, 4), new() { ImageIndices = [found[0].Index] });
        Assert.Equal(1, r.ImagesReplaced);
        Assert.Equal([(4, 6), (6, 6)], Images(one.ToArray()));   // PNG replacements get two white rows below

        var all = new MemoryStream();
        Assert.Equal(2, PdfImageEditor.ReplaceAll(new MemoryStream(input), all, Jpeg(5, 5)).ImagesReplaced);
        Assert.Equal([(5, 5), (5, 5)], Images(all.ToArray()));
    }

    [Theory]
    [InlineData(ImageScaleMode.MatchOriginalSize, new double[] { 200, 100, 100, 500 })]
    [InlineData(ImageScaleMode.KeepReplacementSize, new double[] { 100, 100, 100, 500 })]
    [InlineData(ImageScaleMode.ScaleToFit, new double[] { 100, 100, 150, 500 })]
    public void ImageScaleModeSetsTheDrawnBox(ImageScaleMode mode, double[] box)
    {
        var input = Doc(p => p.AddImage(Jpeg(20, 10), 100, 500, 200, 100));
        var output = new MemoryStream();

        PdfImageEditor.Replace(new MemoryStream(input), output, Png(10, 10), new() { ScaleMode = mode });

        var cm = Regex.Matches(Content(output.ToArray()), @"(\S+) (\S+) (\S+) (\S+) (\S+) (\S+) cm").Last();
        Assert.Equal(box, new[] { 1, 4, 5, 6 }.Select(g => double.Parse(cm.Groups[g].Value)));
    }

    [Fact]
    public void VectorGraphicsAreFoundAndReplacedByImages()
    {
        var input = Raw(Logo(100, 600) + Logo(300, 600));

        var found = PdfVectorGraphics.Find(input);
        var g = Assert.Single(found);
        Assert.Equal(2, g.OccurrenceBounds.Length);

        var one = PdfVectorGraphics.Replace(input, [new PdfVectorGraphicReplacement(g.Index, Png(10, 10))], null, out var r);
        Assert.Equal(2, r.OccurrencesReplaced);
        Assert.Empty(PdfVectorGraphics.Find(one));
        Assert.Single(Images(one));

        var all = PdfVectorGraphics.ReplaceAll(input, Jpeg(10, 10));
        Assert.Empty(PdfVectorGraphics.Find(all));
        Assert.Equal([(10, 10)], Images(all));
    }

    [Fact]
    public void InvisibleTextLayerIsExtractedAndMarksThePage()
    {
        var input = Doc(p => p.AddImage(Jpeg(40, 40), 0, 0, 612, 792));
        var font = FallbackFontProvider.TryGet("__FB", out var fb) ? fb!.FontFile : null;

        var output = PdfTextLayer.AddInvisibleTextLayer(input, 1,
            [new PositionedText { X = 72, Y = 700, FontSize = 12, Text = "Scanned words", TargetWidth = 120 }], font!);

        Assert.Equal("Scanned words", Text(output).Trim());
        Assert.Contains("3 Tr", Content(output));
        Assert.True(PdfInspector.AnalyzePages(new MemoryStream(output))[0].HasInvisibleTextLayer);
    }

    [Fact]
    public void FontMatcherNamesTheFaceOfOutlinedText()
    {
        var cousine = HostFontCatalog.EmbeddedOnly().First(c => c.FullName == "Cousine");
        var ops = Encoding.Latin1.GetString(OutlinedTextWriter.Emit(cousine, "Hamburg", 72, 700, 24, null, 0).Ops);

        var matches = PdfFontMatcher.Match(Raw(ops), 1, new PdfRect(60, 680, 300, 60), "Hamburg",
            options: new PdfFontMatchOptions { EmbeddedOnly = true });

        Assert.Equal("Cousine", matches[0].Family);
        Assert.Equal("Regular", matches[0].Style);
    }

    [Fact]
    public void StamperOverlaysAndUnderlaysAnotherPdf()
    {
        var input = Doc(p => p.AddText("Body text", 72, 700));
        var stamp = Doc(p => p.AddText("STAMP", 72, 400));

        var over = PdfStamper.Overlay(input, stamp);
        var under = PdfStamper.Underlay(input, stamp);

        Assert.Contains("STAMP", Text(over));
        Assert.Contains("Body text", Text(over));
        Assert.Contains("STAMP", Text(under));
        string co = Content(over), cu = Content(under);
        Assert.True(co.IndexOf("STAMP") > co.IndexOf("Body"));
        Assert.True(cu.IndexOf("STAMP") < cu.IndexOf("Body"));
    }

    [Fact]
    public void InspectorAnalysesClassifiesAndDumps()
    {
        var input = PdfBuilder.Create().AddPage(p => p.AddText("Plain digital text on this page", 72, 700))
            .AddPage(p => p.AddImage(Jpeg(40, 40), 0, 0, 612, 792)).Build();
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, input);
        try
        {
            var pages = PdfInspector.AnalyzePages(path);
            Assert.Equal([PageContentKind.Digital, PageContentKind.Scanned], pages.Select(p => p.Kind));
            Assert.Equal(DocumentContentKind.Mixed, PdfInspector.ClassifyDocument(path));

            var dump = PdfInspector.DumpStructure(path);
            Assert.Null(dump.LoadError);
            Assert.Equal(2, dump.PageCount);
            Assert.Contains("Type1", dump.FontSubtypes.Keys);
        }
        finally { File.Delete(path); }
    }

    // ---- helpers ----

    private static byte[] Doc(Action<PdfPageBuilder> page) => PdfBuilder.Create().AddPage(page).Build();

    private static List<string> Pages(byte[] pdf) =>
        PdfTextExtractor.ExtractText(new MemoryStream(pdf)).Pages.Select(p => p.Text.Trim()).ToList();

    private static string Text(byte[] pdf) => string.Join("\n", Pages(pdf));

    private static string Content(byte[] pdf)
    {
        var doc = PdfDocument.Load(pdf);
        return Encoding.Latin1.GetString(doc.GetPageContentStreamData(doc.Pages[0]));
    }

    private static List<(int, int)> Images(byte[] pdf) =>
        PdfImageEditor.FindImages(new MemoryStream(pdf)).Images.Select(i => (i.PixelWidth, i.PixelHeight)).ToList();

    private static byte[] Fr(byte[] pdf, string find, string repl, PdfFindReplaceOptions? o, out PdfFindReplaceResult r)
    {
        var output = new MemoryStream();
        r = PdfFindReplace.Execute(new MemoryStream(pdf), output, find, repl, o);
        return output.ToArray();
    }

    private static byte[] Jpeg(int w, int h) => JpegEncoder.Encode(Pixels(w, h), w, h, 3, 90);

    private static byte[] Png(int w, int h) => PngEncoder.EncodeRgb(Pixels(w, h), w, h);

    private static byte[] Pixels(int w, int h) => Enumerable.Range(0, w * h * 3).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>A small two-colour logo (triangle over a bar) drawn with paths.</summary>
    private static string Logo(int x, int y) =>
        $"0 0 1 rg {x} {y} m {x + 50} {y} l {x + 25} {y + 40} l h f 1 0 0 rg {x + 5} {y - 12} 40 8 re f ";

    /// <summary>A one-page PDF with the given content and /F1 (default: Helvetica, WinAnsi).</summary>
    private static byte[] Raw(string content, string font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>")
    {
        string[] objs =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            font,
        ];
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Length; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
