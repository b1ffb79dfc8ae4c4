/*
 * Loads and saves the technician profile, which may be absent, and tracks onboarding, which is
 * completed by supplying a profile.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

public interface ITechnicianProfileService
{
    Task<TechnicianProfile?> GetProfileAsync();
    Task SaveProfileAsync(TechnicianProfile profile);
    Task<bool> IsOnboardingCompletedAsync();
    Task CompleteOnboardingAsync(TechnicianProfile profile);
}
