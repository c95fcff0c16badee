/*
 * Builds and runs one raw PostgreSQL query that lists app instances for the current tenant, shaped
 * by an AppInput. Apps registers the main app-instance alias plus fixed "process" and
 * "processActivity" aliases. PrepareTableNames then adds an alias for each join endpoint and
 * resolves dynamic resources to definition ids. A single name-to-ResourceKey dictionary and one
 * growing parameter list are shared by the join, column, group, filter and sort builders, so every
 * builder must run after the aliases are registered. The parts are concatenated into one command,
 * counted, paged with Skip and Take, and returned as a PagedResultDto.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Abp.UI;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Bpm.Workflow;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Npgsql;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Apps
{
    public class AppQueryManager : BpmDomainServiceBase, IAppQueryManager
    {
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;

        private readonly IUnitOfWorkManager _unitOfWorkManager;

        private readonly IResourceManager _resourceManager;

        private readonly IResourceDefinitionManager _resourceDefinitionManager;

        /// <summary>
        /// Fetched from the provider each time it is used, so it belongs to whatever unit of work
        /// is active when Apps runs.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        public AppQueryManager(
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

        public async Task<PagedResultDto<DynamicEntityQuery>> Apps(AppInput input)
        {
            // The unit of work is needed so that Current.GetTenantId and the DbContext resolve
            // inside the same scope.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // Shared by reference with the join, filter and query builders, so parameter names
                // from every clause accumulate in this one list that is finally handed to
                // FromSqlRaw.
                var parameters = new List<NpgsqlParameter>();

                int? TenantId = _unitOfWorkManager.Current.GetTenantId();

                // When no key is given the default table name is used, and the AppCode condition
                // further down is skipped, so apps of every code are returned.
                var key = input.Key ?? "WorkflowAppInstance";
                // Returns the app code used for the AppCode parameter and, through mainkeyAs, the
                // SQL alias that every later clause uses for the app-instance table.
                var appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
                var activityInstanceAs = "processActivity";
                var processInstanceAs = "process";

                // The main key is marked dynamic but carries no Id, which is why the join loop
                // skips id resolution when the source is mainkeyAs.
                var mainKey = new ResourceKey { IsDynamic = true, TableName = "WorkflowAppInstance", Key = mainkeyAs };
                var processInstanceAsKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowProcessInstance", Key = processInstanceAs };
                var activityInstanceAsKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowActivityInstance", Key = activityInstanceAs };

                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs,mainKey },
                    { activityInstanceAs, activityInstanceAsKey },
                    { processInstanceAs, processInstanceAsKey },
                };

                var mainWhere = string.Empty;
                var buildObject = false;
                var jsonBuildObject = string.Empty;

                // Without explicit columns, one jsonb object is built per row from the app
                // document merged with its audit fields, plus a "process" object. The outer
                // jsonb_build_object is deliberately left open so each joined target can be
                // appended, and it is closed later by the lone ")" before the SELECT is assembled.
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    jsonBuildObject = $@"
                            jsonb_build_object (
                                '{mainkeyAs}',""{mainkeyAs}"".""{nameof(WorkflowAppInstance.Document)}"" || 
                                    jsonb_build_object('id', ""{mainkeyAs}"".""Id"")||
                                    jsonb_build_object('appCode', ""{mainkeyAs}"".""{nameof(WorkflowAppInstance.AppCode)}"")||
                                    jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{nameof(WorkflowAppInstance.CreationTime)}"")||
                                    jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{nameof(WorkflowAppInstance.CreatorUserId)}"")||
                                    jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{nameof(WorkflowAppInstance.LastModificationTime)}"")||
                                    jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""{nameof(WorkflowAppInstance.LastModifierUserId)}""),
                                'process',
                                    jsonb_build_object('id', ""{processInstanceAsKey.Key}"".""{nameof(WorkflowProcessInstance.Id)}"") || 
                                    jsonb_build_object('processGuid', ""{processInstanceAsKey.Key}"".""ProcessGuid"") || 
                                    jsonb_build_object('processState', ""{processInstanceAsKey.Key}"".""ProcessState"") || 
                                    jsonb_build_object('appName', ""{processInstanceAsKey.Key}"".""AppName"") || 
                                    jsonb_build_object('version', ""{processInstanceAsKey.Key}"".""Version""
                            )";//Retrieve all columns, if no column is defined for main key and related resources
                    buildObject = true;
                }

                string joins = string.Empty;
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Must run before the loop below, because the loop indexes tableNames by alias
                    // and a missing alias would throw KeyNotFoundException.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var tableName in tableNames)
                    {
                        Logger.Info("tableName.Key:" + tableName.Key);
                        Logger.Info("tableName.Value.Key:" + tableName.Value.Key);
                        Logger.Info("tableName.Value.TableName:" + tableName.Value.TableName);
                    }

                    foreach (ResourceJoin join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        // These lookups rely on GetKeyAs producing the same alias that GetKey
                        // returned in PrepareTableNames.
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        Logger.Info("mainkeyAs:" + mainkeyAs);
                        Logger.Info("sidKey.Key:" + sidKey.Key);
                        Logger.Info("tidKey.Key:" + tidKey.Key);
                        Logger.Info("join source is: IsDynamic:" + sidKey.IsDynamic.ToString());
                        Logger.Info("target is dynamic:" + tidKey.IsDynamic.ToString());
                        // Source ids are resolved only for dynamic resources that are not the main
                        // app table, which has no resource definition. PrepareTableNames normally
                        // sets the id already, so this only looks it up when the key came in
                        // without one.
                        if (!sidKey.Id.HasValue && sidKey.IsDynamic && !sidKey.Key.Equals(mainkeyAs))
                        {

                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key);
                            if (sourceResource == null)
                            {
                                throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                            }
                            sidKey.Id = sourceResource.Id;
                        }

                        if (!tidKey.Id.HasValue && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key);
                            if (targetResource == null)
                            {
                                throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                            }
                            tidKey.Id = targetResource.Id;
                        }

                        // With the default projection, each join target becomes another key in the
                        // open object: a dynamic target contributes its Document merged with its
                        // id, and a mapped target gets a projection from CommonHelper.
                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $@", '{tidKeyAs}', ""{tidKeyAs}"".""{nameof(DynamicEntityParentModel.Document)}"" || jsonb_build_object('id', ""{tidKeyAs}"".""Id"")";
                            else
                            {
                                jsonBuildObject += ", " + CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }

                        var extraJoinQuery = string.Empty;
                        // Rule parameters are added to the shared list, and the rule text is ANDed
                        // into this join's own ON condition rather than into the WHERE clause.
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }

                        // The join builder is chosen by the kind of target (dynamic or mapped) and
                        // the kind of source (the app instance itself, dynamic or mapped). For
                        // example, a mapped target whose source alias equals mainkeyAs uses
                        // AppJoinQueryBuilder with the tenant id, while a dynamic target with a
                        // dynamic non-main source needs both resource ids.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                            {
                                if (sidKeyAs.Equals(mainkeyAs))
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsAppInstance(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                else
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKeyAs.Equals(mainkeyAs))
                            {
                                joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                if (sidKey.IsDynamic)
                                {
                                    Logger.Info("target is static source is dynamic.. this should print" + sidKey.Id.ToString());

                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId,
                                    sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                }
                                else
                                {
                                    joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId,
                                    tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                                }
                            }

                        }
                    }
                }

                // Always added after the caller's joins. Because it is an INNER JOIN, app
                // instances without a process instance row are excluded from both the count and
                // the page.
                joins += $@" INNER JOIN ""WorkflowProcessInstance"" as ""{processInstanceAsKey.Key}"" on ""{processInstanceAsKey.Key}"".""AppInstanceId"" = ""{mainkeyAs}"".""Id"" ";


                string columns = string.Empty;

                var aggrColumns = new Dictionary<string, string>();
                // Explicit columns are converted here, and ColumnBuilder fills aggrColumns so that
                // FilterBuilder can later resolve aggregate column names.
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                string groupsInSelect = string.Empty;
                string groupQuery = string.Empty;
                // Grouping always switches to the column-list projection, because the default
                // document object is not grouped. Group expressions are appended to the selected
                // columns and the GROUP BY text comes back through groupQuery.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);
                    if (string.IsNullOrEmpty(columns))
                    {
                        columns = groupsInSelect;
                    }
                    else
                    {
                        columns += "," + groupsInSelect;
                    }
                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }

                // The activity projection is added to both candidate projections because which of
                // them is used is only decided below.
                if (input.IncludeActivities.HasValue && input.IncludeActivities.Value)
                {
                    var activitySelectQuery = CommonHelper.GetJsonBuildObjectActivities(activityInstanceAs, mainkeyAs);
                    jsonBuildObject += ", " + activitySelectQuery;
                    columns += "," + activitySelectQuery;
                }

                jsonBuildObject += ")";
                var selectQuery = "SELECT ";
                if (buildObject)
                {
                    selectQuery += jsonBuildObject + $" AS \"{nameof(ResourceDataModel.Document)}\" FROM ";
                }
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{nameof(ResourceDataModel.Document)}\" FROM ";

                // Rows are limited to the current tenant, where a null TenantId means the host,
                // and soft-deleted app instances are excluded.
                if (!TenantId.HasValue)
                    mainWhere = $" WHERE \"{mainkeyAs}\".\"{nameof(DynamicEntityParentModel.TenantId)}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                else
                    mainWhere = $" WHERE \"{mainkeyAs}\".\"{nameof(DynamicEntityParentModel.TenantId)}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false ";

                // The check uses input.Key rather than key, so the default key adds no AppCode
                // condition.
                if (!string.IsNullOrEmpty(input.Key))
                {
                    mainWhere += $"AND \"{mainkeyAs}\".\"AppCode\"=@mainAppCode";
                    parameters.Add(new NpgsqlParameter("mainAppCode", appCode));
                }

                if (input.ProcessState.HasValue)
                {
                    mainWhere += $" AND \"{processInstanceAsKey.Key}\".\"ProcessState\" = {(int)input.ProcessState.Value} ";
                }

                // Keeps only app instances for which the given user created at least one
                // WorkflowTasks row.
                if (input.ParticipantUserId.HasValue)
                    mainWhere += $" AND \"{mainkeyAs}\".\"Id\" IN (SELECT \"AppInstanceId\" FROM \"WorkflowTasks\" WHERE \"WorkflowTasks\".\"CreatorUserId\" = {input.ParticipantUserId}  ) ";

                selectQuery += $"\"{mainKey.TableName}\" AS \"{mainkeyAs}\"";

                string filter = string.Empty;

                // The free-form filter is serialized to JSON before FilterBuilder parses it. An
                // empty result adds nothing, otherwise it is ANDed after the main WHERE
                // conditions.
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters, null);
                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }

                }

                // Structured query rules are ANDed on top of any filter and share the same
                // parameter list.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    StringBuilder filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                    filter += $" AND ({filterQuery})";
                }

                string orderBy = string.Empty;
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    bool first = true;

                    // The first entry starts the clause and later ones are comma-separated. For
                    // example, two sort entries give "ORDER BY <first>,<second>".
                    foreach (var sort in input.Sort)
                    {
                        if (first)
                            orderBy = "ORDER BY ";
                        else
                            orderBy += ",";

                        orderBy += SortBuilder.Convert(sort, tableNames);
                        first = false;
                    }
                }

                // The parts must stay in this order: select with FROM, joins, WHERE, filters,
                // GROUP BY, ORDER BY. The filters start with " AND", so they depend on mainWhere
                // always opening the WHERE clause.
                var command = $"{selectQuery} {joins} {mainWhere} {filter} {groupQuery} {orderBy}";
                Logger.Info("command app command:22:>" + command);

                var contextQuery = DbContext.DynamicEntitiesQuery
                    .FromSqlRaw(command, parameters.ToArray());

                // The total is counted on the unpaged raw query, so it reflects all matching rows
                // before Skip and Take.
                var resourceCount = contextQuery.Count();

                var resources = await contextQuery
                        .Skip(input.Skip)
                        .Take(input.Take)
                        .ToListAsync();

                return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
            });
        }

        /// <summary>
        /// Registers an alias for both endpoints of every join, skipping aliases that are already
        /// present, so joins that reuse a table share one entry. Dynamic resources without an id
        /// are resolved through the definition manager, and an unknown key throws
        /// UserFriendlyException. The dictionary passed in is changed in place and also returned.
        /// </summary>
        private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins, Dictionary<string, ResourceKey> tableNames)
        {
            foreach (var join in joins)
            {
                var sidKey = CommonHelper.GetKey(join.Sid, out string sidKeyAs);
                if (!tableNames.ContainsKey(sidKeyAs))
                {
                    if (sidKey.IsDynamic && !sidKey.Id.HasValue)
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key);
                        if (sourceResource == null)
                        {
                            throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));
                        }
                        sidKey.Id = sourceResource.Id;
                    }

                    tableNames.Add(sidKeyAs, sidKey);
                }

                var tidKey = CommonHelper.GetKey(join.Tid, out string tidKeyAs);
                if (!tableNames.ContainsKey(tidKeyAs))
                {
                    if (tidKey.IsDynamic && !tidKey.Id.HasValue)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key);
                        if (targetResource == null)
                        {
                            throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));
                        }

                        tidKey.Id = targetResource.Id;
                    }

                    tableNames.Add(tidKeyAs, tidKey);
                }
            }
            return tableNames;
        }
    }
}
