/*
 * Declares the asynchronous store for Protocol records, which are fetched and deleted by integer
 * id. Loop impedance, RCD, insulation and grounding measurements and rooms change one item at a
 * time: they are added or updated by passing the item, and deleted by its id.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Repositories;

public interface IProtocolRepository
{
    Task<List<Protocol>> GetAllAsync();
    Task<Protocol?> GetByIdAsync(int id);
    Task<Protocol> CreateAsync(Protocol protocol);
    Task UpdateAsync(Protocol protocol);
    Task DeleteAsync(int id);
    Task<int> GetCountAsync();

    // Specialized methods for child item updates
    Task AddLoopImpedanceAsync(MeasurementLoopImpedance measurement);
    Task UpdateLoopImpedanceAsync(MeasurementLoopImpedance measurement);
    Task DeleteLoopImpedanceAsync(int id);

    Task AddRcdAsync(MeasurementRCD measurement);
    Task UpdateRcdAsync(MeasurementRCD measurement);
    Task DeleteRcdAsync(int id);

    Task AddInsulationAsync(MeasurementInsulation measurement);
    Task UpdateInsulationAsync(MeasurementInsulation measurement);
    Task DeleteInsulationAsync(int id);

    Task AddGroundingAsync(MeasurementGrounding measurement);
    Task UpdateGroundingAsync(MeasurementGrounding measurement);
    Task DeleteGroundingAsync(int id);
    /// <summary>
    /// Unlike the measurement Add calls, adding a room returns the Room, and rooms have no update
    /// call.
    /// </summary>
    Task<Room> AddRoomAsync(Room room);
    Task DeleteRoomAsync(int id);
}
