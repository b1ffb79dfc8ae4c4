/*
 * Exercises synchronization between two separate local databases. It covers a peer-to-peer
 * exchange over HTTP from a client on one side to a sync server on the other, and the package
 * built for a new peer. It also covers port fallback and the cloud path. Protocols are matched
 * across databases by SyncId because local ids differ; FindBySyncIdAsync does that lookup.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Data.Local.Sync;
using IxdaNo.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class SyncTests
{
    private static async Task<Protocol> FindBySyncIdAsync(IProtocolRepository repo, Guid syncId)
    {
        // The protocol is found by SyncId in the full list, then loaded again by its local Id so
        // its rooms and measurements can be read.
        var local = (await repo.GetAllAsync()).Single(p => p.SyncId == syncId);
        return (await repo.GetByIdAsync(local.Id))!;
    }

    [Fact]
    public async Task P2PExchange_MergesBothSides_RefusesWrongToken_AndStopFreesPort()
    {
        // The sync metadata file is removed so that no last-sync record from an earlier run
        // changes what is exchanged.
        var syncMeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "IxdaNo", "sync_meta.json");
        if (File.Exists(syncMeta)) File.Delete(syncMeta);
        await using var a = await TestEnvironment.NewDataAsync();
        await using var b = await TestEnvironment.NewDataAsync();
        var repoA = a.GetRequiredService<IProtocolRepository>();
        var repoB = b.GetRequiredService<IProtocolRepository>();
        // B gets an extra protocol first, so local ids differ between the two databases.
        await repoB.CreateAsync(new Protocol { ProtocolNumber = "B/0" });
        var (pa, _) = await RepositoryTests.SeedProtocolAsync(repoA, "A/1");
        var (pb, _) = await RepositoryTests.SeedProtocolAsync(repoB, "B/1");

        var server = b.GetRequiredService<ILocalSyncServer>();
        var completed = new List<SyncResult>();
        // Collects each completed exchange the server reports, to show that refused requests
        // report none.
        server.OnSyncExchangeCompleted += completed.Add;
        var client = a.GetRequiredService<ILocalSyncClient>();
        int port = 0;
        try
        {
            // Port 0 lets the server choose a free port, which is then read back from server.Port.
            await server.StartAsync(0);
            port = server.Port;
            var url = $"http://127.0.0.1:{port}";
            Assert.True(server.IsRunning);
            Assert.False(string.IsNullOrEmpty(server.CurrentToken));
            Assert.True(await client.PingAsync(url + "/"));

            // A wrong token and a missing token must both be refused with 401, and no data may
            // change on either side.
            foreach (var badToken in new[] { "WRONG", null })
            {
                var refused = await client.ExchangeWithPeerAsync(url, badToken);
                Assert.False(refused.Success);
                Assert.Contains("401", refused.Message);
            }
            Assert.Empty(completed);
            // B still holds only B/0 and B/1, and A holds only A/1.
            Assert.Equal(2, await repoB.GetCountAsync());
            Assert.Equal(1, await repoA.GetCountAsync());

            // With the right token, the exchange sends A's protocol to B and merges B's protocols
            // into A.
            var result = await client.ExchangeWithPeerAsync(url, server.CurrentToken);

            Assert.True(result.Success, result.Message);
            Assert.True(Assert.Single(completed).Success);
        }
        finally
        {
            await server.StopAsync();
        }

        // After StopAsync the server no longer answers a ping. A new listener can bind the same
        // port only if the server released it.
        Assert.False(server.IsRunning);
        Assert.False(await client.PingAsync($"http://127.0.0.1:{port}"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listener.Stop();

        // Each side holds the other's protocol, its room and all its measurements, tied to local ids.
        foreach (var (repo, syncId) in new[] { (repoA, pb.SyncId), (repoB, pa.SyncId) })
        {
            // Each side ends with 3 protocols: A/1, B/0 and B/1.
            Assert.Equal(3, await repo.GetCountAsync());
            var p = await FindBySyncIdAsync(repo, syncId);
            var room = Assert.Single(p.Rooms);
            Assert.Equal("Kuchnia", room.Name);
            var loop = Assert.Single(p.LoopImpedanceMeasurements);
            // Merged children point to the receiving database's own room and protocol ids, not to
            // the sender's.
            Assert.Equal(("Gn.1", 0.45, room.Id, p.Id), (loop.Name, loop.Zs_Measured, loop.RoomId, loop.ProtocolId));
            Assert.Equal(room.Id, Assert.Single(p.RcdMeasurements).RoomId);
            Assert.Equal(room.Id, Assert.Single(p.InsulationMeasurements).RoomId);
            Assert.Equal(4.2, Assert.Single(p.GroundingMeasurements).Ra_Re_Measured);
        }
        // The sender's own protocol is untouched by the merge.
        Assert.Single((await FindBySyncIdAsync(repoA, pa.SyncId)).LoopImpedanceMeasurements);
    }

    [Fact]
    public async Task FirstPackageForANewPeer_HoldsOlderRowsWithEachVisualCheck()
    {
        await using var a = await TestEnvironment.NewDataAsync();
        await using var b = await TestEnvironment.NewDataAsync();
        var engineA = a.GetRequiredService<ISyncEngine>();
        await a.GetRequiredService<IProtocolRepository>().CreateAsync(new Protocol { ProtocolNumber = "A/1", Check_ShockProtection = true, Check_Conductors = true });
        // A has already synced with another peer since the protocol was written.
        Assert.True((await engineA.ApplySyncPackageAsync(new SyncPackage(), "http://peer-b")).Success);

        // A has not synced with peer-c in this test. The package built from peer-c's last sync
        // time must therefore still include the older protocol.
        var package = await engineA.CreateSyncPackageAsync(await engineA.GetLastSyncTimeAsync("http://peer-c"));
        // The JSON round trip serves as the transfer, and checks that the visual check flags
        // survive serialization.
        var sent = JsonSerializer.Deserialize<SyncPackage>(JsonSerializer.Serialize(package))!;
        Assert.True((await b.GetRequiredService<ISyncEngine>().ApplySyncPackageAsync(sent, "http://peer-a")).Success);

        var p = Assert.Single(await b.GetRequiredService<IProtocolRepository>().GetAllAsync());
        // The two flags set on A arrive as true, and the unset Check_Labels stays false.
        Assert.Equal((true, true, false), (p.Check_ShockProtection, p.Check_Conductors, p.Check_Labels));
    }

    [Fact]
    public async Task PreferredPortTaken_ServerBindsAnotherOne()
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        // Binding port 0 on all interfaces occupies a free port. The server is then asked to use
        // that taken port.
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;
        var server = sp.GetRequiredService<ILocalSyncServer>();
        try
        {
            await server.StartAsync(port);

            // The server binds a different port and answers pings there.
            Assert.NotEqual(port, server.Port);
            Assert.True(await sp.GetRequiredService<ILocalSyncClient>().PingAsync($"http://127.0.0.1:{server.Port}"));
        }
        finally
        {
            await server.StopAsync();
            taken.Stop();
        }
    }

    [Fact]
    public async Task CloudSync_IsNotAvailable()
    {
        await using var sp = await TestEnvironment.NewDataAsync();

        var result = await sp.GetRequiredService<ISyncEngine>().SyncWithCloudAsync();

        // Cloud sync must return a failed result with a non-empty message.
        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }
}
