/*
 * Looks up a query name in a fixed table of manager interface methods, deserializes the JSON into
 * that method's first parameter type, and validates it through ABP's MethodInvocationValidator. It
 * then resolves the manager and invokes the method while the session's tenant is overridden. Every
 * listed method takes one input and returns Task<PagedResultDto<DynamicEntityQuery>>, and the cast
 * in RunAsync relies on that.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using Abp.Runtime.Session;
using Abp.Runtime.Validation.Interception;
using Bpm.DynamicQL.Activities;
using Bpm.DynamicQL.Apps;
using Bpm.DynamicQL.Resources;
using Bpm.DynamicQL.Tasks;
using Bpm.Resource;
using Newtonsoft.Json;

namespace Bpm.DynamicQL.Example
{
    /// <summary>
    /// Runs one query as an ABP application service would: validate and normalize the input, then
    /// call the manager in the session of the given tenant (null: the host).
    /// </summary>
    public static class QueryRunner
    {
        /// <summary>
        /// Keys are the command-line names that Program checks. Values are interface methods, so
        /// the container resolves whichever manager implements the declaring interface.
        /// </summary>
        public static readonly Dictionary<string, MethodInfo> Queries = new Dictionary<string, MethodInfo>
        {
            { "resources", typeof(IResourceQueryManager).GetMethod(nameof(IResourceQueryManager.Resources)) },
            { "deletedResources", typeof(IResourceQueryManager).GetMethod(nameof(IResourceQueryManager.DeletedResources)) },
            { "tenantResources", typeof(IResourceQueryManager).GetMethod(nameof(IResourceQueryManager.TenantResources)) },
            { "tenantResourcesFromHost", typeof(IResourceQueryManager).GetMethod(nameof(IResourceQueryManager.TenantResourcesFromHost)) },
            { "apps", typeof(IAppQueryManager).GetMethod(nameof(IAppQueryManager.Apps)) },
            { "activities", typeof(IActivityQueryManager).GetMethod(nameof(IActivityQueryManager.Activities)) },
            { "tasks", typeof(ITaskQueryManager).GetMethod(nameof(ITaskQueryManager.Tasks)) },
        };

        public static async Task<PagedResultDto<DynamicEntityQuery>> RunAsync(IIocResolver iocResolver, string query, string json, int? tenantId)
        {
            var method = Queries[query];
            var input = JsonConvert.DeserializeObject(json, method.GetParameters()[0].ParameterType);

            using (var validator = iocResolver.ResolveAsDisposable<MethodInvocationValidator>())
            {
                // Validation runs before the manager is resolved and before the tenant switch, and
                // it throws on invalid input.
                validator.Object.Initialize(method, new[] { input });
                validator.Object.Validate();
            }

            using (var manager = iocResolver.ResolveAsDisposable<object>(method.DeclaringType))
            using (iocResolver.Resolve<IAbpSession>().Use(tenantId, null))
            {
                // The await stays inside both using blocks so the tenant override and the manager
                // live until the query completes. Returning the task unawaited would end them
                // early.
                return await (Task<PagedResultDto<DynamicEntityQuery>>)method.Invoke(manager.Object, new[] { input });
            }
        }
    }
}
