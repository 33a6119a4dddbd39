/*
 * Request, row and result shapes for sales, purchases, stock, reports and dues. CartLine and
 * PurchaseLine work out their own Amount, rounded to two decimals, and SaleRequest and
 * PurchaseRequest carry a list of those lines with header fields. The page-result classes pair a
 * row list with Total, Page and PageSize. The snapshot, profit-and-loss and due classes only hold
 * figures that other code fills in.
 */
using POS.Core.Enums;

namespace POS.Core.Models;

/// <summary>One line of the sale screen's cart.</summary>
public class CartLine
{
    public int ItemId { get; set; }
    public int? ItemBatchId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string? LineDescription { get; set; }
    /// <summary>
    /// Decimal so a line can hold a fractional quantity, such as 0.750 from a weighed item.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal SaleRate { get; set; }
    /// <summary>0 means "use the batch or item buy price" at checkout.</summary>
    public decimal CostRate { get; set; }
    /// <summary>
    /// A money amount taken off the whole line, not per unit: Qty 3 at SaleRate 12.50 with Discount
    /// 2 gives Amount 37.50 - 2 = 35.50.
    /// </summary>
    public decimal Discount { get; set; }
    /// <summary>Free goods added by a buy-get promotion (rate 0).</summary>
    public bool IsAutoPromotionLine { get; set; }
    /// <summary>Line net: quantity times rate less the line discount.</summary>
    public decimal Amount => Math.Round(Qty * SaleRate - Discount, 2);
}

public class SaleRequest
{
    /// <summary>
    /// Starts as an empty list, never null, so callers can add lines at once.
    /// </summary>
    public List<CartLine> Lines { get; set; } = new List<CartLine>();
    /// <summary>Set when a held sale is being completed through Checkout.</summary>
    public int? HeldSaleId { get; set; }
    public int? CustomerId { get; set; }
    public int? UserId { get; set; }
    public int? CounterId { get; set; }
    /// <summary>
    /// Defaults to Final, the same stored value (1) as Completed and Active.
    /// </summary>
    public SaleStatus Status { get; set; } = SaleStatus.Final;
    public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
    /// <summary>
    /// A sale-level discount, held apart from the Discount on each CartLine.
    /// </summary>
    public decimal Discount { get; set; }
    /// <summary>Only read by CompleteHeldSale; Checkout works VAT out itself.</summary>
    public decimal Vat { get; set; }
    public decimal Paid { get; set; }
    /// <summary>
    /// Decimal, so a fractional number of points can be asked for.
    /// </summary>
    public decimal LoyaltyPointsToRedeem { get; set; }
}

/// <summary>A GRN (purchase) or a vendor return; InvoiceNo is the return number for the latter.</summary>
public class PurchaseRequest
{
    public List<PurchaseLine> Lines { get; set; } = new List<PurchaseLine>();
    public int? SupplierId { get; set; }
    public string? InvoiceNo { get; set; }
    /// <summary>
    /// Set from the clock when the request object is created, not when it is saved.
    /// </summary>
    public DateTime PurchaseDate { get; set; } = DateTime.Now;
    public int? UserId { get; set; }
    public string? Remarks { get; set; }
}

public class PurchaseLine
{
    public int ItemId { get; set; }
    public string ItemName { get; set; } = "";
    /// <summary>
    /// Both optional, for items bought without a batch number or expiry date.
    /// </summary>
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal BuyPrice { get; set; }
    /// <summary>
    /// Math.Round on a decimal rounds midpoints to even: Qty 2.5 at BuyPrice 3.333 gives 8.3325,
    /// which becomes 8.33, and an exact 0.125 would become 0.12, not 0.13.
    /// </summary>
    public decimal Amount => Math.Round(Qty * BuyPrice, 2);
}

public class StockRow
{
    public int ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public decimal Opening { get; set; }
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    public decimal Balance { get; set; }
    public decimal MinStock { get; set; }
}

public class StockPageResult
{
    /// <summary>
    /// Total, Page and PageSize describe the paging of the query; Rows holds the rows for that
    /// page.
    /// </summary>
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<StockRow> Rows { get; set; } = new List<StockRow>();
}

public class LedgerRow
{
    public DateTime Date { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    /// <summary>
    /// Plain text here, not the TransactionType enum, so the ledger row carries the type as a
    /// string.
    /// </summary>
    public string TransactionType { get; set; } = "";
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    public string Remarks { get; set; } = "";
}

public class LedgerPageResult
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<LedgerRow> Rows { get; set; } = new List<LedgerRow>();
}

/// <summary>Dashboard figures; also sent as JSON from the shop server to LAN counters.</summary>
public class DashboardSnapshot
{
    /// <summary>
    /// Sent to LAN counters as JSON, so renaming or removing a property changes what a counter
    /// reads.
    /// </summary>
    public decimal TodaySales { get; set; }
    public int TodayInvoices { get; set; }
    public decimal MonthSales { get; set; }
    public decimal MonthProfit { get; set; }
    public decimal MonthProfitAfterExpense { get; set; }
    public int ActiveItems { get; set; }
    public int LowStockCount { get; set; }
    public int ExpiringCount { get; set; }
    public int LicenseDaysLeft { get; set; }
    public decimal Receivable { get; set; }
    public decimal Payable { get; set; }
}

public class ExpiryRow
{
    public string ItemName { get; set; } = "";
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
}

public class GrnImportResult
{
    /// <summary>
    /// Holds PurchaseLine rows, the same line type that PurchaseRequest carries; Errors lists the
    /// problems found, and LinesAdded and Skipped give the counts.
    /// </summary>
    public List<PurchaseLine> Lines { get; set; } = new List<PurchaseLine>();
    public List<string> Errors { get; set; } = new List<string>();
    public int LinesAdded { get; set; }
    public int Skipped { get; set; }
}

public class MonthlySalesRow
{
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; }
    public string CustomerName { get; set; } = "";
    public decimal GrandTotal { get; set; }
}

public class MonthlySalesPageResult
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// MonthTotal is its own figure, apart from the GrandTotal of each row in Rows.
    /// </summary>
    public decimal MonthTotal { get; set; }
    public List<MonthlySalesRow> Rows { get; set; } = new List<MonthlySalesRow>();
}

public class MonthlyExpenseRow
{
    public string RefNo { get; set; } = "";
    public DateTime ExpenseDate { get; set; }
    public string Title { get; set; } = "";
    public string Remarks { get; set; } = "";
    public decimal Amount { get; set; }
}

public class MonthlyExpensePageResult
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public decimal MonthTotal { get; set; }
    public List<MonthlyExpenseRow> Rows { get; set; } = new List<MonthlyExpenseRow>();
}

public class ProfitLossResult
{
    public string Period { get; set; } = "";
    public decimal TotalSales { get; set; }
    public decimal SalesReturn { get; set; }
    public decimal NetSales { get; set; }
    public decimal CostOfGoodsSold { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal Expenses { get; set; }
    public decimal NetProfit { get; set; }
}

/// <summary>A customer (receivable) or supplier (payable) with an outstanding balance.</summary>
public class DueParty
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Mobile { get; set; }
    public decimal Due { get; set; }
}

/// <summary>One recent sale, purchase or tailor order shown on a party's due card.</summary>
public class DueTransactionCard
{
    public string InvoiceNo { get; set; } = "";
    public string Kind { get; set; } = "";
    public DateTime Date { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public decimal Paid { get; set; }
    public decimal Balance { get; set; }
    public List<DueTransactionItem> Items { get; set; } = new List<DueTransactionItem>();
}

public class DueTransactionItem
{
    public string ItemName { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}
