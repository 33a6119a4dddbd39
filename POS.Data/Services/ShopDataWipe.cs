/*
 * Clears a shop's business records and restores default company and configuration values when the
 * licence mobile changes or a new shop starts. NeedsSwitch compares digit-only mobiles and reports
 * true only when business rows exist. WipeForNewShopLicense then bulk-deletes tables, resets the
 * first company and configuration rows, and runs the seeders. The reset only edits tracked
 * entities and does not save them itself.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;

namespace POS.Data.Services;

/// <summary>Mobile/মালিক পরিবর্তন বা নতুন দোকান — ব্যবসা ডেটা মুছে ডিফল্ট ক্যাটালগ।</summary>
public static class ShopDataWipe
{
    /// <summary>
    /// Keeps only digits, so "+880 17-11" becomes "8801711"; null gives an empty string.
    /// </summary>
    public static string NormalizeMobile(string? mobile)
        => new string((mobile ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Each table is checked with its own Any query, stopping at the first table that has rows.
    /// </summary>
    public static bool HasBusinessData(PosDbContext db)
        => db.Sales.AsNoTracking().Any()
           || db.Items.AsNoTracking().Any()
           || db.Purchases.AsNoTracking().Any()
           || db.TailorOrders.AsNoTracking().Any()
           || db.StockTransactions.AsNoTracking().Any();

    /// <summary>পুরোনো লাইসেন্স মোবাইল, নতুন মোবাইল, এবং ভিতরে ডেটা।</summary>
    public static bool NeedsSwitch(PosDbContext db, AppConfiguration config, string? newMobile)
    {
        var old = NormalizeMobile(config.LicenseMobile);
        var next = NormalizeMobile(newMobile);
        // Both numbers need at least four digits, and spacing differences don't count as a change:
        // "0171 1" and "01711" both normalize to "01711", so the result is false.
        if (old.Length < 4 || next.Length < 4 || old == next)
            return false;
        return HasBusinessData(db);
    }

    public static void WipeBusinessTables(PosDbContext db)
    {
        // ExecuteDelete runs each delete in the database at once, outside the change tracker.
        // Child tables come before their parents, such as order values before orders and sale
        // details before sales.
        db.TailorOrderOptionFlags.ExecuteDelete();
        db.TailorOrderValues.ExecuteDelete();
        db.TailorOrders.ExecuteDelete();
        db.TailorOptions.ExecuteDelete();
        db.TailorFields.ExecuteDelete();
        db.TailorImages.ExecuteDelete();
        db.TailorCategories.ExecuteDelete();
        db.EInvoiceQueues.ExecuteDelete();
        db.SmsOutbox.ExecuteDelete();
        db.Receipts.ExecuteDelete();
        db.Payments.ExecuteDelete();
        db.Expenses.ExecuteDelete();
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.LoyaltyPointEntries.ExecuteDelete();
        db.LoyaltyPrograms.ExecuteDelete();
        db.PromotionProducts.ExecuteDelete();
        db.PromotionSlabs.ExecuteDelete();
        db.Promotions.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Bins.ExecuteDelete();
        db.Racks.ExecuteDelete();
        db.Generics.ExecuteDelete();
        db.Manufacturers.ExecuteDelete();
        db.Categories.ExecuteDelete();
        db.Customers.ExecuteDelete();
        db.Suppliers.ExecuteDelete();
        db.Brands.ExecuteDelete();
        db.Units.ExecuteDelete();
        db.LanCounterDevices.ExecuteDelete();
        db.Counters.ExecuteDelete();
        db.AuditLogs.ExecuteDelete();
        db.UserMenuAccess.ExecuteDelete();
        // Owner users are kept, so the shop still has an account after the wipe.
        db.Users.Where(u => !u.IsOwner).ExecuteDelete();
    }

    public static void ResetCompanyAndConfigForNewShop(PosDbContext db)
    {
        // First throws if the table has no row.
        var co = db.Companies.First();
        co.ShopName = "My Shop";
        co.Address = null;
        co.Mobile = null;
        co.Email = null;
        co.Logo = null;
        co.Currency = "BDT";
        co.DecimalPlaces = 2;
        co.InvoicePrefix = "INV";
        co.NextInvoiceNo = 1;
        co.VatEnabled = false;
        co.VatPercent = 0;
        co.DiscountEnabled = true;
        co.AllowAdjustRateOnInvoice = false;
        co.AddDescriptionOnInvoice = false;
        co.UpdateSalePriceOnInvoice = false;
        co.UpdateBuyPriceOnGrn = true;
        co.ThankYouMessage = "Thank you";

        var cfg = db.Configurations.First();
        cfg.ShopSetupDone = false;
        cfg.PharmacyCatalogSeeded = false;
        cfg.LicenseKey = null;
        cfg.LicenseValidUntil = null;
        cfg.LicenseActivatedOn = null;
        cfg.LicenseUsageDays = 0;
        cfg.LicenseLastUsageDate = null;
        cfg.LicenseTrustedDate = null;
        cfg.LicenseCloudBlocked = false;
        cfg.LicenseOnlineSyncEnabled = false;
        cfg.CloudLastUploadFingerprint = null;
        cfg.CloudLastUploadAt = null;
        cfg.CloudLastRestoreAt = null;
        cfg.CloudAutoUploadEnabled = false;
        cfg.CloudAutoUploadPassword = null;
    }

    public static void WipeForNewShopLicense(PosDbContext db)
    {
        // The reset comes after the deletes, and seeding runs last, against the emptied tables and
        // the cleared setup flags.
        WipeBusinessTables(db);
        ResetCompanyAndConfigForNewShop(db);
        DatabaseInitializer.Seed(db);
        TailorSeeder.Ensure(db);
    }
}
