/*
 * Runs the batch editor's services against real files in a temporary folder: licence gating with
 * trial clients, CSV and XLSX row reading, folder loading, splitting and signing. xUnit builds a
 * new instance for each test, so _dir, _messages and _userSettings belong to one test only, and
 * Dispose removes everything that test wrote. The constructor initialises the PDF library's
 * licence before any test builds a PDF. MakePdf and Item create source files and the PdfFileItem
 * wrappers the services take. Failures are checked through the error count on the shared
 * MessageService, which the services and the guard report into.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Tests;

public class ServicesTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so each test gets its own folder
    /// and parallel tests don't share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pbe_services_").FullName;
    private readonly MessageService _messages = new();
    private readonly UserSettingsKept _userSettings = new();

    /// <summary>
    /// The library refuses work until its licence is initialised, as the licence gate test in
    /// CoreJobsTests shows, so this must run before MakePdf or any service call.
    /// </summary>
    public ServicesTests() => Seltevan.PdfEditor.Licensing.SeltevanLicense.Initialize();

    public void Dispose()
    {
        _userSettings.Dispose();
        // The recursive delete also removes the subfolders and output folders that some tests
        // create.
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Each page gets the text "Page n" at (72, 720), so page counts in the output can be checked.
    /// The file goes into the given folder, or into _dir when none is given.
    /// </summary>
    private string MakePdf(string name, int pages, string? folder = null)
    {
        var builder = PdfBuilder.Create();
        for (int i = 1; i <= pages; i++)
        {
            // Copying i gives each lambda its own value. All the lambdas share the one loop
            // variable, so if AddPage ran them later they would all see pages + 1.
            int n = i;
            builder.AddPage(p => p.AddText($"Page {n}", 72, 720));
        }
        var path = Path.Combine(folder ?? _dir, name);
        builder.BuildToFile(path);
        return path;
    }

    /// <summary>
    /// SourceRoot is always _dir, even for a file made in a subfolder.
    /// </summary>
    private PdfFileItem Item(string path) => new() { Name = Path.GetFileName(path), FullPath = path, SourceRoot = _dir };

    /// <summary>
    /// The client is never licensed. It reports only the trial expiry it was given. Activation
    /// throws, so a test using this client must not activate.
    /// </summary>
    private sealed class TrialClient(DateTime? trialEnd) : ILicenseClientService
    {
        public Task InitializeAsync() => Task.CompletedTask;
        public Task<bool> IsLicenseValidAsync() => Task.FromResult(false);
        public Task<string?> GetLicenseEmailAsync() => Task.FromResult<string?>(null);
        public Task<DateTime?> GetTrialExpirationDateAsync() => Task.FromResult(trialEnd);
        public string GetHardwareId() => "test-hardware-id-0000000000";
        public Task<LicenseDetails?> GetLicenseDetailsAsync() => Task.FromResult<LicenseDetails?>(null);
        public Task<LicenseActivationResult> ActivateLicenseAsync(string k, string e) => throw new NotSupportedException();
        public Task<bool> DeactivateLicenseAsync() => Task.FromResult(false);
        public Task<bool> SendSupportTicketAsync(string e, string s, string m) => Task.FromResult(false);
    }

    /// <summary>
    /// Each guard gets a new usage counter over a fresh SettingsService, but shares _messages, so
    /// errors it raises appear in the test's counts.
    /// </summary>
    private LicenseGuard Guard(ILicenseClientService client) =>
        new(client, new TrialUsageCounter(new SettingsService()), _messages);

    [Fact]
    public void LicenseGuard_RunningTrialProcessesWithWatermark_EndedTrialRefuses()
    {
        // An expiry three days away is a running trial. The test expects it to allow processing
        // with a watermark and no overwrite.
        var running = Guard(new TrialClient(DateTime.Today.AddDays(3)));
        running.TrackTrialUsage("Sign", 2);
        Assert.True(running.CanProcess());
        Assert.True(running.RequiresWatermark);
        Assert.False(running.CanOverwrite);
        // Recording trial usage and the checks above raise no error.
        Assert.Equal(0, _messages.GetMessageCounts().Error);

        // An expiry of today counts as ended: CanProcess refuses and reports exactly one error.
        var ended = Guard(new TrialClient(DateTime.Today));
        Assert.False(ended.CanProcess());
        Assert.Equal(1, _messages.GetMessageCounts().Error);
    }

    [Fact]
    public async Task LicenseGuard_ActivationRefusedByServerStandIn_LeavesUnlicensed()
    {
        // The real client is used here. Activating with this sample key and email must fail with a
        // non-empty message and leave the client unlicensed, so a guard over it still needs a
        // watermark.
        var client = new LicenseClientService();
        var result = await client.ActivateLicenseAsync("ABCD-EFGH-IJKL-MNOP", "user@example.com");

        Assert.False(result.IsSuccess);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
        Assert.False(await client.IsLicenseValidAsync());
        Assert.False(await client.DeactivateLicenseAsync());
        var guard = Guard(client);
        Assert.True(guard.RequiresWatermark);
        Assert.False(guard.CanOverwrite);
    }

    [Fact]
    public async Task TabularDataReader_Csv_QuotedCellsKeepCommasQuotesAndLineBreaks()
    {
        var path = Path.Combine(_dir, "data.csv");
        // The second record has a quoted cell with a comma and a quoted cell with a CRLF and
        // doubled quotes inside. Both are one cell each, so the file holds three records.
        File.WriteAllText(path, "Name,Note\r\n\"Smith, Ann\",\"line 1\r\nline 2 \"\"quoted\"\"\"\r\nBob,plain\r\n");

        var rows = await TabularDataReader.ReadRowsAsync(path, CancellationToken.None);

        Assert.Equal(3, rows.Count);
        // Inside quotes, the CRLF is kept as it is and each "" becomes a single quote character.
        Assert.Equal(["Smith, Ann", "line 1\r\nline 2 \"quoted\""], rows[1]);
        Assert.Equal(["Bob", "plain"], rows[2]);
    }

    [Fact]
    public async Task TabularDataReader_Xlsx_ReadsFirstSheetWithSharedAndInlineStrings()
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var path = Path.Combine(_dir, "data.xlsx");
        // A minimal workbook is built by hand as a zip. The Add helper disposes its writer, which
        // flushes the text into the entry before the archive closes.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            void Add(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(xml);
            }
            // The sheet's r:id points through the relationships part to worksheets/data.xml.
            Add("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Data\" sheetId=\"1\" r:id=\"rId7\"/></sheets></workbook>");
            Add("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId7\" Type=\"x\" Target=\"worksheets/data.xml\"/></Relationships>");
            Add("xl/sharedStrings.xml", $"<sst xmlns=\"{main}\"><si><t>Name</t></si><si><t>Note</t></si><si><r><t>line 1\nline</t></r><r><t> 2</t></r></si></sst>");
            // Row 2 is missing and B3 is skipped. A3 is an inline string, C3 refers to shared
            // string 2, and D3 is a number with no type.
            Add("xl/worksheets/data.xml", $"<worksheet xmlns=\"{main}\"><sheetData>" +
                "<row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"s\"><v>1</v></c></row>" +
                "<row r=\"3\"><c r=\"A3\" t=\"inlineStr\"><is><t>Ann</t></is></c><c r=\"C3\" t=\"s\"><v>2</v></c><c r=\"D3\"><v>42</v></c></row>" +
                "</sheetData></worksheet>");
        }

        var rows = await TabularDataReader.ReadRowsAsync(path, CancellationToken.None);

        Assert.Equal(3, rows.Count);
        Assert.Equal(["Name", "Note"], rows[0]);
        // The missing row 2 comes back as an empty row, so row numbers keep their places.
        Assert.Empty(rows[1]);
        // The skipped B3 is filled with "", and the number 42 is returned as its text.
        Assert.Equal(["Ann", "", "line 1\nline 2", "42"], rows[2]);
    }

    [Fact]
    public async Task FileService_Folder_GivesItemsWithPageCounts()
    {
        // One PDF sits in the root and one in a subfolder. The text file must be left out.
        var sub = Directory.CreateDirectory(Path.Combine(_dir, "sub")).FullName;
        MakePdf("a.pdf", 1);
        MakePdf("b.pdf", 3, sub);
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");

        var items = await new FileService(_messages).LoadFolderAsync(_dir, includeSubfolders: true);

        Assert.Equal([("a.pdf", 1), ("b.pdf", 3)], items.Select(i => (i.Name, i.Pages)));
        // Even the file found in the subfolder keeps the chosen folder as its SourceRoot.
        Assert.All(items, i => Assert.Equal(_dir, i.SourceRoot));
        // These files are small, so the size shows as a whole or one-decimal number in B or KB.
        Assert.All(items, i => Assert.Matches(@"^\d+(\.\d)? (B|KB)$", i.SizeDisplay));
    }

    [Fact]
    public async Task SplitService_EveryNPages()
    {
        var src = MakePdf("doc.pdf", 5);
        var outDir = Path.Combine(_dir, "out");
        var service = new SplitService(_messages);
        var progress = new Progress<SplitProgress>();

        // Splitting 5 pages every 2 gives files of 2, 2 and 1 pages. The pattern names them
        // doc_1.pdf to doc_3.pdf in outDir.
        var everyTwo = await service.ExecuteAsync([Item(src)], SplitMode.EveryN, [], 2, "{name}_{n}",
            SplitSaveTo.ChooseFolder, outDir, false, "", progress, CancellationToken.None);

        Assert.Equal(3, everyTwo.OutputFilesCreated);
        Assert.Equal([2, 2, 1], new[] { 1, 2, 3 }.Select(n => PdfInspector.GetPageCount(Path.Combine(outDir, $"doc_{n}.pdf"))));
    }

    [Fact]
    public async Task SignService_TestCertificateLoadsAndSigns_WrongPasswordReported()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Services Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from yesterday until a year from now, so IsValid holds when it
        // is loaded.
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var pfx = Path.Combine(_dir, "signer.pfx");
        File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "secret"));
        var src = MakePdf("contract.pdf", 1);
        var service = new SignService(_messages);

        var info = service.LoadCertificate(pfx, "secret");
        Assert.NotNull(info);
        Assert.Contains("Services Test Signer", info.Subject);
        Assert.True(info.IsValid);

        // An invisible signature with reason and location is added. AddSuffix with "_signed"
        // writes contract_signed.pdf next to the source.
        var result = await service.SignAsync([Item(src)], pfx, "secret", SignatureType.Invisible, "Approved", "Lab",
            OutputMode.AddSuffix, "_signed", "", false, false, "", new Progress<SignProgress>(), CancellationToken.None);

        Assert.Equal(1, result.FilesProcessed);
        var verified = PdfSigner.Verify(Path.Combine(_dir, "contract_signed.pdf"));
        Assert.True(verified.IsSigned);
        Assert.Equal("Approved", verified.Reason);

        // With the wrong password the load returns null and reports one error. Since nothing
        // before it reported an error, the count is exactly 1.
        Assert.Null(service.LoadCertificate(pfx, "wrong"));
        Assert.Equal(1, _messages.GetMessageCounts().Error);
    }
}
