/*
 * Holds the filter, join, column, sort, grouping and paging options for an activity query, and
 * cleans them up in Normalize, which ABP runs on inputs that implement IShouldNormalize. Normalize
 * fills in paging defaults and passes column names and the key through the CommonHelper pattern.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.DynamicQL.Utils;
using Bpm.Workflow;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Activities
{
    public class ActivityInput : IShouldNormalize
    {
        public string Key { get; set; }
        public ActivityState? ActivityState { get; set; }
        public ActivityType? ActivityType { get; set; }
        public ProcessState? ProcessState { get; set; }
        public string ActivityCode { get; set; }
        public string ActivityGuid { get; set; }
        public long? ParticipantUserId { get; set; }
        public long? AssignedToUserId { get; set; }
        public List<ResourceJoin> Joins { get; set; }
        public List<string> Columns { get; set; }
        public List<SortDto> Sort { get; set; }
        public List<ResourceGroup> Group { get; set; }
        public object Filter { get; set; }
        public ResourceGlue Glue { get; set; }
        public ResourceQuery Query { get; set; }
        public int? Skip { get; set; }
        public int? Take { get; set; }

        public ActivityInput()
        {
            // Join and filter rules are combined with AND unless the caller sets Glue explicitly.
            Glue = ResourceGlue.and;
        }

        public void Normalize()
        {
            // Skip and Take get defaults so later paging never sees null.
            Skip ??= 0;

            Take ??= 10000000;

            if (Columns != null)
            {
                for (var i = 0; i < Columns.Count; i++)
                {
                    // Null column entries are left as they are, and every other entry has all
                    // matches of the CommonHelper pattern removed.
                    if (Columns[i] != null)
                    {
                        Columns[i] = Regex.Replace(Columns[i], CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }

            if (!Key.IsNullOrWhiteSpace())
            {
                Key = Regex.Replace(Key, CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
