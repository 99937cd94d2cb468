/*
 * Wires EF Core into the ABP module system. It registers the RIS DbContext and maps every generic
 * repository to the EF Core one, and two entity-specific repositories add queries of their own.
 * The order repository renames referring physicians in bulk. The dose-balance repository reads and
 * totals a patient's doses for one year. The schema migrator creates the database from the model
 * in a scope of its own. The repositories and the migrator carry ITransientDependency, so each
 * resolution gives a new instance.
 */
using Melteria.Ris.Data;
using Melteria.Ris.Order;
using Melteria.Ris.PatientDoseBalance;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Melteria.Ris.EntityFrameworkCore;

[DependsOn(typeof(RisDomainModule))]
public class RisEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<RisDbContext>();
        // Every IRepository<TEntity, TKey> resolves to an EfCoreRepository, so entities without a
        // repository of their own still get one.
        context.Services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
    }
}

public class EfCoreOrderRepository(RisDbContext dbContext)
    : EfCoreRepository<OrderEntity, Guid>(dbContext), IOrderRepository, ITransientDependency
{
    public async Task UpdateOrderReferringPhysicianAsync(Guid newRefPhysId, string newRefPhysName, List<Guid> oldRefPhysIds)
    {
        // ExecuteUpdateAsync issues one UPDATE in the database and bypasses change tracking, so
        // entities already loaded in this context keep their old values. For example, ids [A, B]
        // replaced by C rewrites the physician id and name on every order that refers to A or B.
        // An empty id list matches no rows.
        await DbContext.Set<OrderEntity>()
            .Where(x => oldRefPhysIds.Contains(x.ReferringPhysician.Id))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.ReferringPhysician.Id, newRefPhysId)
                .SetProperty(x => x.ReferringPhysician.Name, newRefPhysName));
    }
}

public class EfCorePatientDoseBalanceRepository(RisDbContext dbContext)
    : EfCoreRepository<PatientDoseBalanceEntity, Guid>(dbContext), IPatientDoseBalanceRepository, ITransientDependency
{
    public async Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByPatientIdAsync(Guid patientId, int year, CancellationToken cancellationToken = default)
    {
        // WithDetailsAsync loads each row's DoseUnit with it. Rows come oldest DoseDate first.
        return await (await WithDetailsAsync(x => x.DoseUnit))
            .Where(x => x.PatientId == patientId && x.Year == year)
            .OrderBy(x => x.DoseDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByOrderIdAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        return await (await WithDetailsAsync(x => x.DoseUnit))
            .Where(x => x.OrderId == orderId)
            .OrderBy(x => x.DoseDate)
            .ToListAsync(cancellationToken);
    }

    public async Task<decimal> GetTotalDoseForPatientInYearAsync(Guid patientId, int year, CancellationToken cancellationToken = default)
    {
        // Adds DoseValue over every row of that patient and year, whatever its unit. The per-unit
        // split is the next method's.
        return await (await GetQueryableAsync())
            .Where(x => x.PatientId == patientId && x.Year == year)
            .SumAsync(x => x.DoseValue, cancellationToken);
    }

    /// <summary>
    /// Keys are the units' symbols, such as "mSv".
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetDoseTotalsByUnitForPatientInYearAsync(Guid patientId, int year, CancellationToken cancellationToken = default)
    {
        // Grouping by symbol in the database makes the keys unique, so ToDictionaryAsync meets no
        // duplicate keys. For example, rows of 1.2 and 0.8 in "mSv" give {"mSv": 2.0}.
        return await (await GetQueryableAsync())
            .Where(x => x.PatientId == patientId && x.Year == year)
            .GroupBy(x => x.DoseUnit.Symbol)
            .Select(g => new { Symbol = g.Key, Total = g.Sum(x => x.DoseValue) })
            .ToDictionaryAsync(x => x.Symbol, x => x.Total, cancellationToken);
    }

    public Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesForCurrentYearAsync(Guid patientId, CancellationToken cancellationToken = default)
    {
        // The year comes from the UTC clock, so near midnight on New Year's Eve it can differ from
        // the local year.
        return GetPatientDoseBalancesByPatientIdAsync(patientId, DateTime.UtcNow.Year, cancellationToken);
    }
}

/// <summary>
/// Creates the schema in the current tenant's database, or in the host's.
/// </summary>
public class EntityFrameworkCoreRisDbSchemaMigrator(IServiceProvider serviceProvider) : IRisDbSchemaMigrator, ITransientDependency
{
    public async Task MigrateAsync()
    {
        // A new scope gives a DbContext of its own, disposed when the method returns.
        // EnsureCreatedAsync builds the schema from the model only if the database does not exist,
        // and leaves an existing one as it is.
        await using var scope = serviceProvider.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<RisDbContext>().Database.EnsureCreatedAsync();
    }
}
