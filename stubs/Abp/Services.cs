// Stand-in for Volo.Abp.Ddd.Domain's domain services and module, Volo.Abp.Guids and Volo.Abp.Linq
// (none of them is served). Plain Microsoft DI injects no properties, so the module sets a domain
// service's LazyServiceProvider when DI creates it, as ABP does.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency
    {
    }

    public abstract class DomainService : IDomainService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILoggerFactory>()?.CreateLogger(GetType().FullName!) ?? NullLogger.Instance;

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
    }
}

namespace Volo.Abp.Domain
{
    public class AbpDddDomainModule : AbpModule
    {
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            foreach (var descriptor in services.Where(d => typeof(DomainService).IsAssignableFrom(d.ImplementationType)).ToList())
            {
                var implementationType = descriptor.ImplementationType!;
                services[services.IndexOf(descriptor)] = new ServiceDescriptor(descriptor.ServiceType, provider =>
                {
                    var domainService = (DomainService)ActivatorUtilities.CreateInstance(provider, implementationType);
                    domainService.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
                    return domainService;
                }, descriptor.Lifetime);
            }
        }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    /// <summary>
    /// This returns random Guid.NewGuid values. ABP registers a sequential generator as
    /// IGuidGenerator by default, so ids made here are not ordered by creation.
    /// </summary>
    public class SimpleGuidGenerator : IGuidGenerator, ITransientDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable);
    }

    public class EfCoreAsyncQueryableExecuter : IAsyncQueryableExecuter, ITransientDependency
    {
        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable) => queryable.ToListAsync();
    }
}
