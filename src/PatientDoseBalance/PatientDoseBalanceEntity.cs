/*
 * Records a dose given to a patient under an order, with patient and order codes copied in and a
 * Year derived from the dose date. The full constructor fills every field and computes Year.
 * UpdateDose changes amount, unit and notes, and UpdateDoseDate moves the date and recomputes
 * Year.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Melteria.Ris.DoseUnit;
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Ris.PatientDoseBalance;

public class PatientDoseBalanceEntity : FullAuditedAggregateRoot<Guid>
{
    [Required]
    public Guid PatientId { get; set; }
    
    [Required]
    [MaxLength(100)]
    public string PatientCode { get; set; }
    
    [Required]
    [MaxLength(200)]
    public string PatientName { get; set; }
    
    [Required]
    public decimal DoseValue { get; set; }
    
    [Required]
    public int DoseUnitId { get; set; }
    
    /// <summary>
    /// Navigation to the unit row named by DoseUnitId; the methods here set only the id.
    /// </summary>
    public virtual DoseUnitEntity DoseUnit { get; set; }
    
    [Required]
    public DateTime DoseDate { get; set; }
    
    [Required]
    [MaxLength(100)]
    public string ProcedureType { get; set; }
    
    [MaxLength(500)]
    public string Notes { get; set; }
    
    [Required]
    public Guid OrderId { get; set; }
    
    [Required]
    [MaxLength(50)]
    public string OrderCode { get; set; }
    
    /// <summary>
    /// Set from DoseDate.Year in the constructor and in UpdateDoseDate, so it matches DoseDate only
    /// while the date changes through those two paths.
    /// </summary>
    public int Year { get; set; }
    
    protected PatientDoseBalanceEntity()
    {
    }
    
    public PatientDoseBalanceEntity(
        Guid id,
        Guid patientId,
        string patientCode,
        string patientName,
        decimal doseValue,
        int doseUnitId,
        DateTime doseDate,
        string procedureType,
        Guid orderId,
        string orderCode,
        string notes = null) : base(id)
    {
        PatientId = patientId;
        PatientCode = patientCode;
        PatientName = patientName;
        DoseValue = doseValue;
        DoseUnitId = doseUnitId;
        DoseDate = doseDate;
        ProcedureType = procedureType;
        OrderId = orderId;
        OrderCode = orderCode;
        Notes = notes;
        Year = doseDate.Year;
    }
    
    /// <summary>
    /// notes defaults to null, so a call that leaves it out clears any existing notes instead of
    /// keeping them.
    /// </summary>
    public void UpdateDose(decimal doseValue, int doseUnitId, string notes = null)
    {
        DoseValue = doseValue;
        DoseUnitId = doseUnitId;
        Notes = notes;
    }
    
    public void UpdateDoseDate(DateTime doseDate)
    {
        DoseDate = doseDate;
        Year = doseDate.Year;
    }
}
