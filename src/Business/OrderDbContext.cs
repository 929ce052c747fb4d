/*
 * EF Core context over orders, forms, line items, payments and reconciliation periods.
 */
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.OrderService.Business
{
    public class OrderDbContext : DbContext
    {
        public OrderDbContext(DbContextOptions<OrderDbContext> options) : base(options)
        {
        }

        public DbSet<OrderGroup> Orders { get; set; }

        public DbSet<OrderForm> OrderForms { get; set; }

        public DbSet<LineItem> LineItems { get; set; }

        public DbSet<OrderPayment> OrderPayments { get; set; }

        public DbSet<TransactionControlPeriodEntity> TransactionControlPeriods { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // OrderForm has no navigation back to its order, so WithOne() is left empty and
            // OrderId is named as the key. The other relationships follow EF Core's conventions.
            modelBuilder.Entity<OrderGroup>().HasMany(o => o.OrderForms).WithOne().HasForeignKey(f => f.OrderId);
        }
    }
}
