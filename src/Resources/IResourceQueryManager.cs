/*
 * Declares four asynchronous resource queries, each returning a paged DynamicEntityQuery result;
 * two take ResourceInput and two take TenantResourceInput.
 */
using Abp.Application.Services.Dto;
using Bpm.Resource;
using Bpm.DynamicQL.InputDto;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources
{
    public interface IResourceQueryManager
    {
        Task<PagedResultDto<DynamicEntityQuery>> Resources(ResourceInput input);

        Task<PagedResultDto<DynamicEntityQuery>> DeletedResources(ResourceInput input);
        /// <summary>
        /// Both tenant queries take the same TenantResourceInput shape.
        /// </summary>
        Task<PagedResultDto<DynamicEntityQuery>> TenantResources(TenantResourceInput input);
        Task<PagedResultDto<DynamicEntityQuery>> TenantResourcesFromHost(TenantResourceInput input);
    }
}
