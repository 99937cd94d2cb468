using Microsoft.Extensions.Localization;

// Resource names are looked up under Melteria.Ris, the namespace of the embedded RisResource.resx.
[assembly: RootNamespace("Melteria.Ris")]

namespace Melteria.Ris.Localization;

public class RisResource
{
}
