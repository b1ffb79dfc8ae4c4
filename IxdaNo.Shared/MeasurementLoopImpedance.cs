/*
 * Holds one fault-loop reading tied to a protocol and optionally a room.
 * ElectricalNormValidator.EvaluateLoopImpedance fills ShortCircuitCurrent and IsPassed.
 */
using System;
using System.Text.Json.Serialization;

namespace IxdaNo.Shared;

public class MeasurementLoopImpedance : ISyncableEntity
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
    /// Parsed as B, C, D or gG plus a rating. "B16" allows 230/(5·16), about 2.88 Ω; an unparsed
    /// label falls back to 2.87 Ω.
    /// </summary>
    public string FuseType { get; set; } = string.Empty;
    /// <summary>
    /// Set to Un/Zs rounded to 0.1, so 230 over 0.5 Ω gives 460; it is 0 when Zs is 0.0001 or less.
    /// </summary>
    public double? ShortCircuitCurrent { get; set; }
    public double Zs_Measured { get; set; }
    public bool IsPassed { get; set; }

    public string? PhotoUrl { get; set; }
}
