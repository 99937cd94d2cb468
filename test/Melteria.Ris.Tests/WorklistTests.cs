/*
 * Integration tests for worklist items attached to an order service: value-object identifiers,
 * adding and removing items, filtered search, result delivery and study-status updates. Each async
 * test starts its own RisTestApplication through StartWithServiceAsync and disposes it with await
 * using. Writes go through UnitOfWorkAsync so they are committed before later reads through
 * app.Get. Event recorders are registered before startup so the tests can check which local events
 * were published and in what order.
 */
using Melteria.Ris.Args;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Ris.Tests;

public class WorklistTests
{
    /// <summary>
    /// The three event recorders must be registered in configureServices, before the application
    /// starts; after startup the container is already built, so registering them later would not
    /// take effect.
    /// </summary>
    private static async Task<(RisTestApplication App, OrderServiceEntity Service)> StartWithServiceAsync(Guid? branchId = null)
    {
        var app = await RisTestApplication.StartAsync(configureServices: services =>
        {
            EventRecorder<OrderServiceWorklistAddedLocalEto>.Register(services);
            EventRecorder<OrderServiceWorklistRemovedLocalEto>.Register(services);
            EventRecorder<OrderServiceStatusUpdatedLocalEto>.Register(services);
        });
        // A null branchId assigns a.BranchId to itself, leaving the default branch unchanged; only
        // a given id moves the service to that branch.
        var service = await app.CreateOrderServiceAsync(a => a.BranchId = branchId ?? a.BranchId);
        return (app, service);
    }

    [Fact]
    public void An_accession_number_has_ten_digits_with_the_suffix_at_its_end()
    {
        // The third argument is an accession suffix: with 0 the whole number is ten random-looking
        // digits, and with 12 it is eight digits ending in "12".
        var plain = OrderServiceWorklistValueObject.Create(LateralityEnum.Left, "P-1", 0);
        var suffixed = OrderServiceWorklistValueObject.Create(LateralityEnum.Left, "P-1", 12);

        Assert.Matches("^[0-9]{10}$", plain.AccessionNumber);
        Assert.Matches("^[0-9]{8}12$", suffixed.AccessionNumber);
        // Both items share patient code "P-1", so the test expects the same DICOM patient id but
        // different study UIDs and study ids.
        Assert.NotEqual(plain.StudyUid, suffixed.StudyUid);
        Assert.Matches(@"^2\.25\.[0-9]{1,39}$", plain.StudyUid.Value);
        Assert.Equal(plain.DicomPatientId, suffixed.DicomPatientId);
        Assert.NotEqual(plain.DicomStudyId, suffixed.DicomStudyId);
        // Both ids must be 1 to 16 characters long.
        Assert.All([plain.DicomStudyId, plain.DicomPatientId], id => Assert.InRange(id.Length, 1, 16));
        Assert.Equal((WorkListItemStatusEnum.Scheduled, StudyStatus.Scheduled), (plain.WorkListItemStatus, plain.StudyStatus));
    }

    [Fact]
    public async Task Worklist_items_are_added_removed_and_read_with_their_service_and_announced()
    {
        var (app, service) = await StartWithServiceAsync();
        await using var _ = app;
        var kept = await app.AddWorklistItemAsync(service.Id);
        // Suffix 3 gives the second item an accession number distinct from the first, so the
        // lookup in the removal step finds exactly one item.
        var removed = await app.AddWorklistItemAsync(service.Id, 3);

        // The removal runs inside a unit of work so it is committed before the read-only manager
        // below looks the items up.
        await app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<IOrderServiceManager>();
            var entity = (await manager.GetAsync(service.Id)).Value;
            await manager.RemoveWorklistItemAsync(entity, entity.WorklistItems.Single(w => w.AccessionNumber == removed.AccessionNumber), false);
        });

        var manager = app.Get<IOrderServiceManager>();
        var read = (await manager.GetWorkListAsync(service.Id, kept.StudyUid.Value, kept.AccessionNumber)).Value;
        Assert.Equal((kept.AccessionNumber, service.Order.OrderCode, "P-100", "CT 1", WorkListItemStatusEnum.Scheduled, LateralityEnum.Left),
            (read.AccessionNumber, read.OrderCode, read.PatientCode, read.RoomName, read.Status, read.Laterality));
        // After removal, looking up the removed study and accession number must fail instead of
        // returning an item.
        Assert.True((await manager.GetWorkListAsync(service.Id, removed.StudyUid.Value, removed.AccessionNumber)).IsFailed);
        // Addition events are expected in the same order as the two AddWorklistItemAsync calls.
        Assert.Equal([kept.AccessionNumber, removed.AccessionNumber], app.Get<EventRecorder<OrderServiceWorklistAddedLocalEto>>().Select(e => e.AccessionNumber));
        var removal = app.Get<EventRecorder<OrderServiceWorklistRemovedLocalEto>>().Single();
        Assert.Equal((removed.StudyUid, service.Order.OrderId), (removal.StudyUid, removal.OrderId));
        // ABP's bus hands an event to the handlers of its base types too: a removal is no addition.
        Assert.IsNotAssignableFrom<OrderServiceWorklistAddedLocalEto>(removal);
    }

    [Fact]
    public async Task The_worklist_is_searched_by_day_branch_accession_number_study_and_patient()
    {
        var branchId = Guid.NewGuid();
        var (app, first) = await StartWithServiceAsync(branchId);
        await using var _ = app;
        // second keeps the default branch but has patient "P-200", while first and bare share
        // branchId; bare never gets a worklist item.
        var second = await app.CreateOrderServiceAsync(patientCode: "P-200");
        var bare = await app.CreateOrderServiceAsync(a => a.BranchId = branchId);
        var firstItem = await app.AddWorklistItemAsync(first.Id);
        var secondItem = await app.AddWorklistItemAsync(second.Id);
        var manager = app.Get<IOrderServiceManager>();

        async Task<List<Guid>> Search(WorkListFilteredQueryArgs args) =>
            (await manager.CreateWorkListFilteredQueryAsync(args)).Value.Select(x => x.OrderServiceId).ToList();

        // bare appears although it has no worklist item, so a branch search also returns services
        // without items; Order() makes the comparison independent of result order.
        Assert.Equal(new[] { first.Id, bare.Id }.Order(), (await Search(new() { BranchIds = [branchId] })).Order());
        // Every service here is created today, so a DateTo two days back excludes them all.
        Assert.Empty(await Search(new() { BranchIds = [branchId], DateTo = DateTime.UtcNow.Date.AddDays(-2) }));
        Assert.Equal([first.Id], await Search(new() { AccessionNumber = firstItem.AccessionNumber }));
        // The accession number "none" matches nothing, yet the study UID still returns second.
        Assert.Equal([second.Id], await Search(new() { AccessionNumber = "none", StudyUids = [secondItem.StudyUid.Value] }));
        Assert.Equal([second.Id], await Search(new() { PatientCodes = ["P-200"] }));
        // Here the same stale DateTo does not hide second, unlike the branch search above.
        Assert.Equal([second.Id], await Search(new() { PatientId = second.Patient.Id, PatientCode = "P-200", DateTo = DateTime.UtcNow.Date.AddDays(-2) }));
        Assert.Equal([second.Id], await Search(new() { PatientId = second.Patient.Id }));
        Assert.Equal([second.Id], await Search(new() { MobileNumberPatientIds = [second.Patient.Id] }));
        // An empty MobileNumberPatientIds list is an active filter that matches nothing, not a
        // missing filter.
        Assert.Empty(await Search(new() { MobileNumberPatientIds = [] }));
        var row = (await manager.CreateWorkListFilteredQueryAsync(new() { AccessionNumber = firstItem.AccessionNumber })).Value.Single();
        Assert.Equal((firstItem.StudyUid.Value, "Mona Adel", StudyStatus.Scheduled), (row.StudyUid, row.PatientName, row.StudyStatus));
    }

    [Fact]
    public async Task Results_are_delivered_and_delivering_to_others_needs_a_comment()
    {
        var (app, service) = await StartWithServiceAsync();
        await using var _ = app;
        var item = await app.AddWorklistItemAsync(service.Id);
        // Builds delivery arguments that differ only in the comment; DeliveredTo is Others in
        // both, the case that needs a comment.
        DeliverWorkListArgs Delivery(string? comment) => new()
        {
            OrderServiceId = service.Id, StudyUid = item.StudyUid.Value, AccessionNumber = item.AccessionNumber,
            DeliveredCD = true, DeliveredReport = true, DeliveredTo = DeliveredToEnum.Others, Comment = comment
        };

        // The refused call's result is kept for its error message; the second call, with a
        // comment, is the one that changes the item.
        var refused = await app.UnitOfWorkAsync(services => services.GetRequiredService<IOrderServiceManager>().DeliverWorkListListAsync(Delivery(null)));
        await app.UnitOfWorkAsync(services => services.GetRequiredService<IOrderServiceManager>().DeliverWorkListListAsync(Delivery("Handed to his brother")));

        Assert.Equal("A comment is required.", refused.Errors.Single().Message);
        var read = (await app.Get<IOrderServiceManager>().GetWorkListAsync(service.Id, item.StudyUid.Value, item.AccessionNumber)).Value;
        // DeliveredPrintedFilms is never set in the arguments, so it stays false.
        Assert.Equal((true, true, false, DeliveredToEnum.Others, "Handed to his brother"),
            (read.DeliveredCD, read.DeliveredReport, read.DeliveredPrintedFilms, read.DeliveredTo, read.Comment));
    }

    [Fact]
    public async Task A_study_status_moves_its_worklist_item_and_the_least_advanced_item_sets_the_service_status()
    {
        var (app, service) = await StartWithServiceAsync();
        await using var _ = app;
        var first = await app.AddWorklistItemAsync(service.Id);
        var second = await app.AddWorklistItemAsync(service.Id, 5);
        var userId = Guid.NewGuid();

        // The report path comes from the status name, so StudyStatus.Final gives
        // "/reports/Final.pdf".
        Task<FluentResults.Result<bool>> Move(OrderServiceWorklistValueObject item, StudyStatus status) => app.UnitOfWorkAsync(services =>
            services.GetRequiredService<IOrderServiceManager>().UpdateWorklistStudyStatusAsync(item.StudyUid.Value, item.AccessionNumber, status, $"/reports/{status}.pdf"));

        await Move(first, StudyStatus.Final);
        await Move(second, StudyStatus.InProgress);
        // This item was never added to any service, yet the test expects the update still to
        // succeed with Value true.
        Assert.True((await Move(OrderServiceWorklistValueObject.Create(LateralityEnum.None, "P-100", 0), StudyStatus.Final)).Value);
        await app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<IOrderServiceManager>();
            await manager.UpdateWorklistAssignmentAsync(second.StudyUid.Value, second.AccessionNumber, true, userId);
            await manager.UpdateWorklistSuspensionAsync(second.StudyUid.Value, second.AccessionNumber, true);
        });

        var entity = (await app.Get<IOrderServiceManager>().GetAsync(service.Id)).Value;
        var (done, going) = (entity.WorklistItems.Single(w => w.AccessionNumber == first.AccessionNumber), entity.WorklistItems.Single(w => w.AccessionNumber == second.AccessionNumber));
        // Final turns the first item's worklist status into Completed and sets its end time.
        Assert.Equal((WorkListItemStatusEnum.Completed, "/reports/Final.pdf", true), (done.WorkListItemStatus, done.ReportFilePath, done.EndDateTime != null));
        // An in-progress study leaves the item Scheduled in the worklist, while assignment and
        // suspension are stored as nullable flags.
        Assert.Equal((WorkListItemStatusEnum.Scheduled, StudyStatus.InProgress, (bool?)true, (Guid?)userId, (bool?)true),
            (going.WorkListItemStatus, going.StudyStatus, going.IsAssigned, going.AssignedUserId, going.IsSuspended));
        Assert.Equal(OrderServiceStatusEnum.InProgress, entity.OrderServiceStatus);
        // Trace: after the first item goes Final, the second is still Scheduled, so the service
        // stays Pending and no event is raised; the second item going InProgress makes the least
        // advanced item InProgress, giving one event, Pending to InProgress.
        Assert.Equal([(OrderServiceStatusEnum.Pending, OrderServiceStatusEnum.InProgress)],
            app.Get<EventRecorder<OrderServiceStatusUpdatedLocalEto>>().Select(e => (e.PreviousStatus, e.NewStatus)));
    }
}
