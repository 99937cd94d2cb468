/*
 * Runs the migration service over the host and three configured tenants, where A and B share one
 * separate database and C has no connection string of its own. Captured log lines show which
 * databases get a schema migration and which get only a seed. A second run then checks that each
 * database still holds six dose units.
 */
using Melteria.Ris.Data;
using Melteria.Ris.DoseUnit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Xunit;

namespace Melteria.Ris.Tests;

public class MigrationTests
{
    /// <summary>
    /// Logger that keeps each formatted message in call order so the test can compare what the
    /// service logged. IsEnabled lets every level through, and BeginScope returns no scope.
    /// </summary>
    private sealed class LogLines : List<string>, ILogger<RisDbMigrationService>
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => Add(formatter(state, exception));
    }

    [Fact]
    public async Task Migrates_and_seeds_the_host_and_each_known_tenant_once_per_database()
    {
        var own = RisTestApplication.NewConnectionString();
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), shared = Guid.NewGuid();
        await using var app = await RisTestApplication.StartAsync(new()
        {
            ["Tenants:0:Id"] = a.ToString(), ["Tenants:0:Name"] = "A", ["Tenants:0:ConnectionStrings:Ris"] = own,
            ["Tenants:1:Id"] = b.ToString(), ["Tenants:1:Name"] = "B", ["Tenants:1:ConnectionStrings:Ris"] = own,
            ["Tenants:2:Id"] = shared.ToString(), ["Tenants:2:Name"] = "C"
        }, migrate: false);
        var service = app.Get<RisDbMigrationService>();
        // Set after the service is resolved so that every message of the runs below lands in this
        // list.
        service.Logger = new LogLines();

        await service.MigrateAsync([a, b, shared, Guid.NewGuid()]);
        var lines = (LogLines)service.Logger;
        // Only migration and seed lines are compared. B shares A's database and C shares the
        // host's, so each is expected to get only a seed once that database has been migrated. The
        // extra unknown id is expected to produce no line.
        Assert.Equal(
        [
            "Migrating schema for host database...", "Executing host database seed...",
            "Migrating schema for A tenant database...", "Executing A tenant database seed...",
            "Executing B tenant database seed...", "Executing C tenant database seed..."
        ], lines.Where(l => l.StartsWith("Migrating") || l.StartsWith("Executing")));
        // A repeat run over the same databases, whose dose unit counts below must not grow.
        await service.MigrateAsync([a, shared]);

        Assert.Equal(6, await CountDoseUnitsAsync(app, null));
        Assert.Equal(6, await CountDoseUnitsAsync(app, a));
        Assert.Equal(6, await CountDoseUnitsAsync(app, shared));
        Assert.True(File.Exists(own["Data Source=".Length..]));
    }

    /// <summary>
    /// Counts dose units while the tenant change is in effect; null means the host.
    /// </summary>
    private static async Task<long> CountDoseUnitsAsync(RisTestApplication app, Guid? tenantId)
    {
        using var tenant = app.Get<ICurrentTenant>().Change(tenantId);
        await using var scope = app.Services.CreateAsyncScope();
        return await scope.ServiceProvider.GetRequiredService<IRepository<DoseUnitEntity, int>>().GetCountAsync();
    }
}
