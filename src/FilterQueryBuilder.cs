/*
 * Turns a nested tree of filter rules into a parenthesized PostgreSQL WHERE fragment and collects
 * the Npgsql parameters for the values it binds. Convert walks the rules in order, recursing into
 * child queries, and sends each leaf by rule type to a GetOperand helper that resolves the table
 * and column and picks the SQL operator. Every helper maps a field either to a key in the table's
 * JSON "Document" column or to a real column, depending on whether the resource is dynamic and the
 * name is one of the static resource columns. Convert must add each parameter under the exact name
 * the helper writes after "@", and one parameter list grows across the whole recursion. Unknown
 * operators, arithmetic suffixes and table prefixes are rejected with UserFriendlyException.
 */
using Bpm.DynamicQL.Common;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.QueryBuilder.Dto;
using Newtonsoft.Json.Linq;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Abp.Extensions;
using Npgsql;
using Abp.Localization;
using Abp.Localization.Sources;
using Abp.UI;

namespace Bpm.DynamicQL
{
    /// <summary>
    /// Holds no state of its own: everything travels in the arguments, chiefly the parameter list
    /// passed down through Convert.
    /// </summary>
    static class FilterQueryBuilder
    {
        /// <summary>
        /// Builds the SQL for one query level. tableNames maps each table prefix a field may carry
        /// to its resource, and its first entry is the table used for fields with no prefix. New
        /// parameters are appended to filterParams, which is one list for the whole tree; the ref
        /// is never reassigned. An empty Rules list yields "()".
        /// </summary>
        public static StringBuilder Convert(ResourceQuery query, IDictionary<string, ResourceKey> tableNames, ref List<NpgsqlParameter> filterParams)
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.Append('(');

            // True only before the first rule, so Glue goes between rules and never ahead of the
            // first one; rules A and B with Glue "and" give "(A and B)".
            bool needAppendAnd = true;

            foreach (var rule in query.Rules)
            {
                if (!needAppendAnd)
                    queryBuilder.Append($" {query.Glue} ");

                // A nested query becomes its own parenthesized group through recursion, sharing
                // tableNames and the parameter list, so "(A or (B and C))" keeps the child's
                // grouping.
                if (rule.Query != null)
                {
                    var childQuery = Convert(rule.Query, tableNames, ref filterParams);
                    queryBuilder.Append(childQuery);
                }
                else
                {
                    // Include rules write their values into the SQL as quoted literals and add no
                    // parameters, so filterParams is untouched on this path.
                    if (rule.Includes != null)
                    {
                        // if rule type is includes
                        //predefined ex: [“Profile.LastName” IN (‘TEST’, ’Test1’, ’Test2’)] type: text 
                        //predefined ex: [Number IN(‘123’, ‘1234’)] type: numeric

                        switch (rule.Type)
                        {
                            case QueryRuleType.text:
                                queryBuilder.Append(GetOperandTextInclude(rule.Field, rule.Includes, tableNames));
                                break;
                            case QueryRuleType.number:
                                queryBuilder.Append(GetOperandNumericInclude(rule.Field, rule.Includes, tableNames));
                                break;
                            case QueryRuleType.date:
                                queryBuilder.Append(GetOperandDateInclude(rule.Field, rule.Includes, tableNames));
                                break;
                            case QueryRuleType.timestamp:
                                queryBuilder.Append(GetOperandTimeStampInclude(rule.Field, rule.Includes, tableNames));
                                break;
                            case QueryRuleType.timestamptz:
                                queryBuilder.Append(GetOperandTimeStampTzInclude(rule.Field, rule.Includes, tableNames));
                                break;
                            // Any rule type without its own include helper, such as the boolean or
                            // year types, is handled as text.
                            default:
                                queryBuilder.Append(GetOperandTextInclude(rule.Field, rule.Includes, tableNames));
                                break;
                        }
                    }
                    else
                    {
                        // name is the field with every character other than letters, digits,
                        // underscore and dot replaced by "_", followed by "_param"; "Profile.Last
                        // Name" becomes "Profile.Last_Name_param". fieldParam marks a rule that
                        // compares with another column named in Condition.Field rather than with a
                        // value.
                        bool nullParam = false;
                        bool fieldParam = false;
                        string name = Regex.Replace(rule.Field, @"[^\w.]", "_") + "_param";

                        // if rule includes field param
                        if (!rule.Condition.Field.IsNullOrEmpty())
                        {
                            fieldParam = true;
                        }

                        // if rule includes empty value (filter is null)
                        if (rule.Condition.Filter == null || "NULL".Equals(rule.Condition.Filter.ToString().ToUpper()))
                        {
                            // A missing Filter, or the text "null" in any casing, sets nullParam.
                            // No parameter is then added, and the helpers write the literal NULL
                            // where "@name" would go.
                            nullParam = true;
                        }
                        // Keeps parameter names unique across the tree. If any existing name
                        // starts with this one, the current list size is appended: with
                        // "Age_param" present and three parameters in the list, the next rule on
                        // Age binds "Age_param3". Because the test is a prefix match, an earlier
                        // "Age_paramStart" from a between rule also triggers the suffix.
                        var paramFilter = filterParams.FirstOrDefault(x => x.ParameterName.StartsWith(name));
                        if (paramFilter != null)
                        {
                            name = name + filterParams.Count;
                        }
                        // Each case binds the value with the Npgsql type that matches its helper's
                        // cast, then appends the helper's expression using the same name.
                        switch (rule.Type)
                        {
                            case QueryRuleType.text:
                                //predefined text conditions
                                //“equal”
                                //“notEqual”
                                //“contains”
                                //“notContains”
                                //“beginsWith”
                                //“notBeginsWith”
                                //“endsWith”
                                //“notEndsWith”
                                if (fieldParam)
                                {
                                    // With a compare field, the value in Filter is ignored and no
                                    // parameter is added; GetOperandField writes the other column
                                    // where the value would go.
                                    queryBuilder.Append(GetOperandField(rule.Field, rule.Condition.Type, tableNames, rule.Condition.Field));
                                }
                                else
                                {
                                    if (!nullParam)
                                    {
                                        // Turns the text into a LIKE pattern for the helper's LIKE
                                        // or NOT LIKE. "abc" becomes "%abc%" for the contains
                                        // kinds, "abc%" for the begins and starts kinds, and
                                        // "%abc" for the ends kinds; equal and the other types
                                        // keep the text as it is. The rule's own Filter is
                                        // overwritten, so the caller's query object holds the
                                        // pattern afterwards. Percent or underscore signs inside
                                        // the text stay and act as wildcards.
                                        switch (rule.Condition.Type)
                                        {
                                            case "contains":
                                                rule.Condition.Filter = $"%{rule.Condition.Filter}%";
                                                break;
                                            case "like":
                                                rule.Condition.Filter = $"%{rule.Condition.Filter}%";
                                                break;
                                            case "ilike":
                                                rule.Condition.Filter = $"%{rule.Condition.Filter}%";
                                                break;
                                            case "notContains":
                                            case "not contains":
                                                rule.Condition.Filter = $"%{rule.Condition.Filter}%";
                                                break;
                                            case "startsWith":
                                            case "notStartsWith":
                                                rule.Condition.Filter = $"{rule.Condition.Filter}%";
                                                break;
                                            case "endsWith":
                                            case "ends with":
                                            case "notEndsWith":
                                            case "not ends with":
                                                rule.Condition.Filter = $"%{rule.Condition.Filter}";
                                                break;
                                            case "beginsWith":
                                            case "begins with":
                                            case "notBeginsWith":
                                            case "not begins with":
                                                rule.Condition.Filter = $"{rule.Condition.Filter}%";
                                                break;
                                        }
                                        // Bound as text, so the value never appears in the SQL
                                        // string; the helper only writes "@" followed by this
                                        // name.
                                        var paramQuery = new NpgsqlParameter(name, NpgsqlDbType.Text)
                                        {
                                            Value = rule.Condition.Filter.ToString()
                                        };
                                        filterParams.Add(paramQuery);
                                    }
                                    // When nullParam is set, no parameter exists and the helper
                                    // writes NULL, so "is" and "is not" produce IS NULL and IS NOT
                                    // NULL.
                                    queryBuilder.Append(GetOperandTextValue(rule.Field, rule.Condition.Type, tableNames, name,nullParam));
                                }
                                
                                break;
                            case QueryRuleType.number:
                                //predefined number conditions
                                //“greater”
                                //“less”
                                //“greaterOrEqual”
                                //“lessOrEqual”
                                //“equal”
                                //“notEqual”

                                if (fieldParam)
                                {
                                    queryBuilder.Append(GetOperandField(rule.Field, rule.Condition.Type, tableNames, rule.Condition.Field));
                                }
                                else
                                {
                                    if (!nullParam)
                                    {
                                        // Parsed with the invariant culture, so "12.5" always
                                        // means twelve and a half whatever the server culture.
                                        // Text that is not a number makes decimal.Parse throw
                                        // before any SQL for this rule is appended.
                                        var paramQuery = new NpgsqlParameter(name, NpgsqlDbType.Numeric)
                                        {
                                            Value = decimal.Parse(rule.Condition.Filter.ToString(), CultureInfo.InvariantCulture)
                                        };
                                        filterParams.Add(paramQuery);
                                    }

                                    queryBuilder.Append(GetOperandNumericValue(rule.Field, rule.Condition.Type, tableNames, name, nullParam));
                                }
                                break;
                            case QueryRuleType.date:
                            case QueryRuleType.timestamp:
                            case QueryRuleType.timestamptz:

                                // Between rules need Filter to be an object with start and end
                                // members, which are read dynamically. Each end is parsed and
                                // bound separately under name + "Start" and name + "End", the
                                // names GetOperandDateValue writes for between.
                                if (rule.Condition.Type.Equals("between") || rule.Condition.Type.Equals("not between")) 
                                {
                                    string dateStart = rule.Condition.Filter.start;
                                    // DateTime.TryParse uses the current culture. A failed parse
                                    // becomes a UserFriendlyException carrying the localized
                                    // IncorrectDateTimeValue message with the field name.
                                    bool success = DateTime.TryParse(dateStart, out var clockDateStart);

                                    if (!success)
                                        throw new UserFriendlyException(L("IncorrectDateTimeValue", new[] { rule.Field }));

                                    // All three date rule types bind as TimestampTZ after
                                    // Abp.Timing.Clock.Normalize; only the cast on the column side
                                    // differs by rule type.
                                    var paramQueryStart = new NpgsqlParameter(name + "Start", NpgsqlDbType.TimestampTZ)
                                    {
                                        Value = Abp.Timing.Clock.Normalize(clockDateStart)
                                    };
                                    filterParams.Add(paramQueryStart);

                                    string dateEnd = rule.Condition.Filter.end;
                                    success = DateTime.TryParse(dateEnd, out var clockDateEnd);

                                    if (!success)
                                        throw new UserFriendlyException(L("IncorrectDateTimeValue", new[] { rule.Field }));

                                    var paramQueryEnd = new NpgsqlParameter(name + "End", NpgsqlDbType.TimestampTZ)
                                    {
                                        Value = Abp.Timing.Clock.Normalize(clockDateEnd)
                                    };

                                    filterParams.Add(paramQueryEnd);

                                    // fieldParam is passed on, so a compare field can replace the
                                    // single value, while the between expression still reads the
                                    // Start and End parameters.
                                    queryBuilder.Append(GetOperandDateValue(rule.Field, rule.Condition, tableNames, fieldParam,
                                            name, nullParam, rule.Type));
                                }
                                else
                                {
                                    // A null filter skips parsing and binding, and the helper then
                                    // compares with the literal NULL.
                                    if (!nullParam)
                                    {
                                        string date = rule.Condition.Filter.ToString();
                                        var success = DateTime.TryParse(date, out var clockDate);

                                        if (!success)
                                            throw new UserFriendlyException(L("IncorrectDateTimeValue", new[] { rule.Field }));

                                        var paramQuery = new NpgsqlParameter(name, NpgsqlDbType.TimestampTZ)
                                        {
                                            Value = Abp.Timing.Clock.Normalize(clockDate)
                                        };
                                        filterParams.Add(paramQuery);
                                    }

                                    queryBuilder.Append(GetOperandDateValue(rule.Field, rule.Condition, tableNames, fieldParam,
                                                                    name, nullParam, rule.Type));
                                }

                                //predefined date conditions
                                //“greater”
                                //“less”
                                //“greaterOrEqual”
                                //“lessOrEqual”
                                //“equal”
                                //“notEqual”
                                break;
                            case QueryRuleType.Bool:
                            case QueryRuleType.Boolean:

                                if (fieldParam)
                                {
                                    queryBuilder.Append(GetOperandField(rule.Field, rule.Condition.Type, tableNames, rule.Condition.Field));
                                }
                                else
                                {
                                    if (!nullParam)
                                    {
                                        // bool.Parse after lowering accepts "true" or "false" in
                                        // any casing; any other text, such as "1" or "yes",
                                        // throws.
                                        var paramQuery = new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Boolean)
                                        {
                                            Value = bool.Parse(rule.Condition.Filter.ToString().ToLower())
                                        };
                                        filterParams.Add(paramQuery);
                                    }

                                    queryBuilder.Append(GetOperandBoolValue(rule.Field, rule.Condition.Type, tableNames, name, nullParam));
                                }

                                //“equal”
                                //“notEqual”
                                //“is”
                                //“is not”
                                break;
                            
                            case QueryRuleType.year:

                                // The start and end members are cast to string and parsed with
                                // int.Parse, which throws on anything but a whole number, then
                                // bound as integers under the same Start and End suffixes as date
                                // between.
                                if (rule.Condition.Type.Equals("between") || rule.Condition.Type.Equals("not between"))
                                {
                                    filterParams.Add(new NpgsqlParameter(name + "Start", NpgsqlTypes.NpgsqlDbType.Integer)
                                    {
                                        Value = int.Parse((string)rule.Condition.Filter.start)
                                    });
                                    filterParams.Add(new NpgsqlParameter(name + "End", NpgsqlTypes.NpgsqlDbType.Integer)
                                    {
                                        Value = int.Parse((string)rule.Condition.Filter.end)
                                    });
                                }
                                else if (!nullParam)
                                {
                                    // A single year is parsed from the text of Filter; "2021"
                                    // binds the integer 2021.
                                    var paramQuery = new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Integer)
                                    {
                                        Value = int.Parse(rule.Condition.Filter.ToString())
                                    };
                                    filterParams.Add(paramQuery);
                                }

                                // The year helper is told to cast the column to date, so EXTRACT
                                // reads the year of a date value: a stored "2021-06-30" tested for
                                // equality with a bound 2021 matches.
                                queryBuilder.Append(GetOperandYearValue(rule.Field, rule.Condition, tableNames, fieldParam,
                                                                name, nullParam, QueryRuleType.date));

                                //“equal”
                                //“notEqual”
                                //“is”
                                //“is not”
                                break;
                        }
                    }
                }

                needAppendAnd = false;
            }

            queryBuilder.Append(')');

            return queryBuilder;
        }

        #region Operand Value Processing

        /// <summary>
        /// Builds "column IN ('a','b')" for text. The field is either "Table.Field", whose table
        /// must be a key of tableNames, or a bare field on the default table.
        /// </summary>
        private static string GetOperandTextInclude(string field, List<string> includes, IDictionary<string, ResourceKey> tableNames)
        {
            // The first entry of tableNames is the default table for a field with no prefix; a
            // prefix, when present, must itself be a key, or the rule fails with a
            // UserFriendlyException.
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            // Only the first two dot-separated parts are used: "Profile.LastName.X" names table
            // Profile and field LastName.
            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in filter");
                }
                tableResource = tableNames[tableName];
            }

            // Quotes are doubled in the name so it can sit inside the JSON key literal or inside
            // the column identifier.
            string normalizedFilterName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));
            string includesString = "(";
            string delimiter = string.Empty;
            // Each value loses all double and single quotes and is then wrapped in single quotes:
            // ["O'Hara", "Test"] becomes ('OHara','Test').
            foreach (string include in includes)
            {
                string inc = include.ToString();
                inc = inc.Replace("\"", "");
                inc = inc.Replace("'", "");
                includesString = includesString + delimiter + "'" + inc + "'";
                delimiter = ",";
            }

            // SQL rejects an empty IN list, so an empty includes list gives IN (''), which matches
            // only empty text.
            if (includes.Count == 0)
            {
                includesString += "''";
            }

            includesString += ")";

            // Dynamic resources keep fields in the JSON Document column, read as text with ->>,
            // unless the name is one of the static resource columns; this test uses the name
            // before capitalizing.
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns
                .Contains(normalizedFilterName))
                return $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' IN {includesString}";

            // Real columns are written with a leading capital: "lastName" becomes "LastName". An
            // empty field name throws on the [0] index.
            var databaseFilterName = char.ToUpper(normalizedFilterName[0]) + normalizedFilterName.Substring(1);

            return $"\"{tableName}\".\"{databaseFilterName}\" IN {includesString}";
        }

        /// <summary>
        /// Resolves and quotes the field like the text include, casts the column to a number, and
        /// still writes the values as quoted literals for PostgreSQL to convert in the comparison.
        /// </summary>
        private static string GetOperandNumericInclude(string field, List<string> includes, IDictionary<string, ResourceKey> tableNames)
        {
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in filter");
                }
                tableResource = tableNames[tableName];
            }

            string normalizedFilterName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));
            string includesString = "(";

            string delimiter = string.Empty;
            foreach (string include in includes)
            {
                string inc = include.ToString();
                inc = inc.Replace("\"", "");
                inc = inc.Replace("'", "");
                includesString = includesString + delimiter + "'" + inc + "'";
                delimiter = ",";
            }

            // An empty list gives IN (NULL), which matches no row.
            if (includes.Count == 0)
            {
                includesString += "NULL";
            }

            includesString += ")";

            // JSON values are cast to numeric, while a real column is cast to bigint.
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns
                .Contains(normalizedFilterName))
                return $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric IN {includesString}";

            var databaseFilterName = char.ToUpper(normalizedFilterName[0]) + normalizedFilterName.Substring(1);

            return $"(\"{tableName}\".\"{databaseFilterName}\")::bigint IN {includesString}";
        }

        /// <summary>
        /// Always reads the field from the JSON Document column of its table, whatever kind of
        /// resource that is, and casts it to date before matching against the literals.
        /// </summary>
        private static string GetOperandDateInclude(string field, List<string> includes, IDictionary<string, ResourceKey> tableNames)
        {
            string includesString = "(";
            string delimiter = string.Empty;
            // IncludeNameParts checks the table prefix and quotes the field name; unlike the value
            // helpers, this path does not run NormalizeDefaultColumnNames.
            string[] nameParts = IncludeNameParts(field, tableNames);

            foreach (string include in includes)
            {
                string inc = include.ToString();
                inc = inc.Replace("\"", "");
                inc = inc.Replace("'", "");
                includesString = includesString + delimiter + "'" + inc + "'";
                delimiter = ",";
            }

            if (includes.Count == 0)
            {
                includesString += "NULL";
            }

            includesString += ")";

            return
                $"(\"{nameParts[0]}\".\"Document\"->>'{nameParts[1]}')::date IN {includesString}";
        }

        /// <summary>
        /// Works like the date include, with the JSON value cast to timestamp.
        /// </summary>
        private static string GetOperandTimeStampInclude(string field, List<string> includes, IDictionary<string, ResourceKey> tableNames)
        {
            string includesString = "(";
            string delimiter = string.Empty;
            string[] nameParts = IncludeNameParts(field, tableNames);

            // The loop variable is typed JToken, so each string is converted to a token and its
            // ToString text goes through the same quote stripping.
            foreach (JToken include in includes)
            {
                string inc = include.ToString();
                inc = inc.Replace("\"", "");
                inc = inc.Replace("'", "");
                includesString = includesString + delimiter + "'" + inc + "'";
                delimiter = ",";
            }

            if (includes.Count == 0)
            {
                includesString += "NULL";
            }

            includesString += ")";

            return
                $"(\"{nameParts[0]}\".\"Document\"->>'{nameParts[1]}')::timestamp IN {includesString}";
        }

        /// <summary>
        /// Works like the timestamp include, with the JSON value cast to timestamptz so the time
        /// zone takes part in the comparison.
        /// </summary>
        private static string GetOperandTimeStampTzInclude(string field, List<string> includes, IDictionary<string, ResourceKey> tableNames)
        {
            string includesString = "(";
            string delimiter = string.Empty;
            string[] nameParts = IncludeNameParts(field, tableNames);

            foreach (JToken include in includes)
            {
                string inc = include.ToString();
                inc = inc.Replace("\"", "");
                inc = inc.Replace("'", "");
                includesString = includesString + delimiter + "'" + inc + "'";
                delimiter = ",";
            }

            if (includes.Count == 0)
            {
                includesString += "NULL";
            }

            includesString += ")";

            return
                $"(\"{nameParts[0]}\".\"Document\"->>'{nameParts[1]}')::timestamptz IN {includesString}";
        }

        private static string GetOperandTextValue(string field, string conditionType, IDictionary<string, ResourceKey> tableNames, string parameterName, bool nullParam)
        {
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in filter");
                }
                tableResource = tableNames[tableName];
            }

            string normalizedFilterName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));

            // The name written after "@" must equal the parameter Convert added, including any
            // count suffix, or the command will lack a value for it.
            string modifiedFilter = "NULL";
            if (!nullParam)
            {
                modifiedFilter = "@" + parameterName;
            }

            string templateExpression;
            // LIKE serves contains, begins and ends alike; what tells them apart is where Convert
            // placed the % signs.
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns
                .Contains(normalizedFilterName))
            {
                switch (conditionType)
                {
                    case "equal":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' = {modifiedFilter}";
                        break;
                    case "notEqual":
                    case "not equal":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' <> {modifiedFilter}";
                        break;
                    case "contains":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' LIKE {modifiedFilter}";
                        break;
                    case "notContains":
                    case "not contains":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' NOT LIKE {modifiedFilter}";
                        break;
                    case "beginsWith":
                    case "begins with":
                    case "startsWith":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' LIKE {modifiedFilter}";
                        break;
                    case "notBeginsWith":
                    case "not begins with":
                    case "notStartsWith":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' NOT LIKE {modifiedFilter}";
                        break;
                    case "endsWith":
                    case "ends with":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' LIKE {modifiedFilter}";
                        break;
                    case "notEndsWith":
                    case "not ends with":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' NOT LIKE {modifiedFilter}";
                        break;
                    case "is":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' is {modifiedFilter}";
                        break;
                    case "is not":
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' is not {modifiedFilter}";
                        break;

                    default:
                        // Types such as "like", "ilike" or ">=" land here and are written as the
                        // operator itself; anything else throws.
                        templateExpression = $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' {Operator(conditionType)} {modifiedFilter}";
                        break;
                }

                return templateExpression;
            }

            // Real columns are compared directly, with the field's first letter capitalized to
            // form the column name.
            var databaseFilterName = char.ToUpper(normalizedFilterName[0]) + normalizedFilterName.Substring(1);
            switch (conditionType)
            {
                case "equal":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" = {modifiedFilter}";
                    break;
                case "notEqual":
                case "not equal":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" <> {modifiedFilter}";
                    break;
                case "contains":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" LIKE {modifiedFilter}";
                    break;
                case "notContains":
                case "not contains":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" NOT LIKE {modifiedFilter}";
                    break;
                case "beginsWith":
                case "begins with":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" LIKE {modifiedFilter}";
                    break;
                case "notBeginsWith":
                case "not begins with":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" NOT LIKE {modifiedFilter}";
                    break;
                case "endsWith":
                case "ends with":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" LIKE {modifiedFilter}";
                    break;
                case "notEndsWith":
                case "not ends with":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" NOT LIKE {modifiedFilter}";
                    break;
                case "is":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" IS {modifiedFilter}";
                    break;
                case "is not":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" IS NOT {modifiedFilter}";
                    break;
                
                default:
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" {Operator(conditionType)} {modifiedFilter}";
                    break;
            }
            return templateExpression;
        }

        /// <summary>
        /// Compares a field with another column named in fieldName, which is written on the right
        /// side in place of a value, so no parameters are involved. fieldName may carry its own
        /// table prefix and an arithmetic suffix after a space.
        /// </summary>
        private static string GetOperandField(string field, string conditionType, IDictionary<string, ResourceKey> tableNames, string fieldName)
        {
            string tableName = tableNames.First().Key;
            string currentField = field;
            ResourceKey tableResource = tableNames.First().Value;
          
            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                currentField = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in filter");
                }
                tableResource = tableNames[tableName];
            }

            string normalizedFilterName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(currentField));
            // The right side is resolved like the left: a "Table.Field" prefix must be a key of
            // tableNames, and a bare name stays on the left side's table.
            var filter = fieldName;
            var tableNameCond = tableName;
            var tableResourceCond = tableResource;
            var anotherField = fieldName;
            if (fieldName.Contains('.'))
            {
                string[] fieldParts = fieldName.Split('.');
                tableNameCond = fieldParts[0];
                anotherField = fieldParts[1];
                if (!tableNames.ContainsKey(tableNameCond))
                {
                    throw new UserFriendlyException($"{tableNameCond} table name not found in query filter");
                }
                tableResourceCond = tableNames[tableNameCond];
            }
            // NormalizeDefaultColumnNames runs on the whole right-side text, suffix included,
            // before the split at the space.
            string fieldWithoutExt = NormalizeHelper.NormalizeDefaultColumnNames(anotherField);
            var fieldNameCond = fieldWithoutExt;
            var increment = string.Empty;
            // Text after the first space is an arithmetic suffix checked by Increment. For "Total
            // + 5", fieldNameCond is "Total", startIndex is 6, and the length passed is 9 - 6 = 3,
            // which gives "+ 5"; a real column then reads "T"."Total" + 5.
            if (fieldNameCond.Contains(' '))
            {
                fieldNameCond = fieldNameCond.Split(' ')[0];
                var startIndex = fieldNameCond.Length + 1;
                var endIndex = fieldWithoutExt.Length - startIndex;
                increment = Increment(fieldWithoutExt.Substring(startIndex, endIndex));
            }
            // On the dynamic path the whole normalized text, suffix included, is quoted as the
            // JSON key, and the suffix is not applied as arithmetic; only a real column gets the
            // suffix written after it.
            if (tableResourceCond.IsDynamic && !StaticColumns.ResourceTableColumns
                .Contains(fieldNameCond))
            {
                filter = $"\"{tableNameCond}\".\"Document\"->>'{Quote(fieldWithoutExt)}'";
            }
            else
            {
                // The first letter is capitalized for the column name; with no suffix the
                // expression ends in a space, which SQL ignores.
                var fieldNameCap = Quote(char.ToUpper(fieldNameCond[0]) + fieldNameCond.Substring(1, fieldNameCond.Length - 1));
                filter = $"\"{tableNameCond}\".\"{fieldNameCap}\" {increment}";
            }
            // The left side uses the same dynamic test as the value helpers, and condition names
            // map to the same operators as in GetOperandTextValue, so LIKE here takes the other
            // column as its pattern.
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns
                .Contains(normalizedFilterName))
            {
                switch (conditionType)
                {
                    case "equal":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' = {filter}";
                        break;
                    case "notEqual":
                    case "not equal":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' <> {filter}";
                        break;
                    case "contains":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' LIKE {filter}";
                        break;
                    case "notContains":
                    case "not contains":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' NOT LIKE {filter}";
                        break;
                    case "beginsWith":
                    case "begins with":
                    case "startsWith":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' LIKE {filter}";
                        break;
                    case "notBeginsWith":
                    case "not begins with":
                    case "notStartsWith":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' NOT LIKE {filter}";
                        break;
                    case "endsWith":
                    case "ends with":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' LIKE {filter}";
                        break;
                    case "notEndsWith":
                    case "not ends with":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' NOT LIKE {filter}";
                        break;
                    case "is":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' is {filter}";
                        break;
                    case "is not":
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' is not {filter}";
                        break;
                    default:
                        fieldNameCond =
                            $"\"{tableName}\".\"Document\"->>'{normalizedFilterName}' {Operator(conditionType)} {filter}";
                        break;
                }
                return fieldNameCond;
            }

            // Capitalized the same way as the real-column name on the right side.
            var fieldName2Cap =
                char.ToUpper(normalizedFilterName[0]) + normalizedFilterName.Substring(1);
            switch (conditionType)
            {
                case "equal":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" = {filter}";
                    break;
                case "notEqual":
                case "not equal":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" <> {filter}";
                    break;
                case "contains":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" LIKE {filter}";
                    break;
                case "notContains":
                case "not contains":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" NOT LIKE {filter}";
                    break;
                case "beginsWith":
                case "begins with":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" LIKE {filter}";
                    break;
                case "notBeginsWith":
                case "not begins with":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" NOT LIKE {filter}";
                    break;
                case "endsWith":
                case "ends with":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" LIKE {filter}";
                    break;
                case "notEndsWith":
                case "not ends with":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" NOT LIKE {filter}";
                    break;
                case "is":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" IS {filter}";
                    break;
                case "is not":
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" IS NOT {filter}";
                    break;
                default:
                    fieldNameCond =
                        $"\"{tableName}\".\"{fieldName2Cap}\" {Operator(conditionType)} {filter}";
                    break;
            }
            return fieldNameCond;
        }

        private static string GetOperandNumericValue(string field, string conditionType, IDictionary<string, ResourceKey> tableNames, string parameterName, bool nullParam)
        {
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in filter");
                }
                tableResource = tableNames[tableName];
            }

            string normalizedFilterName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));
            string modifiedFilter = "NULL";
            if (!nullParam)
            {
                modifiedFilter = "@" + parameterName;
            }

            string templateExpression;
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns
                .Contains(normalizedFilterName))
            {
                // A field with three dot parts names a key nested one level down in the JSON:
                // "Orders.Amount.Value" reads "Document"->'Amount'->>'Value' from table Orders.
                // The -> step keeps the inner object as JSON so ->> can take the last key as text.
                string[] nameParts = Quote(field).Split('.');
                if (nameParts.Length > 2)
                {
                    switch (conditionType)
                    {
                        case "greater":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric > {modifiedFilter}";
                            break;
                        case "less":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric < {modifiedFilter}";
                            break;
                        case "greaterOrEqual":
                        case "greater or equal":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric >= {modifiedFilter}";
                            break;
                        case "lessOrEqual":
                        case "less or equal":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric <= {modifiedFilter}";
                            break;
                        case "equal":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric = {modifiedFilter}";
                            break;
                        case "notEqual":
                        case "not equal":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric != {modifiedFilter}";
                            break;
                        // For numbers, contains and notContains mean equal and not equal.
                        case "contains":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric = {modifiedFilter}";
                            break;
                        case "notContains":
                        case "not contains":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric !={modifiedFilter}";
                            break;
                        case "is":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric IS {modifiedFilter}";
                            break;
                        case "is not":
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric IS NOT {modifiedFilter}";
                            break;
                        default:
                            templateExpression = $"(\"{tableName}\".\"Document\"->'{normalizedFilterName}'->>'{nameParts[2]}')::numeric {Operator(conditionType)} {modifiedFilter}";
                            break;
                    }
                    return templateExpression;
                }

                // Two-part or bare fields read the JSON key directly with ->>.
                switch (conditionType)
                {
                    case "greater":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric > {modifiedFilter}";
                        break;
                    case "less":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric < {modifiedFilter}";
                        break;
                    case "greaterOrEqual":
                    case "greater or equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric >= {modifiedFilter}";
                        break;
                    case "lessOrEqual":
                    case "less or equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric <= {modifiedFilter}";
                        break;
                    case "equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric = {modifiedFilter}";
                        break;
                    case "notEqual":
                    case "not equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric != {modifiedFilter}";
                        break;
                    case "contains":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric = {modifiedFilter}";
                        break;
                    case "notContains":
                    case "not contains":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric !={modifiedFilter}";
                        break;
                    case "is":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric IS {modifiedFilter}";
                        break;
                    case "is not":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric IS NOT {modifiedFilter}";
                        break;

                    default:
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::numeric {Operator(conditionType)} {modifiedFilter}";
                        break;
                }

                return templateExpression;
            }

            // Real columns take the same operators, with the column cast to numeric.
            var databaseFilterName = char.ToUpper(normalizedFilterName[0]) + normalizedFilterName.Substring(1);
            switch (conditionType)
            {
                case "greater":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric > {modifiedFilter}";
                    break;
                case "less":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric < {modifiedFilter}";
                    break;
                case "greaterOrEqual":
                case "greater or equal":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric >= {modifiedFilter}";
                    break;
                case "lessOrEqual":
                case "less or equal":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric <= {modifiedFilter}";
                    break;
                case "equal":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric = {modifiedFilter}";
                    break;
                case "notEqual":
                case "not equal":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric != {modifiedFilter}";
                    break;
                case "contains":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric = {modifiedFilter}";
                    break;
                case "notContains":
                case "not contains":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric != {modifiedFilter}";
                    break;
                // IS and IS NOT compare the column without a cast.
                case "is":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" IS {modifiedFilter}";
                    break;
                case "is not":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" IS NOT {modifiedFilter}";
                    break;
                
                default:
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::numeric {Operator(conditionType)} {modifiedFilter}";
                    break;
            }

            return templateExpression;
        }

        /// <summary>
        /// Builds a boolean comparison, accepting "=", "&lt;&gt;" and "!=" as condition names
        /// besides equal and notEqual.
        /// </summary>
        private static string GetOperandBoolValue(string field, string conditionType, IDictionary<string, ResourceKey> tableNames, string parameterName, bool nullParam)
        {
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in filter");
                }
                tableResource = tableNames[tableName];
            }

            string normalizedFilterName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));
            string modifiedFilter = "NULL";
            if (!nullParam)
            {
                modifiedFilter = "@" + parameterName;
            }

            string templateExpression;
            // Every field of a dynamic resource is read from the JSON Document, with no exception
            // for static resource columns, and cast with ::bool.
            if (tableResource.IsDynamic)
            {
                switch (conditionType)
                {
                    case "equal":
                    case "=":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::bool = {modifiedFilter}";
                        break;
                    case "notEqual":
                    case "not equal":
                    case "<>":
                    case "!=":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::bool != {modifiedFilter}";
                        break;
                    case "is":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::bool IS {modifiedFilter}";
                        break;
                    case "is not":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::bool IS NOT {modifiedFilter}";
                        break;

                    default:
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFilterName}')::bool {Operator(conditionType)} {modifiedFilter}";
                        break;
                }

                return templateExpression;
            }

            // Real columns are cast to bool for the equality cases and compared uncast for IS and
            // IS NOT.
            var databaseFilterName = char.ToUpper(normalizedFilterName[0]) + normalizedFilterName.Substring(1);
            switch (conditionType)
            {
                case "equal":
                case "=":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::bool = {modifiedFilter}";
                    break;
                case "notEqual":
                case "not equal":
                case "<>":
                case "!=":
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::bool != {modifiedFilter}";
                    break;
                case "is":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" IS {modifiedFilter}";
                    break;
                case "is not":
                    templateExpression = $"\"{tableName}\".\"{databaseFilterName}\" IS NOT {modifiedFilter}";
                    break;

                default:
                    templateExpression = $"(\"{tableName}\".\"{databaseFilterName}\")::bool {Operator(conditionType)} {modifiedFilter}";
                    break;
            }

            return templateExpression;
        }

        private static string GetOperandDateValue(string field, QueryCondition condition, IDictionary<string, ResourceKey> tableNames, bool fieldParam, string parameterName, 
            bool nullParam,  QueryRuleType castType)
        {
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in query filter");
                }
                            
                tableResource = tableNames[tableName];
            }

               
            // Between cases ignore this value and write the Start and End parameters directly.
            var filter = "NULL";
            if (!nullParam)
            {
                filter = "@" + parameterName;
            }

            // With a compare field, the right side becomes another column, resolved as in
            // GetOperandField and cast to castType, which replaces any parameter reference.
            if (fieldParam)
            {
                var tableNameCond = tableName;
                var tableResourceCond = tableResource;
                var anotherField = condition.Field;
                if (condition.Field.Contains('.'))
                {
                    string[] fieldParts = condition.Field.Split('.');
                    tableNameCond = fieldParts[0];
                    anotherField = fieldParts[1];
                    if (!tableNames.ContainsKey(tableNameCond))
                    {
                        throw new UserFriendlyException($"{tableNameCond} table name not found in query filter");
                    }
                    tableResourceCond = tableNames[tableNameCond];
                }
                var fieldWithoutExt =
                    NormalizeHelper.NormalizeDefaultColumnNames(anotherField);
                var fieldNameCond = fieldWithoutExt;
                var increment = string.Empty;
                // Same suffix split as in GetOperandField: "Created + interval '1 day'" gives
                // column Created, startIndex 8, and suffix "+ interval '1 day'", which Increment
                // accepts.
                if (fieldNameCond.Contains(' '))
                {
                    fieldNameCond = fieldNameCond.Split(' ')[0];
                    var startIndex = fieldNameCond.Length + 1;
                    var endIndex = fieldWithoutExt.Length - startIndex;
                    increment = Increment(fieldWithoutExt.Substring(startIndex, endIndex));
                }
                if (tableResourceCond.IsDynamic
                    && !StaticColumns.ResourceTableColumns.Contains(fieldNameCond))
                    filter = $"(\"{tableNameCond}\".\"Document\"->>'{Quote(fieldWithoutExt)}')::{castType}";
                else
                {
                    var fieldNameCap = Quote(char.ToUpper(fieldNameCond[0]) + fieldNameCond.Substring(1, fieldNameCond.Length - 1));
                    // The suffix goes inside the parentheses, so the arithmetic runs before the
                    // cast, as in ("T"."Created" + interval '1 day')::date.
                    filter = $"(\"{tableNameCond}\".\"{fieldNameCap}\" {increment})::{castType}";
                }
            }

            // The left side is normalized and quoted only after the right side is built, and the
            // static-column test uses the quoted name.
            string normalizedFieldName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));
            string templateExpression;
            // JSON text is cast to castType in every case, so PostgreSQL raises an error when a
            // stored value is not a valid date for that type.
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedFieldName))
            {
                switch (condition.Type)
                {
                    case "greater":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} > {filter}";
                        break;
                    case "less":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} < {filter}";
                        break;
                    case "greaterOrEqual":
                    case "greater or equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} >= {filter}";
                        break;
                    case "lessOrEqual":
                    case "less or equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} <= {filter}";
                        break;
                    case "equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} = {filter}";
                        break;
                    case "notEqual":
                    case "not equal":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} != {filter}";
                        break;
                    case "contains":
                        templateExpression =
                            $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} = {filter}";
                        break;
                    case "notContains":
                    case "not contains":
                        templateExpression =
                            $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} != {filter}";
                        break;
                    case "is":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} IS {filter}";
                        break;
                    case "is not":
                        templateExpression = $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} IS NOT {filter}";
                        break;
                    // Needs both parameters Convert added under parameterName + "Start" and +
                    // "End"; BETWEEN bounds are inclusive, so a range from 1 to 31 January keeps
                    // both end days.
                    case "between":
                        templateExpression =
                            $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} between @{parameterName}Start AND @{parameterName}End";
                        break;
                    case "not between":
                        templateExpression =
                            $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} not between @{parameterName}Start AND @{parameterName}End";
                        break;
                    default:
                        templateExpression =
                            $"(\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType} {Operator(condition.Type)} {filter}";
                        break;
                }

                return templateExpression;
            }

            // On the real-column path most cases cast the column, while IS, IS NOT and both
            // between cases compare the column uncast.
            var normalizedFilterName = char.ToUpper(normalizedFieldName[0]) + normalizedFieldName.Substring(1);
            switch (condition.Type)
            {
                case "greater":
                    templateExpression = $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} >{filter}";
                    break;
                case "less":
                    templateExpression = $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} < {filter}";
                    break;
                case "greaterOrEqual":
                case "greater or equal":
                    templateExpression = $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} >= {filter}";
                    break;
                case "lessOrEqual":
                case "less or equal":
                    templateExpression = $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} <= {filter}";
                    break;
                case "equal":
                    templateExpression = $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} = {filter}";
                    break;
                case "notEqual":
                case "not equal":
                    templateExpression = $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} != {filter}";
                    break;
                case "contains":
                    templateExpression =
                        $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} = {filter}";
                    break;
                case "notContains":
                case "not contains":
                    templateExpression =
                        $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} != {filter}";
                    break;
                case "is":
                    templateExpression = $"\"{tableName}\".\"{normalizedFilterName}\" IS {filter}";
                    break;
                case "is not":
                    templateExpression = $"\"{tableName}\".\"{normalizedFilterName}\" IS NOT {filter}";
                    break;
                case "between":
                    templateExpression =
                        $"\"{tableName}\".\"{normalizedFilterName}\" between @{parameterName}Start AND @{parameterName}End";
                    break;
                case "not between":
                    templateExpression =
                        $"\"{tableName}\".\"{normalizedFilterName}\" not between @{parameterName}Start AND @{parameterName}End";
                    break;
                default:
                    templateExpression =
                        $"(\"{tableName}\".\"{normalizedFilterName}\")::{castType} {Operator(condition.Type)} {filter}";
                    break;
            }

            return templateExpression;
        }
        /// <summary>
        /// Compares the year of a date field with an integer. Convert always passes date as
        /// castType, so the value is cast to date before EXTRACT(YEAR ...).
        /// </summary>
        private static string GetOperandYearValue(string field, QueryCondition condition, IDictionary<string, ResourceKey> tableNames, bool fieldParam, string parameterName,
            bool nullParam,  QueryRuleType castType)
        {
            string tableName = tableNames.First().Key;
            string fieldName = field;
            ResourceKey tableResource = tableNames.First().Value;

            if (field.Contains('.'))
            {
                string[] fieldParts = field.Split('.');
                tableName = fieldParts[0];
                fieldName = fieldParts[1];
                if (!tableNames.ContainsKey(tableName))
                {
                    throw new UserFriendlyException($"{tableName} table name not found in query filter");
                }

                tableResource = tableNames[tableName];
            }


            // For year between, this value goes unused and the bounds come from the Start and End
            // parameters.
            var filter = "NULL";
            if (!nullParam)
            {
                filter = "@" + parameterName;
            }

            // A compare field puts the other column's year on the right side; no arithmetic suffix
            // is split off here.
            if (fieldParam)
            {
                var tableNameCond = tableName;
                var tableResourceCond = tableResource;
                var anotherField = condition.Field;
                if (condition.Field.Contains('.'))
                {
                    string[] fieldParts = condition.Field.Split('.');
                    tableNameCond = fieldParts[0];
                    anotherField = fieldParts[1];
                    if (!tableNames.ContainsKey(tableNameCond))
                    {
                        throw new UserFriendlyException($"{tableNameCond} table name not found in query filter");
                    }
                    tableResourceCond = tableNames[tableNameCond];
                }

                // The compare name is quoted before the static-column test and capitalized when it
                // names a real column.
                var conditionFieldName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(anotherField));
                if (tableResourceCond.IsDynamic
                    && !StaticColumns.ResourceTableColumns.Contains(conditionFieldName))
                    filter = $"EXTRACT(YEAR FROM (\"{tableNameCond}\".\"Document\"->>'{conditionFieldName}')::{castType})";
                else
                {
                    filter = $"EXTRACT(YEAR FROM (\"{tableNameCond}\".\"{char.ToUpper(conditionFieldName[0]) + conditionFieldName.Substring(1)}\")::{castType})";
                }
            }

            string normalizedFieldName = Quote(NormalizeHelper.NormalizeDefaultColumnNames(fieldName));
            string templateExpression;
            // JSON text is cast to date and its year extracted: a stored "2020-03-01" gives 2020,
            // so equal with a bound 2020 matches.
            if (tableResource.IsDynamic && !StaticColumns.ResourceTableColumns.Contains(normalizedFieldName))
            {
                switch (condition.Type)
                {
                    case "greater":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) > {filter}";
                        break;
                    case "less":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) < {filter}";
                        break;
                    case "greaterOrEqual":
                    case "greater or equal":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) >= {filter}";
                        break;
                    case "lessOrEqual":
                    case "less or equal":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) <= {filter}";
                        break;
                    case "equal":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) = {filter}";
                        break;
                    case "notEqual":
                    case "not equal":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) != {filter}";
                        break;
                    case "contains":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) = {filter}";
                        break;
                    case "notContains":
                    case "not contains":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) != {filter}";
                        break;
                    case "is":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) IS {filter}";
                        break;
                    case "is not":
                        templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) IS NOT {filter}";
                        break;
                    case "between":
                        templateExpression =
                            $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) between @{parameterName}Start AND @{parameterName}End";
                        break;
                    case "not between":
                        templateExpression =
                            $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) not between @{parameterName}Start AND @{parameterName}End";
                        break;
                    default:
                        templateExpression =
                            $"EXTRACT(YEAR FROM (\"{tableName}\".\"Document\"->>'{normalizedFieldName}')::{castType}) {Operator(condition.Type)} {filter}";
                        break;
                }

                return templateExpression;
            }

            // Capitalized to form the real column name, as in the other helpers.
            var normalizedFilterName = char.ToUpper(normalizedFieldName[0]) + normalizedFieldName.Substring(1);
            switch (condition.Type)
            {
                case "greater":
                    templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) >{filter}";
                    break;
                case "less":
                    templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) < {filter}";
                    break;
                case "greaterOrEqual":
                case "greater or equal":
                    templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) >= {filter}";
                    break;
                case "lessOrEqual":
                case "less or equal":
                    templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) <= {filter}";
                    break;
                case "equal":
                    templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) = {filter}";
                    break;
                case "notEqual":
                case "not equal":
                    templateExpression = $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) != {filter}";
                    break;
                case "contains":
                    templateExpression =
                        $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) = {filter}";
                    break;
                case "notContains":
                case "not contains":
                    templateExpression =
                        $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) != {filter}";
                    break;
                // IS and IS NOT compare the raw column, not its year.
                case "is":
                    templateExpression = $"\"{tableName}\".\"{normalizedFilterName}\" IS {filter}";
                    break;
                case "is not":
                    templateExpression = $"\"{tableName}\".\"{normalizedFilterName}\" IS NOT {filter}";
                    break;
                case "between":
                    templateExpression =
                        $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) between @{parameterName}Start AND @{parameterName}End";
                    break;
                case "not between":
                    templateExpression =
                        $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) not between @{parameterName}Start AND @{parameterName}End";
                    break;
                default:
                    templateExpression =
                        $"EXTRACT(YEAR FROM (\"{tableName}\".\"{normalizedFilterName}\")::{castType}) {Operator(condition.Type)} {filter}";
                    break;
            }

            return templateExpression;
        }
        #endregion

        /// <summary>
        /// Stored in lower case, and Operator lowers its input before the lookup, so "LIKE" or
        /// "ILike" pass as well.
        /// </summary>
        private static readonly string[] AllowedOperators = { "=", "<>", "!=", ">", ">=", "<", "<=", "like", "not like", "ilike", "not ilike" };

        /// <summary>
        /// A condition type that no case names is written into SQL only as a comparison operator.
        /// </summary>
        private static string Operator(string conditionType)
        {
            // A null type lowers to null, which is not in the list, so it also throws.
            if (!AllowedOperators.Contains(conditionType?.ToLowerInvariant()))
            {
                throw new UserFriendlyException($"{conditionType} condition is not supported in query filter");
            }

            // Returned with its original casing, so "ILIKE" is written as ILIKE; PostgreSQL
            // keywords ignore case.
            return conditionType;
        }

        /// <summary>
        /// Doubles both quote kinds, so a name stays inside the identifier or text it is written in.
        /// </summary>
        private static string Quote(string name)
        {
            // "O'Hara" becomes "O''Hara" and a"b becomes a""b; a null name throws on Replace.
            return name.Replace("\"", "\"\"").Replace("'", "''");
        }

        /// <summary>
        /// The text after a compared field: an operator with a number, or with a quoted interval.
        /// </summary>
        private static string Increment(string increment)
        {
            // The first form takes one of + - * / followed by a number with optional decimals,
            // such as "* 1.5". The second takes + or - with an interval literal of digits and a
            // unit word, such as "- interval '2 days'". Both are anchored, so the whole text must
            // match and nothing may follow.
            if (!Regex.IsMatch(increment, @"^[-+*/] *\d+(\.\d+)?$|^[-+] *interval *'\d+ *[a-zA-Z]+'$"))
            {
                throw new UserFriendlyException($"{increment} is not supported in query filter");
            }

            return increment;
        }

        /// <summary>
        /// The table and field of an include rule; a field without a table is on the main table.
        /// </summary>
        private static string[] IncludeNameParts(string field, IDictionary<string, ResourceKey> tableNames)
        {
            // Only the first two dot parts are used: "A.B.C" gives table A and field B.
            string[] nameParts = field.Contains('.') ? field.Split('.') : new[] { tableNames.First().Key, field };
            if (!tableNames.ContainsKey(nameParts[0]))
            {
                throw new UserFriendlyException($"{nameParts[0]} table name not found in filter");
            }

            // The table stays as given, since it was matched as a dictionary key; only the field
            // name is quoted.
            return new[] { nameParts[0], Quote(nameParts[1]) };
        }

        private static string L(string name, object[] args = null)
        {
            // Looks up a localized message by name and formats it with args, which here carry the
            // field name.
            return LocalizationHelper.GetSource("Bpm").GetString(name, args);
        }

    }
}
