/*
 * Declares the asynchronous create, read, update and delete operations for customers, with lookup
 * and deletion keyed by integer id.
 */
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Repositories
{
    public interface ICustomerRepository
    {
        Task<List<Customer>> GetAllAsync();
        Task<Customer?> GetByIdAsync(int id);
        Task<Customer> CreateAsync(Customer customer);
        Task UpdateAsync(Customer customer);
        Task DeleteAsync(int id);
    }
}
