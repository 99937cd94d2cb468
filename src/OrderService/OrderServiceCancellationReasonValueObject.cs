/*
 * Builds a cancellation reason value object from a reason id, text and comment by setting
 * properties declared on its base type, and compares instances by all three values.
 */
using Melteria.Ris.Shared;
using System.Collections.Generic;

namespace Melteria.Ris.OrderService;

public class OrderServiceCancellationReasonValueObject : SharedCancellationReasonValueObject
{
    private OrderServiceCancellationReasonValueObject()
    {
    }
    public static OrderServiceCancellationReasonValueObject Create(
        System.Guid reasonId,
        string reasonText,
        string comment)
    {
        return new OrderServiceCancellationReasonValueObject()
        {
            ReasonId = reasonId,
            ReasonText = reasonText,
            Comment = comment,
        };
    }

    /// <summary>
    /// Comment counts toward equality, so the same reason with a different comment does not match.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ReasonId;
        yield return ReasonText;
        yield return Comment;
    }
}
