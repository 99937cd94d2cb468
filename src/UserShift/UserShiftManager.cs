using Microsoft.Extensions.Localization;
using Melteria.Ris.Enums;
using Melteria.Ris.Localization;
using Melteria.Ris.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.UserShift;

/// <summary>
/// Provides domain-level operations for managing user shifts.
/// Includes logic for validating existence, retrieving queryable data,
/// and filtering shifts based on date ranges and user context.
/// </summary>
public class UserShiftManager : DomainService
{
    private readonly IRepository<UserShiftEntity, Guid> _shiftRepository;
    private IStringLocalizer<RisResource> Localizer => LazyServiceProvider.LazyGetRequiredService<IStringLocalizer<RisResource>>();

    public UserShiftManager(IRepository<UserShiftEntity, Guid> shiftRepository)
{
    _shiftRepository = shiftRepository;
}
    /// <summary>
    /// Retrieves an <see cref="IQueryable{UserShiftEntity}"/> instance from the repository.
    /// Used to build filtered, paginated, or ordered queries over user shifts.
    /// Intended for service-level query composition and external use.
    /// </summary>
    /// <returns>
    /// A <see cref="Result{IQueryable}"/> containing the queryable user shift collection.
    /// </returns>
    public async Task<Result<IQueryable<UserShiftEntity>>> GetQueryableAsync()
    {
        var queryable = await _shiftRepository.GetQueryableAsync();
         
        return Result.Ok(queryable);
    }
    /// <summary>
    /// Retrieves a user shift by ID. Returns success if found, failure if not.
    /// </summary>
    /// <param name="id">The ID of the user shift to retrieve.</param>
    /// <returns>Result containing the user shift entity or an error message.</returns>
    public async Task<Result<UserShiftEntity>> GetAsync(Guid id)
    {
        // A missing shift becomes a failed Result instead of an exception.
        var userShift = await _shiftRepository.FirstOrDefaultAsync(s => s.Id == id);
        if (userShift == null)
            return Result.Fail(Localizer["ErrorCode:Ris:409", "UserShift", id.ToString()]);
    
        return Result.Ok(userShift);
    }
    /// <summary>
    /// Outputs the current open shift of the provided user.
    /// If none is open, it creates a new open shift,
    /// saves it, and returns it.
    /// </summary>
    /// <param name="userId">The unique identifier of the user.</param>
    /// <returns>
    /// The open user shift entity.
    /// </returns>
    public async Task<UserShiftEntity> EnsureActiveShiftAsync(Guid userId)
    {
        // Looks for any open shift of the user. If two exist, the one returned is whichever the
        // query finds first.
        var activeShift = await _shiftRepository.FirstOrDefaultAsync(s =>
            s.UserId == userId && s.Status == ShiftStatusEnum.Open);
    
        if (activeShift is null)
        {
            // The insert does not force a save, so the new shift is stored when the unit of work
            // completes.
            activeShift = UserShiftEntity.CreateNew(userId);
            await _shiftRepository.InsertAsync(activeShift);
        }

        return activeShift;
    }
    /// <summary>
    /// Creates a filtered queryable of the given user's shifts, optionally limited to a date range.
    /// This method returns an <see cref="IQueryable{T}"/> instance without executing the query immediately,
    /// allowing callers to compose additional filtering, sorting, or pagination logic externally.
    /// 
    /// The date range filter is applied only when both dates convert to a value other than
    /// <see cref="DateTime.MinValue"/>; it keeps shifts whose
    /// <see cref="UserShiftEntity.StartTime"/> falls within the range (inclusive).
    /// </summary>
    /// <param name="userId">
    /// The unique identifier of the user whose shifts are to be filtered.
    /// </param>
    /// <param name="dateFrom">The start date of the time range.</param>
    /// <param name="dateTo">The end date of the time range.</param>
    /// <returns>
    /// An <see cref="IQueryable{UserShiftEntity}"/> representing the filtered query of user shifts.
    /// </returns>
    public async Task<Result<IQueryable<UserShiftEntity>>> CreateFilteredQuery(Guid userId, string dateFrom, string dateTo)
    {
        // A date that cannot be used is expected to come back as MinValue. If either date is
        // MinValue, no date filter is applied, so passing only one date returns all of the user's
        // shifts.
        var shiftDateFrom = DateRangeHelper.ConvertToDateTime(dateFrom);
        var shiftDateTo = DateRangeHelper.ConvertToDateTime(dateTo);
        var filteredQuery = (await _shiftRepository.GetQueryableAsync())
            .Where(x => x.UserId == userId).WhereIf(
                shiftDateFrom != DateTime.MinValue && shiftDateTo != DateTime.MinValue,
                x => x.StartTime >= shiftDateFrom && x.StartTime <= shiftDateTo
            );
    
        return Result.Ok(filteredQuery);
    }
    /// <summary>
    /// Ends the given shift and updates its status to closed.
    /// </summary>
    /// <param name="userShift">The shift to close.</param>
    /// <param name="totalAmount">Total amount to record.</param>
    /// <returns>Result containing the user shift.</returns>
    public async Task<Result<UserShiftEntity>> EndShiftAsync(UserShiftEntity userShift, decimal totalAmount, Guid? reportId = null, decimal? countedAmount = null, Guid? branchId = null)
    {
        // The shift is changed in memory only. The caller must save it.
        userShift.CloseShift(totalAmount, reportId, countedAmount, branchId);
        return Result.Ok(userShift);
    }

    /// <summary>
    /// Marks the shift's variance as settled and saves the shift.
    /// </summary>
    public async Task<Result<UserShiftEntity>> SettleVarianceAsync(UserShiftEntity userShift)
    {
        // Unlike EndShiftAsync, this saves the shift through the repository.
        userShift.MarkVarianceSettled();
        await _shiftRepository.UpdateAsync(userShift);
        return Result.Ok(userShift);
    }
}
