using System.Text.Json;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

/// <summary>
/// Keeps the profile as JSON in technician_profile.json beside the database, the file that
/// LocalPdfService reads when no profile is passed to it.
/// </summary>
public class LocalTechnicianProfileService : ITechnicianProfileService
{
    private static string ProfilePath => DatabasePathResolver.GetDatabaseFilePath("technician_profile.json");

    /// <summary>
    /// Null when no profile has been saved yet.
    /// </summary>
    public async Task<TechnicianProfile?> GetProfileAsync()
    {
        if (!File.Exists(ProfilePath)) return null;
        await using var stream = File.OpenRead(ProfilePath);
        return await JsonSerializer.DeserializeAsync<TechnicianProfile>(stream);
    }

    public async Task SaveProfileAsync(TechnicianProfile profile)
    {
        await File.WriteAllTextAsync(ProfilePath, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
    }

    public async Task<bool> IsOnboardingCompletedAsync()
    {
        return (await GetProfileAsync())?.IsOnboardingCompleted ?? false;
    }

    public async Task CompleteOnboardingAsync(TechnicianProfile profile)
    {
        profile.IsOnboardingCompleted = true;
        await SaveProfileAsync(profile);
    }
}
