/*
 * Builds read-only sales, profit, expense and batch reports. Each method opens its own short-lived
 * context from the factory and queries without change tracking. Dashboard combines the other
 * reports: it calls ProfitLoss and Expiry, and creates StockService and AdminService over the same
 * factory to get low stock and customer and supplier dues. On a LAN counter it then merges in the
 * server's dashboard when one is returned. Monthly reports share a half-open window from the first
 * of the month up to the first of the next month.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;
using POS.Core.Models;
using Microsoft.EntityFrameworkCore;
namespace POS.Data.Services;

public sealed class ReportService
{
    /// <summary>
    /// Every method creates and disposes its own context from this factory, so no context or
    /// tracked entity outlives a call.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;
    public ReportService(IDbContextFactory<PosDbContext> factory) => _factory = factory;
    public DashboardSnapshot Dashboard()
    {
        using var db = _factory.CreateDbContext();
        var today = DateTime.Today; var monthStart = new DateTime(today.Year, today.Month, 1);
        // All completed sales are loaded into memory and then filtered there. The month set has no
        // upper bound, so it counts any sale dated on or after the first of this month.
        var sales = db.Sales.AsNoTracking().Where(x => x.Status == SaleStatus.Completed).ToList();
        var daySales = sales.Where(x=>x.SaleDate.Date==today).ToList();
        var monthSales = sales.Where(x=>x.SaleDate>=monthStart).ToList();
        var monthIds = monthSales.Select(x=>x.SaleId).ToHashSet();
        // The Contains over the id set restricts detail lines to this month's completed sales. The
        // profit values are summed in memory after ToList.
        var monthProfit = db.SaleDetails.AsNoTracking().Where(x=>monthIds.Contains(x.SaleId)).Select(x=>x.Profit).ToList().Sum();
        // This net profit counts returned sales and subtracts returns, while MonthProfit
        // above counts Completed sales only, so the two figures can differ for the same month.
        var pl = ProfitLoss(today.Year,today.Month);
        var cfg = db.Configurations.AsNoTracking().First();
        var stock = new StockService(_factory);
        var admin = new AdminService(_factory);
        // LowStockCount stays 0 unless the configured stock mode tracks stock. ExpiringCount
        // counts batches that expire within the next 90 days, including batches already past
        // expiry.
        var snap = new DashboardSnapshot
        {
            TodaySales = daySales.Sum(x=>x.GrandTotal),
            TodayInvoices = daySales.Count,
            MonthSales = monthSales.Sum(x=>x.GrandTotal),
            MonthProfit = monthProfit,
            MonthProfitAfterExpense = pl.NetProfit,
            ActiveItems = db.Items.Count(x=>x.IsActive),
            LowStockCount = cfg.StockMode.TracksStock() ? stock.CountLowStock() : 0,
            ExpiringCount = Expiry(90).Count,
            LicenseDaysLeft = LicenseKeyService.DaysRemaining(cfg.LicenseValidUntil, cfg.LicenseUsageDays, cfg.LicenseTrustedDate),
            Receivable = admin.CustomersWithDue().Sum(x=>x.Due),
            Payable = admin.SuppliersWithDue().Sum(x=>x.Due)
        };
        // Outside counter mode the local snapshot is final. In counter mode a null server result
        // also falls back to the local figures.
        if (cfg.SystemMode != SystemMode.LanCounter)
            return snap;
        var server = LanSyncClient.FetchServerDashboard(cfg);
        return server is null ? snap : LanSyncClient.CounterDashboardWithServer(snap, server);
    }
    /// <summary>
    /// A null or non-positive userId or counterId applies no filter on that field. Comparing
    /// SaleDate.Date matches any time on the given day.
    /// </summary>
    public List<Sale> DailySales(DateTime date, int? userId = null, int? counterId = null)
    {
        using var db=_factory.CreateDbContext();
        var q=db.Sales.Include(x=>x.Customer).Include(x=>x.User).Include(x=>x.Counter).AsNoTracking()
            .Where(x=>x.SaleDate.Date==date.Date && x.Status==SaleStatus.Completed);
        if(userId.HasValue && userId.Value>0) q=q.Where(x=>x.UserId==userId);
        if(counterId.HasValue && counterId.Value>0) q=q.Where(x=>x.CounterId==counterId);
        return q.OrderBy(x=>x.SaleDate).ToList();
    }
    public List<Sale> MonthlySales(int year,int month)
    {
        // The end bound is exclusive, and AddMonths rolls month 12 into January of the next year.
        var start=new DateTime(year,month,1); var end=start.AddMonths(1);
        using var db=_factory.CreateDbContext();
        return db.Sales.Include(x=>x.Customer).AsNoTracking().Where(x=>x.SaleDate>=start && x.SaleDate<end && x.Status==SaleStatus.Completed).OrderBy(x=>x.SaleDate).ToList();
    }

    /// <summary>
    /// A page below 1 becomes 1, a pageSize under 10 resets to 25 rather than 10, and a pageSize
    /// over cap is cut to cap. For example, page 3 with size 25 skips 50 rows and returns rows 51
    /// to 75.
    /// </summary>
    public MonthlySalesPageResult GetMonthlySalesPage(int year, int month, int page, int pageSize, int cap = 500)
    {
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        if (pageSize > cap) pageSize = cap;
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        var q = db.Sales.Include(x => x.Customer).AsNoTracking()
            .Where(x => x.SaleDate >= start && x.SaleDate < end && x.Status == SaleStatus.Completed);
        // Total and MonthTotal cover the whole month, not just the returned page. The count, the
        // sum and the page rows run as three separate queries over the same filter.
        var total = q.Count();
        var monthTotal = q.Select(x => x.GrandTotal).ToList().Sum();
        var rows = q.OrderBy(x => x.SaleDate)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        return new MonthlySalesPageResult
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            MonthTotal = monthTotal,
            Rows = rows.Select(x => new MonthlySalesRow
            {
                InvoiceNo = x.InvoiceNo,
                SaleDate = x.SaleDate,
                CustomerName = x.Customer?.CustomerName ?? "",
                GrandTotal = x.GrandTotal
            }).ToList()
        };
    }

    /// <summary>
    /// Returns every completed sale of the month in the same row shape as the paged method, with no
    /// page or cap limit.
    /// </summary>
    public List<MonthlySalesRow> GetAllMonthlySalesRows(int year, int month) =>
        MonthlySales(year, month).Select(x => new MonthlySalesRow
        {
            InvoiceNo = x.InvoiceNo,
            SaleDate = x.SaleDate,
            CustomerName = x.Customer?.CustomerName ?? "",
            GrandTotal = x.GrandTotal
        }).ToList();

    public MonthlyExpensePageResult GetMonthlyExpensePage(int year, int month, int page, int pageSize, int cap = 500)
    {
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        if (pageSize > cap) pageSize = cap;
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        var q = db.Expenses.AsNoTracking().Where(x => x.Date >= start && x.Date < end);
        var total = q.Count();
        var monthTotal = q.Select(x => x.Amount).ToList().Sum();
        // ThenBy on ExpenseId gives expenses on the same date a fixed order, so consecutive pages
        // neither repeat nor skip rows.
        var rows = q.OrderBy(x => x.Date).ThenBy(x => x.ExpenseId)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        return new MonthlyExpensePageResult
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            MonthTotal = monthTotal,
            Rows = rows.Select(MapMonthlyExpenseRow).ToList()
        };
    }

    public List<MonthlyExpenseRow> GetAllMonthlyExpenseRows(int year, int month)
    {
        var start = new DateTime(year, month, 1);
        var end = start.AddMonths(1);
        using var db = _factory.CreateDbContext();
        return db.Expenses.AsNoTracking()
            .Where(x => x.Date >= start && x.Date < end)
            .OrderBy(x => x.Date).ThenBy(x => x.ExpenseId)
            .ToList()
            .Select(MapMonthlyExpenseRow)
            .ToList();
    }

    /// <summary>
    /// RefNo pads the id to six digits, so id 42 becomes EXP-000042. Longer ids print in full. A
    /// null Remarks value becomes an empty string.
    /// </summary>
    private static MonthlyExpenseRow MapMonthlyExpenseRow(Expense x) => new()
    {
        RefNo = $"EXP-{x.ExpenseId:D6}",
        ExpenseDate = x.Date,
        Title = x.Title,
        Remarks = x.Remarks ?? "",
        Amount = x.Amount
    };

    /// <summary>
    /// Sales with Completed, PartialReturn or Return status all count toward gross sales. Returns
    /// dated in this month are then subtracted, even when the original sale falls in an earlier
    /// month.
    /// </summary>
    public ProfitLossResult ProfitLoss(int year, int month)
    {
        using var db=_factory.CreateDbContext();
        var start=new DateTime(year,month,1); var end=start.AddMonths(1);
        var sales = db.Sales.Include(x=>x.Details).AsNoTracking()
            .Where(x=>x.SaleDate>=start && x.SaleDate<end && (x.Status==SaleStatus.Completed || x.Status==SaleStatus.PartialReturn || x.Status==SaleStatus.Return)).ToList();
        var returns = db.SaleReturns.Include(x=>x.Details).Include(x=>x.Sale).ThenInclude(x=>x!.Details).AsNoTracking()
            .Where(x=>x.ReturnDate>=start && x.ReturnDate<end).ToList();
        var returnsTotal = returns.Sum(x => x.TotalAmount);
        var exp = db.Expenses.AsNoTracking().Where(x=>x.Date>=start && x.Date<end).Select(x=>x.Amount).ToList().Sum();
        var grossSales = sales.Sum(x => x.GrandTotal);
        var costOfGoodsSold = sales.SelectMany(x => x.Details).Sum(x => x.Qty * x.CostRate);
        // Each returned line is costed at the CostRate of the first line of the original sale with
        // the same item. For example, 2 units at a cost of 30 give 60. If no matching line is
        // found, the rate is 0 and the return reduces no cost.
        var costOfGoodsReturned = returns.SelectMany(ret => ret.Details.Select(d =>
        {
            var originalLine = ret.Sale?.Details.FirstOrDefault(s => s.ItemId == d.ItemId);
            var rate = originalLine?.CostRate ?? 0m;
            return d.Qty * rate;
        })).Sum();
        // The floor keeps net cost at zero or above. For example, 100 of cost sold against 150 of
        // cost returned for an earlier month gives 0, not -50.
        var netCostOfGoodsSold = Math.Max(0, costOfGoodsSold - costOfGoodsReturned);
        var netSales = grossSales - returnsTotal;
        var grossProfit = netSales - netCostOfGoodsSold;
        return new ProfitLossResult
        {
            Period = start.ToString("MMMM yyyy"),
            TotalSales = grossSales,
            SalesReturn = returnsTotal,
            NetSales = netSales,
            CostOfGoodsSold = netCostOfGoodsSold,
            GrossProfit = grossProfit,
            Expenses = exp,
            NetProfit = grossProfit - exp
        };
    }
    /// <summary>
    /// The to date is inclusive of its whole day through the exclusive bound of to.Date plus one
    /// day, while from is used with its time as given. Grouping by item name happens in memory, so
    /// items with the same name merge into one row. Rows are sorted by sales amount, largest first.
    /// </summary>
    public List<(string item,decimal qty,decimal amount,decimal profit)> ItemWiseProfit(DateTime from,DateTime to)
    {
        using var db=_factory.CreateDbContext();
        return db.SaleDetails.Include(x=>x.Item).Include(x=>x.Sale).AsNoTracking()
            .Where(x=>x.Sale!=null && x.Sale.Status==SaleStatus.Completed && x.Sale.SaleDate>=from && x.Sale.SaleDate<to.Date.AddDays(1))
            .ToList().GroupBy(x=>x.Item.ItemName).Select(g=>(item:g.Key,qty:g.Sum(x=>x.Qty),amount:g.Sum(x=>x.Amount),profit:g.Sum(x=>x.Profit))).OrderByDescending(x=>x.amount).ToList();
    }
    /// <summary>
    /// Only batches with stock left and a set expiry date on or before today plus days are
    /// returned, so already expired batches are included. The rows are sorted by expiry date,
    /// soonest first.
    /// </summary>
    public List<ExpiryRow> Expiry(int days)
    {
        var limit=DateTime.Today.AddDays(days);
        using var db=_factory.CreateDbContext();
        return db.ItemBatches.Include(x=>x.Item).AsNoTracking().Where(x=>x.Qty>0 && x.ExpiryDate!=null && x.ExpiryDate<=limit)
            .OrderBy(x=>x.ExpiryDate)
            .Select(x=>new ExpiryRow{ItemName=x.Item.ItemName,BatchNo=x.BatchNo,ExpiryDate=x.ExpiryDate,Qty=x.Qty}).ToList();
    }
    /// <summary>
    /// Returns every batch with its item, including batches with no stock or no expiry date, sorted
    /// by expiry date.
    /// </summary>
    public List<ItemBatch> Batches()
    {
        using var db=_factory.CreateDbContext();
        return db.ItemBatches.Include(x=>x.Item).AsNoTracking().OrderBy(x=>x.ExpiryDate).ToList();
    }
}
