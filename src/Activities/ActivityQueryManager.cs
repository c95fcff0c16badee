/*
 * Builds and runs one paged PostgreSQL query over workflow app instances, each row paired with its
 * activity instance and that activity's process instance. It runs inside a unit of work whose
 * tenant decides which rows count. The select, custom joins, fixed joins, WHERE conditions,
 * filter, grouping and sort are built as strings in that order and joined into one command. The
 * conditions added here pass their values as NpgsqlParameters in one list that the builders also
 * append to. Aliases map to ResourceKey entries in tableNames, which PrepareTableNames extends and
 * every builder reads.
 */
using Abp.Application.Services.Dto;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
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

namespace Bpm.DynamicQL.Activities
{
    public class ActivityQueryManager : WorkflowQueryManagerBase, IActivityQueryManager
    {
        public ActivityQueryManager(
            IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            IResourceDefinitionManager resourceDefinitionManager
            )
            : base(dbContextProvider, unitOfWorkManager, resourceManager, resourceDefinitionManager)
        {
        }

        public async Task<PagedResultDto<DynamicEntityQuery>> Activities(ActivityInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var parameters = new List<NpgsqlParameter>();

                // The tenant comes from the current unit of work, so whatever tenant the unit of
                // work runs under is the one filtered on; null means the host.
                int? TenantId = _unitOfWorkManager.Current.GetTenantId();

                // With no key, the main alias derives from the plain table name. No AppCode
                // condition is added later, because that check reads input.Key, not key.
                var key = input.Key ?? "WorkflowAppInstance";
                // GetAlternateTableName returns the app code used in the AppCode condition and
                // gives the main table's alias through mainkeyAs.
                var appCode = CommonHelper.GetAlternateTableName(key, out string mainkeyAs);
                var activityInstanceAs = "processActivity";
                var processInstanceAs = "process";

                // The main key is marked dynamic but gets no definition Id: its alias is already
                // in tableNames, so PrepareTableNames never looks it up. That is why joins whose
                // source is the main alias take builders that need no source Id.
                var mainKey = new ResourceKey { IsDynamic = true, TableName = "WorkflowAppInstance", Key = mainkeyAs };
                var activityInstanceAsKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowActivityInstance", Key = activityInstanceAs };
                var processInstanceAsKey = new ResourceKey { IsDynamic = false, TableName = "WorkflowProcessInstance", Key = processInstanceAs };

                // Seeded with the three fixed aliases so custom joins can refer to them.
                // PrepareTableNames keeps the first entry for an alias, so these are never
                // replaced.
                var tableNames = new Dictionary<string, ResourceKey>
                {
                    { mainkeyAs, mainKey },
                    { activityInstanceAs, activityInstanceAsKey },
                    { processInstanceAs, processInstanceAsKey },
                };

                var mainWhere = string.Empty;
                var buildObject = false;
                var jsonBuildObject = string.Empty;

                // Without requested columns, the document is built from activity and app-instance
                // fields and then extended per join. The string is left open, and SelectQuery adds
                // the closing parenthesis.
                if (input.Columns == null || input.Columns.Count == 0)
                {
                    jsonBuildObject = "jsonb_build_object(" + CommonHelper.GetJsonBuildObjectActivity(activityInstanceAs) + ", " + CommonHelper.GetJsonBuildObjectAppInstance(mainkeyAs);
                    buildObject = true;
                }

                string joins = string.Empty;
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // This must run before the loop: it resolves every source and target alias,
                    // loads definition Ids for dynamic ones, and throws UserFriendlyException for
                    // an unknown dynamic key.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);

                    foreach (ResourceJoin join in input.Joins)
                    {
                        var tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        var sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        // The indexer throws KeyNotFoundException when an alias is not in
                        // tableNames.
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        if (buildObject)
                        {
                            // A dynamic target's entry is its jsonb Document merged with its Id.
                            // For a Document {"name":"a"} and Id 7, the entry under the alias is
                            // {"name":"a","id":7}.
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $@", '{tidKeyAs}', ""{tidKeyAs}"".""{nameof(DynamicEntityParentModel.Document)}"" || jsonb_build_object('id', ""{tidKeyAs}"".""Id"")";
                            else
                            {
                                jsonBuildObject += ", " + CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }

                        // The join's own rules become an extra ON condition, and their values go
                        // into the same parameter list as the WHERE values.
                        var extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }

                        // One of five builders is chosen by whether the target and source are
                        // dynamic and whether the source is the main alias. Id.Value assumes the
                        // dynamic key got its Id from PrepareTableNames.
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
                            // The main alias is checked before sidKey.IsDynamic because the main
                            // key is dynamic without an Id, and only the app builder does without
                            // a source Id.
                            if (sidKeyAs.Equals(mainkeyAs))
                            {
                                joins += AppJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceApp(TenantId, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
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
                }

                // These fixed inner joins come after the custom joins. They keep only app
                // instances that have an activity instance with a process instance, and an app
                // instance with several activities yields one row per activity.
                joins += $@" INNER JOIN ""{activityInstanceAsKey.TableName}"" AS ""{activityInstanceAs}"" ON ""{activityInstanceAs}"".""AppInstanceId"" = ""{mainkeyAs}"".""Id"" ";
                joins += $@" INNER JOIN ""{processInstanceAsKey.TableName}"" AS ""{processInstanceAs}"" ON ""{processInstanceAs}"".""Id"" = ""{activityInstanceAs}"".""ProcessInstanceId"" ";

                var aggrColumns = new Dictionary<string, string>();
                // This must come after the join loop, which has finished extending
                // jsonBuildObject. It fills aggrColumns for FilterQuery.
                var selectQuery = SelectQuery(buildObject, jsonBuildObject, input.Columns, input.Group, tableNames, aggrColumns, out var groupQuery);

                // The host case uses IS NULL because an equality with a null parameter would match
                // no row.
                if (!TenantId.HasValue)
                    mainWhere = $" WHERE \"{mainkeyAs}\".\"{nameof(DynamicEntityParentModel.TenantId)}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                else
                {
                    mainWhere = $" WHERE \"{mainkeyAs}\".\"{nameof(DynamicEntityParentModel.TenantId)}\"=@tenantId AND \"{mainkeyAs}\".\"IsDeleted\"=false ";
                    parameters.Add(new NpgsqlParameter("tenantId", TenantId.Value));
                }
                // Soft-deleted activities are excluded; the process instance gets no such
                // condition.
                mainWhere += $" AND \"{activityInstanceAs}\".\"IsDeleted\"=false ";

                // This checks input.Key, so the defaulted key adds no AppCode condition.
                if (!string.IsNullOrEmpty(input.Key))
                {
                    mainWhere += $" AND \"{mainkeyAs}\".\"AppCode\"=@mainAppCode";
                    parameters.Add(new NpgsqlParameter("mainAppCode", appCode));
                }

                if (input.ActivityState.HasValue)
                {
                    mainWhere += $" AND \"{activityInstanceAs}\".\"ActivityState\" = @activityState";
                    // Enum values are sent as int parameters.
                    parameters.Add(new NpgsqlParameter("activityState", (int)input.ActivityState.Value));
                }

                if (input.ActivityType.HasValue)
                {
                    mainWhere += $" AND \"{activityInstanceAs}\".\"ActivityType\" = @activityType";
                    parameters.Add(new NpgsqlParameter("activityType", (int)input.ActivityType.Value));
                }

                if (!string.IsNullOrEmpty(input.ActivityCode))
                {
                    mainWhere += $" AND \"{activityInstanceAs}\".\"ActivityCode\" = @activityCode";
                    parameters.Add(new NpgsqlParameter("activityCode", input.ActivityCode));
                }

                if (!string.IsNullOrEmpty(input.ActivityGuid))
                {
                    mainWhere += $" AND \"{activityInstanceAs}\".\"ActivityGuid\" = @activityGuid";
                    parameters.Add(new NpgsqlParameter("activityGuid", input.ActivityGuid));
                }

                if (input.ProcessState.HasValue)
                {
                    mainWhere += $" AND \"{processInstanceAs}\".\"ProcessState\" = @processState";
                    parameters.Add(new NpgsqlParameter("processState", (int)input.ProcessState.Value));
                }

                if (input.ParticipantUserId.HasValue)
                {
                    // Keeps app instances in which the user created at least one task.
                    mainWhere += $" AND \"{mainkeyAs}\".\"Id\" IN (SELECT \"AppInstanceId\" FROM \"WorkflowTasks\" WHERE \"WorkflowTasks\".\"CreatorUserId\" = @participantUserId) ";
                    parameters.Add(new NpgsqlParameter("participantUserId", input.ParticipantUserId.Value));
                }

                if (input.AssignedToUserId.HasValue)
                {
                    // AssignedToUserIds is an array column, and ANY matches when the id is one of
                    // its elements.
                    mainWhere += $" AND @assignedToUserId = ANY(\"{activityInstanceAs}\".\"AssignedToUserIds\")";
                    parameters.Add(new NpgsqlParameter("assignedToUserId", input.AssignedToUserId.Value));
                }

                // SelectQuery ends with FROM, so the main table goes right after it and before the
                // joins.
                selectQuery += $"\"{mainKey.TableName}\" AS \"{mainkeyAs}\"";

                // The filter's conditions start with AND, which relies on mainWhere having opened
                // the WHERE clause in both tenant branches.
                var filter = FilterQuery(input.Filter, input.Query, tableNames, aggrColumns, mainkeyAs, ref parameters);
                var orderBy = OrderBy(input.Sort, tableNames);

                // Order matters: joins come before WHERE, the filter's AND conditions follow
                // mainWhere, and GROUP BY comes before ORDER BY.
                var command = $"{selectQuery} {joins} {mainWhere} {filter} {groupQuery} {orderBy}";
                // Only the SQL text is logged; parameter values are not part of it.
                Logger.Debug("activities command: " + command);

                // Skip and Take must hold values here, since .Value throws on null.
                return await PageAsync(command, parameters, input.Skip.Value, input.Take.Value);
            });
        }
    }
}
