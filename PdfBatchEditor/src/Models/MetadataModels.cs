using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

// Metadata: inspect, edit and apply, scrub.

/// <summary>
/// One file's metadata as read by MetadataService.InspectAsync: an editable grid row whose text
/// and date fields are written back by ApplyAsync, plus what else the file carries.
/// </summary>
public partial class MetadataInspection : ObservableObject
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? Title { get; set; }

    [ObservableProperty]
    public partial string? Author { get; set; }

    [ObservableProperty]
    public partial string? Subject { get; set; }

    [ObservableProperty]
    public partial string? Keywords { get; set; }

    [ObservableProperty]
    public partial string? Creator { get; set; }

    [ObservableProperty]
    public partial string? Producer { get; set; }

    [ObservableProperty]
    public partial DateTime? CreationDate { get; set; }

    [ObservableProperty]
    public partial DateTime? ModificationDate { get; set; }

    /// <summary>Non-standard /Info entries, name to value.</summary>
    public Dictionary<string, string> Custom { get; set; } = new();

    public bool HasInfoDict { get; set; }
    public bool HasXmp { get; set; }

    /// <summary>The catalog's XMP packet, kept so an edit can update it rather than replace it.</summary>
    public string? XmpXml { get; set; }

    public bool HasAcroForm { get; set; }
    public bool HasDigitalSignature { get; set; }
    public bool HasEmbeddedFiles { get; set; }
    public bool HasGps { get; set; }

    /// <summary>Set when the file could not be read; the fields read before the failure stay.</summary>
    public string? LoadError { get; set; }
}

public class MetadataProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class MetadataFileResult
{
    public string FileName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }

    /// <summary>No edit row matched the file, so it was left alone.</summary>
    public bool Skipped { get; set; }

    /// <summary>The file has no /Info dictionary; the edits went to XMP only.</summary>
    public bool InfoSkipped { get; set; }

    public int FieldsWritten { get; set; }
    public int FieldsRemoved { get; set; }
    public string Error { get; set; } = string.Empty;
}

public class MetadataResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesXmpOnly { get; set; }
    public int TotalFieldsWritten { get; set; }
    public int TotalFieldsRemoved { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<MetadataFileResult> FileResults { get; } = [];
    public List<(string FileName, string Error)> FileErrors { get; } = [];
}
