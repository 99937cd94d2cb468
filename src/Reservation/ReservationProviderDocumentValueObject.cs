/*
 * Describes one document a coverage plan calls for on a reservation, copied by Create from a
 * ReservationProviderDocumentArgs. Equality rests on the reservation, coverage plan and document
 * ids only.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Reservation;

public class ReservationProviderDocumentValueObject : ValueObject
{
    public Guid ReservationId { get; internal set; }
    public Guid CoveragePlanId { get; internal set; }
    public string CoveragePlanName { get; internal set; }
    public string Text { get; internal set; }
    public string Description { get; internal set; }
    public Guid DocumentId { get; internal set; }
    public bool Required { get; internal set; }


    /// <summary>
    /// Create reads every args property, so a null args throws NullReferenceException.
    /// </summary>
    public static ReservationProviderDocumentValueObject Create(
        Ris.Args.Reservation.ReservationProviderDocumentArgs args)
    {
        return new ReservationProviderDocumentValueObject()
        {
            ReservationId = args.ReservationId,
            CoveragePlanId = args.CoveragePlanId,
            CoveragePlanName = args.CoveragePlanName,
            Text = args.Text,
            Description = args.Description,
            DocumentId = args.DocumentId,
            Required = args.Required
        };
    }

    /// <summary>
    /// Text, Description, CoveragePlanName and Required are left out, so two entries with the same
    /// three ids match even when their wording or Required flag differs.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ReservationId;
        yield return CoveragePlanId;
        yield return DocumentId;
    }
}
