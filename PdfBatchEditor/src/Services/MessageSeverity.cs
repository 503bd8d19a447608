namespace PdfBatchEditor.Services;

/// <summary>
/// Severity level of an <see cref="AppMessage"/>.
/// </summary>
public enum MessageSeverity
{
    Info,
    Warning,
    Error
}
