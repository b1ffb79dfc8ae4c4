/*
 * Parses CSV text into lists of loop impedance, RCD or insulation measurements, given the owning
 * protocol's integer id and sync Guid.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

public interface ICsvImportService
{
    List<MeasurementLoopImpedance> ParseLoopCircuits(string content, int protocolId, Guid protocolSyncId);
    List<MeasurementRCD> ParseRcdCircuits(string content, int protocolId, Guid protocolSyncId);
    List<MeasurementInsulation> ParseInsulationCircuits(string content, int protocolId, Guid protocolSyncId);
}
