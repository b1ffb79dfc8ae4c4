/*
 * Tests the local repositories against a real database built by TestEnvironment. Stored protocols
 * are read back with their room and measurements. Deletes are shown to be soft, and sync
 * identifiers are shown to link children to their parents. SeedProtocolAsync builds the standard
 * fixture, which the sync and schema upgrade tests also reuse.
 */
using IxdaNo.Data.Local;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class RepositoryTests
{
    /// <summary>A protocol with a room and one measurement of each kind, stored through the repository.</summary>
    internal static async Task<(Protocol Protocol, Room Room)> SeedProtocolAsync(IProtocolRepository repo, string number)
    {
        // The protocol is created first because the room and every measurement need its Id. The
        // room is created next for the same reason.
        var protocol = await repo.CreateAsync(new Protocol { ProtocolNumber = number, ClientName = "Jan Kowalski" });
        var room = await repo.AddRoomAsync(new Room { Name = "Kuchnia", ProtocolId = protocol.Id });
        await repo.AddLoopImpedanceAsync(new MeasurementLoopImpedance { ProtocolId = protocol.Id, RoomId = room.Id, Name = "Gn.1", FuseType = "B16", Zs_Measured = 0.45, IsPassed = true });
        await repo.AddRcdAsync(new MeasurementRCD { ProtocolId = protocol.Id, RoomId = room.Id, Name = "RCD 1", RcdRatedCurrent = 30, RcdTripTime = 25.5, IsPassed = true });
        await repo.AddInsulationAsync(new MeasurementInsulation { ProtocolId = protocol.Id, RoomId = room.Id, Name = "L1-PE", Voltage = 500, R_Iso_Measured = 250 });
        // Unlike the other three measurements, the grounding measurement gets no room.
        await repo.AddGroundingAsync(new MeasurementGrounding { ProtocolId = protocol.Id, Name = "Uziom", Ra_Re_Measured = 4.2 });
        return (protocol, room);
    }

    [Fact]
    public async Task Protocol_WithRoomAndFourMeasurementKinds_IsReadBackWithParentSyncIds()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var repo = sp.GetRequiredService<IProtocolRepository>();
        var (created, room) = await SeedProtocolAsync(repo, "P/1");

        var p = await repo.GetByIdAsync(created.Id);

        Assert.NotNull(p);
        Assert.Equal("P/1", p.ProtocolNumber);
        // The repository must have given the protocol a SyncId other than the empty Guid.
        Assert.NotEqual(Guid.Empty, p.SyncId);
        // Children carry their parent's SyncId next to its local Id. This lets them be matched
        // across databases whose local ids differ.
        Assert.Equal(p.SyncId, Assert.Single(p.Rooms).ProtocolSyncId);
        Assert.NotEqual(Guid.Empty, room.SyncId);

        var loop = Assert.Single(p.LoopImpedanceMeasurements);
        var rcd = Assert.Single(p.RcdMeasurements);
        var iso = Assert.Single(p.InsulationMeasurements);
        var ground = Assert.Single(p.GroundingMeasurements);
        Assert.Equal(("Gn.1", "B16", 0.45), (loop.Name, loop.FuseType, loop.Zs_Measured));
        Assert.Equal((30, 25.5), (rcd.RcdRatedCurrent, rcd.RcdTripTime));
        Assert.Equal((500.0, 250.0), (iso.Voltage, iso.R_Iso_Measured));
        Assert.Equal(4.2, ground.Ra_Re_Measured);
        // The loop, RCD and insulation rows must each carry the protocol's SyncId, the room's
        // SyncId and the room's local Id.
        foreach (var (protocolSync, roomSync, roomId) in new[] { (loop.ProtocolSyncId, loop.RoomSyncId, loop.RoomId), (rcd.ProtocolSyncId, rcd.RoomSyncId, rcd.RoomId), (iso.ProtocolSyncId, iso.RoomSyncId, iso.RoomId) })
        {
            Assert.Equal(p.SyncId, protocolSync);
            Assert.Equal(room.SyncId, roomSync);
            Assert.Equal(room.Id, roomId);
        }
        // Grounding is checked only against the protocol, since it was stored without a room.
        Assert.Equal(p.SyncId, ground.ProtocolSyncId);
        // An id that was never created yields null.
        Assert.Null(await repo.GetByIdAsync(created.Id + 100));
    }

    [Fact]
    public async Task CustomerAndInstrument_CreateUpdateDelete_DeleteIsSoft()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var customers = sp.GetRequiredService<ICustomerRepository>();
        var instruments = sp.GetRequiredService<IInstrumentRepository>();

        var keep = await customers.CreateAsync(new Customer { Name = "Anna" });
        var gone = await customers.CreateAsync(new Customer { Name = "Zenon" });
        keep.Phone = "600100200";
        await customers.UpdateAsync(keep);
        // gone is deleted only after keep is updated. GetAllAsync must therefore return just one
        // customer, with the new phone number.
        await customers.DeleteAsync(gone.Id);

        var meter = await instruments.CreateAsync(new Instrument { Model = "MPI-530", SerialNumber = "S1" });
        meter.SerialNumber = "S2";
        await instruments.UpdateAsync(meter);
        Assert.Equal("S2", (await instruments.GetByIdAsync(meter.Id))!.SerialNumber);
        await instruments.DeleteAsync(meter.Id);

        var list = await customers.GetAllAsync();
        Assert.Equal("600100200", Assert.Single(list).Phone);
        // The deleted instrument no longer appears in GetAllAsync.
        Assert.Empty(await instruments.GetAllAsync());

        // A new scope gives a fresh DbContext. IgnoreQueryFilters lifts the filter that hides
        // deleted rows, so the soft-deleted records can be read directly.
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LocalAppDbContext>();
        var storedCustomer = await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == gone.Id);
        var storedMeter = await db.Instruments.IgnoreQueryFilters().SingleAsync(i => i.Id == meter.Id);
        Assert.True(storedCustomer.IsDeleted);
        Assert.True(storedMeter.IsDeleted);
        // The soft-deleted row keeps its last updated values, here serial number S2.
        Assert.Equal("S2", storedMeter.SerialNumber);
        Assert.False((await db.Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == keep.Id)).IsDeleted);
    }

    [Fact]
    public async Task ProtocolDelete_SoftDeletesProtocolAndAllChildren()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var repo = sp.GetRequiredService<IProtocolRepository>();
        var (doomed, _) = await SeedProtocolAsync(repo, "P/del");
        // A second seeded protocol shows that the delete does not spread beyond the chosen
        // protocol.
        var (other, _) = await SeedProtocolAsync(repo, "P/keep");

        await repo.DeleteAsync(doomed.Id);

        Assert.Null(await repo.GetByIdAsync(doomed.Id));
        Assert.Equal("P/keep", Assert.Single(await repo.GetAllAsync()).ProtocolNumber);
        var kept = await repo.GetByIdAsync(other.Id);
        Assert.Single(kept!.Rooms);
        Assert.Single(kept.GroundingMeasurements);

        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LocalAppDbContext>();
        Assert.True((await db.Protocols.IgnoreQueryFilters().SingleAsync(p => p.Id == doomed.Id)).IsDeleted);
        // SingleAsync throws unless exactly one row belongs to the deleted protocol. Each child
        // table must therefore still hold its row, marked as deleted.
        Assert.True((await db.Rooms.IgnoreQueryFilters().SingleAsync(r => r.ProtocolId == doomed.Id)).IsDeleted);
        Assert.True((await db.Measurements_LoopImpedance.IgnoreQueryFilters().SingleAsync(m => m.ProtocolId == doomed.Id)).IsDeleted);
        Assert.True((await db.Measurements_RCD.IgnoreQueryFilters().SingleAsync(m => m.ProtocolId == doomed.Id)).IsDeleted);
        Assert.True((await db.Measurements_Insulation.IgnoreQueryFilters().SingleAsync(m => m.ProtocolId == doomed.Id)).IsDeleted);
        Assert.True((await db.Measurements_Grounding.IgnoreQueryFilters().SingleAsync(m => m.ProtocolId == doomed.Id)).IsDeleted);
        // Without IgnoreQueryFilters the same room is not counted, so the normal query filter
        // hides soft-deleted children.
        Assert.Equal(0, await db.Rooms.CountAsync(r => r.ProtocolId == doomed.Id));
    }

    [Fact]
    public async Task MeasurementDelete_HidesOnlyThatMeasurement()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        var repo = sp.GetRequiredService<IProtocolRepository>();
        var (p, _) = await SeedProtocolAsync(repo, "P/2");
        var loaded = await repo.GetByIdAsync(p.Id);

        await repo.DeleteRcdAsync(loaded!.RcdMeasurements[0].Id);
        // 999 is not a stored id, and deleting it must return without error.
        await repo.DeleteRcdAsync(999); // unknown id is a no-op

        var after = await repo.GetByIdAsync(p.Id);
        Assert.Empty(after!.RcdMeasurements);
        // The protocol's other measurement kinds stay visible.
        Assert.Single(after.LoopImpedanceMeasurements);
    }
}
