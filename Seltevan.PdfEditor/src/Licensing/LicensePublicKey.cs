/*
 * Exposes a single constant string for use by the licensing code.
 */
namespace Seltevan.PdfEditor.Licensing;

internal static class LicensePublicKey
{
    public const string Base64EncodedSubjectPublicKeyInfo =
        "LICENSE_PUBLIC_KEY_PLACEHOLDER";
}
