using System;

namespace PdfBatchEditor.Services;

/// <summary>
/// Represents a message with severity level.
/// </summary>
public class AppMessage
{
    /// <summary>Gets or sets the message text.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Gets or sets the timestamp when the message was created.</summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>Gets or sets the severity level of the message.</summary>
    public MessageSeverity Severity { get; set; }
}
