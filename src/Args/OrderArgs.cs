/*
 * Carries order data between layers; none of these types computes anything. The records hold the
 * inputs and results of price calculations, and being positional records they compare by value.
 * The classes are mutable bags for creating orders, filtering them, listing one row per ordered
 * service, updating service data or visit details, and describing provider documents, extra inputs
 * and services. OrderValueObjectArgs is reused wherever a referenced patient, physician, file or
 * branch appears. Reference-typed members without an initializer stay null until a caller sets
 * them.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;

namespace Melteria.Ris.Args.Order;

/// <summary>
/// ServiceLineDiscount and IsPercentageDiscount default to null and false, so a request built from
/// prices and quantity alone leaves both unset.
/// </summary>
public record LineItemCalculationRequest(
    decimal PatientPrice,
    decimal InsurancePrice,
    int Quantity,
    decimal? ServiceLineDiscount = null,
    bool IsPercentageDiscount = false);

/// <summary>
/// Its fields match the amounts OrderServiceLineItem exposes. There, total sales is the patient
/// amount plus the insurance amount, and net total subtracts the discount. For example, 600 + 300
/// gives 900, and less a discount of 90 gives 810.
/// </summary>
public record LineItemCalculationResult(decimal PatientPrice, decimal InsurancePrice, decimal Discount, decimal TotalSales, decimal NetTotal);

/// <summary>
/// Its fields match the totals of OrderMoneyObject. There, TotalDiscount is the service-line
/// discounts plus the extra discount, and RemainingAmount is the patient total less TotalDiscount
/// less the paid amount. For example, 600 − (90 + 10) − 400 = 100, and paying 600 instead gives
/// −100.
/// </summary>
public record OrderCalculationResult(
    decimal TotalSales,
    decimal NetTotal,
    decimal InsuranceTotal,
    decimal PatientTotal,
    decimal RemainingAmount,
    decimal ServicesDiscount,
    decimal ExtraDiscount,
    decimal TotalDiscount,
    decimal PaidAmount);

/// <summary>
/// A referenced thing by id and name: a file, a physician, a branch, or a patient with its code.
/// </summary>
public class OrderValueObjectArgs
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
}

public class CreateOrderArgs
{
    public Guid Id { get; set; }
    /// <summary>
    /// Patient and ReferringPhysician have non-nullable types but no initializer, so they are null
    /// on a new instance until set.
    /// </summary>
    public OrderValueObjectArgs Patient { get; set; }
    public bool VipPatient { get; set; }
    public OrderValueObjectArgs ReferringPhysician { get; set; }
    public DateTime OrderDate { get; set; }
    public Priority Priority { get; set; }
    public PatientClassEnum PatientClass { get; set; }
    public bool PendingApproval { get; set; }
    public bool UrgentRequest { get; set; }
    public bool SkipSMS { get; set; }
    public string? Diagnosis { get; set; }
    public string? Comments { get; set; }
    public string? ClinicalNotes { get; set; }
    public Guid? UserShiftId { get; set; }
    /// <summary>
    /// The list members are nullable, so null is a distinct value from an empty list for whoever
    /// reads them.
    /// </summary>
    public List<OrderValueObjectArgs>? AttachedFiles { get; set; }
    public List<OrderValueObjectArgs>? MedicalAttachedFiles { get; set; }
    public List<OrderProviderDocumentArgs>? ProviderDocuments { get; set; }
    public List<CreateUpdateOrderProviderExtraInputArgs>? ProviderExtraInputs { get; set; }
}

public class OrderCreateFilteredQueryArgs
{
    public Guid? PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? PatientCode { get; set; }
    public DateTime? OrderDateFrom { get; set; }
    public DateTime? OrderDateTo { get; set; }
    public Guid? ExaminationId { get; set; }
    public string? OrderCode { get; set; }
    /// <summary>
    /// A list, so several statuses can be given in one query. Priorities come as an array in
    /// Prioritys.
    /// </summary>
    public List<OrderStatusEnum>? OrderStatus { get; set; }
    public Guid? Modality { get; set; }
    public Guid? ReserevrationId { get; set; }
    public bool IsRequestedByLoggedInUser { get; set; }
    public bool IsUrgent { get; set; }
    public Priority[]? Prioritys { get; set; }
    public bool? IsDeleted { get; set; }
    public Guid? ReferringPhysicianId { get; set; }
    public string? ReferringPhysicianName { get; set; }
    public string? ReferringPhysician { get; set; }
}

/// <summary>
/// One row per ordered service, with its order's details.
/// </summary>
public class OrderServiceDirArgs
{
    public Guid OrderId { get; set; }
    public string OrderCode { get; set; }
    public DateTime OrderDate { get; set; }
    public OrderStatusEnum OrderStatus { get; set; }
    public Guid PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? PatientCode { get; set; }
    public string? ReferringPhysicianName { get; set; }
    /// <summary>
    /// OrderServiceId identifies a row, not OrderId: an order with several services gives several
    /// rows that repeat the same order fields.
    /// </summary>
    public Guid OrderServiceId { get; set; }
    public Guid ServiceId { get; set; }
    public string? ServiceName { get; set; }
    public string? BranchName { get; set; }
    public string? RoomName { get; set; }
    public string? ModalityName { get; set; }
    public OrderServiceStatusEnum ServiceStatus { get; set; }
    public bool ShowOnWorklist { get; set; }
    public bool SuspendJobOrder { get; set; }
}

public class UpdateOrderServiceDataArgs
{
    public List<OrderProviderDocumentArgs>? ProviderDocuments { get; set; }
    public List<CreateUpdateOrderProviderExtraInputArgs>? ProviderExtraInputs { get; set; }
    public List<OrderServiceValueObjectArgs>? AddedServices { get; set; }
    /// <summary>
    /// The flags are nullable bools, so null can be told apart from an explicit false.
    /// </summary>
    public bool? PendingApproval { get; set; }
    public bool? UrgentRequest { get; set; }
    public bool? SkipSMS { get; set; }
}

public class UpdateOrderVisitInfoArgs
{
    /// <summary>
    /// Every member is nullable, so an instance can carry any subset of the visit details.
    /// </summary>
    public Priority? Priority { get; set; }
    public PatientClassEnum? PatientClass { get; set; }
    public string? Diagnosis { get; set; }
    public string? Comments { get; set; }
    public string? ClinicalNotes { get; set; }
    public OrderValueObjectArgs? ReferringPhysician { get; set; }
}

public class CreateUpdateOrderProviderExtraInputArgs
{
    /// <summary>
    /// This Id and the extra-input and option ids are long values, unlike the Guid ids of orders
    /// and providers beside them.
    /// </summary>
    public long? Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid ProviderId { get; set; }
    public string? ProviderName { get; set; }
    public long ExtraInputId { get; set; }
    public string? FieldName { get; set; }
    public InputTypeEnum FieldType { get; set; }
    public bool IsHidden { get; set; }
    public long SelectedOptionId { get; set; }
    public string? SelectedOptionValue { get; set; }
}

public class OrderProviderDocumentArgs
{
    public Guid OrderId { get; set; }
    public Guid CoveragePlanId { get; set; }
    public string? CoveragePlanName { get; set; }
    public string? Text { get; set; }
    public string? Description { get; set; }
    public Guid DocumentId { get; set; }
    /// <summary>
    /// UploadedFileId and UploadedFileName are optional, independent of the Required and Checked
    /// flags.
    /// </summary>
    public Guid? UploadedFileId { get; set; }
    public string? UploadedFileName { get; set; }
    public bool Required { get; set; }
    public bool Checked { get; set; }
}

public class OrderServiceValueObjectArgs
{
    public Guid OrderId { get; set; }
    public Guid OrderServiceId { get; set; }
    public Guid? ReservationId { get; set; }
    public Guid BranchId { get; set; }
    public string? BranchName { get; set; }
    public Guid RoomId { get; set; }
    public string? RoomName { get; set; }
    public Guid ModalityId { get; set; }
    public string? ModalityName { get; set; }
    public Guid ServiceId { get; set; }
    public string? ServiceName { get; set; }
    public Guid ProviderId { get; set; }
    public string? ProviderName { get; set; }
    public Guid CoveragePlanId { get; set; }
    public string? CoveragePlanName { get; set; }
    public bool SuspendJobOrder { get; set; }
    public bool ShowOnWorklist { get; set; }
    public bool AutoGeneratedClaim { get; set; }
    public OrderServiceStatusEnum Status { get; set; }
    /// <summary>
    /// The procedure dates are nullable, so a service can be described before its procedure has
    /// started or ended.
    /// </summary>
    public DateTime? StartProcedureDate { get; set; }
    public DateTime? EndProcedureDate { get; set; }
}
