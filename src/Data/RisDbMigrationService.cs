/*
 * Brings the host database, then selected tenants, up to date. For each one, every schema migrator
 * runs first, and then data seeding runs in its own non-transactional unit of work. MigrateAsync
 * drives the whole sequence: the host always goes first, then each tenant whose ID the tenant
 * store can resolve, with the current tenant switched while its work runs. A set of connection
 * strings, kept across the tenant loop, stops a database from being migrated twice. The other
 * private helpers walk up from the working directory to a solution folder, find its
 * EntityFrameworkCore project and can launch the ABP CLI to create a first migration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Melteria.Ris.Data;

public class RisDbMigrationService : ITransientDependency
{
    public ILogger<RisDbMigrationService> Logger { get; set; }

    private readonly IDataSeeder _dataSeeder;
    /// <summary>
    /// Every implementation resolved here runs, in enumeration order, for the host and for each
    /// tenant that needs migration.
    /// </summary>
    private readonly IEnumerable<IRisDbSchemaMigrator> _dbSchemaMigrators;
    private readonly ITenantStore TenantStore;
    private readonly ICurrentTenant _currentTenant;

    public RisDbMigrationService(
        IDataSeeder dataSeeder,
        IEnumerable<IRisDbSchemaMigrator> dbSchemaMigrators,
        ITenantStore tenantStore, 
        ICurrentTenant currentTenant)
    {
        _dataSeeder = dataSeeder;
        _dbSchemaMigrators = dbSchemaMigrators;
        TenantStore = tenantStore;
        _currentTenant = currentTenant;

        // Log output is discarded unless a caller assigns another logger to the public property.
        Logger = NullLogger<RisDbMigrationService>.Instance;
    }

    public async Task MigrateAsync(List<System.Guid> tenantIds)
    {
        Logger.LogInformation("Started database migrations...");

        await MigrateDatabaseSchemaAsync();
        await SeedDataAsync();

        Logger.LogInformation($"Successfully completed host database migrations.");

        var tenants = new List<TenantConfiguration>();

        // The store may not resolve an ID; such IDs are dropped without a log entry.
        // AddIfNotContains keeps the same configuration from being listed twice.
        foreach (var tenantId in tenantIds)
        {
            var tenant = await TenantStore.FindAsync(tenantId);
            if (tenant != null)
                tenants.AddIfNotContains(tenant);
        }

        // Holds the connection strings whose databases were already migrated in this run. Tenants
        // with no connection strings of their own skip schema migration and are only seeded.
        var migratedDatabaseSchemas = new HashSet<string>();
        foreach (var tenant in tenants)
        {
            // Switching the current tenant makes the migrators and seeder below act on this
            // tenant, and disposing the scope restores the previous one.
            using (_currentTenant.Change(tenant.Id))
            {
                if (tenant.ConnectionStrings.Any())
                {
                    var tenantConnectionStrings = tenant.ConnectionStrings
                        .Select(x => x.Value.ToString())
                        .ToList();

                    // Migrates only when at least one connection string is new. If tenant A has
                    // {cs1} and tenant B has {cs1}, B is skipped. If B has {cs1, cs2}, B migrates
                    // again and cs2 is added.
                    if (!migratedDatabaseSchemas.IsSupersetOf(tenantConnectionStrings))
                    {
                        await MigrateDatabaseSchemaAsync(tenant);

                        migratedDatabaseSchemas.AddIfNotContains(tenantConnectionStrings);
                    }
                }
                await SeedDataAsync(tenant);
            }

            Logger.LogInformation($"Successfully completed {tenant.Name} tenant database migrations.");
        }

        Logger.LogInformation("Successfully completed all database migrations.");
        Logger.LogInformation("You can safely end this process...");
    }

    private async Task MigrateDatabaseSchemaAsync(TenantConfiguration? tenant = null)
    {
        Logger.LogInformation(
            $"Migrating schema for {(tenant == null ? "host" : tenant.Name + " tenant")} database...");

        foreach (var migrator in _dbSchemaMigrators)
        {
            await migrator.MigrateAsync();
        }
    }

    private async Task SeedDataAsync(TenantConfiguration? tenant = null)
    {
        Logger.LogInformation($"Executing {(tenant == null ? "host" : tenant.Name + " tenant")} database seed...");

        // Host seeding passes a null tenant ID. The unit of work is non-transactional with
        // ReadCommitted isolation.
        await _dataSeeder.SeedInSeparateUowAsync(tenant?.Id, new AbpUnitOfWorkOptions(
            isTransactional: false,
            isolationLevel: IsolationLevel.ReadCommitted), true
        );
    }

    /// <summary>
    /// Returns true only when three things hold: the EntityFrameworkCore project is found, it has
    /// no Migrations folder, and the CLI process starts. A missing solution folder yields false
    /// without logging. A failed launch is logged as a warning and also yields false.
    /// </summary>
    private bool AddInitialMigrationIfNotExist()
    {
        try
        {
            if (!DbMigrationsProjectExists())
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }

        try
        {
            if (!MigrationsFolderExists())
            {
                AddInitialMigration();
                return true;
            }

            return false;
        }
        catch (Exception e)
        {
            Logger.LogWarning("Couldn't determinate if any migrations exist : " + e.Message);
            return false;
        }
    }

    private bool DbMigrationsProjectExists()
    {
        var dbMigrationsProjectFolder = GetEntityFrameworkCoreProjectFolderPath();

        return dbMigrationsProjectFolder != null;
    }

    private bool MigrationsFolderExists()
    {
        var dbMigrationsProjectFolder = GetEntityFrameworkCoreProjectFolderPath();

        return dbMigrationsProjectFolder != null && Directory.Exists(Path.Combine(dbMigrationsProjectFolder, "Migrations"));
    }

    private void AddInitialMigration()
    {
        Logger.LogInformation("Creating initial migration...");

        string argumentPrefix;
        string fileName;

        // macOS and Linux run the command through bash with -c, and every other platform uses
        // cmd.exe with /C.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            argumentPrefix = "-c";
            fileName = "/bin/bash";
        }
        else
        {
            argumentPrefix = "/C";
            fileName = "cmd.exe";
        }

        var procStartInfo = new ProcessStartInfo(fileName,
            $"{argumentPrefix} \"abp create-migration-and-run-migrator \"{GetEntityFrameworkCoreProjectFolderPath()}\"\""
        );

        try
        {
            // The process is not awaited, so this returns as soon as it starts. Any start failure
            // is replaced by a generic exception.
            Process.Start(procStartInfo);
        }
        catch (Exception)
        {
            throw new Exception("Couldn't run ABP CLI...");
        }
    }

    private string? GetEntityFrameworkCoreProjectFolderPath()
    {
        var slnDirectoryPath = GetSolutionDirectoryPath();

        // Throws when no ancestor folder holds a .sln file. Directory.GetDirectories below also
        // throws if that folder has no src subfolder.
        if (slnDirectoryPath == null)
        {
            throw new Exception("Solution folder not found!");
        }

        var srcDirectoryPath = Path.Combine(slnDirectoryPath, "src");

        // Returns the first src subdirectory whose name ends in .EntityFrameworkCore, or null if
        // none does.
        return Directory.GetDirectories(srcDirectoryPath)
            .FirstOrDefault(d => d.EndsWith(".EntityFrameworkCore"));
    }

    private string? GetSolutionDirectoryPath()
    {
        var currentDirectory = new DirectoryInfo(Directory.GetCurrentDirectory());

        // Only the ancestors of the working directory are checked, up to the root, never the
        // working directory itself. Starting from /repo/src/App with a .sln in /repo, /repo/src is
        // tried first, then /repo is returned.
        while (currentDirectory != null && Directory.GetParent(currentDirectory.FullName) != null)
        {
            currentDirectory = Directory.GetParent(currentDirectory.FullName);

            if (currentDirectory != null && Directory.GetFiles(currentDirectory.FullName).FirstOrDefault(f => f.EndsWith(".sln")) != null)
            {
                return currentDirectory.FullName;
            }
        }

        return null;
    }
}
