/*
 * Exercises the user shift manager and the refund reason manager on a migrated SQLite database.
 * Each change runs in its own unit of work, so every step reloads what the previous one saved. A
 * shift goes from opened, through closing with a counted amount, to a settled variance. A new
 * shift is opened only after the active one has been closed.
 */
using Melteria.Ris.Args.Refund;
using Melteria.Ris.Enums;
using Melteria.Ris.RefundReasons;
using Melteria.Ris.UserShift;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Ris.Tests;

public class ShiftAndRefundTests
{
    [Fact]
    public async Task A_users_shift_is_opened_once_found_by_dates_closed_with_its_variance_and_settled()
    {
        await using var app = await RisTestApplication.StartAsync();
        var userId = Guid.NewGuid();
        // Asking twice for an active shift yields the same shift, as checked below.
        var opened = await app.UnitOfWorkAsync(services => services.GetRequiredService<UserShiftManager>().EnsureActiveShiftAsync(userId));
        var again = await app.UnitOfWorkAsync(services => services.GetRequiredService<UserShiftManager>().EnsureActiveShiftAsync(userId));
        var unknown = Guid.NewGuid();

        await app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<UserShiftManager>();
            // Closing with a total of 1000 and 950 counted gives a variance of 950 - 1000 = -50.
            await manager.EndShiftAsync((await manager.GetAsync(opened.Id)).Value, 1000, countedAmount: 950);
        });
        await app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<UserShiftManager>();
            await manager.SettleVarianceAsync((await manager.GetAsync(opened.Id)).Value);
        });
        // A shift never stored and closed without a counted amount; only the in-memory entity is
        // checked, and its variance stays null.
        var uncounted = UserShiftEntity.CreateNew(userId);
        await app.Get<UserShiftManager>().EndShiftAsync(uncounted, 500);

        var manager = app.Get<UserShiftManager>();
        Assert.Equal(opened.Id, again.Id);
        var closed = (await manager.GetAsync(opened.Id)).Value;
        Assert.Equal((ShiftStatusEnum.Closed, 1000m, (decimal?)950m, (decimal?)-50m, true),
            (closed.Status, closed.TotalAmount, closed.CountedAmount, closed.VarianceAmount, closed.VarianceSettled));
        Assert.Null(uncounted.VarianceAmount);
        Assert.Equal($"UserShift {unknown} was not found.", (await manager.GetAsync(unknown)).Errors.Single().Message);
        var today = DateTime.UtcNow.Date;
        // The date range is given as yyyy-MM-dd strings; with an unparseable from date and no to
        // date, the user's shift is still returned.
        Assert.Single((await manager.CreateFilteredQuery(userId, $"{today:yyyy-MM-dd}", $"{today.AddDays(1):yyyy-MM-dd}")).Value);
        Assert.Empty((await manager.CreateFilteredQuery(userId, $"{today.AddDays(-3):yyyy-MM-dd}", $"{today.AddDays(-2):yyyy-MM-dd}")).Value);
        Assert.Single((await manager.CreateFilteredQuery(userId, "not a date", null)).Value);
        // With the first shift closed, ensuring an active shift opens a different one.
        var reopened = await app.UnitOfWorkAsync(services => services.GetRequiredService<UserShiftManager>().EnsureActiveShiftAsync(userId));
        Assert.NotEqual(opened.Id, reopened.Id);
    }

    [Fact]
    public async Task A_patients_refund_reason_is_recorded()
    {
        await using var app = await RisTestApplication.StartAsync();
        var args = new CreateReasonsArgs
        {
            Id = Guid.NewGuid(), PatientId = Guid.NewGuid(), PatientName = "Mona Adel", ReasonId = Guid.NewGuid(),
            Reason = "Service not done", Comment = "Machine down", Amount = new Money(250, Currency.Egp)
        };

        // Created through the manager in one unit of work and read back through a repository in
        // another scope, so the values come from the database.
        await app.UnitOfWorkAsync(services => services.GetRequiredService<IPatientRefundReasonManager>().CreateAsync(PatientRefundReasonsEntity.Create(args)));

        var read = await app.Get<IRepository<PatientRefundReasonsEntity, Guid>>().GetAsync(args.Id);
        Assert.Equal(("Service not done", "Machine down", 250m), (read.Reason, read.Comment, read.Amount.Amount));
    }
}
