/*
 * Snapshots the patient on an ordered service as an id, a name and a code. The private constructor
 * routes creation through Create, and all three fields are yielded for value comparison.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServicePatientValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string Name { get; internal set; }
    public string Code { get; internal set; }

    private OrderServicePatientValueObject()
    {
    }

    public static OrderServicePatientValueObject Create(Guid id, string name, string code)
    {
        return new OrderServicePatientValueObject
        {
            Id = id,
            Name = name,
            Code = code
        };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return Code;
    }
}
