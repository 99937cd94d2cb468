using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Ris.Reservation;

/// <summary>
/// A booking of services for a patient at a branch on a date. Its status follows its services.
/// </summary>
public class ReservationEntity : FullAuditedAggregateRoot<Guid>
{
    public string Code { get; internal set; }
    public ReservationPatientValueObject Patient { get; internal set; }
    public ReservationBranchValueObject Branch { get; internal set; }
    public ReservationReferringPhysicianValueObject ReferringPhysician { get; internal set; }
    public DateTime ReservationDate { get; internal set; }
    public ReservationStatusEnum Status { get; private set; }
    public List<ReservationServiceEntity> ResrvationServices { get; internal set; } = new();
    public ICollection<ReservationProviderDocumentValueObject> ProviderDocuments { get; internal set; } = new List<ReservationProviderDocumentValueObject>();
    public ReservationCancellationReasonValueObject? CancellationReason { get; private set; }
    public string? Comment { get; internal set; }
    public string? DoctorComments { get; internal set; }

    private ReservationEntity(Guid id) : base(id)
    {
    }

    /// <summary>
    /// A new booking starts Registered; each service must carry the booking's id.
    /// </summary>
    public static ReservationEntity Create(Guid id, string code, ReservationPatientValueObject patient,
        ReservationBranchValueObject branch, ReservationReferringPhysicianValueObject referringPhysician,
        DateTime reservationDate, List<ReservationServiceEntity> services, string? comment = null)
    {
        return new ReservationEntity(id)
        {
            Code = code,
            Patient = patient,
            Branch = branch,
            ReferringPhysician = referringPhysician,
            ReservationDate = reservationDate,
            ResrvationServices = services,
            Comment = comment,
            Status = ReservationStatusEnum.Registered
        };
    }

    /// <summary>
    /// Status only moves forward by enum order; a lower value is ignored.
    /// </summary>
    internal void UpdateStatus(ReservationStatusEnum status)
    {
        if (Status > status)
            return;
        Status = status;
    }

    internal void ResetStatus(ReservationStatusEnum status)
    {
        Status = status;
    }

    /// <summary>
    /// Moves the booking to a new date, unless it is already past Rescheduled.
    /// </summary>
    internal void Reschedule(DateTime reservationDate)
    {
        if (Status > ReservationStatusEnum.Rescheduled)
            return;
        ReservationDate = reservationDate;
        Status = ReservationStatusEnum.Rescheduled;
    }

    /// <summary>
    /// Replaces the documents wholesale.
    /// </summary>
    internal void AddReservationProviderDocuments(List<ReservationProviderDocumentValueObject> providerDocuments)
    {
        ProviderDocuments = providerDocuments;
    }

    internal void AddCancellationReason(ReservationCancellationReasonValueObject cancellationReason)
    {
        CancellationReason = cancellationReason;
    }
}
