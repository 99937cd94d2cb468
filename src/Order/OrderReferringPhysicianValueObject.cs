/*
 * Snapshot of a referring physician on an order, built only through Create because the constructor
 * is private. Two instances are equal when both the ID and the optional name match.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public class OrderReferringPhysicianValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string? Name { get; internal set; }

    private OrderReferringPhysicianValueObject()
    {

    }

    public static OrderReferringPhysicianValueObject Create(Guid id, string? name)
    {
        return new OrderReferringPhysicianValueObject
        {
            Id = id,
            Name = name,
        };
    }

    protected override IEnumerable<object?> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}
