/*
 * Holds the connection string name, plus a settable table prefix and a schema that defaults to
 * null.
 */
namespace Melteria.Ris;

public static class RisDbProperties
{
    public const string ConnectionStringName = "Ris";
    public static string DbTablePrefix { get; set; } = "Ris";
    public static string? DbSchema { get; set; } = null;
}
