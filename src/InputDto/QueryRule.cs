using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Abp.Extensions;
using Abp.Runtime.Validation;
using static Bpm.DynamicQL.Utils.CommonHelper;

namespace Bpm.DynamicQL.InputDto
{
    /// <summary>
    /// Where-clause rule; normalization cleans only the Includes and NonIncludes entries.
    /// </summary>
    public class QueryRule: IShouldNormalize
    {
        /// <summary>
        /// Rule field name
        /// </summary>
        public string Field { get; set; }
        /// <summary>
        /// Rule type which is one of "math", "collection", "collection_count" and "query".
        /// </summary>
        public QueryRuleType Type { get; set; }
        /// <summary>
        /// Condition which is QueryCondition object
        /// </summary>
        public QueryCondition Condition { get; set; }
        /// <summary>
        /// Column names to include; null entries are kept as they are during normalization.
        /// </summary>
        public List<string> Includes { get; set; }
        /// <summary>
        /// List of columnNames like name, surname
        /// </summary>
        public List<string> NonIncludes { get; set; }
        /// <summary>
        /// Its recusrion to call query for subqueries
        /// </summary>
        public ResourceQuery Query { get; set; }


        /// <summary>
        /// A method to normalize <see cref="QueryRule"/> object which given static values nullable fields and "whitespace" fields
        /// </summary>

        public void Normalize()
        {
            // This branch is empty, so Field is never stripped here and reaches the query builder
            // as given.
            if (!Field.IsNullOrWhiteSpace())
            {
            }
            // A null list is left null rather than replaced with an empty one.
            if (Includes != null)
            {
                for (var i = 0; i < Includes.Count; i++)
                {
                    if (Includes[i] != null)
                    {
                        // Strips every character the shared pattern matches; an entry made only of
                        // such characters becomes an empty string and stays in the list.
                        Includes[i] = Regex.Replace(Includes[i], TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }
            if (NonIncludes != null)
            {
                for (var i = 0; i < NonIncludes.Count; i++)
                {
                    if (NonIncludes[i] != null)
                    {
                        // Same stripping as Includes, applied in place so the list keeps its count
                        // and order.
                        NonIncludes[i] = Regex.Replace(NonIncludes[i], TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Stores the value lower-cased, so comparisons against it must also use lower case.
    /// </summary>
    class QueryRuleValueAttribute : Attribute
    {
        public string Value { get; }

        public QueryRuleValueAttribute(string value)
        {
            // Throws if value is null, because ToLower is called on it directly.
            Value = value.ToLower();
        }
    }
}
