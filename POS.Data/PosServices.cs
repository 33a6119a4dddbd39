/*
 * Registers the data layer with dependency injection and creates the database at startup.
 * AddPosData must run on the service collection before InitializeDatabase is called on the built
 * provider, because InitializeDatabase resolves the context factory that AddPosData registers.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Core;
using POS.Data.Services;

namespace POS.Data
{
    public static class PosServices
    {
        public static IServiceCollection AddPosData(this IServiceCollection services, string? connectionString = null)
        {
            string cs = connectionString ?? PosPaths.ConnectionString;
            // The factory is a singleton and callers create their own contexts from it; a null
            // connection string falls back to the local file path from PosPaths.
            services.AddDbContextFactory<PosDbContext>(options => options.UseSqlite(cs), ServiceLifetime.Singleton);
            services.AddSingleton<SetupService>();
            services.AddSingleton<CatalogService>();
            services.AddSingleton<SaleService>();
            services.AddSingleton<PurchaseService>();
            services.AddSingleton<StockService>();
            services.AddSingleton<ReportService>();
            services.AddSingleton<AdminService>();
            services.AddSingleton<PromotionService>();
            services.AddSingleton<LoyaltyService>();
            services.AddSingleton<TailorService>();
            services.AddSingleton<EInvoiceService>();
            services.AddSingleton<SyncService>();
            services.AddSingleton<PosLanServerHost>();
            return services;
        }

        public static void InitializeDatabase(this IServiceProvider services)
        {
            // The context is disposed when the method returns, after DatabaseInitializer has
            // finished with it.
            using var db = services.GetRequiredService<IDbContextFactory<PosDbContext>>().CreateDbContext();
            DatabaseInitializer.EnsureCreated(db);
        }
    }
}
