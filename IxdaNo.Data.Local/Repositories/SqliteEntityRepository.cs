/*
 * Generic CRUD base for the SQLite repositories: a subclass supplies only the string key that
 * GetAllAsync sorts by, and every operation works on the context's Set<T>() with one query or one
 * save.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace IxdaNo.Data.Local.Repositories
{
    /// <summary>
    /// Like SqliteProtocolRepository, every method uses its own short-lived context, so callers
    /// pass detached objects; delete is the context's soft delete, and the query filters hide
    /// deleted rows.
    /// </summary>
    public abstract class SqliteEntityRepository<T> where T : class
    {
        private readonly IDbContextFactory<LocalAppDbContext> _contextFactory;
        private readonly Expression<Func<T, string>> _orderBy;

        protected SqliteEntityRepository(IDbContextFactory<LocalAppDbContext> contextFactory, Expression<Func<T, string>> orderBy)
        {
            _contextFactory = contextFactory;
            _orderBy = orderBy;
        }

        public async Task<List<T>> GetAllAsync()
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            return await context.Set<T>().AsNoTracking().OrderBy(_orderBy).ToListAsync();
        }

        public async Task<T?> GetByIdAsync(int id)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // FindAsync looks up by primary key, so T needs a single int key; edits to the
            // returned object are saved only by passing it to UpdateAsync.
            return await context.Set<T>().FindAsync(id);
        }

        public async Task<T> CreateAsync(T entity)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            context.Set<T>().Add(entity);
            // Once saved, any key the database generates is written into the same object, so the
            // caller gets back its own instance with the id set.
            await context.SaveChangesAsync();
            return entity;
        }

        public async Task UpdateAsync(T entity)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            // Setting the state to Modified attaches only this entity, not its related objects,
            // and updates every mapped column, so the caller's copy replaces the whole stored row.
            context.Entry(entity).State = EntityState.Modified;
            await context.SaveChangesAsync();
        }

        public async Task DeleteAsync(int id)
        {
            using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.Set<T>().FindAsync(id);
            if (entity != null) { context.Set<T>().Remove(entity); await context.SaveChangesAsync(); }
        }
    }
}
