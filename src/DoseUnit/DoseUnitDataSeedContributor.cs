/*
 * Seeds the six standard radiation dose units into an empty table in one insert inside a unit of
 * work. If any row already exists, seeding is skipped entirely.
 */
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Melteria.Ris.DoseUnit;

public class DoseUnitDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    private readonly IRepository<DoseUnitEntity, int> _doseUnitRepository;

    public DoseUnitDataSeedContributor(IRepository<DoseUnitEntity, int> doseUnitRepository)
    {
        _doseUnitRepository = doseUnitRepository;
    }

    [UnitOfWork]
    public async Task SeedAsync(DataSeedContext context)
    {
        // A table holding even one row is left as it is, so missing units are never topped up.
        if (await _doseUnitRepository.GetCountAsync() > 0)
        {
            return; // Data already seeded
        }

        // The IDs are fixed at 1 to 6 and each sort order equals its ID, so millisievert sorts
        // first and gray last.
        var doseUnits = new[]
        {
            new DoseUnitEntity(1, "MilliSievert", "mSv", "Millisievert - unit of equivalent dose", true, 1),
            new DoseUnitEntity(2, "MilliGray", "mGy", "Milligray - unit of absorbed dose", true, 2),
            new DoseUnitEntity(3, "MicroSievert", "μSv", "Microsievert - unit of equivalent dose", true, 3),
            new DoseUnitEntity(4, "MicroGray", "μGy", "Microgray - unit of absorbed dose", true, 4),
            new DoseUnitEntity(5, "Sievert", "Sv", "Sievert - unit of equivalent dose", true, 5),
            new DoseUnitEntity(6, "Gray", "Gy", "Gray - unit of absorbed dose", true, 6)
        };

        // autoSave persists the six rows as part of this call.
        await _doseUnitRepository.InsertManyAsync(doseUnits, autoSave: true);
    }
}
