/*
 * Carries the parameters of a task query (state filters, activity and assignee selectors, joins,
 * columns, sort, grouping, filter and paging) and cleans them before use. Normalize, the
 * IShouldNormalize hook, fills Skip and Take when absent and strips every match of
 * CommonHelper.TextNumberDotUnderline_Regex from Key and from each column name, editing the
 * Columns list in place. Glue starts as and from the constructor.
 */
using Abp.Extensions;
using Abp.Runtime.Validation;
using Bpm.DynamicQL.InputDto;
using Bpm.Workflow;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Bpm.DynamicQL.Tasks
{
    public class TaskInput : IShouldNormalize
    {
        public string? Key { get; set; }

        public TaskState? TaskState { get; set; }

        public ActivityState? ActivityState { get; set; }

        public ProcessState? ProcessState { get; set; }

        public string? ActivityCode { get; set; }

        public string? ActivityGuid { get; set; }

        public long? AssignedUserId { get; set; }

        public List<ResourceJoin>? Joins { get; set; }

        public List<string>? Columns { get; set; }

        public List<SortDto>? Sort { get; set; }

        public List<ResourceGroup>? Group { get; set; }

        public dynamic? Filter { get; set; }

        public ResourceGlue Glue { get; set; }

        public ResourceQuery? Query { get; set; }

        public int? Skip { get; set; }

        public int? Take { get; set; }

        public void Normalize()
        {
            // Null paging values become Skip 0 and Take 10000000; values the caller set, including
            // 0, are kept.
            Skip ??= 0;
            Take ??= 10000000;

            if (Columns != null)
            {
                for (int i = 0; i < Columns.Count; i++)
                {
                    // Null entries are skipped and stay null in the list.
                    if (Columns[i] is not null)
                    {
                        Columns[i] = Regex.Replace(Columns[i], Utils.CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
                    }
                }
            }

            // A null, empty or whitespace Key is left as it is and never reaches Regex.Replace,
            // which throws on null input.
            if (!Key.IsNullOrWhiteSpace())
            {
                Key = Regex.Replace(Key, Utils.CommonHelper.TextNumberDotUnderline_Regex, string.Empty);
            }
        }

        public TaskInput()
        {
            Glue = ResourceGlue.and;
        }
    }
}
