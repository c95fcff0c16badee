/*
 * Sets the connection string before the modules initialize, falling back to a local PostgreSQL
 * string when BPM_DB is unset, and registers this assembly's classes with the container by
 * convention.
 */
using System;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Bpm.EntityFrameworkCore;

namespace Bpm.DynamicQL.Example
{
    /// <summary>
    /// Startup module of the example host: multi-tenant, on the database that BPM_DB names.
    /// </summary>
    [DependsOn(typeof(BpmDynamicQLModule), typeof(BpmEntityFrameworkCoreModule))]
    public class ExampleModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.MultiTenancy.IsEnabled = true;
            Configuration.DefaultNameOrConnectionString = Environment.GetEnvironmentVariable("BPM_DB")
                ?? "Host=127.0.0.1;Database=bpm;Username=postgres;Password=postgres";
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ExampleModule).GetAssembly());
        }
    }
}
