/*
 * Checks the local licence service on real files in fresh folders: the 30-day trial, its end, a
 * clock set back, a deleted licence file, made-up keys, hand-edited files and clearing. The
 * constructor's optional clock function lets a test move time. A first call with the real clock
 * writes license.dat and an .anchor file beside it, and later services on the same path read what
 * that call wrote.
 */
using System.Text.Json.Nodes;
using IxdaNo.Data.Local.Services;

namespace IxdaNo.Tests;

public class LicenseTests
{
    private static string NewLicensePath() => Path.Combine(TestEnvironment.NewFolder(), "license.dat");

    [Fact]
    public async Task NewTrial_HasAccessForThirtyDays()
    {
        var path = NewLicensePath();

        var status = await new LocalLicenseService(path).GetLicenseStatusAsync();

        Assert.True(status.HasAccess);
        Assert.True(status.IsTrial);
        Assert.Equal(30, status.TrialDaysRemaining);
        Assert.False(status.IsLifetimeLicensed || status.IsTampered || status.IsClockTampered);
        Assert.True(File.Exists(path));
        Assert.True(File.Exists(path + ".anchor"));
    }

    [Fact]
    public async Task Trial_EndsAfterThirtyDays()
    {
        var path = NewLicensePath();
        await new LocalLicenseService(path).GetLicenseStatusAsync();

        // A second service on the same file, with a clock 31 days ahead, sees the trial as over:
        // no access and 0 days left.
        var status = await new LocalLicenseService(path, () => DateTime.UtcNow.AddDays(31)).GetLicenseStatusAsync();

        Assert.False(status.HasAccess);
        Assert.True(status.IsTrial);
        Assert.Equal(0, status.TrialDaysRemaining);
        Assert.False(status.HasActiveCloudSync);
    }

    [Fact]
    public async Task ClockSetBackMoreThanAnHour_IsRefused()
    {
        var path = NewLicensePath();
        await new LocalLicenseService(path).GetLicenseStatusAsync();

        // A clock two hours behind the stored state is flagged as tampered, and access is denied.
        var setBack = await new LocalLicenseService(path, () => DateTime.UtcNow.AddHours(-2)).GetLicenseStatusAsync();

        Assert.True(setBack.IsClockTampered);
        Assert.False(setBack.HasAccess);
    }

    [Fact]
    public async Task DeletedLicenceFile_DoesNotRestartTrial()
    {
        var path = NewLicensePath();
        // The run starts 40 days back; afterwards only license.dat is removed, and the .anchor
        // file stays in place.
        var started = DateTime.UtcNow.AddDays(-40);
        await new LocalLicenseService(path, () => started).GetLicenseStatusAsync();
        File.Delete(path);

        var status = await new LocalLicenseService(path).GetLicenseStatusAsync();

        Assert.False(status.HasAccess); // the anchor keeps the first run date
        Assert.Equal(0, status.TrialDaysRemaining);
    }

    [Theory]
    [InlineData("VOLT-LIFETIME-ABCDEF12-0123456789AB")]
    [InlineData("")]
    public async Task MadeUpKey_IsRefused(string key)
    {
        var path = NewLicensePath();
        var service = new LocalLicenseService(path);

        // Both a well-formed made-up key and an empty key are refused, and the status stays a
        // trial with no key.
        Assert.False(await service.ActivateLicenseKeyAsync(key, "jan@example.com"));

        var status = await service.GetLicenseStatusAsync();
        Assert.False(status.IsLifetimeLicensed);
        Assert.True(status.IsTrial);
        Assert.Null(status.LicenseKey);
    }

    [Theory]
    [InlineData("FirstRunDate")]      // a later start to stretch the trial
    [InlineData("IsLifetime")]        // a lifetime flag without a key
    [InlineData("MachineFingerprint")] // a file from another machine
    [InlineData(null)]                // not JSON at all
    public async Task EditedLicenceFile_IsRefusedAsTampered(string? field)
    {
        var path = NewLicensePath();
        var service = new LocalLicenseService(path);
        await service.GetLicenseStatusAsync();

        // Each case changes one field of the JSON written by the first call; the null case
        // replaces the whole file with text that is not JSON.
        var json = JsonNode.Parse(await File.ReadAllTextAsync(path))!;
        switch (field)
        {
            case "FirstRunDate": json[field] = DateTime.UtcNow.AddDays(365); break;
            case "IsLifetime": json[field] = true; break;
            case "MachineFingerprint": json[field] = "00112233445566778899AABBCCDDEEFF"; break;
        }
        await File.WriteAllTextAsync(path, field == null ? "{ broken" : json.ToJsonString());

        var status = await service.GetLicenseStatusAsync();
        Assert.True(status.IsTampered);
        Assert.False(status.HasAccess);
    }

    [Fact]
    public async Task ClearLicense_StartsFreshTrial()
    {
        var path = NewLicensePath();
        var service = new LocalLicenseService(path);
        await service.GetLicenseStatusAsync();
        // An empty JSON object is flagged as tampered, so the test starts from a refused state.
        await File.WriteAllTextAsync(path, "{}");
        Assert.True((await service.GetLicenseStatusAsync()).IsTampered);

        // Clearing lifts the tamper state: the next status is a new 30-day trial with access.
        await service.ClearLicenseAsync();

        var status = await service.GetLicenseStatusAsync();
        Assert.True(status.HasAccess);
        Assert.True(status.IsTrial);
        Assert.False(status.IsTampered);
        Assert.Equal(30, status.TrialDaysRemaining);
    }
}
