/*
 * Snapshot of a patient stored on an order: ID, optional name and code, and a VIP flag.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public class OrderPatientValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string? Name { get; internal set; }
    public string? Code { get; internal set; }
    public bool IsVip { get; internal set; }

    /// <summary>
    /// Because the constructor is private, Create is the only way to build one outside the class.
    /// </summary>
    private OrderPatientValueObject()
    {

    }

    public static OrderPatientValueObject Create(Guid id, string? name, string? code, bool isVip)
    {
        return new OrderPatientValueObject
        {
            Id = id,
            Name = name,
            Code = code,
            IsVip = isVip,
        };
    }

    /// <summary>
    /// Equality compares all four values, so a change to the name or the VIP flag alone makes two
    /// snapshots unequal.
    /// </summary>
    protected override IEnumerable<object?> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return Code;
        yield return IsVip;
    }
}
