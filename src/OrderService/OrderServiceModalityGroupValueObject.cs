/*
 * Snapshots a modality group as an id and a name. The private constructor routes creation through
 * Create, and both fields are yielded for value comparison.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServiceModalityGroupValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string Name { get; internal set; }

    private OrderServiceModalityGroupValueObject()
    {
    }

    public static OrderServiceModalityGroupValueObject Create(Guid id, string name)
    {
        return new OrderServiceModalityGroupValueObject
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
