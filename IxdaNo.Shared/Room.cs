/*
 * Groups a protocol's measurements under a named room, which defaults to "Ogólne".
 */
using System.Text.Json.Serialization;

namespace IxdaNo.Shared;

public class Room : ISyncableEntity
{
    public int Id { get; set; }
    public int ProtocolId { get; set; }
    public Guid ProtocolSyncId { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsDeleted { get; set; }

    [JsonIgnore]
    public Protocol? Protocol { get; set; }

    public string Name { get; set; } = "Ogólne";

    /// <summary>
    /// Holds only Measurement objects; the typed measurement classes point to a room through RoomId
    /// and RoomSyncId instead.
    /// </summary>
    public List<Measurement> Measurements { get; set; } = new();
}
