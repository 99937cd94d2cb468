/*
 * Persisted order money record built on OrderMoneyObject: it holds an order's service line items,
 * one extra discount and the shift id, and carries creation and modification audit fields. Every
 * mutator returns the same instance, so calls can be chained. One constructor takes a discount as
 * four separate pieces, the same four that the private Discount* properties read back from
 * ExtraDiscount.
 */
using System;
using System.Linq;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris;

public class OrderMoneyEntity : OrderMoneyObject, ICreationAuditedObject, IModificationAuditedObject, IEntity<Guid>
{
    public DateTime CreationTime { get; protected set; }

    public Guid? CreatorId { get; protected set; }

    public DateTime? LastModificationTime { get; protected set; }

    public Guid? LastModifierId { get; protected set; }

    public Guid Id { get; protected set; }

    public object[] GetKeys() => new object[]
    {
        Id
    };

    /// <summary>
    /// These four read-only views split ExtraDiscount into a kind, a number, a reference amount and
    /// a comment. For a PercentageDiscount the number is the percentage and the reference amount is
    /// set; for other kinds the number is the discount's money amount and the reference amount is
    /// null.
    /// </summary>
    private Type DiscountKind => ExtraDiscount.GetType();
    private decimal DiscountValue => (ExtraDiscount as PercentageDiscount)?.Percentage ?? ExtraDiscount.Value.Amount;
    private Money DiscountReferenceAmount => (ExtraDiscount as PercentageDiscount)?.ReferenceAmount;
    private string DiscountComment => ExtraDiscount.Comment;

    public Ris.Order.OrderEntity OrderEntity { get; internal set; }

    public Guid? UserShiftId { get; internal set; }

    /// <summary>
    /// Rebuilds a record from a flattened discount. The base receives a null discount, and
    /// ExtraDiscount is assigned once the kind has been resolved.
    /// </summary>
    internal OrderMoneyEntity(Guid id, Type discountKind, decimal discountValue, Guid? userShiftId, Money discountReferenceAmount, string discountComment)
        : base(id, discount: null)
    {
        Id = id;
        UserShiftId = userShiftId;
        // First throws if discountKind is null or is not one of the three listed types. Only
        // ValueDiscount and PercentageDiscount use discountValue; ValueDiscount is always in EGP.
        // Any other kind becomes EmptyDiscount.Zero, so its value, reference amount and comment
        // are dropped.
        var discount = new[] { typeof(EmptyDiscount), typeof(ValueDiscount), typeof(PercentageDiscount) }.First(type => type == discountKind) switch
        {
            Type type when type == typeof(ValueDiscount) => ValueDiscount.Create(discountValue, Currency.Egp, discountComment),
            Type type when type == typeof(PercentageDiscount) => PercentageDiscount.Create(discountValue, discountReferenceAmount, discountComment),
            _ => EmptyDiscount.Zero,
        };
        ExtraDiscount = discount;
    }

    internal OrderMoneyEntity(
        Guid id,
        Guid orderId,
        Guid? userShiftId,
        Discount? discount = null
    ) : base(id, discount: null)
    {
        Id = id;
        OrderId = orderId;
        // A null discount is stored as EmptyDiscount.Zero, so ExtraDiscount is never null after
        // this constructor runs.
        ExtraDiscount = discount ?? EmptyDiscount.Zero;
        UserShiftId = userShiftId;
    }

    /// <summary>
    /// The result has no line items, and its extra discount is EmptyDiscount.Zero.
    /// </summary>
    public static OrderMoneyEntity Create(Guid id, Guid orderId, Guid? userShiftId) => new(id, orderId, userShiftId);

    /// <summary>
    /// Doesn't replace the given discount if it is already exist
    /// </summary>
    public override OrderMoneyEntity AddExtraDiscount(Discount discount) =>
        (ExtraDiscount == EmptyDiscount.Zero && discount != EmptyDiscount.Zero) switch
        {
            true => (ExtraDiscount = discount, this).Item2,
            _ => this
        };

    /// <summary>
    /// Resets the discount to EmptyDiscount.Zero. After this, AddExtraDiscount will accept a new
    /// discount again.
    /// </summary>
    public override OrderMoneyEntity RemoveExtraDiscount() => (ExtraDiscount = EmptyDiscount.Zero, this).Item2;

    /// <summary>
    /// Return a new instance with same values
    /// </summary>
    public override OrderServiceLineItem GetServiceLineItem(Guid serviceId)
    {
        // Builds a new OrderServiceLineItem from the first line with the given service id, so
        // edits to the result do not reach the stored list. First throws when no line matches.
        return _orderServiceLineItems.Where(x => x.ServiceId == serviceId)
            .Select(lineItem => new OrderServiceLineItem(lineItem.OrderId, lineItem.ServiceId, lineItem.Quantity, lineItem.UnitServicePrice))
            .First();
    }

    public override OrderMoneyEntity AddServiceLineItem(OrderServiceLineItem orderServiceLine)
    {
        // Nothing is checked before the line is appended, so the same service can end up on more
        // than one line.
        _orderServiceLineItems.Add(orderServiceLine);
        return this;
    }

    public override OrderMoneyEntity RemoveServiceLineItem(OrderServiceLineItem orderServiceLine)
    {
        // If the line is not in the list, nothing changes, and the same instance is still
        // returned.
        _orderServiceLineItems.Remove(orderServiceLine);
        return this;
    }

    public OrderMoneyEntity ClearServiceLineItem()
    {
        _orderServiceLineItems.Clear();
        return this;
    }

}
