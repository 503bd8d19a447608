using System;

namespace PdfBatchEditor.Services;

/// <summary>
/// Turns exceptions into the one-line texts shown in the messages panel and written to logs.
/// </summary>
public static class ExceptionFormatting
{
    /// <summary>
    /// The message of the exception that says what went wrong, on one line: wrappers
    /// (AggregateException, TargetInvocationException) are unwrapped to their inner exception.
    /// </summary>
    public static string FormatShort(Exception ex)
    {
        while (ex is AggregateException { InnerExceptions.Count: 1 } or System.Reflection.TargetInvocationException
               && ex.InnerException != null)
        {
            ex = ex.InnerException;
        }

        var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        // Line breaks would split one message over several panel rows and CSV log lines.
        return message.ReplaceLineEndings(" ").Trim();
    }

    /// <summary>"file: message", for errors that belong to one file of a batch.</summary>
    public static string FormatFileError(string fileName, Exception ex)
        => $"{fileName}: {FormatShort(ex)}";
}
