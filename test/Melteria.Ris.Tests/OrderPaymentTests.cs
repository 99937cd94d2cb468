/*
 * Exercises payments, refunds and reservation-payment transfers through IOrderManager on orders
 * whose money record holds one line. Each helper loads the order and acts on it inside its own
 * unit of work, so every call sees what earlier calls saved. The last test injects a single
 * concurrency conflict through the DbContext's SavingChanges event. It then checks that the
 * retried transfer credits the order only once.
 */
using Melteria.Ris.EntityFrameworkCore;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.Reservation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Ris.Tests;

public class OrderPaymentTests
{
    private static Money Egp(decimal amount) => new(amount, Currency.Egp);

    /// <summary>
    /// Creates an order and its money record with a single line whose patient amount is the given
    /// value.
    /// </summary>
    private static async Task<OrderEntity> CreateOrderToPayAsync(RisTestApplication app, decimal patientAmount)
    {
        var order = await app.CreateOrderAsync();
        await app.UnitOfWorkAsync(services => services.GetRequiredService<OrderMoneyManager>().CreateAsync(order.Id, [TestData.Line(order.Id, patientAmount)], null));
        return order;
    }

    /// <summary>
    /// Loads the order and adds the payment in one unit of work. The result carries the order and
    /// the new payment, or the refusal.
    /// </summary>
    private static Task<FluentResults.Result<(OrderEntity order, OrderPaymentEntity payment)>> PayAsync(
        RisTestApplication app, Guid orderId, decimal amount, PaymentTypeEnum type = PaymentTypeEnum.DownPayment) =>
        app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<IOrderManager>();
            return await manager.AddOrderPayment(Egp(amount), (await manager.GetAsync(orderId)).Value, null, paymentType: type);
        });

    private static Task<FluentResults.Result<(OrderEntity order, OrderPaymentEntity refundPayment)>> RefundAsync(RisTestApplication app, Guid orderId, decimal amount) =>
        app.UnitOfWorkAsync(async services =>
        {
            var manager = services.GetRequiredService<IOrderManager>();
            return await manager.AddOrderRefund(Egp(amount), (await manager.GetAsync(orderId)).Value, null, PaymentMethodEnum.Cash, Guid.NewGuid(), "Service not done", "");
        });

    /// <summary>
    /// The order from GetAsync is followed by an explicit load of OrderPayments, which the
    /// assertions count and read.
    /// </summary>
    private static async Task<OrderEntity> ReadAsync(RisTestApplication app, Guid orderId)
    {
        var repository = app.Get<IOrderRepository>();
        var order = (await app.Get<IOrderManager>().GetAsync(orderId)).Value;
        await repository.EnsureCollectionLoadedAsync(order, x => x.OrderPayments);
        return order;
    }

    [Fact]
    public async Task Payments_are_taken_up_to_the_remaining_amount_and_close_with_a_complete_payment()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await CreateOrderToPayAsync(app, 1000);

        // After 300, 700 is left to pay, and 711 is 11 over that, so it is refused. A Complete
        // payment of 600 falls short of 700 and is refused, while 700 as Complete closes the
        // order. After that even 1 is refused.
        Assert.True((await PayAsync(app, order.Id, 300)).IsSuccess);
        Assert.True((await PayAsync(app, order.Id, 711)).IsFailed);
        Assert.True((await PayAsync(app, order.Id, 600, PaymentTypeEnum.Complete)).IsFailed);
        Assert.True((await PayAsync(app, order.Id, 700, PaymentTypeEnum.Complete)).IsSuccess);
        Assert.True((await PayAsync(app, order.Id, 1)).IsFailed);

        var read = await ReadAsync(app, order.Id);
        // Ordering by amount (300, then 700) fixes the order of the two payment types.
        Assert.Equal([PaymentTypeEnum.DownPayment, PaymentTypeEnum.Complete], read.OrderPayments.OrderBy(p => p.Amount.Amount).Select(p => p.PaymentType));
        Assert.Equal((1000m, 0m), (read.OrderMoney.PaidAmount.Amount, read.OrderMoney.RemainingAmount.Amount));
    }

    [Fact]
    public async Task An_overpayment_within_the_tolerance_is_refunded_up_to_its_amount()
    {
        await using var app = await RisTestApplication.StartAsync();
        var order = await CreateOrderToPayAsync(app, 1000);
        // With nothing paid there is no overpayment to refund.
        Assert.True((await RefundAsync(app, order.Id, 1)).IsFailed);
        // This pays 8 over the 1000 owed.
        await PayAsync(app, order.Id, 1008);

        // A refund may not exceed the 8 overpaid, so 9 fails and 8 succeeds.
        Assert.True((await RefundAsync(app, order.Id, 9)).IsFailed);
        var refund = await RefundAsync(app, order.Id, 8);

        // Refunds are stored as negative amounts with the Refund type.
        Assert.Equal((-8m, PaymentTypeEnum.Refund), (refund.Value.refundPayment.Amount.Amount, refund.Value.refundPayment.PaymentType));
        var read = await ReadAsync(app, order.Id);
        // 1008−8 = 1000 paid, nothing remaining, and two payment rows: the payment and the refund.
        Assert.Equal((1000m, 0m, 2), (read.OrderMoney.PaidAmount.Amount, read.OrderMoney.RemainingAmount.Amount, read.OrderPayments.Count));
    }

    [Fact]
    public async Task Reservation_payments_move_to_the_order_up_to_what_it_owes_splitting_the_last_one()
    {
        await using var app = await RisTestApplication.StartAsync();
        var reservation = TestData.NewReservation();
        // 600 and 700 sit on the reservation, 1300 in all, against an order owing 1000.
        ReservationPaymentEntity first = ReservationPaymentEntity.Create(Guid.NewGuid(), reservation.Id, Egp(600), PaymentMethodEnum.Cash, Guid.NewGuid()),
            second = ReservationPaymentEntity.Create(Guid.NewGuid(), reservation.Id, Egp(700), PaymentMethodEnum.Card, null);
        await app.UnitOfWorkAsync(async services =>
        {
            await services.GetRequiredService<IRepository<ReservationEntity, Guid>>().InsertAsync(reservation, autoSave: true);
            await services.GetRequiredService<IRepository<ReservationPaymentEntity, Guid>>().InsertManyAsync([first, second]);
        });
        var order = await CreateOrderToPayAsync(app, 1000);
        var paidOrder = await CreateOrderToPayAsync(app, 100);
        // This order is fully paid, so a transfer into it has nothing to take.
        await PayAsync(app, paidOrder.Id, 100);

        // Whichever payment is taken second is split. 1000 moves, and a new 300 payment stays on
        // the reservation, pointing to its source.
        var moved = await app.UnitOfWorkAsync(services => services.GetRequiredService<IOrderManager>().TransferReservationPaymentsToOrderAsync(order.Id, [reservation.Id]));
        // The 300 left on the reservation does not move, because paidOrder owes nothing.
        var nothing = await app.UnitOfWorkAsync(services => services.GetRequiredService<IOrderManager>().TransferReservationPaymentsToOrderAsync(paidOrder.Id, [reservation.Id]));

        Assert.Equal(1000m, moved.Value.totalTransferred);
        Assert.Equal((0m, 0), (nothing.Value.totalTransferred, nothing.Value.CreatedPayments.Count));
        var payments = await app.Get<IRepository<ReservationPaymentEntity, Guid>>().GetListAsync(p => p.ReservationId == reservation.Id);
        var split = payments.Single(p => p.Status == ReservationPaymentStatusEnum.OnReservation);
        Assert.Equal(300m, split.Amount.Amount);
        Assert.Contains(split.SplitFromPaymentId!.Value, new[] { first.Id, second.Id });
        Assert.Equal(1000m, payments.Where(p => p.Status == ReservationPaymentStatusEnum.TransferredToOrder).Sum(p => p.Amount.Amount));
        var read = await ReadAsync(app, order.Id);
        // Each moved payment becomes a DownPayment on the order, two in all, which together clear
        // the 1000.
        Assert.Equal((0m, 2), (read.OrderMoney.RemainingAmount.Amount, read.OrderPayments.Count(p => p.PaymentType == PaymentTypeEnum.DownPayment)));
        Assert.All(payments.Where(p => p.Status == ReservationPaymentStatusEnum.TransferredToOrder), p => Assert.Equal(order.Id, p.TransferredToOrderId));
    }

    [Fact]
    public async Task A_transfer_that_meets_a_concurrent_change_is_retried_and_credits_the_order_once()
    {
        await using var app = await RisTestApplication.StartAsync();
        var reservation = TestData.NewReservation();
        var payment = ReservationPaymentEntity.Create(Guid.NewGuid(), reservation.Id, Egp(400), PaymentMethodEnum.Cash, null);
        await app.UnitOfWorkAsync(async services =>
        {
            await services.GetRequiredService<IRepository<ReservationEntity, Guid>>().InsertAsync(reservation, autoSave: true);
            await services.GetRequiredService<IRepository<ReservationPaymentEntity, Guid>>().InsertAsync(payment);
        });
        var order = await CreateOrderToPayAsync(app, 1000);

        var moved = await app.UnitOfWorkAsync(services =>
        {
            // Another writer changes the payment once, after the transfer read it and before it saves.
            var competing = true;
            // The handler runs on the unit of work's own context just before it saves.
            services.GetRequiredService<RisDbContext>().SavingChanges += (_, _) =>
            {
                if (!competing) return;
                // Cleared first, so only the first save meets a conflict and the retry's save goes
                // through.
                competing = false;
                // ExecuteUpdate writes the new stamp straight to the database without the change
                // tracker. The row then no longer carries the stamp the transfer read.
                app.Get<RisDbContext>().Set<ReservationPaymentEntity>().Where(p => p.Id == payment.Id)
                    .ExecuteUpdate(s => s.SetProperty(p => p.ConcurrencyStamp, "changed"));
            };
            return services.GetRequiredService<IOrderManager>().TransferReservationPaymentsToOrderAsync(order.Id, [reservation.Id]);
        });

        Assert.Equal(400m, moved.Value.totalTransferred);
        var read = await ReadAsync(app, order.Id);
        // A single payment of 400: the conflicting attempt left no payment behind.
        Assert.Equal((400m, 1), (read.OrderMoney.PaidAmount.Amount, read.OrderPayments.Count));
    }
}
