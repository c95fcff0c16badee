/*
 * Shared helpers for the activity and task query managers. They turn the input's columns, groups,
 * filter, query rules and sort into SQL fragments, resolve definitions of joined tables, and run
 * the finished command as a counted page. State lives in the caller: the alias map that
 * PrepareTableNames extends and the others read, the aggregate-column map that SelectQuery fills
 * and FilterQuery reads, and the parameter list the filter builders append to. Callers therefore
 * call PrepareTableNames first, then SelectQuery, then FilterQuery.
 */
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
using Newtonsoft.Json;
using Npgsql;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// What the activity and task queries share: the joined tables' definitions, the select, filter and
    /// sort clauses, and one counted page.
    /// </summary>
    public abstract class WorkflowQueryManagerBase : BpmDomainServiceBase
    {
        protected readonly IDbContextProvider<BpmDbContext> _dbContextProvider;

        protected readonly IUnitOfWorkManager _unitOfWorkManager;

        protected readonly IResourceManager _resourceManager;

        protected readonly IResourceDefinitionManager _resourceDefinitionManager;

        /// <summary>
        /// The context is fetched from the provider on each access, so it belongs to the current
        /// unit of work, which must be active.
        /// </summary>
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

        /// <summary>
        /// EF Core runs the raw command as a subquery twice: once for Count and once with Skip and
        /// Take for the page. TotalCount therefore ignores paging; with 45 matching rows, skip 40
        /// and take 10 give TotalCount 45 and five items.
        /// </summary>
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

        /// <summary>
        /// "SELECT ... FROM ": the default document, or the asked columns with the groups; gives the
        /// GROUP BY clause and fills the aggregate columns that the filter reads.
        /// </summary>
        protected static string SelectQuery(bool buildObject, string jsonBuildObject, List<string> inputColumns, List<ResourceGroup> groups,
            Dictionary<string, ResourceKey> tableNames, Dictionary<string, string> aggrColumns, out string groupQuery)
        {
            // Requested columns are built only when the default document is off; with the default,
            // columns stays empty.
            string columns = string.Empty;
            if (!buildObject)
            {
                columns = ColumnBuilder.ColumnBuild(inputColumns, tableNames, ref aggrColumns);
            }

            groupQuery = string.Empty;
            // Groups replace the default document. buildObject is cleared, so the result is
            // jsonb_build_object over the requested columns plus the group columns, and the
            // partial jsonBuildObject with its join entries is dropped.
            if (groups != null && groups.Count > 0)
            {
                string groupsInSelect = GroupBuilder.GroupBuild(groups, tableNames, out groupQuery);
                columns = string.IsNullOrEmpty(columns) ? groupsInSelect : columns + "," + groupsInSelect;
                buildObject = false;
                // The keyword is prepended only here, so without groups groupQuery stays empty and
                // adds nothing to the command.
                groupQuery = " GROUP BY " + groupQuery;
            }

            // jsonBuildObject arrives without its closing parenthesis, which is added here. Either
            // way the single output column is named Document to match the keyless entity.
            string document = buildObject ? jsonBuildObject + ")" : $"jsonb_build_object({columns})";
            return $"SELECT {document} AS \"{nameof(ResourceDataModel.Document)}\" FROM ";
        }

        /// <summary>
        /// The filter and the query rules, each as " AND (...)".
        /// </summary>
        protected static string FilterQuery(object filter, ResourceQuery query, Dictionary<string, ResourceKey> tableNames,
            Dictionary<string, string> aggrColumns, string mainkeyAs, ref List<NpgsqlParameter> parameters)
        {
            string conditions = string.Empty;
            if (filter != null)
            {
                // The filter object is serialized back to JSON because FilterBuilder takes a JSON
                // string. A blank result adds no condition.
                string filterQuery = FilterBuilder.Convert(JsonConvert.SerializeObject(filter), tableNames, aggrColumns, false, mainkeyAs, ref parameters, null);
                if (!string.IsNullOrWhiteSpace(filterQuery))
                {
                    conditions = " AND (" + filterQuery + ")";
                }
            }

            if (query != null && query.Rules != null && query.Rules.Count > 0)
            {
                // Every condition begins with AND, so the caller's SQL must already contain a
                // WHERE.
                conditions += $" AND ({FilterQueryBuilder.Convert(query, tableNames, ref parameters)})";
            }
            return conditions;
        }

        protected static string OrderBy(List<SortDto> sorts, Dictionary<string, ResourceKey> tableNames)
        {
            // Sort terms are joined with commas in the given order, so two sorts give ORDER BY
            // a,b; no sorts give an empty string.
            return sorts != null && sorts.Count > 0
                ? "ORDER BY " + string.Join(",", sorts.Select(sort => SortBuilder.Convert(sort, tableNames)))
                : string.Empty;
        }

        /// <summary>
        /// Mutates and returns the same dictionary. For each join, the source alias is added before
        /// the target. An alias already present is kept, so the first key for an alias wins and its
        /// definition is loaded only once.
        /// </summary>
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
            // Only dynamic keys without an Id need a definition; mapped keys and keys already
            // holding an Id pass through unchanged.
            if (resourceKey.IsDynamic && !resourceKey.Id.HasValue)
            {
                var resource = await _resourceDefinitionManager.GetByKeyAsync(resourceKey.Key);
                if (resource == null)
                {
                    // The UserFriendlyException reaches the caller, and the example program prints
                    // its message and exits with 1.
                    throw new UserFriendlyException(L("ResourceNotFound{0}", resourceKey.Key));
                }
                resourceKey.Id = resource.Id;
            }
        }
    }
}
