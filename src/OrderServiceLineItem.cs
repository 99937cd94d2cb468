namespace Melteria.Ris;

/// <summary>
/// One service on an order's money: the unit price times the quantity. The patient and insurance
/// amounts are stored so that queries can sum them.
/// </summary>
public class OrderServiceLineItem
{
    public Guid OrderId { get; private set; }
    public Guid ServiceId { get; private set; }
    public int Quantity { get; private set; }
    public ServicePrice UnitServicePrice { get; private set; }
    public Money PatientAmount { get; private set; }
    public Money InsuranceAmount { get; private set; }

    public Discount Discount => ValueDiscount.Create(UnitServicePrice.DiscountAmount.Amount * Quantity, UnitServicePrice.DiscountAmount.Currency, string.Empty);
    public Money TotalSalesAmount => PatientAmount + InsuranceAmount;
    public Money NetTotal => TotalSalesAmount - Discount.Value;

    private OrderServiceLineItem()
    {
    }

    public OrderServiceLineItem(Guid orderId, Guid serviceId, int quantity, ServicePrice unitServicePrice)
    {
        OrderId = orderId;
        ServiceId = serviceId;
        Quantity = quantity;
        UnitServicePrice = unitServicePrice;
        PatientAmount = unitServicePrice.PatientAmount * quantity;
        InsuranceAmount = unitServicePrice.InsuranceAmount * quantity;
    }
}
