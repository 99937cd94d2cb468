using System;
using JetBrains.Annotations;
using Melteria.Ris.Enums;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Ris.Reservation;

/// <summary>
/// A payment held on a booking. Status starts at OnReservation and only leaves it through
/// MarkAsTransferred, MarkAsRefunded or SplitForPartialRefund; every one of them throws unless the
/// status is still OnReservation.
/// </summary>
public class ReservationPaymentEntity : FullAuditedEntity<Guid>, IHasConcurrencyStamp
{
    public Guid ReservationId { get; private set; }

    public Money Amount { get; private set; }

    public PaymentMethodEnum PaymentMethod { get; private set; }

    public Guid? UserShiftId { get; private set; }

    public string Comment { get; private set; }

    public ReservationPaymentStatusEnum Status { get; private set; }

    public Guid? TransferredToOrderPaymentId { get; private set; }

    public Guid? TransferredToOrderId { get; private set; }
    
    public Guid? SplitFromPaymentId { get; private set; }

    public string ConcurrencyStamp { get; set; } = System.Guid.NewGuid().ToString("N");

    public ReservationEntity Reservation { get ; private set; } = null;
    
    private ReservationPaymentEntity(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Factory method to create a new ReservationPaymentEntity
    /// </summary>
    public static ReservationPaymentEntity Create(
        Guid id,
        Guid reservationId,
        Money amount,
        PaymentMethodEnum paymentMethod,
        Guid? userShiftId,
        [CanBeNull] string comment = null)
    {
        // Zero and negative amounts are rejected, so every payment created here holds a positive
        // amount.
        if (amount.Amount <= 0)
        {
            throw new BusinessException("ErrorCode:Ris:421");
        }

        var entity = new ReservationPaymentEntity(id)
        {
            ReservationId = reservationId,
            Amount = amount,
            PaymentMethod = paymentMethod,
            UserShiftId = userShiftId,
            Comment = comment,
            Status = ReservationPaymentStatusEnum.OnReservation,
        };

        return entity;
    }


    /// <summary>
    /// Mark payment as transferred to an order
    /// </summary>
    public void MarkAsTransferred(Guid orderId, Guid orderPaymentId)
    {
        // Only a payment still on the reservation may move, so a payment cannot be transferred
        // twice or transferred after a refund.
        if (Status != ReservationPaymentStatusEnum.OnReservation)
        {
            throw new BusinessException("ErrorCode:Ris:430");
        }

        Status = ReservationPaymentStatusEnum.TransferredToOrder;
        TransferredToOrderId = orderId;
        TransferredToOrderPaymentId = orderPaymentId;
    }

    /// <summary>
    /// Mark payment as refunded
    /// </summary>
    public void MarkAsRefunded()
    {
        // A payment that was already transferred or refunded cannot be refunded again.
        if (Status != ReservationPaymentStatusEnum.OnReservation)
        {
            throw new BusinessException("ErrorCode:Ris:431");
        }

        Status = ReservationPaymentStatusEnum.Refunded;
    }

    /// <summary>
    /// Split this payment for partial refund. Returns a new payment entity for the remaining amount.
    /// This payment entity will be marked as Refunded with the refund amount.
    /// </summary>
    /// <param name="refundAmount">Amount to refund (must be less than current payment amount)</param>
    /// <param name="newPaymentId">ID for the new payment entity (remaining amount)</param>
    /// <returns>New payment entity for the remaining amount</returns>
    public ReservationPaymentEntity SplitForPartialRefund(Money refundAmount, Guid newPaymentId)
    {
        // The refund amount must lie strictly between zero and the current amount. An amount equal
        // to the full payment belongs to MarkAsRefunded, and a split would leave a zero remainder.
        if (Status != ReservationPaymentStatusEnum.OnReservation)
        {
            throw new BusinessException("ErrorCode:Ris:431");
        }

        if (refundAmount.Amount <= 0)
        {
            throw new BusinessException("ErrorCode:Ris:432");
        }

        if (refundAmount.Amount >= Amount.Amount)
        {
            throw new BusinessException("ErrorCode:Ris:433");
        }

        // Calculate remaining amount
        var remainingAmount = new Money(Amount.Amount - refundAmount.Amount, Amount.Currency);

        // Create new payment entity for remaining amount
        var remainingPayment = new ReservationPaymentEntity(newPaymentId)
        {
            ReservationId = this.ReservationId,
            Amount = remainingAmount,
            PaymentMethod = this.PaymentMethod,
            UserShiftId = this.UserShiftId,
            Comment = $"Split from partial refund. Original payment: {this.Id}",
            Status = ReservationPaymentStatusEnum.OnReservation,
            SplitFromPaymentId = this.Id
        };

        // Update current payment to refunded amount
        this.Amount = refundAmount;
        // This entity keeps the refunded part; for example 100 with a refund of 30 leaves 30 here
        // as Refunded and 70 on the new OnReservation payment linked back by SplitFromPaymentId.
        this.Status = ReservationPaymentStatusEnum.Refunded;

        return remainingPayment;
    }

    /// <summary>
    /// Split this payment for partial transfer to order. Returns a new payment entity for the remaining amount.
    /// This payment entity will remain OnReservation with the transfer amount.
    /// </summary>
    /// <param name="transferAmount">Amount to transfer (must be less than current payment amount)</param>
    /// <param name="newPaymentId">ID for the new payment entity (remaining amount)</param>
    /// <returns>New payment entity for the remaining amount</returns>
    public ReservationPaymentEntity SplitForPartialTransfer(Money transferAmount, Guid newPaymentId)
    {
        // Same bounds as the refund split. Transferring the whole amount goes through
        // MarkAsTransferred with no split.
        if (Status != ReservationPaymentStatusEnum.OnReservation)
        {
            throw new BusinessException("ErrorCode:Ris:431");
        }

        if (transferAmount.Amount <= 0)
        {
            throw new BusinessException("ErrorCode:Ris:421");
        }

        if (transferAmount.Amount >= Amount.Amount)
        {
            throw new BusinessException("ErrorCode:Ris:433");
        }

        // Calculate remaining amount
        var remainingAmount = new Money(Amount.Amount - transferAmount.Amount, Amount.Currency);

        // Create new payment entity for remaining amount
        var remainingPayment = new ReservationPaymentEntity(newPaymentId)
        {
            ReservationId = this.ReservationId,
            Amount = remainingAmount,
            PaymentMethod = this.PaymentMethod,
            UserShiftId = this.UserShiftId,
            Comment = $"Split from partial transfer to order. Original payment: {this.Id}",
            Status = ReservationPaymentStatusEnum.OnReservation,
            SplitFromPaymentId = this.Id
        };

        // Update current payment to transfer amount (it is not marked as transferred here)
        this.Amount = transferAmount;

        // Example: 100 with a transfer of 40 leaves 40 here, still OnReservation so the caller can
        // mark it transferred, and returns 60 as a new payment. The caller must persist the
        // returned entity.
        return remainingPayment;
    }
}
