namespace PdfBatchEditor.Models;

/// <summary>
/// Where a job writes each output file (resolved by FindReplaceService.ResolveOutputPath).
/// </summary>
public enum OutputMode
{
    /// <summary>Beside the original, with a suffix before the extension.</summary>
    AddSuffix,

    /// <summary>Over the original.</summary>
    Overwrite,

    /// <summary>Into a chosen folder, optionally mirroring subfolders.</summary>
    SaveToFolder,

    /// <summary>Rename only: the file is renamed where it lies.</summary>
    SaveToSource
}
