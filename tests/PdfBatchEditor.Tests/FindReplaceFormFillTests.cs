/*
 * Runs the find-and-replace and form-fill services end to end on PDFs that the tests write into a
 * temporary folder. Each test builds its inputs with PdfBuilder or with the hand-made Form and Png
 * helpers. It then calls one service method with the argument shapes the pages use and reads the
 * written files back with the text extractor or the form reader. xUnit creates a new instance for
 * every test, so each test gets fresh services, a fresh message list and its own folder, which
 * Dispose deletes. The last two tests call the static pair-conflict and output-naming helpers
 * directly.
 */
using System.IO.Compression;
using System.Text;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Seltevan.PdfEditor;
using FindReplacePair = PdfBatchEditor.Models.FindReplacePair;

namespace PdfBatchEditor.Tests;

/// <summary>The find &amp; replace and form fill pages' jobs, through the services as the pages call them.</summary>
public class FindReplaceFormFillTests : IDisposable
{
    private const string Trial = "PDF Batch Editor trial mode: purchase at www.vendor-store.example";
    /// <summary>
    /// A uniquely named temp folder per test instance; every input and output of a test lives here.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pbe_frff_").FullName;
    /// <summary>
    /// Shared by both services, and read back by the pair-check test; it starts empty for each test
    /// because the instance is new.
    /// </summary>
    private readonly MessageService _messages = new();
    private readonly FindReplaceService _fr;
    private readonly FormFillService _forms;

    public FindReplaceFormFillTests()
    {
        Seltevan.PdfEditor.Licensing.SeltevanLicense.Initialize();
        // FindReplaceService needs a BackupService, which reads the user's settings through
        // SettingsService.
        _fr = new FindReplaceService(_messages, new BackupService(new SettingsService()));
        _forms = new FormFillService(_messages);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Text_is_replaced_in_two_files_written_with_the_suffix()
    {
        // Two one-page files, each holding "Alice" once, so two replacements are expected in
        // total.
        var files = new[] { "a.pdf", "b.pdf" }.Select(n => Item(Save(n, PdfBuilder.Create()
            .AddPage(p => p.AddText("Dear Alice, welcome", 72, 720)).Build()))).ToList();
        var pairs = new List<FindReplacePair> { new() { FindText = "Alice", ReplaceText = "Bob" } };

        // AddSuffix with "_edited" writes each output beside its source as name_edited.pdf.
        var result = await _fr.ExecuteAsync(files, pairs, OutputMode.AddSuffix, "_edited", "", true,
            true, Trial, new Progress<FindReplaceProgress>(), CancellationToken.None);

        Assert.Equal((2, 2), (result.FilesProcessed, result.TotalReplacements));
        foreach (var name in new[] { "a_edited.pdf", "b_edited.pdf" })
        {
            var text = Text(Path.Combine(_dir, name));
            Assert.Contains("Dear Bob", text);
            Assert.DoesNotContain("Alice", text);
            // The trial notice is stamped as text, so it shows up in extraction.
            Assert.Contains("trial mode", text);
        }
    }

    [Fact]
    public async Task An_image_is_replaced_in_the_places_the_scan_found_it()
    {
        var path = Save("img.pdf", PdfBuilder.Create().AddPage(p => p.AddImage(Png(3, 3), 100, 500, 60, 60)).Build());
        var found = await PdfImageEditor.FindImagesAsync(path, CancellationToken.None);
        // What ScanImagesAsync records for a card (it also makes a WPF thumbnail, which can't run here).
        var card = new ImageFindItem { Id = 1, Label = "Image 1", ReplacementImagePath = Save("new.png", Png(5, 4)) };
        // Maps the file to the indices of every image the scan found (here one);
        // ReplaceImagesAsync replaces the image only at these indices.
        card.FileImageIndices[path] = found.Images.Select(i => i.Index).ToArray();

        var result = await _fr.ReplaceImagesAsync([card], OutputMode.AddSuffix, "_edited", "", true,
            false, Trial, new Progress<FindReplaceProgress>(), CancellationToken.None);

        Assert.Equal((1, 1), (result.FilesProcessed, result.TotalReplacements));
        Assert.True(result.Elapsed > TimeSpan.Zero);
        var replaced = PdfImageEditor.FindImages(new MemoryStream(File.ReadAllBytes(Path.Combine(_dir, "img_edited.pdf"))));
        // The single image now has the replacement's width of 5 pixels instead of the original 3.
        Assert.Equal(5, Assert.Single(replaced.Images).PixelWidth);
    }

    [Fact]
    public async Task Batch_merge_of_two_csv_rows_gives_two_documents_named_by_the_pattern()
    {
        var template = Item(Save("letter.pdf", PdfBuilder.Create().AddPage(p => p.AddText("Dear NAME", 72, 720)).Build()));
        // The "#" line and the blank line are not data: the header is Name,Id and only Ann and Bob
        // become rows.
        var csv = Save("rows.csv", Encoding.UTF8.GetBytes("# people\nName,Id\nAnn,7\n\nBob,8\n"));
        // {Name} takes the row's Name column and {row} the 1-based data row number, so Ann gives
        // "Ann (#1)" and Bob, after the skipped blank line, "Bob (#2)".
        var pairs = new List<FindReplacePair> { new() { FindText = "NAME", ReplaceText = "{Name} (#{row})" } };
        var output = Path.Combine(_dir, "out");

        // The name pattern "{Name}_{Id}" gives Ann_7.pdf and Bob_8.pdf in the out folder, which
        // the test does not create beforehand.
        var result = await _fr.ExecuteBatchMergeAsync(template, csv, pairs, output, null, "{Name}_{Id}",
            false, Trial, new Progress<FindReplaceProgress>(), CancellationToken.None);

        Assert.Equal(2, result.FilesProcessed);
        // Order() makes the check independent of the directory listing order.
        Assert.Equal(new[] { "Ann_7.pdf", "Bob_8.pdf" }, Directory.GetFiles(output).Select(Path.GetFileName).Order());
        Assert.Contains("Dear Ann (#1)", Text(Path.Combine(output, "Ann_7.pdf")));
        Assert.Contains("Dear Bob (#2)", Text(Path.Combine(output, "Bob_8.pdf")));
    }

    [Fact]
    public async Task A_form_is_filled_with_single_values_and_flattened()
    {
        var file = Item(Save("form.pdf", Form()));
        // Fields come back in the form's /Fields order: the text field, then the checkbox.
        var fields = await _forms.GetFieldsAsync(file.FullPath, false, CancellationToken.None);
        Assert.Equal(new[] { "Name", "Agree" }, fields.Select(f => f.Name));
        // Only the text field gets a value and the checkbox keeps the value it was read with, so
        // FieldsFilled is 1.
        fields[0].Value = "Ann Lee";

        var result = await _forms.FillSingleAsync([file], fields, true, false, PdfFormFieldAlignment.Auto,
            OutputMode.AddSuffix, "_filled", "", true, false, Trial, new Progress<FormProgress>(), CancellationToken.None);

        Assert.Equal((1, 1), (result.FilesProcessed, result.FieldsFilled));
        var filled = File.ReadAllBytes(Path.Combine(_dir, "form_filled.pdf"));
        // After flattening the form has no fields, yet the value stays on the page as text.
        Assert.Empty(PdfFormFiller.GetFields(filled));
        Assert.Contains("Ann Lee", Text(Path.Combine(_dir, "form_filled.pdf")));
    }

    [Fact]
    public async Task A_form_is_filled_once_per_row_of_a_two_row_data_file()
    {
        var template = Item(Save("form.pdf", Form()));
        var fields = await _forms.GetFieldsAsync(template.FullPath, false, CancellationToken.None);
        // Columns are bound by header name; the third CSV column is mapped to no field, so the
        // audit reports it as unused.
        fields[0].MappedColumn = "Full name";
        fields[1].MappedColumn = "OK";
        // The quoted first value keeps its comma: "Lee, Ann" is one cell.
        var csv = Save("rows.csv", Encoding.UTF8.GetBytes("Full name,OK,Unused\n\"Lee, Ann\",yes,x\nBob,no,y\n"));
        var output = Path.Combine(_dir, "out");

        var result = await _forms.FillBatchAsync(template, csv, fields, false, false, PdfFormFieldAlignment.Auto,
            output, "_filled", null, null, false, Trial, new Progress<FormProgress>(), CancellationToken.None);

        Assert.Equal((2, 0), (result.FilesProcessed, result.FilesFailed));
        Assert.Equal((2, "Unused"), (result.BatchAudit!.DataRowsProcessed, Assert.Single(result.BatchAudit.UnusedCsvColumns)));
        // Batch outputs append the 1-based row number to the template name plus suffix:
        // form_filled_1.pdf and form_filled_2.pdf.
        var first = Values(Path.Combine(output, "form_filled_1.pdf"));
        var second = Values(Path.Combine(output, "form_filled_2.pdf"));
        Assert.Equal(("Lee, Ann", "Yes"), (first["Name"], first["Agree"]));
        // The checkbox turns "yes" into its Yes state and "no" into Off.
        Assert.Equal(("Bob", "Off"), (second["Name"], second["Agree"]));
    }

    [Fact]
    public void PairListCheck_flags_a_pair_that_finds_what_another_pair_writes()
    {
        // Pair 1 writes "big  dog" with two spaces and pair 2 searches "big dog"; pair 3 searches
        // "WOLF" case-sensitively while pair 2 writes lowercase "wolf".
        var pairs = new List<FindReplacePair>
        {
            new() { FindText = "cat", ReplaceText = "big  dog" },
            new() { FindText = "big dog", ReplaceText = "wolf" },
            new() { FindText = "WOLF", ReplaceText = "fox", IsCaseSensitive = true },
        };

        // Only #2 is flagged: the double space still matches a single one, while the
        // case-sensitive "WOLF" does not match the "wolf" that #2 writes.
        Assert.Equal(1, PairListCheck.Warn(pairs, _messages));
        Assert.StartsWith("Conflicting entries: pair #2 searches for \"big dog\"", _messages.GetMessages().Single().Message);
        Assert.Contains("#2 finds text that #1 writes", PairListCheck.SummaryNote(pairs));

        // Once it is case-insensitive, pair 3 finds what pair 2 writes, which adds a second
        // conflict.
        pairs[2].IsCaseSensitive = false;
        // Each conflict pairs the 1-based number of the searching pair with the numbers of the
        // pairs that write what it finds.
        Assert.Equal(new[] { (2, new List<int> { 1 }), (3, new List<int> { 2 }) },
            PairListCheck.ConflictingPairs(pairs).Select(c => (c.Pair, c.Writers)));
    }

    [Fact]
    public void OutputNaming_fills_column_and_row_tokens_and_reports_unknown_ones()
    {
        // Tokens are matched to columns after trimming and ignoring case, so "{ name }" binds to
        // Name, and the unknown {Nope} is reported.
        var plan = OutputNaming.BuildNamePlan("{ name }_{row}{Nope}-x", ["Name", "Id"], out var unknown);
        Assert.Equal(new[] { "Nope" }, unknown);
        // The value "A/B " is trimmed and {row} becomes 3, while {Nope} adds nothing. The flag is
        // true because column data went in, and the slash stays until SanitizeFileName turns it
        // into an underscore.
        Assert.Equal(("A/B_3-x", true), OutputNaming.BuildNameFromPlan(plan, ["A/B ", "7"], 3));
        Assert.Equal("A_B_3-x", OutputNaming.SanitizeFileName("A/B_3-x"));

        // Only blank data: the caller keeps its default name.
        var blank = OutputNaming.BuildNamePlan("pre_{Id}", ["Name", "Id"], out _);
        // Id holds only a space, so the result is the literal "pre_" and the flag is false.
        Assert.Equal(("pre_", false), OutputNaming.BuildNameFromPlan(blank, ["x", " "], 1));
        // A name made only of spaces and dots falls back to "record".
        Assert.Equal("record", OutputNaming.SanitizeFileName(" .. "));
    }

    private string Save(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private PdfFileItem Item(string path) => new() { Name = Path.GetFileName(path), FullPath = path, SourceRoot = _dir };

    /// <summary>
    /// Joins all pages' text with newlines; the bytes are read whole first, so no handle on the
    /// file stays open.
    /// </summary>
    private static string Text(string path) =>
        string.Join("\n", PdfTextExtractor.ExtractText(new MemoryStream(File.ReadAllBytes(path))).Pages.Select(p => p.Text));

    /// <summary>
    /// Maps field name to value; a duplicate field name would make ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string?> Values(string path) =>
        PdfFormFiller.GetFields(File.ReadAllBytes(path)).ToDictionary(f => f.Name, f => f.Value);

    /// <summary>An RGB PNG of the given size.</summary>
    private static byte[] Png(int w, int h)
    {
        // Raw scanlines: each row starts with filter byte 0 (no filter) and then w RGB triples
        // whose byte values wrap around.
        var raw = new MemoryStream();
        // The zlib stream must be disposed before raw is read, so the compressed data is complete;
        // leaveOpen keeps raw usable after that.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < h; y++)
            {
                z.WriteByte(0);
                z.Write(Enumerable.Range(0, w * 3).Select(i => (byte)(i * 40 + y * 70)).ToArray());
            }
        var png = new MemoryStream();
        // The standard PNG file signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // Width and height are written big-endian with only the low byte set, so w and h must stay
        // under 256. Then come bit depth 8, colour type 2 (RGB), and zero compression, filter and
        // interlace.
        Chunk(png, "IHDR", [0, 0, 0, (byte)w, 0, 0, 0, (byte)h, 8, 2, 0, 0, 0]);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Writes one PNG chunk: the data length as 4 big-endian bytes, then the type and the data,
    /// then the CRC of type plus data.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = ~0u;
        foreach (byte b in body)
        {
            crc ^= b;
            // Bitwise CRC-32 with the polynomial PNG uses: -(crc & 1) is all ones only when the
            // low bit is set, so the polynomial is XORed in only then.
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        s.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
        s.Write(body);
        crc = ~crc;
        s.Write([(byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc]);
    }

    /// <summary>One page with a text field and a checkbox (classic xref, objects numbered from 1).</summary>
    private static byte[] Form()
    {
        // Both widgets point back to page object 3 and carry the same default appearance string.
        const string widget = "/Type /Annot /Subtype /Widget /P 3 0 R /DA (/Helv 10 Tf 0 g)";
        string[] objs =
        [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 5 0 R] /DA (/Helv 10 Tf 0 g) /DR << /Font << /Helv 6 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [4 0 R 5 0 R] /Resources << >> >>",
            $"<< /FT /Tx /T (Name) /Rect [72 700 272 720] {widget} >>",
            $"<< /FT /Btn /T (Agree) /V /Off /AS /Off /Rect [72 660 86 674] {widget} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
        ];
        var sb = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Length; i++)
        {
            // The builder's length equals the byte offset because every character is ASCII and
            // Latin1 writes one byte per character.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        int xref = sb.Length;
        // One entry per object plus free entry 0; each line is 20 bytes: a 10-digit offset, a
        // 5-digit generation, the type and the line end.
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // startxref points at the xref keyword's offset recorded above, and /Size matches the
        // entry count.
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(sb.ToString());
    }
}
