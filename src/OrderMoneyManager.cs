/*
 * Domain operations on order money records, each looked up by order id. Create, add-lines and pay
 * operations build and insert a record when none exists, and otherwise update it. Remove and
 * delete operations save at once through autoSave. The Calculate methods instead build a throwaway
 * record from plain numbers in EGP and read its totals; that record is never stored. Each method
 * resolves the repository lazily on every call.
 */
using Melteria.Ris.Order;
using Volo.Abp.EventBus.Local;
using Melteria.Ris.Enums;
using Melteria.Ris.Args.Order;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris;

public class OrderMoneyManager : DomainService
{

    /// <summary>
    /// Exists for testing purpose only
    /// </summary>
    public async Task<OrderMoneyEntity> TestAsync()
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        var orderId = Guid.Parse("3a19e2a5-384f-7bba-bec9-421fde3cd692");

        var order = OrderMoneyEntity
            .Create(orderId, orderId, Guid.NewGuid())
            .AddServiceLineItem(new(orderId, Guid.NewGuid(), 2,
                ServicePrice.Create(new(2400, Currency.Egp), new(0, Currency.Egp)).AddPercentageDiscount(10, string.Empty)));
        return await orderMoneyRepository.InsertAsync(order, autoSave: true);
    }

    /// <summary>
    /// The record gets a fresh id. The repository is called without autoSave, so the write is left
    /// to the surrounding unit of work.
    /// </summary>
    public async Task<OrderMoneyEntity> CreateAsync(Guid orderId, IReadOnlyCollection<OrderServiceLineItem> serviceLineItems,
        Guid? userShiftId, Discount extraDiscount = null)
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        var orderMoney = OrderMoneyEntity.Create(GuidGenerator.Create(), orderId, userShiftId);
        
        serviceLineItems.ToList().ForEach(lineItem =>
        {
            orderMoney.AddServiceLineItem(lineItem);
        });
        
        // Passing null skips the discount. A non-null discount still goes through
        // AddExtraDiscount, which ignores EmptyDiscount.Zero.
        if(extraDiscount is not null)
            orderMoney.AddExtraDiscount(extraDiscount);

        return await orderMoneyRepository.InsertAsync(orderMoney);
    }

    public async Task<OrderMoneyEntity> AddServiceLineAsync(Guid orderId, IReadOnlyCollection<OrderServiceLineItem> serviceLineItems, Guid? userShiftId)
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        // Only the first order money found for the order is used. When none exists, a new one is
        // built and inserted.
        var orderMoney = (await orderMoneyRepository.GetQueryableAsync()).FirstOrDefault(m => m.OrderId == orderId);
        var isNew = orderMoney is null;

        // userShiftId is used only when a new record is built here. An existing record keeps its
        // own shift id.
        if (orderMoney is null)
            orderMoney = OrderMoneyEntity.Create(GuidGenerator.Create(), orderId, userShiftId);

        // Lines are appended to any lines already present, with no check for services that are
        // already on the order.
        serviceLineItems.ToList().ForEach(lineItem =>
        {
            orderMoney.AddServiceLineItem(lineItem);
        });
        
        // isNew picks between insert and update, because the record may have been loaded or
        // created above.
        return isNew ? await orderMoneyRepository.InsertAsync(orderMoney) : await orderMoneyRepository.UpdateAsync(orderMoney);
    }

    public async Task<OrderMoneyEntity> UpdateAsync(Guid orderId, decimal paidAmount, Guid? userShiftId)
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        var orderMoney = (await orderMoneyRepository.GetQueryableAsync()).FirstOrDefault(m => m.OrderId == orderId);
        var isNew = orderMoney is null;

        if (orderMoney is null)
            orderMoney = OrderMoneyEntity.Create(GuidGenerator.Create(), orderId, userShiftId);

        // The amount is added to what was paid before.
        orderMoney.IncreasePaidAmount(new (paidAmount, Currency.Egp));

        return isNew ? await orderMoneyRepository.InsertAsync(orderMoney) : await orderMoneyRepository.UpdateAsync(orderMoney);
    }

    public async Task<OrderMoneyEntity> RemoveServiceLineItemAsync(Guid orderId, Guid serviceId)
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        // First throws when the order has no money record. Single throws when the service has no
        // line or has more than one.
        var orderMoneyEntity = (await orderMoneyRepository.GetQueryableAsync()).First(m => m.OrderId == orderId);
        var deletedLineItem = orderMoneyEntity.OrderServiceLineItems.Single(x => x.ServiceId == serviceId);
        var updatedEntity = orderMoneyEntity.RemoveServiceLineItem(deletedLineItem);
        // Saved at once, unlike the create and add paths. The same tracked instance is returned.
        await orderMoneyRepository.UpdateAsync(updatedEntity, autoSave: true);
        return updatedEntity;
    }

    public async Task DeleteAsync(Guid orderId)
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        // Deletes every record whose OrderId matches. When none match, nothing is deleted.
        await orderMoneyRepository.DeleteAsync(m => m.OrderId == orderId, autoSave: true);
    }

    public LineItemCalculationResult CalculateOrderServicePrice(LineItemCalculationRequest request)
    {
        // The line is built from the request alone and is never attached to an order or stored.
        var lineItem = CreateDummyLineItemForCalculation(request);
        
        return new LineItemCalculationResult(
            PatientPrice: lineItem.UnitServicePrice.PatientAmount.Amount,
            InsurancePrice: lineItem.UnitServicePrice.InsuranceAmount.Amount,
            Discount: lineItem.Discount.Value.Amount,
            TotalSales: lineItem.TotalSalesAmount.Amount,
            NetTotal: lineItem.NetTotal.Amount);
    }

    public async Task<Result<OrderServiceLineItem>> GetOrderServiceLineItemAsync(Guid orderId, Guid serviceId)
    {
        var orderMoneyRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<OrderMoneyEntity, Guid>>();
        // Tracking is off only inside this block, so the returned line is not tracked for changes.
        // GetAsync throws when no record matches the order.
        using (orderMoneyRepository.DisableTracking())
        {
            var orderMoney = await orderMoneyRepository.GetAsync(x => x.OrderId == orderId);
            // A service with no line gives a failed Result; SingleOrDefault throws when it has more
            // than one.
            var lineItem = orderMoney.OrderServiceLineItems.SingleOrDefault(x => x.ServiceId == serviceId);
            return lineItem is null ? Result.Fail($"The order has no line item for service {serviceId}.") : Result.Ok(lineItem);
        }
    }

    public OrderCalculationResult CalculateOrder(LineItemCalculationRequest[] services, decimal? extraDiscount, bool IsPercentageDiscount = false, decimal paid = 0m)
    {
        // A throwaway record with random ids and no shift. It exists only so its totals can be
        // read, and it is never inserted.
        var order = OrderMoneyEntity.Create(Guid.NewGuid(), Guid.NewGuid(), null);

        // Lines must be added before the extra discount, because a percentage extra discount takes
        // the patient net total at that moment as its reference.
        services
            .Select(CreateDummyLineItemForCalculation)
            .ToImmutableList()
            .ForEach(lineItem => order.AddServiceLineItem(lineItem));
        // A null or zero extra discount is skipped. A zero line discount, by contrast, is still
        // applied in CreateDummyLineItemForCalculation. IsPercentageDiscount decides the kind of
        // the extra discount only; each line uses its own request flag.
        order = (extraDiscount is null or 0) ? order : AddExtraDiscountToCalculatedOrder(extraDiscount.Value, IsPercentageDiscount, order);

        // The fifth value is what is still owed. For example, a patient net total of 2160 with
        // paid at 500 gives 1660, and the value can go below zero when paid is larger. The sixth
        // value sums the line discounts, and the seventh is the extra discount alone.
        return new (order.OrderTotalSales.Amount,
            order.OrderNetTotal.Amount,
            order.OrderInsuranceTotalAmount.Amount,
            order.OrderPatientTotalAmount.Amount,
            order.OrderPatientNetTotalAmount.Amount - paid,
            order.OrderServiceLineItems.Sum(x => x.Discount.Value).Amount,
            order.ExtraDiscount.Value.Amount,
            order.TotalDiscount.Amount,
            paid);
    }

    /// <summary>
    /// Exists temporarily to ignore the complete calculation features in DDD
    /// </summary>
    private static OrderServiceLineItem CreateDummyLineItemForCalculation(LineItemCalculationRequest request)
    {
        // Both prices are taken as EGP. The line discount is added only when the request has one,
        // and its kind comes from request.IsPercentageDiscount.
        var dummyServicePrice = ServicePrice.Create(new (request.PatientPrice, Currency.Egp), new (request.InsurancePrice, Currency.Egp));
        dummyServicePrice = request.ServiceLineDiscount is null ? dummyServicePrice 
            : AddDiscountToCalculatedServiceLine(request.ServiceLineDiscount.Value, request.IsPercentageDiscount, dummyServicePrice);
       
        // Order and service ids are Guid.Empty because the line only feeds calculations.
        return new (Guid.Empty, Guid.Empty, request.Quantity, dummyServicePrice);
    }

    /// <summary>
    /// The extra discount goes through AddExtraDiscount. On the fresh record from CalculateOrder,
    /// the current discount is EmptyDiscount.Zero, so a non-empty discount is stored.
    /// </summary>
    private static OrderMoneyEntity AddExtraDiscountToCalculatedOrder(decimal extraDiscount, bool isPercentageDiscount, OrderMoneyEntity order) =>
        isPercentageDiscount
        ? order.AddExtraDiscount(PercentageDiscount.Create(extraDiscount, order.OrderPatientNetTotalAmount, ""))
        : order.AddExtraDiscount(ValueDiscount.Create(extraDiscount, Currency.Egp, ""));

    private static ServicePrice AddDiscountToCalculatedServiceLine(decimal discount, bool isPercentageDiscount, ServicePrice dummyServicePrice) =>
        isPercentageDiscount ? dummyServicePrice.AddPercentageDiscount(discount, "")
            : dummyServicePrice.AddValueDiscount(new Money(discount, Currency.Egp), "");
}
