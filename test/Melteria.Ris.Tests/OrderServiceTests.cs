/*
 * Tests IOrderServiceManager against the test application. It covers create, update, replace and
 * delete under the required-performer rule, filtered search, and cancellation. It also covers
 * procedure start, end and reset, plus grouping per branch, room and modality with a room's money
 * totals. Writes go through one unit of work per call, while reads mostly resolve the manager
 * directly. StartWithEventsAsync registers recorders for six local event types, so a test can read
 * back which events were published and in what order.
 */
using Melteria.Modules.Ris;
using Melteria.Ris.Args;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Ris.Tests;

public class OrderServiceTests
{
    /// <summary>
    /// Runs work with a manager resolved inside one unit of work.
    /// </summary>
    private static Task<T> InUnitOfWork<T>(RisTestApplication app, Func<IOrderServiceManager, Task<T>> work) =>
        app.UnitOfWorkAsync(services => work(services.GetRequiredService<IOrderServiceManager>()));

    /// <summary>
    /// Each recorder is a singleton that is also registered as the handler, so app.Get returns the
    /// same list the event bus filled.
    /// </summary>
    private static Task<RisTestApplication> StartWithEventsAsync() => RisTestApplication.StartAsync(configureServices: services =>
    {
        EventRecorder<OrderServiceCancelledLocalEto>.Register(services);
        EventRecorder<OrderServiceWorklistCancelledLocalEto>.Register(services);
        EventRecorder<OrderServiceWorklistAddedLocalEto>.Register(services);
        EventRecorder<OrderServiceWorklistRemovedLocalEto>.Register(services);
        EventRecorder<OrderServiceProcedureDateUpdatedLocalEto>.Register(services);
        EventRecorder<OrderServiceStatusUpdatedLocalEto>.Register(services);
    });

    [Fact]
    public async Task Order_services_are_created_read_updated_replaced_and_deleted_and_need_a_required_performer()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await app.CreateOrderAsync();
        var one = TestData.NewOrderService(order, a => a.ServiceComment = "With contrast");
        var two = TestData.NewOrderService(order, a => a.Id = Guid.NewGuid());
        var three = TestData.NewOrderService(order, a => a.Id = Guid.NewGuid());
        // Requires a performing physician but sets none, so every call that includes it is
        // refused.
        var unassigned = TestData.NewOrderService(order, a => { a.Id = Guid.NewGuid(); a.RequiredPerformingPhysician = true; a.ServiceName = "MRI Knee"; });
        var physicianId = Guid.NewGuid();

        var refused = await InUnitOfWork(app, manager => manager.CreateAsync(unassigned));
        // The whole batch is refused: the check below finds only one and two, and two is created
        // again on its own next.
        var refusedMany = await InUnitOfWork(app, manager => manager.CreateManyAsync([two, unassigned]));
        await InUnitOfWork(app, manager => manager.CreateAsync(one));
        await InUnitOfWork(app, manager => manager.CreateManyAsync([two]));
        // Loads and updates in the same unit of work, setting Stat and a performer.
        await InUnitOfWork(app, async manager =>
            await manager.UpdateAsync((await manager.GetAsync(one.Id)).Value, new UpdateOrderServiceArgs { Stat = true, PerformingPhysicianId = physicianId, PerformingPhysicianName = "Dr. Omar" }));

        var manager = app.Get<IOrderServiceManager>();
        Assert.Equal("PerformingPhysician is required for the service 'MRI Knee'.", refused.Errors.Single().Message);
        Assert.True(refusedMany.IsFailed);
        // Both sides are sorted, so the order GetByOrderIdAsync returns is not relied on.
        Assert.Equal(new[] { one.Id, two.Id }.Order(), (await manager.GetByOrderIdAsync(order.Id)).Select(x => x.Id).Order());
        Assert.Equal("With contrast", (await manager.GetOrderServicesCommentAsync(one.Id)).Value);
        var updated = (await manager.GetAsync(one.Id)).Value;
        Assert.Equal((true, physicianId), (updated.Stat, updated.PerformingPhysician.PerformingPhysicianId));

        // Replacement is refused too when a service lacks its required performer.
        Assert.True((await InUnitOfWork(app, m => m.UpdateManyAsync(order.Id, [unassigned]))).IsFailed);
        // UpdateManyAsync replaces the order's whole set: afterwards one and two are gone and only
        // three remains.
        await InUnitOfWork(app, m => m.UpdateManyAsync(order.Id, [three]));
        Assert.Equal([three.Id], (await manager.GetByOrderIdAsync(order.Id)).Select(x => x.Id));
        await InUnitOfWork(app, m => m.DeleteManyAsync([three.Id]));
        Assert.Empty(await manager.GetByOrderIdAsync(order.Id));
    }

    [Fact]
    public async Task Order_services_are_searched_by_their_own_fields_and_their_orders_patient()
    {
        await using var app = await RisTestApplication.StartAsync();
        var roomId = Guid.NewGuid();
        // wanted and cancelled share a room; the third service keeps the helper's defaults.
        var wanted = await app.CreateOrderServiceAsync(a => { a.Stat = true; a.RoomId = roomId; a.ProviderName = "Ahmed Clinic"; });
        var cancelled = await app.CreateOrderServiceAsync(a => { a.RoomId = roomId; a.OrderServiceStatus = OrderServiceStatusEnum.Cancelled; });
        await app.CreateOrderServiceAsync();
        var item = await app.AddWorklistItemAsync(wanted.Id);
        var manager = app.Get<IOrderServiceManager>();

        async Task<List<Guid>> Search(OrderServiceCreateFilteredQueryArgs args) => (await manager.CreateFilteredQuery(args)).Value.Select(x => x.Id).ToList();

        Assert.Equal(2, (await Search(new() { Rooms = [roomId] })).Count);
        // Passing the cancel permission name is expected to leave the cancelled service out.
        Assert.Equal([wanted.Id], await Search(new() { Rooms = [roomId], CancelOrder = RisPermissions.Orders.Cancel }));
        Assert.Equal([wanted.Id], await Search(new() { Stat = true, BranchesCodes = [wanted.Branch.Id] }));
        // A lower-case pattern with wildcards is expected to find wanted through the provider name
        // set on it.
        Assert.Equal([wanted.Id], await Search(new() { DoctorName = "%ahmed%" }));
        // The accession number comes from the worklist item added to wanted.
        Assert.Equal([wanted.Id], await Search(new() { AccessionNumber = item.AccessionNumber }));
        Assert.Equal([cancelled.Id], await Search(new() { PatientId = cancelled.Patient.Id, ServiceList = [cancelled.ServiceId] }));
        // All three match, so the helper gives every service the same patient code and name.
        Assert.Equal(3, (await Search(new() { PatientCode = "P-100", PatientName = "Mona Adel" })).Count);
    }

    [Fact]
    public async Task Cancelling_order_services_deletes_them_and_their_worklist_items_and_announces_each()
    {
        await using var app = await StartWithEventsAsync();
        var one = await app.CreateOrderServiceAsync();
        var many = new[] { await app.CreateOrderServiceAsync(), await app.CreateOrderServiceAsync() };
        await app.AddWorklistItemAsync(one.Id);
        // one gets two worklist items, many[1] gets one, and many[0] gets none.
        await app.AddWorklistItemAsync(one.Id, 7);
        await app.AddWorklistItemAsync(many[1].Id);
        var reason = OrderServiceCancellationReasonValueObject.Create(Guid.NewGuid(), "Wrong service", "");

        await InUnitOfWork(app, async manager => await manager.CancelAsync((await manager.GetAsync(one.Id)).Value, reason));
        await InUnitOfWork(app, async manager => await manager.CancelManyAsync(
            [(await manager.GetAsync(many[0].Id)).Value, (await manager.GetAsync(many[1].Id)).Value], reason));

        foreach (var id in new[] { one.Id, many[0].Id, many[1].Id })
        {
            var service = (await app.Get<IOrderServiceManager>().GetAsync(id)).Value;
            // Cancelling leaves the status Deleted, not Cancelled, and keeps the reason text.
            Assert.Equal((OrderServiceStatusEnum.Deleted, "Wrong service"), (service.OrderServiceStatus, service.CancellationReason.ReasonText));
            Assert.All(service.WorklistItems, item => Assert.Equal(WorkListItemStatusEnum.Deleted, item.WorkListItemStatus));
        }
        // One cancellation event per service, in call order.
        Assert.Equal([one.Id, many[0].Id, many[1].Id], app.Get<EventRecorder<OrderServiceCancelledLocalEto>>().Select(e => e.OrderServiceId));
        // One worklist event per worklist item: one appears twice, and many[0], with no items, not
        // at all.
        Assert.Equal([one.Id, one.Id, many[1].Id], app.Get<EventRecorder<OrderServiceWorklistCancelledLocalEto>>().Select(e => e.OrderServiceId));
    }

    [Fact]
    public async Task A_procedure_starts_and_ends_once_and_resets()
    {
        await using var app = await StartWithEventsAsync();
        var service = await app.CreateOrderServiceAsync();
        var manager = app.Get<IOrderServiceManager>();

        // Starting again while already started returns false; resetting twice does the same below.
        Assert.True((await manager.UpdateOrderServiceStartProcedureAsync(service.Id)).Value);
        Assert.False((await manager.UpdateOrderServiceStartProcedureAsync(service.Id)).Value);
        Assert.True((await manager.UpdateOrderServiceEndProcedureAsync(service.Id)).Value);
        var ended = (await app.Get<IOrderServiceManager>().GetAsync(service.Id)).Value;
        Assert.True(ended.StartProcedureDate <= ended.EndProcedureDate);
        Assert.True((await manager.UpdateOrderServiceResetProcedureAsync(service.Id)).Value);
        Assert.False((await manager.UpdateOrderServiceResetProcedureAsync(service.Id)).Value);

        var reset = (await app.Get<IOrderServiceManager>().GetAsync(service.Id)).Value;
        Assert.Equal((null, null), (reset.StartProcedureDate, reset.EndProcedureDate));
        var events = app.Get<EventRecorder<OrderServiceProcedureDateUpdatedLocalEto>>();
        // Three events: start only, then start and end, then neither after the reset. The calls
        // that returned false published none.
        Assert.Equal([(true, false), (true, true), (false, false)], events.Select(e => (e.StartProcedureDate != null, e.EndProcedureDate != null)));
        Assert.All(events, e => Assert.Equal(service.Order.OrderId, e.OrderId));
    }

    [Fact]
    public async Task Ordered_services_are_grouped_per_branch_room_and_modality_with_a_rooms_totals()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await app.CreateOrderAsync();
        var first = TestData.NewOrderService(order);
        var cancelled = TestData.NewOrderService(order, a => { a.Id = Guid.NewGuid(); a.ServiceId = Guid.NewGuid(); a.OrderServiceStatus = OrderServiceStatusEnum.Cancelled; });
        await InUnitOfWork(app, manager => manager.CreateManyAsync([first, cancelled]));
        var other = await app.CreateOrderAsync();
        await app.UnitOfWorkAsync(async services =>
        {
            await services.GetRequiredService<OrderMoneyManager>().CreateAsync(order.Id,
                [TestData.Line(order.Id, 700, 300, serviceId: first.ServiceId), TestData.Line(order.Id, 50, 20, serviceId: cancelled.ServiceId)], null);
            await services.GetRequiredService<OrderMoneyManager>().CreateAsync(other.Id, [TestData.Line(other.Id, 999)], null);
        });
        var manager = app.Get<IOrderServiceManager>();
        var roomId = first.Room.Id;

        // Branch grouping counts the cancelled service too, giving 2.
        Assert.Equal(2, (await manager.GetBranchOrderedServiceAsync([first.Branch.Id], [order.Id])).Value[first.Branch.Id].Count);
        // Only first's service id is listed for its room.
        Assert.Equal([first.ServiceId], (await manager.GetRoomsOrderedServicesAsync([roomId], [order.Id])).Value[roomId]);
        Assert.Equal(2, (await manager.GetModalitiesOrderedServiceAsync([first.Modality.Id], [order.Id])).Value.Count);
        // Resolved as the concrete class, on which the totals method is called.
        var totals = app.Get<OrderServiceManager>();
        // Insurance 300 and patient 700 are the first line's amounts. The cancelled service's
        // 50/20 line and the other order's 999 line add nothing.
        Assert.Equal((300m, 700m), await totals.GetRoomOrderInsuranceAndPatientTotalsAsync([roomId], [order.Id, other.Id]));
        // An order with no money record gives zeros.
        Assert.Equal((0m, 0m), await totals.GetRoomOrderInsuranceAndPatientTotalsAsync([roomId], [Guid.NewGuid()]));
    }
}
