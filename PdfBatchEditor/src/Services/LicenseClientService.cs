using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace PdfBatchEditor.Services;

/// <summary>
/// The licence client. The trial is kept on this computer by <see cref="TrialStorageService"/>
/// under the hardware ID; activation, deactivation and support tickets are asked of the licence
/// server (<see cref="LicenseServer"/>), and a licence exists only after the server grants one.
/// Nothing is kept of a licence between runs.
/// </summary>
public class LicenseClientService : ILicenseClientService
{
    /// <summary>Length of the trial started on first use.</summary>
    public const int TrialDays = 14;

    private LicenseDetails? _license;

    public Task InitializeAsync()
    {
        // Keeps the first record for this hardware ID, so only the first start begins the trial.
        TrialStorageService.SetTrialExpiration(GetHardwareId(), TrialDays);
        return Task.CompletedTask;
    }

    public Task<bool> IsLicenseValidAsync()
        => Task.FromResult(_license != null && _license.ExpirationDate > DateTime.Now);

    public Task<string?> GetLicenseEmailAsync() => Task.FromResult(_license?.Email);

    public Task<DateTime?> GetTrialExpirationDateAsync()
        => Task.FromResult(TrialStorageService.GetTrialExpiration(GetHardwareId()));

    /// <summary>
    /// 32 hex characters of a SHA-256 over the machine name and the user name: stable on one
    /// computer and account, different on others.
    /// </summary>
    public string GetHardwareId()
    {
        var source = $"{Environment.MachineName}|{Environment.UserName}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32];
    }

    public Task<LicenseDetails?> GetLicenseDetailsAsync() => Task.FromResult(_license);

    public async Task<LicenseActivationResult> ActivateLicenseAsync(string activationKey, string email)
    {
        var hardwareId = GetHardwareId();
        var result = await LicenseServer.ActivateAsync(activationKey, email, hardwareId);
        if (result.IsSuccess && result.ExpirationDate.HasValue)
        {
            _license = new LicenseDetails
            {
                ActivationKey = activationKey,
                Email = email,
                HardwareId = hardwareId,
                ActivationDate = DateTime.Now,
                ExpirationDate = result.ExpirationDate.Value
            };
        }
        return result;
    }

    public async Task<bool> DeactivateLicenseAsync()
    {
        if (_license == null) return false;
        if (!await LicenseServer.DeactivateAsync(_license.ActivationKey, _license.HardwareId)) return false;
        _license = null;
        return true;
    }

    public Task<bool> SendSupportTicketAsync(string email, string subject, string message)
        => LicenseServer.SendSupportTicketAsync(email, subject, message);
}
