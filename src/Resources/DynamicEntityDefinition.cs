using Abp.Domain.Entities;

namespace Bpm.Resources
{
    /// <summary>
    /// Row of table "DynamicEntityDefinitions": a resource key of a tenant (or of the host).
    /// </summary>
    public class DynamicEntityDefinition : Entity
    {
        public string Key { get; set; }

        public int? TenantId { get; set; }
    }
}
