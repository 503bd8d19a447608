using System;
using System.Threading.Tasks;

namespace PdfBatchEditor.Services;

/// <summary>
/// Licence and trial state of this installation: the trial kept on this computer, and
/// activation, deactivation and support tickets, which go through the vendor's licence server.
/// </summary>
public interface ILicenseClientService
{
    /// <summary>Run once at start-up; starts the trial on first use.</summary>
    Task InitializeAsync();

    Task<bool> IsLicenseValidAsync();

    /// <summary>The licensed email, or null when unlicensed.</summary>
    Task<string?> GetLicenseEmailAsync();

    /// <summary>The stored trial end date, or null when no trial has been started.</summary>
    Task<DateTime?> GetTrialExpirationDateAsync();

    /// <summary>The ID that ties a licence and the trial to this computer.</summary>
    string GetHardwareId();

    /// <summary>The active licence, or null when unlicensed.</summary>
    Task<LicenseDetails?> GetLicenseDetailsAsync();

    Task<LicenseActivationResult> ActivateLicenseAsync(string activationKey, string email);

    /// <summary>True when the licence was released.</summary>
    Task<bool> DeactivateLicenseAsync();

    /// <summary>True when the ticket was delivered.</summary>
    Task<bool> SendSupportTicketAsync(string email, string subject, string message);
}
