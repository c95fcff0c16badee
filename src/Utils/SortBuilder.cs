/*
 * Turns one SortDto into the text of a PostgreSQL ORDER BY item. A selector in table.column form
 * is resolved against tableNames, whose ResourceKey says whether the table keeps its fields in the
 * Document JSON; a bare selector uses the first table. Document fields are sorted by an explicit
 * cast type, or, when Type is empty, first by their digits as numeric and then by the raw text.
 * Static and mapped columns are sorted by quoted column name.
 */
using Abp.UI;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Bpm.Workflow.DynamicEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Utils
{
    internal static class SortBuilder
    {
        internal static string Convert(SortDto sort, IDictionary<string, ResourceKey> tableNames)
        {

            // SortMod is interpolated by name, so it prints asc or desc.
            SortMod sortMode = SortMod.asc;
            if (sort.Desc)
            {
                sortMode = SortMod.desc;
            }

            if (sort.Selector.Contains('.'))
            {
                // Only the first two parts are read: orders.total gives table orders and column
                // total.
                string[] keys = sort.Selector.Split('.');
                string columnTableName = keys[0];
                if (!tableNames.ContainsKey(columnTableName))
                {
                    throw new UserFriendlyException(keys[0] + " table name not found in sort");
                }

                string columnName = keys[1];
                ResourceKey columnKey = tableNames[columnTableName];
                bool isNotStaticCol = IsNotStaticColumn(columnName);
                if (columnKey.IsDynamic && isNotStaticCol)
                {
                    string columnLiteral = QuoteLiteral(columnName);
                    if (string.IsNullOrEmpty(sort.Type))
                    {
                        // Without a Type, only the digits are kept and cast: A-12b becomes 12,
                        // while abc becomes an empty string that NULLIF turns into null. The
                        // second sort key then breaks ties by the raw text.
                        return $@"
                                NULLIF(
                                    regexp_replace(
                                        ""{columnTableName}"".""{nameof(DynamicEntity.Document)}"" ->> '{columnLiteral}', 
                                        '\D', 
                                        '', 
                                        'g'
                                    ), 
                                    ''
                                )::numeric {sortMode},
                                ""{columnTableName}"".""{nameof(DynamicEntity.Document)}"" ->> '{columnLiteral}' {sortMode}";

                    }

                    // SortType strips matches of TextNumberDotUnderline_Regex from Type before it
                    // is written after ::.
                    return $@"(""{columnTableName}"".""{nameof(DynamicEntity.Document)}"" ->> '{columnLiteral}')::{SortType(sort.Type)} {sortMode}";
                }
                else
                {
                    string normalizedName = QuoteIdentifier(NormalizeHelper.ColumnNames(columnName, columnKey.Key));
                    return $@"""{columnTableName}"".""{normalizedName}"" {sortMode}";
                }

            }
            else
            {
                // A bare selector assumes the first entry of tableNames; an empty dictionary makes
                // First throw.
                var tableKey = tableNames.First();
                bool isNotStaticCol = IsNotStaticColumn(sort.Selector);
                if (tableKey.Value.IsDynamic && isNotStaticCol)
                {
                    string selectorLiteral = QuoteLiteral(sort.Selector);
                    if (string.IsNullOrEmpty(sort.Type))
                    {
                        // Unlike the dotted branch, Document is not qualified by a table alias
                        // here.
                        return $@"
                            NULLIF(
                                regexp_replace(
                                    ""{nameof(DynamicEntity.Document)}"" ->> '{selectorLiteral}', 
                                    '\D', 
                                    '', 
                                    'g'
                                ), 
                                ''
                            )::numeric {sortMode},
                            ""{nameof(DynamicEntity.Document)}"" ->> '{selectorLiteral}' {sortMode}";

                    }
                    else
                    {
                        return $@"(""{nameof(DynamicEntity.Document)}"" ->> '{selectorLiteral}')::{SortType(sort.Type)} {sortMode}";

                    }
                }
                else
                {
                    string columnName = QuoteIdentifier(NormalizeHelper.ColumnNames(sort.Selector, tableKey.Value.Key));
                    return $@"""{columnName}"" {sortMode}";
                }

            }

        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal: o'brien becomes
        /// o''brien, and null stays null.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles any double quotes so the value can be used inside a quoted identifier.
        /// </summary>
        private static string QuoteIdentifier(string value)
        {
            return value?.Replace("\"", "\"\"");
        }

        private static string SortType(string type)
        {
            return Regex.Replace(type, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
        }

        /// <summary>
        /// Uppercases only the first letter before comparing with DynamicEntity property names. For
        /// example, creationTime becomes CreationTime, counts as static, and the method returns
        /// false. The name must be non-empty, since columnName[0] is read.
        /// </summary>
        private static bool IsNotStaticColumn(string columnName)
        {
            string name = char.ToUpper(columnName[0]) + columnName[1..];
            return
                !name.Equals(nameof(DynamicEntity.CreationTime)) &&
                !name.Equals(nameof(DynamicEntity.LastModificationTime)) &&
                !name.Equals(nameof(DynamicEntity.Id)) &&
                !name.Equals(nameof(DynamicEntity.CreatorUserId)) &&
                !name.Equals(nameof(DynamicEntity.LastModifierUserId)) &&
                !name.Equals(nameof(DynamicEntity.DeletionTime));

        }
    }
}
