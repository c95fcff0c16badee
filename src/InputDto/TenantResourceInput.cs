using Abp.Collections.Extensions;
using Abp.Extensions;
using Abp.Reflection.Extensions;
using Abp.Runtime.Validation;
using Abp.UI;
using Bpm.DynamicQL.QueryBuilder.Dto;
using static Bpm.DynamicQL.Utils.CommonHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

using Bpm.DynamicQL.Common;

namespace Bpm.DynamicQL.InputDto
{
    /// <summary>
    /// Top-level request; Normalize cleans only Columns and Key, and nested sort, group and join
    /// items normalize separately.
    /// </summary>
    public class TenantResourceInput : IShouldNormalize
    {
        /// <summary>
        /// It allows to provide tenant's Id to Resource functions in case of execution time is in middleware which means no session is valid so Id of tenant is unknowable at that time
        /// </summary>
        public int? TenantId { get; set; }
        /// <summary>
        /// Key name for result set
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// List of string defines column names of <see cref="ResourceKey.Key"/> which can be accessed by <see cref="Query"/> object
        /// </summary>
        public List<string> Columns { get; set; } = new();

        /// <summary>
        /// List of join specification of <see cref="Query"/> object
        /// </summary>
        public List<ResourceJoin> Joins { get; set; } = new();

        /// <summary>
        /// A query parameter value which is string type(default value is null) which means result set be sorted by what
        /// <code>
        /// sort=[{
        ///              selector: 'BpmUsers{As:User}.CreatorUserId',
        ///              type: "'yyyy-MM-dd",                               // means group by day
        ///              desc: 'true',
        /// }, 
        /// {
        ///              selector: 'BpmUsers{As:User}.Name',
        /// }]
        /// </code>    
        /// </summary>
        public List<SortDto> Sort { get; set; } = new();

        /// <summary>
        /// A query parameter value which is string type(default value is null) which means result set be grouped by what, maximum group is currently 2
        /// <code>
        /// group=[{
        ///              selector: 'BpmUsers{As:User}.CreatorUserId',
        ///              type: "'yyyy-MM-dd",                               // means group by day
        /// }, 
        /// {
        ///              selector: 'BpmUsers{As:User}.Name',
        /// }]
        /// </code>
        /// </summary>
        public List<ResourceGroup> Group { get; set; } = new();

        /// <summary>
        /// Way of column can be combined or condition, ["$and" or  "$or"]
        /// </summary>
        public ResourceGlue Glue { get; set; } = ResourceGlue.and;

        /// <summary>
        /// where clause query parameter value which is <see cref="ResourceQuery"/> type(default value is null), client requests should be compitable with type
        /// </summary>
        public ResourceQuery Query { get; set; }

        /// <summary>
        /// condition name used in "join query" on database side
        /// </summary>
        public string DataField { get; set; }

        /// <summary>
        /// Untyped value; not touched by Normalize.
        /// </summary>
        public object Filter { get; set; }

        /// <summary>
        /// Skip is used to skip records on DataTable on client side
        /// </summary>
        public int Skip { get; set; } = 0;
        /// <summary>
        /// it is used together with Skip to provide DataTable pagination
        /// </summary>
        public int Take { get; set; } = 10000000;

        /// <summary>
        /// Normalize all nullable / "whitespace" fields to provide more robust code
        /// </summary>
        public void Normalize()
        {
            // A null Columns stays null. Null entries are kept so the positions stay the same.
            Columns = Columns?.Select(column => column != null ? Regex.Replace(column, TextNumberDotUnderline_Regex, string.Empty) : null).ToList();

            // A whitespace-only Key is left as it is instead of being emptied.
            if (!string.IsNullOrWhiteSpace(Key))
            {
                Key = Regex.Replace(Key, TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
