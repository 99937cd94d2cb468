/*
 * Records one money movement on an order as a payment, a down payment or a refund. The constructor
 * is private, so records are built only through the three factories, and each factory fixes the
 * payment type. Cash and Payment are the defaults. Only a down payment may later be moved to
 * another order.
 */
using Melteria.Ris.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.Reservation;
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.DependencyInjection;

namespace Melteria.Ris;

public class OrderPaymentEntity : FullAuditedEntity<Guid>
{
    public Guid OrderId { get; internal set; }
    public Guid? UserShiftId { get; internal set; }
    public Money Amount { get; internal set; }
    /// <summary>
    /// These defaults apply when a factory does not set the method or type. Create sets both from
    /// its parameters, which themselves default to Cash and Payment.
    /// </summary>
    public PaymentMethodEnum PaymentMethod { get; internal set; } = PaymentMethodEnum.Cash;
    public PaymentTypeEnum PaymentType { get; internal set; } = PaymentTypeEnum.Payment;
    public Guid? RefundReasonId { get; internal set; }
    public string? RefundReason { get; internal set; }
    public string? Comment { get; internal set; }
    public OrderEntity Order { get; internal set; }

    private OrderPaymentEntity(Guid id)
        : base(id)
    {
    }

    public static OrderPaymentEntity Create(Guid id, Guid orderId, Guid? userShiftId, Money amount,
        PaymentMethodEnum paymentMethod = PaymentMethodEnum.Cash, PaymentTypeEnum paymentType = PaymentTypeEnum.Payment)
    {
        return new(id)
        {
            OrderId = orderId,
            Amount = amount,
            PaymentMethod = paymentMethod,
            UserShiftId = userShiftId,
            PaymentType = paymentType
        };
    }

    /// <summary>
    /// Copies the amount, method and shift from the reservation payment, and marks the record as a
    /// down payment with a fixed comment. The reservation's own id is not stored.
    /// </summary>
    public static OrderPaymentEntity CreateFromReservationPayment(Guid id, Guid orderId, ReservationPaymentEntity reservationPayment)
    {
        return new(id)
        {
            OrderId = orderId,
            Amount = reservationPayment.Amount,
            PaymentMethod = reservationPayment.PaymentMethod,
            UserShiftId = reservationPayment.UserShiftId,
            PaymentType = PaymentTypeEnum.DownPayment,
            Comment = "Transferred from reservation downpayment"
        };
    }

    /// <summary>
    /// Stores both the reason id and the reason text, along with an optional comment. The type is
    /// always Refund.
    /// </summary>
    public static OrderPaymentEntity CreateRefund(Guid id, Guid orderId, Guid? userShiftId, Money amount, PaymentMethodEnum paymentMethod,
        Guid? refundReasonId, string refundReason, string? comment)
    {
        return new(id)
        {
            OrderId = orderId,
            Amount = amount,
            PaymentMethod = paymentMethod,
            UserShiftId = userShiftId,
            RefundReasonId = refundReasonId,
            RefundReason = refundReason,
            Comment = comment,
            PaymentType = PaymentTypeEnum.Refund
        };
    }

    public void ChangePaymentMethod(PaymentMethodEnum newPaymentMethod)
    {
        PaymentMethod = newPaymentMethod;
    }

    /// <summary>
    /// Only down payments can be moved to another order. Any other type throws the business error
    /// and leaves OrderId unchanged.
    /// </summary>
    public void LinkToOrder(Guid orderId)
    {
        if (PaymentType != PaymentTypeEnum.DownPayment)
            throw new BusinessException("ErrorCode:Ris:427");

        OrderId = orderId;
    }
}
