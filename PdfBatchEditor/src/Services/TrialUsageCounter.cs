/*
 * Keeps a per-day run count in a JSON file in the directory returned by
 * SettingsService.GetAppDataDirectory. Increment loads the stored state, restarts the count at 1
 * when the stored date is not today's local date, otherwise adds one, then saves and returns the
 * count, all under a single per-instance lock. Load and Save swallow every exception, so an
 * unreadable file counts from zero and a failed write still returns the new value.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PdfBatchEditor.Services;

/// <summary>
/// Counts the number of trial runs per day. Persists locally so the count survives
/// app restarts.
/// </summary>
public class TrialUsageCounter
{
    private readonly SettingsService _settingsService;
    private readonly object _lock = new();

    public TrialUsageCounter(SettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    /// <summary>Increments the local count for today and returns the new value.</summary>
    public int Increment()
    {
        // The lock serialises the load-modify-save sequence, so two calls on this instance cannot
        // both read the same count and lose an increment.
        lock (_lock)
        {
            var state = Load();
            var today = DateTime.Today.ToString("yyyy-MM-dd");
            // A fresh state has an empty Date, which never equals today, so the first run of a day
            // (or with no file) returns 1.
            if (state.Date != today)
            {
                state.Date = today;
                state.Count = 1;
            }
            else
            {
                state.Count++;
            }
            Save(state);
            return state.Count;
        }
    }

    private string FilePath => Path.Combine(_settingsService.GetAppDataDirectory(), "trial-usage-counter.json");

    private CounterState Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // Deserialize returns null for a JSON literal null, so that case also falls back
                // to an empty state.
                return JsonSerializer.Deserialize<CounterState>(json, JsonOptions) ?? new CounterState();
            }
        }
        catch { }
        return new CounterState();
    }

    private void Save(CounterState state)
    {
        try
        {
            Directory.CreateDirectory(_settingsService.GetAppDataDirectory());
            var json = JsonSerializer.Serialize(state, JsonOptions);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private class CounterState
    {
        public int Count { get; set; }
        public string Date { get; set; } = string.Empty;
    }
}
