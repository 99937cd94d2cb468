/*
 * Represents a refund reason recorded for a patient, with reason text, a comment and a Money
 * amount, built only through Create from a CreateReasonsArgs whose Id becomes the entity id.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Melteria.Ris.Args.Refund;
using Melteria.Ris.Enums;

namespace Melteria.Ris.RefundReasons;

public class PatientRefundReasonsEntity : FullAuditedAggregateRoot<Guid>
{
    public  Guid  PatientId { get; set; }
    public  string  PatientName { get; set; }
    public  Guid  ReasonId { get; set; }
    public  string  Reason { get; set; }
    public  string  Comment { get; set; }
    public Money Amount { get; set; }
    
    /// <summary>
    /// Both constructors are private, so Create is the only public route, and it copies each args
    /// field one to one without checks.
    /// </summary>
    private PatientRefundReasonsEntity() { }

    private PatientRefundReasonsEntity(CreateReasonsArgs args) : base(args.Id)
    {
        PatientId = args.PatientId;
        PatientName = args.PatientName;
        ReasonId = args.ReasonId;
        Reason = args.Reason;
        Comment = args.Comment;
        Amount = args.Amount;
    }

    public static PatientRefundReasonsEntity Create(CreateReasonsArgs args)
    {
        return new PatientRefundReasonsEntity(args);
    }
}
