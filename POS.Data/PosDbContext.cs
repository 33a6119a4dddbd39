/*
 * Defines the Entity Framework Core model for the point-of-sale SQLite database and where that
 * database lives on disk. PosDbContext exposes one DbSet per entity through Set<T>().
 * OnModelCreating adds the unique and lookup indexes, the delete rules linking suppliers, racks,
 * promotions and items, and fixed table names for the tailoring, SMS and e-invoice entities. It
 * ends with a pass that sets precision on every decimal property. PosPaths builds the database
 * path and connection string under the per-user local application data folder, creating that
 * folder whenever it is read.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using System.IO;

namespace POS.Data
{
    /// <summary>
    /// The context takes all configuration from the injected options, so the provider and
    /// connection string come from whoever builds those options, such as AddPosData.
    /// </summary>
    public sealed class PosDbContext : DbContext
    {
        public PosDbContext(DbContextOptions<PosDbContext> options) : base(options) { }

        /// <summary>
        /// Each set is a read-only expression-bodied property calling Set&lt;T&gt;(), so every read
        /// returns the context's set for that entity type.
        /// </summary>
        public DbSet<Company> Companies => Set<Company>();
        public DbSet<AppConfiguration> Configurations => Set<AppConfiguration>();
        public DbSet<Role> Roles => Set<Role>();
        public DbSet<Permission> Permissions => Set<Permission>();
        public DbSet<User> Users => Set<User>();
        public DbSet<UserMenuAccess> UserMenuAccess => Set<UserMenuAccess>();
        public DbSet<Category> Categories => Set<Category>();
        public DbSet<Brand> Brands => Set<Brand>();
        public DbSet<Unit> Units => Set<Unit>();
        public DbSet<Generic> Generics => Set<Generic>();
        public DbSet<Manufacturer> Manufacturers => Set<Manufacturer>();
        public DbSet<Supplier> Suppliers => Set<Supplier>();
        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Rack> Racks => Set<Rack>();
        public DbSet<Bin> Bins => Set<Bin>();
        public DbSet<Item> Items => Set<Item>();
        public DbSet<ItemBatch> ItemBatches => Set<ItemBatch>();
        public DbSet<Purchase> Purchases => Set<Purchase>();
        public DbSet<PurchaseDetail> PurchaseDetails => Set<PurchaseDetail>();
        public DbSet<Sale> Sales => Set<Sale>();
        public DbSet<SaleDetail> SaleDetails => Set<SaleDetail>();
        public DbSet<StockTransaction> StockTransactions => Set<StockTransaction>();
        public DbSet<SaleReturn> SaleReturns => Set<SaleReturn>();
        public DbSet<SaleReturnDetail> SaleReturnDetails => Set<SaleReturnDetail>();
        public DbSet<PurchaseReturn> PurchaseReturns => Set<PurchaseReturn>();
        public DbSet<PurchaseReturnDetail> PurchaseReturnDetails => Set<PurchaseReturnDetail>();
        public DbSet<Payment> Payments => Set<Payment>();
        public DbSet<Receipt> Receipts => Set<Receipt>();
        public DbSet<Expense> Expenses => Set<Expense>();
        public DbSet<Counter> Counters => Set<Counter>();
        public DbSet<LanCounterDevice> LanCounterDevices => Set<LanCounterDevice>();
        public DbSet<Printer> Printers => Set<Printer>();
        public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
        public DbSet<TailorCategory> TailorCategories => Set<TailorCategory>();
        public DbSet<TailorField> TailorFields => Set<TailorField>();
        public DbSet<TailorOption> TailorOptions => Set<TailorOption>();
        public DbSet<TailorImage> TailorImages => Set<TailorImage>();
        public DbSet<TailorOrder> TailorOrders => Set<TailorOrder>();
        public DbSet<TailorOrderValue> TailorOrderValues => Set<TailorOrderValue>();
        public DbSet<TailorOrderOptionFlag> TailorOrderOptionFlags => Set<TailorOrderOptionFlag>();
        public DbSet<SmsOutbox> SmsOutbox => Set<SmsOutbox>();
        public DbSet<EInvoiceQueue> EInvoiceQueues => Set<EInvoiceQueue>();
        public DbSet<Promotion> Promotions => Set<Promotion>();
        public DbSet<PromotionSlab> PromotionSlabs => Set<PromotionSlab>();
        public DbSet<PromotionProduct> PromotionProducts => Set<PromotionProduct>();
        public DbSet<LoyaltyProgram> LoyaltyPrograms => Set<LoyaltyProgram>();
        public DbSet<LoyaltyPointEntry> LoyaltyPointEntries => Set<LoyaltyPointEntry>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Saving a second item with an existing ItemCode fails at the database with an update
            // exception; the Barcode index on the next line is for lookups only, so duplicate
            // barcodes are allowed.
            modelBuilder.Entity<Item>().HasIndex(x => x.ItemCode).IsUnique();
            modelBuilder.Entity<Item>().HasIndex(x => x.Barcode);
            modelBuilder.Entity<Sale>().HasIndex(x => x.InvoiceNo).IsUnique();
            modelBuilder.Entity<User>().HasIndex(x => x.UserName).IsUnique();
            // Composite unique index: one user can hold a given MenuSlug at most once, while the
            // same slug may appear for many users.
            modelBuilder.Entity<UserMenuAccess>().HasIndex(x => new { x.UserId, x.MenuSlug }).IsUnique();
            // Only one device row may exist per MAC value.
            modelBuilder.Entity<LanCounterDevice>().HasIndex(x => x.Mac).IsUnique();

            // Deleting a supplier clears the preferred supplier on items and the supplier on purchase returns.
            modelBuilder.Entity<Item>().HasOne(x => x.DefaultSupplier).WithMany().HasForeignKey(x => x.DefaultSupplierId).OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<PurchaseReturn>().HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.SetNull);

            // Bins belong to their rack through RackId; a rack that still holds bins cannot be deleted.
            modelBuilder.Entity<Bin>()
                .HasOne(x => x.Rack)
                .WithMany(x => x.Bins)
                .HasForeignKey(x => x.RackId)
                .OnDelete(DeleteBehavior.Restrict);

            // Explicit table names keep these tables fixed even if the DbSet property names
            // change.
            modelBuilder.Entity<TailorCategory>().ToTable("TailorCategories");
            modelBuilder.Entity<TailorField>().ToTable("TailorFields");
            modelBuilder.Entity<TailorOption>().ToTable("TailorOptions");
            modelBuilder.Entity<TailorImage>().ToTable("TailorImages");
            modelBuilder.Entity<TailorOrder>().ToTable("TailorOrders");
            modelBuilder.Entity<TailorOrderValue>().ToTable("TailorOrderValues");
            modelBuilder.Entity<TailorOrderOptionFlag>().ToTable("TailorOrderOptionFlags");

            // SMS queue & e-invoice queue
            modelBuilder.Entity<SmsOutbox>().ToTable("SmsOutbox");
            modelBuilder.Entity<EInvoiceQueue>().ToTable("EInvoiceQueues");
            // Non-unique index: queue rows are looked up by sale, and one sale may have several
            // queue rows.
            modelBuilder.Entity<EInvoiceQueue>().HasIndex(x => x.SaleId);

            // Promotions
            modelBuilder.Entity<Promotion>().HasIndex(x => x.Code).IsUnique();
            modelBuilder.Entity<PromotionSlab>()
                .HasOne(x => x.Promotion).WithMany(x => x.Slabs).HasForeignKey(x => x.PromotionId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<PromotionProduct>()
                .HasOne(x => x.Promotion).WithMany(x => x.Products).HasForeignKey(x => x.PromotionId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<PromotionProduct>()
                .HasOne(x => x.Item).WithMany().HasForeignKey(x => x.ItemId)
                .OnDelete(DeleteBehavior.Restrict);

            // Enforce a unique order number at the database level.
            modelBuilder.Entity<TailorOrder>().HasIndex(x => x.OrderNo).IsUnique();

            // Every money/qty column gets enough precision so SQLite keeps the decimal
            // (without a store type it falls into NUMERIC affinity and truncates the fraction).
            foreach (var ent in modelBuilder.Model.GetEntityTypes())
                foreach (var prop in ent.GetProperties()
                             .Where(p => p.ClrType == typeof(decimal) || p.ClrType == typeof(decimal?)))
                {
                    // SQLite keeps decimals as TEXT: the scale names the column type and does not
                    // round what is saved, so a rate or quantity such as 12.345 keeps its digits.
                    prop.SetPrecision(18);
                    prop.SetScale(2);
                }
        }
    }

    /// <summary>
    /// Static helpers for on-disk locations; every path is built from AppFolder, so reading any of
    /// them also makes sure the folder exists.
    /// </summary>
    public static class PosPaths
    {
        public static string AppFolder
        {
            // Computed on every access. CreateDirectory does nothing when the folder already
            // exists, so repeated reads are harmless, and the folder is in place before anyone
            // opens the database or the mode file.
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OfflinePOS");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string DatabaseFile => Path.Combine(AppFolder, "pos.db");
        /// <summary>
        /// Cache=Shared lets connections in this process share one SQLite cache, and Default
        /// Timeout sets the default command timeout in seconds. AddPosData uses this string when it
        /// is not given another.
        /// </summary>
        public static string ConnectionString => $"Data Source={DatabaseFile};Cache=Shared;Default Timeout=5";
        /// <summary>
        /// Stored in the same folder as pos.db.
        /// </summary>
        public static string ModeFile => Path.Combine(AppFolder, "app-mode.json");
    }
}
