using System;

namespace PdfBatchEditor.Services;

/// <summary>
/// Detailed license information for display.
/// </summary>
public class LicenseDetails
{
    /// <summary>The full activation key.</summary>
    public string ActivationKey { get; set; } = string.Empty;

    /// <summary>The registered user email address.</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>The hardware ID this license is bound to.</summary>
    public string HardwareId { get; set; } = string.Empty;

    /// <summary>The date when the license was activated.</summary>
    public DateTime ActivationDate { get; set; }

    /// <summary>The date when the license expires.</summary>
    public DateTime ExpirationDate { get; set; }

    /// <summary>
    /// Returns the activation key masked for display (first 4 + "..." + last 4 characters).
    /// </summary>
    public string MaskedActivationKey
    {
        get
        {
            // Keys of 8 characters or fewer are returned unmasked, because first 4 plus last 4
            // would already show every character.
            if (ActivationKey.Length <= 8)
            {
                return ActivationKey;
            }

            // A 20-character key becomes 4 + "..." + 4, an 11-character string.
            string first = ActivationKey[..4];
            string last = ActivationKey[^4..];
            return $"{first}...{last}";
        }
    }

    /// <summary>
    /// Returns the hardware ID truncated for display (first 8 + "..." + last 8 characters).
    /// </summary>
    public string TruncatedHardwareId
    {
        get
        {
            // The threshold is 16 because first 8 plus last 8 would cover the whole id; longer
            // ids, such as 32 characters, shrink to 19.
            if (HardwareId.Length <= 16)
            {
                return HardwareId;
            }

            return $"{HardwareId[..8]}...{HardwareId[^8..]}";
        }
    }
}
