/*
 * Reads, searches and saves catalogue items and their lookup tables: categories, brands, units,
 * generics, manufacturers, suppliers, racks, bins and customers. It also exports and imports items
 * as CSV and seeds a pharmacy catalogue from a file. Every public method opens its own context
 * from the injected factory and disposes it before returning, so read results come back detached
 * and saves work only on entities loaded or added within that call. Searches match name, code and
 * barcode ignoring case, and try weight-scale barcodes first through WeightBarcode.TryParse. CSV
 * import matches rows to items in memory, creates some missing lookups as it goes, saves once, and
 * then passes opening quantities to StockService.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using POS.Core;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>
/// Holds no state besides its two injected dependencies; all data lives in the database and in the
/// short-lived contexts each method creates.
/// </summary>
public sealed class CatalogService
{
    /// <summary>
    /// Source of short-lived contexts; each method wraps its own in a using declaration, so nothing
    /// tracked by one call carries into the next.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// Used only by ImportItemsFromCsv, to record opening stock for imported rows once they have
    /// database ids.
    /// </summary>
    private readonly StockService _stock;

    public CatalogService(IDbContextFactory<PosDbContext> factory, StockService stock)
    {
        _factory = factory;
        _stock = stock;
    }

    // ---------- Items ----------
    /// <summary>Fast list query for desktop grids.</summary>
    public List<Item> GetItems(string? search = null, bool activeOnly = false)
    {
        using var db = _factory.CreateDbContext();
        // activeOnly drops inactive items; a null or blank search applies no text filter.
        var q = ListQuery(db, search, activeOnly);
        return ProjectList(q.OrderBy(x => x.ItemName));
    }

    /// <summary>Paged list for tablet/phone (virtualized master list).</summary>
    public ItemPageResult GetItemsPage(string? search, int page, int pageSize)
    {
        // Page numbers below 1 are treated as the first page, so Skip never gets a negative count.
        if (page < 1) page = 1;
        // Sizes below 10 fall back to 25 and sizes above 200 are capped at 200; a request for 5
        // rows per page gets 25, and one for 500 gets 200.
        pageSize = pageSize switch { < 10 => 25, > 200 => 200, _ => pageSize };
        using var db = _factory.CreateDbContext();
        var q = ListQuery(db, search, false);
        // Total is counted over the whole filtered query, before Skip and Take, so the caller can
        // size its virtual list.
        var total = q.Count();
        // With page 3 and pageSize 25 the query skips 50 rows and takes the next 25 in item-name
        // order, the same order GetItems uses, so pages stay consistent between calls.
        var rows = ProjectList(q.OrderBy(x => x.ItemName).Skip((page - 1) * pageSize).Take(pageSize));
        return new ItemPageResult { Total = total, Page = page, PageSize = pageSize, Rows = rows };
    }

    /// <summary>
    /// Builds the untracked base query shared by GetItems, GetItemsPage and ExportItemsCsv; nothing
    /// runs until a caller enumerates it.
    /// </summary>
    private static IQueryable<Item> ListQuery(PosDbContext db, string? search, bool activeOnly)
    {
        var q = db.Items
            .AsNoTracking()
            .Include(x => x.Category)
            .AsQueryable();
        if (activeOnly) q = q.Where(x => x.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and lowered once and each column is lowered in the query, so the
            // match ignores case; "  MILK " looks for "milk" inside name, code or barcode.
            var s = search.Trim().ToLower();
            // Items without a barcode are excluded from the barcode test before it is lowered, so
            // only items that have one can match on it.
            q = q.Where(x => x.ItemName.ToLower().Contains(s) ||
                             x.ItemCode.ToLower().Contains(s) ||
                             (x.Barcode != null && x.Barcode.ToLower().Contains(s)));
        }
        return q;
    }

    /// <summary>
    /// The first Select runs in the database and reads only the listed columns plus the names of
    /// related rows, not whole related entities. After ToList, each row becomes a new detached Item
    /// whose navigation properties are stub objects holding only a name or code. That is enough for
    /// grid display but not for saving back. A blank Lhdn is shown as "N/A", the same default
    /// SaveItem writes.
    /// </summary>
    private static List<Item> ProjectList(IQueryable<Item> q) => q
        .Select(x => new
        {
            x.ItemId, x.ItemCode, x.Barcode, x.BarcodeType, x.ItemName, x.ItemType, x.CategoryId,
            CategoryName = x.Category != null ? x.Category.Name : null,
            x.BrandId, BrandName = x.Brand != null ? x.Brand.Name : null,
            x.UnitId, UnitName = x.Unit != null ? x.Unit.Name : null,
            GenericName = x.Generic != null ? x.Generic.GenericName : null,
            ManufacturerName = x.Manufacturer != null ? x.Manufacturer.Name : null,
            SupplierName = x.DefaultSupplier != null ? x.DefaultSupplier.SupplierName : null,
            RackName = x.Rack != null ? x.Rack.Name : null,
            BinCode = x.Bin != null ? x.Bin.Code : null,
            x.BuyPrice, x.SalePrice, x.MinStock,
            x.Sst, x.Lhdn,
            x.IsActive,
        })
        .ToList()
        .Select(x => new Item
        {
            ItemId = x.ItemId,
            ItemCode = x.ItemCode,
            Barcode = x.Barcode,
            BarcodeType = x.BarcodeType,
            ItemName = x.ItemName,
            ItemType = x.ItemType,
            CategoryId = x.CategoryId,
            Category = x.CategoryName != null ? new Category { Name = x.CategoryName } : null,
            BrandId = x.BrandId,
            Brand = x.BrandName != null ? new Brand { Name = x.BrandName } : null,
            UnitId = x.UnitId,
            Unit = x.UnitName != null ? new Unit { Name = x.UnitName } : null,
            Generic = x.GenericName != null ? new Generic { GenericName = x.GenericName } : null,
            Manufacturer = x.ManufacturerName != null ? new Manufacturer { Name = x.ManufacturerName } : null,
            DefaultSupplier = x.SupplierName != null ? new Supplier { SupplierName = x.SupplierName } : null,
            Rack = x.RackName != null ? new Rack { Name = x.RackName } : null,
            Bin = x.BinCode != null ? new Bin { Code = x.BinCode } : null,
            BuyPrice = x.BuyPrice,
            SalePrice = x.SalePrice,
            MinStock = x.MinStock,
            Sst = x.Sst,
            Lhdn = string.IsNullOrWhiteSpace(x.Lhdn) ? "N/A" : x.Lhdn,
            IsActive = x.IsActive,
        })
        .ToList();

    /// <summary>
    /// Returns the item row alone, with no related entities loaded, or null when no item has that
    /// id.
    /// </summary>
    public Item? GetItem(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Items.AsNoTracking().FirstOrDefault(x => x.ItemId == id);
    }

    public Item? FindByBarcodeOrCode(string value)
    {
        using var db = _factory.CreateDbContext();
        // The input is trimmed but must not be null, since Trim is called on it directly.
        var key = value.Trim();
        // Weight barcode: scale encoded the PLU as the item code with a weight
        // suffix and no master barcode record — resolve the item from the prefix.
        if (WeightBarcode.TryParse(key, out var pluCode, out _))
        {
            // Runs only when the scanned text parses as a weight barcode; if no active weight item
            // has that PLU, the normal code and barcode search below still runs.
            var weighed = FindWeightItem(db, pluCode);
            if (weighed != null) return weighed;
        }
        // Because && binds tighter than ||, the condition reads as (barcode matches) or (item code
        // matches); both comparisons ignore case and only active items qualify.
        return db.Items.AsNoTracking()
            .Include(x => x.Batches)     // shelf quantity
            .Include(x => x.Rack)        // so the location badge shows
            .Include(x => x.Bin)
            .FirstOrDefault(x => x.IsActive &&
                (x.Barcode != null && x.Barcode.ToLower() == key.ToLower() ||
                 x.ItemCode.ToLower() == key.ToLower()));
    }

    /// <summary>
    /// Public entry for resolving a PLU to its weight item with a fresh context.
    /// </summary>
    public Item? FindWeightItem(string itemCode)
    {
        using var db = _factory.CreateDbContext();
        return FindWeightItem(db, itemCode);
    }

    /// <summary>
    /// Compares the code without lowering it, unlike the other lookups, and only for active items
    /// marked BarcodeType.Weight, so a normal item with the same code is never returned. Batches,
    /// rack and bin are loaded for the same display needs as in FindByBarcodeOrCode.
    /// </summary>
    private static Item? FindWeightItem(PosDbContext db, string itemCode) =>
        db.Items.AsNoTracking()
            .Include(x => x.Batches)
            .Include(x => x.Rack)
            .Include(x => x.Bin)
            .FirstOrDefault(x => x.IsActive &&
                x.BarcodeType == BarcodeType.Weight &&
                x.ItemCode == itemCode);

    public List<Item> SearchLookup(string term, int take = 20, int? supplierId = null)
    {
        // A null term is treated as empty, and an empty or blank term returns an empty list
        // without touching the database.
        var s = (term ?? "").Trim();
        if (s.Length == 0) return new List<Item>();
        using var db = _factory.CreateDbContext();
        // Pharmacy mode comes from the first configuration row's business type; it widens the text
        // search below to generic and supplier fields.
        var pharmacyMode = SupportsMedicine(db.Configurations.AsNoTracking()
            .Select(x => x.BusinessType).FirstOrDefault());
        // Generic and default supplier are included because both the pharmacy filter and the final
        // ranking read them.
        var q = db.Items.AsNoTracking()
            .Include(x => x.Generic)
            .Include(x => x.DefaultSupplier)
            .Include(x => x.Rack)
            .Include(x => x.Bin)
            .Where(x => x.IsActive);

        // Supplier folder: only items with this default supplier or bought from it.
        if (supplierId.HasValue && supplierId > 0)
        {
            var sid = supplierId.Value;
            // Left as an unexecuted query, so the ids bought from the supplier become a subquery
            // inside the item query's SQL rather than a loaded list.
            var bought = db.PurchaseDetails.AsNoTracking()
                .Where(x => x.Purchase != null && x.Purchase.SupplierId == sid)
                .Select(x => x.ItemId);
            // An item qualifies through either path, so one whose default supplier has changed
            // still appears under every supplier it was bought from.
            q = q.Where(x => x.DefaultSupplierId == sid || bought.Contains(x.ItemId));
        }

        if (WeightBarcode.TryParse(s, out var pluCode, out _))
        {
            // A matching weight item is returned alone and straight from FindWeightItem, so the
            // supplier filter above does not narrow it.
            var weighed = FindWeightItem(db, pluCode);
            if (weighed != null) return new List<Item> { weighed };
        }

        var lower = s.ToLower();
        // Exact code or barcode matches are tried only for terms of four or more characters; with
        // a hit, up to take such items are returned and the broad search is skipped.
        if (s.Length >= 4)
        {
            var exact = q.Where(x =>
                (x.Barcode != null && x.Barcode.ToLower() == lower) || x.ItemCode.ToLower() == lower)
                .Take(take).ToList();
            if (exact.Count > 0) return exact;
        }

        // Every billing-relevant field searches (after exact code match).
        var tokens = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each token adds another Where, so an item must match every token, while within one token
        // any listed field may match; "para 500" needs both "para" and "500" to appear somewhere.
        foreach (var tok in tokens)
        {
            // A single keystroke should feel like a "starts with" answer, not
            // a broad "any match" scan; once a second character is typed, go
            // back to broad matching so typo recovery still works.
            var pattern = s.Length == 1
                ? EscapeLike(tok).ToLower() + "%"
                : "%" + EscapeLike(tok).ToLower() + "%";
            if (pharmacyMode)
            {
                // Supplier join only in pharmacy mode — folder browsing and
                // supplier name are pharmacy concepts.
                var fromSupplier = db.PurchaseDetails.AsNoTracking()
                    .Where(d => d.Purchase != null && d.Purchase.Supplier != null &&
                        (EF.Functions.Like(d.Purchase.Supplier.SupplierName.ToLower(), pattern) ||
                         EF.Functions.Like(d.Purchase.Supplier.SupplierCode.ToLower(), pattern)))
                    .Select(d => d.ItemId);
                // In pharmacy mode a token may also match the generic's name or code, the default
                // supplier's name or code, or the supplier of any purchase line for the item.
                q = q.Where(x =>
                    EF.Functions.Like(x.ItemName.ToLower(), pattern) ||
                    EF.Functions.Like(x.ItemCode.ToLower(), pattern) ||
                    (x.Barcode != null && EF.Functions.Like(x.Barcode.ToLower(), pattern)) ||
                    (x.Generic != null && (EF.Functions.Like(x.Generic.GenericName.ToLower(), pattern) ||
                                           EF.Functions.Like(x.Generic.GenericCode.ToLower(), pattern))) ||
                    (x.DefaultSupplier != null && (EF.Functions.Like(x.DefaultSupplier.SupplierName.ToLower(), pattern) ||
                                                   EF.Functions.Like(x.DefaultSupplier.SupplierCode.ToLower(), pattern))) ||
                    fromSupplier.Contains(x.ItemId));
            }
            else
            {
                // Outside pharmacy mode only name, code and barcode are searched.
                q = q.Where(x =>
                    EF.Functions.Like(x.ItemName.ToLower(), pattern) ||
                    EF.Functions.Like(x.ItemCode.ToLower(), pattern) ||
                    (x.Barcode != null && EF.Functions.Like(x.Barcode.ToLower(), pattern)));
            }
        }
        // Rank the page: name prefix first, then generic, then supplier.
        return q.OrderBy(x => x.ItemName).Take(take).ToList()
            .OrderBy(x => StartsWith(x.ItemName, s) ? 0
                : StartsWith(x.Generic?.GenericName, s) ? 1
                : StartsWith(x.DefaultSupplier?.SupplierName, s) ? 2 : 3)
            .ThenBy(x => x.ItemName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Every active item that belongs to a supplier's "folder":
    /// its default supplier or any item ever bought from it.</summary>
    public List<Item> ItemsForSupplier(int supplierId)
    {
        // A zero or negative supplier id returns an empty list without a query.
        if (supplierId <= 0) return new List<Item>();
        using var db = _factory.CreateDbContext();
        var bought = db.PurchaseDetails.AsNoTracking()
            .Where(x => x.Purchase != null && x.Purchase.SupplierId == supplierId)
            .Select(x => x.ItemId);
        // Uses the same folder rule as the supplier filter in SearchLookup: default supplier or
        // any purchase line from that supplier, active items only, ordered by name.
        return db.Items.AsNoTracking()
            .Where(x => x.IsActive && (x.DefaultSupplierId == supplierId || bought.Contains(x.ItemId)))
            .OrderBy(x => x.ItemName)
            .ToList();
    }

    /// <summary>
    /// Null or blank values never count as a prefix match. SearchLookup calls this with the whole
    /// trimmed term to rank its page: name prefix 0, generic 1, default supplier 2, others 3, with
    /// ties sorted by name ignoring case. The ranking only reorders the first take rows already
    /// chosen in name order.
    /// </summary>
    private static bool StartsWith(string? value, string term) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.StartsWith(term, StringComparison.OrdinalIgnoreCase);

    /// <summary>Touchscreen POS quick picks — recent sellers, then active items.</summary>
    public List<Item> GetPosQuickItems(int? categoryId = null, int take = 48)
    {
        using var db = _factory.CreateDbContext();
        // The window is the last 180 days, counted from midnight today.
        var from = DateTime.Today.AddDays(-180);
        // Popularity counts sale lines per item, not quantities sold. Only active sales in the
        // window count, and only for items still active and, when a category is given, in that
        // category. The top take item ids come back most-sold first.
        var topIds = db.SaleDetails.AsNoTracking()
            .Where(x => x.Sale != null && x.Sale.Status == SaleStatus.Active
                        && x.Sale.SaleDate >= from && x.Item != null && x.Item.IsActive
                        && (categoryId == null || x.Item.CategoryId == categoryId))
            .GroupBy(x => x.ItemId)
            .Select(g => new { ItemId = g.Key, Hits = g.Count() })
            .OrderByDescending(x => x.Hits)
            .Take(take)
            .Select(x => x.ItemId)
            .ToList();

        // This query returns rows in no set order, so the next step rebuilds the ranking from
        // topIds.
        var items = db.Items.AsNoTracking()
            .Include(x => x.Batches)
            .Where(x => x.IsActive && topIds.Contains(x.ItemId))
            .ToList();
        // Walks topIds in rank order; an id with no loaded item yields null, which OfType drops.
        var popular = topIds.Select(id => items.FirstOrDefault(x => x.ItemId == id))
            .OfType<Item>()
            .ToList();
        if (popular.Count >= take) return popular;

        // Ids already chosen are excluded, so the filler never repeats a popular item.
        var have = popular.Select(x => x.ItemId).ToHashSet();
        // Fills the remaining slots with other active items of the category in name order; with
        // take 48 and 30 popular items, 18 more are added.
        var rest = db.Items.AsNoTracking()
            .Include(x => x.Batches)
            .Where(x => x.IsActive && !have.Contains(x.ItemId)
                        && (categoryId == null || x.CategoryId == categoryId))
            .OrderBy(x => x.ItemName)
            .Take(take - popular.Count)
            .ToList();
        popular.AddRange(rest);
        return popular;
    }

    public ServiceResult SaveItem(Item item)
    {
        // Validation happens before any context is opened, so a failed check touches nothing.
        if (string.IsNullOrWhiteSpace(item.ItemName))
            return ServiceResult.Fail("Item name is required.");
        if (string.IsNullOrWhiteSpace(item.ItemCode))
            return ServiceResult.Fail("Item code is required.");
        if (item.BarcodeType == BarcodeType.Weight)
        {
            // Scale barcodes encode this code — must be a fixed 5-digit PLU.
            var code = item.ItemCode.Trim();
            // "01234" passes, while "1234" or "12A45" fails; the trimmed code is written back so
            // the stored PLU has no spaces.
            if (code.Length != 5 || code.Any(ch => !char.IsDigit(ch)))
                return ServiceResult.Fail("Weight barcode item code must be 5 digits.");
            item.ItemCode = code;
        }
        using var db = _factory.CreateDbContext();
        // The duplicate check compares the trimmed code, the one an existing row is saved with.
        if (db.Items.Any(x => x.ItemCode == item.ItemCode.Trim() && x.ItemId != item.ItemId))
            return ServiceResult.Fail("Item code already exists.");
        // An id of 0 marks a new item; any other id must name an existing row.
        var isNew = item.ItemId == 0;
        if (isNew)
        {
            // New items are added as given, with only Lhdn normalised: blank becomes "N/A",
            // anything else is trimmed.
            item.Lhdn = string.IsNullOrWhiteSpace(item.Lhdn) ? "N/A" : item.Lhdn.Trim();
            // EF fills item.ItemId during SaveChanges, so the id passed to ServiceResult.Ok below
            // is the new key.
            db.Items.Add(item);
        }
        else
        {
            // Updates copy fields onto the tracked row instead of attaching the caller's object,
            // so navigation properties on the passed item are not written.
            var row = db.Items.FirstOrDefault(x => x.ItemId == item.ItemId);
            if (row == null) return ServiceResult.Fail("Item not found.");
            row.ItemCode = item.ItemCode.Trim();
            // A blank barcode is stored as null, not as an empty string.
            row.Barcode = string.IsNullOrWhiteSpace(item.Barcode) ? null : item.Barcode.Trim();
            row.BarcodeType = item.BarcodeType;
            row.ItemName = item.ItemName.Trim();
            row.ItemType = item.ItemType;
            row.CategoryId = item.CategoryId;
            row.BrandId = item.BrandId;
            row.UnitId = item.UnitId;
            row.GenericId = item.GenericId;
            row.ManufacturerId = item.ManufacturerId;
            row.DefaultSupplierId = item.DefaultSupplierId;
            row.BuyPrice = item.BuyPrice;
            row.SalePrice = item.SalePrice;
            row.RackId = item.RackId;
            row.BinId = item.BinId;
            row.MinStock = item.MinStock;
            row.Sst = item.Sst;
            row.Lhdn = string.IsNullOrWhiteSpace(item.Lhdn) ? "N/A" : item.Lhdn.Trim();
            row.IsActive = item.IsActive;
            // Image has three states: null leaves the stored image alone, an empty array clears
            // it, and any other array replaces it.
            if (item.Image != null)
                row.Image = item.Image.Length == 0 ? null : item.Image;
        }
        db.SaveChanges();
        return ServiceResult.Ok(isNew ? "Item saved." : "Item updated.", item.ItemId);
    }

    // ---------- Lookups ----------
    public List<Category> Categories()
    {
        using var db = _factory.CreateDbContext();
        // Each lookup list comes back untracked and sorted by its display name, ready for pickers.
        return db.Categories.AsNoTracking().OrderBy(x => x.Name).ToList();
    }

    public List<Brand> Brands()
    {
        using var db = _factory.CreateDbContext();
        return db.Brands.AsNoTracking().OrderBy(x => x.Name).ToList();
    }

    public List<Unit> Units()
    {
        using var db = _factory.CreateDbContext();
        return db.Units.AsNoTracking().OrderBy(x => x.Name).ToList();
    }

    public List<Generic> Generics()
    {
        using var db = _factory.CreateDbContext();
        return db.Generics.AsNoTracking().OrderBy(x => x.GenericName).ToList();
    }

    public List<Manufacturer> Manufacturers()
    {
        using var db = _factory.CreateDbContext();
        return db.Manufacturers.AsNoTracking().OrderBy(x => x.Name).ToList();
    }

    public List<Supplier> Suppliers()
    {
        using var db = _factory.CreateDbContext();
        return db.Suppliers.AsNoTracking().OrderBy(x => x.SupplierName).ToList();
    }

    public List<Customer> Customers()
    {
        using var db = _factory.CreateDbContext();
        return db.Customers.AsNoTracking().OrderBy(x => x.CustomerName).ToList();
    }

    /// <summary>Typeahead for POS customer picker — name or phone, active customers only.</summary>
    public List<Customer> SearchCustomers(string query, int take = 8)
    {
        // Null becomes empty, and fewer than two characters returns nothing, so a single keystroke
        // never lists every customer.
        var q = (query ?? "").Trim();
        if (q.Length < 2) return new List<Customer>();
        using var db = _factory.CreateDbContext();
        // Only the IsActive filter runs in the database; AsEnumerable brings all active customers
        // into memory, where name and mobile are matched ignoring case and a null mobile counts as
        // empty.
        return db.Customers.AsNoTracking()
            .Where(x => x.IsActive)
            .AsEnumerable()
            .Where(x => x.CustomerName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || (x.Mobile ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.CustomerName)
            .Take(take)
            .ToList();
    }

    public List<Rack> Racks()
    {
        using var db = _factory.CreateDbContext();
        // Racks carry their bins, so one call can fill both levels of a location picker.
        return db.Racks.AsNoTracking().Include(x => x.Bins).OrderBy(x => x.Code).ToList();
    }

    public List<Bin> Bins(int? rackId = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.Bins.AsNoTracking().Include(x => x.Rack).AsQueryable();
        // A null or non-positive rack id returns the bins of every rack.
        if (rackId != null && rackId > 0) q = q.Where(x => x.RackId == rackId);
        return q.OrderBy(x => x.Code).ToList();
    }

    // ---------- Lookup entry saves (inline/add-new) ----------
    public ServiceResult SaveCategory(Category row) =>
        SaveNamed(row, (db, x) =>
        {
            // SaveNamed opens the context and saves; each lambda only chooses between Add for id 0
            // and copying editable fields onto the stored row. First throws
            // InvalidOperationException when a non-zero id has no row.
            if (x.CategoryId == 0) db.Categories.Add(x);
            else { var stored = db.Categories.First(s => s.CategoryId == x.CategoryId); stored.Code = x.Code; stored.Name = x.Name; stored.IsActive = x.IsActive; }
        }, row.Name);

    public ServiceResult SaveBrand(Brand row) =>
        SaveNamed(row, (db, x) =>
        {
            if (x.BrandId == 0) db.Brands.Add(x);
            else { var stored = db.Brands.First(s => s.BrandId == x.BrandId); stored.Code = x.Code; stored.Name = x.Name; stored.IsActive = x.IsActive; }
        }, row.Name);

    public ServiceResult SaveUnit(Unit row) =>
        SaveNamed(row, (db, x) =>
        {
            if (x.UnitId == 0) db.Units.Add(x);
            else { var stored = db.Units.First(s => s.UnitId == x.UnitId); stored.Code = x.Code; stored.Name = x.Name; stored.IsActive = x.IsActive; }
        }, row.Name);

    public ServiceResult SaveGeneric(Generic row) =>
        SaveNamed(row, (db, x) =>
        {
            // Generics also copy a description, and GenericName is the field checked as the
            // required name.
            if (x.GenericId == 0) db.Generics.Add(x);
            else { var stored = db.Generics.First(s => s.GenericId == x.GenericId); stored.GenericCode = x.GenericCode; stored.GenericName = x.GenericName; stored.Description = x.Description; stored.IsActive = x.IsActive; }
        }, row.GenericName);

    public ServiceResult SaveManufacturer(Manufacturer row) =>
        SaveNamed(row, (db, x) =>
        {
            if (x.ManufacturerId == 0) db.Manufacturers.Add(x);
            else { var stored = db.Manufacturers.First(s => s.ManufacturerId == x.ManufacturerId); stored.Code = x.Code; stored.Name = x.Name; stored.IsActive = x.IsActive; }
        }, row.Name);

    public ServiceResult SaveSupplier(Supplier row)
    {
        if (string.IsNullOrWhiteSpace(row.SupplierName)) return ServiceResult.Fail("Supplier name is required.");
        using var db = _factory.CreateDbContext();
        // A blank code gets the next SUP number before the add or update, so saving an existing
        // supplier can also assign it a code.
        if (string.IsNullOrWhiteSpace(row.SupplierCode))
            row.SupplierCode = NextCode(db.Suppliers.Select(x => x.SupplierCode), "SUP");
        if (row.SupplierId == 0) db.Suppliers.Add(row);
        else
        {
            // A non-zero id with no row makes First throw rather than return a failure result.
            var t = db.Suppliers.First(x => x.SupplierId == row.SupplierId);
            t.SupplierCode = row.SupplierCode; t.SupplierName = row.SupplierName; t.Mobile = row.Mobile;
            t.Address = row.Address; t.OpeningBalance = row.OpeningBalance; t.CreditLimit = row.CreditLimit; t.IsActive = row.IsActive;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Supplier saved.");
    }

    public ServiceResult SaveCustomer(Customer row)
    {
        if (string.IsNullOrWhiteSpace(row.CustomerName)) return ServiceResult.Fail("Customer name is required.");
        using var db = _factory.CreateDbContext();
        // Same numbering as suppliers, with the CUS prefix.
        if (string.IsNullOrWhiteSpace(row.CustomerCode))
            row.CustomerCode = NextCode(db.Customers.Select(x => x.CustomerCode), "CUS");
        if (row.CustomerId == 0) db.Customers.Add(row);
        else
        {
            var t = db.Customers.First(x => x.CustomerId == row.CustomerId);
            t.CustomerCode = row.CustomerCode; t.CustomerName = row.CustomerName; t.Mobile = row.Mobile;
            t.Address = row.Address; t.OpeningBalance = row.OpeningBalance; t.IsActive = row.IsActive;
        }
        db.SaveChanges();
        return ServiceResult.Ok("Customer saved.");
    }

    /// <summary>POS quotation/checkout: resolve an existing customer by phone.</summary>
    public Customer? FindCustomerByMobile(string mobile)
    {
        // Phones are compared as digits only, so "+60 12-345 6789" and "60123456789" match; fewer
        // than 8 digits returns null without a query.
        var digits = DigitsOnly(mobile);
        if (digits.Length < 8) return null;
        using var db = _factory.CreateDbContext();
        // DigitsOnly is a C# method, so the comparison runs in memory after every customer, active
        // or not, is loaded.
        return db.Customers.AsNoTracking().AsEnumerable()
            .FirstOrDefault(x => DigitsOnly(x.Mobile) == digits);
    }

    /// <summary>POS quotation/checkout: create or return the customer for a
    /// quote/sale. Phone is the canonical id, name is optional. Returns null
    /// when phone is missing/too short (walk-in path).</summary>
    public Customer? FindOrCreatePosCustomer(string? name, string? mobile)
    {
        var digits = DigitsOnly(mobile);
        var cleanName = (name ?? "").Trim();
        // Fewer than 8 digits is the walk-in case, and nothing is looked up or created.
        if (digits.Length < 8) return null;
        using var db = _factory.CreateDbContext();
        // Loaded with tracking, so changes to the found customer are saved below.
        var existing = db.Customers.AsEnumerable()
            .FirstOrDefault(x => DigitsOnly(x.Mobile) == digits);
        if (existing != null)
        {
            // A returning phone reactivates the customer. A non-empty name that differs ignoring
            // case replaces the stored name, while a difference only in case keeps the old name.
            existing.IsActive = true;
            if (cleanName.Length > 0 && !string.Equals(existing.CustomerName, cleanName, StringComparison.OrdinalIgnoreCase))
                existing.CustomerName = cleanName;
            db.SaveChanges();
            return existing;
        }
        // A new customer gets the next CUS code and the digits as mobile; when no name was given
        // the digits become the name too.
        var row = new Customer
        {
            CustomerCode = NextCode(db.Customers.Select(x => x.CustomerCode), "CUS"),
            CustomerName = cleanName.Length > 0 ? cleanName : digits,
            Mobile = digits,
            IsActive = true,
        };
        db.Customers.Add(row);
        db.SaveChanges();
        return row;
    }

    /// <summary>
    /// Keeps only the characters char.IsDigit accepts; null gives an empty string.
    /// </summary>
    private static string DigitsOnly(string? value) =>
        new string((value ?? "").Where(char.IsDigit).ToArray());

    public ServiceResult SaveRack(Rack row) =>
        SaveNamed(row, (db, x) =>
        {
            if (x.RackId == 0) db.Racks.Add(x);
            else { var stored = db.Racks.First(s => s.RackId == x.RackId); stored.Code = x.Code; stored.Name = x.Name; stored.IsActive = x.IsActive; }
        }, row.Name);

    public ServiceResult SaveBin(Bin row)
    {
        // The rack check comes first; after it, either a code or a name is enough.
        if (row.RackId <= 0) return ServiceResult.Fail("Select a rack.");
        if (string.IsNullOrWhiteSpace(row.Code) && string.IsNullOrWhiteSpace(row.Name))
            return ServiceResult.Fail("Bin code is required.");
        using var db = _factory.CreateDbContext();
        if (row.BinId == 0) db.Bins.Add(row);
        else { var t = db.Bins.First(x => x.BinId == row.BinId); t.RackId = row.RackId; t.Code = row.Code; t.Name = row.Name; t.IsActive = row.IsActive; }
        db.SaveChanges();
        return ServiceResult.Ok("Bin saved.");
    }

    public string NextItemCode()
    {
        using var db = _factory.CreateDbContext();
        // Continues from the highest ITM number; with ITM0041 as the highest the result is
        // ITM0042.
        return NextCode(db.Items.Select(x => x.ItemCode), "ITM");
    }

    /// <summary>Next free 5-digit PLU for a weight-barcode item (00001..99999).</summary>
    public string NextWeightItemCode()
    {
        using var db = _factory.CreateDbContext();
        // All item codes are loaded, because the search for a free number runs in memory.
        var existing = db.Items.Select(x => x.ItemCode).ToList();
        // Starts from the highest code made of exactly five digits; with no such code it starts
        // from 0, so the first PLU is 00001.
        var used = existing.Where(x => x.Length == 5 && x.All(char.IsDigit))
            .Select(x => int.Parse(x)).DefaultIfEmpty(0).Max();
        // The scan starts just above the highest PLU, so gaps below it are not reused; when the
        // highest is already 99999 the loop does not run and "00001" is returned.
        for (var i = used + 1; i <= 99999; i++)
        {
            var code = i.ToString("00000");
            if (!existing.Exists(x => x.Equals(code, StringComparison.OrdinalIgnoreCase)))
                return code;
        }
        return "00001";
    }

    // ---------- Item CSV import / export ----------
    public string ItemCsvTemplate() => CsvFile.Write(CsvFile.ItemHeaders, new[]
    {
        new[] { "ITM0001", "8901234567890", "Sample Milk 500ml", "General", "Normal",
                "Dairy", "Fresh", "PCS", "", "", "", "40", "50", "5", "", "", "Yes", "0", "N/A", "25" },
        new[] { "00001", "", "Scale Chicken", "General", "Weight",
                "Grocery", "", "KG", "", "", "", "0", "18", "2", "", "", "Yes", "0", "N/A", "10" },
    });

    public string ExportItemsCsv()
    {
        using var db = _factory.CreateDbContext();
        // Reuses the list query and projection, so exported names come from related rows without
        // loading whole entities.
        var items = ProjectList(ListQuery(db, null, false).OrderBy(x => x.ItemName));
        var ids = items.Select(x => x.ItemId).ToList();
        // Stock per item is summed from transactions in one query; items with no transactions get
        // 0 through GetValueOrDefault.
        var balances = SumItemBalances(db, ids);
        // Columns follow the same order as the template rows. Rack is written by name and bin by
        // code, and import matches either field, so an export can be read back. Numbers use
        // "0.##", so 12.5 becomes "12.5" and 3.456 becomes "3.46".
        var rows = items.Select(x => new[]
        {
            x.ItemCode, x.Barcode ?? "", x.ItemName,
            x.ItemType.ToString(), EnumText.Barcode(x.BarcodeType),
            x.Category?.Name ?? "", x.Brand?.Name ?? "", x.Unit?.Name ?? "",
            x.Generic?.GenericName ?? "", x.Manufacturer?.Name ?? "", x.DefaultSupplier?.SupplierName ?? "",
            x.BuyPrice.ToString("0.##"), x.SalePrice.ToString("0.##"), x.MinStock.ToString("0.##"),
            x.Rack?.Name ?? "", x.Bin?.Code ?? "",
            x.IsActive ? "Yes" : "No", x.Sst.ToString("0.##"),
            string.IsNullOrWhiteSpace(x.Lhdn) ? "N/A" : x.Lhdn,
            balances.GetValueOrDefault(x.ItemId).ToString("0.##"),
        });
        return CsvFile.Write(CsvFile.ItemHeaders, rows);
    }

    public ItemImportResult ImportItemsFromCsv(string csvText)
    {
        var result = new ItemImportResult();
        // The rows from CsvFile.Read are treated as data rows; an empty result stops before any
        // database work.
        var rows = CsvFile.Read(csvText);
        if (rows.Count == 0)
        {
            result.Errors.Add("CSV has no data rows. Use CSV Template first.");
            return result;
        }

        using var db = _factory.CreateDbContext();
        // Items are loaded with tracking, so edits to matched rows are stored by the single
        // SaveChanges at the end.
        var items = db.Items.ToList();
        // Code and barcode maps ignore case; when two stored items share a key, the first one
        // loaded wins.
        var byCode = items.Where(x => !string.IsNullOrWhiteSpace(x.ItemCode))
            .GroupBy(x => x.ItemCode, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byBarcode = items.Where(x => !string.IsNullOrWhiteSpace(x.Barcode))
            .GroupBy(x => x.Barcode!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Lookup tables are loaded once. FindOrCreate appends new rows to these lists, so a later
        // CSV row reuses a category or unit created by an earlier one.
        var categories = db.Categories.ToList();
        var brands = db.Brands.ToList();
        var units = db.Units.ToList();
        var generics = db.Generics.ToList();
        var manufacturers = db.Manufacturers.ToList();
        var suppliers = db.Suppliers.ToList();
        var racks = db.Racks.ToList();
        var bins = db.Bins.ToList();

        // Generated codes continue after the highest ITM suffix; with ITM0012 as the highest, the
        // first generated code is ITM0013.
        var itemSeq = MaxNumericSuffix(items.Select(x => x.ItemCode), "ITM");
        var itemOpenings = new List<(Item Item, decimal Qty)>();
        // First throws when no configuration row exists; the stock mode decides whether opening
        // quantities are collected.
        var trackStock = db.Configurations.AsNoTracking().Select(x => x.StockMode).First().TracksStock();
        for (var n = 0; n < rows.Count; n++)
        {
            // Messages count the header as row 1, so the first data row is reported as row 2.
            var rowNo = n + 2;
            var d = rows[n];
            var name = CsvFile.Cell(d, "ItemName", "Item Name", "ProductName", "Name");
            var code = CsvFile.Cell(d, "ItemCode", "Item Code", "SKU", "ProductCode");
            var barcode = CsvFile.Cell(d, "Barcode");

            // "Auto": blank or (Item N) defers to ITMxxxx numbering.
            var codeReal = CsvFile.IsRealKey(code);
            var barcodeReal = CsvFile.IsRealKey(barcode);

            Item? existing = null;
            // A real code decides the match; the barcode is used only when the code is blank or
            // auto.
            if (codeReal && byCode.TryGetValue(code, out var byC)) existing = byC;
            else if (!codeReal && barcodeReal && byBarcode.TryGetValue(barcode, out var byB)) existing = byB;

            // A code resolving to a *different* item name is a shifted row
            // (a real item code is never a name) — add instead of rewiring.
            if (existing != null && !string.IsNullOrWhiteSpace(name) &&
                !string.IsNullOrWhiteSpace(existing.ItemName) &&
                !existing.ItemName.Equals(name, StringComparison.OrdinalIgnoreCase))
                existing = null;

            if (existing == null)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    result.Skipped++;
                    result.Errors.Add($"Row {rowNo}: ItemName is required for new items.");
                    continue;
                }
                // A real code already in byCode gets here only after the name check dropped the
                // match, so the new item gets a generated code instead of taking the other item's
                // code.
                if (!codeReal || byCode.ContainsKey(code))
                {
                    do { itemSeq++; code = $"ITM{itemSeq:0000}"; } while (byCode.ContainsKey(code));
                }
                existing = new Item { ItemCode = code, IsActive = true };
                db.Items.Add(existing);
                // Adding the new item to byCode lets a later row with the same code update it
                // instead of adding a duplicate.
                byCode[code] = existing;
                result.Added++;
            }
            else result.Updated++;

            if (!string.IsNullOrWhiteSpace(name)) existing.ItemName = name;
            // A real code that differs from the matched item's renames the item (a blank or auto
            // code keeps it). The rename is refused when that code already belongs to
            // another item, and the old code is kept with an error.
            if (codeReal && !code.Equals(existing.ItemCode, StringComparison.OrdinalIgnoreCase))
            {
                if (byCode.TryGetValue(code, out var owner) && owner != existing)
                    result.Errors.Add($"Row {rowNo}: Item code {code} already used, kept {existing.ItemCode}.");
                else
                {
                    // The map is rekeyed, so later rows find the item under its new code.
                    byCode.Remove(existing.ItemCode);
                    existing.ItemCode = code;
                    byCode[code] = existing;
                }
            }
            if (barcodeReal)
            {
                // A real barcode always overwrites the stored one, on new and matched items alike.
                existing.Barcode = barcode;
                byBarcode[barcode] = existing;
            }

            var typeText = CsvFile.Cell(d, "ItemType", "Type");
            // Text starting with "med" in any case, or exactly "2", means Medicine; any other
            // non-empty text means General, and a blank cell keeps the current type.
            if (!string.IsNullOrWhiteSpace(typeText))
                existing.ItemType = typeText.StartsWith("med", StringComparison.OrdinalIgnoreCase) || typeText == "2"
                    ? ItemType.Medicine : ItemType.General;

            var categoryName = CsvFile.Cell(d, "Category");
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                // Category, brand and unit are created when no existing row matches.
                var c = FindOrCreate(db, categories, categoryName, (n, cd) => new Category { Name = n, Code = cd, IsActive = true }, x => x.Name, x => x.Code, "CAT");
                // A newly created lookup has id 0 until saved, so the navigation property is set
                // instead and EF inserts the lookup and fills the key in the same save.
                if (c.CategoryId > 0) existing.CategoryId = c.CategoryId; else existing.Category = c;
            }

            var brandName = CsvFile.Cell(d, "Brand");
            if (!string.IsNullOrWhiteSpace(brandName))
            {
                var b = FindOrCreate(db, brands, brandName, (n, cd) => new Brand { Name = n, Code = cd, IsActive = true }, x => x.Name, x => x.Code, "BRD");
                if (b.BrandId > 0) existing.BrandId = b.BrandId; else existing.Brand = b;
            }

            var unitName = CsvFile.Cell(d, "Unit");
            if (!string.IsNullOrWhiteSpace(unitName))
            {
                var u = FindOrCreate(db, units, unitName, (n, cd) => new Unit { Name = n, Code = cd, IsActive = true }, x => x.Name, x => x.Code, "UNT");
                if (u.UnitId > 0) existing.UnitId = u.UnitId; else existing.Unit = u;
            }

            var genText = CsvFile.Cell(d, "Generic");
            if (!string.IsNullOrWhiteSpace(genText))
            {
                // Generic, manufacturer, supplier, rack and bin are only matched, never created;
                // text that matches nothing leaves the field as it was and adds no error.
                var g = generics.FirstOrDefault(x => x.GenericName.Equals(genText, StringComparison.OrdinalIgnoreCase));
                if (g != null) existing.GenericId = g.GenericId;
            }

            var mfrText = CsvFile.Cell(d, "Manufacturer");
            if (!string.IsNullOrWhiteSpace(mfrText))
            {
                var m = manufacturers.FirstOrDefault(x => x.Name.Equals(mfrText, StringComparison.OrdinalIgnoreCase));
                if (m != null) existing.ManufacturerId = m.ManufacturerId;
            }

            var supplierText = CsvFile.Cell(d, "Supplier");
            if (!string.IsNullOrWhiteSpace(supplierText))
            {
                var supplier = suppliers.FirstOrDefault(x => x.SupplierName.Equals(supplierText, StringComparison.OrdinalIgnoreCase));
                if (supplier != null) existing.DefaultSupplierId = supplier.SupplierId;
            }

            var rackText = CsvFile.Cell(d, "Rack");
            if (!string.IsNullOrWhiteSpace(rackText))
            {
                // Rack matches on name or code and bin on code or name, both ignoring case.
                var rack = racks.FirstOrDefault(x => x.Name.Equals(rackText, StringComparison.OrdinalIgnoreCase) ||
                                                     x.Code.Equals(rackText, StringComparison.OrdinalIgnoreCase));
                if (rack != null) existing.RackId = rack.RackId;
            }

            var binText = CsvFile.Cell(d, "Bin");
            if (!string.IsNullOrWhiteSpace(binText))
            {
                var bin = bins.FirstOrDefault(x => x.Code.Equals(binText, StringComparison.OrdinalIgnoreCase) ||
                                                   x.Name.Equals(binText, StringComparison.OrdinalIgnoreCase));
                if (bin != null) existing.BinId = bin.BinId;
            }

            // Each number is set only when TryMoney parses it, so blank or unreadable cells keep
            // the current value.
            if (TryMoney(CsvFile.Cell(d, "BuyPrice", "Buy"), out var buy)) existing.BuyPrice = buy;
            if (TryMoney(CsvFile.Cell(d, "SalePrice", "Sale"), out var sale)) existing.SalePrice = sale;
            if (TryMoney(CsvFile.Cell(d, "MinStock", "MinimumStock"), out var min)) existing.MinStock = min;
            if (TryMoney(CsvFile.Cell(d, "SST", "Sst"), out var sst)) existing.Sst = sst;
            var lhdnText = CsvFile.Cell(d, "LHDN", "Lhdn");
            if (!string.IsNullOrWhiteSpace(lhdnText))
                existing.Lhdn = lhdnText.Trim();
            else if (string.IsNullOrWhiteSpace(existing.Lhdn))
                existing.Lhdn = "N/A";
            // BarcodeType column only sets Weight when the code is a 5-digit PLU;
            // any other non-empty value means Normal.
            var barcodeTypeText = CsvFile.Cell(d, "BarcodeType", "Barcode Type");
            // The check uses the item code as it stands after any rename above.
            if (IsWeightBarcodeType(barcodeTypeText))
            {
                if (existing.ItemCode.Length == 5 && existing.ItemCode.All(char.IsDigit))
                    existing.BarcodeType = BarcodeType.Weight;
                else
                    result.Errors.Add($"Row {rowNo}: Weight barcode needs a 5-digit ItemCode, kept Normal.");
            }
            else if (!string.IsNullOrWhiteSpace(barcodeTypeText))
                existing.BarcodeType = BarcodeType.Normal;

            // ParseYes maps the text; any non-blank value outside its yes list deactivates the
            // item.
            var activeText = CsvFile.Cell(d, "Active", "IsActive");
            if (!string.IsNullOrWhiteSpace(activeText))
                existing.IsActive = ParseYes(activeText);

            // Opening stock column: collected for every imported row with a
            // non-negative quantity, only when the shop tracks stock.
            if (trackStock && TryMoney(CsvFile.Cell(d, "OpeningQty", "Opening", "OpeningStock", "OpenQty"), out var openQty)
                && openQty >= 0)
                itemOpenings.Add((existing, openQty));
        }

        // All rows are stored together; if this save throws, the opening-stock step below is never
        // reached.
        db.SaveChanges();

        // Opening balances are applied once the items have their ids.
        if (trackStock && itemOpenings.Count > 0)
        {
            // Rows whose item still has no id after the save are dropped before the quantities are
            // applied.
            var openingBalances = itemOpenings.Where(x => x.Item.ItemId > 0)
                .Select(x => (x.Item.ItemId, x.Qty)).ToList();
            // The count is stored on the result, and a second SaveChanges runs only when at least
            // one balance was set.
            result.OpeningStockSet = _stock.ApplyOpeningBalances(
                db, openingBalances, null, result, "Item CSV opening");
            if (result.OpeningStockSet > 0) db.SaveChanges();
        }

        return result;
    }

    /// <summary>Load the pharmacy catalogue: wipes all operational data +
    /// items/suppliers/generics/categories, then imports the catalogue file.</summary>
    public ServiceResult SeedPharmacyCatalog(bool replaceExisting)
    {
        var path = FindPharmacyCatalogFile();
        if (path == null)
            return ServiceResult.Fail("pharmacy-items.csv not found. Keep items.xls in the project folder.");

        using var db = _factory.CreateDbContext();
        // A missing configuration row reads as false here.
        var already = db.Configurations.AsNoTracking()
            .Select(x => x.PharmacyCatalogSeeded).FirstOrDefault();
        // Without replaceExisting, a set flag plus at least one item returns early; otherwise
        // everything is wiped and reloaded.
        if (!replaceExisting && already && db.Items.Any())
            return ServiceResult.Ok("Pharmacy catalog already loaded.");

        // The wipe runs in the database at once, before the file is read.
        WipeOperationalAndCatalog(db);
        var count = ImportPharmacyRows(db, File.ReadAllText(path));

        // The flag is set only after the rows have been imported and saved.
        var cfg = db.Configurations.First();
        cfg.PharmacyCatalogSeeded = true;
        db.SaveChanges();
        return ServiceResult.Ok($"Loaded {count} pharmacy items with category, generic and supplier.");
    }

    public static string? FindPharmacyCatalogFile()
    {
        // The two paths under the application folder are tried first.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "Assets", "pharmacy-items.csv"),
            Path.Combine(AppContext.BaseDirectory, "pharmacy-items.csv"),
        };
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The walk covers the application folder and up to seven parents, adding three locations
        // at each level; the first candidate that exists wins.
        for (var i = 0; i < 8 && dir != null; dir = dir.Parent, i++)
        {
            candidates.Add(Path.Combine(dir.FullName, "MyShopPOS", "POS.Data", "Assets", "pharmacy-items.csv"));
            candidates.Add(Path.Combine(dir.FullName, "POS.Data", "Assets", "pharmacy-items.csv"));
            candidates.Add(Path.Combine(dir.FullName, "pharmacy-items.csv"));
        }
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>Remove all sales, purchases, items, generics and suppliers.</summary>
    private static void WipeOperationalAndCatalog(PosDbContext db)
    {
        // ExecuteDelete sends each DELETE straight to the database, without loading rows or
        // waiting for SaveChanges. Detail and child tables are cleared before their parents, and
        // items before generics, suppliers and categories. Units, brands, manufacturers, racks,
        // bins and customers are not in this list and are kept.
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Generics.ExecuteDelete();
        db.Suppliers.ExecuteDelete();
        db.Categories.ExecuteDelete();
        db.SaveChanges();
    }

    private int ImportPharmacyRows(PosDbContext db, string csvText)
    {
        // Lookup lists are loaded once and grow as rows create entries, so a name repeated in the
        // file reuses one row.
        var rows = CsvFile.Read(csvText);
        var categories = db.Categories.ToList();
        var units = db.Units.ToList();
        var generics = db.Generics.ToList();
        var suppliers = db.Suppliers.ToList();
        var count = 0;

        foreach (var d in rows)
        {
            var name = CsvFile.Cell(d, "ITEM_NAME", "ItemName", "Name");
            // Rows without a name are skipped.
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Codes and barcodes pass through CleanKey, so "1234.0" from a spreadsheet becomes
            // "1234". A missing code falls back to the barcode and a missing barcode to the code;
            // a row with neither is skipped.
            var code = CleanKey(CsvFile.Cell(d, "id", "ItemCode", "Code"));
            var barcode = CleanKey(CsvFile.Cell(d, "barcode", "Barcode"));
            if (string.IsNullOrWhiteSpace(code)) code = barcode;
            if (string.IsNullOrWhiteSpace(code)) continue;

            // Every seeded item is an active medicine.
            var item = new Item
            {
                ItemCode = code,
                Barcode = string.IsNullOrWhiteSpace(barcode) ? code : barcode,
                ItemName = name,
                ItemType = ItemType.Medicine,
                IsActive = true,
            };

            var categoryName = CsvFile.Cell(d, "Category");
            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                var c = FindOrCreate(db, categories, categoryName,
                    (n, cd) => new Category { Name = n, Code = cd, IsActive = true },
                    x => x.Name, x => x.Code, "CAT");
                if (c.CategoryId > 0) item.CategoryId = c.CategoryId; else item.Category = c;
            }

            var unitName = CsvFile.Cell(d, "Unit");
            if (!string.IsNullOrWhiteSpace(unitName))
            {
                var u = FindOrCreate(db, units, unitName,
                    (n, cd) => new Unit { Name = n, Code = cd, IsActive = true },
                    x => x.Name, x => x.Code, "UNT");
                if (u.UnitId > 0) item.UnitId = u.UnitId; else item.Unit = u;
            }

            var genericName = CsvFile.Cell(d, "GENERIC_NAME", "Generic");
            if (!string.IsNullOrWhiteSpace(genericName))
            {
                var g = generics.FirstOrDefault(x => x.GenericName.Equals(genericName, StringComparison.OrdinalIgnoreCase));
                // Generics and suppliers are created when missing, with a code built from the name
                // by UniqueLookupCode.
                if (g == null)
                {
                    g = new Generic
                    {
                        GenericName = genericName.Trim(),
                        GenericCode = UniqueLookupCode(generics.Select(x => x.GenericCode), genericName, "GEN"),
                        IsActive = true
                    };
                    db.Generics.Add(g);
                    generics.Add(g);
                }
                // Uses the same id-or-navigation choice as for categories, since a new generic has
                // no id yet.
                if (g.GenericId > 0) item.GenericId = g.GenericId; else item.Generic = g;
            }

            var supplierName = CsvFile.Cell(d, "Supplier");
            if (!string.IsNullOrWhiteSpace(supplierName))
            {
                var s = suppliers.FirstOrDefault(x => x.SupplierName.Equals(supplierName, StringComparison.OrdinalIgnoreCase));
                if (s == null)
                {
                    s = new Supplier
                    {
                        SupplierName = supplierName.Trim(),
                        SupplierCode = UniqueLookupCode(suppliers.Select(x => x.SupplierCode), supplierName, "SUP"),
                        IsActive = true
                    };
                    db.Suppliers.Add(s);
                    suppliers.Add(s);
                }
                if (s.SupplierId > 0) item.DefaultSupplierId = s.SupplierId; else item.DefaultSupplier = s;
            }

            // Price cells also go through CleanKey before TryMoney.
            if (TryMoney(CleanKey(CsvFile.Cell(d, "purchaseprice", "BuyPrice", "Buy")), out var buy))
                item.BuyPrice = buy;
            if (TryMoney(CleanKey(CsvFile.Cell(d, "Sale price", "SalePrice", "Sale")), out var sale))
                item.SalePrice = sale;

            db.Items.Add(item);
            count++;
        }

        // One save stores all items and the lookups they reference; count is the number of items
        // added, not of rows read.
        db.SaveChanges();
        return count;
    }

    private static string CleanKey(string? value)
    {
        var t = (value ?? "").Trim();
        // Whole numbers written as decimals are reduced to their integer text, so "1234.0" becomes
        // "1234". A spreadsheet export that turns codes into numbers then still yields a clean
        // code, while other text ("00123", "1E5") is kept as written.
        var dot = t.IndexOf('.');
        // "1234." also reduces to "1234", since its empty tail passes the zero check, while ".5"
        // and "12.50" stay as written.
        if (dot > 0 && t[..dot].All(char.IsAsciiDigit) && t[(dot + 1)..].All(c => c == '0'))
            return t[..dot];
        return t;
    }

    private ServiceResult SaveNamed<T>(T row, Action<PosDbContext, T> apply, string name)
    {
        // The name passed in is checked before any context is opened.
        if (string.IsNullOrWhiteSpace(name)) return ServiceResult.Fail("Name is required.");
        using var db = _factory.CreateDbContext();
        // The callback gets the fresh context and does the Add or the update; one SaveChanges then
        // stores it.
        apply(db, row);
        db.SaveChanges();
        return ServiceResult.Ok("Saved.");
    }

    private static T FindOrCreate<T>(PosDbContext db, List<T> list, string name,
        Func<string, string, T> create, Func<T, string> getName, Func<T, string> getCode, string prefix)
        where T : class
    {
        var key = name.Trim();
        // A row matches when its name, or its code if set, equals the trimmed text ignoring case,
        // so "dairy" finds "Dairy" and a cell holding a code also resolves.
        var existing = list.FirstOrDefault(x => getName(x).Equals(key, StringComparison.OrdinalIgnoreCase) ||
                                                (!string.IsNullOrWhiteSpace(getCode(x)) &&
                                                 getCode(x).Equals(key, StringComparison.OrdinalIgnoreCase)));
        if (existing != null) return existing;
        // The new row goes into both the context and the list, so the next lookup in the same
        // import finds it; its id stays 0 until saved, which is why callers test the id.
        var row = create(key, UniqueLookupCode(list.Select(getCode), key, prefix));
        db.Set<T>().Add(row);
        list.Add(row);
        return row;
    }

    private static string UniqueLookupCode(IEnumerable<string> existing, string name, string prefix)
    {
        var used = new HashSet<string>(existing.Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);
        // The base code is the first eight letters or digits, upper-cased: "Paracetamol 500" gives
        // "PARACETA"; a name with none falls back to the prefix.
        var baseCode = new string(name.Where(char.IsLetterOrDigit).Take(8).ToArray()).ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(baseCode)) baseCode = prefix;
        var candidate = baseCode;
        var i = 1;
        // A taken code gets a counter appended, trying "PARACETA1", then "PARACETA2" and so on,
        // compared ignoring case.
        while (used.Contains(candidate))
            candidate = $"{baseCode}{i++}";
        return candidate;
    }

    private static int MaxNumericSuffix(IEnumerable<string> existing, string prefix)
    {
        // The prefix match ignores case and a non-numeric suffix counts as 0; with "ITM0009",
        // "itm0012" and "ITMX" the result is 12, and with no match it is 0.
        return existing.Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(x => int.TryParse(x.Substring(prefix.Length), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// The invariant culture is tried first, without thousands separators, then the current
    /// culture, so a comma decimal such as "1,5" is not read as 15. A blank cell fails both and
    /// leaves the existing value unchanged.
    /// </summary>
    internal static bool TryMoney(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value) ||
        decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);

    /// <summary>
    /// Square brackets, percent signs and underscores are removed from the term, not escaped, so
    /// "50%" searches for "50" and none of them can act as a LIKE wildcard.
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Replace("[", "").Replace("%", "").Replace("_", "");

    /// <summary>
    /// Only the listed spellings are true after trimming; "No", "Active" or "yES" give false.
    /// </summary>
    private static bool ParseYes(string value) => value.Trim() switch
    {
        "yes" or "Yes" or "YES" or "true" or "True" or "TRUE" or "1" or "Y" or "y" => true,
        _ => false,
    };

    private static bool IsWeightBarcodeType(string? value)
    {
        var v = (value ?? "").Trim();
        // Accepts "Weight" or "Weight Barcode" ignoring case, or exactly "2"; null is treated as
        // empty and gives false.
        return v.Equals("Weight", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("Weight Barcode", StringComparison.OrdinalIgnoreCase) ||
               v == "2";
    }

    private static string NextCode(IQueryable<string> existing, string prefix)
    {
        // The prefix match is case-sensitive here, unlike MaxNumericSuffix. A code with a non-numeric
        // suffix counts as 0, so with CUS0007 as the highest, the next code is CUS0008.
        var max = existing.Where(x => x.StartsWith(prefix)).ToList()
            .Select(x => int.TryParse(x.Substring(prefix.Length), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // The "0000" format pads to four digits; past 9999 the number just grows, as in CUS10000.
        return prefix + (max + 1).ToString("0000");
    }

    /// <summary>
    /// True for medical stores and pharmacies; SearchLookup uses it to turn on generic and supplier
    /// matching.
    /// </summary>
    public bool SupportsMedicine(BusinessType type) =>
        type is BusinessType.MedicalStore or BusinessType.Pharmacy;

    private static Dictionary<int, decimal> SumItemBalances(PosDbContext db, List<int> ids)
    {
        // An empty id list returns an empty map without a query.
        if (ids.Count == 0) return new Dictionary<int, decimal>();
        var rows = db.StockTransactions.AsNoTracking()
            .Where(x => ids.Contains(x.ItemId))
            .Select(x => new { x.ItemId, x.QtyIn, x.QtyOut })
            .ToList();
        // The balance is total in minus total out per item; items without transactions are absent
        // from the map.
        return rows.GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.QtyIn - x.QtyOut));
    }
}
