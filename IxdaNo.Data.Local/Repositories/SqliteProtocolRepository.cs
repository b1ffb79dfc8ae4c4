/*
 * Stores protocols, their rooms and four kinds of measurements in a local Entity Framework Core
 * database. Every method opens its own short-lived context from the injected factory and disposes
 * it before returning. Entities handed back are therefore detached, and callers pass whole objects
 * back for updates. Before each insert or update of a child record, the integer parent keys on the
 * record are used to read the parents' SyncId values, which are copied onto the record. Deleting a
 * protocol removes its rooms and measurements explicitly within the same save.
 */
using Microsoft.EntityFrameworkCore;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Repositories
{
    public class SqliteProtocolRepository : IProtocolRepository
    {
        /// <summary>
        /// Used to create a fresh context per call, so no change-tracker state carries over between
        /// operations.
        /// </summary>
        private readonly IDbContextFactory<LocalAppDbContext> _contextFactory;

        public SqliteProtocolRepository(IDbContextFactory<LocalAppDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        public async Task<List<Protocol>> GetAllAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Lists the newest CreationDate first and loads only Instrument, so the Rooms and
            // measurement collections on these list items stay unpopulated.
            return await context.Protocols
                .AsNoTracking() // Optimization: No tracking for read-only lists
                .Include(p => p.Instrument)
                .OrderByDescending(p => p.CreationDate)
                .ToListAsync();
        }

        public async Task<Protocol?> GetByIdAsync(int id)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Loads the protocol with its instrument, rooms and all four measurement collections,
            // and returns null when no protocol has this id.
            return await context.Protocols
                .Include(p => p.Instrument)
                .Include(p => p.Rooms)
                .Include(p => p.LoopImpedanceMeasurements)
                .Include(p => p.RcdMeasurements)
                .Include(p => p.GroundingMeasurements)
                .Include(p => p.InsulationMeasurements)
                .FirstOrDefaultAsync(p => p.Id == id);
        }

        public async Task<Protocol> CreateAsync(Protocol protocol)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            
            // Populate parent SyncIds manually
            if (protocol.InstrumentId.HasValue)
            {
                // Reads the instrument only to copy its SyncId; an InstrumentId matching no
                // instrument leaves InstrumentSyncId null. When InstrumentId is null, whatever
                // InstrumentSyncId the caller set is kept.
                var inst = await context.Instruments.AsNoTracking().FirstOrDefaultAsync(i => i.Id == protocol.InstrumentId.Value);
                protocol.InstrumentSyncId = inst?.SyncId;
            }

            context.Protocols.Add(protocol);
            // SaveChangesAsync sets any store-generated key on this same object, so the returned
            // protocol carries its new Id.
            await context.SaveChangesAsync();
            return protocol;
        }

        public async Task UpdateAsync(Protocol protocol)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            
            // Populate parent SyncIds
            if (protocol.InstrumentId.HasValue)
            {
                var inst = await context.Instruments.AsNoTracking().FirstOrDefaultAsync(i => i.Id == protocol.InstrumentId.Value);
                protocol.InstrumentSyncId = inst?.SyncId;
            }
            else
            {
                // Unlike CreateAsync, a protocol without an instrument has its InstrumentSyncId
                // cleared, so the row no longer refers to a former instrument.
                protocol.InstrumentSyncId = null;
            }

            // Attaches the detached protocol and marks every scalar column as modified, so the
            // whole row is overwritten with the object's values. The child collections are not
            // affected by this state change.
            context.Entry(protocol).State = EntityState.Modified;
            await context.SaveChangesAsync();
        }

        public async Task DeleteAsync(int id)
        {
            // Manual Cascade Delete
            using var context = await _contextFactory.CreateDbContextAsync();
            // Children are loaded so that each one can be removed explicitly alongside the
            // protocol; if the id is unknown, nothing is deleted.
            var protocol = await context.Protocols
                .Include(p => p.Rooms)
                .Include(p => p.LoopImpedanceMeasurements)
                .Include(p => p.RcdMeasurements)
                .Include(p => p.GroundingMeasurements)
                .Include(p => p.InsulationMeasurements)
                .FirstOrDefaultAsync(p => p.Id == id);

            if (protocol != null)
            {
                // Delete all dependents
                foreach (var item in protocol.Rooms) context.Rooms.Remove(item);
                foreach (var item in protocol.LoopImpedanceMeasurements) context.Measurements_LoopImpedance.Remove(item);
                foreach (var item in protocol.RcdMeasurements) context.Measurements_RCD.Remove(item);
                foreach (var item in protocol.GroundingMeasurements) context.Measurements_Grounding.Remove(item);
                foreach (var item in protocol.InsulationMeasurements) context.Measurements_Insulation.Remove(item);

                // All removals go out in one SaveChangesAsync, which relational providers run as a
                // single transaction by default. The children and the protocol are therefore
                // deleted together or not at all.
                context.Protocols.Remove(protocol);
                await context.SaveChangesAsync();
            }
        }
        
        public async Task<int> GetCountAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Protocols.CountAsync();
        }

        // --- Measurements CRUD ---
        
        public async Task AddLoopImpedanceAsync(MeasurementLoopImpedance measurement)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Copies the parent protocol's and room's SyncIds onto the measurement before saving;
            // a measurement without a RoomId gets a null RoomSyncId.
            await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, measurement.RoomId, (pSync, rSync) => {
                measurement.ProtocolSyncId = pSync;
                measurement.RoomSyncId = rSync;
            });

            // Navigations are cleared so that Add tracks only this measurement, linked to its
            // parents through ProtocolId and RoomId, and not any parent objects the caller
            // attached. The null! suppresses the nullable warning on the non-nullable Protocol
            // property.
            measurement.Protocol = null!;
            measurement.Room = null;
            context.Measurements_LoopImpedance.Add(measurement);
            await context.SaveChangesAsync();
        }

        public async Task UpdateLoopImpedanceAsync(MeasurementLoopImpedance measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // SyncIds are recomputed on every update, so moving a measurement to another protocol
             // or room also refreshes ProtocolSyncId and RoomSyncId.
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, measurement.RoomId, (pSync, rSync) => {
                measurement.ProtocolSyncId = pSync;
                measurement.RoomSyncId = rSync;
             });
             // Marks only this measurement row as modified, with all columns written; the
             // navigation objects are not attached by this.
             context.Entry(measurement).State = EntityState.Modified;
             await context.SaveChangesAsync();
        }

        public async Task DeleteLoopImpedanceAsync(int id)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // FindAsync looks the row up by primary key; an unknown id is ignored without error.
             var m = await context.Measurements_LoopImpedance.FindAsync(id);
             if(m != null) { context.Measurements_LoopImpedance.Remove(m); await context.SaveChangesAsync(); }
        }

        public async Task AddRcdAsync(MeasurementRCD measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // Follows the same order as the loop impedance insert: parent SyncIds first, then
             // navigations cleared, then Add.
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, measurement.RoomId, (pSync, rSync) => {
                measurement.ProtocolSyncId = pSync;
                measurement.RoomSyncId = rSync;
             });
             measurement.Protocol = null!;
             measurement.Room = null;
             context.Measurements_RCD.Add(measurement);
             await context.SaveChangesAsync();
        }

        public async Task UpdateRcdAsync(MeasurementRCD measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // As with the other updates, parent SyncIds are refreshed before the full-row
             // overwrite.
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, measurement.RoomId, (pSync, rSync) => {
                measurement.ProtocolSyncId = pSync;
                measurement.RoomSyncId = rSync;
             });
             context.Entry(measurement).State = EntityState.Modified;
             await context.SaveChangesAsync();
        }

        public async Task DeleteRcdAsync(int id)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             var m = await context.Measurements_RCD.FindAsync(id);
             if(m != null) { context.Measurements_RCD.Remove(m); await context.SaveChangesAsync(); }
        }

        public async Task AddInsulationAsync(MeasurementInsulation measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // Same steps for insulation measurements, which can also belong to a room.
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, measurement.RoomId, (pSync, rSync) => {
                measurement.ProtocolSyncId = pSync;
                measurement.RoomSyncId = rSync;
             });
             measurement.Protocol = null!;
             measurement.Room = null;
             context.Measurements_Insulation.Add(measurement);
             await context.SaveChangesAsync();
        }

        public async Task UpdateInsulationAsync(MeasurementInsulation measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, measurement.RoomId, (pSync, rSync) => {
                measurement.ProtocolSyncId = pSync;
                measurement.RoomSyncId = rSync;
             });
             context.Entry(measurement).State = EntityState.Modified;
             await context.SaveChangesAsync();
        }

        public async Task DeleteInsulationAsync(int id)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             var m = await context.Measurements_Insulation.FindAsync(id);
             if(m != null) { context.Measurements_Insulation.Remove(m); await context.SaveChangesAsync(); }
        }

        public async Task AddGroundingAsync(MeasurementGrounding measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // Grounding measurements have no room, so roomId is null, the room lookup is skipped,
             // and the lambda discards the second value.
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, null, (pSync, _) => measurement.ProtocolSyncId = pSync);
             measurement.Protocol = null!;
             context.Measurements_Grounding.Add(measurement);
             await context.SaveChangesAsync();
        }

        public async Task UpdateGroundingAsync(MeasurementGrounding measurement)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // Only ProtocolSyncId is refreshed, because grounding rows carry no room reference.
             await PopulateParentSyncIdsAsync(context, measurement.ProtocolId, null, (pSync, _) => measurement.ProtocolSyncId = pSync);
             context.Entry(measurement).State = EntityState.Modified;
             await context.SaveChangesAsync();
        }

        public async Task DeleteGroundingAsync(int id)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // An unknown id is ignored, as with the other measurement deletes.
             var m = await context.Measurements_Grounding.FindAsync(id);
             if(m != null) { context.Measurements_Grounding.Remove(m); await context.SaveChangesAsync(); }
        }

        // --- Rooms ---
        
        public async Task<Room> AddRoomAsync(Room room) 
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             // Rooms record only their protocol's SyncId, so the room lookup is skipped here as
             // well.
             await PopulateParentSyncIdsAsync(context, room.ProtocolId, null, (pSync, _) => room.ProtocolSyncId = pSync);
             room.Protocol = null!;
             context.Rooms.Add(room);
             await context.SaveChangesAsync();
             // Returned so the caller can read the key assigned on save.
             return room;
        }

        public async Task DeleteRoomAsync(int id)
        {
             using var context = await _contextFactory.CreateDbContextAsync();
             var r = await context.Rooms.FindAsync(id);
             // Removes only the room row fetched by primary key; an unknown id does nothing.
             if(r != null) { context.Rooms.Remove(r); await context.SaveChangesAsync(); }
        }

        /// <summary>
        /// Reads only the parents' SyncId columns and passes them to setter, so each caller chooses
        /// which of its own properties receive them. For example, roomId 5 queries both tables and
        /// passes both values, while a null roomId skips the room query and passes null as the
        /// second value.
        /// </summary>
        private static async Task PopulateParentSyncIdsAsync(LocalAppDbContext context, int protocolId, int? roomId, Action<Guid, Guid?> setter)
        {
            // IgnoreQueryFilters bypasses any global filters defined on the context, so a parent
            // excluded by such a filter still supplies its SyncId.
            var protoSync = await context.Protocols.IgnoreQueryFilters().Where(p => p.Id == protocolId).Select(p => p.SyncId).FirstOrDefaultAsync();
            Guid? roomSync = null;
            // The cast to Guid? makes an unknown room id yield null rather than a non-null Guid.
            if (roomId.HasValue) roomSync = await context.Rooms.IgnoreQueryFilters().Where(r => r.Id == roomId.Value).Select(r => (Guid?)r.SyncId).FirstOrDefaultAsync();
            setter(protoSync, roomSync);
        }
    }
}
