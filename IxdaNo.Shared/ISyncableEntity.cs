/*
 * Common shape of the synced entities: a Guid identity, a UTC update time and a deletion flag.
 */
namespace IxdaNo.Shared;

public interface ISyncableEntity
{
    Guid SyncId { get; set; }
    DateTime UpdatedAtUtc { get; set; }
    bool IsDeleted { get; set; }
}
