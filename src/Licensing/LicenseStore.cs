/*
 * Stores a LicenseRecord as JSON encrypted with Windows DPAPI at machine scope plus fixed entropy,
 * in a file under the app's data folder, and loads, deletes or checks it. Every failure is
 * swallowed: Save returns false, Load returns null and Wipe does nothing. IsActivated is built on
 * Load, so an unreadable file reads as not activated.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FindWise.Licensing;

/// <summary>
/// DPAPI-encrypted license record (license.dat) in the app's data folder.
/// </summary>
internal static class LicenseStore
{
    private static string FilePath =>
        Path.Combine(AppInfo.DataFolder, "license.dat");

    // Fixed entropy mixed into the machine-scope DPAPI protection.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FindWise.License.v1.Entropy");

    public static bool Save(LicenseRecord record)
    {
        try
        {
            Directory.CreateDirectory(AppInfo.DataFolder);
            var json = JsonSerializer.Serialize(record);
            var plain = Encoding.UTF8.GetBytes(json);
            // Machine scope lets any account on this machine decrypt the file, but the file cannot
            // be decrypted on a different machine.
            var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
            // Replaces any existing license file in full.
            File.WriteAllBytes(FilePath, cipher);
            return true;
        }
        catch { return false; }
    }

    public static LicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var cipher = File.ReadAllBytes(FilePath);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);
            var json = Encoding.UTF8.GetString(plain);
            // A corrupt file, or one copied from another machine, throws and so yields null, as
            // does a JSON null payload.
            return JsonSerializer.Deserialize<LicenseRecord>(json);
        }
        catch { return null; }
    }

    public static void Wipe()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { /* ignore */ }
    }

    /// <summary>True when an activated license record exists (key stored).</summary>
    public static bool IsActivated()
    {
        var record = Load();
        // A record whose key is empty or whitespace counts as not activated, and ActivatedUtc is
        // not consulted.
        return record != null && !string.IsNullOrWhiteSpace(record.ActivationKey);
    }
}

internal sealed class LicenseRecord
{
    /// <summary>
    /// Defaults to empty, so JSON that lacks this field loads as a record that is not activated.
    /// </summary>
    public string ActivationKey { get; set; } = "";
    public DateTimeOffset ActivatedUtc { get; set; }
}
