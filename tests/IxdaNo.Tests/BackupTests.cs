/*
 * Runs the backup service against a real SQLite file in a fresh folder. It checks that backups are
 * created and listed newest first, that restores work, that missing or damaged backups are
 * refused, and that a damaged database is healed from a backup. Each test gets its provider,
 * database path, backup service and protocol repository from NewAsync, and disposes the provider
 * at the end. Damage fakes corruption on disk. Pooled connections are cleared around file swaps so
 * later reads open the file anew.
 */
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class BackupTests
{
    /// <summary>
    /// Each call uses a new folder, so the Backups and Corrupted folders created beside the
    /// database start empty in every test.
    /// </summary>
    private static async Task<(ServiceProvider Sp, string DbPath, IBackupService Backup, IProtocolRepository Repo)> NewAsync()
    {
        var dbPath = Path.Combine(TestEnvironment.NewFolder(), "ixdano.db");
        var sp = await TestEnvironment.NewDataAsync(dbPath);
        return (sp, dbPath, sp.GetRequiredService<IBackupService>(), sp.GetRequiredService<IProtocolRepository>());
    }

    /// <summary>Overwrites the SQLite header, as a torn write or disk fault would.</summary>
    private static void Damage(string file)
    {
        // Closes pooled connections so none still has the file in use; FileShare.ReadWrite lets
        // the open succeed even if another handle holds the file.
        SqliteConnection.ClearAllPools();
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        fs.Write(new byte[100]);
    }

    [Fact]
    public async Task CreateAndList_NewestFirst()
    {
        var (sp, dbPath, backup, _) = await NewAsync();
        await using var _sp = sp;

        var first = await backup.CreateBackupAsync();
        // The pause gives the second backup a later creation time, so the expected order, second
        // then first, is well defined.
        await Task.Delay(30);
        var second = await backup.CreateBackupAsync("ręczny");

        Assert.Equal(Path.Combine(Path.GetDirectoryName(dbPath)!, "Backups"), Path.GetDirectoryName(first));
        var list = await backup.GetAvailableBackupsAsync();
        Assert.Equal(new[] { second, first }, list.Select(b => b.FullPath));
        Assert.All(list, b => Assert.True(b.SizeInBytes > 0));
    }

    [Fact]
    public async Task Restore_BringsBackDeletedProtocol()
    {
        var (sp, _, backup, repo) = await NewAsync();
        await using var _sp = sp;
        var p = await repo.CreateAsync(new Protocol { ProtocolNumber = "B/1" });
        var file = await backup.CreateBackupAsync();
        await repo.DeleteAsync(p.Id);
        Assert.Null(await repo.GetByIdAsync(p.Id));

        Assert.True(await backup.RestoreBackupAsync(file));

        // Drops pooled connections so the repository reads the restored file rather than going
        // through a connection opened before the restore.
        SqliteConnection.ClearAllPools();
        Assert.Equal("B/1", (await repo.GetByIdAsync(p.Id))?.ProtocolNumber);
        // Restoring first saves the current database as exactly one pre_restore_*.db file in the
        // backups folder.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, "pre_restore_*.db"));
    }

    [Fact]
    public async Task Restore_RefusesMissingOrDamagedBackup()
    {
        var (sp, _, backup, repo) = await NewAsync();
        await using var _sp = sp;
        await repo.CreateAsync(new Protocol { ProtocolNumber = "keep" });
        var file = await backup.CreateBackupAsync();
        Damage(file);

        // A missing path fails with FileNotFoundException and a damaged file with
        // InvalidOperationException; in both cases the live database keeps its one protocol.
        await Assert.ThrowsAsync<FileNotFoundException>(() => backup.RestoreBackupAsync(file + ".missing"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => backup.RestoreBackupAsync(file));
        Assert.Equal("keep", Assert.Single(await repo.GetAllAsync()).ProtocolNumber);
    }

    [Fact]
    public async Task Heal_DamagedDatabase_IsRecoveredFromNewestSoundBackup()
    {
        var (sp, dbPath, backup, repo) = await NewAsync();
        await using var _sp = sp;
        Assert.Equal(DatabaseHealStatus.Healthy, await backup.VerifyAndHealDatabaseDetailedAsync());
        var a = await repo.CreateAsync(new Protocol { ProtocolNumber = "A" });
        await backup.CreateBackupAsync();
        await Task.Delay(30);
        var b = await repo.CreateAsync(new Protocol { ProtocolNumber = "B" });
        var newest = await backup.CreateBackupAsync();
        // The older backup holds only A, and the newer one holds A and B; with the newer backup
        // and the live file both damaged, only the older backup can heal the database.
        Damage(newest);
        Damage(dbPath);

        Assert.Equal(DatabaseHealStatus.RecoveredFromBackup, await backup.VerifyAndHealDatabaseDetailedAsync());

        SqliteConnection.ClearAllPools();
        Assert.Equal("A", (await repo.GetByIdAsync(a.Id))?.ProtocolNumber);
        Assert.Null(await repo.GetByIdAsync(b.Id)); // the damaged newer backup was passed over
        // The damaged database is moved into a Corrupted folder beside it.
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(dbPath)!, "Corrupted")));
        Assert.Equal(DatabaseHealStatus.Healthy, await backup.VerifyAndHealDatabaseDetailedAsync());
    }

    [Fact]
    public async Task Heal_DamagedDatabaseWithoutBackup_ReportsCorruptedNoBackup()
    {
        var (sp, dbPath, backup, _) = await NewAsync();
        await using var _sp = sp;
        Damage(dbPath);

        Assert.Equal(DatabaseHealStatus.CorruptedNoBackup, await backup.VerifyAndHealDatabaseDetailedAsync());
        // The damaged file is kept in quarantine, not left in place.
        Assert.False(File.Exists(dbPath));
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(dbPath)!, "Corrupted")));
    }

    [Fact]
    public async Task StartupBackup_IsSkippedWhenARecentBackupExists()
    {
        var (sp, _, backup, _) = await NewAsync();
        await using var _sp = sp;

        // With a one-day interval, the first call makes a backup and returns its path, and the
        // second call, right after it, returns null.
        var made = await backup.CreateStartupBackupIfDueAsync(TimeSpan.FromDays(1));
        var skipped = await backup.CreateStartupBackupIfDueAsync(TimeSpan.FromDays(1));

        Assert.True(File.Exists(made));
        Assert.Null(skipped);
        Assert.Single(await backup.GetAvailableBackupsAsync());
        // After 30 ms a one-millisecond interval has passed, so a second startup backup is made.
        await Task.Delay(30);
        Assert.NotNull(await backup.CreateStartupBackupIfDueAsync(TimeSpan.FromMilliseconds(1)));
        Assert.Equal(2, (await backup.GetAvailableBackupsAsync()).Count);
    }
}
