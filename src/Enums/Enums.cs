/*
 * Defines the status and category enums for payments, shifts, orders, services, studies, worklist
 * items, laterality, delivery and reservations. No member has an explicit value, so each is
 * numbered from zero in declared order.
 */
namespace Melteria.Ris.Enums;

// Where code compares these values or takes their Min or Max, the order below is the workflow's.

public enum PaymentMethodEnum
{
    Cash,
    Card
}

public enum PaymentTypeEnum
{
    Payment,
    DownPayment,
    Refund,
    Complete
}

public enum ShiftStatusEnum
{
    Open,
    Closed
}

public enum OrderStatusEnum
{
    Ordered,
    Ris_InProgress,
    Cancelled,
    Ris_Cancelled
}

public enum Priority
{
    Routine,
    Urgent
}

public enum PatientClassEnum
{
    OutPatient,
    InPatient
}

public enum OrderActionType
{
    Created,
    Updated,
    Cancelled
}

public enum OrderServiceStatusEnum
{
    Pending,
    InProgress,
    Suspended,
    Preliminary,
    Final,
    Amended,
    Corrected,
    Completed,
    Cancelled,
    Deleted
}

public enum StudyStatus
{
    Scheduled,
    InProgress,
    Suspended,
    ReportComposed,
    Preliminary,
    Final,
    Amended,
    Corrected,
    Completed
}

public enum WorkListItemStatusEnum
{
    Scheduled,
    Started,
    Completed,
    Cancelled,
    Deleted
}

public enum LateralityEnum
{
    None,
    Left,
    Right,
    Bilateral
}

public enum DeliveredToEnum
{
    Patient,
    Relative,
    Others
}

public enum ReservationStatusEnum
{
    /// <summary>
    /// Registered through Deleted are 0 to 3. ReservationEntity.UpdateStatus and Reschedule compare
    /// these numbers, so inserting a member renumbers those after it and changes which moves they
    /// accept.
    /// </summary>
    Registered,
    Rescheduled,
    CancelRequested,
    Deleted
}

public enum ReservationPaymentStatusEnum
{
    OnReservation,
    TransferredToOrder,
    Refunded
}
