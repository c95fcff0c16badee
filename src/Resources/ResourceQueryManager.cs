/*
 * Builds one raw PostgreSQL SELECT per call from a resource query input, runs it through EF Core
 * and returns one page of JSON documents together with the total row count. Each public method
 * follows the same path. It resolves the main key and its alias into a table-name map and
 * registers every joined alias through PrepareTableNames. It then assembles the select list,
 * joins, tenant and soft-delete WHERE, filters, GROUP BY, HAVING and ORDER BY as strings, binds
 * the collected Npgsql parameters and applies Count and Skip/Take. The methods differ only in
 * which rows they admit: live rows of the current tenant, deleted rows, rows of a chosen tenant,
 * or rows across all tenants for the host. Every call runs inside a unit of work, because the
 * DbContext and the tenant are read from it.
 */
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Abp.UI;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.DynamicQL.Utils;
using Bpm.EntityFrameworkCore;
using Bpm.Resource;
using Bpm.Resources;
using Castle.Core.Logging;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Bpm.DynamicQL.Resources
{
    /// <summary>
    /// Domain service with no per-request state of its own: every query is built entirely from
    /// locals of the calling method. The only members shared between the public methods are the
    /// injected managers and PrepareTableNames.
    /// </summary>
    public class ResourceQueryManager : BpmDomainServiceBase, IResourceQueryManager
    {
        /// <summary>
        /// Resolves the EF Core context bound to the active unit of work; it is read through the
        /// DbContext property rather than kept.
        /// </summary>
        private readonly IDbContextProvider<BpmDbContext> _dbContextProvider;
        /// <summary>
        /// Used to open the unit of work each query runs in, and to read or change the current
        /// tenant and the MayHaveTenant data filter.
        /// </summary>
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly IResourceManager _resourceManager;
        /// <summary>
        /// Finds dynamic resource definitions by key. The Id it returns is what dynamic rows are
        /// filtered and joined on.
        /// </summary>
        private readonly IResourceDefinitionManager _resourceDefinitionManager;

        /// <summary>
        /// Resolved again on every access, so it is only valid inside a unit of work; each method
        /// reads it within its WithUnitOfWorkAsync body.
        /// </summary>
        private BpmDbContext DbContext => _dbContextProvider.GetDbContext();

        public ResourceQueryManager(IDbContextProvider<BpmDbContext> dbContextProvider,
            IUnitOfWorkManager unitOfWorkManager,
            IResourceManager resourceManager,
            IResourceDefinitionManager resourceDefinitionManager)
        {
            _resourceManager = resourceManager;
            _unitOfWorkManager = unitOfWorkManager;
            _dbContextProvider = dbContextProvider;
            _resourceDefinitionManager = resourceDefinitionManager;
        }

        /// <summary>
        /// Returns live, non-deleted rows of one resource for the current tenant, plus rows marked
        /// common. The result holds the full match count and the page picked by input.Skip and
        /// input.Take. With no columns requested, each row comes back as one jsonb object keyed by
        /// table alias; with columns or grouping, the caller's column list shapes the object
        /// instead.
        /// </summary>
        public async Task<PagedResultDto<DynamicEntityQuery>> Resources(ResourceInput input)
        {
            // The whole build and both database reads happen inside this lambda. That way
            // GetTenantId, the definition lookups and DbContext all see the same unit of work.
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {

                // Every filter builder appends to this list by ref, and the whole list is bound to
                // the command at the end. Parameters from join rules come first, then the main
                // filter, then the query rules.
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
                // Null means the host. A value is interpolated directly into the WHERE text below.
                var TenantId = _unitOfWorkManager.Current.GetTenantId();

                // A null key stops the request before any lookup or SQL is built.
                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");

                string mainkeyAs;
                // GetKey yields the ResourceKey and, through the out argument, the alias. The
                // alias is used as the SQL table alias and as the map key that every builder
                // resolves fields through.
                var mainKey = CommonHelper.GetKey(input.Key, out mainkeyAs);
                // Maps alias to ResourceKey. Columns, filters, groups and sorts resolve their
                // field references through this map, so every alias they can name has to be
                // present before they run.
                var tableNames = new Dictionary<string, ResourceKey> { { mainkeyAs, mainKey } };

                string mainWhere = String.Empty;
                // Dynamic resources share one table and are told apart by definition id, so that
                // id must be known before the WHERE is written. Mapped resources have their own
                // table and need no lookup.
                if (mainKey.IsDynamic)
                {
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                        throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));

                    // An unknown key has already thrown above, so Id is set here and the WHERE
                    // below can interpolate it.
                    mainKey.Id = mainResource.Id;
                    // Writing the key back keeps the map entry in step even if ResourceKey is a
                    // value type, since the local would then be a copy.
                    tableNames[mainkeyAs] = mainKey;
                }

                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                // No column list: every row is returned as one jsonb object. It starts with the
                // main alias, and each join's target adds a further key.
                if ((input.Columns == null || input.Columns.Count == 0))
                {
                    // The dynamic document column is merged with || with the system columns. For
                    // alias m this yields jsonb_build_object('m', m.document || {id, CreationTime,
                    // CreatorUserId, LastModifierUserId, LastModificationTime}. The outer call is
                    // deliberately left open so joins can append more 'alias', value pairs.
                    if (mainKey.IsDynamic)
                        jsonBuildObject = $@"
                            jsonb_build_object('{mainkeyAs}', ""{mainkeyAs}"".""{AppConsts.DynamicDocumentField}"" 
                            || jsonb_build_object('id', ""{mainkeyAs}"".""Id"")
                            || jsonb_build_object('CreationTime', ""{mainkeyAs}"".""{AppConsts.CreationTimeField}"")
                            || jsonb_build_object('CreatorUserId', ""{mainkeyAs}"".""{AppConsts.CreatorUserIdField}"")
                            || jsonb_build_object('LastModifierUserId', ""{mainkeyAs}"".""LastModifierUserId"")
                            || jsonb_build_object('LastModificationTime', ""{mainkeyAs}"".""{AppConsts.LastModificationTimeField}"")";
                    else
                    {
                        // For a mapped table the opening fragment comes from GetJsonBuildObject.
                        // The closing parenthesis added after the join loop is appended in both
                        // branches.
                        jsonBuildObject = CommonHelper.GetJsonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                    }
                    // Marks that the default document is used. Grouping later clears this flag and
                    // replaces the document with the column list.
                    buildObject = true;
                }

                string joins = string.Empty;
                // Joins are written in the order given. Each adds one JOIN clause and, for the
                // default document, one more key.
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Registers the source and target aliases of every join before any join is
                    // built. The map lookups below therefore find every alias, and a join's rule
                    // filter can name any alias in the request.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    // Logs every alias with its key, table and column names and dynamic flag.
                    foreach (var tablename in tableNames)
                    {
                        Logger.Info("tableNames:Key:" + tablename.Key);
                        Logger.Info("tablename.Value.IsDynamic:" + tablename.Value.IsDynamic.ToString());
                        Logger.Info("tablename.Value.ColumnName:" + tablename.Value.ColumnName);
                        Logger.Info("tablename.Value.TableName:" + tablename.Value.TableName);
                        Logger.Info("tablename.Value.Key:" + tablename.Value.Key);
                        Logger.Info("-------------");
                    }
                    foreach (var join in input.Joins)
                    {
                        // GetKeyAs returns only the alias part of Tid and Sid; it is the same
                        // alias PrepareTableNames stored for them.
                        string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        // The indexer throws KeyNotFoundException for an unknown alias;
                        // PrepareTableNames has added every alias any join names.
                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        // A fallback for any dynamic entry still lacking an Id. The join builders
                        // below dereference Id.Value on dynamic sides, so it must be set.
                        if (sidKey.Id == null && sidKey.IsDynamic)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                            throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));

                            sidKey.Id = sourceResource.Id;
                        }

                        // Same fallback for the target side; an unknown definition key ends the
                        // request with a not-found message.
                        if (tidKey.Id == null && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                                throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));

                            tidKey.Id = targetResource.Id;
                        }
                        // With the default document, the target alias becomes a further key. For a
                        // dynamic target t, it appends , 't', t.document || jsonb_build_object
                        // with t's id and audit columns.
                        if (buildObject)
                        {
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $@", '{tidKeyAs}', ""{tidKeyAs}"".""{AppConsts.DynamicDocumentField}"" 
                                        || jsonb_build_object('id', ""{tidKeyAs}"".""Id"", 
                                                              'CreationTime', ""{tidKeyAs}"".""CreationTime"",
                                                              'CreatorUserId', ""{tidKeyAs}"".""CreatorUserId"",
                                                              'LastModifierUserId', ""{tidKeyAs}"".""LastModifierUserId"",
                                                              'LastModificationTime', ""{tidKeyAs}"".""LastModificationTime"")";
                            else
                            {
                                // A mapped target's value comes from GetJsonBuildObjectInsideJoin
                                // and is appended after a comma as the next pair.
                                jsonBuildObject += ", " + CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs);
                            }
                        }

                        string extraJoinQuery = string.Empty;
                        // Join-level rules are converted against the full alias map and appended
                        // as AND (...) to that join's own condition.
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            // An empty conversion leaves extraJoinQuery empty, so the join keeps
                            // only its base condition.
                            if (joinQuery != null && !String.IsNullOrEmpty(joinQuery.ToString()))
                                extraJoinQuery = $" AND ({joinQuery})";
                        }

                        // Four builders cover dynamic or mapped on each side. Dynamic sides are
                        // passed by definition id, mapped sides by table key, and a mapped target
                        // also receives the current TenantId.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                            {
                                Logger.Info("We have JoinQueryBuilder_TargetIsMappedSourceIsDynamic..");
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                Logger.Info("joins" + joins);
                            }
                            else
                            {
                                // Both sides mapped: the builder gets both table keys and aliases
                                // and the tenant, but no definition ids.
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                // Stays empty when the default document is used. It holds the jsonb_build_object
                // arguments when the caller chose columns.
                string columns = string.Empty;
                // Filled by ColumnBuild when the chosen columns include aggregates. Its count
                // later decides whether a HAVING clause is built.
                var aggrColumns = new Dictionary<string, string>();
                if (!buildObject)
                {
                    // Only runs when the caller named columns, because the default document
                    // already covers the select list.
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                string groupsInSelect = string.Empty;
                string groupQuery = string.Empty;
                // Grouping always replaces the default document with an explicit column list,
                // since whole rows cannot be selected alongside GROUP BY.
                if (input.Group != null && input.Group.Count > 0)
                {
                    // GroupBuild returns the select fragment for the group fields and the grouping
                    // expression through the out argument.
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);

                    Logger.Info("groupsInSelect:::" + groupsInSelect);
                    // With no chosen columns, a DataField gives a column set from
                    // PopulateCommonColumn, and otherwise the group fields alone are selected.
                    // With chosen columns, the group fields are appended after a comma.
                    if (String.IsNullOrEmpty(columns))
                    {
                        if (!String.IsNullOrWhiteSpace(input.DataField))
                        {
                            Logger.Info("input.DataField is not null xoxo" + input.DataField);
                            columns = ColumnBuilder.PopulateCommonColumn(input.DataField, tableNames);
                        }
                        else
                        {
                            columns = groupsInSelect;
                        }
                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }

                    // The partly built default document is discarded from here on, even though it
                    // is still closed below.
                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }


                // Closes the outer jsonb_build_object left open above. When no default document
                // was started the result is just ")" and is never used.
                jsonBuildObject += ")";
                string selectQuery = "SELECT ";
                // Each row yields a single jsonb value under the document column name, which is
                // the shape DynamicEntitiesQuery reads.
                if (buildObject)
                {
                    selectQuery += jsonBuildObject + " AS \"" + AppConsts.DynamicDocumentField + "\" " +
                    "FROM ";
                }
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{AppConsts.DynamicDocumentField}\" " +
                    "FROM ";

                string where;
                // Dynamic rows need tenant, soft-delete and definition conditions. Mapped tables
                // get their WHERE from WhereBuilder.
                if (mainKey.IsDynamic)
                {
                    // The host sees only rows with a null tenant. A tenant sees its own rows or
                    // rows flagged common. Both see only non-deleted rows of this definition id.
                    if (!TenantId.HasValue)
                        where = $" WHERE \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                            $"AND \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" ={mainKey.Id}";
                    else
                        where = $" WHERE (( \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\"={TenantId} OR \"{mainkeyAs}\".\"{AppConsts.IsCommonField}\"=true )) AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                            $"AND \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" ={mainKey.Id}";
                    // Completes FROM with the shared dynamic table under the main alias; the join
                    // text is placed right after it.
                    selectQuery += $"\"{AppConsts.DynamicEntity}\" AS \"{mainkeyAs}\"";
                }
                else
                {
                    where = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);
                    // A mapped table is selected by quoting its key as the table name.
                    selectQuery += $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                }

                string filter = string.Empty;
                string havingFilter = string.Empty;
                // The structured filter is converted twice when aggregates exist: once for WHERE
                // and once for HAVING.
                if (input.Filter != null)
                {
                    // The filter object is re-serialised to JSON because FilterBuilder reads it as
                    // text.
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    // The false flag asks for the WHERE-side conditions. aggrColumns and the main
                    // alias are passed so the builder can resolve columns.
                    string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters, Logger);
                    filterQuery = filterQuery.TrimEnd();

                    // Removes a dangling connective. For example, "x = @p0 and" ends with " and",
                    // glueLength is 3 and [0..^3] leaves "x = @p0 ". A trailing " or" removes 2
                    // characters instead.
                    if (filterQuery.EndsWith(" and") || filterQuery.EndsWith(" or"))
                    {
                        var glueLength = filterQuery.EndsWith("or") ? 2 : 3;
                        filterQuery = filterQuery[0..^glueLength];
                    }

                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        // Wrapped in parentheses and ANDed onto the WHERE, so any OR inside the
                        // filter cannot escape it.
                        filter = " AND (" + filterQuery + ")";
                    }

                    // HAVING is only built when the chosen columns include aggregates. Both
                    // conversions append to the same parameter list.
                    if (aggrColumns.Count > 0)
                    {
                        havingFilter = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, true, mainkeyAs, ref parameters, Logger);
                        // Trimmed at both ends. A trailing and or or is then stripped the same way
                        // as on the WHERE side.
                        havingFilter = havingFilter.Trim();

                        if (havingFilter.EndsWith(" and") || havingFilter.EndsWith(" or"))
                        {
                            var glueLength = havingFilter.EndsWith("or") ? 2 : 3;
                            havingFilter = havingFilter[0..^glueLength];
                        }
                    }
                }
                // Query rules go through FilterQueryBuilder and are ANDed after the structured
                // filter as their own parenthesised group.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    StringBuilder filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                    if (filterQuery != null && !String.IsNullOrEmpty(filterQuery.ToString()))
                        filter += $" AND ({filterQuery})";
                }

                string orderBy = string.Empty;
                // Sort entries are added in order, separated by commas, and only if they apply to
                // the current grouping.
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    StringBuilder orderByBuilder = new StringBuilder(orderBy);
                    foreach (SortDto sort in input.Sort)
                    {
                        // Without grouping every sort is kept. With grouping, a sort is kept only
                        // when IsSortColumnInGroup accepts its selector, or when the selector is
                        // "count", which orders by count(*). Any other sort is dropped.
                        if (String.IsNullOrEmpty(groupQuery) || GroupBuilder.IsSortColumnInGroup(sort.Selector, input.Group))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sort, tableNames));
                        }
                        else if (sort.Selector == "count")
                        {
                            if (sort.Desc)
                            {
                                orderByBuilder.Append(" count(*) DESC");
                            }
                            else
                            {
                                orderByBuilder.Append(" count(*) ");
                            }
                        }
                    }

                    // If every sort was dropped, no ORDER BY is written at all.
                    if (orderByBuilder.Length > 0)
                    {
                        orderBy = "ORDER BY " + orderByBuilder.ToString();
                    }
                }

                // The plain default document with no grouping and no sort is ordered by newest
                // main-table Id, so Skip/Take page over a fixed order.
                if (String.IsNullOrWhiteSpace(groupQuery) && String.IsNullOrEmpty(orderBy) && buildObject)
                    orderBy = $"ORDER BY \"{mainkeyAs}\".\"Id\" DESC";

                string havingQuery = string.Empty;
                // HAVING is added only if the aggregate-side conversion produced text.
                if (!string.IsNullOrEmpty(havingFilter))
                {
                    havingQuery = " HAVING " + havingFilter;
                }

                // The clauses are joined in SQL order: select list with FROM, joins, WHERE, ANDed
                // filters, GROUP BY, HAVING, ORDER BY. The filter text begins with AND, so it
                // relies on the where text having opened a WHERE clause.
                var command = $"{selectQuery} " +
                   $"{joins} " +
                   $"{where} " +
                   $"{filter} " +
                   $"{groupQuery} " +
                   $"{havingQuery} " +
                   $"{orderBy}";
                // Logs the count and every bound parameter's name, value and type details before
                // execution.
                Logger.Info("parameters:Count:" + parameters.Count);

                foreach (var par in parameters)
                {
                    Logger.Info("ParameterName:" + par.ParameterName);
                    Logger.Info("Value:" + par.Value);
                    Logger.Info("DataTypeName:" + par.DataTypeName);
                    Logger.Info("NpgsqlDbType:" + par.NpgsqlDbType);
                    Logger.Info("PostgresType:" + par.PostgresType);
                }

                Logger.Info("resources command>:" + command);
                // FromSqlRaw turns the text into a queryable source and binds the @-named
                // parameters from the array. EF Core composes Count and Skip/Take on top of it.
                var contextQuery =
                   DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());

                // A separate synchronous query over the whole result gives the total before the
                // page is fetched, so each call makes two round trips.
                int resourceCount = contextQuery.Count();

                var resources =
                    await
                         contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();

                return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
            });
        }

        /// <summary>
        /// Like Resources, but a caller without a session tenant can choose the tenant through
        /// input.TenantId; a session tenant always wins. A TenantId of 0 means any tenant: the
        /// definition is then matched by key rather than by id. The default document carries only
        /// the document and id, and no HAVING clause is built.
        /// </summary>
        public async Task<PagedResultDto<DynamicEntityQuery>> TenantResourcesFromHost(TenantResourceInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                // Logs the full input as indented JSON before anything is checked.
                var inputStr = JsonConvert.SerializeObject(input, Formatting.Indented);
                Logger.Info("InputStrInSelect:::" + inputStr);

                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
                var TenantId = _unitOfWorkManager.Current.GetTenantId();
                // input.TenantId is consulted only when the session has no tenant. It may itself
                // be null, which leads to the host case below.
                if (!TenantId.HasValue)
                {
                    TenantId = input.TenantId;
                }
                Logger.Info("TenantIdInSelect:::" + TenantId);

                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");

                string mainkeyAs;
                var mainKey = CommonHelper.GetKey(input.Key, out mainkeyAs);
                var tableNames = new Dictionary<string, ResourceKey> { { mainkeyAs, mainKey } };

                string mainWhere = String.Empty;
                // With TenantId 0 no definition is looked up and mainKey.Id stays null. That
                // case's WHERE matches the definition key through the df join instead.
                if (mainKey.IsDynamic && TenantId != 0)
                {
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                        throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));

                    // An unknown key has already thrown, so Id is set for the WHERE below.
                    mainKey.Id = mainResource.Id;
                    tableNames[mainkeyAs] = mainKey;
                }

                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                if ((input.Columns == null || input.Columns.Count == 0))
                {
                    if (mainKey.IsDynamic)
                        jsonBuildObject = $"jsonb_build_object('{mainkeyAs}',\"{mainkeyAs}\".\"{AppConsts.DynamicDocumentField}\" " +
                            $"|| jsonb_build_object('id', \"{mainkeyAs}\".\"Id\")" +
                            jsonBuildObject;
                    else
                    {
                        // For a mapped main table the opening fragment again comes from
                        // GetJsonBuildObject.
                        jsonBuildObject = CommonHelper.GetJsonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                    }
                    buildObject = true;
                }

                string joins = string.Empty;
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Registers every join alias first, exactly as in Resources.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var join in input.Joins)
                    {
                        string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        // Fallback id lookup for a dynamic source that still has no Id.
                        if (sidKey.Id == null && sidKey.IsDynamic)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                            throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));

                            sidKey.Id = sourceResource.Id;
                        }

                        // Same fallback for the target side.
                        if (tidKey.Id == null && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                                throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));

                            tidKey.Id = targetResource.Id;
                        }
                        if (buildObject)
                        {
                            // A dynamic joined target adds its document merged with its id only.
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{AppConsts.DynamicDocumentField}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                            else
                            {
                                jsonBuildObject += $", {CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs)}";
                            }
                        }

                        string extraJoinQuery = string.Empty;
                        // Join rules become extra AND conditions on that join when their
                        // conversion is non-empty.
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            if (joinQuery != null && !String.IsNullOrEmpty(joinQuery.ToString()))
                                extraJoinQuery = $" AND ({joinQuery})";
                        }

                        // The same four join builders as in Resources; the chosen tenant is passed
                        // to those with a mapped target.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                // For the any-tenant case the definitions table is joined as df so the WHERE can
                // compare its Key. It is placed after any user joins.
                if (TenantId == 0)
                    joins += $" left join \"DynamicEntityDefinitions\" df on \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" = df.\"Id\" ";


                string columns = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                // The column list is built only when the caller chose columns.
                if (!buildObject)
                {
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                string groupsInSelect = string.Empty;
                string groupQuery = string.Empty;
                // Grouping replaces the default document exactly as in Resources.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);

                    Logger.Info("groupsInSelect:::" + groupsInSelect);
                    if (String.IsNullOrEmpty(columns))
                    {
                        if (!String.IsNullOrWhiteSpace(input.DataField))
                        {
                            Logger.Info("input.DataField is not null xoxo" + input.DataField);
                            columns = ColumnBuilder.PopulateCommonColumn(input.DataField, tableNames);
                        }
                        else
                        {
                            columns = groupsInSelect;
                        }
                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }

                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }


                // Closes the outer jsonb_build_object; it is only used when the default document
                // survives.
                jsonBuildObject = jsonBuildObject + ")";
                string selectQuery = "SELECT ";
                if (buildObject)
                {
                    selectQuery += jsonBuildObject + " AS \"" + AppConsts.DynamicDocumentField + "\" " +
                    "FROM ";
                }
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{AppConsts.DynamicDocumentField}\" " +
                    "FROM ";

                string where;
                if (mainKey.IsDynamic)
                {
                    // Three cases. Null selects null-tenant rows of this definition id. Zero
                    // selects rows of every tenant whose definition key equals @mainResourceKey.
                    // Any other value selects that tenant's rows only, with no common rows, unlike
                    // Resources.
                    if (!TenantId.HasValue)
                        where = $" WHERE \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                            $"AND \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" ={mainKey.Id}";
                    else if (TenantId == 0)
                    {
                        where = $" WHERE \"{mainkeyAs}\".\"IsDeleted\"=false " +
                            $"AND df.\"Key\" = @mainResourceKey ";
                        // The key is bound as a parameter because it is compared as a value, not
                        // used as a name. It is added after the join parameters and before the
                        // filter's.
                        parameters.Add(new NpgsqlParameter("mainResourceKey", mainKey.Key));
                    }
                    else
                        where = $" WHERE \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\"={TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                            $"AND \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" ={mainKey.Id}";
                    // FROM the shared dynamic table under the main alias; the joins follow it.
                    selectQuery += $"\"{AppConsts.DynamicEntity}\" AS \"{mainkeyAs}\"";
                }
                else
                {
                    where = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);
                    // A mapped main table is quoted by its key; its WHERE comes from WhereBuilder
                    // with the chosen tenant.
                    selectQuery += $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                }

                string filter = string.Empty;
                // Unlike Resources, the converted filter is not stripped of trailing connectives
                // and no HAVING is derived.
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters, Logger);

                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        Logger.Info("filterQuery:" + filterQuery);
                        filter = " AND (" + filterQuery + ")";
                    }
                }
                // Query rules are ANDed after the filter.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    StringBuilder filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                    if (filterQuery != null && !String.IsNullOrEmpty(filterQuery.ToString()))
                        filter += $" AND ({filterQuery})";
                }

                string orderBy = string.Empty;
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    StringBuilder orderByBuilder = new StringBuilder(orderBy);
                    foreach (var sort in input.Sort)
                    {
                        // Under grouping a sort is kept only when some group's Field equals its
                        // selector exactly. There is no count(*) case here.
                        if (String.IsNullOrEmpty(groupQuery) || input.Group.Any(group => group.Field.Equals(sort.Selector)))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(",");
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sort, tableNames));
                        }
                    }

                    if (orderByBuilder.Length > 0)
                    {
                        orderBy = "ORDER BY " + orderByBuilder.ToString();
                    }
                }

                // Same clause order as Resources, without HAVING.
                var command = $"{selectQuery} " +
                   $"{joins} " +
                   $"{where} " +
                   $"{filter} " +
                   $"{groupQuery} " +
                   $"{orderBy}";
                // Logs only the parameter names and values.
                Logger.Info("parameters:Count:" + parameters.Count);

                foreach (var par in parameters)
                {
                    Logger.Info("ParameterName:" + par.ParameterName);
                    Logger.Info("Value:" + par.Value);
                }

                Logger.Info("resources command>:" + command);
                var contextQuery =
                    DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());

                // Total count first, then the requested page, as in Resources.
                int resourceCount = contextQuery.Count();

                var resources =
                    await
                         contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();

                return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
            });
        }

        /// <summary>
        /// Returns soft-deleted rows of one resource for the current tenant. For dynamic resources
        /// this means rows with IsDeleted true, either the tenant's own or flagged common, or
        /// null-tenant rows for the host. The default document carries the document, id,
        /// CreationTime and LastModificationTime.
        /// </summary>
        public async Task<PagedResultDto<DynamicEntityQuery>> DeletedResources(ResourceInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {

                // Shared by join rules, the filter and query rules, then bound to the command.
                List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
                var TenantId = _unitOfWorkManager.Current.GetTenantId();

                if (input.Key == null)
                    throw new UserFriendlyException("Please specify resource key");

                string mainkeyAs;
                var mainKey = CommonHelper.GetKey(input.Key, out mainkeyAs);
                var tableNames = new Dictionary<string, ResourceKey> { { mainkeyAs, mainKey } };

                string mainWhere = String.Empty;
                // Dynamic main resources need their definition id for the WHERE; an unknown key
                // throws.
                if (mainKey.IsDynamic)
                {
                    var mainResource = await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key) ??
                        throw new UserFriendlyException(L("ResourceNotFound{0}", mainKey.Key));

                    mainKey.Id = mainResource.Id;
                    tableNames[mainkeyAs] = mainKey;
                }

                bool buildObject = false;
                string jsonBuildObject = string.Empty;
                // No columns: the default document is built, with two audit timestamps besides the
                // id.
                if ((input.Columns == null || input.Columns.Count == 0))
                {
                    if (mainKey.IsDynamic)
                        jsonBuildObject = $"jsonb_build_object('{mainkeyAs}',\"{mainkeyAs}\".\"{AppConsts.DynamicDocumentField}\" " +
                            $"|| jsonb_build_object('id', \"{mainkeyAs}\".\"Id\") " +
                            $"|| jsonb_build_object('CreationTime', \"{mainkeyAs}\".\"{AppConsts.CreationTimeField}\") " +
                            $"|| jsonb_build_object('LastModificationTime', \"{mainkeyAs}\".\"{AppConsts.LastModificationTimeField}\")" +
                            jsonBuildObject;
                    else
                    {
                        jsonBuildObject = CommonHelper.GetJsonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                    }
                    buildObject = true;
                }

                string joins = string.Empty;
                if (input.Joins != null && input.Joins.Count > 0)
                {
                    // Registers every join alias before the joins are built.
                    tableNames = await PrepareTableNames(input.Joins, tableNames);
                    foreach (var join in input.Joins)
                    {
                        string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                        string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                        var tidKey = tableNames[tidKeyAs];
                        var sidKey = tableNames[sidKeyAs];

                        // Fallback id lookups for dynamic join sides that still lack one.
                        if (sidKey.Id == null && sidKey.IsDynamic)
                        {
                            var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                            throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));

                            sidKey.Id = sourceResource.Id;
                        }

                        if (tidKey.Id == null && tidKey.IsDynamic)
                        {
                            var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                                throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));

                            tidKey.Id = targetResource.Id;
                        }
                        if (buildObject)
                        {
                            // A joined dynamic target adds its document merged with its id.
                            if (tidKey.IsDynamic)
                                jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{AppConsts.DynamicDocumentField}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                            else
                            {
                                jsonBuildObject += $", {CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs)}";
                            }
                        }

                        string extraJoinQuery = string.Empty;
                        if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                        {
                            // Join rules are converted against the full alias map and appended to
                            // that join's condition.
                            StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                            extraJoinQuery = $" AND ({joinQuery})";
                        }

                        // Same four join builders and arguments as Resources.
                        if (tidKey.IsDynamic)
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Id.Value, sidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                        }
                        else
                        {
                            if (sidKey.IsDynamic)
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(TenantId, sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            else
                            {
                                joins += JoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(TenantId, tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                            }
                        }
                    }
                }

                string columns = string.Empty;
                var aggrColumns = new Dictionary<string, string>();
                if (!buildObject)
                {
                    // Column list only when the caller named columns.
                    columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                }

                string groupsInSelect = string.Empty;
                string groupQuery = string.Empty;
                // Grouping replaces the default document and adds GROUP BY.
                if (input.Group != null && input.Group.Count > 0)
                {
                    groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);
                    if (String.IsNullOrEmpty(columns))
                    {
                        if (!String.IsNullOrWhiteSpace(input.DataField))
                        {
                            Logger.Info("input.DataField is not null xoxo" + input.DataField);
                            columns = ColumnBuilder.PopulateCommonColumn(input.DataField, tableNames);
                        }
                        else
                        {
                            columns = groupsInSelect;
                        }
                    }
                    else
                    {
                        columns = columns + "," + groupsInSelect;
                    }

                    buildObject = false;
                    groupQuery = " GROUP BY " + groupQuery;
                }


                // Closes the default document's outer call.
                jsonBuildObject = jsonBuildObject + ")";
                string selectQuery = "SELECT ";
                if (buildObject)
                {
                    selectQuery += jsonBuildObject + " AS \"" + AppConsts.DynamicDocumentField + "\" " +
                    "FROM ";
                }
                else
                    selectQuery += $"jsonb_build_object({columns}) AS \"{AppConsts.DynamicDocumentField}\" " +
                    "FROM ";

                string where;
                if (mainKey.IsDynamic)
                {
                    // Same tenant rules as Resources, but only rows whose IsDeleted is true.
                    if (!TenantId.HasValue)
                        where = $" WHERE \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\" IS NULL AND \"{mainkeyAs}\".\"IsDeleted\"=true " +
                            $"AND \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" ={mainKey.Id}";
                    else
                        where = $" WHERE (( \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\"={TenantId} OR \"{mainkeyAs}\".\"{AppConsts.IsCommonField}\"=true )) AND \"{mainkeyAs}\".\"IsDeleted\"=true " +
                            $"AND \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" ={mainKey.Id}";
                    selectQuery += $"\"{AppConsts.DynamicEntity}\" AS \"{mainkeyAs}\"";
                }
                else
                {
                    where = WhereBuilder.GetWhereQuery(TenantId, mainKey.Key, mainkeyAs);
                    // A mapped main table is quoted by its key.
                    selectQuery += $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                }

                string filter = string.Empty;
                if (input.Filter != null)
                {
                    string filterExpression = JsonConvert.SerializeObject(input.Filter);
                    // Converted for the WHERE side only, with no logger passed to the builder.
                    string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters, null);

                    if (!string.IsNullOrWhiteSpace(filterQuery))
                    {
                        filter = " AND (" + filterQuery + ")";
                    }
                }
                // Query rules are ANDed after the filter.
                if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                {
                    StringBuilder filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                    filter += $" AND ({filterQuery})";
                }

                string orderBy = string.Empty;
                if (input.Sort != null && input.Sort.Count > 0)
                {
                    StringBuilder orderByBuilder = new StringBuilder(orderBy);
                    foreach (var sort in input.Sort)
                    {
                        // Under grouping only sorts naming a group field exactly, or the count
                        // selector, are used.
                        if (String.IsNullOrEmpty(groupQuery) || input.Group.Any(group => group.Field.Equals(sort.Selector)))
                        {
                            if (orderByBuilder.Length > 0)
                            {
                                orderByBuilder.Append(',');
                            }
                            orderByBuilder.Append(SortBuilder.Convert(sort, tableNames));
                        }
                        else if (sort.Selector == "count")
                        {
                            if (sort.Desc)
                            {
                                orderByBuilder.Append(" count(*) DESC");
                            }
                            else
                            {
                                orderByBuilder.Append(" count(*) ");
                            }
                        }
                    }

                    if (orderByBuilder.Length > 0)
                    {
                        orderBy = "ORDER BY " + orderByBuilder.ToString();
                    }
                }

                // Same clause order as Resources, without HAVING and without a default ORDER BY.
                var command = $"{selectQuery} " +
                   $"{joins} " +
                   $"{where} " +
                   $"{filter} " +
                   $"{groupQuery} " +
                   $"{orderBy}";

                var contextQuery =
                   DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());

                // Total first, then the page.
                int resourceCount = contextQuery.Count();

                var resources =
                    await
                         contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();

                return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
            });
        }

        /// <summary>
        /// Host-only query over rows of all tenants, or of input.TenantId when given. The
        /// definitions table and the tenants table are joined under fixed aliases, and the default
        /// document gains a tenant object. Any session with a tenant is refused before anything is
        /// built.
        /// </summary>
        public async Task<PagedResultDto<DynamicEntityQuery>> TenantResources(TenantResourceInput input)
        {
            return await _unitOfWorkManager.WithUnitOfWorkAsync(async () =>
            {
                var TenantId = _unitOfWorkManager.Current.GetTenantId();
                if (TenantId.HasValue)
                {
                    // Only a host session, whose tenant is null, may continue.
                    throw new UserFriendlyException("You have no permission");
                }
                // MayHaveTenant is off for the whole body, including execution, so lookups and the
                // query can see every tenant's rows. Disposing the scope restores the filter.
                using (_unitOfWorkManager.Current.DisableFilter(AbpDataFilters.MayHaveTenant))
                {
                    List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

                    if (input.Key == null)
                        throw new UserFriendlyException("Please specify resource key");

                    string mainkeyAs;
                    var mainKey = CommonHelper.GetKey(input.Key, out mainkeyAs);
                    // Fixed aliases for the definitions and tenants tables. Registering them in
                    // the map lets filters, columns and sorts name them.
                    var resourceDef = "resourceDefinition";
                    var tenant = "tenant";
                    // Both are mapped entries with a table name, so builders treat them like
                    // ordinary tables.
                    var resourceDefKey = new ResourceKey { IsDynamic = false, TableName = "DynamicEntityDefinitions", Key = resourceDef };
                    var tenantKey = new ResourceKey { IsDynamic = false, TableName = "BpmTenants", Key = tenant };

                    // PrepareTableNames keeps existing entries, so a join using one of these
                    // aliases reuses the fixed entry instead of its own.
                    var tableNames = new Dictionary<string, ResourceKey> { { mainkeyAs, mainKey }, { resourceDef, resourceDefKey }, { tenant, tenantKey } };

                    string mainWhere = String.Empty;
                    // A C# using over a null value is allowed and simply skips disposal. Without
                    // input.TenantId, neither scope is opened and the filter stays off.
                    if (mainKey.IsDynamic)
                    {
                        // The definition of the requested tenant; without one, of any tenant.
                        using (input.TenantId.HasValue ? _unitOfWorkManager.Current.EnableFilter(AbpDataFilters.MayHaveTenant) : null)
                        using (input.TenantId.HasValue ? _unitOfWorkManager.Current.SetTenantId(input.TenantId) : null)
                        {
                            // A missing definition yields a null Id instead of an error. The main
                            // WHERE here matches by definition key through the resourceDefinition
                            // join, not by Id.
                            mainKey.Id = (await _resourceDefinitionManager.GetByKeyAsync(mainKey.Key))?.Id;
                        }
                        // Stores the possibly updated key back in the map for the builders.
                        tableNames[mainkeyAs] = mainKey;
                    }

                    bool buildObject = false;
                    string jsonBuildObject = string.Empty;
                    if ((input.Columns == null || input.Columns.Count == 0))
                    {
                        if (mainKey.IsDynamic)
                        {
                            // Default document for a dynamic main table: the document merged with
                            // id, CreationTime and LastModificationTime, left open for more pairs.
                            jsonBuildObject = $"jsonb_build_object('{mainkeyAs}',\"{mainkeyAs}\".\"{AppConsts.DynamicDocumentField}\" " +
                                $"|| jsonb_build_object('id', \"{mainkeyAs}\".\"Id\") " +
                                $"|| jsonb_build_object('CreationTime', \"{mainkeyAs}\".\"{AppConsts.CreationTimeField}\") " +
                                $"|| jsonb_build_object('LastModificationTime', \"{mainkeyAs}\".\"{AppConsts.LastModificationTimeField}\")" +
                                jsonBuildObject;
                            // Appends a tenant pair built by GetJsonBuildObjectTenant. It reads
                            // from the tenant alias joined onto FROM below.
                            jsonBuildObject += $", {CommonHelper.GetJsonBuildObjectTenant(tenant)}";
                        }
                        else
                        {
                            // A mapped main table also gets its opening fragment from
                            // GetJsonBuildObject, followed by the same tenant pair.
                            jsonBuildObject = CommonHelper.GetJsonBuildObject(mainKey.Key, mainkeyAs) + jsonBuildObject;
                            jsonBuildObject += $", {CommonHelper.GetJsonBuildObjectTenant(tenant)}";
                        }

                        buildObject = true;
                    }

                    string joins = string.Empty;
                    if (input.Joins != null && input.Joins.Count > 0)
                    {
                        // Registers join aliases; the fixed aliases already present are left as
                        // they are.
                        tableNames = await PrepareTableNames(input.Joins, tableNames);
                        foreach (var join in input.Joins)
                        {
                            string tidKeyAs = CommonHelper.GetKeyAs(join.Tid);
                            string sidKeyAs = CommonHelper.GetKeyAs(join.Sid);

                            var tidKey = tableNames[tidKeyAs];
                            var sidKey = tableNames[sidKeyAs];

                            // Joined targets add their own key to the default document, as in the
                            // other methods.
                            if (buildObject)
                            {
                                if (tidKey.IsDynamic)
                                    jsonBuildObject += $", '{tidKeyAs}', \"{tidKeyAs}\".\"{AppConsts.DynamicDocumentField}\" || jsonb_build_object('id', \"{tidKeyAs}\".\"Id\")";
                                else
                                {
                                    jsonBuildObject += $", {CommonHelper.GetJsonBuildObjectInsideJoin(tidKey.Key, tidKeyAs)}";
                                }
                            }

                            string extraJoinQuery = string.Empty;
                            if (join.Query != null && join.Query.Rules != null && join.Query.Rules.Count > 0)
                            {
                                // Join rules become extra AND conditions on that join.
                                StringBuilder joinQuery = FilterQueryBuilder.Convert(join.Query, tableNames, ref parameters);
                                extraJoinQuery = $" AND ({joinQuery})";
                            }

                            // Uses the tenant-wide join builders, which take no tenant id. For
                            // dynamic-to-dynamic joins they take definition keys; the other
                            // dynamic cases take Id.Value, set by PrepareTableNames.
                            if (tidKey.IsDynamic)
                            {
                                if (sidKey.IsDynamic)
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsDynamic(tidKey.Key, sidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                else
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsDynamicSourceIsMapped(tidKey.Id.Value, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                            }
                            else
                            {
                                if (sidKey.IsDynamic)
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsDynamic(sidKey.Id.Value, tidKey.Key, tidKeyAs, sidKeyAs, join, extraJoinQuery);
                                else
                                {
                                    joins += TenantJoinQueryBuilder.JoinQueryBuilder_TargetIsMappedSourceIsMapped(tidKey.Key, tidKeyAs, sidKey.Key, sidKeyAs, join, extraJoinQuery);
                                }
                            }
                        }
                    }

                    string columns = string.Empty;
                    var aggrColumns = new Dictionary<string, string>();
                    if (!buildObject)
                    {
                        // Column list only when the caller named columns.
                        columns = ColumnBuilder.ColumnBuild(input.Columns, tableNames, ref aggrColumns);
                    }

                    string groupsInSelect = string.Empty;
                    string groupQuery = string.Empty;
                    // Grouping replaces the default document, as in the other methods.
                    if (input.Group != null && input.Group.Count > 0)
                    {
                        groupsInSelect = GroupBuilder.GroupBuild(input.Group, tableNames, out groupQuery);

                        Logger.Info("groupsInSelect:::" + groupsInSelect);
                        if (String.IsNullOrEmpty(columns))
                        {
                            if (!String.IsNullOrWhiteSpace(input.DataField))
                            {
                                Logger.Info("input.DataField is not null xoxo" + input.DataField);
                                columns = ColumnBuilder.PopulateCommonColumn(input.DataField, tableNames);
                            }
                            else
                            {
                                columns = groupsInSelect;
                            }
                        }
                        else
                        {
                            columns = columns + "," + groupsInSelect;
                        }

                        buildObject = false;
                        groupQuery = " GROUP BY " + groupQuery;
                    }


                    // Closes the open default document.
                    jsonBuildObject = jsonBuildObject + ")";
                    string selectQuery = "SELECT ";
                    if (buildObject)
                    {
                        selectQuery += jsonBuildObject + $" AS \"{AppConsts.DynamicDocumentField}\" " +
                        $"FROM ";
                    }
                    else
                        selectQuery += $"jsonb_build_object({columns}) AS \"{AppConsts.DynamicDocumentField}\" " +
                        "FROM ";

                    string where;
                    if (mainKey.IsDynamic)
                    {
                        // Without input.TenantId, rows of every tenant are matched through the
                        // definition key. With it, only that tenant's rows are matched. Both use
                        // the @resourceKey parameter added next and exclude deleted rows.
                        if (!input.TenantId.HasValue)
                            where = $" WHERE \"{mainkeyAs}\".\"IsDeleted\"=false " +
                                $"AND \"{resourceDef}\".\"Key\" =@resourceKey";
                        else
                            where = $" WHERE \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\"={input.TenantId} AND \"{mainkeyAs}\".\"IsDeleted\"=false " +
                                $"AND \"{resourceDef}\".\"Key\" =@resourceKey";
                        // Bound once here; it is referenced through the resourceDefinition alias
                        // joined below.
                        parameters.Add(new NpgsqlParameter("resourceKey", mainKey.Key));
                        // FROM the shared dynamic table. The fixed joins are appended right after
                        // it.
                        selectQuery += $"\"{AppConsts.DynamicEntity}\" AS \"{mainkeyAs}\"";
                    }
                    else
                    {
                        where = input.TenantId.HasValue ? WhereBuilder.GetWhereQuery(input.TenantId, mainKey.Key, mainkeyAs) : TenantWhereBuilder.GetWhereQuery(mainKey.Key, mainkeyAs);
                        // Mapped main table: WhereBuilder applies when a tenant is chosen, and
                        // TenantWhereBuilder when every tenant is wanted.
                        selectQuery += $"\"{mainKey.Key}\" AS \"{mainkeyAs}\"";
                    }
                    // A mapped table has no definition, and carries its tenant itself.
                    selectQuery += mainKey.IsDynamic
                        ? $"INNER JOIN \"{resourceDefKey.TableName}\" AS \"{resourceDef}\" ON \"{mainkeyAs}\".\"{AppConsts.DynamicEntityDefinitionIdField}\" = \"{resourceDef}\".\"Id\" " +
                        $"INNER JOIN \"{tenantKey.TableName}\" AS \"{tenant}\" ON \"{resourceDef}\".\"{AppConsts.TenantIdField}\" = \"{tenant}\".\"Id\" "
                        : $" INNER JOIN \"{tenantKey.TableName}\" AS \"{tenant}\" ON \"{mainkeyAs}\".\"{AppConsts.TenantIdField}\" = \"{tenant}\".\"Id\" ";

                    // Filter conversion for the WHERE side, ANDed when non-empty.
                    string filter = string.Empty;
                    if (input.Filter != null)
                    {
                        string filterExpression = JsonConvert.SerializeObject(input.Filter);
                        string filterQuery = FilterBuilder.Convert(filterExpression, tableNames, aggrColumns, false, mainkeyAs, ref parameters, Logger);

                        if (!string.IsNullOrEmpty(filterQuery))
                        {
                            filter = " AND (" + filterQuery + ")";
                        }
                    }
                    // Query rules are ANDed after the filter.
                    if (input.Query != null && input.Query.Rules != null && input.Query.Rules.Count > 0)
                    {
                        StringBuilder filterQuery = FilterQueryBuilder.Convert(input.Query, tableNames, ref parameters);
                        filter += $" AND ({filterQuery})";
                    }

                    string orderBy = string.Empty;
                    if (input.Sort != null && input.Sort.Count > 0)
                    {
                        StringBuilder orderByBuilder = new StringBuilder(orderBy);
                        foreach (var sort in input.Sort)
                        {
                            // Under grouping only sorts that name a group field exactly are kept.
                            if (String.IsNullOrEmpty(groupQuery) || input.Group.Any(group => group.Field.Equals(sort.Selector)))
                            {
                                if (orderByBuilder.Length > 0)
                                {
                                    orderByBuilder.Append(",");
                                }
                                orderByBuilder.Append(SortBuilder.Convert(sort, tableNames));
                            }
                        }

                        if (orderByBuilder.Length > 0)
                        {
                            orderBy = "ORDER BY " + orderByBuilder.ToString();
                        }
                    }

                    // The user joins come after the fixed definition and tenant joins already
                    // written into the select text.
                    var command = $"{selectQuery} " +
                       $"{joins} " +
                       $"{where} " +
                       $"{filter} " +
                       $"{groupQuery} " +
                       $"{orderBy}";
                    // Logs the parameter count and every parameter's details, then the final
                    // command.
                    Logger.Info("parameters:Count:" + parameters.Count);

                    foreach (var par in parameters)
                    {
                        Logger.Info("ParameterName:" + par.ParameterName);
                        Logger.Info("Value:" + par.Value);
                        Logger.Info("DataTypeName:" + par.DataTypeName);
                        Logger.Info("NpgsqlDbType:" + par.NpgsqlDbType);
                        Logger.Info("PostgresType:" + par.PostgresType);
                    }

                    Logger.Info("tenant resources command updatedddddd:" + command);
                    var contextQuery =
                        DbContext.DynamicEntitiesQuery.FromSqlRaw(command, parameters.ToArray());

                    // Total count over the whole result, then the requested page.
                    int resourceCount = contextQuery.Count();

                    var resources =
                        await
                             contextQuery.Skip(input.Skip).Take(input.Take).ToListAsync();

                    return new PagedResultDto<DynamicEntityQuery>(resourceCount, resources);
                }
            });
        }

        /// <summary>
        /// Walks the joins in order and adds each source alias, then each target alias, when not
        /// yet in the map, so the first entry for an alias wins. New dynamic entries get their
        /// definition Id, and an unknown key throws. For example, joins with aliases a to b and
        /// then b to c add a, b and c, and the second b is skipped. The same dictionary is modified
        /// and returned.
        /// </summary>
        private async Task<Dictionary<string, ResourceKey>> PrepareTableNames(List<ResourceJoin> joins,
          Dictionary<string, ResourceKey> tableNames)
        {
            foreach (var join in joins)
            {
                string sidKeyAs;

                var sidKey = CommonHelper.GetKey(join.Sid, out sidKeyAs);
                // Entries already present, such as the main alias or the fixed aliases, are never
                // replaced.
                if (!tableNames.ContainsKey(sidKeyAs))
                {
                    // Only new dynamic entries without an Id need a lookup; mapped entries are
                    // added as parsed.
                    if (sidKey.IsDynamic && sidKey.Id == null)
                    {
                        var sourceResource = await _resourceDefinitionManager.GetByKeyAsync(sidKey.Key) ??
                            throw new UserFriendlyException(L("ResourceNotFound{0}", sidKey.Key));

                        sidKey.Id = sourceResource.Id;
                    }

                    tableNames.Add(sidKeyAs, sidKey);
                }

                string tidKeyAs;
                var tidKey = CommonHelper.GetKey(join.Tid, out tidKeyAs);
                // Same rule for the target alias: add it once, resolving a dynamic definition's Id
                // first.
                if (!tableNames.ContainsKey(tidKeyAs))
                {
                    if (tidKey.IsDynamic && tidKey.Id == null)
                    {
                        var targetResource = await _resourceDefinitionManager.GetByKeyAsync(tidKey.Key) ??
                            throw new UserFriendlyException(L("ResourceNotFound{0}", tidKey.Key));

                        tidKey.Id = targetResource.Id;
                    }

                    tableNames.Add(tidKeyAs, tidKey);
                }
            }

            // This is the instance passed in, now holding every alias the joins name.
            return tableNames;
        }
    }
}
