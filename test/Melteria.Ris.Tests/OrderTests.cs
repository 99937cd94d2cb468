/*
 * Tests IOrderManager end to end against the test application. It covers creating an order with
 * files, documents and extra inputs and reading it back, the one-day limit of the filtered
 * searches, and visit updates refused once an order is cancelled. It also covers cancellation and
 * deletion, tenant isolation in a shared database, and per-patient reads of dates and amounts due.
 * Referring-physician merges and updates to the service entries an order keeps are tested last.
 * Changes run through InUnitOfWork or app.UnitOfWorkAsync, one unit of work per call, while most
 * reads resolve the manager directly.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Xunit;

namespace Melteria.Ris.Tests;

public class OrderTests
{
    /// <summary>
    /// Runs work with a manager resolved inside one unit of work.
    /// </summary>
    private static Task<T> InUnitOfWork<T>(RisTestApplication app, Func<IOrderManager, Task<T>> work) =>
        app.UnitOfWorkAsync(services => work(services.GetRequiredService<IOrderManager>()));

    [Fact]
    public async Task An_order_is_created_with_its_files_documents_and_extra_inputs_and_read_back()
    {
        await using var app = await RisTestApplication.StartAsync();
        Guid id = Guid.NewGuid(), patientId = Guid.NewGuid(), reservationId = Guid.NewGuid();
        // The args feed the order's own value objects: VipPatient surfaces as Patient.IsVip, and
        // each attached file's name as FileName.
        var order = OrderEntity.Create(new CreateOrderArgs
        {
            Id = id, OrderDate = DateTime.UtcNow, VipPatient = true, Diagnosis = "Headache",
            Patient = new OrderValueObjectArgs { Id = patientId, Name = "Mona Adel", Code = "P-7" },
            ReferringPhysician = new OrderValueObjectArgs { Id = Guid.NewGuid(), Name = "Dr. Hany" },
            AttachedFiles = [new OrderValueObjectArgs { Id = Guid.NewGuid(), Name = "referral.pdf" }],
            MedicalAttachedFiles = [new OrderValueObjectArgs { Id = Guid.NewGuid(), Name = "old-ct.dcm" }],
            ProviderDocuments = [new OrderProviderDocumentArgs { OrderId = id, CoveragePlanId = Guid.NewGuid(), DocumentId = Guid.NewGuid(), Text = "Approval", Required = true }],
            ProviderExtraInputs = [new CreateUpdateOrderProviderExtraInputArgs { OrderId = id, ProviderId = Guid.NewGuid(), ExtraInputId = 3, FieldName = "Policy", FieldType = InputTypeEnum.Text, SelectedOptionValue = "A-1" }]
        });
        // Code is assigned after Create; it is read back by reservation below.
        order.Code = "O-7";
        // The service carries reservationId, which lets GetCodeByReservationIdAsync find this
        // order's code.
        order.Services.Add(OrderServiceValueObject.Create(TestData.Service(id, reservationId)));
        await app.CreateOrderAsync(order);

        await app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<IOrderManager>();
            var read = (await manager.GetAsync(id)).Value;
            // Extra inputs are loaded explicitly before they are read below; the other collections
            // are read as GetAsync returns them.
            await services.GetRequiredService<IOrderRepository>().EnsureCollectionLoadedAsync(read, x => x.ProviderExtraInputs);
            // A new order starts as Ordered.
            Assert.Equal((OrderStatusEnum.Ordered, true, "Headache"), (read.Status, read.Patient.IsVip, read.Diagnosis));
            Assert.Equal("referral.pdf", read.AttachedFiles.Single().FileName);
            Assert.Equal("old-ct.dcm", read.MedicalAttachedFiles.Single().FileName);
            Assert.Equal("Approval", read.ProviderDocuments.Single().Text);
            Assert.Equal("A-1", read.ProviderExtraInputs.Single().SelectedOptionValue);
            // The extra input's id is generated on save, so it is no longer 0.
            Assert.NotEqual(0, read.ProviderExtraInputs.Single().Id);
            Assert.Equal("Mona Adel", await manager.GetPatientNameAsync(patientId));
            // An unknown patient yields "" rather than a failed result, and so does an unknown
            // reservation below.
            Assert.Equal("", await manager.GetPatientNameAsync(Guid.NewGuid()));
            Assert.Equal([order.Services[0].ServiceId], await manager.GetServiceIdsAsync(id));
            Assert.Equal("O-7", await manager.GetCodeByReservationIdAsync(reservationId));
            Assert.Equal("", await manager.GetCodeByReservationIdAsync(Guid.NewGuid()));
        });
    }

    [Fact]
    public async Task A_search_keeps_to_one_day_unless_a_patient_or_an_order_code_is_given()
    {
        await using var app = await RisTestApplication.StartAsync();
        var patientId = Guid.NewGuid();
        // today and hidden are dated now and lastWeek seven days back, all for one patient.
        var today = await app.CreateOrderAsync(TestData.NewOrder(patientId));
        var lastWeek = await app.CreateOrderAsync(TestData.NewOrder(patientId, DateTime.UtcNow.AddDays(-7)));
        var hidden = TestData.NewOrder(patientId);
        // hidden gets a second service that is kept off the worklist, next to its default one.
        hidden.Services.Add(OrderServiceValueObject.Create(new OrderServiceValueObjectArgs { OrderId = hidden.Id, ServiceId = Guid.NewGuid(), ShowOnWorklist = false }));
        await app.CreateOrderAsync(hidden);
        app.SignIn(Guid.NewGuid());
        var manager = app.Get<IOrderManager>();

        async Task<List<Guid>> Search(OrderCreateFilteredQueryArgs args) =>
            (await manager.CreateFilteredQuery(args)).Value.Select(x => x.Id).ToList();

        // Without a patient id or order code the search keeps to one day, so lastWeek is left out.
        Assert.Equal([today.Id, hidden.Id], await Search(new() { PatientName = "Mona" }));
        // A start date moves that one-day window to the given day, so only last week's order is
        // found.
        Assert.Equal([lastWeek.Id], await Search(new() { PatientName = "Mona", OrderDateFrom = DateTime.UtcNow.Date.AddDays(-7) }));
        // A patient id lifts the day limit, so all three orders are found.
        Assert.Equal(3, (await Search(new() { PatientId = patientId })).Count);
        // An order code lifts it too.
        Assert.Equal([lastWeek.Id], await Search(new() { OrderCode = lastWeek.Code }));

        var rows = (await manager.CreateFilteredQueryWithDetails(new() { PatientId = patientId })).Value.ToList();
        // One row per service: one each for today and lastWeek, and two for hidden.
        Assert.Equal(4, rows.Count);
        var row = rows.Single(r => r.OrderId == lastWeek.Id);
        Assert.Equal((lastWeek.Code, "Mona Adel", "Dr. Hany", lastWeek.Services[0].OrderServiceId, "CT Brain", "CT 1", OrderServiceStatusEnum.Pending),
            (row.OrderCode, row.PatientName, row.ReferringPhysicianName, row.OrderServiceId, row.ServiceName, row.RoomName, row.ServiceStatus));
        var worklistRows = (await manager.TechnicianOrdersFilteredQuery(new() { PatientId = patientId })).Value.ToList();
        // The technician query drops hidden's service that is not shown on the worklist, leaving
        // 3.
        Assert.Equal(3, worklistRows.Count);
        Assert.DoesNotContain(worklistRows, r => r.OrderServiceId == hidden.Services[1].OrderServiceId);
    }

    [Fact]
    public async Task An_order_in_progress_takes_updates_and_refuses_visit_changes_once_past_it()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await app.CreateOrderAsync();
        var added = TestData.Service(order.Id);
        var file = new OrderValueObjectArgs { Id = Guid.NewGuid(), Name = "consent.pdf" };

        await InUnitOfWork(app, async manager =>
        {
            var entity = (await manager.GetAsync(order.Id)).Value;
            // The status changes first, so the updates below run on an order in progress.
            manager.UpdateOrderStatus(entity, OrderStatusEnum.Ris_InProgress);
            await manager.UpdateServiceDataAsync(entity, new UpdateOrderServiceDataArgs { UrgentRequest = true });
            await manager.UpdateServiceDataAsync(entity, new UpdateOrderServiceDataArgs { AddedServices = [added] });
            // A null list adds nothing. The count of 3 below is the default service, the one added
            // through UpdateServiceDataAsync, and the one added last.
            await manager.AddServicesAsync(entity, null);
            await manager.UpdateVisitInfoAsync(entity, new UpdateOrderVisitInfoArgs { Priority = Priority.Urgent, ReferringPhysician = new() { Id = Guid.NewGuid(), Name = "Dr. Salma" } });
            await manager.UpdateVisitAttachmentsAsync(entity, [file]);
            // The medical attachments end up as the two files given here.
            await manager.UpdateVisitMedicalAttachmentsAsync(entity, [file, new OrderValueObjectArgs { Id = Guid.NewGuid(), Name = "mri.dcm" }]);
            await manager.UpdateVisitExtraInputsAsync(entity, [new CreateUpdateOrderProviderExtraInputArgs { OrderId = order.Id, FieldName = "Policy" }]);
            return await manager.AddServicesAsync(entity, [OrderServiceValueObject.Create(TestData.Service(order.Id))]);
        });

        await InUnitOfWork(app, async manager =>
        {
            var entity = (await manager.GetAsync(order.Id)).Value;
            Assert.Equal((OrderStatusEnum.Ris_InProgress, true, Priority.Urgent, "Dr. Salma"),
                (entity.Status, entity.UrgentRequest, entity.Priority, entity.ReferringPhysician.Name));
            Assert.Equal(3, entity.Services.Count);
            Assert.Contains(entity.Services, s => s.OrderServiceId == added.OrderServiceId);
            Assert.Equal("consent.pdf", entity.AttachedFiles.Single().FileName);
            Assert.Equal(2, entity.MedicalAttachedFiles.Count);

            // Null extra inputs are passed while the order is still in progress; the result is not
            // checked.
            await manager.UpdateVisitExtraInputsAsync(entity, null);
            // Once the status is Cancelled, visit info and attachment updates are refused.
            manager.UpdateOrderStatus(entity, OrderStatusEnum.Cancelled);
            var refused = await manager.UpdateVisitInfoAsync(entity, new UpdateOrderVisitInfoArgs { Diagnosis = "late" });
            Assert.Equal("The visit cannot be changed once the order is Cancelled.", refused.Errors.Single().Message);
            Assert.True((await manager.UpdateVisitAttachmentsAsync(entity, null)).IsFailed);
            // Returns a value only because InUnitOfWork needs a Task<T>.
            return true;
        });
    }

    [Fact]
    public async Task An_order_is_cancelled_with_a_reason_or_deleted_and_an_unknown_one_is_reported()
    {
        await using var app = await RisTestApplication.StartAsync();
        var cancelled = await app.CreateOrderAsync();
        var deleted = await app.CreateOrderAsync();
        var unknown = Guid.NewGuid();

        // The reason's first text becomes CancellationReason.ReasonText, and the status turns
        // Cancelled.
        await InUnitOfWork(app, async manager =>
            await manager.CancelAsync((await manager.GetAsync(cancelled.Id)).Value, OrderCancellationReasonValueObject.Create(Guid.NewGuid(), "Patient left", "no show")));
        // Deleting an unknown id comes back as a failed result carrying its message.
        var missing = await InUnitOfWork(app, manager => manager.DeleteAsync(unknown));
        await InUnitOfWork(app, manager => manager.DeleteAsync(deleted.Id));

        var read = (await app.Get<IOrderManager>().GetAsync(cancelled.Id)).Value;
        Assert.Equal((OrderStatusEnum.Cancelled, "Patient left"), (read.Status, read.CancellationReason.ReasonText));
        // Only the returned order's status is checked; the change from Cancelled to Ris_Cancelled
        // is accepted.
        Assert.Equal(OrderStatusEnum.Ris_Cancelled, app.Get<IOrderManager>().UpdateOrderStatus(read, OrderStatusEnum.Ris_Cancelled).Value.Status);
        Assert.Equal($"Order {unknown} does not exist.", missing.Errors.Single().Message);
        Assert.False(await app.Get<IOrderRepository>().AnyAsync(x => x.Id == deleted.Id));
    }

    [Fact]
    public async Task Tenants_sharing_a_database_each_find_only_their_own_orders()
    {
        await using var app = await RisTestApplication.StartAsync();
        Guid heliopolis = Guid.NewGuid(), maadi = Guid.NewGuid();
        async Task<Guid> CreateAs(Guid tenantId)
        {
            // The current tenant is switched for this call only; disposing the change restores the
            // previous one.
            using var tenant = app.Get<ICurrentTenant>().Change(tenantId);
            return (await app.CreateOrderAsync()).Id;
        }
        async Task<List<Guid>> OrdersOf(Guid tenantId)
        {
            using var tenant = app.Get<ICurrentTenant>().Change(tenantId);
            // The query names no tenant, yet each tenant gets only the order created under it.
            return (await app.Get<IOrderManager>().GetQueryableAsync()).Value.Select(x => x.Id).ToList();
        }

        var (heliopolisOrder, maadiOrder) = (await CreateAs(heliopolis), await CreateAs(maadi));

        Assert.Equal([heliopolisOrder], await OrdersOf(heliopolis));
        Assert.Equal([maadiOrder], await OrdersOf(maadi));
    }

    [Fact]
    public async Task An_orders_lines_latest_dates_and_total_due_are_read_per_patient()
    {
        await using var app = await RisTestApplication.StartAsync();
        var patientId = Guid.NewGuid();
        // older is dated three days back and newer now, both for one patient.
        var older = await app.CreateOrderAsync(TestData.NewOrder(patientId, DateTime.UtcNow.AddDays(-3)));
        var newer = await app.CreateOrderAsync(TestData.NewOrder(patientId));
        var line = TestData.Line(older.Id, 600, 150);
        await app.UnitOfWorkAsync(async services =>
        {
            var money = services.GetRequiredService<OrderMoneyManager>();
            await money.CreateAsync(older.Id, [line], null);
            await money.CreateAsync(newer.Id, [TestData.Line(newer.Id, 400)], null);
        });
        // 500 is paid against the 400 line, 100 over.
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().UpdateAsync(newer.Id, 500, null));
        var manager = app.Get<IOrderManager>();

        Assert.Equal([line.ServiceId], (await manager.GetOrderOrderServiceLineItemsAsync(older.Id)).Value.Select(x => x.ServiceId));
        // An unknown patient id is passed alongside; only the known patient's entry is checked.
        var latest = await manager.GetLatestOrderDatesByPatientIdsAsync([patientId, Guid.NewGuid()]);
        // newer is the later order, so its date is returned.
        Assert.Equal(newer.OrderDate, latest.Single(x => x.Key == patientId).Value);
        // The 600 owed on older, less the 100 overpaid on newer, gives 500; older's 150 insurance
        // part is not counted.
        Assert.Equal(600m - 100, await manager.GetPatientTotalDueAmountAsync(patientId));
    }

    [Fact]
    public async Task Orders_of_merged_referring_physicians_move_to_the_active_one()
    {
        await using var app = await RisTestApplication.StartAsync();
        var first = await app.CreateOrderAsync();
        var second = await app.CreateOrderAsync();
        var other = await app.CreateOrderAsync();
        var activeId = Guid.NewGuid();

        // Only orders whose referring physician id is in the merged list get the active id and
        // name.
        var result = await InUnitOfWork(app, manager =>
            manager.MergeReferringPhysicianOrder(activeId, "Dr. Active", [first.ReferringPhysician.Id, second.ReferringPhysician.Id]));

        Assert.True(result.IsSuccess);
        var orders = await app.Get<IOrderRepository>().GetListAsync(x => true);
        Assert.Equal(2, orders.Count(o => o.ReferringPhysician.Id == activeId && o.ReferringPhysician.Name == "Dr. Active"));
        // The third order keeps its referring physician unchanged.
        Assert.Equal(other.ReferringPhysician, orders.Single(o => o.Id == other.Id).ReferringPhysician);
    }

    [Fact]
    public async Task An_order_services_status_and_procedure_dates_are_kept_on_its_order()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await app.CreateOrderAsync();
        // The order's default service entry; the calls below address it by its own id, without the
        // order id.
        var orderServiceId = order.Services[0].OrderServiceId;
        var start = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc);

        await InUnitOfWork(app, async manager =>
        {
            await manager.UpdateOrderServiceValueObjectStatusAsync(orderServiceId, OrderServiceStatusEnum.InProgress);
            // A null end date leaves EndProcedureDate empty.
            return await manager.UpdateOrderServiceValueObjectProcedureDatesAsync(orderServiceId, start, null);
        });
        // An unknown service id comes back as a failed result.
        var unknown = await app.Get<IOrderManager>().UpdateOrderServiceValueObjectStatusAsync(Guid.NewGuid(), OrderServiceStatusEnum.Completed);

        var service = (await app.Get<IOrderManager>().GetAsync(order.Id)).Value.Services.Single();
        Assert.Equal((OrderServiceStatusEnum.InProgress, start, (DateTime?)null), (service.Status, service.StartProcedureDate, service.EndProcedureDate));
        Assert.True(unknown.IsFailed);
    }
}
