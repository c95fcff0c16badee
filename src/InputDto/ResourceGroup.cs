using Abp.Runtime.Validation;
using System;
using System.Text.RegularExpressions;
using static Bpm.DynamicQL.Utils.CommonHelper;


namespace Bpm.DynamicQL.InputDto
{
    /// <summary>
    /// A class defines how result set should be grouped on ResultSet
    /// </summary>
    public class ResourceGroup : IShouldNormalize
    {
        /// <summary>
        /// This runs before any property is assigned, so it cannot hand Selector on to Field or
        /// GroupInterval on to By; GroupBuilder.GroupBuild does both when the group is built.
        /// </summary>
        public ResourceGroup()
        {

            if (string.IsNullOrEmpty(Field))
            {
                Field = Selector;
            }

            if (string.IsNullOrEmpty(GroupInterval))
            {
                By = GroupInterval;
            }
        }

        /// <summary>
        /// Grouping field. (Same with <see cref="Selector"/>)
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Same with <see cref="Field"/>
        /// </summary>
        public string Selector { get; set; }

        /// <summary>
        /// Date time format such as "yyyy-MM", "yyyy-MM-ddTHH:00:00" or number format such as "##.000" or "##0.##"
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Grouping field. can be only list column names like following; ["CreatorUserName", "ActivityName"]
        /// </summary>
        public string By { get; set; }

        /// <summary>
        /// year: 1, quarter: 2, month: 3, week: 4, day : 5, hour: 6, minute: 7, second: 8, m_secord: 9
        /// </summary>
        public string GroupInterval { get; set; }

        /// <summary>
        /// Normalized all fields defined.
        /// </summary>
        public void Normalize()
        {
            // Type is stripped with the same pattern, so the format characters described for it
            // are kept only if that pattern allows them.
            if (Field != null)
            {
                Field = Regex.Replace(Field, TextNumberDotUnderline_Regex, string.Empty);
            }

            if (By != null)
            {
                By = Regex.Replace(By, TextNumberDotUnderline_Regex, string.Empty);
            }

            if (Type != null)
            {
                Type = Regex.Replace(Type, TextNumberDotUnderline_Regex, string.Empty);
            }
        }
    }
}
