/*
 * Stock figures for a point-of-sale database are computed on the client from stock transaction
 * rows and, for availability, item batch quantities. Each public method opens its own short-lived
 * context from the injected factory. The grid and ledger methods apply paging, filtering and
 * date-window rules. The CSV import finds items by code or barcode and calls ApplyOpeningBalance,
 * which adds adjustment and audit rows so the stock reaches a target; the import saves once after
 * all rows are processed.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>
/// Holds only the context factory, so instances carry no per-call state and each call sees the
/// database as it is then.
/// </summary>
public sealed class StockService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public StockService(IDbContextFactory<PosDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>Full stock grid (small to medium item counts).</summary>
    public List<StockRow> GetStock(DateTime? from = null, DateTime? to = null)
        => GetStockPage(null, 1, 50_000, from, to, cap: 50_000).Rows;

    /// <summary>
    /// Returns one page of active items, each with opening, in, out and balance for the date
    /// window. When lowOnly is set it takes precedence over inStockOnly.
    /// </summary>
    public StockPageResult GetStockPage(
        string? search,
        int page,
        int pageSize,
        DateTime? from = null,
        DateTime? to = null,
        bool lowOnly = false,
        bool inStockOnly = false,
        int cap = 200)
    {
        // Bad paging input is normalised, not rejected: pageSize 5 becomes 25, and pageSize 300
        // with the default cap of 200 becomes 200.
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        if (pageSize > cap) pageSize = cap;

        using var db = _factory.CreateDbContext();
        // With no dates the window runs from ten years before today through the end of today.
        var start = from?.Date ?? DateTime.Today.AddYears(-10);
        // End is exclusive and one day past the `to` date, so transactions at any time on that day
        // are counted.
        var end = (to ?? DateTime.Today).Date.AddDays(1);
        var term = (search ?? "").Trim();
        var termLower = term.ToLower();

        // The search matches the term anywhere in the name, code or barcode, ignoring case, and
        // combines with the active filter.
        IQueryable<Item> q = db.Items.AsNoTracking().Where(x => x.IsActive);
        if (term.Length > 0)
        {
            q = q.Where(x =>
                x.ItemName.ToLower().Contains(termLower) ||
                x.ItemCode.ToLower().Contains(termLower) ||
                (x.Barcode != null && x.Barcode.ToLower().Contains(termLower)));
        }

        // Only items with a positive MinStock can be low; an item with MinStock 0 never appears in
        // the low list.
        if (lowOnly)
            q = q.Where(x => x.MinStock > 0);

        // Low and in-stock filters depend on balances that are summed on the client, so every
        // matching item is loaded, filtered, and only then paged in memory.
        if (lowOnly)
        {
            var withMin = q.OrderBy(x => x.ItemName)
                .Select(x => new { x.ItemId, x.ItemCode, x.ItemName, x.MinStock })
                .ToList();
            var idsLow = withMin.Select(x => x.ItemId).ToList();
            var balsLow = SumBalance(db, idsLow);

            // An item is low when its all-time balance is at or below MinStock, so MinStock 5 with
            // balance 5 counts. Items with no transactions get balance 0.
            var lowFiltered = withMin.Where(x => balsLow.GetValueOrDefault(x.ItemId) <= x.MinStock).ToList();
            var totalLow = lowFiltered.Count;
            var pageLow = lowFiltered.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            return new StockPageResult
            {
                Total = totalLow,
                Page = page,
                PageSize = pageSize,
                Rows = MapRows(db, pageLow.Select(x => (x.ItemId, x.ItemCode, x.ItemName, x.MinStock)).ToList(), start, end),
            };
        }

        // In-stock means an all-time balance above zero, whatever the date window; the window
        // affects only the figures in each row.
        if (inStockOnly)
        {
            var withMin = q.OrderBy(x => x.ItemName)
                .Select(x => new { x.ItemId, x.ItemCode, x.ItemName, x.MinStock })
                .ToList();
            var idsIn = withMin.Select(x => x.ItemId).ToList();
            var balsIn = SumBalance(db, idsIn);

            var inFiltered = withMin.Where(x => balsIn.GetValueOrDefault(x.ItemId) > 0).ToList();
            var totalIn = inFiltered.Count;
            var pageIn = inFiltered.Skip((page - 1) * pageSize).Take(pageSize).ToList();

            return new StockPageResult
            {
                Total = totalIn,
                Page = page,
                PageSize = pageSize,
                Rows = MapRows(db, pageIn.Select(x => (x.ItemId, x.ItemCode, x.ItemName, x.MinStock)).ToList(), start, end),
            };
        }

        // Without balance filters, counting and paging run in the database: page 3 with pageSize
        // 25 skips 50 rows.
        var total = q.Count();
        var itemRows = q.OrderBy(x => x.ItemName)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new { x.ItemId, x.ItemCode, x.ItemName, x.MinStock })
            .ToList();

        return new StockPageResult
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            Rows = MapRows(db, itemRows.Select(x => (x.ItemId, x.ItemCode, x.ItemName, x.MinStock)).ToList(), start, end),
        };
    }

    /// <summary>
    /// Returns only the first page of up to 200 low items.
    /// </summary>
    public List<StockRow> LowStock()
        => GetStockPage(null, 1, 200, null, null, lowOnly: true).Rows;

    /// <summary>All matching rows for export (respects optional caps).</summary>
    public List<StockRow> GetAllStockRows(string? search, bool lowOnly = false, bool inStockOnly = false, int maxRows = 50_000)
    {
        // Collects rows page by page, 500 at a time, until maxRows is reached or the data runs
        // out.
        var all = new List<StockRow>();
        var page = 1;
        while (all.Count < maxRows)
        {
            // Every page asks for 500 rows so the page offset stays right; the last page is cut
            // down to what is left of maxRows.
            var pageSize = 500;
            // A cap of 500 keeps the requested size from being reduced to the default cap of 200,
            // which would shift the page offsets.
            var result = GetStockPage(search, page, pageSize, lowOnly: lowOnly, inStockOnly: inStockOnly, cap: 500);
            if (result.Rows.Count == 0) break;
            all.AddRange(result.Rows.Take(maxRows - all.Count));
            // Stops once the pages read cover Total: with Total 1200, page 3 reaches 1500 and the
            // loop ends. With maxRows 700, page 2 adds 200 rows and the while condition ends it.
            if (page * pageSize >= result.Total) break;
            page++;
        }

        return all;
    }

    /// <summary>
    /// Counts low items with the same rule as the low filter (positive MinStock, balance at or
    /// below it), but without a search term or paging.
    /// </summary>
    public int CountLowStock()
    {
        using var db = _factory.CreateDbContext();
        var items = db.Items.AsNoTracking()
            .Where(x => x.IsActive && x.MinStock > 0)
            .Select(i => new { i.ItemId, i.MinStock })
            .ToList();
        if (items.Count == 0) return 0;

        var ids = items.Select(x => x.ItemId).ToList();
        var bals = SumBalance(db, ids);
        return items.Count(x => bals.GetValueOrDefault(x.ItemId) <= x.MinStock);
    }

    /// <summary>
    /// Returns the all-time balance per item id. Ids with no transactions are absent from the
    /// result, so callers read it with GetValueOrDefault to get 0.
    /// </summary>
    private static Dictionary<int, decimal> SumBalance(PosDbContext db, List<int> ids)
    {
        if (ids.Count == 0)
            return new Dictionary<int, decimal>();

        // Only the filter runs in the database; the grouping and summing of QtyIn minus QtyOut
        // happen in memory.
        return db.StockTransactions.AsNoTracking()
            .Where(x => ids.Contains(x.ItemId))
            .Select(x => new { x.ItemId, x.QtyIn, x.QtyOut })
            .ToList()
            .GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyIn - x.QtyOut));
    }

    /// <summary>
    /// Splits each item's transactions into three parts: before start (opening), between start and
    /// end (in and out), and on or after end (ignored). Output order follows the input list.
    /// </summary>
    private static List<StockRow> MapRows(PosDbContext db, List<(int ItemId, string ItemCode, string ItemName, decimal MinStock)> items, DateTime start, DateTime end)
    {
        var ids = items.Select(x => x.ItemId).ToList();
        if (ids.Count == 0) return new List<StockRow>();

        var txs = db.StockTransactions.AsNoTracking()
            .Where(x => ids.Contains(x.ItemId))
            .Select(x => new { x.ItemId, x.Date, x.QtyIn, x.QtyOut })
            .ToList();

        // The lookup yields an empty sequence for items without transactions, so those rows show
        // all zeros.
        var byItem = txs.ToLookup(x => x.ItemId);
        return items.Select(item =>
        {
            decimal opening = 0, qIn = 0, qOut = 0;
            foreach (var t in byItem[item.ItemId])
            {
                // Example: 10 in before start, then 5 in and 3 out inside the window gives Opening
                // 10, QtyIn 5, QtyOut 3, Balance 12. A movement after end changes none of these.
                if (t.Date < start) opening += t.QtyIn - t.QtyOut;
                else if (t.Date < end) { qIn += t.QtyIn; qOut += t.QtyOut; }
            }

            return new StockRow
            {
                ItemId = item.ItemId,
                ItemCode = item.ItemCode,
                ItemName = item.ItemName,
                Opening = opening,
                QtyIn = qIn,
                QtyOut = qOut,
                Balance = opening + qIn - qOut,
                MinStock = item.MinStock,
            };
        }).ToList();
    }

    /// <summary>
    /// Returns at most the 1000 newest transactions with their items loaded; a null or non-positive
    /// itemId means all items.
    /// </summary>
    public List<StockTransaction> Ledger(int? itemId = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.StockTransactions.AsNoTracking().Include(x => x.Item)
            .AsQueryable();
        // Zero and negative ids are treated like null, so no item filter is applied.
        if (itemId.HasValue && itemId.Value > 0)
            q = q.Where(x => x.ItemId == itemId);
        return q.OrderByDescending(x => x.Date).Take(1000).ToList();
    }

    /// <summary>
    /// Pages transactions inside the date window, newest first, as flat rows for display.
    /// </summary>
    public LedgerPageResult GetLedgerPage(
        string? search,
        int page,
        int pageSize,
        DateTime? from = null,
        DateTime? to = null,
        int? itemId = null,
        int cap = 200)
    {
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 25;
        if (pageSize > cap) pageSize = cap;

        using var db = _factory.CreateDbContext();
        var start = from?.Date ?? DateTime.Today.AddYears(-10);
        var end = (to ?? DateTime.Today).Date.AddDays(1);
        var term = (search ?? "").Trim();

        // Item is included so the search and the projection can read the item's name, code and
        // barcode.
        IQueryable<StockTransaction> q = db.StockTransactions.AsNoTracking().Include(x => x.Item)
            .Where(x => x.Date >= start && x.Date < end);

        if (itemId.HasValue && itemId.Value > 0)
            q = q.Where(x => x.ItemId == itemId);

        if (term.Length > 0)
        {
            var termLower = term.ToLower();
            // When one item is already selected, the search term matches only Remarks, because the
            // item fields would match every row or none.
            if (itemId.HasValue && itemId.Value > 0)
                q = q.Where(x => x.Remarks != null && x.Remarks.ToLower().Contains(termLower));
            else
                q = q.Where(x =>
                    (x.Item != null && (
                        x.Item.ItemName.ToLower().Contains(termLower) ||
                        x.Item.ItemCode.ToLower().Contains(termLower) ||
                        (x.Item.Barcode != null && x.Item.Barcode.ToLower().Contains(termLower)))) ||
                    (x.Remarks != null && x.Remarks.ToLower().Contains(termLower)));
        }

        var total = q.Count();
        // TransactionId breaks ties between rows with the same Date, so page boundaries stay
        // stable from one request to the next.
        var rows = q.OrderByDescending(x => x.Date)
            .ThenByDescending(x => x.TransactionId)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new LedgerRow
            {
                Date = x.Date,
                ItemCode = x.Item != null ? x.Item.ItemCode : "",
                ItemName = x.Item != null ? x.Item.ItemName : "",
                TransactionType = x.TransactionType.ToString(),
                QtyIn = x.QtyIn,
                QtyOut = x.QtyOut,
                Remarks = x.Remarks ?? "",
            })
            .ToList();

        return new LedgerPageResult
        {
            Total = total,
            Page = page,
            PageSize = pageSize,
            Rows = rows,
        };
    }

    /// <summary>
    /// Builds the import template: the shared header row followed by two example rows.
    /// </summary>
    public string OpeningStockCsvTemplate()
        => CsvFile.Write(CsvFile.OpeningStockHeaders, new[]
        {
            new[] { "ITM0001", "8901234567890", "Sample Milk 500ml", "25", "Opening stock example" },
            new[] { "00001", "", "Scale Chicken", "10", "Weight item by code" },
        });

    /// <summary>
    /// Exports current all-time balances in the import layout with empty remarks, so the file can
    /// be edited and imported back.
    /// </summary>
    public string ExportOpeningStockCsv(bool activeOnly = true)
    {
        using var db = _factory.CreateDbContext();
        var q = db.Items.AsNoTracking().AsQueryable();
        if (activeOnly)
            q = q.Where(x => x.IsActive);

        var items = q.OrderBy(x => x.ItemName).ToList();
        var ids = items.Select(x => x.ItemId).ToList();
        var balances = SumBalance(db, ids);

        // Balances use format "0.##": 3 becomes "3" and 12.5 becomes "12.5". Items without
        // transactions export as "0".
        var rows = items.Select(x => (IReadOnlyList<string>)new[]
        {
            x.ItemCode,
            x.Barcode ?? "",
            x.ItemName,
            balances.GetValueOrDefault(x.ItemId).ToString("0.##"),
            "",
        });

        return CsvFile.Write(CsvFile.OpeningStockHeaders, rows);
    }

    /// <summary>
    /// Sets each listed item's stock to the file's OpeningQty by adding an adjustment for the
    /// difference. Rows that fail are counted in Skipped and explained in Errors, and the other
    /// rows still go on.
    /// </summary>
    public ItemImportResult ImportOpeningStockFromCsv(string csvText, int? userId)
    {
        var result = new ItemImportResult();
        // An empty file returns at once with one error and no database access.
        var csvRows = CsvFile.Read(csvText);
        if (csvRows.Count == 0)
        {
            result.Errors.Add("CSV has no data rows. Download Opening Stock Template first.");
            return result;
        }

        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (!cfg.StockMode.TracksStock())
        {
            result.Errors.Add("Stock is off in Configuration. Turn on stock tracking first.");
            return result;
        }

        // Lookups include inactive items, and both ignore case. If two items share a code or
        // barcode, the first one loaded wins.
        var allItems = db.Items.AsNoTracking().ToList();
        var byCode = allItems
            .Where(x => !string.IsNullOrWhiteSpace(x.ItemCode))
            .GroupBy(x => x.ItemCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byBarcode = allItems
            .Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => x.Barcode!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // All changes stay in this one context and are saved together after the loop.
        for (var i = 0; i < csvRows.Count; i++)
        {
            // Reported row numbers start at 2 for the first data row.
            var lineNo = i + 2;
            var row = csvRows[i];
            var code = CsvFile.Cell(row, "ItemCode", "Item Code", "SKU");
            var barcode = CsvFile.Cell(row, "Barcode");

            // A missing, non-numeric or negative quantity skips the row before any item lookup.
            if (!decimal.TryParse(
                    CsvFile.Cell(row, "OpeningQty", "Opening", "OpeningStock", "Qty", "Quantity"),
                    out var targetQty) ||
                targetQty < 0)
            {
                result.Skipped++;
                result.Errors.Add($"Row {lineNo}: OpeningQty must be zero or greater.");
                continue;
            }

            Item? item = null;
            // The code is tried first; the barcode is used only when the code is not a usable key
            // or is not found.
            if (CsvFile.IsRealKey(code) && byCode.TryGetValue(code, out var byC))
                item = byC;
            else if (CsvFile.IsRealKey(barcode) && byBarcode.TryGetValue(barcode, out var byB))
                item = byB;

            if (item == null)
            {
                result.Skipped++;
                result.Errors.Add($"Row {lineNo}: Item not found (check ItemCode or Barcode).");
                continue;
            }

            var nameInFile = CsvFile.Cell(row, "ItemName", "Item Name", "Name");
            // A name mismatch is only reported as an error; the row is still applied and counted.
            if (!string.IsNullOrWhiteSpace(nameInFile) &&
                !item.ItemName.Equals(nameInFile, StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add($"Row {lineNo}: ItemName mismatch for {item.ItemCode} (file: {nameInFile}, system: {item.ItemName}).");
            }

            var remarks = CsvFile.Cell(row, "Remarks", "Note");
            if (string.IsNullOrWhiteSpace(remarks))
                remarks = "Opening stock CSV";

            // When the stock already equals the target, ApplyOpeningBalance returns false with no
            // message, so the row counts as skipped without an error line.
            if (!ApplyOpeningBalance(db, item.ItemId, targetQty, remarks, userId, out var applyError))
            {
                result.Skipped++;
                if (!string.IsNullOrWhiteSpace(applyError))
                    result.Errors.Add($"Row {lineNo}: {applyError}");
                continue;
            }

            result.OpeningStockSet++;
        }

        // Saving happens even when rows were skipped, so every row that succeeded is kept.
        db.SaveChanges();
        return result;
    }

    /// <summary>
    /// Batch form for callers that share a context: it adds adjustments and audit rows but does not
    /// save, so the caller must call SaveChanges. It returns the number of items changed.
    /// </summary>
    internal int ApplyOpeningBalances(
        PosDbContext db,
        IReadOnlyList<(int ItemId, decimal TargetQty)> rows,
        int? userId,
        ItemImportResult result,
        string remarks)
    {
        var applied = 0;
        foreach (var (itemId, qty) in rows)
        {
            if (ApplyOpeningBalance(db, itemId, qty, remarks ?? "", userId, out var err))
                applied++;
            else if (!string.IsNullOrWhiteSpace(err))
                result.Errors.Add(err);
        }

        return applied;
    }

    /// <summary>
    /// Adds one adjustment that moves the item's balance to targetQty, plus an audit entry, to the
    /// context without saving. It returns false when no change is needed.
    /// </summary>
    private static bool ApplyOpeningBalance(
        PosDbContext db,
        int itemId,
        decimal targetQty,
        string remarks,
        int? userId,
        out string? error)
    {
        error = null;
        // The balance is the stored one plus transactions added earlier in this same context but
        // not yet saved, so when one import lists the same item twice the last row sets it.
        var balance = db.StockTransactions.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => new { x.QtyIn, x.QtyOut })
            .ToList()
            .Sum(x => x.QtyIn - x.QtyOut)
            + db.ChangeTracker.Entries<StockTransaction>()
                .Where(x => x.State == EntityState.Added && x.Entity.ItemId == itemId)
                .Sum(x => x.Entity.QtyIn - x.Entity.QtyOut);

        // Example: balance 8 and target 5 gives delta -3, which becomes QtyOut 3; target 10 gives
        // QtyIn 2.
        var delta = targetQty - balance;
        if (delta == 0)
            return false;

        if (delta > 0)
            db.StockTransactions.Add(new StockTransaction
            {
                Date = DateTime.Now,
                ItemId = itemId,
                TransactionType = TransactionType.Adjustment,
                QtyIn = delta,
                QtyOut = 0,
                Remarks = remarks,
            });
        else
            db.StockTransactions.Add(new StockTransaction
            {
                Date = DateTime.Now,
                ItemId = itemId,
                TransactionType = TransactionType.Adjustment,
                QtyIn = 0,
                QtyOut = -delta,
                Remarks = remarks,
            });

        // The audit details record the item id, the target and the previous balance, each
        // formatted with "0.##".
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId,
            Action = "Opening stock",
            Module = "Inventory",
            Details = $"{itemId} → {targetQty:0.##} (was {balance:0.##})",
        });
        return true;
    }

    /// <summary>
    /// Records a relative change instead of setting a target; qty must be positive and isIncrease
    /// chooses between QtyIn and QtyOut.
    /// </summary>
    public ServiceResult Adjust(int itemId, decimal qty, bool isIncrease, string remarks, int? userId)
    {
        if (qty <= 0)
            return ServiceResult.Fail("Quantity must be greater than zero.");

        using var db = _factory.CreateDbContext();
        // Refuses adjustments when the configured stock mode does not track stock.
        var cfg = db.Configurations.First();
        if (!cfg.StockMode.TracksStock())
            return ServiceResult.Fail("Stock adjustment is available only when stock is tracked.");

        db.StockTransactions.Add(new StockTransaction
        {
            Date = DateTime.Now,
            ItemId = itemId,
            TransactionType = TransactionType.Adjustment,
            QtyIn = isIncrease ? qty : 0,
            QtyOut = isIncrease ? 0 : qty,
            Remarks = remarks,
        });
        db.AuditLogs.Add(new AuditLog
        {
            UserId = userId,
            Action = "Stock adjustment",
            Module = "Inventory",
            Details = $"{itemId} {(isIncrease ? "+" : "-")}{qty}",
        });
        db.SaveChanges();
        return ServiceResult.Ok("Stock adjusted.");
    }

    /// <summary>
    /// An item with no batches and no transactions returns 0.
    /// </summary>
    public decimal Available(int itemId) => AvailableMap(new[] { itemId }).GetValueOrDefault(itemId);

    /// <summary>Batch available qty with client-side grouping (no SQL GROUP BY — SQLite provider decimal).</summary>
    public Dictionary<int, decimal> AvailableMap(IReadOnlyCollection<int> itemIds)
    {
        // Duplicate ids are merged, and every requested id starts at 0, so the result always has a
        // key for each distinct id.
        var result = itemIds.Distinct().ToDictionary(x => x, _ => 0m);
        if (result.Count == 0) return result;

        using var db = _factory.CreateDbContext();
        var ids = result.Keys.ToList();

        var batchAvail = db.ItemBatches.AsNoTracking()
            .Where(x => ids.Contains(x.ItemId))
            .Select(x => new { x.ItemId, x.Qty })
            .ToList();

        var withBatch = new HashSet<int>();
        // An item with any batch rows takes its quantity only from the sum of its batches; its
        // transactions are not read.
        foreach (var g in batchAvail.GroupBy(x => x.ItemId))
        {
            result[g.Key] = g.Sum(x => x.Qty);
            withBatch.Add(g.Key);
        }

        // Only items without batches fall back to their transaction balance.
        var rest = ids.Where(id => !withBatch.Contains(id)).ToList();
        if (rest.Count == 0) return result;

        var txs = db.StockTransactions.AsNoTracking()
            .Where(x => rest.Contains(x.ItemId))
            .Select(x => new { x.ItemId, x.QtyIn, x.QtyOut })
            .ToList();

        // Items with neither batches nor transactions keep the starting 0.
        foreach (var g in txs.GroupBy(x => x.ItemId))
            result[g.Key] = g.Sum(x => x.QtyIn - x.QtyOut);

        return result;
    }
}
