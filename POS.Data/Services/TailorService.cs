/*
 * Manages tailoring work in the POS database: clothing categories with their measurement fields,
 * options and sample images, and tailor orders from creation through status steps, payment
 * collection and a ready SMS. No database context is kept between calls; each operation opens its
 * own context from the factory, reads with no-tracking queries, and writes by loading, changing
 * and saving within that one context. Orders copy field and option names when they are saved, so
 * later template edits leave old orders unchanged. Template edits deactivate removed fields and
 * options instead of deleting them. Moving an order to Ready puts an SMS row in an outbox in the
 * same save, then pushes pending outbox rows through LicenseServerClient.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class TailorService
{
    private readonly IDbContextFactory<PosDbContext> _factory;
    /// <summary>
    /// Only SaveOrder uses this, to resolve the order's customer from a name and mobile.
    /// </summary>
    private readonly CatalogService _catalog;

    public TailorService(IDbContextFactory<PosDbContext> factory, CatalogService catalog)
    {
        _factory = factory;
        _catalog = catalog;
    }

    /// <summary>
    /// Results are sorted by SortOrder and then Name, so categories with equal sort values fall
    /// back to alphabetical order. FirstCategory relies on this order, and passing false also
    /// returns inactive categories.
    /// </summary>
    public List<TailorCategory> Categories(bool activeOnly = true)
    {
        using var db = _factory.CreateDbContext();
        TailorSeeder.Ensure(db);
        var q = db.TailorCategories.AsNoTracking().AsQueryable();
        if (activeOnly)
            q = q.Where(x => x.IsActive);
        return q.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
    }

    public ServiceResult SaveCategory(int id, string name, decimal price, bool active)
    {
        // A null name becomes empty and fails the check below instead of throwing.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return ServiceResult.Fail("Enter category name.");

        using var db = _factory.CreateDbContext();
        TailorSeeder.Ensure(db);
        // The duplicate check ignores case and skips the row being edited. For a new category the
        // id is zero or negative, so any existing row with the same name makes it fail.
        if (db.TailorCategories.Any(x => x.TailorCategoryId != id && x.Name.ToLower() == n.ToLower()))
            return ServiceResult.Fail("This category name already exists.");

        if (id <= 0)
        {
            // The nullable cast makes Max return null on an empty table, so the first category
            // gets SortOrder 1. If the current maximum is 5, the new row gets 6.
            var sort = db.TailorCategories.Max(x => (int?)x.SortOrder) ?? 0;
            // A negative price is clamped to 0, and other prices are rounded to 2 places with
            // decimal.Round's default midpoint-to-even rule, so 10.125 becomes 10.12 and 10.135
            // becomes 10.14.
            var row = new TailorCategory
            {
                Name = n,
                Price = price < 0 ? 0 : decimal.Round(price, 2),
                SortOrder = sort + 1,
                IsActive = active
            };
            // Each new category starts with a required numeric Length field and an optional text
            // Remarks field.
            row.Fields.Add(new TailorField { Name = "Length", FieldType = TailorFieldType.Number, IsRequired = true, SortOrder = 1, IsActive = true });
            row.Fields.Add(new TailorField { Name = "Remarks", FieldType = TailorFieldType.Text, IsRequired = false, SortOrder = 2, IsActive = true });
            db.TailorCategories.Add(row);
            db.SaveChanges();
            // The returned id is the one the database generated, which is available only after
            // SaveChanges.
            return ServiceResult.Ok("Category added. Open measurement fields to customize.", row.TailorCategoryId);
        }

        // Editing changes only the name, price and active flag; SortOrder, fields and options stay
        // as they are.
        var cat = db.TailorCategories.FirstOrDefault(x => x.TailorCategoryId == id);
        if (cat == null) return ServiceResult.Fail("Category not found.");
        cat.Name = n;
        cat.Price = price < 0 ? 0 : decimal.Round(price, 2);
        cat.IsActive = active;
        db.SaveChanges();
        return ServiceResult.Ok("Category saved.", id);
    }

    /// <summary>
    /// Fields, options and images are included because Map reads all three. Map then drops inactive
    /// fields and options. The result is null when no category has this id.
    /// </summary>
    public TailorCategoryDto? GetCategory(int id)
    {
        using var db = _factory.CreateDbContext();
        TailorSeeder.Ensure(db);
        var row = db.TailorCategories.AsNoTracking()
            .Include(x => x.Fields)
            .Include(x => x.Options)
            .Include(x => x.Images)
            .FirstOrDefault(x => x.TailorCategoryId == id);
        if (row == null) return null;
        return Map(row);
    }

    /// <summary>
    /// An unknown category gives an empty DTO with id 0, which ApplyLastMeasurement skips. For a
    /// known category, the form is prefilled from the customer's latest order in that category.
    /// </summary>
    public TailorCategoryDto LoadOrderForm(int categoryId, int customerId = 0, string? mobile = null)
    {
        var dto = GetCategory(categoryId) ?? new TailorCategoryDto();
        ApplyLastMeasurement(dto, customerId, mobile);
        return dto;
    }

    /// <summary>
    /// Uses the first active category in Categories order. When there is none, it looks up id 0 and
    /// returns an empty DTO if that finds nothing.
    /// </summary>
    public TailorCategoryDto FirstCategory()
    {
        var first = Categories().FirstOrDefault();
        return GetCategory(first?.TailorCategoryId ?? 0) ?? new TailorCategoryDto();
    }

    /// <summary>
    /// The price is always overwritten, and a blank name keeps the current name. Validation runs
    /// before any SaveChanges, so when it fails, those changes are dropped along with the context.
    /// </summary>
    public ServiceResult SaveSetup(TailorCategoryDto dto)
    {
        if (dto.TailorCategoryId <= 0)
            return ServiceResult.Fail("Select a clothing category.");

        using var db = _factory.CreateDbContext();
        var cat = db.TailorCategories.Include(x => x.Fields).Include(x => x.Options)
            .FirstOrDefault(x => x.TailorCategoryId == dto.TailorCategoryId);
        if (cat == null) return ServiceResult.Fail("Category not found.");

        cat.Price = dto.Price < 0 ? 0 : decimal.Round(dto.Price, 2);
        var name = (dto.Name ?? "").Trim();
        if (name.Length > 0) cat.Name = name;

        // Blank names are removed before counting, so a list of only blank rows fails. The
        // uniqueness check ignores case, so "Chest" and "chest" together are rejected.
        var fieldNames = dto.Fields.Select(x => (x.Name ?? "").Trim()).Where(x => x.Length > 0).ToList();
        if (fieldNames.Count == 0)
            return ServiceResult.Fail("Add at least one measurement field.");
        if (fieldNames.Count != fieldNames.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            return ServiceResult.Fail("Measurement names must be unique.");

        // Holds the ids of fields present in the DTO; every other field of the category is
        // deactivated after the loop.
        var keepFields = new HashSet<int>();
        // SortOrder follows the DTO order and counts only non-blank rows, so rows "A", "", "B" get
        // 1 and 2.
        var sort = 1;
        foreach (var row in dto.Fields)
        {
            var fname = (row.Name ?? "").Trim();
            if (fname.Length == 0) continue;

            TailorField entity;
            // A positive id that matches none of this category's fields gets a fresh entity.
            // Because its id is still 0, it is added as a new field.
            if (row.TailorFieldId > 0)
            {
                entity = cat.Fields.FirstOrDefault(x => x.TailorFieldId == row.TailorFieldId)
                         ?? new TailorField { TailorCategoryId = cat.TailorCategoryId };
                if (entity.TailorFieldId == 0)
                    cat.Fields.Add(entity);
            }
            else
            {
                entity = new TailorField { TailorCategoryId = cat.TailorCategoryId };
                cat.Fields.Add(entity);
            }

            entity.Name = fname;
            // Any field type other than Text is stored as Number.
            entity.FieldType = row.FieldType == TailorFieldType.Text ? TailorFieldType.Text : TailorFieldType.Number;
            entity.IsRequired = row.IsRequired;
            entity.SortOrder = sort++;
            // A field that was deactivated earlier becomes active again if the DTO sends it back.
            entity.IsActive = true;
            // Saving inside the loop gives a new field its generated id before that id goes into
            // keepFields.
            db.SaveChanges();
            keepFields.Add(entity.TailorFieldId);
        }

        // ToList takes a snapshot before changing flags. Deactivated fields are hidden by Map and
        // ignored by SaveOrder.
        foreach (var extra in cat.Fields.Where(x => !keepFields.Contains(x.TailorFieldId)).ToList())
            extra.IsActive = false;

        // Options follow the same upsert pattern as fields, but there is no minimum count and no
        // name-uniqueness check, so an empty option list is accepted.
        var keepOptions = new HashSet<int>();
        sort = 1;
        foreach (var row in dto.Options)
        {
            var oname = (row.Name ?? "").Trim();
            if (oname.Length == 0) continue;

            TailorOption entity;
            if (row.TailorOptionId > 0)
            {
                entity = cat.Options.FirstOrDefault(x => x.TailorOptionId == row.TailorOptionId)
                         ?? new TailorOption { TailorCategoryId = cat.TailorCategoryId };
                if (entity.TailorOptionId == 0)
                    cat.Options.Add(entity);
            }
            else
            {
                entity = new TailorOption { TailorCategoryId = cat.TailorCategoryId };
                cat.Options.Add(entity);
            }

            entity.Name = oname;
            // A note that is null or only whitespace is stored as null.
            entity.Note = string.IsNullOrWhiteSpace(row.Note) ? null : row.Note.Trim();
            entity.SortOrder = sort++;
            entity.IsActive = true;
            db.SaveChanges();
            keepOptions.Add(entity.TailorOptionId);
        }

        foreach (var extra in cat.Options.Where(x => !keepOptions.Contains(x.TailorOptionId)).ToList())
            extra.IsActive = false;

        // Saves the deactivation flags set after the option loop.
        db.SaveChanges();
        return ServiceResult.Ok("Measurement template saved.");
    }

    /// <summary>
    /// Only the size is checked, from 8 bytes up to 800,000 bytes; the image content is not
    /// inspected. A category can have at most 4 images, counted before the insert.
    /// </summary>
    public ServiceResult AddImage(int categoryId, byte[] bytes, string caption)
    {
        if (bytes.Length < 8 || bytes.Length > 800_000)
            return ServiceResult.Fail("Use a JPG/PNG image under 800 KB.");

        using var db = _factory.CreateDbContext();
        var count = db.TailorImages.Count(x => x.TailorCategoryId == categoryId);
        if (count >= 4)
            return ServiceResult.Fail("Select up to 4 images for this category.");

        // The number of existing images sets both the default caption and SortOrder. With two
        // images already stored, the new one gets "Side View" and SortOrder 3.
        db.TailorImages.Add(new TailorImage
        {
            TailorCategoryId = categoryId,
            Caption = string.IsNullOrWhiteSpace(caption) ? DefaultCaption(count) : caption.Trim(),
            Image = bytes,
            SortOrder = count + 1
        });
        db.SaveChanges();
        return ServiceResult.Ok("Image added.");
    }

    public ServiceResult DeleteImage(int imageId)
    {
        using var db = _factory.CreateDbContext();
        var row = db.TailorImages.FirstOrDefault(x => x.TailorImageId == imageId);
        if (row == null) return ServiceResult.Fail("Image not found.");
        // The remaining images keep their SortOrder values.
        db.TailorImages.Remove(row);
        db.SaveChanges();
        return ServiceResult.Ok("Image removed.");
    }

    /// <summary>
    /// Validates the input, resolves the customer, loads the active category with its active fields
    /// and options, checks required values, and builds the order with copies of the field and
    /// option names. Everything is written in a single SaveChanges.
    /// </summary>
    public ServiceResult SaveOrder(
        string customerName,
        string mobile,
        int categoryId,
        DateTime? deliveryDate,
        int qty,
        decimal unitPrice,
        decimal total,
        decimal advance,
        string? notes,
        IReadOnlyList<TailorFieldRow> fields,
        IReadOnlyList<TailorOptionRow> options,
        int? userId)
    {
        if (categoryId <= 0)
            return ServiceResult.Fail("Select a clothing category.");
        // A quantity below 1 is raised to 1 instead of being rejected.
        if (qty < 1) qty = 1;
        if (unitPrice < 0)
            return ServiceResult.Fail("Price cannot be negative.");
        // The total argument is replaced by unitPrice × qty; for example, 350.50 × 3 gives
        // 1051.50. The advance is then checked against this computed total.
        total = decimal.Round(unitPrice * qty, 2);
        if (advance < 0)
            return ServiceResult.Fail("Advance cannot be negative.");
        if (advance > total)
            return ServiceResult.Fail("Advance cannot be more than total.");

        var customer = _catalog.FindOrCreatePosCustomer(customerName, mobile);
        // A null customer is reported as a missing name or a mobile number that is too short.
        if (customer == null)
            return ServiceResult.Fail("Enter customer name and an 8+ digit mobile number.");

        using var db = _factory.CreateDbContext();
        // The filtered includes load only active fields and options. An inactive category counts
        // as not found.
        var cat = db.TailorCategories
            .Include(x => x.Fields.Where(f => f.IsActive))
            .Include(x => x.Options.Where(o => o.IsActive))
            .FirstOrDefault(x => x.TailorCategoryId == categoryId && x.IsActive);
        if (cat == null) return ServiceResult.Fail("Category not found.");

        // When several entries share a field id, the last one wins. Values are trimmed, and null
        // becomes empty, so rows "32" and " 34 " for one field give "34".
        var valueMap = fields
            .GroupBy(x => x.TailorFieldId)
            .ToDictionary(x => x.Key, x => (x.Last().Value ?? "").Trim());

        // Stops at the first required field without a value and names it in the message.
        foreach (var field in cat.Fields.Where(x => x.IsActive && x.IsRequired))
        {
            valueMap.TryGetValue(field.TailorFieldId, out var val);
            if (string.IsNullOrWhiteSpace(val))
                return ServiceResult.Fail($"{field.Name} is required.");
        }

        // The order number comes from NextOrderNo in the same context. The delivery date loses its
        // time part, and every new order starts as Pending.
        var order = new TailorOrder
        {
            OrderNo = NextOrderNo(db),
            CustomerId = customer.CustomerId,
            TailorCategoryId = categoryId,
            DeliveryDate = deliveryDate?.Date,
            Qty = qty,
            UnitPrice = decimal.Round(unitPrice, 2),
            Total = total,
            Advance = decimal.Round(advance, 2),
            Status = TailorOrderStatus.Pending,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            CreatedAt = DateTime.Now,
            CreatedBy = userId
        };

        // Adds one value row for every active field, with a null value where none was supplied.
        // The field name is copied onto the row.
        foreach (var field in cat.Fields.Where(x => x.IsActive).OrderBy(x => x.SortOrder))
        {
            valueMap.TryGetValue(field.TailorFieldId, out var val);
            order.Values.Add(new TailorOrderValue
            {
                TailorFieldId = field.TailorFieldId,
                FieldName = field.Name,
                Value = val
            });
        }

        // Selected ids that don't belong to this category are ignored. Every active option gets a
        // flag, set to true or false.
        var selectedIds = options.Where(x => x.Selected).Select(x => x.TailorOptionId).ToHashSet();
        foreach (var option in cat.Options.Where(x => x.IsActive).OrderBy(x => x.SortOrder))
        {
            order.OptionFlags.Add(new TailorOrderOptionFlag
            {
                TailorOptionId = option.TailorOptionId,
                OptionName = option.Name,
                Selected = selectedIds.Contains(option.TailorOptionId)
            });
        }

        db.TailorOrders.Add(order);
        db.SaveChanges();
        return ServiceResult.Ok($"Order {order.OrderNo} saved.", order.TailorOrderId, order.OrderNo);
    }

    /// <summary>
    /// A non-positive customer id returns an empty list, and a take below 1 becomes 4. Orders come
    /// newest first by id, and ToList runs before MapLine so the mapping happens in memory.
    /// </summary>
    public List<TailorOrderLine> RecentCustomerOrders(int customerId, int take = 4)
    {
        if (customerId <= 0) return new List<TailorOrderLine>();
        if (take < 1) take = 4;
        using var db = _factory.CreateDbContext();
        return db.TailorOrders.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Category)
            .Where(x => x.CustomerId == customerId)
            .OrderByDescending(x => x.TailorOrderId)
            .Take(take)
            .ToList()
            .Select(MapLine)
            .ToList();
    }

    /// <summary>
    /// A null status returns every order. The value is copied into a local before it is used in the
    /// query filter.
    /// </summary>
    public List<TailorOrderLine> Orders(TailorOrderStatus? status = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.TailorOrders.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Category)
            .AsQueryable();
        if (status.HasValue)
        {
            var st = status.Value;
            q = q.Where(x => x.Status == st);
        }

        return q.OrderByDescending(x => x.TailorOrderId)
            .ToList()
            .Select(MapLine)
            .ToList();
    }

    public TailorOrderDetail? GetOrder(int orderId)
    {
        using var db = _factory.CreateDbContext();
        // Measurements and option names come from the order's own copies. Option notes come from
        // the category's current options, including inactive ones because this include is not
        // filtered. Flags with no matching option get a null note.
        var row = db.TailorOrders.AsNoTracking()
            .Include(x => x.Customer)
            .Include(x => x.Category).ThenInclude(c => c!.Options)
            .Include(x => x.Values)
            .Include(x => x.OptionFlags)
            .FirstOrDefault(x => x.TailorOrderId == orderId);
        if (row == null) return null;

        // Grouping by id guards ToDictionary against duplicate keys.
        var noteByOption = (row.Category?.Options ?? new List<TailorOption>())
            .GroupBy(x => x.TailorOptionId)
            .ToDictionary(x => x.Key, x => x.Last().Note);

        return new TailorOrderDetail
        {
            TailorOrderId = row.TailorOrderId,
            OrderNo = row.OrderNo,
            CustomerId = row.CustomerId,
            CreatedAt = row.CreatedAt,
            DeliveryDate = row.DeliveryDate,
            CustomerName = row.Customer?.CustomerName ?? "",
            Mobile = row.Customer?.Mobile,
            Address = row.Customer?.Address,
            CategoryName = row.Category?.Name ?? "",
            TailorCategoryId = row.TailorCategoryId,
            Qty = row.Qty < 1 ? 1 : row.Qty,
            UnitPrice = row.UnitPrice,
            Total = row.Total,
            Advance = row.Advance,
            Status = row.Status,
            Notes = row.Notes,
            Measurements = row.Values.Select(v => new TailorFieldRow
            {
                TailorFieldId = v.TailorFieldId,
                Name = v.FieldName,
                Value = v.Value
            }).ToList(),
            Options = row.OptionFlags.Select(o => new TailorOptionRow
            {
                TailorOptionId = o.TailorOptionId,
                Name = o.OptionName,
                Note = noteByOption.GetValueOrDefault(o.TailorOptionId),
                Selected = o.Selected
            }).ToList()
        };
    }

    /// <summary>
    /// Moves an order one step along NextTailorStatus; a null next status is reported as already
    /// delivered. Delivery is refused while money is owed: with total 1000 and advance 600, the 400
    /// due blocks it and returns the customer id with "Due".
    /// </summary>
    public ServiceResult Advance(int orderId)
    {
        using var db = _factory.CreateDbContext();
        var row = db.TailorOrders.Include(x => x.Customer).FirstOrDefault(x => x.TailorOrderId == orderId);
        if (row == null) return ServiceResult.Fail("Order not found.");
        var next = row.Status.NextTailorStatus();
        if (next == null) return ServiceResult.Fail("Already delivered.");
        // Math.Max keeps the due from going negative when the advance is more than the total.
        var due = Math.Max(0, row.Total - row.Advance);
        if (next == TailorOrderStatus.Delivered && due > 0)
            return ServiceResult.Fail($"Due ৳ {due:N2}. Collect payment before delivery.", row.CustomerId, "Due");
        row.Status = next.Value;
        // The SMS is queued in this context, so the outbox row and the Ready status are written by
        // the same SaveChanges.
        if (next == TailorOrderStatus.Ready)
        {
            row.ReadyAt = DateTime.Now;
            QueueReadySms(db, row);
        }
        if (next == TailorOrderStatus.Delivered)
            row.DeliveredAt = DateTime.Now;
        db.SaveChanges();
        // Syncing runs after the save, in its own context, so it can see the new Pending row. Its
        // count is ignored here.
        if (next == TailorOrderStatus.Ready)
            SyncPendingSms();
        // The message says "if enabled" because QueueReadySms can skip without saying so.
        var smsNote = next == TailorOrderStatus.Ready ? " SMS queued if enabled." : "";
        return ServiceResult.Ok($"Order {row.OrderNo} → {next.Value.TailorStatus()}.{smsNote}", row.TailorOrderId, next.Value.ToString());
    }

    /// <summary>
    /// Spreads a payment over the customer's orders that still have a balance, preferred order
    /// first and then oldest first, and returns the amount applied. With dues of 300 (preferred)
    /// and 500 and an amount of 1000, it applies 300 then 500 and returns 800; the other 200 is not
    /// recorded here.
    /// </summary>
    public decimal ApplyCollection(int customerId, decimal amount, int? preferOrderId = null)
    {
        if (customerId <= 0 || amount <= 0) return 0;
        using var db = _factory.CreateDbContext();
        // The balance filter and the preference ordering run in memory after ToList. The stable
        // OrderBy followed by ThenBy on CreatedAt keeps non-preferred orders oldest first.
        var orders = db.TailorOrders
            .Where(x => x.CustomerId == customerId)
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.TailorOrderId)
            .ToList()
            .Where(x => x.Total - x.Advance > 0)
            .OrderBy(x => preferOrderId.HasValue && x.TailorOrderId == preferOrderId.Value ? 0 : 1)
            .ThenBy(x => x.CreatedAt)
            .ToList();
        var left = decimal.Round(amount, 2);
        var applied = 0m;
        foreach (var row in orders)
        {
            if (left <= 0) break;
            // Applies the smaller of this order's balance and the amount still left.
            var add = Math.Min(Math.Max(0, row.Total - row.Advance), left);
            row.Advance = decimal.Round(row.Advance + add, 2);
            left -= add;
            applied += add;
        }
        // Nothing is saved when no order had a balance.
        if (applied > 0) db.SaveChanges();
        return applied;
    }

    public ServiceResult MarkReady(int orderId) => AdvanceTo(orderId, TailorOrderStatus.Ready);

    public ServiceResult MarkDelivered(int orderId) => AdvanceTo(orderId, TailorOrderStatus.Delivered);

    /// <summary>
    /// Reads the order without tracking and checks that its next status is the target, then lets
    /// Advance reload the order and apply the change. MarkDelivered on an order whose next step is
    /// something else fails with that step's name.
    /// </summary>
    private ServiceResult AdvanceTo(int orderId, TailorOrderStatus target)
    {
        using var db = _factory.CreateDbContext();
        var row = db.TailorOrders.AsNoTracking().FirstOrDefault(x => x.TailorOrderId == orderId);
        if (row == null) return ServiceResult.Fail("Order not found.");
        var next = row.Status.NextTailorStatus();
        if (next != target)
            return ServiceResult.Fail(next == null ? "Already delivered." : $"Next status is {next.Value.TailorStatus()}.");
        return Advance(orderId);
    }

    /// <summary>
    /// Counts per status, DueToday and Overdue use only open orders, meaning those not Delivered,
    /// and compare by date only. TotalDue, TotalAdvance and TotalSales add up every order,
    /// delivered or not.
    /// </summary>
    public TailorDashboardSummary Dashboard()
    {
        var orders = Orders();
        var today = DateTime.Today;
        var open = orders.Where(x => x.Status != TailorOrderStatus.Delivered).ToList();
        return new TailorDashboardSummary
        {
            OpenOrders = open.Count,
            Pending = open.Count(x => x.Status == TailorOrderStatus.Pending),
            Cutting = open.Count(x => x.Status == TailorOrderStatus.Cutting),
            Sewing = open.Count(x => x.Status == TailorOrderStatus.Sewing),
            Ready = open.Count(x => x.Status == TailorOrderStatus.Ready),
            DueToday = open.Count(x => x.DeliveryDate?.Date == today),
            Overdue = open.Count(x => x.DeliveryDate.HasValue && x.DeliveryDate.Value.Date < today),
            TotalDue = orders.Sum(x => x.Due),
            TotalAdvance = orders.Sum(x => x.Advance),
            TotalSales = orders.Sum(x => x.Total)
        };
    }

    /// <summary>
    /// The sums and Rows come from the same unfiltered list, so the totals match the rows shown.
    /// </summary>
    public TailorPaymentSummary Payments()
    {
        var orders = Orders();
        return new TailorPaymentSummary
        {
            OrderCount = orders.Count,
            Total = orders.Sum(x => x.Total),
            Advance = orders.Sum(x => x.Advance),
            Due = orders.Sum(x => x.Due),
            Rows = orders
        };
    }

    /// <summary>
    /// Sends up to 20 Pending outbox rows, lowest id first. A success marks the row Synced; a
    /// failure leaves it Pending with the error stored, so a later call tries again. The sender is
    /// the company mobile, then the license mobile, then empty. The return value is the number of
    /// rows synced.
    /// </summary>
    public int SyncPendingSms()
    {
        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.AsNoTracking().First();
        var company = db.Companies.AsNoTracking().First();
        var pending = db.SmsOutbox
            .Where(x => x.Status == "Pending")
            .OrderBy(x => x.SmsOutboxId)
            .Take(20)
            .ToList();
        var synced = 0;
        foreach (var row in pending)
        {
            var res = LicenseServerClient.EnqueueSms(
                company.Mobile ?? cfg.LicenseMobile ?? "",
                row.Phone,
                row.Message,
                row.RefType ?? "TailorReady",
                row.RefId ?? "");
            if (res.Success)
            {
                row.Status = "Synced";
                row.SyncedAt = DateTime.Now;
                row.Error = null;
                synced++;
            }
            else
                row.Error = res.Message;
        }
        // Saves whenever there were rows, so error messages are written even if nothing was
        // synced.
        if (pending.Count > 0)
            db.SaveChanges();
        return synced;
    }

    /// <summary>
    /// Skips when SMS is turned off, when the mobile has fewer than 8 digits, or when a TailorReady
    /// row already exists for this order id, so an order can't queue the message twice. It only
    /// adds the row to the context; the caller saves it.
    /// </summary>
    private void QueueReadySms(PosDbContext db, TailorOrder order)
    {
        if (!db.Configurations.AsNoTracking().First().SmsEnabled) return;
        var phone = Digits(order.Customer?.Mobile);
        if (phone.Length < 8) return;
        var refId = order.TailorOrderId.ToString();
        if (db.SmsOutbox.Any(x => x.RefType == "TailorReady" && x.RefId == refId))
            return;
        var company = db.Companies.AsNoTracking().First();
        // A blank shop name becomes "My shop", and a blank customer name becomes "Customer".
        var shop = string.IsNullOrWhiteSpace(company.ShopName) ? "My shop" : company.ShopName.Trim();
        var customer = string.IsNullOrWhiteSpace(order.Customer?.CustomerName) ? "Customer" : order.Customer!.CustomerName.Trim();
        var text = $"Dear {customer}, your tailor order {order.OrderNo} is ready for delivery. - {shop}";
        db.SmsOutbox.Add(new SmsOutbox
        {
            Phone = phone,
            Message = text,
            RefType = "TailorReady",
            RefId = refId,
            Status = "Pending",
            CreatedAt = DateTime.Now
        });
    }

    /// <summary>
    /// Without a customer id, it finds the customer by comparing mobile numbers digit by digit, so
    /// "017-1234 5678" matches "01712345678". It copies values from the customer's latest order in
    /// this category, matching by field id first and then by name ignoring case; options are
    /// matched the same way.
    /// </summary>
    private void ApplyLastMeasurement(TailorCategoryDto setup, int customerId, string? mobile)
    {
        if (setup.TailorCategoryId <= 0) return;
        using var db = _factory.CreateDbContext();
        if (customerId <= 0)
        {
            var digits = Digits(mobile);
            if (digits.Length < 8) return;
            // AsEnumerable brings the customer rows into memory so Digits can run on each one, and
            // the first match wins.
            customerId = db.Customers.AsNoTracking().AsEnumerable()
                .FirstOrDefault(x => Digits(x.Mobile) == digits)?.CustomerId ?? 0;
            if (customerId <= 0) return;
        }

        var last = db.TailorOrders.AsNoTracking()
            .Include(x => x.Values)
            .Include(x => x.OptionFlags)
            .Where(x => x.CustomerId == customerId && x.TailorCategoryId == setup.TailorCategoryId)
            .OrderByDescending(x => x.TailorOrderId)
            .FirstOrDefault();
        if (last == null) return;

        foreach (var field in setup.Fields)
        {
            var value = last.Values.FirstOrDefault(v => v.TailorFieldId == field.TailorFieldId)
                        ?? last.Values.FirstOrDefault(v => string.Equals(v.FieldName, field.Name, StringComparison.OrdinalIgnoreCase));
            if (value != null) field.Value = value.Value;
        }

        foreach (var option in setup.Options)
        {
            var flag = last.OptionFlags.FirstOrDefault(o => o.TailorOptionId == option.TailorOptionId)
                       ?? last.OptionFlags.FirstOrDefault(o => string.Equals(o.OptionName, option.Name, StringComparison.OrdinalIgnoreCase));
            if (flag != null) option.Selected = flag.Selected;
        }
    }

    /// <summary>
    /// Expects fields, options and images to be loaded. Keeps only active fields and options in
    /// SortOrder order, and all images in SortOrder order.
    /// </summary>
    private static TailorCategoryDto Map(TailorCategory row)
    {
        return new TailorCategoryDto
        {
            TailorCategoryId = row.TailorCategoryId,
            Name = row.Name,
            Price = row.Price,
            Fields = row.Fields.Where(x => x.IsActive).OrderBy(x => x.SortOrder).Select(x => new TailorFieldRow
            {
                TailorFieldId = x.TailorFieldId,
                Name = x.Name,
                FieldType = x.FieldType,
                IsRequired = x.IsRequired,
                SortOrder = x.SortOrder
            }).ToList(),
            Options = row.Options.Where(x => x.IsActive).OrderBy(x => x.SortOrder).Select(x => new TailorOptionRow
            {
                TailorOptionId = x.TailorOptionId,
                Name = x.Name,
                Note = x.Note,
                SortOrder = x.SortOrder
            }).ToList(),
            Images = row.Images.OrderBy(x => x.SortOrder).Select(x => new TailorImageRow
            {
                TailorImageId = x.TailorImageId,
                Caption = x.Caption,
                Image = x.Image
            }).ToList()
        };
    }

    /// <summary>
    /// A quantity below 1 is shown as 1. A missing customer or category gives empty names.
    /// </summary>
    private static TailorOrderLine MapLine(TailorOrder row)
    {
        return new TailorOrderLine
        {
            TailorOrderId = row.TailorOrderId,
            OrderNo = row.OrderNo,
            CustomerId = row.CustomerId,
            CustomerName = row.Customer?.CustomerName ?? "",
            Mobile = row.Customer?.Mobile,
            CategoryName = row.Category?.Name ?? "",
            Qty = row.Qty < 1 ? 1 : row.Qty,
            UnitPrice = row.UnitPrice,
            DeliveryDate = row.DeliveryDate,
            Total = row.Total,
            Advance = row.Advance,
            Status = row.Status,
            CreatedAt = row.CreatedAt
        };
    }

    /// <summary>
    /// Reads every order number, removes "TOR-" ignoring case, and parses the rest; numbers that
    /// don't parse count as 0. The next number is the maximum plus 1, padded to four digits, so
    /// TOR-0041 leads to TOR-0042, and numbers past 9999 grow to five digits.
    /// </summary>
    private static string NextOrderNo(PosDbContext db)
    {
        var max = db.TailorOrders.Select(x => x.OrderNo).AsEnumerable()
            .Select(x => int.TryParse((x ?? "").Replace("TOR-", "", StringComparison.OrdinalIgnoreCase), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return $"TOR-{(max + 1):0000}";
    }

    /// <summary>
    /// The index is the number of images already stored, so the fourth image and any after it get
    /// "Detail".
    /// </summary>
    private static string DefaultCaption(int index)
    {
        return index switch
        {
            0 => "Front View",
            1 => "Back View",
            2 => "Side View",
            _ => "Detail"
        };
    }

    /// <summary>
    /// Keeps only digit characters, and a null input gives an empty string. char.IsDigit also
    /// accepts decimal digits from non-Latin scripts.
    /// </summary>
    private static string Digits(string? value)
    {
        return new string((value ?? "").Where(char.IsDigit).ToArray());
    }
}
