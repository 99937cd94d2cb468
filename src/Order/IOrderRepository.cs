/*
 * Extends the generic order repository with one operation that takes a new referring physician ID
 * and name plus a list of old IDs.
 */
using FluentResults;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.Order;

public interface IOrderRepository : IRepository<OrderEntity, Guid>
{
    Task UpdateOrderReferringPhysicianAsync(Guid newRefPhysId, string newRefPhysName, List<Guid> oldRefPhysIds);
}
