/*
 * Tests backup, restore and local wipe of the shop's single database file. Each test creates a
 * LocalAppData, which moves the data folder into a fresh temp directory, and then calls Open to
 * get a service provider over it. The tests drive AdminService and read backup copies directly
 * through a read-only SQLite connection. SQLite connection pools are cleared before the database
 * is reopened and before the folder is deleted, so pooled handles do not keep the old file open.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data;
using POS.Data.Services;

namespace POS.Tests;

// These work on the fixed file under local app data (PosPaths; XDG_DATA_HOME on Linux): each test
// points that at a temp folder and builds the shop with AddPosData() and no connection string.
public class BackupTests
{
    /// <summary>
    /// Scratch data folder for one test. XDG_DATA_HOME is set to Root so PosPaths resolves inside
    /// it, and the licence-server setting from SetupKit.NoLicenceServer is held for the same
    /// lifetime.
    /// </summary>
    private sealed class LocalAppData : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("pos-appdata-").FullName;
        private readonly SetupKit.EnvVar _xdg;
        private readonly SetupKit.EnvVar _licence = SetupKit.NoLicenceServer();

        public LocalAppData() => _xdg = new SetupKit.EnvVar("XDG_DATA_HOME", Root);

        /// <summary>
        /// Builds a provider with no connection string, so the database is the fixed file under
        /// Root, and runs InitializeDatabase before returning it. Calling Open again on the same
        /// Root reopens that same file, which the restore test relies on.
        /// </summary>
        public ServiceProvider Open()
        {
            var shop = new ServiceCollection().AddPosData().BuildServiceProvider();
            shop.InitializeDatabase();
            return shop;
        }

        public void Dispose()
        {
            // Pools are cleared first so no open connection still holds pos.db when the folder is
            // deleted. An IOException from the delete is swallowed so a locked leftover file does
            // not fail the test.
            SqliteConnection.ClearAllPools();
            _xdg.Dispose();
            _licence.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Reads a backup copy directly, read-only and without pooling, so no handle to the copy
    /// outlives the call. The names come back sorted.
    /// </summary>
    private static string[] ItemNamesIn(string dbFile)
    {
        using var conn = new SqliteConnection($"Data Source={dbFile};Mode=ReadOnly;Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ItemName FROM Items ORDER BY ItemName";
        using var reader = cmd.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names.ToArray();
    }

    [Fact]
    public void Backup_CopiesTheDatabaseFile_AndRestoreCopiesItBack()
    {
        using var home = new LocalAppData();
        // Checks that the redirect is in effect: the database sits at Root/OfflinePOS/pos.db.
        Assert.Equal(Path.Combine(home.Root, "OfflinePOS", "pos.db"), PosPaths.DatabaseFile);
        using var shop = home.Open();
        var admin = shop.GetRequiredService<AdminService>();
        var catalog = shop.GetRequiredService<CatalogService>();
        catalog.SaveItem(new Item { ItemCode = "A1", ItemName = "Apple" });

        var folder = Path.Combine(home.Root, "backups");
        // Backup returns the created path in Data and stores the folder as BackupPath. That is why
        // the later call with no argument writes into the same folder.
        var backup = admin.Backup(folder);
        var file = (string)backup.Data!;
        Assert.Equal(("Backup created: " + file, folder), (backup.Message, Path.GetDirectoryName(file)));
        Assert.Equal(new[] { "Apple" }, ItemNamesIn(file));
        Assert.Equal(folder, shop.GetRequiredService<SetupService>().GetConfiguration().BackupPath);
        Assert.Equal(folder, Path.GetDirectoryName((string)admin.Backup().Data!));   // the remembered folder

        // Banana is saved only after the backup, so a working restore must drop it.
        catalog.SaveItem(new Item { ItemCode = "B1", ItemName = "Banana" });
        // A missing backup path is refused before anything is copied.
        Assert.Equal("Backup file not found.", admin.Restore(Path.Combine(folder, "missing.db")).Message);
        Assert.Equal("Database restored. Restart the application.", admin.Restore(file).Message);

        // The app restarts on the restored file.
        SqliteConnection.ClearAllPools();
        // Reopening on the same Root stands for the restart that the restore message asks for;
        // only Apple comes back.
        using var restarted = home.Open();
        Assert.Equal(new[] { "Apple" }, restarted.GetRequiredService<CatalogService>().GetItems().Select(x => x.ItemName));
    }

    [Fact]
    public void WipeLocalDatabase_RefusesWithoutAdminMobileAndPassword_ThenEmptiesTheShop()
    {
        using var home = new LocalAppData();
        using var shop = home.Open();
        var setup = shop.GetRequiredService<SetupService>();
        var admin = shop.GetRequiredService<AdminService>();
        var catalog = shop.GetRequiredService<CatalogService>();
        setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null);
        setup.SaveShop(new Company { ShopName = "Rahman Store", VatEnabled = true, VatPercent = 5 });
        var adminRole = admin.Roles().Single(r => r.RoleName == "Admin").RoleId;
        admin.SaveUser(new User { FullName = "Manager", Mobile = "01811000002", RoleId = adminRole }, "66");
        admin.SaveUser(new User { FullName = "Cashier", Mobile = "01811000001" }, "55", new[] { "sale" });
        var manager = setup.Login("01811000002", "66")!;
        var cashier = setup.Login("01811000001", "55")!;
        var item = catalog.SaveItem(new Item { ItemCode = "A1", ItemName = "Apple", SalePrice = 10 }).Id!.Value;
        catalog.SaveCustomer(new Customer { CustomerName = "Rahim" });
        shop.GetRequiredService<SaleService>().Checkout(new SaleRequest { Lines = { new CartLine { ItemId = item, Qty = 1, SaleRate = 10 } } });

        // No activation is stored yet, so there is no licence mobile and even a correct Admin
        // password is refused.
        Assert.Equal("License mobile is not set on this PC.", admin.WipeLocalDatabase(manager, SetupKit.OwnerMobile, "66").Message);
        using (var db = shop.GetRequiredService<IDbContextFactory<PosDbContext>>().CreateDbContext())
            SetupKit.StoreActivation(db);
        var owner = setup.Login(SetupKit.OwnerMobile, SetupKit.OwnerMobile)!;
        // These calls show the order of the checks: login, then Admin role, then licence mobile,
        // then password. The cashier fails on role even though its password "55" is its own.
        Assert.Equal("Login required.", admin.WipeLocalDatabase(null, SetupKit.OwnerMobile, SetupKit.OwnerMobile).Message);
        Assert.Equal("Only Admin can delete local data.", admin.WipeLocalDatabase(cashier, SetupKit.OwnerMobile, "55").Message);
        Assert.Equal("License mobile does not match.", admin.WipeLocalDatabase(owner, "01700000001", SetupKit.OwnerMobile).Message);
        Assert.Equal("Admin password is incorrect.", admin.WipeLocalDatabase(owner, SetupKit.OwnerMobile, "01700000001").Message);
        Assert.Single(catalog.GetItems());

        // An Admin-role user, the licence mobile written another way, their own password.
        Assert.True(admin.WipeLocalDatabase(manager, "+0170 000-0000", " 66 ").Success);
        using var after = shop.GetRequiredService<IDbContextFactory<PosDbContext>>().CreateDbContext();
        // Items, customers, sales and menu rights are emptied, and only the owner user is left.
        // Four units, one counter, four roles and the tailor categories are present again, and
        // company settings are back to defaults. The licence mobile is kept, but the key and
        // validity are cleared, so the licence reads inactive.
        Assert.Equal((0, 0, 0, 0), (after.Items.Count(), after.Customers.Count(), after.Sales.Count(), after.UserMenuAccess.Count()));
        Assert.Equal(new[] { "Shop Owner" }, after.Users.Select(u => u.FullName));
        Assert.Equal((4, 1, 4), (after.Units.Count(), after.Counters.Count(), after.Roles.Count()));
        Assert.True(after.TailorCategories.Any());
        var co = setup.GetCompany();
        var cfg = setup.GetConfiguration();
        Assert.Equal(("My Shop", false), (co.ShopName, co.VatEnabled));
        Assert.Equal((false, null, null, SetupKit.OwnerMobile), (cfg.ShopSetupDone, cfg.LicenseKey, cfg.LicenseValidUntil, cfg.LicenseMobile));
        Assert.False(setup.IsLicenseActive());
    }
}
