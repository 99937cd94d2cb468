/*
 * Auditable dose-unit record with an integer key. It holds a display name, a symbol, an optional
 * description, an active flag and a sort position.
 */
using Volo.Abp.Domain.Entities.Auditing;

namespace Melteria.Ris.DoseUnit;

public class DoseUnitEntity : FullAuditedEntity<int>
{
    public string Name { get; set; }
    public string Symbol { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }

    protected DoseUnitEntity() { }

    public DoseUnitEntity(string name, string symbol, string? description = null, bool isActive = true, int sortOrder = 0)
    {
        Name = name;
        Symbol = symbol;
        Description = description;
        IsActive = isActive;
        SortOrder = sortOrder;
    }

    /// <summary>
    /// Lets callers set the key themselves, as the seeder does with IDs 1 to 6.
    /// </summary>
    public DoseUnitEntity(int id, string name, string symbol, string? description = null, bool isActive = true, int sortOrder = 0)
        : base(id)
    {
        Name = name;
        Symbol = symbol;
        Description = description;
        IsActive = isActive;
        SortOrder = sortOrder;
    }

    /// <summary>
    /// Overwrites all five fields, and omitted arguments reset to their defaults. For example,
    /// Update("Gray", "Gy") clears Description, marks the unit active and sets SortOrder to 0.
    /// </summary>
    public void Update(string name, string symbol, string? description = null, bool isActive = true, int sortOrder = 0)
    {
        Name = name;
        Symbol = symbol;
        Description = description;
        IsActive = isActive;
        SortOrder = sortOrder;
    }
}
