/*
 * Builds a Malaysian retail shop for the e-invoice tests. The constructor starts a local MyInvois
 * server, points POS_MYINVOIS_URL at it, and then saves the initial configuration, the shop, two
 * items and the e-invoice settings through the real services. Tests then sell through Sell, read a
 * sale's queue row through Row and change the configuration row through SetConfig. Dispose stops
 * the server, puts the environment variable back as it was and disposes the TestShop. Because the
 * URL is kept in a process-wide environment variable, every service in the process reads the same
 * server address.
 */
using Microsoft.AspNetCore.Builder;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

/// <summary>A Malaysian shop set up through the services, with the MyInvois stand-in behind POS_MYINVOIS_URL.</summary>
public sealed class EInvoiceShop : IDisposable
{
    /// <summary>
    /// Read when the object is created, before StartApi overwrites the variable, so Dispose can
    /// restore it. Restoring null removes the variable.
    /// </summary>
    private readonly string? _savedUrl = Environment.GetEnvironmentVariable("POS_MYINVOIS_URL");
    public TestShop Shop { get; } = new();
    public WebApplication? Api { get; private set; }
    public EInvoiceService EInv => Shop.Get<EInvoiceService>();
    public int Tea { get; }
    public int Rice { get; }

    public EInvoiceShop(EInvoiceUploadFrequency frequency = EInvoiceUploadFrequency.EveryFourHours, bool sandbox = false)
    {
        StartApi();
        var setup = Shop.Get<SetupService>();
        // Retail, no stock tracking and a single PC, with the country set to Malaysia. The two
        // nulls are passed as they stand.
        Assert.True(setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null, "Malaysia").Success);
        Assert.True(setup.SaveShop(new Company
        {
            ShopName = "K&M Kedai", Currency = "MYR", InvoicePrefix = "K&M", VatEnabled = true, VatPercent = 6, DiscountEnabled = true
        }).Success);
        var catalog = Shop.Get<CatalogService>();
        Tea = AddItem(catalog, "Teh Tarik 1kg", 12.50m);
        Rice = AddItem(catalog, "Beras \"Wangi\" 5kg", 9.99m);
        Assert.True(EInv.SaveSettings(Settings(frequency, sandbox)).Success);
    }

    private static int AddItem(CatalogService catalog, string name, decimal price)
    {
        // The LHDN classification is stored as "code — description" text.
        var item = new Item { ItemCode = catalog.NextItemCode(), ItemName = name, SalePrice = price, Lhdn = "022 — Food & Beverage" };
        Assert.True(catalog.SaveItem(item).Success);
        // The id is read from the same object after SaveItem, so this depends on the save writing
        // the new ItemId back into it.
        return item.ItemId;
    }

    /// <summary>
    /// Static, so tests can build a copy, change one field and save it. The defaults fill every
    /// field that SaveSettings requires, with SST registered at 6%.
    /// </summary>
    public static EInvoiceSettings Settings(EInvoiceUploadFrequency frequency = EInvoiceUploadFrequency.EveryFourHours, bool sandbox = false) => new()
    {
        Country = "Malaysia", Enabled = true, CompanyName = "Kedai Maju Sdn Bhd", Tin = "C25845632020", Brn = "202001012345",
        Msic = "47111 — Retail sale in non-specialised stores", Address = "12 Jalan Ampang", City = "Kuala Lumpur",
        State = "14 — WP Kuala Lumpur", Postcode = "50450", Phone = "+60312345678", SstRegistered = true,
        SstNo = "W10-1808-32000001", SstPercent = 6, ClientId = "cid", ClientSecret = "secret", Sandbox = sandbox, Frequency = frequency
    };

    /// <summary>A fresh stand-in, by default on a new port so no token kept from an earlier one is reused.</summary>
    public void StartApi(string url = "http://127.0.0.1:0")
    {
        // Stopping first lets a test call StartApi again to restart the server, either on a new
        // port or at the old address.
        StopApi();
        // Port 0 lets the OS choose a free port. Api.Urls then holds the address actually bound,
        // and that address is what goes into the environment variable.
        Api = MyInvoisStub.MyInvoisStubServer.Start(url, "cid", "secret");
        Environment.SetEnvironmentVariable("POS_MYINVOIS_URL", Api.Urls.First());
    }

    public void StopApi()
    {
        // ?. makes both calls do nothing when no server is running, so calling StopApi twice, or
        // after a test has already stopped the server, is harmless.
        Api?.StopAsync().GetAwaiter().GetResult();
        Api?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Api = null;
    }

    /// <summary>Sells 3 tea at 12.50 less 1.50 (36.00) and 2 rice at 9.99 (19.98), or the given lines, less a cash discount.</summary>
    public ServiceResult Sell(decimal discount = 5m, SaleStatus status = SaleStatus.Final, int? heldSaleId = null, params CartLine[] lines) =>
        Shop.Get<SaleService>().Checkout(new SaleRequest
        {
            Lines = lines.Length > 0 ? lines.ToList() : new()
            {
                new CartLine { ItemId = Tea, Qty = 3, SaleRate = 12.50m, Discount = 1.50m },
                new CartLine { ItemId = Rice, Qty = 2, SaleRate = 9.99m }
            },
            Discount = discount, Status = status, HeldSaleId = heldSaleId, Paid = 100
        });

    public void SetConfig(Action<AppConfiguration> change)
    {
        using var db = Shop.Db();
        // First is the single configuration row. Changes the caller makes to the tracked entity
        // are written by SaveChanges, which lets tests backdate fields such as
        // EinvoiceLastUploadAt.
        change(db.Configurations.First());
        db.SaveChanges();
    }

    public EInvoiceQueue Row(int saleId)
    {
        using var db = Shop.Db();
        // Single throws if the sale has no queue row or more than one, so every call also asserts
        // that the sale was queued exactly once.
        return db.EInvoiceQueues.Single(x => x.SaleId == saleId);
    }

    public void Dispose()
    {
        // The server is stopped before the variable is restored and the database is disposed.
        StopApi();
        Environment.SetEnvironmentVariable("POS_MYINVOIS_URL", _savedUrl);
        Shop.Dispose();
    }
}
