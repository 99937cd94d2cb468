/*
 * Carries a branch Id and Name as a value object that outside code builds only through Create and
 * that compares by both values.
 */
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServiceBranchValueObject : ValueObject
{
    public System.Guid Id { get; internal set; }
    public string Name { get; internal set; }

    private OrderServiceBranchValueObject()
    {
    }

    public static OrderServiceBranchValueObject Create(System.Guid id, string name)
    {
        return new OrderServiceBranchValueObject()
        {
            Id = id,
            Name = name,
        };
    }

    /// <summary>
    /// Id and Name both count, so equal ids with different names do not match.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}
