using System;
using System.IO;

namespace IxdaNo.Data.Local;

public static class DatabasePathResolver
{
    /// <summary>
    /// Returns the path to the database file. It uses AppData/Local by default.
    /// </summary>
    public static string GetDatabaseFilePath(string dbFileName = "ixdano.db")
    {
        // Use local application data folder (e.g., C:\Users\Name\AppData\Local) for reliable writes
        var appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "IxdaNo");
        
        // Directory.CreateDirectory is a no-op when the folder exists, so this check only saves a
        // call; SQLite cannot create the file if the folder is missing.
        if (!Directory.Exists(appDataFolder))
        {
            Directory.CreateDirectory(appDataFolder);
        }

        return Path.Combine(appDataFolder, dbFileName);
    }

    /// <summary>
    /// Creates the connection string for SQLite
    /// </summary>
    public static string GetConnectionString(string? customDbPath = null)
    {
        var dbPath = customDbPath ?? GetDatabaseFilePath();
        return $"Data Source={dbPath}";
    }

    /// <summary>
    /// Opens the folder containing the database in the file explorer
    /// </summary>
    public static void OpenDataFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdaNo");
        if (Directory.Exists(folder))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch { /* Ignore UI execution errors */ }
        }
    }

    /// <summary>
    /// Always backs up the default file name, even when the context was registered with a custom
    /// database path.
    /// </summary>
    public static string CreateBackup()
    {
        var dbFileName = "ixdano.db";
        var originalDbPath = GetDatabaseFilePath(dbFileName);

        if (!File.Exists(originalDbPath))
            throw new FileNotFoundException("Plik bazy danych nie istnieje.");

        var dir = Path.GetDirectoryName(originalDbPath);
        if (dir == null) dir = string.Empty;
        
        // Second-resolution local timestamp, e.g. ixdano_backup_20250314_091502.db; two backups
        // within the same second overwrite each other because of the overwrite flag below.
        var backupFileName = $"ixdano_backup_{DateTime.Now:yyyyMMdd_HHmmss}.db";
        var backupPath = Path.Combine(dir, backupFileName);

        // Copies the file as-is; writes still pending in an open connection or journal may not be
        // in the copy.
        File.Copy(originalDbPath, backupPath, true);
        return backupPath;
    }
}
