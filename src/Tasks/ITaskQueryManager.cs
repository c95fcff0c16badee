/*
 * Declares one asynchronous query that maps a TaskInput to a paged DynamicEntityQuery result.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Bpm.Resource;

namespace Bpm.DynamicQL.Tasks
{
    public interface ITaskQueryManager
    {
        Task<PagedResultDto<DynamicEntityQuery>> Tasks(TaskInput input);
    }
}
