/*
 * Turns a filter written as a JSON array into a PostgreSQL WHERE fragment and collects its values
 * as Npgsql parameters in a list the caller passes by reference. Convert accepts either one
 * condition [column, operator, value] or a group that mixes conditions, nested groups, "and"/"or"
 * glue and "!" negations. It recurses into nested groups with the same list, so parameter names
 * stay distinct across the whole filter. For each condition, GetOperandAndValue checks the
 * operator and returns the text that follows the column, and it hands back the raw value that
 * Convert then binds as a typed parameter. The isAggrBuild flag splits one filter into two passes:
 * one renders only conditions on aggregate columns, the other only the rest.
 */
using Abp.Dependency;
using Abp.Extensions;
using Abp.UI;
using Bpm.Common;
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Castle.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL
{
    internal static class FilterBuilder
    {
        /// <summary>
        /// Only these operators may appear in a condition's middle slot. Anything else throws in
        /// GetOperandAndValue, even for a condition that the current pass then skips.
        /// </summary>
        private static readonly string[] AllowedOperators = { "=", "<>", "!=", ">", ">=", "<", "<=", "contains", "notcontains", "startswith", "endswith" };

        /// <summary>
        /// tableNames maps the prefix of a "table.column" predicate to its resource. aggrColumns
        /// maps aggregate predicates to their SQL expressions. mainkeyAs is the alias used for
        /// predicates that have no prefix.
        /// </summary>
        internal static string Convert(string filterExpression,
            IDictionary<string, ResourceKey> tableNames,
            Dictionary<string, string> aggrColumns,
            bool isAggrBuild,
            string mainkeyAs,
            ref List<NpgsqlParameter> filterParams,
            ILogger logger = null)
        {
            // Double-quoted JSON strings are removed first, so brackets inside values are ignored;
            // then only the brackets are kept and only their count is used. A flat condition such
            // as ["name","=","x"] leaves two. A group such as [["a","=",1],"and",["b","=",2]]
            // leaves six and takes the group path.
            var filterCharacters = Regex.Replace(filterExpression, @"""(?:\\.|[^""\\])*""", string.Empty).Where(c => c == '[' || c == ']').Select((c, i) => (c == '[') == (i % 2 == 0)).ToArray();
            var jsonArray = (JsonConvert.DeserializeObject(filterExpression) as JArray);

            string filterSql = string.Empty;

            if (filterCharacters.Length == 2)
            {
                var predicate = string.Empty;

                // An array with fewer than three elements, including an empty one, leaves the
                // predicate empty, so the result is an empty string.
                if (jsonArray.Count >= 3)
                {
                    predicate = jsonArray[0].ToString();
                }

                // The XOR keeps each condition in its own pass. With isAggrBuild false, it passes
                // only when the predicate is not an aggregate column; with isAggrBuild true, only
                // when it is one.
                if (!string.IsNullOrEmpty(predicate) && (!aggrColumns.ContainsKey(predicate) ^ isAggrBuild))
                {
                    var jValue = (JValue)jsonArray[2];

                    // Every character other than word characters and dots becomes an underscore,
                    // e.g. "first name" becomes "first_name".
                    string parameterName = Regex.Replace(predicate, @"[^\w.]", "_");
                    var keyAlt = filterParams.FirstOrDefault(x => x.ParameterName.Equals(parameterName));
                    // A name already in use gets the current parameter count appended, e.g. a
                    // second "status" with one parameter in the list becomes "status1".
                    if (keyAlt != null)
                    {
                        parameterName = parameterName + filterParams.Count.ToString();
                    }

                    // op is the SQL after the column: an operator with a placeholder, an inline
                    // literal, a cast or IS NULL. valuePart is the value to bind, and it stays
                    // empty when op already holds the value.
                    string op = GetOperandAndValue(parameterName, jsonArray[1].ToString(), jValue, logger, out var valuePart);

                    if (!string.IsNullOrEmpty(valuePart))
                    {
                        // Drops the single quotes that GetOperandAndValue puts around dates and
                        // strings, so the bound value is the bare text.
                        valuePart = Unquote(valuePart);
                    }

                    if (isAggrBuild)
                    {
                        // Aggregate conditions always bind a bigint and replace the column with
                        // the aggregate expression. For example, with "total" mapped to SUM(x) and
                        // op "::numeric > @total", the fragment is "SUM(x) ::numeric > @total".
                        var filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Bigint)
                        {
                            Value = System.Convert.ToInt64(valuePart)
                        };
                        filterParams.Add(filterParam);

                        filterSql += aggrColumns[predicate] + " " + op;
                    }
                    else
                    {
                        // If the valuePart is empty, get the value alone.
                        if (string.IsNullOrEmpty(valuePart))
                        {
                            valuePart = jValue.Value?.ToString();
                        }

                        NpgsqlParameter filterParam;
                        // The parameter type follows the JSON token type: 5 binds as bigint, 5.5
                        // as numeric and true as boolean. Strings bind untyped, and a null value
                        // becomes DBNull.
                        switch (jValue.Type)
                        {
                            case JTokenType.Integer:
                                filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Bigint)
                                {
                                    Value = long.Parse(valuePart)
                                };

                                break;

                            case JTokenType.Float:
                                filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Numeric)
                                {
                                    Value = decimal.Parse(valuePart)
                                };
                                break;

                            case JTokenType.Date:
                                filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Date)
                                {
                                    Value = DateTime.Parse(valuePart)
                                };
                                break;

                            case JTokenType.Boolean:
                                filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Boolean)
                                {
                                    Value = bool.Parse(valuePart)
                                };
                                break;

                            default:
                                filterParam = new NpgsqlParameter(parameterName, (object)valuePart ?? DBNull.Value);
                                break;
                        }

                        // A dotted predicate names a table alias and a column. The alias must be a
                        // key of tableNames, or the request is rejected with a user-facing error.
                        if (predicate.Contains('.'))
                        {
                            var columnParts = predicate.Split('.');
                            var tableName = columnParts[0];
                            if (!tableNames.ContainsKey(tableName))
                            {
                                throw new UserFriendlyException($"{tableName} table name not found in filter");
                            }

                            var resourceKey = tableNames[tableName];
                            var columnName = NormalizeHelper.NormalizeDefaultColumnNames(columnParts[1]);
                            // Columns of a dynamic resource that are not among its static columns
                            // live in the JSON "Document" column and are read as text with ->>.
                            // Single quotes are doubled so the key stays one SQL literal.
                            if (resourceKey.IsDynamic && !ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
                            {
                                filterSql += @$"(""{tableName}"".""Document"" ->>'{columnName.Replace("'", "''")}') {op}";
                            }
                            else
                            {
                                // Real table columns get an upper-cased first letter ("name"
                                // becomes "Name") and doubled embedded double quotes inside the
                                // quoted identifier.
                                columnName = char.ToUpper(columnName[0]) + columnName.Substring(1, columnName.Length - 1);
                                filterSql += @$"(""{tableName}"".""{columnName.Replace("\"", "\"\"")}"") {op}";
                            }
                        }
                        else
                        {
                            // Unprefixed predicates belong to the main resource under mainkeyAs:
                            // static columns are quoted directly, and everything else is read from
                            // its Document JSON.
                            var columnName = NormalizeHelper.NormalizeDefaultColumnNames(predicate);
                            if (ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
                            {
                                filterSql += @$"(""{mainkeyAs}"".""{columnName}"") {op}";
                            }
                            else
                            {
                                filterSql += @$"(""{mainkeyAs}"".""Document"" ->>'{columnName.Replace("'", "''")}') {op}";
                            }
                        }

                        filterParams.Add(filterParam);
                    }
                }
            }
            else
            {
                foreach (var element in jsonArray)
                {
                    //Handling 'NOT'
                    if (element is JValue)
                    {
                        var value = ((JValue)element).Value.ToString().Trim();
                        // Both "!" and "!!" put NOT before whatever follows.
                        if ("!!".Equals(value) || "!".Equals(value) || (object)"!" == element)
                        {
                            filterSql += " NOT ";
                            continue;
                        }
                        //Handling 'and' / 'or'
                        var glue = value.ToLowerInvariant();
                        // Any other string in a group must be "and" or "or", compared without
                        // regard to case.
                        if (glue != "and" && glue != "or")
                        {
                            throw new UserFriendlyException($"{value} group operator is not supported in filter");
                        }

                        // Glue is dropped at the start and right after another glue, so a
                        // condition skipped by this pass does not leave two operators in a row.
                        // For [["a","=",1],"and",["cnt",">",2],"and",["b","=",3]] with cnt an
                        // aggregate column, the regular pass yields the a condition, one " and ",
                        // then the b condition.
                        if (!string.IsNullOrEmpty(filterSql) && !filterSql.TrimEnd().EndsWith(" or") && !filterSql.TrimEnd().EndsWith(" and"))
                        {
                            filterSql += $" {glue} ";
                        }

                        continue;
                    }

                    //Handling sub-query
                    if (element is JArray && ((JArray)element)[0] is JArray)
                    {
                        // Recurses with the same parameter list, without the logger, and wraps the
                        // result in parentheses.
                        var subQuery = "(" + Convert((element as JArray).ToString(), tableNames, aggrColumns, isAggrBuild, mainkeyAs, ref filterParams) + ")";
                        // A nested group whose conditions all belong to the other pass comes back
                        // empty as "()" and is left out.
                        if (!string.IsNullOrEmpty(subQuery) && !subQuery.Contains("()"))
                        {
                            filterSql += subQuery;
                        }

                        continue;
                    }

                    if (element is JArray)
                    {
                        string predicate = ((JArray)element)[0].ToString();
                        var jValue = (JValue)((JArray)element)[2];

                        string parameterName = Regex.Replace(predicate, @"[^\w.]", "_");
                        var keyAlt = filterParams.FirstOrDefault(x => x.ParameterName.Equals(parameterName));
                        if (keyAlt != null)
                        {
                            parameterName = parameterName + filterParams.Count.ToString();
                        }

                        // The operator is checked here, before the pass split below, so an
                        // unsupported operator throws even on a condition this pass would skip.
                        string op = GetOperandAndValue(parameterName, ((JArray)element)[1].ToString(), jValue, logger, out var valuePart);
                        if (!string.IsNullOrWhiteSpace(valuePart))
                        {
                            valuePart = Unquote(valuePart);
                        }

                        // Rendering from here on matches the single-condition path: binding,
                        // parameter type and column text.
                        if (!aggrColumns.ContainsKey(predicate) ^ isAggrBuild)
                        {
                            if (isAggrBuild)
                            {
                                var filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Bigint)
                                {
                                    Value = System.Convert.ToInt64(valuePart)
                                };
                                filterParams.Add(filterParam);

                                filterSql += aggrColumns[predicate] + " " + op;
                            }
                            else
                            {
                            // If the valuePart is empty, get the value alone.
                            if (string.IsNullOrEmpty(valuePart))
                                {
                                    valuePart = jValue.Value?.ToString();
                                }

                                NpgsqlParameter filterParam;
                                switch (jValue.Type)
                                {
                                    case JTokenType.Integer:
                                        filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Bigint)
                                        {
                                            Value = long.Parse(valuePart)
                                        };

                                        break;

                                    case JTokenType.Float:
                                        filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Numeric)
                                        {
                                            Value = decimal.Parse(valuePart)
                                        };
                                        break;

                                    case JTokenType.Date:
                                        filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Date)
                                        {
                                            Value = DateTime.Parse(valuePart)
                                        };
                                        break;

                                    case JTokenType.Boolean:
                                        filterParam = new NpgsqlParameter(parameterName, NpgsqlDbType.Boolean)
                                        {
                                            Value = bool.Parse(valuePart)
                                        };
                                        break;

                                    default:
                                        filterParam = new NpgsqlParameter(parameterName, (object)valuePart ?? DBNull.Value);
                                        break;
                                }

                                if (predicate.Contains('.'))
                                {
                                    var columnParts = predicate.Split('.');
                                    var tableName = columnParts[0];
                                    if (!tableNames.ContainsKey(tableName))
                                    {
                                        throw new UserFriendlyException($"{tableName} table name not found in filter");
                                    }

                                    var resourceKey = tableNames[tableName];
                                    var columnName = NormalizeHelper.NormalizeDefaultColumnNames(columnParts[1]);
                                    if (resourceKey.IsDynamic && !ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
                                    {
                                        filterSql += @$"(""{tableName}"".""Document"" ->>'{columnName.Replace("'", "''")}') {op}";
                                    }
                                    else
                                    {
                                        columnName = char.ToUpper(columnName[0]) + columnName.Substring(1, columnName.Length - 1);
                                        filterSql += @$"(""{tableName}"".""{columnName.Replace("\"", "\"\"")}"") {op}";
                                    }
                                }
                                else
                                {
                                    var columnName = NormalizeHelper.NormalizeDefaultColumnNames(predicate);
                                    if (ColumnNames.DynamicEntityStaticColumns.Contains(columnName))
                                    {
                                        filterSql += @$"(""{mainkeyAs}"".""{columnName}"") {op}";
                                    }
                                    else
                                    {
                                        filterSql += @$"(""{mainkeyAs}"".""Document"" ->>'{columnName.Replace("'", "''")}') {op}";
                                    }
                                }

                            filterParams.Add(filterParam);
                        }
                    }
                    }
                }
            }

            // A glue or NOT whose condition belongs to the other build has nothing after it.
            return Regex.Replace(filterSql, @"(\s+(and|or|NOT))+\s*$", string.Empty);
        }

        /// <summary>
        /// Removes one surrounding pair of single quotes when the text is longer than one
        /// character: "'abc'" becomes "abc", while "'" and "abc" are returned unchanged.
        /// </summary>
        private static string Unquote(string value)
        {
            return value.Length > 1 && value[0] == '\'' && value[^1] == '\'' ? value[1..^1] : value;
        }

        /// <summary>
        /// The branches are tried in order and the first match returns. valuePart is filled only on
        /// the paths whose returned text refers to a placeholder or whose caller needs the
        /// formatted value.
        /// </summary>
        private static string GetOperandAndValue(string paramName, string op, JValue value, ILogger logger, out string valuePart)
        {
            valuePart = string.Empty;
            logger?.Info("value type is:::paramName:" + paramName);
            if (!AllowedOperators.Contains(op))
            {
                throw new UserFriendlyException($"{op} operator is not supported in filter");
            }
            // These names inline the value as a bigint literal, e.g. " = 42", and leave valuePart
            // empty. The whole name must match, with "ID" compared case-insensitively, so "t.Id"
            // or "Id1" goes through the general path.
            if (paramName.Equals("CreatorUserId") || paramName.ToUpper().Equals("ID") || paramName.Equals("LastModifierUserId"))
            {
                return " " + op + " " + System.Convert.ToInt64(value.Value);
            }
            else if (paramName.Contains("CreationTime") || paramName.Contains("LastModificationTime"))
            {
                var dateValue = (DateTime) value.Value;
                valuePart = $"'{dateValue:yyyy-MM-dd HH:mm:ss.fff}'";
                return $" {op} '{dateValue:yyyy-MM-dd HH:mm:ss.fff}'";
            }
            logger?.Info("value type is:::" + value.Type);
            // A value written as "value::type" casts the column instead. The text is split at the
            // first "::", the type keeps only word characters and brackets, and the value has its
            // single quotes doubled. For example, "12::int" with ">" gives "::int > '12'".
            if (value.ToString().Contains("::"))
            {
                var valueArray = value.ToString().Split(new[] {"::"}, 2, StringSplitOptions.RemoveEmptyEntries);
                var castType = Regex.Replace(valueArray[1], @"[^\w\[\]]", string.Empty);
                var castValue = valueArray[0].Replace("'", "''");
                switch (value.Type) {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return $"::{castType} {op} {castValue}";
                    case JTokenType.Date:
                        return $"::{castType} {op} '{castValue}'";
                    case JTokenType.Boolean:
                        return $"::boolean {op} {value.Value}";
                    default:
                        return $"::{castType} {op} '{castValue}'";
                }
            }

            // With any other operator, a null falls through to the quoted default below.
            if (value.Type == JTokenType.Null && (op == "=" || op == "<>" || op == "!="))
            {
                return op == "=" ? " IS NULL" : " IS NOT NULL";
            }

            // valuePart becomes SQL literal text: numbers as they are, dates quoted to
            // milliseconds, booleans lower-cased, everything else in single quotes.
            switch (value.Type) {
                case JTokenType.Integer:
                case JTokenType.Float:
                    valuePart = value.Value.ToString();
                    break;
                case JTokenType.Date:
                    valuePart = $"'{(DateTime)value.Value:yyyy-MM-dd HH:mm:ss.fff}'";
                    break;
                case JTokenType.Boolean:
                    valuePart = value.Value.ToString().ToLower();
                    break;
                default:
                    valuePart = $"'{value.Value}'";
                    break;
            }

            // Text-match operators unquote the value and add % wildcards for PostgreSQL ILIKE,
            // which ignores case. With "abc", contains binds "%abc%", startswith binds "abc%" and
            // endswith binds "%abc".
            switch (op) {
                case "contains":
                    if (!string.IsNullOrWhiteSpace(valuePart))
                    {
                        valuePart = Unquote(valuePart);
                    }
                    valuePart = "%" + valuePart + "%";
                    return " ILIKE @" + paramName;

                case "notcontains":
                    if (!string.IsNullOrWhiteSpace(valuePart))
                    {
                        valuePart = Unquote(valuePart);
                    }
                    valuePart = "%" + valuePart + "%";
                    return " NOT ILIKE @" + paramName;
                    
                case "startswith":
                    if (!string.IsNullOrWhiteSpace(valuePart))
                    {
                        valuePart = Unquote(valuePart);
                    }
                    valuePart = valuePart + "%";
                    return " ILIKE @" + paramName;

                case "endswith":
                    if (!string.IsNullOrWhiteSpace(valuePart))
                    {
                        valuePart = Unquote(valuePart);
                    }
                    valuePart = "%" + valuePart;
                    return " ILIKE @" + paramName;

                default:
                    // Other comparisons cast the column to the value's type, so text read from the
                    // Document JSON compares as a number, date or boolean. Strings get no cast.
                    switch (value.Type) {
                        case JTokenType.Integer:
                        case JTokenType.Float:
                            return "::numeric " + op + " @" + paramName;
                        case JTokenType.Date:
                            return "::date " + op + " @" + paramName;
                        case JTokenType.Boolean:
                            return "::boolean " + op + " @" + paramName;
                    }

                    return op + " @" + paramName;
            }
        }
    }
}
