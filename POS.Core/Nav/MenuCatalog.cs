/*
 * Builds the app menu from one fixed table of pages. Each entry carries a slug, title, legacy
 * permission module and a gate. Build keeps the entries whose gate is on for the shop's options,
 * in table order. SlugsForLegacyModule filters that built list by module, so a module permission
 * only reaches pages the shop shows.
 */
namespace POS.Core.Nav;

/// <summary>Which optional parts of the menu this shop shows.</summary>
public class MenuCatalogOptions
{
    public bool Tailor { get; set; }
    public bool Stock { get; set; }
    public bool Medicine { get; set; }
    public bool EInvoice { get; set; }
    public bool OnlineSync { get; set; }
}

/// <summary>One menu page. Module is the legacy permission module the page belongs to.</summary>
public class MenuDef
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Module { get; set; } = "";
}

/// <summary>The app menu: one slug per page, gated by the shop's options.</summary>
public static class MenuCatalog
{
    /// <summary>
    /// Each gate except None maps to one option flag; None pages are always listed.
    /// </summary>
    private enum Gate { None, Stock, Medicine, Tailor, EInvoice, OnlineSync }

    /// <summary>
    /// Table order is menu order. Expiry is gated by Medicine, not Stock: with Stock off and
    /// Medicine on, purchases, stock and the ledger are dropped, while expiry, generics and
    /// manufacturers stay.
    /// </summary>
    private static readonly (string Slug, string Title, string Module, Gate Gate)[] Pages =
    {
        ("dashboard", "Dashboard", "Dashboard", Gate.None),

        ("sale", "Sale (POS)", "Sale", Gate.None),
        ("held-sales", "Held sales", "Sale", Gate.None),
        ("sales", "Sales list", "Sale", Gate.None),
        ("sale-returns", "Sale returns", "Sale", Gate.None),

        ("purchases", "Purchase (GRN)", "Purchase", Gate.Stock),
        ("vendor-returns", "Vendor returns", "Purchase", Gate.Stock),

        ("stock", "Stock", "Inventory", Gate.Stock),
        ("stock-ledger", "Stock ledger", "Inventory", Gate.Stock),
        ("expiry", "Expiry / batches", "Inventory", Gate.Medicine),

        ("items", "Items", "Master", Gate.None),
        ("categories", "Categories", "Master", Gate.None),
        ("brands", "Brands", "Master", Gate.None),
        ("units", "Units", "Master", Gate.None),
        ("generics", "Generics", "Master", Gate.Medicine),
        ("manufacturers", "Manufacturers", "Master", Gate.Medicine),
        ("racks", "Racks / bins", "Master", Gate.None),
        ("customers", "Customers", "Master", Gate.None),
        ("suppliers", "Suppliers", "Master", Gate.None),
        ("promotions", "Promotions", "Master", Gate.None),
        ("loyalty", "Loyalty", "Master", Gate.None),

        ("expenses", "Expenses", "Accounts", Gate.None),
        ("receipts", "Receipts", "Accounts", Gate.None),
        ("payments", "Payments", "Accounts", Gate.None),
        ("dues", "Dues", "Accounts", Gate.None),

        ("reports", "Reports", "Reports", Gate.None),

        ("settings", "Settings", "Admin", Gate.None),
        ("einvoice", "E-invoice", "Admin", Gate.EInvoice),
        ("audit-log", "Audit log", "Admin", Gate.None),
        ("users", "Users", "Users", Gate.None),
        ("backup", "Backup", "Backup", Gate.None),
        ("cloud-sync", "Cloud sync", "Backup", Gate.OnlineSync),
        ("counters", "Counters", "Printer", Gate.None),
        ("printers", "Printers", "Printer", Gate.None),

        ("tailor-dashboard", "Tailor dashboard", "Tailor", Gate.Tailor),
        ("tailor-orders", "Tailor orders", "Tailor", Gate.Tailor),
        ("tailor-payments", "Tailor payments", "Tailor", Gate.Tailor),
        ("tailor-setup", "Tailor setup", "Tailor", Gate.Tailor),
    };

    /// <summary>
    /// Makes new MenuDef objects on each call, so a caller can change them without touching the
    /// table. The module match below ignores case: "sale" yields sale, held-sales, sales and
    /// sale-returns.
    /// </summary>
    public static IReadOnlyList<MenuDef> Build(MenuCatalogOptions options) =>
        Pages.Where(p => IsOn(p.Gate, options))
            .Select(p => new MenuDef { Slug = p.Slug, Title = p.Title, Module = p.Module })
            .ToList();

    /// <summary>The slugs a legacy permission module grants (empty for an unknown module).</summary>
    public static IEnumerable<string> SlugsForLegacyModule(MenuCatalogOptions options, string module) =>
        Build(options)
            .Where(d => string.Equals(d.Module, module, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Slug);

    /// <summary>
    /// Gate.None falls to the default arm and is on; a Gate member not listed in this switch would
    /// also be on.
    /// </summary>
    private static bool IsOn(Gate gate, MenuCatalogOptions o) => gate switch
    {
        Gate.Stock => o.Stock,
        Gate.Medicine => o.Medicine,
        Gate.Tailor => o.Tailor,
        Gate.EInvoice => o.EInvoice,
        Gate.OnlineSync => o.OnlineSync,
        _ => true,
    };
}
