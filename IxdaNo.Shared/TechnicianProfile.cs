/*
 * Keeps a technician's own details: identity, company, contact data, permission numbers and
 * default instrument data. It has no Id and no sync fields, unlike the ISyncableEntity types.
 * Onboarding starts as not completed.
 */
namespace IxdaNo.Shared;

public class TechnicianProfile
{
    public bool IsOnboardingCompleted { get; set; } = false;

    public string FullName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Nip { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PermissionNumber_E { get; set; } = string.Empty;
    public string PermissionNumber_D { get; set; } = string.Empty;
    public string DefaultInstrumentModel { get; set; } = string.Empty;
    public string DefaultInstrumentSerial { get; set; } = string.Empty;
    public DateTime? DefaultInstrumentCalibrationDate { get; set; }
}
