/*
 * Entity Framework Core context for a PostgreSQL database, reached through Npgsql with the
 * connection string built below. The model maps each entity class to a table named after the
 * class. It links people to their email addresses, phones and employee row, categories to
 * subcategories, products to a subcategory, and order headers to their lines. Each helper method
 * in the data model creates its own short-lived instance of this context.
 */
using System;
using Microsoft.EntityFrameworkCore;

namespace AdventureWorksDataModel
{
    public class AdventureWorksContext : DbContext
    {
        // Setting: ADVENTUREWORKS_CONNECTION, else the database that .ci/run creates on this machine
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("ADVENTUREWORKS_CONNECTION")
            ?? "Host=localhost;Database=adventureworks;Username=adventureworks;Password=adventureworks";

        public DbSet<Person> People { get; set; }
        public DbSet<ProductCategory> ProductCategories { get; set; }
        public DbSet<Product> Products { get; set; }
        public DbSet<SalesOrderHeader> SalesOrderHeaders { get; set; }
        public DbSet<Address> Addresses { get; set; }
        public DbSet<ShipMethod> ShipMethods { get; set; }
        public DbSet<SpecialOffer> SpecialOffers { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Runs for each new context instance, so every helper call reads the connection
            // setting again when it builds its context.
            optionsBuilder.UseNpgsql(ConnectionString);
        }

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // Maps every DateTime property to a plain timestamp column, so a value such as an
            // order date is stored and read back with the same clock time and no time zone
            // conversion.
            configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Email and phone rows point back to their person through BusinessEntityID; only the
            // person side has a navigation, and the child classes have no link back.
            modelBuilder.Entity<Person>().HasMany(p => p.EmailAddresses).WithOne().HasForeignKey(e => e.BusinessEntityID);
            modelBuilder.Entity<Person>().HasMany(p => p.PersonPhones).WithOne().HasForeignKey(p => p.BusinessEntityID);
            // One-to-one: an Employee row uses its person's BusinessEntityID as its own key, and a
            // person without an employee row loads with Employee null.
            modelBuilder.Entity<Person>().HasOne(p => p.Employee).WithOne().HasForeignKey<Employee>(e => e.BusinessEntityID);
            // PersonPhone has no property that EF Core would take as a key by convention, so
            // person ID and phone number together form the key, and one person cannot hold the
            // same number twice.
            modelBuilder.Entity<PersonPhone>().HasKey(p => new { p.BusinessEntityID, p.PhoneNumber });
            modelBuilder.Entity<ProductCategory>().HasMany(c => c.ProductSubcategories).WithOne().HasForeignKey(s => s.ProductCategoryID);
            // ProductSubcategoryID is nullable, so the link is optional and a product without a
            // subcategory loads with ProductSubcategory null.
            modelBuilder.Entity<Product>().HasOne(p => p.ProductSubcategory).WithMany().HasForeignKey(p => p.ProductSubcategoryID);
            modelBuilder.Entity<SalesOrderHeader>().HasMany(h => h.SalesOrderDetails).WithOne().HasForeignKey(d => d.SalesOrderID);

            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // Without this, a table with a DbSet would take the property's name, for example
                // People instead of Person; this gives every table its class name, including
                // tables reached only through navigations.
                entity.SetTableName(entity.ClrType.Name);
            }
        }
    }
}
