/*
 * Records point-of-sale sales, held sales and returns, each public method working on its own
 * short-lived Entity Framework context from the factory. Checkout checks stock, then either reuses
 * a held sale or creates one with a fresh invoice number. It builds the detail lines, applies
 * loyalty, and works out discount, VAT, totals and change. It saves in stages inside one
 * transaction (sale, loyalty ledger, stock-out, audit log), commits, then queues an e-invoice.
 * CompleteHeldSale finalizes a held sale from caller-supplied figures, and ReturnSale puts
 * returned stock back into the batches it came from before adjusting loyalty.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class SaleService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// Used to prepare loyalty points on a final sale, write its loyalty ledger, and adjust points
    /// after a return.
    /// </summary>
    private readonly LoyaltyService _loyalty;

    public SaleService(IDbContextFactory<PosDbContext> factory, LoyaltyService loyalty)
    {
        _factory = factory;
        _loyalty = loyalty;
    }

    /// <summary>
    /// Lists sales newest first with customer, user and item details, untracked. A from bound
    /// compares the full timestamp, while a to bound covers the whole day it falls on.
    /// </summary>
    public List<Sale> GetSales(DateTime? from = null, DateTime? to = null, SaleStatus? status = null)
    {
        using var db = _factory.CreateDbContext();
        var query = db.Sales.AsNoTracking().Include(x => x.Customer).Include(x => x.User).Include(x => x.Details).ThenInclude(x => x.Item).AsQueryable();

        if (from.HasValue)
            query = query.Where(x => x.SaleDate >= from.Value);

        // The upper bound is midnight after the to date, so a to value at any time of day still
        // includes every sale of that day.
        if (to.HasValue)
            query = query.Where(x => x.SaleDate < to.Value.Date.AddDays(1));

        if (status.HasValue)
            query = query.Where(x => x.Status == status);

        // Only the newest 500 matches are returned, so older sales in a wide range are dropped.
        return query.OrderByDescending(x => x.SaleDate).Take(500).ToList();
    }

    public Sale? GetSale(int id)
    {
        using var db = _factory.CreateDbContext();
        // Details are loaded with their item's rack and bin; the result is untracked, so edits to
        // it are never saved by this context.
        return db.Sales.AsNoTracking().Include(x => x.Details).ThenInclude(x => x.Item).ThenInclude(x => x.Rack).Include(x => x.Details).ThenInclude(x => x.Item).ThenInclude(x => x.Bin).Include(x => x.Customer)
            .FirstOrDefault(x => x.SaleId == id);
    }

    public SaleReturn? GetSaleReturn(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.SaleReturns.AsNoTracking().Include(x => x.Sale).ThenInclude(s => s.Customer).Include(x => x.Details).ThenInclude(x => x.Item)
            .FirstOrDefault(x => x.SaleReturnId == id);
    }

    /// <summary>
    /// Returns a failed result with a message, or on success the sale id and invoice number.
    /// Failures before the transaction starts need no rollback.
    /// </summary>
    public ServiceResult Checkout(SaleRequest request)
    {
        if (request.Lines.Count == 0)
            return ServiceResult.Fail("Add at least one item.");

        using var db = _factory.CreateDbContext();
        Sale? heldSale = null;

        // A null or non-positive HeldSaleId means a new sale; otherwise the held sale is loaded
        // tracked so it can be rewritten in place.
        if (request.HeldSaleId is > 0)
        {
            heldSale = db.Sales.Include(x => x.Details).FirstOrDefault(x => x.SaleId == request.HeldSaleId.Value);
            if (heldSale == null)
                return ServiceResult.Fail("Held sale not found.");

            if (heldSale.Status != SaleStatus.Hold)
                return ServiceResult.Fail("This sale is not on hold.");
        }

        // Spans every SaveChanges below, so a validation failure or exception after any of them
        // undoes the earlier saves too.
        using var tx = db.Database.BeginTransaction();
        try
        {
            // First throws when no configuration or company row exists; the outer catch turns that
            // into a failed result.
            var config = db.Configurations.First();
            var company = db.Companies.First();

            // In Counter mode a sale with no counter gets one resolved from the configuration
            // before invoice numbering uses it.
            if (config.SystemMode == SystemMode.Counter && request.CounterId is null)
                request.CounterId = CounterSaleService.ResolveSaleCounterId(db, config);

            // Stock is checked only when it is taken at once on a final sale; held sales skip the
            // check.
            if (config.StockMode == StockMode.Immediate && request.Status == SaleStatus.Final)
            {
                foreach (var line in request.Lines)
                {
                    // A line is checked together with the other lines that take the same stock: all
                    // lines of the item against its total, or the lines of one batch against it.
                    var available = GetAvailableQty(db, line.ItemId, line.ItemBatchId);
                    // Example: two unbatched lines of one item with qty 3 and 4 against 6
                    // available give wanted 7, so the sale fails. An unbatched line also counts
                    // batched lines of the same item.
                    var wanted = request.Lines.Where(x => x.ItemId == line.ItemId
                        && (line.ItemBatchId == null || x.ItemBatchId == line.ItemBatchId)).Sum(x => x.Qty);
                    if (available < wanted)
                    {
                        var item = db.Items.Find(line.ItemId);
                        return ServiceResult.Fail($"Insufficient stock for {item?.ItemName ?? "item"}.");
                    }
                }
            }

            // Gross is the sum of the request's line amounts as given; it is not recomputed from
            // rate and quantity.
            var gross = request.Lines.Sum(x => x.Amount);
            // The requested cash discount is ignored when the company has discounts turned off.
            var cashDiscount = company.DiscountEnabled ? request.Discount : 0m;
            LoyaltyProgram? activeLoyalty = null;
            if (request.Status == SaleStatus.Final)
                activeLoyalty = db.LoyaltyPrograms.AsNoTracking().Where(x => x.IsActive).OrderByDescending(x => x.LoyaltyProgramId).FirstOrDefault();

            Sale sale;

            if (heldSale is not null)
            {
                // The held sale's old lines are deleted and replaced by the request's lines.
                // Loyalty fields are reset so they can be prepared afresh below.
                db.SaleDetails.RemoveRange(heldSale.Details);
                heldSale.Details.Clear();

                // The held sale keeps its invoice number but takes the current time as its sale
                // date.
                heldSale.SaleDate = DateTime.Now;
                heldSale.CustomerId = request.CustomerId;
                heldSale.UserId = request.UserId;
                heldSale.CounterId = request.CounterId;
                heldSale.SubTotal = gross;
                heldSale.LoyaltyPointsEarned = 0;
                heldSale.LoyaltyPointsRedeemed = 0;
                heldSale.LoyaltyRedeemAmount = 0;
                heldSale.PaymentMethod = request.PaymentMethod;
                heldSale.Status = request.Status;
                sale = heldSale;
            }
            else
            {
                // The counter is loaded tracked so NextInvoice can advance its sequence and have
                // it saved with the sale.
                var counter = request.CounterId is int cid
                    ? db.Counters.FirstOrDefault(x => x.CounterId == cid)
                    : null;

                var invoiceNo = NextInvoice(db, company, counter);

                sale = new Sale
                {
                    InvoiceNo = invoiceNo,
                    SaleDate = DateTime.Now,
                    CustomerId = request.CustomerId,
                    UserId = request.UserId,
                    CounterId = request.CounterId,
                    SubTotal = gross,
                    PaymentMethod = request.PaymentMethod,
                    Status = request.Status
                };
                db.Sales.Add(sale);
            }

            foreach (var line in request.Lines)
            {
                // First throws for an unknown item, which rolls the whole checkout back through
                // the outer catch.
                var item = db.Items.First(x => x.ItemId == line.ItemId);
                // The line's cost rate is used when positive, else the item's buy price. An
                // automatically chosen batch below overrides both with its purchase price.
                var costRate = line.CostRate > 0 ? line.CostRate : item.BuyPrice;
                int? batchId = line.ItemBatchId;

                // Standard items sold without a batch take the in-stock batch with the earliest
                // expiry; batches with no expiry come last. With no such batch the line stays
                // unbatched.
                if (batchId is null && item.ItemType == ItemType.Standard)
                {
                    var batch = db.ItemBatches
                        .Where(x => x.ItemId == item.ItemId && x.Qty > 0)
                        .OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue)
                        .FirstOrDefault();

                    batchId = batch?.ItemBatchId;
                    if (batch is not null)
                        costRate = batch.PurchasePrice;
                }

                sale.Details.Add(new SaleDetail
                {
                    ItemId = item.ItemId,
                    ItemBatchId = batchId,
                    Qty = line.Qty,
                    SaleRate = line.SaleRate,
                    CostRate = costRate,
                    Discount = line.Discount,
                    Amount = line.Amount,
                    Profit = Math.Round(line.Qty * (line.SaleRate - costRate) - line.Discount, 2),
                    LineDescription = TrimLineDescription(line.LineDescription)
                });

                // When enabled, a final sale makes each item's sale price equal the last
                // non-negative rate it was sold at.
                if (request.Status == SaleStatus.Final &&
                    company.UpdateSalePriceOnInvoice &&
                    line.SaleRate >= 0 && item.SalePrice != line.SaleRate)
                {
                    item.SalePrice = line.SaleRate;
                }
            }

            if (request.Status == SaleStatus.Final && activeLoyalty is not null)
            {
                // Returns an error message or null; the redemption it prepares reaches the totals
                // through sale.LoyaltyRedeemAmount, read below.
                var loyaltyError = _loyalty.PrepareSaleLoyalty(
                    db, sale, activeLoyalty, cashDiscount, request.LoyaltyPointsToRedeem);
                if (loyaltyError is not null)
                {
                    tx.Rollback();
                    return ServiceResult.Fail(loyaltyError);
                }
            }
            else
            {
                // Asking to redeem points with no active program fails rather than silently
                // ignoring the request.
                if (request.Status == SaleStatus.Final && request.LoyaltyPointsToRedeem > 0)
                {
                    tx.Rollback();
                    return ServiceResult.Fail("Loyalty program is not active.");
                }
                // Held sales and sales without a program carry no loyalty points or redemption.
                sale.LoyaltyPointsEarned = 0;
                sale.LoyaltyPointsRedeemed = 0;
                sale.LoyaltyRedeemAmount = 0;
            }

            // Loyalty redemption is treated as extra discount on top of the cash discount.
            var totalDiscount = cashDiscount + sale.LoyaltyRedeemAmount;
            // VAT applies to the discounted amount, floored at zero. Example: gross 100, discount
            // 10, VAT 15% gives 13.50 and a grand total of 103.50.
            var vat = company.VatEnabled
                ? Math.Round(Math.Max(0, gross - totalDiscount) * company.VatPercent / 100, 2)
                : 0m;

            var grandTotal = Math.Round(gross - totalDiscount + vat, 2);
            // Non-credit payments are recorded as at least the grand total, while credit keeps the
            // actual paid amount. Example: 110 cash against 103.50 gives change 6.50; credit sales
            // always get zero change.
            var paidAmount = request.PaymentMethod == PaymentMethod.Credit
                ? request.Paid
                : Math.Max(request.Paid, grandTotal);
            var change = Math.Max(0, Math.Round(paidAmount - grandTotal, 2));

            sale.Discount = totalDiscount;
            sale.Vat = vat;
            sale.GrandTotal = grandTotal;
            sale.Paid = paidAmount;
            sale.ChangeAmount = request.PaymentMethod == PaymentMethod.Credit ? 0 : change;

            try
            {
                if (config.SystemMode == SystemMode.Counter && request.Status == SaleStatus.Final)
                {
                    // In Counter mode a final sale must be accepted by the server PC before
                    // anything is saved locally; a refusal rolls everything back.
                    var pushError = CounterLanSales.TryPushDraftSale(sale, config);
                    if (pushError is not null)
                    {
                        tx.Rollback();
                        return ServiceResult.Fail(
                            "Cannot complete sale — server PC did not accept it (stock stays correct on server): " + pushError);
                    }
                }

                // This first save assigns SaleId, which the loyalty ledger and stock entries below
                // use as their reference.
                db.SaveChanges();

                if (request.Status == SaleStatus.Final && activeLoyalty is not null &&
                    (sale.LoyaltyPointsEarned > 0 || sale.LoyaltyPointsRedeemed > 0))
                {
                    // A ledger is written only when points were actually earned or redeemed.
                    _loyalty.WriteSaleLedger(db, sale, activeLoyalty);
                    db.SaveChanges();
                }

                // Stock leaves only for final sales and only in stock modes that track it.
                if (request.Status == SaleStatus.Final && config.StockMode.TracksStock())
                {
                    foreach (var detail in sale.Details)
                        ApplyStockOut(db, detail.ItemId, detail.ItemBatchId, detail.Qty, detail.CostRate, sale.SaleId);
                    db.SaveChanges();
                }

                // The audit action tells a hold, a completed held sale and a new completed sale
                // apart, with the invoice number as detail.
                db.AuditLogs.Add(new AuditLog
                {
                    UserId = request.UserId,
                    Action = request.Status == SaleStatus.Hold
                        ? "Sale held"
                        : heldSale is not null
                            ? "Held sale completed"
                            : "Sale completed",
                    Module = "Sale",
                    Details = sale.InvoiceNo
                });
                db.SaveChanges();
                // Only after this commit does the sale become durable; nothing before it is kept
                // on failure.
                tx.Commit();

                // The e-invoice is queued through a separate context and only after commit, so
                // only committed final sales are queued.
                if (request.Status == SaleStatus.Final)
                    new EInvoiceService(_factory).EnqueueCompletedSale(sale.SaleId);

                return ServiceResult.Ok("Sale saved.", sale.SaleId, sale.InvoiceNo);
            }
            catch (Exception ex)
            {
                tx.Rollback();
                return ServiceResult.Fail(RootMessage(ex));
            }
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return ServiceResult.Fail(RootMessage(ex));
        }
    }

    /// <summary>
    /// Finalizes a held sale using the caller's discount, VAT and paid figures as given. Nothing is
    /// recomputed, and there is no stock check, loyalty or transaction; one SaveChanges writes
    /// everything. Example: subtotal 50, discount 5, VAT 2.25 gives a grand total of 47.25.
    /// </summary>
    public ServiceResult CompleteHeldSale(int saleId, SaleRequest payment)
    {
        using var db = _factory.CreateDbContext();
        var sale = db.Sales.Include(x => x.Details).FirstOrDefault(x => x.SaleId == saleId);
        if (sale is null) return ServiceResult.Fail("Held sale not found.");
        if (sale.Status != SaleStatus.Hold) return ServiceResult.Fail("This sale is not on hold.");

        var config = db.Configurations.First();
        sale.PaymentMethod = payment.PaymentMethod;
        sale.Discount = payment.Discount;
        sale.Vat = payment.Vat;
        sale.Paid = payment.Paid;
        sale.GrandTotal = Math.Round(sale.SubTotal - sale.Discount + sale.Vat, 2);
        // Change is not rounded here, unlike in Checkout.
        sale.ChangeAmount = Math.Max(0, sale.Paid - sale.GrandTotal);
        sale.Status = SaleStatus.Final;
        sale.SaleDate = DateTime.Now;

        // The server push happens before saving; on refusal the context is disposed, so none of
        // the changes above are written.
        if (config.SystemMode == SystemMode.Counter)
        {
            var pushError = CounterLanSales.TryPushDraftSale(sale, config);
            if (pushError is not null)
                return ServiceResult.Fail("Cannot complete held sale — server did not accept it: " + pushError);
        }

        // The sale already has its id, so stock-out entries can reference it before the single
        // save.
        if (config.StockMode.TracksStock())
        {
            foreach (var detail in sale.Details)
                ApplyStockOut(db, detail.ItemId, detail.ItemBatchId, detail.Qty, detail.CostRate, sale.SaleId);
        }

        db.SaveChanges();
        // Queued only after the save has succeeded.
        new EInvoiceService(_factory).EnqueueCompletedSale(sale.SaleId);
        return ServiceResult.Ok("Held sale completed.", sale.SaleId, sale.InvoiceNo);
    }

    /// <summary>
    /// Each tuple names an item and a quantity; the result carries the new return's id and number.
    /// </summary>
    public ServiceResult ReturnSale(int saleId, int? userId, IReadOnlyList<(int ItemId, decimal Qty)> lines)
    {
        if (lines.Count == 0)
            return ServiceResult.Fail("Select items to return.");

        using var db = _factory.CreateDbContext();
        var sale = db.Sales.Include(x => x.Details).FirstOrDefault(x => x.SaleId == saleId);
        if (sale is null)
            return ServiceResult.Fail("Sale not found.");

        if (sale.Status != SaleStatus.Final)
            return ServiceResult.Fail("Only completed sales can be returned.");

        // The return number is built from the current local time to the second.
        var ret = new SaleReturn
        {
            ReturnNo = $"SR-{DateTime.Now:yyyyMMddHHmmss}",
            ReturnDate = DateTime.Now,
            SaleId = saleId,
            UserId = userId
        };

        var config = db.Configurations.First();
        // Adds up, per item, what earlier returns of this sale took back; the grouping runs in
        // memory.
        var returnedBefore = db.SaleReturns.Where(r => r.SaleId == saleId).SelectMany(r => r.Details)
            .AsEnumerable().GroupBy(x => x.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        // Includes lines already added to this return, so repeated items in the request
        // accumulate. Example: sold 5, returned before 2, requests of 2 and 2 fail on the second,
        // since 2 + 4 > 5.
        decimal Returned(int itemId) => returnedBefore.GetValueOrDefault(itemId) + ret.Details.Where(x => x.ItemId == itemId).Sum(x => x.Qty);

        foreach (var (itemId, qty) in lines)
        {
            var detail = sale.Details.FirstOrDefault(x => x.ItemId == itemId);
            // Each requested item is matched to the first detail with that ItemId, and its
            // quantity must be positive and, with what was returned before, no more than that
            // line's quantity.
            if (detail is null || qty <= 0 || qty + Returned(itemId) > detail.Qty)
                return ServiceResult.Fail("Invalid return quantity.");

            // Refunds at the original sale rate, rounded to two places.
            ret.Details.Add(new SaleReturnDetail
            {
                ItemId = itemId,
                ItemBatchId = detail.ItemBatchId,
                Qty = qty,
                Rate = detail.SaleRate,
                Amount = Math.Round(qty * detail.SaleRate, 2)
            });

            if (config.StockMode.TracksStock())
            {
                // Stock goes back into the batches the sale took it from, as far as earlier returns
                // left room in each, the rest into the line's batch; a line with no batch is
                // recorded only in the stock ledger.
                var back = new List<(int? BatchId, decimal Qty)>();
                var left = qty;
                if (detail.ItemBatchId is not null)
                    foreach (var g in db.StockTransactions.Where(t => t.ReferenceId == saleId && t.ItemId == itemId && t.ItemBatchId != null
                                 && (t.TransactionType == TransactionType.Sales || t.TransactionType == TransactionType.SalesReturn))
                                 .AsEnumerable().GroupBy(t => t.ItemBatchId))
                    {
                        // Room in a batch is its net sale outflow for this sale minus what came
                        // back. Example: batch sold 3 with 1 already returned gives room for 2.
                        var put = Math.Min(left, g.Sum(t => t.QtyOut - t.QtyIn));
                        if (put <= 0) continue;
                        back.Add((g.Key, put));
                        left -= put;
                    }
                // Whatever no batch has room for goes to the detail's batch, or stays unbatched
                // when it has none.
                if (left > 0) back.Add((detail.ItemBatchId, left));

                foreach (var (batchId, put) in back)
                {
                    db.StockTransactions.Add(new StockTransaction
                    {
                        Date = DateTime.Now,
                        ItemId = itemId,
                        ItemBatchId = batchId,
                        TransactionType = TransactionType.SalesReturn,
                        ReferenceId = saleId,
                        QtyIn = put,
                        Rate = detail.CostRate
                    });
                    // Returned stock is valued at the sale line's cost rate, and a batched return
                    // raises that batch's quantity.
                    if (batchId is int id)
                        db.ItemBatches.First(x => x.ItemBatchId == id).Qty += put;
                }
            }
        }

        // The return total is the sum of its rounded line amounts.
        ret.TotalAmount = ret.Details.Sum(x => x.Amount);

        // The sale becomes Return once this return and the earlier ones cover every line in full.
        var fullyReturned = sale.Details.All(d => Returned(d.ItemId) >= d.Qty);
        // Otherwise the sale stays Final so further partial returns remain possible.
        sale.Status = fullyReturned ? SaleStatus.Return : SaleStatus.Final;

        db.SaleReturns.Add(ret);
        // The return, its details and the stock changes are saved first, so they exist with their
        // ids before loyalty adjustments run.
        db.SaveChanges();

        _loyalty.ApplyReturnAdjustments(db, sale, ret);
        db.SaveChanges();

        return ServiceResult.Ok("Sale returned.", ret.SaleReturnId, ret.ReturnNo);
    }

    /// <summary>
    /// Walks to the innermost exception so a wrapped error reports its underlying cause.
    /// </summary>
    private static string RootMessage(Exception ex)
    {
        while (ex.InnerException is not null)
            ex = ex.InnerException;
        return ex.Message;
    }

    /// <summary>
    /// Builds prefix-yy-machine-seq with a 7-digit sequence. Example: no prefix, no counter and
    /// company sequence 42 gives IN-yy-C1-0000042; counter 3 without a code uses C3. It advances
    /// the stored sequence, which the caller's save persists.
    /// </summary>
    private static string NextInvoice(PosDbContext db, Company company, Counter? counter)
    {
        var prefix = string.IsNullOrWhiteSpace(company.InvoicePrefix)
            ? "IN"
            : company.InvoicePrefix.Trim();
        // Two-digit year from the local clock.
        var year = int.Parse(DateTime.Now.ToString("yy"));

        var machine = counter?.InvoiceCode;
        if (string.IsNullOrWhiteSpace(machine))
            machine = counter is null ? "C1" : $"C{counter.CounterId}";

        if (counter is not null)
        {
            // A counter's sequence restarts at 1 in a new year; the company-wide sequence has no
            // such reset.
            if (counter.InvoiceYear != year)
            {
                counter.InvoiceYear = year;
                counter.NextInvoiceNo = 1;
            }

            if (string.IsNullOrWhiteSpace(counter.InvoiceCode))
                counter.InvoiceCode = machine;
        }
        // Every existing invoice number is loaded so taken numbers are skipped. Example: sequence
        // 7 with 7 and 8 taken yields 8's successor 9 and stores 10.
        var existing = db.Sales.AsNoTracking().Select(x => x.InvoiceNo).ToHashSet();

        // A stored sequence of zero or less starts at 1.
        var seq = Math.Max(counter?.NextInvoiceNo ?? company.NextInvoiceNo, 1);

        string invoice;
        do
        {
            invoice = $"{prefix}-{year:D2}-{machine}-{seq:0000000}";
            seq++;
        } while (existing.Contains(invoice));

        if (counter is not null)
            counter.NextInvoiceNo = seq;
        else
        {
            // The company prefix is stored in its trimmed or defaulted form.
            company.InvoicePrefix = prefix;
            company.NextInvoiceNo = seq;
        }

        return invoice;
    }

    /// <summary>
    /// For a batch, returns that batch's quantity, or 0 when it does not exist. Otherwise it uses
    /// the item's batch total when positive, else ledger in minus out; sums run in memory.
    /// </summary>
    private static decimal GetAvailableQty(PosDbContext db, int itemId, int? batchId)
    {
        if (batchId is int id)
            return db.ItemBatches.Where(x => x.ItemBatchId == id).Select(x => x.Qty).FirstOrDefault();

        var fromBatches = db.ItemBatches.Where(x => x.ItemId == itemId).Select(x => x.Qty).ToList().Sum();
        if (fromBatches > 0)
            return fromBatches;

        var ledgerIn = db.StockTransactions.Where(x => x.ItemId == itemId).Select(x => x.QtyIn).ToList().Sum();
        var ledgerOut = db.StockTransactions.Where(x => x.ItemId == itemId).Select(x => x.QtyOut).ToList().Sum();
        return ledgerIn - ledgerOut;
    }

    private static void ApplyStockOut(
        PosDbContext db,
        int itemId,
        int? batchId,
        decimal qty,
        decimal rate,
        int saleId)
    {
        // The batch quantity is reduced only when the batch exists, but a Sales ledger entry is
        // always written. What the batch lacks comes out of the item's other in-stock batches,
        // earliest expiry first, each with its own ledger entry.
        if (batchId is int id)
        {
            var batch = db.ItemBatches.FirstOrDefault(x => x.ItemBatchId == id);
            if (batch is not null)
            {
                // Example: the batch holds 2, qty 5, and other batches hold 2 and 4. The first
                // gives 2, the second gives 1, qty becomes 2 and the batch drops to 0. If the
                // others run out, the batch goes negative.
                if (batch.Qty < qty)
                    foreach (var other in db.ItemBatches.Where(x => x.ItemId == itemId && x.ItemBatchId != id && x.Qty > 0)
                                 .OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue).ToList())
                    {
                        var take = Math.Min(other.Qty, qty - Math.Max(0, batch.Qty));
                        if (take <= 0) break;
                        other.Qty -= take;
                        qty -= take;
                        db.StockTransactions.Add(new StockTransaction
                        {
                            Date = DateTime.Now, ItemId = itemId, ItemBatchId = other.ItemBatchId,
                            TransactionType = TransactionType.Sales, ReferenceId = saleId, QtyOut = take, Rate = rate
                        });
                    }
                batch.Qty -= qty;
            }
        }

        // Records the remainder against the requested batch, or unbatched when none was given.
        db.StockTransactions.Add(new StockTransaction
        {
            Date = DateTime.Now,
            ItemId = itemId,
            ItemBatchId = batchId,
            TransactionType = TransactionType.Sales,
            ReferenceId = saleId,
            QtyOut = qty,
            Rate = rate
        });
    }

    /// <summary>
    /// Blank descriptions become null; others are trimmed and cut to 100 characters.
    /// </summary>
    private static string? TrimLineDescription(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var t = value.Trim();
        return t.Length <= 100 ? t : t[..100];
    }
}
