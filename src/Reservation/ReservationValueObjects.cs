using Melteria.Ris.Shared;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Reservation;

/// <summary>
/// The branch of a booking; equality compares Id and Name.
/// </summary>
public class ReservationBranchValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string Name { get; internal set; }

    private ReservationBranchValueObject()
    {
    }

    public static ReservationBranchValueObject Create(Guid id, string name) => new() { Id = id, Name = name };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}

/// <summary>
/// Cancellation reason stored on a booking; equality compares reason id, text and comment.
/// </summary>
public class ReservationCancellationReasonValueObject : SharedCancellationReasonValueObject
{
    private ReservationCancellationReasonValueObject()
    {
    }

    public static ReservationCancellationReasonValueObject Create(Guid reasonId, string reasonText, string comment) =>
        new() { ReasonId = reasonId, ReasonText = reasonText, Comment = comment };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ReasonId;
        yield return ReasonText;
        yield return Comment;
    }
}
