namespace IxdaNo.Data.Local.Sync;

/// <summary>
/// Async disposable, so the host can be shut down with await using.
/// </summary>
public interface ILocalSyncServer : IAsyncDisposable
{
    bool IsRunning { get; }
    int Port { get; }
    /// <summary>
    /// Null when no token is set, for example before the server has started.
    /// </summary>
    string? CurrentToken { get; }
    string? PrimaryUrl { get; }
    IReadOnlyList<string> LocalIpAddresses { get; }

    /// <summary>Wywoływane po udanej wymianie synchronizacyjnej z peerem.</summary>
    event Action<SyncResult>? OnSyncExchangeCompleted;
    /// <summary>Diagnostyczne informacje o cyklu życia hosta.</summary>
    event Action<string>? OnLog;

    /// <summary>
    /// Port 5055 is only a preference; read Port after start for the port actually bound.
    /// </summary>
    Task StartAsync(int preferredPort = 5055, CancellationToken cancellationToken = default);
    Task StopAsync();
}
