namespace PdfBatchEditor.Models;

// Batch pipeline: several jobs run on each file in one pass (merge and imposition last, over the
// processed files). Each step takes its settings from a config; a step without one is skipped.

public enum PipelineStepType
{
    FindReplace,
    ImageReplace,
    Redact,
    Optimize,
    PdfA,
    Sign,
    Security,
    Merge,
    Imposition,
    Rename,
    Bates,
    Metadata,
    Watermark
}

public class PipelineProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public int CurrentStepIndex { get; set; }
    public int TotalSteps { get; set; }
    public int PageNumber { get; set; }
    public int PageCount { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class PipelineFileResult
{
    public string SourcePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public bool Success { get; set; }
    public int StepsCompleted { get; set; }
    public string Error { get; set; } = string.Empty;
}

public class PipelineResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public int StepsExecuted { get; set; }
    public bool MergeSuccess { get; set; }
    public bool ImpositionSuccess { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<PipelineFileResult> FileResults { get; } = [];
}

public class PipelineRedactConfig
{
    /// <summary>Every pattern is applied; IsEnabled is not consulted here.</summary>
    public IReadOnlyList<RedactPattern> Patterns { get; set; } = [];
    public RedactStyle RedactStyle { get; set; }
    public string ReplacementText { get; set; } = string.Empty;
}

public class PipelineOptimizeConfig
{
    public OptimizeProfile Profile { get; set; }

    /// <summary>Custom profile only; 0 or less leaves images as they are.</summary>
    public int ImageDpi { get; set; }
    public bool CompressStreams { get; set; }
    public bool RemoveMetadata { get; set; }
}

public class PipelinePdfAConfig
{
    public PdfALevel Level { get; set; }
}

public class PipelineSignConfig
{
    /// <summary>A PFX/P12 file.</summary>
    public string CertificatePath { get; set; } = string.Empty;
    public string CertificatePassword { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public SignatureType SignatureType { get; set; }
}

public class PipelineSecurityConfig
{
    public SecurityMode Mode { get; set; }

    /// <summary>Encrypt only.</summary>
    public string UserPassword { get; set; } = string.Empty;

    /// <summary>Encrypt only.</summary>
    public string OwnerPassword { get; set; } = string.Empty;

    /// <summary>Encrypt only.</summary>
    public PdfPermissionFlags Permissions { get; set; }

    /// <summary>Decrypt only.</summary>
    public string DecryptPassword { get; set; } = string.Empty;
}

public class PipelineRenameConfig
{
    public IReadOnlyList<RenamePattern> Patterns { get; set; } = [];
}

public class PipelineBatesConfig
{
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;

    /// <summary>The first number; numbering then runs on across the files.</summary>
    public int StartNumber { get; set; }
    public int Digits { get; set; }
    public BatesPosition Position { get; set; }
    public int FontSize { get; set; }
    public double MarginInches { get; set; }

    /// <summary>Blank stamps no label.</summary>
    public string? ConfidentialityLabel { get; set; }
    public bool SkipFirstPage { get; set; }
    public bool CounterAdvancesOnSkippedPages { get; set; }
    public bool AllowSignedInput { get; set; }
}

/// <summary>
/// The metadata step removes all metadata, so it has no settings; a config switches the step on.
/// </summary>
public class PipelineMetadataConfig
{
}

public class PipelineWatermarkConfig
{
    /// <summary>Blank skips the step.</summary>
    public string Text { get; set; } = string.Empty;
    public WatermarkPlacement Placement { get; set; }
    public double FontSize { get; set; }

    /// <summary>0 to 1.</summary>
    public double Opacity { get; set; }

    /// <summary>"#RRGGBB".</summary>
    public string ColorHex { get; set; } = string.Empty;

    /// <summary>e.g. "1-3,5"; blank means every page.</summary>
    public string PageRange { get; set; } = string.Empty;
}

public class PipelineMergeConfig
{
    /// <summary>The merge list in merge order; disabled rows are left out.</summary>
    public IReadOnlyList<MergeFileItem> Files { get; set; } = [];
    public string OutputPath { get; set; } = string.Empty;
    public bool AddBookmarks { get; set; }
}

public class PipelineImpositionConfig
{
    public string OutputPath { get; set; } = string.Empty;
    public ImpositionSettings Settings { get; set; } = new();
}
