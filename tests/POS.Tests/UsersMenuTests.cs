/*
 * Checks how AdminService saves users and their menu access, and how the allowed menus depend on
 * the shop options saved through SetupService. Each test uses its own TestShop. Menu slugs are
 * trimmed, deduplicated case-insensitively and filtered to the shop's current menu definitions. It
 * also checks the one-time startup step that grants legacy users the menus of their role, the
 * user's own photo, theme and password, and counters, printers and the audit log.
 */
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Core.Security;
using POS.Data;
using POS.Data.Services;

namespace POS.Tests;

public class UsersMenuTests
{
    [Fact]
    public void SaveUser_AddsAndEditsUsers_WithTheirMenus_ButNotTheOwner()
    {
        using var shop = new TestShop();
        var admin = shop.Get<AdminService>();
        var setup = shop.Get<SetupService>();

        Assert.Equal("User saved.", admin.SaveUser(new User { FullName = "Rina", Mobile = " 01911000001 " }, "pass1",
            new[] { "sale", "SALE", " dashboard ", "tailor-orders", "nope" }).Message);
        var rina = admin.Users().Single();
        // A user saved without a role becomes a Cashier, and the login name is the trimmed mobile.
        Assert.Equal(("01911000001", "01911000001", "Cashier", true), (rina.UserName, rina.Mobile, rina.Role?.RoleName, PasswordHasher.Verify("pass1", rina.LoginPassword)));
        Assert.Equal(new[] { "dashboard", "sale" }, admin.GetUserMenuSlugs(rina.UserId).Order());

        // The edit replaces the menu set with items only, trims the name, and moves the login name
        // to the new mobile.
        Assert.True(admin.SaveUser(new User { UserId = rina.UserId, FullName = " Rina Akter ", Mobile = "01911000009",
            IsActive = true, Theme = "Dark" }, "", new[] { "items" }).Success);
        var edited = admin.Users().Single();
        Assert.Equal(("Rina Akter", "01911000009", "Dark", "items"),
            (edited.FullName, edited.UserName, edited.Theme, edited.MenuAccess.Single().MenuSlug));
        Assert.NotNull(setup.Login("01911000009", "pass1"));   // a blank password keeps the old one

        // Once activation is stored, GetOwner returns the owner account used below.
        using (var db = shop.Db()) SetupKit.StoreActivation(db);
        var owner = setup.GetOwner()!;
        Assert.Equal("Owner account cannot be edited here.",
            admin.SaveUser(new User { UserId = owner.UserId, FullName = "X", Mobile = "01911000005" }, "x").Message);
        admin.ReplaceUserMenuSlugs(owner.UserId, new[] { "sale" });
        // The owner gets no menu rows written.
        Assert.Empty(admin.GetUserMenuSlugs(owner.UserId));
    }

    [Fact]
    public void SaveUser_RefusesMissingFieldsAndDuplicates()
    {
        using var shop = new TestShop();
        var admin = shop.Get<AdminService>();
        // Rina's mobile is what the duplicate checks below collide with.
        admin.SaveUser(new User { FullName = "Rina", Mobile = "01911000001" }, "pass1");
        string Save(User u, string pw = "pw") => admin.SaveUser(u, pw).Message;

        Assert.Equal("Full name is required.", Save(new User { FullName = " ", Mobile = "01911000002" }));
        Assert.Equal("Mobile (login ID) is required.", Save(new User { FullName = "Sumi", Mobile = " " }));
        // A trailing space still matches the stored mobile.
        Assert.Equal("This login ID (mobile) is already used.", Save(new User { FullName = "Sumi", Mobile = "01911000001 " }));
        // A typed login name equal to another user's mobile also counts as taken.
        Assert.Equal("This login ID (mobile) is already used.", Save(new User { FullName = "Sumi", UserName = "01911000001" }));
        // A whitespace password counts as missing for a new user.
        Assert.Equal("Password is required for a new user.", Save(new User { FullName = "Sumi", Mobile = "01911000002" }, " "));
        // Mobile app access needs a mobile even when a login name is given.
        Assert.Equal("Mobile is required when mobile app access is enabled.", Save(new User { FullName = "Sumi", UserName = "sumi", AllowMobileApp = true }));
        Assert.Equal("User not found.", Save(new User { UserId = 99, FullName = "Sumi", Mobile = "01911000003" }));
        // None of the refused saves added a user.
        Assert.Single(admin.Users());
        // Without a mobile the typed login is kept.
        Assert.True(admin.SaveUser(new User { FullName = "Sumi", UserName = " sumi " }, "pw").Success);
        Assert.Contains(admin.Users(), u => u.UserName == "sumi" && u.Mobile == null);
    }

    [Fact]
    public void ReplaceUserMenuSlugs_KeepsOnlyTheMenusOfTheShopsOptions()
    {
        using var shop = new TestShop();
        var admin = shop.Get<AdminService>();
        var setup = shop.Get<SetupService>();
        setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null);
        admin.SaveUser(new User { FullName = "Rina", Mobile = "01911000001" }, "pass1");
        var id = admin.Users().Single().UserId;
        // Mixes padding, a case duplicate, an empty slug, and pages that depend on stock, tailor
        // or other options.
        var asked = new[] { " SALE ", "sale", "stock", "tailor-orders", "generics", "einvoice", "cloud-sync", "", "users" };

        Assert.Equal(29 - 4, admin.MenuDefinitions().Count);   // no stock pages (purchases, vendor-returns, stock, stock-ledger)
        admin.ReplaceUserMenuSlugs(id, asked);
        // The first spelling "SALE" is kept and the later "sale" dropped. In a retail shop without
        // stock, only slugs offered by its menu survive.
        Assert.Equal(new[] { "SALE", "users" }, admin.GetUserMenuSlugs(id).Order(StringComparer.OrdinalIgnoreCase));

        // A tailor shop that tracks stock offers the stock and tailor pages.
        setup.SaveInitialConfiguration(BusinessType.Tailor, StockMode.Immediate, SystemMode.SinglePC, null, null);
        admin.ReplaceUserMenuSlugs(id, asked);
        // Generics, einvoice and cloud-sync are still dropped for this tailor shop.
        Assert.Equal(new[] { "SALE", "stock", "tailor-orders", "users" }, admin.GetUserMenuSlugs(id).Order(StringComparer.OrdinalIgnoreCase));

        admin.ReplaceUserMenuSlugs(99, asked);   // unknown user: nothing written
        admin.ReplaceUserMenuSlugs(id, Array.Empty<string>());
        using var db = shop.Db();
        // Counting the whole table proves that the unknown id wrote nothing and that the empty
        // list cleared Rina's rows.
        Assert.Equal(0, db.UserMenuAccess.Count());
    }

    [Fact]
    public void InitializeDatabase_GivesLegacyUsersTheMenusOfTheirRole_Once()
    {
        using var shop = new TestShop();
        var admin = shop.Get<AdminService>();
        shop.Get<SetupService>().SaveInitialConfiguration(BusinessType.MedicineShop, StockMode.Immediate, SystemMode.SinglePC, null, null);
        var store = admin.Roles().Single(r => r.RoleName == "Store").RoleId;
        admin.SaveUser(new User { FullName = "Store man", Mobile = "01911000001", RoleId = store }, "pw");
        admin.SaveUser(new User { FullName = "Cashier", Mobile = "01911000002" }, "pw");
        // A second provider on the same file reruns InitializeDatabase, as an app restart would.
        void Restart()
        {
            using var again = new ServiceCollection().AddPosData($"Data Source={shop.DbFile};Pooling=False").BuildServiceProvider();
            again.InitializeDatabase();
        }

        Restart();
        var ids = admin.Users().ToDictionary(u => u.FullName, u => u.UserId);
        // Store role: Dashboard, Purchase, Inventory, Master, as this medicine shop's menu shows them.
        var storeMenus = admin.MenuDefinitions().Where(d => d.Module is "Dashboard" or "Purchase" or "Inventory" or "Master").Select(d => d.Slug);
        Assert.Contains("generics", storeMenus);
        Assert.Equal(storeMenus.Order(), admin.GetUserMenuSlugs(ids["Store man"]).Order());
        // A Cashier is granted these five sales pages.
        Assert.Equal(new[] { "dashboard", "held-sales", "sale", "sale-returns", "sales" }, admin.GetUserMenuSlugs(ids["Cashier"]).Order());

        // Once rows exist the migration does not run again: a user added later gets none.
        admin.SaveUser(new User { FullName = "Later", Mobile = "01911000003" }, "pw");
        Restart();
        Assert.Empty(admin.GetUserMenuSlugs(admin.Users().Single(u => u.FullName == "Later").UserId));
        // Store man's 17 menus are unchanged by the second restart.
        Assert.Equal(17, admin.GetUserMenuSlugs(ids["Store man"]).Count);
    }

    [Fact]
    public void OwnPhotoThemeAndPassword()
    {
        using var shop = new TestShop();
        var admin = shop.Get<AdminService>();
        var setup = shop.Get<SetupService>();
        admin.SaveUser(new User { FullName = "Rina", Mobile = "01911000001" }, "pass1");
        var id = admin.Users().Single().UserId;

        Assert.True(admin.SaveOwnPhoto(id, new byte[] { 1, 2, 3 }).Success);
        Assert.True(admin.SaveOwnTheme(id, "Dark").Success);
        Assert.Equal("Password is required.", admin.ChangeOwnPassword(id, " ").Message);
        // The password is trimmed, so " 7777 " logs in as "7777" and the old password stops
        // working.
        Assert.True(admin.ChangeOwnPassword(id, " 7777 ").Success);
        Assert.Null(setup.Login("01911000001", "pass1"));
        var me = setup.Login("01911000001", "7777");
        // Login returns the saved photo and theme with the user.
        Assert.Equal(new byte[] { 1, 2, 3 }, me?.Photo);
        Assert.Equal(("Dark", true), (me?.Theme, PasswordHasher.Verify("7777", me?.LoginPassword)));
        Assert.Equal("User not found.", admin.SaveOwnTheme(99, "Dark").Message);
    }

    [Fact]
    public void CountersPrintersAndAuditLog()
    {
        using var shop = new TestShop();
        var admin = shop.Get<AdminService>();

        Assert.Equal("Counter name is required.", admin.SaveCounter(new Counter { CounterName = " " }).Message);
        Assert.True(admin.SavePrinter(new Printer { PrinterName = "Kitchen", PrinterType = PrinterConnectionType.Network,
            NetworkAddress = "192.168.0.50", AutoPrint = true }).Success);
        var printers = () => admin.Printers().OrderBy(p => p.PrinterId).Select(p => (p.PrinterId, p.PrinterName, p.IsActive, p.AutoPrint)).ToList();
        // The seeded printer 1 starts inactive, while the new one is saved active with auto print.
        Assert.Equal(new[] { (1, "POS Printer", false, false), (2, "Kitchen", true, true) }, printers());
        // Saving the first printer as active turns the other one off.
        admin.SavePrinter(new Printer { PrinterId = 1, PrinterName = "POS Printer", IsActive = true, AutoPrint = true });
        // Kitchen also loses auto print when it is turned off.
        Assert.Equal(new[] { (1, "POS Printer", true, true), (2, "Kitchen", false, false) }, printers());

        Assert.True(admin.SaveCounter(new Counter { CounterName = "Counter-02", InvoiceCode = "C2", PrinterId = 2 }).Success);
        var c2 = admin.Counters().Single(c => c.InvoiceCode == "C2");
        // Counters are loaded with their linked printer.
        Assert.Equal("Kitchen", c2.Printer?.PrinterName);
        admin.SaveCounter(new Counter { CounterId = c2.CounterId, CounterName = "Front", PrinterId = null, IsActive = false });
        // Editing without an InvoiceCode keeps C2, and the seeded Counter-01 keeps C1.
        Assert.Equal(new[] { ("Counter-01", true, "C1"), ("Front", false, "C2") },
            admin.Counters().OrderBy(c => c.CounterId).Select(c => (c.CounterName, c.IsActive, c.InvoiceCode)));

        shop.Get<SetupService>().SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null);
        var item = shop.Get<CatalogService>().SaveItem(new Item { ItemCode = "A1", ItemName = "Tea", SalePrice = 10 });
        var sale = shop.Get<SaleService>().Checkout(new SaleRequest { Lines = { new CartLine { ItemId = item.Id!.Value, Qty = 1, SaleRate = 10 } } });
        // Single also shows that the counter and printer saves above wrote no audit rows, while
        // checkout wrote one with the sale number in Details.
        var log = admin.AuditLogs().Single();
        Assert.Equal(("Sale completed", "Sale", sale.Text), (log.Action, log.Module, log.Details));
    }
}
