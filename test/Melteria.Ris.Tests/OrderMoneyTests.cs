/*
 * Drives OrderMoneyManager through the test application, one unit of work per call. It reads the
 * stored money record back to check line lists, discounts, totals and paid amounts after creation,
 * line changes, payments and deletion.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Ris.Tests;

public class OrderMoneyTests
{
    /// <summary>
    /// Loads the stored money record by order id in its own unit of work.
    /// </summary>
    private static Task<OrderMoneyEntity> ReadAsync(RisTestApplication app, Guid orderId) =>
        app.UnitOfWorkAsync(services => services.GetRequiredService<IRepository<OrderMoneyEntity, Guid>>().GetAsync(m => m.OrderId == orderId));

    [Fact]
    public async Task An_order_money_is_created_with_lines_and_a_discount_then_changed_line_by_line_and_deleted()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await app.CreateOrderAsync();
        var first = TestData.Line(order.Id, 1000, 200, quantity: 2, percentage: 10);
        var second = TestData.Line(order.Id, 300);
        var third = TestData.Line(order.Id, 500);

        // The extra discount's amount is set here: 10% of 2100 = 210. The 2100 is the patient net
        // of the first two lines (2000−200+300).
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>()
            .CreateAsync(order.Id, [first, second], Guid.NewGuid(), PercentageDiscount.Create(10, new Money(2100, Currency.Egp), "vip")));
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().AddServiceLineAsync(order.Id, [third], null));
        // Removing by service id drops the 300 line. The checks below show the 210 extra discount
        // is not recalculated from the new lines.
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().RemoveServiceLineItemAsync(order.Id, second.ServiceId));

        var money = await ReadAsync(app, order.Id);
        Assert.Equal([first.ServiceId, third.ServiceId], money.OrderServiceLineItems.Select(x => x.ServiceId));
        Assert.Equal((10m, 210m), (((PercentageDiscount)money.ExtraDiscount).Percentage, money.ExtraDiscount.Value.Amount));
        // (1000+200)×2 for the first line plus 500 for the third.
        Assert.Equal(2900m, money.OrderTotalSales.Amount);
        // Patient amounts 2000+500, less the 200 line discount and the 210 extra discount, give
        // 2090.
        Assert.Equal(2500m - 200 - 210, money.OrderPatientNetTotalAmount.Amount);

        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().DeleteAsync(order.Id));
        Assert.False(await app.Get<IRepository<OrderMoneyEntity, Guid>>().AnyAsync(m => m.OrderId == order.Id));
    }

    [Fact]
    public async Task A_paid_amount_is_recorded_on_the_order_money()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await app.CreateOrderAsync();
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().AddServiceLineAsync(order.Id, [TestData.Line(order.Id, 800)], null));

        // The two updates add up rather than replace: 300+200 = 500 paid, leaving 800−500 = 300.
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().UpdateAsync(order.Id, 300, null));
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().UpdateAsync(order.Id, 200, null));

        var money = await ReadAsync(app, order.Id);
        Assert.Equal((500m, 300m), (money.PaidAmount.Amount, money.RemainingAmount.Amount));
        var unpriced = await app.CreateOrderAsync();
        // This order never got lines, yet the paid amount is still recorded on a money record for
        // it.
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().UpdateAsync(unpriced.Id, 150, null));
        Assert.Equal(150m, (await ReadAsync(app, unpriced.Id)).PaidAmount.Amount);
    }

    [Fact]
    public async Task One_line_item_is_read_back_for_the_test_order()
    {
        await using var app = await RisTestApplication.StartAsync();
        // The order gets a fixed id, and the line that TestAsync creates is read back under that
        // id below.
        var testOrder = await app.CreateOrderAsync(TestData.NewOrder(id: Guid.Parse("3a19e2a5-384f-7bba-bec9-421fde3cd692")));

        var created = await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().TestAsync());
        var serviceId = created.OrderServiceLineItems.Single().ServiceId;
        var line = await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().GetOrderServiceLineItemAsync(testOrder.Id, serviceId));

        // 10% of the 4800 patient amount is 480, and 4800−480 = 4320.
        Assert.Equal((2, 4800m, 480m, 4320m), (line.Value.Quantity, line.Value.PatientAmount.Amount, line.Value.Discount.Value.Amount, line.Value.NetTotal.Amount));
    }
}
