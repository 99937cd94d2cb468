/*
 * Snapshots a modality as its id, its name and an AE title. Create sets all three, and all three
 * are yielded for value comparison.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServiceModalityValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string Name { get; internal set; }
    /// <summary>
    /// Unlike Id and Name, this has a public setter. Any code can change it after creation, and
    /// that changes how the value compares.
    /// </summary>
    public string AeTitle { get; set; }

    private OrderServiceModalityValueObject()
    {
    }

    public static OrderServiceModalityValueObject Create(Guid id, string name, string aeTitle)
    {
        return new OrderServiceModalityValueObject
        {
            Id = id,
            Name = name,
            AeTitle = aeTitle,
        };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return AeTitle;
    }
}
