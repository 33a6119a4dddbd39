/*
 * Checks reports and accounts on a SalesShop fixture after sales, returns, expenses, receipts,
 * payments, purchases and a tailor order. The report test reconciles profit and loss, the
 * dashboard, daily and monthly sales and expense pages, item-wise profit, expiry and batches
 * against one set of transactions. The account tests cover refused empty entries, edits that
 * replace earlier amounts, and customer and supplier dues built from opening balances, credit
 * sales, tailor orders, receipts, returns and payments, plus the recent-transaction lists.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;
using static POS.Tests.SalesShop;

namespace POS.Tests;

public class ReportAccountsTests
{
    [Fact]
    public void Reports_DashboardDailyMonthlyProfitLossItemWiseExpiryBatches()
    {
        using var s = new SalesShop();
        using (var db = s.Shop.Db())
        {
            // The licence is valid 30 days ahead, which the dashboard reports as 30 days left.
            var cfg = db.Configurations.First();
            (cfg.LicenseMobile, cfg.LicenseKey, cfg.LicenseValidUntil, cfg.LicenseTrustedDate) = ("01711111111", "KEY", DateTime.Today.AddDays(30), DateTime.Today);
            db.SaveChanges();
        }
        // A: 136.85 (profit 8 + 36); B: credit Rice 1, 57.5, paid 20 (profit 18); C: Milk 2 = 23, returned in full.
        var a = s.BasicSale();
        Ok(s.Sales.Checkout(new SaleRequest
        {
            CustomerId = s.Customer.CustomerId, PaymentMethod = PaymentMethod.Credit, Paid = 20, Lines = { Line(s.Rice, 1, 50) },
        }));
        var c = Ok(s.Sell(Line(s.Milk, 2, 10))).Id!.Value;
        // Sale C is returned in full, and one Milk is returned from sale A.
        Ok(s.Sales.ReturnSale(c, null, new[] { (s.Milk.ItemId, 2m) }));
        Ok(s.Sales.ReturnSale(a.SaleId, null, new[] { (s.Milk.ItemId, 1m) }));
        Ok(s.Admin.SaveExpense(new Expense { Title = "Rent", Amount = 40 }));
        Ok(s.Admin.SaveExpense(new Expense { Title = "Power", Amount = 15.5m, Remarks = "meter" }));
        // Year and month of today select the month for the monthly reports.
        var (y, m) = (DateTime.Today.Year, DateTime.Today.Month);

        // Net: sales 217.35 less returns 30 = 187.35; cost 85 + 32 + 14 less returned 7 + 14 = 110; gross 77.35; less 55.5.
        var pl = s.Reports.ProfitLoss(y, m);
        Assert.Equal((DateTime.Today.ToString("MMMM yyyy"), 217.35m, 30m, 187.35m, 110m, 77.35m, 55.5m, 21.85m),
            (pl.Period, pl.TotalSales, pl.SalesReturn, pl.NetSales, pl.CostOfGoodsSold, pl.GrossProfit, pl.Expenses, pl.NetProfit));

        var d = s.Reports.Dashboard();
        // Today's sales are 136.85 + 57.5 = 194.35, without the fully returned C. Receivable is
        // the opening 20 plus 57.5 - 20 still owed on the credit sale, and payable is the opening
        // 100 plus the GRN's 644.
        Assert.Equal((194.35m, 2, 194.35m, 62m, 21.85m, 2, 1, 1, 30, 57.5m, 744m),
            (d.TodaySales, d.TodayInvoices, d.MonthSales, d.MonthProfit, d.MonthProfitAfterExpense, d.ActiveItems, d.LowStockCount,
             d.ExpiringCount, d.LicenseDaysLeft, d.Receivable, d.Payable));

        Assert.Equal(2, s.Reports.DailySales(DateTime.Today).Count);
        // No sale was made at counter 99.
        Assert.Empty(s.Reports.DailySales(DateTime.Today, counterId: 99));
        Assert.Equal(2, s.Reports.MonthlySales(y, m).Count);
        var page = s.Reports.GetMonthlySalesPage(y, m, 1, 5);
        // The requested page size of 5 comes back as 25, and MonthTotal sums the two sales.
        Assert.Equal((2, 25, 194.35m), (page.Total, page.PageSize, page.MonthTotal));
        // The fully returned sale C does not appear; the credit sale is the second invoice of
        // counter C1.
        Assert.Equal(new[] { (a.InvoiceNo, "Rahim", 136.85m), ($"IN-{Yy}-C1-0000002", "Rahim", 57.5m) },
            s.Reports.GetAllMonthlySalesRows(y, m).Select(r => (r.InvoiceNo, r.CustomerName, r.GrandTotal)));
        var expenses = s.Reports.GetMonthlyExpensePage(y, m, 2, 10);
        // Page 2 at 10 per page is empty, but Total and MonthTotal still cover the whole month.
        Assert.Equal((2, 55.5m, 0), (expenses.Total, expenses.MonthTotal, expenses.Rows.Count));
        // Expense references run EXP- plus six digits, and an expense saved without remarks lists
        // them as "".
        Assert.Equal(new[] { ("EXP-000001", "Rent", "", 40m), ("EXP-000002", "Power", "meter", 15.5m) },
            s.Reports.GetAllMonthlyExpenseRows(y, m).Select(r => (r.RefNo, r.Title, r.Remarks, r.Amount)));

        Assert.Equal(new[] { ("Rice", 3m, 150m, 54m), ("Milk", 3m, 29m, 8m) }, s.Reports.ItemWiseProfit(DateTime.Today, DateTime.Today));
        // EARLY: 4 - 3 - 1 + 1 + 1 = 2 left (C's second Milk came from LATE and went back there), within 90 days; LATE is 200 days out.
        var expiry = Assert.Single(s.Reports.Expiry(90));
        Assert.Equal(("Milk", "EARLY", 2m), (expiry.ItemName, expiry.BatchNo, expiry.Qty));
        Assert.Equal(new[] { "NOEXP", "EARLY", "LATE" }, s.Reports.Batches().Select(b => b.BatchNo));
    }

    [Fact]
    public void Accounts_ExpensesReceiptsPayments_SaveEditListAndRefuseEmpty()
    {
        using var s = new SalesShop();
        // A blank title or a zero amount gives the same message.
        Assert.Equal("Expense title and amount are required.", s.Admin.SaveExpense(new Expense { Title = " ", Amount = 5 }).Message);
        Assert.Equal("Expense title and amount are required.", s.Admin.SaveExpense(new Expense { Title = "Rent", Amount = 0 }).Message);
        // A receipt with no amount set and a payment with a negative amount are both refused.
        Assert.Equal("Amount is required.", s.Admin.SaveReceipt(new Receipt { CustomerId = s.Customer.CustomerId }).Message);
        Assert.Equal("Amount is required.", s.Admin.SavePayment(new Payment { SupplierId = s.Supplier.SupplierId, Amount = -1 }).Message);

        Ok(s.Admin.SaveExpense(new Expense { Title = "Rent", Amount = 40, Date = DateTime.Today.AddDays(-1) }));
        var expense = Assert.Single(s.Admin.Expenses());
        (expense.Amount, expense.Remarks) = (45, "June");
        // Saving the fetched expense updates it; the date it was given stays.
        Ok(s.Admin.SaveExpense(expense));
        var saved = s.Admin.GetExpense(expense.ExpenseId)!;
        Assert.Equal(("Rent", 45m, "June", DateTime.Today.AddDays(-1)), (saved.Title, saved.Amount, saved.Remarks, saved.Date));

        Ok(s.Admin.SaveReceipt(new Receipt { CustomerId = s.Customer.CustomerId, Amount = 15 }));
        var receipt = Assert.Single(s.Admin.Receipts());
        receipt.Amount = 25;
        // The edit replaces 15 with 25 rather than adding to it, which gives the -5 due below.
        Ok(s.Admin.SaveReceipt(receipt));
        Ok(s.Admin.SavePayment(new Payment { SupplierId = s.Supplier.SupplierId, Amount = 50 }));
        var payment = Assert.Single(s.Admin.Payments());
        payment.Amount = 60;
        Ok(s.Admin.SavePayment(payment));

        Assert.Equal(("Rahim", 25m), (Assert.Single(s.Admin.Receipts()).Customer!.CustomerName, s.Admin.Receipts()[0].Amount));
        Assert.Equal(("Fresh Supply", 60m), (Assert.Single(s.Admin.Payments()).Supplier!.SupplierName, s.Admin.Payments()[0].Amount));
        // Customer: opening 20 - 25; supplier: opening 100 + 644 - 60.
        Assert.Equal((-5m, 684m), (s.Admin.CustomerDue(s.Customer.CustomerId), s.Admin.SupplierDue(s.Supplier.SupplierId)));
    }

    [Fact]
    public void Dues_CountCreditSalesReceiptsTailorOrdersAndPurchaseReturns()
    {
        using var s = new SalesShop();
        var cash = s.BasicSale();
        SaleRequest Credit(Item item, decimal paid) => new()
        {
            CustomerId = s.Customer.CustomerId, PaymentMethod = PaymentMethod.Credit, Paid = paid, Lines = { Line(item, 1, 50) },
        };
        var credit = s.Sales.GetSale(Ok(s.Sales.Checkout(Credit(s.Rice, 20))).Id!.Value)!;
        // This credit sale pays nothing, and its only unit is then returned, so it adds nothing to
        // the due.
        var returned = Ok(s.Sales.Checkout(Credit(s.Milk, 0))).Id!.Value;
        Ok(s.Sales.ReturnSale(returned, null, new[] { (s.Milk.ItemId, 1m) }));
        Ok(s.Admin.SaveReceipt(new Receipt { CustomerId = s.Customer.CustomerId, Amount = 7.5m }));
        var tailor = s.Shop.Get<TailorService>();
        var form = tailor.FirstCategory();
        // Two units at 100 with 30 paid, entered by customer name and mobile; the order's 200 - 30
        // counts toward that existing customer's due.
        var order = Ok(tailor.SaveOrder("Rahim", "01711111111", form.TailorCategoryId, null, 2, 100, 0, 30, null,
            form.Fields.Select(f => new TailorFieldRow { TailorFieldId = f.TailorFieldId, Value = "40" }).ToList(), new List<TailorOptionRow>(), null));
        var karim = new Customer { CustomerName = "Karim", Mobile = "01811111111" };
        Ok(s.Catalog.SaveCustomer(karim));
        // A receipt with no sales leaves this customer at -10.
        Ok(s.Admin.SaveReceipt(new Receipt { CustomerId = karim.CustomerId, Amount = 10 }));

        // Opening 20 + credit (57.5 - 20) - receipt 7.5 + tailor (200 - 30); the cash sale and the returned credit sale add nothing.
        Assert.Equal((220m, -10m), (s.Admin.CustomerDue(s.Customer.CustomerId), s.Admin.CustomerDue(karim.CustomerId)));

        // Opening 100 + 644 - return against the GRN 32 - vendor return 16 - paid 100.
        Ok(s.Purchases.ReturnPurchase(s.GrnId, null, new[] { (s.Rice.ItemId, 1m) }));
        // 2 × 8 = 16 taken back from LATE.
        Ok(s.Purchases.SaveVendorReturn(new PurchaseRequest { SupplierId = s.Supplier.SupplierId, Lines = { Grn(s.Milk, "LATE", null, 2, 8) } }));
        Ok(s.Admin.SavePayment(new Payment { SupplierId = s.Supplier.SupplierId, Amount = 100 }));
        // 100 + 644 - 32 - 16 - 100 = 596.
        Assert.Equal(596m, s.Admin.SupplierDue(s.Supplier.SupplierId));

        // The customer at -10 is not listed; only the one with a positive due is.
        Assert.Equal(("Rahim", 220m), (Assert.Single(s.Admin.CustomersWithDue()).Name, s.Admin.CustomersWithDue()[0].Due));
        Assert.Equal(("Fresh Supply", 596m), (Assert.Single(s.Admin.SuppliersWithDue()).Name, s.Admin.SuppliersWithDue()[0].Due));
        Assert.Equal(new[] { ("Customer", "Rahim", 220m), ("Supplier", "Fresh Supply", 596m) }, s.Admin.Dues());

        // Listed here in reverse order of saving. The returned credit sale is absent, and the cash
        // sale paid 200 against 136.85 shows a balance of 0.
        Assert.Equal(new[]
        {
            ("Tailor order", order.Text!, 200m, 30m, 170m), ("Credit sale", credit.InvoiceNo, 57.5m, 20m, 37.5m),
            ("Sale", cash.InvoiceNo, 136.85m, 200m, 0m),
        }, s.Admin.RecentCustomerTransactions(s.Customer.CustomerId).Select(t => (t.Kind, t.InvoiceNo, t.Total, t.Paid, t.Balance)));
        var bought = Assert.Single(s.Admin.RecentSupplierTransactions(s.Supplier.SupplierId));
        // The GRN's 644 is fully owed; its four item lines are carried on the transaction.
        Assert.Equal(("Purchase", "G1", 644m, 644m, 4), (bought.Kind, bought.InvoiceNo, bought.Total, bought.Balance, bought.Items.Count));
    }
}
