/*
 * Drives the redact, optimize, PDF/A, security and split services against small PDFs built fresh
 * in a temporary folder, then reads the written files back to check page counts, extracted text,
 * encryption state and validation issues. MakePdf writes doc.pdf, Out derives each output path
 * from that name and a suffix, and Text extracts the full text that most assertions inspect. xUnit
 * constructs a new instance for each test, so each test gets its own folder, licence
 * initialization and message service, and Dispose deletes the folder afterwards.
 */
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Seltevan.PdfEditor;
using PdfALevel = PdfBatchEditor.Models.PdfALevel;

namespace PdfBatchEditor.Tests;

// The services called with the arguments the Redact, Optimize, PDF/A, Security and Split pages
// pass (page defaults, trial mode).
public class RedactOptimizePdfASecuritySplitTests : IDisposable
{
    /// <summary>
    /// Passed wherever a service takes the trial text; no assertion in this class reads it back
    /// from an output.
    /// </summary>
    private const string Trial = "PDF Batch Editor trial mode: purchase at www.vendor-store.example";
    /// <summary>
    /// A new folder per test instance, so fixed names such as doc.pdf never clash between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pbe_rops_").FullName;
    private readonly MessageService _messages = new();

    public RedactOptimizePdfASecuritySplitTests() => Seltevan.PdfEditor.Licensing.SeltevanLicense.Initialize();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private List<PdfFileItem> MakePdf(int pages, string name = "doc.pdf")
    {
        var builder = PdfBuilder.Create();
        for (int i = 1; i <= pages; i++)
        {
            // Copied out of the loop variable so each page lambda keeps its own page number even
            // if the builder runs it later, when i would already be pages + 1.
            int n = i;
            builder.AddPage(p => p.AddText($"Page {n} account 4711-0815", 72, 720));
        }
        var path = Path.Combine(_dir, name);
        builder.BuildToFile(path);
        return [new() { Name = name, FullPath = path, SourceRoot = _dir }];
    }

    /// <summary>
    /// Relies on MakePdf's default name: Out("_redacted") is doc_redacted.pdf in the test folder.
    /// </summary>
    private string Out(string suffix) => Path.Combine(_dir, "doc" + suffix + ".pdf");
    private static string Text(string path) => PdfTextExtractor.ExtractText(path).FullText;

    [Fact]
    public async Task Redact_RemovesMatchedTextFromOutput()
    {
        var files = MakePdf(1);
        var patterns = new List<RedactPattern> { new() { Label = "Account", Pattern = @"\d{4}-\d{4}" } };
        var service = new RedactService(_messages, new BackupService(new SettingsService()));

        // The pattern \d{4}-\d{4} matches 4711-0815 once on the single page, so the preview counts
        // 1 under the label Account.
        var counts = await service.PreviewAsync(files, patterns, new Progress<RedactProgress>(), default);
        var result = await service.ExecuteAsync(files, patterns, RedactStyle.BlackBox, "[REDACTED]",
            OutputMode.AddSuffix, "_redacted", "", true, true, Trial, new Progress<RedactProgress>(), default);

        Assert.Equal(1, counts["Account"]);
        Assert.Equal(1, result.FilesProcessed);
        var text = Text(Out("_redacted"));
        Assert.DoesNotContain("4711", text);
        Assert.Contains("Page 1 account", text);
        // The output is rewritten, so its first revision holds no redacted text either.
        var bytes = File.ReadAllBytes(Out("_redacted"));
        // Cuts the file after its first %%EOF marker, 5 bytes long, which is where an appended
        // incremental update would begin; redacted text left in that first revision would still be
        // extractable from the bytes.
        var firstRevision = bytes[..(bytes.AsSpan().IndexOf("%%EOF"u8) + 5)];
        Assert.DoesNotContain("4711", PdfTextExtractor.ExtractText(new MemoryStream(firstRevision)).FullText);

        // A pattern that is not a valid regex fails the file.
        var invalid = await service.ExecuteAsync(files, [new() { Label = "Bad", Pattern = "(" }], RedactStyle.BlackBox, "[REDACTED]",
            OutputMode.AddSuffix, "_bad", "", true, true, Trial, new Progress<RedactProgress>(), default);
        // The pattern "(" does not parse as a regex, so nothing is written and the one file counts
        // as failed.
        Assert.Equal((0, 1), (invalid.FilesProcessed, invalid.FilesFailed));
    }

    [Fact]
    public async Task Optimize_OutputOpensWithSamePages()
    {
        var files = MakePdf(3);

        var result = await new OptimizeService(_messages).ExecuteAsync(files, OptimizeProfile.Balanced, 150, 75, true, false,
            OutputMode.AddSuffix, "_optimized", "", true, true, Trial, new Progress<OptimizeProgress>(), default);

        Assert.Equal(1, result.FilesProcessed);
        // All three pages survive, and the third page's text is still extractable.
        Assert.Equal(3, PdfInspector.GetPageCount(Out("_optimized")));
        Assert.Contains("Page 3 account", Text(Out("_optimized")));
    }

    // PdfBuilder always writes the standard Helvetica font, which the converter does not embed
    // (not auto-fixable), so the converted copy keeps exactly that issue and no fixable one.
    [Fact]
    public async Task PdfA_ValidateListsIssues_ConvertFixesTheFixable()
    {
        var files = MakePdf(1);
        var service = new PdfAService(_messages);

        var before = await service.ValidateAsync(files, PdfALevel.PdfA2b, new Progress<PdfAProgress>(), default);
        var convert = await service.ConvertAsync(files, PdfALevel.PdfA2b, OutputMode.AddSuffix, "_pdfa", "", true,
            new Progress<PdfAProgress>(), default);
        // Validating the written copy separately checks what is on disk, not only the convert
        // call's own report.
        var converted = new List<PdfFileItem> { new() { Name = "doc_pdfa.pdf", FullPath = Out("_pdfa") } };
        var after = await service.ValidateAsync(converted, PdfALevel.PdfA2b, new Progress<PdfAProgress>(), default);

        Assert.Equal("Fail", before.FileResults[0].Status);
        Assert.Contains(before.FileResults[0].Issues, i => i.Code == "NO_XMP" && i.Fixable);
        // The copy is written, but reported as failing with the issue it keeps, not as a pass.
        Assert.Equal((0, 1, 1), (convert.PassCount, convert.FailCount, convert.FilesProcessed));
        Assert.Equal("Fail", convert.FileResults[0].Status);
        Assert.Equal("UNEMBEDDED_FONT", Assert.Single(convert.FileResults[0].Issues).Code);
        Assert.Equal(1, after.FilesProcessed);
        Assert.Equal("UNEMBEDDED_FONT", Assert.Single(after.FileResults[0].Issues).Code);
    }

    [Fact]
    public async Task Security_PasswordAddedThenRemoved_WrongPasswordFails()
    {
        var files = MakePdf(1);
        var service = new SecurityService(_messages);

        var enc = await service.EncryptAsync(files, "open-me", "owner-pw", PdfPermissionFlags.Print,
            OutputMode.AddSuffix, "_secured", "", true, true, Trial, new Progress<SecurityProgress>(), default);
        var encrypted = new List<PdfFileItem> { new() { Name = "doc_secured.pdf", FullPath = Out("_secured") } };
        var wrong = await service.DecryptAsync(encrypted, "guess",
            OutputMode.AddSuffix, "_open", "", true, true, Trial, new Progress<SecurityProgress>(), default);
        var dec = await service.DecryptAsync(encrypted, "open-me",
            OutputMode.AddSuffix, "_open", "", true, true, Trial, new Progress<SecurityProgress>(), default);

        Assert.Equal(1, enc.FilesProcessed);
        Assert.True(PdfSecurity.GetEncryptionInfo(Out("_secured")).IsEncrypted);
        // An empty password does not open the output, so it really needs the user password
        // open-me.
        Assert.ThrowsAny<Exception>(() => PdfSecurity.Decrypt(File.ReadAllBytes(Out("_secured")), ""));
        // The wrong password fails the one file and records exactly one error for it.
        Assert.Equal(1, wrong.FilesFailed);
        Assert.Single(wrong.FileErrors);
        Assert.Equal(1, dec.FilesProcessed);
        // Decrypting appends its suffix to the encrypted file's name, so the opened copy is
        // doc_secured_open.pdf.
        Assert.False(PdfSecurity.GetEncryptionInfo(Out("_secured_open")).IsEncrypted);
        Assert.Contains("Page 1 account", Text(Out("_secured_open")));
    }

    [Fact]
    public async Task Split_ByRanges_OneFilePerRange()
    {
        var files = MakePdf(5);
        // The second range runs past the five pages; its output has pages 3 to 5, so To is cut at
        // the last page.
        var ranges = new List<SplitRange> { new() { From = 1, To = 2 }, new() { From = 3, To = 9, Label = "rest" } };

        // {label} is empty for the first range, giving doc_part1.pdf, and "rest" for the second,
        // giving doc_part2rest.pdf.
        var result = await new SplitService(_messages).ExecuteAsync(files, SplitMode.ByRanges, ranges, 1, "{name}_part{n}{label}",
            SplitSaveTo.SourceFolder, "", true, Trial, new Progress<SplitProgress>(), default);

        Assert.Equal(2, result.OutputFilesCreated);
        Assert.Equal(2, PdfInspector.GetPageCount(Out("_part1")));
        Assert.Equal(3, PdfInspector.GetPageCount(Out("_part2rest")));
        Assert.Contains("Page 3 account", Text(Out("_part2rest")));
    }
}
