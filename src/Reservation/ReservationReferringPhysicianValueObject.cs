/*
 * Holds a referring physician's Id and Name as a value object that outside code builds only
 * through Create and that compares by both values.
 */
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Reservation;

public class ReservationReferringPhysicianValueObject : ValueObject
{
    public System.Guid Id { get; internal set; }
    public string Name { get; internal set; }

    private ReservationReferringPhysicianValueObject()
    {
    }

    public static ReservationReferringPhysicianValueObject Create(System.Guid id, string name)
    {
        return new ReservationReferringPhysicianValueObject()
        {
            Id = id,
            Name = name,
        };
    }

    /// <summary>
    /// A renamed physician with the same Id no longer matches the earlier value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}
