/*
 * Records one audited action on an order: who did it, what action with a description, and when.
 * The private constructor makes Create the entry point. All properties have public setters,
 * though, so an entry can still change after it is built. Every field is yielded for value
 * comparison.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Enums;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public sealed class OrderLog : ValueObject, IHasCreationTime, IMayHaveCreator
{
    public Guid OrderId { get; set; }
    public Guid? CreatorId { get; set; }
    public string UserName { get; set; }
    public string FullName { get; set; }
    public OrderActionType Action { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>
    /// The default empty string holds only before Create runs. Create assigns actionDescription as
    /// given, so a null passes straight through.
    /// </summary>
    public string ActionDescription { get; set; } = string.Empty;

    private OrderLog()
    {
    }

    public static OrderLog Create(Guid orderId, Guid? creatorId, string userName, string fullName,
        OrderActionType action, string actionDescription, DateTime creationTime)
    {
        return new OrderLog
        {
            OrderId = orderId,
            CreatorId = creatorId,
            UserName = userName,
            FullName = fullName,
            Action = action,
            ActionDescription = actionDescription,
            CreationTime = creationTime
        };
    }

    /// <summary>
    /// All seven fields take part. Two entries that match in everything except description or time
    /// are therefore different values.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return OrderId;
        yield return Action;
        yield return CreatorId;
        yield return UserName;
        yield return FullName;
        yield return CreationTime;
        yield return ActionDescription;
    }
}
