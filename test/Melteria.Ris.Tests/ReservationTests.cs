/*
 * Runs the reservation manager against a freshly migrated SQLite database per test. The tests
 * cover creation and search, service updates, rescheduling, cancellation, deletion, status changes
 * and booking counts. Every change goes through InUnitOfWork, which resolves the manager in a new
 * scope and saves at its end. Every check reads back through a separate scope, so assertions see
 * only what was saved. Manager calls return a result: success carries Value, and the refusals seen
 * here come back as Errors with messages.
 */
using Melteria.Ris.Args.Order;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.EntityFrameworkCore;
using Melteria.Ris.Enums;
using Melteria.Ris.Reservation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Ris.Tests;

public class ReservationTests
{
    /// <summary>
    /// Each call runs in its own scope and ends with its own save, so consecutive calls act like
    /// separate requests and entities are fetched again inside each call.
    /// </summary>
    private static Task<T> InUnitOfWork<T>(RisTestApplication app, Func<IReservationManager, Task<T>> work) =>
        app.UnitOfWorkAsync(services => work(services.GetRequiredService<IReservationManager>()));

    /// <summary>
    /// Resolves the manager through app.Get, a fresh scope, and unwraps the result, so it reflects
    /// the database after the last save.
    /// </summary>
    private static async Task<ReservationEntity> ReadAsync(RisTestApplication app, Guid id) => (await app.Get<IReservationManager>().GetAsync(id)).Value;

    /// <summary>
    /// Copies a stored service's identity and names into update args, using one price for both
    /// patient and total.
    /// </summary>
    private static CreateReservationServiceArgs ServiceArgs(ReservationServiceEntity service, decimal patientPrice) => new()
    {
        Id = service.Id, ReservationId = service.ReservationId, RoomId = service.RoomId, RoomName = service.RoomName, ServiceId = service.ServiceId,
        ServiceName = service.ServiceName, CoveragePlanServiceId = service.CoveragePlanServiceId, PatientPrice = patientPrice, TotalPrice = patientPrice
    };

    [Fact]
    public async Task Reservations_are_created_searched_in_the_users_branches_and_updated_with_their_services()
    {
        Guid userId = Guid.NewGuid(), branchId = Guid.NewGuid(), patientId = Guid.NewGuid();
        // The setting grants this user the given branch; together with SignIn below, searches are
        // limited to it, which is why elsewhere, in a random branch, is not returned.
        await using var app = await RisTestApplication.StartAsync(new() { [$"BranchAuthority:{userId}:{branchId}"] = "Heliopolis" });
        app.SignIn(userId);
        // one gets two services; the other reservations get one default service each.
        var one = TestData.NewReservation(branchId: branchId, patientId: patientId, services: [id => TestData.ReservationService(id), id => TestData.ReservationService(id)]);
        var two = TestData.NewReservation(branchId: branchId);
        var elsewhere = TestData.NewReservation();
        await InUnitOfWork(app, manager => manager.CreateAsync(one));
        await InUnitOfWork(app, manager => manager.CreateManyAsync([two, elsewhere]));
        var manager = app.Get<IReservationManager>();

        var today = DateTime.UtcNow.Date;
        // The range runs from today to tomorrow as yyyy-MM-dd strings and returns one and two with
        // their services loaded.
        var inBranches = (await manager.CreateFilteredQuery(new() { ReservationDateFrom = $"{today:yyyy-MM-dd}", ReservationDateTo = $"{today.AddDays(1):yyyy-MM-dd}" })).Value;
        Assert.Equal(new[] { one.Id, two.Id }.Order(), inBranches.Select(x => x.Id).ToList().Order());
        Assert.Equal(2, inBranches.Single(x => x.Id == one.Id).ResrvationServices.Count);
        // With the patient given, the count finds that patient's reservation although the date is
        // nine days back, while the same date alone on the next line finds nothing.
        Assert.Equal(1, (await manager.CreateFilteredCountQuery(new() { PatientId = patientId, ReservationDate = $"{today.AddDays(-9):yyyy-MM-dd}" })).Value.Count());
        Assert.Empty((await manager.CreateFilteredQuery(new() { ReservationDate = $"{today.AddDays(-9):yyyy-MM-dd}" })).Value);

        var kept = one.ResrvationServices[0];
        var added = TestData.ReservationService(one.Id);
        // The update lists the services to keep: kept stays with a new price of 650, added is
        // inserted at 200, and the second original service, left out, is gone afterwards.
        await InUnitOfWork(app, async m => await m.UpdateAsync((await m.GetAsync(one.Id)).Value, new UpdateReservationArgs
        {
            Services = [ServiceArgs(kept, 650), ServiceArgs(added, 200)], Comment = "Bring old films", Branch = new OrderValueObjectArgs { Id = branchId, Name = "Heliopolis 2" }
        }));
        var updated = await ReadAsync(app, one.Id);
        Assert.Equal(new[] { (kept.Id, 650m), (added.Id, 200m) }.OrderBy(x => x.Item1), updated.ResrvationServices.Select(s => (s.Id, s.PatientPrice)).OrderBy(x => x.Item1));
        Assert.Equal(("Bring old films", "Heliopolis 2", ReservationStatusEnum.Registered), (updated.Comment, updated.Branch.Name, updated.Status));

        var created = TestData.NewReservation();
        // UpdateManyAsync takes pairs: an empty Services list empties two, and created, which was
        // never stored, is found afterwards with its code.
        await InUnitOfWork(app, async m => await m.UpdateManyAsync([((await m.GetAsync(two.Id)).Value, new UpdateReservationArgs { Services = [] }), (created, new UpdateReservationArgs())]));
        var emptied = await ReadAsync(app, two.Id);
        // Emptied of services, the reservation is still readable but carries the Deleted status.
        Assert.Equal((ReservationStatusEnum.Deleted, 0), (emptied.Status, emptied.ResrvationServices.Count));
        Assert.Equal(created.Code, (await ReadAsync(app, created.Id)).Code);
    }

    [Fact]
    public async Task A_reservation_is_rescheduled_until_past_rescheduled_cancelled_with_a_reason_and_deleted()
    {
        await using var app = await RisTestApplication.StartAsync();
        var (moved, cancelled, deleted) = (TestData.NewReservation(), TestData.NewReservation(), TestData.NewReservation());
        await InUnitOfWork(app, manager => manager.CreateManyAsync([moved, cancelled, deleted]));
        // The deposit is stored straight through the repository, so the test can show that
        // deleting its reservation leaves the payment and its 150 in place.
        var deposit = ReservationPaymentEntity.Create(Guid.NewGuid(), deleted.Id, new Money(150, Currency.Egp), PaymentMethodEnum.Cash, null);
        await app.UnitOfWorkAsync(services => services.GetRequiredService<IRepository<ReservationPaymentEntity, Guid>>().InsertAsync(deposit));
        var newDate = DateTime.UtcNow.Date.AddDays(3).AddHours(9);
        var unknown = Guid.NewGuid();

        // Each step reloads the reservation in its own unit of work, so the refused reschedule
        // sees the cancellation already saved.
        var rescheduled = await InUnitOfWork(app, async m => await m.RescheduleAsync((await m.GetAsync(moved.Id)).Value, newDate));
        await InUnitOfWork(app, async m => await m.CancelAsync((await m.GetAsync(cancelled.Id)).Value, ReservationCancellationReasonValueObject.Create(Guid.NewGuid(), "Travelling", "")));
        // Returns a failed result instead of throwing; its message is checked below.
        var refused = await InUnitOfWork(app, async m => await m.RescheduleAsync((await m.GetAsync(cancelled.Id)).Value, newDate));
        var missing = await InUnitOfWork(app, m => m.DeleteAsync(unknown));
        await InUnitOfWork(app, m => m.DeleteAsync(deleted.Id));

        Assert.True(rescheduled.IsSuccess);
        var read = await ReadAsync(app, moved.Id);
        // Rescheduling moves the date and sets Rescheduled on both the reservation and its single
        // service.
        Assert.Equal((newDate, ReservationStatusEnum.Rescheduled, ReservationStatusEnum.Rescheduled), (read.ReservationDate, read.Status, read.ResrvationServices.Single().Status));
        var cancelledRead = await ReadAsync(app, cancelled.Id);
        // Cancelling stores the reason and marks the reservation and its service Deleted.
        Assert.Equal((ReservationStatusEnum.Deleted, "Travelling", ReservationStatusEnum.Deleted),
            (cancelledRead.Status, cancelledRead.CancellationReason!.ReasonText, cancelledRead.ResrvationServices.Single().Status));
        Assert.Equal("The reservation cannot be rescheduled.", refused.Errors.Single().Message);
        Assert.Equal($"Reservation {unknown} does not exist.", missing.Errors.Single().Message);
        // Deletion is soft: the repository no longer sees the row, but with query filters ignored
        // it is still there with IsDeleted set.
        Assert.False(await app.Get<IRepository<ReservationEntity, Guid>>().AnyAsync(x => x.Id == deleted.Id));
        Assert.Equal(150, (await app.Get<IRepository<ReservationPaymentEntity, Guid>>().GetAsync(deposit.Id)).Amount.Amount);
        Assert.True((await app.Get<RisDbContext>().Set<ReservationEntity>().IgnoreQueryFilters().SingleAsync(x => x.Id == deleted.Id)).IsDeleted);
    }

    [Fact]
    public async Task Statuses_move_forward_for_one_or_many_reset_back_and_follow_an_orders_services()
    {
        await using var app = await RisTestApplication.StartAsync();
        var single = TestData.NewReservation();
        var pair = TestData.NewReservation(services: [id => TestData.ReservationService(id), id => TestData.ReservationService(id)]);
        await InUnitOfWork(app, manager => manager.CreateManyAsync([single, pair]));
        var (first, second) = (pair.ResrvationServices[0], pair.ResrvationServices[1]);
        // Renders the reservation status followed by its services' statuses, with the first
        // service always listed first, so expectations can be written as strings.
        async Task<string> StatusOf(Guid id)
        {
            var read = await ReadAsync(app, id);
            return $"{read.Status}: {string.Join(", ", read.ResrvationServices.OrderBy(s => s.Id == first.Id ? 0 : 1).Select(s => s.Status))}";
        }

        await InUnitOfWork(app, m => m.UpdateStatusAsync(single.Id, ReservationStatusEnum.CancelRequested));
        // This move to Rescheduled does not replace CancelRequested, as the next line shows;
        // ResetStatusAsync brings it back.
        await InUnitOfWork(app, m => m.UpdateStatusAsync(single.Id, ReservationStatusEnum.Rescheduled));
        Assert.Equal("CancelRequested: CancelRequested", await StatusOf(single.Id));
        await InUnitOfWork(app, m => m.ResetStatusAsync(single.Id, ReservationStatusEnum.Registered));
        Assert.Equal("Registered: Registered", await StatusOf(single.Id));

        // Only services whose ServiceId is listed change: first moves, while second and single's
        // service keep Registered. The reservation stays Registered while one of its services has
        // not moved.
        await InUnitOfWork(app, m => m.UpdateManyStatusAsync([pair.Id, single.Id], [first.ServiceId], ReservationStatusEnum.CancelRequested));
        Assert.Equal("Registered: CancelRequested, Registered", await StatusOf(pair.Id));
        Assert.StartsWith("Registered:", await StatusOf(single.Id));
        // Once the last service of pair reaches CancelRequested, the reservation follows.
        await InUnitOfWork(app, m => m.ChangeOrderReservationsStatusAsync([(pair.Id, second.ServiceId)], ReservationStatusEnum.CancelRequested));
        Assert.Equal("CancelRequested: CancelRequested, CancelRequested", await StatusOf(pair.Id));
        // Resetting one service brings the reservation back to Registered, and the other service
        // keeps its status.
        await InUnitOfWork(app, m => m.ResetOrderReservationsStatusAsync([(pair.Id, first.ServiceId)]));
        Assert.Equal("Registered: Registered, CancelRequested", await StatusOf(pair.Id));
    }

    [Fact]
    public async Task Bookings_are_counted_per_room_day_and_per_clinic_hour_and_a_performers_day()
    {
        // Counts use the clinic's Cairo day and hours; in winter that is UTC+2, so 07:30 UTC is
        // hour 9 and 22:30 UTC is hour 0 of the next clinic day.
        await using var app = await RisTestApplication.StartAsync(new() { ["Ris:ClinicTimeZone:TimeZoneId"] = "Africa/Cairo" });
        Guid roomId = Guid.NewGuid(), serviceId = Guid.NewGuid(), performerId = Guid.NewGuid();
        // Each reservation has two services in the same room; only the first has serviceId and the
        // optional performer.
        ReservationEntity At(DateTime utc, Guid? performer = null) => TestData.NewReservation(utc,
            services: [id => TestData.ReservationService(id, roomId, serviceId, performer), id => TestData.ReservationService(id, roomId)]);
        var morning = At(new DateTime(2026, 12, 14, 7, 30, 0, DateTimeKind.Utc), performerId);
        var alsoMorning = At(new DateTime(2026, 12, 14, 7, 45, 0, DateTimeKind.Utc));
        var afterMidnight = At(new DateTime(2026, 12, 13, 22, 30, 0, DateTimeKind.Utc), performerId);
        var cancelled = At(new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc));
        var nextDay = At(new DateTime(2026, 12, 14, 22, 30, 0, DateTimeKind.Utc), performerId);
        await InUnitOfWork(app, m => m.CreateManyAsync([morning, alsoMorning, afterMidnight, cancelled, nextDay]));
        // cancelled is moved to Deleted, and none of the counts below include it.
        await InUnitOfWork(app, m => m.UpdateStatusAsync(cancelled.Id, ReservationStatusEnum.Deleted));
        var manager = app.Get<IReservationManager>();
        var noon = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);

        // The clinic day of noon holds morning, alsoMorning and afterMidnight, the last on the
        // previous UTC day, while nextDay falls on the following clinic day. Three reservations,
        // each with two services in the room, count 3, so the count is per reservation.
        Assert.Equal(new Dictionary<Guid, int> { [roomId] = 3 }, (await manager.GetRoomReservationsCountAsync([roomId], noon.Date)).Value);
        // Hour 9 has morning at 09:30 and alsoMorning at 09:45 local time, and hour 0 has
        // afterMidnight at 00:30.
        Assert.Equal(new Dictionary<int, int> { [9] = 2, [0] = 1 }, (await manager.GetRoomHourCountsAsync(roomId, noon)).Value);
        // The last argument leaves a reservation out: without alsoMorning, hour 9 has only
        // morning.
        Assert.Equal(new Dictionary<int, int> { [9] = 1, [0] = 1 }, (await manager.GetServiceHourCountsAsync(roomId, serviceId, noon, alsoMorning.Id)).Value);
        // The performer is on morning, afterMidnight and nextDay; the first two share the clinic
        // day, giving 2, and 1 once morning is excluded.
        Assert.Equal(2, (await manager.GetPerformerDayCountAsync(roomId, performerId, noon)).Value);
        Assert.Equal(1, (await manager.GetPerformerDayCountAsync(roomId, performerId, noon, morning.Id)).Value);

        // Summer time starts at the clinic's midnight on 2026-04-24: its day begins at 01:00.
        var clockChange = At(new DateTime(2026, 4, 24, 6, 30, 0, DateTimeKind.Utc));
        var dayBefore = At(new DateTime(2026, 4, 23, 21, 30, 0, DateTimeKind.Utc), performerId);
        await InUnitOfWork(app, m => m.CreateManyAsync([clockChange, dayBefore]));
        // dayBefore, at 21:30 UTC, is 23:30 on the previous clinic day at the winter offset, so
        // the day of the clock change holds only clockChange, at 09:30 local time.
        Assert.Equal(new Dictionary<int, int> { [9] = 1 }, (await manager.GetRoomHourCountsAsync(roomId, clockChange.ReservationDate)).Value);
        Assert.Equal(1, (await manager.GetPerformerDayCountAsync(roomId, performerId, dayBefore.ReservationDate)).Value);
    }
}
