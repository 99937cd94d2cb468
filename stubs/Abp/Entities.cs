// Stand-in for Volo.Abp.Ddd.Domain's entity and auditing types (that package is not served):
// only the members this project's code calls.
using Volo.Abp.Auditing;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
        object[] GetKeys();
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }

        public virtual object[] GetKeys() => new object[] { Id! };
    }

    public interface IHasConcurrencyStamp
    {
        string ConcurrencyStamp { get; set; }
    }

    public class EntityNotFoundException(Type entityType, object? id)
        : AbpException(id == null ? $"No {entityType.Name} was found." : $"{entityType.Name} {id} was not found.");
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public abstract class FullAuditedEntity<TKey> : Entity<TKey>, ICreationAuditedObject, IModificationAuditedObject, ISoftDelete
    {
        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
        public virtual bool IsDeleted { get; set; }
        public virtual Guid? DeleterId { get; set; }
        public virtual DateTime? DeletionTime { get; set; }

        protected FullAuditedEntity()
        {
        }

        protected FullAuditedEntity(TKey id) : base(id)
        {
        }
    }

    /// <summary>
    /// ABP's aggregate root adds a ConcurrencyStamp, extra properties and local events. This one
    /// adds nothing to FullAuditedEntity, so the stub DbContext never renews a stamp for it when it
    /// saves.
    /// </summary>
    public abstract class FullAuditedAggregateRoot<TKey> : FullAuditedEntity<TKey>
    {
        protected FullAuditedAggregateRoot()
        {
        }

        protected FullAuditedAggregateRoot(TKey id) : base(id)
        {
        }
    }
}

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; }
    }

    public interface IMayHaveCreator
    {
        Guid? CreatorId { get; }
    }

    public interface IHasModificationTime
    {
        DateTime? LastModificationTime { get; }
    }

    public interface ICreationAuditedObject : IHasCreationTime, IMayHaveCreator
    {
    }

    public interface IModificationAuditedObject : IHasModificationTime
    {
        Guid? LastModifierId { get; }
    }
}

namespace Volo.Abp.Domain.Values
{
    /// <summary>
    /// Two value objects of the same type are equal when their atomic values are.
    /// </summary>
    public abstract class ValueObject
    {
        protected abstract IEnumerable<object> GetAtomicValues();

        public override bool Equals(object? obj)
        {
            return obj != null && obj.GetType() == GetType() &&
                   GetAtomicValues().SequenceEqual(((ValueObject)obj).GetAtomicValues());
        }

        public override int GetHashCode()
        {
            return GetAtomicValues().Aggregate(0, (hash, value) => HashCode.Combine(hash, value));
        }
    }
}
