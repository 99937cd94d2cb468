using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Shared;

/// <summary>
/// The reason chosen for a cancellation, its text and the user's comment.
/// </summary>
public abstract class SharedCancellationReasonValueObject : ValueObject
{
    public Guid ReasonId { get; protected set; }
    public string ReasonText { get; protected set; }
    public string Comment { get; protected set; }
}
