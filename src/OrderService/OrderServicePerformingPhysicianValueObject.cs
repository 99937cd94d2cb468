/*
 * Snapshots the physician performing a service as an id and a name, and compares by both. It has
 * no explicit constructor, so the class can also be built without Create.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServicePerformingPhysicianValueObject : ValueObject
{
    public Guid PerformingPhysicianId { get; internal set; }
    public string PerformingPhysicianName { get; internal set; }
    

    /// <summary>
    /// The parameters share their names with the properties. In the initializer, the left side
    /// refers to the new object's properties and the right side to the parameters.
    /// </summary>
    public static OrderServicePerformingPhysicianValueObject Create(Guid PerformingPhysicianId, string PerformingPhysicianName)
    {
        return new OrderServicePerformingPhysicianValueObject
        {
            PerformingPhysicianId = PerformingPhysicianId,
            PerformingPhysicianName = PerformingPhysicianName
        };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return PerformingPhysicianId;
        yield return PerformingPhysicianName;
    }
}
