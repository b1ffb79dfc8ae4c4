/*
 * Holds one RCD test tied to a protocol and optionally a room. ElectricalNormValidator.EvaluateRcd
 * sets IsPassed, treating a Name containing "[S]" in any case as selective.
 */
using System;
using System.Text.Json.Serialization;

namespace IxdaNo.Shared;

public class MeasurementRCD : ISyncableEntity
{
    public int Id { get; set; }
    public Guid ProtocolSyncId { get; set; }
    public Guid? RoomSyncId { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsDeleted { get; set; }

    public int ProtocolId { get; set; }
    [JsonIgnore]
    public Protocol? Protocol { get; set; }

    public int? RoomId { get; set; }
    public Room? Room { get; set; }

    public string Name { get; set; } = string.Empty;
    public int? RcdRatedCurrent { get; set; }
    public double? RcdTripCurrent { get; set; }
    /// <summary>
    /// Must be at most 300 ms, or 130 to 500 ms for selective devices. A positive trip current must
    /// lie at 50–100% of the rating, e.g. 15–30 for 30.
    /// </summary>
    public double? RcdTripTime { get; set; }
    public bool IsPassed { get; set; }

    public string? PhotoUrl { get; set; }
}
