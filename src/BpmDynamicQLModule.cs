/*
 * Adds the "Bpm" localization source from XML files embedded under Bpm.DynamicQL.Localization, and
 * registers this assembly's classes with dependency injection by convention.
 */
using Abp.Dependency;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Bpm.DynamicQL
{
    public class BpmDynamicQLModule : AbpModule
    {
        /// <summary>
        /// ABP runs PreInitialize before any module's Initialize, so the localization source is
        /// configured before the modules start.
        /// </summary>
        public override void PreInitialize()
        {
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    "Bpm",
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        typeof(BpmDynamicQLModule).GetAssembly(),
                        "Bpm.DynamicQL.Localization")));
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(BpmDynamicQLModule).GetAssembly());
        }
    }
}
