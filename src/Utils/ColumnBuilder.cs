/*
 * Turns a list of select-column strings into one comma-separated SQL fragment made of quoted-label
 * and expression pairs. It recognises count/sum/avg/max/min shorthands, "call AS label" aggregate
 * calls and plain table.column references. ColumnBuild tries the patterns in a fixed order and
 * hands each column to a Populate method, which resolves the table through the caller's tableNames
 * map via SplitTableAndColumnName. Every aggregate path also records its label and SQL expression
 * in the shared aggrColumns dictionary with TryAdd, so the first expression stored for a label is
 * kept. Fields inside a row's "Document" are read with the PostgreSQL -> and ->> operators, and
 * invalid input raises UserFriendlyException.
 */
using Abp.UI;
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.QueryBuilder;
using Bpm.DynamicQL.QueryBuilder.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Utils
{
    internal static class ColumnBuilder
    {
        /// <summary>
        /// Group 1 succeeds only for the "count X" form; bare "count" and "count()" leave it unset,
        /// which PopulateCountColumn turns into count(*). The keyword patterns are case-sensitive,
        /// so "SUM t1.x" is not taken as an aggregate.
        /// </summary>
        const string CountRegex = @"^count(?:\s*\(\)|\s+(.+))?\s*$"; //Matches Count ex: count tableName OR count()
        const string SumRegex = @"^sum\s+(.+)$";      //sum t1.col
        const string AvgRegex = @"^avg\s+(.+)$";      //avg t1.col
        const string MaxRegex = @"^max\s+(.+)$";      //max t1.col
        const string MinRegex = @"^min\s+(.+)$";      //min t1.col


        const string FunctionRegex2 = @"\b(\w+)\([^)]*\)\s+AS\s+(\w+)";
        /// <summary>
        /// Greedy and case-sensitive: "max(t1.a) AS b AS c" splits at the last " AS ", giving group
        /// 1 "max(t1.a) AS b" and group 2 "c"; a lowercase "as" does not match at all.
        /// </summary>
        const string FunctionRegex = @"^(.*)\sAS\s(.*)$";
        /// <summary>
        /// Only the function name is case-insensitive; the argument must be "*", a word or
        /// word.word, so "max(t1.col)" passes and "max(t1.col + 1)" does not.
        /// </summary>
        const string AggregateCallRegex = @"^(?i:count|sum|avg|max|min)\((\*|\w+(\.\w+)?)\)$"; //the function before AS, ex: max(t1.col)

        /// <summary>
        /// Parse SQC select columns into SQL supported query
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        internal static string ColumnBuild(List<string> columns, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            string returnColumns = string.Empty;
            foreach (var column in columns)
            {
                if (!string.IsNullOrEmpty(returnColumns))
                {
                    returnColumns += ",";
                }
                // Order matters: the keyword shorthands need whitespace after the keyword, so
                // "max(t1.col) AS m" skips MaxRegex and reaches FunctionRegex, and anything
                // matching none of the patterns is treated as a plain column. An empty list yields
                // an empty string.
                returnColumns += Regex.IsMatch(column, CountRegex) ? PopulateCountColumn(Regex.Match(column, CountRegex), tableNames, ref aggrColumns) :
                                 Regex.IsMatch(column, SumRegex) ? PopulateSumColumn(Regex.Match(column, SumRegex), tableNames, ref aggrColumns) :
                                 Regex.IsMatch(column, AvgRegex) ? PopulateAvgColumn(Regex.Match(column, AvgRegex), tableNames, ref aggrColumns) :
                                 Regex.IsMatch(column, MaxRegex) ? PopulateMaxColumn(Regex.Match(column, MaxRegex), tableNames, ref aggrColumns) :
                                 Regex.IsMatch(column, MinRegex) ? PopulateMinColumn(Regex.Match(column, MinRegex), tableNames, ref aggrColumns) :
                                 Regex.IsMatch(column, FunctionRegex) ? PopulateFunctionColumn(Regex.Match(column, FunctionRegex), tableNames, ref aggrColumns) :
                                 PopulateCommonColumn(column, tableNames);

            }
            return returnColumns;
        }


        private static string PopulateFunctionColumn(Match functionMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            var columnAs = functionMatch.Groups[2].Success ? functionMatch.Groups[2].Value : null;
            // Only a single aggregate call may stand before AS; for example "upper(t1.name) AS n"
            // throws here.
            if (columnAs == null || !Regex.IsMatch(functionMatch.Groups[1].Value, AggregateCallRegex))
            {
                throw new UserFriendlyException("Please specify as in the function.");
            }
            if (columnAs != null)
            {
                // The label becomes the dictionary key, so a repeated label keeps the first call
                // text.
                aggrColumns.TryAdd(columnAs, functionMatch.Groups[1].Value);
            }
            // The call text is copied into the SQL as written. Example: "max(t1.col) AS top"
            // stores aggrColumns["top"] = "max(t1.col)" and returns " 'top', max(t1.col) ".
            return columnAs != null ? $" '{EscapeLiteral(columnAs)}', {functionMatch.Groups[1].Value} " : throw new UserFriendlyException("Please specify as in the function ex: func() AS columnAs' ");
        }

        /// <summary>
        /// Count Aggregation  columns
        /// </summary>
        /// <param name="countMatch"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        private static string PopulateCountColumn(Match countMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            // Example "count t1": t1 must be a key of tableNames, aggrColumns["countt1"] becomes
            // COUNT("t1"), and the selected pair is 'countt1' with COALESCE(COUNT(DISTINCT "t1"),
            // 0). The stored expression and the selected one therefore differ in DISTINCT and
            // COALESCE.
            var tableName = countMatch.Groups[1].Success ? countMatch.Groups[1].Value : null;
            if (tableName == null)
            {
                // With no table the label "count" maps to count(*); a later bare count leaves this
                // entry as it is because TryAdd does not overwrite.
                aggrColumns.TryAdd("count", "count(*)");
                return " 'count', count(*) ";
            }
            if (!tableNames.ContainsKey(tableName))
            {
                throw new UserFriendlyException("table " + tableName + " not found in count");
            }
            aggrColumns.TryAdd("count" + tableName, "COUNT(\"" + tableName + "\")");
            return $" 'count{tableName}', COALESCE(COUNT(DISTINCT \"{tableName}\"), 0) ";
        }

        /// <summary>
        /// Sum Aggregation  columns
        /// </summary>
        /// <param name="sumMatch"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        private static string PopulateSumColumn(Match sumMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            // Expects "table.column"; a value without a dot is rejected here rather than falling
            // back to the first table as plain columns do.
            var sumColumn = sumMatch.Groups[1].Success ? sumMatch.Groups[1].Value : null;
            if (sumColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'sum' function.");
            }

            if (sumColumn == null || !sumColumn.Contains('.'))
            {
                throw new UserFriendlyException("Please follow  Sum function syntax: \n 'sum tableName.ColumnName' ");
            }

            // SplitTableAndColumnName already throws for an unknown table; the text after the
            // first dot becomes the column and anything after a second dot is dropped.
            var tableData = SplitTableAndColumnName(sumColumn, tableNames);

            if (!tableNames.ContainsKey(tableData.TableName))
            {
                throw new UserFriendlyException("table " + tableData.TableName + " not found in sum");
            }

            // The returned name is the key read from Document, while the out value only feeds the
            // label.
            string alternateColumnName = CommonHelper.GetAlternateColumnName(tableData.ColumnName, out var columnAlias);


            var aggrColumnAs = "sum_" + tableData.TableName + "_" + columnAlias;

            // Example: "sum t1.amount" gives a label of "sum_t1_" plus the alias, and SUM over the
            // Document text cast to numeric; a stored value that is not numeric text makes
            // PostgreSQL reject the cast when the query runs.
            var aggrColumn = $"SUM((\"{tableData.TableName}\".\"Document\"->>'{EscapeLiteral(alternateColumnName)}')::numeric)";
            aggrColumns.TryAdd(aggrColumnAs, aggrColumn);

            return $" '{EscapeLiteral(aggrColumnAs)}', {aggrColumn} ";
        }

        /// <summary>
        /// Avg Aggregation  columns
        /// </summary>
        /// <param name="avgMatch"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        private static string PopulateAvgColumn(Match avgMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            // Same steps as the sum path, with AVG and an "avg_" label, computed over the numeric
            // cast of the Document text.
            var avgColumn = avgMatch.Groups[1].Success ? avgMatch.Groups[1].Value : null;
            if (avgColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'avg' function.");
            }
            if (avgColumn == null || !avgColumn.Contains('.'))
            {
                throw new UserFriendlyException("Please follow  avg function syntax: \n 'avg tableName.ColumnName' ");
            }
            var tableData = SplitTableAndColumnName(avgColumn, tableNames);

            if (!tableNames.ContainsKey(tableData.TableName))
            {
                throw new UserFriendlyException("table " + tableData.TableName + " not found in avg");
            }

            string alternateColumnName = CommonHelper.GetAlternateColumnName(tableData.ColumnName, out var columnAlias);

            var aggrColumnAs = "avg_" + tableData.TableName + "_" + columnAlias;

            var aggrColumn = $"AVG((\"{tableData.TableName}\".\"Document\"->>'{EscapeLiteral(alternateColumnName)}')::numeric)";
            aggrColumns.TryAdd(aggrColumnAs, aggrColumn);

            return $" '{EscapeLiteral(aggrColumnAs)}', {aggrColumn} ";
        }

        /// <summary>
        /// Max Aggregation  columns
        /// </summary>
        /// <param name="maxMatch"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        private static string PopulateMaxColumn(Match maxMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            // The out value from GetAlternateColumnName is compared case-insensitively to "date"
            // and "datetime" to choose the cast; any other value keeps the numeric cast.
            string dataTypeCast = "numeric";
            var maxColumn = maxMatch.Groups[1].Success ? maxMatch.Groups[1].Value : null;
            if (maxColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'max' function.");
            }

            if (maxColumn == null || !maxColumn.Contains('.'))
            {
                throw new UserFriendlyException("Please follow  max function syntax: \n 'max tableName.ColumnName' ");
            }
            var tableData = SplitTableAndColumnName(maxColumn, tableNames);

            if (!tableNames.ContainsKey(tableData.TableName))
            {
                throw new UserFriendlyException("table " + tableData.TableName + " not found in max");
            }

            string alternateColumnName = CommonHelper.GetAlternateColumnName(tableData.ColumnName, out var dataTypeJson);

            if (dataTypeJson.ToLower().Equals("date"))
            {
                dataTypeCast = "date";
            }
            else if (dataTypeJson.ToLower().Equals("datetime"))
            {
                // For datetime the label ends with the resolved column name rather than the out
                // value.
                var aggrColumnAsDate = "max_" + tableData.TableName + "_" + alternateColumnName;

                //Aggregation on DateTime expect standard columns require conversion from string to timestamp with timezone 
                //groupBy expect Document json due to the way it sorts.
                var aggrColumnDate = !StaticColumns.ResourceTableColumns.Contains(alternateColumnName) ?
                                    $"MAX(to_char((\"{tableData.TableName}\".\"Document\"->>'{EscapeLiteral(alternateColumnName)}')::timestamp,'yyyy-MM-dd HH:mm:sszzz'))" :
                                    $"MAX(\"{tableData.TableName}\".\"{alternateColumnName}\")";
                // Document values are cast to timestamp and formatted by to_char before MAX, so
                // the maximum is taken over the formatted text; names in
                // StaticColumns.ResourceTableColumns are read straight from the table column
                // instead.
                aggrColumns.TryAdd(aggrColumnAsDate, aggrColumnDate);
                return $" '{EscapeLiteral(aggrColumnAsDate)}', {aggrColumnDate} ";
            }

            // The label ends with the type value, e.g. "max_t1_date", so two max columns of the
            // same type on one table share a label and aggrColumns keeps only the first
            // expression.
            var aggrColumnAs = "max_" + tableData.TableName + "_" + dataTypeJson;

            var aggrColumn = $"MAX((\"{tableData.TableName}\".\"Document\"->>'{EscapeLiteral(alternateColumnName)}')::{dataTypeCast})";
            aggrColumns.TryAdd(aggrColumnAs, aggrColumn);

            return $" '{EscapeLiteral(aggrColumnAs)}', {aggrColumn} ";
        }

        /// <summary>
        /// Min Aggregation  columns
        /// </summary>
        /// <param name="minMatch"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        private static string PopulateMinColumn(Match minMatch, Dictionary<string, ResourceKey> tableNames, ref Dictionary<string, string> aggrColumns)
        {
            // Mirrors the max path with MIN and "min_" labels, including the date cast and the
            // datetime text formatting.
            string dataTypeCast = "numeric";
            var minColumn = minMatch.Groups[1].Success ? minMatch.Groups[1].Value : null;
            if (minColumn == null)
            {
                throw new UserFriendlyException("Please specify the table and column name in the 'min' function.");
            }

            if (minColumn == null || !minColumn.Contains('.'))
            {
                throw new UserFriendlyException("Please follow  min function syntax: \n 'min tableName.ColumnName' ");
            }
            var tableData = SplitTableAndColumnName(minColumn, tableNames);

            if (!tableNames.ContainsKey(tableData.TableName))
            {
                throw new UserFriendlyException("table " + tableData.TableName + " not found in min");
            }

            string alternateColumnName = CommonHelper.GetAlternateColumnName(tableData.ColumnName, out var dataTypeJson);

            if (dataTypeJson.ToLower().Equals("date"))
            {
                dataTypeCast = "date";

            }
            else if (dataTypeJson.ToLower().Equals("datetime"))
            {
                var aggrColumnAsDate = "min_" + tableData.TableName + "_" + alternateColumnName;

                //Aggregation on DateTime expect standard columns require conversion from string to timestamp with timezone 
                //groupBy expect Document json due to the way it sorts.
                var aggrColumnDate = !StaticColumns.ResourceTableColumns.Contains(alternateColumnName) ?
                                    $"MIN(to_char((\"{tableData.TableName}\".\"Document\"->>'{EscapeLiteral(alternateColumnName)}')::timestamp,'yyyy-MM-dd HH:mm:sszzz'))" :
                                    $"MIN(\"{tableData.TableName}\".\"{alternateColumnName}\")";
                aggrColumns.TryAdd(aggrColumnAsDate, aggrColumnDate);
                return $" '{EscapeLiteral(aggrColumnAsDate)}', {aggrColumnDate} ";
            }

            // As in the max path, the label ends with the type value, so same-type min columns on
            // one table collide and TryAdd keeps the first.
            var aggrColumnAs = "min_" + tableData.TableName + "_" + dataTypeJson;

            var aggrColumn = $"MIN((\"{tableData.TableName}\".\"Document\"->>'{EscapeLiteral(alternateColumnName)}')::{dataTypeCast})";
            aggrColumns.TryAdd(aggrColumnAs, aggrColumn);

            return $" '{EscapeLiteral(aggrColumnAs)}', {aggrColumn} ";
        }

        /// <summary>
        /// Populate select columns
        /// </summary>
        /// <param name="column"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        internal static string PopulateCommonColumn(string column, Dictionary<string, ResourceKey> tableNames)
        {
            // Plain columns produce a label/value pair without touching aggrColumns; a column with
            // no table prefix resolves to the first table in tableNames.
            var tableData = SplitTableAndColumnName(column, tableNames);

            if (tableData.IsDynamic)
            {
                string alternateColumnName = CommonHelper.GetAlternateColumnName(tableData.ColumnName, out var columnAlias);
                // Matches "id" in any letter case and maps it to the "Id" column.
                if ("ID".Equals(alternateColumnName.ToUpper()))
                {
                    return $" '{EscapeLiteral(columnAlias)}',\"{tableData.TableName}\".\"Id\" ";
                }else if (ColumnNames.DynamicEntityStaticColumns.Contains(alternateColumnName))
                {
                    return $" '{EscapeLiteral(columnAlias)}',\"{tableData.TableName}\".\"{alternateColumnName}\" ";
                }
                else
                {
                    // The -> operator returns the JSON value itself rather than text, so the
                    // selected value keeps its JSON type.
                    return $" '{EscapeLiteral(columnAlias)}',\"{tableData.TableName}\".\"Document\"->'{EscapeLiteral(alternateColumnName)}' ";
                }
            }

            string alternateColumnName2 = CommonHelper.GetAlternateColumnName(tableData.ColumnName, out var columnAlias2);
            // Non-dynamic tables hold fields as real columns; NormalizeHelper.ColumnNames maps the
            // name using the resource Key, and the result is escaped as a quoted identifier.
            return $" '{EscapeLiteral(columnAlias2)}',\"{tableData.TableName}\".\"{EscapeIdentifier(NormalizeHelper.ColumnNames(alternateColumnName2, tableData.Key))}\" ";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside an SQL string literal, e.g. it's becomes
        /// it''s; null is returned as null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Doubles double quotes for use inside a quoted identifier, e.g. a"b becomes a""b; null
        /// stays null.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Split column name to Table and Column - Perform Key mapping
        /// </summary>
        /// <param name="column"></param>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        private static ResourceKey SplitTableAndColumnName(string column, Dictionary<string, ResourceKey> tableNames)
        {
            // Example: "t1.amount" gives table t1 and column amount; ".amount" splits to one
            // entry, so the column stays ".amount" and the first table is used. An empty
            // tableNames makes First() throw InvalidOperationException.
            ResourceKey resourceKey;
            string tableName = string.Empty;
            string columnName = column;
            string[] tableColumn = column.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (tableColumn.Length >= 2)
            {
                tableName = tableColumn[0];
                columnName = tableColumn[1];
            }

            if (!string.IsNullOrEmpty(tableName))
            {
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException("The table named '" + tableName + "' was not found in the select columns");
                }

                resourceKey = tableNames[tableName];
            }
            else
            {
                // Falls back to the first enumerated entry of tableNames, so unprefixed columns
                // depend on that dictionary's enumeration order.
                resourceKey = tableNames.First().Value;
                tableName = tableNames.First().Key;
            }
            // Builds a new ResourceKey, so the entries held in tableNames are never modified.
            return new ResourceKey { Key = resourceKey.Key, IsDynamic = resourceKey.IsDynamic, Id = resourceKey.Id, TableName = tableName, ColumnName = columnName };
        }


    }
}
