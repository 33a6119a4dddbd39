/*
 * Tests CatalogService across items, weight-barcode items, lookup search, the small lookup lists
 * (categories, racks, bins, suppliers) and customers. Each test starts from its own empty TestShop
 * and checks the messages, generated codes and trimmed values the service returns. The cases cover
 * duplicates, blank input, inactive rows, paging bounds and mobile-number matching.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

public class CatalogTests
{
    /// <summary>
    /// Projects items to names so the order of results can be compared as an array.
    /// </summary>
    private static string[] Names(IEnumerable<Item> items) => items.Select(x => x.ItemName).ToArray();

    [Fact]
    public void Items_SaveUpdateListPageAndFind()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();

        var milk = cat.SaveItem(new Item { ItemCode = "ITM0001", Barcode = "8901", ItemName = "Milk 1L", BuyPrice = 40, SalePrice = 50 });
        // In an empty shop the first item gets id 1, which the update below addresses through
        // ItemId.
        Assert.Equal(("Item saved.", 1), (milk.Message, milk.Id));
        Assert.Equal("Item code already exists.", cat.SaveItem(new Item { ItemCode = "ITM0001", ItemName = "Other" }).Message);

        // Saving under ItemId 1 with its own code is not a duplicate. The values are trimmed and a
        // blank barcode is stored as null, as the GetItem check shows.
        Assert.Equal("Item updated.", cat.SaveItem(new Item { ItemId = 1, ItemCode = " ITM0001 ", Barcode = " ", ItemName = " Milk 2L ",
            BuyPrice = 80, SalePrice = 95, Lhdn = " 022 ", IsActive = true }).Message);
        var got = cat.GetItem(1)!;
        Assert.Equal(("ITM0001", null, "Milk 2L", 80m, 95m, "022"), (got.ItemCode, got.Barcode, got.ItemName, got.BuyPrice, got.SalePrice, got.Lhdn));

        // Twelve soaps, with S12 inactive, plus the milk make 13 items. The search "SOAP" ignores
        // case, and activeOnly drops S12, leaving 11.
        for (var i = 1; i <= 12; i++)
            cat.SaveItem(new Item { ItemCode = $"S{i:00}", ItemName = $"Soap {i:00}", SalePrice = 30, IsActive = i != 12 });
        Assert.Equal(13, cat.GetItems().Count);
        Assert.Equal(11, cat.GetItems("SOAP", activeOnly: true).Count);
        // Twelve soap matches in pages of 10: page 2 holds Soap 11 and Soap 12. Total counts the
        // inactive S12 because activeOnly is not set here.
        var page = cat.GetItemsPage("soap", 2, 10);
        Assert.Equal((12, 2, 10), (page.Total, page.Page, page.PageSize));
        Assert.Equal(new[] { "Soap 11", "Soap 12" }, Names(page.Rows));
        // Out-of-range arguments are corrected rather than refused: page 0 becomes 1 and size 5
        // becomes 25, so all 13 items fit on one page.
        var small = cat.GetItemsPage(null, 0, 5);
        Assert.Equal((25, 1, 13), (small.PageSize, small.Page, small.Rows.Count));

        // Code lookup trims the input and ignores case. The next line shows that inactive items
        // are not found.
        Assert.Equal("Milk 2L", cat.FindByBarcodeOrCode(" itm0001 ")?.ItemName);
        Assert.Null(cat.FindByBarcodeOrCode("S12"));   // inactive
        // The next code continues from ITM0001 to ITM0002; the S01 to S12 codes do not advance it.
        Assert.Equal("ITM0002", cat.NextItemCode());
    }

    [Fact]
    public void WeightItems_NeedAFiveDigitCode_AndAreFoundByTheScaleBarcode()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();
        Item Weighed(string code) => new() { ItemCode = code, ItemName = "Chicken", BarcodeType = BarcodeType.Weight, SalePrice = 300 };

        // After trimming, a weight item's code must be exactly five digits. "1234" is too short
        // and "12a45" has a letter, while " 00042 " is stored as 00042.
        Assert.Equal("Weight barcode item code must be 5 digits.", cat.SaveItem(Weighed("1234")).Message);
        Assert.Equal("Weight barcode item code must be 5 digits.", cat.SaveItem(Weighed("12a45")).Message);
        var id = cat.SaveItem(Weighed(" 00042 ")).Id!.Value;
        Assert.Equal("00042", cat.GetItem(id)!.ItemCode);
        cat.SaveItem(new Item { ItemCode = "00043", ItemName = "Plain 43" });

        // "2" + flag + PLU 00042 + 1.250 kg + check digit.
        Assert.Equal(id, cat.FindByBarcodeOrCode("2000042012503")?.ItemId);
        Assert.Equal(id, cat.SearchLookup("2000042012503").Single().ItemId);
        // The same layout with PLU 00043 finds nothing, because item 00043 was saved as a plain
        // item.
        Assert.Null(cat.FindByBarcodeOrCode("2000043012503"));   // PLU of an item that is not a weight item
        // The suggestion is one past the highest five-digit code (00043 to 00044), even though
        // 00043 is not a weight item.
        Assert.Equal("00044", cat.NextWeightItemCode());

        // The five-digit rule is also enforced when an existing weight item is edited.
        var edit = cat.GetItem(id)!;
        edit.ItemCode = "42";
        Assert.Equal("Weight barcode item code must be 5 digits.", cat.SaveItem(edit).Message);
    }

    [Fact]
    public void SearchLookup_SupplierFolder_AndQuickItems()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();
        shop.Get<SetupService>().SaveInitialConfiguration(BusinessType.MedicalStore, StockMode.AllowNegative, SystemMode.SinglePC, null, null);
        cat.SaveSupplier(new Supplier { SupplierName = "Acme Traders" });
        cat.SaveSupplier(new Supplier { SupplierName = "Other Co" });
        var acme = cat.Suppliers().Single(s => s.SupplierName == "Acme Traders").SupplierId;
        int Save(string code, string name, int? supplier = null, string? barcode = null) =>
            cat.SaveItem(new Item { ItemCode = code, ItemName = name, DefaultSupplierId = supplier, Barcode = barcode, SalePrice = 10 }).Id!.Value;
        Save("ITM0001", "Milk 1L", acme);
        Save("ITM0002", "Chocolate Milk");
        var mango = Save("ITM0003", "Mango Juice");
        var rice = Save("ITM0004", "Rice", barcode: "8901234");
        // Rice has no default supplier; this purchase alone links it to Acme, which the "acme"
        // searches below depend on.
        shop.Get<PurchaseService>().SavePurchase(new PurchaseRequest { SupplierId = acme, Lines = { new PurchaseLine { ItemId = rice, Qty = 5, BuyPrice = 8 } } });

        // One character matches only at the start of a name, so Chocolate Milk is left out.
        Assert.Equal(new[] { "Mango Juice", "Milk 1L" }, Names(cat.SearchLookup("m")));          // one character: starts with
        // Two characters also match inside names, and prefix matches are listed first.
        Assert.Equal(new[] { "Milk 1L", "Chocolate Milk" }, Names(cat.SearchLookup("mi")));     // name prefix ranks first
        // Each word of the query is matched on its own, and the doubled space is ignored.
        Assert.Equal(new[] { "Chocolate Milk" }, Names(cat.SearchLookup("choc  mil")));
        Assert.Equal(new[] { "Mango Juice" }, Names(cat.SearchLookup("itm0003")));
        Assert.Equal(new[] { "Rice" }, Names(cat.SearchLookup("8901234")));
        // "ITM" matches all four item codes, while a blank query returns nothing rather than
        // everything.
        Assert.Equal(4, cat.SearchLookup("ITM").Count);
        Assert.Empty(cat.SearchLookup("  "));
        Assert.Equal(new[] { "Milk 1L", "Rice" }, Names(cat.SearchLookup("acme")));              // default supplier or bought from it
        // supplierId limits the results to that supplier's items.
        Assert.Equal(new[] { "Rice" }, Names(cat.SearchLookup("ri", supplierId: acme)));
        Assert.Equal(new[] { "Milk 1L", "Rice" }, Names(cat.ItemsForSupplier(acme)));
        Assert.Empty(cat.ItemsForSupplier(cat.Suppliers().Single(s => s.SupplierName == "Other Co").SupplierId));

        var sales = shop.Get<SaleService>();
        // Rice is sold twice and Mango Juice once, so they lead the quick list in that order. The
        // third slot goes to an item never sold.
        foreach (var (item, times) in new[] { (rice, 2), (mango, 1) })
            for (var i = 0; i < times; i++)
                Assert.True(sales.Checkout(new SaleRequest { Lines = { new CartLine { ItemId = item, Qty = 1, SaleRate = 10 } } }).Success);
        Assert.Equal(new[] { "Rice", "Mango Juice", "Chocolate Milk" }, Names(cat.GetPosQuickItems(take: 3)));
    }

    [Fact]
    public void Lookups_SaveAndList()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();

        // A name of only spaces counts as missing.
        Assert.Equal("Name is required.", cat.SaveCategory(new Category { Name = " " }).Message);
        cat.SaveCategory(new Category { Code = "DRY", Name = "Dairy" });
        cat.SaveBrand(new Brand { Code = "FR", Name = "Fresh" });
        cat.SaveUnit(new Unit { Code = "DZ", Name = "Dozen" });
        cat.SaveGeneric(new Generic { GenericCode = "PARA", GenericName = "Paracetamol" });
        cat.SaveManufacturer(new Manufacturer { Code = "BX", Name = "Beximco" });
        cat.SaveRack(new Rack { Code = "R1", Name = "Front rack" });
        var rack = cat.Racks().Single().RackId;
        // The rack is checked before the bin code, so a bin missing both reports the rack.
        Assert.Equal("Select a rack.", cat.SaveBin(new Bin { Code = "B1" }).Message);
        Assert.Equal("Bin code is required.", cat.SaveBin(new Bin { RackId = rack }).Message);
        cat.SaveBin(new Bin { RackId = rack, Code = "B1", Name = "Top" });
        Assert.Equal("Supplier name is required.", cat.SaveSupplier(new Supplier()).Message);
        cat.SaveSupplier(new Supplier { SupplierName = "Acme" });
        cat.SaveSupplier(new Supplier { SupplierName = "Best" });

        // The four seeded units are listed together with Dozen, sorted by name.
        Assert.Equal(new[] { "Box", "Dozen", "Kilogram", "Litre", "Piece" }, cat.Units().Select(u => u.Name));
        Assert.Equal(("Dairy", "Fresh", "Paracetamol", "Beximco"), (cat.Categories().Single().Name, cat.Brands().Single().Name, cat.Generics().Single().GenericName, cat.Manufacturers().Single().Name));
        Assert.Equal("B1", cat.Racks().Single().Bins.Single().Code);
        // Supplier codes are generated in order of saving.
        Assert.Equal(new[] { "SUP0001", "SUP0002" }, cat.Suppliers().Select(s => s.SupplierCode));
    }

    [Fact]
    public void Customers_SaveSearchFindAndFindOrCreate()
    {
        using var shop = new TestShop();
        var cat = shop.Get<CatalogService>();

        Assert.Equal("Customer name is required.", cat.SaveCustomer(new Customer { CustomerName = " " }).Message);
        cat.SaveCustomer(new Customer { CustomerName = "Rahim", Mobile = "017-1234-5678" });
        cat.SaveCustomer(new Customer { CustomerName = "Karim" });
        cat.SaveCustomer(new Customer { CustomerName = "Rana", IsActive = false });
        // The list is sorted by name, while the CUS codes follow the order of creation.
        Assert.Equal(new[] { ("CUS0002", "Karim"), ("CUS0001", "Rahim"), ("CUS0003", "Rana") },
            cat.Customers().Select(c => (c.CustomerCode, c.CustomerName)));

        // A one-letter search returns nothing. "RA" finds Rahim but not Rana, who is inactive, and
        // "5678" matches the mobile stored with dashes.
        Assert.Empty(cat.SearchCustomers("r"));
        Assert.Equal(new[] { "Rahim" }, cat.SearchCustomers("RA").Select(c => c.CustomerName));
        Assert.Equal(new[] { "Rahim" }, cat.SearchCustomers("5678").Select(c => c.CustomerName));

        // Mobiles are compared on digits alone, so the plus-prefixed number finds the dashed one.
        // A seven-digit number finds no customer.
        Assert.Equal("Rahim", cat.FindCustomerByMobile("+01712345678")?.CustomerName);
        Assert.Null(cat.FindCustomerByMobile("1234567"));

        var rahim = cat.Customers().Single(c => c.CustomerName == "Rahim");
        rahim.IsActive = false;
        cat.SaveCustomer(rahim);
        // A match on mobile reactivates the inactive customer and renames it to the trimmed name
        // instead of creating a new one.
        var found = cat.FindOrCreatePosCustomer(" Rahim Uddin ", "01712345678")!;
        Assert.Equal((rahim.CustomerId, "Rahim Uddin", true), (found.CustomerId, found.CustomerName, found.IsActive));
        // With a blank name, the cleaned mobile is used as the name, and the code continues at
        // CUS0004.
        var created = cat.FindOrCreatePosCustomer("", "0190-000-0000")!;
        Assert.Equal(("CUS0004", "01900000000", "01900000000"), (created.CustomerCode, created.CustomerName, created.Mobile));
        // A mobile as short as "123" is not accepted, so no customer is created and null is
        // returned.
        Assert.Null(cat.FindOrCreatePosCustomer("Walk-in", "123"));
    }
}
