/*
 * Contract for a step that migrates a database schema asynchronously.
 */
using System.Threading.Tasks;

namespace Melteria.Ris.Data;

public interface IRisDbSchemaMigrator
{
    Task MigrateAsync();
}
