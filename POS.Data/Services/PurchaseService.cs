/*
 * Records supplier purchases (GRNs), returns against a purchase and standalone vendor returns, and
 * moves GRN lines to and from CSV. Each public method opens and disposes its own context from the
 * factory, so calls share no state. Saving methods add Purchase or PurchaseReturn stock
 * transactions and change batch quantities. Those rows are saved first and then stamped with the
 * new document's id. Vendor returns draw down batches through ConsumeStock, earliest expiry first.
 * The CSV import only builds PurchaseLine objects and saves nothing; SavePurchase must be called
 * afterwards to record them.
 */
using System.Globalization;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace POS.Data.Services
{
    public sealed class PurchaseService
    {
        /// <summary>
        /// Each method creates a short-lived context from this factory, so no tracked entities
        /// carry over between calls.
        /// </summary>
        private readonly IDbContextFactory<PosDbContext> _factory;

        public PurchaseService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

        /// <summary>
        /// Returns at most the 500 newest purchases, with supplier, detail lines and their items
        /// loaded for display.
        /// </summary>
        public List<Purchase> GetPurchases(DateTime? from = null, DateTime? to = null)
        {
            using var db = _factory.CreateDbContext();
            var q = db.Purchases.AsNoTracking().Include(x => x.Supplier).Include(x => x.Details).ThenInclude(x => x.Item).AsQueryable();
            if (from.HasValue) q = q.Where(x => x.PurchaseDate >= from.Value);
            // The upper bound is midnight at the start of the day after to, so any time value for
            // to still includes that whole day. The lower bound from is used as given, time
            // included.
            if (to.HasValue) q = q.Where(x => x.PurchaseDate < to.Value.Date.AddDays(1));
            return q.OrderByDescending(x => x.PurchaseDate).Take(500).ToList();
        }

        public Purchase? GetPurchase(int id)
        {
            using var db = _factory.CreateDbContext();
            return db.Purchases.AsNoTracking().Include(x => x.Supplier).Include(x => x.Details).ThenInclude(x => x.Item).FirstOrDefault(x => x.PurchaseId == id);
        }

        // Vendor returns (goods sent back to supplier)
        public List<PurchaseReturn> GetPurchaseReturns(DateTime? from = null, DateTime? to = null)
        {
            // Same window and 500-row limit as GetPurchases, applied to return dates.
            using var db = _factory.CreateDbContext();
            var q = PurchaseReturnQuery(db);
            if (from.HasValue) q = q.Where(x => x.ReturnDate >= from.Value);
            if (to.HasValue) q = q.Where(x => x.ReturnDate < to.Value.Date.AddDays(1));
            return q.OrderByDescending(x => x.ReturnDate).Take(500).ToList();
        }

        /// <summary>
        /// Unlike GetPurchases this has no row limit and loads only the supplier, not detail lines.
        /// </summary>
        public List<Purchase> ExportPurchases(DateTime from, DateTime to)
        {
            using var db = _factory.CreateDbContext();
            return db.Purchases.AsNoTracking().Include(x => x.Supplier)
                .Where(x => x.PurchaseDate >= from && x.PurchaseDate < to.Date.AddDays(1))
                .OrderByDescending(x => x.PurchaseDate)
                .ToList();
        }

        public List<PurchaseReturn> ExportPurchaseReturns(DateTime from, DateTime to)
        {
            using var db = _factory.CreateDbContext();
            return PurchaseReturnQuery(db).Where(x => x.ReturnDate >= from && x.ReturnDate < to.Date.AddDays(1))
                .OrderByDescending(x => x.ReturnDate).ToList();
        }

        public PurchaseReturn? GetPurchaseReturn(int id)
        {
            using var db = _factory.CreateDbContext();
            return PurchaseReturnQuery(db).FirstOrDefault(x => x.PurchaseReturnId == id);
        }

        /// <summary>
        /// Shared include set for every return read. The linked Purchase may be null because
        /// SaveVendorReturn never sets PurchaseId, hence the null-forgiving operator.
        /// </summary>
        private static IQueryable<PurchaseReturn> PurchaseReturnQuery(PosDbContext db) =>
            db.PurchaseReturns.AsNoTracking()
                .Include(x => x.Supplier)
                .Include(x => x.Purchase).ThenInclude(p => p!.Supplier)
                .Include(x => x.Details).ThenInclude(d => d.Item);

        /// <summary>
        /// Saves a GRN in one database transaction: optional new batch per line, a detail line, an
        /// optional buy-price update and a stock-in transaction per line, then the purchase itself.
        /// </summary>
        public ServiceResult SavePurchase(PurchaseRequest request)
        {
            if (request.Lines.Count == 0) return ServiceResult.Fail("Add at least one item.");
            if (request.SupplierId is not > 0) return ServiceResult.Fail("Select a supplier.");
            using var db = _factory.CreateDbContext();
            // First() throws if the Configurations or Companies table is empty.
            var config = db.Configurations.First();
            var company = db.Companies.First();
            if (!config.StockMode.TracksStock())
                return ServiceResult.Fail("Purchase is available only when stock is tracked.");

            // Every SaveChanges below runs inside this transaction. An exception such as a missing
            // item in the line loop disposes it uncommitted, which rolls back batches already
            // saved.
            using var tx = db.Database.BeginTransaction();
            // Without an invoice number one is built from the current time to the second, so two
            // GRNs in the same second get the same number.
            var purchase = new Purchase
            {
                InvoiceNo = string.IsNullOrWhiteSpace(request.InvoiceNo) ? $"GRN-{DateTime.Now:yyyyMMddHHmmss}" : request.InvoiceNo.Trim(),
                PurchaseDate = request.PurchaseDate,
                SupplierId = request.SupplierId,
                UserId = request.UserId,
                Remarks = request.Remarks,
                TotalAmount = request.Lines.Sum(x => x.Amount)
            };

            foreach (var line in request.Lines)
            {
                // First throws when the line's item id does not exist, which aborts the whole GRN.
                var item = db.Items.First(x => x.ItemId == line.ItemId);
                int? batchId = null;
                // Service items never get a batch. Other items get one only when the line has a
                // batch number or an expiry, with a time-based batch number when only the expiry
                // is given.
                if (item.ItemType != ItemType.Service && (!string.IsNullOrWhiteSpace(line.BatchNo) || line.ExpiryDate.HasValue))
                {
                    var batch = new ItemBatch
                    {
                        ItemId = item.ItemId,
                        BatchNo = string.IsNullOrWhiteSpace(line.BatchNo) ? $"B{DateTime.Now:yyMMddHHmmss}" : line.BatchNo.Trim(),
                        ExpiryDate = line.ExpiryDate,
                        PurchasePrice = line.BuyPrice,
                        SalePrice = item.SalePrice,
                        Qty = line.Qty
                    };
                    db.ItemBatches.Add(batch);
                    // The batch is saved at once so that its generated ItemBatchId can be copied
                    // onto the detail and stock transaction below. If a later step throws, the
                    // transaction is rolled back, so no rows stay saved without their purchase.
                    db.SaveChanges();
                    batchId = batch.ItemBatchId;
                }

                // The detail keeps the line's BatchNo as entered, so with a generated batch number
                // the detail holds null or blank and only ItemBatchId links it.
                purchase.Details.Add(new PurchaseDetail
                {
                    ItemId = item.ItemId,
                    ItemBatchId = batchId,
                    BatchNo = line.BatchNo,
                    ExpiryDate = line.ExpiryDate,
                    Qty = line.Qty,
                    BuyPrice = line.BuyPrice,
                    Amount = line.Amount
                });

                // The item is tracked, so this change is saved with the purchase. If one item
                // appears on several lines, the last line's price is kept.
                if (company.UpdateBuyPriceOnGrn) item.BuyPrice = line.BuyPrice;

                db.StockTransactions.Add(new StockTransaction
                {
                    Date = request.PurchaseDate,
                    ItemId = item.ItemId,
                    ItemBatchId = batchId,
                    TransactionType = TransactionType.Purchase,
                    QtyIn = line.Qty,
                    Rate = line.BuyPrice
                });
            }

            // Saving the purchase produces PurchaseId, which the stock transactions need as their
            // ReferenceId and which is why two saves are needed before the commit.
            db.Purchases.Add(purchase);
            db.SaveChanges();
            // Only the Purchase stock transactions added above are stamped with this purchase's id.
            // Rows with a null ReferenceId saved elsewhere are left alone.
            foreach (var st in db.StockTransactions.Local.Where(x => x.ReferenceId == null && x.TransactionType == TransactionType.Purchase).ToList())
                st.ReferenceId = purchase.PurchaseId;
            db.SaveChanges();
            tx.Commit();
            return ServiceResult.Ok("Purchase / GRN saved.", purchase.PurchaseId, purchase.InvoiceNo);
        }

        /// <summary>
        /// Returns goods against one saved purchase. Each line is validated against remaining
        /// purchased quantity, and stock-out transactions plus batch reductions are saved in a
        /// single SaveChanges.
        /// </summary>
        public ServiceResult ReturnPurchase(int purchaseId, int? userId, IReadOnlyList<(int ItemId, decimal Qty)> lines)
        {
            using var db = _factory.CreateDbContext();
            // Tracked load with details, because batch and rate for each returned item are taken
            // from those details.
            var purchase = db.Purchases.Include(x => x.Details).FirstOrDefault(x => x.PurchaseId == purchaseId);
            if (purchase is null) return ServiceResult.Fail("Purchase not found.");
            // Both number and date come from the clock, not the caller.
            var pr = new PurchaseReturn
            {
                ReturnNo = $"PR-{DateTime.Now:yyyyMMddHHmmss}",
                ReturnDate = DateTime.Now,
                PurchaseId = purchaseId,
                SupplierId = purchase.SupplierId,
                UserId = userId
            };
            foreach (var (itemId, qty) in lines)
            {
                // For an item with several detail lines, batch and rate come from the first detail
                // found.
                var d = purchase.Details.FirstOrDefault(x => x.ItemId == itemId);
                // The check runs per line before anything is saved, so one bad line rejects the
                // whole return. A line may take back at most what is left of the item on the
                // purchase after earlier returns against it and earlier lines of this return.
                var left = purchase.Details.Where(x => x.ItemId == itemId).Sum(x => x.Qty) - pr.Details.Where(x => x.ItemId == itemId).Sum(x => x.Qty)
                    - db.PurchaseReturns.Where(x => x.PurchaseId == purchaseId).SelectMany(x => x.Details).Where(x => x.ItemId == itemId).Select(x => x.Qty).ToList().Sum();
                // Example: 10 bought, 4 returned earlier and 3 already on an earlier line of this
                // return give left = 3, so a line asking for 4 fails. A failure returns before
                // SaveChanges, so nothing from earlier lines is stored.
                if (d is null || qty <= 0 || qty > left) return ServiceResult.Fail("Invalid return quantity.");
                // Decimal Math.Round defaults to banker's rounding, so 2.5 × 3.33 = 8.325 gives
                // 8.32.
                pr.Details.Add(new PurchaseReturnDetail
                {
                    ItemId = itemId,
                    ItemBatchId = d.ItemBatchId,
                    Qty = qty,
                    Rate = d.BuyPrice,
                    Amount = Math.Round(qty * d.BuyPrice, 2)
                });
                // ReferenceId is the purchase id, not this return's id, and is set here so the
                // later stamping in SaveVendorReturn never matches these rows.
                db.StockTransactions.Add(new StockTransaction
                {
                    Date = DateTime.Now,
                    ItemId = itemId,
                    ItemBatchId = d.ItemBatchId,
                    TransactionType = TransactionType.PurchaseReturn,
                    ReferenceId = purchaseId,
                    QtyOut = qty,
                    Rate = d.BuyPrice
                });
                // Only batched details reduce a batch. The tracked batch change is saved with the
                // return.
                if (d.ItemBatchId.HasValue)
                {
                    var b = db.ItemBatches.First(x => x.ItemBatchId == d.ItemBatchId.Value);
                    b.Qty -= qty;
                }
            }
            pr.TotalAmount = pr.Details.Sum(x => x.Amount);
            db.PurchaseReturns.Add(pr);
            db.SaveChanges();
            return ServiceResult.Ok("Purchase returned.", pr.PurchaseReturnId, pr.ReturnNo);
        }

        /// <summary>
        /// Sends stock back to a supplier without linking a purchase. Each line's quantity is taken
        /// from batches, or from the ledger when the item has none, and one detail and one
        /// stock-out row are written per batch slice.
        /// </summary>
        public ServiceResult SaveVendorReturn(PurchaseRequest request)
        {
            if (request.Lines.Count == 0) return ServiceResult.Fail("Add at least one item.");
            if (request.SupplierId is not > 0) return ServiceResult.Fail("Select a supplier.");
            using var db = _factory.CreateDbContext();
            var config = db.Configurations.First();
            if (!config.StockMode.TracksStock())
                return ServiceResult.Fail("Vendor return is available only when stock is tracked.");

            // The request's InvoiceNo and PurchaseDate serve as return number and return date, and
            // PurchaseId stays unset.
            var pr = new PurchaseReturn
            {
                ReturnNo = string.IsNullOrWhiteSpace(request.InvoiceNo) ? $"PR-{DateTime.Now:yyyyMMddHHmmss}" : request.InvoiceNo.Trim(),
                ReturnDate = request.PurchaseDate,
                SupplierId = request.SupplierId,
                UserId = request.UserId
            };

            foreach (var line in request.Lines)
            {
                // Any failing line returns before SaveChanges and the context is disposed, so
                // batch quantities already reduced for earlier lines are discarded too.
                if (line.Qty <= 0) return ServiceResult.Fail("Return quantity must be greater than zero.");
                var item = db.Items.FirstOrDefault(x => x.ItemId == line.ItemId);
                if (item is null) return ServiceResult.Fail("Item not found.");

                // ConsumeStock reduces tracked batch quantities in memory. A later line for the
                // same item reloads the same tracked instances and so sees what earlier lines
                // already took.
                var consumed = ConsumeStock(db, item.ItemId, line.Qty, line.BatchNo);
                if (consumed is null) return ServiceResult.Fail($"Insufficient stock to return {item.ItemName}.");

                // A line spread over two batches becomes two details and two stock transactions,
                // all priced at the line's BuyPrice.
                foreach (var (batchId, qty) in consumed)
                {
                    pr.Details.Add(new PurchaseReturnDetail
                    {
                        ItemId = item.ItemId,
                        ItemBatchId = batchId,
                        Qty = qty,
                        Rate = line.BuyPrice,
                        Amount = Math.Round(qty * line.BuyPrice, 2)
                    });
                    db.StockTransactions.Add(new StockTransaction
                    {
                        Date = request.PurchaseDate,
                        ItemId = item.ItemId,
                        ItemBatchId = batchId,
                        TransactionType = TransactionType.PurchaseReturn,
                        QtyOut = qty,
                        Rate = line.BuyPrice
                    });
                }
            }

            // The total is the sum of the rounded slice amounts, not line quantity times price.
            pr.TotalAmount = pr.Details.Sum(x => x.Amount);
            db.PurchaseReturns.Add(pr);
            db.SaveChanges();
            // As in SavePurchase, only the PurchaseReturn stock transactions added above are
            // stamped with this return's id. ReturnPurchase sets ReferenceId to the purchase id up
            // front, so its rows are never matched here.
            foreach (var st in db.StockTransactions.Local.Where(x => x.ReferenceId == null && x.TransactionType == TransactionType.PurchaseReturn).ToList())
                st.ReferenceId = pr.PurchaseReturnId;
            db.SaveChanges();
            return ServiceResult.Ok("Vendor return saved. Supplier due updated.", pr.PurchaseReturnId, pr.ReturnNo);
        }

        /// <summary>
        /// Plans how qty of an item leaves stock and returns (batch id, quantity) slices, or null
        /// when there is not enough. Batch quantities are reduced on tracked entities and are saved
        /// only when the caller saves.
        /// </summary>
        private static List<(int? BatchId, decimal Qty)>? ConsumeStock(PosDbContext db, int itemId, decimal qty, string? batchNo)
        {
            var result = new List<(int? BatchId, decimal Qty)>();
            decimal remaining = qty;

            // Loaded with tracking, so the Qty > 0 filter and the sums below run on in-memory
            // values, including reductions made earlier on the same context.
            var batches = db.ItemBatches.Where(x => x.ItemId == itemId).ToList();
            if (batches.Count > 0)
            {
                // Batches without an expiry sort last. Example: A with 3 expiring first and B with
                // 5 and no expiry, asking 6, gives slices (A, 3) and (B, 3).
                IEnumerable<ItemBatch> ordered = batches
                    .Where(x => x.Qty > 0)
                    .OrderBy(x => x.ExpiryDate ?? DateTime.MaxValue);

                // A named batch restricts the draw to batches whose number matches after trimming,
                // ignoring case, and they must hold the full quantity between them.
                if (!string.IsNullOrWhiteSpace(batchNo))
                {
                    var picked = batches.Where(x => string.Equals((x.BatchNo ?? "").Trim(), batchNo.Trim(), StringComparison.OrdinalIgnoreCase) && x.Qty > 0).ToList();
                    if (picked.Count == 0 || picked.Sum(x => x.Qty) < qty) return null;
                    ordered = picked;
                }
                else if (batches.Sum(x => x.Qty) < qty)
                {
                    return null;
                }

                // Taking min(batch, remaining) from each batch in order keeps every batch at zero
                // or above and stops once remaining reaches zero.
                foreach (var batch in ordered)
                {
                    if (remaining <= 0) break;
                    var take = Math.Min(batch.Qty, remaining);
                    if (take <= 0) continue;
                    batch.Qty -= take;
                    remaining -= take;
                    result.Add((batch.ItemBatchId, take));
                }
                // Null here means the positive batches together could not cover the quantity.
                return remaining <= 0 ? result : null;
            }

            // Items with no batch rows are checked against the ledger balance of all saved stock
            // transactions (in minus out) and come back as one unbatched slice.
            var stock = db.StockTransactions.Where(x => x.ItemId == itemId)
                .Select(x => x.QtyIn - x.QtyOut).ToList().Sum();
            if (stock < qty) return null;
            result.Add((null, qty));
            return result;
        }

        /// <summary>
        /// Header row plus one sample row, in the column order that ImportGrnLinesFromCsv reads.
        /// </summary>
        public string GrnCsvTemplate() =>
            CsvFile.Write(CsvFile.GrnHeaders, new[] { new[] { "SAMPLE01", "8800001", "Sample item (delete this row)", "BATCH1", "12/2026", "10", "50.00" } });

        /// <summary>
        /// Pre-fills a GRN sheet for one supplier. Batch, expiry and qty stay blank, and the import
        /// skips a row with blank Qty until it is filled in.
        /// </summary>
        public string ExportGrnCsvForSupplier(int supplierId)
        {
            var items = ItemsForSupplier(supplierId);
            // "0.##" with invariant culture writes 50 as "50" and 12.5 as "12.5", with a dot
            // separator.
            var rows = items.Select(x => (IReadOnlyList<string>)new[]
            {
                x.ItemCode ?? "",
                x.Barcode ?? "",
                x.ItemName ?? "",
                "",
                "",
                "",
                x.BuyPrice.ToString("0.##", CultureInfo.InvariantCulture)
            });
            return CsvFile.Write(CsvFile.GrnHeaders, rows);
        }

        /// <summary>
        /// Turns GRN CSV text into PurchaseLine objects for review and SavePurchase. Bad rows are
        /// counted as skipped, and problems that still let a row through are reported as errors.
        /// </summary>
        public GrnImportResult ImportGrnLinesFromCsv(string csvText, int? supplierId = null)
        {
            var result = new GrnImportResult();
            var rows = CsvFile.Read(csvText);
            if (rows.Count == 0)
            {
                result.Errors.Add("CSV has no data rows. Download GRN template first.");
                return result;
            }

            using var db = _factory.CreateDbContext();
            if (!db.Configurations.AsNoTracking().First().StockMode.TracksStock())
            {
                result.Errors.Add("Purchase / GRN needs stock tracking enabled in Configuration.");
                return result;
            }

            // The supplier link only produces a warning. Rows for unlinked items are still
            // imported.
            HashSet<int>? allowedItemIds = null;
            if (supplierId is > 0)
                allowedItemIds = ItemsForSupplier(supplierId.Value).Select(x => x.ItemId).ToHashSet();

            // Only active items can be matched. With duplicate codes, barcodes or names, the first
            // item in each group wins, all compared without case.
            var items = db.Items.AsNoTracking().Where(x => x.IsActive).ToList();
            var byCode = items.Where(x => !string.IsNullOrWhiteSpace(x.ItemCode))
                .GroupBy(x => x.ItemCode!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var byBarcode = items.Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
                .GroupBy(x => x.Barcode!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var byName = items.Where(x => !string.IsNullOrWhiteSpace(x.ItemName))
                .GroupBy(x => x.ItemName.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < rows.Count; i++)
            {
                // Plus one for the zero-based index and plus one for the header line, so the first
                // data row is reported as row 2.
                var line = i + 2;
                var row = rows[i];
                var code = CsvFile.Cell(row, "ItemCode", "Item Code", "SKU");
                var barcode = CsvFile.Cell(row, "Barcode");
                var name = CsvFile.Cell(row, "ItemName", "Item Name", "Name");
                var qtyText = CsvFile.Cell(row, "Qty", "Quantity", "QTY");
                // Blank and non-positive quantities are skipped without an error, so template rows
                // left empty pass quietly.
                if (string.IsNullOrWhiteSpace(qtyText))
                {
                    result.Skipped++;
                    continue;
                }
                // Read as the item CSV reads numbers, so both "1.5" and locale forms such as "1,5"
                // are accepted.
                if (!CatalogService.TryMoney(qtyText, out var qty))
                {
                    result.Skipped++;
                    result.Errors.Add($"Row {line}: invalid Qty.");
                    continue;
                }
                if (qty <= 0)
                {
                    result.Skipped++;
                    continue;
                }

                Item? item = null;
                // Lookup order is item code, then barcode, then trimmed name. The first key that
                // finds an item decides, even when a later key points elsewhere.
                if (CsvFile.IsRealKey(code) && byCode.TryGetValue(code, out var byC)) item = byC;
                else if (CsvFile.IsRealKey(barcode) && byBarcode.TryGetValue(barcode, out var byB)) item = byB;
                else if (!string.IsNullOrWhiteSpace(name) && byName.TryGetValue(name.Trim(), out var byN)) item = byN;
                if (item is null)
                {
                    result.Skipped++;
                    result.Errors.Add($"Row {line}: item not found (use ItemCode or Barcode).");
                    continue;
                }
                if (allowedItemIds is not null && !allowedItemIds.Contains(item.ItemId))
                    result.Errors.Add($"Row {line}: {item.ItemCode} is not linked to the selected supplier (imported anyway).");

                var buyText = CsvFile.Cell(row, "BuyPrice", "Buy", "Cost", "Rate");
                // Missing price falls back to the catalog buy price. An unreadable one does too,
                // but after TryMoney has overwritten buy, so it is reset.
                var buy = item.BuyPrice;
                if (!string.IsNullOrWhiteSpace(buyText) &&
                    !CatalogService.TryMoney(buyText, out buy))
                {
                    result.Errors.Add($"Row {line}: invalid BuyPrice — using catalog buy price.");
                    buy = item.BuyPrice;
                }

                var batch = CsvFile.Cell(row, "BatchNo", "Batch", "Batch No");
                var expiryText = CsvFile.Cell(row, "ExpiryDate", "Expiry", "Exp");
                DateTime? expiry = null;
                // An unreadable expiry is reported, but the line is still added with no expiry.
                if (!string.IsNullOrWhiteSpace(expiryText) && !TryParseExpiry(expiryText, out expiry))
                    result.Errors.Add($"Row {line}: could not read ExpiryDate «{expiryText}».");

                result.Lines.Add(new PurchaseLine
                {
                    ItemId = item.ItemId,
                    ItemName = item.ItemName,
                    BatchNo = string.IsNullOrWhiteSpace(batch) ? null : batch.Trim(),
                    ExpiryDate = expiry,
                    Qty = qty,
                    BuyPrice = buy
                });
                result.LinesAdded++;
            }

            return result;
        }

        /// <summary>
        /// Active items whose default supplier is this one or that appear on any purchase from it,
        /// ordered by name. The bought query is not run on its own; Contains folds it into the item
        /// query.
        /// </summary>
        private List<Item> ItemsForSupplier(int supplierId)
        {
            if (supplierId <= 0) return new List<Item>();
            using var db = _factory.CreateDbContext();
            var bought = db.PurchaseDetails.AsNoTracking()
                .Where(x => x.Purchase != null && x.Purchase.SupplierId == supplierId)
                .Select(x => x.ItemId);
            return db.Items.AsNoTracking()
                .Where(x => x.IsActive && (x.DefaultSupplierId == supplierId || bought.Contains(x.ItemId)))
                .OrderBy(x => x.ItemName)
                .ToList();
        }

        /// <summary>
        /// Parses an expiry and returns false only when no format fits. Blank text counts as
        /// success with a null expiry.
        /// </summary>
        private static bool TryParseExpiry(string text, out DateTime? expiry)
        {
            expiry = null;
            text = text.Trim();
            if (text.Length == 0) return true;
            string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "MM/yyyy", "M/yyyy", "MM-yyyy", "yyyy-MM" };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                // Month-only forms (length up to 7 with a slash or dash) map to the month's last
                // day, e.g. "12/2026" parses as day 1 of December and becomes 2026-12-31. && binds
                // tighter than ||.
                expiry = text.Contains('/') && text.Length <= 7 || text.Contains('-') && text.Length <= 7
                    ? new DateTime(dt.Year, dt.Month, DateTime.DaysInMonth(dt.Year, dt.Month))
                    : dt.Date;
                return true;
            }
            // Any other text is parsed with the current culture, keeping only the date part.
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var loose))
            {
                expiry = loose.Date;
                return true;
            }
            return false;
        }
    }
}
