/*
 * Provides the order domain operations: it builds filtered order queries, applies updates to
 * orders, records payments and refunds, and moves reservation payments onto orders. Every method
 * works through the injected order repository. The current user feeds both the query filters and
 * the local events. After a write, most methods publish an ABP local event that carries the
 * current tenant and user. The visit-update methods reject orders whose status comes after
 * Ris_InProgress before they change anything. The payment methods load OrderMoney and
 * OrderPayments before they read any balance, so that the checks see every payment already
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Localization;
using Melteria.Ris.Order;
using Melteria.Ris.Reservation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Linq;
using Volo.Abp.Users;

namespace Melteria.Ris.Order
{
    /// <summary>
    /// Domain service that the application layer calls for order work. It holds no order state of
    /// its own between calls; each method receives the entity or id it acts on.
    /// </summary>
    public class OrderManager(
        IOrderRepository repository,
        ILocalEventBus localEventBus,
        IStringLocalizer<RisResource> localizer,
        ICurrentUser currentUser) : DomainService, IOrderManager
    {
        private readonly IOrderRepository Repository = repository;
        private readonly ILocalEventBus LocalEventBus = localEventBus;
        /// <summary>
        /// Resolves failure messages by resource key, and also resolves order status names, so a
        /// failure message can contain a localized status.
        /// </summary>
        private IStringLocalizer<RisResource> Localizer = localizer;
        /// <summary>
        /// Read when a query is built, for the creator filters, and again when an event is
        /// published, so both reflect the user of the current request.
        /// </summary>
        private readonly ICurrentUser CurrentUser = currentUser;

        public async Task<Result<OrderEntity>> GetAsync(Guid id)
        {
            // FirstAsync throws when no order has this id, so a missing order surfaces as an
            // exception rather than as a failed Result.
            var order = await Repository.FirstAsync(x => x.Id == id);

            // Loads OrderMoney explicitly, so callers can read the balances on the returned order
            // without a second query.
            await Repository.EnsurePropertyLoadedAsync(order, x => x.OrderMoney);

            return Result.Ok(order);
        }

        public async Task<string> GetPatientNameAsync(Guid patientId)
        {
            // Looks up the first order for the patient and takes the name from that order's
            // Patient; a patient with no orders yields an empty string.
            var patient = await Repository.FirstOrDefaultAsync(x => x.Patient.Id == patientId);
            if (patient == null)
            {
                return string.Empty;
            }
            return patient.Patient.Name;
        }

        /// <summary>
        /// Returns an unexecuted query; the caller enumerates it. Each WhereIf adds its predicate
        /// only when its condition is true. Example: with PatientName "ann" and nothing else set,
        /// only the name substring filter is added. The day filter then also applies, because
        /// IgnoreDateFilter is false.
        /// </summary>
        public async Task<Result<IQueryable<OrderEntity>>> CreateFilteredQuery(OrderCreateFilteredQueryArgs args)
        {
            var queryable = await Repository.GetQueryableAsync();

            // Both bounds default to today's UTC date. The range filters below use them only when
            // the argument was supplied, but the single-day filter uses orderDateFrom even when it
            // is a default.
            var orderDateFrom = args.OrderDateFrom ?? DateTime.UtcNow.Date;
            var orderDateTo = args.OrderDateTo ?? DateTime.UtcNow.Date;

            // A non-null but empty OrderStatus list matches no order, because Contains is false
            // for every status. Prioritys, by contrast, is ignored when empty.
            // IsRequestedByLoggedInUser is a plain bool, so true keeps the current user's orders
            // (when someone is signed in) and false keeps orders created by anyone else.
            var filteredQuery = queryable
                .Where(x => !x.IsDeleted)
                .Include(x => x.Patient)
                .Include(x => x.Services)
                .WhereIf(args.PatientId is not null, x => x.Patient.Id == args.PatientId)
                .WhereIf(!args.PatientName.IsNullOrEmpty(), x => x.Patient.Name.Contains(args.PatientName!))
                .WhereIf(!args.PatientCode.IsNullOrEmpty(), x => x.Patient.Code.Contains(args.PatientCode!))
                .WhereIf(args.OrderDateFrom.HasValue, x => x.OrderDate >= orderDateFrom)
                .WhereIf(args.OrderDateTo.HasValue, x => x.OrderDate <= orderDateTo)
                .WhereIf(args.ExaminationId is not null, x => x.Services.Any(x => x.ServiceId == args.ExaminationId))
                .WhereIf(!args.OrderCode.IsNullOrEmpty(), x => x.Code.Contains(args.OrderCode!))
                .WhereIf(args.OrderStatus is not null, x => args.OrderStatus.Contains(x.Status))
                .WhereIf(args.Modality is not null, x => x.Services.Any(s => s.ModalityId == args.Modality))
                .WhereIf(args.ReserevrationId is not null, x => x.Services.Any(s => s.ReservationId == args.ReserevrationId))
                .WhereIf(CurrentUser.Id.HasValue && args.IsRequestedByLoggedInUser, x => x.CreatorId == CurrentUser.Id)
                .WhereIf(args.IsRequestedByLoggedInUser == false, x => x.CreatorId != CurrentUser.Id)
                .WhereIf(args.IsUrgent, x => x.UrgentRequest == true)
                .WhereIf
                (
                !args.PatientName.IsNullOrEmpty() || !args.PatientCode.IsNullOrEmpty() || !args.OrderCode.IsNullOrEmpty(),
                x => !x.IsDeleted
                )
                .WhereIf
                (
                !IgnoreDateFilter(args),
                x => x.OrderDate.Year == orderDateFrom.Year &&
                    x.OrderDate.Month == orderDateFrom.Month &&
                    x.OrderDate.Day == orderDateFrom.Day
                )
                .WhereIf(
                    args.Prioritys is not null && args.Prioritys.Length > 0,
                    x => args.Prioritys!.Contains(x.Priority)
                );

            // Always Ok; any database error appears only when the caller runs the query.
            return Result.Ok(filteredQuery);
        }

        /// <summary>
        /// Returns one OrderServiceDirArgs row per service through SelectMany. Example: an order
        /// with three services produces three rows, and an order with no services produces none.
        /// ReferringPhysicianName requires an exact name match; ReferringPhysician matches a
        /// substring.
        /// </summary>
        public async Task<Result<IQueryable<OrderServiceDirArgs>>> CreateFilteredQueryWithDetails(OrderCreateFilteredQueryArgs args)
        {
            var queryable = await Repository.GetQueryableAsync();

            // Same defaults as in CreateFilteredQuery: without OrderDateFrom, the single-day
            // filter falls on today's UTC date.
            var orderDateFrom = args.OrderDateFrom ?? DateTime.UtcNow.Date;
            var orderDateTo = args.OrderDateTo ?? DateTime.UtcNow.Date;

            // The filters mirror CreateFilteredQuery, with extra includes for the details view and
            // a few additional criteria (IsDeleted, referring physician). A filter
            // added to one query is not picked up by the other.
            var filteredQuery = queryable
                .Where(x => !x.IsDeleted)
                .Include(x => x.Patient)
                .Include(x => x.OrderMoney)
                .Include(x => x.Patient)
                .Include(x => x.ReferringPhysician)
                .WhereIf(args.PatientId is not null, x => x.Patient.Id == args.PatientId)
                .WhereIf(!args.PatientName.IsNullOrEmpty(), x => x.Patient.Name.Contains(args.PatientName!))
                .WhereIf(!args.PatientCode.IsNullOrEmpty(), x => x.Patient.Code.Contains(args.PatientCode!))
                .WhereIf(args.OrderDateFrom.HasValue, x => x.OrderDate >= orderDateFrom)
                .WhereIf(args.OrderDateTo.HasValue, x => x.OrderDate <= orderDateTo)
                .WhereIf(args.ExaminationId is not null, x => x.Services.Any(x => x.ServiceId == args.ExaminationId))
                .WhereIf(!args.OrderCode.IsNullOrEmpty(), x => x.Code.Contains(args.OrderCode!))
                .WhereIf(args.OrderStatus is not null, x => args.OrderStatus.Contains(x.Status))
                .WhereIf(args.IsDeleted is not null, x => x.IsDeleted == args.IsDeleted)
                .WhereIf(args.Modality != null, x => x.Services.Any(s => s.ModalityId == args.Modality))
                .WhereIf(args.ReserevrationId is not null, x => x.Services.Any(s => s.ReservationId == args.ReserevrationId))
                .WhereIf(CurrentUser.Id.HasValue && args.IsRequestedByLoggedInUser, x => x.CreatorId == CurrentUser.Id)
                .WhereIf(args.ReferringPhysicianId.HasValue, x => x.ReferringPhysician.Id == args.ReferringPhysicianId)
                .WhereIf(args.ReferringPhysicianName != null, x => x.ReferringPhysician.Name == args.ReferringPhysicianName)
                .WhereIf(args.IsRequestedByLoggedInUser == false, x => x.CreatorId != CurrentUser.Id)
                .WhereIf(args.IsUrgent, x => x.UrgentRequest == true)
                .WhereIf
                (
                !args.PatientName.IsNullOrEmpty() || !args.PatientCode.IsNullOrEmpty() || !args.OrderCode.IsNullOrEmpty(),
                x => !x.IsDeleted
                )
                .WhereIf
                (
                !IgnoreDateFilter(args),
                x => x.OrderDate.Year == orderDateFrom.Year &&
                    x.OrderDate.Month == orderDateFrom.Month &&
                    x.OrderDate.Day == orderDateFrom.Day
                )
                .WhereIf(
                    args.Prioritys is not null && args.Prioritys.Length > 0,
                    x => args.Prioritys!.Contains(x.Priority)
                )
                .WhereIf(!args.ReferringPhysician.IsNullOrEmpty(), x => x.ReferringPhysician!.Name.Contains(args.ReferringPhysician!))
                .SelectMany(x => x.Services, (order, service) => new OrderServiceDirArgs
                {
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    OrderDate = order.OrderDate,
                    OrderStatus = order.Status,
                    PatientId = order.Patient.Id,
                    PatientName = order.Patient.Name,
                    PatientCode = order.Patient.Code,
                    ReferringPhysicianName = order.ReferringPhysician.Name,
                    OrderServiceId = service.OrderServiceId,
                    ServiceId = service.ServiceId,
                    ServiceName = service.ServiceName,
                    BranchName = service.BranchName,
                    RoomName = service.RoomName,
                    ModalityName = service.ModalityName,
                    ServiceStatus = service.Status,
                    ShowOnWorklist = service.ShowOnWorklist,
                    SuspendJobOrder = service.SuspendJobOrder
                });

            return Result.Ok(filteredQuery);
        }

        /// <summary>
        /// Narrows the detail rows to services that are shown on the worklist and not suspended.
        /// WhereIf(true) makes this filter unconditional.
        /// </summary>
        public async Task<Result<IQueryable<OrderServiceDirArgs>>> TechnicianOrdersFilteredQuery(OrderCreateFilteredQueryArgs args)
        {
            // CreateFilteredQueryWithDetails only ever returns Ok, so reading Value without
            // checking the result is sound here.
            var query = await CreateFilteredQueryWithDetails(args);

            var filteredQuery = query.Value.WhereIf(
                true,
                x => x.ShowOnWorklist && !x.SuspendJobOrder
            );

            return Result.Ok(filteredQuery);
        }

        /// <summary>
        /// Exposes the repository query with none of this class's includes or filters applied.
        /// </summary>
        public async Task<Result<IQueryable<OrderEntity>>> GetQueryableAsync()
        {
            return Result.Ok(await Repository.GetQueryableAsync());
        }

        public async Task<Result<OrderEntity>> CreateAsync(OrderEntity entity)
        {
            // autoSave writes the row immediately, so handlers of the created event can already
            // find the order by its id.
            var createdEntity = await Repository.InsertAsync(entity, autoSave: true);

            await PublishOrderCreatedLocalEventAsync(createdEntity);

            return Result.Ok(createdEntity);
        }

        /// <summary>
        /// Merges RIS service data into the order. Null lists are skipped, and null flags keep
        /// their current value. There is no status guard here, unlike in the visit-update methods.
        /// </summary>
        public async Task<Result<OrderEntity>> UpdateServiceDataAsync(OrderEntity entity, UpdateOrderServiceDataArgs input)
        {
            if (input.ProviderDocuments != null) // To avoid when update from order data that not come from RIS
                entity.AddOrderProviderDocuments(input.ProviderDocuments
                    .Select(x => OrderProviderDocumentValueObject.Create(x)).ToList());

            if (input.ProviderExtraInputs != null)
                entity.AddOrderProviderExtraInputs(input.ProviderExtraInputs
                    .Select(x => OrderProviderExtraInputEntity.Create(x)).ToList());

            // When AddedServices is null, null is passed on to AddServices.
            entity.AddServices(input.AddedServices?.Select(x => OrderServiceValueObject.Create(x)).ToList());
            entity.PendingApproval = input.PendingApproval ?? entity.PendingApproval;
            entity.UrgentRequest = input.UrgentRequest ?? entity.UrgentRequest;
            entity.SkipSMS = input.SkipSMS ?? entity.SkipSMS;

            // Saves first and publishes afterwards, so handlers of the generic updated event see
            // the stored values.
            var updatedEntity = await Repository.UpdateAsync(entity);

            await PublishOrderUpdatedLocalEventAsync(updatedEntity);

            return Result.Ok(updatedEntity);
        }

        /// <summary>
        /// Updates visit fields for orders that are not past Ris_InProgress. A null input field
        /// keeps the stored value. A supplied referring physician replaces the whole value object.
        /// </summary>
        public async Task<Result<OrderEntity>> UpdateVisitInfoAsync(OrderEntity entity, UpdateOrderVisitInfoArgs input)
        {
            // The guard relies on the declaration order of OrderStatusEnum: any status declared
            // after Ris_InProgress is rejected. The failure text takes the localized status name
            // as its argument.
            if (entity.Status > OrderStatusEnum.Ris_InProgress) return Result.Fail(Localizer["ErrorCode:Ris:412", Localizer[$"{entity.Status}"]]);

            entity.Priority = input.Priority ?? entity.Priority;
            entity.PatientClass = input.PatientClass ?? entity.PatientClass;
            entity.Diagnosis = input.Diagnosis ?? entity.Diagnosis;
            entity.Comments = input.Comments ?? entity.Comments;
            entity.ClinicalNotes = input.ClinicalNotes ?? entity.ClinicalNotes;

            if (input.ReferringPhysician is not null)
                entity.ReferringPhysician = OrderReferringPhysicianValueObject.Create(input.ReferringPhysician.Id, input.ReferringPhysician.Name);

            var updatedEntity = await Repository.UpdateAsync(entity);

            // Publishes the visit-info event rather than the generic updated event, so handlers
            // can tell the two kinds of change apart.
            await PublishOrderVisitInfoUpdatedLocalEventAsync(updatedEntity);

            return Result.Ok(updatedEntity);
        }

        /// <summary>
        /// Replaces the order's attachment list after the same status guard. Each attachment is
        /// built with this order's id, plus the id and name from the argument.
        /// </summary>
        public async Task<Result<OrderEntity>> UpdateVisitAttachmentsAsync(OrderEntity entity, List<OrderValueObjectArgs>? attachedFiles)
        {
            if (entity.Status > OrderStatusEnum.Ris_InProgress) return Result.Fail(Localizer["ErrorCode:Ris:412", Localizer[$"{entity.Status}"]]);

            entity.UpdateAttachments(attachedFiles?.Select(x => OrderAttachedFileValueObject.Create(entity.Id, x.Id, x.Name)).ToList());

            var updatedEntity = await Repository.UpdateAsync(entity);

            await PublishOrderUpdatedLocalEventAsync(updatedEntity);

            return Result.Ok(updatedEntity);
        }

        /// <summary>
        /// Same flow as UpdateVisitAttachmentsAsync, but for medical attachments, and it publishes
        /// its own medical-attachments event.
        /// </summary>
        public async Task<Result<OrderEntity>> UpdateVisitMedicalAttachmentsAsync(OrderEntity entity, List<OrderValueObjectArgs>? attachedFiles)
        {
            if (entity.Status > OrderStatusEnum.Ris_InProgress) return Result.Fail(Localizer["ErrorCode:Ris:412", Localizer[$"{entity.Status}"]]);

            entity.UpdateMedicalAttachments(attachedFiles?.Select(x => OrderMedicalAttachedFileValueObject.Create(entity.Id, x.Id, x.Name)).ToList());

            var updatedEntity = await Repository.UpdateAsync(entity);

            await PublishOrderMedicalAttachmentsUpdatedLocalEventAsync(updatedEntity);

            return Result.Ok(updatedEntity);
        }

        public async Task<Result<OrderEntity>> UpdateVisitExtraInputsAsync(OrderEntity entity, List<CreateUpdateOrderProviderExtraInputArgs>? extraInputs)
        {
            // Same status guard as the other visit updates.
            if (entity.Status > OrderStatusEnum.Ris_InProgress) return Result.Fail(Localizer["ErrorCode:Ris:412", Localizer[$"{entity.Status}"]]);
            // As in the other update methods, a null list is passed on as null.
            entity.AddOrderProviderExtraInputs(extraInputs?.Select(x => OrderProviderExtraInputEntity.Create(x)).ToList());

            var updatedEntity = await Repository.UpdateAsync(entity);

            await PublishOrderUpdatedLocalEventAsync(updatedEntity);

            return Result.Ok(updatedEntity);
        }

        /// <summary>
        /// Adds the services and publishes an event, but makes no repository call. The change is
        /// stored only if the caller saves the entity.
        /// </summary>
        public async Task<Result<OrderEntity>> AddServicesAsync(OrderEntity entity, List<OrderServiceValueObject>? services)
        {
            entity.AddServices(services);

            await PublishOrderServicesAddedLocalEventAsync(entity);

            return Result.Ok(entity);
        }

        public async Task<Result> DeleteAsync(Guid id)
        {
            // Checks existence first, so an unknown id gives a failed Result built from the
            // localized key with "Order" and the id, instead of an exception.
            if (!await Repository.AnyAsync(a => a.Id == id)) return Result.Fail(Localizer["ErrorCode:Masterdata:411", "Order", id]);

            await Repository.DeleteAsync(id);

            // The event is published after the delete, with only the id, because the entity itself
            // is not loaded here.
            await PublishOrderDeletedLocalEventAsync(id);

            return Result.Ok();
        }

        /// <summary>
        /// Records the cancellation reason through the entity and publishes a cancelled event. Like
        /// AddServicesAsync, it leaves saving to the caller.
        /// </summary>
        public async Task<Result<OrderEntity>> CancelAsync(OrderEntity entity, OrderCancellationReasonValueObject reason)
        {
            entity.Cancel(reason);
            await PublishOrderCancelledLocalEventAsync(entity.Id);

            return Result.Ok(entity);
        }

        /// <summary>
        /// Sets the status directly, without a reason or an event. UpdateOrderStatus uses this
        /// method for cancellations.
        /// </summary>
        public Result<OrderEntity> Cancel(OrderEntity entity)
        {
            entity.Status = OrderStatusEnum.Ris_Cancelled;

            return Result.Ok(entity);
        }

        /// <summary>
        /// Validates a new payment against the loaded balance, then adds it to the order and raises
        /// the paid amount. Nothing is saved here; the caller must persist the returned entity.
        /// </summary>
        public async Task<Result<(OrderEntity order, OrderPaymentEntity payment)>> AddOrderPayment(
            Money amount,
            OrderEntity entity,
            Guid? userShiftId,
            PaymentMethodEnum paymentMethod = PaymentMethodEnum.Cash,
            PaymentTypeEnum paymentType = PaymentTypeEnum.DownPayment)
        {
            // The id is generated before the payment is created, so the same value goes into both
            // the payment and the event.
            var paymentId = GuidGenerator.Create();

            // Ensure payment and money are loaded
            await Repository.EnsurePropertyLoadedAsync(entity, x => x.OrderMoney);
            // HasCompletePayment reads OrderPayments, so the collection has to be loaded before
            // that check runs.
            await Repository.EnsureCollectionLoadedAsync(entity, x => x.OrderPayments);

            // Prevent further payments after an existing Complete payment
            if (HasCompletePayment(entity) && paymentType != PaymentTypeEnum.Refund)
            {
                return Result.Fail(
                    $"Cannot add payment after Complete payment has been recorded. Only refunds are allowed.");
            }

            // Validate amount doesn't exceed remaining balance (tolerance of 10)
            if (entity.OrderMoney.RemainingAmount.Amount + 10M < amount.Amount)
                return Result.Fail($"Over payment is not allowed");

            // Validate Complete payment amount matches remaining balance
            if(paymentType == PaymentTypeEnum.Complete)
            {
                // Example: with a remaining balance of 100, a Complete payment of 99.995 passes,
                // while 99.98 fails.
                var toleranceAmount = 0.01m;

                // The overpayment check above allows up to 10 over the balance. Example: with a
                // remaining balance of 100, a payment of 110 passes and 110.01 fails. A Complete
                // payment must also fall within this tolerance of the balance.
                if (Math.Abs(amount.Amount - entity.OrderMoney.RemainingAmount.Amount) > toleranceAmount)
                {
                    return Result.Fail(
                        $"Complete payment must equal remaining balance of {entity.OrderMoney.RemainingAmount.Amount}"
                    );
                }
            }

            // Built with the caller's shift, method and type; the defaults are Cash and
            // DownPayment.
            var payment = OrderPaymentEntity.Create(paymentId, entity.Id, userShiftId, amount, paymentMethod, paymentType);

            // The payment is added to the collection and the paid amount is raised in the same
            // step. This way a later HasCompletePayment check and the next balance check both
            // account for it.
            entity.AddPayment(payment);
            entity.OrderMoney.IncreasePaidAmount(amount);

            await LocalEventBus.PublishAsync(new OrderPaymentAddedLocalEto(paymentId, entity.Id)
            {
                TenantId = CurrentTenant.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            return Result.Ok((entity, payment));
        }

        /// <summary>
        /// Checks if order already has a Complete payment recorded
        /// </summary>
        public bool HasCompletePayment(OrderEntity entity)
        {
            // A null OrderPayments collection counts as having no Complete payment, so this
            // returns false if the collection was never loaded.
            return entity.OrderPayments?.Any(p =>
                p.PaymentType == PaymentTypeEnum.Complete
            ) ?? false;
        }

        /// <summary>
        /// Transfers unclaimed reservation payments to an order, supporting partial payments.
        /// </summary>
        /// <param name="orderId">The order to transfer payments to.</param>
        /// <param name="reservationIds">The reservations to collect payments from.</param>
        /// <returns>Total amount transferred, the created payments and the order.</returns>
        public async Task<Result<(decimal totalTransferred, IReadOnlyList<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)> CreatedPayments, OrderEntity Order)>> TransferReservationPaymentsToOrderAsync(
            Guid orderId,
            IEnumerable<Guid> reservationIds)
        {
            // Runs at most three attempts. Only DbUpdateConcurrencyException triggers a retry; any
            // other exception leaves the method.
            const int maxRetries = 3;
            var retryCount = 0;
            // The reservation payment repository is resolved on first use rather than injected.
            var reservationPaymentRepo = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();

            while (retryCount < maxRetries)
            {
                try
                {
                    // Fetch unclaimed payments for these reservations
                    var allReservationPayments = await reservationPaymentRepo.GetListAsync(
                        p => reservationIds.Contains(p.ReservationId) &&
                             p.Status == ReservationPaymentStatusEnum.OnReservation);

                    // When there are no unclaimed payments, the result is Ok with zero, an empty
                    // list and a null Order, so callers must allow for a null order.
                    if (!allReservationPayments.Any())
                    {
                        return Result.Ok<(decimal totalTransferred, IReadOnlyList<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)> CreatedPayments, OrderEntity Order)>(
                            (decimal.Zero, new List<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)>(), null));
                    }

                    // FirstAsync throws when the order is missing. That exception is not caught
                    // below, because only concurrency conflicts are handled.
                    var order = await Repository.FirstAsync(x => x.Id == orderId);
                    await Repository.EnsurePropertyLoadedAsync(order, x => x.OrderMoney);
                    await Repository.EnsureCollectionLoadedAsync(order, x => x.OrderPayments);

                    var orderRemainingAmount = order.OrderMoney.RemainingAmount.Amount;
                    // Example: unclaimed payments of 30, 50 and 40 sum to 120. Against a remaining
                    // balance of 100, amountToTransfer becomes 100.
                    var totalDownpaymentAmount = allReservationPayments.Sum(p => p.Amount.Amount);

                    // Only pay amounts up to order's remaining balance
                    var amountToTransfer = Math.Min(totalDownpaymentAmount, orderRemainingAmount);

                    // A fully paid order (remaining 0) or an overpaid one (negative) takes
                    // nothing; the result is Ok with the loaded order.
                    if (amountToTransfer <= 0)
                    {
                        return Result.Ok<(decimal totalTransferred, IReadOnlyList<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)> CreatedPayments, OrderEntity Order)>(
                            (decimal.Zero, new List<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)>(), order));
                    }

                    // Transfer up to the amount remaining (partial transfers allowed)
                    decimal totalAmount = 0;
                    var createdPayments = new List<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)>();
                    var newSplitPayments = new List<ReservationPaymentEntity>();
                    var remainingToTransfer = amountToTransfer;

                    // The list is not sorted, so when the balance runs out, which payment is split
                    // depends on the order in which the repository returned them.
                    foreach (var resvPayment in allReservationPayments)
                    {
                        // Example: 30 and then 50 move in full, leaving 20 to transfer. The next
                        // payment of 40 exceeds 20, so it is split at 20. After that step, the
                        // loop stops here.
                        if (remainingToTransfer <= 0)
                        {
                            // Stop transferring, but remaining unclaimed payments stay as Active
                            break;
                        }

                        // Split reservation payment if needed (truncated last payment)
                        if (resvPayment.Amount.Amount > remainingToTransfer)
                        {
                            // Create a new split for the remaining amount that stays with reservation
                            var transferMoney = new Money(remainingToTransfer, resvPayment.Amount.Currency);
                            // SplitForPartialTransfer returns a new payment with a fresh id, which
                            // is inserted further down. The order payment is then created from
                            // resvPayment after the split.
                            var remainingPayment = resvPayment.SplitForPartialTransfer(
                               transferMoney,
                               GuidGenerator.Create()
                           );
                            newSplitPayments.Add(remainingPayment);
                        }

                        // Create order payment entity from reservation payment
                        var orderPayment = OrderPaymentEntity.CreateFromReservationPayment(
                            GuidGenerator.Create(),
                            orderId,
                            resvPayment);

                        // The order total is raised by the amount of the created order payment,
                        // not by the planned transfer amount.
                        order.AddPayment(orderPayment);
                        order.OrderMoney.IncreasePaidAmount(orderPayment.Amount);
                        createdPayments.Add((orderPayment, resvPayment));

                        totalAmount += orderPayment.Amount.Amount;
                        // remainingToTransfer is reduced by what the order payment actually took,
                        // which is the same figure that feeds totalAmount.
                        remainingToTransfer -= orderPayment.Amount.Amount;
                    }

                    // The order is saved together with the reservation payments below, so a
                    // concurrency conflict saves neither
                    await Repository.UpdateAsync(order);

                    // Now mark reservation payments as transferred
                    foreach (var (orderPayment, reservationPayment) in createdPayments)
                    {
                        // Each reservation payment is linked to its own order payment id, so the
                        // order payment and its source can be traced in both directions.
                        reservationPayment.MarkAsTransferred(orderId, orderPayment.Id);
                    }

                    // Save the reservation payment transfers
                    await reservationPaymentRepo.UpdateManyAsync(
                        createdPayments.Select(cp => cp.ReservationPayment).ToList(),
                        autoSave: true
                    );

                    // Save any split reservation payments
                    if (newSplitPayments.Any())
                        await reservationPaymentRepo.InsertManyAsync(
                            newSplitPayments,
                            autoSave: true
                        );

                    // Logs the count and total that were actually moved, which can be less than
                    // the sum of the reservation payments.
                    Logger.LogInformation(
                        "Transferred {Count} reservation payments totaling {Amount} to order {OrderId}",
                        createdPayments.Count,
                        totalAmount,
                        orderId
                    );

                    return Result.Ok<(decimal totalTransferred, IReadOnlyList<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)> CreatedPayments, OrderEntity Order)>(
                        (totalAmount, createdPayments, order));
                }
                catch (DbUpdateConcurrencyException ex)
                {
                    // Counts this failed attempt before the limit check, so the third conflict
                    // ends the loop.
                    retryCount++;
                    // Forget this attempt's unsaved changes, so the retry reads what is stored
                    ex.Entries[0].Context.ChangeTracker.Clear();
                    Logger.LogWarning(
                        ex,
                        "Concurrency conflict transferring payments to order {OrderId}. Retry {RetryCount}/{MaxRetries}",
                        orderId,
                        retryCount,
                        maxRetries
                    );

                    // After three conflicts the method gives up with a failure that suggests
                    // another order took the payments.
                    if (retryCount >= maxRetries)
                    {
                        return Result.Fail(
                            $"Failed to transfer payments after {maxRetries} attempts due to concurrent modifications. " +
                            "Another order may have already claimed these payments.");
                    }

                    // Linear backoff: 100ms, 200ms
                    await Task.Delay(100 * retryCount);
                }
            }

            return Result.Fail("Unexpected error during payment transfer");
        }
        /// <summary>
        /// Records a refund as a negative payment, allowed only while the order is overpaid. Like
        /// AddOrderPayment, it leaves saving to the caller.
        /// </summary>
        public async Task<Result<(OrderEntity order, OrderPaymentEntity refundPayment)>> AddOrderRefund(
            Money amount,
            OrderEntity entity,
            Guid? userShiftId,
            PaymentMethodEnum paymentMethod,
            Guid? refundReasonId,
            string refundReason,
            string comment)
        {
            var refundId = GuidGenerator.Create();

            await Repository.EnsurePropertyLoadedAsync(entity, x => x.OrderMoney);
            // RemainingAmount is read right after this load; a negative value means the order has
            // been overpaid.
            await Repository.EnsureCollectionLoadedAsync(entity, x => x.OrderPayments);
            // Validate refund is appropriate (can only refund overpayment)
            if (entity.OrderMoney.RemainingAmount.Amount >= 0)
                return Result.Fail($"Refund is only allowed when there is an overpayment (RemainingAmount < 0)");

            // Validate refund doesn't exceed overpayment amount
            var refundableAmount = Math.Abs(entity.OrderMoney.RemainingAmount.Amount);
            // Example: a remaining balance of -25 makes 25 refundable. A refund of 30 is rejected,
            // and a refund of 25 is accepted.
            if (amount.Amount > refundableAmount)
                return Result.Fail($"Refund amount cannot exceed refundable amount of {refundableAmount}");

            // Refund amount is negative (debit from cash)
            var negativeAmount = new Money(-amount.Amount, amount.Currency);

            var refundPayment = OrderPaymentEntity.CreateRefund(refundId, entity.Id, userShiftId, negativeAmount, paymentMethod, refundReasonId, refundReason, comment);

            entity.AddPayment(refundPayment);
            // Raising the paid amount by a negative value lowers it. The same call therefore
            // serves both payments and refunds.
            entity.OrderMoney.IncreasePaidAmount(negativeAmount);

            // Uses the same payment-added event as ordinary payments; the refund id identifies it.
            await LocalEventBus.PublishAsync(new OrderPaymentAddedLocalEto(refundId, entity.Id)
            {
                TenantId = CurrentTenant.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            return Result.Ok((entity, refundPayment));
        }

        /// <summary>
        /// Flattens the line items of one order's OrderMoney; an unknown id yields an empty list.
        /// </summary>
        public async Task<Result<IReadOnlyCollection<OrderServiceLineItem>>> GetOrderOrderServiceLineItemsAsync(Guid orderId)
        {
            var queryable = await Repository.GetQueryableAsync();

            var filteredQuery = queryable
                .Include(x => x.OrderMoney.OrderServiceLineItems)
                .Where(x => x.Id == orderId)
                .SelectMany(x => x.OrderMoney.OrderServiceLineItems)
                .ToList();

            // The cast succeeds because List implements IReadOnlyCollection.
            return Result.Ok(filteredQuery as IReadOnlyCollection<OrderServiceLineItem>);
        }

        public async Task<Dictionary<Guid, DateTime>> GetLatestOrderDatesByPatientIdsAsync(List<Guid> patientIds)
        {
            // Returns at once for null or empty input, so no query is sent with an empty id list.
            if (patientIds == null || patientIds.Count == 0)
            {
                return new Dictionary<Guid, DateTime>();
            }

            var queryable = await Repository.GetQueryableAsync();

            // Groups the orders by patient and keeps the latest OrderDate in each group. Patients
            // without orders do not appear in the dictionary.
            var latestOrderDates = await AsyncExecuter.ToListAsync(
                queryable
                    .Where(o => patientIds.Contains(o.Patient.Id))
                    .GroupBy(o => o.Patient.Id)
                    .Select(g => new
                    {
                        PatientId = g.Key,
                        LatestOrderDate = g.Max(o => o.OrderDate)
                    })
            );

            return latestOrderDates.ToDictionary(x => x.PatientId, x => x.LatestOrderDate);
        }

        /// <summary>
        /// Adds up RemainingAmount across all orders of the patient. Overpaid orders count
        /// negatively. Example: balances of 100 and -20 give 80. An empty id returns 0 without a
        /// query.
        /// </summary>
        public async Task<decimal> GetPatientTotalDueAmountAsync(Guid patientId)
        {
            if (patientId == Guid.Empty)
                return default;

            var query = await Repository.GetQueryableAsync();
            var orders = await AsyncExecuter.ToListAsync(
                query
                    .Include(o => o.OrderMoney)
                    .Where(o => o.Patient.Id == patientId)
            );
            decimal totalDue = default;
            foreach (var order in orders)
            {
                // Orders without OrderMoney add nothing to the total.
                if (order.OrderMoney != null)
                {
                    totalDue += order.OrderMoney.RemainingAmount.Amount;
                }
            }
            return totalDue;
        }


        /// <summary>
        /// Delegates the bulk reassignment to the repository. Any exception becomes a failed Result
        /// with a fixed message.
        /// </summary>
        public async Task<Result> MergeReferringPhysicianOrder(Guid activeReferringPhysicianId, string activeReferringPhysicianName, List<Guid> deactivatedIds)
        {

            try
            {
                await Repository.UpdateOrderReferringPhysicianAsync(activeReferringPhysicianId, activeReferringPhysicianName, deactivatedIds);

                return Result.Ok();
            }
            catch (Exception e)
            {
                return Result.Fail("Faild to update referring physicians");
            }

        }


        /// <summary>
        /// The continuation unwraps the faulted task so that the original exception reaches the
        /// awaiting caller. An order that has none of its services linked to this reservation
        /// yields an empty code.
        /// </summary>
        public Task<string> GetCodeByReservationIdAsync(Guid reservationId)
            => Repository.FirstOrDefaultAsync(x => x.Services.Any(m => m.ReservationId == reservationId))
                    .ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            throw task.Exception!.InnerException!;
                        return task.Result?.Code ?? string.Empty;
                    }, TaskContinuationOptions.ExecuteSynchronously);


        public async Task<List<Guid>> GetServiceIdsAsync(Guid id)
        {
            // FirstAsync throws for an unknown id, so order is never null on the next line.
            OrderEntity? order = await Repository.FirstAsync(x => x.Id == id);

            var serviceIds = order.Services.Select(x => x.ServiceId).ToList();

            return serviceIds;
        }

        /// <summary>
        /// Finds the order that owns the service and changes that service's status on the entity.
        /// There is no repository save and no event here. A missing order and a thrown exception
        /// return the same failure message.
        /// </summary>
        public async Task<Result> UpdateOrderServiceValueObjectStatusAsync(Guid orderServiceId, OrderServiceStatusEnum status)
        {
            try
            {
                var order = await Repository.FirstOrDefaultAsync(x =>
                x.Services.Any(service => service.OrderServiceId == orderServiceId));

                if (order is null)
                    return Result.Fail("Failed to update order service value object");

                order.UpdateOrderServiceStatus(orderServiceId, status);
                return Result.Ok();
            }
            catch (Exception e)
            {
                return Result.Fail("Failed to update order service value object");
            }
        }
        /// <summary>
        /// Same lookup and failure handling as the status update, applied to the procedure start
        /// and end dates.
        /// </summary>
        public async Task<Result> UpdateOrderServiceValueObjectProcedureDatesAsync(Guid orderServiceId, DateTime? startProcedureDate, DateTime? endProcedureDate)
        {
            try
            {
                var order = await Repository.FirstOrDefaultAsync(x =>
                x.Services.Any(service => service.OrderServiceId == orderServiceId));

                if (order is null)
                    return Result.Fail("Failed to update order service value object procedure dates");

                order.UpdateOrderServiceProcedureDates(orderServiceId, startProcedureDate, endProcedureDate);
                return Result.Ok();
            }
            catch (Exception e)
            {
                return Result.Fail("Failed to update order service value object procedure dates");
            }
        }

        /// <summary>
        /// Routes Ris_Cancelled to Cancel, which sets the status directly. All other statuses go
        /// through ChangeOrderStatus. Any exception becomes a failed Result.
        /// </summary>
        public Result<OrderEntity> UpdateOrderStatus(OrderEntity entity, OrderStatusEnum status)
        {
            try
            {
                if (status == OrderStatusEnum.Ris_Cancelled)
                {
                    return Cancel(entity);
                }

                entity.ChangeOrderStatus(status);

                return Result.Ok(entity);
            }
            catch (Exception e)
            {
                return Result.Fail("Failed to update order status");
            }
        }


        /// <summary>
        /// Each publish helper sends the current tenant, the order id and the current user, then
        /// writes a fixed log line.
        /// </summary>
        private async Task PublishOrderCreatedLocalEventAsync(OrderEntity entity)
        {
            await LocalEventBus.PublishAsync(new OrderCreatedLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderId = entity.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Created Local Event In Ris Module Published");
        }

        private async Task PublishOrderUpdatedLocalEventAsync(OrderEntity entity)
        {
            await LocalEventBus.PublishAsync(new OrderUpdatedLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderId = entity.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Updated Local Event In Ris Module Published");
        }

        private async Task PublishOrderVisitInfoUpdatedLocalEventAsync(OrderEntity entity)
        {
            await LocalEventBus.PublishAsync(new OrderVisitInfoUpdatedLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderId = entity.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Visit Info Updated Local Event In Ris Module Published");
        }

        private async Task PublishOrderDeletedLocalEventAsync(Guid id)
        {
            await LocalEventBus.PublishAsync(new OrderDeletedLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderId = id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Deleted Local Event In Ris Module Published");
        }


        private async Task PublishOrderCancelledLocalEventAsync(Guid id)
        {
            await LocalEventBus.PublishAsync(new OrderCancelledLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderId = id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Cancelled Local Event In Ris Module Published");
        }

        /// <summary>
        /// Returns whichever status is declared later in OrderStatusEnum. Example: the old status
        /// Ris_InProgress against a new status declared earlier keeps Ris_InProgress.
        /// </summary>
        private OrderStatusEnum GetUpdatedStatus(OrderStatusEnum oldStatus, OrderStatusEnum newStatus)
        {
            if (oldStatus > newStatus)
                return oldStatus;
            else
                return newStatus;
        }


        private async Task PublishOrderServicesAddedLocalEventAsync(OrderEntity entity)
        {
            await LocalEventBus.PublishAsync(new OrderServicesAddedLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderId = entity.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Services Added Local Event In Ris Module Published");
        }

        private async Task PublishOrderMedicalAttachmentsUpdatedLocalEventAsync(OrderEntity entity)
        {
            await LocalEventBus.PublishAsync(new OrderMedicalAttachmentsUpdatedLocalEto()
            {
                TenantId = CurrentTenant.Id,
                OrderId = entity.Id,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
            });

            Logger.LogInformation("Order Medical Attachments Updated Local Event In Ris Module Published");
        }

        /// <summary>
        /// Any of these arguments turns off the single-day filter. PatientCode and OrderCode are
        /// tested for null, not for empty. Example: a PatientCode of "" drops the day filter but
        /// adds no code filter.
        /// </summary>
        private static bool IgnoreDateFilter(OrderCreateFilteredQueryArgs args) =>
            args.PatientId.HasValue || args.PatientCode != null || args.OrderCode != null;
    }
}
