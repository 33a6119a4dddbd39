/*
 * Runs a counter PC against a live shop server in one process through the LanTestShops fixture.
 * Each test sets the counter up in Counter mode, then checks what lands in each database. Setup
 * and catalog pulls copy the server's items, batches, sales, purchases and counter list. A
 * checkout is sent to the server before the counter writes it, and the server's answer decides the
 * invoice number or the refusal. The dashboard reads the server's totals while the host runs and
 * the counter's own once it stops. The last test feeds the raw HTTP reader a body cut short of its
 * Content-Length.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Enums;
using POS.Data.Services;
using static POS.Tests.LanTestShops;

namespace POS.Tests;

/// <summary>A counter PC with its own database, configured against the shop server at 127.0.0.1.</summary>
public class LanCounterTests
{
    /// <summary>
    /// The server sells 2 of its 10 units before the counter is saved. So the pulled batch shows 8,
    /// and the server's invoice comes across as a final sale of 20.00.
    /// </summary>
    [Fact]
    public void CounterSetup_PullsTheServersCatalogSalesAndPurchases()
    {
        using var lan = new LanTestShops();
        var serverInvoice = lan.ServerSale(2);
        var saved = lan.Counter.Get<SetupService>().SaveInitialConfiguration(BusinessType.Retail, StockMode.Immediate, SystemMode.Counter, "127.0.0.1", "Counter-A");
        Assert.Equal("Counter saved. Synced from server: 1 item(s), shop «My Shop».", saved.Message);

        using var db = lan.Counter.Db();
        var cfg = db.Configurations.Single();
        // No port is passed to SaveInitialConfiguration, so the 5050 checked here is the API port
        // the counter stores on its own.
        Assert.Equal((SystemMode.Counter, "127.0.0.1", "Counter-A", 5050), (cfg.SystemMode, cfg.ServerIp, cfg.CounterName, cfg.ApiPort));
        Assert.Equal("A1 Apple 10", db.Items.Select(i => i.ItemCode + " " + i.ItemName + " " + i.SalePrice.ToString("0")).Single());
        Assert.Equal(8m, BatchQty(lan.Counter));
        Assert.Equal([serverInvoice + " 20.00 final"], Invoices(lan.Counter));
        Assert.Equal("GRN-1 60", db.Purchases.Select(p => p.InvoiceNo + " " + p.TotalAmount.ToString("0")).Single());
        // The counter list comes from the server: its own Counter-01 keeps C1, and this PC is
        // registered next with C2.
        Assert.Equal(["Counter-01 C1", "Counter-A C2"], db.Counters.OrderBy(c => c.CounterId).Select(c => c.CounterName + " " + c.InvoiceCode).ToArray());
    }

    [Fact]
    public void PullLanCatalogForCounter_TakesTheServersCurrentCatalog()
    {
        using var lan = new LanTestShops();
        lan.SetUpCounter("Counter-A");
        var sales = lan.Counter.Get<SaleService>();
        // Selling 1 before the pull takes the batch from 10 to 9 on both sides. That is the 9 the
        // pull brings back below.
        Assert.Equal(Invoice("C2", 1), sales.Checkout(lan.Cart(1)).Text);
        // A second item is added on the server with no purchase, so the catalog grows to two items
        // while there is still one batch.
        lan.Server.Get<CatalogService>().SaveItem(new POS.Core.Entities.Item { ItemCode = "B2", ItemName = "Bread", BuyPrice = 3, SalePrice = 5 });

        var pulled = lan.Counter.Get<SetupService>().PullLanCatalogForCounter();
        Assert.Equal("Synced from server: 2 item(s), shop «My Shop».", pulled.Message);
        using (var db = lan.Counter.Db())
        {
            Assert.Equal(["A1 10", "B2 5"], db.Items.OrderBy(i => i.ItemCode).Select(i => i.ItemCode + " " + i.SalePrice.ToString("0")).ToArray());
            // The pull replaces catalog data only; the licence key stored at activation and the
            // Counter mode survive it.
            Assert.Equal(("KEY-1", SystemMode.Counter), (db.Configurations.Single().LicenseKey, db.Configurations.Single().SystemMode));
        }
        Assert.Equal(9m, BatchQty(lan.Counter));

        // The counter's invoice series goes on after the pull instead of issuing number 1 again.
        Assert.Equal(Invoice("C2", 2), sales.Checkout(lan.Cart(1)).Text);
        Assert.Equal([Invoice("C2", 1) + " 10.00 final", Invoice("C2", 2) + " 10.00 final"], Invoices(lan.Server));
    }

    [Fact]
    public void ActivateCounterLicense_StoresTheServersKeyAndValidity_AndRegistersThisPcOnTheServer()
    {
        using var lan = new LanTestShops();
        lan.SetUpCounter("Counter-A");

        var cfg = lan.Counter.Get<SetupService>().GetConfiguration();
        // The counter copies name, mobile, key and expiry from the server and takes today as its
        // trusted date.
        Assert.Equal(("Shop", Mobile, "KEY-1", ValidUntil, DateTime.Today), (cfg.LicenseName, cfg.LicenseMobile, cfg.LicenseKey, cfg.LicenseValidUntil, cfg.LicenseTrustedDate));
        Assert.True(lan.Counter.Get<SetupService>().IsLicenseActive());
        using var db = lan.Server.Db();
        // The server records the device under this PC's MAC string and the counter name given at
        // setup.
        Assert.Equal(DeviceIdentity.Mac() + " Counter-A", db.LanCounterDevices.Select(d => d.Mac + " " + d.CounterName).Single());
        Assert.Equal("C2", db.Counters.Single(c => c.CounterName == "Counter-A").InvoiceCode);
    }

    [Fact]
    public void Checkout_OnTheCounter_SavesTheSaleOnTheServerFirst()
    {
        using var lan = new LanTestShops();
        lan.SetUpCounter("Counter-A");

        var sale = lan.Counter.Get<SaleService>().Checkout(lan.Cart(3));
        Assert.Equal(Invoice("C2", 1), sale.Text);
        Assert.Equal([Invoice("C2", 1) + " 30.00 final"], Invoices(lan.Server));
        Assert.Equal([Invoice("C2", 1) + " 30.00 final"], Invoices(lan.Counter));
        // Both batches go from 10 to 7, so the server booked the stock and the counter mirrored
        // it.
        Assert.Equal((7m, 7m), (BatchQty(lan.Server), BatchQty(lan.Counter)));
    }

    [Fact]
    public void CompleteHeldSale_PushesTheSale_AndARepeatedPushIsNotSavedTwice()
    {
        using var lan = new LanTestShops();
        lan.SetUpCounter("Counter-A");
        var sales = lan.Counter.Get<SaleService>();
        // A held sale stays on the counter only; nothing reaches the server until it is completed.
        var held = sales.Checkout(lan.Cart(2, SaleStatus.Hold));
        Assert.Empty(Invoices(lan.Server));

        // Paid 20, discount 1: total 19.
        var done = sales.CompleteHeldSale(held.Id!.Value, new POS.Core.Models.SaleRequest { Paid = 20, Discount = 1 });
        Assert.True(done.Success, done.Message);
        Assert.Equal([Invoice("C2", 1) + " 19.00 final"], Invoices(lan.Server));

        // The same sale pushed again (a retry after a lost reply) is recognised, not saved twice.
        using (var db = lan.Counter.Db())
            Assert.Null(CounterLanSales.TryPushDraftSale(db.Sales.Include(s => s.Details).Single(), db.Configurations.Single()));
        Assert.Equal([Invoice("C2", 1) + " 19.00 final"], Invoices(lan.Server));
        // Only the completed sale of 2 moved stock, 10 to 8, on both PCs even after the second
        // push.
        Assert.Equal((8m, 8m), (BatchQty(lan.Server), BatchQty(lan.Counter)));
    }

    [Fact]
    public void ClashingInvoiceNumber_IsRenamedOnTheServer_AndTheCounterKeepsTheServersNumber()
    {
        using var lan = new LanTestShops();
        // A counter PC named like the server's own counter shares its invoice code C1.
        lan.SetUpCounter("Counter-01");
        // The server's own sale takes C1 number 1 first.
        Assert.Equal(Invoice("C1", 1), lan.ServerSale(2));

        // The counter's sale would also be C1 number 1. So the server appends "-CT-" and the last
        // four characters of this PC's MAC string.
        var renamed = Invoice("C1", 1) + "-CT-" + DeviceIdentity.Mac()[^4..];
        Assert.Equal(renamed, lan.Counter.Get<SaleService>().Checkout(lan.Cart(3)).Text);
        Assert.Equal([Invoice("C1", 1) + " 20.00 final", renamed + " 30.00 final"], Invoices(lan.Server));
        // The counter stores the name the server returned instead of its own number, so both
        // databases agree.
        Assert.Equal([renamed + " 30.00 final"], Invoices(lan.Counter));
    }

    [Fact]
    public void SaleTheServerRefuses_IsNotWrittenOnTheCounter()
    {
        using var lan = new LanTestShops();
        lan.SetUpCounter("Counter-A");
        lan.ServerSale(8); // the counter still sees 10 on hand, the server has 2
        var sales = lan.Counter.Get<SaleService>();

        var refused = sales.Checkout(lan.Cart(3));
        // The server's refusal text follows the counter's own prefix, and the counter writes no
        // sale.
        Assert.Equal("Cannot complete sale — server PC did not accept it (stock stays correct on server): Insufficient stock on server for Apple. Sync catalog or reduce qty.", refused.Message);
        Assert.Empty(Invoices(lan.Counter));

        // The held sale is kept locally and takes C2 number 1, even though the server is short of
        // stock.
        var held = sales.Checkout(lan.Cart(3, SaleStatus.Hold));
        var notDone = sales.CompleteHeldSale(held.Id!.Value, new POS.Core.Models.SaleRequest { Paid = 30 });
        Assert.StartsWith("Cannot complete held sale — server did not accept it: Insufficient stock on server", notDone.Message);
        Assert.Equal([Invoice("C2", 1) + " 30.00 hold"], Invoices(lan.Counter));
        // The server stays at 2 and the counter at 10 because no refused sale moved stock
        // anywhere.
        Assert.Equal((2m, 10m), (BatchQty(lan.Server), BatchQty(lan.Counter)));

        // The refused checkout used up no invoice number (the held sale took 1).
        Assert.Equal(Invoice("C2", 2), sales.Checkout(lan.Cart(2)).Text);
        // This sale of 2 fits the server's 2 and empties it, while the counter drops from its
        // stale 10 to 8.
        Assert.Equal((0m, 8m), (BatchQty(lan.Server), BatchQty(lan.Counter)));
    }

    [Fact]
    public void CounterDashboard_ShowsTheServersShopTotals_WithItsOwnLicenceDays()
    {
        using var lan = new LanTestShops();
        lan.SetUpCounter("Counter-A");
        lan.Counter.Get<SaleService>().Checkout(lan.Cart(3));
        lan.ServerSale(2);

        // The server has both sales (50, two invoices, profit 5 x 4 = 20); the counter only its own 30.
        var dash = lan.Counter.Get<ReportService>().Dashboard();
        Assert.Equal((50m, 2, 50m, 20m, 200), (dash.TodaySales, dash.TodayInvoices, dash.MonthSales, dash.MonthProfit, dash.LicenseDaysLeft));

        // With the host stopped the counter cannot reach the server and falls back to its own
        // database.
        lan.Host.Stop();
        var local = lan.Counter.Get<ReportService>().Dashboard();
        // Locally only its own sale of 3 exists: 30 sold, one invoice, profit 3 × (10 − 6) = 12.
        // The licence days still count to the stored expiry 200 days out.
        Assert.Equal((30m, 1, 12m, 200), (local.TodaySales, local.TodayInvoices, local.MonthProfit, local.LicenseDaysLeft));
    }

    [Fact]
    public async Task RawGet_OfABodyCutShortOfItsContentLength_IsAnError()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint for the request.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            // Waiting for at least one byte of the request keeps the reply from being written
            // before the client has asked.
            stream.ReadAtLeast(new byte[4096], 1);
            // The header promises 100 bytes but far fewer follow. Disposing the client then closes
            // the connection, so the reader meets the end of the stream early.
            stream.Write("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n{\"success\":true,\"items\":[]"u8);
        });
        var (ok, _, error) = LanRawHttp.Get("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, "/api/lan/sync/catalog", 5000);
        // Awaiting the serving task after the call surfaces any exception it threw before the
        // listener is stopped.
        await serve;
        listener.Stop();
        Assert.Equal((false, "Could not read response body."), (ok, error));
    }
}
