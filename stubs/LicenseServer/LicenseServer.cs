// Stand-in for the vendor's licence server, which is not to be had. It is compiled into the
// program (PdfBatchEditor.csproj links this file) in place of the calls the licence client would
// make to that server. It always refuses: activation fails with a message, deactivation and
// support tickets report failure. It makes no network call; nothing leaves the machine.
using System.Threading.Tasks;

namespace PdfBatchEditor.Services;

internal static class LicenseServer
{
    public static Task<LicenseActivationResult> ActivateAsync(string activationKey, string email, string hardwareId)
        => Task.FromResult(new LicenseActivationResult
        {
            IsSuccess = false,
            ErrorMessage = "Activation is not available: this build has no licence server, so no key can be activated."
        });

    public static Task<bool> DeactivateAsync(string activationKey, string hardwareId) => Task.FromResult(false);

    public static Task<bool> SendSupportTicketAsync(string email, string subject, string message) => Task.FromResult(false);
}
