/*
 * Builds an ABP application from RisDbMigratorModule and initializes it, runs the migration
 * service over the tenant ids given on the command line, then shuts the application down. The
 * migration service is resolved only after InitializeAsync has run, and the EF Core module comes
 * in through the module's DependsOn.
 */
using Melteria.Ris.Data;
using Melteria.Ris.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Melteria.Ris.DbMigrator;

/// <summary>
/// Migrates and seeds the host database, then the database of each tenant id given as an argument.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        using var application = await AbpApplicationFactory.CreateAsync<RisDbMigratorModule>(options =>
        {
            // Settings files are looked up beside the executable, so the run does not depend on
            // the working directory it was started from.
            options.Configuration.BasePath = AppContext.BaseDirectory;
            options.Services.AddLogging(logging => logging.AddSimpleConsole(console => console.SingleLine = true));
        });
        await application.InitializeAsync();

        var migrationService = application.ServiceProvider.GetRequiredService<RisDbMigrationService>();
        migrationService.Logger = application.ServiceProvider.GetRequiredService<ILogger<RisDbMigrationService>>();
        // ToList parses every argument before MigrateAsync is called, so one argument that is not
        // a Guid throws FormatException and the call never happens; no arguments give an empty
        // list.
        await migrationService.MigrateAsync(args.Select(Guid.Parse).ToList());

        await application.ShutdownAsync();
    }
}

[DependsOn(typeof(RisEntityFrameworkCoreModule))]
public class RisDbMigratorModule : AbpModule;
