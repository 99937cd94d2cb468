// Stand-in for Volo.Abp.EntityFrameworkCore's DbContext base (not served): it opens the current
// tenant's connection string when the tenant has one, else the configured one, and sets the audit
// fields and concurrency stamps when it saves.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Auditing;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore;

public abstract class AbpDbContext<TDbContext>(DbContextOptions<TDbContext> options) : DbContext(options)
    where TDbContext : DbContext
{
    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

    protected abstract string ConnectionStringName { get; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseSqlite(GetConnectionString());
        }
    }

    public string GetConnectionString()
    {
        var tenantId = LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>().Id;
        var tenant = tenantId == null
            ? null
            : AsyncHelper.RunSync(() => LazyServiceProvider.LazyGetRequiredService<ITenantStore>().FindAsync(tenantId.Value));
        var configuration = LazyServiceProvider.LazyGetRequiredService<IConfiguration>();
        return tenant?.ConnectionStrings.GetValueOrDefault(ConnectionStringName)
               ?? tenant?.ConnectionStrings.GetValueOrDefault("Default")
               ?? configuration.GetConnectionString(ConnectionStringName)
               ?? configuration.GetConnectionString("Default")
               ?? throw new AbpException($"No connection string named {ConnectionStringName} is configured.");
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        ApplyAuditing();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        ApplyAuditing();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void ApplyAuditing()
    {
        ChangeTracker.DetectChanges();
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Added)
            {
                if (entry.Entity is IHasCreationTime { CreationTime.Ticks: 0 })
                {
                    entry.Property(nameof(IHasCreationTime.CreationTime)).CurrentValue = now;
                }

                if (entry.Entity is IMayHaveCreator { CreatorId: null })
                {
                    entry.Property(nameof(IMayHaveCreator.CreatorId)).CurrentValue = LazyServiceProvider.LazyGetRequiredService<ICurrentUser>().Id;
                }
            }
            else if (entry.State == EntityState.Modified)
            {
                if (entry.Entity is IHasModificationTime)
                {
                    entry.Property(nameof(IHasModificationTime.LastModificationTime)).CurrentValue = now;
                }

                if (entry.Entity is IHasConcurrencyStamp hasConcurrencyStamp)
                {
                    hasConcurrencyStamp.ConcurrencyStamp = Guid.NewGuid().ToString("N");
                }
            }
        }
    }
}

public static class AbpDbContextServiceCollectionExtensions
{
    /// <summary>
    /// Registers the DbContext once per scope, and as the scope's DbContext that a unit of work saves.
    /// </summary>
    public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services)
        where TDbContext : AbpDbContext<TDbContext>
    {
        services.AddScoped(provider =>
        {
            var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(provider, new DbContextOptionsBuilder<TDbContext>().Options);
            dbContext.LazyServiceProvider = provider.GetRequiredService<IAbpLazyServiceProvider>();
            return dbContext;
        });
        return services.AddScoped<DbContext>(provider => provider.GetRequiredService<TDbContext>());
    }
}
