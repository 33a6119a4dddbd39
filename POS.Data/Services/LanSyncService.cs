/*
 * Moves shop data between a server PC and its counter PCs over the LAN as camel-case JSON strings.
 * On the server, HandleHttp maps a method and path to builders that each open a fresh context,
 * check that this machine is in Server or Offline mode, and serialize the catalog, the dashboard,
 * recent sales or recent purchases. POST requests go to ApplyCounterSaleJson, which saves a
 * counter's sale, takes its stock out and writes an audit tag so that a repeated push is answered
 * without saving the sale again. On a counter, ApplyCatalogFromJson wipes local business and
 * master tables and rebuilds them from the server's rows and ids inside one transaction, and the
 * two history importers add invoices whose numbers are missing locally. The private payload and
 * DTO classes define the wire format on both sides, so a property renamed on one side binds to its
 * default on the other.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>Light JSON sync over LAN — server exposes catalog; counter pulls after Activate Counter.</summary>
public sealed class LanSyncService
{
    /// <summary>
    /// Camel-case names on output and case-insensitive names on input, so the server's "itemCount"
    /// binds back to ItemCount on the counter. Every serialize and deserialize call in this class
    /// uses this one instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Each call opens and disposes its own context from this factory, so no tracked entities or
    /// open transaction carry over between requests.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public LanSyncService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>Handle GET/POST on server LAN listener.</summary>
    public string HandleHttp(string method, string path, string? bodyJson = null)
    {
        // Normalizing first lets the exact comparisons below match variants, e.g.
        // "/API/Lan/Sync/Catalog/?x=1" becomes "/api/lan/sync/catalog".
        var p = NormalizePath(path);
        // Any path outside the sync prefix is rejected before the method is looked at.
        if (!p.StartsWith("/api/lan/sync", StringComparison.OrdinalIgnoreCase))
            return Fail("Unknown LAN sync path.");
        // The method is compared case-insensitively and the normalized path exactly. Only the five
        // method and path pairs below are served, so a POST to catalog or a GET to sale falls
        // through to the usage message.
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && p == "/api/lan/sync/catalog")
            return BuildCatalogJson();
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && p == "/api/lan/sync/dashboard")
            return BuildDashboardJson();
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && p == "/api/lan/sync/sales")
            return BuildSalesHistoryJson();
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) && p == "/api/lan/sync/purchases")
            return BuildPurchaseHistoryJson();
        // This is the only route that reads the request body. The GET builders ignore bodyJson.
        if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) && p == "/api/lan/sync/sale")
            return ApplyCounterSaleJson(bodyJson);
        return Fail("Use GET catalog, dashboard, sales, purchases or POST /api/lan/sync/sale.");
    }

    /// <summary>Counter: replace local catalog from server (items, batches, opening). Keeps sales intact.</summary>
    public ServiceResult ApplyCatalogFromJson(string json, AppConfiguration localConfig)
    {
        // Parse errors and failure replies from the server become a failed ServiceResult and are
        // not thrown, so the caller gets a message either way.
        LanCatalogPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LanCatalogPayload>(json, Json);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Invalid catalog JSON: " + ex.Message);
        }

        // A server Fail reply deserializes with Success false and its Message set, so the server's
        // own text (e.g. "This PC is not the shop server.") reaches the user. A literal JSON null
        // gets the generic message.
        if (payload == null || !payload.Success)
            return ServiceResult.Fail(payload?.Message ?? "Catalog pull failed.");

        try
        {
            // An exception here leaves ApplyCatalog through its using blocks before Commit, so the
            // transaction is disposed uncommitted and the counter's data is rolled back. The
            // success text reports the server's count of active items, not the number of rows
            // inserted.
            ApplyCatalog(payload, localConfig);
            return ServiceResult.Ok($"Synced from server: {payload.ItemCount} item(s), shop «{payload.ShopName}».");
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Apply catalog failed: " + FormatDbException(ex));
        }
    }

    /// <summary>
    /// Database errors often hold the useful text in an inner exception, so this walks the whole
    /// InnerException chain and joins the non-blank messages outer to inner with arrows, e.g.
    /// "outer → inner". If every message is blank, it falls back to the outer message.
    /// </summary>
    private static string FormatDbException(Exception ex)
    {
        var seen = new List<string>();
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            // Blank messages add nothing to the joined text and are skipped.
            if (string.IsNullOrWhiteSpace(cur.Message)) continue;
            // A message equal (ordinal) to one already collected is skipped, so a wrapper that
            // repeats its inner text does not show it twice.
            if (seen.Count > 0 && seen.Exists(p => string.Equals(p, cur.Message, StringComparison.Ordinal)))
                continue;
            seen.Add(cur.Message.Trim());
        }

        return seen.Count > 0 ? string.Join(" → ", seen) : ex.Message;
    }

    /// <summary>
    /// Deletes every row of the sale, return, purchase, receipt, payment, tailor-order, e-invoice
    /// queue and SMS tables on this machine. ExecuteDelete runs its SQL at once, inside the
    /// caller's open transaction, and bypasses the change tracker. A catalog pull therefore leaves
    /// the counter with no local transaction history, and ApplySalesHistoryFromJson and
    /// ApplyPurchaseHistoryFromJson are the way to bring server history back.
    /// </summary>
    private static void ClearLocalBusinessDataForCatalogRefresh(PosDbContext db)
    {
        // FK order: children before parents.
        db.TailorOrderOptionFlags.ExecuteDelete();
        db.TailorOrderValues.ExecuteDelete();
        db.TailorOrders.ExecuteDelete();
        db.EInvoiceQueues.ExecuteDelete();
        db.SmsOutbox.ExecuteDelete();
        // Returns and their details are removed before the sale rows, and purchase returns before
        // purchases, following the children-first order.
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();
        // Receipts and payments are cleared as well, so no money movements recorded on the counter
        // survive a catalog refresh.
        db.Receipts.ExecuteDelete();
        db.Payments.ExecuteDelete();
    }

    /// <summary>
    /// Counter-side reader for the dashboard endpoint. It returns null for unparsable JSON, a
    /// failure reply or a success reply without a snapshot, so callers need only a single null
    /// check.
    /// </summary>
    public static DashboardSnapshot? ParseDashboardJson(string json)
    {
        try
        {
            var p = JsonSerializer.Deserialize<LanDashboardPayload>(json, Json);
            // The property pattern checks for a non-null payload and Success true in one test.
            return p is { Success: true } ? p.Dashboard : null;
        }
        catch
        {
            return null;
        }
    }

    // ── Server: build JSON ──

    private string BuildCatalogJson()
    {
        // The context is used only for reads, so AsNoTracking keeps the tracker empty while whole
        // tables are loaded.
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        // This guard is repeated in every server endpoint. Only a machine in Server or Offline
        // mode answers, so a counter that gets the request replies with a failure and does not
        // hand out its local copy.
        if (cfg.SystemMode is not (SystemMode.Server or SystemMode.Offline))
            return Fail("This PC is not the shop server.");

        // Shop settings come from the first company row, the same single row ApplyCatalog updates
        // on the counter.
        var company = db.Companies.AsNoTracking().First();
        // The payload carries whole tables, not changes, and the counter replaces its rows with
        // them, so these ids become the counter's ids. Users are loaded with Role and MenuAccess
        // and mapped after ToList, because LanUserDto.From reads those navigation properties.
        // ItemCount counts only active items, while Items includes inactive ones.
        var payload = new LanCatalogPayload
        {
            Success = true,
            ShopName = company.ShopName,
            BusinessType = (int)cfg.BusinessType,
            StockMode = (int)cfg.StockMode,
            Country = cfg.Country,
            LocationCode = cfg.LicenseLocationCode,
            LocationName = cfg.LicenseLocationName,
            ShopSetupDone = cfg.ShopSetupDone,
            Company = LanCompanyDto.From(company),
            Categories = db.Categories.AsNoTracking().Select(LanCategoryDto.From).ToList(),
            Brands = db.Brands.AsNoTracking().Select(LanBrandDto.From).ToList(),
            Units = db.Units.AsNoTracking().Select(LanUnitDto.From).ToList(),
            Counters = db.Counters.AsNoTracking().Select(LanCounterDto.From).ToList(),
            Customers = db.Customers.AsNoTracking().Select(LanCustomerDto.From).ToList(),
            Suppliers = db.Suppliers.AsNoTracking().Select(LanSupplierDto.From).ToList(),
            Items = db.Items.AsNoTracking().Select(LanItemDto.From).ToList(),
            Batches = db.ItemBatches.AsNoTracking().Select(LanBatchDto.From).ToList(),
            StockRows = db.StockTransactions.AsNoTracking().Select(LanStockTxDto.From).ToList(),
            Promotions = db.Promotions.AsNoTracking()
                .Select(p => new LanPromotionDto
                {
                    PromotionId = p.PromotionId,
                    Code = p.Code,
                    Name = p.Name,
                    SlabBasis = p.SlabBasis,
                    StartDate = p.StartDate,
                    EndDate = p.EndDate,
                    Priority = p.Priority,
                    Remarks = p.Remarks,
                    IsActive = p.IsActive,
                })
                .ToList(),
            PromotionSlabs = db.PromotionSlabs.AsNoTracking()
                .Select(s => new LanPromotionSlabDto
                {
                    PromotionSlabId = s.PromotionSlabId,
                    PromotionId = s.PromotionId,
                    SeqNo = s.SeqNo,
                    FromValue = s.FromValue,
                    ToValue = s.ToValue,
                    BenefitType = s.BenefitType,
                    DiscountPct = s.DiscountPct,
                    DiscountAmount = s.DiscountAmount,
                    FreeItemId = s.FreeItemId,
                    FreeQty = s.FreeQty,
                })
                .ToList(),
            PromotionProducts = db.PromotionProducts.AsNoTracking()
                .Select(p => new LanPromotionProductDto
                {
                    PromotionProductId = p.PromotionProductId,
                    PromotionId = p.PromotionId,
                    ItemId = p.ItemId,
                    RuleType = p.RuleType,
                    BuyQty = p.BuyQty,
                    GetQty = p.GetQty,
                    GetItemId = p.GetItemId,
                    DiscountPct = p.DiscountPct,
                    DiscountAmount = p.DiscountAmount,
                    MinLineQty = p.MinLineQty,
                    IsActive = p.IsActive,
                })
                .ToList(),
            Users = db.Users.Include(x => x.Role).Include(x => x.MenuAccess).AsNoTracking().ToList().Select(LanUserDto.From).ToList(),
            ItemCount = db.Items.Count(x => x.IsActive),
        };
        // The shared options make the property names camel case, which the counter reads back
        // case-insensitively.
        return JsonSerializer.Serialize(payload, Json);
    }

    /// <summary>
    /// The figures come from ReportService built on the same factory. This method's own context
    /// serves only the mode check.
    /// </summary>
    private string BuildDashboardJson()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.Server or SystemMode.Offline))
            return Fail("This PC is not the shop server.");

        var snapshot = new ReportService(_factory).Dashboard();
        var payload = new LanDashboardPayload { Success = true, Dashboard = snapshot };
        return JsonSerializer.Serialize(payload, Json);
    }

    /// <summary>
    /// Sends at most the 400 newest active sales. Details are loaded with Include because
    /// LanSaleDto.From reads them, and ToList runs before Select so the mapping happens in memory
    /// and not in SQL.
    /// </summary>
    private string BuildSalesHistoryJson()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.Server or SystemMode.Offline))
            return Fail("This PC is not the shop server.");

        // Cancelled or other non-active sales are left out, and ordering by date before Take keeps
        // the newest ones.
        var sales = db.Sales.AsNoTracking()
            .Include(x => x.Details)
            .Where(x => x.Status == SaleStatus.Active)
            .OrderByDescending(x => x.SaleDate)
            .Take(400)
            .ToList()
            .Select(LanSaleDto.From)
            .ToList();
        var payload = new LanSalesPayload { Success = true, Sales = sales };
        return JsonSerializer.Serialize(payload, Json);
    }

    /// <summary>
    /// Same shape as the sales history but capped at 200 rows and with no status filter, because
    /// purchases are taken as they are.
    /// </summary>
    private string BuildPurchaseHistoryJson()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.Server or SystemMode.Offline))
            return Fail("This PC is not the shop server.");

        var purchases = db.Purchases.AsNoTracking()
            .Include(x => x.Details)
            .OrderByDescending(x => x.PurchaseDate)
            .Take(200)
            .ToList()
            .Select(LanPurchaseDto.From)
            .ToList();
        var payload = new LanPurchasesPayload { Success = true, Purchases = purchases };
        return JsonSerializer.Serialize(payload, Json);
    }

    // ── Counter: apply sale history (pull from server) ──

    public ServiceResult ApplySalesHistoryFromJson(string json)
    {
        // Imports sales by invoice number. A sale with a blank number or one already present
        // locally is skipped, so running the pull again adds only the missing ones. Customer, user
        // and counter ids are stored exactly as sent, so they match local rows only when a catalog
        // from the same server was applied first.
        LanSalesPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LanSalesPayload>(json, Json);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Invalid sales JSON: " + ex.Message);
        }

        if (payload == null || !payload.Success)
            return ServiceResult.Fail(payload?.Message ?? "Sales pull failed.");

        using var db = _factory.CreateDbContext();
        var imported = 0;
        // A missing Sales list is treated as an empty collection, which gives "Imported 0
        // sale(s)".
        foreach (var dto in payload.Sales ?? [])
        {
            if (string.IsNullOrWhiteSpace(dto.InvoiceNo)) continue;
            // This check hits the database. Because each header is saved right away, a second row
            // with the same invoice number in one payload finds the first one and is skipped.
            if (db.Sales.Any(x => x.InvoiceNo == dto.InvoiceNo)) continue;

            var sale = new Sale
            {
                InvoiceNo = dto.InvoiceNo,
                SaleDate = dto.SaleDate,
                CustomerId = dto.CustomerId,
                UserId = dto.UserId,
                CounterId = dto.CounterId,
                SubTotal = dto.SubTotal,
                Discount = dto.Discount,
                Vat = dto.Vat,
                GrandTotal = dto.GrandTotal,
                Paid = dto.Paid,
                ChangeAmount = dto.ChangeAmount,
                PaymentMethod = (PaymentMethod)dto.PaymentMethod,
                Status = SaleStatus.Active,
            };
            db.Sales.Add(sale);
            // Saving the header here gives the new local SaleId that the detail rows need. The
            // server's own SaleId is not part of the DTO.
            db.SaveChanges();
            foreach (var d in dto.Details ?? [])
            {
                // Details stay pending until the next header's save or the final save.
                db.SaleDetails.Add(new SaleDetail
                {
                    SaleId = sale.SaleId,
                    ItemId = d.ItemId,
                    ItemBatchId = d.ItemBatchId,
                    Qty = d.Qty,
                    SaleRate = d.SaleRate,
                    CostRate = d.CostRate,
                    Discount = d.Discount,
                    Amount = d.Amount,
                    Profit = d.Profit,
                    LineDescription = d.LineDescription,
                });
            }

            // Counts headers only. Lines are not counted.
            imported++;
        }

        // Flushes the detail rows of the last imported sale, which no later header save picks up.
        db.SaveChanges();
        return ServiceResult.Ok($"Imported {imported} sale(s) from server.");
    }

    /// <summary>
    /// Same import pattern as sales: keyed on invoice number, header saved first for its
    /// PurchaseId, then details. Batch ids are copied as sent, so they only point at real batches
    /// after a catalog pull.
    /// </summary>
    public ServiceResult ApplyPurchaseHistoryFromJson(string json)
    {
        LanPurchasesPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LanPurchasesPayload>(json, Json);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Invalid purchase JSON: " + ex.Message);
        }

        if (payload == null || !payload.Success)
            return ServiceResult.Fail(payload?.Message ?? "Purchase pull failed.");

        using var db = _factory.CreateDbContext();
        var imported = 0;
        foreach (var dto in payload.Purchases ?? [])
        {
            // Blank numbers cannot be checked for duplicates and are skipped.
            if (string.IsNullOrWhiteSpace(dto.InvoiceNo)) continue;
            if (db.Purchases.Any(x => x.InvoiceNo == dto.InvoiceNo)) continue;

            var purchase = new Purchase
            {
                InvoiceNo = dto.InvoiceNo,
                PurchaseDate = dto.PurchaseDate,
                SupplierId = dto.SupplierId,
                UserId = dto.UserId,
                TotalAmount = dto.TotalAmount,
                Remarks = dto.Remarks,
            };
            db.Purchases.Add(purchase);
            // This save assigns PurchaseId before the details that refer to it are built.
            db.SaveChanges();
            foreach (var d in dto.Details ?? [])
            {
                db.PurchaseDetails.Add(new PurchaseDetail
                {
                    PurchaseId = purchase.PurchaseId,
                    ItemId = d.ItemId,
                    ItemBatchId = d.ItemBatchId,
                    BatchNo = d.BatchNo,
                    ExpiryDate = d.ExpiryDate,
                    Qty = d.Qty,
                    BuyPrice = d.BuyPrice,
                    Amount = d.Amount,
                });
            }

            imported++;
        }

        // Saves the detail rows still pending from the last purchase.
        db.SaveChanges();
        return ServiceResult.Ok($"Imported {imported} GRN/purchase(s) from server.");
    }

    // ── Counter: apply catalog ──

    private void ApplyCatalog(LanCatalogPayload payload, AppConfiguration localConfig)
    {
        // Replaces the counter's data with the server payload. Transaction tables are cleared
        // first, then master tables children before parents, and then rows are inserted parents
        // before children with the server's ids. Users are merged instead of wiped, and
        // configuration mixes server business settings with this machine's connection and license
        // fields.
        using var db = _factory.CreateDbContext();
        // One transaction covers the ExecuteDelete statements, the per-user saves and the final
        // save, so a failure at any step rolls all of them back.
        using var tx = db.Database.BeginTransaction();

        ClearLocalBusinessDataForCatalogRefresh(db);

        // Promotion products and slabs go before promotions, and batches and stock rows before
        // items, which in turn go before categories, brands and units.
        db.PromotionProducts.ExecuteDelete();
        db.PromotionSlabs.ExecuteDelete();
        db.Promotions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Categories.ExecuteDelete();
        db.Brands.ExecuteDelete();
        db.Units.ExecuteDelete();
        db.Customers.ExecuteDelete();
        db.Suppliers.ExecuteDelete();
        // Counters are rebuilt from the server; local invoice numbering is carried over.
        var existingNextInvoice = db.Counters.AsNoTracking()
            .ToDictionary(c => c.CounterId, c => c.NextInvoiceNo);
        // A second map, keyed by the trimmed counter name and ignoring case, holds the local code
        // and next number. If two local counters share a name, DistinctBy keeps the first.
        // Example: local "Front Desk" with code "C2" and next 57; the server sends id 3 named "
        // front desk " with next 10; the rebuilt counter gets code "C2" and next 57.
        var nextInvoiceByCounterName = db.Counters.AsNoTracking()
            .Where(c => c.CounterName != null && c.CounterName != "")
            .AsEnumerable()
            .DistinctBy(c => c.CounterName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(c => c.CounterName.Trim(), c => (c.InvoiceCode, c.NextInvoiceNo), StringComparer.OrdinalIgnoreCase);
        // Counters are deleted only after both maps have been read. Reading them after this line
        // would give empty maps and lose the local numbering.
        db.Counters.ExecuteDelete();
        // The company row is updated in place and not replaced, so its key and any field not
        // listed here keep their local values. If Company is absent, the local row is left as it
        // is.
        if (payload.Company != null)
        {
            // This row is tracked, so the changes below are written by the final SaveChanges.
            var company = db.Companies.First();
            company.ShopName = payload.Company.ShopName;
            company.Address = payload.Company.Address;
            company.Mobile = payload.Company.Mobile;
            company.Email = payload.Company.Email;
            company.Currency = payload.Company.Currency;
            company.DecimalPlaces = payload.Company.DecimalPlaces;
            company.InvoicePrefix = payload.Company.InvoicePrefix;
            company.NextInvoiceNo = payload.Company.NextInvoiceNo;
            company.VatEnabled = payload.Company.VatEnabled;
            company.VatPercent = payload.Company.VatPercent;
            company.DiscountEnabled = payload.Company.DiscountEnabledBool;
            company.ThankYouMessage = payload.Company.ThankYouMessage;
            company.AllowAdjustRateOnInvoice = payload.Company.AllowAdjustRateOnInvoice;
            company.AddDescriptionOnInvoice = payload.Company.AddDescriptionOnInvoice;
            company.UpdateSalePriceOnInvoice = payload.Company.UpdateSalePriceOnInvoice;
            company.UpdateBuyPriceOnGrn = payload.Company.UpdateBuyPriceOnGrn;
            company.InvoiceFormat = (InvoiceFormat)payload.Company.InvoiceFormat;
        }

        // Units, brands and categories are inserted before items and keep the server ids, so the
        // items' CategoryId, BrandId and UnitId point at the same rows as on the server.
        foreach (var u in payload.Units ?? [])
            db.Units.Add(new Unit { UnitId = u.UnitId, Code = u.Code, Name = u.Name, IsActive = u.IsActive });
        foreach (var b in payload.Brands ?? [])
            db.Brands.Add(new Brand { BrandId = b.BrandId, Code = b.Code, Name = b.Name, IsActive = b.IsActive });
        foreach (var c in payload.Categories ?? [])
            db.Categories.Add(new Category { CategoryId = c.CategoryId, Code = c.Code, Name = c.Name, IsActive = c.IsActive });
        // Customers and suppliers keep their server ids, which the imported sales and purchase
        // history refer to.
        foreach (var c in payload.Customers ?? [])
            db.Customers.Add(new Customer
            {
                CustomerId = c.CustomerId,
                CustomerCode = c.CustomerCode,
                CustomerName = c.CustomerName,
                Mobile = c.Mobile,
                Address = c.Address,
                OpeningBalance = c.OpeningBalance,
                IsActive = c.IsActive,
            });
        foreach (var s in payload.Suppliers ?? [])
            db.Suppliers.Add(new Supplier
            {
                SupplierId = s.SupplierId,
                SupplierCode = s.SupplierCode,
                SupplierName = s.SupplierName,
                Mobile = s.Mobile,
                Address = s.Address,
                OpeningBalance = s.OpeningBalance,
                CreditLimit = s.CreditLimit,
                IsActive = s.IsActive,
            });
        // For each server counter, the next invoice number is the highest of the server's value,
        // the local value with the same id and the local value with the same name. The local code
        // wins when it is matched by name. This keeps a counter from issuing a number it already
        // used.
        foreach (var c in payload.Counters ?? [])
        {
            // Example: the server says 5 and the local counter with the same id was at 12, so next
            // becomes 12. If the local one was at 3, the server's 5 stays.
            var next = c.NextInvoiceNo;
            if (existingNextInvoice.TryGetValue(c.CounterId, out var oldNext) && oldNext > next)
                next = oldNext;

            // A blank server code becomes "C" plus the id, e.g. counter 4 gets "C4".
            var code = string.IsNullOrWhiteSpace(c.InvoiceCode) ? $"C{c.CounterId}" : c.InvoiceCode;
            var nameKey = c.CounterName?.Trim() ?? "";
            // A name match replaces the code only when the local code is non-blank, and it can
            // only raise the number.
            if (nameKey.Length > 0 && nextInvoiceByCounterName.TryGetValue(nameKey, out var byName))
            {
                if (!string.IsNullOrWhiteSpace(byName.InvoiceCode))
                    code = byName.InvoiceCode;
                if (byName.NextInvoiceNo > next)
                    next = byName.NextInvoiceNo;
            }

            // Values of zero or below are stored as 1, so numbering never starts below 1.
            db.Counters.Add(new Counter
            {
                CounterId = c.CounterId,
                CounterName = c.CounterName,
                InvoiceCode = code,
                NextInvoiceNo = next < 1 ? 1 : next,
                InvoiceYear = c.InvoiceYear,
                IsActive = c.IsActive,
            });
        }

        // Enum fields arrive as ints and are cast without a check, so an int with no named enum
        // member is stored as it is.
        foreach (var i in payload.Items ?? [])
            db.Items.Add(new Item
            {
                ItemId = i.ItemId,
                ItemCode = i.ItemCode,
                Barcode = i.Barcode,
                BarcodeType = (BarcodeType)i.BarcodeType,
                ItemName = i.ItemName,
                ItemType = (ItemType)i.ItemType,
                CategoryId = i.CategoryId,
                BrandId = i.BrandId,
                UnitId = i.UnitId,
                BuyPrice = i.BuyPrice,
                SalePrice = i.SalePrice,
                MinStock = i.MinStock,
                IsActive = i.IsActive,
            });
        // Batch quantities are copied directly, so the counter's batch stock equals the server's
        // at the moment of the pull.
        foreach (var b in payload.Batches ?? [])
            db.ItemBatches.Add(new ItemBatch
            {
                ItemBatchId = b.ItemBatchId,
                ItemId = b.ItemId,
                BatchNo = b.BatchNo,
                ExpiryDate = b.ExpiryDate,
                PurchasePrice = b.PurchasePrice,
                SalePrice = b.SalePrice,
                Qty = b.Qty,
            });

        // Promotions go in before their slabs and products, which carry PromotionId.
        foreach (var p in payload.Promotions ?? [])
            db.Promotions.Add(new Promotion
            {
                PromotionId = p.PromotionId,
                Code = p.Code,
                Name = p.Name,
                SlabBasis = p.SlabBasis,
                StartDate = p.StartDate,
                EndDate = p.EndDate,
                Priority = p.Priority,
                Remarks = p.Remarks,
                IsActive = p.IsActive,
            });

        foreach (var s in payload.PromotionSlabs ?? [])
            db.PromotionSlabs.Add(new PromotionSlab
            {
                PromotionSlabId = s.PromotionSlabId,
                PromotionId = s.PromotionId,
                SeqNo = s.SeqNo,
                FromValue = s.FromValue,
                ToValue = s.ToValue,
                BenefitType = s.BenefitType,
                DiscountPct = s.DiscountPct,
                DiscountAmount = s.DiscountAmount,
                FreeItemId = s.FreeItemId,
                FreeQty = s.FreeQty,
            });

        foreach (var p in payload.PromotionProducts ?? [])
            db.PromotionProducts.Add(new PromotionProduct
            {
                PromotionProductId = p.PromotionProductId,
                PromotionId = p.PromotionId,
                ItemId = p.ItemId,
                RuleType = p.RuleType,
                BuyQty = p.BuyQty,
                GetQty = p.GetQty,
                GetItemId = p.GetItemId,
                DiscountPct = p.DiscountPct,
                DiscountAmount = p.DiscountAmount,
                MinLineQty = p.MinLineQty,
                IsActive = p.IsActive,
            });
        // The whole stock ledger is copied, so quantities the counter works out from stock
        // transactions agree with the server's.
        foreach (var t in payload.StockRows ?? [])
            db.StockTransactions.Add(new StockTransaction
            {
                TransactionId = t.TransactionId,
                Date = t.Date,
                ItemId = t.ItemId,
                TransactionType = (TransactionType)t.TransactionType,
                ReferenceId = t.ReferenceId,
                QtyIn = t.QtyIn,
                QtyOut = t.QtyOut,
                Rate = t.Rate,
                Remarks = t.Remarks,
            });

        // Roles are not synced. They are matched by name, ignoring case, and a name with no local
        // match falls back to the first role in the dictionary.
        var roleByName = db.Roles.AsNoTracking().ToDictionary(x => x.RoleName, x => x.RoleId, StringComparer.OrdinalIgnoreCase);
        foreach (var u in payload.Users ?? [])
        {
            if (!roleByName.TryGetValue(u.RoleName, out var roleId))
                roleId = roleByName.Values.First();

            // Matching is by id first and then by user name, so a user whose id differs between
            // machines is still updated and not duplicated.
            var existing = db.Users.FirstOrDefault(x => x.UserId == u.UserId)
                           ?? db.Users.FirstOrDefault(x => x.UserName == u.UserName);
            if (existing == null)
            {
                // The server id is kept only when it is free locally. Otherwise 0 lets the
                // database assign a key, and the new id is used for the menu rows.
                var keepServerId = !db.Users.AsNoTracking().Any(x => x.UserId == u.UserId);
                var newUser = new User
                {
                    UserId = keepServerId ? u.UserId : 0,
                    UserName = u.UserName,
                    FullName = u.FullName,
                    Mobile = u.Mobile,
                    PasswordHash = u.PasswordHash,
                    RoleId = roleId,
                    IsOwner = false,
                    IsActive = u.IsActive,
                    AllowMobileApp = u.AllowMobileApp,
                };
                db.Users.Add(newUser);
                // This save gives newUser its UserId before the menu access rows that point at it
                // are added.
                db.SaveChanges();
                ApplyUserMenuSlugs(db, newUser.UserId, u.MenuSlugs);
            }
            else if (!existing.IsOwner)
            {
                // Local owner accounts are never overwritten, and synced users are always created
                // with IsOwner false. Owners from the server carry null MenuSlugs, which
                // ApplyUserMenuSlugs leaves alone.
                existing.FullName = u.FullName;
                existing.Mobile = u.Mobile;
                existing.PasswordHash = u.PasswordHash;
                existing.RoleId = roleId;
                existing.IsActive = u.IsActive;
                existing.AllowMobileApp = u.AllowMobileApp;
                ApplyUserMenuSlugs(db, existing.UserId, u.MenuSlugs);
            }
        }

        // Business settings come from the server, while connection and license fields come from
        // this machine's localConfig.
        var cfg = db.Configurations.First();
        cfg.BusinessType = (BusinessType)payload.BusinessType;
        cfg.StockMode = (StockMode)payload.StockMode;
        if (!string.IsNullOrWhiteSpace(payload.Country))
            cfg.Country = payload.Country.Trim();
        // ShopSetupDone can only be switched on by a pull, never back off.
        if (payload.ShopSetupDone)
            cfg.ShopSetupDone = true;
        if (!string.IsNullOrWhiteSpace(payload.LocationName))
            cfg.LicenseLocationName = payload.LocationName.Trim();
        // From here on this machine is a counter, so the server-mode guards in this class reject
        // LAN requests it receives.
        cfg.SystemMode = SystemMode.Counter;
        // Null ServerIp or CounterName and a port of zero or below keep the stored values.
        cfg.ServerIp = localConfig.ServerIp ?? cfg.ServerIp;
        cfg.CounterName = localConfig.CounterName ?? cfg.CounterName;
        cfg.ApiPort = localConfig.ApiPort > 0 ? localConfig.ApiPort : cfg.ApiPort;
        // License fields are copied from localConfig exactly as given, with no fallback to the
        // stored values.
        cfg.LicenseLocationCode = localConfig.LicenseLocationCode;
        cfg.LicenseMobile = localConfig.LicenseMobile;
        cfg.LicenseKey = localConfig.LicenseKey;
        cfg.LicenseName = localConfig.LicenseName;
        cfg.LicenseValidUntil = localConfig.LicenseValidUntil;
        cfg.LicenseUsageDays = localConfig.LicenseUsageDays;
        cfg.LicenseTrustedDate = localConfig.LicenseTrustedDate;
        cfg.LicenseDeviceMac = localConfig.LicenseDeviceMac;
        cfg.Initialized = true;
        // Runs on the same context before the single final save, so whatever it adds or changes is
        // committed together with the catalog.
        CounterSaleService.EnsureLocalCounter(db, cfg);
        db.SaveChanges();
        // Nothing deleted or written above is permanent until this commit.
        tx.Commit();
    }

    // ── Server: receive sale from counter ──

    private string ApplyCounterSaleJson(string? bodyJson)
    {
        // The body is checked in this order: trim and cut to the JSON object, reject if empty,
        // parse, and require at least one line. After that come the mode and MAC checks, the
        // invoice check, the duplicate-push check, the invoice rename and the stock check, and
        // only then the transaction.
        bodyJson = NormalizeJsonBody(bodyJson);
        if (string.IsNullOrWhiteSpace(bodyJson))
            return Fail("Empty sale POST body.");

        LanCounterSalePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LanCounterSalePayload>(bodyJson, Json);
        }
        catch (Exception ex)
        {
            return Fail("Bad sale JSON: " + ex.Message);
        }

        // Only the lines are checked here. The invoice number is checked after the mode and MAC
        // checks.
        if (payload == null || payload.Lines is not { Count: > 0 })
            return Fail("Sale needs invoice and at least one line.");

        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        if (cfg.SystemMode is not (SystemMode.Server or SystemMode.Offline))
            return Fail("This PC is not the shop server.");

        // The MAC is trimmed and upper-cased to match stored device rows. The registration check
        // runs only when the result has at least 8 characters, so a missing or short MAC skips it.
        var mac = (payload.CounterMac ?? "").Trim().ToUpperInvariant();
        if (mac.Length >= 8 && !db.LanCounterDevices.Any(x => x.Mac == mac))
            return Fail("Counter MAC not registered on server. Activate counter license first.");

        // The counter's own number is required because both the duplicate tag fallback and the
        // server invoice are built from it.
        var invoice = (payload.InvoiceNo ?? "").Trim();
        if (invoice.Length == 0)
            return Fail("Invoice number missing.");

        // Builds the duplicate-push tag from the best id available. The push id comes first, then
        // the counter's local sale id, then the invoice and total. Example: no push id and
        // LocalSaleId 42 give "LAN-{mac}-S42". With neither, invoice "C1-7" and total 150 give
        // "LAN-{mac}-C1-7-150.00".
        var pushUid = (payload.PushUid ?? "").Trim();
        var tag = !string.IsNullOrWhiteSpace(pushUid)
            ? $"LAN-{mac}-{pushUid}"
            : payload.LocalSaleId > 0
                ? $"LAN-{mac}-S{payload.LocalSaleId}"
                : $"LAN-{mac}-{invoice}-{payload.GrandTotal:0.00}";
        // The tag is stored as the audit row's Details when a sale is saved. Finding it means this
        // push was already stored, so the reply is success and nothing is saved again.
        if (db.AuditLogs.Any(x => x.Module == "Sale" && x.Details == tag))
        {
            // Looks up a sale whose number starts with the counter's invoice, so a renamed "-CT-"
            // form is found too. If none is found, the original number is returned.
            var existing = db.Sales.AsNoTracking()
                .Where(x => x.InvoiceNo.Substring(0, invoice.Length) == invoice)
                .Select(x => x.InvoiceNo)
                .FirstOrDefault();
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = "Sale already on server.",
                invoice = existing ?? invoice,
            }, Json);
        }

        // Picks the number before anything is written, so the stock check and the save use the
        // same final invoice.
        var serverInvoice = EnsureUniqueServerInvoice(db, invoice, mac, pushUid, payload.CounterName);
        // Stock is checked only in modes that track it, and every line is checked before any
        // write, so a short item rejects the whole sale.
        if (cfg.StockMode.TracksStock())
        {
            foreach (var line in payload.Lines)
            {
                var avail = GetAvailableQty(db, line.ItemId, line.ItemBatchId);
                // Sums every line for the same item, and for the same batch when this line has
                // one. Example: item 9 on two unbatched lines with qty 2 and 3 against 4 available
                // gives wanted 5, so the sale fails.
                var wanted = payload.Lines.Where(x => x.ItemId == line.ItemId && (line.ItemBatchId == null || x.ItemBatchId == line.ItemBatchId)).Sum(x => x.Qty);
                if (avail < wanted)
                {
                    var iname = db.Items.AsNoTracking().Where(x => x.ItemId == line.ItemId).Select(x => x.ItemName).FirstOrDefault();
                    return Fail($"Insufficient stock on server for {iname ?? "item"}. Sync catalog or reduce qty.");
                }
            }
        }

        // The header, details, stock rows, audit tag and counter number all commit together or not
        // at all.
        using var tx = db.Database.BeginTransaction();
        try
        {
            // SaleDate falls back to the server's local time when the counter sends none.
            var sale = new Sale
            {
                InvoiceNo = serverInvoice,
                SaleDate = payload.SaleDate ?? DateTime.Now,
                CustomerId = payload.CustomerId,
                UserId = payload.UserId,
                CounterId = payload.CounterId,
                SubTotal = payload.SubTotal,
                Discount = payload.Discount,
                Vat = payload.Vat,
                GrandTotal = payload.GrandTotal,
                Paid = payload.Paid,
                ChangeAmount = payload.ChangeAmount,
                PaymentMethod = (PaymentMethod)payload.PaymentMethod,
                Status = SaleStatus.Active,
            };
            db.Sales.Add(sale);
            // Saving the header first gives SaleId, which the stock rows use as ReferenceId.
            db.SaveChanges();

            foreach (var line in payload.Lines)
            {
                // Each line's item must exist on the server. If one does not, a failure reply is
                // returned and the sale is not committed.
                if (!db.Items.Any(x => x.ItemId == line.ItemId))
                    return Fail($"Unknown item id {line.ItemId} on server.");

                sale.Details.Add(new SaleDetail
                {
                    ItemId = line.ItemId,
                    ItemBatchId = line.ItemBatchId,
                    Qty = line.Qty,
                    SaleRate = line.SaleRate,
                    CostRate = line.CostRate,
                    Discount = line.Discount,
                    Amount = line.Amount,
                    Profit = line.Profit,
                    LineDescription = line.LineDescription,
                });
            }

            // Writes the detail rows through the sale's Details collection before stock is taken
            // out.
            db.SaveChanges();

            if (cfg.StockMode.TracksStock())
            {
                // One stock-out per saved detail, using the line's cost rate and the new sale id.
                foreach (var d in sale.Details)
                    ApplyStockOut(db, d.ItemId, d.ItemBatchId, d.Qty, d.CostRate, sale.SaleId);
                db.SaveChanges();
            }

            // This audit row carries the tag that the duplicate check looks for. It is written in
            // the same transaction as the sale, so a failed save leaves no tag and the counter can
            // push again.
            db.AuditLogs.Add(new AuditLog
            {
                UserId = payload.UserId,
                Action = "Counter sale (LAN)",
                Module = "Sale",
                Details = tag,
            });

            // Moves the server's copy of this counter's numbering past the invoice just stored.
            BumpCounterInvoiceNo(db, payload.CounterId, serverInvoice);

            db.SaveChanges();
            tx.Commit();
            return JsonSerializer.Serialize(new
            {
                success = true,
                message = "Sale saved on server.",
                saleId = sale.SaleId,
                invoice = sale.InvoiceNo,
            }, Json);
        }
        catch (Exception ex)
        {
            // Undoes every write made since BeginTransaction and reports the error to the counter.
            tx.Rollback();
            return Fail("Server sale save failed: " + ex.Message);
        }
    }

    /// <summary>Each LAN counter uses its own invoice series; central db may already have that number — rename push invoice.</summary>
    private static string EnsureUniqueServerInvoice(
        PosDbContext db,
        string counterInvoice,
        string mac,
        string? pushUid,
        string? counterName)
    {
        // Returns the counter's number unchanged when it is free. Otherwise it adds "-CT-" and a
        // suffix: the first 8 characters of the push id, else the last 4 of the MAC, else "CT".
        // Example: "C1-7" taken with push id "9f3c2a1b77" gives "C1-7-CT-9f3c2a1b". If that is
        // also taken, a UTC time stamp down to milliseconds is added, and that last form is not
        // checked again.
        if (!db.Sales.Any(x => x.InvoiceNo == counterInvoice))
            return counterInvoice;

        var suffix = !string.IsNullOrWhiteSpace(pushUid)
            ? pushUid[..Math.Min(8, pushUid.Length)]
            : mac.Length >= 4 ? mac[^4..] : "CT";
        var alt = counterInvoice + "-CT-" + suffix;
        if (!db.Sales.Any(x => x.InvoiceNo == alt))
            return alt;
        return counterInvoice + "-CT-" + suffix + "-" + DateTime.UtcNow.ToString("HHmmssfff");
    }

    /// <summary>
    /// Parses the sequence after the last dash, once any "-CT-" rename has been removed, and raises
    /// the counter's next number to at least one past it. Example: "C1-41-CT-ab12" becomes "C1-41",
    /// giving sequence 41 and next at least 42. A lower sequence never lowers the number.
    /// </summary>
    private static void BumpCounterInvoiceNo(PosDbContext db, int? counterId, string serverInvoice)
    {
        // Sales without a counter id, or with an id that has no counter row, leave all numbering
        // unchanged.
        if (counterId is not { } cid) return;
        var counter = db.Counters.FirstOrDefault(x => x.CounterId == cid);
        if (counter == null) return;
        var renameSuffix = serverInvoice.IndexOf("-CT-", StringComparison.Ordinal);
        if (renameSuffix >= 0)
            serverInvoice = serverInvoice[..renameSuffix];
        var dash = serverInvoice.LastIndexOf('-');
        // A number with no dash returns before the year is touched.
        if (dash < 0) return;
        if (int.TryParse(serverInvoice[(dash + 1)..], out var seq))
            counter.NextInvoiceNo = Math.Max(counter.NextInvoiceNo, seq + 1);
        // Runs even when the tail did not parse, setting the counter's year to the two-digit
        // current local year.
        counter.InvoiceYear = int.Parse(DateTime.Now.ToString("yy"));
    }

    /// <summary>
    /// With a batch id, this is that batch's quantity, or 0 if the batch is missing. Without one,
    /// it is the sum over the item's batches when that sum is above 0, and otherwise the stock
    /// ledger's total in minus total out.
    /// </summary>
    private static decimal GetAvailableQty(PosDbContext db, int itemId, int? batchId)
    {
        if (batchId.HasValue)
        {
            var bid = batchId.Value;
            return db.ItemBatches.AsNoTracking().FirstOrDefault(x => x.ItemBatchId == bid)?.Qty ?? 0;
        }

        // Quantities are pulled into memory and summed there. An item with no batches sums to 0
        // and falls through to the ledger.
        var batchSum = db.ItemBatches.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => x.Qty)
            .ToList()
            .Sum();
        // A batch sum of 0 or below also falls through. Example: batches of 3 and -3 sum to 0, so
        // the ledger decides.
        if (batchSum > 0) return batchSum;

        var qtyIn = db.StockTransactions.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => x.QtyIn)
            .ToList()
            .Sum();
        var qtyOut = db.StockTransactions.AsNoTracking()
            .Where(x => x.ItemId == itemId)
            .Select(x => x.QtyOut)
            .ToList()
            .Sum();
        // Example: ledger in 10 and out 4 give 6 available.
        return qtyIn - qtyOut;
    }

    /// <summary>
    /// Lowers the batch quantity on the tracked entity when a batch id is given and the batch
    /// exists. A ledger row is added in every case, so ledger-based stock drops even for unbatched
    /// items. Both changes wait for the caller's SaveChanges.
    /// </summary>
    private static void ApplyStockOut(PosDbContext db, int itemId, int? batchId, decimal qty, decimal rate, int saleId)
    {
        if (batchId.HasValue)
        {
            var bid = batchId.Value;
            var batch = db.ItemBatches.FirstOrDefault(x => x.ItemBatchId == bid);
            if (batch != null) batch.Qty -= qty;
        }

        db.StockTransactions.Add(new StockTransaction
        {
            Date = DateTime.Now,
            ItemId = itemId,
            ItemBatchId = batchId,
            TransactionType = TransactionType.Sale,
            ReferenceId = saleId,
            QtyOut = qty,
            Rate = rate,
        });
    }

    /// <summary>
    /// Trims whitespace and a leading byte-order mark, then keeps the text from the first '{' to
    /// the last '}', e.g. "data={...}\r\n" becomes "{...}". Text without a brace pair is returned
    /// trimmed and is left for the deserializer to reject.
    /// </summary>
    private static string? NormalizeJsonBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        body = body.Trim().TrimStart('\uFEFF');
        var start = body.IndexOf('{');
        var end = body.LastIndexOf('}');
        if (start >= 0 && end > start)
            body = body[start..(end + 1)];
        return body;
    }

    /// <summary>
    /// Produces {"success":false,"message":...}, the shape the counter's payload classes read as
    /// Success false with a Message.
    /// </summary>
    private static string Fail(string message) =>
        JsonSerializer.Serialize(new { success = false, message }, Json);

    /// <summary>
    /// Drops the query string, adds a leading slash if missing, removes trailing slashes and
    /// lower-cases the path. A null path or "/" ends up as "", which fails the prefix check.
    /// </summary>
    private static string NormalizePath(string path)
    {
        var p = (path ?? "/").Split('?')[0].Trim();
        if (!p.StartsWith('/')) p = "/" + p;
        return p.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// The server serializes and the counter deserializes this same class. Success and Message also
    /// bind a Fail reply, and any property missing from the JSON keeps the default set here.
    /// </summary>
    private sealed class LanCatalogPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string ShopName { get; set; } = "";
        public int BusinessType { get; set; }
        public int StockMode { get; set; }
        public string Country { get; set; } = "Bangladesh";
        public string LocationCode { get; set; } = "MAIN";
        public string? LocationName { get; set; }
        public bool ShopSetupDone { get; set; }
        public int ItemCount { get; set; }
        public LanCompanyDto? Company { get; set; }
        public List<LanCategoryDto>? Categories { get; set; }
        public List<LanBrandDto>? Brands { get; set; }
        public List<LanUnitDto>? Units { get; set; }
        public List<LanCounterDto>? Counters { get; set; }
        public List<LanCustomerDto>? Customers { get; set; }
        public List<LanSupplierDto>? Suppliers { get; set; }
        public List<LanItemDto>? Items { get; set; }
        public List<LanBatchDto>? Batches { get; set; }
        public List<LanStockTxDto>? StockRows { get; set; }
        public List<LanUserDto>? Users { get; set; }
        public List<LanPromotionDto>? Promotions { get; set; }
        public List<LanPromotionSlabDto>? PromotionSlabs { get; set; }
        public List<LanPromotionProductDto>? PromotionProducts { get; set; }
    }

    /// <summary>
    /// Filled by an inline projection in BuildCatalogJson and read back field by field in
    /// ApplyCatalog, so a field added here has to be added in both places.
    /// </summary>
    private sealed class LanPromotionDto
    {
        public int PromotionId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string SlabBasis { get; set; } = "AMOUNT";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Priority { get; set; }
        public string? Remarks { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Carries the promotion id so slabs can be reattached to the promotions inserted just before
    /// them.
    /// </summary>
    private sealed class LanPromotionSlabDto
    {
        public int PromotionSlabId { get; set; }
        public int PromotionId { get; set; }
        public int SeqNo { get; set; }
        public decimal FromValue { get; set; }
        public decimal? ToValue { get; set; }
        public string BenefitType { get; set; } = "PERCENT";
        public decimal? DiscountPct { get; set; }
        public decimal? DiscountAmount { get; set; }
        public int? FreeItemId { get; set; }
        public decimal? FreeQty { get; set; }
    }

    /// <summary>
    /// Item and free-item ids refer to server items, which keep the same ids on the counter after a
    /// pull.
    /// </summary>
    private sealed class LanPromotionProductDto
    {
        public int PromotionProductId { get; set; }
        public int PromotionId { get; set; }
        public int ItemId { get; set; }
        public string RuleType { get; set; } = "DISCOUNT_PCT";
        public decimal BuyQty { get; set; }
        public decimal GetQty { get; set; }
        public int? GetItemId { get; set; }
        public decimal? DiscountPct { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal MinLineQty { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Wraps the dashboard snapshot with the same Success and Message flags used by every other
    /// reply.
    /// </summary>
    private sealed class LanDashboardPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public DashboardSnapshot? Dashboard { get; set; }
    }

    /// <summary>
    /// Body of a counter's sale push. PushUid, CounterMac and LocalSaleId feed the duplicate tag,
    /// InvoiceNo is the counter's own series, and the totals are stored exactly as sent without
    /// being recomputed.
    /// </summary>
    private sealed class LanCounterSalePayload
    {
        public string? PushUid { get; set; }
        public string? CounterMac { get; set; }
        public string? CounterName { get; set; }
        public int LocalSaleId { get; set; }
        public string? InvoiceNo { get; set; }
        public DateTime? SaleDate { get; set; }
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        public int? CounterId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        public decimal ChangeAmount { get; set; }
        public int PaymentMethod { get; set; }
        public List<LanCounterSaleLine>? Lines { get; set; }
    }

    /// <summary>
    /// Each line is stored as a SaleDetail. Qty and ItemBatchId also drive the stock check and the
    /// stock-out.
    /// </summary>
    private sealed class LanCounterSaleLine
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public decimal Qty { get; set; }
        public decimal SaleRate { get; set; }
        public decimal CostRate { get; set; }
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public string? LineDescription { get; set; }
    }

    /// <summary>
    /// Both ends use this class, so the JSON keys follow these property names, including
    /// "discountEnabledBool", which maps to the company's DiscountEnabled.
    /// </summary>
    private sealed class LanCompanyDto
    {
        public string ShopName { get; set; } = "";
        public string? Address { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public string Currency { get; set; } = "BDT";
        public int DecimalPlaces { get; set; } = 2;
        public string InvoicePrefix { get; set; } = "INV";
        public int NextInvoiceNo { get; set; } = 1;
        public bool VatEnabled { get; set; }
        public decimal VatPercent { get; set; }
        public bool DiscountEnabledBool { get; set; }
        public string ThankYouMessage { get; set; } = "Thank you";
        public bool AllowAdjustRateOnInvoice { get; set; }
        public bool AddDescriptionOnInvoice { get; set; }
        public bool UpdateSalePriceOnInvoice { get; set; }
        public bool UpdateBuyPriceOnGrn { get; set; } = true;
        public int InvoiceFormat { get; set; }

        public static LanCompanyDto From(Company c) => new()
        {
            ShopName = c.ShopName,
            Address = c.Address,
            Mobile = c.Mobile,
            Email = c.Email,
            Currency = c.Currency,
            DecimalPlaces = c.DecimalPlaces,
            InvoicePrefix = c.InvoicePrefix,
            NextInvoiceNo = c.NextInvoiceNo,
            VatEnabled = c.VatEnabled,
            VatPercent = c.VatPercent,
            DiscountEnabledBool = c.DiscountEnabled,
            ThankYouMessage = c.ThankYouMessage,
            AllowAdjustRateOnInvoice = c.AllowAdjustRateOnInvoice,
            AddDescriptionOnInvoice = c.AddDescriptionOnInvoice,
            UpdateSalePriceOnInvoice = c.UpdateSalePriceOnInvoice,
            UpdateBuyPriceOnGrn = c.UpdateBuyPriceOnGrn,
            InvoiceFormat = (int)c.InvoiceFormat,
        };
    }

    private sealed class LanCategoryDto
    {
        public int CategoryId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;

        public static LanCategoryDto From(Category c) => new()
        {
            CategoryId = c.CategoryId,
            Code = c.Code,
            Name = c.Name,
            IsActive = c.IsActive,
        };
    }

    private sealed class LanBrandDto
    {
        public int BrandId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;

        public static LanBrandDto From(Brand b) => new() { BrandId = b.BrandId, Code = b.Code, Name = b.Name, IsActive = b.IsActive };
    }

    private sealed class LanUnitDto
    {
        public int UnitId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;

        public static LanUnitDto From(Unit u) => new() { UnitId = u.UnitId, Code = u.Code, Name = u.Name, IsActive = u.IsActive };
    }

    /// <summary>
    /// The counter's id, name, invoice code and next number are what ApplyCatalog merges with local
    /// numbering.
    /// </summary>
    private sealed class LanCounterDto
    {
        public int CounterId { get; set; }
        public string CounterName { get; set; } = "";
        /// <summary>Counter code — sale invoices use this prefix.</summary>
        public string InvoiceCode { get; set; } = "C1";
        public int NextInvoiceNo { get; set; } = 1;
        public int InvoiceYear { get; set; }
        public bool IsActive { get; set; } = true;

        public static LanCounterDto From(Counter c) => new()
        {
            CounterId = c.CounterId,
            CounterName = c.CounterName,
            InvoiceCode = c.InvoiceCode,
            NextInvoiceNo = c.NextInvoiceNo,
            InvoiceYear = c.InvoiceYear,
            IsActive = c.IsActive,
        };
    }

    private sealed class LanCustomerDto
    {
        public int CustomerId { get; set; }
        public string CustomerCode { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsActive { get; set; } = true;

        public static LanCustomerDto From(Customer c) => new()
        {
            CustomerId = c.CustomerId,
            CustomerCode = c.CustomerCode,
            CustomerName = c.CustomerName,
            Mobile = c.Mobile,
            Address = c.Address,
            OpeningBalance = c.OpeningBalance,
            IsActive = c.IsActive,
        };
    }

    private sealed class LanSupplierDto
    {
        public int SupplierId { get; set; }
        public string SupplierCode { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string? Mobile { get; set; }
        public string? Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsActive { get; set; } = true;

        public static LanSupplierDto From(Supplier s) => new()
        {
            SupplierId = s.SupplierId,
            SupplierCode = s.SupplierCode,
            SupplierName = s.SupplierName,
            Mobile = s.Mobile,
            Address = s.Address,
            OpeningBalance = s.OpeningBalance,
            CreditLimit = s.CreditLimit,
            IsActive = s.IsActive,
        };
    }

    /// <summary>
    /// Reply of the sales history endpoint, and also of a Fail reply read on the counter side.
    /// </summary>
    private sealed class LanSalesPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<LanSaleDto>? Sales { get; set; }
    }

    private sealed class LanPurchasesPayload
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public List<LanPurchaseDto>? Purchases { get; set; }
    }

    /// <summary>
    /// Has no SaleId, so the invoice number is the only key that identifies a sale across machines.
    /// </summary>
    private sealed class LanSaleDto
    {
        public string InvoiceNo { get; set; } = "";
        public DateTime SaleDate { get; set; }
        public int? CustomerId { get; set; }
        public int? UserId { get; set; }
        public int? CounterId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        public decimal ChangeAmount { get; set; }
        public int PaymentMethod { get; set; }
        public List<LanSaleDetailDto>? Details { get; set; }

        public static LanSaleDto From(Sale s) => new()
        {
            InvoiceNo = s.InvoiceNo,
            SaleDate = s.SaleDate,
            CustomerId = s.CustomerId,
            UserId = s.UserId,
            CounterId = s.CounterId,
            SubTotal = s.SubTotal,
            Discount = s.Discount,
            Vat = s.Vat,
            GrandTotal = s.GrandTotal,
            Paid = s.Paid,
            ChangeAmount = s.ChangeAmount,
            PaymentMethod = (int)s.PaymentMethod,
            Details = s.Details.Select(LanSaleDetailDto.From).ToList(),
        };
    }

    private sealed class LanSaleDetailDto
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public decimal Qty { get; set; }
        public decimal SaleRate { get; set; }
        public decimal CostRate { get; set; }
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public string? LineDescription { get; set; }

        public static LanSaleDetailDto From(SaleDetail d) => new()
        {
            ItemId = d.ItemId,
            ItemBatchId = d.ItemBatchId,
            Qty = d.Qty,
            SaleRate = d.SaleRate,
            CostRate = d.CostRate,
            Discount = d.Discount,
            Amount = d.Amount,
            Profit = d.Profit,
            LineDescription = d.LineDescription,
        };
    }

    /// <summary>
    /// As with sales, no purchase id is sent, and the counter matches purchases on the invoice
    /// number.
    /// </summary>
    private sealed class LanPurchaseDto
    {
        public string InvoiceNo { get; set; } = "";
        public DateTime PurchaseDate { get; set; }
        public int? SupplierId { get; set; }
        public int? UserId { get; set; }
        public decimal TotalAmount { get; set; }
        public string? Remarks { get; set; }
        public List<LanPurchaseDetailDto>? Details { get; set; }

        public static LanPurchaseDto From(Purchase p) => new()
        {
            InvoiceNo = p.InvoiceNo,
            PurchaseDate = p.PurchaseDate,
            SupplierId = p.SupplierId,
            UserId = p.UserId,
            TotalAmount = p.TotalAmount,
            Remarks = p.Remarks,
            Details = p.Details.Select(LanPurchaseDetailDto.From).ToList(),
        };
    }

    private sealed class LanPurchaseDetailDto
    {
        public int ItemId { get; set; }
        public int? ItemBatchId { get; set; }
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public decimal Qty { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal Amount { get; set; }

        public static LanPurchaseDetailDto From(PurchaseDetail d) => new()
        {
            ItemId = d.ItemId,
            ItemBatchId = d.ItemBatchId,
            BatchNo = d.BatchNo,
            ExpiryDate = d.ExpiryDate,
            Qty = d.Qty,
            BuyPrice = d.BuyPrice,
            Amount = d.Amount,
        };
    }

    /// <summary>
    /// Enums travel as ints and are cast back in ApplyCatalog.
    /// </summary>
    private sealed class LanItemDto
    {
        public int ItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string? Barcode { get; set; }
        public int BarcodeType { get; set; }
        public string ItemName { get; set; } = "";
        public int ItemType { get; set; }
        public int? CategoryId { get; set; }
        public int? BrandId { get; set; }
        public int? UnitId { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal MinStock { get; set; }
        public bool IsActive { get; set; } = true;

        public static LanItemDto From(Item i) => new()
        {
            ItemId = i.ItemId,
            ItemCode = i.ItemCode,
            Barcode = i.Barcode,
            BarcodeType = (int)i.BarcodeType,
            ItemName = i.ItemName,
            ItemType = (int)i.ItemType,
            CategoryId = i.CategoryId,
            BrandId = i.BrandId,
            UnitId = i.UnitId,
            BuyPrice = i.BuyPrice,
            SalePrice = i.SalePrice,
            MinStock = i.MinStock,
            IsActive = i.IsActive,
        };
    }

    private sealed class LanBatchDto
    {
        public int ItemBatchId { get; set; }
        public int ItemId { get; set; }
        public string BatchNo { get; set; } = "";
        public DateTime? ExpiryDate { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal Qty { get; set; }

        public static LanBatchDto From(ItemBatch b) => new()
        {
            ItemBatchId = b.ItemBatchId,
            ItemId = b.ItemId,
            BatchNo = b.BatchNo,
            ExpiryDate = b.ExpiryDate,
            PurchasePrice = b.PurchasePrice,
            SalePrice = b.SalePrice,
            Qty = b.Qty,
        };
    }

    /// <summary>
    /// Keeps the server's TransactionId so ledger rows keep the same keys on the counter.
    /// </summary>
    private sealed class LanStockTxDto
    {
        public int TransactionId { get; set; }
        public DateTime Date { get; set; }
        public int ItemId { get; set; }
        public int TransactionType { get; set; }
        public int? ReferenceId { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal Rate { get; set; }
        public string? Remarks { get; set; }

        public static LanStockTxDto From(StockTransaction t) => new()
        {
            TransactionId = t.TransactionId,
            Date = t.Date,
            ItemId = t.ItemId,
            TransactionType = (int)t.TransactionType,
            ReferenceId = t.ReferenceId,
            QtyIn = t.QtyIn,
            QtyOut = t.QtyOut,
            Rate = t.Rate,
            Remarks = t.Remarks,
        };
    }

    /// <summary>
    /// The role travels by name because role ids can differ between machines. The password hash is
    /// copied so counter logins accept the same passwords as the server.
    /// </summary>
    private sealed class LanUserDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; } = "";
        public string FullName { get; set; } = "";
        public string? Mobile { get; set; }
        public string PasswordHash { get; set; } = "";
        public string RoleName { get; set; } = "Cashier";
        public bool IsActive { get; set; } = true;
        public bool IsOwner { get; set; }
        public bool AllowMobileApp { get; set; }
        public List<string>? MenuSlugs { get; set; }

        /// <summary>
        /// Needs Role and MenuAccess loaded. Owners send null MenuSlugs, and other users send a
        /// case-insensitive distinct list.
        /// </summary>
        public static LanUserDto From(User u) => new()
        {
            UserId = u.UserId,
            UserName = u.UserName,
            FullName = u.FullName,
            Mobile = u.Mobile,
            PasswordHash = u.PasswordHash,
            RoleName = u.Role?.RoleName ?? "Cashier",
            IsOwner = u.IsOwner,
            IsActive = u.IsActive,
            AllowMobileApp = u.AllowMobileApp,
            MenuSlugs = u.IsOwner ? null : u.MenuAccess.Select(x => x.MenuSlug).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    /// <summary>
    /// Null leaves the user's menu access unchanged, while an empty list removes all of it. The
    /// delete runs at once as SQL, and the new rows wait for the caller's SaveChanges.
    /// </summary>
    private static void ApplyUserMenuSlugs(PosDbContext db, int userId, List<string>? slugs)
    {
        if (slugs == null) return;
        db.UserMenuAccess.Where(x => x.UserId == userId).ExecuteDelete();
        // Blank slugs are dropped, case-insensitive duplicates are collapsed, and each kept slug
        // is trimmed before it is stored.
        foreach (var s in slugs.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            db.UserMenuAccess.Add(new UserMenuAccess { UserId = userId, MenuSlug = s.Trim() });
    }
}
