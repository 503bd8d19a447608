using System;
using System.Collections.Generic;

namespace PdfBatchEditor.Services;

/// <summary>
/// The messages panel: services and view models add to it, the main window shows it.
/// </summary>
public interface IMessageService
{
    /// <summary>Event raised when a new message is added.</summary>
    event EventHandler<AppMessage>? MessageAdded;

    /// <summary>Adds an informational message.</summary>
    void AddInfo(string message);

    /// <summary>Adds a warning message.</summary>
    void AddWarning(string message);

    /// <summary>Adds an error message.</summary>
    void AddError(string message);

    /// <summary>Gets all messages.</summary>
    IReadOnlyList<AppMessage> GetMessages();

    /// <summary>Clears all messages.</summary>
    void ClearMessages();

    /// <summary>Gets counts for each severity level.</summary>
    (int Info, int Warning, int Error) GetMessageCounts();
}
