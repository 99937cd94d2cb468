/*
 * Snapshots the room for a service as an id and a name. Create is the entry point, and both fields
 * are yielded for value comparison.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServiceRoomValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string Name { get; internal set; }

    private OrderServiceRoomValueObject()
    {
    }

    public static OrderServiceRoomValueObject Create(Guid id, string name)
    {
        return new OrderServiceRoomValueObject
        {
            Id = id,
            Name = name
        };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}
