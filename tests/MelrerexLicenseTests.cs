/*
 * Tests MelrerexLicense against real files in the license folder beside the test binaries. A trial
 * starts once and ends after 15 days, a bad key is never stored, and startup removes an activation
 * file that fails verification.
 */
using System.Text.Json.Nodes;
using MelrerexLicenseCore;

namespace MelrerexLicenseCore.Tests;

public class MelrerexLicenseTests
{
    // Each test takes an app name of its own, so its files never meet another test's or run's.
    private static string NewAppName(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Rebuilds the paths MelrerexLicense uses so tests can edit or check the files directly; the
    /// two must stay in step.
    /// </summary>
    private static string LicenseFile(string appName, string kind) =>
        Path.Combine(AppContext.BaseDirectory, "license", appName + "." + kind + ".json");

    [Fact]
    public void TrialUnlocksANewAppOnceAndCannotBeRestarted()
    {
        var app = NewAppName("Trial");
        Assert.False(MelrerexLicense.HasUsableLicense(app));

        Assert.True(MelrerexLicense.StartTrialLocal("Ada Yilmaz", "ada@example.com", "0500", app));
        Assert.True(MelrerexLicense.HasUsableLicense(app));

        Assert.False(MelrerexLicense.StartTrialLocal("Ada Yilmaz", "ada@example.com", "0500", app));
    }

    [Fact]
    public void TrialThatStartedSixteenDaysAgoIsLocked()
    {
        var app = NewAppName("Expired");
        Assert.True(MelrerexLicense.StartTrialLocal("Ada Yilmaz", "ada@example.com", "0500", app));
        var path = LicenseFile(app, "trial");
        var record = JsonNode.Parse(File.ReadAllText(path))!;
        // Sixteen days back gives an age of 16 days, not under the 15-day trial length, so the
        // check fails.
        record["StartedUtc"] = DateTime.UtcNow.AddDays(-16);
        File.WriteAllText(path, record.ToJsonString());

        Assert.False(MelrerexLicense.HasUsableLicense(app));
    }

    /// <summary>
    /// The first key has hyphens, which are not base64, so decoding throws; the second decodes but
    /// is no signature over this device and app.
    /// </summary>
    [Theory]
    [InlineData("ABCD-EFGH-1234-5678")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==")]
    public void ActivationRefusesAKeyThatIsNotTheMakersSignature(string key)
    {
        var app = NewAppName("Key");

        Assert.False(MelrerexLicense.ActivateLocal(key, app));
        Assert.False(File.Exists(LicenseFile(app, "activation")));
        Assert.False(MelrerexLicense.HasUsableLicense(app));
    }

    [Fact]
    public void StartupDeletesAnActivationFileWhoseKeyDoesNotVerify()
    {
        var app = NewAppName("Copied");
        var path = LicenseFile(app, "activation");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A 64-byte value decodes as a P1363 signature's length but still fails verification.
        File.WriteAllText(path, new JsonObject { ["LicenseKey"] = Convert.ToBase64String(new byte[64]) }.ToJsonString());

        MelrerexLicense.ValidateLicenseAtStartup(app, "2.6.0");

        Assert.False(File.Exists(path));
        Assert.False(MelrerexLicense.HasUsableLicense(app));
    }
}
