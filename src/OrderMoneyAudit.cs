/*
 * Holds one recorded change to an order money record: when it happened, who made it, the kind of
 * change, the entity type, an optional service line item id, and the old and new values as
 * strings.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris;

public class OrderMoneyAudit : Entity<Guid>
{
    public Guid OrderMoneyId { get; set; }
    public DateTime ChangeTime { get; set; }
    public Guid? UserId { get; set; }
    public string ChangeType { get; set; }
    public string EntityType { get; set; }
    public string ServiceLineItemId { get; set; }
    public string OldValues { get; set; }
    public string NewValues { get; set; }

    public OrderMoneyAudit(Guid id) : base(id)
    {
    }
}
