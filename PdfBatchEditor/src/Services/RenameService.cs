/*
 * Renames PDF files by running a chain of find-and-replace patterns over each file name. A file is
 * either moved in place or copied under the new name into an output folder. ExecuteAsync drives
 * the batch: for each file it calls ApplyPatterns, picks a destination from the output mode, and
 * records successes, skips and failures in a RenameResult while reporting progress.
 * ComputeCommonRoot finds the deepest directory shared by all files. ExecuteAsync uses it to keep
 * subfolder structure, and the redaction and security services call it for the same purpose.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Handles batch file renaming with multiple find-replace patterns.
/// </summary>
public class RenameService
{
    /// <summary>
    /// Receives one error message per failed file.
    /// </summary>
    private readonly IMessageService _messages;

    public RenameService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Apply rename patterns to all files and rename/copy them.
    /// </summary>
    public async Task<RenameResult> ExecuteAsync(
        List<PdfFileItem> files,
        IReadOnlyList<RenamePattern> patterns,
        OutputMode outputMode,
        string? folder,
        bool preserveSubfolders,
        IProgress<RenameProgress> progress,
        CancellationToken ct)
    {
        // Nothing in the loop is awaited, so the whole batch runs synchronously on the caller's
        // thread before the task completes.
        var sw = Stopwatch.StartNew();
        var result = new RenameResult();

        // An empty root means copies land flat in the target folder, with no SourceRoot fallback
        // here.
        var effectiveRoot = preserveSubfolders ? ComputeCommonRoot(files) : string.Empty;

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var file = files[i];
            progress.Report(new RenameProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Renaming {file.Name} ({i + 1}/{files.Count})"
            });

            try
            {
                // Apply all enabled patterns in order
                var originalName = Path.GetFileName(file.FullPath);
                var newName = ApplyPatterns(originalName, patterns);

                // Skip unchanged
                if (newName == originalName && outputMode == OutputMode.SaveToSource)
                {
                    // Only in-place mode skips an unchanged name; in folder mode the file is still
                    // copied under its own name.
                    result.FilesSkipped++;
                    continue;
                }

                string destPath;
                if (outputMode == OutputMode.SaveToFolder)
                {
                    // The file's directory relative to the common root keeps its subfolder. For
                    // example, root C:\In and file C:\In\A\x.pdf give A, so the copy lands in
                    // folder\A.
                    var sourceDir = string.IsNullOrEmpty(effectiveRoot)
                        ? ""
                        : Path.GetDirectoryName(Path.GetRelativePath(effectiveRoot, file.FullPath)) ?? "";

                    // folder is assumed non-null in this mode, and an existing file with the new
                    // name is overwritten by the copy.
                    var targetDir = Path.Combine(folder!, sourceDir);
                    if (!Directory.Exists(targetDir))
                        Directory.CreateDirectory(targetDir);

                    destPath = Path.Combine(targetDir, newName);
                    File.Copy(file.FullPath, destPath, overwrite: true);
                }
                else
                {
                    // Any mode other than SaveToFolder renames in place, inside the file's own
                    // directory.
                    var dir = Path.GetDirectoryName(file.FullPath) ?? ".";
                    destPath = Path.Combine(dir, newName);

                    // Skip an identical path; a case-only change such as "Report.pdf" to "report.pdf" goes through the temporary name below
                    if (string.Equals(file.FullPath, destPath, StringComparison.Ordinal))
                    {
                        result.FilesSkipped++;
                        continue;
                    }

                    // On case-insensitive file systems, a direct move would find the case-variant
                    // name already taken. If the second move fails, for instance because another
                    // file already has the new name, the file is moved back before rethrowing. It
                    // is then counted as failed but not left under the temp name.
                    var tempPath = destPath + ".pbe_rename_tmp";
                    File.Move(file.FullPath, tempPath);
                    try
                    {
                        File.Move(tempPath, destPath);
                    }
                    catch
                    {
                        File.Move(tempPath, file.FullPath);
                        throw;
                    }
                }

                // Only bare names are recorded, not directories.
                result.Renames.Add(new RenameEntry { OriginalName = originalName, NewName = newName });
                result.FilesRenamed++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the batch, and moves already done are not undone.
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                _messages.AddError($"Rename {file.Name}: {ExceptionFormatting.FormatShort(ex)}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        return result;
    }

    /// <summary>
    /// Apply all enabled rename patterns sequentially.
    /// </summary>
    public static string ApplyPatterns(string fileName, IReadOnlyList<RenamePattern> patterns)
    {
        // Patterns act on the whole name including its extension; the original extension is kept
        // only to restore it at the end.
        var ext = Path.GetExtension(fileName);
        var baseName = fileName;

        foreach (var p in patterns)
        {
            // Disabled patterns and empty find texts are skipped. The rest apply in list order,
            // each to the previous one's output.
            if (!p.IsEnabled || string.IsNullOrEmpty(p.FindText)) continue;

            try
            {
                if (p.IsRegex || p.IsReplaceRegex)
                {
                    // FindText (if regex) AND ReplaceText (if regex) treated as regex
                    var pattern = p.IsRegex ? p.FindText : Regex.Escape(p.FindText);
                    // When only IsReplaceRegex is set, the find text is escaped and matched
                    // literally. The replacement still goes through Regex.Replace, though, so
                    // tokens such as $1 or $0 in ReplaceText are substituted.
                    baseName = Regex.Replace(baseName, pattern, p.ReplaceText ?? "");
                }
                else
                {
                    // Plain text find and replace
                    baseName = baseName.Replace(p.FindText, p.ReplaceText ?? "", StringComparison.Ordinal);
                }
            }
            catch (RegexParseException)
            {
                // Invalid regex — skip this pattern
            }
        }

        // Ensure extension is preserved
        if (!string.IsNullOrEmpty(ext) && string.IsNullOrEmpty(Path.GetExtension(baseName)))
        {
            // The extension is added back only if the result has none. For example, "Report.pdf"
            // with find ".pdf" and an empty replacement becomes "Report", then "Report.pdf", while
            // a result of "Report.txt" is kept as is.
            baseName += ext;
        }

        return baseName;
    }

    /// <summary>
    /// Returns the longest leading run of directory names shared by every file's root, compared
    /// case-insensitively and written with the first root's casing. The result is empty when there
    /// are no files, no roots, or no shared first segment.
    /// </summary>
    public static string ComputeCommonRoot(IReadOnlyList<PdfFileItem> files)
    {
        if (files.Count == 0) return string.Empty;

        // A file's SourceRoot wins over its own directory, so files from one source root share
        // that root even when they sit in different subfolders.
        var roots = files
            .Select(f => !string.IsNullOrEmpty(f.SourceRoot) ? f.SourceRoot : Path.GetDirectoryName(f.FullPath)!)
            .Where(d => !string.IsNullOrEmpty(d))
            .ToList();

        if (roots.Count == 0) return string.Empty;

        // Split each root path by directory separators (works on both Windows and Linux)
        var segments = roots.Select(d => 
            d.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
            .ToList();

        var common = segments[0];
        int len = common.Length;

        // Each further root can only shorten the prefix. For example, C:\Docs\A and C:\Docs\B
        // split to [C:, Docs, A] and [C:, Docs, B], leaving a length of 2.
        for (int i = 1; i < segments.Count; i++)
        {
            var other = segments[i];
            int matchingLen = Math.Min(len, other.Length);
            
            int matchIndex = 0;
            while (matchIndex < matchingLen && 
                   string.Equals(common[matchIndex], other[matchIndex], StringComparison.OrdinalIgnoreCase))
            {
                matchIndex++;
            }
            
            len = matchIndex;
            
            // Stops early, since an empty prefix cannot grow again.
            if (len == 0) return string.Empty;
        }

        // Re-assemble the truncated list
        var firstRoot = roots[0];
        // Rootedness and the UNC prefix are judged from the first root only.
        bool isRooted = Path.IsPathRooted(firstRoot);
        
        // UNC paths start with two backslashes on windows, Split removes them, lose them on reassembly
        var assembled = string.Join(Path.DirectorySeparatorChar, common.Take(len));
        
        if (isRooted && firstRoot.StartsWith(@"\\"))
        {
            assembled = @"\\" + assembled;
        }
        else if (isRooted && assembled.Length > 0 && !assembled.Contains(':'))
        {
            // Unix absolute path (e.g. /folder) split keeps structure without leading slash
            assembled = Path.DirectorySeparatorChar + assembled;
        }
        
        // Continuing the example, the two segments join to C:\Docs on Windows. For /home/u/a and
        // /home/u/b the join gives home/u, and the added leading separator makes it /home/u.
        return assembled;
    }
}
