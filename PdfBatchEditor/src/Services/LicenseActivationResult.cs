using System;

namespace PdfBatchEditor.Services;

/// <summary>
/// Result of license activation operation.
/// </summary>
public class LicenseActivationResult
{
    /// <summary>Whether activation was successful.</summary>
    public bool IsSuccess { get; set; }

    /// <summary>Error message if activation failed.</summary>
    public string ErrorMessage { get; set; }

    /// <summary>License expiration date if activation succeeded.</summary>
    public DateTime? ExpirationDate { get; set; }
}
