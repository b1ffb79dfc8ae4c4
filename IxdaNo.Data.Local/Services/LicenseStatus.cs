using System;

namespace IxdaNo.Data.Local.Services;

/// <summary>
/// Reprezentuje aktualny status licencyjny i dostępu użytkownika.
/// </summary>
public class LicenseStatus
{
    /// <summary>
    /// Czy użytkownik ma aktualnie dostęp do aplikacji (Trial > 0 lub ważna Licencja).
    /// </summary>
    public bool HasAccess { get; set; }

    /// <summary>
    /// Czy licencja to darmowy okres próbny (Trial).
    /// </summary>
    public bool IsTrial { get; set; }

    /// <summary>
    /// Liczba dni pozostałych do końca okresu próbnego.
    /// </summary>
    public int TrialDaysRemaining { get; set; }

    /// <summary>
    /// Czy licencja jest trwała / płatna (Premium).
    /// </summary>
    public bool IsLifetimeLicensed { get; set; }

    /// <summary>
    /// Czy wykryto próbę cofnięcia czasu systemowego (Anti-tamper protection).
    /// </summary>
    public bool IsClockTampered { get; set; }

    /// <summary>
    /// Czy wykryto próbę manipulacji bazą danych licencji.
    /// </summary>
    public bool IsTampered { get; set; }

    /// <summary>
    /// Wprowadzony klucz licencyjny (jeśli user aktywował plan płatny).
    /// </summary>
    public string? LicenseKey { get; set; }

    /// <summary>
    /// E-mail powiązany z licencją.
    /// </summary>
    public string? LicensedToEmail { get; set; }

    /// <summary>
    /// Data wygaśnięcia usługi premium chmury (jeśli istnieje).
    /// </summary>
    public DateTime? CloudSyncExpiresAt { get; set; }

    /// <summary>
    /// Czy posiada aktywną licencję na Supabase Cloud Sync.
    /// </summary>
    public bool HasActiveCloudSync
    {
        // An explicitly set value overrides the computed one. Otherwise cloud sync needs access
        // and a UTC expiry still in the future.
        get => _hasActiveCloudSync ?? (HasAccess && CloudSyncExpiresAt.HasValue && CloudSyncExpiresAt.Value > DateTime.UtcNow);
        // Once set, the value stays fixed and no longer follows changes to the expiry date or to
        // access.
        set => _hasActiveCloudSync = value;
    }
    private bool? _hasActiveCloudSync;
}
