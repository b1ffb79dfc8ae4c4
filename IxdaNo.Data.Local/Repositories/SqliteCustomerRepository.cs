/*
 * Customer repository over the shared SQLite base; it only fixes that listed customers come back
 * ordered by Name.
 */
using Microsoft.EntityFrameworkCore;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Repositories
{
    public class SqliteCustomerRepository : SqliteEntityRepository<Customer>, ICustomerRepository
    {
        public SqliteCustomerRepository(IDbContextFactory<LocalAppDbContext> contextFactory)
            : base(contextFactory, c => c.Name)
        {
        }
    }
}
