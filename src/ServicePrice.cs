namespace Melteria.Ris;

/// <summary>
/// The price of one unit of a service: what the patient and the insurance pay, and the unit's
/// discount, which is taken off the patient amount. Adding a discount returns a new price.
/// </summary>
public class ServicePrice
{
    public Money PatientAmount { get; private set; }
    public Money InsuranceAmount { get; private set; }
    public Money DiscountAmount { get; private set; }

    private ServicePrice()
    {
    }

    private ServicePrice(Money patientAmount, Money insuranceAmount, Money discountAmount)
    {
        PatientAmount = patientAmount;
        InsuranceAmount = insuranceAmount;
        DiscountAmount = discountAmount;
    }

    public static ServicePrice Create(Money patientAmount, Money insuranceAmount) =>
        new(patientAmount, insuranceAmount, Money.Zero(patientAmount.Currency));

    public ServicePrice AddPercentageDiscount(decimal percentage, string comment) =>
        new(PatientAmount, InsuranceAmount, PercentageDiscount.Create(percentage, PatientAmount, comment).Value);

    public ServicePrice AddValueDiscount(Money value, string comment) =>
        new(PatientAmount, InsuranceAmount, ValueDiscount.Create(value.Amount, value.Currency, comment).Value);
}
