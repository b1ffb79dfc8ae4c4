/*
 * Hosts a small ASP.NET Core app with a ping route and an exchange route. The exchange handler
 * checks the token, asks ISyncEngine for the package owed to the peer, applies the peer's package,
 * and replies with its own. The single WebApplication is held in _app, whose presence is what
 * IsRunning reports. A new random token is made on each start, so a restart rejects peers holding
 * the old one.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace IxdaNo.Data.Local.Sync;

/// <summary>
/// Serwer HTTP w sieci lokalnej, z którym inne stacje IxdaNo wymieniają paczki synchronizacji
/// (LocalSyncClient). Każda wymiana wymaga nagłówka X-Sync-Token z bieżącym tokenem.
/// </summary>
public class LocalSyncServer : ILocalSyncServer
{
    private readonly ISyncEngine _syncEngine;
    private WebApplication? _app;

    public LocalSyncServer(ISyncEngine syncEngine)
    {
        _syncEngine = syncEngine;
    }

    public bool IsRunning => _app != null;
    public int Port { get; private set; }
    public string? CurrentToken { get; private set; }
    /// <summary>
    /// Advertises the first non-loopback IPv4 address in the order the system lists interfaces, or
    /// localhost when none is up.
    /// </summary>
    public string? PrimaryUrl => IsRunning ? $"http://{LocalIpAddresses.FirstOrDefault() ?? "localhost"}:{Port}" : null;

    /// <summary>
    /// IPv4 addresses of this machine's active interfaces, loopback left out.
    /// </summary>
    public IReadOnlyList<string> LocalIpAddresses => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
        .Select(a => a.Address.ToString())
        .ToList();

    public event Action<SyncResult>? OnSyncExchangeCompleted;
    public event Action<string>? OnLog;

    /// <summary>
    /// When the preferred port is taken, the system picks a free one.
    /// </summary>
    public async Task StartAsync(int preferredPort = 5055, CancellationToken cancellationToken = default)
    {
        if (IsRunning) return;
        // Four random bytes give an eight-character hex token, new on every start.
        CurrentToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        // Exceptions other than IOException propagate, leaving CurrentToken set while IsRunning
        // stays false.
        try
        {
            _app = await StartHostAsync(preferredPort, cancellationToken);
        }
        catch (IOException)
        {
            OnLog?.Invoke($"Port {preferredPort} jest zajęty, wybieram inny wolny port.");
            _app = await StartHostAsync(0, cancellationToken);
        }

        // When port 0 was requested, the real port is read back from the started app's Urls, which
        // then hold the bound address.
        Port = new Uri(_app.Urls.First()).Port;
        OnLog?.Invoke($"Serwer synchronizacji P2P działa: {PrimaryUrl} (token: {CurrentToken})");
    }

    private async Task<WebApplication> StartHostAsync(int port, CancellationToken cancellationToken)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        var app = builder.Build();
        app.MapGet("/api/sync/ping", () => "IxdaNo");
        app.MapPost("/api/sync/exchange", (Delegate)HandleExchangeAsync);
        try
        {
            await app.StartAsync(cancellationToken);
            return app;
        }
        catch
        {
            await app.DisposeAsync();
            throw;
        }
    }

    private async Task<IResult> HandleExchangeAsync(HttpContext context)
    {
        // A request without the header carries an empty value and is refused like a wrong token.
        if (context.Request.Headers["X-Sync-Token"] != CurrentToken)
        {
            OnLog?.Invoke($"Odrzucono wymianę z {context.Connection.RemoteIpAddress}: błędny token.");
            return Results.Text("Nieprawidłowy token synchronizacji.", statusCode: StatusCodes.Status401Unauthorized);
        }

        // A malformed body throws out of the handler; only a literal JSON null reaches the
        // BadRequest branch.
        var incoming = await JsonSerializer.DeserializeAsync<SyncPackage>(context.Request.Body);
        if (incoming == null) return Results.BadRequest();

        // Our package for this peer is built before its data is applied, so it holds only what
        // changed here since the last exchange with it.
        var since = await _syncEngine.GetLastSyncTimeAsync(incoming.DeviceId);
        var outgoing = await _syncEngine.CreateSyncPackageAsync(since);
        var result = await _syncEngine.ApplySyncPackageAsync(incoming, incoming.DeviceId);
        OnLog?.Invoke($"Wymiana z {incoming.DeviceId}: {result.Message}");
        // On failure the peer gets the message with status 500 and no package, and
        // OnSyncExchangeCompleted does not fire.
        if (!result.Success)
        {
            return Results.Text(result.Message, statusCode: StatusCodes.Status500InternalServerError);
        }

        OnSyncExchangeCompleted?.Invoke(result);
        return Results.Text(JsonSerializer.Serialize(outgoing), "application/json");
    }

    public async Task StopAsync()
    {
        if (_app == null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Clearing _app is what makes IsRunning false and PrimaryUrl null; Port and CurrentToken
        // keep their last values.
        _app = null;
        OnLog?.Invoke("Serwer synchronizacji P2P zatrzymany.");
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
