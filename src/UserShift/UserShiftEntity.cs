using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.UserShift;
/// <summary>
/// Represents a user shift.
/// </summary>
public class UserShiftEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Gets the user ID associated with the shift.
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Gets the start time of the shift.
    /// </summary>
    public DateTime StartTime { get; private set; }

    /// <summary>
    /// Gets the end time of the shift (nullable if still open).
    /// </summary>
    public DateTime? EndTime { get; private set; }

    /// <summary>
    /// Gets the associated shift report ID (nullable if not closed).
    /// </summary>
    public Guid? ShiftReportId { get; private set; }

    /// <summary>
    /// Gets the current status of the shift.
    /// </summary>
    public ShiftStatusEnum Status { get; private set; }
    public Guid? TenantId { get; set; }
    public decimal TotalAmount { get; private set; }

    /// <summary>
    /// Manually counted cash/total amount at the moment of shift close. NULL = not counted.
    /// When set, variance = CountedAmount - TotalAmount.
    /// </summary>
    public decimal? CountedAmount { get; private set; }

    /// <summary>
    /// Variance between counted and system-recorded amounts at shift close.
    /// NULL when no manual count was provided (e.g. system-initiated closes).
    /// </summary>
    public decimal? VarianceAmount { get; private set; }

    /// <summary>
    /// Operational branch where the shift was closed/reconciled.
    /// </summary>
    public Guid? BranchId { get; private set; }

    /// <summary>
    /// True after a clinic manager has been notified about this shift's variance once.
    /// </summary>
    public bool VarianceSettled { get; private set; }

    private UserShiftEntity(Guid id) : base(id)
    {
    }
    
    /// <summary>
    /// Creates a new user shift instance for the specified user.
    /// Assigns a unique identifier, sets the start time to the current UTC time,
    /// Marks the shift as open. This method is typically used when starting a new shift,
    /// 
    /// </summary>
    /// <param name="userId">The unique identifier of the user starting the shift.</param>
    /// <returns>A new <see cref="UserShiftEntity"/> initialized with default values.</returns>
    public static UserShiftEntity CreateNew(Guid userId)
    {
        // The id given to the constructor is the user id, but the initializer then replaces it
        // with a fresh Guid.
        return new UserShiftEntity(userId)
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            StartTime = DateTime.UtcNow,
            Status = ShiftStatusEnum.Open
        };
    }
    
    /// <summary>
    /// Closes the shift by setting the end time, assigning a report ID,
    /// and marking the shift as closed.
    /// </summary>
    /// <param name="reportId">The ID of the associated shift report.</param>
    internal void CloseShift(decimal totalAmount, Guid? reportId, decimal? countedAmount = null, Guid? branchId = null)
    {
        // Closing does not check the current status, so closing an already closed shift overwrites
        // the end time, totals and variance.
        EndTime = DateTime.UtcNow;
        Status = ShiftStatusEnum.Closed;
        ShiftReportId = reportId;
        TotalAmount = totalAmount;
        CountedAmount = countedAmount;
        // Variance is counted minus system total. For example, 950 counted against 1000 recorded
        // gives -50. With no count, variance stays null.
        VarianceAmount = countedAmount.HasValue ? countedAmount.Value - totalAmount : (decimal?)null;
        BranchId = branchId;
    }

    internal void MarkVarianceSettled()
    {
        VarianceSettled = true;
    }
}
