/*
 * Builds a sync package from an optional UTC start time, applies received packages under an
 * optional peer key, reads the last sync time and syncs with the cloud.
 */
namespace IxdaNo.Data.Local.Sync;

public interface ISyncEngine
{
    Task<DateTime?> GetLastSyncTimeAsync(string? peerKey = null);
    Task<SyncPackage> CreateSyncPackageAsync(DateTime? sinceUtc = null);
    Task<SyncResult> ApplySyncPackageAsync(SyncPackage package, string? peerKey = null);
    Task<SyncResult> SyncWithCloudAsync();
}
