/*
 * Builds and runs one paged PostgreSQL query over workflow tasks, each joined to its activity
 * instance, process instance, creating user and that user's tenant. It runs inside a unit of work
 * whose tenant decides which rows count. Unlike the activity query, the fixed joins come first and
 * the custom joins are appended. Joins whose source is the task alias go through task-specific
 * builders that take the tenant and app code. The select, filter, grouping, sort and paging come
 * from the base class helpers, sharing one parameter list.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.Extensions;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Npgsql;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Tasks
{
    public class TaskQueryManager : WorkflowQueryManagerBase, ITaskQueryManager
    {
        public TaskQueryManager(
            IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            IResourceDefinitionManager resourceDefinitionManager
            )
            : base(dbContextProvider, unitOfWorkManager, resourceManager, resourceDefinitionManager)
        {
        }

        public async Task<PagedResultDto<DynamicEntityQuery>> Tasks(TaskInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var parameters = new List<NpgsqlParameter>();

                int? TenantId = _unitOfWorkManager.Current.GetTenantId();

                // A blank key leaves appCode null, so no AppCode condition is added and the task
                // join builders receive null. The alias from GetAlternateTableName is discarded
                // because the task alias is fixed.
                var appCode = input.Key.IsNullOrWhiteSpace() ? null : CommonHelper.GetAlternateTableName(input.Key, out _);
                var mainkeyAs = "processTask";
                var activityInstanceAs = "processActivity";
                var processInstanceAs = "process";

                // The main key is mapped, not dynamic, so it never needs a definition lookup.
                var mainKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowTasks", Key = mainkeyAs };
                var activityInstanceAsKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowActivityInstance", Key = activityInstanceAs };
                var processInstanceAsKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowProcessInstance", Key = processInstanceAs };

                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs, mainKey },
                    { activityInstanceAs, activityInstanceAsKey },
                    { processInstanceAs, processInstanceAsKey },
                };

                var mainWhere = string.Empty;
                var buildObject = false;
                var jsonBuildObject = string.Empty;

                if (input.Columns == null || input.Columns.Count == 0)
                {
                    // The document starts from task and activity fields and is left open for join
                    // entries; SelectQuery closes it.
                    jsonBuildObject = "jsonb_build_object(" + CommonHelper.GetJsonBuildObjectTask(mainkeyAs, activityInstanceAs);
                    buildObject = true;
                }

                // The user and tenant joins are LEFT, so tasks without a matching creator or
                // tenant row are still returned. The activity and process joins are INNER and drop
                // tasks missing either.
                string joins = $@" INNER JOIN ""{activityInstanceAsKey.TableName}"" AS ""{activityInstanceAs}"" ON ""{activityInstanceAs}"".""Id"" = ""{mainkeyAs}"".""ActivityInstanceId"" " +
                    $@" INNER JOIN ""{processInstanceAsKey.TableName}"" AS ""{processInstanceAs}"" ON ""{processInstanceAs}"".""Id"" = ""{activityInstanceAs}"".""ProcessInstanceId"" " +
                    $@" LEFT JOIN ""BpmUsers"" ON ""BpmUsers"".""Id"" = ""{mainkeyAs}"".""CreatorUserId"" " +
                    $@" LEFT JOIN ""BpmTenants"" ON ""BpmTenants"".""Id"" = ""BpmUsers"".""TenantId"" ";
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // This must run before the loop so that every source and target alias is in
                    // tableNames, with dynamic ones carrying their definition Id.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);

                    foreach (ResourceJoin join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $@", '{tidKeyAs}', ""{tidKeyAs}"".""{nameof(DynamicEntityParentModel.Document)}"" || jsonb_build_object('id', ""{tidKeyAs}"".""Id"")";
                            else
                            {
                                jsonBuildObject += ", " + CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }

                        // Joins from the task alias use the task builders, which take the tenant
                        // and app code instead of a source Id. The continue skips the join's own
                        // Query rules, so those rules are never converted or added to the
                        // parameters for such joins.
                        if (sidKeyAs.Equals(mainkeyAs))
                        {
                            if (tidKey.IsDynamic)
                                joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsProcessTask(TenantId, appCode, tidKey.Id.Value, tidKeyAs, sidKeyAs, join);
                            else
                                joins += TaskJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsProcessTask(TenantId, appCode, tidKey.Key, tidKeyAs, sidKeyAs, join);
                            continue;
                        }

                        // For other sources, the join's own rules become an extra ON condition,
                        // and their values are appended to the shared parameter list.
                        var extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }

                        // For other sources, the four generic builders are chosen by whether the
                        // target and source are dynamic. Id.Value relies on PrepareTableNames
                        // having loaded the Id.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else if (sidKey.IsDynamic)
                        {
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

                var aggrColumns = new Dictionary<string, string>();
                var selectQuery = SelectQuery(buildObject, jsonBuildObject, input.Columns, input.Group, tableNames, aggrColumns, out var groupQuery);

                // The host case uses IS NULL because an equality with a null parameter would match
                // no row.
                if (!TenantId.HasValue)
                    mainWhere = $" WHERE \"{mainkeyAs}\".\"TenantId\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                else
                {
                    mainWhere = $" WHERE \"{mainkeyAs}\".\"TenantId\"=@tenantId AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                    parameters.Add(new NpgsqlParameter("tenantId", TenantId.Value));
                }

                // Filters on the task's own AppCode column.
                if (appCode != null)
                {
                    mainWhere += $" AND \"{mainkeyAs}\".\"AppCode\"=@mainAppCode";
                    parameters.Add(new NpgsqlParameter("mainAppCode", appCode));
                }

                if (input.TaskState.HasValue)
                {
                    mainWhere += $" AND \"{mainkeyAs}\".\"TaskState\" = @taskState";
                    // Enum values are sent as int parameters.
                    parameters.Add(new NpgsqlParameter("taskState", (int)input.TaskState.Value));
                }

                // ActivityGuid is matched on the task row, not on the activity row.
                if (!string.IsNullOrEmpty(input.ActivityGuid))
                {
                    mainWhere += $" AND \"{mainkeyAs}\".\"ActivityGuid\" = @activityGuid";
                    parameters.Add(new NpgsqlParameter("activityGuid", input.ActivityGuid));
                }

                // Matches the single AssignedToUserId column of the task.
                if (input.AssignedUserId.HasValue)
                {
                    mainWhere += $" AND \"{mainkeyAs}\".\"AssignedToUserId\" = @assignedUserId";
                    parameters.Add(new NpgsqlParameter("assignedUserId", input.AssignedUserId.Value));
                }

                // Activity state and code are checked on the joined activity instance.
                if (input.ActivityState.HasValue)
                {
                    mainWhere += $" AND \"{activityInstanceAs}\".\"ActivityState\" = @activityState";
                    parameters.Add(new NpgsqlParameter("activityState", (int)input.ActivityState.Value));
                }

                if (!string.IsNullOrEmpty(input.ActivityCode))
                {
                    mainWhere += $" AND \"{activityInstanceAs}\".\"ActivityCode\" = @activityCode";
                    parameters.Add(new NpgsqlParameter("activityCode", input.ActivityCode));
                }

                if (input.ProcessState.HasValue)
                {
                    mainWhere += $" AND \"{processInstanceAs}\".\"ProcessState\" = @processState";
                    parameters.Add(new NpgsqlParameter("processState", (int)input.ProcessState.Value));
                }

                // SelectQuery ends with FROM, so the main table goes right after it and before the
                // joins.
                selectQuery += $"\"{mainKey.TableName}\" AS \"{mainkeyAs}\"";

                // The filter's AND conditions rely on mainWhere having opened the WHERE clause in
                // both tenant branches.
                var filter = FilterQuery(input.Filter, input.Query, tableNames, aggrColumns, mainkeyAs, ref parameters);
                var orderBy = OrderBy(input.Sort, tableNames);

                var command = $"{selectQuery} {joins} {mainWhere} {filter} {groupQuery} {orderBy}";
                Logger.Debug("tasks command: " + command);

                // Skip and Take must hold values here, since .Value throws on null.
                return await PageAsync(command, parameters, input.Skip.Value, input.Take.Value);
            });
        }
    }
}
