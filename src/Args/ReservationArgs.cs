/*
 * Carries reservation data between layers, with no behavior of its own. It holds a filter for
 * querying reservations, an update bag, one booked service with its prices and notices, and a
 * provider document. A second namespace holds the refund reason, whose amount is a Money and so
 * carries its currency. The non-nullable strings have no initializer and are null until set.
 */
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;

namespace Melteria.Ris.Args.Reservation
{
    public class ReservationCreateFilteredQueryArgs
    {
        /// <summary>
        /// Null means the current user's branches.
        /// </summary>
        public List<Guid>? BranchIds { get; set; }
        /// <summary>
        /// The dates are strings, not DateTime, so their format is whatever the code reading them
        /// parses. A range and a single date can both be set.
        /// </summary>
        public string? ReservationDateFrom { get; set; }
        public string? ReservationDateTo { get; set; }
        public string? ReservationDate { get; set; }
        /// <summary>
        /// A single PatientId and a PatientIds list sit side by side, just as Ids and the other
        /// list filters do.
        /// </summary>
        public Guid? PatientId { get; set; }
        public List<Guid>? PatientIds { get; set; }
        public string? Code { get; set; }
        public string? PatientCode { get; set; }
        public ReservationStatusEnum? Status { get; set; }
        public List<Guid>? Ids { get; set; }
        public List<Guid>? ServiceIds { get; set; }
        public List<Guid>? RoomIds { get; set; }
        public Guid? ProviderId { get; set; }
    }

    public class UpdateReservationArgs
    {
        public OrderValueObjectArgs? Patient { get; set; }
        /// <summary>
        /// VipPatient is a plain bool, so an update always carries a value, false when unset, while
        /// the other members can be null.
        /// </summary>
        public bool VipPatient { get; set; }
        public OrderValueObjectArgs? Branch { get; set; }
        public OrderValueObjectArgs? ReferringPhysician { get; set; }
        public List<CreateReservationServiceArgs>? Services { get; set; }
        public List<ReservationProviderDocumentArgs>? ProviderDocuments { get; set; }
        public string? Comment { get; set; }
        public string? DoctorComments { get; set; }
    }

    public class CreateReservationServiceArgs
    {
        public Guid Id { get; set; }
        public Guid ReservationId { get; set; }
        public Guid RoomId { get; set; }
        public string RoomName { get; set; }
        public Guid ProviderId { get; set; }
        public string ProviderName { get; set; }
        public Guid CoveragePlanId { get; set; }
        public string CoveragePlanName { get; set; }
        public Guid CoveragePlanServiceId { get; set; }
        public Guid ServiceId { get; set; }
        public string ServiceName { get; set; }
        public decimal InsurancePrice { get; set; }
        public decimal PatientPrice { get; set; }
        /// <summary>
        /// TotalPrice is a settable value beside InsurancePrice and PatientPrice, not derived from
        /// them here.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public bool RequiredPerformaingPhyscian { get; set; }
        public decimal TimeConsumed { get; set; }
        public bool Refundable { get; set; }
        /// <summary>
        /// RefundablePercentage is a plain decimal; no range is enforced on it here.
        /// </summary>
        public decimal RefundablePercentage { get; set; }
        public decimal? ReferenceServicePrice { get; set; }
        public string? ProviderInactiveNotice { get; set; }
        public string? CoveragePlanSuspensionNotes { get; set; }
        public string? Preparation { get; set; }
        public Guid? PerformingPhysicianId { get; set; }
        public string? PerformingPhysicianName { get; set; }
    }

    public class ReservationProviderDocumentArgs
    {
        public Guid ReservationId { get; set; }
        public Guid CoveragePlanId { get; set; }
        public string CoveragePlanName { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public Guid DocumentId { get; set; }
        public bool Required { get; set; }
    }
}

namespace Melteria.Ris.Args.Refund
{
    public class CreateReasonsArgs
    {
        public Guid Id { get; set; }
        public Guid PatientId { get; set; }
        public string PatientName { get; set; }
        public Guid ReasonId { get; set; }
        public string Reason { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// A Money record, so the amount and its currency travel together.
        /// </summary>
        public Money Amount { get; set; }
    }
}
