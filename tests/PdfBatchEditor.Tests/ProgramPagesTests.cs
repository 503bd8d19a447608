/*
 * Drives the main view model and several page services against A4 PDFs written to a temp folder
 * for each test. NewMainViewModel wires every service the way the running program does, and it is
 * internal static, so other test classes can call it. The main view model saves its file list
 * through SettingsService into the user's real settings folder. For that reason the tests run one
 * at a time, and UserSettingsKept snapshots those files at construction and writes them back in
 * Dispose. The remaining tests call the merge, imposition, watermark, QR code and inspector
 * services directly and check the written files.
 */
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;
using Seltevan.PdfEditor;

// The program keeps one settings file per user, which several tests write: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdfBatchEditor.Tests;

/// <summary>
/// The pages reached from the main window: the file list and its restore, and the services of the
/// merge, print layout, watermark and QR code pages as their view models call them.
/// </summary>
public class ProgramPagesTests : IDisposable
{
    private const string Trial = "PDF Batch Editor trial mode: purchase at www.vendor-store.example";
    private readonly string _dir = Directory.CreateTempSubdirectory("pbe_pages_").FullName;
    private readonly MessageService _messages = new();
    /// <summary>
    /// Snapshots the user's settings files as each test instance is made, so Dispose can put them
    /// back.
    /// </summary>
    private readonly UserSettingsKept _userSettings = new();

    public ProgramPagesTests() => Seltevan.PdfEditor.Licensing.SeltevanLicense.Initialize();

    public void Dispose()
    {
        // Settings are restored before the folder is deleted, which undoes the saved file list the
        // tests leave behind.
        _userSettings.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Writes one A4 page per text and returns a list entry whose page count is already filled in.
    /// </summary>
    private PdfFileItem Pdf(string name, params string[] pageTexts)
    {
        var builder = PdfBuilder.Create();
        foreach (var t in pageTexts)
            builder.AddPage(p => p.Size(PdfPageSize.A4).AddText(t, 72, 720));
        var path = Path.Combine(_dir, name);
        builder.BuildToFile(path);
        return new PdfFileItem { Name = name, FullPath = path, Pages = pageTexts.Length, SourceRoot = _dir };
    }

    private static string Text(string path) => PdfTextExtractor.ExtractText(path).FullText;

    /// <summary>The main view model with its services, built as the splash window builds it.</summary>
    internal static MainViewModel NewMainViewModel(IMessageService messages, SettingsService settings)
    {
        // One BackupService, FindReplaceService, MergeService, ImpositionService and RedactService
        // are shared by their own pages and the pipeline. One LicenseClientService is shared by
        // the view model and the LicenseGuard.
        var backup = new BackupService(settings);
        var findReplace = new FindReplaceService(messages, backup);
        var merge = new MergeService(messages);
        var imposition = new ImpositionService(messages);
        var redact = new RedactService(messages, backup);
        var client = new LicenseClientService();
        return new MainViewModel(settings, new FileService(messages), messages, client,
            new LicenseGuard(client, new TrialUsageCounter(settings), messages), findReplace, redact,
            new OptimizeService(messages), new PdfAService(messages), new SignService(messages),
            new SecurityService(messages), merge, imposition, new SplitService(messages),
            new FormFillService(messages), new RenameService(messages), new BatesService(messages),
            new WatermarkService(messages), new MetadataService(messages),
            new PipelineService(messages, findReplace, merge, imposition, redact, backup), backup,
            new OperationLogService(settings));
    }

    [Fact]
    public async Task File_list_is_restored_in_a_new_session_without_deleted_files()
    {
        var settings = new SettingsService();
        var first = NewMainViewModel(_messages, settings);
        var fileService = new FileService(_messages);
        // Clears any list restored from the real user settings, so the counts start from zero.
        first.ClearFilesCommand.Execute(null);
        first.AddItems(await fileService.LoadFilesAsync([Pdf("a.pdf", "A").FullPath, Pdf("b.pdf", "B1", "B2").FullPath]));
        // Adding a path already in the list adds nothing, so the count stays at 2.
        first.AddItems(await fileService.LoadFilesAsync([Path.Combine(_dir, "a.pdf")]));   // already listed
        Assert.Equal(2, first.Files.Count);
        // The page count comes from loading: b.pdf has two pages.
        Assert.Equal(2, first.Files[1].Pages);

        // The Merge page's button follows the checked files.
        var mergeRequeried = 0;
        first.Merge.ExecuteMergeCommand.CanExecuteChanged += (_, _) => mergeRequeried++;
        // Unchecking a.pdf must raise CanExecuteChanged on the merge command and drop the merge
        // page's file count to 1.
        first.Files[0].IsSelected = false;
        Assert.Equal(["b.pdf"], first.GetSelectedFiles().Select(f => f.Name));
        Assert.Equal(1, first.Merge.ActiveFileCount);
        Assert.True(mergeRequeried > 0);

        File.Delete(Path.Combine(_dir, "a.pdf"));
        // The same SettingsService is used, so the second view model reads the list the first one
        // saved, minus the deleted file.
        var second = NewMainViewModel(_messages, settings);
        await second.RestoreLoadedFilesAsync(new Progress<string>());

        var restored = Assert.Single(second.Files);
        Assert.Equal("b.pdf", restored.Name);
        // The restored entry keeps the folder it was added from.
        Assert.Equal(_dir, restored.SourceRoot);
        second.ClearFilesCommand.Execute(null);
    }

    [Fact]
    public void Log_page_lists_and_deletes_a_run_log_and_the_messages_panel_counts_and_clears()
    {
        var settings = new SettingsService();
        var vm = NewMainViewModel(_messages, settings);
        // The log is written through a separate OperationLogService over the same settings, so it
        // lands where the view model looks.
        var logPath = new OperationLogService(settings).LogOperation("Test Run", new() { ["Mode"] = "test" },
            [new OperationFileResult { FileName = "a.pdf" }], TimeSpan.FromSeconds(1));

        // As the log tab sets it through the tab control's binding.
        vm.CurrentPage = "logs";
        var log = Assert.Single(vm.Logs, l => l.FullPath == logPath);
        // Deleting removes both the file on disk and its row.
        vm.DeleteLogsCommand.Execute(log);
        Assert.False(File.Exists(logPath));
        Assert.DoesNotContain(vm.Logs, l => l.FullPath == logPath);

        // The shared MessageService feeds the view model's messages panel directly.
        _messages.AddWarning("check this");
        Assert.Equal("check this", vm.Messages[^1].Message);
        Assert.Equal(1, vm.WarningCount);
        // Clearing empties the panel and resets the warning count to 0.
        vm.ClearMessagesCommand.Execute(null);
        Assert.Empty(vm.Messages);
        Assert.Equal(0, vm.WarningCount);
    }

    [Fact]
    public async Task Diagnostics_report_describes_the_file()
    {
        var file = Pdf("diag.pdf", "one", "two");
        var report = await new PdfInspectorService().DumpStructureAsync(file.FullPath);
        // Labels are padded to a column, so the name check needs the exact spacing while the
        // page-count check allows any whitespace.
        Assert.Contains("File:           diag.pdf", report);
        Assert.Matches(@"Pages:\s+2", report);
    }

    [Fact]
    public async Task Merge_takes_the_page_range_of_a_file()
    {
        var a = Pdf("a.pdf", "alpha1", "alpha2", "alpha3");
        var b = Pdf("b.pdf", "beta1");
        // The test does not create the out subfolder.
        var output = Path.Combine(_dir, "out", "merged.pdf");
        // Range "2-3" keeps two of a's three pages, and b adds its one page: 2 + 1 = 3 pages, in
        // row order.
        var rows = new List<MergeFileItem>
        {
            new() { Name = a.Name, FullPath = a.FullPath, PageRange = "2-3" },
            new() { Name = b.Name, FullPath = b.FullPath },
        };

        var result = await new MergeService(_messages).ExecuteAsync(rows, output, true, false, Trial,
            new Progress<MergeProgress>(), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.Equal(3, PdfInspector.GetPageCount(output));
        var text = Text(output);
        Assert.DoesNotContain("alpha1", text);
        // Row order is page order: the last kept page of a comes before b.
        Assert.True(text.IndexOf("alpha3") < text.IndexOf("beta1"), text);
    }

    [Fact]
    public async Task Print_layout_puts_four_pages_on_one_sheet_with_the_trial_watermark()
    {
        var file = Pdf("four.pdf", "one", "two", "three", "four");
        var output = Path.Combine(_dir, "imposed.pdf");
        // A 2 by 2 grid on A4 fits all four pages on one sheet; margin and gutter are in points.
        var settings = new ImpositionSettings { Rows = 2, Columns = 2, Sheet = ImpositionSheet.A4, MarginPoints = 18, GutterPoints = 12 };

        var result = await new ImpositionService(_messages).ExecuteAsync([file], output, settings, true, Trial,
            new Progress<ImpositionProgress>(), CancellationToken.None);

        Assert.True(result.Success, result.Error);
        Assert.Equal(1, result.SheetsProduced);
        var info = PdfInspector.Inspect(output);
        Assert.Equal(1, info.PageCount);
        // A4 is about 595 points wide; precision 0 rounds both values before comparing them.
        Assert.Equal(595, info.Pages[0].WidthInPoints, 0);
        Assert.Contains("four", Text(output));
        Assert.Contains("trial mode", Text(output));
    }

    [Fact]
    public async Task Watermark_stamps_only_the_page_range_and_writes_a_suffixed_copy()
    {
        var file = Pdf("doc.pdf", "first", "second");

        // Page range "2" stamps only the second page; the last check shows the source file stays
        // unstamped.
        var result = await new WatermarkService(_messages).ExecuteAsync([file], "CONFIDENTIAL", WatermarkPlacement.Across,
            48, 0.3, "#C0C0C0", "2", OutputMode.AddSuffix, "_wm", "", false, false, null,
            new Progress<WatermarkProgress>(), CancellationToken.None);

        Assert.Equal(1, result.FilesProcessed);
        var output = Path.Combine(_dir, "doc_wm.pdf");
        var pages = PdfTextExtractor.ExtractText(output).Pages;
        Assert.DoesNotContain("CONFIDENTIAL", pages[0].Text);
        Assert.Contains("CONFIDENTIAL", pages[1].Text);
        Assert.DoesNotContain("CONFIDENTIAL", Text(file.FullPath));
    }

    [Fact]
    public async Task Qr_codes_are_stamped_on_every_page_of_each_file()
    {
        var files = new List<PdfFileItem> { Pdf("x.pdf", "x1", "x2"), Pdf("y.pdf", "y1") };
        // {FileNameNoExt} is filled per file, so x.pdf encodes "x" and y.pdf encodes "y".
        var settings = new QrCodeSettings { Content = "{FileNameNoExt}" };

        // SaveToFolder writes each output under the qr folder with its source name.
        var result = await new QrCodeService(_messages).ExecuteAsync(files, settings, OutputMode.SaveToFolder, "",
            Path.Combine(_dir, "qr"), false, false, Trial, new Progress<QrCodeProgress>(), CancellationToken.None);

        Assert.Equal(2, result.FilesProcessed);
        Assert.Equal(["x", "y"], result.FileResults.Select(r => r.FirstContent));
        var drawn = PdfVectorGraphics.Find(Path.Combine(_dir, "qr", "x.pdf"));
        // The QR drawing must appear on both pages of x.pdf.
        Assert.Equal([1, 2], drawn.SelectMany(g => g.PageNumbers).Distinct().Order());
        // Stamping keeps the existing page text.
        Assert.Contains("x2", Text(Path.Combine(_dir, "qr", "x.pdf")));
    }
}

/// <summary>
/// The user's settings.json (the saved file list) and trial usage counter, which the tests write
/// through SettingsService: read when made, put back as they were (or removed) when disposed.
/// </summary>
internal sealed class UserSettingsKept : IDisposable
{
    /// <summary>
    /// Keyed by full path in the app data folder; null marks a file that did not exist yet.
    /// </summary>
    private readonly Dictionary<string, byte[]?> _files = new[] { "settings.json", "trial-usage-counter.json" }
        .Select(name => Path.Combine(new SettingsService().GetAppDataDirectory(), name))
        .ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);

    public void Dispose()
    {
        // Writes each file back, or deletes it if it did not exist when the snapshot was taken.
        foreach (var (path, bytes) in _files)
        {
            if (bytes != null) File.WriteAllBytes(path, bytes);
            else if (File.Exists(path)) File.Delete(path);
        }
    }
}
