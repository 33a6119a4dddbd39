/*
 * Exercises purchasing and stock on a SalesShop fixture. The fixture supplies a past GRN "G1" of
 * Rice without a batch and Milk in batches NOEXP, EARLY and LATE, plus the Ok and Grn helpers
 * imported statically. The tests cover saving GRNs and the buy-price setting, returns against a
 * GRN and vendor returns with their batch choice, and rollback of a failed GRN. They also cover
 * GRN and opening-stock CSV templates, exports and imports, including a comma-decimal culture, and
 * the stock list, ledger, adjustment and availability queries with their paging and filters.
 */
using System.Globalization;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using static POS.Tests.SalesShop;

namespace POS.Tests;

public class PurchaseStockTests
{
    [Fact]
    public void Purchase_GrnMakesBatches_UpdatesBuyPriceBySetting_AndReturnsGoBack()
    {
        using var s = new SalesShop();
        var grn = s.Purchases.GetPurchase(s.GrnId)!;
        Assert.Equal(("G1", "Fresh Supply", 644m, 4), (grn.InvoiceNo, grn.Supplier!.SupplierName, grn.TotalAmount, grn.Details.Count));
        // A line saved without a batch number gets no batch.
        Assert.Null(grn.Details.Single(d => d.ItemId == s.Rice.ItemId).ItemBatchId);
        var late = s.Batch("LATE");
        // A batch keeps the quantity, buy price, sale price and expiry of its GRN line.
        Assert.Equal((30m, 8m, 10m, DateTime.Today.AddDays(200)), (late.Qty, late.PurchasePrice, late.SalePrice, late.ExpiryDate));
        Assert.Null(s.Batch("NOEXP").ExpiryDate);
        // The last line for an item sets its buy price.
        Assert.Equal((8m, 32m), (s.Catalog.GetItem(s.Milk.ItemId)!.BuyPrice, s.Catalog.GetItem(s.Rice.ItemId)!.BuyPrice));
        // The GRN's stock rows are tied to it through ReferenceId and together add 62 units in.
        using (var db = s.Shop.Db())
            Assert.Equal(62m, db.StockTransactions.Where(t => t.TransactionType == TransactionType.Purchase && t.ReferenceId == s.GrnId).AsEnumerable().Sum(t => t.QtyIn));

        // With the setting off, Rice keeps its buy price of 32 although this GRN buys it at 35.
        s.SaveShop(c => c.UpdateBuyPriceOnGrn = false);
        var second = Ok(s.Purchases.SavePurchase(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Rice, null, null, 2, 35) } }));
        // A GRN saved without an invoice number gets one starting "GRN-".
        Assert.StartsWith("GRN-", second.Text);
        // Rice availability is 8 from the first GRN plus 2 from this one.
        Assert.Equal((32m, 10m), (s.Catalog.GetItem(s.Rice.ItemId)!.BuyPrice, s.Stock.Available(s.Rice.ItemId)));
        Assert.Equal("Select a supplier.", s.Purchases.SavePurchase(new PurchaseRequest { Lines = { Grn(s.Rice, null, null, 1, 1) } }).Message);

        // Return against the GRN: the first line of the item gives batch and rate.
        Assert.Equal("Invalid return quantity.", s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Rice.ItemId, 0m) }).Message);
        // 44 = Milk 2 × 6 + Rice 1 × 32. The Milk units come from NOEXP, which drops from 20 to
        // 18, and Rice drops from 10 to 9.
        var ret = Ok(s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Milk.ItemId, 2m), (s.Rice.ItemId, 1m) }));
        Assert.Equal((44m, 18m, 9m), (s.Purchases.GetPurchaseReturn(ret.Id!.Value)!.TotalAmount, s.Batch("NOEXP").Qty, s.Stock.Available(s.Rice.ItemId)));

        // A vendor return takes the soonest expiry first and no-expiry batches last; a named batch only that batch.
        var vr = Ok(s.Purchases.SaveVendorReturn(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Milk, null, null, 5, 8) } }));
        // 5 × 8 = 40. The supplier comes from the request.
        var vret = s.Purchases.GetPurchaseReturn(vr.Id!.Value)!;
        Assert.Equal((40m, "Fresh Supply"), (vret.TotalAmount, vret.Supplier!.SupplierName));
        // EARLY's 4 are taken first, then 1 from LATE; NOEXP is not touched although it has stock.
        Assert.Equal(new[] { (s.Batch("EARLY").ItemBatchId, 4m), (late.ItemBatchId, 1m) }, vret.Details.Select(d => (d.ItemBatchId!.Value, d.Qty)));
        // "early" still finds the EARLY batch despite the different case, but that batch is now
        // empty, so the return is refused for stock rather than for the name.
        Assert.Equal("Insufficient stock to return Milk.", s.Purchases.SaveVendorReturn(new PurchaseRequest
        {
            SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Milk, "early", null, 1, 7) },
        }).Message);
        // The padded " noexp " is trimmed and matches NOEXP, which drops from 18 to 15.
        Ok(s.Purchases.SaveVendorReturn(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Milk, " noexp ", null, 3, 6) } }));
        Assert.Equal((15m, 29m), (s.Batch("NOEXP").Qty, s.Batch("LATE").Qty));

        Assert.Equal(2, s.Purchases.GetPurchases().Count);
        // The fixture GRN is dated a few days back, so only it falls in this range; the export for
        // today holds only the second GRN.
        Assert.Single(s.Purchases.GetPurchases(DateTime.Now.AddDays(-4), DateTime.Today.AddDays(-1)));
        Assert.Single(s.Purchases.ExportPurchases(DateTime.Today, DateTime.Today));
        // Three returns: one against the GRN and two vendor returns.
        Assert.Equal(3, s.Purchases.GetPurchaseReturns().Count);
        Assert.Equal(3, s.Purchases.ExportPurchaseReturns(DateTime.Today, DateTime.Today).Count);
    }

    [Fact]
    public void Purchase_ReturnsStopAtWhatIsLeft_AndStockRowsStayWithTheirOwnDocument()
    {
        using var s = new SalesShop();
        // Rice 8 bought: lines of one return add up, 3 then 5 pass, then nothing is left.
        Assert.Equal("Invalid return quantity.", s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Rice.ItemId, 5m), (s.Rice.ItemId, 4m) }).Message);
        Ok(s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Rice.ItemId, 3m) }));
        Ok(s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Rice.ItemId, 5m) }));
        // 3 + 5 have used up all 8, so even 1 more is refused.
        Assert.Equal("Invalid return quantity.", s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Rice.ItemId, 1m) }).Message);

        // A GRN whose last line fails after batch lines keeps none of its rows.
        Assert.Throws<InvalidOperationException>(() => s.Purchases.SavePurchase(new PurchaseRequest
        {
            SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Rice, "R1", null, 5, 30), Grn(s.Rice, "R2", null, 5, 30), new PurchaseLine { ItemId = 999, Qty = 1 } },
        }));
        // Item 999 fails after the batch lines R1 and R2, and none of the 10 units stay, so Rice
        // remains at 0.
        Assert.Equal(0m, s.Stock.Available(s.Rice.ItemId));

        // Rows with no reference saved elsewhere are not claimed by the next GRN or vendor return.
        using (var db = s.Shop.Db())
        {
            // Both rows have no ReferenceId.
            db.StockTransactions.AddRange(new StockTransaction { ItemId = s.Rice.ItemId, TransactionType = TransactionType.Purchase, QtyIn = 1 },
                new StockTransaction { ItemId = s.Rice.ItemId, TransactionType = TransactionType.PurchaseReturn, QtyOut = 1 });
            db.SaveChanges();
        }
        Ok(s.Purchases.SavePurchase(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Rice, null, null, 2, 30) } }));
        Ok(s.Purchases.SaveVendorReturn(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Rice, null, null, 1, 30) } }));
        // Both stray rows still have no reference after a later GRN and vendor return are saved.
        using (var db = s.Shop.Db())
            Assert.Equal(2, db.StockTransactions.Count(t => t.ReferenceId == null));
    }

    [Fact]
    public void GrnCsv_TemplateExportAndImport()
    {
        using var s = new SalesShop();
        // The template uses CRLF line ends and includes one sample row.
        Assert.Equal("ItemCode,Barcode,ItemName,BatchNo,ExpiryDate,Qty,BuyPrice\r\nSAMPLE01,8800001,Sample item (delete this row),BATCH1,12/2026,10,50.00\r\n",
            s.Purchases.GrnCsvTemplate());
        var salt = new Item { ItemCode = "S1", ItemName = "Salt", BuyPrice = 3, SalePrice = 5 };
        // Salt has no link to the supplier, so the import below warns about it.
        Ok(s.Catalog.SaveItem(salt));
        // Items of the supplier: Milk by default supplier, Rice because it was bought from it; Qty left blank.
        Assert.Equal("ItemCode,Barcode,ItemName,BatchNo,ExpiryDate,Qty,BuyPrice\r\nA1,,Milk,,,,8\r\nB1,,Rice,,,,32\r\n",
            s.Purchases.ExportGrnCsvForSupplier(s.Supplier.SupplierId));

        // Rows count the header as row 1. Row 3 has no code or barcode and is matched by the name
        // Rice; its blank BuyPrice takes Rice's 32. Row 5 has a blank Qty, row 6 an unreadable
        // Qty, and row 7 an unknown item.
        var csv = "ItemCode,Barcode,ItemName,BatchNo,ExpiryDate,Qty,BuyPrice\n" +
                  "A1,,Milk,M9,12/2027,6,8.5\n,,Rice,,,3,\nS1,,Salt,,2027-02-10,2,4\nB1,,Rice,,,,\nB1,,Rice,,,x,\nZZ,,Ghost,,,1,\n";
        var result = s.Purchases.ImportGrnLinesFromCsv(csv, s.Supplier.SupplierId);
        // Three rows are skipped (5, 6 and 7), but only rows 6 and 7 give an error; row 4 is a
        // warning on an added line.
        Assert.Equal((3, 3), (result.LinesAdded, result.Skipped));
        Assert.Equal(new[]
        {
            "Row 4: S1 is not linked to the selected supplier (imported anyway).", "Row 6: invalid Qty.",
            "Row 7: item not found (use ItemCode or Barcode).",
        }, result.Errors);
        // A month/year expiry becomes the last day of that month; a full ISO date is kept as is.
        Assert.Equal(new[]
        {
            (s.Milk.ItemId, "M9", (DateTime?)new DateTime(2027, 12, 31), 6m, 8.5m), (s.Rice.ItemId, null, null, 3m, 32m),
            (salt.ItemId, null, new DateTime(2027, 2, 10), 2m, 4m),
        }, result.Lines.Select(l => (l.ItemId, l.BatchNo, l.ExpiryDate, l.Qty, l.BuyPrice)));

        var grn = Ok(s.Purchases.SavePurchase(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = result.Lines }));
        // 6 × 8.5 + 3 × 32 + 2 × 4.
        Assert.Equal(51m + 96m + 8m, s.Purchases.GetPurchase(grn.Id!.Value)!.TotalAmount);
        // Rice is 8 from the fixture plus 3 from this GRN.
        Assert.Equal((6m, 2m, 11m), (s.Batch("M9").Qty, s.Stock.Available(salt.ItemId), s.Stock.Available(s.Rice.ItemId)));

        // In a comma-decimal culture "1,5" is one and a half, and the app's own files still read back.
        var culture = CultureInfo.CurrentCulture;
        // The culture is restored in finally so later tests run in the original culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The quoted "1,5" reads as one and a half in this culture, and "2.5" still reads as
            // two and a half.
            var de = s.Purchases.ImportGrnLinesFromCsv("ItemCode,Qty,BuyPrice\nA1,\"1,5\",\"8,25\"\nB1,2.5,32.5\n");
            Assert.Equal(new[] { (1.5m, 8.25m), (2.5m, 32.5m) }, de.Lines.Select(l => (l.Qty, l.BuyPrice)));
            // Milk's buy price of 8.5 was set by the imported GRN; the export written under this
            // culture reads back unchanged.
            s.Catalog.ImportItemsFromCsv(s.Catalog.ExportItemsCsv());
            Assert.Equal(8.5m, s.Catalog.GetItem(s.Milk.ItemId)!.BuyPrice);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Stock_ListPagesLowStockLedgerAdjustAndAvailable()
    {
        using var s = new SalesShop();
        // The sale takes 3 Milk and 2 Rice.
        s.BasicSale();
        // A zero quantity is refused. The boolean chooses in (true) or out (false).
        Assert.Equal("Quantity must be greater than zero.", s.Stock.Adjust(s.Rice.ItemId, 0, true, "none", null).Message);
        Ok(s.Stock.Adjust(s.Rice.ItemId, 2, false, "damaged bag", null));
        Ok(s.Stock.Adjust(s.Milk.ItemId, 5, true, "found in store", null));

        // Whole history: Milk 54 + 5 in, 3 out; Rice 8 in, 2 + 2 out.
        Assert.Equal(new[] { ("A1", 0m, 59m, 3m, 56m), ("B1", 0m, 8m, 4m, 4m) },
            s.Stock.GetStock().Select(r => (r.ItemCode, r.Opening, r.QtyIn, r.QtyOut, r.Balance)));
        // From today the GRN of three days ago is the opening.
        var today = s.Stock.GetStockPage(null, 1, 10, from: DateTime.Today);
        // Rows start from today, so everything before today, including the GRN, is folded into
        // Opening.
        Assert.Equal(new[] { (54m, 5m, 3m, 56m), (8m, 0m, 4m, 4m) }, today.Rows.Select(r => (r.Opening, r.QtyIn, r.QtyOut, r.Balance)));
        var search = s.Stock.GetStockPage("RIC", 1, 5);
        // "RIC" finds Rice. The requested page size of 5 comes back as 25.
        Assert.Equal((1, 25, "Rice"), (search.Total, search.PageSize, Assert.Single(search.Rows).ItemName));

        // Rice at 4 is under its minimum 7; Milk at 56 is not.
        Assert.Equal("Rice", Assert.Single(s.Stock.LowStock()).ItemName);
        Assert.Equal(1, s.Stock.CountLowStock());
        Assert.Equal(1, s.Stock.GetStockPage(null, 1, 10, lowOnly: true).Total);
        // Both items with stock count; an item in stock is counted whether or not it is low.
        Assert.Equal(2, s.Stock.GetStockPage(null, 1, 10, inStockOnly: true).Total);
        Assert.Equal(2, s.Stock.GetAllStockRows(null).Count);
        using (var db = s.Shop.Db())
        {
            // These 600 items have no stock. They make the list longer than the 550 cap.
            db.Items.AddRange(Enumerable.Range(0, 600).Select(i => new Item { ItemCode = $"Z{i}", ItemName = $"Z{i:000}" }));
            db.SaveChanges();
        }
        var rows = s.Stock.GetAllStockRows(null, maxRows: 550);
        // The cap holds, and no item appears twice.
        Assert.Equal((550, 550), (rows.Count, rows.Select(r => r.ItemId).Distinct().Count()));

        // 4 GRN lines, 2 sale lines and 2 adjustments give 8 rows; Rice has its GRN, sale and
        // adjustment rows, giving 3.
        Assert.Equal(8, s.Stock.Ledger().Count);
        Assert.Equal(3, s.Stock.Ledger(s.Rice.ItemId).Count);
        // The search matches the adjustment's remarks.
        var damaged = Assert.Single(s.Stock.GetLedgerPage("damaged", 1, 10).Rows);
        Assert.Equal(("Rice", "Adjustment", 0m, 2m), (damaged.ItemName, damaged.TransactionType, damaged.QtyIn, damaged.QtyOut));
        // From today only the sale's 2 rows and the 2 adjustments count.
        Assert.Equal(4, s.Stock.GetLedgerPage(null, 1, 10, from: DateTime.Today).Total);
        Assert.Equal(1, s.Stock.GetLedgerPage("store", 1, 10, itemId: s.Milk.ItemId).Total);

        // Milk has batches, so its availability is the batch total (20 + 1 + 30) and the ledger adjustment is not read.
        Assert.Equal((51m, 4m), (s.Stock.Available(s.Milk.ItemId), s.Stock.Available(s.Rice.ItemId)));
        // A repeated id gives one entry, and an unknown id maps to 0.
        Assert.Equal(new Dictionary<int, decimal> { [s.Milk.ItemId] = 51, [s.Rice.ItemId] = 4, [999] = 0 },
            s.Stock.AvailableMap(new[] { s.Milk.ItemId, s.Rice.ItemId, s.Rice.ItemId, 999 }));
    }

    [Fact]
    public void OpeningStockCsv_TemplateExportAndImport()
    {
        using var s = new SalesShop();
        Assert.Equal("ItemCode,Barcode,ItemName,OpeningQty,Remarks\r\nITM0001,8901234567890,Sample Milk 500ml,25,Opening stock example\r\n00001,,Scale Chicken,10,Weight item by code\r\n",
            s.Stock.OpeningStockCsvTemplate());
        // The export writes each item's current quantity as OpeningQty, with empty remarks.
        Assert.Equal("ItemCode,Barcode,ItemName,OpeningQty,Remarks\r\nA1,,Milk,54,\r\nB1,,Rice,8,\r\n", s.Stock.ExportOpeningStockCsv());

        // Rice to 10 (one adjustment of +2); Milk already 54 is skipped quietly.
        var result = s.Stock.ImportOpeningStockFromCsv(
            "ItemCode,Barcode,ItemName,OpeningQty,Remarks\nB1,,Rice,10,recount\nA1,,Milk,54,\nZZ9,,Ghost,3,\nA1,,Milk,-1,\n", null);
        // One row set (Rice); three skipped: Milk is unchanged, the item is unknown and the
        // quantity is negative. Only the last two give errors.
        Assert.Equal((1, 3), (result.OpeningStockSet, result.Skipped));
        Assert.Equal(new[] { "Row 4: Item not found (check ItemCode or Barcode).", "Row 5: OpeningQty must be zero or greater." }, result.Errors);
        Assert.Equal(10m, s.Stock.Available(s.Rice.ItemId));
        // The change from 8 to 10 is written as one +2 adjustment carrying the row's remarks.
        var row = Assert.Single(s.Stock.GetLedgerPage("recount", 1, 10).Rows);
        Assert.Equal((2m, 0m), (row.QtyIn, row.QtyOut));
        using var db = s.Shop.Db();
        // The audit detail reads item id, new quantity and old quantity.
        Assert.Equal($"{s.Rice.ItemId} → 10 (was 8)", db.AuditLogs.Single(a => a.Action == "Opening stock").Details);
        // The same item twice in one file: the last row sets it.
        Assert.Equal(2, s.Stock.ImportOpeningStockFromCsv("ItemCode,OpeningQty\nB1,12\nB1,11\n", null).OpeningStockSet);
        // Both rows count as set, and the later one leaves 11.
        Assert.Equal(11m, s.Stock.Available(s.Rice.ItemId));
    }
}
