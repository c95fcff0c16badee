using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.UI;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// What the activity and task queries share: the joined tables' definitions and one counted page.
    /// </summary>
    public abstract class WorkflowQueryManagerBase : BpmDomainServiceBase
    {
        protected readonly IDbContextProvider<BpmDbContext> _dbContextProvider;

        protected readonly IUnitOfWorkManager _unitOfWorkManager;

        protected readonly IResourceManager _resourceManager;

        protected readonly IResourceDefinitionManager _resourceDefinitionManager;

        protected BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        protected WorkflowQueryManagerBase(
            IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            IResourceDefinitionManager resourceDefinitionManager
            )
        {
            _resourceManager = resourceManager;
            _unitOfWorkManager = unitOfWorkManager;
            _dbContextProvider = dbContextProvider;
            _resourceDefinitionManager = resourceDefinitionManager;
        }

        protected async Task<PagedResultDto<DynamicEntityQuery>> PageAsync(string command, List<NpgsqlParameter> parameters, int skip, int take)
        {
            var contextQuery = DbContext.DynamicEntitiesQuery
                .FromSqlRaw(command, parameters.ToArray());

            var resourceCount = contextQuery.Count();

            var resources = await contextQuery
                    .Skip(skip)
                    .Take(take)
                    .ToListAsync();

            return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
        }

        protected async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
        {
            foreach (var join in joins)
            {
                var sidKey = CommonHelper.GetKey(join.Sid, out string sidKeyAs);
                if (!tableNames.ContainsKey(sidKeyAs))
                {
                    await SetDefinitionId(sidKey);
                    tableNames.Add(sidKeyAs, sidKey);
                }

                var tidKey = CommonHelper.GetKey(join.Tid, out string tidKeyAs);
                if (!tableNames.ContainsKey(tidKeyAs))
                {
                    await SetDefinitionId(tidKey);
                    tableNames.Add(tidKeyAs, tidKey);
                }
            }
            return tableNames;
        }

        private async Task SetDefinitionId(ResourceKey resourceKey)
        {
            if (resourceKey.IsDynamic && !resourceKey.Id.HasValue)
            {
                var resource = await _resourceDefinitionManager.GetByKeyAsync(resourceKey.Key);
                if (resource == null)
                {
                    throw new UserFriendlyException(L("ResourceNotFound{0}", resourceKey.Key));
                }
                resourceKey.Id = resource.Id;
            }
        }
    }
}
