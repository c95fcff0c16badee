/*
 * Lists the kinds of value a query rule can name.
 */
using System;

namespace Bpm.DynamicQL.InputDto
{
    public enum QueryRuleType
    {
        text,
        number,
        date,
        timestamp,
        timestamptz,

        /// <summary>
        /// Only Bool and Boolean carry a QueryRuleValue attribute, each with lowercase text.
        /// </summary>
        [QueryRuleValue("bool")]
        Bool,

        [QueryRuleValue("boolean")]
        Boolean,
        year
    }
}
