using Abp.Extensions;
using Abp.Runtime.Validation;
using System;
using System.Text.RegularExpressions;
using static Bpm.DynamicQL.Utils.CommonHelper;

namespace Bpm.DynamicQL.InputDto
{
    /// <summary>
    /// A class defines how result set should be orderd on ResultSet
    /// </summary>
    public class SortDto : IShouldNormalize
    {
        public SortDto()
        {
            // Sorting is ascending unless the caller sets Desc.
            Desc = false;
        }
        /// <summary>
        /// Grouping field to orderby.
        /// field can be joined entity by using its alias name such as BpmUsers{as:Usr}.Id and then sort:["Usr.Id"]
        /// </summary>
        public string Selector { get; set; }

        /// <summary>
        /// Date time format such as "yyyy-MM", "yyyy-MM-ddTHH:00:00" or number format such as "##.000" or "##0.##"
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// if true it means descend order, ascending otherwise
        /// </summary>
        public bool Desc { get; set; }

        public void Normalize()
        {
            // Null or whitespace values are left unchanged; otherwise all characters outside the
            // pattern are removed.
            if (!Selector.IsNullOrWhiteSpace())
            {
                Selector = Regex.Replace(Selector, TextNumberDotUnderline_Regex, string.Empty);
            }

            if (!Type.IsNullOrWhiteSpace())
            {
                Type = Regex.Replace(Type, TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
