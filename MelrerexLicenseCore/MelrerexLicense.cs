using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelrerexLicenseCore;

/// <summary>
/// Local licence state for one app name: a 15-day trial record and an activation file, both kept
/// in a license folder beside the exe. No member throws; anything unreadable counts as no licence.
/// </summary>
public static class MelrerexLicense
{
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(15);

    /// <summary>
    /// The maker's ECDsa P-256 public key (SubjectPublicKeyInfo, base64). A licence key is the
    /// maker's signature over deviceId + "|" + appName with SHA-256, in IEEE P1363 form, as base64.
    /// The private half is not part of this product, so nothing here can make a key.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE21HylKY6L/B8Z6p/4CetHUeFNBP0LjMr0EnrGPJaVzMa+dXU1ZGMiI9o+GqqMI4Hl2GvF6aukcAmB8LxWNfJJg==";

    private sealed record TrialRecord(string FullName, string Email, string Phone, string DeviceId, DateTime StartedUtc);

    private sealed record ActivationRecord(string LicenseKey);

    private static string LicenseDir => Path.Combine(AppContext.BaseDirectory, "license");

    private static string TrialPath(string appName) => Path.Combine(LicenseDir, appName + ".trial.json");

    private static string ActivationPath(string appName) => Path.Combine(LicenseDir, appName + ".activation.json");

    /// <summary>
    /// The first 16 bytes of a SHA-256 of the machine name, as upper-case hex in groups of four,
    /// so the id is the same on every call and every start on this machine.
    /// </summary>
    public static string GetDeviceId()
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 16);
        return string.Join("-", Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>
    /// A trial starts once per app: an existing record is left as it is, so it cannot be restarted
    /// to extend it.
    /// </summary>
    public static bool StartTrialLocal(string fullName, string email, string phone, string appName)
    {
        try
        {
            var path = TrialPath(appName);
            if (File.Exists(path))
            {
                return false;
            }
            Directory.CreateDirectory(LicenseDir);
            File.WriteAllText(path, JsonSerializer.Serialize(new TrialRecord(fullName, email, phone, GetDeviceId(), DateTime.UtcNow)));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the activation file only for a key that verifies for this device and app.
    /// </summary>
    public static bool ActivateLocal(string licenseKey, string appName)
    {
        if (!KeyVerifies(licenseKey, appName))
        {
            return false;
        }
        try
        {
            Directory.CreateDirectory(LicenseDir);
            File.WriteAllText(ActivationPath(appName), JsonSerializer.Serialize(new ActivationRecord(licenseKey)));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool HasUsableLicense(string appName)
    {
        if (ActivationVerifies(appName))
        {
            return true;
        }
        try
        {
            var trial = JsonSerializer.Deserialize<TrialRecord>(File.ReadAllText(TrialPath(appName)));
            // A start in the future has not begun, so an edited date cannot stretch the trial.
            var age = DateTime.UtcNow - (trial?.StartedUtc ?? DateTime.MinValue);
            return age >= TimeSpan.Zero && age < TrialLength;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes an activation file whose key does not verify here (copied from another machine or
    /// edited), so the app starts locked. The version is not part of the key.
    /// </summary>
    public static void ValidateLicenseAtStartup(string appName, string appVersion)
    {
        try
        {
            var path = ActivationPath(appName);
            if (File.Exists(path) && !ActivationVerifies(appName))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // A file that cannot be deleted still fails ActivationVerifies, so the app stays locked.
        }
    }

    private static bool ActivationVerifies(string appName)
    {
        try
        {
            var record = JsonSerializer.Deserialize<ActivationRecord>(File.ReadAllText(ActivationPath(appName)));
            return record != null && KeyVerifies(record.LicenseKey, appName);
        }
        catch
        {
            return false;
        }
    }

    private static bool KeyVerifies(string licenseKey, string appName)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(GetDeviceId() + "|" + appName), Convert.FromBase64String(licenseKey), HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }
}
