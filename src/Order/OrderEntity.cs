/*
 * Holds one order as an aggregate: snapshots of the patient and referring physician, scheduling
 * flags, services, attachments, payments, provider extra inputs and a log. Create builds it from
 * CreateOrderArgs with Status set to Ordered. Later methods change state in place, and several are
 * internal, so only this assembly can add services, cancel, add payments or set the status.
 * Payments, extra inputs and logs live in private readonly lists that callers see as read-only
 * collections. Those lists change only through this class's methods, and the log list is only ever
 * appended to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melteria.Masterdata.Enums;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Order;

public class OrderEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant, IHasCode
{
    public Guid? TenantId { get; internal set; }
    public string Code { get; set; }
    public OrderPatientValueObject Patient { get; internal set; }
    public OrderReferringPhysicianValueObject ReferringPhysician { get; internal set; }
    public DateTime OrderDate { get; internal set; }
    public OrderStatusEnum Status { get; internal set; }
    public Priority Priority { get; internal set; }
    public PatientClassEnum PatientClass { get; internal set; }
    public bool PendingApproval { get; internal set; }
    public bool UrgentRequest { get; internal set; }
    public bool SkipSMS { get; internal set; }
    public string Diagnosis { get; internal set; }
    public string Comments { get; internal set; }
    public string ClinicalNotes { get; internal set; }
    public Guid? UserShiftId { get; internal set; }
    
    /// <summary>
    /// This starts as an empty list so that AddServices and the service lookups never meet a null
    /// list. The public setter can still replace it.
    /// </summary>
    public List<OrderServiceValueObject> Services { get; set; } = new List<OrderServiceValueObject>();
    public OrderMoneyEntity OrderMoney { get; internal set; }
    public OrderCancellationReasonValueObject CancellationReason { get; internal set; }
    /// <summary>
    /// This stays null, not empty, when Create receives no attached files. The same holds for
    /// MedicalAttachedFiles and ProviderDocuments.
    /// </summary>
    public ICollection<OrderAttachedFileValueObject> AttachedFiles { get; internal set; }
    public ICollection<OrderMedicalAttachedFileValueObject> MedicalAttachedFiles { get; internal set; }

    public ICollection<OrderProviderDocumentValueObject> ProviderDocuments { get; internal set; }
    /// <summary>
    /// This exposes the backing list without a copy, so readers see later AddPayment calls. Callers
    /// cannot add through this view.
    /// </summary>
    public IReadOnlyCollection<OrderPaymentEntity> OrderPayments => _orderPayments;
    
    private readonly List<OrderPaymentEntity> _orderPayments = new();
    private readonly List<OrderProviderExtraInputEntity> _providerExtraInputs = new();
    private readonly List<OrderLog> _logs = new();
    
    public IReadOnlyCollection<OrderProviderExtraInputEntity> ProviderExtraInputs => _providerExtraInputs;
    public IReadOnlyCollection<OrderLog> Logs => _logs;
    
    // Constructor initializes the ID
    public OrderEntity(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Logs are appended with no duplicate check. Two identical entries are both kept.
    /// </summary>
    public void AddLog(OrderLog log)
    {
        _logs.Add(log);
    }

    // Create method to set up an Order with all the required associations
    public static OrderEntity Create(CreateOrderArgs args)
    {
        // Create does not set Code, OrderMoney or CancellationReason, so they start null. Status
        // always starts as Ordered, whatever the args hold.
        var order = new OrderEntity(args.Id)
        {
            Patient = OrderPatientValueObject.Create(args.Patient.Id, args.Patient.Name, args.Patient.Code
                , args.VipPatient),
            ReferringPhysician =
                OrderReferringPhysicianValueObject.Create(args.ReferringPhysician.Id, args.ReferringPhysician.Name),
            OrderDate = args.OrderDate,
            Priority = args.Priority,
            PatientClass = args.PatientClass,
            PendingApproval = args.PendingApproval,
            UrgentRequest = args.UrgentRequest,
            SkipSMS = args.SkipSMS,
            Diagnosis = args.Diagnosis,
            Comments = args.Comments,
            ClinicalNotes = args.ClinicalNotes,
            UserShiftId = args.UserShiftId,
            Status = OrderStatusEnum.Ordered
        };
        
        // The null-conditional operator leaves AttachedFiles null when the args list is null. Each
        // file is stamped with args.Id, which is also the order's own id.
        order.AttachedFiles = args.AttachedFiles?.Select(x => 
            OrderAttachedFileValueObject.Create(args.Id, x.Id, x.Name)).ToList();
        
        order.MedicalAttachedFiles = args.MedicalAttachedFiles?.Select(x => 
            OrderMedicalAttachedFileValueObject.Create(args.Id, x.Id, x.Name)).ToList();
        
        order.ProviderDocuments = args.ProviderDocuments?.Select(x => 
            OrderProviderDocumentValueObject.Create(x)).ToList();
        // A null args list passes null through. AddOrderProviderExtraInputs then just clears the
        // list, leaving it empty.
        order.AddOrderProviderExtraInputs(args.ProviderExtraInputs?.Select(x => OrderProviderExtraInputEntity.Create(x)).ToList());
        return order;
    }
    
    /// <summary>
    /// Despite the name, this replaces the whole set: it clears first and then adds. Passing null
    /// empties the list.
    /// </summary>
    public void AddOrderProviderExtraInputs(List<OrderProviderExtraInputEntity> providerExtraInputs)
    {
        _providerExtraInputs.Clear(); 
        if (providerExtraInputs != null)
        {
            _providerExtraInputs.AddRange(providerExtraInputs);
        }
    }
    public void RemoveOrderProviderExtraInputs()
    {
        _providerExtraInputs.Clear();
    }
    /// <summary>
    /// This appends without checking for duplicate services. A null argument is treated as the
    /// empty collection [].
    /// </summary>
    internal void AddServices(List<OrderServiceValueObject> services)
    {
        Services.AddRange(services ?? []);
    }
    
    /// <summary>
    /// This swaps in the caller's collection reference, and null is allowed. The same holds for
    /// UpdateMedicalAttachments and AddOrderProviderDocuments.
    /// </summary>
    internal void UpdateAttachments(ICollection<OrderAttachedFileValueObject> attachments)
    {
        AttachedFiles = attachments;
    }
    
    internal void UpdateMedicalAttachments(ICollection<OrderMedicalAttachedFileValueObject> attachments)
    {
        MedicalAttachedFiles = attachments;
    }
    
    /// <summary>
    /// This sets the status and stores the reason with no check on the current status. The services
    /// are left unchanged.
    /// </summary>
    internal void Cancel(OrderCancellationReasonValueObject reason)
    {
        Status = OrderStatusEnum.Cancelled;
        CancellationReason = reason;
    }

    /// <summary>
    /// This returns the order itself so that calls can be chained.
    /// </summary>
    internal OrderEntity AddPayment(OrderPaymentEntity payment)
    {
        _orderPayments.Add(payment);
        return this;   
    }

    public void AddOrderProviderDocuments(List<OrderProviderDocumentValueObject> providerDocuments)
    {
        ProviderDocuments = providerDocuments;
    }


    public void ChangePendingApproval(bool pendingApproval)
    {
        PendingApproval = pendingApproval;
    }

    public void ChangeUrgentRequest(bool urgentRequest)
    {
        UrgentRequest = urgentRequest;
    }

    /// <summary>
    /// First throws InvalidOperationException when no service has this id. If several match, only
    /// the first one changes. The service is updated in place inside the list.
    /// </summary>
    public void UpdateOrderServiceStatus(Guid orderServiceId, OrderServiceStatusEnum status)
    {
        var service = Services.First(s => s.OrderServiceId == orderServiceId);
        service.Status = status;
    }
    
    /// <summary>
    /// Passing null for either date clears it. A missing service id throws, as in
    /// UpdateOrderServiceStatus.
    /// </summary>
    public void UpdateOrderServiceProcedureDates(Guid orderServiceId, DateTime? startProcedureDate, DateTime? endProcedureDate)
    {
        var service = Services.First(s => s.OrderServiceId == orderServiceId);
        service.StartProcedureDate = startProcedureDate;
        service.EndProcedureDate = endProcedureDate;
    }

    /// <summary>
    /// This sets any status directly with no transition rules, unlike Cancel, which also records a
    /// reason.
    /// </summary>
    internal void ChangeOrderStatus(OrderStatusEnum status)
    {
        Status = status;
    }
}
