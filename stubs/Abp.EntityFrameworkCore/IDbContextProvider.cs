// Stand-in for IDbContextProvider of the Abp.EntityFrameworkCore package, which no registry here serves.
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Gives the DbContext of the current unit of work.
    /// </summary>
    public interface IDbContextProvider<out TDbContext>
        where TDbContext : DbContext
    {
        TDbContext GetDbContext();
    }
}
