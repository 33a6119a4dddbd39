/*
 * Administrative data service for the point-of-sale database: users and their menu access,
 * counters and printers, the audit log, file backup and restore, a full local data wipe, expenses,
 * customer receipts and supplier payments, and the due balances and recent-transaction cards shown
 * on the dashboard. Every public method opens its own context from the injected factory, does its
 * work and disposes it, so no tracked state lives between calls and read methods hand back
 * untracked entities. Save methods follow one pattern: id 0 inserts the passed object, otherwise
 * the stored row is loaded and chosen fields are copied onto it. Several methods read the
 * Configuration row with First, which throws when that table is empty. Due figures are opening
 * balance plus charges minus settlements, summed in memory after the rows are loaded.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Core.Nav;
using POS.Core.Security;

namespace POS.Data.Services;

public sealed class AdminService
{
    /// <summary>
    /// Only the factory is kept, and each call creates and disposes a short-lived context from it,
    /// so concurrent callers never share a context.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public AdminService(IDbContextFactory<PosDbContext> factory)
    {
        _factory = factory;
    }

    // ----- Users -----
    public List<User> Users()
    {
        using var db = _factory.CreateDbContext();
        // Role and menu access rows are loaded with each user so callers can show permissions
        // without a second query; results are sorted by full name.
        return db.Users.Include(x => x.Role).Include(x => x.MenuAccess).AsNoTracking().OrderBy(x => x.FullName).ToList();
    }

    /// <summary>Menu options from app settings (Tailor / Stock / Medicine).</summary>
    public MenuCatalogOptions MenuCatalogOptions()
    {
        using var db = _factory.CreateDbContext();
        // Only the first configuration row drives the menu flags, and First throws if the table
        // holds no row.
        var cfg = db.Configurations.AsNoTracking().First();
        var bt = cfg.BusinessType;
        return new MenuCatalogOptions
        {
            Tailor = bt == BusinessType.Tailor,
            Stock = cfg.StockMode.TracksStock(),
            Medicine = bt == BusinessType.Pharmacy || bt == BusinessType.MedicineShop,
            EInvoice = EInvoiceService.IsActive(cfg),
            OnlineSync = cfg.LicenseOnlineSyncEnabled,
        };
    }

    /// <summary>
    /// The catalog is rebuilt from the current configuration on every call, so a change of business
    /// type or stock mode is reflected on the next call.
    /// </summary>
    public IReadOnlyList<MenuDef> MenuDefinitions() =>
        MenuCatalog.Build(MenuCatalogOptions());

    public HashSet<string> GetUserMenuSlugs(int userId)
    {
        using var db = _factory.CreateDbContext();
        // An unknown id or a user with no stored rows gives an empty set; the set compares
        // case-insensitively, so lookups need not match the stored casing.
        return db.UserMenuAccess.AsNoTracking()
            .Where(x => x.UserId == userId)
            .Select(x => x.MenuSlug)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public void ReplaceUserMenuSlugs(int userId, IEnumerable<string> slugs)
    {
        using var db = _factory.CreateDbContext();
        // Unknown users and owners are left untouched; owners never get rows here because their
        // access comes from the owner flag.
        var u = db.Users.AsNoTracking().FirstOrDefault(x => x.UserId == userId);
        if (u == null) return;
        if (u.IsOwner) return; // full access via owner flag

        // Only slugs present in the catalog for the current configuration are kept, so a menu
        // hidden by the business type or stock mode cannot be granted.
        var valid = MenuCatalog.Build(MenuCatalogOptions()).Select(x => x.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Example: [" sales ", "Sales", "", "unknown"] trims to ["sales", "Sales", "", "unknown"];
        // the empty string and any slug missing from the catalog are dropped, and the
        // case-insensitive Distinct keeps only the first "sales", assuming the catalog has a
        // matching slug.
        var list = slugs.Select(s => s.Trim())
            .Where(s => s.Length > 0 && valid.Contains(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // ExecuteDelete sends its DELETE immediately, separately from the inserts written by
        // SaveChanges below; the outcome is a full replace, so an empty list clears all access.
        db.UserMenuAccess.Where(x => x.UserId == userId).ExecuteDelete();
        foreach (var slug in list)
            db.UserMenuAccess.Add(new UserMenuAccess { UserId = userId, MenuSlug = slug });
        db.SaveChanges();
    }

    public List<Role> Roles()
    {
        using var db = _factory.CreateDbContext();
        return db.Roles.Include(x => x.Permissions).AsNoTracking().ToList();
    }

    public ServiceResult SaveUser(User user, string newPassword, IReadOnlyList<string>? menuSlugs = null)
    {
        // Checks run in order (full name, login id, duplicate login, duplicate mobile, password)
        // and each returns a failure before anything is written.
        if (string.IsNullOrWhiteSpace(user.FullName)) return ServiceResult.Fail("Full name is required.");

        // When a mobile is given it becomes both the stored mobile and the login name, replacing
        // any UserName the caller set; with no mobile the caller's UserName must already be
        // non-blank.
        var mobile = user.Mobile?.Trim();
        if (!string.IsNullOrWhiteSpace(mobile))
        {
            user.Mobile = mobile;
            user.UserName = mobile;
        }

        if (string.IsNullOrWhiteSpace(user.UserName))
            return ServiceResult.Fail("Mobile (login ID) is required.");
        user.UserName = user.UserName.Trim();

        using var db = _factory.CreateDbContext();
        // If the caller didn't pass a role, default to "Cashier" (or the first role).
        if (user.RoleId <= 0)
        {
            var defaultRole = db.Roles.AsNoTracking().FirstOrDefault(x => x.RoleName == "Cashier");
            // No Cashier role falls back to the first role id the query returns, with no ordering
            // applied; with no roles at all FirstOrDefault yields 0.
            user.RoleId = defaultRole?.RoleId ?? db.Roles.AsNoTracking().Select(x => x.RoleId).FirstOrDefault();
        }
        // The user's own id is excluded so an edit that keeps the same login passes; for a new
        // user UserId is 0, so every existing row is compared.
        if (db.Users.Any(x => x.UserName == user.UserName && x.UserId != user.UserId))
            return ServiceResult.Fail("This login ID (mobile) is already used.");

        if (!string.IsNullOrWhiteSpace(mobile))
        {
            // Mobile is checked on its own column too, because a row's Mobile can differ from its
            // UserName.
            if (db.Users.Any(x => x.Mobile == mobile && x.UserId != user.UserId))
                return ServiceResult.Fail("Mobile already used by another user in this shop.");
        }

        if (user.UserId == 0)
        {
            if (string.IsNullOrWhiteSpace(newPassword)) return ServiceResult.Fail("Password is required for a new user.");
            // Two hashes are stored: PasswordHash from the password exactly as typed and
            // LoginPassword from its trimmed form; VerifyUserPassword accepts a match against
            // either.
            user.PasswordHash = PasswordHasher.Hash(newPassword);
            user.LoginPassword = PasswordHasher.Hash(newPassword.Trim());
            // This check runs after hashing but before Add, so failing it still writes nothing.
            if (user.AllowMobileApp && string.IsNullOrWhiteSpace(mobile))
                return ServiceResult.Fail("Mobile is required when mobile app access is enabled.");
            db.Users.Add(user);
            // SaveChanges writes the generated UserId back onto the added entity, which
            // ReplaceUserMenuSlugs needs; a new user given a null or empty list gets no menu rows.
            db.SaveChanges();
            if (menuSlugs != null && menuSlugs.Count > 0)
                ReplaceUserMenuSlugs(user.UserId, menuSlugs);
            return ServiceResult.Ok("User saved.");
        }

        var existing = db.Users.FirstOrDefault(x => x.UserId == user.UserId);
        if (existing == null) return ServiceResult.Fail("User not found.");
        // Owner rows cannot be edited through this method; the profile methods further down have
        // no such check.
        if (existing.IsOwner) return ServiceResult.Fail("Owner account cannot be edited here.");
        // Only the fields below are copied onto the stored row; a null Photo or a blank Theme
        // leaves the stored value as it is.
        existing.UserName = user.UserName.Trim();
        existing.FullName = user.FullName.Trim();
        existing.Mobile = user.Mobile;
        existing.IsActive = user.IsActive;
        existing.AllowMobileApp = user.AllowMobileApp;
        if (user.Photo != null) existing.Photo = user.Photo;
        if (!string.IsNullOrWhiteSpace(user.Theme)) existing.Theme = user.Theme;
        // A blank password on edit keeps both current hashes.
        if (!string.IsNullOrWhiteSpace(newPassword))
        {
            existing.PasswordHash = PasswordHasher.Hash(newPassword);
            existing.LoginPassword = PasswordHasher.Hash(newPassword.Trim());
        }
        db.SaveChanges();
        // On edit, null leaves menu access unchanged while an empty list clears it; the insert
        // path above skips empty lists instead.
        if (menuSlugs != null)
            ReplaceUserMenuSlugs(user.UserId, menuSlugs);
        return ServiceResult.Ok("User saved.");
    }

    // ----- Counters / Printers -----
    public List<Counter> Counters()
    {
        using var db = _factory.CreateDbContext();
        // The printer navigation is loaded so each counter row can show its printer.
        return db.Counters.Include(x => x.Printer).AsNoTracking().ToList();
    }

    public ServiceResult SaveCounter(Counter row)
    {
        if (string.IsNullOrWhiteSpace(row.CounterName)) return ServiceResult.Fail("Counter name is required.");
        using var db = _factory.CreateDbContext();
        // Id 0 inserts; any other id must exist, since First throws when no counter has it.
        if (row.CounterId == 0) db.Counters.Add(row);
        else
        {
            var e = db.Counters.First(x => x.CounterId == row.CounterId);
            e.CounterName = row.CounterName;
            e.PrinterId = row.PrinterId;
            e.IsActive = row.IsActive;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Counter saved.");
    }

    public List<Printer> Printers()
    {
        using var db = _factory.CreateDbContext();
        return db.Printers.AsNoTracking().ToList();
    }

    public ServiceResult SavePrinter(Printer row)
    {
        if (string.IsNullOrWhiteSpace(row.PrinterName)) return ServiceResult.Fail("Printer name is required.");
        using var db = _factory.CreateDbContext();
        if (row.PrinterId == 0) db.Printers.Add(row);
        else
        {
            var e = db.Printers.First(x => x.PrinterId == row.PrinterId);
            e.PrinterName = row.PrinterName;
            e.PrinterType = row.PrinterType;
            e.PaperSize = row.PaperSize;
            e.NetworkAddress = row.NetworkAddress;
            e.AutoPrint = row.AutoPrint;
            e.IsActive = row.IsActive;
        }
        db.SaveChanges();
        // After SaveChanges, EF Core writes the generated key back to an added row, so keepId is
        // normally the printer just saved; the fallback picks the highest PrinterId.
        var keepId = row.PrinterId != 0 ? row.PrinterId : db.Printers.OrderByDescending(x => x.PrinterId).Select(x => x.PrinterId).First();
        // Every other printer is set inactive with auto-print off, leaving at most the saved
        // printer active, whatever IsActive value that printer was given.
        foreach (var p in db.Printers.Where(x => x.PrinterId != keepId))
        {
            p.IsActive = false;
            p.AutoPrint = false;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Printer saved.");
    }

    // ----- Audit -----
    public List<AuditLog> AuditLogs()
    {
        using var db = _factory.CreateDbContext();
        // Only the 500 newest entries by Date are returned.
        return db.AuditLogs.AsNoTracking().OrderByDescending(x => x.Date).Take(500).ToList();
    }

    // ----- Backup / restore -----
    public ServiceResult Backup(string? folder = null)
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        // Folder precedence: the argument, then the configured BackupPath, then a Backup folder
        // under the app folder.
        var dir = string.IsNullOrWhiteSpace(folder) ? cfg.BackupPath : folder;
        if (string.IsNullOrWhiteSpace(dir)) dir = Path.Combine(PosPaths.AppFolder, "Backup");
        Directory.CreateDirectory(dir);
        // The folder actually used is stored as the new BackupPath, so a later call without an
        // argument writes to the same place.
        cfg.BackupPath = dir;
        db.SaveChanges();
        db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);"); // WAL mode: move committed pages into the file copied below

        // The name carries local time to the second; two backups within the same second get the
        // same name, and the overwrite flag makes the second copy replace the first.
        var target = Path.Combine(dir, $"POS_{DateTime.Now:yyyy_MM_dd_HHmmss}.db");
        File.Copy(PosPaths.DatabaseFile, target, true);
        // The full path is also returned as result data so the caller can show or open it.
        return ServiceResult.Ok("Backup created: " + target, data: target);
    }

    public ServiceResult Restore(string filePath)
    {
        if (!File.Exists(filePath)) return ServiceResult.Fail("Backup file not found.");
        // The context is scoped to the checkpoint alone and disposed before the live file is
        // overwritten.
        using (var db = _factory.CreateDbContext()) db.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);"); // else old WAL pages replay over the restored file
        // The running database file is overwritten in place, and the success message asks for a
        // restart.
        File.Copy(filePath, PosPaths.DatabaseFile, true);
        return ServiceResult.Ok("Database restored. Restart the application.");
    }

    /// <summary>
    /// Deletes all local business data. Requires prior admin confirmation in the UI;
    /// this method re-verifies license mobile and password.
    /// </summary>
    public ServiceResult WipeLocalDatabase(User? currentUser, string licenseMobile, string password)
    {
        if (currentUser == null) return ServiceResult.Fail("Login required.");
        // Owners pass, as does any user whose loaded role is named Admin in any casing; if Role is
        // not loaded on currentUser, a non-owner fails here.
        if (!currentUser.IsOwner && !string.Equals(currentUser.Role?.RoleName, "Admin", StringComparison.OrdinalIgnoreCase))
            return ServiceResult.Fail("Only Admin can delete local data.");

        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        var stored = ShopDataWipe.NormalizeMobile(cfg.LicenseMobile);
        // A stored license mobile shorter than four characters after normalization counts as not
        // set, so the wipe cannot go ahead.
        if (stored.Length < 4) return ServiceResult.Fail("License mobile is not set on this PC.");
        // Both numbers pass through the same normalization before comparison, so formatting that
        // NormalizeMobile removes does not cause a mismatch.
        if (ShopDataWipe.NormalizeMobile(licenseMobile) != stored) return ServiceResult.Fail("License mobile does not match.");
        // The password is checked against the user row in this database rather than against the
        // passed currentUser object.
        if (!VerifyUserPassword(db, currentUser.UserId, password))
            return ServiceResult.Fail("Admin password is incorrect.");

        // Wipe, reset, reseed and tailor defaults commit together; an exception in any step rolls
        // all of it back, leaving the earlier data in place.
        using var tx = db.Database.BeginTransaction();
        try
        {
            ShopDataWipe.WipeBusinessTables(db);
            ShopDataWipe.ResetCompanyAndConfigForNewShop(db);
            // The pending reset changes are written before the seed steps run, still inside the
            // same transaction.
            db.SaveChanges();
            DatabaseInitializer.Seed(db);
            TailorSeeder.Ensure(db);
            tx.Commit();
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return ServiceResult.Fail("Could not delete local data: " + ex.Message);
        }

        return ServiceResult.Ok("All local business data deleted. Restart the application.");
    }

    private static bool VerifyUserPassword(PosDbContext db, int userId, string? password)
    {
        // Inactive users never verify, even with the right password.
        var u = db.Users.AsNoTracking().FirstOrDefault(x => x.UserId == userId && x.IsActive);
        if (u == null) return false;
        // Surrounding spaces are trimmed first; null, empty or whitespace-only input fails.
        var plain = (password ?? "").Trim();
        if (plain.Length == 0) return false;
        // LoginPassword holds a hash of the trimmed password, so it is tried first; PasswordHash,
        // which SaveUser hashes from the untrimmed text, is the fallback and matches only when the
        // typed password had no surrounding spaces.
        if (!string.IsNullOrWhiteSpace(u.LoginPassword) && PasswordHasher.Verify(plain, u.LoginPassword!.Trim()))
            return true;
        return PasswordHasher.Verify(plain, u.PasswordHash);
    }

    // ----- Receipts / Payments / Expenses -----
    public List<Expense> Expenses()
    {
        using var db = _factory.CreateDbContext();
        // Newest first with no paging, so every expense row is loaded.
        return db.Expenses.AsNoTracking().OrderByDescending(x => x.Date).ToList();
    }

    public Expense? GetExpense(int expenseId)
    {
        using var db = _factory.CreateDbContext();
        // Returns null when no expense has this id.
        return db.Expenses.AsNoTracking().FirstOrDefault(x => x.ExpenseId == expenseId);
    }

    public ServiceResult SaveExpense(Expense row)
    {
        // Zero and negative amounts are rejected along with a blank title.
        if (string.IsNullOrWhiteSpace(row.Title) || row.Amount <= 0) return ServiceResult.Fail("Expense title and amount are required.");
        using var db = _factory.CreateDbContext();
        if (row.ExpenseId == 0) db.Expenses.Add(row);
        else
        {
            // First throws when the id does not exist; only title, amount, date and remarks are
            // updated.
            var e = db.Expenses.First(x => x.ExpenseId == row.ExpenseId);
            e.Title = row.Title; e.Amount = row.Amount; e.Date = row.Date; e.Remarks = row.Remarks;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Expense saved.");
    }

    public List<Receipt> Receipts()
    {
        using var db = _factory.CreateDbContext();
        // The customer is included for display; newest first.
        return db.Receipts.Include(x => x.Customer).AsNoTracking().OrderByDescending(x => x.Date).ToList();
    }

    public ServiceResult SaveReceipt(Receipt row)
    {
        // Zero and negative amounts are rejected; a receipt without a customer is accepted but
        // never counted by the due methods, which only use rows with a CustomerId.
        if (row.Amount <= 0) return ServiceResult.Fail("Amount is required.");
        using var db = _factory.CreateDbContext();
        if (row.ReceiptId == 0) db.Receipts.Add(row);
        else
        {
            var e = db.Receipts.First(x => x.ReceiptId == row.ReceiptId);
            // Changing the customer on edit moves the amount from one customer's due to the
            // other's.
            e.CustomerId = row.CustomerId;
            e.Amount = row.Amount;
            e.Date = row.Date;
            e.Remarks = row.Remarks;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Receipt saved.");
    }

    public List<Payment> Payments()
    {
        using var db = _factory.CreateDbContext();
        return db.Payments.Include(x => x.Supplier).AsNoTracking().OrderByDescending(x => x.Date).ToList();
    }

    public ServiceResult SavePayment(Payment row)
    {
        // Same rules as receipts, applied to supplier payments.
        if (row.Amount <= 0) return ServiceResult.Fail("Amount is required.");
        using var db = _factory.CreateDbContext();
        if (row.PaymentId == 0) db.Payments.Add(row);
        else
        {
            var e = db.Payments.First(x => x.PaymentId == row.PaymentId);
            e.SupplierId = row.SupplierId;
            e.Amount = row.Amount;
            e.Date = row.Date;
            e.Remarks = row.Remarks;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Payment saved.");
    }

    // ----- Dashboard due helpers -----
    public decimal CustomerDue(int customerId)
    {
        using var db = _factory.CreateDbContext();
        // FirstOrDefault yields 0 for an unknown customer, so the result is then only the sum of
        // any rows that match the id.
        var opening = db.Customers.AsNoTracking().Where(x => x.CustomerId == customerId).Select(x => x.OpeningBalance).FirstOrDefault();

        // Customer due = only sales marked as Credit (outstanding portion),
        // minus receipts already collected. Cash/other sales don't count
        // toward due even if Paid was capped at GrandTotal.
        var creditSales = db.Sales.AsNoTracking()
            .Where(x => x.CustomerId == customerId
                     && x.PaymentMethod == PaymentMethod.Credit
                     && x.Status == SaleStatus.Completed)
            .Select(x => x.GrandTotal - x.Paid)
            .ToList()
            .Sum();

        // Every receipt for the customer counts regardless of date. Rows here and above are loaded
        // with ToList before Sum, so the decimal totals are added in memory rather than in SQL.
        var received = db.Receipts.AsNoTracking()
            .Where(x => x.CustomerId == customerId)
            .Select(x => x.Amount)
            .ToList()
            .Sum();

        // Tailor shop: an order's outstanding = total - advance.
        var tailorOrders = db.TailorOrders.AsNoTracking()
            .Where(x => x.CustomerId == customerId)
            .Select(x => x.Total - x.Advance)
            .ToList()
            .Where(x => x > 0)
            .Sum();

        // Tailor balances below zero are dropped per order, but credit-sale balances are not
        // clamped, so an overpaid credit sale lowers the due. Example: opening 100, a credit sale
        // of 500 with 200 paid adds 300, receipts of 150 subtract, and tailor orders of 1000 with
        // 400 advance and 300 with 500 advance add 600 and 0: 100 + 300 − 150 + 600 = 850.
        return opening + creditSales - received + tailorOrders;
    }

    public decimal SupplierDue(int supplierId)
    {
        using var db = _factory.CreateDbContext();
        var opening = db.Suppliers.AsNoTracking().Where(x => x.SupplierId == supplierId).Select(x => x.OpeningBalance).FirstOrDefault();
        // Each purchase counts at its full TotalAmount; what has been paid comes only from the
        // payments summed below.
        var purchased = db.Purchases.AsNoTracking().Where(x => x.SupplierId == supplierId).Select(x => x.TotalAmount).ToList().Sum();
        // Returns to supplier reduce what we owe them. Match by SupplierId on the
        // return itself OR by walking back to the original purchase, so legacy
        // returns (saved before this column was set) still reduce the due.
        var returned = db.PurchaseReturns.AsNoTracking()
            .Where(x => x.SupplierId == supplierId || (x.Purchase != null && x.Purchase.SupplierId == supplierId))
            .Select(x => x.TotalAmount)
            .ToList()
            .Sum();
        var paid = db.Payments.AsNoTracking().Where(x => x.SupplierId == supplierId).Select(x => x.Amount).ToList().Sum();
        // Example: opening 0, purchases 1000, returns 200 and payments 300 give 500. A return that
        // matches both through its own SupplierId and through its purchase is still one row, so it
        // counts once.
        return opening + purchased - returned - paid;
    }

    public List<DueParty> CustomersWithDue()
    {
        using var db = _factory.CreateDbContext();

        // Customer outstanding = Σ (GrandTotal - Paid) over Status=Completed
        // AND PaymentMethod=Credit sales. Cash / card / mobile-banking sales
        // never add to due — even if Paid was capped at GrandTotal, otherwise
        // those rows pollute the credit pool.
        var creditBy = db.Sales.AsNoTracking()
            .Where(x => x.CustomerId != null
                     && x.PaymentMethod == PaymentMethod.Credit
                     && x.Status == SaleStatus.Completed)
            .Select(x => new { x.CustomerId, Amt = x.GrandTotal - x.Paid })
            .ToList()
            .GroupBy(x => x.CustomerId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amt));

        // Receipts are grouped the same way; a customer missing from any dictionary gets 0 from
        // GetValueOrDefault.
        var receivedBy = db.Receipts.AsNoTracking()
            .Where(x => x.CustomerId != null)
            .Select(x => new { x.CustomerId, x.Amount })
            .ToList()
            .GroupBy(x => x.CustomerId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Tailor shop: tailor orders add (Total - Advance) per customer.
        var tailorBy = db.TailorOrders.AsNoTracking()
            .Select(x => new { x.CustomerId, Due = x.Total - x.Advance })
            .ToList()
            .GroupBy(x => x.CustomerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => Math.Max(0m, x.Due)));

        // Applies the CustomerDue formula to every active customer, including the per-order tailor
        // clamp, from dictionaries built once instead of querying per customer; only customers
        // with a positive due are listed, sorted by name.
        return db.Customers.AsNoTracking()
            .Where(x => x.IsActive)
            .ToList()
            .Select(c => new DueParty
            {
                Id = c.CustomerId, Name = c.CustomerName, Mobile = c.Mobile,
                Due = c.OpeningBalance + creditBy.GetValueOrDefault(c.CustomerId) - receivedBy.GetValueOrDefault(c.CustomerId)
                    + tailorBy.GetValueOrDefault(c.CustomerId)
            })
            .Where(x => x.Due > 0)
            .OrderBy(x => x.Name)
            .ToList();
    }

    public List<DueParty> SuppliersWithDue()
    {
        using var db = _factory.CreateDbContext();

        // Purchases without a supplier are left out of the grouping.
        var purchasedBy = db.Purchases.AsNoTracking()
            .Where(x => x.SupplierId != null)
            .Select(x => new { x.SupplierId, x.TotalAmount })
            .ToList()
            .GroupBy(x => x.SupplierId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.TotalAmount));

        // Match returns to a supplier whether saved with SupplierId or only via Purchase.
        var returnedBy = db.PurchaseReturns.AsNoTracking()
            .Where(x => x.SupplierId != null || (x.Purchase != null && x.Purchase.SupplierId != null))
            .Select(x => new
            {
                x.SupplierId,
                PurchaseSupplierId = x.Purchase != null ? x.Purchase.SupplierId : default(int?),
                x.TotalAmount
            })
            .ToList()
            .Select(x => new { Id = x.SupplierId ?? x.PurchaseSupplierId, x.TotalAmount })
            .Where(x => x.Id != null && x.Id.Value > 0)
            .GroupBy(x => x.Id!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.TotalAmount));

        // Payments without a supplier are skipped.
        var paidBy = db.Payments.AsNoTracking()
            .Where(x => x.SupplierId != null)
            .Select(x => new { x.SupplierId, x.Amount })
            .ToList()
            .GroupBy(x => x.SupplierId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // For returns, the row's own SupplierId wins over its purchase's supplier when both are
        // set, and rows that resolve to no positive id are dropped. Only active suppliers with a
        // positive due are listed, sorted by name.
        return db.Suppliers.AsNoTracking()
            .Where(x => x.IsActive)
            .ToList()
            .Select(s => new DueParty
            {
                Id = s.SupplierId, Name = s.SupplierName, Mobile = s.Mobile,
                Due = s.OpeningBalance + purchasedBy.GetValueOrDefault(s.SupplierId) - returnedBy.GetValueOrDefault(s.SupplierId) - paidBy.GetValueOrDefault(s.SupplierId)
            })
            .Where(x => x.Due > 0)
            .OrderBy(x => x.Name)
            .ToList();
    }

    /// <summary>Combined receivable / payable list used by dashboard due section.</summary>
    public List<(string Type, string Name, decimal Due)> Dues()
    {
        var list = new List<(string Type, string Name, decimal Due)>();
        list.AddRange(CustomersWithDue().Select(x => ("Customer", x.Name, x.Due)));
        list.AddRange(SuppliersWithDue().Select(x => ("Supplier", x.Name, x.Due)));
        // Customer rows sort ahead of Supplier rows because the type strings are compared; each
        // group is then ordered by name.
        return list.OrderBy(x => x.Type).ThenBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Most recent N completed sales + tailor orders for one customer.
    /// "Date" is the sale date for sales and CreatedAt for tailor orders.
    /// </summary>
    public List<DueTransactionCard> RecentCustomerTransactions(int customerId, int take = 3)
    {
        using var db = _factory.CreateDbContext();
        // Only completed sales count here, while tailor orders below are not filtered by status.
        // Each source is limited to take before merging, which still yields the newest take
        // overall: with take 3, up to three sales and three orders give six cards and the newest
        // three are kept.
        var sales = db.Sales.AsNoTracking()
            .Include(x => x.Details).ThenInclude(x => x.Item)
            .Where(x => x.CustomerId == customerId && x.Status == SaleStatus.Completed)
            .OrderByDescending(x => x.SaleDate)
            .Take(take)
            .ToList()
            .Select(s => new DueTransactionCard
            {
                InvoiceNo  = s.InvoiceNo,
                Kind       = s.PaymentMethod == PaymentMethod.Credit ? "Credit sale" : "Sale",
                Date       = s.SaleDate,
                SubTotal   = s.SubTotal,
                Discount   = s.Discount,
                Total      = s.GrandTotal,
                Paid       = s.Paid,
                Balance    = Math.Max(0m, s.GrandTotal - s.Paid),
                Items      = s.Details.Select(d => new DueTransactionItem
                {
                    ItemName = d.Item?.ItemName ?? "Item",
                    Qty = d.Qty, Rate = d.SaleRate, Amount = d.Amount,
                }).ToList(),
            });

        // Each tailor order becomes one card with a single item line: Total is used as both
        // subtotal and total, Advance as paid, and the balance is clamped at zero.
        var tailor = db.TailorOrders.AsNoTracking()
            .Include(x => x.Category)
            .Where(x => x.CustomerId == customerId)
            .OrderByDescending(x => x.CreatedAt)
            .Take(take)
            .ToList()
            .Select(o => new DueTransactionCard
            {
                InvoiceNo  = o.OrderNo,
                Kind       = "Tailor order",
                Date       = o.CreatedAt,
                SubTotal   = o.Total,
                Discount   = 0m,
                Total      = o.Total,
                Paid       = o.Advance,
                Balance    = Math.Max(0m, o.Total - o.Advance),
                Items      = new List<DueTransactionItem>
                {
                    new()
                    {
                        // Falls back to "Tailor" when the order has no category.
                        ItemName = o.Category?.Name ?? "Tailor",
                        Qty = o.Qty, Rate = o.UnitPrice, Amount = o.Total,
                    }
                },
            });

        // Merge by date desc, take N overall.
        return sales.Concat(tailor)
            .OrderByDescending(x => x.Date)
            .Take(take)
            .ToList();
    }

    /// <summary>Most recent N purchases for one supplier.</summary>
    public List<DueTransactionCard> RecentSupplierTransactions(int supplierId, int take = 3)
    {
        using var db = _factory.CreateDbContext();
        // Each card shows Paid 0 and the full total as balance, since payments here carry only a
        // supplier id and are not linked to individual purchases.
        return db.Purchases.AsNoTracking()
            .Include(x => x.Details).ThenInclude(x => x.Item)
            .Where(x => x.SupplierId == supplierId)
            .OrderByDescending(x => x.PurchaseDate)
            .Take(take)
            .ToList()
            .Select(p => new DueTransactionCard
            {
                InvoiceNo = p.InvoiceNo,
                Kind      = "Purchase",
                Date      = p.PurchaseDate,
                SubTotal  = p.TotalAmount,
                Discount  = 0m,
                Total     = p.TotalAmount,
                Paid      = 0m,
                Balance   = p.TotalAmount,
                Items     = p.Details.Select(d => new DueTransactionItem
                {
                    ItemName = d.Item?.ItemName ?? "Item",
                    Qty = d.Qty, Rate = d.BuyPrice, Amount = d.Amount,
                }).ToList(),
            })
            .ToList();
    }

    // ----- Profile photo + theme -----
    public ServiceResult SaveOwnPhoto(int userId, byte[]? photo)
    {
        // No owner or role check; passing null clears the stored photo, whereas SaveUser keeps the
        // photo when given null.
        using var db = _factory.CreateDbContext();
        var u = db.Users.FirstOrDefault(x => x.UserId == userId);
        if (u == null) return ServiceResult.Fail("User not found.");
        u.Photo = photo;
        db.SaveChanges();
        return ServiceResult.Ok("Photo saved.");
    }

    public ServiceResult SaveOwnTheme(int userId, string theme)
    {
        using var db = _factory.CreateDbContext();
        var u = db.Users.FirstOrDefault(x => x.UserId == userId);
        if (u == null) return ServiceResult.Fail("User not found.");
        // The theme is stored as given, even when blank, whereas SaveUser ignores a blank theme.
        u.Theme = theme;
        db.SaveChanges();
        return ServiceResult.Ok("Theme saved.");
    }

    public ServiceResult ChangeOwnPassword(int userId, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(newPassword)) return ServiceResult.Fail("Password is required.");
        using var db = _factory.CreateDbContext();
        var u = db.Users.FirstOrDefault(x => x.UserId == userId);
        if (u == null) return ServiceResult.Fail("User not found.");
        // Both hashes are made from the trimmed password here, while SaveUser builds PasswordHash
        // from the untrimmed text; the two paths take the same input only when the password has no
        // surrounding spaces.
        u.PasswordHash = PasswordHasher.Hash(newPassword.Trim());
        u.LoginPassword = PasswordHasher.Hash(newPassword.Trim());
        db.SaveChanges();
        return ServiceResult.Ok("Password changed.");
    }
}
