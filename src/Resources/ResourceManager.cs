/*
 * Empty resource manager that the query managers receive through their constructors.
 */
namespace Bpm.Resources
{
    public interface IResourceManager
    {
    }

    public class ResourceManager : BpmDomainServiceBase, IResourceManager
    {
    }
}
