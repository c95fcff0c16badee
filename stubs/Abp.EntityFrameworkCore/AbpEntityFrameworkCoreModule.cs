// Stand-in for the module of the Abp.EntityFrameworkCore package, which no registry here serves.
using Abp.Dependency;
using Abp.Modules;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Registers <see cref="IDbContextProvider{TDbContext}"/> for every DbContext type.
    /// </summary>
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.Register(typeof(IDbContextProvider<>), typeof(UnitOfWorkDbContextProvider<>), DependencyLifeStyle.Transient);
        }
    }
}
