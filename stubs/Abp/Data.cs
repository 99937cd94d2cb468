// Stand-in for Volo.Abp.EventBus, Volo.Abp.Data and Volo.Abp.Uow (not served). The local event bus
// hands an event to every handler of its type registered in DI; a unit of work is the DI scope,
// whose DbContext is saved when the work ends.
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData);
    }

    public class LocalEventBus(IServiceProvider serviceProvider) : ILocalEventBus, ITransientDependency
    {
        public async Task PublishAsync<TEvent>(TEvent eventData)
        {
            foreach (var handler in serviceProvider.GetServices<ILocalEventHandler<TEvent>>())
            {
                await handler.HandleEventAsync(eventData);
            }
        }
    }
}

namespace Volo.Abp.Data
{
    public class DataSeedContext(Guid? tenantId)
    {
        public Guid? TenantId { get; } = tenantId;
    }

    public interface IDataSeedContributor
    {
        Task SeedAsync(DataSeedContext context);
    }

    public interface IDataSeeder
    {
        /// <summary>
        /// Runs every contributor in a new scope with the tenant current, then saves that scope's
        /// DbContexts.
        /// </summary>
        Task SeedInSeparateUowAsync(Guid? tenantId, AbpUnitOfWorkOptions options, bool requiresNew);
    }

    public class DataSeeder(IServiceScopeFactory scopeFactory, ICurrentTenant currentTenant) : IDataSeeder, ITransientDependency
    {
        public async Task SeedInSeparateUowAsync(Guid? tenantId, AbpUnitOfWorkOptions options, bool requiresNew)
        {
            using var tenant = currentTenant.Change(tenantId);
            await using var scope = scopeFactory.CreateAsyncScope();
            foreach (var contributor in scope.ServiceProvider.GetServices<IDataSeedContributor>())
            {
                await contributor.SeedAsync(new DataSeedContext(tenantId));
            }

            foreach (var dbContext in scope.ServiceProvider.GetServices<DbContext>())
            {
                await dbContext.SaveChangesAsync();
            }
        }
    }
}

namespace Volo.Abp.Uow
{
    /// <summary>
    /// Marks a method as one unit of work. Nothing intercepts it here: the caller's scope is the
    /// unit of work.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    public class AbpUnitOfWorkOptions(bool isTransactional, IsolationLevel? isolationLevel)
    {
        public bool IsTransactional { get; } = isTransactional;
        public IsolationLevel? IsolationLevel { get; } = isolationLevel;
    }
}
