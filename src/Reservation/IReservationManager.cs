/*
 * Declares the operations on reservations: lookups, filtered and count queries, create, update,
 * status changes, rescheduling, deletion and cancellation, plus per-room, per-service and
 * per-performer counts for a given date. Status changes come in three shapes: one reservation by
 * id, one reservation with a list of service ids, and a list of reservation and service id pairs.
 * Results are wrapped in FluentResults Result values.
 */
using FluentResults;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.Reservation;

public interface IReservationManager : IDomainService, ITransientDependency
{
    #region Queries
    public Task<Result<ReservationEntity>> GetAsync(Guid id);
    public Task<Result<IQueryable<ReservationEntity>>> CreateFilteredQuery(ReservationCreateFilteredQueryArgs args);
    /// <summary>
    /// Takes the same args as CreateFilteredQuery and also returns an unexecuted IQueryable, so any
    /// count runs only when the caller materializes it.
    /// </summary>
    public Task<Result<IQueryable<ReservationEntity>>> CreateFilteredCountQuery(ReservationCreateFilteredQueryArgs args);
    public Task<Result<IQueryable<ReservationEntity>>> GetQueryableAsync();
    public Task<Result<IQueryable<ReservationEntity>>> GetQueryableWithDetailsAsync();
    #endregion

    #region Mutations
    #region Create
    public Task<Result<ReservationEntity>> CreateAsync(ReservationEntity entity);
    public Task<Result> CreateManyAsync(List<ReservationEntity> entities);
    #endregion
    #region Update
    public Task<Result<ReservationEntity>> UpdateAsync(ReservationEntity entity, UpdateReservationArgs input);
    /// <summary>
    /// Each tuple pairs an entity with its own update args, so each reservation in one call can get
    /// different changes.
    /// </summary>
    public Task<Result> UpdateManyAsync(IEnumerable<(ReservationEntity Entity, UpdateReservationArgs Args)> inputs);
    public Task<Result<ReservationEntity>> UpdateStatusAsync(Guid id, ReservationStatusEnum status);
    /// <summary>
    /// Takes reservation ids and service ids as two separate collections, with one status applied
    /// to the call.
    /// </summary>
    public Task<Result> UpdateManyStatusAsync(IReadOnlyCollection<Guid> ids, IReadOnlyCollection<Guid> serviceIds,
        ReservationStatusEnum status);
    public Task<Result<ReservationEntity>> ResetStatusAsync(Guid id, ReservationStatusEnum status);
    public Task<Result<ReservationEntity>> RescheduleAsync(ReservationEntity entity, DateTime newReservationDate);
    #endregion
    #region General
    /// <summary>
    /// Each tuple names one reservation and one service, so a single call can set the status across
    /// several reservations.
    /// </summary>
    public Task<Result> ChangeOrderReservationsStatusAsync(
        List<(Guid ReservationId, Guid ServiceId)> reservations,
        ReservationStatusEnum status);
    public Task<Result> ChangeReservationServicesStatusAsync(Guid reservationId, List<Guid> serviceIds,
        ReservationStatusEnum status);
    /// <summary>
    /// Has no status parameter, unlike ChangeOrderReservationsStatusAsync, which takes the same
    /// list of pairs.
    /// </summary>
    public Task<Result> ResetOrderReservationsStatusAsync(
        List<(Guid ReservationId, Guid ServiceId)> reservations);
    public Task<Result> ResetOrderedReservationServicesStatusAsync(
         Guid reservationId,
         List<Guid> serviceIds);
    #endregion
    #region Delete
    public Task<Result> DeleteAsync(Guid id);
    #endregion
    #region Cancel
    public Task<Result<ReservationEntity>> CancelAsync(ReservationEntity entity, ReservationCancellationReasonValueObject cancellationReason);
    #endregion
    #endregion
    Task<Result<Dictionary<Guid, int>>> GetRoomReservationsCountAsync(
    List<Guid> roomIds,
    DateTime date);
    /// <summary>
    /// When excludeReservationId is given, that reservation is left out of the counts; null counts
    /// all of them.
    /// </summary>
    Task<Result<Dictionary<int, int>>> GetRoomHourCountsAsync(
    Guid roomId,
    DateTime date,
    Guid? excludeReservationId = null);

    Task<Result<Dictionary<int, int>>> GetServiceHourCountsAsync(
        Guid roomId,
        Guid serviceId,
        DateTime date,
        Guid? excludeReservationId = null);

    /// <summary>
    /// Returns one count for the performer in the given room on the given date, rather than a
    /// dictionary.
    /// </summary>
    Task<Result<int>> GetPerformerDayCountAsync(
        Guid roomId,
        Guid performerId,
        DateTime date,
        Guid? excludeReservationId = null);

}
