namespace IxdaNo.Data.Local.Services;

/// <summary>
/// Wynik weryfikacji i ew. odtworzenia bazy.
/// </summary>
public enum DatabaseHealStatus
{
    /// <summary>Baza jest poprawna, żadne odtworzenie nie było wymagane.</summary>
    Healthy,
    /// <summary>Baza była uszkodzona i została automatycznie odtworzona z backupu.</summary>
    RecoveredFromBackup,
    /// <summary>Baza jest uszkodzona i nie można jej odtworzyć (brak backupu).</summary>
    CorruptedNoBackup
}

public interface IBackupService
{
    Task<string> CreateBackupAsync(string reason = "Automatyczny backup");
    /// <summary>
    /// The interval gates the startup backup, so frequent restarts do not each write a new backup.
    /// </summary>
    Task<string> CreateStartupBackupIfDueAsync(TimeSpan minInterval);
    Task<List<BackupFileInfo>> GetAvailableBackupsAsync();
    /// <summary>
    /// The result reports whether the restore succeeded, so callers check it instead of catching a
    /// failure.
    /// </summary>
    Task<bool> RestoreBackupAsync(string backupFilePath);

    /// <summary>
    /// Weryfikuje poprawność bazy i w razie potrzeby odtwarza z backupu.
    /// </summary>
    /// <returns>True jeśli baza jest dostępna lub została odtworzona.</returns>
    Task<bool> VerifyAndHealDatabaseAsync();

    /// <summary>
    /// Weryfikuje poprawność bazy i w razie potrzeby odtwarza z backupu.
    /// Zwraca szczegółowy status (Healthy / RecoveredFromBackup / CorruptedNoBackup).
    /// </summary>
    Task<DatabaseHealStatus> VerifyAndHealDatabaseDetailedAsync();
}
