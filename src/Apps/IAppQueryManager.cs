/*
 * Declares one asynchronous query that maps an AppInput to a paged DynamicEntityQuery result.
 */
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Bpm.Resource;

namespace Bpm.DynamicQL.Apps
{
    public interface IAppQueryManager
    {
        Task<PagedResultDto<DynamicEntityQuery>> Apps(AppInput input);
    }
}
