/*
 * Holds one earth-resistance reading tied to a protocol by both ProtocolId and ProtocolSyncId,
 * with no room link. ElectricalNormValidator.EvaluateGrounding fails a null, NaN or non-positive
 * value and passes at or below 10 Ω by default.
 */
using System;
using System.Text.Json.Serialization;

namespace IxdaNo.Shared;

public class MeasurementGrounding : ISyncableEntity
{
    public int Id { get; set; }
    public Guid ProtocolSyncId { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsDeleted { get; set; }

    public int ProtocolId { get; set; }
    [JsonIgnore]
    public Protocol? Protocol { get; set; }

    public string Name { get; set; } = string.Empty;
    public double? Ra_Re_Measured { get; set; }
    public bool IsPassed { get; set; }

    public string? PhotoUrl { get; set; }
}
