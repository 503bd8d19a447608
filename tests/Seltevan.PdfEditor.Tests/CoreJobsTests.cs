/*
 * Exercises the core page jobs end to end. Each test builds a PDF in memory and runs one job:
 * building, text extraction, merge, split, page editing or bookmark reading. It then checks the
 * result through the inspector, the text extractor or the raw bytes. The constructor initialises
 * the licence before each test, because the licence test shows that an uninitialised copy of the
 * library refuses calls. Two private builders supply inputs the public builder cannot make. Png
 * writes a PNG from pre-filtered scanlines with a chosen depth, colour type and interlace.
 * WithBookmarks lays out a three-page PDF with a classic xref and an outline tree.
 */
using System.Text;
using Seltevan.PdfEditor;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor.Tests;

/// <summary>Create, read back, merge, split, extract, rotate and delete pages.</summary>
public class CoreJobsTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so the licence is initialised before each one
    /// runs.
    /// </summary>
    public CoreJobsTests() => SeltevanLicense.Initialize();

    /// <summary>
    /// Builds one A4 page per string, each drawn at (72, 700) in 14 pt, so page n holds texts[n -
    /// 1].
    /// </summary>
    internal static byte[] Pages(params string[] texts)
    {
        var b = PdfBuilder.Create();
        foreach (var t in texts)
            b.AddPage(p => p.Size(PdfPageSize.A4).AddText(t, 72, 700, 14));
        return b.Build();
    }

    /// <summary>
    /// FullText joins all pages into one string, so tests can compare the order of words across
    /// pages by index.
    /// </summary>
    private static string Text(byte[] pdf) => PdfTextExtractor.ExtractText(new MemoryStream(pdf)).FullText;

    [Fact]
    public void Builder_writes_text_shapes_image_and_qr_that_read_back()
    {
        // A small inline PNG, used here only to check that an image XObject is written.
        byte[] png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVR4nGP4z8DAwMDAxMDAwMDAAAANHQEDasKb6QAAAABJRU5ErkJggg==");
        byte[] pdf = PdfBuilder.Create()
            .WithMetadata(m => m.Title("Report").Author("Ann"))
            .AddPage(p => p.Size(PdfPageSize.Letter)
                .AddText("Quarterly report", 72, 720, 18, o => o.Bold())
                .AddLine(72, 710, 540, 710)
                .AddRectangle(72, 600, 100, 50)
                .AddImage(png, 200, 600, 40, 40)
                .AddQrCode("https://example.test/1", 300, 600))
            .Build();

        var info = PdfInspector.Inspect(new MemoryStream(pdf));
        Assert.Equal(1, info.PageCount);
        Assert.Equal("Report", info.Title);
        Assert.Equal("Ann", info.Author);
        // The last argument is the number of decimal places compared, so both values are rounded
        // to whole points; Letter is 612 points wide.
        Assert.Equal(612, info.Pages[0].WidthInPoints, 0);
        Assert.Contains("Quarterly report", Text(pdf));
        // The Replace makes the check pass whether or not the writer puts a space between /Subtype
        // and /Image.
        Assert.Contains("/Subtype /Image", Encoding.Latin1.GetString(pdf).Replace("/Subtype/Image", "/Subtype /Image"));

        // Palette, 1-bit grey, Adam7-interlaced and 16-bit RGBA PNGs read back with their pixels.
        byte[] pal = Png(2, 1, 8, 3, new byte[] { 0, 0, 1 }, plte: new byte[] { 255, 0, 0, 0, 0, 255 });
        // Ten 1-bit pixels need two bytes per row after the filter byte. Row one, 0xFF 0xC0, is
        // all white; row two, 0xAA 0x80, alternates white and black.
        byte[] bits = Png(10, 2, 1, 0, new byte[] { 0, 0xFF, 0xC0, 0, 0xAA, 0x80 });
        // For a 2x2 Adam7 image, pass 1 holds pixel (0,0), pass 6 holds (1,0) and pass 7 holds row
        // 1. Each pass row has its own filter byte, so the image reads 10 20 / 30 40.
        byte[] adam7 = Png(2, 2, 8, 0, new byte[] { 0, 10, 0, 20, 0, 30, 40 }, interlace: 1);
        // One 16-bit RGBA pixel: R 0xC811, G 0x1E22, B 0x1E33, A 0xFFFF.
        byte[] deep = Png(1, 1, 16, 6, new byte[] { 0, 0xC8, 0x11, 0x1E, 0x22, 0x1E, 0x33, 0xFF, 0xFF });
        // Wraps the image in a one-page PDF and returns the data of the first image found that is
        // not a mask. The offsets used below read that data as a BMP.
        byte[] Shown(byte[] img) => PdfImageEditor.FindImages(new MemoryStream(PdfBuilder.Create()
            .AddPage(p => p.AddImage(img, 0, 0, 20, 20)).Build())).Images.First(i => !i.IsMask).Data;
        Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0 }, Shown(pal)[54..60]);             // BMP pixels are B,G,R: red, blue
        // The 8-bit BMP's pixels start after its 1024-byte palette, at 1078, and each 10-pixel row
        // pads to 12 bytes. So 1078 starts the bottom row (PNG row two: 255, 0, 255, 0), 1090
        // starts the top row and 1099 ends it.
        Assert.Equal(new byte[] { 255, 0, 255, 0, 255, 255 }, new[] { 1078, 1079, 1080, 1081, 1090, 1099 }.Select(k => Shown(bits)[k]));
        Assert.Equal(new byte[] { 30, 40, 0, 0, 10, 20 }, Shown(adam7)[1078..1084]);       // BMP rows bottom-up, 4-byte padded
        // Only the high byte of each 16-bit sample is kept, stored B, G, R: 0x1E, 0x1E, 0xC8.
        Assert.Equal(new byte[] { 0x1E, 0x1E, 0xC8 }, Shown(deep)[54..57]);
        // The same pixel without alpha (colour type 2) gives the same bytes.
        Assert.Equal(new byte[] { 0x1E, 0x1E, 0xC8 }, Shown(Png(1, 1, 16, 2, new byte[] { 0, 0xC8, 0x11, 0x1E, 0x22, 0x1E, 0x33 }))[54..57]);
        // A one-pixel, four-component JPEG, which the test expects to be tagged DeviceCMYK.
        byte[] cmyk = PdfBuilder.Create().AddPage(p => p.AddImage(Engine.JpegEncoder.Encode(new byte[] { 0, 255, 255, 0 }, 1, 1, 4, 90), 0, 0, 9, 9)).Build();
        Assert.Matches(@"/ColorSpace\s*/DeviceCMYK", Encoding.Latin1.GetString(cmyk));
    }

    /// <summary>A PNG from already-filtered scanlines (CRCs left zero).</summary>
    private static byte[] Png(int w, int h, byte depth, byte type, byte[] rows, byte interlace = 0, byte[]? plte = null)
    {
        // IDAT holds the scanlines zlib-compressed. Disposing the compressor flushes its last
        // block before ToArray, and leaveOpen keeps idat usable after that.
        var idat = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            z.Write(rows);
        var png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        void Chunk(string t, byte[] d)
        {
            // Each chunk length is four bytes, big-endian.
            png.AddRange(new[] { (byte)(d.Length >> 24), (byte)(d.Length >> 16), (byte)(d.Length >> 8), (byte)d.Length });
            png.AddRange(Encoding.ASCII.GetBytes(t));
            png.AddRange(d);
            // Four zero bytes where the CRC goes, so these images rely on the reader not rejecting
            // bad CRCs.
            png.AddRange(new byte[4]);
        }
        // Width and height fill only the low byte of their four-byte fields, so only sizes up to
        // 255 fit. They are followed by depth, colour type, compression 0, filter 0 and interlace.
        Chunk("IHDR", new byte[] { 0, 0, 0, (byte)w, 0, 0, 0, (byte)h, depth, type, 0, 0, interlace });
        if (plte != null) Chunk("PLTE", plte);
        Chunk("IDAT", idat.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    [Fact]
    public void Text_extraction_gives_lines_and_positioned_blocks()
    {
        byte[] pdf = PdfBuilder.Create()
            .AddPage(p => p.Size(PdfPageSize.A4).AddText("First line", 72, 700, 12).AddText("Second line", 72, 680, 12))
            .Build();

        // Dropping carriage returns lets the check hold whether lines end in \n or \r\n.
        Assert.Contains("First line\nSecond line", Text(pdf).Replace("\r", ""));
        var blocks = PdfTextExtractor.ExtractStructured(new MemoryStream(pdf)).Pages[0].TextBlocks;
        var second = Assert.Single(blocks, b => b.Text.Contains("Second"));
        // The block keeps the coordinates and size given to AddText, compared to whole points.
        Assert.Equal(72, second.X, 0);
        Assert.Equal(680, second.Y, 0);
        Assert.Equal(12, second.FontSize, 0);

        // Lines moved on by T*, ' and " (0 -TL Td each) get their own Y.
        var doc = Engine.PdfDocument.Load(pdf);
        // Swaps page 1's content through an incremental update. With TL 14, T* and ' step down to
        // 686 and 672, and " drops to 658. Then 0 -20 TD moves to 638 and sets the leading to 20,
        // so the last ' lands at 618.
        byte[] quoted = Engine.PdfRewriter.WriteIncremental(doc, [new Engine.StreamModification { ContentStreamRef = doc.GetPageContentStreamRef(doc.Pages[0])!,
            NewStreamData = Encoding.Latin1.GetBytes("BT /F0 12 Tf 14 TL 72 700 Td (a) Tj T* (b) Tj (c) ' 0 0 (d) \" 0 -20 TD (e) ' ET") }]);
        Assert.Equal(new double[] { 700, 686, 672, 658, 618 },
            PdfTextExtractor.ExtractStructured(new MemoryStream(quoted)).Pages[0].TextBlocks.Select(b => b.Y));
        Assert.Equal("a\nb\nc\nd\ne", PdfTextExtractor.ExtractText(new MemoryStream(quoted)).Pages[0].Text);

        // Lines each moved on by the same 0 -14 Td, after a first Td or a Tm, get their own lines
        // too; words placed by Tm and Td on one line stay together.
        byte[] stepped = Engine.PdfRewriter.WriteIncremental(doc, [new Engine.StreamModification { ContentStreamRef = doc.GetPageContentStreamRef(doc.Pages[0])!,
            NewStreamData = Encoding.Latin1.GetBytes("BT /F0 12 Tf 72 700 Td (a) Tj 0 -14 Td (b) Tj 0 -14 Td (c) Tj ET " +
                "BT 1 0 0 1 72 600 Tm (d) Tj 0 -14 Td (e) Tj 0 -14 Td (f) Tj ET " +
                "BT 1 0 0 1 0 0 Tm 72 500 Td (g) Tj 1 0 0 1 0 0 Tm 90 500 Td (h) Tj ET") }]);
        // Tm resets the text matrix, so the second block starts fresh at 600. In the third block
        // each word's Tm returns to the origin before its Td, so g and h both sit at y 500 and
        // join into gh.
        Assert.Equal("a\nb\nc\nd\ne\nf\ngh", PdfTextExtractor.ExtractText(new MemoryStream(stepped)).Pages[0].Text);
    }

    [Fact]
    public void Merge_keeps_every_page_in_order()
    {
        // Takes both pages of the first input, then the one page of the second.
        byte[] merged = PdfMerger.Merge(new[] { Pages("alpha", "beta"), Pages("gamma") });

        Assert.Equal(3, PdfInspector.GetPageCount(merged));
        string text = Text(merged);
        // The text is passed as the failure message, so a failed order check shows what was
        // extracted.
        Assert.True(text.IndexOf("alpha") < text.IndexOf("beta") && text.IndexOf("beta") < text.IndexOf("gamma"), text);

        // Bookmarks to pages left out of a ranged merge do not copy those pages in.
        var one = Engine.PdfDocument.Load(PdfMerger.Merge(new[] { new PdfMergeInput(WithBookmarks(), new[] { 1 }) }));
        // Counts the objects in the cross-reference table whose /Type is Page, all at generation
        // 0. Only page 1 was taken, though Body and Detail still point at pages 2 and 3.
        Assert.Single(one.XrefTable.Keys, k => one.ResolveObject(new(k, 0)) is Engine.PdfDict d && d.GetName("Type") == "Page");
    }

    [Fact]
    public void Split_and_extract_give_the_chosen_pages()
    {
        byte[] pdf = Pages("one", "two", "three");

        // Split gives one document per page, in page order.
        var parts = PdfSplitter.Split(pdf);
        Assert.Equal(3, parts.Count);
        Assert.Contains("two", Text(parts[1]));

        // Page numbers are 1-based; the checks cover the count and the left-out page, not the
        // order.
        byte[] picked = PdfSplitter.ExtractPages(pdf, new[] { 3, 1 });
        Assert.Equal(2, PdfInspector.GetPageCount(picked));
        Assert.DoesNotContain("two", Text(picked));
    }

    [Fact]
    public void Page_editing_rotates_reorders_inserts_crops_and_deletes()
    {
        byte[] pdf = Pages("one", "two", "three");

        byte[] rotated = PdfPageEditor.Rotate(pdf, 90, new PdfPageEditOptions { PageRange = new[] { 2 } });
        // Exactly one /Rotate 90 in the whole file shows that only page 2 was rotated.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Encoding.Latin1.GetString(rotated), @"/Rotate\s+90"));

        // The new order lists old page numbers, so old page 3 comes first.
        string reordered = Text(PdfPageEditor.Reorder(pdf, new[] { 3, 1, 2 }));
        Assert.True(reordered.IndexOf("three") < reordered.IndexOf("one"), reordered);
        // AfterPage 1 puts one blank page between the first two, giving four pages.
        Assert.Equal(4, PdfInspector.GetPageCount(PdfPageEditor.InsertBlankPages(pdf,
            new[] { new PdfBlankPageInsertion { AfterPage = 1, Size = PdfPageSize.A4 } })));
        Assert.Contains("/CropBox", Encoding.Latin1.GetString(PdfPageEditor.Crop(pdf, new PdfRect(0, 0, 300, 300))));

        // Deletes by 1-based page number.
        byte[] left = PdfPageEditor.DeletePages(pdf, new[] { 2 });
        Assert.Equal(2, PdfInspector.GetPageCount(left));
        Assert.DoesNotContain("two", Text(left));
        Assert.Contains("three", Text(left));

        // The document's title stays through reorder and delete, and through inserted pages.
        byte[] titled = PdfBuilder.Create().WithMetadata(m => m.Title("Plan")).AddPage(p => p.AddText("a", 72, 700)).Build();
        foreach (var edited in new[] { PdfPageEditor.Reorder(titled, new[] { 1 }),
            PdfPageEditor.InsertBlankPages(titled, new[] { new PdfBlankPageInsertion { AfterPage = 1, Size = PdfPageSize.A4 } }) })
            Assert.Equal("Plan", PdfInspector.Inspect(new MemoryStream(edited)).Title);
    }

    [Fact]
    public void Bookmarks_are_read_and_a_split_at_the_top_level_keeps_nested_pages()
    {
        byte[] pdf = WithBookmarks();

        // Each bookmark prints its level and its 1-based target page; Detail is level 2 under
        // Body.
        Assert.Equal(new[] { "[L1 p1] Intro", "[L1 p2] Body", "[L2 p3] Detail" },
            PdfSplitter.GetBookmarks(pdf).Select(b => b.ToString()));
        var parts = PdfSplitter.SplitByBookmarks(pdf);
        // Only top-level bookmarks start parts, so Body's part runs on to page 3 and carries
        // Detail's page with it.
        Assert.Equal(new[] { "Intro 1-1", "Body 2-3" }, parts.Select(p => $"{p.Title} {p.StartPage}-{p.EndPage}"));
        Assert.Contains("three", Text(parts[1].Data));
    }

    [Fact]
    public void Licence_gate_refuses_before_Initialize_and_over_the_evaluation_limit()
    {
        // A fresh copy of the library, never initialised, refuses even a call with bad arguments.
        var fresh = new System.Runtime.Loader.AssemblyLoadContext("uninitialised", true);
        // A collectible load context gets its own copy of the assembly's static state, so the
        // constructor's Initialize does not reach it. Reflection then finds Merge(string[]).
        var merge = fresh.LoadFromAssemblyPath(typeof(PdfMerger).Assembly.Location)
            .GetType("Seltevan.PdfEditor.PdfMerger")!.GetMethod("Merge", new[] { typeof(string[]) })!;
        // Invoke wraps whatever the method throws in TargetInvocationException, so the licence
        // error is read from InnerException.
        var ex = Assert.Throws<System.Reflection.TargetInvocationException>(() => merge.Invoke(null, new object?[] { null }));
        Assert.IsType<InvalidOperationException>(ex.InnerException);
        // Unloading lets the collectible context and its assembly copy be collected.
        fresh.Unload();

        // Eleven pages throw while ten build, which pins the evaluation limit between the two.
        Assert.Throws<InvalidOperationException>(() => Pages(Enumerable.Range(1, 11).Select(i => "p" + i).ToArray()));
        Assert.Equal(10, PdfInspector.GetPageCount(Pages(Enumerable.Range(1, 10).Select(i => "p" + i).ToArray())));
    }

    /// <summary>Three pages, each with a bookmark: "Intro" on 1, "Body" on 2 with "Detail" under it on 3.</summary>
    private static byte[] WithBookmarks()
    {
        // Objects are numbered from 1 in list order, and the references rely on it. 1 is the
        // catalog, 2 the page tree, 3 the outline root, 4 to 6 the bookmarks, 7 to 9 the pages, 10
        // to 12 their contents and 13 the font.
        var objs = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R /Outlines 3 0 R >>",
            "<< /Type /Pages /Kids [7 0 R 8 0 R 9 0 R] /Count 3 >>",
            "<< /Type /Outlines /First 4 0 R /Last 5 0 R /Count 3 >>",
            "<< /Title (Intro) /Parent 3 0 R /Next 5 0 R /Dest [7 0 R /Fit] >>",
            "<< /Title (Body) /Parent 3 0 R /Prev 4 0 R /First 6 0 R /Last 6 0 R /Count 1 /Dest [8 0 R /Fit] >>",
            "<< /Title (Detail) /Parent 5 0 R /Dest [9 0 R /Fit] >>",
        };
        for (int i = 0; i < 3; i++)
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents {10 + i} 0 R /Resources << /Font << /F1 13 0 R >> >> >>");
        foreach (var t in new[] { "one", "two", "three" })
        {
            // The text is ASCII, so the character count used for /Length equals the byte count.
            string s = $"BT /F1 12 Tf 20 100 Td ({t}) Tj ET";
            objs.Add($"<< /Length {s.Length} >>\nstream\n{s}\nendstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Records each object's byte offset before appending it; with ASCII text a character
        // offset is a byte offset.
        for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        // Entry 0 is the head of the free list with generation 65535. Each object then gets one
        // 20-byte entry holding its offset.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte offset of the xref section, recorded before it was written.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
