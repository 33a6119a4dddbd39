/*
 * Builds the two-PC setup the LAN tests share. The constructor configures a Server-mode shop,
 * writes its licence fields directly, and adds one item with a purchase of 10 units. Only then
 * does it start the LAN host, so every request sees that data. Helpers build carts, make server
 * sales, set a counter up, and read batch quantities and invoice lists from either database.
 * Dispose stops the host before disposing both shops and restores the licence URL variable read at
 * construction.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

/// <summary>
/// A licensed shop server (own database, listening on its LAN ports) and a counter PC (own database)
/// in one process. The server holds item A1 at 10, bought in as 10 units of batch B1 at 6 (GRN-1).
/// </summary>
public sealed class LanTestShops : IDisposable
{
    public const int Port = 5057;
    public const string Mobile = "01711000000";
    public static readonly DateTime ValidUntil = DateTime.Today.AddDays(200);
    /// <summary>
    /// Builds the expected invoice number: "INV-", the two-digit current year, the code, and the
    /// number padded to seven digits, so code C2 and number 1 end in "-C2-0000001".
    /// </summary>
    public static string Invoice(string code, int no) => $"INV-{DateTime.Now:yy}-{code}-{no:0000000}";

    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can put the earlier value back; a null
    /// value removes the variable.
    /// </summary>
    private readonly string? _licenseUrl = Environment.GetEnvironmentVariable("POS_LICENSE_URL");
    public TestShop Server { get; } = new();
    public TestShop Counter { get; } = new();
    public PosLanServerHost Host { get; }
    public int ItemId { get; }

    public LanTestShops()
    {
        // Licence calls made while the fixture lives go to this local URL instead of any
        // configured one.
        Environment.SetEnvironmentVariable("POS_LICENSE_URL", "http://127.0.0.1:9");
        Server.Get<SetupService>().SaveInitialConfiguration(BusinessType.Retail, StockMode.Immediate, SystemMode.Server, null, null);
        // The licence fields an online activation stores on the server PC.
        UpdateServerConfig(c =>
        {
            c.LicenseName = "Shop"; c.LicenseMobile = Mobile; c.LicenseKey = "KEY-1";
            c.LicenseValidUntil = ValidUntil; c.LicenseTrustedDate = DateTime.Today; c.LicenseUsageDays = 1;
        });
        var catalog = Server.Get<CatalogService>();
        catalog.SaveSupplier(new Supplier { SupplierName = "Supplier" });
        var item = new Item { ItemCode = "A1", ItemName = "Apple", BuyPrice = 6, SalePrice = 10, ItemType = ItemType.Standard };
        catalog.SaveItem(item);
        // The id is read from the entity after SaveItem, so cart lines and the purchase refer to
        // the saved item.
        ItemId = item.ItemId;
        // 10 units at 6 make GRN-1 total 60, the payable the dashboard later reports.
        Assert.True(Server.Get<PurchaseService>().SavePurchase(new PurchaseRequest
        {
            SupplierId = catalog.Suppliers()[0].SupplierId, InvoiceNo = "GRN-1",
            Lines = { new PurchaseLine { ItemId = ItemId, Qty = 10, BuyPrice = 6, BatchNo = "B1" } },
        }).Success);
        Host = Server.Get<PosLanServerHost>();
        Host.Start(Port);
    }

    public void UpdateServerConfig(Action<AppConfiguration> change)
    {
        using var db = Server.Db();
        // Each call opens, changes and saves through its own context, taking the first
        // configuration row.
        change(db.Configurations.First());
        db.SaveChanges();
    }

    public SaleRequest Cart(decimal qty, SaleStatus status = SaleStatus.Final) =>
        new() { Status = status, Paid = qty * 10, Lines = { new CartLine { ItemId = ItemId, Qty = qty, SaleRate = 10 } } };

    public string ServerSale(decimal qty)
    {
        var r = Server.Get<SaleService>().Checkout(Cart(qty));
        // A refused server sale fails the test at once; otherwise the invoice number is returned.
        Assert.True(r.Success, r.Message);
        return r.Text!;
    }

    /// <summary>Initial configuration in Counter mode against 127.0.0.1, then Activate on the counter.</summary>
    public void SetUpCounter(string counterName)
    {
        var setup = Counter.Get<SetupService>();
        var saved = setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.Immediate, SystemMode.Counter, "127.0.0.1", counterName);
        Assert.StartsWith("Counter saved. Synced from server", saved.Message);
        // Activation runs on the counter after its configuration is saved; a refusal fails the
        // test with the server's message.
        var activated = setup.ActivateCounterLicense("Shop", Mobile);
        Assert.True(activated.Success, activated.Message);
    }

    public static decimal BatchQty(TestShop shop)
    {
        using var db = shop.Db();
        // Single expects exactly one batch, which holds for the fixture's B1; a second batch would
        // throw.
        return db.ItemBatches.Single().Qty;
    }

    public static string[] Invoices(TestShop shop)
    {
        using var db = shop.Db();
        // ToList loads the rows first so the formatting runs in memory; any status other than Hold
        // prints as final.
        return db.Sales.OrderBy(s => s.SaleId).ToList().Select(s => $"{s.InvoiceNo} {s.GrandTotal:0.00} {(s.Status == SaleStatus.Hold ? "hold" : "final")}").ToArray();
    }

    public void Dispose()
    {
        // The host is stopped before the server shop it was taken from is disposed.
        Host.Stop();
        Server.Dispose();
        Counter.Dispose();
        Environment.SetEnvironmentVariable("POS_LICENSE_URL", _licenseUrl);
    }
}
