using Bpm.Resources;

namespace Bpm.Workflow.DynamicEntities
{
    /// <summary>
    /// Row of table "DynamicEntity": one document of a resource definition.
    /// </summary>
    public class DynamicEntity : DynamicEntityParentModel
    {
        public int DynamicEntityDefinitionId { get; set; }

        public bool IsCommon { get; set; }

        public string AppCode { get; set; }
    }
}
