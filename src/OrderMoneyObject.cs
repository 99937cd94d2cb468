namespace Melteria.Ris;

/// <summary>
/// An order's money: its service lines, an extra discount on the whole order and the amount paid.
/// The patient pays the patient total less every discount; what is left of that after the paid
/// amount is the remaining amount, negative when overpaid.
/// </summary>
public abstract class OrderMoneyObject
{
    protected readonly List<OrderServiceLineItem> _orderServiceLineItems = new();

    public Guid OrderId { get; protected set; }
    public Discount ExtraDiscount { get; protected set; }
    public Money PaidAmount { get; protected set; } = Money.Zero();
    public IReadOnlyCollection<OrderServiceLineItem> OrderServiceLineItems => _orderServiceLineItems;

    public Money OrderTotalSales => _orderServiceLineItems.Sum(x => x.TotalSalesAmount);
    public Money OrderPatientTotalAmount => _orderServiceLineItems.Sum(x => x.PatientAmount);
    public Money OrderInsuranceTotalAmount => _orderServiceLineItems.Sum(x => x.InsuranceAmount);
    public Money TotalDiscount => _orderServiceLineItems.Sum(x => x.Discount.Value) + ExtraDiscount.Value;
    public Money OrderPatientNetTotalAmount => OrderPatientTotalAmount - TotalDiscount;
    public Money OrderNetTotal => OrderTotalSales - TotalDiscount;
    public Money RemainingAmount => OrderPatientNetTotalAmount - PaidAmount;

    protected OrderMoneyObject(Guid id, Discount? discount)
    {
        ExtraDiscount = discount ?? EmptyDiscount.Zero;
    }

    public abstract OrderMoneyObject AddExtraDiscount(Discount discount);
    public abstract OrderMoneyObject RemoveExtraDiscount();
    public abstract OrderServiceLineItem GetServiceLineItem(Guid serviceId);
    public abstract OrderMoneyObject AddServiceLineItem(OrderServiceLineItem orderServiceLine);
    public abstract OrderMoneyObject RemoveServiceLineItem(OrderServiceLineItem orderServiceLine);

    public void IncreasePaidAmount(Money amount) => PaidAmount += amount;

    public void DecreasePaidAmount(Money amount) => PaidAmount -= amount;
}
