// POS.Data as a library: open a shop database in a folder, set it up, sell one item, show the day.
// Usage: dotnet run --project examples/ShopExample -- <folder>
using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data;
using POS.Data.Services;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: dotnet run --project examples/ShopExample -- <folder>");
    return 1;
}

var folder = Directory.CreateDirectory(args[0]).FullName;
using var shop = new ServiceCollection()
    .AddPosData($"Data Source={Path.Combine(folder, "pos.db")}")
    .BuildServiceProvider();
shop.InitializeDatabase();

var setup = shop.GetRequiredService<SetupService>();
var catalog = shop.GetRequiredService<CatalogService>();
if (!setup.IsInitialized())
{
    // A single-PC retail shop that does not track stock, so the item can be sold at once.
    setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null);
    setup.SaveShop(new Company { ShopName = "Example Shop" });
}

var item = catalog.FindByBarcodeOrCode("TEA01");
if (item == null)
{
    var saved = catalog.SaveItem(new Item { ItemCode = "TEA01", ItemName = "Green tea 100g", BuyPrice = 80, SalePrice = 120 });
    item = catalog.GetItem(saved.Id!.Value)!;
}

var sale = shop.GetRequiredService<SaleService>().Checkout(new SaleRequest
{
    Lines = { new CartLine { ItemId = item.ItemId, ItemCode = item.ItemCode, ItemName = item.ItemName, Qty = 2, SaleRate = item.SalePrice } },
    Paid = 500,
});
if (!sale.Success)
{
    Console.Error.WriteLine("Checkout failed: " + sale.Message);
    return 1;
}

var day = shop.GetRequiredService<ReportService>().Dashboard();
Console.WriteLine($"Invoice:        {sale.Text}");
Console.WriteLine($"Sales today:    {day.TodaySales:0.00} in {day.TodayInvoices} invoice(s)");
Console.WriteLine($"Profit (month): {day.MonthProfit:0.00}");
Console.WriteLine($"Active items:   {day.ActiveItems}");
return 0;
