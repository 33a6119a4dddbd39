using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using static POS.Tests.SalesShop;

namespace POS.Tests;

public class SalesTests
{
    [Fact]
    public void Checkout_FinalSale_NumbersTotalsProfitStockOutAndAudit()
    {
        using var s = new SalesShop();
        var sale = s.BasicSale();

        // Gross 29 + 100 = 129, less 10 = 119, VAT 15% = 17.85, total 136.85, change 63.15.
        Assert.Equal($"IN-{Yy}-C1-0000001", sale.InvoiceNo);
        Assert.Equal((129m, 10m, 17.85m, 136.85m, 200m, 63.15m, SaleStatus.Final),
            (sale.SubTotal, sale.Discount, sale.Vat, sale.GrandTotal, sale.Paid, sale.ChangeAmount, sale.Status));
        // Milk takes the batch that expires first (not the one with no expiry) and its cost 7: 3 x (10 - 7) - 1 = 8.
        var milk = sale.Details.Single(d => d.ItemId == s.Milk.ItemId);
        var rice = sale.Details.Single(d => d.ItemId == s.Rice.ItemId);
        Assert.Equal((s.Batch("EARLY").ItemBatchId, 7m, 29m, 8m), (milk.ItemBatchId.GetValueOrDefault(), milk.CostRate, milk.Amount, milk.Profit));
        // Rice has no batch: its cost is the buy price the GRN set, 2 x (50 - 32) = 36.
        Assert.Equal(((int?)null, 32m, 100m, 36m), (rice.ItemBatchId, rice.CostRate, rice.Amount, rice.Profit));
        Assert.Equal(1m, s.Batch("EARLY").Qty);
        Assert.Equal(6m, s.Stock.Available(s.Rice.ItemId));

        using (var db = s.Shop.Db())
        {
            Assert.Equal(5m, db.StockTransactions.Where(t => t.TransactionType == TransactionType.Sales && t.ReferenceId == sale.SaleId).AsEnumerable().Sum(t => t.QtyOut));
            var audit = db.AuditLogs.Single(a => a.Module == "Sale");
            Assert.Equal(("Sale completed", sale.InvoiceNo), (audit.Action, audit.Details));
            Assert.Equal(2, db.Companies.Single().NextInvoiceNo);
        }

        Assert.Equal(sale.SaleId, Assert.Single(s.Sales.GetSales(DateTime.Today, DateTime.Today)).SaleId);
        Assert.Empty(s.Sales.GetSales(status: SaleStatus.Hold));
        Assert.Empty(s.Sales.GetSales(DateTime.Today.AddDays(1)));

        // A line over the first batch's stock takes the rest from the next batch by expiry: 1 from EARLY, 4 from LATE.
        Ok(s.Sell(Line(s.Milk, 5, 10)));
        Assert.Equal((0m, 26m, 20m), (s.Batch("EARLY").Qty, s.Batch("LATE").Qty, s.Batch("NOEXP").Qty));
    }

    [Fact]
    public void InvoiceNumbers_RunPerCounterCode_SkipTakenNumbers_AndRestartWithTheYear()
    {
        using var s = new SalesShop();
        var yy = int.Parse(Yy);
        // A second counter left at number 57 of last year.
        var k2 = new Counter { CounterName = "Counter-02", InvoiceCode = "K2", NextInvoiceNo = 57, InvoiceYear = yy - 1 };
        Ok(s.Admin.SaveCounter(k2));
        var c1 = s.Admin.Counters().Single(c => c.InvoiceCode == "C1");
        string Sell(int? counterId) => Ok(s.Sales.Checkout(new SaleRequest { CounterId = counterId, Lines = { Line(s.Milk, 1, 10) } })).Text!;

        // No counter uses the shop series under code C1; counter C1 shares the code and skips the number taken.
        Assert.Equal(
            new[] { "C1-0000001", "K2-0000001", "K2-0000002", "C1-0000002", "C1-0000003" }.Select(x => $"IN-{Yy}-{x}"),
            new[] { Sell(null), Sell(k2.CounterId), Sell(k2.CounterId), Sell(c1.CounterId), Sell(null) });
        Assert.Equal(new[] { (3, yy), (3, yy) },
            s.Admin.Counters().OrderBy(c => c.CounterId).Select(c => (c.NextInvoiceNo, c.InvoiceYear)));
        Assert.Equal(4, s.Setup.GetCompany().NextInvoiceNo);
    }

    [Fact]
    public void Vat_IsChargedAfterCashDiscountAndLoyaltyRedemption()
    {
        using var s = new SalesShop();
        var loyalty = s.Shop.Get<LoyaltyService>();
        SaleRequest Rice(decimal discount, decimal points) => new()
        {
            CustomerId = s.Customer.CustomerId, Discount = discount, LoyaltyPointsToRedeem = points, Paid = 100,
            Lines = { Line(s.Rice, 2, 50) },
        };
        Assert.Equal("Loyalty program is not active.", s.Sales.Checkout(Rice(0, 5)).Message);
        Ok(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = "Points", PointPerAmount = 10, AmountPerPoint = 1, MinimumRedeemPoint = 0, PointExpiryDays = 0 }));

        // Gross 100: VAT 15, paid raised to the total 115, 10 points earned.
        var first = s.Sales.GetSale(Ok(s.Sales.Checkout(Rice(0, 0))).Id!.Value)!;
        Assert.Equal((15m, 115m, 115m, 0m, 10m), (first.Vat, first.GrandTotal, first.Paid, first.ChangeAmount, first.LoyaltyPointsEarned));
        Assert.Equal("Not enough loyalty points.", s.Sales.Checkout(Rice(0, 11)).Message);

        // The comment's example: gross 100, cash discount 10, redeem 5 -> VAT 12.75, total 97.75; earn floor(85 / 10).
        var redeemed = s.Sales.GetSale(Ok(s.Sales.Checkout(Rice(10, 5))).Id!.Value)!;
        Assert.Equal($"IN-{Yy}-C1-0000002", redeemed.InvoiceNo);
        Assert.Equal((15m, 5m, 5m, 12.75m, 97.75m, 2.25m, 8m),
            (redeemed.Discount, redeemed.LoyaltyPointsRedeemed, redeemed.LoyaltyRedeemAmount, redeemed.Vat, redeemed.GrandTotal, redeemed.ChangeAmount, redeemed.LoyaltyPointsEarned));
        Assert.Equal(13m, loyalty.GetBalance(s.Customer.CustomerId));

        // With discount switched off in the shop, the cash discount is ignored.
        s.SaveShop(c => c.DiscountEnabled = false);
        var noDiscount = s.Sales.GetSale(Ok(s.Sales.Checkout(Rice(10, 0))).Id!.Value)!;
        Assert.Equal((0m, 15m, 115m), (noDiscount.Discount, noDiscount.Vat, noDiscount.GrandTotal));
    }

    [Fact]
    public void StockCheck_RefusesAFinalLineOverStock_OnlyInImmediateMode()
    {
        using var s = new SalesShop();
        var early = s.Batch("EARLY").ItemBatchId;
        // Rice has 8 in the ledger; a chosen batch counts alone (EARLY has 4 of Milk's 54).
        Assert.Equal("Insufficient stock for Rice.", s.Sell(Line(s.Rice, 9, 50)).Message);
        Assert.Equal("Insufficient stock for Rice.", s.Sell(Line(s.Rice, 5, 50), Line(s.Rice, 4, 50)).Message);
        Assert.Equal("Insufficient stock for Milk.", s.Sell(Line(s.Milk, 5, 10, batch: early)).Message);
        Ok(s.Sell(Line(s.Milk, 4, 10, batch: early)));
        Assert.Equal(0m, s.Batch("EARLY").Qty);
        // A held sale is not checked and takes no stock.
        Ok(s.Sales.Checkout(new SaleRequest { Status = SaleStatus.Hold, Lines = { Line(s.Rice, 9, 50) } }));
        Assert.Equal(8m, s.Stock.Available(s.Rice.ItemId));
        Assert.Equal(2, s.Sales.GetSales().Count);

        Ok(s.Setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.AllowNegative, SystemMode.SinglePC, null, null));
        Ok(s.Sell(Line(s.Rice, 9, 50)));
        Assert.Equal(-1m, s.Stock.Available(s.Rice.ItemId));
    }

    [Fact]
    public void HeldSale_KeepsItsNumber_AndCompletesOnceByEitherPath()
    {
        using var s = new SalesShop();
        var held = Ok(s.Sales.Checkout(new SaleRequest
        {
            Status = SaleStatus.Hold, CustomerId = s.Customer.CustomerId, PaymentMethod = PaymentMethod.Credit,
            Lines = { Line(s.Rice, 1, 50) },
        }));
        Assert.Equal(SaleStatus.Hold, s.Sales.GetSale(held.Id!.Value)!.Status);
        Assert.Equal(8m, s.Stock.Available(s.Rice.ItemId));

        // CompleteHeldSale takes the caller's VAT: 50 + 7.5 = 57.5, credit paid 20, no change.
        Ok(s.Sales.CompleteHeldSale(held.Id.Value, new SaleRequest { PaymentMethod = PaymentMethod.Credit, Vat = 7.5m, Paid = 20 }));
        var done = s.Sales.GetSale(held.Id.Value)!;
        Assert.Equal(($"IN-{Yy}-C1-0000001", SaleStatus.Final, 57.5m, 20m, 0m), (done.InvoiceNo, done.Status, done.GrandTotal, done.Paid, done.ChangeAmount));
        Assert.Equal(7m, s.Stock.Available(s.Rice.ItemId));
        Assert.Equal("This sale is not on hold.", s.Sales.CompleteHeldSale(held.Id.Value, new SaleRequest()).Message);

        // Through Checkout: the held lines are replaced, the number and row are kept, VAT is worked out again.
        var held2 = Ok(s.Sales.Checkout(new SaleRequest { Status = SaleStatus.Hold, Lines = { Line(s.Milk, 1, 10) } }));
        var complete = new SaleRequest { HeldSaleId = held2.Id, Paid = 50, Lines = { Line(s.Milk, 2, 10) } };
        var again = Ok(s.Sales.Checkout(complete));
        var sale = s.Sales.GetSale(held2.Id!.Value)!;
        Assert.Equal((held2.Id, held2.Text, $"IN-{Yy}-C1-0000002"), (again.Id, again.Text, sale.InvoiceNo));
        Assert.Equal((SaleStatus.Final, 20m, 3m, 23m, 27m, 2m), (sale.Status, sale.SubTotal, sale.Vat, sale.GrandTotal, sale.ChangeAmount, Assert.Single(sale.Details).Qty));
        Assert.Equal("This sale is not on hold.", s.Sales.Checkout(complete).Message);
        Assert.Equal($"IN-{Yy}-C1-0000003", s.Sell(Line(s.Milk, 1, 10)).Text);
        using var db = s.Shop.Db();
        Assert.Equal(new[] { "Sale held", "Sale held", "Held sale completed", "Sale completed" },
            db.AuditLogs.Where(a => a.Module == "Sale").OrderBy(a => a.AuditLogId).Select(a => a.Action));
    }

    [Fact]
    public void ReturnSale_Partial_KeepsTheSaleFinal_Full_MarksItReturned()
    {
        using var s = new SalesShop();
        var sale = s.BasicSale();
        var part = Ok(s.Sales.ReturnSale(sale.SaleId, null, new[] { (s.Milk.ItemId, 1m) }));
        var ret = s.Sales.GetSaleReturn(part.Id!.Value)!;
        Assert.Equal((10m, "Rahim", SaleStatus.Final), (ret.TotalAmount, ret.Sale!.Customer!.CustomerName, s.Sales.GetSale(sale.SaleId)!.Status));
        Assert.Equal(2m, s.Batch("EARLY").Qty);
        Assert.Equal("Invalid return quantity.", s.Sales.ReturnSale(sale.SaleId, null, new[] { (s.Milk.ItemId, 4m) }).Message);
        // With 1 of the 3 back already, 3 more is over what was sold.
        Assert.Equal("Invalid return quantity.", s.Sales.ReturnSale(sale.SaleId, null, new[] { (s.Milk.ItemId, 3m) }).Message);

        // The rest in a second return: with the earlier return every line is back, so the sale is Return.
        var rest = Ok(s.Sales.ReturnSale(sale.SaleId, null, new[] { (s.Milk.ItemId, 2m), (s.Rice.ItemId, 2m) }));
        Assert.Equal((120m, SaleStatus.Return), (s.Sales.GetSaleReturn(rest.Id!.Value)!.TotalAmount, s.Sales.GetSale(sale.SaleId)!.Status));
        Assert.Equal((4m, 8m), (s.Batch("EARLY").Qty, s.Stock.Available(s.Rice.ItemId)));

        // One return covering every line in full marks the sale Return, and it cannot be returned again.
        var other = Ok(s.Sell(Line(s.Milk, 1, 10), Line(s.Rice, 1, 50))).Id!.Value;
        var full = Ok(s.Sales.ReturnSale(other, null, new[] { (s.Milk.ItemId, 1m), (s.Rice.ItemId, 1m) }));
        Assert.Equal((60m, 2, SaleStatus.Return), (s.Sales.GetSaleReturn(full.Id!.Value)!.TotalAmount, s.Sales.GetSaleReturn(full.Id.Value)!.Details.Count, s.Sales.GetSale(other)!.Status));
        Assert.Equal("Only completed sales can be returned.", s.Sales.ReturnSale(other, null, new[] { (s.Milk.ItemId, 1m) }).Message);
        Assert.Equal((4m, 8m), (s.Batch("EARLY").Qty, s.Stock.Available(s.Rice.ItemId)));
        using var db = s.Shop.Db();
        Assert.Equal(7m, db.StockTransactions.Where(t => t.TransactionType == TransactionType.SalesReturn).AsEnumerable().Sum(t => t.QtyIn));
    }
}
