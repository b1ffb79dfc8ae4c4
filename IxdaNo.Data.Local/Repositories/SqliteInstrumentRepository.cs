/*
 * Instrument repository over the shared SQLite base, differing from the customer one only in
 * listing instruments ordered by Model.
 */
using Microsoft.EntityFrameworkCore;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Repositories
{
    public class SqliteInstrumentRepository : SqliteEntityRepository<Instrument>, IInstrumentRepository
    {
        public SqliteInstrumentRepository(IDbContextFactory<LocalAppDbContext> contextFactory)
            : base(contextFactory, i => i.Model)
        {
        }
    }
}
