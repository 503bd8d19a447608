/*
 * Runs the rename, Bates, metadata, backup and pipeline services with the arguments their pages
 * pass, on PDFs that Make builds in a per-instance temporary folder, and checks the files on disk
 * by name and by extracted text. Make can set a title and a fixed author, and by default writes a
 * line naming the file on every page, so a file's text shows which source it came from; the rename
 * and pipeline tests use that to tell which file ended up under which name. NoProgress supplies
 * progress sinks that drop every report.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Seltevan.PdfEditor;
using BatesPosition = PdfBatchEditor.Models.BatesPosition;

namespace PdfBatchEditor.Tests;

// The rename, Bates, metadata, backup settings and pipeline pages, through their services with the
// arguments the pages pass.
public class RenameBatesMetadataPipelineTests : IDisposable
{
    private const string Trial = "PDF Batch Editor trial mode: purchase at www.vendor-store.example";
    /// <summary>
    /// Deleted recursively by Dispose, including the backups folder, since BackupRootFolder is set
    /// inside it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pbe_rbmp_").FullName;
    private readonly MessageService _messages = new();

    public RenameBatesMetadataPipelineTests() => Seltevan.PdfEditor.Licensing.SeltevanLicense.Initialize();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// With no text argument, page n of a.pdf reads "a.pdf page n"; a text argument puts that same
    /// line on every page instead. Pages is set to the page count.
    /// </summary>
    private PdfFileItem Make(string name, int pages, string? title = null, string? text = null)
    {
        var builder = PdfBuilder.Create();
        if (title != null)
            builder.WithMetadata(m => m.Title(title).Author("Old Author"));
        for (int i = 1; i <= pages; i++)
        {
            // Copied so each page lambda keeps its own number instead of sharing the loop
            // variable.
            int n = i;
            builder.AddPage(p => p.AddText(text ?? $"{name} page {n}", 72, 720));
        }
        var path = Path.Combine(_dir, name);
        builder.BuildToFile(path);
        return new PdfFileItem { Name = name, FullPath = path, SourceRoot = _dir, Pages = pages };
    }

    /// <summary>
    /// A progress sink whose handler ignores every report.
    /// </summary>
    private static Progress<T> NoProgress<T>() => new(_ => { });

    private static string Text(string path) => PdfTextExtractor.ExtractText(path).FullText;

    [Fact]
    public async Task Rename_InPlaceByPattern_CollisionLeavesBothFiles_EmptyListSkips()
    {
        var a = Make("a_draft.pdf", 1);
        var b = Make("b_draft.pdf", 1);
        // Exists only to block b_draft.pdf from being renamed to b_final.pdf.
        Make("b_final.pdf", 1);
        var service = new RenameService(_messages);
        var patterns = new List<RenamePattern> { new() { FindText = "_draft", ReplaceText = "_final" } };

        var result = await service.ExecuteAsync([a, b], patterns, OutputMode.SaveToSource, "", true, NoProgress<RenameProgress>(), default);

        // a_draft.pdf becomes a_final.pdf while b fails on the clash, giving one renamed and one
        // failed.
        Assert.Equal((1, 1), (result.FilesRenamed, result.FilesFailed));
        Assert.False(File.Exists(a.FullPath));
        Assert.Contains("a_draft.pdf page 1", Text(Path.Combine(_dir, "a_final.pdf")));
        // The collision moves b back and leaves the existing file as it was.
        Assert.Contains("b_draft.pdf page 1", Text(b.FullPath));
        Assert.Contains("b_final.pdf page 1", Text(Path.Combine(_dir, "b_final.pdf")));

        // A change of case only is applied, not skipped.
        var report = Make("Report.pdf", 1);
        var cased = await service.ExecuteAsync([report], [new() { FindText = "Report", ReplaceText = "report" }],
            OutputMode.SaveToSource, "", true, NoProgress<RenameProgress>(), default);
        Assert.Equal(1, cased.FilesRenamed);
        // Contains compares names case-sensitively here, so this passes only if the name on disk
        // changed from Report.pdf to report.pdf.
        Assert.Contains("report.pdf", Directory.GetFiles(_dir).Select(f => Path.GetFileName(f)));

        // An empty pattern list changes no name, so the file counts as skipped rather than renamed
        // or failed.
        var none = await service.ExecuteAsync([b], [], OutputMode.SaveToSource, "", true, NoProgress<RenameProgress>(), default);
        Assert.Equal(1, none.FilesSkipped);
        // The preview keeps the extension a pattern removes.
        Assert.Equal("b_draft.pdf", RenameService.ApplyPatterns("b_draft.pdf", [new() { FindText = ".pdf" }]));
    }

    [Fact]
    public async Task Bates_NumbersRunOnAcrossTwoFiles()
    {
        var files = new List<PdfFileItem> { Make("one.pdf", 2), Make("two.pdf", 3) };

        var result = await new BatesService(_messages).ExecuteAsync(
            files, "ABC", "", 1, 6, BatesPosition.BottomRight, 10, 0.5, "", false, true, false,
            OutputMode.AddSuffix, "_bates", "", true, false, Trial, NoProgress<BatesProgress>(), default);

        // Two files of 2 and 3 pages give five stamped pages.
        Assert.Equal((2, 5), (result.FilesProcessed, result.TotalPagesStamped));
        // ChangeExtension with null drops .pdf, so one.pdf leads to one_bates.pdf; SelectMany
        // keeps file order, so pages 0 to 4 are one.pdf's two pages followed by two.pdf's three.
        var pages = files.SelectMany(f => PdfTextExtractor.ExtractText(Path.ChangeExtension(f.FullPath, null) + "_bates.pdf").Pages)
            .Select(p => p.Text).ToList();
        // Numbering runs on across files, so two.pdf's first page carries ABC000003, not
        // ABC000001.
        for (int i = 0; i < 5; i++)
            Assert.Contains($"ABC{i + 1:000000}", pages[i]);
    }

    [Fact]
    public async Task Metadata_AppliedThenScrubbed()
    {
        var file = Make("meta.pdf", 1, "Old Title");
        var service = new MetadataService(_messages);
        var rows = await service.InspectAsync([file], default);
        Assert.Equal("Old Title", rows[0].Title);
        rows[0].Title = "New Title";
        // An empty author reads back as null after the apply, as the assertion below checks.
        rows[0].Author = "";

        var applied = await service.ApplyAsync([file], rows, OutputMode.AddSuffix, "_metadata", "", true, true,
            false, Trial, NoProgress<MetadataProgress>(), default);
        var edited = new PdfFileItem { Name = "meta_metadata.pdf", FullPath = Path.Combine(_dir, "meta_metadata.pdf") };
        var read = (await service.InspectAsync([edited], default))[0];
        Assert.Equal(1, applied.FilesProcessed);
        Assert.Equal(("New Title", null), (read.Title, read.Author));
        // The new title also lands in the XMP packet, not only in the info dictionary.
        Assert.Contains("New Title", read.XmpXml);

        // Overwrite rewrites the edited file in place, so the same path is inspected again
        // afterwards.
        var scrubbed = await service.ScrubAsync([edited], OutputMode.Overwrite, "_metadata", "", true,
            false, Trial, NoProgress<MetadataProgress>(), default);
        read = (await service.InspectAsync([edited], default))[0];
        Assert.Equal(1, scrubbed.FilesProcessed);
        // After the scrub there is no title, no info dictionary and no XMP, but the page text
        // survives.
        Assert.Equal((null, false, null), (read.Title, read.HasInfoDict, read.XmpXml));
        Assert.Contains("meta.pdf page 1", Text(edited.FullPath));
    }

    [Fact]
    public async Task Backup_MadeInSettingsFolderBeforeOverwrite_NoneWhenOff()
    {
        var file = Make("orig.pdf", 1);
        var backup = new BackupService(new SettingsService())
        {
            BackupEnabled = true, BackupRootFolder = Path.Combine(_dir, "backups"), RemovePriorRevisions = true
        };

        // As the Bates page runs in Overwrite mode: back up, then stamp over the original.
        var backupDir = backup.BackupFiles([file]);
        await new BatesService(_messages).ExecuteAsync(
            [file], "X", "", 1, 6, BatesPosition.BottomRight, 10, 0.5, "", false, true, false,
            OutputMode.Overwrite, "_bates", "", true, false, Trial, NoProgress<BatesProgress>(), default);

        Assert.StartsWith(backup.BackupRootFolder, backupDir);
        // The backup lacks X000001 while the overwritten original has it, which shows the copy was
        // made before stamping.
        Assert.DoesNotContain("X000001", Text(Path.Combine(backupDir!, "orig.pdf")));
        Assert.Contains("X000001", Text(file.FullPath));

        // A file that cannot be copied fails the backup; it is not passed off as made.
        var gone = new PdfFileItem { Name = "gone.pdf", FullPath = Path.Combine(_dir, "gone.pdf"), SourceRoot = _dir };
        // ThrowsAny also accepts subclasses such as FileNotFoundException.
        Assert.ThrowsAny<IOException>(() => backup.BackupFiles([gone]));

        backup.BackupEnabled = false;
        // With backups off, no folder is made and null is returned.
        Assert.Null(backup.BackupFiles([file]));
    }

    [Fact]
    public async Task Pipeline_RedactWatermarkMerge_EachFileThenTheMergedOne()
    {
        var a = Make("a.pdf", 1, text: "Code SECRET42 here");
        var b = Make("b.pdf", 1, text: "Code SECRET42 here");
        var backup = new BackupService(new SettingsService());
        var service = new PipelineService(_messages, new FindReplaceService(_messages, backup), new MergeService(_messages),
            new ImpositionService(_messages), new RedactService(_messages, backup), backup);
        var merged = Path.Combine(_dir, "merged.pdf");

        // As the pipeline page builds the steps from the redact, watermark and merge pages' defaults.
        var redact = new PipelineRedactConfig { Patterns = [new RedactPattern { Pattern = @"SECRET\d+" }], RedactStyle = RedactStyle.BlackBox, ReplacementText = "[REDACTED]" };
        var result = await service.ExecuteAsync(
            [a, b], [PipelineStepType.Redact, PipelineStepType.Watermark, PipelineStepType.Merge], [], [], redact,
            null, null, null, null, null, null, null,
            new PipelineWatermarkConfig { Text = "CONFIDENTIAL", Placement = WatermarkPlacement.Across, FontSize = 48, Opacity = 0.3, ColorHex = "#C0C0C0" },
            new PipelineMergeConfig
            {
                Files = [new() { Id = 1, Name = "a.pdf", FullPath = a.FullPath, Pages = 1 }, new() { Id = 2, Name = "b.pdf", FullPath = b.FullPath, Pages = 1 }],
                OutputPath = merged, AddBookmarks = true
            },
            null, OutputMode.AddSuffix, "_processed", "", true, false, Trial, NoProgress<PipelineProgress>(), default);

        // Both files pass the per-file steps and the merge succeeds.
        Assert.Equal((2, 0, true), (result.FilesProcessed, result.FilesFailed, result.MergeSuccess));
        // Although the merge config lists the original paths, the merged file must also be
        // redacted and watermarked, so the merge takes the processed files.
        foreach (var path in new[] { Path.Combine(_dir, "a_processed.pdf"), merged })
        {
            var text = Text(path);
            Assert.DoesNotContain("SECRET42", text);
            Assert.Contains("Code", text);
            Assert.Contains("CONFIDENTIAL", text);
        }
        // One page from each of the two inputs.
        Assert.Equal(2, PdfInspector.GetPageCount(merged));
        // AddSuffix leaves the source untouched, so a.pdf still holds SECRET42.
        Assert.Contains("SECRET42", Text(a.FullPath));

        // In trial mode the trial text goes on before an encrypt step, so the encrypted file carries it.
        var secured = await service.ExecuteAsync([a], [PipelineStepType.Redact, PipelineStepType.Security], [], [], redact,
            null, null, null, new PipelineSecurityConfig { Mode = SecurityMode.Encrypt, UserPassword = "pw", OwnerPassword = "owner" },
            null, null, null, null, null, null, OutputMode.AddSuffix, "_secured", "", true, true, Trial, NoProgress<PipelineProgress>(), default);
        // Encrypted with user password pw, so the file is decrypted before its text can be
        // extracted.
        var opened = PdfSecurity.Decrypt(File.ReadAllBytes(Path.Combine(_dir, "a_secured.pdf")), "pw");
        var securedText = PdfTextExtractor.ExtractText(new MemoryStream(opened)).FullText;
        Assert.Equal((1, 0), (secured.FilesProcessed, secured.FilesFailed));
        // The Trial text contains "trial mode", so finding it in the decrypted text shows it went
        // on before encryption.
        Assert.Contains("trial mode", securedText);
        Assert.DoesNotContain("SECRET42", securedText);
        // No message about a clean rewrite is logged for this encrypt run.
        Assert.DoesNotContain(_messages.GetMessages(), m => m.Message.Contains("clean rewrite"));

        // The clean rewrite goes before the signature, so the signature still covers the file.
        using var rsa = RSA.Create(2048);
        // Backdated a day so the certificate is already valid when the file is signed, then
        // exported as a PFX with the password the sign config passes.
        using var cert = new CertificateRequest("CN=Pipeline Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var pfx = Path.Combine(_dir, "signer.pfx");
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "secret"));
        // ReplaceText with [X] leaves a readable marker, so the signed file's text can be checked
        // as "Code [X] here".
        var replace = new PipelineRedactConfig { Patterns = [new RedactPattern { Pattern = @"SECRET\d+" }], RedactStyle = RedactStyle.ReplaceText, ReplacementText = "[X]" };
        await service.ExecuteAsync([a], [PipelineStepType.Redact, PipelineStepType.Sign], [], [], replace,
            null, null, new PipelineSignConfig { CertificatePath = pfx, CertificatePassword = "secret" }, null,
            null, null, null, null, null, null, OutputMode.AddSuffix, "_signed", "", true, true, Trial, NoProgress<PipelineProgress>(), default);
        // The test certificate is self-signed, so its chain is not trusted.
        Assert.StartsWith("Signature is cryptographically valid", PdfSigner.Verify(Path.Combine(_dir, "a_signed.pdf")).ValidationMessage);
        Assert.Contains("Code [X] here", Text(Path.Combine(_dir, "a_signed.pdf")));

        // An invalid pattern fails the file instead of writing it unredacted.
        var invalid = await service.ExecuteAsync([a], [PipelineStepType.Redact], [], [], new PipelineRedactConfig { Patterns = [new RedactPattern { Pattern = "(unclosed" }] },
            null, null, null, null, null, null, null, null, null, null, OutputMode.AddSuffix, "_invalid", "", true, false, Trial, NoProgress<PipelineProgress>(), default);
        // An unclosed group is not a valid pattern, so the file fails instead of being written.
        Assert.Equal((0, 1), (invalid.FilesProcessed, invalid.FilesFailed));

        // In place, a rename onto another file fails that file and leaves both; one without a clash goes through.
        var c = Make("c_draft.pdf", 1);
        var d = Make("d_draft.pdf", 1);
        // Blocks c_draft.pdf's rename, as b_final.pdf did for the rename service.
        Make("c_final.pdf", 1);
        var renamed = await service.ExecuteAsync([c, d], [PipelineStepType.Redact, PipelineStepType.Rename], [], [], redact,
            null, null, null, null, new PipelineRenameConfig { Patterns = [new() { FindText = "_draft", ReplaceText = "_final" }] },
            null, null, null, null, null, OutputMode.Overwrite, "", "", true, false, Trial, NoProgress<PipelineProgress>(), default);
        // c fails on the clash and d goes through.
        Assert.Equal((1, 1), (renamed.FilesProcessed, renamed.FilesFailed));
        Assert.Contains("c_final.pdf page 1", Text(Path.Combine(_dir, "c_final.pdf")));
        // c_draft.pdf is still in place with its own text, and c_final.pdf keeps the text it was
        // built with.
        Assert.Contains("c_draft.pdf page 1", Text(c.FullPath));
        // d_draft.pdf is gone, and its text now sits in d_final.pdf.
        Assert.False(File.Exists(d.FullPath));
        Assert.Contains("d_draft.pdf page 1", Text(Path.Combine(_dir, "d_final.pdf")));
    }
}
