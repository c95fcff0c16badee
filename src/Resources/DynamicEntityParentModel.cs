using Abp.Domain.Entities.Auditing;

namespace Bpm.Resources
{
    /// <summary>
    /// Audited row that keeps its fields in a jsonb Document.
    /// </summary>
    public abstract class DynamicEntityParentModel : FullAuditedEntity
    {
        public int? TenantId { get; set; }

        public string Document { get; set; }
    }

    /// <summary>
    /// Shape of a query result row.
    /// </summary>
    public class ResourceDataModel
    {
        public string Document { get; set; }
    }
}
