/*
 * Checks the money rules of reservation payments and order payments without a database. Each case
 * builds entities through their factories and drives a state change or a split. It then expects
 * either the resulting amounts and statuses or a BusinessException with a given error code. A
 * payment leaves the reservation either by transfer to an order or by refund, and the split
 * methods carve a part off an existing payment.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.Reservation;
using Volo.Abp;
using Xunit;

namespace Melteria.Ris.Tests;

public class PaymentRuleTests
{
    /// <summary>
    /// Builds a cash payment in Egyptian pounds with fresh ids; the factory itself enforces the
    /// amount rule, so Payment(0) throws inside the delegate passed to AssertRefused.
    /// </summary>
    private static ReservationPaymentEntity Payment(decimal amount) =>
        ReservationPaymentEntity.Create(Guid.NewGuid(), Guid.NewGuid(), new Money(amount, Currency.Egp), PaymentMethodEnum.Cash, null);

    /// <summary>
    /// Passes only when the action throws a BusinessException whose Code equals the expected one;
    /// any other exception type fails the assertion.
    /// </summary>
    private static void AssertRefused(string code, Action action) =>
        Assert.Equal(code, Assert.Throws<BusinessException>(action).Code);

    [Fact]
    public void A_reservation_payment_must_be_positive()
    {
        AssertRefused("ErrorCode:Ris:421", () => Payment(0));
    }

    [Fact]
    public void A_payment_leaves_the_reservation_once_only()
    {
        var transferred = Payment(100);
        transferred.MarkAsTransferred(Guid.NewGuid(), Guid.NewGuid());
        var refunded = Payment(100);
        refunded.MarkAsRefunded();

        Assert.Equal(ReservationPaymentStatusEnum.TransferredToOrder, transferred.Status);
        Assert.Equal(ReservationPaymentStatusEnum.Refunded, refunded.Status);
        // Once a payment has left in one way, the other exit and both kinds of split are refused.
        AssertRefused("ErrorCode:Ris:430", () => refunded.MarkAsTransferred(Guid.NewGuid(), Guid.NewGuid()));
        AssertRefused("ErrorCode:Ris:431", () => transferred.MarkAsRefunded());
        AssertRefused("ErrorCode:Ris:431", () => transferred.SplitForPartialRefund(new Money(10, Currency.Egp), Guid.NewGuid()));
        AssertRefused("ErrorCode:Ris:431", () => refunded.SplitForPartialTransfer(new Money(10, Currency.Egp), Guid.NewGuid()));
    }

    [Fact]
    public void A_partial_refund_refunds_the_part_and_keeps_the_rest_on_the_reservation()
    {
        var payment = Payment(100);

        // The split is asymmetric: the original payment shrinks to the refunded 30 and takes the
        // Refunded status, while the returned payment carries the 70 left on the reservation and
        // points back to the original through SplitFromPaymentId.
        var rest = payment.SplitForPartialRefund(new Money(30, Currency.Egp), Guid.NewGuid());

        Assert.Equal((30m, ReservationPaymentStatusEnum.Refunded), (payment.Amount.Amount, payment.Status));
        Assert.Equal((70m, ReservationPaymentStatusEnum.OnReservation, payment.Id), (rest.Amount.Amount, rest.Status, rest.SplitFromPaymentId));
        // A zero part and a part equal to the whole are both refused, so a partial refund needs 0
        // < part < amount.
        AssertRefused("ErrorCode:Ris:432", () => Payment(100).SplitForPartialRefund(new Money(0, Currency.Egp), Guid.NewGuid()));
        AssertRefused("ErrorCode:Ris:433", () => Payment(100).SplitForPartialRefund(new Money(100, Currency.Egp), Guid.NewGuid()));
    }

    [Fact]
    public void A_partial_transfer_keeps_the_part_to_transfer_on_the_reservation_until_it_is_marked()
    {
        var payment = Payment(100);

        // Here the original keeps the 40 to transfer, still OnReservation until MarkAsTransferred
        // runs, and the returned payment holds the remaining 60.
        var rest = payment.SplitForPartialTransfer(new Money(40, Currency.Egp), Guid.NewGuid());

        Assert.Equal((40m, ReservationPaymentStatusEnum.OnReservation), (payment.Amount.Amount, payment.Status));
        Assert.Equal((60m, payment.Id), (rest.Amount.Amount, rest.SplitFromPaymentId));
        // A negative part fails with the same code as a non-positive payment, and a part above the
        // whole fails with the code that 100 of 100 got above.
        AssertRefused("ErrorCode:Ris:421", () => Payment(100).SplitForPartialTransfer(new Money(-1, Currency.Egp), Guid.NewGuid()));
        AssertRefused("ErrorCode:Ris:433", () => Payment(100).SplitForPartialTransfer(new Money(150, Currency.Egp), Guid.NewGuid()));
    }

    [Fact]
    public void Only_a_down_payment_moves_to_another_order()
    {
        var money = new Money(100, Currency.Egp);
        // Built from a reservation payment, this order payment is the down payment; the one
        // created directly with Create is the one refused when relinked.
        var downPayment = OrderPaymentEntity.CreateFromReservationPayment(Guid.NewGuid(), Guid.NewGuid(), Payment(100));
        var payment = OrderPaymentEntity.Create(Guid.NewGuid(), Guid.NewGuid(), null, money);
        var otherOrderId = Guid.NewGuid();

        downPayment.LinkToOrder(otherOrderId);

        Assert.Equal(otherOrderId, downPayment.OrderId);
        AssertRefused("ErrorCode:Ris:427", () => payment.LinkToOrder(otherOrderId));
    }
}
