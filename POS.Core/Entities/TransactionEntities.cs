/*
 * Transaction records: purchases, sales and their returns, each a header with a list of detail
 * lines, plus the stock ledger, supplier payments, customer receipts and expenses. Every dated
 * record sets its date to the local DateTime.Now when the object is built. Detail lines carry an
 * optional ItemBatchId, so a line can name a batch or leave it empty. Amounts and totals are
 * stored as given rather than computed by these types.
 */
using System.ComponentModel.DataAnnotations;
using POS.Core.Enums;

namespace POS.Core.Entities;

public class Purchase
{
    public int PurchaseId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime PurchaseDate { get; set; } = DateTime.Now;
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int? UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public string? Remarks { get; set; }
    public List<PurchaseDetail> Details { get; set; } = new List<PurchaseDetail>();
}

public class PurchaseDetail
{
    public int PurchaseDetailId { get; set; }
    public int PurchaseId { get; set; }
    public Purchase? Purchase { get; set; }
    public int ItemId { get; set; }
    /// <summary>
    /// null! declares Item as non-null without giving it a value, so a new line has Item null until
    /// it is assigned; ItemId is the stored link.
    /// </summary>
    public Item Item { get; set; } = null!;
    /// <summary>
    /// ItemBatchId is optional; BatchNo and ExpiryDate are also kept on the line itself.
    /// </summary>
    public int? ItemBatchId { get; set; }
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Qty { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal Amount { get; set; }
}

public class Sale
{
    public int SaleId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime SaleDate { get; set; } = DateTime.Now;
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public int? UserId { get; set; }
    public User? User { get; set; }
    public int? CounterId { get; set; }
    public Counter? Counter { get; set; }
    /// <summary>
    /// Totals are stored fields; nothing in this type recomputes GrandTotal from SubTotal, Discount
    /// and Vat.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Vat { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal Paid { get; set; }
    public decimal ChangeAmount { get; set; }
    public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Cash;
    /// <summary>
    /// A sale built without setting a status counts as Final.
    /// </summary>
    public SaleStatus Status { get; set; } = SaleStatus.Final;
    /// <summary>
    /// Loyalty figures for this sale, held as decimals like the points in LoyaltyPointEntry.
    /// </summary>
    public decimal LoyaltyPointsEarned { get; set; }
    public decimal LoyaltyPointsRedeemed { get; set; }
    public decimal LoyaltyRedeemAmount { get; set; }
    public List<SaleDetail> Details { get; set; } = new List<SaleDetail>();
}

public class SaleDetail
{
    public int SaleDetailId { get; set; }
    public int SaleId { get; set; }
    public Sale? Sale { get; set; }
    public int ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal SaleRate { get; set; }
    /// <summary>
    /// CostRate is held on the line, so later changes to Item.BuyPrice do not change the cost
    /// recorded here.
    /// </summary>
    public decimal CostRate { get; set; }
    public decimal Discount { get; set; }
    public decimal Amount { get; set; }
    public decimal Profit { get; set; }
    public string? LineDescription { get; set; }
}

/// <summary>Stock ledger row: QtyIn/QtyOut per item; ReferenceId points at the sale, purchase or return.</summary>
public class StockTransaction
{
    // The callers (ledger paging, LAN and cloud sync) name the key TransactionId.
    [Key]
    public int TransactionId { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public int ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public int? ItemBatchId { get; set; }
    public TransactionType TransactionType { get; set; }
    public int? ReferenceId { get; set; }
    /// <summary>
    /// Read as a ledger, an item's stock is the sum of QtyIn minus QtyOut; for example, rows of 10
    /// in and 3 out leave 7.
    /// </summary>
    public decimal QtyIn { get; set; }
    public decimal QtyOut { get; set; }
    public decimal Rate { get; set; }
    public string? Remarks { get; set; }
}

public class SaleReturn
{
    public int SaleReturnId { get; set; }
    public string ReturnNo { get; set; } = "";
    public DateTime ReturnDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Nullable, so a return can be recorded without naming a sale.
    /// </summary>
    public int? SaleId { get; set; }
    public Sale? Sale { get; set; }
    public int? UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public List<SaleReturnDetail> Details { get; set; } = new List<SaleReturnDetail>();
}

public class SaleReturnDetail
{
    public int SaleReturnDetailId { get; set; }
    public int SaleReturnId { get; set; }
    public int ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>Goods sent back to a supplier, either against a purchase or as a free vendor return.</summary>
public class PurchaseReturn
{
    public int PurchaseReturnId { get; set; }
    public string ReturnNo { get; set; } = "";
    public DateTime ReturnDate { get; set; } = DateTime.Now;
    /// <summary>
    /// PurchaseId is null for a free vendor return; SupplierId on the header still names the
    /// supplier in that case.
    /// </summary>
    public int? PurchaseId { get; set; }
    public Purchase? Purchase { get; set; }
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public int? UserId { get; set; }
    public decimal TotalAmount { get; set; }
    public List<PurchaseReturnDetail> Details { get; set; } = new List<PurchaseReturnDetail>();
}

public class PurchaseReturnDetail
{
    public int PurchaseReturnDetailId { get; set; }
    public int PurchaseReturnId { get; set; }
    public int ItemId { get; set; }
    public Item Item { get; set; } = null!;
    public int? ItemBatchId { get; set; }
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>Money paid to a supplier.</summary>
public class Payment
{
    public int PaymentId { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
    public int? UserId { get; set; }
}

/// <summary>Money received from a customer.</summary>
public class Receipt
{
    public int ReceiptId { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
    public int? UserId { get; set; }
}

/// <summary>
/// Unlike Payment and Receipt, an expense has no user or party link.
/// </summary>
public class Expense
{
    public int ExpenseId { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public string Title { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Remarks { get; set; }
}
