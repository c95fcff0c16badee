/*
 * Declares one asynchronous query that maps an ActivityInput to a paged DynamicEntityQuery result.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Bpm.Resource;

namespace Bpm.DynamicQL.Activities
{
    public interface IActivityQueryManager
    {
        Task<PagedResultDto<DynamicEntityQuery>> Activities(ActivityInput input);
    }
}
