/*
 * Tests the editing jobs: find and replace, redaction, region edits, image and vector-graphic
 * replacement, invisible text layers, font matching, stamping and inspection. Inputs come from
 * PdfBuilder or, where exact operators matter, from Raw and Doc, which write a classic-xref PDF
 * with page content given verbatim. The helpers at the end read results back. Text joins each
 * page's trimmed text with newlines, Content gives page 1's decoded content stream for regex
 * checks, X gives a text run's left edge and Images lists pixel sizes. Fr runs
 * PdfFindReplace.Execute between memory streams and returns the output bytes.
 */
using System.Text;
using System.Text.RegularExpressions;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor.Tests;

public class EditingJobsTests
{
    /// <summary>
    /// Runs before every test, since each test gets a new instance.
    /// </summary>
    public EditingJobsTests() => SeltevanLicense.Initialize();

    [Fact]
    public void FindReplaceRegexOnChosenPage()
    {
        var input = PdfBuilder.Create().AddPage(p => p.AddText("Invoice 2023-01", 72, 700))
            .AddPage(p => p.AddText("Invoice 2023-02", 72, 700)).Build();

        // PageRange [2] limits the search to page 2, so page 1 keeps 2023-01. $1 carries the month
        // digits into the replacement.
        var output = Fr(input, @"2023-(\d+)", "2024/$1", new() { UseRegex = true, PageRange = [2] }, out var r);

        Assert.Equal(1, r.TotalReplacements);
        Assert.Equal("Invoice 2023-01\nInvoice 2024/02", Text(output));
    }

    [Fact]
    public void FindReplaceWholeWordAndCaseRules()
    {
        var input = Doc(p => p.AddText("cat Cat concat", 72, 700));

        // Whole-word matching leaves "concat" alone, and the default case-sensitive match leaves
        // "Cat".
        Assert.Equal("dog Cat concat", Text(Fr(input, "cat", "dog", new() { WholeWordOnly = true }, out _)));
        // Without whole-word matching, the "cat" inside "concat" is replaced too.
        Assert.Equal("dog dog condog", Text(Fr(input, "cat", "dog", new() { CaseSensitive = false }, out _)));
    }

    [Fact]
    public void FindReplaceSqueezesLongerReplacementIntoItsRoom()
    {
        var output = Fr(Doc(p => p.AddText("Name: Bob", 72, 700)), "Bob", "Bobby Jo",
            new() { TextFitting = TextFittingMode.PreserveWidth }, out _);

        // Text still reads the full new string. The Tz below is 5002 / 7392 = 0.6767, written as
        // 67.67 percent.
        Assert.Equal("Name: Bobby Jo", Text(output));
        // Squeezed to the old width: "Name: Bob" is 5002/1000 em in Helvetica, "Name: Bobby Jo" 7392.
        Assert.Equal("67.67", Regex.Match(Content(output), @"([\d.]+) Tz").Groups[1].Value);

        // A rule after the text moves by the growth at the page's own 80% Tz, and stays put when
        // the replacement is squeezed back into the old width.
        var ruled = Raw("BT /F1 12 Tf 80 Tz 72 700 Td (Name: Bob) Tj ET 130 698 100 1 re f");
        // Unfitted, the show grows by (7392 - 5002) / 1000 x 12 x 0.80 = 22.944 points, so the
        // rule at 130 moves to 152.944.
        Assert.Contains("152.944 698 100 1 re", Content(Fr(ruled, "Bob", "Bobby Jo", null, out _)));
        Assert.Contains("130 698 100 1 re", Content(Fr(ruled, "Bob", "Bobby Jo", new() { TextFitting = TextFittingMode.PreserveWidth }, out _)));

        // A match split over two shows is underlined once, also when Adaptive pushes the next word on.
        var split = Raw("BT /F1 12 Tf 72 700 Td (Hel) Tj (lo) Tj 40 0 Td (World) Tj ET");
        // Each \sre\s is one rectangle in the content, and the input has none, so one match means
        // one underline.
        Assert.Single(Regex.Matches(Content(Fr(split, "Hello", "Howdy", new() { ReplacementUnderline = true }, out _)), @"\sre\s"));
        Assert.Single(Regex.Matches(Content(Fr(split, "Hello", "Hello there friend",
            new() { ReplacementUnderline = true, TextFitting = TextFittingMode.Adaptive }, out _)), @"\sre\s"));

        // Synthetic bold puts the page's stroke width and colour back after the text, so the rule
        // stroked after it keeps them, for a whole show and for a word inside one.
        var stroked = Raw("3 w 0 0 1 RG BT /F1 12 Tf 72 700 Td (Name: Bob) Tj ET 72 690 m 300 690 l S");
        // Tries a whole show and a word inside it. Either way, 0 Tr must be followed by the page's
        // 3 w and 0 0 1 RG just before ET.
        foreach (var find in new[] { "Name: Bob", "Bob" })
            Assert.Matches(@"0 Tr\s+3 w\s+0 0 1 RG\s+ET", Content(Fr(stroked, find, "Bobby", new() { ReplacementBold = true }, out _)));
    }

    [Fact]
    public void FindReplaceDrawsCharactersHelveticaLacksWithFallbackFont()
    {
        // Ł, ó and ź have no Helvetica glyph here, so an embedded font named Arimo must appear
        // among the fonts used.
        var output = Fr(Doc(p => p.AddText("City: Lodz", 72, 700)), "Lodz", "Łódź", null, out _);

        Assert.Equal("City: Łódź", Text(output));
        Assert.Contains(PdfInspector.Inspect(new MemoryStream(output)).FontsUsed, f => f.Contains("Arimo"));

        // Same when the page inherits its /Resources from the page tree.
        var inherited = Fr(Raw("BT /F1 12 Tf 72 700 Td (City: Lodz) Tj ET", inherit: true), "Lodz", "Łódź", null, out _);
        // With inherit true, Raw puts /Resources on the page tree node, not on the page.
        Assert.Equal("City: Łódź", Text(inherited));
    }

    [Fact]
    public void FindReplaceMatchesLigaturesAndCurlyQuotesAsPlainText()
    {
        // /Differences maps byte 0x80 to the fi ligature; in WinAnsi, 0x93 and 0x94 are curly
        // quotes.
        var input = Raw("BT /F1 12 Tf 72 700 Td (\u0080ne \u0080sh, \u0093quoted\u0094) Tj ET", "<< /BaseEncoding /WinAnsiEncoding /Differences [128 /fi] >>");

        // "fish" matches across the ligature glyph plus "sh". The whole glyph is replaced, while
        // "fine" keeps its ligature.
        Assert.Equal("\ufb01ne X, \u201cquoted\u201d", Text(Fr(input, "fish", "X", null, out _)));
        // The group captures the i that sits inside the ligature, so the replacement reads Xi.
        Assert.Equal("\ufb01ne Xi, \u201cquoted\u201d", Text(Fr(input, "f(i)sh", "X$1", new() { UseRegex = true }, out _)));
        // Straight quotes in the pattern match the curly quotes on the page.
        Assert.Equal("\ufb01ne \ufb01sh, Y", Text(Fr(input, "\"quoted\"", "Y", null, out _)));

        // Line one of a two-line replacement drawn by TJ is found by its decoded bullet (byte 0x95),
        // so line two is written too.
        var list = Raw("BT /F1 12 Tf 72 700 Td [(Items here)] TJ ET");
        Assert.Contains("\u2022 two item", Text(Fr(list, "Items here", "\u2022 one item\n\u2022 two item", null, out _)));
    }

    [Fact]
    public void RedactRemovesTextAndBoxesAreas()
    {
        var input = Doc(p => p.AddText("SSN 123-45-6789 on file", 72, 700).AddText("Top line", 72, 600));

        // A text term applies to every page; the area box is x, y, width, height on page 1.
        var output = PdfRedactor.Redact(input, [new PdfRedaction { Text = "123-45-6789" },
            new PdfRedaction { Area = new PdfRect(60, 590, 300, 25), PageNumber = 1 }]);

        // The term goes and its neighbours stay, leaving two spaces.
        Assert.Contains("SSN  on file", Text(output));
        Assert.DoesNotContain("6789", Content(output));
        // The area is painted as a filled rectangle written with one decimal.
        Assert.Contains("60.0 590.0 300.0 25.0 re", Content(output));
        Assert.Equal(168.048, X(output, " on file"), 3);   // stays put: 72 + (2334 + 5670) / 1000 x 12

        // Two pages draw one Form XObject; page 1 also holds a text field with two sensitive terms.
        const string page = "/Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 8 0 R >> /XObject << /X1 7 0 R >> >>";
        const string xobj = "BT /F1 12 Tf 72 650 Td (Card 4111) Tj ET";
        // Objects are 1 catalog, 2 pages, 3 and 4 the two pages, 5 their shared content "/X1 Do",
        // 6 the text field, 7 the form XObject and 8 the font.
        var shared = Doc("<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R] >> >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            $"<< {page} /Annots [6 0 R] /Contents 5 0 R >>", $"<< {page} /Contents 5 0 R >>", "<< /Length 6 >>\nstream\n/X1 Do\nendstream",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (Name) /V (Ann Lee 123-45-6789) /Rect [72 500 272 520] >>",
            $"<< /Type /XObject /Subtype /Form /BBox [0 0 612 792] /Resources << /Font << /F1 8 0 R >> >> /Length {xobj.Length} >>\nstream\n{xobj}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        // Both terms leave the field value.
        var field = PdfRedactor.Redact(shared, [new PdfRedaction { Text = "Ann" }, new PdfRedaction { Text = "6789" }]);
        // The two terms cut "Ann" and "6789" out of the field value, leaving " Lee 123-45-".
        Assert.Equal(" Lee 123-45-", Assert.Single(PdfFormFiller.GetFields(field)).Value);
        // A term limited to page 2 reaches the XObject page 1 drew first, also after page 1's own term changed it.
        Assert.DoesNotContain("4111", Text(PdfRedactor.Redact(shared, [new PdfRedaction { Text = "Ann" }, new PdfRedaction { Text = "4111", PageNumber = 2 }])));
        Assert.DoesNotContain("4111", Text(PdfRedactor.Redact(shared, [new PdfRedaction { Text = "Card", PageNumber = 1 },
            new PdfRedaction { Text = "4111", PageNumber = 2 }])));
        // An area box on a page whose XObject was redacted goes into the page's own content.
        Assert.Contains("60.0 590.0 300.0 25.0 re", Content(PdfRedactor.Redact(shared, [new PdfRedaction { Text = "4111", PageNumber = 1 },
            new PdfRedaction { Area = new PdfRect(60, 590, 300, 25), PageNumber = 1 }])));

        // A part of a next-line show (' and ") still moves to the next line, with " spacing kept.
        foreach (var (show, x) in new[] { ("(SSN 123 end) '", 120.024), ("5 0 (SSN 123 end) \"", 125.024) })
        {
            // With 14 TL, the show after "Top" goes one line down.
            var next = PdfRedactor.Redact(Raw($"BT /F1 12 Tf 14 TL 72 700 Td (Top) Tj {show} ET"), [new PdfRedaction { Text = "123" }]);
            Assert.Equal("Top\nSSN  end", Text(next));
            Assert.Equal(x, X(next, " end"), 3);   // 72 + 4002 / 1000 x 12, plus the " word spacing of 5
        }
    }

    [Fact]
    public void EncryptedInputIsRefused()
    {
        // Encrypted with only an owner password.
        var enc = PdfSecurity.Encrypt(Doc(p => p.AddText("Hi", 72, 700)), new PdfEncryptOptions { OwnerPassword = "o" });

        // Each of the four editors throws NotSupportedException for the encrypted input.
        Assert.Throws<NotSupportedException>(() => Fr(enc, "Hi", "Ho", null, out _));
        Assert.Throws<NotSupportedException>(() => PdfRedactor.Redact(enc, [new PdfRedaction { Text = "Hi" }]));
        Assert.Throws<NotSupportedException>(() => PdfRegionEditor.Erase(enc, 1, new PdfRect(0, 0, 10, 10)));
        Assert.Throws<NotSupportedException>(() => PdfImageEditor.FindImages(new MemoryStream(enc)));
    }

    [Fact]
    public void RegionEditorErasesReplacesAndApplies()
    {
        var input = Doc(p => p.AddText("Keep this", 72, 700).AddText("Old label", 72, 500));
        // Covers y 490 to 520, taking the line at 500 but not the one at 700.
        var region = new PdfRect(60, 490, 200, 30);

        Assert.Equal("Keep this", Text(PdfRegionEditor.Erase(input, 1, region)));
        var replaced = Text(PdfRegionEditor.Replace(input, 1, region,
            new PdfRegionReplacement { Text = new PdfRegionText { Text = "New label", FontSize = 12 } }));
        Assert.Contains("New label", replaced);
        Assert.DoesNotContain("Old", replaced);

        // Apply takes a list of region edits; here one replaces the region with an 8x8 PNG.
        var applied = PdfRegionEditor.Apply(input, [new PdfRegionEdit { Region = region,
            Replacement = new PdfRegionReplacement { ImageBytes = Png(8, 8) } }]);
        Assert.Equal("Keep this", Text(applied));
        Assert.Equal([(8, 8)], Images(applied));

        // Content under a filter the library cannot decode (/Crypt) is kept, not replaced by the new text alone.
        var doc = PdfDocument.Load(input);
        // A stream dictionary naming the /Crypt filter.
        var crypt = new PdfDict();
        crypt.Set("Filter", new PdfName("Crypt"));
        // IsRawStream writes "kept" as the raw bytes under that dictionary, so the library cannot
        // decode it.
        var unreadable = PdfRewriter.WriteIncremental(doc, [new StreamModification { ContentStreamRef = doc.GetPageContentStreamRef(doc.Pages[0])!,
            NewStreamData = Encoding.Latin1.GetBytes("kept"), IsRawStream = true, OriginalStreamDict = crypt }]);
        var kept = PdfDocument.Load(PdfRegionEditor.Replace(unreadable, 1, region,
            new PdfRegionReplacement { Text = new PdfRegionText { Text = "New label", FontSize = 12 } }));
        // The raw bytes are unchanged after the region replace.
        Assert.Equal("kept", Encoding.Latin1.GetString(kept.GetPageContentStream(kept.Pages[0]).RawData));
    }

    [Fact]
    public void ImagesAreFoundAndReplacedWithJpegOrPng()
    {
        // A 20x10 JPEG and a 6x6 PNG, listed in drawing order.
        var input = Doc(p => p.AddImage(Jpeg(20, 10), 100, 500, 200, 100).AddImage(Png(6, 6), 100, 300, 60, 60));
        Assert.Equal([(20, 10), (6, 6)], Images(input));

        var one = new MemoryStream();
        // ImageIndices [0] picks the first image found; only that one is replaced.
        Assert.Equal(1, PdfImageEditor.Replace(new MemoryStream(input), one, Png(4, 4), new() { ImageIndices = [0] }).ImagesReplaced);
        Assert.Equal([(4, 6), (6, 6)], Images(one.ToArray()));   // a PNG gets two white rows below

        var all = new MemoryStream();
        // ReplaceAll replaces every image with the one JPEG.
        Assert.Equal(2, PdfImageEditor.ReplaceAll(new MemoryStream(input), all, Jpeg(5, 5)).ImagesReplaced);
        Assert.Equal([(5, 5), (5, 5)], Images(all.ToArray()));
    }

    /// <summary>
    /// Each box is width, height, x, y of the drawn image, which was placed at (100, 500) as 200 x
    /// 100. ScaleToFit fits the square image into 100 x 100 and centres it: x = 100 + (200 - 100) /
    /// 2 = 150.
    /// </summary>
    [Theory]
    [InlineData(ImageScaleMode.MatchOriginalSize, new double[] { 200, 100, 100, 500 })]
    [InlineData(ImageScaleMode.KeepReplacementSize, new double[] { 100, 100, 100, 500 })]
    [InlineData(ImageScaleMode.ScaleToFit, new double[] { 100, 100, 150, 500 })]
    public void ImageScaleModeSetsTheDrawnBox(ImageScaleMode mode, double[] box)
    {
        var input = Doc(p => p.AddImage(Jpeg(20, 10), 100, 500, 200, 100));
        var doc = PdfDocument.Load(input);   // and the image drawn twice under the one cm
        // Adding "/Im0 Do" after each Do draws the image again, assuming the builder named it
        // /Im0.
        var twice = PdfRewriter.WriteIncremental(doc, [new StreamModification { ContentStreamRef = doc.GetPageContentStreamRef(doc.Pages[0])!,
            NewStreamData = Encoding.Latin1.GetBytes(Content(input).Replace("Do", "Do /Im0 Do")) }]);
        foreach (var pdf in new[] { input, twice })
        {
            var output = new MemoryStream();
            PdfImageEditor.Replace(new MemoryStream(pdf), output, Png(10, 10), new() { ScaleMode = mode });

            // Takes the last cm; groups 1, 4, 5 and 6 are its a, d, e and f values, which are
            // width, height, x and y for an unrotated image.
            var cm = Regex.Matches(Content(output.ToArray()), @"(\S+) (\S+) (\S+) (\S+) (\S+) (\S+) cm").Last();
            Assert.Equal(box, new[] { 1, 4, 5, 6 }.Select(g => double.Parse(cm.Groups[g].Value)));
        }
    }

    [Fact]
    public void VectorGraphicsAreFoundAndReplacedByImages()
    {
        // The same logo drawn twice, at x 100 and x 300.
        var input = Raw(Logo(100) + Logo(300));

        // The two copies count as one graphic with two occurrences.
        var g = Assert.Single(PdfVectorGraphics.Find(input));
        Assert.Equal(2, g.OccurrenceBounds.Length);
        // A page-wide background is still dropped as a panel when the size cap is off.
        var onBackground = PdfVectorGraphics.Find(Raw("1 1 0.9 rg 0 0 612 792 re f " + Logo(100) + Logo(300)), new() { MaxPageFraction = 0 });
        Assert.Equal(2, Assert.Single(onBackground).OccurrenceBounds.Length);

        // Replaces the graphic chosen by its index; both of its occurrences change.
        var one = PdfVectorGraphics.Replace(input, [new PdfVectorGraphicReplacement(g.Index, Png(10, 10))], null, out var r);
        Assert.Equal(2, r.OccurrencesReplaced);
        Assert.Empty(PdfVectorGraphics.Find(one));
        // Both occurrences are replaced, yet one image entry is listed.
        Assert.Equal([(10, 10)], Images(one));

        var all = PdfVectorGraphics.ReplaceAll(input, Jpeg(10, 10));
        Assert.Empty(PdfVectorGraphics.Find(all));
        Assert.Equal([(10, 10)], Images(all));
    }

    [Fact]
    public void InvisibleTextLayerIsExtracted()
    {
        // Takes the font that TryGet returns for "__FB"; its FontFile bytes become the font for
        // the text layer.
        FallbackFontProvider.TryGet("__FB", out var font);

        // Adds the text to page 1 over a full-page JPEG, at (72, 700) in 12 pt with a target width
        // of 120.
        var output = PdfTextLayer.AddInvisibleTextLayer(Doc(p => p.AddImage(Jpeg(40, 40), 0, 0, 612, 792)), 1,
            [new PositionedText { X = 72, Y = 700, FontSize = 12, Text = "Scanned words", TargetWidth = 120 }], font!.FontFile);

        Assert.Equal("Scanned words", Text(output));
        // AnalyzePages reports the added layer as invisible text.
        Assert.True(PdfInspector.AnalyzePages(new MemoryStream(output))[0].HasInvisibleTextLayer);
    }

    [Fact]
    public void FontMatcherNamesTheFaceOfOutlinedText()
    {
        // Takes the Cousine face from the embedded fonts only.
        var cousine = HostFontCatalog.EmbeddedOnly().First(c => c.FullName == "Cousine");
        // Draws "Hamburg" as outline paths at (72, 700), 24 pt; Ops holds the operator bytes.
        var ops = Encoding.Latin1.GetString(OutlinedTextWriter.Emit(cousine, "Hamburg", 72, 700, 24, null, 0).Ops);
        // A lone surrogate has no glyph: it is reported missing and the rest is still drawn.
        var lone = OutlinedTextWriter.EmitDetailed(cousine, "Ham\uD800burg", 72, 700, 24, null, 0);
        Assert.Equal(["\uD800"], lone.MissingChars);
        // The seven letters of "Hamburg" each get a glyph id; the surrogate gets none.
        Assert.Equal(7, lone.GlyphIds.Count);

        // Looks on page 1 within a box around the outlined word and takes the first candidate,
        // compared with embedded faces only.
        var best = PdfFontMatcher.Match(Raw(ops), 1, new PdfRect(60, 680, 300, 60), "Hamburg",
            options: new PdfFontMatchOptions { EmbeddedOnly = true })[0];

        Assert.Equal(("Cousine", "Regular"), (best.Family, best.Style));
    }

    [Fact]
    public void StamperOverlaysAndUnderlays()
    {
        var input = Doc(p => p.AddText("Body", 72, 700));
        var stamp = Doc(p => p.AddText("STAMP", 72, 400));

        string over = Content(PdfStamper.Overlay(input, stamp)), under = Content(PdfStamper.Underlay(input, stamp));

        // InRange checks that "(Body)" exists and comes no later than "(STAMP)", so the stamp is
        // drawn after the body.
        Assert.InRange(over.IndexOf("(Body)"), 0, over.IndexOf("(STAMP)"));
        // For an underlay, the stamp's text comes first.
        Assert.InRange(under.IndexOf("(STAMP)"), 0, under.IndexOf("(Body)"));
        Assert.Contains("STAMP", Text(PdfStamper.Overlay(input, stamp)));
    }

    [Fact]
    public void InspectorAnalysesClassifiesAndDumps()
    {
        // AnalyzePages, ClassifyDocument and DumpStructure all take a file path, so the PDF goes
        // to a temp file.
        var path = Path.GetTempFileName();
        PdfBuilder.Create().AddPage(p => p.AddText("Plain digital text on this page", 72, 700))
            .AddPage(p => p.AddImage(Jpeg(40, 40), 0, 0, 612, 792)).BuildToFile(path);

        // Page 1 holds text only and counts as digital; page 2 is one full-page image and counts
        // as scanned.
        Assert.Equal([PageContentKind.Digital, PageContentKind.Scanned], PdfInspector.AnalyzePages(path).Select(p => p.Kind));
        Assert.Equal(DocumentContentKind.Mixed, PdfInspector.ClassifyDocument(path));
        var dump = PdfInspector.DumpStructure(path);
        // The dump has been read by now, so the file can go before the checks.
        File.Delete(path);
        // No load error, two pages and one Type1 font.
        Assert.Equal((null, 2, 1), (dump.LoadError, dump.PageCount, dump.FontSubtypes["Type1"]));
    }

    // ---- helpers ----

    private static byte[] Doc(Action<PdfPageBuilder> page) => PdfBuilder.Create().AddPage(page).Build();

    /// <summary>
    /// Trims each page's text and joins the pages with \n, so leading and trailing whitespace on a
    /// page never shows in comparisons.
    /// </summary>
    private static string Text(byte[] pdf) =>
        string.Join("\n", PdfTextExtractor.ExtractText(new MemoryStream(pdf)).Pages.Select(p => p.Text.Trim()));

    private static string Content(byte[] pdf)
    {
        var doc = PdfDocument.Load(pdf);
        // Returns the decoded content data of page 1 only.
        return Encoding.Latin1.GetString(doc.GetPageContentStreamData(doc.Pages[0]));
    }

    /// <summary>Left edge of the text run drawn as <paramref name="run"/> on page 1.</summary>
    private static double X(byte[] pdf, string run)
    {
        var doc = PdfDocument.Load(pdf);
        // Bounds[0] is the left edge; Single throws unless exactly one item has exactly this text.
        return ContentGeometry.Extract(doc, doc.Pages[0], new()).Single(i => i.Text == run).Bounds[0];
    }

    private static List<(int, int)> Images(byte[] pdf) =>
        PdfImageEditor.FindImages(new MemoryStream(pdf)).Images.Select(i => (i.PixelWidth, i.PixelHeight)).ToList();

    private static byte[] Fr(byte[] pdf, string find, string repl, PdfFindReplaceOptions? o, out PdfFindReplaceResult r)
    {
        var output = new MemoryStream();
        // A null options argument leaves the defaults to Execute.
        r = PdfFindReplace.Execute(new MemoryStream(pdf), output, find, repl, o);
        return output.ToArray();
    }

    /// <summary>
    /// Three components per pixel.
    /// </summary>
    private static byte[] Jpeg(int w, int h) => JpegEncoder.Encode(Pixels(w, h), w, h, 3, 90);

    private static byte[] Png(int w, int h) => PngEncoder.EncodeRgb(Pixels(w, h), w, h);

    /// <summary>
    /// Each byte is its index times 7, wrapping at 256, which gives varied pixel data.
    /// </summary>
    private static byte[] Pixels(int w, int h) => Enumerable.Range(0, w * h * 3).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>A two-colour logo (triangle over a bar) drawn with paths at (x, 600).</summary>
    private static string Logo(int x) => $"0 0 1 rg {x} 600 m {x + 50} 600 l {x + 25} 640 l h f 1 0 0 rg {x + 5} 588 40 8 re f ";

    /// <summary>A one-page PDF with the given content and Helvetica as /F1 in the given encoding.</summary>
    private static byte[] Raw(string content, string encoding = "/WinAnsiEncoding", bool inherit = false)
    {
        // Goes on the page, or on the page tree when inherit is set.
        string res = "/Resources << /Font << /F1 5 0 R >> >>";
        // Objects are 1 catalog, 2 page tree, 3 page, 4 content and 5 font. /Length counts
        // characters, which must be single-byte under Latin-1.
        string[] objs =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [3 0 R] /Count 1 {(inherit ? res : "")} >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] {(inherit ? "" : res)} /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            $"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding {encoding} >>",
        ];
        return Doc(objs);
    }

    /// <summary>A classic-xref PDF of the given objects, numbered from 1; object 1 is the catalog.</summary>
    private static byte[] Doc(params string[] objs)
    {
        var sb = new StringBuilder("%PDF-1.4\n");
        // Records each object's offset before appending it.
        var offsets = objs.Select((o, i) => { int at = sb.Length; sb.Append($"{i + 1} 0 obj\n{o}\nendobj\n"); return at; }).ToList();
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        offsets.ForEach(o => sb.Append($"{o:D10} 00000 n \n"));
        // /Size counts entry 0 too.
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
