/*
 * A query is a list of rules joined by one glue value; a rule may hold a further query, so queries
 * can nest as a tree.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Bpm.DynamicQL.Utils;
using static Bpm.DynamicQL.Utils.CommonHelper;
using Abp.Domain.Repositories;
using Abp.Runtime.Validation;
using Abp.Domain.Entities;
using Bpm.DynamicQL.Common;
using Abp.UI;
using Abp.Extensions;
using Abp.Reflection.Extensions;
using System.Text.Json;
using System.Web;

namespace Bpm.DynamicQL.InputDto
{
    public class ResourceQuery
    {
        public ResourceGlue Glue { get; set; }
        public List<QueryRule> Rules { get; set; }
    }
}
