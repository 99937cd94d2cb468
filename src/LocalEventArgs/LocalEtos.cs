/*
 * Defines payloads for local events about orders, order services, worklist entries and
 * reservations. Each one carries the tenant id and the current user from RisLocalEto. Order events
 * add OrderId, order-service events add OrderServiceId, and reservation events add ReservationId.
 * Worklist events carry the DICOM identifiers of a study instead. Most payloads are settable bags;
 * the payment event fixes its ids through its constructor.
 */
using Melteria.Masterdata.Common;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;

namespace Melteria.Ris.LocalEventArgs;

public abstract class RisLocalEto
{
    public Guid? TenantId { get; set; }
    public CurrentUserEto CurrentUser { get; set; }
}

public abstract class OrderLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}

public class OrderCreatedLocalEto : OrderLocalEto;

public class OrderUpdatedLocalEto : OrderLocalEto;

public class OrderVisitInfoUpdatedLocalEto : OrderLocalEto;

public class OrderDeletedLocalEto : OrderLocalEto;

public class OrderCancelledLocalEto : OrderLocalEto;

public class OrderServicesAddedLocalEto : OrderLocalEto;

public class OrderMedicalAttachmentsUpdatedLocalEto : OrderLocalEto;

/// <summary>
/// Derives from RisLocalEto rather than OrderLocalEto, so it is not an OrderLocalEto and declares
/// its own get-only OrderId.
/// </summary>
public class OrderPaymentAddedLocalEto(Guid paymentId, Guid orderId) : RisLocalEto
{
    public Guid PaymentId { get; } = paymentId;
    public Guid OrderId { get; } = orderId;
}

public abstract class OrderServiceLocalEto : OrderLocalEto
{
    public Guid OrderServiceId { get; set; }
}

public class OrderServiceCancelledLocalEto : OrderServiceLocalEto;

public class OrderServiceProcedureDateUpdatedLocalEto : OrderServiceLocalEto
{
    public DateTime? StartProcedureDate { get; set; }
    public DateTime? EndProcedureDate { get; set; }
}

public class OrderServiceStatusUpdatedLocalEto : OrderServiceLocalEto
{
    /// <summary>
    /// Both the previous and the new status are carried, so a handler can react to the specific
    /// transition.
    /// </summary>
    public OrderServiceStatusEnum PreviousStatus { get; set; }
    public OrderServiceStatusEnum NewStatus { get; set; }
}

/// <summary>
/// Derives from RisLocalEto, not from the order-service events, so it repeats OrderServiceId. The
/// cancelled variant carries only these identifiers.
/// </summary>
public abstract class OrderServiceWorklistLocalEto : RisLocalEto
{
    public Guid OrderServiceId { get; set; }
    public DicomUid StudyUid { get; set; }
    public string AccessionNumber { get; set; }
    public string DicomStudyId { get; set; }
    public string DicomPatientId { get; set; }
}

public class OrderServiceWorklistCancelledLocalEto : OrderServiceWorklistLocalEto;

/// <summary>
/// Added and removed worklist events also carry the order id, laterality and delivery details.
/// </summary>
public abstract class OrderServiceWorklistItemLocalEto : OrderServiceWorklistLocalEto
{
    public Guid OrderId { get; set; }
    public LateralityEnum Laterality { get; set; }
    public bool ShowOnWorklist { get; set; }
    public bool DeliveredPrintedFilms { get; set; }
    public bool DeliveredReport { get; set; }
    public bool DeliveredCD { get; set; }
    public DeliveredToEnum? DeliveredTo { get; set; }
    public string Comment { get; set; }
}

public class OrderServiceWorklistAddedLocalEto : OrderServiceWorklistItemLocalEto;

public class OrderServiceWorklistRemovedLocalEto : OrderServiceWorklistItemLocalEto;

public abstract class ReservationLocalEto : RisLocalEto
{
    public Guid ReservationId { get; set; }
}

public class ReservationCreatedLocalEto : ReservationLocalEto;

public class ReservationUpdatedLocalEto : ReservationLocalEto;

public class ReservationDeletedLocalEto : ReservationLocalEto;

public class ReservationStatusUpdatedLocalEto : ReservationLocalEto
{
    public ReservationStatusEnum Status { get; set; }
}
