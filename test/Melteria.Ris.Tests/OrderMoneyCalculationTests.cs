/*
 * Checks the pure price arithmetic of OrderMoneyManager: line totals with a percentage or value
 * discount, and order totals with an extra discount and a paid amount.
 */
using Melteria.Ris.Args.Order;
using Xunit;

namespace Melteria.Ris.Tests;

public class OrderMoneyCalculationTests
{
    private readonly OrderMoneyManager _manager = new();

    [Fact]
    public void A_percentage_line_discount_comes_off_each_unit_of_the_patient_price()
    {
        // 10% of the 1000 patient price is 100 per unit, so 200 for two units. The total is
        // (1000+500)×2 = 3000 and the net is 3000−200 = 2800; the insurance part is not
        // discounted.
        var result = _manager.CalculateOrderServicePrice(new LineItemCalculationRequest(1000, 500, 2, 10, IsPercentageDiscount: true));

        Assert.Equal(new LineItemCalculationResult(1000, 500, 200, 3000, 2800), result);
    }

    [Fact]
    public void A_value_line_discount_is_taken_per_unit()
    {
        // 50 off each of the 2 units is 100, so the net is 3000−100 = 2900.
        var result = _manager.CalculateOrderServicePrice(new LineItemCalculationRequest(1000, 500, 2, 50));

        Assert.Equal(100, result.Discount);
        Assert.Equal(2900, result.NetTotal);
    }

    [Fact]
    public void A_percentage_extra_discount_is_taken_from_the_patient_net_and_overpayment_leaves_a_negative_remainder()
    {
        // The 100 services discount leaves a patient net of 900, and 10% of that is 90. The net is
        // 1400−190 = 1210; 900−90 = 810 is owed, and 900 paid leaves −90.
        var result = _manager.CalculateOrder(
            [new LineItemCalculationRequest(1000, 0, 1, 10, IsPercentageDiscount: true), new LineItemCalculationRequest(0, 400, 1)],
            extraDiscount: 10, IsPercentageDiscount: true, paid: 900);

        Assert.Equal(new OrderCalculationResult(
            TotalSales: 1400, NetTotal: 1210, InsuranceTotal: 400, PatientTotal: 1000, RemainingAmount: -90,
            ServicesDiscount: 100, ExtraDiscount: 90, TotalDiscount: 190, PaidAmount: 900), result);
    }

    [Fact]
    public void A_value_extra_discount_is_taken_as_given()
    {
        // 1000−150 = 850 remains, since nothing was paid.
        var result = _manager.CalculateOrder([new LineItemCalculationRequest(1000, 0, 1)], extraDiscount: 150);

        Assert.Equal(150, result.TotalDiscount);
        Assert.Equal(850, result.RemainingAmount);
    }
}
