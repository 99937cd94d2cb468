/*
 * Declares the operations on order-service records: lookups by id or order, IQueryable builders
 * for filtering, single and batch create, update, delete and cancel, procedure start/end/reset
 * updates, and worklist operations keyed by study UID and accession number. Most members return a
 * FluentResults Result, so callers check success and errors on the returned value.
 * GetByOrderIdAsync, AddWorklistItemAsync, RemoveWorklistItemAsync and DisableTracking return
 * plain values instead.
 */
using FluentResults;
using Melteria.Ris.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Melteria.Ris.OrderService;

public interface IOrderServiceManager
{
    #region Queries
    public Task<Result<OrderServiceEntity>> GetAsync(Guid id);
    /// <summary>
    /// Returns the collection directly rather than a Result, so this lookup has no error list for
    /// callers to inspect.
    /// </summary>
    public Task<ICollection<OrderServiceEntity>> GetByOrderIdAsync(Guid orderId);
    public Task<Result<string>> GetOrderServicesCommentAsync(Guid id);
    /// <summary>
    /// The returned IQueryable is not yet executed; callers can compose more filters, paging or
    /// projection before it is materialized.
    /// </summary>
    public Task<Result<IQueryable<OrderServiceEntity>>> CreateFilteredQuery(OrderServiceCreateFilteredQueryArgs args);
    public Task<Result<IQueryable<OrderServiceEntity>>> GetQueryableAsync();

    #endregion

    #region Mutations
    #region Create
    public Task<Result<OrderServiceEntity>> CreateAsync(OrderServiceEntity entity);
    public Task<Result> CreateManyAsync(List<OrderServiceEntity> entities);
    #endregion
    #region Update
    /// <summary>
    /// Takes the owning order id separately from the entity list.
    /// </summary>
    public Task<Result> UpdateManyAsync(Guid orderId, List<OrderServiceEntity> entities);
    /// <summary>
    /// Pairs the entity to change with an args object carrying the new values, and returns the
    /// updated entity inside the Result.
    /// </summary>
    public Task<Result<OrderServiceEntity>> UpdateAsync(OrderServiceEntity entity,UpdateOrderServiceArgs args);
    public Task<Result<bool>> UpdateOrderServiceCommentAsync(Guid Id, string newComment);
    public Task<Result<bool>> UpdateOrderServiceStartProcedureAsync(Guid Id);
    public Task<Result<bool>> UpdateOrderServiceEndProcedureAsync(Guid Id);
    public Task<Result<bool>> UpdateOrderServiceResetProcedureAsync(Guid Id);
    #endregion
    #region Delete
    public Task<Result> DeleteManyAsync(List<Guid> ids);

    #endregion
    #region Cancel
    public Task<Result> CancelManyAsync(List<OrderServiceEntity> entities, OrderServiceCancellationReasonValueObject reason);
    public Task<Result<OrderServiceEntity>> CancelAsync(OrderServiceEntity entity, OrderServiceCancellationReasonValueObject reason);
    #endregion

    #region General

    Task<Result<Dictionary<Guid, List<Guid>>>> GetBranchOrderedServiceAsync(List<Guid> branchIds, List<Guid> ordersIds);
    Task<Result<Dictionary<Guid, List<Guid>>>> GetRoomsOrderedServicesAsync(List<Guid> roomIds, List<Guid> ordersIds);
    Task<Result<List<OrderServiceEntity>>> GetModalitiesOrderedServiceAsync(List<Guid> modalitiesIds, List<Guid> ordersIds);
    /// <summary>
    /// The caller owns the returned handle and must dispose it, usually with a using block, to end
    /// the scope it opens.
    /// </summary>
    IDisposable DisableTracking();

    #endregion

    #region WorkList
    /// <summary>
    /// Returns a plain Task without a Result, so failures are not reported through a Result value;
    /// showOnWorklist is passed alongside the worklist item.
    /// </summary>
    Task AddWorklistItemAsync(OrderServiceEntity entity, OrderServiceWorklistValueObject worklistItem, bool showOnWorklist);
    Task RemoveWorklistItemAsync(OrderServiceEntity entity, OrderServiceWorklistValueObject worklistItem, bool showOnWorklist);
    Task <Result<IQueryable<WorkListDirArgs>>> CreateWorkListFilteredQueryAsync(WorkListFilteredQueryArgs args);
    /// <summary>
    /// Takes three identifiers for the lookup: the order-service id, the study UID and the
    /// accession number.
    /// </summary>
    Task<Result<WorkListDirArgs>> GetWorkListAsync(Guid orderServiceId, string studyUid, string accessionNumber);
    Task<Result> DeliverWorkListListAsync(DeliverWorkListArgs args);
    Task<Result<bool>> UpdateWorklistStudyStatusAsync(string studyUid, string accessionNumber, Enums.StudyStatus status, string reportFilePath);
    /// <summary>
    /// The second and third assignee ids default to null, so a call that names only one assignee
    /// leaves both of them null.
    /// </summary>
    Task<Result<bool>> UpdateWorklistAssignmentAsync(
        string studyUid,
        string accessionNumber,
        bool isAssigned,
        Guid? assignedUserId,
        Guid? secondAssignedUserId = null,
        Guid? thirdAssignedUserId = null);
    Task<Result<bool>> UpdateWorklistSuspensionAsync(
        string studyUid,
        string accessionNumber,
        bool isSuspended);
    #endregion
    #endregion
}
