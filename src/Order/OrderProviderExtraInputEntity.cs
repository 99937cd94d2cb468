/*
 * Stored answer to a provider's extra input field on an order, with a long key and audit fields
 * for creation and modification. Create copies the field details and the selected option from the
 * arguments.
 */
using System;
using Melteria.Masterdata.Enums;
using Melteria.Ris.Args.Order;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris.Order;

public class OrderProviderExtraInputEntity : Entity<long>, IHasCreationTime, IMayHaveCreator, IHasModificationTime
{
    public Guid OrderId { get; internal set; }
    public Guid ProviderId { get; internal set; }
    public string? ProviderName { get; internal set; }
    public long ExtraInputId { get; internal set; }
    public string? FieldName { get; internal set; }
    public InputTypeEnum FieldType { get; internal set; }
    public bool IsHidden { get; internal set; }
    public long SelectedOptionId { get; internal set; }
    public string? SelectedOptionValue { get; internal set; }

    /// <summary>
    /// Create never sets these audit fields, so they keep their default values unless assigned
    /// elsewhere.
    /// </summary>
    public DateTime CreationTime { get; internal set; }
    public Guid? CreatorId { get; internal set; }
    public DateTime? LastModificationTime { get; internal set; }

    private OrderProviderExtraInputEntity()
    {

    }

    public static OrderProviderExtraInputEntity Create(CreateUpdateOrderProviderExtraInputArgs args)
    {
        var entity = new OrderProviderExtraInputEntity
        {
            OrderId = args.OrderId,
            ProviderId = args.ProviderId,
            ProviderName = args.ProviderName,
            ExtraInputId = args.ExtraInputId,
            FieldName = args.FieldName,
            FieldType = args.FieldType,
            IsHidden = args.IsHidden,
            SelectedOptionId = args.SelectedOptionId,
            SelectedOptionValue = args.SelectedOptionValue
        };

        // An ID is copied only when it is present and non-zero. An ID of 42 becomes the key, while
        // null or 0 leave the key at its default of 0.
        if (args.Id is not (null or 0))
        {
            entity.Id = args.Id!.Value;
        }

        return entity;
    }
}
