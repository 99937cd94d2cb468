using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Melteria.Ris.Data;

/* This is used if database provider does't define
 * IRisDbSchemaMigrator implementation.
 */
public class NullRisDbSchemaMigrator : IRisDbSchemaMigrator, ITransientDependency
{
    /// <summary>
    /// Does nothing, so seeding still runs when no schema migrator is registered.
    /// </summary>
    public Task MigrateAsync()
    {
        return Task.CompletedTask;
    }
}
