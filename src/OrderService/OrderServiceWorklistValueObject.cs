/*
 * Tracks the worklist and study state of one ordered service: its generated identifiers, start and
 * end times, delivery flags, assignment and suspension. Create issues a new study UID, accession
 * number and DICOM ids, and starts both statuses at Scheduled. The internal Start, End, Cancel and
 * UpdateStudyStatus methods advance it by stamping UTC times and return the same instance for
 * chaining.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Melteria.Ris.Enums;

using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

public class OrderServiceWorklistValueObject : ValueObject
{
    /// <summary>
    /// Each thread gets its own Random, created lazily in GetThreadLocalRandom. A ThreadStatic
    /// initializer would run on only one thread, which is why this field has none.
    /// </summary>
    [ThreadStatic] private static Random random;
   
    public DicomUid StudyUid { get; internal set; }
    public string AccessionNumber { get; internal set; }
    public DateTime? StartDateTime { get; internal set; }
    public DateTime? EndDateTime { get; internal set; }
    public WorkListItemStatusEnum WorkListItemStatus { get; internal set; }
    public LateralityEnum Laterality { get; internal set; }
    public string DicomStudyId { get; internal set; }
    public string DicomPatientId { get; internal set; }
    public bool DeliveredPrintedFilms { get; internal set; }
    public bool DeliveredReport { get; internal set; }
    public bool DeliveredCD { get; internal set; }
    public DeliveredToEnum? DeliveredTo { get; internal set; }
    public string Comment { get; internal set; }
    public StudyStatus StudyStatus { get; internal set; }
    public string ReportFilePath { get; internal set; }
    
    public bool? IsAssigned { get; internal set; }
    public Guid? AssignedUserId { get; internal set; }
    
    public Guid? SecondAssignedUserId { get; internal set; }
    public Guid? ThirdAssignedUserId  { get; internal set; }
    
    public bool? IsSuspended { get; internal set; }
    
    private OrderServiceWorklistValueObject()
    {
    }

    public static OrderServiceWorklistValueObject Create(
        LateralityEnum laterality, string patientCode, int accessionNumberSuffixNumber)
    {
        // The UID is generated once so that StudyUid and the study hash below are built from the
        // same value.
        var dicomUid = DicomUid.Generate();
   
        return new OrderServiceWorklistValueObject
        {
            AccessionNumber = GenerateAccessionNumber(accessionNumberSuffixNumber == 0 ? 0 : accessionNumberSuffixNumber.ToString().Length) + (accessionNumberSuffixNumber == 0 ? "": $"{accessionNumberSuffixNumber}"),
            StudyUid = dicomUid,
            DicomStudyId = new PacsIdentifierGenerator(patientCode, dicomUid.Value, "", "").HashStudy(),
            DicomPatientId = new PacsIdentifierGenerator(patientCode).HashPatient(),
            WorkListItemStatus = WorkListItemStatusEnum.Scheduled,
            StudyStatus = StudyStatus.Scheduled,
            Laterality = laterality
        };
    }

    /// <summary>
    /// There is no status check, so calling this again overwrites StartDateTime with a new UTC
    /// time.
    /// </summary>
    internal OrderServiceWorklistValueObject Start()
    {
        StartDateTime = DateTime.UtcNow;
        WorkListItemStatus = WorkListItemStatusEnum.Started;
        return this;
    }

    internal OrderServiceWorklistValueObject End()
    {
        EndDateTime = DateTime.UtcNow;
        WorkListItemStatus = WorkListItemStatusEnum.Completed;
        return this;
    }

    /// <summary>
    /// Cancel stamps EndDateTime just as End does, so only WorkListItemStatus tells a cancelled
    /// item from a completed one.
    /// </summary>
    internal OrderServiceWorklistValueObject Cancel()
    {
        EndDateTime = DateTime.UtcNow;
        WorkListItemStatus = WorkListItemStatusEnum.Cancelled;
        return this;
    }

    /// <summary>
    /// The report path is overwritten on every call, including with null.
    /// </summary>
    internal OrderServiceWorklistValueObject UpdateStudyStatus(StudyStatus status, string reportFilePath)
    {
        StudyStatus = status;
        ReportFilePath = reportFilePath;

        // This relies on the enum's numeric order: any status at or past ReportComposed completes
        // the item. An item that is already Completed keeps its first EndDateTime. A Cancelled
        // item is not excluded, so it too becomes Completed here.
        if (StudyStatus >= StudyStatus.ReportComposed 
            && WorkListItemStatus != WorkListItemStatusEnum.Completed)
        {
            EndDateTime = DateTime.UtcNow;
            WorkListItemStatus = WorkListItemStatusEnum.Completed;
        }

        return this;
    }

    /// <summary>
    /// All three assignees are replaced on each call. Leaving out the second or third assignee
    /// clears it to null.
    /// </summary>
    internal OrderServiceWorklistValueObject UpdateAssignment(bool isAssigned, Guid? assignedUserId
        , Guid? secondAssignedUserId = null, Guid? thirdAssignedUserId = null)
    {
        IsAssigned = isAssigned;
        AssignedUserId = assignedUserId;
        SecondAssignedUserId = secondAssignedUserId;
        ThirdAssignedUserId = thirdAssignedUserId;

        return this;
    }
    
    internal OrderServiceWorklistValueObject UpdateSuspension(bool isSuspended)
    {
        IsSuspended = isSuspended;
        return this;
    }

    private static string GenerateAccessionNumber(int appendedLength)
    {
        // This reserves room for the suffix so that base plus suffix totals 10 characters. A
        // 3-digit suffix leaves 7 base digits.
        int maxLength = 10 - appendedLength;
        // Generate a timestamp-based component for uniqueness
        
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Get a thread-specific random component
        var randomComponent = GetThreadLocalRandom().Next(1000); // Random between 0 and 999
        
        // Millisecond Unix timestamps have 13 digits, so with the 3 random digits the string is 16
        // characters. Trimming keeps the fastest-changing digits at the end.
        string accession = $"{timestamp}{randomComponent:D3}"; // Add 3-digit random component

        // Take the last 'maxLength' digits to fit in DICOM tag
        if (accession.Length > maxLength)
        {
            accession = accession.Substring(accession.Length - maxLength);  // Take last `maxLength` digits
        }

        return accession;
    }
    
    private static Random GetThreadLocalRandom()
    {
        // The seed XORs the tick count with the managed thread id, so threads created in the same
        // tick still get different sequences.
        if (random == null)
        {
            // Seed with a combination of TickCount and ThreadId
            int seed = Environment.TickCount ^ Thread.CurrentThread.ManagedThreadId;
            random = new Random(seed);
        }

        return random;
    }

    /// <summary>
    /// Only the UID, accession number, worklist status, laterality and the two times count toward
    /// comparison. Assignment, delivery flags, study status, report path and the DICOM ids are
    /// ignored. A null time is skipped rather than yielded.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return StudyUid;
        yield return AccessionNumber;
        yield return WorkListItemStatus;
        yield return Laterality;
        if (EndDateTime.HasValue) yield return EndDateTime.Value;
        if (StartDateTime.HasValue) yield return StartDateTime.Value;
    }
}
