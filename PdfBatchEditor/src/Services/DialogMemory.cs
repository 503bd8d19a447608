using System.Collections.Generic;
using System.IO;

namespace PdfBatchEditor.Services;

/// <summary>
/// Remembers, per dialog key, the folder the user last picked a file in, so the next dialog with
/// that key opens there. Kept for the running session only.
/// </summary>
public static class DialogMemory
{
    private static readonly Dictionary<string, string> Directories = new();
    private static readonly object Lock = new();

    /// <summary>The remembered folder for the key, or null when none is known or it no longer exists.</summary>
    public static string? GetDirectory(string key)
    {
        lock (Lock)
        {
            return Directories.TryGetValue(key, out var dir) && Directory.Exists(dir) ? dir : null;
        }
    }

    /// <summary>Remembers the folder of <paramref name="filePath"/> (a file path, not a folder) under the key.</summary>
    public static void SetDirectory(string key, string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(dir)) return;
        lock (Lock)
        {
            Directories[key] = dir;
        }
    }
}
