// Stand-ins for the maker's other modules, which this module depends on but which are not
// available: empty modules, plus the two members of their code that this project calls.
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Users;

namespace Melteria.Shared
{
    public class sharedDomainModule : AbpModule;
}

namespace AbpEx.GeneralLedger
{
    public class GeneralLedgerDomainModule : AbpModule;
}

namespace Melteria.Inventory
{
    public class InventoryDomainModule : AbpModule;
}

namespace Melteria.CallCenter
{
    public class CallCenterDomainModule : AbpModule;
}

namespace Melteria.Invoicing
{
    public class InvoicingDomainModule : AbpModule;
}

namespace AbpExt.BranchAuthority
{
    public class AbpExtBranchAuthorityModule : AbpModule;
}

namespace AbpExt.BranchAuthority.Abstractions
{
    public interface IBranchAuthorityStore
    {
        /// <summary>
        /// The branches a user may work in, keyed by branch id, with the branch name.
        /// </summary>
        Task<Dictionary<Guid, string>> GetUserAuthorityBranchConfigurationsAsync(Guid userId);
    }

    /// <summary>
    /// Reads "BranchAuthority:{userId}:{branchId}" = branch name from configuration.
    /// </summary>
    public class ConfigurationBranchAuthorityStore(IConfiguration configuration) : IBranchAuthorityStore, ITransientDependency
    {
        public Task<Dictionary<Guid, string>> GetUserAuthorityBranchConfigurationsAsync(Guid userId)
        {
            return Task.FromResult(configuration.GetSection($"BranchAuthority:{userId}").GetChildren()
                .ToDictionary(branch => Guid.Parse(branch.Key), branch => branch.Value ?? string.Empty));
        }
    }
}

namespace Melteria.Masterdata.Enums
{
    public enum InputTypeEnum
    {
        Text,
        Number,
        Date,
        Select,
        Checkbox
    }
}

namespace Melteria.Masterdata.Common
{
    public record CurrentUserEto(Guid? Id, string? Name);
}

namespace Melteria.Masterdata.Extensions
{
    using Melteria.Masterdata.Common;

    public static class CurrentUserExtensions
    {
        public static CurrentUserEto ToCustomCurrentUser(this ICurrentUser currentUser) => new(currentUser.Id, currentUser.Name);
    }
}
