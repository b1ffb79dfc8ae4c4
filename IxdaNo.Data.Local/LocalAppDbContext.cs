/*
 * Defines the EF Core model for a local SQLite database and stamps sync metadata on every save.
 * Both SaveChanges overrides run ApplySyncInterception first. It gives new syncable rows a SyncId,
 * sets UpdatedAtUtc, and turns deletes into IsDeleted flags that the query filters then hide.
 * InitializeDatabaseAsync creates the schema and then patches existing files with raw SQL: it adds
 * missing sync columns table by table, replaces placeholder SyncIds before building unique
 * indexes, and finally copies parent SyncIds into child rows through their integer keys. Every raw
 * SQL step reuses the context's own connection, opening it first if needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local;

public class LocalAppDbContext : DbContext
{
    /// <summary>
    /// When true, ApplySyncInterception returns at once, so SaveChanges keeps whatever SyncId,
    /// UpdatedAtUtc and IsDeleted values the caller set, and tracked deletes remove rows for real
    /// instead of flagging them.
    /// </summary>
    public bool SuppressSyncMetadataInterception { get; set; }
    /// <summary>
    /// Used without injected options; OnConfiguring then points the context at the default database
    /// path.
    /// </summary>
    public LocalAppDbContext()
    {
    }

    public LocalAppDbContext(DbContextOptions<LocalAppDbContext> options)
        : base(options)
    {
    }

    public DbSet<Protocol> Protocols => Set<Protocol>();
    public DbSet<Measurement> Measurements => Set<Measurement>();
    public DbSet<Instrument> Instruments => Set<Instrument>();
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<Customer> Customers => Set<Customer>();

    // Modern measurement tables (V2)
    public DbSet<MeasurementLoopImpedance> Measurements_LoopImpedance => Set<MeasurementLoopImpedance>();
    public DbSet<MeasurementRCD> Measurements_RCD => Set<MeasurementRCD>();
    public DbSet<MeasurementGrounding> Measurements_Grounding => Set<MeasurementGrounding>();
    public DbSet<MeasurementInsulation> Measurements_Insulation => Set<MeasurementInsulation>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // IsConfigured is true when options arrive through the constructor, for example from the
        // pooled factory, so the default path applies only when no provider was configured.
        if (!optionsBuilder.IsConfigured)
        {
            // Note: This is a fallback. In a DI environment, this will usually be configured via DbContextOptions passed to the constructor
            optionsBuilder.UseSqlite(DatabasePathResolver.GetConnectionString());
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The filters below hide rows with IsDeleted set from every LINQ query on these eight
        // types unless IgnoreQueryFilters is used; the plain Measurements set gets neither a
        // filter nor a SyncId index.
        base.OnModelCreating(modelBuilder);

        // Global Query Filters for Soft Delete
        modelBuilder.Entity<Protocol>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<Customer>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<Instrument>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<Room>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<MeasurementLoopImpedance>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<MeasurementRCD>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<MeasurementGrounding>(entity => entity.HasQueryFilter(e => !e.IsDeleted));
        modelBuilder.Entity<MeasurementInsulation>(entity => entity.HasQueryFilter(e => !e.IsDeleted));

        // SyncId Unique Indices
        modelBuilder.Entity<Protocol>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        // Each syncable type gets its own unique SyncId index, so two rows of one type cannot
        // share a value; that is why new entities get a fresh Guid and why placeholder values are
        // replaced before the raw SQL index is built.
        modelBuilder.Entity<Customer>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        modelBuilder.Entity<Instrument>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        modelBuilder.Entity<Room>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        modelBuilder.Entity<MeasurementLoopImpedance>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        modelBuilder.Entity<MeasurementRCD>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        modelBuilder.Entity<MeasurementGrounding>(entity => entity.HasIndex(e => e.SyncId).IsUnique());
        modelBuilder.Entity<MeasurementInsulation>(entity => entity.HasIndex(e => e.SyncId).IsUnique());

        // Loaded children that EF marks Deleted through these cascades reach ApplySyncInterception
        // as Deleted entries and are flagged the same way as the protocol.
        modelBuilder.Entity<Protocol>()
            .HasMany(p => p.Rooms)
            .WithOne(r => r.Protocol)
            .HasForeignKey(r => r.ProtocolId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Protocol>()
            .HasMany(p => p.Measurements)
            .WithOne(m => m.Protocol)
            .HasForeignKey(m => m.ProtocolId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Protocol>()
            .HasMany(p => p.LoopImpedanceMeasurements)
            .WithOne(m => m.Protocol)
            .HasForeignKey(m => m.ProtocolId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Protocol>()
            .HasMany(p => p.RcdMeasurements)
            .WithOne(m => m.Protocol)
            .HasForeignKey(m => m.ProtocolId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Protocol>()
            .HasMany(p => p.GroundingMeasurements)
            .WithOne(m => m.Protocol)
            .HasForeignKey(m => m.ProtocolId)
            .OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Protocol>()
            .HasMany(p => p.InsulationMeasurements)
            .WithOne(m => m.Protocol)
            .HasForeignKey(m => m.ProtocolId)
            .OnDelete(DeleteBehavior.Cascade);

        // SetNull keeps a protocol when its instrument row is actually deleted and clears
        // InstrumentId; WithMany() gives Instrument no navigation back to its protocols.
        modelBuilder.Entity<Protocol>()
            .HasOne(p => p.Instrument)
            .WithMany()
            .HasForeignKey(p => p.InstrumentId)
            .OnDelete(DeleteBehavior.SetNull);
    }

    /// <summary>
    /// The parameterless SaveChanges and SaveChangesAsync in DbContext forward to these overloads,
    /// so every save passes through ApplySyncInterception.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        ApplySyncInterception();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        ApplySyncInterception();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void ApplySyncInterception()
    {
        if (SuppressSyncMetadataInterception)
        {
            return;
        }

        // One timestamp is taken per save, so all rows changed together carry the same
        // UpdatedAtUtc.
        var utcNow = DateTime.UtcNow;
        // ToList takes a snapshot of the entries because the Deleted case changes entry state
        // during the loop.
        foreach (var entry in ChangeTracker.Entries<ISyncableEntity>().ToList())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    // A SyncId already set by the caller is kept; only an unset Guid is replaced.
                    if (entry.Entity.SyncId == Guid.Empty)
                    {
                        entry.Entity.SyncId = Guid.NewGuid();
                    }

                    entry.Entity.UpdatedAtUtc = utcNow;
                    break;

                case EntityState.Modified:
                    entry.Entity.UpdatedAtUtc = utcNow;
                    break;

                case EntityState.Deleted:
                    // translate hard delete to soft delete
                    entry.State = EntityState.Modified;
                    // The state is switched to Modified before the flag is set, so the save issues
                    // an UPDATE; the row stays in the table and the query filters hide it from
                    // later queries.
                    entry.Entity.IsDeleted = true;
                    entry.Entity.UpdatedAtUtc = utcNow;
                    break;
            }
        }
    }

    public async Task InitializeDatabaseAsync()
    {
        // EnsureCreatedAsync leaves a database that already has tables untouched, so existing
        // files get the sync columns only through EnsureSchemaUpToDateAsync.
        await Database.EnsureCreatedAsync();
        await EnsureSchemaUpToDateAsync();
    }

    public async Task EnsureSchemaUpToDateAsync()
    {
        // HasParentRel marks the tables whose rows belong to a Protocol and therefore need a
        // ProtocolSyncId column.
        var syncTables = new[]
        {
            (Table: "Protocols", HasParentRel: false),
            (Table: "Customers", HasParentRel: false),
            (Table: "Instruments", HasParentRel: false),
            (Table: "Rooms", HasParentRel: true),
            (Table: "Measurements_LoopImpedance", HasParentRel: true),
            (Table: "Measurements_RCD", HasParentRel: true),
            (Table: "Measurements_Grounding", HasParentRel: true),
            (Table: "Measurements_Insulation", HasParentRel: true),
        };

        foreach (var (table, hasParentRel) in syncTables)
        {
            // SQLite can add a NOT NULL column to a table that already holds rows only if the
            // column has a default; existing rows keep these defaults until the fix and backfill
            // steps overwrite them.
            await EnsureColumnAsync(table, "SyncId", "TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'");
            await EnsureColumnAsync(table, "UpdatedAtUtc", "TEXT NOT NULL DEFAULT '2026-01-01 00:00:00'");
            await EnsureColumnAsync(table, "IsDeleted", "INTEGER NOT NULL DEFAULT 0");

            // Protocols specifically has InstrumentSyncId
            if (table == "Protocols")
            {
                await EnsureColumnAsync(table, "InstrumentSyncId", "TEXT NULL");
            }

            // Child tables holding foreign keys pointing at parents (Rooms, measurements)
            if (hasParentRel)
            {
                await EnsureColumnAsync(table, "ProtocolSyncId", "TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000'");
            }

            // Non-Grounding measurements point at Rooms (nullable FK)
            if (table.StartsWith("Measurements_") && table != "Measurements_Grounding")
            {
                // Measurements_Grounding is excluded here, so it gets ProtocolSyncId but no
                // RoomSyncId.
                await EnsureColumnAsync(table, "RoomSyncId", "TEXT NULL");
            }

            // Fix empty strings from older migrations, and forcibly create indexes
            await FixEmptySyncIdsAndCreateIndexAsync(table);
        }

        // Population of FK SyncIds from existing integer relationships
        await BackfillForeignKeySyncIdsAsync();
    }

    private async Task EnsureColumnAsync(string table, string column, string columnDef)
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var reader = await cmd.ExecuteReaderAsync();
        bool found = false;
        while (await reader.ReadAsync())
        {
            var columnName = reader.GetString(1);
            if (string.Equals(columnName, column, StringComparison.OrdinalIgnoreCase))
            {
                found = true;
                break;
            }
        }
        // The reader is closed before the ALTER command runs on the same connection.
        await reader.CloseAsync();

        if (!found)
        {
            using var alterCmd = connection.CreateCommand();
            alterCmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {columnDef};";
            await alterCmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Order matters: empty or placeholder SyncIds are replaced first, because several rows sharing
    /// one value would make the unique index creation fail.
    /// </summary>
    private async Task FixEmptySyncIdsAndCreateIndexAsync(string table)
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        var idsToFix = new List<int>();
        using (var selectCmd = connection.CreateCommand())
        {
            // All ids are read into a list first, so no reader is still open while the UPDATE
            // commands run.
            selectCmd.CommandText = $"SELECT Id FROM {table} WHERE SyncId IS NULL OR SyncId = '' OR SyncId = '00000000-0000-0000-0000-000000000000';";
            using var reader = await selectCmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                idsToFix.Add(reader.GetInt32(0));
            }
        }

        foreach (var id in idsToFix)
        {
            using var updateCmd = connection.CreateCommand();
            updateCmd.CommandText = $"UPDATE {table} SET SyncId = @syncId WHERE Id = @id;";
            var pSync = updateCmd.CreateParameter();
            pSync.ParameterName = "@syncId";
            // Written as uppercase text, the form EF Core's SQLite provider uses when it stores
            // Guid values, so later comparisons match.
            pSync.Value = Guid.NewGuid().ToString().ToUpperInvariant();
            updateCmd.Parameters.Add(pSync);

            var pId = updateCmd.CreateParameter();
            pId.ParameterName = "@id";
            pId.Value = id;
            updateCmd.Parameters.Add(pId);

            await updateCmd.ExecuteNonQueryAsync();
        }

        using var indexCmd = connection.CreateCommand();
        // EF Core names this index IX_{table}_SyncId in the model, so on databases built by
        // EnsureCreatedAsync, IF NOT EXISTS turns this into a no-op.
        indexCmd.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS IX_{table}_SyncId ON {table}(SyncId);";
        await indexCmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Runs only after every table has real SyncIds. For example, a Room with ProtocolId 7 receives
    /// the final SyncId of Protocols row 7.
    /// </summary>
    private async Task BackfillForeignKeySyncIdsAsync()
    {
        var connection = Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
        {
            await connection.OpenAsync();
        }

        var childTables = new[]
        {
            "Rooms",
            "Measurements_LoopImpedance",
            "Measurements_RCD",
            "Measurements_Grounding",
            "Measurements_Insulation"
        };

        foreach (var table in childTables)
        {
            using var cmd = connection.CreateCommand();
            // COALESCE keeps the placeholder when no Protocol row matches ProtocolId. Such rows
            // avoid a NULL in a NOT NULL column, still match the WHERE clause, and are tried again
            // on the next run.
            cmd.CommandText = $@"
                UPDATE {table}
                SET ProtocolSyncId = COALESCE(
                    (SELECT p.SyncId FROM Protocols p WHERE p.Id = {table}.ProtocolId),
                    '00000000-0000-0000-0000-000000000000')
                WHERE ProtocolSyncId = '00000000-0000-0000-0000-000000000000' OR ProtocolSyncId = '';";

            await cmd.ExecuteNonQueryAsync();
        }

        // Backfill Protocols.InstrumentSyncId
        using var protocolCmd = connection.CreateCommand();
        // Only protocols with an InstrumentId and no InstrumentSyncId yet are touched; if no
        // instrument row matches, the subquery yields NULL, which the nullable column accepts.
        protocolCmd.CommandText = @"
                UPDATE Protocols
                SET InstrumentSyncId = (SELECT i.SyncId FROM Instruments i WHERE i.Id = Protocols.InstrumentId)
                WHERE InstrumentId IS NOT NULL AND (InstrumentSyncId IS NULL OR InstrumentSyncId = '');";
        await protocolCmd.ExecuteNonQueryAsync();
    }
}
