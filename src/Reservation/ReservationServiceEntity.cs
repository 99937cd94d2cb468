/*
 * Holds one service booked on a reservation, with room, provider, coverage plan and service ids
 * and names copied in, plus prices, refund terms, notices and an optional performing physician.
 * The constructor sends each price and the refundable percentage through setters that round to
 * five decimal places, so stored values match what later setter calls produce. Status changes
 * through UpdateStatus, which only advances it, or through ResetStatus, which sets any value.
 */
using System;
using JetBrains.Annotations;
using Melteria.Ris.Enums;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities.Auditing;


namespace Melteria.Ris.Reservation;

public class ReservationServiceEntity : FullAuditedEntity<Guid>, ISoftDelete
{
    public Guid ReservationId { get; internal set; }
    public Guid RoomId { get; internal set; }
    public string RoomName { get; internal set; }
    public Guid ProviderId { get; internal set; }
    public string ProviderName { get; internal set; }
    public Guid CoveragePlanId { get; internal set; }
    public string CoveragePlanName { get; internal set; }
    public Guid CoveragePlanServiceId { get; internal set; }
     public Guid ServiceId { get; internal set; }
    public string ServiceName { get; internal set; }
    /// <summary>
    /// The three prices are set independently; the code derives none of them from the others.
    /// </summary>
    public decimal InsurancePrice { get ; private set; }
    public decimal PatientPrice { get ; private set; }
    public decimal TotalPrice { get ; private set; }
    /// <summary>
    /// Unlike its neighbours this flag has a public setter, so any caller can change it after
    /// construction.
    /// </summary>
    public bool RequiredPerformaingPhyscian { get ; set; }
    public ReservationStatusEnum Status { get ; private set; }
    public decimal TimeConsumed { get; internal set; }
    public bool Refundable { get; internal set; }
    public decimal RefundablePercentage { get ; private set; }
    public decimal? ReferenceServicePrice { get ; private set; }
    public string ProviderInactiveNotice { get; internal set; }
    public string CoveragePlanSuspensionNotes { get; internal set; }
    public string Preparation { get; internal set; }
    public Guid? PerformingPhysicianId { get; internal set; }
    public string PerformingPhysicianName { get; internal set; }
    /// <summary>
    /// Navigation to the owning reservation; the constructor sets only ReservationId.
    /// </summary>
    public virtual ReservationEntity Reservation { get; set; }

    private ReservationServiceEntity()
    {
    }

    public ReservationServiceEntity(Guid id, Guid reservationId, Guid roomId, string roomName, Guid providerId,
        string providerName, Guid coveragePlanId, string coveragePlanName, Guid coveragePlanServiceId, Guid serviceId,
        string serviceName, decimal insurancePrice, decimal patientPrice, decimal totalPrice,
        bool requiredPerformaingPhyscian, decimal timeConsumed, bool refundable, decimal refundablePercentage,
        decimal? referenceServicePrice, string providerInactiveNotice, string coveragePlanSuspensionNotes,
        string preparation, Guid? performingPhysicianId, string performingPhysicianName) : base(id)
    {
        ReservationId = reservationId;
        RoomId = roomId;
        RoomName = roomName;
        ProviderId = providerId;
        ProviderName = providerName;
        CoveragePlanId = coveragePlanId;
        CoveragePlanName = coveragePlanName;
        CoveragePlanServiceId = coveragePlanServiceId;
        ServiceId = serviceId;
        ServiceName = serviceName;
        SetInsurancePrice(insurancePrice);
        SetPatientPrice(patientPrice);
        SetTotalPrice(totalPrice);
        RequiredPerformaingPhyscian = requiredPerformaingPhyscian;
        TimeConsumed = timeConsumed;
        Refundable = refundable;
        SetRefundablePercentage(refundablePercentage);
        SetReferenceServicePrice(referenceServicePrice);
        ProviderInactiveNotice = providerInactiveNotice;
        CoveragePlanSuspensionNotes = coveragePlanSuspensionNotes;
        Preparation = preparation;
        PerformingPhysicianId = performingPhysicianId;
        PerformingPhysicianName = performingPhysicianName;
    }

    /// <summary>
    /// Math.Round with no mode rounds half to even: 12.3456789 becomes 12.34568, and the exact
    /// midpoint 1.000005 becomes 1.00000.
    /// </summary>
    public void SetPatientPrice(decimal value)
    {
        PatientPrice = Math.Round(value,5);
    }

    public void SetInsurancePrice(decimal value)
    {
        InsurancePrice = Math.Round(value,5);
    }

    public void SetTotalPrice(decimal value)
    {
        TotalPrice = Math.Round(value,5);
    }

    /// <summary>
    /// Internal, so only code in this assembly can change the percentage after construction; the
    /// value is rounded but its range is not checked.
    /// </summary>
    internal void SetRefundablePercentage(decimal value)
    {
        RefundablePercentage = Math.Round(value,5);
    }

    public void SetReferenceServicePrice(decimal? value)
    {
        // A null input stays null instead of turning into zero.
        ReferenceServicePrice = value.HasValue ? Math.Round(value.Value,5) : null;
    }
    /// <summary>
    /// Compares the enum's underlying numbers: a status lower than the current one is ignored, and
    /// an equal or higher one is stored, so status only moves forward in enum order.
    /// </summary>
    internal void UpdateStatus(ReservationStatusEnum status)
    {
        if(Status > status)
            return;
        Status = status;
    }
    /// <summary>
    /// Sets status with no ordering check, the only way here to move it back to an earlier value.
    /// </summary>
    internal void ResetStatus(ReservationStatusEnum status)
    {
        Status = status;
    }
}
