namespace PdfBatchEditor.Models;

// Security: password protection and its removal.

public enum SecurityMode
{
    /// <summary>Add a password (and permissions).</summary>
    Encrypt,

    /// <summary>Remove the password.</summary>
    Decrypt
}

/// <summary>
/// The named set of permissions chosen on the Security page; only recorded in the log.
/// </summary>
public enum SecurityPreset
{
    /// <summary>Permissions picked one by one.</summary>
    Custom
}

/// <summary>
/// What an encrypted file still allows. No flags grants no permissions.
/// </summary>
[Flags]
public enum PdfPermissionFlags
{
    None = 0,
    Print = 1,
    ModifyContents = 2,
    CopyText = 4,
    AddAnnotations = 8,
    FillForms = 16,
    PrintHighQuality = 32
}

public class SecurityProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
}

public class SecurityResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<(string FileName, string Error)> FileErrors { get; } = [];
}
