/*
 * Reports the license status, activates a key with an email, and clears the license.
 */
namespace IxdaNo.Data.Local.Services;

public interface ILicenseService
{
    Task<LicenseStatus> GetLicenseStatusAsync();
    Task<bool> ActivateLicenseKeyAsync(string licenseKey, string email);
    Task ClearLicenseAsync();
}
