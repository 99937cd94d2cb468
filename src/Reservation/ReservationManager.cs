/*
 * Manages reservations and the services booked under them in a domain service: filtered queries,
 * create, update, delete, cancel, reschedule and status changes. Most changes follow the same
 * path: mutate the entity or its service rows, persist through one of the two repositories, then
 * publish a local event that carries the current tenant and user. Status is kept at two levels.
 * Service rows change first, and the reservation's own status is then derived from its services,
 * either only when every service shares the new status or as the lowest status among them. Room,
 * service and performer counts are computed per clinic-local day and hour through the clinic
 * clock.
 */
using FluentResults;
using Melteria.Masterdata.Extensions;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Localization;
using Melteria.Ris.Scheduling;
using Melteria.Ris.Shared;
using Melteria.Masterdata.Common;
using AbpExt.BranchAuthority.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Users;

namespace Melteria.Ris.Reservation;

/// <summary>
/// Depends on two repositories, one for reservations and one for their service rows; several
/// methods write through one and then query the other.
/// </summary>
public class ReservationManager(
    IRepository<ReservationEntity, Guid> Repository,
    ILocalEventBus LocalEventBus,
    IStringLocalizer<RisResource> Localizer,
    ICurrentUser CurrentUser,
    IRepository<ReservationServiceEntity, Guid> ReservationServiceRepository,
    IBranchAuthorityStore BranchAuthorityStore,
    IClinicClock ClinicClock)
    : DomainService, IReservationManager
{
    /// <summary>
    /// Repository.GetAsync throws when the id is not found, so a missing reservation surfaces as an
    /// exception, not as a failed Result.
    /// </summary>
    public async Task<Result<ReservationEntity>> GetAsync(Guid id)
    {
        var entity = await Repository.GetAsync(id);

        return Result.Ok(entity);
    }

    public async Task<Result<IQueryable<ReservationEntity>>> CreateFilteredQuery(ReservationCreateFilteredQueryArgs args)
    {

        // EnsureBranchIds runs first because ApplyFilters reads args.BranchIds for the branch
        // filter.
        await EnsureBranchIds(args);
        // Services are loaded eagerly because the service, room and provider filters test
        // ResrvationServices; AsNoTracking keeps these read-only results out of the change
        // tracker.
        var query = (await Repository.WithDetailsAsync(x => x.ResrvationServices)).AsNoTracking();

        var filteredResult = ApplyFilters(query, args);

        return Result.Ok(filteredResult);
    }

    public async Task<Result<IQueryable<ReservationEntity>>> CreateFilteredCountQuery(ReservationCreateFilteredQueryArgs args)
    {

        await EnsureBranchIds(args);
        // Only the service, room and provider filters look into ResrvationServices, so the join is
        // added only when one of them is set; otherwise the count runs on the bare reservation
        // table.
        var needsServicesJoin = (args.ServiceIds is { Count: > 0 }) ||
                                (args.RoomIds is { Count: > 0 }) ||
                                args.ProviderId.HasValue;

        var query = needsServicesJoin
            ? (await Repository.WithDetailsAsync(x => x.ResrvationServices)).AsNoTracking()
            : (await Repository.GetQueryableAsync()).AsNoTracking();

        var filteredResult = ApplyFilters(query, args);

        return Result.Ok(filteredResult);
    }

    /// <summary>
    /// Mutates the caller's args: a null BranchIds becomes the keys of the current user's branch
    /// configurations, while an empty list is left as is and so matches no branch. Needs an
    /// authenticated user, since reading .Value on a null CurrentUser.Id throws
    /// InvalidOperationException.
    /// </summary>
    private async Task EnsureBranchIds(ReservationCreateFilteredQueryArgs args)
    {
        if (args.BranchIds == null)
        {
            var userBranches = await BranchAuthorityStore.GetUserAuthorityBranchConfigurationsAsync(CurrentUser.Id!.Value);
            args.BranchIds = userBranches.Select(x => x.Key).ToList();
        }
    }

    /// <summary>
    /// Builds the filter chain without executing it. Each WhereIf adds its predicate only when its
    /// condition holds, so unset args leave the query wider, not empty.
    /// </summary>
    private static IQueryable<ReservationEntity> ApplyFilters(
        IQueryable<ReservationEntity> query,
        ReservationCreateFilteredQueryArgs args)
    {

        var reservationDateFrom = DateRangeHelper.ConvertToDateTime(args.ReservationDateFrom);
        var reservationDateTo = DateRangeHelper.ConvertToDateTime(args.ReservationDateTo);

        // ReservationDate is parsed with RoundtripKind, so a string with a UTC or offset marker
        // keeps that kind; a malformed string throws FormatException.
        var reservationDate = string.IsNullOrWhiteSpace(args.ReservationDate)
                ? (DateTime?)null
                : DateTime.Parse(args.ReservationDate, null, System.Globalization.DateTimeStyles.RoundtripKind);

        // A set PatientId or PatientCode overrides the PatientIds filter, and any patient filter
        // (including a non-null PatientIds) turns off both the branch and the date filters, so a
        // patient's reservations are found across all branches and dates.
        var results = query
            .WhereIf(args.PatientId.HasValue,
                x => args.PatientId == x.Patient.Id)
            .WhereIf(args.PatientIds is { Count: > 0 } && !IgnorePatientIdsFilter(args),
                x => args.PatientIds.Contains(x.Patient.Id))
            .WhereIf(args.Code != null,
                x => x.Code == args.Code)
            .WhereIf(args.PatientCode != null,
                x => x.Patient.Code == args.PatientCode)
            .WhereIf(args.BranchIds != null && !IgnoreBranchFilter(args),
                x => args.BranchIds!.Contains(x.Branch.Id))
            .WhereIf(args.Status.HasValue,
                x => x.Status == args.Status)
            .WhereIf(args.Ids is { Count: > 0 },
                x => args.Ids!.Contains(x.Id))
            .WhereIf(reservationDateFrom != DateTime.MinValue
                     && reservationDateTo != DateTime.MinValue
                     && !IgnoreDateFilter(args),
                x => x.ReservationDate >= reservationDateFrom && x.ReservationDate <= reservationDateTo)
            .WhereIf(args.ServiceIds is { Count: > 0 },
                x => x.ResrvationServices.Any(s => args.ServiceIds!.Contains(s.ServiceId)))
            .WhereIf(args.RoomIds is { Count: > 0 },
                x => x.ResrvationServices.Any(s => args.RoomIds!.Contains(s.RoomId)))
            .WhereIf(args.ProviderId.HasValue,
                x => x.ResrvationServices.Any(s => args.ProviderId == s.ProviderId))

            .WhereIf(reservationDate is not null &&
                     reservationDate != DateTime.MinValue
                     && !IgnoreDateFilter(args),
                x => x.ReservationDate >= reservationDate &&
                     x.ReservationDate <= reservationDate.Value.AddDays(1).AddTicks(-1));

        return results;
    }

    #region Reservation

    /// <summary>
    /// Returns a tracked query without services, unlike the AsNoTracking filtered queries above.
    /// </summary>
    public async Task<Result<IQueryable<ReservationEntity>>> GetQueryableAsync()
    {
        var result = await Repository.GetQueryableAsync();

        return Result.Ok(result);
    }

    public async Task<Result<IQueryable<ReservationEntity>>> GetQueryableWithDetailsAsync()
    {
        var result = await Repository.WithDetailsAsync(x => x.ResrvationServices);

        return Result.Ok(result);
    }

    /// <summary>
    /// The created event is published only after the insert returns, so handlers receive the id of
    /// a stored entity.
    /// </summary>
    public async Task<Result<ReservationEntity>> CreateAsync(ReservationEntity entity)
    {
        var createdEntity = await Repository.InsertAsync(entity);

        await PublishReservationCreatedLocalEventAsync(createdEntity);

        return Result.Ok(createdEntity);
    }
    /// <summary>
    /// All entities are inserted in one call, and a created event is then published for each, in
    /// list order.
    /// </summary>
    public async Task<Result> CreateManyAsync(List<ReservationEntity> entities)
    {
        await Repository.InsertManyAsync(entities);

        foreach (var entity in entities)
        {
            await PublishReservationCreatedLocalEventAsync(entity);

        }

        return Result.Ok();
    }

    /// <summary>
    /// Partial update: each input member that is null leaves the matching entity value unchanged.
    /// When Services is given, the service rows are diffed and the reservation status is reset to
    /// the lowest status among the resulting services, or Deleted when none remain.
    /// </summary>
    public async Task<Result<ReservationEntity>> UpdateAsync(
        ReservationEntity entity,
        UpdateReservationArgs input)
    {
        if (input.Patient != null)
            entity.Patient = ReservationPatientValueObject.Create(input.Patient.Id, input.Patient.Name, input.Patient.Code, input.VipPatient);

        if (input.Branch != null)
            entity.Branch = ReservationBranchValueObject.Create(input.Branch.Id, input.Branch.Name);

        if (input.Services != null)
        {
            // A copy of the current service list is passed, so the diff is computed against the
            // rows as they were before this update.
            var reservationServices = await UpdateServicesAsync(input.Services, [.. entity.ResrvationServices]);

            entity.ResetStatus(GetReservationStatus(reservationServices));
        }

        if (input.ProviderDocuments != null)
            entity.AddReservationProviderDocuments(input.ProviderDocuments?.Select(x => ReservationProviderDocumentValueObject.Create(x))?.ToList());

        entity.Comment = input.Comment ?? entity.Comment;
        entity.ReferringPhysician = input.ReferringPhysician != null ? ReservationReferringPhysicianValueObject.Create(input.ReferringPhysician.Id, input.ReferringPhysician.Name) : entity.ReferringPhysician;

        entity.DoctorComments = input.DoctorComments ?? entity.DoctorComments;

        var updatedEntity = await Repository.UpdateAsync(entity);

        await PublishReservationUpdatedLocalEventAsync(updatedEntity);

        return Result.Ok(updatedEntity);
    }

    /// <summary>
    /// Finds in one query which of the request ids already exist, then updates those and inserts
    /// the rest, so the same call serves as an upsert. Errors of all failed results are merged into
    /// one failure; an exception from UpdateAsync or CreateAsync is not caught here.
    /// </summary>
    public async Task<Result> UpdateManyAsync(IEnumerable<(ReservationEntity Entity, UpdateReservationArgs Args)> requests)
    {
        var query = await Repository.GetQueryableAsync();
        var existingIds = query
            .Where(r => requests.Select(req => req.Entity.Id).Contains(r.Id))
            .Select(r => r.Id)
            .ToList();

        var results = new List<Result<ReservationEntity>>();

        foreach (var (entity, args) in requests)
        {
            if (existingIds.Contains(entity.Id))
            {
                var result = await UpdateAsync(entity, args);
                results.Add(result);
            }
            else
            {
                var result = await CreateAsync(entity);
                results.Add(result);
            }
        }

        return results.Any(r => r.IsFailed)
            ? Result.Fail(results.Where(r => r.IsFailed).SelectMany(r => r.Errors))
            : Result.Ok();
    }

    public async Task<Result> DeleteAsync(Guid id)
    {
        // Checks existence first, so an unknown id yields a localized failure instead of the
        // exception from the delete.
        if (!await Repository.AnyAsync(a => a.Id == id))
        {
            return Result.Fail(Localizer["ErrorCode:Masterdata:411", "Reservation", id]);
        }

        await Repository.DeleteAsync(id);

        await PublishReservationDeletedLocalEventAsync(id);

        return Result.Ok();
    }

    /// <summary>
    /// UpdateStatus is called first and its result checked: when the entity keeps a status other
    /// than Deleted, the call fails and no reason, service change or event is recorded. Otherwise
    /// every service is set to Deleted and saved, then the status event is sent.
    /// </summary>
    public async Task<Result<ReservationEntity>> CancelAsync(
        ReservationEntity entity,
        ReservationCancellationReasonValueObject cancellationReason)
    {
        entity.UpdateStatus(ReservationStatusEnum.Deleted);
        if (entity.Status != ReservationStatusEnum.Deleted)
            return Result.Fail(Localizer["CannotCancelReservation"]);

        entity.AddCancellationReason(cancellationReason);

        await ChangeReservationServicesStatusAsync([.. entity.ResrvationServices], ReservationStatusEnum.Deleted);

        await PublishReservationStatusUpdatedLocalEventAsync(entity.Id, entity.Status);

        return Result.Ok(entity);
    }

    /// <summary>
    /// Returns distinct reservation counts per room for a single date.
    /// </summary>
    public async Task<Result<Dictionary<Guid, int>>> GetRoomReservationsCountAsync(List<Guid> roomIds, DateTime date)
    {
        // Uses the given date as is, with no clinic-time conversion, unlike the hour and performer
        // counts below; the range is the day from that value through one tick before the next day.
        var startDate = date;
        var endDate = startDate.AddDays(1).AddTicks(-1);

        // Deleted services are left out, and each room counts distinct reservation ids, so a
        // reservation with two services in one room counts once; rooms without reservations are
        // absent from the dictionary.
        var roomData = (await ReservationServiceRepository.GetQueryableAsync())
            .Where(s => roomIds.Contains(s.RoomId) && s.Status != ReservationStatusEnum.Deleted &&
                        s.Reservation.ReservationDate >= startDate && s.Reservation.ReservationDate <= endDate)
            .GroupBy(s => s.RoomId)
            .ToDictionary(g => g.Key, g => g.Select(s => s.ReservationId).Distinct().Count());

        return Result.Ok(roomData);
    }

    /// <summary>
    /// Counts reservations per clinic-local hour of day for a single room on a specific date.
    /// One reservation is counted once regardless of how many services it has.
    /// </summary>
    public async Task<Result<Dictionary<int, int>>> GetRoomHourCountsAsync(Guid roomId, DateTime date, Guid? excludeReservationId = null)
    {
        // excludeReservationId drops every service of that reservation from the count, so that
        // reservation is not counted against the room's hourly slots.
        var (startDate, endDate) = ClinicDayRangeUtc(date);

        var rows = await AsyncExecuter.ToListAsync((await ReservationServiceRepository.GetQueryableAsync())
            .Where(s => s.RoomId == roomId && s.Status != ReservationStatusEnum.Deleted
                        && (excludeReservationId == null || s.ReservationId != excludeReservationId)
                        && s.Reservation.ReservationDate >= startDate && s.Reservation.ReservationDate <= endDate)
            .Select(s => new { s.ReservationId, s.Reservation.ReservationDate }));

        // Rows are loaded first, and the hour grouping through the clinic clock then runs over the
        // loaded rows.
        return Result.Ok(CountPerClinicHour(rows.Select(r => (r.ReservationId, r.ReservationDate))));
    }

    /// <summary>
    /// Counts reservations per clinic-local hour of day for one room+service combination on a date.
    /// </summary>
    public async Task<Result<Dictionary<int, int>>> GetServiceHourCountsAsync(Guid roomId, Guid serviceId, DateTime date, Guid? excludeReservationId = null)
    {
        var (startDate, endDate) = ClinicDayRangeUtc(date);

        // Same as the room count, with the service id as an extra condition, so only reservations
        // that booked that service in that room are counted.
        var rows = await AsyncExecuter.ToListAsync((await ReservationServiceRepository.GetQueryableAsync())
            .Where(s => s.RoomId == roomId && s.ServiceId == serviceId && s.Status != ReservationStatusEnum.Deleted
                        && (excludeReservationId == null || s.ReservationId != excludeReservationId)
                        && s.Reservation.ReservationDate >= startDate && s.Reservation.ReservationDate <= endDate)
            .Select(s => new { s.ReservationId, s.Reservation.ReservationDate }));

        return Result.Ok(CountPerClinicHour(rows.Select(r => (r.ReservationId, r.ReservationDate))));
    }

    /// <summary>
    /// Counts distinct same-day reservations that already assign the given performing physician in the room.
    /// </summary>
    public async Task<Result<int>> GetPerformerDayCountAsync(Guid roomId, Guid performerId, DateTime date, Guid? excludeReservationId = null)
    {
        // Counts reservations, not service rows: a reservation with two services for the same
        // performer in the room adds one.
        var (startDate, endDate) = ClinicDayRangeUtc(date);

        var ids = await AsyncExecuter.ToListAsync((await ReservationServiceRepository.GetQueryableAsync())
            .Where(s => s.RoomId == roomId && s.PerformingPhysicianId == performerId
                        && s.Status != ReservationStatusEnum.Deleted
                        && (excludeReservationId == null || s.ReservationId != excludeReservationId)
                        && s.Reservation.ReservationDate >= startDate && s.Reservation.ReservationDate <= endDate)
            .Select(s => s.ReservationId));

        // Distinct runs in memory over the loaded ids.
        return Result.Ok(ids.Distinct().Count());
    }

    /// <summary>The clinic-local day that <paramref name="instant"/> falls in, expressed as a
    /// UTC query range.</summary>
    private (DateTime Start, DateTime End) ClinicDayRangeUtc(DateTime instant)
    {
        var day = ClinicClock.ToClinicTime(instant).Date;
        return (ClinicClock.ToUtc(day), ClinicClock.ToUtc(day.AddDays(1)).AddTicks(-1));
    }

    /// <summary>
    /// Keys are clinic-local hours from 0 to 23, and each value counts distinct reservation ids, so
    /// two services of one reservation in the same hour count once. Hours with no rows have no key.
    /// </summary>
    private Dictionary<int, int> CountPerClinicHour(IEnumerable<(Guid ReservationId, DateTime ReservationDate)> rows)
    {
        return rows.GroupBy(r => ClinicClock.ToClinicTime(r.ReservationDate).Hour)
            .ToDictionary(g => g.Key, g => g.Select(r => r.ReservationId).Distinct().Count());
    }

    /// <summary>
    /// Any exception, including a missing id from GetAsync, becomes a failed Result with its
    /// message. The event carries entity.Status after the change, which may differ from the
    /// requested status if the entity did not apply it.
    /// </summary>
    public async Task<Result<ReservationEntity>> UpdateStatusAsync(Guid id, ReservationStatusEnum status)
    {
        try
        {
            var entity = await Repository.GetAsync(id);

            entity.UpdateStatus(status);

            await ChangeReservationServicesStatusAsync([.. entity.ResrvationServices], status);

            await PublishReservationStatusUpdatedLocalEventAsync(id, entity.Status);

            return Result.Ok(entity);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }

    /// <summary>
    /// Only the services whose ServiceId is in serviceIds change, and each reservation's own status
    /// follows only when all its services then share the status. For a reservation with services A
    /// and B and serviceIds holding only A, the reservation keeps its status unless B already had
    /// it. Ids not found are skipped without error.
    /// </summary>
    public async Task<Result> UpdateManyStatusAsync(IReadOnlyCollection<Guid> ids, IReadOnlyCollection<Guid> serviceIds, ReservationStatusEnum status)
    {
        try
        {
            if (ids == null || !ids.Any())
            {
                return Result.Fail("Reservation IDs cannot be null or empty");
            }

            if (serviceIds == null || !serviceIds.Any())
            {
                return Result.Fail("Service IDs cannot be null or empty");
            }

            // Services are included so the per-reservation service filter below works on the
            // loaded collection.
            var query = await Repository.WithDetailsAsync(x => x.ResrvationServices);

            var entities = query
                .Where(x => ids.Contains(x.Id))
                .ToList();

            foreach (var entity in entities)
            {
                var serviceEntities = entity.ResrvationServices?.Where(x => serviceIds.Contains(x.ServiceId)).ToList();

                if (serviceEntities != null && serviceEntities.Any())
                {
                    await ChangeReservationServicesStatusAsync(serviceEntities, status);
                }


                // Runs after the services are saved with autoSave, so the database check inside
                // sees their new statuses.
                await ChangeReservationStatusAsync(entity.Id, status);
            }

            return Result.Ok();
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }

    /// <summary>
    /// Resets the reservation first, then every service, with the same status; the service update
    /// here is not saved with autoSave.
    /// </summary>
    public async Task<Result<ReservationEntity>> ResetStatusAsync(Guid id, ReservationStatusEnum status)
    {
        try
        {
            var entity = await Repository.GetAsync(id);

            entity.ResetStatus(status);

            await ResetReservationServicesStatusAsync([.. entity.ResrvationServices], status);

            await PublishReservationStatusUpdatedLocalEventAsync(id, entity.Status);

            return Result.Ok(entity);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }

    #region Order

    /// <summary>
    /// Groups the pairs by reservation, so each reservation is handled once: pairs (R1,S1),
    /// (R1,S2), (R2,S3) give R1 with [S1,S2] and R2 with [S3].
    /// </summary>
    public async Task<Result> ChangeOrderReservationsStatusAsync(List<(Guid ReservationId, Guid ServiceId)> reservations, ReservationStatusEnum status)
    {
        var groupedServiceIds = reservations
            .GroupBy(r => r.ReservationId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.ServiceId).ToList());

        foreach (var reservationId in groupedServiceIds.Keys)
        {
            await ChangeReservationServicesStatusAsync(reservationId, groupedServiceIds[reservationId], status);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Service rows are saved with autoSave so the All check in ChangeReservationStatusAsync
    /// queries the new statuses; the reservation then changes only when every one of its services
    /// has the status.
    /// </summary>
    public async Task<Result> ChangeReservationServicesStatusAsync(Guid reservationId, List<Guid> serviceIds, ReservationStatusEnum status)
    {
        var reservationServices = (await ReservationServiceRepository.GetQueryableAsync())
            .Where(x => x.ReservationId == reservationId && serviceIds.Contains(x.ServiceId))
            .ToList();

        foreach (var reservationService in reservationServices)
        {
            reservationService.UpdateStatus(status);
        }

        await ReservationServiceRepository.UpdateManyAsync(reservationServices, autoSave: true);

        await ChangeReservationStatusAsync(reservationId, status);

        return Result.Ok();
    }

    /// <summary>
    /// Uses the same grouping as ChangeOrderReservationsStatusAsync, one reset call per
    /// reservation.
    /// </summary>
    public async Task<Result> ResetOrderReservationsStatusAsync(List<(Guid ReservationId, Guid ServiceId)> reservations)
    {
        var groupedServiceIds = reservations
            .GroupBy(r => r.ReservationId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.ServiceId).ToList());

        foreach (var reservationId in groupedServiceIds.Keys)
        {
            await ResetOrderedReservationServicesStatusAsync(reservationId, groupedServiceIds[reservationId]);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Only listed services in CancelRequested are reset to Registered, so services in any other
    /// status stay as they are. The reservation status is then reset to the lowest status among all
    /// its services.
    /// </summary>
    public async Task<Result> ResetOrderedReservationServicesStatusAsync(Guid reservationId, List<Guid> serviceIds)
    {
        var reservationServices = (await ReservationServiceRepository.GetQueryableAsync())
            .Where(x => x.ReservationId == reservationId && serviceIds.Contains(x.ServiceId) && x.Status == ReservationStatusEnum.CancelRequested)
            .ToList();

        foreach (var reservationService in reservationServices)
        {
            reservationService.ResetStatus(ReservationStatusEnum.Registered);
        }

        await ReservationServiceRepository.UpdateManyAsync(reservationServices, autoSave: true);

        await ResetReservationStatusAfterOrderCancelationAsync(reservationId);

        return Result.Ok();
    }


    #endregion

    /// <summary>
    /// Reschedule is called first and the status checked after; if the entity did not move to
    /// Rescheduled, the call fails before any save. Otherwise the reservation is saved and all of
    /// its services are set to Rescheduled.
    /// </summary>
    public async Task<Result<ReservationEntity>> RescheduleAsync(
        ReservationEntity entity,
        DateTime newReservationDate)
    {
        entity.Reschedule(newReservationDate);

        if (entity.Status != ReservationStatusEnum.Rescheduled)
        {
            return Result.Fail(Localizer["CannotRescheduleReservation"]);
        }

        var updatedEntity = await Repository.UpdateAsync(entity);

        await ChangeReservationServicesStatusAsync([.. entity.ResrvationServices], ReservationStatusEnum.Rescheduled);

        return Result.Ok(updatedEntity);
    }

    #endregion

    #region LocalEvents

    /// <summary>
    /// Each event carries the current tenant id and user, so handlers work in the context of the
    /// caller.
    /// </summary>
    private async Task PublishReservationCreatedLocalEventAsync(ReservationEntity entity)
    {
        await LocalEventBus.PublishAsync(new ReservationCreatedLocalEto
        {
            TenantId = CurrentTenant.Id,
            ReservationId = entity.Id,
            CurrentUser = CurrentUser.ToCustomCurrentUser()
        });

        Logger.LogInformation("Reservation Created Local Event In Masterdata Module Published");
    }
    private async Task PublishReservationUpdatedLocalEventAsync(ReservationEntity entity)
    {
        await LocalEventBus.PublishAsync(new ReservationUpdatedLocalEto
        {
            TenantId = CurrentTenant.Id,
            ReservationId = entity.Id,
            CurrentUser = CurrentUser.ToCustomCurrentUser()
        });

        Logger.LogInformation("Reservation Updated Local Event In Masterdata Module Published");
    }

    /// <summary>
    /// Unlike the other events, the user is built from only the id and name of CurrentUser.
    /// </summary>
    private async Task PublishReservationStatusUpdatedLocalEventAsync(Guid id, ReservationStatusEnum status)
    {
        await LocalEventBus.PublishAsync(new ReservationStatusUpdatedLocalEto
        {
            TenantId = CurrentTenant.Id,
            ReservationId = id,
            Status = status,
            CurrentUser = new CurrentUserEto(CurrentUser.Id, CurrentUser.Name)
        });

        Logger.LogInformation("Reservation Status Updated Local Event In Masterdata Module Published");
    }

    private async Task PublishReservationDeletedLocalEventAsync(Guid id)
    {
        await LocalEventBus.PublishAsync(new ReservationDeletedLocalEto
        {
            TenantId = CurrentTenant.Id,
            ReservationId = id,
            CurrentUser = CurrentUser.ToCustomCurrentUser()
        });

        Logger.LogInformation("Reservation Deleted Local Event In Masterdata Module Published");
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Services are matched by CoveragePlanServiceId, and ToDictionary throws ArgumentException if
    /// either list repeats a key. With current {A,B} and new {B,C}, C is inserted, A deleted and B
    /// updated, and [C,B] is returned. Removed rows are left out of the result because the caller
    /// derives the reservation status from it.
    /// </summary>
    private async Task<List<ReservationServiceEntity>> UpdateServicesAsync(
        List<CreateReservationServiceArgs> reservationServices,
        List<ReservationServiceEntity> currentReservationServices)
    {
        // Build lookup dictionaries for faster access
        var currentServicesDict = currentReservationServices.ToDictionary(x => x.CoveragePlanServiceId);
        var newServicesDict = reservationServices.ToDictionary(x => x.CoveragePlanServiceId);

        // Compute diffs
        var servicesToAdd = reservationServices
            .Where(x => !currentServicesDict.ContainsKey(x.CoveragePlanServiceId))
            .Select(service => new ReservationServiceEntity(
                service.Id,
                service.ReservationId,
                service.RoomId,
                service.RoomName,
                service.ProviderId,
                service.ProviderName,
                service.CoveragePlanId,
                service.CoveragePlanName,
                service.CoveragePlanServiceId,
                service.ServiceId,
                service.ServiceName,
                service.InsurancePrice,
                service.PatientPrice,
                service.TotalPrice,
                service.RequiredPerformaingPhyscian,
                service.TimeConsumed,
                service.Refundable,
                service.RefundablePercentage,
                service.ReferenceServicePrice,
                service.ProviderInactiveNotice,
                service.CoveragePlanSuspensionNotes,
                service.Preparation,
                service.PerformingPhysicianId,
                service.PerformingPhysicianName))
            .ToList();

        var servicesToRemove = currentReservationServices
            .Where(x => !newServicesDict.ContainsKey(x.CoveragePlanServiceId))
            .ToList();

        // Matching rows keep their ids, and only the fields assigned below change; values such as
        // ServiceId, ProviderId and the performing physician keep what is stored.
        var servicesToUpdate = currentReservationServices
            .Where(x => newServicesDict.ContainsKey(x.CoveragePlanServiceId))
            .Select(service =>
            {
                var updatedService = newServicesDict[service.CoveragePlanServiceId];
                service.RoomId = updatedService.RoomId;
                service.RoomName = updatedService.RoomName;
                service.ProviderName = updatedService.ProviderName;
                service.CoveragePlanName = updatedService.CoveragePlanName;
                service.ServiceName = updatedService.ServiceName;
                service.RequiredPerformaingPhyscian = updatedService.RequiredPerformaingPhyscian;
                service.TimeConsumed = updatedService.TimeConsumed;
                service.Refundable = updatedService.Refundable;
                service.SetInsurancePrice(updatedService.InsurancePrice);
                service.SetPatientPrice(updatedService.PatientPrice);
                service.SetTotalPrice(updatedService.TotalPrice);
                service.SetRefundablePercentage(updatedService.RefundablePercentage);
                return service;

            })
            .ToList();

        // Perform async operations in parallel
        var tasks = new List<Task>();
        // Insert, delete and update are started together and awaited by Task.WhenAll; empty groups
        // start no task.
        if (servicesToAdd.Any()) tasks.Add(ReservationServiceRepository.InsertManyAsync(servicesToAdd));
        if (servicesToRemove.Any()) tasks.Add(ReservationServiceRepository.DeleteManyAsync(servicesToRemove));
        if (servicesToUpdate.Any()) tasks.Add(ReservationServiceRepository.UpdateManyAsync(servicesToUpdate));

        await Task.WhenAll(tasks);

        return [.. servicesToAdd, .. servicesToUpdate];
    }

    /// <summary>
    /// Takes the member with the lowest underlying enum value among the services; an empty list
    /// gives Deleted.
    /// </summary>
    private ReservationStatusEnum GetReservationStatus(List<ReservationServiceEntity> reservationServices)
    {
        if (!reservationServices.Any())
            return ReservationStatusEnum.Deleted;

        return reservationServices.Select(x => x.Status).Min();
    }

    /// <summary>
    /// All returns true for a reservation with no service rows, so such a reservation is also
    /// updated and an event is sent.
    /// </summary>
    private async Task<Result> ChangeReservationStatusAsync(Guid reservationId, ReservationStatusEnum status)
    {
        var allServicesHaveStatus = (await ReservationServiceRepository.GetQueryableAsync())
        .Where(x => x.ReservationId == reservationId)
        .All(x => x.Status == status);

        if (allServicesHaveStatus)
        {
            var entity = await Repository.GetAsync(reservationId);
            entity.UpdateStatus(status);

            await Repository.UpdateAsync(entity);

            await PublishReservationStatusUpdatedLocalEventAsync(reservationId, entity.Status);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Min reads all services of the reservation, not only the ones just reset, so a service still
    /// in an earlier status decides the result.
    /// </summary>
    private async Task<Result> ResetReservationStatusAfterOrderCancelationAsync(Guid reservationId)
    {
        var minServiceStatus = (await ReservationServiceRepository.GetQueryableAsync())
        .Where(x => x.ReservationId == reservationId)
        .Select(x => x.Status)
        .Min();

        var entity = await Repository.GetAsync(reservationId);
        entity.ResetStatus(minServiceStatus);

        await Repository.UpdateAsync(entity);

        await PublishReservationStatusUpdatedLocalEventAsync(reservationId, entity.Status);

        return Result.Ok();
    }

    /// <summary>
    /// Saved with autoSave, so status queries that follow read the new values from the database.
    /// </summary>
    private async Task ChangeReservationServicesStatusAsync(List<ReservationServiceEntity> services, ReservationStatusEnum status)
    {
        foreach (var reservationService in services)
        {
            reservationService.UpdateStatus(status);
        }

        await ReservationServiceRepository.UpdateManyAsync(services, autoSave: true);
    }

    private async Task ResetReservationServicesStatusAsync(List<ReservationServiceEntity> services, ReservationStatusEnum status)
    {
        foreach (var reservationService in services)
        {
            reservationService.ResetStatus(status);
        }

        await ReservationServiceRepository.UpdateManyAsync(services);
    }

    #endregion

    /// <summary>
    /// A single patient id or code makes the PatientIds list redundant.
    /// </summary>
    private static bool IgnorePatientIdsFilter(ReservationCreateFilteredQueryArgs args) => args.PatientId.HasValue || args.PatientCode != null;
    /// <summary>
    /// Any patient filter turns the date filter off.
    /// </summary>
    private static bool IgnoreDateFilter(ReservationCreateFilteredQueryArgs args) => args.PatientId.HasValue || args.PatientCode != null || args.PatientIds != null;
    /// <summary>
    /// Any patient filter turns the branch filter off, including the branch list set by
    /// EnsureBranchIds.
    /// </summary>
    private static bool IgnoreBranchFilter(ReservationCreateFilteredQueryArgs args) => args.PatientId.HasValue || args.PatientCode != null || args.PatientIds != null;
}
