/*
 * Tests SyncService upload, restore, permission checks and auto upload, each with a StubServer and
 * a TestShop seeded by Shop. Upload records its time and a fingerprint of row counts and totals in
 * the configuration, and a repeat upload with no local change reports that the cloud is up to
 * date. Restore is checked by loading the uploaded copy into a second, empty TestShop. Failed
 * attempts leave the recorded upload and restore times untouched.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

/// <summary>Cloud sync, and the calls of the cloud sync page, against the stand-in's cloud store.</summary>
public class CloudSyncTests
{
    /// <summary>
    /// The owner logs in with this mobile, and restore checks the password against it as the
    /// licence mobile.
    /// </summary>
    private const string Mobile = "01711000000";
    private const string Uploaded = "Uploaded to cloud (6 batches)."; // master, items, purchases, stock, sales, accounts/tailor
    private const string UpToDate = "Cloud is already up to date (no local changes since last upload).";

    /// <summary>
    /// A licensed shop with online sync on: owner (owner-pw), an Admin (admin-pw), a cashier (cash-pw),
    /// Rice bought 10 x 50 and sold 3 x 60, a tailor order of 500 with 100 advance.
    /// </summary>
    private static User Shop(TestShop shop)
    {
        // The licence with online sync must be stored before anything else, since CanSync refuses
        // when sync is off.
        LicenseTests.StoreActivatedLicence(shop, onlineSync: true);
        LicenseTests.AddOwner(shop, "owner-pw");
        var admin = shop.Get<AdminService>();
        var adminRole = admin.Roles().First(r => r.RoleName == "Admin").RoleId;
        Assert.True(admin.SaveUser(new User { FullName = "Admin", Mobile = "01700000002", RoleId = adminRole }, "admin-pw").Success);
        Assert.True(admin.SaveUser(new User { FullName = "Cashier", Mobile = "01900000001" }, "cash-pw").Success);

        var catalog = shop.Get<CatalogService>();
        Assert.True(catalog.SaveItem(new Item { ItemCode = "I1", ItemName = "Rice", BuyPrice = 50, SalePrice = 60 }).Success);
        Assert.True(catalog.SaveSupplier(new Supplier { SupplierName = "Grain Co", Mobile = "01600000000" }).Success);
        Assert.True(catalog.SaveCustomer(new Customer { CustomerName = "Salma", Mobile = "01555000111" }).Success);
        var item = catalog.GetItems().Single().ItemId;
        Assert.True(shop.Get<PurchaseService>().SavePurchase(new PurchaseRequest
        {
            SupplierId = catalog.Suppliers().Single().SupplierId,
            InvoiceNo = "GRN-1",
            Lines = { new PurchaseLine { ItemId = item, Qty = 10, BuyPrice = 50 } },
        }).Success);
        Assert.True(shop.Get<SaleService>().Checkout(new SaleRequest
        {
            CustomerId = catalog.Customers().Single().CustomerId,
            Paid = 180,
            Lines = { new CartLine { ItemId = item, Qty = 3, SaleRate = 60 } },
        }).Success);
        var tailor = shop.Get<TailorService>();
        var form = tailor.FirstCategory();
        foreach (var f in form.Fields)
            f.Value = "40";
        // Total 500 with 100 advance. Every measurement field is set to "40" so the restore test
        // can check one of them.
        Assert.True(tailor.SaveOrder("Rahim", "01811222333", form.TailorCategoryId, null, 1, 500, 0, 100, "Slim", form.Fields, form.Options, null).Success);
        // Returns the owner's session, which is what Upload expects as the acting user.
        return shop.Get<SetupService>().Login(Mobile, "owner-pw")!;
    }

    [Fact]
    public void Upload_PushesEveryBatch_AndRecordsTimeAndFingerprint()
    {
        using var stub = new StubServer();
        using var shop = new TestShop();
        var owner = Shop(shop);
        var setup = shop.Get<SetupService>();
        // Lower bound of the window in which the recorded upload time must fall.
        var before = DateTime.UtcNow.AddSeconds(-1);

        var up = shop.Get<SyncService>().Upload("owner-pw", owner, setup.GetConfiguration());
        Assert.Equal((true, Uploaded), (up.Success, up.Message));
        var cfg = setup.GetConfiguration();
        Assert.InRange(cfg.CloudLastUploadAt!.Value, before, DateTime.UtcNow);
        // sales|details|items|110.00 (60+50)|purchases|details|stock rows|13.00 (10 in + 3 out)|180.00 sold|customers|suppliers
        Assert.StartsWith("1|1|1|110.00|1|1|2|13.00|180.00|2|1|", cfg.CloudLastUploadFingerprint);
        Assert.Contains("|1|0|0|0|1|2|INV|My Shop|", cfg.CloudLastUploadFingerprint);
    }

    [Fact]
    public void Upload_WithNoChange_SaysUpToDate_UntilForcedOrChanged()
    {
        using var stub = new StubServer();
        using var shop = new TestShop();
        var owner = Shop(shop);
        var setup = shop.Get<SetupService>();
        var sync = shop.Get<SyncService>();
        Assert.Equal(Uploaded, sync.Upload("owner-pw", owner, setup.GetConfiguration()).Message);
        var first = setup.GetConfiguration();

        // A second upload with nothing changed is skipped. A wrong password fails and leaves the
        // recorded time as it was.
        Assert.Equal(UpToDate, sync.Upload("owner-pw", owner, first).Message);
        var wrong = sync.Upload("bad", owner, first);
        Assert.Equal((false, "Wrong password."), (wrong.Success, wrong.Message));
        Assert.Equal(first.CloudLastUploadAt, setup.GetConfiguration().CloudLastUploadAt);

        // forceFull uploads anyway and moves the time forward.
        Assert.Equal(Uploaded, sync.Upload("owner-pw", owner, first, forceFull: true).Message);
        Assert.True(setup.GetConfiguration().CloudLastUploadAt > first.CloudLastUploadAt);

        var rice = shop.Get<CatalogService>().GetItems().Single();
        rice.SalePrice = 65;
        Assert.True(shop.Get<CatalogService>().SaveItem(rice).Success);
        // Raising the sale price from 60 to 65 changes the item total in the fingerprint from
        // 110.00 to 115.00, so the upload goes ahead.
        Assert.Equal(Uploaded, sync.Upload("owner-pw", owner, first).Message);
        Assert.StartsWith("1|1|1|115.00|", setup.GetConfiguration().CloudLastUploadFingerprint);

        // A renamed customer changes no count or total, and is still a change to upload.
        var salma = shop.Get<CatalogService>().Customers().Single(c => c.CustomerName == "Salma");
        salma.CustomerName = "Salma Begum";
        Assert.True(shop.Get<CatalogService>().SaveCustomer(salma).Success);
        Assert.Equal(Uploaded, sync.Upload("owner-pw", owner, first).Message);
    }

    [Fact]
    public void Restore_IntoAFreshDatabase_BringsBackTheShop()
    {
        using var stub = new StubServer();
        using var shop = new TestShop();
        var owner = Shop(shop);
        // Oil bought in batch B1 (5), one sent back to the supplier.
        var catalog = shop.Get<CatalogService>();
        var oil = catalog.SaveItem(new Item { ItemCode = "I2", ItemName = "Oil", BuyPrice = 20, SalePrice = 25 }).Id!.Value;
        var grn = shop.Get<PurchaseService>().SavePurchase(new PurchaseRequest
        {
            SupplierId = catalog.Suppliers().Single().SupplierId, InvoiceNo = "GRN-2",
            Lines = { new PurchaseLine { ItemId = oil, BatchNo = "B1", Qty = 5, BuyPrice = 20 } },
        }).Id!.Value;
        // One of the five returned leaves batch B1 at 4, and the return total is 1 x 20.
        Assert.True(shop.Get<PurchaseService>().ReturnPurchase(grn, null, new[] { (oil, 1m) }).Success);
        Assert.Equal(Uploaded, shop.Get<SyncService>().Upload("owner-pw", owner, shop.Get<SetupService>().GetConfiguration()).Message);

        // The second shop holds only the licence, so everything checked below comes from the cloud
        // copy.
        using var fresh = new TestShop();
        LicenseTests.StoreActivatedLicence(fresh, onlineSync: true);
        var setup = fresh.Get<SetupService>();
        var restored = fresh.Get<SyncService>().Restore("owner-pw", setup.GetConfiguration());
        Assert.Equal((true, "Restored from cloud (My Shop). Restart POS if lists look empty."), (restored.Success, restored.Message));

        var rice = fresh.Get<CatalogService>().GetItems().Single(i => i.ItemCode == "I1");
        Assert.Equal(("I1", "Rice", 50m, 60m), (rice.ItemCode, rice.ItemName, rice.BuyPrice, rice.SalePrice));
        using (var db = fresh.Db())
            Assert.Equal(("B1", 4m), (db.ItemBatches.Single().BatchNo, db.ItemBatches.Single().Qty));
        Assert.Equal((20m, 1m), (fresh.Get<PurchaseService>().GetPurchaseReturns().Single().TotalAmount,
            fresh.Get<PurchaseService>().GetPurchaseReturn(1)!.Details.Single().Qty));
        // Rice stock comes back as 10 bought minus 3 sold.
        Assert.Equal(7m, fresh.Get<StockService>().Available(rice.ItemId));
        // The restored customers include the one created by the tailor order.
        Assert.Equal(new[] { "Rahim", "Salma" }, fresh.Get<CatalogService>().Customers().Select(c => c.CustomerName).OrderBy(n => n));
        Assert.Equal("Grain Co", fresh.Get<CatalogService>().Suppliers().Single().SupplierName);
        var sale = fresh.Get<SaleService>().GetSales().Single();
        Assert.Equal((180m, 180m, SaleStatus.Final), (sale.GrandTotal, sale.Paid, sale.Status));
        var purchase = fresh.Get<PurchaseService>().GetPurchases().Single(p => p.InvoiceNo == "GRN-1");
        Assert.Equal(("GRN-1", 500m), (purchase.InvoiceNo, purchase.TotalAmount));
        var order = fresh.Get<TailorService>().Orders().Single();
        Assert.Equal(("TOR-0001", 500m, 100m, "Rahim"), (order.OrderNo, order.Total, order.Advance, order.CustomerName));
        Assert.Equal("40", fresh.Get<TailorService>().GetOrder(order.TailorOrderId)!.Measurements.First().Value);
        // Users come back with working passwords, so both the owner and the cashier can log in.
        Assert.NotNull(setup.Login(Mobile, "owner-pw"));
        Assert.NotNull(setup.Login("01900000001", "cash-pw"));
        var cfg = setup.GetConfiguration();
        // Restore clears the fingerprint, so the next upload from this shop is not skipped as up
        // to date.
        Assert.Equal((true, null), (cfg.CloudLastRestoreAt.HasValue, cfg.CloudLastUploadFingerprint));
    }

    [Fact]
    public void Passwords_AreChecked_ByUploadAndRestore()
    {
        using var stub = new StubServer();
        using var shop = new TestShop();
        var owner = Shop(shop);
        var setup = shop.Get<SetupService>();
        var sync = shop.Get<SyncService>();
        var cfg = setup.GetConfiguration();

        // A blank password is refused before any check, and a failed password records no upload
        // time.
        Assert.Equal("Enter your admin password.", sync.Upload(" ", owner, cfg).Message);
        var wrong = sync.Upload("bad", owner, cfg);
        Assert.Equal((false, "Wrong admin user name or password, or the user is not the owner or an Admin."), (wrong.Success, wrong.Message));
        Assert.Null(setup.GetConfiguration().CloudLastUploadAt);
        // An Admin who is not the owner uploads with their own password ...
        Assert.Equal(Uploaded, sync.Upload("admin-pw", setup.Login("01700000002", "admin-pw")!, cfg).Message);

        // ... but only the owner's password restores.
        Assert.Equal("Enter password for the license registration mobile.", sync.Restore("", cfg).Message);
        // The Admin password that uploads does not restore; only the licence owner's password
        // does.
        Assert.Equal("Wrong password for the licence mobile's owner.", sync.Restore("admin-pw", cfg).Message);
        Assert.Equal("Wrong password for the licence mobile's owner.", sync.Restore("bad", cfg).Message);
        // Pointing the configuration at another licence mobile finds no cloud copy, and no restore
        // time is recorded.
        cfg.LicenseMobile = "01999000000";
        Assert.Equal("No cloud copy for shop 01999000000 (MAIN).", sync.Restore("owner-pw", cfg).Message);
        Assert.Null(setup.GetConfiguration().CloudLastRestoreAt);
    }

    [Fact]
    public void CanSync_RefusesCounterPc_SyncOff_AndNonAdmins()
    {
        // The server is not running, so only the checks made before any network call succeed here.
        using var down = new StubServer(running: false);
        using var shop = new TestShop();
        var owner = Shop(shop);
        var setup = shop.Get<SetupService>();
        var sync = shop.Get<SyncService>();
        var cashier = setup.Login("01900000001", "cash-pw")!;
        var cfg = setup.GetConfiguration();

        // Uploading needs an Admin, but the non-upload check passes for a cashier.
        Assert.True(sync.CanSync(cfg, setup.Login("01700000002", "admin-pw"), upload: true).Success);
        Assert.True(sync.CanSync(cfg, cashier, upload: false).Success);
        Assert.Equal("Only Admin can upload to cloud.", sync.Upload("cash-pw", cashier, cfg).Message);
        Assert.Equal("Login required.", sync.CanSync(cfg, null, upload: true).Message);

        // A counter PC is refused in both directions whatever the password.
        cfg.SystemMode = SystemMode.Counter;
        Assert.Equal("Counter PC does not sync to cloud. Use the server / main PC.", sync.Upload("owner-pw", owner, cfg).Message);
        Assert.Equal("Counter PC cannot restore. Use the main shop PC.", sync.Restore("owner-pw", cfg).Message);

        cfg = setup.GetConfiguration();
        // The flag is turned off only on this copy of the configuration; the fresh copy below
        // still has sync on.
        cfg.LicenseOnlineSyncEnabled = false;
        Assert.StartsWith("Cloud sync is OFF (offline mode).", sync.Upload("owner-pw", owner, cfg).Message);

        // Sync on but the server is down: the upload fails and nothing is recorded.
        var up = sync.Upload("owner-pw", owner, setup.GetConfiguration());
        Assert.False(up.Success);
        Assert.Contains("127.0.0.1", up.Message);
        Assert.Null(setup.GetConfiguration().CloudLastUploadAt);
    }

    [Fact]
    public void AutoUpload_SaveValidates_TryAutoUploadUploads_AndSyncOffFromTheServerStopsIt()
    {
        using var stub = new StubServer();
        using var shop = new TestShop();
        Shop(shop);
        var setup = shop.Get<SetupService>();
        var sync = shop.Get<SyncService>();

        // Missing input is rejected before saving, so auto upload stays off. While it is off,
        // TryAutoUpload quietly succeeds with an empty message.
        Assert.Equal("Select admin user name for auto upload.", sync.SaveAutoUpload(true, 30, " ", "owner-pw").Message);
        Assert.Equal("Enter admin password to enable auto upload.", sync.SaveAutoUpload(true, 30, Mobile, null).Message);
        Assert.False(setup.GetConfiguration().CloudAutoUploadEnabled);
        var off = sync.TryAutoUpload(setup.GetConfiguration());
        Assert.Equal((true, ""), (off.Success, off.Message));
        Assert.Null(setup.GetConfiguration().CloudLastUploadAt);

        // An interval of 3 minutes is stored as 15. The user is only checked at run time, where a
        // cashier is refused.
        Assert.Equal("Auto upload enabled.", sync.SaveAutoUpload(true, 3, "01900000001", "cash-pw").Message);
        Assert.Equal(15, setup.GetConfiguration().CloudAutoUploadIntervalMinutes);
        Assert.Equal("Auto upload user must be Admin.", sync.TryAutoUpload(setup.GetConfiguration()).Message);
        // A null password keeps the stored one, so this save succeeds and the unknown user shows
        // up only at run time.
        Assert.True(sync.SaveAutoUpload(true, 60, "nobody", null).Success); // the stored password is kept
        Assert.Equal("Auto upload user not found.", sync.TryAutoUpload(setup.GetConfiguration()).Message);

        Assert.True(sync.SaveAutoUpload(true, 60, Mobile, "owner-pw").Success);
        var cfg = setup.GetConfiguration();
        Assert.Equal((true, 60, Mobile, "owner-pw"), (cfg.CloudAutoUploadEnabled, cfg.CloudAutoUploadIntervalMinutes, cfg.CloudAutoUploadUserName, cfg.CloudAutoUploadPassword));
        // With the owner set, the first run uploads and the next finds nothing new.
        Assert.Equal(Uploaded, sync.TryAutoUpload(cfg).Message);
        Assert.Equal(UpToDate, sync.TryAutoUpload(setup.GetConfiguration()).Message);

        // The cloud sync page refreshes the flag from the server, which answers "online sync off".
        setup.RefreshOnlineSyncFromServer(force: true);
        cfg = setup.GetConfiguration();
        Assert.Equal((false, false), (cfg.LicenseOnlineSyncEnabled, cfg.CloudAutoUploadEnabled));
        Assert.Equal("", sync.TryAutoUpload(cfg).Message);
        Assert.Equal("Cloud sync is OFF. Enable Online POS sync in license admin first.", sync.SaveAutoUpload(true, 60, Mobile, "owner-pw").Message);
    }
}
