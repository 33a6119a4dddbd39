using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Nav;
using Microsoft.EntityFrameworkCore;

namespace POS.Data;

/// <summary>Creates the SQLite file and seeds defaults on first run.</summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// Creates any missing tables, and adds any columns introduced after the
    /// local database file was first created. Because the app is local-first,
    /// an upgrade can land with a stale database file on disk and an empty
    /// MigrationsHistory table, which makes Database.Migrate() error out when
    /// it finds EF Core migration files that partially reference columns the
    /// actual schema is missing. EnsureCreated + explicit column checks is the
    /// safe upgrade path for a single-file SQLite database like this one.
    /// </summary>
    public static void EnsureCreated(PosDbContext db)
    {
        // Create any tables that don't exist yet. Does nothing on existing tables.
        db.Database.EnsureCreated();

        // Write-Ahead Logging lets reports/scrollup aggregate queries read a
        // consistent snapshot WITHOUT blocking (or being blocked by) an in-flight
        // checkout/save write on the same file — the cause of "report hangs while
        // the cashier is billing". Best-effort: if either pragma fails (old driver,
        // locked file) the app still works, just with the previous default journal.
        try
        {
            // SQLite stores WAL mode in the database file itself, so once this succeeds the file
            // stays in WAL mode on later opens.
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
            // Unlike journal_mode, busy_timeout is a per-connection setting; 5000 ms means a
            // locked database is retried for up to five seconds before SQLite reports busy.
            db.Database.ExecuteSqlRaw("PRAGMA busy_timeout=5000;");
        }
        catch
        {
            // Non-fatal. See comment above.
        }

        // Columns added after the initial schema was first shipped. EnsureCreated()
        // does NOT add columns to tables that already exist, so an existing install
        // must be patched explicitly. Each call swallows "duplicate column" errors,
        // which is the normal state on a fresh install (column already created above).
        EnsureColumn(db, "Companies", "ThankYouMessage", "TEXT DEFAULT 'Thank you'");
        // SQLite rejects ADD COLUMN with NOT NULL unless a non-null DEFAULT is given, which is why
        // every NOT NULL definition here carries one; existing rows take that value, e.g.
        // LicenseUsageDays becomes 0.
        EnsureColumn(db, "Configurations", "LicenseUsageDays", "INTEGER NOT NULL DEFAULT 0");
        // Nullable TEXT columns with no default are added as NULL on every existing row.
        EnsureColumn(db, "Configurations", "LicenseLastUsageDate", "TEXT");
        EnsureColumn(db, "Configurations", "LicenseTrustedDate", "TEXT");
        EnsureColumn(db, "Configurations", "LicenseLastOnlineCheck", "TEXT");
        // Existing installs start with PharmacyCatalogSeeded = 0.
        EnsureColumn(db, "Configurations", "PharmacyCatalogSeeded", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Companies", "AllowAdjustRateOnInvoice", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Companies", "AddDescriptionOnInvoice", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "SaleDetails", "LineDescription", "TEXT");
        EnsureColumn(db, "Companies", "UpdateSalePriceOnInvoice", "INTEGER NOT NULL DEFAULT 0");
        // Unlike its neighbours this flag defaults to 1, so companies that existed before the
        // column get buy-price updates on GRN switched on.
        EnsureColumn(db, "Companies", "UpdateBuyPriceOnGrn", "INTEGER NOT NULL DEFAULT 1");
        // Rows that gain the column here already get 2; the UPDATE that follows changes only rows
        // that held the retired value 1.
        EnsureColumn(db, "Companies", "InvoiceFormat", "INTEGER NOT NULL DEFAULT 2");
        // Move the retired invoice format value 1 to 2.
        TrySql(db, "UPDATE Companies SET InvoiceFormat = 2 WHERE InvoiceFormat = 1;");
        // BLOB with no default, so existing items have no image.
        EnsureColumn(db, "Items", "Image", "BLOB");
        EnsureColumn(db, "Items", "Sst", "REAL NOT NULL DEFAULT 0");
        // Existing items get the text 'N/A' rather than NULL.
        EnsureColumn(db, "Items", "Lhdn", "TEXT NOT NULL DEFAULT 'N/A'");
        // Existing items get BarcodeType 1.
        EnsureColumn(db, "Items", "BarcodeType", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(db, "Users", "SaleInStockOnly", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Users", "SaleAskQty", "INTEGER NOT NULL DEFAULT 0");
        // Nullable, so existing users have no login password stored until one is set.
        EnsureColumn(db, "Users", "LoginPassword", "TEXT");
        EnsureColumn(db, "Users", "Photo", "BLOB");
        EnsureColumn(db, "Users", "Theme", "TEXT");
        // The license device columns below follow the same pattern: nullable TEXT, or INTEGER
        // flags that start at 0.
        EnsureColumn(db, "Configurations", "LicenseDeviceMac", "TEXT");
        EnsureColumn(db, "Configurations", "LicenseCloudBlocked", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Configurations", "LicenseLastLoginPing", "TEXT");
        EnsureColumn(db, "Configurations", "LicensePasswordResetPending", "INTEGER NOT NULL DEFAULT 0");
        // Added without a foreign key or default, so existing purchase returns keep a NULL
        // supplier.
        EnsureColumn(db, "PurchaseReturns", "SupplierId", "INTEGER");
        EnsureColumn(db, "Configurations", "SmsEnabled", "INTEGER NOT NULL DEFAULT 0");
        // Configurations rows that existed before this column get the country 'Bangladesh'.
        EnsureColumn(db, "Configurations", "Country", "TEXT NOT NULL DEFAULT 'Bangladesh'");

        // ---- e-Invoice fields ----
        EnsureColumn(db, "Configurations", "EInvoiceEnabled", "INTEGER NOT NULL DEFAULT 0");
        // The e-Invoice seller fields are all nullable TEXT, so an existing install starts with
        // every one of them empty.
        EnsureColumn(db, "Configurations", "EinvoiceCompanyName", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceTin", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceBrn", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceMsic", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceAddress", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceCity", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceState", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoicePostcode", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoicePhone", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceSstNo", "TEXT");
        // Flags are stored as INTEGER 0/1 and percentages as REAL, both starting at 0.
        EnsureColumn(db, "Configurations", "EinvoiceSstRegistered", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Configurations", "EinvoiceSstPercent", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "Configurations", "EinvoiceClientId", "TEXT");
        EnsureColumn(db, "Configurations", "EinvoiceClientSecret", "TEXT");
        // Existing installs start with the sandbox flag set to 1.
        EnsureColumn(db, "Configurations", "EinvoiceSandbox", "INTEGER NOT NULL DEFAULT 1");
        // Existing installs get upload frequency 2.
        EnsureColumn(db, "Configurations", "EinvoiceUploadFrequency", "INTEGER NOT NULL DEFAULT 2");
        EnsureColumn(db, "Configurations", "EinvoiceLastUploadAt", "TEXT");

        // ---- User-level mobile app access flag ----
        EnsureColumn(db, "Users", "AllowMobileApp", "INTEGER NOT NULL DEFAULT 0");

        // ---- Cloud sync/backup state ----
        EnsureColumn(db, "Configurations", "CloudLastUploadAt", "TEXT");
        // Nullable, so an install that has never uploaded keeps NULL here along with the upload
        // timestamp.
        EnsureColumn(db, "Configurations", "CloudLastUploadFingerprint", "TEXT");
        EnsureColumn(db, "Configurations", "CloudLastRestoreAt", "TEXT");

        // ---- Server-side feature gates for Counter / Mobile App clients ----
        EnsureColumn(db, "Configurations", "LicenseOnlineSyncEnabled", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Configurations", "LicenseOnlineSyncCheckedAt", "TEXT");
        // An existing install starts at location id 0 with code 'MAIN' and no name.
        EnsureColumn(db, "Configurations", "LicenseLocationId", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Configurations", "LicenseLocationCode", "TEXT NOT NULL DEFAULT 'MAIN'");
        EnsureColumn(db, "Configurations", "LicenseLocationName", "TEXT");
        // Existing installs get a limit of 3 counters.
        EnsureColumn(db, "Configurations", "LicenseMaxCounters", "INTEGER NOT NULL DEFAULT 3");

        // ---- LAN API port (Server only) ----
        EnsureColumn(db, "Configurations", "ApiPort", "INTEGER NOT NULL DEFAULT 5050");
        // Runs only after ApiPort exists; rows that gain the column here already hold 5050, so in
        // practice this rewrites rows that had the column before.
        TrySetApiPort5050(db);
        // Creates the LAN device table for installs whose database predates it.
        EnsureLanCounterTable(db);

        // ---- Multi-counter invoice series + cloud auto-upload ----
        EnsureColumn(db, "Counters", "InvoiceCode", "TEXT NOT NULL DEFAULT 'C1'");
        // Counters that existed before these columns get NextInvoiceNo 1 and InvoiceYear 0, and
        // InvoiceCode 'C1' from the preceding column.
        EnsureColumn(db, "Counters", "NextInvoiceNo", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(db, "Counters", "InvoiceYear", "INTEGER NOT NULL DEFAULT 0");
        // Called only after InvoiceCode, NextInvoiceNo and InvoiceYear have been added, so all
        // three columns are present when it runs.
        Services.CounterSaleService.RepairLegacyInvoiceCodes(db);
        EnsureColumn(db, "Configurations", "CloudAutoUploadEnabled", "INTEGER NOT NULL DEFAULT 0");
        // Existing installs get an auto-upload interval of 15 minutes with auto-upload switched
        // off.
        EnsureColumn(db, "Configurations", "CloudAutoUploadIntervalMinutes", "INTEGER NOT NULL DEFAULT 15");
        EnsureColumn(db, "Configurations", "CloudAutoUploadUserName", "TEXT");
        EnsureColumn(db, "Configurations", "CloudAutoUploadPassword", "TEXT");

        // ---- e-Invoice upload queue ----
        EnsureEInvoiceTable(db);

        // ---- Promotions / Offers engine ----
        EnsurePromotionTables(db);

        // ---- Loyalty program (earn + redeem on POS) ----
        EnsureLoyaltyTables(db);

        // ---- Tailor ----
        EnsureTailorTables(db);
        // The CREATE TABLE statements in EnsureTailorTables lack these three columns, so they are
        // added here both for tables created moments ago and for older ones; if a column already
        // exists the error is swallowed.
        EnsureColumn(db, "TailorCategories", "Price", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "TailorOrders", "Qty", "INTEGER NOT NULL DEFAULT 1");
        // Existing tailor orders get Qty 1 and UnitPrice 0.
        EnsureColumn(db, "TailorOrders", "UnitPrice", "REAL NOT NULL DEFAULT 0");

        // Seeding comes after every schema change, because EF queries and inserts in Seed use the
        // full entity shape.
        Seed(db);
        // Must follow Seed, because it looks roles up by name and skips any it cannot find.
        GrantTailorAccess(db);
        // Runs after the tailor tables and their added columns exist.
        TailorSeeder.Ensure(db);
        // Runs last: it calls First() on Configurations, which would throw on an empty table, and
        // it should see the Tailor permissions granted above.
        EnsureUserMenuAccessMigrated(db);
    }

    /// <summary>
    /// For databases created before UserMenuAccess existed, every non-owner
    /// user gets their per-menu grants synthesised from their role's legacy
    /// Permission rows. No-op once UserMenuAccess has any rows.
    /// </summary>
    private static void EnsureUserMenuAccessMigrated(PosDbContext db)
    {
        // Created here with CREATE TABLE IF NOT EXISTS so that the Any() query below has a table
        // to run against on older databases.
        try
        {
            db.Database.ExecuteSqlRaw("""
                CREATE TABLE IF NOT EXISTS UserMenuAccess (
                    UserMenuAccessId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    UserId INTEGER NOT NULL,
                    MenuSlug TEXT NOT NULL
                )
                """);
            // The unique (UserId, MenuSlug) index means a second identical grant would fail on
            // insert; the HashSet below keeps each user's slugs distinct before they are added.
            db.Database.ExecuteSqlRaw("""
                CREATE UNIQUE INDEX IF NOT EXISTS IX_UserMenuAccess_User_Slug
                ON UserMenuAccess (UserId, MenuSlug)
                """);
        }
        catch
        {
            // Best-effort; the table may already exist.
        }

        // Any row at all counts as migrated, so this runs once per database; if the first run
        // produced no rows (for example, only owners exist), it runs again on the next start.
        if (db.UserMenuAccess.Any())
            return;

        // Seed has already inserted a Configurations row when it was missing, so First() has a row
        // to return.
        var config = db.Configurations.AsNoTracking().First();
        var options = MenuOptionsFromConfig(config);
        // Loads each user with their role and the role's permissions in one query; AsNoTracking is
        // enough because only new UserMenuAccess rows are saved.
        var users = db.Users.AsNoTracking()
            .Include(u => u.Role).ThenInclude(r => r.Permissions)
            .ToList();
        foreach (var u in users)
        {
            // Owners get no explicit rows.
            if (u.IsOwner)
                continue;
            // A user with no role ends up with an empty permission list and therefore no rows.
            var perms = u.Role?.Permissions ?? new List<Permission>();
            var grants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only permissions with CanAccess count, and one legacy module can expand to several
            // slugs depending on the options; two modules yielding the same slug give a single row
            // because of the case-insensitive set.
            foreach (var p in perms.Where(x => x.CanAccess))
                foreach (var slug in MenuCatalog.SlugsForLegacyModule(options, p.Module))
                    grants.Add(slug);
            foreach (var slug in grants)
                db.UserMenuAccess.Add(new UserMenuAccess { UserId = u.UserId, MenuSlug = slug });
        }
        // One SaveChanges commits the grants for all users together.
        db.SaveChanges();
    }

    /// <summary>
    /// These flags decide which menu slugs a legacy module expands to. For example, a Pharmacy or
    /// medicine shop sets Medicine to true, as AdminService.MenuCatalogOptions does.
    /// </summary>
    private static MenuCatalogOptions MenuOptionsFromConfig(AppConfiguration cfg) => new()
    {
        Tailor = cfg.BusinessType == BusinessType.Tailor,
        Stock = cfg.StockMode.TracksStock(),
        Medicine = cfg.BusinessType is BusinessType.Pharmacy or BusinessType.MedicineShop,
        EInvoice = Services.EInvoiceService.IsActive(cfg),
        OnlineSync = cfg.LicenseOnlineSyncEnabled,
    };

    /// <summary>
    /// Adds one column by running ALTER TABLE; every exception is caught, so the step is skipped
    /// whether the column already exists or the statement fails for another reason, such as a
    /// missing table.
    /// </summary>
    private static void EnsureColumn(PosDbContext db, string table, string column, string definition)
    {
        try
        {
            // For example, table "Items", column "Sst" and definition "REAL NOT NULL DEFAULT 0"
            // produce ALTER TABLE Items ADD COLUMN Sst REAL NOT NULL DEFAULT 0.
            db.Database.ExecuteSqlRaw($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        }
        catch
        {
            // Column already exists — expected on every launch after the first.
        }
    }

    /// <summary>
    /// Moves the default local API port from 5000 to 5050 for databases that
    /// were created with the old default. Only rows still using 5000 or 0.
    /// </summary>
    private static void TrySetApiPort5050(PosDbContext db)
    {
        try
        {
            // A row holding 5000 or 0 becomes 5050; a row set to any other port, such as 8080, is
            // left alone.
            db.Database.ExecuteSqlRaw(
                "UPDATE Configurations SET ApiPort = 5050 WHERE ApiPort = 0 OR ApiPort = 5000");
        }
        catch
        {
            // Best-effort.
        }
    }

    private static void EnsureLanCounterTable(PosDbContext db)
    {
        // Created with raw SQL instead of via EF migrations so upgrades don't
        // require a new migration-history row.
        try
        {
            // Each device is stored with its Mac, an optional counter name and the time it was
            // registered.
            db.Database.ExecuteSqlRaw("""
                CREATE TABLE IF NOT EXISTS LanCounterDevices (
                    LanCounterDeviceId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    Mac TEXT NOT NULL,
                    CounterName TEXT NULL,
                    RegisteredAt TEXT NOT NULL
                )
                """);
            // The unique index allows one row per Mac, so registering the same device twice fails
            // rather than creating a duplicate.
            db.Database.ExecuteSqlRaw("""
                CREATE UNIQUE INDEX IF NOT EXISTS IX_LanCounterDevices_Mac ON LanCounterDevices (Mac)
                """);
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Each block checks only its own table, so an install that is missing, say, only Units gets
    /// just the units and nothing else changes.
    /// </summary>
    public static void Seed(PosDbContext db)
    {
        // Roles, and their permissions, are seeded only when no role exists at all; if roles exist
        // but have lost their permissions, nothing is added back.
        if (!db.Roles.Any())
        {
            var admin = new Role { RoleName = "Admin", IsSystem = true };
            var manager = new Role { RoleName = "Manager", IsSystem = true };
            var cashier = new Role { RoleName = "Cashier", IsSystem = true };
            var store = new Role { RoleName = "Store", IsSystem = true };
            db.Roles.AddRange(admin, manager, cashier, store);
            // Saved before the permissions are built so that each role has its generated RoleId to
            // reference.
            db.SaveChanges();

            // Only the Cashier role is seeded with cost and profit hidden.
            void Add(Role role, IEnumerable<string> modules, bool hideCost = false)
            {
                // Each module becomes one Permission row with CanAccess true.
                foreach (var m in modules)
                    db.Permissions.Add(new Permission { RoleId = role.RoleId, Module = m, CanAccess = true, HideCostAndProfit = hideCost });
            }

            // Admin gets all 12 modules returned by AllModules.
            Add(admin, AllModules());
            // Manager gets 8 modules, leaving out Admin, Users, Backup and Printer.
            Add(manager, new[] { "Dashboard", "Sale", "Purchase", "Inventory", "Reports", "Accounts", "Master", "Tailor" });
            // Cashier gets Dashboard, Sale and Tailor, and it is the only role seeded with
            // HideCostAndProfit true.
            Add(cashier, new[] { "Dashboard", "Sale", "Tailor" }, hideCost: true);
            // Store gets stock-side modules only, and no Tailor, which GrantTailorAccess also
            // leaves out.
            Add(store, new[] { "Dashboard", "Purchase", "Inventory", "Master" });
        }

        if (!db.Units.Any())
        {
            // These are added to the context here and committed by the single SaveChanges at the
            // end of Seed.
            db.Units.AddRange(
                new Unit { Code = "PCS", Name = "Piece" },
                new Unit { Code = "BOX", Name = "Box" },
                new Unit { Code = "KG", Name = "Kilogram" },
                new Unit { Code = "LTR", Name = "Litre" });
        }

        if (!db.Companies.Any())
        {
            // The Company and AppConfiguration rows take their values from the entity defaults.
            db.Companies.Add(new Company());
        }

        if (!db.Configurations.Any())
        {
            db.Configurations.Add(new AppConfiguration());
        }

        if (!db.Printers.Any())
        {
            // The default printer is USB, 80 mm paper, with automatic printing off.
            db.Printers.Add(new Printer
            {
                PrinterName = "POS Printer",
                PrinterType = PrinterConnectionType.Usb,
                PaperSize = PaperSizeMm.Mm80,
                AutoPrint = false,
            });
        }

        if (!db.Counters.Any())
        {
            // The first counter starts its invoice series with code C1 at number 1.
            db.Counters.Add(new Counter { CounterName = "Counter-01", InvoiceCode = "C1", NextInvoiceNo = 1 });
        }

        // One save commits every table filled since the roles were saved.
        db.SaveChanges();
    }

    /// <summary>Every module the admin role gets.</summary>
    public static IReadOnlyList<string> AllModules() => new[]
    {
        "Dashboard", "Sale", "Purchase", "Inventory", "Master", "Accounts", "Reports",
        "Admin", "Users", "Backup", "Printer", "Tailor",
    };

    private static void GrantTailorAccess(PosDbContext db)
    {
        // Store is deliberately not listed, so it never gets Tailor access from here.
        foreach (var roleName in new[] { "Admin", "Manager", "Cashier" })
        {
            // Looked up by name, so a role that has been renamed is skipped.
            var role = db.Roles.FirstOrDefault(x => x.RoleName == roleName);
            if (role == null) continue;
            // Checking first keeps the method repeatable; on a fresh install Seed has already
            // added Tailor for these three roles, so nothing new is inserted.
            if (!db.Permissions.Any(x => x.RoleId == role.RoleId && x.Module == "Tailor"))
                db.Permissions.Add(new Permission { RoleId = role.RoleId, Module = "Tailor", CanAccess = true });
        }
        // Runs even when nothing was added, in which case it has nothing to commit.
        db.SaveChanges();
    }

    /// <summary>Idempotent CREATE TABLE IF NOT EXISTS for the promotions engine.</summary>
    private static void EnsurePromotionTables(PosDbContext db)
    {
        // A new promotion defaults to the AMOUNT slab basis, priority 0, and active.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS Promotions (
                PromotionId INTEGER PRIMARY KEY AUTOINCREMENT,
                Code TEXT NOT NULL,
                Name TEXT NOT NULL,
                SlabBasis TEXT NOT NULL DEFAULT 'AMOUNT',
                StartDate TEXT NOT NULL,
                EndDate TEXT NOT NULL,
                Priority INTEGER NOT NULL DEFAULT 0,
                Remarks TEXT,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);
        // Promotion codes are unique, so inserting a second promotion with an existing code fails.
        TrySql(db, "CREATE UNIQUE INDEX IF NOT EXISTS IX_Promotions_Code ON Promotions (Code);");

        // Slabs belong to a promotion and are declared ON DELETE CASCADE; a NULL ToValue leaves
        // the slab's upper bound open.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS PromotionSlabs (
                PromotionSlabId INTEGER PRIMARY KEY AUTOINCREMENT,
                PromotionId INTEGER NOT NULL,
                SeqNo INTEGER NOT NULL DEFAULT 1,
                FromValue REAL NOT NULL DEFAULT 0,
                ToValue REAL,
                BenefitType TEXT NOT NULL DEFAULT 'PERCENT',
                DiscountPct REAL,
                DiscountAmount REAL,
                FreeItemId INTEGER,
                FreeQty REAL,
                FOREIGN KEY (PromotionId) REFERENCES Promotions(PromotionId) ON DELETE CASCADE
            );
            """);

        // Product rules default to DISCOUNT_PCT with BuyQty 1, GetQty 0 and no minimum line
        // quantity.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS PromotionProducts (
                PromotionProductId INTEGER PRIMARY KEY AUTOINCREMENT,
                PromotionId INTEGER NOT NULL,
                ItemId INTEGER NOT NULL,
                RuleType TEXT NOT NULL DEFAULT 'DISCOUNT_PCT',
                BuyQty REAL NOT NULL DEFAULT 1,
                GetQty REAL NOT NULL DEFAULT 0,
                GetItemId INTEGER,
                DiscountPct REAL,
                DiscountAmount REAL,
                MinLineQty REAL NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1,
                FOREIGN KEY (PromotionId) REFERENCES Promotions(PromotionId) ON DELETE CASCADE,
                FOREIGN KEY (ItemId) REFERENCES Items(ItemId)
            );
            """);
    }

    /// <summary>Loyalty program + point ledger + sale redeem columns.</summary>
    private static void EnsureLoyaltyTables(PosDbContext db)
    {
        // A program row starts with these defaults: PointPerAmount 100, AmountPerPoint 1,
        // MinimumRedeemPoint 100, MaximumRedeemPointPerInvoice 0, and a 365-day point expiry.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS LoyaltyPrograms (
                LoyaltyProgramId INTEGER PRIMARY KEY AUTOINCREMENT,
                ProgramName TEXT NOT NULL DEFAULT 'Default',
                PointPerAmount REAL NOT NULL DEFAULT 100,
                AmountPerPoint REAL NOT NULL DEFAULT 1,
                MinimumRedeemPoint REAL NOT NULL DEFAULT 100,
                MaximumRedeemPointPerInvoice REAL NOT NULL DEFAULT 0,
                PointExpiryDays INTEGER NOT NULL DEFAULT 365,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);

        // Each ledger entry belongs to a customer and may point at the sale or sale return that
        // caused it; EntryType defaults to EARN.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS LoyaltyPointEntries (
                LoyaltyPointEntryId INTEGER PRIMARY KEY AUTOINCREMENT,
                CustomerId INTEGER NOT NULL,
                SaleId INTEGER,
                SaleReturnId INTEGER,
                EntryType TEXT NOT NULL DEFAULT 'EARN',
                Points REAL NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL,
                ExpiresAt TEXT,
                FOREIGN KEY (CustomerId) REFERENCES Customers(CustomerId),
                FOREIGN KEY (SaleId) REFERENCES Sales(SaleId),
                FOREIGN KEY (SaleReturnId) REFERENCES SaleReturns(SaleReturnId)
            );
            """);
        // Indexed by customer so that a customer's entries can be looked up without scanning the
        // whole ledger.
        TrySql(db, """
            CREATE INDEX IF NOT EXISTS IX_LoyaltyPointEntries_Customer
            ON LoyaltyPointEntries (CustomerId);
            """);

        // Existing sales get 0 for points earned, points redeemed and redeem amount.
        EnsureColumn(db, "Sales", "LoyaltyPointsEarned", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "Sales", "LoyaltyPointsRedeemed", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "Sales", "LoyaltyRedeemAmount", "REAL NOT NULL DEFAULT 0");
    }

    /// <summary>Idempotent CREATE TABLE IF NOT EXISTS for the tailor-module tables.</summary>
    private static void EnsureTailorTables(PosDbContext db)
    {
        // None of these tailor tables declare foreign keys; the links between them are plain
        // INTEGER id columns.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorCategories (
                TailorCategoryId INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);
        // A new field defaults to FieldType 1, not required, and active.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorFields (
                TailorFieldId INTEGER PRIMARY KEY AUTOINCREMENT,
                TailorCategoryId INTEGER NOT NULL,
                Name TEXT NOT NULL,
                FieldType INTEGER NOT NULL DEFAULT 1,
                IsRequired INTEGER NOT NULL DEFAULT 0,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorOptions (
                TailorOptionId INTEGER PRIMARY KEY AUTOINCREMENT,
                TailorCategoryId INTEGER NOT NULL,
                Name TEXT NOT NULL,
                Note TEXT,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1
            );
            """);
        // Each image row must carry the image data, since the Image column is NOT NULL.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorImages (
                TailorImageId INTEGER PRIMARY KEY AUTOINCREMENT,
                TailorCategoryId INTEGER NOT NULL,
                Caption TEXT,
                Image BLOB NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0
            );
            """);
        // OrderNo is UNIQUE, so two orders cannot share a number; a new order defaults to Status 1
        // with zero total and advance.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorOrders (
                TailorOrderId INTEGER PRIMARY KEY AUTOINCREMENT,
                OrderNo TEXT NOT NULL UNIQUE,
                CustomerId INTEGER NOT NULL,
                TailorCategoryId INTEGER NOT NULL,
                DeliveryDate TEXT,
                Total REAL NOT NULL DEFAULT 0,
                Advance REAL NOT NULL DEFAULT 0,
                Status INTEGER NOT NULL DEFAULT 1,
                Notes TEXT,
                CreatedAt TEXT NOT NULL,
                ReadyAt TEXT,
                DeliveredAt TEXT,
                CreatedBy INTEGER
            );
            """);
        // FieldName is stored on every value row next to TailorFieldId.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorOrderValues (
                TailorOrderValueId INTEGER PRIMARY KEY AUTOINCREMENT,
                TailorOrderId INTEGER NOT NULL,
                TailorFieldId INTEGER NOT NULL,
                FieldName TEXT NOT NULL,
                Value TEXT
            );
            """);
        // Each selected or unselected option is stored per order, with the option's name copied
        // alongside its id.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS TailorOrderOptionFlags (
                TailorOrderOptionFlagId INTEGER PRIMARY KEY AUTOINCREMENT,
                TailorOrderId INTEGER NOT NULL,
                TailorOptionId INTEGER NOT NULL,
                OptionName TEXT NOT NULL,
                Selected INTEGER NOT NULL DEFAULT 0
            );
            """);
        // The SMS outbox is created in this method too; new messages default to status 'Pending'.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS SmsOutbox (
                SmsOutboxId INTEGER PRIMARY KEY AUTOINCREMENT,
                Phone TEXT NOT NULL,
                Message TEXT NOT NULL,
                RefType TEXT,
                RefId TEXT,
                Status TEXT NOT NULL DEFAULT 'Pending',
                CreatedAt TEXT NOT NULL,
                SyncedAt TEXT,
                Error TEXT
            );
            """);
    }

    /// <summary>Creates EInvoiceQueues for databases created before the queue table existed.</summary>
    private static void EnsureEInvoiceTable(PosDbContext db)
    {
        // A queued invoice starts at Status 1 with AttemptCount 0, and UploadedAt stays NULL until
        // it is set.
        TrySql(db, """
            CREATE TABLE IF NOT EXISTS EInvoiceQueues (
                EInvoiceQueueId INTEGER PRIMARY KEY AUTOINCREMENT,
                SaleId INTEGER NOT NULL,
                InvoiceNo TEXT NOT NULL,
                InvoiceDate TEXT NOT NULL,
                GrandTotal REAL NOT NULL DEFAULT 0,
                BuyerName TEXT NOT NULL,
                BuyerTin TEXT NOT NULL,
                SellerName TEXT,
                SellerTin TEXT,
                PayloadJson TEXT,
                Status INTEGER NOT NULL DEFAULT 1,
                LhdnUuid TEXT,
                ErrorMessage TEXT,
                AttemptCount INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL,
                UploadedAt TEXT
            );
            """);
    }

    /// <summary>Executes a raw statement, swallowing any error (used for CREATE TABLE IF NOT EXISTS).</summary>
    private static void TrySql(PosDbContext db, string sql)
    {
        // Every exception is caught, not only "already exists", so a failing statement is skipped
        // without notice.
        try { db.Database.ExecuteSqlRaw(sql); }
        catch { /* already exists / not applicable */ }
    }
}
