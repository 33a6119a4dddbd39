/*
 * Builds a seeded shop for the sales tests by going through the services, so each test starts from
 * data those services accepted. The constructor must run in this order: configuration, shop
 * settings, supplier and customer, items, then one purchase. Each step reads ids off the objects
 * saved before it. The helpers build purchase and cart lines, check out carts, and read batches
 * back from a fresh context. Ok makes any failed setup step fail the test with the service's
 * message.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

/// <summary>
/// A shop set up through the services: Retail, Immediate stock, single PC, prefix IN, VAT 15%, discount on;
/// supplier "Fresh Supply" (opening 100), customer "Rahim" (opening 20); Milk (A1, min 5) bought 3 days ago in
/// three batches NOEXP 20 @6 (no expiry), EARLY 4 @7 (+30 days), LATE 30 @8 (+200 days); Rice (B1, min 7) 8 @32
/// without a batch. GRN G1 totals 644.
/// </summary>
internal sealed class SalesShop : IDisposable
{
    /// <summary>
    /// Owns the test database. Every service property below resolves through it on each access, so
    /// this class caches no service.
    /// </summary>
    public readonly TestShop Shop = new();
    public SaleService Sales => Shop.Get<SaleService>();
    public PurchaseService Purchases => Shop.Get<PurchaseService>();
    public StockService Stock => Shop.Get<StockService>();
    public ReportService Reports => Shop.Get<ReportService>();
    public AdminService Admin => Shop.Get<AdminService>();
    public CatalogService Catalog => Shop.Get<CatalogService>();
    public SetupService Setup => Shop.Get<SetupService>();
    /// <summary>
    /// The supplier, customer and item objects are saved by the constructor and read afterwards for
    /// their ids. The references are readonly but the objects themselves are changed by the saves.
    /// </summary>
    public readonly Supplier Supplier = new() { SupplierName = "Fresh Supply", OpeningBalance = 100 };
    public readonly Customer Customer = new() { CustomerName = "Rahim", Mobile = "01711111111", OpeningBalance = 20 };
    public readonly Item Milk = new() { ItemCode = "A1", ItemName = "Milk", BuyPrice = 5, SalePrice = 10, MinStock = 5 };
    public readonly Item Rice = new() { ItemCode = "B1", ItemName = "Rice", BuyPrice = 30, SalePrice = 50, MinStock = 7 };
    /// <summary>
    /// Id of the purchase saved in the constructor, taken from the result of SavePurchase.
    /// </summary>
    public readonly int GrnId;
    /// <summary>
    /// Two-digit current year, read fresh on each access, used to build expected invoice numbers.
    /// </summary>
    public static string Yy => DateTime.Now.ToString("yy");

    public SalesShop()
    {
        Ok(Setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.Immediate, SystemMode.SinglePC, null, null, "Bangladesh"));
        // A no-op change saves the default company settings unchanged.
        SaveShop(_ => { });
        Ok(Catalog.SaveSupplier(Supplier));
        Ok(Catalog.SaveCustomer(Customer));
        // This has to come after SaveSupplier, because SupplierId is only set on the object once
        // it is saved.
        Milk.DefaultSupplierId = Supplier.SupplierId;
        Ok(Catalog.SaveItem(Milk));
        Ok(Catalog.SaveItem(Rice));
        // The purchase is dated three days back. Its lines total 20 x 6 + 4 x 7 + 30 x 8 + 8 x 32
        // = 120 + 28 + 240 + 256 = 644. Id!.Value throws if the result carries no id.
        GrnId = Ok(Purchases.SavePurchase(new PurchaseRequest
        {
            SupplierId = Supplier.SupplierId, InvoiceNo = "G1", PurchaseDate = DateTime.Now.AddDays(-3),
            Lines = { Grn(Milk, "NOEXP", null, 20, 6), Grn(Milk, "EARLY", 30, 4, 7), Grn(Milk, "LATE", 200, 30, 8), Grn(Rice, null, null, 8, 32) },
        })).Id!.Value;
    }

    /// <summary>
    /// Starts from a fresh default Company on every call, then applies the caller's change.
    /// Settings from an earlier call are therefore not carried over; for example, c =&gt;
    /// c.DiscountEnabled = false saves all the defaults with discount off.
    /// </summary>
    public void SaveShop(Action<Company> change)
    {
        var c = new Company { ShopName = "Corner Shop", InvoicePrefix = "IN", VatEnabled = true, VatPercent = 15, DiscountEnabled = true, UpdateBuyPriceOnGrn = true };
        change(c);
        Ok(Setup.SaveShop(c));
    }

    /// <summary>
    /// expiryDays counts from today, and null gives no expiry. Batch may be null for a line without
    /// a batch.
    /// </summary>
    public static PurchaseLine Grn(Item item, string? batch, int? expiryDays, decimal qty, decimal buy) => new()
    {
        ItemId = item.ItemId, BatchNo = batch, Qty = qty, BuyPrice = buy,
        ExpiryDate = expiryDays is int d ? DateTime.Today.AddDays(d) : null,
    };

    /// <summary>
    /// When batch is left null, the sale names no batch for the line.
    /// </summary>
    public static CartLine Line(Item item, decimal qty, decimal rate, decimal discount = 0, int? batch = null) =>
        new() { ItemId = item.ItemId, Qty = qty, SaleRate = rate, Discount = discount, ItemBatchId = batch };

    /// <summary>
    /// Returns the result unchecked, so tests can read failure messages. No customer is set and the
    /// status is left at its default.
    /// </summary>
    public ServiceResult Sell(params CartLine[] lines) => Sales.Checkout(new SaleRequest { Lines = lines.ToList() });

    /// <summary>Milk 3 x 10 less 1 and Rice 2 x 50 to Rahim, cash discount 10, paid 200: total 136.85.</summary>
    public Sale BasicSale() => Sales.GetSale(Ok(Sales.Checkout(new SaleRequest
    {
        CustomerId = Customer.CustomerId, Discount = 10, Paid = 200,
        Lines = { Line(Milk, 3, 10, 1), Line(Rice, 2, 50) },
    })).Id!.Value)!;

    /// <summary>
    /// A new context on each call reads the quantity as stored now. Single throws unless exactly
    /// one batch has that number.
    /// </summary>
    public ItemBatch Batch(string no)
    {
        using var db = Shop.Db();
        return db.ItemBatches.Single(b => b.BatchNo == no);
    }

    /// <summary>
    /// Returns the same result, so a call can be wrapped and its Id or Text read straight away.
    /// </summary>
    public static ServiceResult Ok(ServiceResult r)
    {
        Assert.True(r.Success, r.Message);
        return r;
    }

    public void Dispose() => Shop.Dispose();
}
