using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace IxdaNo.Data.Local.Services
{
    public class LocalBackupService : IBackupService
    {
        private readonly string _dbPath;
        private readonly string _backupsDirectory;
        /// <summary>
        /// Rotation keeps the ten newest ixdano_backup_*.db files, so an eleventh backup removes
        /// the oldest.
        /// </summary>
        private const int MaxBackupsToKeep = 10;
        /// <summary>
        /// Pre-restore snapshots are trimmed separately, so they never use up the ten regular
        /// slots.
        /// </summary>
        private const int MaxPreRestoreBackupsToKeep = 3;

        /// <summary>
        /// A null path falls back to the resolver's ixdano.db, and the Backups folder is created at
        /// construction.
        /// </summary>
        public LocalBackupService(string? customDbPath = null)
        {
            _dbPath = customDbPath ?? DatabasePathResolver.GetDatabaseFilePath("ixdano.db");
            // GetDirectoryName returns null for a root path, and the local application data folder
            // takes its place then.
            var dbDir = Path.GetDirectoryName(_dbPath) ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _backupsDirectory = Path.Combine(dbDir, "Backups");

            if (!Directory.Exists(_backupsDirectory))
            {
                Directory.CreateDirectory(_backupsDirectory);
            }
        }

        /// <summary>
        /// Returns null when there is no database, or when the newest backup is younger than
        /// minInterval. With a 24-hour interval and a backup made 10 hours ago, nothing is created.
        /// The age comes from the file's creation time, not from the timestamp in its name.
        /// </summary>
        public async Task<string?> CreateStartupBackupIfDueAsync(TimeSpan minInterval)
        {
            if (!File.Exists(_dbPath)) return null;

            var list = await GetAvailableBackupsAsync();
            if (list.Count > 0)
            {
                // Index 0 is the newest only because GetAvailableBackupsAsync sorts in descending
                // order.
                var latest = list[0];
                if (DateTime.Now - latest.CreatedAtLocal < minInterval)
                {
                    return null;
                }
            }

            return await CreateBackupAsync("Automatyczny backup startowy");
        }

        /// <summary>
        /// Returns an empty string when the database file is missing, and otherwise the new
        /// backup's full path.
        /// </summary>
        public async Task<string> CreateBackupAsync(string reason = "Automatyczny backup")
        {
            if (!File.Exists(_dbPath))
            {
                return string.Empty;
            }

            // The folder is checked again because it may have been deleted after the constructor
            // ran.
            if (!Directory.Exists(_backupsDirectory))
            {
                Directory.CreateDirectory(_backupsDirectory);
            }

            // Millisecond precision keeps two backups made in the same second from sharing a name,
            // e.g. ixdano_backup_20240101_120000_123.db.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var fileName = $"ixdano_backup_{timestamp}.db";
            var backupFullPath = Path.Combine(_backupsDirectory, fileName);

            // Try native SQLite online backup (executes inside the SQLite engine)
            try
            {
                // With pooling off, disposing the connection closes the file handle at once
                // instead of keeping it in a pool.
                var connectionString = $"Data Source={_dbPath};Pooling=False";
                await using var sourceConnection = new SqliteConnection(connectionString);
                await sourceConnection.OpenAsync();

                var destConnectionString = $"Data Source={backupFullPath};Pooling=False";
                await using var destConnection = new SqliteConnection(destConnectionString);
                await destConnection.OpenAsync();

                // Native SQLite backup operation copies all tables and blobs
                sourceConnection.BackupDatabase(destConnection);
            }
            catch
            {
                // Fallback to manual file copy if the online backup fails
                SqliteConnection.ClearAllPools();
                // Overwriting replaces any partial file left by the failed online backup. A raw
                // copy takes only the main file, not a -wal file beside it.
                File.Copy(_dbPath, backupFullPath, true);
            }

            // Rotation runs after the new file exists, so the new backup counts toward the ten
            // that are kept.
            RotateOldBackups();

            return backupFullPath;
        }

        /// <summary>
        /// The name pattern leaves out pre_restore_ snapshots, so they are never listed or chosen
        /// for healing. Creation-time ties are broken by the name in descending order, and the
        /// timestamp in the name puts the later backup first. The work is synchronous and is
        /// returned as a completed task.
        /// </summary>
        public Task<List<BackupFileInfo>> GetAvailableBackupsAsync()
        {
            if (!Directory.Exists(_backupsDirectory))
            {
                return Task.FromResult(new List<BackupFileInfo>());
            }

            var dir = new DirectoryInfo(_backupsDirectory);
            var files = dir.GetFiles("ixdano_backup_*.db")
                           .OrderByDescending(f => f.CreationTimeUtc)
                           .ThenByDescending(f => f.Name)
                           .Select(f => new BackupFileInfo
                           {
                               FileName = f.Name,
                               FullPath = f.FullName,
                               SizeInBytes = f.Length,
                               CreatedAtLocal = f.CreationTime
                           })
                           .ToList();

            return Task.FromResult(files);
        }

        /// <summary>
        /// Steps run in order: verify the backup, release pooled handles, snapshot the current
        /// database, then replace it. A missing or failing backup throws before the live file is
        /// touched. Errors during the copy propagate, and success returns true.
        /// </summary>
        public async Task<bool> RestoreBackupAsync(string backupFilePath)
        {
            if (!File.Exists(backupFilePath))
            {
                throw new FileNotFoundException("Wybrany plik kopii zapasowej nie istnieje.", backupFilePath);
            }

            // 1. Integrity Check of the backup file first
            if (!await CheckFileIntegrityAsync(backupFilePath))
            {
                throw new InvalidOperationException("Plik kopii zapasowej jest uszkodzony i nie może zostać przywrócony.");
            }

            // 2. Clear connection pools to release file handles
            SqliteConnection.ClearAllPools();

            // 3. Create Pre-restore safety snapshot of current database
            if (File.Exists(_dbPath))
            {
                // The pre_restore_ prefix keeps the snapshot out of the regular listing and the
                // ten-file rotation.
                var preRestoreSnapshotName = $"pre_restore_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db";
                var preRestorePath = Path.Combine(_backupsDirectory, preRestoreSnapshotName);
                // The snapshot goes through SQLite's online backup, so changes still held in the -wal
                // file are in it; a database SQLite cannot read is copied raw.
                try
                {
                    await using var source = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
                    await using var snapshot = new SqliteConnection($"Data Source={preRestorePath};Pooling=False");
                    await source.OpenAsync();
                    await snapshot.OpenAsync();
                    source.BackupDatabase(snapshot);
                }
                catch
                {
                    File.Copy(_dbPath, preRestorePath, true);
                }
            }

            // 4. Inject selected backup into ixdano.db and erase stale WAL and SHM files
            DeleteWalAndShmFiles(_dbPath);
            // Clearing the sidecars first keeps SQLite from replaying the old database's log onto
            // the restored file.
            File.Copy(backupFilePath, _dbPath, true);
            DeleteWalAndShmFiles(_dbPath);

            // 5. Cleaning old general backups and pre-restore snapshots
            RotateOldBackups();

            return true;
        }

        /// <summary>
        /// RecoveredFromBackup and CorruptedNoBackup both map to false, so only an untouched,
        /// passing database gives true.
        /// </summary>
        public async Task<bool> VerifyAndHealDatabaseAsync()
        {
            var status = await VerifyAndHealDatabaseDetailedAsync();
            return status == DatabaseHealStatus.Healthy;
        }

        /// <summary>
        /// A missing or passing file is reported as Healthy. Otherwise the file is quarantined and
        /// backups are tried, newest first.
        /// </summary>
        public async Task<DatabaseHealStatus> VerifyAndHealDatabaseDetailedAsync()
        {
            if (!File.Exists(_dbPath))
            {
                // Nothing to check, EF Core will create it
                return DatabaseHealStatus.Healthy;
            }

            if (await CheckFileIntegrityAsync(_dbPath))
            {
                return DatabaseHealStatus.Healthy;
            }

            // Database is Corrupted. Clear connection pools to free file lock
            SqliteConnection.ClearAllPools();

            // Quarantine directory to preserve corrupted evidence
            var quarantineDir = Path.Combine(Path.GetDirectoryName(_dbPath)!, "Corrupted");
            // The Corrupted folder sits beside the database, not inside Backups, so listing and
            // rotation never touch it.
            if (!Directory.Exists(quarantineDir))
            {
                Directory.CreateDirectory(quarantineDir);
            }
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var corruptedPath = Path.Combine(quarantineDir, $"ixdano_corrupted_{timestamp}.db");
            
            try
            {
                DeleteWalAndShmFiles(_dbPath);
                // The empty catch lets recovery go on even if the move fails. In that case the
                // corrupted file is overwritten below instead of being kept.
                File.Move(_dbPath, corruptedPath);
            }
            catch
            {
            }

            // Attempt to load latest healthy backup to populate fresh database
            var backups = await GetAvailableBackupsAsync();
            // The first backup that passes the check wins. If the newest backup is damaged, the
            // second newest is copied in.
            foreach (var backup in backups)
            {
                if (await CheckFileIntegrityAsync(backup.FullPath))
                {
                    DeleteWalAndShmFiles(_dbPath);
                    File.Copy(backup.FullPath, _dbPath, true);
                    DeleteWalAndShmFiles(_dbPath);
                    return DatabaseHealStatus.RecoveredFromBackup;
                }
            }

            // If the move succeeded, no database file is left at the path.
            return DatabaseHealStatus.CorruptedNoBackup; // No healthy backup found
        }

        /// <summary>
        /// SQLite names its write-ahead log and shared-memory files by appending these suffixes to
        /// the database path.
        /// </summary>
        private static void DeleteWalAndShmFiles(string dbPath)
        {
            var walPath = dbPath + "-wal";
            var shmPath = dbPath + "-shm";
            // A file that cannot be deleted throws, so no copy is put beside a stale log that
            // SQLite would replay onto it.
            if (File.Exists(walPath)) File.Delete(walPath);
            if (File.Exists(shmPath)) File.Delete(shmPath);
        }

        /// <summary>
        /// Returns false instead of throwing for any failure, including a file SQLite cannot open.
        /// </summary>
        private static async Task<bool> CheckFileIntegrityAsync(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists || fileInfo.Length == 0)
                {
                    return false;
                }

                // SQLite file signature check
                if (fileInfo.Length >= 16)
                {
                    var header = new byte[16];
                    await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var bytesRead = await fs.ReadAsync(header.AsMemory(0, 16));
                    // A short read skips the signature comparison instead of failing the check.
                    if (bytesRead == 16)
                    {
                        // First 15 characters must be "SQLite format 3"
                        var signature = System.Text.Encoding.ASCII.GetString(header, 0, 15);
                        if (signature != "SQLite format 3")
                        {
                            return false;
                        }
                    }
                }

                // Execute SQLite PRAGMA quick_check
                var connectionString = $"Data Source={filePath};Pooling=False";
                // With pooling off, the checked file is not held open afterwards, which matters
                // because callers then move or overwrite it.
                await using var connection = new SqliteConnection(connectionString);
                await connection.OpenAsync();

                await using var command = connection.CreateCommand();
                command.CommandText = "PRAGMA quick_check;";
                
                var result = await command.ExecuteScalarAsync();
                // quick_check returns a single "ok" row when it finds no problems and error text
                // otherwise, so any other result fails the check.
                return result != null && string.Equals(result.ToString(), "ok", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs after each backup or restore. Any exception, such as a locked file, ends the
        /// remaining deletions for that call.
        /// </summary>
        private void RotateOldBackups()
        {
            try
            {
                var dir = new DirectoryInfo(_backupsDirectory);

                // Rotate regular backups
                var regularBackups = dir.GetFiles("ixdano_backup_*.db")
                                        .OrderByDescending(f => f.CreationTimeUtc)
                                        .ThenByDescending(f => f.Name)
                                        .Skip(MaxBackupsToKeep)
                                        .ToList();

                foreach (var oldFile in regularBackups)
                {
                    oldFile.Delete();
                }

                // Rotate pre-restore safety backups
                var preRestoreBackups = dir.GetFiles("pre_restore_*.db")
                                           .OrderByDescending(f => f.CreationTimeUtc)
                                           .Skip(MaxPreRestoreBackupsToKeep)
                                           .ToList();

                foreach (var oldFile in preRestoreBackups)
                {
                    oldFile.Delete();
                }
            }
            catch
            {
                // Ignore silently if lock occurs
            }
        }
    }
}
