namespace IxdaNo.Data.Local.Sync;

/// <summary>
/// Outcome of applying a sync package: the counters count rows added or overwritten by newer ones.
/// </summary>
public class SyncResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int CustomersSynced { get; set; }
    public int InstrumentsSynced { get; set; }
    public int ProtocolsSynced { get; set; }
    public int MeasurementsSynced { get; set; }
}
