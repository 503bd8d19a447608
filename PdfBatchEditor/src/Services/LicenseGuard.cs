using System;

namespace PdfBatchEditor.Services;

/// <summary>
/// The per-run licence gate the pages ask before they process files. A licensed copy runs
/// freely; an unlicensed one runs only while its trial lasts, stamps the trial watermark on its
/// output and may not overwrite originals.
/// </summary>
public class LicenseGuard
{
    private readonly ILicenseClientService _licenseClient;
    private readonly TrialUsageCounter _usageCounter;
    private readonly IMessageService _messages;

    public LicenseGuard(ILicenseClientService licenseClient, TrialUsageCounter usageCounter, IMessageService messages)
    {
        _licenseClient = licenseClient;
        _usageCounter = usageCounter;
        _messages = messages;
    }

    // The client answers from local state, so waiting on its tasks here does not block on I/O
    // with the UI thread.
    private bool IsLicensed => _licenseClient.IsLicenseValidAsync().GetAwaiter().GetResult();

    /// <summary>Overwriting originals needs a licence.</summary>
    public bool CanOverwrite => IsLicensed;

    /// <summary>Unlicensed output carries the trial watermark.</summary>
    public bool RequiresWatermark => !IsLicensed;

    /// <summary>
    /// True when a run may go ahead: licensed, or a stored trial end date lies ahead (a trial
    /// that ends today has ended). Otherwise says why in the messages panel and gives false;
    /// callers just return.
    /// </summary>
    public bool CanProcess()
    {
        if (IsLicensed) return true;

        var trialEnd = _licenseClient.GetTrialExpirationDateAsync().GetAwaiter().GetResult();
        if (trialEnd.HasValue && trialEnd.Value.Date > DateTime.Today) return true;

        _messages.AddError(trialEnd.HasValue
            ? $"The trial period ended on {trialEnd.Value:d}. Please activate a license to continue processing files."
            : "No trial period is recorded on this computer. Please activate a license to process files.");
        return false;
    }

    /// <summary>
    /// Counts an unlicensed run in the local per-day counter. Called before <see cref="CanProcess"/>,
    /// so refused runs count too. The detail line (see <see cref="TrialTelemetryFormatter"/>) was
    /// meant for the vendor; nothing leaves this computer, so it is not used.
    /// </summary>
    public void TrackTrialUsage(string feature, int fileCount, string? detail = null)
    {
        if (IsLicensed) return;
        int runsToday = _usageCounter.Increment();
        _messages.AddInfo($"Trial run {runsToday} today: {feature}, {fileCount} file(s)");
    }
}
