namespace PdfBatchEditor.Models;

// Digital signing: the loaded certificate, options, progress and result.

/// <summary>
/// The certificate loaded for signing, as shown on the Sign page and written to its log.
/// </summary>
public class CertificateInfo
{
    public string Subject { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public DateTime Expires { get; set; }

    /// <summary>False when the certificate has expired or is not yet valid.</summary>
    public bool IsValid { get; set; }
}

public enum SignatureType
{
    Invisible,
    Visible
}

public class SignProgress
{
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
}

public class SignResult
{
    public int FilesProcessed { get; set; }
    public int FilesFailed { get; set; }
    public TimeSpan Elapsed { get; set; }
}
