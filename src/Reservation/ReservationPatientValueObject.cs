/*
 * Snapshots a patient's Id, Name, Code and VIP flag on a reservation as a value object that
 * outside code builds through Create.
 */
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Reservation;

public class ReservationPatientValueObject : ValueObject
{
    public System.Guid Id { get; internal set; }
    public string Name { get; internal set; }
    public string Code { get; internal set; }
    public bool IsVip { get; internal set; }

    private ReservationPatientValueObject()
    {
    }

    public static ReservationPatientValueObject Create(System.Guid id, string name, string code, bool isVip)
    {
        return new ReservationPatientValueObject()
        {
            Id = id,
            Name = name,
            Code = code,
            IsVip = isVip,
        };
    }

    /// <summary>
    /// All four fields count toward equality, so the same patient with a changed name, code or VIP
    /// flag does not match an earlier snapshot.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return Code;
        yield return IsVip;
    }
}
