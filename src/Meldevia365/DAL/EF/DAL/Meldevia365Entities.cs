/*
 * Entity Framework context over a SQLite file holding FAQ sets, categories, questions, views and
 * principals. No DbSet properties are declared, so callers reach tables through Set<T>().
 */
using Microsoft.EntityFrameworkCore;

namespace Meldevia365.DAL.EF.DAL
{
    public class Meldevia365Entities : DbContext
    {
        private readonly string _connectionString;

        public Meldevia365Entities(string connectionString)
        {
            _connectionString = connectionString;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Lazy-loading proxies fetch a navigation on first access, which needs navigations to
            // be virtual, as every entity here declares them.
            optionsBuilder.UseLazyLoadingProxies().UseSqlite(_connectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<FAQ_Set>(entity =>
            {
                // Guid keys are never generated by the database or EF, so code that adds a set,
                // view, category or question must assign Id itself.
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.HasOne(e => e.CreatedByUser).WithMany().HasForeignKey(e => e.CreatedBy);
                entity.HasOne(e => e.ModifiedByUser).WithMany().HasForeignKey(e => e.ModifiedBy);
            });

            modelBuilder.Entity<FAQ_View>(entity =>
            {
                entity.Property(e => e.Id).ValueGeneratedNever();
                // Views and categories cannot exist without their set: deleting a set removes its
                // views and categories, and deleting a category removes its questions.
                entity.HasOne(e => e.FAQ_Set).WithMany(e => e.FAQ_View).IsRequired().OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<FAQ_Category>(entity =>
            {
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.HasOne(e => e.FAQ_Set).WithMany(e => e.FAQ_Category).IsRequired().OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<FAQ_Question>(entity =>
            {
                entity.Property(e => e.Id).ValueGeneratedNever();
                entity.HasOne(e => e.FAQ_Category).WithMany(e => e.FAQ_Question).IsRequired().OnDelete(DeleteBehavior.Cascade);
            });
        }
    }
}
