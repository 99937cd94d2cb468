/*
 * Domain-service contract for orders, registered as transient. It covers reading and querying
 * orders; creating, updating and cancelling them; recording payments and refunds; moving
 * reservation payments onto an order; and updating the status and dates of order services. Most
 * operations wrap their outcome in a FluentResults Result. Several take an already loaded
 * OrderEntity and hand back the updated entity.
 */
using FluentResults;
using Melteria.Ris.Args.Order;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.DependencyInjection;

namespace Melteria.Ris.Order;

public interface IOrderManager : IDomainService, ITransientDependency
{
    Task<Result<OrderEntity>> GetAsync(Guid id);
    Task<List<Guid>> GetServiceIdsAsync(Guid id);
    Task<string?> GetPatientNameAsync(Guid patientId);
    /// <summary>
    /// These query builders return an IQueryable inside a Result, so callers can add further
    /// filtering before the query runs.
    /// </summary>
    Task<Result<IQueryable<OrderEntity>>> CreateFilteredQuery(OrderCreateFilteredQueryArgs args);
    Task<Result<IQueryable<OrderServiceDirArgs>>> CreateFilteredQueryWithDetails(OrderCreateFilteredQueryArgs args);
    Task<Result<IQueryable<OrderServiceDirArgs>>> TechnicianOrdersFilteredQuery(OrderCreateFilteredQueryArgs args);
    Task<Result<IQueryable<OrderEntity>>> GetQueryableAsync();
    Task<Result<OrderEntity>> CreateAsync(OrderEntity entity);
    Task<Result<OrderEntity>> UpdateServiceDataAsync(OrderEntity entity, UpdateOrderServiceDataArgs input);
    Task<Result<OrderEntity>> UpdateVisitInfoAsync(OrderEntity entity, UpdateOrderVisitInfoArgs input);
    Task<Result<OrderEntity>> UpdateVisitAttachmentsAsync(OrderEntity entity, List<OrderValueObjectArgs> attachedFiles);
    Task<Result<OrderEntity>> UpdateVisitMedicalAttachmentsAsync(OrderEntity entity, List<OrderValueObjectArgs> attachedFiles);
    Task<Result<OrderEntity>> UpdateVisitExtraInputsAsync(OrderEntity entity, List<CreateUpdateOrderProviderExtraInputArgs> extraInputs);
    Task<Result<OrderEntity>> AddServicesAsync(OrderEntity entity, List<OrderServiceValueObject> services);
    Task<Result> DeleteAsync(Guid id);
    /// <summary>
    /// There are two cancellation paths: the asynchronous one takes a cancellation reason, and the
    /// synchronous one takes only the entity.
    /// </summary>
    Task<Result<OrderEntity>> CancelAsync(OrderEntity entity, OrderCancellationReasonValueObject reason);
    Result<OrderEntity> Cancel(OrderEntity entity);
    /// <summary>
    /// When method and type are omitted, the payment defaults to a cash down payment. The result
    /// pairs the order with the created payment.
    /// </summary>
    Task<Result<(OrderEntity order, OrderPaymentEntity payment)>> AddOrderPayment(Money amount, OrderEntity entity, Guid? userShiftId, Enums.PaymentMethodEnum paymentMethod = Enums.PaymentMethodEnum.Cash, Enums.PaymentTypeEnum paymentType = Enums.PaymentTypeEnum.DownPayment);
    /// <summary>
    /// Unlike payments, refunds require the payment method, and they also take a reason ID, reason
    /// text and comment.
    /// </summary>
    Task<Result<(OrderEntity order, OrderPaymentEntity refundPayment)>> AddOrderRefund(Money amount, OrderEntity entity, Guid? userShiftId,
        Enums.PaymentMethodEnum paymentMethod, Guid? refundReasonId, string refundReason, string comment);
    /// <summary>
    /// The result reports the total transferred, each created order payment paired with its
    /// reservation payment, and the order.
    /// </summary>
    Task<Result<(decimal totalTransferred,
                IReadOnlyList<(OrderPaymentEntity OrderPayment, Reservation.ReservationPaymentEntity ReservationPayment)> 
                    CreatedPayments, OrderEntity Order)>> 
            TransferReservationPaymentsToOrderAsync(Guid orderId, IEnumerable<Guid> reservationIds);
    Task<Result<IReadOnlyCollection<OrderServiceLineItem>>> GetOrderOrderServiceLineItemsAsync(Guid orderId);
    Task<Result> MergeReferringPhysicianOrder(Guid activeReferringPhysicianId, string activeReferringPhysicianName, List<Guid> deactivatedIds);
    Task<string?> GetCodeByReservationIdAsync(Guid reservationId);
    Task<Result> UpdateOrderServiceValueObjectStatusAsync(Guid orderServiceId, Enums.OrderServiceStatusEnum status);
    Task<Result> UpdateOrderServiceValueObjectProcedureDatesAsync(Guid orderServiceId, DateTime? startProcedureDate, DateTime? endProcedureDate);
    Result<OrderEntity> UpdateOrderStatus(OrderEntity entity, Enums.OrderStatusEnum status);
    /// <summary>
    /// The keys of the returned dictionary are patient IDs.
    /// </summary>
    Task<Dictionary<Guid, DateTime>> GetLatestOrderDatesByPatientIdsAsync(List<Guid> patientIds);
    Task<decimal> GetPatientTotalDueAmountAsync(Guid patientId);
}
