using System;
using System.IO;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PdfBatchEditor.Services;

/// <summary>
/// Service for persisting trial expiration date with security to prevent tampering
/// </summary>
internal static class TrialStorageService
{
    private const string RegistryKeyPath = @"Software\vendor.example\pdfbatcheditor";
    private const string RegistryValueName = "cfg";
    
    // Fallback location under the user's application data (hidden)
    private static readonly string FallbackDirectory =
        Path.Combine([
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Crypto", "RSA", "S-1-5-21"]);
    
    /// <summary>
    /// The name depends only on a fixed string, so every run and every install finds the same file.
    /// </summary>
    private static readonly string FallbackFileName = GenerateObfuscatedFileName();

    /// <summary>
    /// Gets the trial expiration date if it exists, otherwise returns null
    /// </summary>
    public static DateTime? GetTrialExpiration(string hardwareId)
    {
        var data = LoadTrialData();
        if (data == null)
            return null;

        var hashedId = HashHardwareId(hardwareId);
        // A record made under another hardware ID counts as absent, so callers see the same result
        // as when no trial was ever started.
        if (data.HardwareIdHash != hashedId)
            return null;

        return data.TrialExpirationDate;
    }

    /// <summary>
    /// Saves the trial expiration date with hardware ID verification
    /// </summary>
    public static void SetTrialExpiration(string hardwareId, int trialDays)
    {
        var existingData = LoadTrialData();
        // A record for the same hashed ID is never replaced, so calling this on every start keeps
        // the first expiration date. A record for a different ID, or one that fails to decrypt, is
        // overwritten with a new trial.
        if (existingData != null && existingData.HardwareIdHash == HashHardwareId(hardwareId))
            return; // Already set, don't overwrite

        var data = new TrialData
        {
            TrialStartDate = DateTime.UtcNow.Date,
            TrialExpirationDate = DateTime.UtcNow.Date.AddDays(trialDays),
            HardwareIdHash = HashHardwareId(hardwareId),
            TrialDays = trialDays
        };

        SaveTrialData(data);
    }

    /// <summary>
    /// Checks if trial data exists for this hardware ID
    /// </summary>
    public static bool IsTrialInitialized(string hardwareId)
    {
        var data = LoadTrialData();
        return data != null && data.HardwareIdHash == HashHardwareId(hardwareId);
    }

    /// <summary>
    /// Clears trial data
    /// </summary>
    public static void ClearTrialData()
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true))
            {
                // Only the value is removed; the subkey itself stays.
                key?.DeleteValue(RegistryValueName, throwOnMissingValue: false);
            }
        }
        catch { }

        try
        {
            var fallbackPath = Path.Combine(FallbackDirectory, FallbackFileName);
            if (File.Exists(fallbackPath))
                File.Delete(fallbackPath);


        }
        catch { }
    }

    // Private methods

    private static TrialData? LoadTrialData()
    {
        var registryData = LoadFromRegistry();
        // The registry copy wins whenever it decrypts; the file is read only when the registry
        // value is missing, unreadable or fails to decrypt.
        return registryData ?? LoadFromFile();
    }

    private static void SaveTrialData(TrialData data)
    {
        // Both stores get the same record. Each save swallows its own errors, so one store can
        // still be written when the other fails.
        SaveToRegistry(data);
        SaveToFile(data);
    }

    private static TrialData? LoadFromRegistry()
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
            {
                if (key == null)
                    return null;

                var encryptedData = key.GetValue(RegistryValueName) as string;
                if (string.IsNullOrEmpty(encryptedData))
                    return null;

                return DecryptData(encryptedData);
            }
        }
        catch { return null; }
    }

    private static bool SaveToRegistry(TrialData data)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                if (key == null)
                    return false;

                var encryptedData = EncryptData(data);
                key.SetValue(RegistryValueName, encryptedData, RegistryValueKind.String);
                return true;
            }
        }
        catch { return false; }
    }

    private static TrialData? LoadFromFile()
    {
        try
        {
            var filePath = Path.Combine(FallbackDirectory, FallbackFileName);
            if (!File.Exists(filePath))
                return null;

            var encryptedData = File.ReadAllText(filePath);
            return DecryptData(encryptedData);
        }
        catch { return null; }
    }

    private static void SaveToFile(TrialData data)
    {
        try
        {
            if (!Directory.Exists(FallbackDirectory))
            {
                Directory.CreateDirectory(FallbackDirectory);
                // Set directory to hidden
                var dirInfo = new DirectoryInfo(FallbackDirectory);
                // The directory is marked hidden only when this call creates it. A directory that
                // already exists keeps its attributes.
                dirInfo.Attributes |= FileAttributes.Hidden;
            }

            var filePath = Path.Combine(FallbackDirectory, FallbackFileName);
            var encryptedData = EncryptData(data);
            // Writing replaces any existing file. It runs before the hidden attribute is set,
            // because the file must exist first.
            File.WriteAllText(filePath, encryptedData);
            
            // Set file to hidden
            var fileInfo = new FileInfo(filePath);
            fileInfo.Attributes |= FileAttributes.Hidden;
            
        }
        catch { }
    }

    /// <summary>
    /// Protection uses the CurrentUser scope, so only the same Windows user can decrypt the result.
    /// </summary>
    private static string EncryptData(TrialData data)
    {
        var json = JsonSerializer.Serialize(data);
        var bytes = Encoding.UTF8.GetBytes(json);

        // Use Windows DPAPI (Data Protection API)
        var encryptedBytes = ProtectedData.Protect(bytes, GetEntropy(), DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedBytes);
    }

    /// <summary>
    /// Bad Base64, a failed Unprotect and invalid JSON all give null, so a damaged record looks the
    /// same as a missing one.
    /// </summary>
    private static TrialData? DecryptData(string encryptedBase64)
    {
        try
        {
            var encryptedBytes = Convert.FromBase64String(encryptedBase64);
            // The entropy must match the bytes used in EncryptData exactly, or Unprotect throws
            // and the record reads as null.
            var decryptedBytes = ProtectedData.Unprotect(encryptedBytes, GetEntropy(), DataProtectionScope.CurrentUser);
            var json = Encoding.UTF8.GetString(decryptedBytes);
            return JsonSerializer.Deserialize<TrialData>(json);
        }
        catch { return null; }
    }

    private static byte[] GetEntropy()
    {
        // Generate a consistent entropy value based on application identifier
        // This prevents data from being decrypted by other applications
        var appIdentifier = "PdfBatchEditor.v1.0.SecureTrialStorage";
        // Changing this string makes every record already stored unreadable. Each trial would then
        // start again on the next SetTrialExpiration.
        return Encoding.UTF8.GetBytes(appIdentifier);
    }

    private static string HashHardwareId(string hardwareId)
    {
        using (var sha256 = SHA256.Create())
        {
            // The suffix is appended before hashing. Changing it makes every stored HardwareIdHash
            // stop matching.
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardwareId + "PdfBatchEditor.Salt"));
            return Convert.ToBase64String(hash);
        }
    }

    private static string GenerateObfuscatedFileName()
    {
        // Generate a deterministic but obfuscated filename
        using (var sha256 = SHA256.Create())
        {
            var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes("PdfBatchEditor.TrialStorage.Key"));
            var fileName = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            // SHA-256 gives 64 hex characters; only the first 32 are kept.
            return fileName.Substring(0, 32) + ".key"; // Return 32 hex chars + .key extension
        }
    }

    private class TrialData
    {
        public DateTime TrialStartDate { get; set; }
        public DateTime TrialExpirationDate { get; set; }
        public int TrialDays { get; set; }
        public string HardwareIdHash { get; set; } = string.Empty;
    }
}
