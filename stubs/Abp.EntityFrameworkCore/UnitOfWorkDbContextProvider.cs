// Stand-in for the unit-of-work DbContext provider of the Abp.EntityFrameworkCore package, which no registry here serves.
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Resolves the DbContext registered in the container once per unit of work and releases it
    /// when that unit of work is disposed.
    /// </summary>
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;
        private readonly IIocResolver _iocResolver;

        public UnitOfWorkDbContextProvider(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider, IIocResolver iocResolver)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
            _iocResolver = iocResolver;
        }

        public TDbContext GetDbContext()
        {
            var unitOfWork = _currentUnitOfWorkProvider.Current;
            var key = typeof(TDbContext).FullName;
            if (!unitOfWork.Items.TryGetValue(key, out var dbContext))
            {
                dbContext = _iocResolver.Resolve<TDbContext>();
                unitOfWork.Items[key] = dbContext;
                unitOfWork.Disposed += (sender, args) => _iocResolver.Release(dbContext);
            }

            return (TDbContext)dbContext;
        }
    }
}
