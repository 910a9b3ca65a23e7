/*
 * Generic data access over the scoped DataContext: Query returns the entity set for composing
 * queries, while each add, update or remove saves at once.
 */
namespace Moonlight.Api.Database;

public class DatabaseRepository<T> where T : class
{
    private readonly DataContext DataContext;

    public DatabaseRepository(DataContext dataContext)
    {
        DataContext = dataContext;
    }

    public IQueryable<T> Query() => DataContext.Set<T>();

    public async Task<T> AddAsync(T entity)
    {
        DataContext.Set<T>().Add(entity);
        // SaveChangesAsync writes every pending change of the shared context, not only this
        // entity, and fills in the generated Id returned below.
        await DataContext.SaveChangesAsync();
        return entity;
    }

    public async Task UpdateAsync(T entity)
    {
        DataContext.Set<T>().Update(entity);
        await DataContext.SaveChangesAsync();
    }

    public async Task RemoveAsync(T entity)
    {
        DataContext.Set<T>().Remove(entity);
        await DataContext.SaveChangesAsync();
    }
}
