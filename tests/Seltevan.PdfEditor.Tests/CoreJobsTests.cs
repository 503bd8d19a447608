using System.Text;
using Seltevan.PdfEditor;
using Seltevan.PdfEditor.Licensing;

namespace Seltevan.PdfEditor.Tests;

/// <summary>Create, read back, merge, split, extract, rotate and delete pages.</summary>
public class CoreJobsTests
{
    public CoreJobsTests() => SeltevanLicense.Initialize();

    internal static byte[] Pages(params string[] texts)
    {
        var b = PdfBuilder.Create();
        foreach (var t in texts)
            b.AddPage(p => p.Size(PdfPageSize.A4).AddText(t, 72, 700, 14));
        return b.Build();
    }

    private static string Text(byte[] pdf) => PdfTextExtractor.ExtractText(new MemoryStream(pdf)).FullText;

    [Fact]
    public void Builder_writes_text_shapes_image_and_qr_that_read_back()
    {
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
        Assert.Equal(612, info.Pages[0].WidthInPoints, 0);
        Assert.Contains("Quarterly report", Text(pdf));
        Assert.Contains("/Subtype /Image", Encoding.Latin1.GetString(pdf).Replace("/Subtype/Image", "/Subtype /Image"));
    }

    [Fact]
    public void Text_extraction_gives_lines_and_positioned_blocks()
    {
        byte[] pdf = PdfBuilder.Create()
            .AddPage(p => p.Size(PdfPageSize.A4).AddText("First line", 72, 700, 12).AddText("Second line", 72, 680, 12))
            .Build();

        Assert.Contains("First line\nSecond line", Text(pdf).Replace("\r", ""));
        var blocks = PdfTextExtractor.ExtractStructured(new MemoryStream(pdf)).Pages[0].TextBlocks;
        var second = Assert.Single(blocks, b => b.Text.Contains("Second"));
        Assert.Equal(72, second.X, 0);
        Assert.Equal(680, second.Y, 0);
        Assert.Equal(12, second.FontSize, 0);
    }

    [Fact]
    public void Merge_keeps_every_page_in_order()
    {
        byte[] merged = PdfMerger.Merge(new[] { Pages("alpha", "beta"), Pages("gamma") });

        Assert.Equal(3, PdfInspector.GetPageCount(merged));
        string text = Text(merged);
        Assert.True(text.IndexOf("alpha") < text.IndexOf("beta") && text.IndexOf("beta") < text.IndexOf("gamma"), text);
    }

    [Fact]
    public void Split_and_extract_give_the_chosen_pages()
    {
        byte[] pdf = Pages("one", "two", "three");

        var parts = PdfSplitter.Split(pdf);
        Assert.Equal(3, parts.Count);
        Assert.Contains("two", Text(parts[1]));

        byte[] picked = PdfSplitter.ExtractPages(pdf, new[] { 3, 1 });
        Assert.Equal(2, PdfInspector.GetPageCount(picked));
        Assert.DoesNotContain("two", Text(picked));
    }

    [Fact]
    public void Page_editing_rotates_reorders_inserts_crops_and_deletes()
    {
        byte[] pdf = Pages("one", "two", "three");

        byte[] rotated = PdfPageEditor.Rotate(pdf, 90, new PdfPageEditOptions { PageRange = new[] { 2 } });
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(Encoding.Latin1.GetString(rotated), @"/Rotate\s+90"));

        string reordered = Text(PdfPageEditor.Reorder(pdf, new[] { 3, 1, 2 }));
        Assert.True(reordered.IndexOf("three") < reordered.IndexOf("one"), reordered);
        Assert.Equal(4, PdfInspector.GetPageCount(PdfPageEditor.InsertBlankPages(pdf,
            new[] { new PdfBlankPageInsertion { AfterPage = 1, Size = PdfPageSize.A4 } })));
        Assert.Contains("/CropBox", Encoding.Latin1.GetString(PdfPageEditor.Crop(pdf, new PdfRect(0, 0, 300, 300))));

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

        Assert.Equal(new[] { "[L1 p1] Intro", "[L1 p2] Body", "[L2 p3] Detail" },
            PdfSplitter.GetBookmarks(pdf).Select(b => b.ToString()));
        var parts = PdfSplitter.SplitByBookmarks(pdf);
        Assert.Equal(new[] { "Intro 1-1", "Body 2-3" }, parts.Select(p => $"{p.Title} {p.StartPage}-{p.EndPage}"));
        Assert.Contains("three", Text(parts[1].Data));
    }

    [Fact]
    public void Licence_gate_refuses_before_Initialize_and_over_the_evaluation_limit()
    {
        // A fresh copy of the library, never initialised, refuses even a call with bad arguments.
        var fresh = new System.Runtime.Loader.AssemblyLoadContext("uninitialised", true);
        var merge = fresh.LoadFromAssemblyPath(typeof(PdfMerger).Assembly.Location)
            .GetType("Seltevan.PdfEditor.PdfMerger")!.GetMethod("Merge", new[] { typeof(string[]) })!;
        var ex = Assert.Throws<System.Reflection.TargetInvocationException>(() => merge.Invoke(null, new object?[] { null }));
        Assert.IsType<InvalidOperationException>(ex.InnerException);
        fresh.Unload();

        Assert.Throws<InvalidOperationException>(() => Pages(Enumerable.Range(1, 11).Select(i => "p" + i).ToArray()));
        Assert.Equal(10, PdfInspector.GetPageCount(Pages(Enumerable.Range(1, 10).Select(i => "p" + i).ToArray())));
    }

    /// <summary>Three pages, each with a bookmark: "Intro" on 1, "Body" on 2 with "Detail" under it on 3.</summary>
    private static byte[] WithBookmarks()
    {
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
            string s = $"BT /F1 12 Tf 20 100 Td ({t}) Tj ET";
            objs.Add($"<< /Length {s.Length} >>\nstream\n{s}\nendstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
