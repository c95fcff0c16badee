using System;
using Abp.Dependency;
using Abp.EntityFrameworkCore;
using Abp.Modules;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Bpm.EntityFrameworkCore
{
    /// <summary>
    /// Registers <see cref="BpmDbContext"/> on PostgreSQL with the host's default connection string.
    /// </summary>
    [DependsOn(typeof(AbpEntityFrameworkCoreModule))]
    public class BpmEntityFrameworkCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            // Date query rules pass DateTimes of unspecified kind as TimestampTZ.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public override void Initialize()
        {
            var options = new DbContextOptionsBuilder<BpmDbContext>()
                .UseNpgsql(Configuration.DefaultNameOrConnectionString)
                .Options;

            IocManager.IocContainer.Register(
                Component.For<BpmDbContext>()
                    .UsingFactoryMethod(() => new BpmDbContext(options))
                    .LifestyleTransient());
        }
    }
}
