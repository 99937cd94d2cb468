/*
 * Reads, filters, creates, replaces and cancels order-service entities. Each entity is a line of
 * an order that carries a service, room, branch and modality, plus a list of worklist items
 * holding imaging study data. Read methods build queries or lists on the order-service repository,
 * join to the order repository when a filter needs the patient, and mostly wrap the outcome in a
 * FluentResults Result. Write methods change the entity first, save through the repository where
 * they do save, and then publish a local event. Study-status changes on worklist items feed back
 * into the service's own status as a minimum over mapped item statuses, and cancelling a service
 * cascades to all of its worklist items.
 */
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Ris.Args;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Localization;
using Melteria.Ris.Order;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Users;
using Volo.Abp.Uow;

namespace Melteria.Ris.OrderService
{
    /// <summary>
    /// Built on the ABP DomainService base, which supplies the CurrentTenant, Logger and
    /// LazyServiceProvider members used below. Every event published here stamps CurrentTenant.Id
    /// as its TenantId.
    /// </summary>
    public class OrderServiceManager : DomainService, IOrderServiceManager
    {
        /// <summary>
        /// Backs every query and write in this class except the order joins and the insurance and
        /// patient totals query.
        /// </summary>
        private readonly IRepository<OrderServiceEntity, Guid> OrderServiceRepository;
        /// <summary>
        /// Used only to join order services to their orders, so that filters can test the order's
        /// patient.
        /// </summary>
        private readonly IRepository<OrderEntity, Guid> _orderRepository;
        /// <summary>
        /// Resolves the localized messages returned in failed Results.
        /// </summary>
        private IStringLocalizer<RisResource> Localizer { get; }
        /// <summary>
        /// Converted with ToCustomCurrentUser into the user carried by the worklist and
        /// cancellation events.
        /// </summary>
        private readonly ICurrentUser CurrentUser;
        /// <summary>
        /// Carries every event this class publishes.
        /// </summary>
        private readonly Volo.Abp.EventBus.Local.ILocalEventBus LocalEventBus;

        public OrderServiceManager(
            IRepository<OrderServiceEntity, Guid> orderServiceRepository,
            IRepository<OrderEntity, Guid> orderRepository,
            IStringLocalizer<RisResource> localizer,
            ICurrentUser currentUser,
		 Volo.Abp.EventBus.Local.ILocalEventBus localEventBus)
        {
            OrderServiceRepository = orderServiceRepository;
            _orderRepository = orderRepository;
            Localizer = localizer;
            CurrentUser = currentUser;
            LocalEventBus = localEventBus;
        }


        /// <summary>
        /// Wraps the repository entity in a success Result. An unknown id surfaces as the
        /// repository's exception, not as a failed Result.
        /// </summary>
        public async Task<Result<OrderServiceEntity>> GetAsync(Guid id)
        {

            return Result.Ok(await OrderServiceRepository.GetAsync(id));
        }

        /// <summary>
        /// A null comment comes back as an empty string, so a success never carries null.
        /// </summary>
        public async Task<Result<string>> GetOrderServicesCommentAsync(Guid id)
        {
            var entity = await OrderServiceRepository.GetAsync(id);
            if (entity != null)
            {
                return Result.Ok(entity.ServiceComment ?? string.Empty);
            }
            return Result.Ok(string.Empty);
        }
        /// <summary>
        /// Returns a plain collection rather than a Result. An order id with no services gives an
        /// empty collection.
        /// </summary>
        public async Task<ICollection<OrderServiceEntity>> GetByOrderIdAsync(Guid orderId)
        {
            return await OrderServiceRepository.GetListAsync(x => x.Order.OrderId == orderId);
        }

        /// <summary>
        /// The queryable is not executed here; callers compose further filters before materializing
        /// it.
        /// </summary>
        public async Task<Result<IQueryable<OrderServiceEntity>>> GetQueryableAsync()
        {
            return Result.Ok(await OrderServiceRepository.GetQueryableAsync());
        }

        /// <summary>
        /// Maps each branch id to the ServiceIds of order services whose branch is in branchIds and
        /// whose order is in ordersIds. Cancelled services are not excluded here. Duplicates are
        /// kept: two orders with the same service S in branch B give B → [S, S]. A branch with no
        /// match is absent from the dictionary rather than mapped to an empty list.
        /// </summary>
        public async Task<Result<Dictionary<Guid, List<Guid>>>> GetBranchOrderedServiceAsync(List<Guid> branchIds, List<Guid> ordersIds)
        {

            var query = (await OrderServiceRepository.GetQueryableAsync()).Where(s => branchIds.Contains(s.Branch.Id) && ordersIds.Contains(s.Order.OrderId));

            // ToDictionary runs the query, and grouping by branch id yields one entry per distinct
            // branch.
            var branchServiceDictionary = query?
                .Where(s => s.Branch != null)
                .GroupBy(s => s.Branch.Id)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(s => s.ServiceId).ToList()
                );
            if (branchServiceDictionary == null)
            {
                return Result.Fail(Localizer["FailedToGetBranchOrderedService"]);
            }
            return Result.Ok(branchServiceDictionary);


        }
        /// <summary>
        /// Same shape as GetBranchOrderedServiceAsync, but keyed by room and with Cancelled
        /// services left out. A room whose only matches are cancelled does not appear.
        /// </summary>
        public async Task<Result<Dictionary<Guid, List<Guid>>>> GetRoomsOrderedServicesAsync(List<Guid> roomIds, List<Guid> ordersIds)
        {

            var query = (await OrderServiceRepository.GetQueryableAsync()).Where(s => roomIds.Contains(s.Room.Id) && ordersIds.Contains(s.Order.OrderId));

            var roomServiceDictionary = query?.Where(s => s.Room != null && s.OrderServiceStatus != OrderServiceStatusEnum.Cancelled)
                .GroupBy(s => s.Room.Id)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(s => s.ServiceId).ToList()
                );
            if (roomServiceDictionary == null)
            {
                return Result.Fail<Dictionary<Guid, List<Guid>>>(Localizer["FailedToGetRoomOrderedService"]);
            }
            return Result.Ok(roomServiceDictionary);

        }

        /// <summary>
        /// Unlike the other reads, this returns a bare tuple. It also resolves IOrderManager lazily
        /// at call time instead of through the constructor.
        /// </summary>
        public async Task<(decimal InsuranceTotal, decimal PatientTotal)> GetRoomOrderInsuranceAndPatientTotalsAsync(List<Guid> roomIds, List<Guid> ordersIds)
        {
            var query = (await OrderServiceRepository.GetQueryableAsync())
                .Where(s => roomIds.Contains(s.Room.Id) && ordersIds.Contains(s.Order.OrderId));

            // Each order's line items are kept only when their ServiceId belongs to one of the
            // order's services in the given rooms, and the insurance and patient amounts are
            // summed per order. For example, an order with line items A (insurance 100, patient
            // 20) and B (insurance 50, patient 10), where only A's service is in a listed room,
            // contributes (100, 20). When no order matches, the result is (0, 0).
            var orderMoneyQuery = (await LazyServiceProvider.LazyGetRequiredService<IOrderManager>().GetQueryableAsync()).Value
                .Where(x => ordersIds.Contains(x.Id))
                .Select(order => new
                {
                    InsuranceTotal = order.OrderMoney.OrderServiceLineItems
                                           .Where(li => order.Services.Where(s => roomIds.Contains(s.RoomId)).Select(s => s.ServiceId).Contains(li.ServiceId))
                                           .Sum(li => li.InsuranceAmount.Amount),
                    PatientTotal = order.OrderMoney.OrderServiceLineItems
                                           .Where(li => order.Services.Where(s => roomIds.Contains(s.RoomId)).Select(s => s.ServiceId).Contains(li.ServiceId))
                                           .Sum(li => li.PatientAmount.Amount)
                });



            // Runs the projection, giving one row of two sums per matching order.
            var orderMoneyList = await orderMoneyQuery.ToListAsync();


            // Adds the per-order sums in memory into the final pair.
            return new(orderMoneyList.Sum(m => m.InsuranceTotal), orderMoneyList.Sum(m => m.PatientTotal));

        }
        /// <summary>
        /// Loads every order service whose modality is in modalitiesIds and whose order is in
        /// ordersIds. No status filter is applied, so cancelled services are included.
        /// </summary>
        public async Task<Result<List<OrderServiceEntity>>> GetModalitiesOrderedServiceAsync(List<Guid> modalitiesIds, List<Guid> ordersIds)
        {

            var filteredQuery = (await OrderServiceRepository.GetQueryableAsync()).Where(s => modalitiesIds.Contains(s.Modality.Id) && ordersIds.Contains(s.Order.OrderId));


            return Result.Ok(await filteredQuery.ToListAsync());


        }

        /// <summary>
        /// Passes through the repository's tracking switch; callers dispose the returned handle to
        /// end the no-tracking scope.
        /// </summary>
        public IDisposable DisableTracking()
        {
            return OrderServiceRepository.DisableTracking();
        }
        /// <summary>
        /// Adds the item to the entity's WorklistItems and announces it. No repository call is made
        /// here, so the entity is not saved by this method. The event copies the item's identifiers
        /// and delivery fields, plus showOnWorklist, which reaches only the event and is not stored
        /// on the entity here.
        /// </summary>
        public async Task AddWorklistItemAsync(OrderServiceEntity entity, OrderServiceWorklistValueObject worklistItem, bool showOnWorklist)
        {
            entity.AddWorklistItem(worklistItem);

            await LocalEventBus.PublishAsync(new OrderServiceWorklistAddedLocalEto
            {
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
                TenantId = CurrentTenant.Id,
                AccessionNumber = worklistItem.AccessionNumber,
                Laterality = worklistItem.Laterality,
                OrderId = entity.Order.OrderId,
                OrderServiceId = entity.Id,
                StudyUid = worklistItem.StudyUid,
                ShowOnWorklist = showOnWorklist,
                DicomStudyId = worklistItem.DicomStudyId,
                DicomPatientId = worklistItem.DicomPatientId,
                DeliveredPrintedFilms = worklistItem.DeliveredPrintedFilms,
                DeliveredReport = worklistItem.DeliveredReport,
                DeliveredCD = worklistItem.DeliveredCD,
                DeliveredTo = worklistItem.DeliveredTo,
                Comment = worklistItem.Comment
            });
        }

        /// <summary>
        /// Mirror of AddWorklistItemAsync: removes the item, then publishes the same field set in a
        /// removal event, again without a repository call.
        /// </summary>
        public async Task RemoveWorklistItemAsync(OrderServiceEntity entity, OrderServiceWorklistValueObject worklistItem, bool showOnWorklist)
        {
            entity.RemoveWorklistItem(worklistItem);

            await LocalEventBus.PublishAsync(new OrderServiceWorklistRemovedLocalEto
            {
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
                TenantId = CurrentTenant.Id,
                AccessionNumber = worklistItem.AccessionNumber,
                Laterality = worklistItem.Laterality,
                OrderId = entity.Order.OrderId,
                OrderServiceId = entity.Id,
                StudyUid = worklistItem.StudyUid,
                ShowOnWorklist = showOnWorklist,
                DicomStudyId = worklistItem.DicomStudyId,
                DicomPatientId = worklistItem.DicomPatientId,
                DeliveredPrintedFilms = worklistItem.DeliveredPrintedFilms,
                DeliveredReport = worklistItem.DeliveredReport,
                DeliveredCD = worklistItem.DeliveredCD,
                DeliveredTo = worklistItem.DeliveredTo,
                Comment = worklistItem.Comment
            });
        }

        /// <summary>
        /// Cancels all worklist items first, then publishes one cancellation event per item,
        /// reading each item after the change. An entity with no items publishes nothing.
        /// </summary>
        public async Task CancelWorklistItemAsync(OrderServiceEntity entity)
        {
            entity.CancelWorklistItems();

            foreach (var worklistItem in entity.WorklistItems)
            {
                await LocalEventBus.PublishAsync(new OrderServiceWorklistCancelledLocalEto
                {
                    CurrentUser = CurrentUser.ToCustomCurrentUser(),
                    TenantId = CurrentTenant.Id,
                    DicomStudyId = worklistItem.DicomStudyId,
                    DicomPatientId = worklistItem.DicomPatientId,
                    AccessionNumber = worklistItem.AccessionNumber,
                    OrderServiceId = entity.Id,
                    StudyUid = worklistItem.StudyUid
                });
            }
        }

        /// <summary>
        /// Builds, without executing, a query in which each argument left null (or without a value)
        /// disables its clause, so empty args return every order service. ServiceName matches as a
        /// substring, and both creation-time bounds are inclusive.
        /// </summary>
        public async Task<Result<IQueryable<OrderServiceEntity>>> CreateFilteredQuery(OrderServiceCreateFilteredQueryArgs args)
        {
            var queryable = await OrderServiceRepository.GetQueryableAsync();
            // The CancelOrder clause excludes Cancelled services only when args.CancelOrder equals
            // the RisPermissions.Orders.Cancel constant; any other value keeps them. BranchesCodes
            // is compared with Branch.Id, and a service without a branch fails that clause
            // whenever BranchesCodes is given. DoctorName is used as a LIKE pattern on lower-cased
            // text, so it matches case-insensitively, wildcards must come from the caller, and
            // without one it is an exact match. AccessionNumber matches if any worklist item
            // carries it.
            var filteredQuery = queryable
                            .Where(s => (!args.OrderId.HasValue || s.Order.OrderId == args.OrderId)
                                    && (args.ServiceList == null || args.ServiceList.Contains(s.ServiceId))
                                    && (args.ServiceName == null || s.ServiceName.Contains(args.ServiceName))
                                    && (!args.ModalityId.HasValue || s.Modality.Id == args.ModalityId)
                                    && (!args.OrderServiceStatus.HasValue || s.OrderServiceStatus == args.OrderServiceStatus)
                                    && (!args.Stat.HasValue || s.Stat == args.Stat)
                                    && (Modules.Ris.RisPermissions.Orders.Cancel != args.CancelOrder || s.OrderServiceStatus != OrderServiceStatusEnum.Cancelled)
                                    && (!args.StartCreationTime.HasValue || s.CreationTime >= args.StartCreationTime)
                                    && (!args.EndCreationTime.HasValue || s.CreationTime <= args.EndCreationTime)
                                    && (args.Rooms == null || args.Rooms.Contains(s.Room.Id))
                                    && (args.BranchesCodes == null || s.Branch != null && args.BranchesCodes.Contains(s.Branch.Id))
                            )
                            .WhereIf(!string.IsNullOrEmpty(args.DoctorName), s => EF.Functions.Like(s.ProviderName.ToLower(), args.DoctorName.ToLower()))
                            .WhereIf(!string.IsNullOrEmpty(args.AccessionNumber), s => s.WorklistItems.Any(wl => wl.AccessionNumber == args.AccessionNumber));

            // Patient filters need the order, so the query is inner-joined to orders; services
            // whose order row is not found drop out.
            if (args.PatientId.HasValue)
            {
                filteredQuery = from orderService in filteredQuery
                                join order in (await _orderRepository.GetQueryableAsync()) on orderService.Order.OrderId equals order.Id
                                where order.Patient.Id == args.PatientId
                                select orderService;
            }

            // This join is independent of the PatientId one, so both can apply together.
            // PatientName and PatientCode compare by equality, not substring.
            if (args.PatientName != null || args.PatientCode != null)
            {
                filteredQuery = from orderService in filteredQuery
                                join order in (await _orderRepository.GetQueryableAsync()) on orderService.Order.OrderId equals order.Id
                                where (args.PatientName == null || order.Patient.Name == args.PatientName)
                                    && (args.PatientCode == null || order.Patient.Code == args.PatientCode)
                                select orderService;
            }

            return Result.Ok(filteredQuery);
        }

        /// <summary>
        /// Produces worklist rows. It filters order services by accession or study, branch and
        /// creation date, and filters orders by patient criteria. It then joins the two and
        /// projects each pair into a WorkListDirArgs built from the service's first worklist item.
        /// Giving any of PatientId, PatientCode or MobileNumberPatientIds switches off the branch
        /// and date filters, so a patient search spans all branches and dates.
        /// </summary>
        public async Task<Result<IQueryable<WorkListDirArgs>>> CreateWorkListFilteredQueryAsync(WorkListFilteredQueryArgs args)
        {

            // SpecifyKind only relabels the value as Local and converts nothing. Without DateFrom
            // the lower bound is DateTime.MinValue, so it is open. With DateFrom and DateTo both
            // at midnight of day D, the filter below keeps rows created strictly after midnight of
            // D and before midnight of D+1, so a row stamped exactly at midnight of D is excluded.
            // Without DateTo the upper bound is midnight after the current UTC date.
            var dateFrom = DateTime.SpecifyKind(args.DateFrom ?? DateTime.MinValue, DateTimeKind.Local);
            // The end date is inclusive, hence adding one day.
            var dateTo = DateTime.SpecifyKind(args.DateTo?.AddDays(1) ?? DateTime.UtcNow.Date.AddDays(1), DateTimeKind.Local);

            var queryable = await OrderServiceRepository.GetQueryableAsync();
            // With AccessionNumber null the first clause accepts every row, so StudyUids narrows
            // nothing. With an AccessionNumber, a row passes when it has an item with that number
            // or any item whose StudyUid is in StudyUids.
            var filteredQuery = queryable.Where(s => (args.AccessionNumber == null || s.WorklistItems.Any(wl => wl.AccessionNumber == args.AccessionNumber))
                || (args.StudyUids != null && s.WorklistItems.Any(wl => args.StudyUids.Contains(wl.StudyUid.Value))))
                .Where(s => (IgnoreBranchFilter(args) || (args.BranchIds == null || args.BranchIds.Contains(s.Branch.Id))))
                .Where(s => (IgnoreDateFilter(args) || (s.CreationTime > dateFrom && s.CreationTime < dateTo)));

            // Get the orders for the filtered services
            var ordersQuery = (await _orderRepository.GetQueryableAsync());

            // Apply additional filter if a patient id, code or mobile-number list is given
            if (args.PatientId != null || args.PatientCode != null || args.MobileNumberPatientIds != null)
            {
                // Each given PatientId and PatientCode must equal the patient's values. A given
                // mobile-number list narrows the result further; an empty one matches no patient.
                if (args.MobileNumberPatientIds != null)
                {
                    ordersQuery = ordersQuery.Where(o => (args.PatientId == null || o.Patient.Id == args.PatientId) &&
                                                    (args.PatientCode == null || o.Patient.Code == args.PatientCode) &&
                                                    args.MobileNumberPatientIds.Contains(o.Patient.Id));
                }
                else
                {
                    ordersQuery = ordersQuery.Where(o => (args.PatientId == null || o.Patient.Id == args.PatientId) &&
                                                                (args.PatientCode == null || o.Patient.Code == args.PatientCode));
                }

            }
            // The PatientIds and PatientCodes lists apply only when neither PatientId nor
            // PatientCode is given, so they can combine with a mobile-number list. With both lists
            // null, nothing changes here.
            if (!IgnorePatientIdsFilter(args))
            {
                // Kept as a query, so it becomes a subquery of the order filter rather than being
                // loaded.
                var orderServiceIds = filteredQuery.Select(fq => fq.Id);
                if (args.PatientIds != null && args.PatientCodes != null)
                {
                    // An order is kept when the OrderServiceId of the first entry in its Services
                    // is among the filtered service ids and its patient matches either list.
                    ordersQuery = ordersQuery.Where(o => orderServiceIds.Contains(o.Services.FirstOrDefault().OrderServiceId) &&
                                                            (args.PatientIds.Contains(o.Patient.Id) ||
                                                               args.PatientCodes.Contains(o.Patient.Code)));
                }
                else if (args.PatientIds != null)
                {
                    ordersQuery = ordersQuery.Where(o => orderServiceIds.Contains(o.Services.FirstOrDefault().OrderServiceId) &&
                                                            args.PatientIds.Contains(o.Patient.Id));
                }
                else if (args.PatientCodes != null)
                {
                    ordersQuery = ordersQuery.Where(o => orderServiceIds.Contains(o.Services.FirstOrDefault().OrderServiceId) &&
                                                            args.PatientCodes.Contains(o.Patient.Code));
                }

            }

            // Filter the order services based on the filtered orders
            var filteredServicesByOrders = from service in filteredQuery
                                           join order in ordersQuery on service.Order.OrderId equals order.Id
                                           select new WorkListDirArgs
                                           {
                                               // Only the first worklist item of each service feeds
                                               // these fields, so a service with several items
                                               // yields one row showing that item. A service
                                               // matched through a later item's accession number
                                               // still shows the first item's data. The join on
                                               // Order.OrderId drops services whose order failed
                                               // the order filters.
                                               OrderServiceId = service.Id,
                                               StudyUid = service.WorklistItems.FirstOrDefault().StudyUid.Value,
                                               AccessionNumber = service.WorklistItems.FirstOrDefault().AccessionNumber,
                                               OrderCode = service.Order.OrderCode,
                                               PatientCode = service.Patient.Code,
                                               PatientName = service.Patient.Name,
                                               BranchName = service.Branch.Name,
                                               RoomName = service.Room.Name,
                                               ModalityName = service.Modality.Name,
                                               ServiceName = service.ServiceName,
                                               ProviderName = service.ProviderName,
                                               CoveragePlanName = service.CoveragePlanName,
                                               Status = service.WorklistItems.FirstOrDefault().WorkListItemStatus,
                                               Laterality = service.WorklistItems.FirstOrDefault().Laterality,
                                               DeliveredCD = service.WorklistItems.FirstOrDefault().DeliveredCD,
                                               DeliveredPrintedFilms = service.WorklistItems.FirstOrDefault().DeliveredPrintedFilms,
                                               DeliveredReport = service.WorklistItems.FirstOrDefault().DeliveredReport,
                                               DeliveredTo = service.WorklistItems.FirstOrDefault().DeliveredTo,
                                               Comment = service.WorklistItems.FirstOrDefault().Comment,
                                               StudyStatus = service.WorklistItems.FirstOrDefault().StudyStatus,
                                               StartDateTime = service.WorklistItems.FirstOrDefault().StartDateTime,
                                               EndDateTime = service.WorklistItems.FirstOrDefault().EndDateTime,
                                               CreationDate = service.CreationTime,
                                               ReportFilePath = service.WorklistItems.FirstOrDefault().ReportFilePath,
                                               IsAssigned = service.WorklistItems.FirstOrDefault().IsAssigned,
                                               AssignedUserId = service.WorklistItems.FirstOrDefault().AssignedUserId,
                                               SecondAssignedUserId = service.WorklistItems.FirstOrDefault().SecondAssignedUserId,
                                               ThirdAssignedUserId = service.WorklistItems.FirstOrDefault().ThirdAssignedUserId,
                                               IsSuspended = service.WorklistItems.FirstOrDefault().IsSuspended
                                           };

            // Returned unexecuted; the caller pages or materializes it.
            return Result.Ok(filteredServicesByOrders);
        }

        /// <summary>
        /// Builds one worklist row for a specific item, chosen by both studyUid and
        /// accessionNumber, and also fills PerformingPhysicianName, which the list projection does
        /// not. When the id is unknown or no item matches both keys, the resulting exception is
        /// caught and returned as a failed Result carrying its message.
        /// </summary>
        public async Task<Result<WorkListDirArgs>> GetWorkListAsync(Guid orderServiceId, string studyUid, string accessionNumber)
        {
            try
            {
                var entity = await OrderServiceRepository.GetAsync(orderServiceId);
                var worklist = entity.WorklistItems.FirstOrDefault(wl => wl.StudyUid.Value == studyUid && wl.AccessionNumber == accessionNumber);
                var worklistArgs = new WorkListDirArgs
                {
                    OrderServiceId = entity.Id,
                    StudyUid = worklist.StudyUid.Value,
                    AccessionNumber = worklist.AccessionNumber,
                    OrderCode = entity.Order.OrderCode,
                    PatientCode = entity.Patient.Code,
                    PatientName = entity.Patient.Name,
                    BranchName = entity.Branch.Name,
                    RoomName = entity.Room.Name,
                    ModalityName = entity.Modality.Name,
                    ServiceName = entity.ServiceName,
                    ProviderName = entity.ProviderName,
                    CoveragePlanName = entity.CoveragePlanName,
                    Status = worklist.WorkListItemStatus,
                    Laterality = worklist.Laterality,
                    DeliveredCD = worklist.DeliveredCD,
                    DeliveredPrintedFilms = worklist.DeliveredPrintedFilms,
                    DeliveredReport = worklist.DeliveredReport,
                    DeliveredTo = worklist.DeliveredTo,
                    Comment = worklist.Comment,
                    StudyStatus = worklist.StudyStatus,
                    StartDateTime = worklist.StartDateTime,
                    EndDateTime = worklist.EndDateTime,
                    CreationDate = entity.CreationTime,
                    ReportFilePath = worklist.ReportFilePath,
                    IsAssigned = worklist.IsAssigned,
                    AssignedUserId = worklist.AssignedUserId,
                    SecondAssignedUserId = worklist.SecondAssignedUserId,
                    ThirdAssignedUserId = worklist.ThirdAssignedUserId,
                    IsSuspended = worklist.IsSuspended,
                    PerformingPhysicianName = entity.PerformingPhysician?.PerformingPhysicianName
                };
                return Result.Ok(worklistArgs);
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }
        public async Task<Result> DeliverWorkListListAsync(DeliverWorkListArgs args)
        {
            try
            {
                // A delivery to Others must carry a comment; this check runs before the entity is
                // loaded.
                if (args.DeliveredTo == Enums.DeliveredToEnum.Others && args.Comment.IsNullOrEmpty())
                {
                    return Result.Fail(Localizer["CommentIsRequired"]);
                }
                var entity = await OrderServiceRepository.GetAsync(args.OrderServiceId);

                // The entity applies the delivery data itself, and no repository call is made
                // here.
                entity.DeliverWorkListListAsync(args);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }

        }

        /// <summary>
        /// Rejects a service flagged RequiredPerformingPhysician that has no PerformingPhysician;
        /// only an exact true triggers the check. The ErrorCode:Ris:410 message takes the field
        /// name and the quoted service name as arguments. The insert is called without auto-save.
        /// </summary>
        public async Task<Result<OrderServiceEntity>> CreateAsync(OrderServiceEntity entity)
        {
            if (entity.RequiredPerformingPhysician == true && entity.PerformingPhysician == null)
            {
                return Result.Fail(Localizer["ErrorCode:Ris:410", "PerformingPhysician", $"'{entity.ServiceName}'"]);
            }

            await OrderServiceRepository.InsertAsync(entity);
            return Result.Ok(entity);
        }

        /// <summary>
        /// Validates the whole list before inserting anything, so one offending entity blocks the
        /// batch, and the first one in list order is named in the error. The insert auto-saves. An
        /// empty list passes validation and still reaches InsertManyAsync.
        /// </summary>
        public async Task<Result> CreateManyAsync(List<OrderServiceEntity> entities)
        {
            if (entities
                .Any(entity => entity.RequiredPerformingPhysician == true
                                && entity.PerformingPhysician == null))
            {
                var entity = entities.First(x => x.RequiredPerformingPhysician == true
                                && x.PerformingPhysician == null);
                return Result.Fail(Localizer["ErrorCode:Ris:410", "PerformingPhysician", $"'{entity.ServiceName}'"]);
            }
            await OrderServiceRepository.InsertManyAsync(entities, true);
            return Result.Ok();
        }

        /// <summary>
        /// Replaces all services of the order: it deletes every order service with that order id,
        /// then inserts the given list. An empty list returns early and leaves existing services in
        /// place, so this cannot clear an order. Validation runs before the delete, so a rejected
        /// list leaves the stored services untouched.
        /// </summary>
        public async Task<Result> UpdateManyAsync(Guid orderId, List<OrderServiceEntity> entities)
        {
            if (!entities.Any())
            {
                return Result.Ok();
            }

            if (entities
                .Any(entity => entity.RequiredPerformingPhysician == true
                                && entity.PerformingPhysician == null))
            {
                var entity = entities.First(x => x.RequiredPerformingPhysician == true
                                && x.PerformingPhysician == null);
                return Result.Fail(Localizer["ErrorCode:Ris:410", "PerformingPhysician", $"'{entity.ServiceName}'"]);
            }

            // Deletes by predicate directly in the database, without loading the entities, before
            // the inserts.
            await OrderServiceRepository.DeleteDirectAsync(s => s.Order.OrderId == orderId);


            // Inserted without auto-save, unlike CreateManyAsync.
            await OrderServiceRepository.InsertManyAsync(entities);
            return Result.Ok();
        }
        /// <summary>
        /// Partial update: a null ServiceComment or Stat keeps the stored value. The physician is
        /// replaced only when PerformingPhysicianId is given, and then takes
        /// PerformingPhysicianName from args as it is.
        /// </summary>
        public async Task<Result<OrderServiceEntity>> UpdateAsync(OrderServiceEntity entity, UpdateOrderServiceArgs args)
        {
            entity.ServiceComment = args.ServiceComment ?? entity.ServiceComment;
            entity.Stat = args.Stat ?? entity.Stat;
            entity.PerformingPhysician = args.PerformingPhysicianId != null ?
                                            OrderServicePerformingPhysicianValueObject.Create(
                                                    args.PerformingPhysicianId.Value, args.PerformingPhysicianName)
                                         : entity.PerformingPhysician;
            return Result.Ok(await OrderServiceRepository.UpdateAsync(entity));
        }

        /// <summary>
        /// Any exception from the bulk delete becomes a failed Result with its message. An empty id
        /// list matches no rows.
        /// </summary>
        public async Task<Result> DeleteManyAsync(List<Guid> ids)
        {
            try
            {
                await OrderServiceRepository.DeleteDirectAsync(x => ids.Contains(x.Id));
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }

            return Result.Ok();
        }


        /// <summary>
        /// Steps run in this order: the service's own cancellation, then the service-cancelled
        /// event, then the worklist cancellation with one event per item. No repository call is
        /// made here.
        /// </summary>
        public async Task<Result<OrderServiceEntity>> CancelAsync(OrderServiceEntity entity, OrderServiceCancellationReasonValueObject reason)
        {

            entity.CancelOrderService(reason);


            await PublishOrderCancelledLocalEventAsync(entity.Id, entity.Order.OrderId);
            await CancelWorklistItemAsync(entity);
            return Result.Ok(entity);
        }

        /// <summary>
        /// Processes entities one at a time with the same steps as CancelAsync. If one throws, the
        /// earlier entities stay cancelled and their events are already published. An empty list
        /// returns success at once.
        /// </summary>
        public async Task<Result> CancelManyAsync(List<OrderServiceEntity> entities, OrderServiceCancellationReasonValueObject reason)
        {
            if (!entities.Any())
            {
                return Result.Ok();
            }

            foreach (var entity in entities)
            {
                entity.CancelOrderService(reason);

                await PublishOrderCancelledLocalEventAsync(entity.Id, entity.Order.OrderId);
                await CancelWorklistItemAsync(entity);
            }
            return Result.Ok();
        }

        /// <summary>
        /// Publishes the service-level cancellation event, then logs that it was sent.
        /// </summary>
        private async Task PublishOrderCancelledLocalEventAsync(Guid id, Guid orderId)
        {
            await LocalEventBus.PublishAsync(new OrderServiceCancelledLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderServiceId = id,
                OrderId = orderId,
                CurrentUser = CurrentUser.ToCustomCurrentUser()
            });

            Logger.LogInformation("Order Service Cancelled Local Event In Ris Module Published");
        }
        /// <summary>
        /// Saves at once via auto-save. The bool converts implicitly to a successful
        /// Result&lt;bool&gt;, so a false return is still a success.
        /// </summary>
        public async Task<Result<bool>> UpdateOrderServiceCommentAsync(Guid Id, string newComment)
        {
            var entity = await OrderServiceRepository.GetAsync(Id);
            if (entity != null)
            {
                entity.ServiceComment = newComment;
                await OrderServiceRepository.UpdateAsync(entity, true);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Sets the start time only once: a second call returns false and keeps the first UTC
        /// stamp. After saving, the event carries both procedure dates, so listeners also see the
        /// end date if it was already set.
        /// </summary>
        public async Task<Result<bool>> UpdateOrderServiceStartProcedureAsync(Guid Id)
        {
            var entity = await OrderServiceRepository.GetAsync(Id);

            if (entity.StartProcedureDate == null)
            {
                entity.StartProcedureDate = DateTime.UtcNow;
                await OrderServiceRepository.UpdateAsync(entity, true);

                await PublishProcedureDateUpdatedEventAsync(entity.Id, entity.Order.OrderId, entity.StartProcedureDate, entity.EndProcedureDate);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Same one-time rule for the end time. It does not require a start time, so an end can be
        /// stamped while the start is still null.
        /// </summary>
        public async Task<Result<bool>> UpdateOrderServiceEndProcedureAsync(Guid Id)
        {
            var entity = await OrderServiceRepository.GetAsync(Id);

            if (entity.EndProcedureDate == null)
            {
                entity.EndProcedureDate = DateTime.UtcNow;
                await OrderServiceRepository.UpdateAsync(entity, true);
                await PublishProcedureDateUpdatedEventAsync(entity.Id, entity.Order.OrderId, entity.StartProcedureDate, entity.EndProcedureDate);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears both dates, saves and publishes an event with both dates null. It returns false
        /// without saving when both dates were already null.
        /// </summary>
        public async Task<Result<bool>> UpdateOrderServiceResetProcedureAsync(Guid Id)
        {
            var entity = await OrderServiceRepository.GetAsync(Id);
            if (entity.StartProcedureDate != null || entity.EndProcedureDate != null)
            {
                entity.EndProcedureDate = null;
                entity.StartProcedureDate = null;
                await OrderServiceRepository.UpdateAsync(entity, true);

                await PublishProcedureDateUpdatedEventAsync(entity.Id, entity.Order.OrderId, entity.StartProcedureDate, entity.EndProcedureDate);
                return true;
            }

            return false;
        }
        /// <summary>
        /// The database filter uses only the accession number; the in-memory pick then takes the
        /// first loaded service with any item whose StudyUid equals studyUid. Not finding one still
        /// returns Ok(true), so a miss looks like an update. After the item changes, the service
        /// status is recomputed, and the repository update happens inside
        /// UpdateOrderServiceStatusAsync only when that status changes.
        /// </summary>
        public async Task<Result<bool>> UpdateWorklistStudyStatusAsync(
            string studyUid,
            string accessionNumber,
            StudyStatus status,
            string reportFilePath)
        {
            try
            {
                var query = (await OrderServiceRepository.GetQueryableAsync())
                    .Where(os => os.WorklistItems.Any(wl => wl.AccessionNumber == accessionNumber));

                var entities = await query.ToListAsync();
                var entity = entities.FirstOrDefault(x => x.WorklistItems.Any(wl => wl.StudyUid.Value == studyUid));

                if (entity == null)
                    return Result.Ok(true);

                entity.UpdateStudyStatusAsync(studyUid, accessionNumber, status, reportFilePath);
                await UpdateOrderServiceStatusAsync(entity);

                return Result.Ok(true);
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Same lookup as UpdateWorklistStudyStatusAsync, and a miss again returns Ok(true). The
        /// assignment change is always saved with auto-save and publishes no event.
        /// </summary>
        public async Task<Result<bool>> UpdateWorklistAssignmentAsync(
            string studyUid,
            string accessionNumber,
            bool isAssigned,
            Guid? assignedUserId,
            Guid? secondAssignedUserId = null,
            Guid? thirdAssignedUserId = null)
        {
            try
            {
                var query = (await OrderServiceRepository.GetQueryableAsync())
                    .Where(os => os.WorklistItems.Any(wl => wl.AccessionNumber == accessionNumber));

                var entities = await query.ToListAsync();
                var entity = entities.FirstOrDefault(x => x.WorklistItems.Any(wl => wl.StudyUid.Value == studyUid));

                if (entity == null)
                    return Result.Ok(true);

                entity.UpdateWorklistAssignment(studyUid, accessionNumber, isAssigned, assignedUserId, secondAssignedUserId, thirdAssignedUserId);
                await OrderServiceRepository.UpdateAsync(entity, true);

                return Result.Ok(true);
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Same lookup again for suspension: the change is saved at once, with no event and no
        /// status recomputation.
        /// </summary>
        public async Task<Result<bool>> UpdateWorklistSuspensionAsync(
            string studyUid,
            string accessionNumber,
            bool isSuspended)
        {
            try
            {
                var query = (await OrderServiceRepository.GetQueryableAsync())
                    .Where(os => os.WorklistItems.Any(wl => wl.AccessionNumber == accessionNumber));

                var entities = await query.ToListAsync();
                var entity = entities.FirstOrDefault(x => x.WorklistItems.Any(wl => wl.StudyUid.Value == studyUid));

                if (entity == null)
                    return Result.Ok(true);

                entity.UpdateWorklistSuspension(studyUid, accessionNumber, isSuspended);
                await OrderServiceRepository.UpdateAsync(entity, true);

                return Result.Ok(true);
            }
            catch (Exception ex)
            {
                return Result.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Derives the service status from its worklist items. Only a change saves the entity and
        /// publishes the status event with both the old and the new value.
        /// </summary>
        private async Task UpdateOrderServiceStatusAsync(OrderServiceEntity entity)
        {
            var previousStatus = entity.OrderServiceStatus;
            var newStatus = CalculateMinOrderServiceStatus(entity.WorklistItems);
            if (previousStatus != newStatus)
            {
                entity.ChangeOrderServiceStatus(newStatus);
                await OrderServiceRepository.UpdateAsync(entity, true);
                await LocalEventBus.PublishAsync(new OrderServiceStatusUpdatedLocalEto
                {
                    TenantId = CurrentTenant.Id,
                    OrderServiceId = entity.Id,
                    OrderId = entity.Order.OrderId,
                    PreviousStatus = previousStatus,
                    NewStatus = newStatus
                });
            }
        }

        private async Task PublishProcedureDateUpdatedEventAsync(Guid orderServiceId, Guid orderId, DateTime? startProcedureDate, DateTime? endProcedureDate)
        {
            await LocalEventBus.PublishAsync(new OrderServiceProcedureDateUpdatedLocalEto
            {
                TenantId = CurrentTenant.Id,
                OrderServiceId = orderServiceId,
                OrderId = orderId,
                StartProcedureDate = startProcedureDate,
                EndProcedureDate = endProcedureDate
            });

            Logger.LogInformation("Order Service Procedure Date Updated Local Event In Ris Module Published");
        }
        /// <summary>
        /// An empty item list yields Pending. Otherwise each item's StudyStatus is mapped and the
        /// smallest value wins. Min compares the enum's underlying numbers, so the outcome follows
        /// the numeric order of OrderServiceStatusEnum. For example, items mapping to Final and
        /// InProgress give whichever of the two has the lower value.
        /// </summary>
        private OrderServiceStatusEnum CalculateMinOrderServiceStatus(ICollection<OrderServiceWorklistValueObject> worklistItems)
        {
            if (!worklistItems.Any())
            {
                return OrderServiceStatusEnum.Pending;
            }

            var statuses = worklistItems
                .Select(wl => wl.StudyStatus)
                .ToList();

            var mappedStatuses = statuses
                .Select(status => MapStudyStatusToOrderServiceStatus(status))
                .ToList();

            return mappedStatuses.Min();
        }

        /// <summary>
        /// Matches statuses by name. Any StudyStatus not listed falls back to Pending, and
        /// Cancelled is never produced by this mapping.
        /// </summary>
        private OrderServiceStatusEnum MapStudyStatusToOrderServiceStatus(StudyStatus studyStatus)
        {
            return studyStatus switch
            {
                StudyStatus.InProgress => OrderServiceStatusEnum.InProgress,
                StudyStatus.Suspended => OrderServiceStatusEnum.Suspended,
                StudyStatus.Preliminary => OrderServiceStatusEnum.Preliminary,
                StudyStatus.Final => OrderServiceStatusEnum.Final,
                StudyStatus.Amended => OrderServiceStatusEnum.Amended,
                StudyStatus.Corrected => OrderServiceStatusEnum.Corrected,
                StudyStatus.Completed => OrderServiceStatusEnum.Completed,
                _ => OrderServiceStatusEnum.Pending
            };
        }

        /// <summary>
        /// Holds when any of PatientId, PatientCode or MobileNumberPatientIds is given, the same
        /// condition as IgnoreBranchFilter.
        /// </summary>
        private static bool IgnoreDateFilter(WorkListFilteredQueryArgs args)
        {
            return args.PatientId != null || args.PatientCode != null
                            || args.MobileNumberPatientIds != null;
        }


        private static bool IgnoreBranchFilter(WorkListFilteredQueryArgs args)
        {
            return args.PatientId != null || args.PatientCode != null
                            || args.MobileNumberPatientIds != null;
        }

        /// <summary>
        /// Unlike the other two, a mobile-number list alone does not set this, so the PatientIds
        /// and PatientCodes lists still apply alongside it.
        /// </summary>
        private static bool IgnorePatientIdsFilter(WorkListFilteredQueryArgs args)
        {
            return args.PatientId != null || args.PatientCode != null;
        }
    }
}
