/*
 * Exposes a read-only code for any type that carries one.
 */
namespace Melteria.Ris;

public interface IHasCode
{
    string Code { get; }
}
