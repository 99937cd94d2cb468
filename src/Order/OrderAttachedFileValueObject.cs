/*
 * Describes one file attached to an order as three values: order id, file id and file name. Create
 * sets all three, and GetAtomicValues yields the same three in that order for ABP's value
 * comparison.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public class OrderAttachedFileValueObject : ValueObject
{
    public Guid OrderId { get; internal set; }
    public Guid FileId { get; internal set; }
    public string FileName { get; internal set; }

    public static OrderAttachedFileValueObject Create(Guid orderId, Guid fileId, string fileName)
    {
        return new OrderAttachedFileValueObject
        {
            OrderId = orderId,
            FileId = fileId,
            FileName = fileName
        };
    }

    /// <summary>
    /// All three fields count, so the same file id attached under two different order ids gives two
    /// different values.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return OrderId;
        yield return FileId;
        yield return FileName;
    }
}
