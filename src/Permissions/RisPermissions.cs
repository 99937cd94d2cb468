/*
 * Holds permission name constants; Cancel is "Ris.Orders.Cancel".
 */
namespace Melteria.Modules.Ris;

public static class RisPermissions
{
    public const string GroupName = "Ris";

    public static class Orders
    {
        public const string Cancel = GroupName + ".Orders.Cancel";
    }
}
