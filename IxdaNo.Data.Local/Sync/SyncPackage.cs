using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Sync;

/// <summary>
/// Everything one device sends another in a P2P exchange; the receiver keys its last sync time by
/// DeviceId when no peer key is given, so a package carries the name of the device that built it.
/// </summary>
public class SyncPackage
{
    public DateTime GeneratedAtUtc { get; set; }
    public string DeviceId { get; set; } = Environment.MachineName;

    public List<Customer> Customers { get; set; } = new();
    public List<Instrument> Instruments { get; set; } = new();
    public List<Protocol> Protocols { get; set; } = new();
    public List<Room> Rooms { get; set; } = new();
    public List<MeasurementLoopImpedance> LoopImpedances { get; set; } = new();
    public List<MeasurementRCD> Rcds { get; set; } = new();
    public List<MeasurementGrounding> Groundings { get; set; } = new();
    public List<MeasurementInsulation> Insulations { get; set; } = new();

    public int TotalItemsCount => Customers.Count + Instruments.Count + Protocols.Count + Rooms.Count
        + LoopImpedances.Count + Rcds.Count + Groundings.Count + Insulations.Count;
}
