using Abp.Extensions;
using Abp.Runtime.Validation;
using System;
using static Bpm.DynamicQL.Utils.CommonHelper;

namespace Bpm.DynamicQL.InputDto
{
    /// <summary>
    /// An object to represent where clause condition
    /// </summary>
    public class QueryCondition : IShouldNormalize
    {
        /// <summary>
        /// Value of condition
        /// </summary>
        public dynamic Filter { get; set; }

        /// <summary>
        /// Field column name
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// define condition operator whether "=", ">", "<", etc or even string correspondence of it
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// A method to normalize <see cref="QueryCondition"/> to handle nullable and "whitespace" values of it
        /// </summary>

        public void Normalize()
        {
            // This branch is empty, so Normalize never changes Field, Filter or Type; Field may
            // still carry any characters.
            if (!Field.IsNullOrWhiteSpace())
            {
            }
        }
    }
}
