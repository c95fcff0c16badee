using Abp.Dependency;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Bpm.Core;

namespace Bpm.DynamicQL
{
    public class BpmDynamicQLModule : AbpModule
    {
        public override void PreInitialize()
        {
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(BpmDynamicQLModule).GetAssembly());
        }
    }
}
