/*
 * Exchanges data between local databases through packages. CreateSyncPackageAsync reads customers,
 * instruments, protocols, rooms and four measurement tables, optionally only rows changed since a
 * given time, and puts the parents' SyncId Guids in place of local integer foreign keys.
 * ApplySyncPackageAsync merges such a package inside one transaction in parent-first order. It
 * matches rows by SyncId, keeps the newer UpdatedAtUtc and maps SyncIds back to this database's
 * own Ids. Sync times are kept in a JSON file under local application data, both globally and per
 * peer, and GetLastSyncTimeAsync reads them so a caller can pass a peer's time as sinceUtc.
 * SyncWithCloudAsync only checks the license and returns a message.
 */
using Microsoft.EntityFrameworkCore;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;
using Supabase;
using System.Text.Json;
using IxdaNo.Data.Local;

namespace IxdaNo.Data.Local.Sync;

/// <summary>
/// Keeps no state between calls besides the metadata file; every public database method opens its
/// own context from the factory.
/// </summary>
public class LocalSyncEngine : ISyncEngine
{
    /// <summary>
    /// Each call creates and disposes its own context from this factory, so separate calls share no
    /// tracked entities.
    /// </summary>
    private readonly IDbContextFactory<LocalAppDbContext> _contextFactory;
    /// <summary>
    /// Consulted only by SyncWithCloudAsync.
    /// </summary>
    private readonly ILicenseService _licenseService;
    private readonly Supabase.Client? _supabaseClient;

    /// <summary>
    /// The cloud client is optional and defaults to null, so callers may omit it.
    /// </summary>
    public LocalSyncEngine(IDbContextFactory<LocalAppDbContext> contextFactory, ILicenseService licenseService, Supabase.Client? supabaseClient = null)
    {
        _contextFactory = contextFactory;
        _licenseService = licenseService;
        _supabaseClient = supabaseClient;
    }

    /// <summary>
    /// SpecialFolderOption.Create only ensures the base folder exists; the IxdaNo subfolder is
    /// created later by SaveLastSyncTimeAsync before it writes.
    /// </summary>
    private static string GetSyncMetaFilePath()
    {
        var dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "IxdaNo");
        return Path.Combine(dirPath, "sync_meta.json");
    }

    /// <summary>
    /// Shape of the metadata file: LastSyncUtc is overwritten on every successful apply, and
    /// PeerLastSyncUtc holds one time per peer key.
    /// </summary>
    private class SyncMetaState
    {
        public DateTime? LastSyncUtc { get; set; }
        /// <summary>
        /// Maps a peer key to the time the last package from that peer was applied.
        /// </summary>
        public Dictionary<string, DateTime> PeerLastSyncUtc { get; set; } = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Never throws for a missing, unreadable or malformed file: each of those gives an empty
    /// state, so GetLastSyncTimeAsync then returns null for every peer.
    /// </summary>
    private static async Task<SyncMetaState> LoadMetaStateAsync()
    {
        var filePath = GetSyncMetaFilePath();
        if (!File.Exists(filePath)) return new SyncMetaState();
        try
        {
            var json = await File.ReadAllTextAsync(filePath);
            // A JSON literal null deserializes to null, which is also replaced by an empty state.
            return JsonSerializer.Deserialize<SyncMetaState>(json) ?? new SyncMetaState();
        }
        catch
        {
            return new SyncMetaState();
        }
    }

    public async Task<DateTime?> GetLastSyncTimeAsync(string? peerKey = null)
    {
        var meta = await LoadMetaStateAsync();
        // A blank key gives the global time of the last sync with any peer; a peer with no entry of
        // its own gives null, so its first package is a full export.
        if (!string.IsNullOrWhiteSpace(peerKey))
            return meta.PeerLastSyncUtc.TryGetValue(peerKey, out var peerTime) ? peerTime : null;
        return meta.LastSyncUtc;
    }

    /// <summary>
    /// Read-modify-write of the whole file. Loading first keeps the other peers' entries; the
    /// global time is then always overwritten, and the peer entry only when a key is given.
    /// </summary>
    private static async Task SaveLastSyncTimeAsync(DateTime timeUtc, string? peerKey = null)
    {
        var path = GetSyncMetaFilePath();
        var dir = Path.GetDirectoryName(path);
        // Needed because the IxdaNo folder may not exist yet on the first save.
        if (dir != null && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        var meta = await LoadMetaStateAsync();
        // Overwritten even for a keyed save, so the global value reflects the last sync with any
        // peer.
        meta.LastSyncUtc = timeUtc;
        if (!string.IsNullOrWhiteSpace(peerKey))
            meta.PeerLastSyncUtc[peerKey] = timeUtc;

        var json = JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true });
        // File.WriteAllTextAsync replaces any existing content, so the file always holds exactly
        // the serialized state.
        await File.WriteAllTextAsync(path, json);
    }

    /// <summary>
    /// Clamps peer timestamps that lie more than five minutes ahead of this machine's clock.
    /// Example: with now at 12:00, an incoming 12:04 is kept, while 12:10 exceeds 12:05 and becomes
    /// 12:00. This stops a fast clock from making a row win every later merge.
    /// </summary>
    private static DateTime SanitizeIncomingTimestampUtc(DateTime incomingUtc)
    {
        var now = DateTime.UtcNow;
        var max = now.AddMinutes(5);
        return incomingUtc > max ? now : incomingUtc;
    }

    /// <summary>
    /// Reduces a peer's photo reference to a bare file name inside this machine's IxdaNo/Photos
    /// folder, dropping any directory part the sender used.
    /// </summary>
    private static string? SanitizePhotoPath(string? photoUrl)
    {
        if (string.IsNullOrWhiteSpace(photoUrl)) return null;

        try
        {
            var fileName = Path.GetFileName(photoUrl);
            // An empty name, such as a path ending in a separator, or any name containing two dots
            // yields null.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains("..")) return null;

            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            // Only these four extensions pass. The check uses the lowercased extension, but the
            // returned name keeps its case, e.g. a/b/Pic.PNG becomes …/IxdaNo/Photos/Pic.PNG.
            if (ext is not ".jpg" and not ".jpeg" and not ".png" and not ".webp") return null;

            // Only the path is rewritten; no file is copied or checked for existence here.
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "IxdaNo", "Photos"),
                fileName);
        }
        catch
        {
            // Any exception from the path methods also gives null, so a bad reference clears the
            // photo instead of failing the merge.
            return null;
        }
    }

    /// <summary>
    /// With sinceUtc null every row of each table is exported; with a value, only rows whose
    /// UpdatedAtUtc is at or after it. IgnoreQueryFilters includes rows that the context's global
    /// filters would hide. AsNoTracking keeps the SyncId fields set below on the returned objects
    /// only, never in the database.
    /// </summary>
    public async Task<SyncPackage> CreateSyncPackageAsync(DateTime? sinceUtc = null)
    {
        // The context is disposed on return, so the package holds detached entities.
        await using var context = await _contextFactory.CreateDbContextAsync();

        // GeneratedAtUtc is stamped before any query runs.
        var package = new SyncPackage
        {
            GeneratedAtUtc = DateTime.UtcNow
        };

        // Customers
        var customersQuery = context.Customers.IgnoreQueryFilters().AsNoTracking();
        // The comparison is inclusive, so a row updated exactly at sinceUtc is sent again. That is
        // harmless because the receiver only overwrites on a strictly newer time.
        if (sinceUtc.HasValue)
            customersQuery = customersQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Customers = await customersQuery.ToListAsync();

        // Instruments
        var instrumentsQuery = context.Instruments.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            instrumentsQuery = instrumentsQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Instruments = await instrumentsQuery.ToListAsync();

        // Protocols
        var protocolsQuery = context.Protocols.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            protocolsQuery = protocolsQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Protocols = await protocolsQuery.ToListAsync();

        // Rooms
        var roomsQuery = context.Rooms.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            roomsQuery = roomsQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Rooms = await roomsQuery.ToListAsync();

        // Zagnieżdżone pomiary Zs (Ze)
        var loopImpedancesQuery = context.Measurements_LoopImpedance.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            loopImpedancesQuery = loopImpedancesQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.LoopImpedances = await loopImpedancesQuery.ToListAsync();

        // Zagnieżdżone pomiary RCD
        var rcdsQuery = context.Measurements_RCD.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            rcdsQuery = rcdsQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Rcds = await rcdsQuery.ToListAsync();

        // Zagnieżdżone pomiary Uziemienia (Ra/Re)
        var groundingsQuery = context.Measurements_Grounding.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            groundingsQuery = groundingsQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Groundings = await groundingsQuery.ToListAsync();

        // Zagnieżdżone pomiary Izolacji
        var insulationsQuery = context.Measurements_Insulation.IgnoreQueryFilters().AsNoTracking();
        if (sinceUtc.HasValue)
            insulationsQuery = insulationsQuery.Where(x => x.UpdatedAtUtc >= sinceUtc.Value);
        package.Insulations = await insulationsQuery.ToListAsync();

        // --- Translacja ID na bezpieczne SyncId ---
        var protocols = await context.Protocols.IgnoreQueryFilters().AsNoTracking().Select(p => new { p.Id, p.SyncId }).ToListAsync();
        // These maps cover every row, not only the changed ones, so a changed room whose protocol
        // did not change still gets its protocol's SyncId. Keys are local primary keys, so
        // ToDictionary meets no duplicates.
        var protocolMap = protocols.ToDictionary(p => p.Id, p => p.SyncId);
        
        var rooms = await context.Rooms.IgnoreQueryFilters().AsNoTracking().Select(r => new { r.Id, r.SyncId }).ToListAsync();
        var roomMap = rooms.ToDictionary(r => r.Id, r => r.SyncId);
        
        var instruments = await context.Instruments.IgnoreQueryFilters().AsNoTracking().Select(i => new { i.Id, i.SyncId }).ToListAsync();
        var instrumentMap = instruments.ToDictionary(i => i.Id, i => i.SyncId);

        // Przypisz SyncId do protokołów
        foreach (var protocol in package.Protocols)
        {
            // Foreign keys with no entry in a map leave the entity's SyncId field as it was.
            if (protocol.InstrumentId.HasValue && instrumentMap.TryGetValue(protocol.InstrumentId.Value, out var instrumentSyncId))
            {
                protocol.InstrumentSyncId = instrumentSyncId;
            }
        }

        // Przypisz SyncId do pomieszczeń
        foreach (var room in package.Rooms)
        {
            if (protocolMap.TryGetValue(room.ProtocolId, out var protocolSyncId))
            {
                room.ProtocolSyncId = protocolSyncId;
            }
        }

        // Przypisz SyncId do pomiarów Zs
        foreach (var z in package.LoopImpedances)
        {
            if (protocolMap.TryGetValue(z.ProtocolId, out var protocolSyncId))
            {
                z.ProtocolSyncId = protocolSyncId;
            }
            // RoomId is optional for loop impedance, RCD and insulation measurements; rows without
            // a room leave RoomSyncId unchanged.
            if (z.RoomId.HasValue && roomMap.TryGetValue(z.RoomId.Value, out var roomSyncId))
            {
                z.RoomSyncId = roomSyncId;
            }
        }

        // Przypisz SyncId do pomiarów RCD
        foreach (var rcd in package.Rcds)
        {
            if (protocolMap.TryGetValue(rcd.ProtocolId, out var protocolSyncId))
            {
                rcd.ProtocolSyncId = protocolSyncId;
            }
            if (rcd.RoomId.HasValue && roomMap.TryGetValue(rcd.RoomId.Value, out var roomSyncId))
            {
                rcd.RoomSyncId = roomSyncId;
            }
        }

        // Przypisz SyncId do pomiarów Ra
        foreach (var ra in package.Groundings)
        {
            // Grounding measurements carry only a protocol link; no room is mapped for them.
            if (protocolMap.TryGetValue(ra.ProtocolId, out var protocolSyncId))
            {
                ra.ProtocolSyncId = protocolSyncId;
            }
        }

        // Przypisz SyncId do pomiarów Izolacji
        foreach (var iso in package.Insulations)
        {
            if (protocolMap.TryGetValue(iso.ProtocolId, out var protocolSyncId))
            {
                iso.ProtocolSyncId = protocolSyncId;
            }
            if (iso.RoomId.HasValue && roomMap.TryGetValue(iso.RoomId.Value, out var roomSyncId))
            {
                iso.RoomSyncId = roomSyncId;
            }
        }

        return package;
    }

    /// <summary>
    /// Each row is matched by SyncId. A row with Guid.Empty is skipped, and an unknown SyncId is
    /// inserted as new. A known SyncId is overwritten field by field only when the sanitized
    /// incoming UpdatedAtUtc is strictly later, so equal times keep the local copy.
    /// </summary>
    public async Task<SyncResult> ApplySyncPackageAsync(SyncPackage package, string? peerKey = null)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Podczas scalania zdalnych danych wyłącz przechwytywanie znaczników, aby nie wywoływać zwrotnie powrotnej synchronizacji.
        context.SuppressSyncMetadataInterception = true;
        // Every SaveChangesAsync below runs inside this transaction, so the intermediate saves
        // needed for Id lookups are undone together if a later step fails.
        await using var transaction = await context.Database.BeginTransactionAsync();
        // Success starts true and the counters at zero, so an empty package still commits and
        // records a sync time.
        var result = new SyncResult { Success = true };

        try
        {
            // 1. Scalanie klientów
            foreach (var incoming in package.Customers)
            {
                if (incoming.SyncId == Guid.Empty) continue;
                // The sanitized time is written onto the incoming object, so it is both the value
                // compared and the value saved on insert or update.
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);

                // One query per incoming row; IgnoreQueryFilters lets the match find rows that the
                // global filters exclude.
                var existing = await context.Customers.IgnoreQueryFilters().FirstOrDefaultAsync(c => c.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    // Resetting the sender's Id lets the database assign a new key, because the
                    // sender's integer Ids mean nothing here.
                    incoming.Id = 0;
                    context.Customers.Add(incoming);
                    result.CustomersSynced++;
                }
                else
                {
                    // Example: a local 10:00 against an incoming 10:00 leaves the row untouched
                    // and uncounted. An incoming 10:01 overwrites every listed field, IsDeleted
                    // included.
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Name = incoming.Name;
                        existing.Address = incoming.Address;
                        existing.Phone = incoming.Phone;
                        existing.Email = incoming.Email;
                        existing.Notes = incoming.Notes;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.CustomersSynced++;
                    }
                }
            }
            
            await context.SaveChangesAsync();

            // 2. Scalanie mierników
            foreach (var incoming in package.Instruments)
            {
                if (incoming.SyncId == Guid.Empty) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);

                var existing = await context.Instruments.IgnoreQueryFilters().FirstOrDefaultAsync(i => i.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    context.Instruments.Add(incoming);
                    result.InstrumentsSynced++;
                }
                else
                {
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Model = incoming.Model;
                        existing.SerialNumber = incoming.SerialNumber;
                        existing.ValidationDate = incoming.ValidationDate;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.InstrumentsSynced++;
                    }
                }
            }
            
            // Instruments must be saved before the map below is read. New rows get their database
            // Id only on save, and the map queries the database, not the change tracker.
            await context.SaveChangesAsync();

            // Pobierz bieżący stan instrumentów po scaleniu, aby przypisać do nich protokoły
            var localInstruments = await context.Instruments.IgnoreQueryFilters().AsNoTracking().Select(i => new { i.Id, i.SyncId }).ToListAsync();
            // Keyed by SyncId. Two local instruments sharing a SyncId would make ToDictionary
            // throw, and the catch below then rolls the whole package back.
            var localInstrumentMap = localInstruments.ToDictionary(i => i.SyncId, i => (int?)i.Id);

            // 3. Scalanie protokołów
            foreach (var incoming in package.Protocols)
            {
                if (incoming.SyncId == Guid.Empty) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);

                // An absent instrument SyncId, or one unknown here, leaves the protocol with no
                // instrument instead of failing.
                int? resolvedInstrumentId = null;
                if (incoming.InstrumentSyncId.HasValue && localInstrumentMap.TryGetValue(incoming.InstrumentSyncId.Value, out var id))
                {
                    resolvedInstrumentId = id;
                }

                var existing = await context.Protocols.IgnoreQueryFilters().FirstOrDefaultAsync(p => p.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    incoming.InstrumentId = resolvedInstrumentId;
                    incoming.Instrument = null; // Wyzeruj nawigację, by EF użył InstrumentId
                    // The child collections are emptied so that adding the protocol inserts only
                    // the protocol. Rooms and measurements are merged in their own steps, where
                    // their keys are remapped.
                    incoming.Rooms.Clear();
                    incoming.Measurements.Clear();
                    incoming.LoopImpedanceMeasurements.Clear();
                    incoming.RcdMeasurements.Clear();
                    incoming.GroundingMeasurements.Clear();
                    incoming.InsulationMeasurements.Clear();
                    context.Protocols.Add(incoming);
                    result.ProtocolsSynced++;
                }
                else
                {
                    // The update also replaces InstrumentId with the resolved local Id, which is
                    // null when the instrument is unknown here.
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.ProtocolNumber = incoming.ProtocolNumber;
                        existing.Type = incoming.Type;
                        existing.ClientName = incoming.ClientName;
                        existing.ClientAddress = incoming.ClientAddress;
                        existing.InstallationPlace = incoming.InstallationPlace;
                        existing.Remarks = incoming.Remarks;
                        existing.IsCompleted = incoming.IsCompleted;
                        existing.NextExamDate = incoming.NextExamDate;
                        existing.Temperature = incoming.Temperature;
                        existing.Humidity = incoming.Humidity;
                        existing.Pressure = incoming.Pressure;
                        existing.Weather = incoming.Weather;
                        existing.NetworkSystem = incoming.NetworkSystem;
                        existing.ConnectionCable = incoming.ConnectionCable;
                        existing.MainProtection = incoming.MainProtection;
                        existing.BuildingType = incoming.BuildingType;
                        existing.RoomCount = incoming.RoomCount;
                        existing.LightingPoints = incoming.LightingPoints;
                        existing.SocketPoints = incoming.SocketPoints;
                        existing.PowerSockets = incoming.PowerSockets;
                        existing.TotalPowerKw = incoming.TotalPowerKw;
                        existing.InstrumentId = resolvedInstrumentId;
                        existing.InstrumentSyncId = incoming.InstrumentSyncId;
                        existing.MeterType = incoming.MeterType;
                        existing.MeterVoltage = incoming.MeterVoltage;
                        existing.MeterAmperage = incoming.MeterAmperage;
                        existing.MeterModel = incoming.MeterModel;
                        existing.MeterSerial = incoming.MeterSerial;
                        existing.MeterCalibrationDate = incoming.MeterCalibrationDate;
                        existing.MeterInfo = incoming.MeterInfo;
                        existing.PermissionNumber_E = incoming.PermissionNumber_E;
                        existing.PermissionNumber_D = incoming.PermissionNumber_D;
                        existing.Check_ShockProtection = incoming.Check_ShockProtection;
                        existing.Check_FireProtection = incoming.Check_FireProtection;
                        existing.Check_Conductors = incoming.Check_Conductors;
                        existing.Check_Settings = incoming.Check_Settings;
                        existing.Check_Labels = incoming.Check_Labels;
                        existing.Check_Access = incoming.Check_Access;
                        existing.Check_Diagrams = incoming.Check_Diagrams;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.ProtocolsSynced++;
                    }
                }
            }

            // Protocols must be in the database before rooms and measurements can be attached to
            // their local Ids.
            await context.SaveChangesAsync();

            // Pobierz bieżący stan protokołów
            var localProtocols = await context.Protocols.IgnoreQueryFilters().AsNoTracking().Select(p => new { p.Id, p.SyncId }).ToListAsync();
            // Built after the save, so it includes the protocols inserted in step 3; the room step
            // and all four measurement steps use it.
            var localProtocolMap = localProtocols.ToDictionary(p => p.SyncId, p => p.Id);

            // 4. Scalanie pomieszczeń
            foreach (var incoming in package.Rooms)
            {
                // A room or measurement whose parent protocol is not known locally is skipped and
                // not counted, e.g. when that protocol had an empty SyncId.
                if (incoming.SyncId == Guid.Empty || !localProtocolMap.TryGetValue(incoming.ProtocolSyncId, out var localProtoId)) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);

                var existing = await context.Rooms.IgnoreQueryFilters().FirstOrDefaultAsync(r => r.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    incoming.ProtocolId = localProtoId;
                    incoming.Protocol = null; // Wyzeruj nawigację, by EF użył ProtocolId
                    incoming.Measurements.Clear();
                    // Rooms are inserted or updated but add to no counter in the result.
                    context.Rooms.Add(incoming);
                }
                else
                {
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Name = incoming.Name;
                        // ProtocolId is remapped on update as well, so the room follows its
                        // protocol's local Id on this machine.
                        existing.ProtocolId = localProtoId;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                    }
                }
            }

            // Saved so that the room map below sees newly inserted rooms.
            await context.SaveChangesAsync();

            // Pobierz bieżący stan pomieszczeń
            var localRooms = await context.Rooms.IgnoreQueryFilters().AsNoTracking().Select(r => new { r.Id, r.SyncId }).ToListAsync();
            var localRoomMap = localRooms.ToDictionary(r => r.SyncId, r => (int?)r.Id);

            // 5. Scalanie pomiarów Zs
            foreach (var incoming in package.LoopImpedances)
            {
                // Steps 5 to 8 share a single save at the end, since no later step looks up
                // measurement Ids.
                if (incoming.SyncId == Guid.Empty || !localProtocolMap.TryGetValue(incoming.ProtocolSyncId, out var localProtoId)) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);
                // Rewritten before the comparison, so a merged measurement stores either null or a
                // path under the local Photos folder.
                incoming.PhotoUrl = SanitizePhotoPath(incoming.PhotoUrl);

                int? resolvedRoomId = null;
                // An absent room SyncId, or one unknown here, leaves the measurement without a
                // room but still merges it.
                if (incoming.RoomSyncId.HasValue && localRoomMap.TryGetValue(incoming.RoomSyncId.Value, out var roomId))
                {
                    resolvedRoomId = roomId;
                }

                var existing = await context.Measurements_LoopImpedance.IgnoreQueryFilters().FirstOrDefaultAsync(m => m.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    incoming.ProtocolId = localProtoId;
                    incoming.RoomId = resolvedRoomId;
                    incoming.Protocol = null;
                    incoming.Room = null;
                    context.Measurements_LoopImpedance.Add(incoming);
                    // All four measurement tables add to the same MeasurementsSynced counter.
                    result.MeasurementsSynced++;
                }
                else
                {
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Name = incoming.Name;
                        existing.FuseType = incoming.FuseType;
                        existing.Zs_Measured = incoming.Zs_Measured;
                        existing.ShortCircuitCurrent = incoming.ShortCircuitCurrent;
                        existing.RoomId = resolvedRoomId;
                        existing.RoomSyncId = incoming.RoomSyncId;
                        existing.IsPassed = incoming.IsPassed;
                        existing.PhotoUrl = incoming.PhotoUrl;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.MeasurementsSynced++;
                    }
                }
            }

            // 6. Scalanie pomiarów RCD
            foreach (var incoming in package.Rcds)
            {
                if (incoming.SyncId == Guid.Empty || !localProtocolMap.TryGetValue(incoming.ProtocolSyncId, out var localProtoId)) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);
                incoming.PhotoUrl = SanitizePhotoPath(incoming.PhotoUrl);

                int? resolvedRoomId = null;
                if (incoming.RoomSyncId.HasValue && localRoomMap.TryGetValue(incoming.RoomSyncId.Value, out var roomId))
                {
                    resolvedRoomId = roomId;
                }

                var existing = await context.Measurements_RCD.IgnoreQueryFilters().FirstOrDefaultAsync(m => m.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    incoming.ProtocolId = localProtoId;
                    incoming.RoomId = resolvedRoomId;
                    incoming.Protocol = null;
                    incoming.Room = null;
                    context.Measurements_RCD.Add(incoming);
                    result.MeasurementsSynced++;
                }
                else
                {
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Name = incoming.Name;
                        existing.RcdRatedCurrent = incoming.RcdRatedCurrent;
                        existing.RcdTripCurrent = incoming.RcdTripCurrent;
                        existing.RcdTripTime = incoming.RcdTripTime;
                        existing.RoomId = resolvedRoomId;
                        existing.RoomSyncId = incoming.RoomSyncId;
                        existing.IsPassed = incoming.IsPassed;
                        existing.PhotoUrl = incoming.PhotoUrl;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.MeasurementsSynced++;
                    }
                }
            }

            // 7. Scalanie pomiarów Uziemienia
            foreach (var incoming in package.Groundings)
            {
                if (incoming.SyncId == Guid.Empty || !localProtocolMap.TryGetValue(incoming.ProtocolSyncId, out var localProtoId)) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);
                incoming.PhotoUrl = SanitizePhotoPath(incoming.PhotoUrl);

                var existing = await context.Measurements_Grounding.IgnoreQueryFilters().FirstOrDefaultAsync(m => m.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    incoming.ProtocolId = localProtoId;
                    incoming.Protocol = null;
                    context.Measurements_Grounding.Add(incoming);
                    result.MeasurementsSynced++;
                }
                else
                {
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Name = incoming.Name;
                        existing.Ra_Re_Measured = incoming.Ra_Re_Measured;
                        existing.IsPassed = incoming.IsPassed;
                        existing.PhotoUrl = incoming.PhotoUrl;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.MeasurementsSynced++;
                    }
                }
            }

            // 8. Scalanie pomiarów Izolacji
            foreach (var incoming in package.Insulations)
            {
                if (incoming.SyncId == Guid.Empty || !localProtocolMap.TryGetValue(incoming.ProtocolSyncId, out var localProtoId)) continue;
                incoming.UpdatedAtUtc = SanitizeIncomingTimestampUtc(incoming.UpdatedAtUtc);
                incoming.PhotoUrl = SanitizePhotoPath(incoming.PhotoUrl);

                int? resolvedRoomId = null;
                if (incoming.RoomSyncId.HasValue && localRoomMap.TryGetValue(incoming.RoomSyncId.Value, out var roomId))
                {
                    resolvedRoomId = roomId;
                }

                var existing = await context.Measurements_Insulation.IgnoreQueryFilters().FirstOrDefaultAsync(m => m.SyncId == incoming.SyncId);
                if (existing == null)
                {
                    incoming.Id = 0;
                    incoming.ProtocolId = localProtoId;
                    incoming.RoomId = resolvedRoomId;
                    incoming.Protocol = null;
                    incoming.Room = null;
                    context.Measurements_Insulation.Add(incoming);
                    result.MeasurementsSynced++;
                }
                else
                {
                    if (incoming.UpdatedAtUtc > existing.UpdatedAtUtc)
                    {
                        existing.Name = incoming.Name;
                        existing.Voltage = incoming.Voltage;
                        existing.R_Iso_Measured = incoming.R_Iso_Measured;
                        existing.RoomId = resolvedRoomId;
                        existing.RoomSyncId = incoming.RoomSyncId;
                        existing.IsPassed = incoming.IsPassed;
                        existing.PhotoUrl = incoming.PhotoUrl;
                        existing.IsDeleted = incoming.IsDeleted;
                        existing.UpdatedAtUtc = incoming.UpdatedAtUtc;
                        result.MeasurementsSynced++;
                    }
                }
            }

            // One save for all measurement steps; if it fails, the earlier saves are rolled back
            // with it.
            await context.SaveChangesAsync();

            // Zatwierdzenie atomowej transakcji
            await transaction.CommitAsync();
            // The message is built only after the commit has succeeded.
            result.Message = $"Pomyślnie zsynchronizowano: {result.ProtocolsSynced} protokołów, {result.MeasurementsSynced} pomiarów, {result.CustomersSynced} klientów, {result.InstrumentsSynced} mierników.";

            // Zapisz czas ostatniej synchronizacji z urządzeniem P2P
            var effectivePeerKey = !string.IsNullOrWhiteSpace(peerKey) ? peerKey : package.DeviceId;
            // The recorded time is the moment of applying, not package.GeneratedAtUtc.
            await SaveLastSyncTimeAsync(DateTime.UtcNow, effectivePeerKey);

            return result;
        }
        catch (Exception ex)
        {
            // After the commit (only the sync time failed to save) the merged rows stay and the
            // result is a success; the old time makes the next exchange send those rows again.
            if (context.Database.CurrentTransaction == null) return result;
            // On any exception before it the whole package is undone and the error text is returned
            // in the result instead of being thrown; the stored sync times are left untouched.
            await transaction.RollbackAsync();
            // Returns a new result, so the counters from the partial run are discarded and only
            // the exception text reaches the caller.
            return new SyncResult { Success = false, Message = $"Błąd transakcji synchronizacji: {ex.Message}" };
        }
    }

    /// <summary>
    /// The license is checked first. Both paths return Success = false with a message, and neither
    /// touches the database or the stored sync times.
    /// </summary>
    public async Task<SyncResult> SyncWithCloudAsync()
    {
        var status = await _licenseService.GetLicenseStatusAsync();
        if (!status.HasActiveCloudSync)
        {
            return new SyncResult
            {
                Success = false,
                Message = "Dostęp do synchronizacji w chmurze wygasł. Program na komputerze i telefonie działa bezterminowo, ale synchronizacja przez serwer wymaga opłacenia abonamentu chmurowego (lub skorzystaj z bezpłatnej synchronizacji Wi-Fi P2P)."
            };
        }

        return new SyncResult { Success = false, Message = "Synchronizacja z chmurą Supabase wymaga skonfigurowanego konta zdalnego. Twoje dane i znaczniki synchronizacji pozostały nienaruszone – skorzystaj z bezpośredniej synchronizacji Wi-Fi P2P." };
    }
}
