/*
 * Value object recording a coverage-plan document requirement on an order. It holds the document's
 * text, whether it is required and checked, and any uploaded file. Create copies every field from
 * the argument object.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Args.Order;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public class OrderProviderDocumentValueObject : ValueObject
{
    public Guid OrderId { get; internal set; }
    public Guid CoveragePlanId { get; internal set; }
    public string? CoveragePlanName { get; internal set; }
    public string? Text { get; internal set; }
    public string? Description { get; internal set; }
    public Guid DocumentId { get; internal set; }
    public string? UploadedFileName { get; internal set; }
    public Guid? UploadedFileId { get; internal set; }
    public bool Required { get; internal set; }
    public bool Checked { get; internal set; }
    
    public static OrderProviderDocumentValueObject Create(OrderProviderDocumentArgs args)
    {
        return new OrderProviderDocumentValueObject
        {
            OrderId = args.OrderId,
            CoveragePlanId = args.CoveragePlanId,
            CoveragePlanName = args.CoveragePlanName,
            Text = args.Text,
            Description = args.Description,
            DocumentId = args.DocumentId,
            UploadedFileId = args.UploadedFileId,
            UploadedFileName = args.UploadedFileName,
            Required = args.Required,
            Checked = args.Checked
        };
    }

    /// <summary>
    /// Equality uses only the order, coverage plan and document IDs. Two instances that differ in
    /// Checked, Required or uploaded file therefore compare equal.
    /// </summary>
    protected override IEnumerable<object?> GetAtomicValues()
    {
        yield return OrderId;
        yield return CoveragePlanId;
        yield return DocumentId;
    }
}
