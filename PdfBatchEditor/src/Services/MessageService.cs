using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfBatchEditor.Services;

/// <summary>
/// Service for managing application messages.
/// </summary>
public class MessageService : IMessageService
{
    /// <summary>
    /// Every access to this list goes through _lock.
    /// </summary>
    private readonly List<AppMessage> _messages = new();
    private readonly object _lock = new();

    /// <summary>Event raised when a new message is added.</summary>
    public event EventHandler<AppMessage>? MessageAdded;

    /// <summary>Adds an informational message.</summary>
    public void AddInfo(string message)
    {
        AddMessage(MessageSeverity.Info, message);
    }

    /// <summary>Adds a warning message.</summary>
    public void AddWarning(string message)
    {
        AddMessage(MessageSeverity.Warning, message);
    }

    /// <summary>Adds an error message.</summary>
    public void AddError(string message)
    {
        AddMessage(MessageSeverity.Error, message);
    }

    private void AddMessage(MessageSeverity severity, string message)
    {
        var appMessage = new AppMessage
        {
            Timestamp = DateTime.Now,
            Severity = severity,
            Message = message
        };

        lock (_lock)
        {
            _messages.Add(appMessage);
        }

        // The event is raised outside the lock so handlers that call back into this service cannot
        // deadlock; handlers run on the calling thread.
        MessageAdded?.Invoke(this, appMessage);
    }

    /// <summary>Gets all messages.</summary>
    public IReadOnlyList<AppMessage> GetMessages()
    {
        lock (_lock)
        {
            // A copy is returned so callers can enumerate it while other threads add or clear
            // messages.
            return _messages.ToList().AsReadOnly();
        }
    }

    /// <summary>Clears all messages.</summary>
    public void ClearMessages()
    {
        lock (_lock)
        {
            _messages.Clear();
        }
    }

    /// <summary>Gets counts for each severity level.</summary>
    public (int Info, int Warning, int Error) GetMessageCounts()
    {
        lock (_lock)
        {
            // All three counts are taken under one lock so they describe the same snapshot of the
            // list.
            return (
                _messages.Count(m => m.Severity == MessageSeverity.Info),
                _messages.Count(m => m.Severity == MessageSeverity.Warning),
                _messages.Count(m => m.Severity == MessageSeverity.Error)
            );
        }
    }
}
