/*
 * Declares the asynchronous create, read, update and delete operations for instruments, with
 * lookup and deletion keyed by integer id.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Repositories
{
    public interface IInstrumentRepository
    {
        Task<List<Instrument>> GetAllAsync();
        Task<Instrument?> GetByIdAsync(int id);
        Task<Instrument> CreateAsync(Instrument instrument);
        Task UpdateAsync(Instrument instrument);
        Task DeleteAsync(int id);
    }
}
