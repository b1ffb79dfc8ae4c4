/*
 * Checks that database initialization upgrades an older file that lacks the sync columns. The test
 * first writes real data through the program, then strips the sync columns and their index with
 * raw SQL. Reopening the file through TestEnvironment runs the initialization, after which the
 * schema and values are inspected directly. A third open checks that the upgrade leaves already
 * assigned SyncIds unchanged.
 */
using IxdaNo.Data.Local;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class SchemaUpgradeTests
{
    private static readonly string[] Tables =
        { "Protocols", "Customers", "Instruments", "Rooms", "Measurements_LoopImpedance", "Measurements_RCD", "Measurements_Grounding", "Measurements_Insulation" };
    /// <summary>
    /// A column is dropped only if the table has it, since several of these columns exist in just
    /// some of the tables.
    /// </summary>
    private static readonly string[] SyncColumns = { "SyncId", "UpdatedAtUtc", "IsDeleted", "InstrumentSyncId", "ProtocolSyncId", "RoomSyncId" };

    [Fact]
    public async Task Initialize_OnOldDatabaseWithoutSyncColumns_AddsThemAndFillsSyncIds()
    {
        var dbPath = Path.Combine(TestEnvironment.NewFolder(), "ixdano.db");
        // Rows stored through the program, then the sync columns taken away as in an old file.
        await using (var sp = await TestEnvironment.NewDataAsync(dbPath))
        {
            var repo = sp.GetRequiredService<IProtocolRepository>();
            var meter = await sp.GetRequiredService<IInstrumentRepository>().CreateAsync(new Instrument { Model = "MPI", SerialNumber = "1" });
            await sp.GetRequiredService<ICustomerRepository>().CreateAsync(new Customer { Name = "Anna" });
            for (var i = 0; i < 2; i++)
            {
                // Two protocols are each linked to the instrument, so the upgrade must fill
                // InstrumentSyncId for both.
                var (p, _) = await RepositoryTests.SeedProtocolAsync(repo, $"P/{i}");
                p.InstrumentId = meter.Id;
                await repo.UpdateAsync(p);
            }
        }
        // Clears pooled connections left by the disposed provider, so no handle stays open on the
        // file before raw SQL edits it. The raw connections turn pooling off for the same reason.
        SqliteConnection.ClearAllPools();
        await using (var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False"))
        {
            await conn.OpenAsync();
            foreach (var table in Tables)
            {
                // SQLite will not drop an indexed column, so the SyncId index is removed first.
                Exec(conn, $"DROP INDEX IF EXISTS IX_{table}_SyncId;");
                // Columns is queried again for each candidate, so each check sees the columns
                // already dropped in this loop.
                foreach (var column in SyncColumns.Where(c => Columns(conn, table).Contains(c)))
                    Exec(conn, $"ALTER TABLE {table} DROP COLUMN {column};");
                Assert.DoesNotContain("SyncId", Columns(conn, table));
            }
        }

        await using (var sp = await TestEnvironment.NewDataAsync(dbPath))
        {
            // The upgraded file works for the program again.
            var loaded = await sp.GetRequiredService<IProtocolRepository>().GetByIdAsync(1);
            Assert.Single(loaded!.LoopImpedanceMeasurements);
        }

        SqliteConnection.ClearAllPools();
        await using var db = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        await db.OpenAsync();
        foreach (var table in Tables)
        {
            var columns = Columns(db, table);
            Assert.Contains("SyncId", columns);
            Assert.Contains("UpdatedAtUtc", columns);
            Assert.Contains("IsDeleted", columns);
            var ids = Strings(db, $"SELECT SyncId FROM {table}");
            Assert.NotEmpty(ids);
            Assert.All(ids, id => Assert.NotEqual(Guid.Empty, Guid.Parse(id)));
            // SyncIds are read back as text and compared case-insensitively. Every SyncId within a
            // table must be distinct.
            Assert.Equal(ids.Count, ids.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }
        Assert.Contains("InstrumentSyncId", Columns(db, "Protocols"));
        foreach (var child in new[] { "Measurements_LoopImpedance", "Measurements_RCD", "Measurements_Insulation" })
            Assert.Contains("RoomSyncId", Columns(db, child));

        // Skip(3) leaves Rooms and the four measurement tables, which are the tables with a
        // ProtocolId.
        foreach (var child in Tables.Skip(3))
        {
            // Each child's ProtocolSyncId is its parent's new SyncId.
            var mismatched = Strings(db, $"SELECT c.Id FROM {child} c JOIN Protocols p ON p.Id = c.ProtocolId WHERE c.ProtocolSyncId IS NOT p.SyncId");
            Assert.Empty(mismatched);
        }
        Assert.Empty(Strings(db, "SELECT p.Id FROM Protocols p JOIN Instruments i ON i.Id = p.InstrumentId WHERE p.InstrumentSyncId IS NOT i.SyncId"));
        // Both seeded protocols reference the instrument, so exactly 2 rows must have
        // InstrumentSyncId filled.
        Assert.Equal(2, Strings(db, "SELECT Id FROM Protocols WHERE InstrumentSyncId IS NOT NULL").Count);

        // Running it again on the upgraded file changes nothing.
        var before = Strings(db, "SELECT SyncId FROM Rooms ORDER BY Id");
        await using (var sp = await TestEnvironment.NewDataAsync(dbPath)) { }
        Assert.Equal(before, Strings(db, "SELECT SyncId FROM Rooms ORDER BY Id"));
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static List<string> Columns(SqliteConnection conn, string table) => Strings(conn, $"SELECT name FROM pragma_table_info('{table}')");

    private static List<string> Strings(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var result = new List<string>();
        while (reader.Read()) result.Add(reader.GetValue(0).ToString()!);
        return result;
    }
}
