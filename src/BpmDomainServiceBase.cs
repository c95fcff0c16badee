using Abp.Domain.Services;

namespace Bpm
{
    /// <summary>
    /// Base of the Bpm domain services: localizes through the "Bpm" source.
    /// </summary>
    public abstract class BpmDomainServiceBase : DomainService
    {
        protected BpmDomainServiceBase()
        {
            LocalizationSourceName = "Bpm";
        }
    }
}
