/*
 * Checks the patient dose repository's per-patient, per-year, per-order and per-unit queries
 * against one fixed set of records. Records are inserted in one unit of work, and one of them is
 * moved into this year and changed in a second. The queries then run on the stored result, so
 * every expected number below counts that record with its new values.
 */
using Melteria.Ris.PatientDoseBalance;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Ris.Tests;

public class DoseBalanceTests
{
    [Fact]
    public async Task Dose_records_are_read_per_patient_year_order_and_unit()
    {
        await using var app = await RisTestApplication.StartAsync();
        Guid patientId = Guid.NewGuid(), orderId = Guid.NewGuid();
        var thisYear = DateTime.UtcNow.Year;
        // Every record made here belongs to the same patient and is dated March 1 of the given
        // year, so the year alone decides which year query sees it.
        PatientDoseBalanceEntity Dose(decimal value, int unitId, int year, Guid order) =>
            new(Guid.NewGuid(), patientId, "P-1", "Patient", value, unitId, new DateTime(year, 3, 1), "CT", order, "O-1");
        // This record starts last year with 9 in unit 1, so it is counted only after the next unit
        // of work moves it.
        var moved = Dose(9, 1, thisYear - 1, Guid.NewGuid());
        await app.UnitOfWorkAsync(services => services.GetRequiredService<IPatientDoseBalanceRepository>().InsertManyAsync(
        [
            Dose(2.5m, 1, thisYear, orderId), Dose(1.5m, 1, thisYear, Guid.NewGuid()), Dose(4, 2, thisYear, orderId),
            moved, new(Guid.NewGuid(), Guid.NewGuid(), "P-2", "Other", 7, 1, new DateTime(thisYear, 5, 1), "CT", orderId, "O-2")
        ]));
        await app.UnitOfWorkAsync(async services =>
        {
            var repository = services.GetRequiredService<IPatientDoseBalanceRepository>();
            var record = await repository.GetAsync(moved.Id);
            // It moves into January of this year and becomes 3 in unit 2. The assertions only hold
            // if these tracked changes are saved without an UpdateAsync call.
            record.UpdateDoseDate(new DateTime(thisYear, 1, 2));
            record.UpdateDose(3, 2);
        });

        var repository = app.Get<IPatientDoseBalanceRepository>();
        // 2.5 + 1.5 + 4 + 3 = 11: the moved record now counts with its new value, and the other
        // patient's 7 is left out.
        Assert.Equal(11m, await repository.GetTotalDoseForPatientInYearAsync(patientId, thisYear));
        // Unit 1 is read as mSv (2.5 + 1.5) and unit 2 as mGy (4 + 3).
        Assert.Equal(new Dictionary<string, decimal> { ["mSv"] = 4, ["mGy"] = 7 },
            await repository.GetDoseTotalsByUnitForPatientInYearAsync(patientId, thisYear));
        Assert.Equal(4, (await repository.GetPatientDoseBalancesForCurrentYearAsync(patientId)).Count);
        // It is empty because the patient's only record from last year was moved.
        Assert.Empty(await repository.GetPatientDoseBalancesByPatientIdAsync(patientId, thisYear - 1));
        var byOrder = await repository.GetPatientDoseBalancesByOrderIdAsync(orderId);
        // The order query is not limited to one patient, so the other patient's 7 in unit 1 adds
        // the second mSv.
        Assert.Equal(["mGy", "mSv", "mSv"], byOrder.Select(x => x.DoseUnit.Symbol).Order());
    }
}
