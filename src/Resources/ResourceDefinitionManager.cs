/*
 * Looks up a dynamic entity definition by key for the query managers, which call it while
 * resolving join aliases inside their unit of work.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Bpm.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Bpm.Resources
{
    public interface IResourceDefinitionManager
    {
        Task<DynamicEntityDefinition> GetByKeyAsync(string key);
    }

    public class ResourceDefinitionManager : BpmDomainServiceBase, IResourceDefinitionManager
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public ResourceDefinitionManager(IDbContextProvider<BpmDbContext> dbContextProvider, IUnitOfWorkManager unitOfWorkManager)
        {
            _dbContextProvider = dbContextProvider;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// The definition with that key in the unit of work's tenant, or in any tenant while the
        /// MayHaveTenant filter is disabled; null when there is none.
        /// </summary>
        public async Task<DynamicEntityDefinition> GetByKeyAsync(string key)
        {
            // A unit of work must be active here; the query managers call this inside
            // WithUnitOfWorkAsync.
            var tenantId = _unitOfWorkManager.Current.GetTenantId();
            var anyTenant = !_unitOfWorkManager.Current.IsFilterEnabled(AbpDataFilters.MayHaveTenant);

            // BpmDbContext defines no query filter, so the tenant test is written here, and under
            // EF Core's null semantics a null tenantId matches host rows. Ordering by Id makes the
            // lowest Id win when several definitions share the key.
            return await _dbContextProvider.GetDbContext().DynamicEntityDefinitions
                .Where(definition => definition.Key == key && (anyTenant || definition.TenantId == tenantId))
                .OrderBy(definition => definition.Id)
                .FirstOrDefaultAsync();
        }
    }
}
