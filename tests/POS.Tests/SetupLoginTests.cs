/*
 * Holds the setup and login tests together with SetupKit. SetupKit writes licence fields and an
 * owner user straight into the database, and swaps a process-wide environment variable for the
 * span of a using block. The tests cover three areas: how SetupService validates and normalises
 * configuration and shop input, that the pharmacy catalogue is loaded only once, and which login
 * paths open or stay shut depending on the stored licence state.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Security;
using POS.Data;
using POS.Data.Services;

namespace POS.Tests;

// Shared by the setup, users, catalogue, CSV and backup tests.
internal static class SetupKit
{
    /// <summary>
    /// Serves as the owner's user name, mobile and password alike.
    /// </summary>
    public const string OwnerMobile = "01700000000";

    /// <summary>Stores what an activation stores (FinishLicenseActivation): licence fields and the owner user.</summary>
    public static void StoreActivation(PosDbContext db, int validDays = 30)
    {
        // First throws if the configuration table is empty, so a configuration row must already
        // exist.
        var cfg = db.Configurations.First();
        cfg.LicenseName = "Shop Owner";
        cfg.LicenseMobile = OwnerMobile;
        cfg.LicenseKey = "KEY-1";
        // One chained assignment sets the activation, last-usage and trusted dates all to today.
        cfg.LicenseActivatedOn = cfg.LicenseLastUsageDate = cfg.LicenseTrustedDate = DateTime.Today;
        // A negative validDays stores a licence that has already expired; the login test passes -1
        // for this.
        cfg.LicenseValidUntil = DateTime.Today.AddDays(validDays);
        cfg.LicenseUsageDays = 1;
        // The owner is added only if none exists. A second call, as the login test makes, then
        // only rewrites the licence fields.
        if (!db.Users.Any(u => u.IsOwner))
            db.Users.Add(new User
            {
                UserName = OwnerMobile, FullName = "Shop Owner", Mobile = OwnerMobile,
                PasswordHash = PasswordHasher.Hash(OwnerMobile),
                RoleId = db.Roles.First(r => r.RoleName == "Admin").RoleId, IsOwner = true, IsActive = true,
            });
        // A single SaveChanges commits the licence fields and the new owner together.
        db.SaveChanges();
    }

    /// <summary>
    /// The field initialiser calls Swap while the object is built, so the variable changes as soon
    /// as it is created. Dispose puts back the old value, which may be null. Environment variables
    /// are process-wide, so the change is seen by anything else that runs in the process meanwhile.
    /// </summary>
    public sealed class EnvVar(string name, string? value) : IDisposable
    {
        private readonly string? _old = Swap(name, value);
        private static string? Swap(string name, string? value)
        {
            var old = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
            return old;
        }
        public void Dispose() => Environment.SetEnvironmentVariable(name, _old);
    }

    // The licence client goes to a closed loopback port.
    public static EnvVar NoLicenceServer() => new("POS_LICENSE_URL", "http://127.0.0.1:9");
}

public class SetupLoginTests
{
    [Fact]
    public void FirstTimeSetup_SinglePcShop()
    {
        using var shop = new TestShop();
        var setup = shop.Get<SetupService>();

        // Counter mode with a blank server IP is refused, and nothing is stored, as IsInitialized
        // confirms.
        var counter = setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.Immediate, SystemMode.Counter, " ", "Till 2");
        Assert.Equal((false, "Enter server IP for counter mode."), (counter.Success, counter.Message));
        Assert.False(setup.IsInitialized());

        // The location code " dhaka 1! " comes back as "DHAKA1" and the name is trimmed. ApiPort
        // is not passed in and reads back as 5050.
        var saved = setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC,
            null, null, "Malaysia", " dhaka 1! ", " Gulshan ");
        Assert.Equal("Configuration saved.", saved.Message);
        Assert.True(setup.IsInitialized());
        var cfg = setup.GetConfiguration();
        Assert.Equal((BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, "Malaysia", "DHAKA1", "Gulshan", 5050),
            (cfg.BusinessType, cfg.StockMode, cfg.SystemMode, cfg.Country, cfg.LicenseLocationCode, cfg.LicenseLocationName, cfg.ApiPort));

        Assert.Equal("Shop name is required.", setup.SaveShop(new Company { ShopName = "  " }).Message);
        Assert.False(setup.IsShopSetupDone());
        // Blank or out-of-range inputs come back replaced, as asserted below: currency, decimal
        // places 5 becomes 2, prefix, next number 0 becomes 1, and the thank-you text. Format
        // value 1 reads back as Zreport.
        Assert.True(setup.SaveShop(new Company
        {
            ShopName = " Rahman Store ", Currency = " ", DecimalPlaces = 5, InvoicePrefix = "", NextInvoiceNo = 0,
            ThankYouMessage = "", VatEnabled = true, VatPercent = 7.5m, InvoiceFormat = (InvoiceFormat)1,
        }).Success);
        Assert.True(setup.IsShopSetupDone());
        var co = setup.GetCompany();
        Assert.Equal(("Rahman Store", "BDT", 2, "INV", 1, "Thank you", true, 7.5m, InvoiceFormat.Zreport),
            (co.ShopName, co.Currency, co.DecimalPlaces, co.InvoicePrefix, co.NextInvoiceNo, co.ThankYouMessage, co.VatEnabled, co.VatPercent, co.InvoiceFormat));

        Assert.True(setup.SavePosInvoiceFormat(InvoiceFormat.Zreport58mm).Success);
        Assert.Equal(InvoiceFormat.Zreport58mm, setup.GetCompany().InvoiceFormat);
        Assert.True(setup.SaveSmsEnabled(true).Success);
        Assert.True(setup.GetConfiguration().SmsEnabled);
    }

    [Fact]
    public void FirstTimeSetup_PharmacyLoadsTheShippedCatalogueOnce()
    {
        using var shop = new TestShop();
        var setup = shop.Get<SetupService>();
        var catalog = shop.Get<CatalogService>();

        var first = setup.SaveInitialConfiguration(BusinessType.Pharmacy, StockMode.Immediate, SystemMode.SinglePC, null, null);
        Assert.Equal("Configuration saved. Loaded 8 pharmacy items with category, generic and supplier.", first.Message);
        // Looks the seeded item up by its code string. Its generic and default supplier are loaded
        // with it.
        var para = catalog.SearchLookup("8900000001071").Single();
        Assert.Equal(("PH0001", "Paracetamol 500mg Tablet", ItemType.Medicine, 8.50m, 10.00m, "Paracetamol", "City Pharma Distributors"),
            (para.ItemCode, para.ItemName, para.ItemType, para.BuyPrice, para.SalePrice, para.Generic?.GenericName, para.DefaultSupplier?.SupplierName));
        Assert.Equal((5, 8, 3), (catalog.Categories().Count, catalog.Generics().Count, catalog.Suppliers().Count));

        // Reconfiguring does not load the catalogue again, so the item count is the 8 seeded items
        // plus this one, 9.
        catalog.SaveItem(new Item { ItemCode = "OWN1", ItemName = "Own item" });
        var second = setup.SaveInitialConfiguration(BusinessType.Pharmacy, StockMode.Immediate, SystemMode.SinglePC, null, null);
        Assert.Equal("Configuration saved. Pharmacy catalog already loaded.", second.Message);
        Assert.Equal(9, catalog.GetItems().Count);
        Assert.True(setup.GetConfiguration().PharmacyCatalogSeeded);
    }

    [Fact]
    public void Login_ByNameAndPassword_AndBehindTheLicence()
    {
        // Keeps the licence client pointed at the unreachable server for the whole test.
        using var url = SetupKit.NoLicenceServer();
        using var shop = new TestShop();
        var setup = shop.Get<SetupService>();
        var admin = shop.Get<AdminService>();
        admin.SaveUser(new User { FullName = "Nila", Mobile = "01811000001" }, "4321");
        admin.SaveUser(new User { FullName = "Abir", Mobile = "01811000002", IsActive = false }, "1111");

        var nila = setup.Login("01811000001", "4321");
        Assert.Equal(("Nila", "Cashier"), (nila?.FullName, nila?.Role?.RoleName));
        // A wrong password and an inactive user both give null.
        Assert.Null(setup.Login("01811000001", "1234"));
        Assert.Null(setup.Login("01811000002", "1111"));   // inactive

        // No licence fields: no login by id, with or without password.
        Assert.False(setup.IsLicenseActive());
        // With no licence fields stored, both id-based logins refuse even a correct password.
        Assert.Null(setup.LoginById(nila!.UserId, "4321"));
        Assert.Null(setup.LoginWithoutPassword(nila.UserId));
        // An expired licence with a key asks the licence server, which is not reached: still refused.
        using (var db = shop.Db()) SetupKit.StoreActivation(db, validDays: -1);
        Assert.False(setup.IsLicenseActive());
        Assert.Null(setup.LoginWithoutPassword(nila.UserId));

        // The second call renews the licence for 30 days; the owner already exists, so none is
        // added.
        using (var db = shop.Db()) SetupKit.StoreActivation(db);
        Assert.True(setup.IsLicenseActive());
        // The padded password is accepted, so LoginById trims it.
        Assert.Equal("Nila", setup.LoginById(nila.UserId, " 4321 ")?.FullName);
        Assert.Null(setup.LoginById(nila.UserId, "9999"));
        Assert.Equal("Nila", setup.LoginWithoutPassword(nila.UserId)?.FullName);

        var owner = setup.GetOwner();
        Assert.Equal(("Shop Owner", "Admin", 12), (owner?.FullName, owner?.Role?.RoleName, owner?.Role?.Permissions.Count));
        // The owner logs in with the mobile as password, as StoreActivation hashed it.
        Assert.Equal(owner!.UserId, setup.Login(SetupKit.OwnerMobile, SetupKit.OwnerMobile)?.UserId);
        // Only the two active users are listed, in this order.
        Assert.Equal(new[] { "Nila", "Shop Owner" }, setup.ActiveUsers().Select(u => u.FullName));

        // The preferences are saved against the user and show up on the next login.
        setup.SaveSaleScreenPrefs(nila.UserId, inStockOnly: true, askQty: true);
        var again = setup.LoginWithoutPassword(nila.UserId)!;
        Assert.Equal((true, true), (again.SaleInStockOnly, again.SaleAskQty));
    }
}
