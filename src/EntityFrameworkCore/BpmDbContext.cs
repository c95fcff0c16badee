/*
 * EF Core context holding a keyless query type that is filled only through raw SQL, and a mapped
 * table of dynamic entity definitions.
 */
using Bpm.Resource;
using Bpm.Resources;
using Microsoft.EntityFrameworkCore;

namespace Bpm.EntityFrameworkCore
{
    public class BpmDbContext : DbContext
    {
        public virtual DbSet<DynamicEntityQuery> DynamicEntitiesQuery { get; set; }

        public virtual DbSet<DynamicEntityDefinition> DynamicEntityDefinitions { get; set; }

        public BpmDbContext(DbContextOptions<BpmDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // ToView(null) maps no table or view, so DynamicEntityQuery rows come only from
            // FromSqlRaw; Document is read as jsonb.
            modelBuilder.Entity<DynamicEntityQuery>().HasNoKey().ToView(null)
                .Property(query => query.Document).HasColumnType("jsonb");
            modelBuilder.Entity<DynamicEntityDefinition>().ToTable("DynamicEntityDefinitions");
        }
    }
}
