using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PdfBatchEditor.Models;
using Seltevan.PdfEditor;

namespace PdfBatchEditor.Services;

/// <summary>
/// Turns picked files and folders into <see cref="PdfFileItem"/>s for the file list: page count
/// through <see cref="PdfInspector"/>, size text, and the folder each file was loaded from.
/// </summary>
public class FileService
{
    private readonly IMessageService _messages;

    public FileService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Loads every PDF in <paramref name="folder"/> (and its subfolders when asked), in path
    /// order. The folder becomes each item's SourceRoot, so output that preserves subfolders
    /// mirrors the layout below it.
    /// </summary>
    public Task<List<PdfFileItem>> LoadFolderAsync(
        string folder, bool includeSubfolders, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var paths = Directory.EnumerateFiles(folder, "*.pdf", new EnumerationOptions
            {
                RecurseSubdirectories = includeSubfolders,
                MatchCasing = MatchCasing.CaseInsensitive,
                IgnoreInaccessible = true
            })
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return LoadFilesAsync(paths, folder, progress, ct);
    }

    /// <summary>
    /// Loads the given files. <paramref name="sourceRoot"/> is the folder they were picked from;
    /// when null each file's own folder is used. Missing files are skipped with a warning; a file
    /// whose pages can't be counted is still listed, with 0 pages and a warning.
    /// </summary>
    public async Task<List<PdfFileItem>> LoadFilesAsync(
        IEnumerable<string> paths, string? sourceRoot = null, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var items = new List<PdfFileItem>();
        foreach (var path in paths)
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                _messages.AddWarning($"File not found: {path}");
                continue;
            }

            progress?.Report($"Reading {name}");
            int pages = 0;
            try
            {
                pages = await PdfInspector.GetPageCountAsync(path, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _messages.AddWarning($"{name}: could not count pages ({ExceptionFormatting.FormatShort(ex)})");
            }

            items.Add(new PdfFileItem
            {
                Name = name,
                FullPath = Path.GetFullPath(path),
                Pages = pages,
                SizeDisplay = FormatSize(new FileInfo(path).Length),
                SourceRoot = sourceRoot ?? Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty
            });
        }
        return items;
    }

    /// <summary>Same format as <see cref="LogFileInfo.SizeDisplay"/>: "512 B", "12.3 KB", "4.5 MB".</summary>
    private static string FormatSize(long bytes) => bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB"
        : $"{bytes / (1024.0 * 1024.0):F1} MB";
}
