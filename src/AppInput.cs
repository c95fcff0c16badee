/*
 * Request input for querying a keyed resource. It carries filter, joins, columns, sorting,
 * grouping, paging and process options, and its Normalize method uses the shared CommonHelper
 * pattern to strip characters from the key and column names.
 */
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using System.Collections.Generic;
using System.Linq;
using Bpm.Workflow;
using Abp.Runtime.Validation;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL
{
    public class AppInput : IShouldNormalize
    {
        public string Key { get; set; }

        public ProcessState? ProcessState { get; set; }

        public bool? IncludeActivities { get; set; }

        public long? ParticipantUserId { get; set; }

        public object Filter { get; set; }

        public List<ResourceJoin> Joins { get; set; } = new List<ResourceJoin>();

        public List<string> Columns { get; set; } = new List<string>();

        public ResourceQuery Query { get; set; }

        public List<SortDto> Sort { get; set; } = new List<SortDto>();

        public List<ResourceGroup> Group { get; set; } = new List<ResourceGroup>();

        public ResourceGlue Glue { get; set; } = ResourceGlue.and;

        public int Skip { get; set; } = 0;

        public int Take { get; set; } = 10000000;

        public void Normalize()
        {
            // Each column is cleaned on its own. A null entry stays null, and a null list stays
            // null because of the null-conditional Select.
            Columns = Columns?.Select(column => column != null ? Regex.Replace(column, CommonHelper.TextNumberDotUnderline_Regex, string.Empty) : null).ToList();

            // Null or blank keys pass through unchanged.
            if (!string.IsNullOrWhiteSpace(Key))
            {
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
