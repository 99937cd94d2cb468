// Stand-in for Volo.Abp.Ddd.Domain's repositories and Volo.Abp.EntityFrameworkCore's repository
// (neither package is served): one EF Core repository over the scoped DbContext serves every entity.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors);
        Task<TEntity> GetAsync(TKey id);
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);
        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);
        Task<long> GetCountAsync();
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);
        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);
        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
        Task DeleteAsync(TKey id, bool autoSave = false);
        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false);
        Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false);
        Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate);
        Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty?>> propertyExpression) where TProperty : class;
        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression) where TProperty : class;

        /// <summary>
        /// Queries of this repository return untracked entities until the result is disposed.
        /// </summary>
        IDisposable DisableTracking();
    }

    public static class RepositoryAsyncExtensions
    {
        public static async Task<TEntity> FirstAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity<TKey>
            => await (await repository.GetQueryableAsync()).FirstAsync(predicate);

        public static async Task<TEntity?> FirstOrDefaultAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity<TKey>
            => await (await repository.GetQueryableAsync()).FirstOrDefaultAsync(predicate);

        public static async Task<bool> AnyAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, Expression<Func<TEntity, bool>> predicate)
            where TEntity : class, IEntity<TKey>
            => await (await repository.GetQueryableAsync()).AnyAsync(predicate);
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepository<TEntity, TKey>(DbContext dbContext) : IRepository<TEntity, TKey>
        where TEntity : class, IEntity<TKey>
    {
        private bool _trackingDisabled;

        protected DbContext DbContext { get; } = dbContext;

        public Task<IQueryable<TEntity>> GetQueryableAsync()
        {
            IQueryable<TEntity> queryable = DbContext.Set<TEntity>();
            return Task.FromResult(_trackingDisabled ? queryable.AsNoTracking() : queryable);
        }

        public async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            return propertySelectors.Aggregate(await GetQueryableAsync(), (query, selector) => query.Include(selector));
        }

        /// <summary>
        /// ABP's GetAsync(id) takes includeDetails, true by default, and a cancellation token. This
        /// one only filters on Id with no Include, so it loads no related entities.
        /// </summary>
        public async Task<TEntity> GetAsync(TKey id)
        {
            var entity = Expression.Parameter(typeof(TEntity));
            var hasId = Expression.Lambda<Func<TEntity, bool>>(
                Expression.Equal(Expression.Property(entity, nameof(IEntity<TKey>.Id)), Expression.Constant(id, typeof(TKey))), entity);
            return await (await GetQueryableAsync()).FirstOrDefaultAsync(hasId)
                   ?? throw new EntityNotFoundException(typeof(TEntity), id);
        }

        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetQueryableAsync()).Where(predicate).SingleOrDefaultAsync()
                   ?? throw new EntityNotFoundException(typeof(TEntity), null);
        }

        public async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await (await GetQueryableAsync()).Where(predicate).ToListAsync();
        }

        public async Task<long> GetCountAsync()
        {
            return await (await GetQueryableAsync()).LongCountAsync();
        }

        /// <summary>
        /// ABP's InsertAsync gives an entity whose Guid Id is empty a new one from IGuidGenerator
        /// before adding it. This stub adds the entity as it is.
        /// </summary>
        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            await DbContext.Set<TEntity>().AddAsync(entity);
            await SaveIfAsync(autoSave);
            return entity;
        }

        public async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            await DbContext.Set<TEntity>().AddRangeAsync(entities);
            await SaveIfAsync(autoSave);
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            DbContext.Update(entity);
            await SaveIfAsync(autoSave);
            return entity;
        }

        public async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            DbContext.UpdateRange(entities);
            await SaveIfAsync(autoSave);
        }

        /// <summary>
        /// ABP's DeleteAsync(id) does nothing when no entity has the id. Here GetAsync throws
        /// EntityNotFoundException instead.
        /// </summary>
        public async Task DeleteAsync(TKey id, bool autoSave = false)
        {
            await DeleteManyAsync([await GetAsync(id)], autoSave);
        }

        public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false)
        {
            await DeleteManyAsync(await GetListAsync(predicate), autoSave);
        }

        public async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false)
        {
            DbContext.RemoveRange(entities);
            await SaveIfAsync(autoSave);
        }

        public async Task DeleteDirectAsync(Expression<Func<TEntity, bool>> predicate)
        {
            await DbContext.Set<TEntity>().Where(predicate).ExecuteDeleteAsync();
        }

        public async Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty?>> propertyExpression)
            where TProperty : class
        {
            var reference = DbContext.Entry(entity).Reference(propertyExpression);
            if (!reference.IsLoaded)
            {
                await reference.LoadAsync();
            }
        }

        public async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression)
            where TProperty : class
        {
            var collection = DbContext.Entry(entity).Collection(propertyExpression);
            if (!collection.IsLoaded)
            {
                await collection.LoadAsync();
            }
        }

        public IDisposable DisableTracking()
        {
            var previous = _trackingDisabled;
            _trackingDisabled = true;
            return new DisposeAction(() => _trackingDisabled = previous);
        }

        private async Task SaveIfAsync(bool autoSave)
        {
            if (autoSave)
            {
                await DbContext.SaveChangesAsync();
            }
        }
    }
}
