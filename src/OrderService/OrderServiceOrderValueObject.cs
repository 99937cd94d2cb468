/*
 * Links an ordered service back to its order by id and code. Both fields have public setters and
 * both take part in value comparison.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServiceOrderValueObject : ValueObject
{
    public Guid OrderId { get; set; }
    public string OrderCode { get; set; }
    

    public static OrderServiceOrderValueObject Create(Guid orderId, string orderCode)
    {
        return new OrderServiceOrderValueObject
        {
            OrderId = orderId,
            OrderCode = orderCode
        };
    }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return OrderId;
        yield return OrderCode;
    }
}
