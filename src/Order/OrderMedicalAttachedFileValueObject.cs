/*
 * Value object linking an order to a medical attachment by file ID and optional file name.
 * Equality uses all three values, so two links to the same file with different names compare
 * unequal.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public class OrderMedicalAttachedFileValueObject : ValueObject
{
    public Guid OrderId { get; internal set; }
    public Guid FileId { get; internal set; }
    public string? FileName { get; internal set; }
    
    public static OrderMedicalAttachedFileValueObject Create(Guid orderId, Guid fileId, string? fileName)
    {
        return new OrderMedicalAttachedFileValueObject
        {
            OrderId = orderId,
            FileId = fileId,
            FileName = fileName
        };
    }

    protected override IEnumerable<object?> GetAtomicValues()
    {
        yield return OrderId;
        yield return FileId;
        yield return FileName;
    }
}
