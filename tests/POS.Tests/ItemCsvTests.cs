/*
 * Tests item CSV import and export in CatalogService, and loading the sample pharmacy catalogue.
 * Import results are flattened into one string by Result, so one assertion covers counts and error
 * messages together. Exports are compared as exact text or by substring and are read back through
 * import to show they survive the round trip.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

public class ItemCsvTests
{
    /// <summary>
    /// The export's column order, with the line ended by \r\n as the export writes it.
    /// </summary>
    private const string Header = "ItemCode,Barcode,ItemName,ItemType,BarcodeType,Category,Brand,Unit,Generic,Manufacturer,Supplier,"
        + "BuyPrice,SalePrice,MinStock,Rack,Bin,Active,SST,LHDN,OpeningQty\r\n";

    /// <summary>
    /// Errors are joined with " | " after the semicolon. With no errors, the string ends in "; ".
    /// </summary>
    private static string Result(ItemImportResult r) =>
        $"added {r.Added}, updated {r.Updated}, skipped {r.Skipped}, opening {r.OpeningStockSet}; " + string.Join(" | ", r.Errors);

    [Fact]
    public void Template_ImportsWithOpeningStock_AndExportsBack()
    {
        using var shop = new TestShop();   // seeded stock mode: Immediate (tracked)
        var cat = shop.Get<CatalogService>();
        var template = cat.ItemCsvTemplate();

        // Both template rows are added and both set opening stock, because stock is tracked.
        Assert.Equal("added 2, updated 0, skipped 0, opening 2; ", Result(cat.ImportItemsFromCsv(template)));
        var milk = cat.FindByBarcodeOrCode("8901234567890")!;
        var chicken = cat.FindByBarcodeOrCode("00001")!;
        // The five-digit code 00001 lets this item keep a weight barcode.
        Assert.Equal(BarcodeType.Weight, chicken.BarcodeType);
        var stock = shop.Get<StockService>();
        Assert.Equal((25m, 10m), (stock.Available(milk.ItemId), stock.Available(chicken.ItemId)));

        // Unset fields are empty. Active is written as Yes, SST as 0, LHDN as N/A, and OpeningQty
        // as the current available stock.
        Assert.Equal(Header
            + "ITM0001,8901234567890,Sample Milk 500ml,General,Normal,Dairy,Fresh,Piece,,,,40,50,5,,,Yes,0,N/A,25\r\n"
            + "00001,,Scale Chicken,General,Weight,Grocery,,Kilogram,,,,0,18,2,,,Yes,0,N/A,10\r\n",
            cat.ExportItemsCsv());

        // Importing the template again changes nothing: same items, same stock.
        Assert.Equal("added 0, updated 2, skipped 0, opening 0; ", Result(cat.ImportItemsFromCsv(template)));
        Assert.Equal(25m, stock.Available(milk.ItemId));
    }

    [Fact]
    public void Import_MatchesUpdatesAndNumbersRows_ByTheRules()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();
        cat.SaveItem(new Item { ItemCode = "ITM0041", ItemName = "Sugar 1kg", Barcode = "111", SalePrice = 90 });
        cat.SaveItem(new Item { ItemCode = "OIL1", ItemName = "Oil 1L", Barcode = "222", SalePrice = 180 });

        // Header names are matched trimmed, case-insensitive and by their other names; a BOM is skipped.
        var csv = "\uFEFF item name , SKU ,BARCODE,Type,Barcode Type,category,Sale\n"
            + "sugar 1KG,itm0041,,,,,95\n"                  // row 2: update by code (name case ignored)
            + "Oil 1L,(Item 3),222,,,Grocery,185\n"         // row 3: auto code, matched by barcode, keeps OIL1
            + "Rice 5kg,Auto,,med,Normal,Grains,400\n"      // row 4: auto code after ITM0041
            + "Salt,(Item 5),,,Weight,,20\n"                // row 5: auto code, so no weight barcode
            + "Flour,OIL1,,,,,60\n"                         // row 6: a code of another name: a new item
            + "Scale Beef,12345,,,Weight,,700\n"            // row 7: weight item
            + ",NEW9,,,,,10\n";                             // row 8: a new item needs a name
        // Rice, Flour, Beef and Salt are added, Sugar and Oil are updated, and row 8 is skipped.
        // Row 5's problem is only a warning, so Salt is still added.
        Assert.Equal("added 4, updated 2, skipped 1, opening 0; "
            + "Row 5: Weight barcode needs a 5-digit ItemCode, kept Normal. | Row 8: ItemName is required for new items.",
            Result(cat.ImportItemsFromCsv(csv)));

        var items = cat.GetItems().ToDictionary(x => x.ItemCode);
        // New automatic codes continue after the highest ITMnnnn code, ITM0041, so they become
        // 0042 to 0044 in row order.
        Assert.Equal(new[] { "12345", "ITM0041", "ITM0042", "ITM0043", "ITM0044", "OIL1" }, items.Keys.Order());
        Assert.Equal(("sugar 1KG", 95m), (items["ITM0041"].ItemName, items["ITM0041"].SalePrice));
        Assert.Equal(("Oil 1L", 185m, "Grocery"), (items["OIL1"].ItemName, items["OIL1"].SalePrice, items["OIL1"].Category?.Name));
        Assert.Equal(("Rice 5kg", ItemType.Medicine, "Grains"), (items["ITM0042"].ItemName, items["ITM0042"].ItemType, items["ITM0042"].Category?.Name));
        Assert.Equal(("Salt", BarcodeType.Normal), (items["ITM0043"].ItemName, items["ITM0043"].BarcodeType));
        Assert.Equal("Flour", items["ITM0044"].ItemName);
        Assert.Equal(BarcodeType.Weight, items["12345"].BarcodeType);
        Assert.Equal(new[] { "Grains", "Grocery" }, cat.Categories().Select(c => c.Name));   // each made once

        // A header followed only by a blank line counts as having no data rows.
        Assert.Equal("added 0, updated 0, skipped 0, opening 0; CSV has no data rows. Use CSV Template first.",
            Result(cat.ImportItemsFromCsv("ItemName\r\n\r\n")));
    }

    [Fact]
    public void Export_QuotesCellsSoTheyReadBackUnchanged_AndOpeningQtyNeedsTrackedStock()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();
        // Switches the shop to no stock tracking, so the later OpeningQty values are ignored.
        shop.Get<SetupService>().SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null);
        var names = new[] { "Rice, 5kg", "12\" Pizza", "Two\r\nlines" };
        for (var i = 0; i < names.Length; i++)
            cat.SaveItem(new Item { ItemCode = $"Q{i}", ItemName = names[i], SalePrice = 1250.5m });

        var csv = cat.ExportItemsCsv();
        // A comma puts the cell in quotes, an inner quote is doubled, and a line break inside a
        // cell stays within the quotes.
        Assert.Contains("\r\nQ0,,\"Rice, 5kg\",", csv);
        Assert.Contains("\r\nQ1,,\"12\"\" Pizza\",", csv);
        Assert.Contains("\r\nQ2,,\"Two\r\nlines\",", csv);

        // Each row ends in an OpeningQty of 0, and the edit sets it to 7.
        var again = cat.ImportItemsFromCsv(csv.Replace(",0\r\n", ",7\r\n"));   // opening 7 for each: ignored, stock is not tracked
        Assert.Equal("added 0, updated 3, skipped 0, opening 0; ", Result(again));
        Assert.Equal(names.Order(), cat.GetItems().Select(x => x.ItemName).Order());
        Assert.All(cat.GetItems(), x => Assert.Equal(1250.5m, x.SalePrice));
        using var db = shop.Db();
        // No stock transaction is written for the ignored opening quantities.
        Assert.Empty(db.StockTransactions);
    }

    [Fact]
    public void SeedPharmacyCatalog_ReplacesTheCatalogue_OrSkipsWhenLoaded()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();
        cat.SaveItem(new Item { ItemCode = "OWN1", ItemName = "Own item" });
        cat.SaveSupplier(new Supplier { SupplierName = "Old supplier" });

        // Loading without force replaces existing items and suppliers with the built-in ones.
        Assert.Equal("Loaded 8 pharmacy items with category, generic and supplier.", cat.SeedPharmacyCatalog(false).Message);
        Assert.Null(cat.FindByBarcodeOrCode("OWN1"));
        Assert.Equal(new[] { "CITYPHAR", "HEALTHWA", "MEDLINEW" }, cat.Suppliers().Select(s => s.SupplierCode).Order());

        cat.SaveItem(new Item { ItemCode = "OWN2", ItemName = "Own item 2" });
        // Without force, loading is skipped once the catalogue is loaded, even after another item
        // is added. With force, it loads the eight items again.
        Assert.Equal("Pharmacy catalog already loaded.", cat.SeedPharmacyCatalog(false).Message);
        Assert.Equal(9, cat.GetItems().Count);
        Assert.True(cat.SeedPharmacyCatalog(true).Success);
        Assert.Equal(8, cat.GetItems().Count);
        Assert.Equal("Povidone Iodine 10% Solution 100ml", cat.FindByBarcodeOrCode("PH0008")?.ItemName);

        // A catalogue in Assets comes first: codes keep their leading zeros and letters, "12.0" is 12.
        var assets = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Assets"));
        // The Assets folder is deleted in finally, even when an assertion fails.
        try
        {
            // Headers with other names and cases are matched.
            File.WriteAllText(Path.Combine(assets.FullName, "pharmacy-items.csv"), "id,barcode,ITEM_NAME,purchaseprice,Sale price\n00420,1E5,Zinc Tablet,8.0,12.0\n");
            Assert.True(cat.SeedPharmacyCatalog(true).Success);
            var zinc = cat.FindByBarcodeOrCode("00420");
            // Codes and barcodes are kept as text, so 00420 keeps its zeros and 1E5 is not read as
            // a number, while prices parse 12.0 as 12.
            Assert.Equal(("00420", "1E5", 8m, 12m), (zinc?.ItemCode, zinc?.Barcode, zinc?.BuyPrice, zinc?.SalePrice));
        }
        finally { assets.Delete(true); }
    }
}
