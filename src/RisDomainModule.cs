/*
 * Declares the modules this domain module depends on, which ABP initialises first. It also binds
 * ClinicTimeZoneOptions to the Ris:ClinicTimeZone configuration section.
 */
using Melteria.Ris.Scheduling;
using Melteria.Shared;
using Microsoft.Extensions.DependencyInjection;
using AbpEx.GeneralLedger;
using Melteria.Inventory;
using Melteria.CallCenter;
using Melteria.Invoicing;
using AbpExt.BranchAuthority;
using Volo.Abp;
using Volo.Abp.Domain;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris;

[DependsOn(
    typeof(sharedDomainModule),
    typeof(AbpDddDomainModule),
    typeof(RisDomainSharedModule),
    typeof(AbpExtBranchAuthorityModule)
)]
[DependsOn(typeof(GeneralLedgerDomainModule))]
[DependsOn(typeof(InventoryDomainModule))]
[DependsOn(typeof(CallCenterDomainModule))]
[DependsOn(typeof(InvoicingDomainModule))]
public class RisDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // If that section is missing, nothing is bound and the options keep their default values.
        Configure<ClinicTimeZoneOptions>(context.Services.GetConfiguration().GetSection("Ris:ClinicTimeZone"));
    }
}
