// Stand-in for Volo.Abp.EntityFrameworkCore's DbContext base (not served): it opens the current
// tenant's connection string when the tenant has one, else the configured one, and sets the audit
// fields and concurrency stamps when it saves. A deleted ISoftDelete entity is kept and marked
// deleted, and an added IMultiTenant entity takes the current tenant; reads skip rows marked deleted
// and rows of other tenants.
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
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

    protected Guid? CurrentTenantId => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>().Id;

    /// <summary>
    /// Called at the end of a derived context's OnModelCreating, once its entity types are known: it
    /// adds the soft delete and tenant filters.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => !t.IsOwned() && t.BaseType == null).ToList())
        {
            typeof(AbpDbContext<TDbContext>).GetMethod(nameof(ConfigureFilters), BindingFlags.Instance | BindingFlags.NonPublic)!
                .MakeGenericMethod(entityType.ClrType).Invoke(this, [modelBuilder]);
        }
    }

    private void ConfigureFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
    {
        if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
        {
            modelBuilder.Entity<TEntity>().HasQueryFilter(nameof(ISoftDelete), e => !EF.Property<bool>(e, nameof(ISoftDelete.IsDeleted)));
        }

        if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
        {
            modelBuilder.Entity<TEntity>().HasQueryFilter(nameof(IMultiTenant), e => EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId);
        }
    }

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
        foreach (var entry in ChangeTracker.Entries().Where(e => e is { State: EntityState.Deleted, Entity: ISoftDelete }).ToList())
        {
            // The row stays, marked deleted.
            entry.State = EntityState.Unchanged;
            entry.Property(nameof(ISoftDelete.IsDeleted)).CurrentValue = true;
            SetIfMapped(entry, "DeletionTime", now);
            SetIfMapped(entry, "DeleterId", LazyServiceProvider.LazyGetRequiredService<ICurrentUser>().Id);
        }

        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State == EntityState.Added)
            {
                if (entry.Entity is IMultiTenant { TenantId: null })
                {
                    entry.Property(nameof(IMultiTenant.TenantId)).CurrentValue = CurrentTenantId;
                }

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

    private static void SetIfMapped(EntityEntry entry, string propertyName, object? value)
    {
        if (entry.Metadata.FindProperty(propertyName) != null)
        {
            entry.Property(propertyName).CurrentValue = value;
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
            // The save decides what a deletion does to dependents, so the tracker waits for it to cascade.
            dbContext.ChangeTracker.CascadeDeleteTiming = CascadeTiming.OnSaveChanges;
            return dbContext;
        });
        return services.AddScoped<DbContext>(provider => provider.GetRequiredService<TDbContext>());
    }
}
