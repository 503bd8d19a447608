/*
 * Writes one CSV log per batch operation into a "logs" folder under the application data
 * directory, and later lists, opens and deletes those logs. Every Log* method follows the same
 * path: GenerateLogPath builds a timestamped file name that starts with an operation type, a UTF-8
 * StreamWriter writes a block of parameters and then per-item tables, and the method returns the
 * path. In every row the first cell names its section. Each table opens with its own header row
 * starting with "Section", so one file holds several tables of different widths, separated by
 * blank lines. GetAllLogs reads the operation type back from the file-name prefix, and
 * AppendBackupInfo adds a final section to a log that was already written.
 */
using System.Globalization;
using System.IO;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Writes operation log files (CSV) for all PDF Batch Editor operations.
/// Each operation (Find & Replace, Merge, Imposition) produces a separate log with
/// a descriptive filename containing date/time. Logs are stored in a "logs"
/// subfolder in the app data directory.
/// </summary>
public class OperationLogService
{
    /// <summary>
    /// The one folder that every log path is built under. It is fixed in the constructor and shared
    /// by all writers, by GetAllLogs and by the open and delete helpers.
    /// </summary>
    private readonly string _logDir;

    /// <summary>
    /// Takes the logs folder from the settings service's app data directory and makes sure it
    /// exists before any Log* method opens a file inside it.
    /// </summary>
    public OperationLogService(SettingsService settingsService)
    {
        _logDir = Path.Combine(settingsService.GetAppDataDirectory(), "logs");
        // CreateDirectory does nothing when the folder already exists, so building the service
        // more than once does no harm.
        Directory.CreateDirectory(_logDir);
    }

    /// <summary>Returns the log directory path.</summary>
    public string LogDirectory => _logDir;

    // ---- Find & Replace Log ----

    public string LogFindReplace(
        List<FindReplacePair> pairs,
        List<PdfFileItem> sourceFiles,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        FindReplaceResult result)
    {
        // The "FindReplace" prefix is also used by LogFindReplaceCombined, so GetAllLogs reports
        // both kinds of log under the same operation type.
        var logPath = GenerateLogPath("FindReplace");

        // Append is false, so a new file is written from the start. Encoding.UTF8 makes
        // StreamWriter write a byte order mark first, which spreadsheet programs use to detect
        // UTF-8. The using declaration disposes the writer as the method returns, so the file is
        // flushed and closed before the caller gets the path. If a write throws, the exception
        // reaches the caller and the file holds only the rows written so far.
        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        // Rows in this block are key/value pairs under the "Section,Parameter,Value" header.
        // Values from enums, booleans and numbers are written unquoted. Free text goes through
        // Escape and is wrapped in double quotes, so a comma inside it stays in one cell.
        writer.WriteLine($"Parameters,Operation,Find & Replace (Text)");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // The enum prints its member name. The branches below then add only the settings that
        // apply to that mode: the suffix for AddSuffix, the folder and the subfolder flag for
        // SaveToFolder, and nothing more for any other mode.
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        // Elapsed time is written in seconds with one decimal place and a trailing "s", so a run
        // of 2.46 seconds appears as 2.5s.
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Skipped,{result.FilesSkipped}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Replacements,{result.TotalReplacements}");
        writer.WriteLine($"Parameters,Total Pages Modified,{result.TotalPagesModified}");
        writer.WriteLine();

        // Pairs section
        writer.WriteLine("Section,#,Find,Replace,CaseSensitive,WholeWord,Regex,TextFitting,PageRange,UpdateLinks");
        // One row per pair, numbered from 1 in list order, with its match options written as
        // True/False. Find, Replace and PageRange are escaped and quoted like every other text
        // cell.
        for (int i = 0; i < pairs.Count; i++)
        {
            var p = pairs[i];
            writer.WriteLine($"Pairs,{i + 1},\"{Escape(p.FindText)}\",\"{Escape(p.ReplaceText)}\",{p.IsCaseSensitive},{p.IsWholeWord},{p.IsRegex},{p.TextFitting},\"{Escape(p.PageRange)}\",{p.UpdateLinks}");
        }
        writer.WriteLine();

        // Results per file
        writer.WriteLine("Section,#,Source Path,Output Path,Success,Replacements,Pages Modified,Skipped,Error,Warnings");
        // The loop walks the result list, not the source list, so a source file with no matching
        // result gets no row in this table.
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            // Result i is paired with source file i by position, so the two lists must be in the
            // same order. When there are more results than sources, the extra rows fall back to
            // the result's own FileName.
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.FileName;
            // Several warnings share one cell, separated by " | ". When there are none the cell is
            // an empty quoted string.
            var warnings = r.Warnings.Count > 0 ? string.Join(" | ", r.Warnings) : "";
            // Error is coalesced to an empty string before escaping, so a result without an error
            // gets an empty quoted cell. The row's ten columns match the header written above.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(r.OutputPath)}\",{r.Success},{r.Replacements},{r.PagesModified},{r.Skipped},\"{Escape(r.Error ?? "")}\",\"{Escape(warnings)}\"");
        }

        return logPath;
    }

    // ---- Image Replace Log ----

    public string LogImageReplace(
        List<ImageFindItem> images,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        ImageReplaceResult result)
    {
        // The "ImageReplace" prefix is what GetAllLogs later reports as this log's operation type.
        var logPath = GenerateLogPath("ImageReplace");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Find & Replace (Images)");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        // The Parameters block has no Files Skipped row, which is the only difference from the
        // text find/replace totals.
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Replacements,{result.TotalReplacements}");
        writer.WriteLine();

        // Images section
        writer.WriteLine("Section,#,Image Label,Dimensions,Occurrences,Replacement Path");
        // Dimensions are Width and Height joined by "x", so a 640 by 480 image reads 640x480 in
        // one unquoted cell. A null ReplacementImagePath becomes an empty quoted cell.
        for (int i = 0; i < images.Count; i++)
        {
            var img = images[i];
            writer.WriteLine($"Images,{i + 1},\"{Escape(img.Label)}\",{img.Width}x{img.Height},{img.TotalOccurrences},\"{Escape(img.ReplacementImagePath ?? "")}\"");
        }

        // This log has no per-file table. The last table is the image list, and the file ends
        // without a blank line.
        return logPath;
    }

    // ---- Merge Log ----

    public string LogMerge(
        List<MergeFileItem> files,
        string outputFileName, string outputFolder,
        bool addBookmarks, bool watermarked,
        MergeResult result)
    {
        // The "Merge" prefix is what GetAllLogs reports for this log.
        var logPath = GenerateLogPath("Merge");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Merge");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output File Name,\"{Escape(outputFileName)}\"");
        writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
        // Output Path is read from the result object, while the File Name and Folder rows above
        // echo the method's arguments.
        writer.WriteLine($"Parameters,Output Path,\"{Escape(result.OutputPath)}\"");
        writer.WriteLine($"Parameters,Add Bookmarks,{addBookmarks}");
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Success,{result.Success}");
        // The Error row is written only when the merge failed and the message is not empty. A
        // successful result never writes it, even if Error holds text.
        if (!result.Success && !string.IsNullOrEmpty(result.Error))
            writer.WriteLine($"Parameters,Error,\"{Escape(result.Error)}\"");
        // The size row is skipped when OutputSize is zero or less. Bytes are divided by 1024 ×
        // 1024 and shown with two decimals, so 3,145,728 bytes is written as 3.00 MB.
        if (result.OutputSize > 0)
        {
            var sizeMb = result.OutputSize / (1024.0 * 1024.0);
            writer.WriteLine($"Parameters,Output Size,{sizeMb:F2} MB");
        }
        writer.WriteLine($"Parameters,Total Input Files,{files.Count}");
        // Counts only entries with IsEnabled set, while the row above counts every input. Five
        // inputs with two disabled give 5 and 3.
        writer.WriteLine($"Parameters,Enabled Files,{files.Count(f => f.IsEnabled)}");
        writer.WriteLine();

        // Files section
        writer.WriteLine("Section,#,Source Path,Pages,Page Range,Enabled,Size");
        // Disabled files are still listed, with False in the Enabled column. SizeDisplay is
        // written as the ready-made text the item already holds.
        for (int i = 0; i < files.Count; i++)
        {
            var f = files[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages},\"{Escape(f.PageRange)}\",{f.IsEnabled},\"{Escape(f.SizeDisplay)}\"");
        }

        return logPath;
    }

    // ---- Imposition Log ----

    public string LogImposition(
        List<PdfFileItem> sourceFiles,
        ImpositionSettings settings,
        string outputFileName, string outputFolder,
        bool watermarked,
        ImpositionResult result)
    {
        // The imposition log uses the "PrintLayout" prefix, so GetAllLogs reports it under that
        // type and not as imposition.
        var logPath = GenerateLogPath("PrintLayout");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Print Layout (Pages per Sheet)");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Sheet capacity is worked out here as Rows times Columns. Two rows by three columns is
        // written as "2 x 3 (6 per sheet)".
        writer.WriteLine($"Parameters,Layout,{settings.Rows} x {settings.Columns} ({settings.Rows * settings.Columns} per sheet)");
        writer.WriteLine($"Parameters,Sheet Size,{settings.Sheet}");
        // The Landscape flag becomes the word Landscape or Portrait and is not written as
        // True/False.
        writer.WriteLine($"Parameters,Orientation,{(settings.Landscape ? "Landscape" : "Portrait")}");
        writer.WriteLine($"Parameters,Margin (pt),{settings.MarginPoints:F1}");
        writer.WriteLine($"Parameters,Gutter (pt),{settings.GutterPoints:F1}");
        writer.WriteLine($"Parameters,Cut Guides,{settings.DrawCutLines}");
        writer.WriteLine($"Parameters,Output File Name,\"{Escape(outputFileName)}\"");
        writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
        writer.WriteLine($"Parameters,Output Path,\"{Escape(result.OutputPath)}\"");
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Success,{result.Success}");
        // Uses the same rules as the merge log: the error row appears only for a failure with a
        // message, and the size row only when the size is positive.
        if (!result.Success && !string.IsNullOrEmpty(result.Error))
            writer.WriteLine($"Parameters,Error,\"{Escape(result.Error)}\"");
        if (result.OutputSize > 0)
        {
            var sizeMb = result.OutputSize / (1024.0 * 1024.0);
            writer.WriteLine($"Parameters,Output Size,{sizeMb:F2} MB");
        }
        // Input Pages and Sheets Produced are copied from the result. They are not recalculated
        // from the layout settings here.
        writer.WriteLine($"Parameters,Input Pages,{result.InputPages}");
        writer.WriteLine($"Parameters,Sheets Produced,{result.SheetsProduced}");
        writer.WriteLine($"Parameters,Total Input Files,{sourceFiles.Count}");
        writer.WriteLine();

        // Files section
        writer.WriteLine("Section,#,Source Path,Pages");
        // Lists every source file with its page count. This log has no per-file success column.
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    // ---- Combined F&R Log (text + images in same panel) ----

    public string LogFindReplaceCombined(
        List<FindReplacePair>? textPairs,
        List<ImageFindItem>? images,
        List<PdfFileItem> sourceFiles,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        FindReplaceResult? textResult,
        ImageReplaceResult? imageResult,
        TimeSpan totalElapsed)
    {
        // Uses the same "FindReplace" prefix as LogFindReplace, so the two are indistinguishable
        // by type in GetAllLogs.
        var logPath = GenerateLogPath("FindReplace");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");

        // The label depends on which results are present. Both present gives "Text + Images", only
        // the image result gives "Images", and a text-only run or a run with neither falls through
        // to "Text".
        var operationName = textResult != null && imageResult != null
            ? "Find & Replace (Text + Images)"
            : imageResult != null
                ? "Find & Replace (Images)"
                : "Find & Replace (Text)";

        writer.WriteLine($"Parameters,Operation,{operationName}");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        // Only the combined elapsed time is written here. Each part's own duration comes later,
        // inside its result block.
        writer.WriteLine($"Parameters,Total Duration,{totalElapsed.TotalSeconds:F1}s");
        writer.WriteLine();

        // Text F&R pairs
        if (textPairs != null && textPairs.Count > 0)
        {
            // The pairs table is written only when a non-null, non-empty list is passed. That does
            // not depend on whether textResult is present.
            writer.WriteLine("Section,#,Find,Replace,CaseSensitive,WholeWord,Regex,TextFitting,PageRange,UpdateLinks");
            for (int i = 0; i < textPairs.Count; i++)
            {
                var p = textPairs[i];
                writer.WriteLine($"Pairs,{i + 1},\"{Escape(p.FindText)}\",\"{Escape(p.ReplaceText)}\",{p.IsCaseSensitive},{p.IsWholeWord},{p.IsRegex},{p.TextFitting},\"{Escape(p.PageRange)}\",{p.UpdateLinks}");
            }
            writer.WriteLine();
        }

        // Text F&R results
        if (textResult != null)
        {
            // These text totals reuse the Parameters key after the pairs table, so Parameters rows
            // are not next to each other in this file. A reader must group rows by their first
            // cell, not by their position.
            writer.WriteLine($"Parameters,Text Files Processed,{textResult.FilesProcessed}");
            writer.WriteLine($"Parameters,Text Files Skipped,{textResult.FilesSkipped}");
            writer.WriteLine($"Parameters,Text Files Failed,{textResult.FilesFailed}");
            writer.WriteLine($"Parameters,Text Total Replacements,{textResult.TotalReplacements}");
            // Digital replacements are derived here as total minus outlined. For example, 10
            // replacements with 3 outlined are logged as 7 digital and 3 outlined.
            writer.WriteLine($"Parameters,Text Digital Replacements,{textResult.TotalReplacements - textResult.TotalOutlinedReplacements}");
            writer.WriteLine($"Parameters,Text Outlined Replacements,{textResult.TotalOutlinedReplacements}");
            writer.WriteLine($"Parameters,Text Pages Modified,{textResult.TotalPagesModified}");
            writer.WriteLine($"Parameters,Text Duration,{textResult.Elapsed.TotalSeconds:F1}s");
            writer.WriteLine();

            // Per-file results
            writer.WriteLine("Section,#,Source Path,Output Path,Success,Replacements,Outlined Replacements,Pages Modified,Skipped,Error,Warnings");
            // These rows use the "TextFiles" key and carry an extra Outlined Replacements column,
            // eleven columns in all. That keeps them apart from the ten-column Files rows of
            // LogFindReplace.
            for (int i = 0; i < textResult.FileResults.Count; i++)
            {
                var r = textResult.FileResults[i];
                // Result i is paired with source file i by position, the same way as in
                // LogFindReplace, with FileName used when there are more results than sources.
                var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.FileName;
                var warnings = r.Warnings.Count > 0 ? string.Join(" | ", r.Warnings) : "";
                writer.WriteLine($"TextFiles,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(r.OutputPath)}\",{r.Success},{r.Replacements},{r.OutlinedReplacements},{r.PagesModified},{r.Skipped},\"{Escape(r.Error ?? "")}\",\"{Escape(warnings)}\"");
            }
            writer.WriteLine();

            // Detail rows — one per outlined replacement across every file.
            var anyOutlined = textResult.FileResults.Any(f => f.OutlinedDetails.Count > 0);
            // The detail header is written only when at least one file has outlined details, so a
            // run without them leaves no empty table.
            if (anyOutlined)
            {
                writer.WriteLine("Section,#,File,Page,Find,Replace,Font,Style,Match Score,Line Shift (pt),Fitted");
                // The row counter runs across all files and does not restart for each file. Two
                // details in the first file and one in the second are numbered 1, 2 and 3.
                int row = 0;
                foreach (var r in textResult.FileResults)
                {
                    foreach (var d in r.OutlinedDetails)
                    {
                        row++;
                        // Match score uses three decimals and line shift uses two, both formatted
                        // with the invariant culture so the decimal mark is always a period and
                        // never adds a comma to the row. The file cell is FileName, not the full
                        // source path.
                        writer.WriteLine(
                            $"Outlined,{row},\"{Escape(r.FileName)}\",{d.PageNumber}," +
                            $"\"{Escape(d.FindText)}\",\"{Escape(d.ReplaceText)}\"," +
                            $"\"{Escape(d.FontFamily)}\",\"{Escape(d.FontStyle)}\",{d.FontScore.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)},{d.Shift.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)},{d.Fitted}");
                    }
                }
                writer.WriteLine();
            }
        }

        // Image replacements (optional — included when combined with text+image F&R)
        if (images != null && images.Count > 0)
        {
            // The image table depends only on the images list being non-empty. It is written even
            // when imageResult is null.
            writer.WriteLine("Section,#,Image Label,Dimensions,Occurrences,Replacement Path");
            for (int i = 0; i < images.Count; i++)
            {
                var img = images[i];
                writer.WriteLine($"Images,{i + 1},\"{Escape(img.Label)}\",{img.Width}x{img.Height},{img.TotalOccurrences},\"{Escape(img.ReplacementImagePath ?? "")}\"");
            }
            writer.WriteLine();
        }

        // Image F&R results
        if (imageResult != null)
        {
            // The image totals come last and are followed by no blank line, so the file ends right
            // after the Image Duration row.
            writer.WriteLine($"Parameters,Image Files Processed,{imageResult.FilesProcessed}");
            writer.WriteLine($"Parameters,Image Files Failed,{imageResult.FilesFailed}");
            writer.WriteLine($"Parameters,Image Total Replacements,{imageResult.TotalReplacements}");
            writer.WriteLine($"Parameters,Image Duration,{imageResult.Elapsed.TotalSeconds:F1}s");
        }

        return logPath;
    }

    // ---- Split Log ----

    public string LogSplit(
        List<PdfFileItem> sourceFiles,
        SplitMode splitMode,
        List<SplitRange> ranges,
        int everyNPages,
        string namingPattern,
        SplitSaveTo saveTo, string saveToFolder,
        bool watermarked,
        SplitResult result)
    {
        // The "Split" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Split");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Split");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Split Mode,{splitMode}");
        // The Every N Pages row appears only in EveryN mode. The Save To Folder row below appears
        // only when saveTo is ChooseFolder. Otherwise those arguments are ignored.
        if (splitMode == SplitMode.EveryN)
            writer.WriteLine($"Parameters,Every N Pages,{everyNPages}");
        writer.WriteLine($"Parameters,Naming Pattern,\"{Escape(namingPattern)}\"");
        writer.WriteLine($"Parameters,Save To,{saveTo}");
        if (saveTo == SplitSaveTo.ChooseFolder)
            writer.WriteLine($"Parameters,Save To Folder,\"{Escape(saveToFolder)}\"");
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Output Files Created,{result.OutputFilesCreated}");
        writer.WriteLine();

        // Ranges (for ByRanges mode)
        if (splitMode == SplitMode.ByRanges && ranges.Count > 0)
        {
            // The ranges table is written only in ByRanges mode and only with at least one range.
            // In any other mode the ranges argument is ignored, even when it holds entries.
            writer.WriteLine("Section,#,From,To,Label");
            for (int i = 0; i < ranges.Count; i++)
            {
                var r = ranges[i];
                // From and To are written unquoted as they are. Only Label is escaped and quoted.
                writer.WriteLine($"Ranges,{i + 1},{r.From},{r.To},\"{Escape(r.Label)}\"");
            }
            writer.WriteLine();
        }

        // Source files
        writer.WriteLine("Section,#,Source Path,Pages");
        // Each source file is listed with its page count. This log has no per-file result table.
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    // ---- Redact Log ----

    public string LogRedact(
        List<PdfFileItem> sourceFiles,
        List<RedactPattern> patterns,
        RedactStyle redactStyle,
        string replacementText,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        RedactResult result)
    {
        // The "Redact" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Redact");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Redact");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Redact Style,{redactStyle}");
        // The replacement text is logged only for the ReplaceText style. For other styles the
        // argument is not written.
        if (redactStyle == RedactStyle.ReplaceText)
            writer.WriteLine($"Parameters,Replacement Text,\"{Escape(replacementText)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Redactions,{result.TotalRedactions}");
        writer.WriteLine();

        // Patterns
        writer.WriteLine("Section,#,Label,Pattern,Enabled,Match Count");
        // Every pattern is listed, disabled ones included, with its Enabled flag and MatchCount,
        // so pattern and match text both end up in the log.
        for (int i = 0; i < patterns.Count; i++)
        {
            var p = patterns[i];
            writer.WriteLine($"Patterns,{i + 1},\"{Escape(p.Label)}\",\"{Escape(p.Pattern)}\",{p.IsEnabled},{p.MatchCount}");
        }
        writer.WriteLine();

        // Source files
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        // The errors table is added only when there are errors, after a blank line. Without errors
        // the file ends on the last source-file row.
        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,#,File,Error");
            for (int i = 0; i < result.FileErrors.Count; i++)
            {
                // Each error is a (file name, message) pair deconstructed into two escaped cells.
                // The rows are numbered from 1, unlike the unnumbered error rows in the Security
                // and Form Fill logs.
                var (fileName, error) = result.FileErrors[i];
                writer.WriteLine($"Errors,{i + 1},\"{Escape(fileName)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    // ---- Optimize Log ----

    public string LogOptimize(
        List<PdfFileItem> sourceFiles,
        OptimizeProfile profile,
        int imageDpi, int jpegQuality, bool compressStreams, bool removeMetadata,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        OptimizeResult result)
    {
        // The "Optimize" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Optimize");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Optimize");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // The profile and each individual setting are all written, whichever profile was chosen,
        // so the log shows the values that were passed in.
        writer.WriteLine($"Parameters,Profile,{profile}");
        writer.WriteLine($"Parameters,Image DPI,{imageDpi}");
        writer.WriteLine($"Parameters,JPEG Quality,{jpegQuality}");
        writer.WriteLine($"Parameters,Compress Streams,{compressStreams}");
        writer.WriteLine($"Parameters,Remove Metadata,{removeMetadata}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        // Saved bytes are converted to megabytes with two decimals, so 5,242,880 bytes is written
        // as 5.00 MB. Unlike the merge size row, this row is written even when the value is zero.
        var savedMb = result.TotalBytesSaved / (1024.0 * 1024.0);
        writer.WriteLine($"Parameters,Total Bytes Saved,{savedMb:F2} MB");
        writer.WriteLine();

        // Per-file results
        writer.WriteLine("Section,#,Source Path,Original Size,Optimized Size,Saving %");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            // Result i is paired with source file i by position, falling back to the result's Name
            // when there are more results than sources.
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.Name;
            // Original and Optimized Size are raw byte counts, unquoted. SavingPercent gets one
            // decimal and a "%" sign, so 37.46 is written as 37.5%.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",{r.OriginalSize},{r.OptimizedSize},{r.SavingPercent:F1}%");
        }

        return logPath;
    }

    // ---- PDF/A Log ----

    public string LogPdfA(
        List<PdfFileItem> sourceFiles,
        PdfAMode mode,
        PdfALevel level,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        PdfAResult result)
    {
        // The "PdfA" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("PdfA");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        // The operation label puts the mode's enum name after "PDF/A ", and the Mode row repeats
        // it on its own.
        writer.WriteLine($"Parameters,Operation,PDF/A {mode}");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Mode,{mode}");
        writer.WriteLine($"Parameters,Target Level,{level}");

        // The output mode, suffix, folder and watermark rows are written only in Convert mode. Any
        // other mode logs just mode, level, duration and counts.
        if (mode == PdfAMode.Convert)
        {
            writer.WriteLine($"Parameters,Output Mode,{outputMode}");
            if (outputMode == OutputMode.AddSuffix)
                writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
            if (outputMode == OutputMode.SaveToFolder)
            {
                writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
                writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
            }
            writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        }

        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        // Pass and Fail are copied from the result's PassCount and FailCount and are not recounted
        // from the per-file rows.
        writer.WriteLine($"Parameters,Pass,{result.PassCount}");
        writer.WriteLine($"Parameters,Fail,{result.FailCount}");
        writer.WriteLine();

        // Per-file results
        writer.WriteLine("Section,#,Source Path,Status,Detected Level,Issues");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.Name;
            // Each issue is written as "Severity: Description", and issues are joined with "; "
            // into one cell. A file with no issues gets an empty cell.
            var issueText = r.Issues.Count > 0 ? string.Join("; ", r.Issues.Select(iss => $"{iss.Severity}: {iss.Description}")) : "";
            // Status is written unquoted. DetectedLevel goes through Escape, so a null level
            // becomes an empty quoted cell.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",{r.Status},\"{Escape(r.DetectedLevel)}\",\"{Escape(issueText)}\"");
        }

        return logPath;
    }

    // ---- Sign Log ----

    public string LogSign(
        List<PdfFileItem> sourceFiles,
        string certificatePath,
        CertificateInfo? certificate,
        SignatureType signatureType,
        string reason,
        string location,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        SignResult result)
    {
        // The "Sign" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Sign");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Sign");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // The certificate path is always written. Subject, serial, expiry and validity are added
        // only when certificate info is present.
        writer.WriteLine($"Parameters,Certificate,\"{Escape(certificatePath)}\"");

        if (certificate != null)
        {
            writer.WriteLine($"Parameters,Certificate Subject,\"{Escape(certificate.Subject)}\"");
            writer.WriteLine($"Parameters,Certificate Serial,\"{Escape(certificate.Serial)}\"");
            // The expiry is written as a date only, year-month-day, with no time of day.
            writer.WriteLine($"Parameters,Certificate Expires,{certificate.Expires:yyyy-MM-dd}");
            writer.WriteLine($"Parameters,Certificate Valid,{certificate.IsValid}");
        }

        writer.WriteLine($"Parameters,Signature Type,{signatureType}");
        // Reason and Location rows are left out when the value is null or empty, not written as
        // blank cells.
        if (!string.IsNullOrEmpty(reason))
            writer.WriteLine($"Parameters,Reason,\"{Escape(reason)}\"");
        if (!string.IsNullOrEmpty(location))
            writer.WriteLine($"Parameters,Location,\"{Escape(location)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine();

        // Source files
        writer.WriteLine("Section,#,Source Path,Pages");
        // This log lists only the sources with their page counts. Per-file signing outcomes show
        // up only through the totals above.
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        return logPath;
    }

    // ---- Security Log ----

    public string LogSecurity(
        List<PdfFileItem> sourceFiles,
        SecurityMode mode,
        bool hasUserPassword,
        bool hasOwnerPassword,
        SecurityPreset preset,
        PdfPermissionFlags permissions,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        SecurityResult result)
    {
        // The "Security" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Security");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Security");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Mode,{mode}");

        // Only whether each password was set is recorded, never the password text. These rows
        // appear only in Encrypt mode.
        if (mode == SecurityMode.Encrypt)
        {
            writer.WriteLine($"Parameters,User Password Set,{hasUserPassword}");
            writer.WriteLine($"Parameters,Owner Password Set,{hasOwnerPassword}");
            writer.WriteLine($"Parameters,Preset,{preset}");
            writer.WriteLine($"Parameters,Permissions,{permissions}");
            // This is fixed label text. It is written on every Encrypt run and is not taken from
            // any argument.
            writer.WriteLine($"Parameters,Encryption,AES-256 (PDF 2.0)");
        }

        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine();

        // Source files
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        // Unlike Redact's error table, this one has no # column. Its header is
        // "Section,File,Error" and each row starts with "Errors".
        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,File,Error");
            foreach (var (fileName, error) in result.FileErrors)
            {
                writer.WriteLine($"Errors,\"{Escape(fileName)}\",\"{Escape(error)}\"");
            }
        }

        return logPath;
    }

    // ---- Form Fill Log ----

    public string LogFormFill(
        List<PdfFileItem> sourceFiles,
        FormMode formMode,
        bool flattenAfterFill,
        string? dataSourcePath,
        List<FormField> fields,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        FormFillResult result,
        string? fileNameColumn = null)
    {
        // The "FormFill" prefix is this log's operation type. fileNameColumn is optional and
        // defaults to null.
        var logPath = GenerateLogPath("FormFill");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Form Fill");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Form Mode,{formMode}");
        writer.WriteLine($"Parameters,Flatten After Fill,{flattenAfterFill}");

        // The data source and filename column rows need both Batch mode and a non-empty value. In
        // any other mode those arguments are ignored.
        if (formMode == FormMode.Batch && !string.IsNullOrEmpty(dataSourcePath))
            writer.WriteLine($"Parameters,Data Source,\"{Escape(dataSourcePath)}\"");
        if (formMode == FormMode.Batch && !string.IsNullOrEmpty(fileNameColumn))
            writer.WriteLine($"Parameters,Filename Column,\"{Escape(fileNameColumn)}\"");

        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Fields Filled,{result.FieldsFilled}");
        writer.WriteLine();

        // Field values
        writer.WriteLine("Section,#,Field Name,Field Type,Value,Mapped Column");
        // Every field is listed with its type, value and mapped column, each escaped, so a field
        // without a value or mapping gets empty quoted cells.
        for (int i = 0; i < fields.Count; i++)
        {
            var f = fields[i];
            writer.WriteLine($"Fields,{i + 1},\"{Escape(f.Name)}\",\"{Escape(f.FieldType)}\",\"{Escape(f.Value)}\",\"{Escape(f.MappedColumn)}\"");
        }
        writer.WriteLine();

        // Source files
        writer.WriteLine("Section,#,Source Path,Pages");
        for (int i = 0; i < sourceFiles.Count; i++)
        {
            var f = sourceFiles[i];
            writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
        }

        // Batch data-alignment audit rows — lets users verify CSV column
        // header names exactly against the PDF's AcroForm field list, and
        // lets CSV preparers diagnose which rows triggered warnings without
        // rerunning. Written as additional Section groups after the files
        // list so spreadsheet tooling that keys on the existing sections is
        // unaffected.
        var audit = result.BatchAudit;
        // When the result carries no batch audit, the whole DataAudit block is left out and the
        // error table follows the source files directly.
        if (audit != null)
        {
            writer.WriteLine();
            // A second Section,Parameter,Value header opens the audit block, so it reads as its
            // own key/value table after the files list.
            writer.WriteLine("Section,Parameter,Value");
            writer.WriteLine($"DataAudit,Data Source,\"{Escape(audit.DataSourcePath)}\"");
            // The counters from here to Missing CSV Columns are always written, even when zero.
            // The list-based ones show the list's Count.
            writer.WriteLine($"DataAudit,Total Raw Rows,{audit.TotalRawRows}");
            writer.WriteLine($"DataAudit,Header Line Number,{audit.HeaderLineNumber}");
            writer.WriteLine($"DataAudit,Comment Rows Skipped,{audit.CommentRowsSkipped}");
            writer.WriteLine($"DataAudit,Blank Rows Skipped,{audit.BlankRowsSkipped}");
            writer.WriteLine($"DataAudit,Data Rows Processed,{audit.DataRowsProcessed}");
            writer.WriteLine($"DataAudit,Rows With No Mapped Values,{audit.RowsWithNoMappedValues.Count}");
            writer.WriteLine($"DataAudit,Rows With Embedded Newlines,{audit.RowsWithEmbeddedNewlines.Count}");
            writer.WriteLine($"DataAudit,Mapped Fields,{audit.MappedFields.Count}");
            writer.WriteLine($"DataAudit,Unmapped Form Fields,{audit.UnmappedFormFields.Count}");
            writer.WriteLine($"DataAudit,Unused CSV Columns,{audit.UnusedCsvColumns.Count}");
            writer.WriteLine($"DataAudit,Missing CSV Columns,{audit.MissingCsvColumns.Count}");

            // Line-number lists are written only when non-empty and are capped at 200 entries by
            // JoinTrimmed, so one cell stays a bounded length.
            if (audit.CommentLineNumbers.Count > 0)
                writer.WriteLine($"DataAudit,Comment CSV Lines,\"{Escape(JoinTrimmed(audit.CommentLineNumbers, 200))}\"");
            if (audit.BlankLineNumbers.Count > 0)
                writer.WriteLine($"DataAudit,Blank CSV Lines,\"{Escape(JoinTrimmed(audit.BlankLineNumbers, 200))}\"");
            if (audit.RowsWithNoMappedValues.Count > 0)
                writer.WriteLine($"DataAudit,Empty-Mapped CSV Lines,\"{Escape(JoinTrimmed(audit.RowsWithNoMappedValues, 200))}\"");
            if (audit.RowsWithEmbeddedNewlines.Count > 0)
                writer.WriteLine($"DataAudit,Embedded-Newline CSV Lines,\"{Escape(JoinTrimmed(audit.RowsWithEmbeddedNewlines, 200))}\"");
            // Header names and field and column name lists are joined with ", " in full, with no
            // cap, and escaped into one quoted cell.
            if (audit.Headers.Count > 0)
                writer.WriteLine($"DataAudit,Headers,\"{Escape(string.Join(", ", audit.Headers))}\"");
            if (audit.UnmappedFormFields.Count > 0)
                writer.WriteLine($"DataAudit,Unmapped Form Fields List,\"{Escape(string.Join(", ", audit.UnmappedFormFields))}\"");
            if (audit.UnusedCsvColumns.Count > 0)
                writer.WriteLine($"DataAudit,Unused CSV Columns List,\"{Escape(string.Join(", ", audit.UnusedCsvColumns))}\"");
            if (audit.MissingCsvColumns.Count > 0)
                writer.WriteLine($"DataAudit,Missing CSV Columns List,\"{Escape(string.Join(", ", audit.MissingCsvColumns))}\"");

            // The mapping table appears only when at least one field is mapped. n is
            // post-incremented, so the first row is numbered 1.
            if (audit.MappedFields.Count > 0)
            {
                writer.WriteLine();
                writer.WriteLine("Section,#,Form Field,CSV Column");
                int n = 1;
                foreach (var (formFieldName, csvColumn) in audit.MappedFields)
                    writer.WriteLine($"DataAuditMap,{n++},\"{Escape(formFieldName)}\",\"{Escape(csvColumn)}\"");
            }
        }

        // Form errors use the same unnumbered "Section,File,Error" layout as the Security log.
        if (result.FileErrors.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine("Section,File,Error");
            foreach (var (fileName, error) in result.FileErrors)
                writer.WriteLine($"Errors,\"{Escape(fileName)}\",\"{Escape(error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Joins line numbers with ", " but keeps at most max of them. With 250 numbers and max 200,
    /// the first 200 are joined and " (+50 more)" is added. A list at or under max is joined in
    /// full, and an empty list gives an empty string.
    /// </summary>
    private static string JoinTrimmed(IReadOnlyList<int> lines, int max)
    {
        if (lines.Count <= max) return string.Join(", ", lines);
        return string.Join(", ", lines.Take(max)) + $" (+{lines.Count - max} more)";
    }

    // ---- Rename Log ----

    public string LogRename(
        List<PdfFileItem> sourceFiles,
        List<RenamePattern> patterns,
        OutputMode outputMode,
        string outputFolder, bool preserveSubfolders,
        RenameResult result)
    {
        // The "Rename" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Rename");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Rename");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        // Rename has only a SaveToFolder branch. It writes no suffix row and, having no watermark
        // argument, no Watermarked row.
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Renamed,{result.FilesRenamed}");
        writer.WriteLine($"Parameters,Files Skipped,{result.FilesSkipped}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        // Total Input Files comes from the source list. The renamed, skipped and failed counts
        // come from the result.
        writer.WriteLine($"Parameters,Total Input Files,{sourceFiles.Count}");
        writer.WriteLine();

        // Patterns
        writer.WriteLine("Section,#,Find,Replace,Regex,ReplaceRegex,Enabled");
        // Every pattern is listed, disabled ones included, with both regex flags, so the log
        // records the rules that were offered as well as those applied.
        for (int i = 0; i < patterns.Count; i++)
        {
            var p = patterns[i];
            writer.WriteLine($"Patterns,{i + 1},\"{Escape(p.FindText)}\",\"{Escape(p.ReplaceText)}\",{p.IsRegex},{p.IsReplaceRegex},{p.IsEnabled}");
        }
        writer.WriteLine();

        // Rename entries (original → new name)
        writer.WriteLine("Section,#,Original Name,New Name");
        // One row per entry in the result's Renames list, giving the original and new name as
        // escaped text.
        for (int i = 0; i < result.Renames.Count; i++)
        {
            var r = result.Renames[i];
            writer.WriteLine($"Renames,{i + 1},\"{Escape(r.OriginalName)}\",\"{Escape(r.NewName)}\"");
        }

        return logPath;
    }

    // ---- Pipeline Log ----

    public string LogPipeline(
        List<PdfFileItem> sourceFiles,
        bool textFrEnabled, bool imageFrEnabled,
        bool mergeEnabled, bool impositionEnabled,
        string textFrSummary, string imageFrSummary,
        string mergeSummary,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        PipelineResult result)
    {
        // The "Pipeline" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Pipeline");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Batch Pipeline");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Text Find/Replace Enabled,{textFrEnabled}");
        // A step's summary text is written only when that step is enabled. Imposition has only its
        // enabled flag and no summary row.
        if (textFrEnabled) writer.WriteLine($"Parameters,Text Find/Replace,\"{Escape(textFrSummary)}\"");
        writer.WriteLine($"Parameters,Image Find/Replace Enabled,{imageFrEnabled}");
        if (imageFrEnabled) writer.WriteLine($"Parameters,Image Find/Replace,\"{Escape(imageFrSummary)}\"");
        writer.WriteLine($"Parameters,Merge Enabled,{mergeEnabled}");
        if (mergeEnabled) writer.WriteLine($"Parameters,Merge,\"{Escape(mergeSummary)}\"");
        writer.WriteLine($"Parameters,Imposition Enabled,{impositionEnabled}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Steps Executed,{result.StepsExecuted}");
        // Merge and Imposition Success are always written, even when those steps are disabled, and
        // show whatever the result holds.
        writer.WriteLine($"Parameters,Merge Success,{result.MergeSuccess}");
        writer.WriteLine($"Parameters,Imposition Success,{result.ImpositionSuccess}");
        writer.WriteLine();

        // Per-file results
        if (result.FileResults.Count > 0)
        {
            // When per-file results exist they fill the Files table. Otherwise the else branch
            // lists source files and pages, so the Files header differs with the outcome.
            writer.WriteLine("Section,#,Source Path,Output Path,Success,Steps Completed,Error");
            for (int i = 0; i < result.FileResults.Count; i++)
            {
                var r = result.FileResults[i];
                // Source and output paths come from each result, not from the sourceFiles list.
                // Escape turns a null Error into an empty quoted cell.
                writer.WriteLine($"Files,{i + 1},\"{Escape(r.SourcePath)}\",\"{Escape(r.OutputPath)}\",{r.Success},{r.StepsCompleted},\"{Escape(r.Error)}\"");
            }
        }
        else
        {
            // This fallback runs only when the result holds no per-file entries, so the log still
            // names every input file.
            writer.WriteLine("Section,#,Source Path,Pages");
            for (int i = 0; i < sourceFiles.Count; i++)
            {
                var f = sourceFiles[i];
                writer.WriteLine($"Files,{i + 1},\"{Escape(f.FullPath)}\",{f.Pages}");
            }
        }

        return logPath;
    }

    // ---- Bates Log ----

    public string LogBates(
        List<PdfFileItem> sourceFiles,
        string prefix, string suffix, int startNumber, int digits,
        BatesPosition position, int fontSize, double marginInches,
        string confidentialityLabel, bool skipFirstPage,
        bool counterAdvancesOnSkippedPages, bool allowSignedInput,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        BatesResult result)
    {
        // The "Bates" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Bates");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Bates Numbering");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Prefix,\"{Escape(prefix)}\"");
        writer.WriteLine($"Parameters,Suffix,\"{Escape(suffix)}\"");
        writer.WriteLine($"Parameters,Start Number,{startNumber}");
        writer.WriteLine($"Parameters,Digits,{digits}");
        writer.WriteLine($"Parameters,Position,{position}");
        writer.WriteLine($"Parameters,Font Size,{fontSize}");
        writer.WriteLine($"Parameters,Margin (inches),{marginInches:F2}");
        // The confidentiality label is written only when it contains non-whitespace text. A blank
        // or whitespace-only label leaves no row.
        if (!string.IsNullOrWhiteSpace(confidentialityLabel))
            writer.WriteLine($"Parameters,Confidentiality Label,\"{Escape(confidentialityLabel)}\"");
        writer.WriteLine($"Parameters,Skip First Page,{skipFirstPage}");
        writer.WriteLine($"Parameters,Counter Advances On Skipped Pages,{counterAdvancesOnSkippedPages}");
        writer.WriteLine($"Parameters,Allow Signed Input,{allowSignedInput}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Pages Stamped,{result.TotalPagesStamped}");
        // First and Last Number are copied from the result and are not derived from the start
        // number, digits or page counts here.
        writer.WriteLine($"Parameters,First Number,{result.FirstNumber}");
        writer.WriteLine($"Parameters,Last Number,{result.LastNumber}");
        writer.WriteLine();

        // Per-file results
        writer.WriteLine("Section,#,Source Path,Output Path,First,Last,Pages,Success,Warnings,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            // Result i is paired with source file i by position, falling back to the result's Name
            // when there are more results than sources.
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.Name;
            // Warnings here are joined with "; ", while the find/replace logs use " | ".
            var warnings = r.Warnings.Count > 0 ? string.Join("; ", r.Warnings) : "";
            // The ten columns put Warnings before Error, matching the header. Both are escaped, so
            // null values become empty quoted cells.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(r.OutputPath)}\",{r.FirstNumber},{r.LastNumber},{r.PagesStamped},{r.Success},\"{Escape(warnings)}\",\"{Escape(r.Error)}\"");
        }

        return logPath;
    }

    // ---- Metadata Scrub Log ----

    public string LogMetadata(
        List<PdfFileItem> sourceFiles,
        bool stripAuthor, bool stripTitleSubjectKeywords,
        bool stripCreatorProducer, bool stripDates, bool stripXmp,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        MetadataResult result)
    {
        // The "Metadata" prefix is shared with LogMetadataApply, so GetAllLogs reports scrub and
        // edit logs under one type.
        var logPath = GenerateLogPath("Metadata");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Metadata Scrub");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        // Each strip flag is written whether true or false, so the log records the options that
        // were off as well.
        writer.WriteLine($"Parameters,Strip Author,{stripAuthor}");
        writer.WriteLine($"Parameters,Strip Title/Subject/Keywords,{stripTitleSubjectKeywords}");
        writer.WriteLine($"Parameters,Strip Creator/Producer,{stripCreatorProducer}");
        writer.WriteLine($"Parameters,Strip Dates,{stripDates}");
        writer.WriteLine($"Parameters,Strip XMP,{stripXmp}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Fields Removed,{result.TotalFieldsRemoved}");
        writer.WriteLine();

        // Per-file results
        writer.WriteLine("Section,#,Source Path,Output Path,Fields Removed,Success,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            // Result i is paired with source file i by position, falling back to FileName when
            // there are more results than sources.
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.FileName;
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(r.OutputPath)}\",{r.FieldsRemoved},{r.Success},\"{Escape(r.Error)}\"");
        }

        return logPath;
    }

    /// <summary>
    /// Logs a Metadata Edit (Apply) operation to CSV. Mirrors
    /// <see cref="LogMetadata"/> but carries the FieldsWritten /
    /// InfoSkipped counters so the log shows exactly what was applied
    /// (or left XMP-only) per file.
    /// </summary>
    public string LogMetadataApply(
        List<PdfFileItem> sourceFiles,
        bool syncXmp,
        OutputMode outputMode, string outputSuffix,
        string outputFolder, bool preserveSubfolders,
        bool watermarked,
        MetadataResult result)
    {
        // Uses the same "Metadata" prefix as LogMetadata, so the Operation row is what tells an
        // edit log from a scrub log.
        var logPath = GenerateLogPath("Metadata");

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine($"Parameters,Operation,Metadata Edit");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Sync XMP,{syncXmp}");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");

        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }

        writer.WriteLine($"Parameters,Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Skipped,{result.FilesSkipped}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        // The count is copied from FilesXmpOnly. The per-file InfoSkipped flag below appears under
        // the matching "XMP Only" header.
        writer.WriteLine($"Parameters,Files XMP Only (no /Info dict),{result.FilesXmpOnly}");
        writer.WriteLine($"Parameters,Total Fields Written,{result.TotalFieldsWritten}");
        writer.WriteLine();

        writer.WriteLine("Section,#,Source Path,Output Path,Fields Written,XMP Only,Success,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.FileName;
            // Fields Written and the InfoSkipped flag come straight from each file result. A null
            // Error becomes an empty quoted cell.
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(r.OutputPath)}\",{r.FieldsWritten},{r.InfoSkipped},{r.Success},\"{Escape(r.Error)}\"");
        }

        return logPath;
    }

    // ---- Watermark Log ----

    public string LogWatermark(
        List<PdfFileItem> sourceFiles,
        string text,
        WatermarkPlacement placement,
        double fontSize,
        double opacity,
        string colorHex,
        string pageRange,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool watermarked,
        WatermarkResult result)
    {
        // The "Watermark" prefix is this log's operation type in GetAllLogs.
        var logPath = GenerateLogPath("Watermark");
        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        writer.WriteLine("Section,Parameter,Value");
        writer.WriteLine("Parameters,Operation,Watermark");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Text,\"{Escape(text)}\"");
        writer.WriteLine($"Parameters,Placement,{placement}");
        // Font size is written with default double formatting, while opacity always gets two
        // decimals, so 0.5 appears as 0.50.
        writer.WriteLine($"Parameters,Font Size,{fontSize}");
        writer.WriteLine($"Parameters,Opacity,{opacity:F2}");
        writer.WriteLine($"Parameters,Color,\"{Escape(colorHex)}\"");
        // The page range row appears only when the range has non-whitespace text. Otherwise the
        // row is left out.
        if (!string.IsNullOrWhiteSpace(pageRange))
            writer.WriteLine($"Parameters,Page Range,\"{Escape(pageRange)}\"");
        writer.WriteLine($"Parameters,Output Mode,{outputMode}");
        if (outputMode == OutputMode.AddSuffix)
            writer.WriteLine($"Parameters,Output Suffix,\"{Escape(outputSuffix)}\"");
        if (outputMode == OutputMode.SaveToFolder)
        {
            writer.WriteLine($"Parameters,Output Folder,\"{Escape(outputFolder)}\"");
            writer.WriteLine($"Parameters,Preserve Subfolders,{preserveSubfolders}");
        }
        // The shared watermarked flag is labeled "Trial Watermarked" here, which sets it apart
        // from the watermark text and placement rows above.
        writer.WriteLine($"Parameters,Trial Watermarked,{watermarked}");
        writer.WriteLine($"Parameters,Duration,{result.Elapsed.TotalSeconds:F1}s");
        writer.WriteLine($"Parameters,Files Processed,{result.FilesProcessed}");
        writer.WriteLine($"Parameters,Files Failed,{result.FilesFailed}");
        writer.WriteLine($"Parameters,Total Pages Watermarked,{result.TotalPagesWatermarked}");
        writer.WriteLine();

        writer.WriteLine("Section,#,Source Path,Output Path,Pages Watermarked,Total Pages,Success,Error");
        for (int i = 0; i < result.FileResults.Count; i++)
        {
            var r = result.FileResults[i];
            // Result i is paired with source file i by position, falling back to FileName when
            // there are more results than sources.
            var sourcePath = i < sourceFiles.Count ? sourceFiles[i].FullPath : r.FileName;
            writer.WriteLine($"Files,{i + 1},\"{Escape(sourcePath)}\",\"{Escape(r.OutputPath)}\",{r.PagesWatermarked},{r.TotalPages},{r.Success},\"{Escape(r.Error)}\"");
        }

        return logPath;
    }

    // ---- Generic operation log ----

    /// <summary>
    /// Generic log writer for operations that don't have a dedicated Log* method yet.
    /// Writes a minimal CSV with operation parameters and per-file results.
    /// </summary>
    public string LogOperation(string operationName, Dictionary<string, string> parameters,
        List<OperationFileResult> fileResults, TimeSpan elapsed)
    {
        // Spaces and slashes are removed before the name is used as a file prefix, so "Page
        // Numbers" becomes "PageNumbers" and "A/B" becomes "AB". Without that, a slash would be
        // read as a directory separator by Path.Combine. Underscores are kept, and
        // ExtractOperationType cuts the type at the first one.
        var operationType = operationName.Replace(" ", "").Replace("/", "");
        var logPath = GenerateLogPath(operationType);

        using var writer = new StreamWriter(logPath, false, System.Text.Encoding.UTF8);

        // Parameters section
        writer.WriteLine("Section,Parameter,Value");
        // The operation name is written in full, spaces kept, and unquoted, while the file prefix
        // uses the stripped form.
        writer.WriteLine($"Parameters,Operation,{operationName}");
        writer.WriteLine($"Parameters,Date,{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"Parameters,Duration,{elapsed.TotalSeconds:F1}s");

        // Caller-supplied parameters follow in the dictionary's enumeration order. Keys go in
        // unquoted and values are escaped and quoted.
        foreach (var kvp in parameters)
        {
            writer.WriteLine($"Parameters,{kvp.Key},\"{Escape(kvp.Value)}\"");
        }

        writer.WriteLine();

        // Files section
        writer.WriteLine("Section,#,File Name,Output Path,Success,Details,Error");
        for (int i = 0; i < fileResults.Count; i++)
        {
            var r = fileResults[i];
            // Every file row carries name, output path, success, details and error. Escape turns
            // null text into empty quoted cells.
            writer.WriteLine($"Files,{i + 1},\"{Escape(r.FileName)}\",\"{Escape(r.OutputPath)}\",{r.Success},\"{Escape(r.Details)}\",\"{Escape(r.Error)}\"");
        }

        return logPath;
    }

    // ---- Log Management ----

    public List<LogFileInfo> GetAllLogs()
    {
        // If the folder has been removed since construction, an empty list is returned instead of
        // throwing.
        if (!Directory.Exists(_logDir)) return [];

        // Only .csv files at the top level of the folder are read, newest first by creation time.
        // Each file's operation type is taken from its name prefix.
        return Directory.GetFiles(_logDir, "*.csv")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.CreationTime)
            .Select(f => new LogFileInfo
            {
                FileName = f.Name,
                FullPath = f.FullName,
                CreatedAt = f.CreationTime,
                SizeBytes = f.Length,
                OperationType = ExtractOperationType(f.Name)
            })
            .ToList();
    }

    /// <summary>
    /// Returns true only when the file existed and was deleted. A missing file returns false, and
    /// any exception from the check or the delete is swallowed and also gives false.
    /// </summary>
    public bool DeleteLog(string fullPath)
    {
        try
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// UseShellExecute hands the path to the operating system, which opens it with the program
    /// associated with its extension. A path that does not exist does nothing.
    /// </summary>
    public void OpenLog(string fullPath)
    {
        if (File.Exists(fullPath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fullPath) { UseShellExecute = true });
    }

    public void OpenLogDirectory()
    {
        // The folder is recreated in case it was removed after construction, so the file browser
        // always receives a folder that exists.
        Directory.CreateDirectory(_logDir);
        // Starts explorer.exe with the folder path as its argument, so this call depends on the
        // Windows file browser.
        System.Diagnostics.Process.Start("explorer.exe", _logDir);
    }

    // ---- Backup Info (appended to existing log) ----

    /// <summary>
    /// Appends backup directory info to an already-written operation log.
    /// Called after the operation completes in SaveToFolder mode, when backups
    /// may have been created and saved/deleted based on user choice.
    /// </summary>
    public void AppendBackupInfo(string logPath, string backupDirectory)
    {
        // Any failure while opening or writing the file is swallowed, so the caller carries on
        // even when the backup row is not written.
        try
        {
            // Append a backup info row to the existing log
            using var writer = new StreamWriter(logPath, true, System.Text.Encoding.UTF8);
            // The writer is in append mode. A blank line and a new header come before the Backup
            // row, so it forms its own final section after whatever the log already ended with.
            writer.WriteLine();
            writer.WriteLine("Section,Parameter,Value");
            writer.WriteLine($"Backup,Directory,\"{Escape(backupDirectory)}\"");
        }
        catch { }
    }

    // ---- Helper ----

    private string GenerateLogPath(string operationType)
    {
        // The timestamp is formatted to the second with the invariant culture, giving only digits
        // around one underscore. Because the timestamp adds an underscore of its own, the first
        // underscore in the name is the one that ends the operation type.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        // Names take the form Type_yyyyMMdd_HHmmss.csv, which is the shape ExtractOperationType
        // and GetAllLogs expect.
        var fileName = $"{operationType}_{timestamp}.csv";
        return Path.Combine(_logDir, fileName);
    }

    private static string ExtractOperationType(string fileName)
    {
        // Returns the text before the first underscore, so "Merge_<timestamp>.csv" gives "Merge".
        // A name with no underscore, or one starting with an underscore, gives "Unknown".
        var idx = fileName.IndexOf('_');
        return idx > 0 ? fileName[..idx] : "Unknown";
    }

    /// <summary>
    /// Doubles every double quote, so Say "hi" becomes Say ""hi"", which a CSV reader turns back
    /// into the original text inside the caller's surrounding quotes. It adds no quotes itself, so
    /// every caller wraps the result. Null or empty input returns an empty string.
    /// </summary>
    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return value.Replace("\"", "\"\"");
    }
}
