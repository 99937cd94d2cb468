/*
 * Builds the cancellation reason an order keeps. It sets ReasonId, ReasonText and Comment, which
 * come from the shared base class, and yields all three for value comparison.
 */
using System;
using System.Collections.Generic;

using Melteria.Ris.Shared;

namespace Melteria.Ris.Order;

public class OrderCancellationReasonValueObject : SharedCancellationReasonValueObject
{
    /// <summary>
    /// The private constructor means code outside this class must build an instance through Create.
    /// </summary>
    private OrderCancellationReasonValueObject()
    {
    }

    public static OrderCancellationReasonValueObject Create(Guid reasonId, string reasonText, string comment)
    {
        return new OrderCancellationReasonValueObject()
        {
            ReasonId = reasonId,
            ReasonText = reasonText,
            Comment = comment
        };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ReasonId;
        yield return ReasonText;
        yield return Comment;
    }
}
