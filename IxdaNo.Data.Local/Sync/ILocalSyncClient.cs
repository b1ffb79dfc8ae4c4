/*
 * Pings a peer by host URL and syncs with it, optionally with a token.
 */
namespace IxdaNo.Data.Local.Sync;

public interface ILocalSyncClient
{
    Task<bool> PingAsync(string hostUrl);
    Task<SyncResult> ExchangeWithPeerAsync(string hostUrl, string? token = null);
}
