/*
 * Builds the grouping parts of a generated query from ResourceGroup entries. For each group it
 * resolves the optional "resource." prefix against table aliases the caller has already
 * registered. It then appends to two parallel comma-separated lists: "'alias', expression" pairs
 * for a jsonb_build_object projection, which are returned, and bare expressions for GROUP BY,
 * which go to the out parameter. Dynamic resources read values from the Document jsonb column
 * unless the column is Id or a static column, while mapped tables use real, capitalized columns.
 * IsSortColumnInGroup lets callers test whether a sort column is covered by the grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Domain.Entities.Auditing;
using Abp.UI;
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;

namespace Bpm.DynamicQL.Utils;

/// <summary>
/// Group Helper.
/// </summary>
internal static class GroupBuilder
{
    /// <summary>
    /// Build Group .
    /// </summary>
    /// <exception cref="UserFriendlyException"></exception>
    internal static string GroupBuild(List<ResourceGroup> Groups, Dictionary<string, ResourceKey> tableNames, out string groupQuery)
    {
        // Both outputs grow in step: a comma goes into each whenever groupBy is already non-empty,
        // so the Nth pair always matches the Nth GROUP BY expression.
        string groupBy = string.Empty;
        groupQuery = string.Empty;
        foreach (ResourceGroup group in Groups)
        {
            string resourceType = string.Empty;
            string resource = group.Field;

            // When Field is empty, Selector is used instead and written back into the group
            // object, so later IsSortColumnInGroup calls see the same value.
            if (string.IsNullOrEmpty(resource))
            {
                resource = group.Selector;
                group.Field = group.Selector;
            }

            // GroupInterval fills By in the same way; By is only read for date groups, where it
            // becomes the DATE_TRUNC unit.
            if (string.IsNullOrEmpty(group.By))
            {
                group.By = group.GroupInterval;
            }

            // "users.createdOn" gives prefix "users" and column "createdOn". Only the first two
            // parts are used, so "a.b.c" groups by column "b", and a name without a dot falls back
            // to the first registered table.
            var split = group.Field.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length >= 2)
            {
                resourceType = split[0];
                resource = split[1];
            }

            ResourceKey tableName;
            if (!string.IsNullOrEmpty(resourceType))
            {
                if (!tableNames.ContainsKey(resourceType))
                {
                    // A prefix that is not a registered alias stops the build with a message
                    // naming it.
                    throw new UserFriendlyException($"{resourceType} not found in select Group");
                }

                tableName = tableNames[resourceType];
            }
            else
            {
                // With no prefix, the dictionary's first entry in enumeration order supplies both
                // the table and the alias; an empty dictionary throws here.
                tableName = tableNames.First().Value;
                resourceType = tableNames.First().Key;
            }

            if (!string.IsNullOrEmpty(groupBy))
            {
                groupBy += ",";
                groupQuery += ",";
            }

            string checkGroupQuery = string.Empty;

            // Any type other than "date", including null, is grouped as text.
            switch (group.Type)
            {
                case "text":
                    groupBy += BuildTextField(tableName, resourceType, resource, out checkGroupQuery);
                    groupQuery += checkGroupQuery;
                    break;

                case "date":
                    groupBy += BuildDateField(tableName, resourceType, resource, group.By, out checkGroupQuery);
                    groupQuery += checkGroupQuery;
                    break;

                default:
                    groupBy += BuildTextField(tableName, resourceType, resource, out checkGroupQuery);
                    groupQuery += checkGroupQuery;
                    break;
            }
        }

        return groupBy;
    }

    /// <summary>
    /// Check Column is Group or not.
    /// </summary>
    internal static bool IsSortColumnInGroup(string ColumnName, List<ResourceGroup> groups)
    {
        var result = groups.Any(group => group.Field.Equals(ColumnName));
        if (result)
        {
            return true;
        }
        else
        {
            if (ColumnName.Contains('.'))
            {
                string checkResource = ColumnName.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0];
                string checkInGroup = checkResource + ".id";
                bool response = groups.Any(group => group.Field.Equals(checkInGroup));
                if (response)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a SQL string literal; null stays null.
    /// </summary>
    private static string EscapeLiteral(string value) => value?.Replace("'", "''");

    /// <summary>
    /// Doubles double quotes so the value can sit inside a quoted SQL identifier; null stays null.
    /// </summary>
    private static string EscapeIdentifier(string value) => value?.Replace("\"", "\"\"");

    /// <summary>
    /// Truncates dates to the By unit. For a dynamic alias "o", By "month" and column "dueDate",
    /// the result is DATE_TRUNC('month', ("o"."Document"-&gt;&gt;'dueDate')::date). CreationTime
    /// and LastModificationTime are real columns on dynamic tables and are truncated directly
    /// without a cast.
    /// </summary>
    private static string BuildDateField(ResourceKey tableNameObj, string tableName, string GroupName, string GroupBy, out string groupQuery)
    {
        string datePart = EscapeLiteral(GroupBy);
        tableName = EscapeIdentifier(tableName);
        if (tableNameObj.IsDynamic)
        {
            var columnName = CommonHelper.GetAlternateColumnName(GroupName, out string columnAlternate);
            if (columnName.Equals(nameof(FullAuditedEntity.CreationTime)) || columnName.Equals(nameof(FullAuditedEntity.LastModificationTime)))
            {
                groupQuery = $" DATE_TRUNC('{datePart}', \"{tableName}\".\"{EscapeIdentifier(columnName)}\") ";
                return $" '{EscapeLiteral(columnAlternate)}',DATE_TRUNC('{datePart}', \"{tableName}\".\"{EscapeIdentifier(columnName)}\") ";
            }
            else
            {
                groupQuery = $" DATE_TRUNC('{datePart}', (\"{tableName}\".\"{nameof(TableFields.Document)}\"->>'{EscapeLiteral(columnName)}')::date) ";
                return $" '{EscapeLiteral(columnAlternate)}',DATE_TRUNC('{datePart}', (\"{tableName}\".\"{nameof(TableFields.Document)}\"->>'{EscapeLiteral(columnName)}')::date) ";
            }
        }

        var columnNames = CommonHelper.GetAlternateColumnName(GroupName, out string colAlias);
        // On mapped tables only the first letter is raised, so "creationTime" becomes column
        // "CreationTime"; an empty column name throws on index 0.
        string column = EscapeIdentifier(char.ToUpper(columnNames[0]) + columnNames[1..]);
        groupQuery = $" DATE_TRUNC('{datePart}', (\"{tableName}\".\"{column}\")::date)";
        return $" '{EscapeLiteral(colAlias)}', DATE_TRUNC('{datePart}', (\"{tableName}\".\"{column}\")::date) ";
    }

    /// <summary>
    /// On a dynamic table, "id" in any letter case maps to the Id column, names in
    /// DynamicEntityStaticColumns map to their own column, and any other name reads
    /// Document-&gt;'name', which keeps the jsonb type (-&gt; rather than -&gt;&gt;). On a mapped
    /// table, the capitalized name is passed through NormalizeHelper.ColumnNames together with the
    /// table key.
    /// </summary>
    private static string BuildTextField(ResourceKey tableNameObj, string tableName, string GroupName, out string groupQuery)
    {
        tableName = EscapeIdentifier(tableName);
        if (tableNameObj.IsDynamic)
        {
            var columnName = CommonHelper.GetAlternateColumnName(GroupName, out string columnAlternate);
            if ("ID".Equals(columnName.ToUpper()))
            {
                groupQuery = $" \"{tableName}\".\"{nameof(FullAuditedEntity.Id)}\" ";
                return $" '{EscapeLiteral(columnAlternate)}',\"{tableName}\".\"{nameof(FullAuditedEntity.Id)}\" ";
            }
            else if (ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
            {
                groupQuery = $" \"{tableName}\".\"{EscapeIdentifier(columnName)}\" ";
                return $" '{EscapeLiteral(columnAlternate)}',\"{tableName}\".\"{EscapeIdentifier(columnName)}\" ";
            }
            else
            {
                groupQuery = $" \"{tableName}\".\"{nameof(TableFields.Document)}\"->'{EscapeLiteral(columnName)}' ";
                return $" '{EscapeLiteral(columnAlternate)}',\"{tableName}\".\"{nameof(TableFields.Document)}\"->'{EscapeLiteral(columnName)}' ";
            }
        }

        var columns = CommonHelper.GetAlternateColumnName(GroupName, out string alias);
        string column = char.ToUpper(columns[0]) + columns[1..];
        groupQuery = $" \"{tableName}\".\"{EscapeIdentifier(NormalizeHelper.ColumnNames(column, tableNameObj.Key))}\" ";
        return $" '{EscapeLiteral(alias)}',\"{tableName}\".\"{EscapeIdentifier(NormalizeHelper.ColumnNames(column, tableNameObj.Key))}\" ";
    }
}
