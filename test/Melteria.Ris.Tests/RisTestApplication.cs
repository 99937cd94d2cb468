using Melteria.Ris.Data;
using Melteria.Ris.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Users;

namespace Melteria.Ris.Tests;

/// <summary>
/// The module with its data layer, as the start joins it, on a SQLite database of its own; the
/// host schema is created and seeded.
/// </summary>
public sealed class RisTestApplication : IAsyncDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "ris-tests");

    private readonly IAbpApplicationWithInternalServiceProvider _application;

    private RisTestApplication(IAbpApplicationWithInternalServiceProvider application)
    {
        _application = application;
    }

    public IServiceProvider Services => _application.ServiceProvider;

    public static string NewConnectionString() => $"Data Source={Path.Combine(Folder, Guid.NewGuid() + ".db")}";

    public static async Task<RisTestApplication> StartAsync(Dictionary<string, string?>? settings = null, bool migrate = true,
        Action<IServiceCollection>? configureServices = null)
    {
        Directory.CreateDirectory(Folder);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Ris"] = NewConnectionString(),
            ["Abp:Telemetry:IsEnabled"] = "false"
        }).AddInMemoryCollection(settings ?? []).Build();
        var application = await AbpApplicationFactory.CreateAsync<RisEntityFrameworkCoreModule>(options =>
        {
            options.Services.ReplaceConfiguration(configuration);
            configureServices?.Invoke(options.Services);
        });
        await application.InitializeAsync();
        var app = new RisTestApplication(application);
        if (migrate)
        {
            await app.Get<RisDbMigrationService>().MigrateAsync([]);
        }

        return app;
    }

    /// <summary>
    /// Resolves from a scope of its own, so that reads see what earlier units of work saved.
    /// </summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public void SignIn(Guid? userId, string? name = "user")
    {
        var currentUser = (CurrentUser)Get<ICurrentUser>();
        currentUser.Id = userId;
        currentUser.Name = name;
    }

    /// <summary>
    /// Runs the work in a new scope, as one unit of work that saves when it ends.
    /// </summary>
    public async Task<T> UnitOfWorkAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = Services.CreateAsyncScope();
        var result = await work(scope.ServiceProvider);
        await scope.ServiceProvider.GetRequiredService<RisDbContext>().SaveChangesAsync();
        return result;
    }

    public Task UnitOfWorkAsync(Func<IServiceProvider, Task> work) =>
        UnitOfWorkAsync(async services => { await work(services); return true; });

    public async ValueTask DisposeAsync()
    {
        await _application.ShutdownAsync();
        _application.Dispose();
    }
}
