using Abp.Domain.Entities;
using Bpm.Resources;

namespace Bpm.Workflow
{
    /// <summary>
    /// Row of table "WorkflowAppInstance": one started app with its document.
    /// </summary>
    public class WorkflowAppInstance : DynamicEntityParentModel
    {
        public string AppCode { get; set; }
    }

    /// <summary>
    /// Row of table "WorkflowProcessInstance".
    /// </summary>
    public class WorkflowProcessInstance : Entity
    {
    }
}
