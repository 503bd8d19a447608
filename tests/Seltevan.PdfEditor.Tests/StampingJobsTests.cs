/*
 * Runs each stamping and document job end to end on small PDFs, then reads the result back through
 * the library's own extractor, inspector and object model instead of comparing bytes. Inputs come
 * from Pages (imported statically from CoreJobsTests), from PdfBuilder, or from Doc. Doc builds
 * classic-xref files from literal object strings, so tests can set up cases such as resources
 * inherited from the page tree or radio groups. Text, Raw, Content and Items turn an output into
 * extracted text, bytes as a Latin-1 string, one page's content stream, or per-page counts of
 * content items.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Seltevan.PdfEditor.Engine;
using Seltevan.PdfEditor.Licensing;
using static Seltevan.PdfEditor.Tests.CoreJobsTests;

namespace Seltevan.PdfEditor.Tests;

/// <summary>Watermark, Bates, QR, forms, signature image, signing, security, PDF/A, optimize, n-up.</summary>
public class StampingJobsTests
{
    /// <summary>
    /// Initialises the licence before every test, since xUnit builds a new instance for each.
    /// </summary>
    public StampingJobsTests() => SeltevanLicense.Initialize();

    [Theory]
    [InlineData(WatermarkPosition.Top, 700, 842)]
    [InlineData(WatermarkPosition.Bottom, 0, 100)]
    [InlineData(WatermarkPosition.Center, 415, 425)]
    [InlineData(WatermarkPosition.Across, 360, 380)]
    public async Task Watermark_lands_at_its_position_on_the_pages_in_range(WatermarkPosition pos, double minY, double maxY)
    {
        // PageRange is 1-based: [2] stamps only the middle page, which is index 1 in the extracted
        // pages below.
        byte[] pdf = await PdfWatermark.AddTextAsync(Pages("one", "two", "three"), "DRAFT", new PdfWatermarkOptions
        { Position = pos, Opacity = 0.5, TextColor = PdfColor.Red, PageRange = new[] { 2 } });

        var pages = PdfTextExtractor.ExtractStructured(new MemoryStream(pdf)).Pages;
        Assert.DoesNotContain("DRAFT", pages[0].Text + pages[2].Text);
        var mark = Assert.Single(pages[1].TextBlocks, b => b.Text.Contains("DRAFT"));
        Assert.InRange(mark.Y, minY, maxY);
        // An opacity of 0.5 must appear as a /ca fill alpha in an ExtGState. Red must appear as "1
        // 0 0 rg" in page 2's content stream.
        Assert.Contains("/ca 0.5", Raw(pdf));
        Assert.Contains("1 0 0 rg", Content(pdf, 1));

        // A second pass leaves the first one's opacity alone: page 2 then paints with both.
        var doc = PdfDocument.Load(await PdfWatermark.AddTextAsync(pdf, "COPY", new PdfWatermarkOptions { Opacity = 0.3 }));
        // Resources are looked up with inheritance, because they may sit on the page tree rather
        // than on the page.
        var gs = (PdfDict)doc.ResolveIfRef(((PdfDict)doc.GetInheritedAttribute(doc.Pages[1].PageDict, "Resources")).Get("ExtGState")!);
        Assert.Equal(new[] { 0.3, 0.5 }, gs.Entries.Values.Select(v => ((PdfReal)((PdfDict)doc.ResolveIfRef(v)).Get("ca")!).Value).Order());
    }

    [Fact]
    public async Task Bates_numbers_the_pages_in_range_and_pairs_a_qr_code()
    {
        // Numbers count from page 1 even though it is outside the range: page 1 would be 7 and is
        // not stamped, so pages 2 and 3 get 8 and 9. Digits 4 pads them to DOC-0008.
        var opts = new BatesStampOptions { Prefix = "DOC-", StartNumber = 7, Digits = 4, PageRange = new[] { 2, 3 } };
        string text = Text(await PdfBatesStamp.ApplyBatesStampAsync(Pages("one", "two", "three"), opts));
        Assert.DoesNotContain("DOC-0007", text);
        Assert.Contains("DOC-0008", text);
        Assert.Contains("DOC-0009", text);

        opts.QrCode = new QrStampOptions();
        var output = new MemoryStream();
        var result = PdfBatesStamp.ApplyBatesStamp(new MemoryStream(Pages("one", "two", "three")), output, opts);
        // FirstNumber 8 confirms the skipped first page still used up number 7.
        Assert.Equal((8, 9, 2), (result.FirstNumber, result.LastNumber, result.PagesStamped));
        Assert.Contains("DOC-0009", Text(output.ToArray()));
        // The QR modules are filled paths, on the numbered pages only.
        int[] paths = Items(output.ToArray(), ContentItemKind.Path);
        Assert.Equal(new[] { 0, 2, 2 }, paths);   // background square and the modules

        // A page that inherits /Resources from the page tree keeps its own font /F1 beside /_BatF.
        var inh = PdfDocument.Load(await PdfBatesStamp.ApplyBatesStampAsync(Doc(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R >>",
            "<< /Length 33 >>\nstream\nBT /F1 12 Tf 72 600 Td (Hi) Tj ET\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"), new BatesStampOptions()));
        // F1 must still be listed first beside _BatF. The stamp has to merge into the inherited
        // font dictionary, or the page's own "BT /F1 ..." content would lose its font.
        var inhRes = (PdfDict)inh.GetInheritedAttribute(inh.Pages[0].PageDict, "Resources");
        Assert.Equal(new[] { "F1", "_BatF" }, ((PdfDict)inh.ResolveIfRef(inhRes.Get("Font")!)!).Entries.Keys);
    }

    [Fact]
    public async Task Qr_stamp_draws_one_code_per_page_in_the_corner_and_validate_rejects_oversized_content()
    {
        var output = new MemoryStream();
        var result = await PdfQrStamp.ApplyQrStampAsync(new MemoryStream(Pages("one", "two")), output,
            new QrStampOptions { Content = "doc {Page}/{PageCount}", Position = QrPosition.BottomRight, MarginInches = 0.5 });

        Assert.Equal(2, result.CodesDrawn);
        Assert.Equal(new[] { "doc 1/2", "doc 2/2" }, result.Codes.Select(c => c.Content));
        // A margin of 0.5 inch is 36 pt. BottomRight puts the code's right edge 36 pt inside the
        // 595.28-wide page and its bottom at 36; {Page} and {PageCount} are expanded per page.
        Assert.Equal(595.28 - 36, result.Codes[0].Bounds.X + result.Codes[0].Bounds.Width, 0);
        Assert.Equal(36, result.Codes[0].Bounds.Y, 0);
        Assert.Contains("two", Text(output.ToArray()));

        Assert.True(PdfQrStamp.Validate("https://example.test/a").IsValid);
        // 5000 bytes exceeds 2953, the largest a QR symbol can hold in byte mode.
        Assert.False(PdfQrStamp.Validate(new string('x', 5000)).IsValid);
    }

    [Fact]
    public void Form_fields_are_listed_filled_and_flattened()
    {
        // Fields come back in /Fields order. /Ff 131072 sets the Combo flag, which makes the /Ch
        // field a dropdown.
        var fields = PdfFormFiller.GetFields(Form());
        Assert.Equal(new[] { PdfFormFieldType.Text, PdfFormFieldType.Checkbox, PdfFormFieldType.Dropdown, PdfFormFieldType.Signature },
            fields.Select(f => f.Type));
        Assert.Equal(new[] { "Red", "Green" }, fields[2].Options);

        var output = new MemoryStream();
        var result = PdfFormFiller.Fill(new MemoryStream(Form()), output,
            new Dictionary<string, string> { ["Name"] = "Ann Lee", ["Agree"] = "Yes", ["Colour"] = "Green", ["Nope"] = "x" });
        // "Nope" names no field. It is reported in NotFoundFieldNames instead of throwing, so
        // three of the four values count as filled.
        Assert.Equal(3, result.FieldsFilled);
        Assert.Equal("Nope", Assert.Single(result.NotFoundFieldNames));
        var filled = PdfFormFiller.GetFields(output.ToArray()).ToDictionary(f => f.Name, f => f.Value);
        Assert.Equal(("Ann Lee", "Yes", "Green"), (filled["Name"], filled["Agree"], filled["Colour"]));

        // Flattening removes every field while the values stay on the page as text.
        byte[] flat = PdfFormFiller.Flatten(output.ToArray());
        Assert.Empty(PdfFormFiller.GetFields(flat));
        Assert.Contains("Ann Lee", Text(flat));
        // Each character of the value is one WinAnsi byte in the generated appearance.
        Assert.Contains("Zoë €5", Text(PdfFormFiller.Flatten(PdfFormFiller.Fill(Form(), new Dictionary<string, string> { ["Name"] = "Zoë €5" }))));

        // A radio group on a page that inherits its /Resources: picking B turns the kids' /AS to Off and B,
        // and flattening keeps the inherited /F1 beside the painted widgets.
        const string kidWidget = "/Type /Annot /Subtype /Widget /Parent 4 0 R /P 3 0 R";
        // /Ff 49152 sets the Radio and NoToggleToOff flags. Each kid's on-state is the non-Off key
        // in its /AP /N, so choosing B selects object 6 and turns object 5 Off.
        byte[] radio = Doc(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 /Resources << /Font << /F1 8 0 R >> >> >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [5 0 R 6 0 R] /Contents 9 0 R >>",
            "<< /FT /Btn /Ff 49152 /T (Pick) /V /A /Kids [5 0 R 6 0 R] >>",
            $"<< {kidWidget} /Rect [72 700 86 714] /AS /A /AP << /N << /A 7 0 R /Off 7 0 R >> >> >>",
            $"<< {kidWidget} /Rect [72 680 86 694] /AS /Off /AP << /N << /B 7 0 R /Off 7 0 R >> >> >>",
            "<< /Type /XObject /Subtype /Form /BBox [0 0 14 14] /Length 3 >>\nstream\n0 g\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Length 33 >>\nstream\nBT /F1 12 Tf 72 600 Td (Hi) Tj ET\nendstream");
        byte[] picked = PdfFormFiller.Fill(radio, new Dictionary<string, string> { ["Pick"] = "B" });
        var pickedDoc = PdfDocument.Load(picked);
        Assert.Equal(new[] { "Off", "B" }, new[] { 5, 6 }.Select(n => ((PdfDict)pickedDoc.ResolveObject(new PdfRef(n, 0))).GetName("AS")));
        var flattenedDoc = PdfDocument.Load(PdfFormFiller.Flatten(picked));
        var res = (PdfDict)flattenedDoc.GetInheritedAttribute(flattenedDoc.Pages[0].PageDict, "Resources");
        // The widget appearance stream ("0 g") uses no font, so after flattening F1 remains the
        // only font entry.
        Assert.Equal(new[] { "F1" }, ((PdfDict)flattenedDoc.ResolveIfRef(res.Get("Font")!)!).Entries.Keys);
    }

    [Fact]
    public void Signature_image_fills_the_named_signature_field()
    {
        // The field's /Rect [300 100 500 160] gives X 300 and width 500 - 300 = 200.
        var field = Assert.Single(PdfSignatureImage.GetSignatureFields(Form()));
        Assert.Equal(("Sign", 1, 300.0, 200.0), (field.Name, field.PageNumber, field.Rect.X, field.Rect.Width));

        // A 16x8, three-channel image encoded from an all-zero buffer.
        byte[] jpeg = JpegEncoder.Encode(new byte[16 * 8 * 3], 16, 8, 3, 90);
        byte[] signed = PdfSignatureImage.Fill(Form(), jpeg, new PdfSignatureImageOptions { FieldName = "Sign", FlattenAfterFill = true });
        // After flattening, page 1 holds exactly one image: the signature JPEG.
        Assert.Equal(1, Items(signed, ContentItemKind.Image)[0]);
        Assert.Throws<ArgumentException>(() => PdfSignatureImage.Fill(Form(), jpeg, new PdfSignatureImageOptions { FieldName = "Missing" }));
    }

    [Fact]
    public void Signed_pdf_verifies_and_a_changed_byte_fails_verification()
    {
        // The certificate is valid from a day earlier, so its start date never falls after the
        // signing time.
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        byte[] signed = PdfSigner.Sign(Pages("contract"), new PdfSignOptions { Certificate = cert, Reason = "Approval", Visible = true });

        // The self-signed certificate is not trusted, so the file counts as not valid, but the
        // signature itself checks out.
        var info = PdfSigner.Verify(signed);
        Assert.True(info.IsSigned);
        // StartsWith is used because the message goes on past this prefix, as the checks below
        // show.
        Assert.StartsWith("Signature is cryptographically valid", info.ValidationMessage);
        Assert.Equal("Approval", info.Reason);
        Assert.Contains("CN=Test Signer", info.CertificateSubject);
        Assert.Single(PdfSigner.VerifyAll(signed));
        Assert.Contains("contract", Text(signed));

        // Bytes added after signing are not covered by the signature, so it no longer counts as
        // valid; a second signature covers them, the first one then covers only its revision.
        byte[] appended = [.. signed, .. "% added later\n"u8];
        Assert.StartsWith("Signature byte range does not cover the whole document", PdfSigner.Verify(appended).ValidationMessage);
        // Re-signing the signed file adds a second signature. twice[0] is the first signature,
        // whose byte range now ends before the appended revision.
        var twice = PdfSigner.VerifyAll(PdfSigner.Sign(signed, new PdfSignOptions { Certificate = cert }));
        Assert.Equal(2, twice.Count);
        Assert.StartsWith("Signature byte range does not cover the whole document", twice[0].ValidationMessage);
        Assert.StartsWith("Signature is cryptographically valid", twice[1].ValidationMessage);

        // Raw maps one char to one byte, so the index is also the byte offset. Flipping "A" to "a"
        // in /Reason changes bytes inside the signed range and breaks the digest.
        int at = Raw(signed).IndexOf("Approval");
        signed[at] = (byte)'a';
        Assert.StartsWith("Signature verification failed", PdfSigner.Verify(signed).ValidationMessage);

        // A location in letters beyond Latin-1 is written as UTF-16 and reads back as given.
        var located = PdfSigner.Sign(Pages("contract"), new PdfSignOptions { Certificate = cert, Location = "Lĩnh Łódź" });
        Assert.Equal("Lĩnh Łódź", PdfSigner.Verify(located).Location);

        // ECDSA signatures are random; about one in 256 DER encodings ends in a zero byte, and it must verify too.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ecCert = new CertificateRequest("CN=EC", ec, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        byte[] page = Pages("contract");
        // Signs again until the DER blob in /Contents ends in a zero byte, then checks that it
        // still verifies. The n < 5000 assertion bounds the loop.
        for (int n = 0; ; n++)
        {
            Assert.True(n < 5000);
            byte[] s = PdfSigner.Sign(page, new PdfSignOptions { Certificate = ecCert });
            string raw = Raw(s);
            // "/Contents <" is 11 chars long, so hexStart is the first hex digit of the signature.
            int hexStart = raw.IndexOf("/Contents <") + 11;
            byte[] head = Convert.FromHexString(raw.Substring(hexStart, 8));   // 30 82 hi lo
            // A SEQUENCE with a two-byte length spans 4 + (hi<<8|lo) bytes, so its last byte's two
            // hex digits begin 2 chars before 2 x that length. For a length of 0x04F0, that is
            // hexStart + 2534.
            if (raw.Substring(hexStart + 2 * (4 + (head[2] << 8 | head[3])) - 2, 2) != "00") continue;
            Assert.StartsWith("Signature is cryptographically valid", PdfSigner.Verify(s).ValidationMessage);
            break;
        }
    }

    [Fact]
    public void Encrypted_pdf_reports_its_encryption_opens_with_the_password_and_refuses_a_wrong_one()
    {
        // Both passwords are set, and each one is checked below as opening the file.
        byte[] enc = PdfSecurity.Encrypt(Pages("secret page"), new PdfEncryptOptions { UserPassword = "u", OwnerPassword = "o" });

        var info = PdfSecurity.GetEncryptionInfo(enc);
        Assert.True(info.IsEncrypted);
        Assert.True(info.KeyLengthBits >= 128);
        Assert.Contains("secret page", Text(PdfSecurity.Decrypt(enc, "u")));
        Assert.Contains("secret page", Text(PdfSecurity.Decrypt(enc, "o")));
        // Decryption yields an unencrypted file, not a re-encrypted one.
        Assert.False(PdfSecurity.GetEncryptionInfo(PdfSecurity.Decrypt(enc, "u")).IsEncrypted);
        Assert.Throws<InvalidOperationException>(() => PdfSecurity.Decrypt(enc, "wrong"));
        // Without an owner password the open password is needed all the same.
        byte[] userOnly = PdfSecurity.Encrypt(Pages("secret page"), new PdfEncryptOptions { UserPassword = "u" });
        Assert.Throws<InvalidOperationException>(() => PdfSecurity.Decrypt(userOnly, ""));
    }

    [Fact]
    public void PdfA_conversion_gives_a_file_that_validates()
    {
        // No fonts: PdfBuilder always lists Helvetica, which is not embedded.
        byte[] pdf = Doc("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R >>", "<< /Length 18 >>\nstream\n72 600 100 50 re f\nendstream");
        Assert.Contains(PdfAConverter.Validate(pdf).Violations, v => v.Code == "NO_XMP");

        byte[] pdfa = PdfAConverter.Convert(pdf);
        var check = PdfAConverter.Validate(pdfa);
        // On failure the assertion message lists every violation's code and message.
        Assert.True(check.IsCompliant, string.Join("; ", check.Violations.Select(v => v.Code + " " + v.Message)));
        Assert.Equal(612, PdfInspector.Inspect(new MemoryStream(pdfa)).Pages.Single().WidthInPoints);
        // Under a culture with another calendar the XMP dates keep the Gregorian year.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH defaults to the Buddhist calendar, whose year runs 543 ahead of the Gregorian one.
        // The finally block restores the culture for other tests on the same thread.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try { Assert.Contains($"<xmp:CreateDate>{DateTime.UtcNow.Year}-", Raw(PdfAConverter.Convert(pdf))); }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        // A font that is not embedded cannot be mended by conversion.
        Assert.Contains(PdfAConverter.Validate(PdfAConverter.Convert(Pages("text"))).Violations, v => v.Code == "UNEMBEDDED_FONT");
    }

    [Fact]
    public void Optimize_merges_duplicates_strips_metadata_and_downsamples_jpeg()
    {
        // The byte pattern varies from pixel to pixel, so the 600x600 JPEG stays large.
        var px = new byte[600 * 600 * 3];
        for (int i = 0; i < px.Length; i++) px[i] = (byte)(i * 7 % 251);
        byte[] jpeg = JpegEncoder.Encode(px, 600, 600, 3, 90);
        // The same JPEG is placed twice at 72 pt (1 inch), which is 600 DPI. It should merge into
        // one copy and be downsampled once, to 150 px.
        byte[] pdf = PdfBuilder.Create().WithMetadata(m => m.Title("Big"))
            .AddPage(p => p.Size(PdfPageSize.A4).AddText("first", 72, 700, 14).AddImage(jpeg, 72, 500, 72, 72))
            .AddPage(p => p.Size(PdfPageSize.A4).AddText("second", 72, 700, 14).AddImage(jpeg, 72, 500, 72, 72))
            .Build();

        byte[] small = PdfOptimizer.Optimize(pdf, new PdfOptimizeOptions
        { RemoveMetadata = true, DownsampleImages = true, MaxImageDpi = 150 }, out var result);

        // At least one, because other identical objects between the pages may also merge.
        Assert.True(result.DuplicatesRemoved >= 1);
        Assert.Equal(1, result.ImagesDownsampled);
        Assert.True(small.Length < pdf.Length / 2);
        var info = PdfInspector.Inspect(new MemoryStream(small));
        Assert.Null(info.Title);
        Assert.Equal(2, info.PageCount);
        Assert.Contains("second", Text(small));

        // The merged copy is sized for the larger of the two placements: 144 pt at 150 DPI is 300 px.
        byte[] twoSizes = PdfBuilder.Create()
            .AddPage(p => p.Size(PdfPageSize.A4).AddImage(jpeg, 72, 500, 72, 72))
            .AddPage(p => p.Size(PdfPageSize.A4).AddImage(jpeg, 72, 500, 144, 144))
            .Build();
        var merged = PdfDocument.Load(PdfOptimizer.Optimize(twoSizes, new PdfOptimizeOptions { DownsampleImages = true, MaxImageDpi = 150 }));
        // Every image XObject on both pages must have width 300, so the page with the 72 pt
        // placement also points at the single kept copy.
        Assert.All(merged.Pages, page => Assert.All(((PdfDict)merged.ResolveIfRef(((PdfDict)merged.ResolveIfRef(page.PageDict.Get("Resources"))!).Get("XObject"))!).Entries,
            kv => Assert.Equal(300, ((PdfStream)merged.ResolveIfRef(kv.Value)!).Dict.GetInt("Width"))));

        // A downsampled image whose ICC colour space is a merged duplicate points at the kept copy.
        const string icc = "<< /N 3 /Length 4 >>\nstream\nicc!\nendstream";
        // Objects 5 and 6 are identical ICC streams: the image uses 6 and the page's colour space
        // uses 5. /Length values are exact byte counts; the JPEG is written as Latin-1, one char
        // per byte.
        byte[] withIcc = Doc("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 7 0 R /Resources << /XObject << /Im1 4 0 R >> /ColorSpace << /C0 [/ICCBased 5 0 R] >> >> >>",
            $"<< /Type /XObject /Subtype /Image /Width 600 /Height 600 /BitsPerComponent 8 /ColorSpace [/ICCBased 6 0 R] /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n{Encoding.Latin1.GetString(jpeg)}\nendstream",
            icc, icc, "<< /Length 31 >>\nstream\nq 72 0 0 72 72 500 cm /Im1 Do Q\nendstream");
        var optimizedDoc = PdfDocument.Load(PdfOptimizer.Optimize(withIcc, new PdfOptimizeOptions { DownsampleImages = true, MaxImageDpi = 150 }, out result));
        Assert.Equal(1, result.ImagesDownsampled);
        var img = (PdfStream)optimizedDoc.ResolveObject(new PdfRef(4, 0));
        // Resolving to a stream shows the rewritten image's ICC reference leads to a surviving
        // object after the duplicates merge.
        Assert.IsType<PdfStream>(optimizedDoc.ResolveIfRef(((PdfArray)img.Dict.Get("ColorSpace")!)[1]));
    }

    [Fact]
    public void NUp_puts_several_pages_on_each_sheet()
    {
        // Pages flow across inputs: 3 + 1 pages in 2x1 slots fill two sheets.
        byte[] sheets = PdfImposer.NUp(new[] { Pages("a1", "a2", "a3"), Pages("b1") }, new ImpositionOptions { Rows = 2, Columns = 1 });
        Assert.Equal(2, PdfInspector.GetPageCount(sheets));
        string text = Text(sheets);
        Assert.All(new[] { "a1", "a2", "a3", "b1" }, t => Assert.Contains(t, text));

        // GetTempFileName creates both files. They are deleted before the assertions, so a failed
        // assertion leaves nothing behind.
        string src = Path.GetTempFileName(), dst = Path.GetTempFileName();
        File.WriteAllBytes(src, Pages("one", "two", "three", "four", "five"));
        // Five pages at four per sheet make two sheets, and landscape A4 is 842 x 595 pt.
        PdfImposer.NUpToFile(new[] { src }, dst, new ImpositionOptions { Rows = 2, Columns = 2, SheetSize = PdfPageSize.A4, Landscape = true });
        var info = PdfInspector.Inspect(dst);
        File.Delete(src); File.Delete(dst);
        Assert.Equal(2, info.PageCount);
        Assert.Equal((842, 595), ((int)Math.Round(info.Pages[0].WidthInPoints), (int)Math.Round(info.Pages[0].HeightInPoints)));
    }

    private static string Text(byte[] pdf) => PdfTextExtractor.ExtractText(new MemoryStream(pdf)).FullText;

    private static string Raw(byte[] pdf) => Encoding.Latin1.GetString(pdf);

    /// <summary>
    /// pageIndex is 0-based and returns that page's content bytes as a Latin-1 string.
    /// </summary>
    private static string Content(byte[] pdf, int pageIndex)
    {
        var doc = PdfDocument.Load(pdf);
        return Encoding.Latin1.GetString(doc.GetPageContentStreamData(doc.Pages[pageIndex]));
    }

    /// <summary>Per page, the number of content items of the given kind (forms followed).</summary>
    private static int[] Items(byte[] pdf, ContentItemKind kind)
    {
        var doc = PdfDocument.Load(pdf);
        // Each page is counted separately, so one array element corresponds to one page in order.
        return doc.Pages.Select(p => ContentGeometry.Extract(doc, p).Count(i => i.Kind == kind)).ToArray();
    }

    /// <summary>One page with a text field, a checkbox, a choice field and a signature field.</summary>
    private static byte[] Form()
    {
        // Each field dictionary is also its own widget. Objects 4-7 are listed both in /Fields and
        // in the page's /Annots.
        const string widget = "/Type /Annot /Subtype /Widget /P 3 0 R /DA (/Helv 10 Tf 0 g)";
        return Doc(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 5 0 R 6 0 R 7 0 R] /DA (/Helv 10 Tf 0 g) /DR << /Font << /Helv 8 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [4 0 R 5 0 R 6 0 R 7 0 R] /Resources << >> >>",
            $"<< /FT /Tx /T (Name) /Rect [72 700 272 720] {widget} >>",
            $"<< /FT /Btn /T (Agree) /V /Off /AS /Off /Rect [72 660 86 674] {widget} >>",
            $"<< /FT /Ch /Ff 131072 /T (Colour) /Opt [(Red) (Green)] /Rect [72 620 272 640] {widget} >>",
            $"<< /FT /Sig /T (Sign) /Rect [300 100 500 160] {widget} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
    }

    /// <summary>A classic-xref PDF of the given objects, numbered from 1; object 1 is the catalog.</summary>
    private static byte[] Doc(params string[] objs)
    {
        // Offsets come from the builder's char count, which matches byte positions only while
        // every char is at most U+00FF, as Latin-1 writes one byte each.
        var sb = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Length; i++)
        {
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // /Size is one more than the object count, to cover the free entry 0.
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
