/*
 * Holds one insulation-resistance reading tied to a protocol, and optionally to a room, by both
 * int keys and sync Guids.
 */
using System;
using System.Text.Json.Serialization;

namespace IxdaNo.Shared;

public class MeasurementInsulation : ISyncableEntity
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
    /// <summary>
    /// ElectricalNormValidator.EvaluateInsulation requires 0.5 MΩ when this voltage is 250 or less,
    /// and 1 MΩ otherwise, null included. So 0.7 MΩ passes at 250 V but fails at 500 V.
    /// </summary>
    public double? Voltage { get; set; }
    public double R_Iso_Measured { get; set; }
    public bool IsPassed { get; set; }

    public string? PhotoUrl { get; set; }
}
