/*
 * Reads and writes promotions through EF Core, and each method opens its own short-lived context
 * from the factory, so no context is shared between calls. List and Get serve browsing and
 * editing. GetActiveForSale returns the promotions valid on a given day, highest priority first.
 * Save creates or replaces a promotion together with its slabs and product rules in one
 * transaction. Basis, benefit and rule strings are mapped onto fixed codes before storage, and
 * unknown values fall back to a default.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class PromotionService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public PromotionService(IDbContextFactory<PosDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// A null activeOnly returns every promotion, while true or false filters on IsActive; results
    /// are ordered by descending priority, then by code.
    /// </summary>
    public List<Promotion> List(bool? activeOnly = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.Promotions.AsNoTracking().AsQueryable();
        if (activeOnly == true) q = q.Where(x => x.IsActive);
        if (activeOnly == false) q = q.Where(x => !x.IsActive);
        return q.OrderByDescending(x => x.Priority)
            .ThenBy(x => x.Code)
            .ToList();
    }

    /// <summary>
    /// Slabs come back in SeqNo order and products with their items; the result is null when no id
    /// matches, and it is untracked.
    /// </summary>
    public Promotion? Get(int promotionId)
    {
        using var db = _factory.CreateDbContext();
        return db.Promotions.AsNoTracking()
            .Include(x => x.Slabs.OrderBy(s => s.SeqNo))
            .Include(x => x.Products)
            .ThenInclude(p => p.Item)
            .FirstOrDefault(x => x.PromotionId == promotionId);
    }

    public string NextCode()
    {
        using var db = _factory.CreateDbContext();
        // Code is the highest PR number plus one, so with PR0041 the next is "PR0042", also after
        // deletions or a code typed by hand.
        var n = db.Promotions.Select(x => x.Code).AsEnumerable()
            .Select(c => c.StartsWith("PR") && int.TryParse(c.Substring(2), out var v) ? v : 0)
            .DefaultIfEmpty(0).Max() + 1;
        // D4 pads to at least four digits, so 42 becomes "PR0042" and 10000 becomes "PR10000".
        return $"PR{n:D4}";
    }

    /// <summary>
    /// Only the dates are compared, so a promotion ending today still applies for the whole day.
    /// Equal priorities put the higher PromotionId first, and only active product rules are loaded.
    /// </summary>
    public IReadOnlyList<Promotion> GetActiveForSale(DateTime? at = null)
    {
        var day = (at ?? DateTime.Now).Date;
        using var db = _factory.CreateDbContext();
        return db.Promotions.AsNoTracking()
            .Include(x => x.Slabs.OrderBy(s => s.SeqNo))
            .Include(x => x.Products.Where(p => p.IsActive))
            .Where(x => x.IsActive && x.StartDate.Date <= day && x.EndDate.Date >= day)
            .OrderByDescending(x => x.Priority)
            .ThenByDescending(x => x.PromotionId)
            .ToList();
    }

    public ServiceResult Save(Promotion header, IReadOnlyList<PromotionSlab> slabs, IReadOnlyList<PromotionProduct> products)
    {
        // Both checks run before any database work is opened.
        if (string.IsNullOrWhiteSpace(header.Name))
            return ServiceResult.Fail("Promotion name is required.");
        if (header.EndDate.Date < header.StartDate.Date)
            return ServiceResult.Fail("End date cannot be before start date.");

        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            Promotion row;
            if (header.PromotionId <= 0)
            {
                var code = string.IsNullOrWhiteSpace(header.Code) ? NextCode() : header.Code.Trim();
                // Returning here disposes the uncommitted transaction, which rolls it back.
                if (db.Promotions.Any(x => x.Code == code))
                    return ServiceResult.Fail("Promotion code already exists.");

                row = new Promotion
                {
                    Code = code,
                    Name = header.Name.Trim(),
                    SlabBasis = NormalizeBasis(header.SlabBasis),
                    StartDate = header.StartDate.Date,
                    EndDate = header.EndDate.Date,
                    Priority = header.Priority,
                    Remarks = header.Remarks?.Trim(),
                    IsActive = header.IsActive
                };
                db.Promotions.Add(row);
                // This save assigns the generated PromotionId that the slab and product rows below
                // need.
                db.SaveChanges();
            }
            else
            {
                // First throws when the id is missing; the catch turns that into a failed result.
                row = db.Promotions.First(x => x.PromotionId == header.PromotionId);
                row.Name = header.Name.Trim();
                row.SlabBasis = NormalizeBasis(header.SlabBasis);
                row.StartDate = header.StartDate.Date;
                row.EndDate = header.EndDate.Date;
                row.Priority = header.Priority;
                row.Remarks = header.Remarks?.Trim();
                row.IsActive = header.IsActive;

                // ExecuteDelete runs at once inside the transaction, so old child rows are
                // replaced wholesale rather than matched and updated.
                db.PromotionSlabs.Where(x => x.PromotionId == row.PromotionId).ExecuteDelete();
                db.PromotionProducts.Where(x => x.PromotionId == row.PromotionId).ExecuteDelete();
            }

            // SeqNo counts only kept slabs, so FromValue values 0, -1 and 50 get SeqNo 1 and 2.
            var seq = 1;
            foreach (var s in slabs)
            {
                if (s.FromValue < 0) continue;
                // A ToValue that is null, zero or negative is stored as null.
                db.PromotionSlabs.Add(new PromotionSlab
                {
                    PromotionId = row.PromotionId,
                    SeqNo = seq++,
                    FromValue = s.FromValue,
                    ToValue = s.ToValue is > 0 ? s.ToValue : null,
                    BenefitType = NormalizeBenefit(s.BenefitType),
                    DiscountPct = s.DiscountPct,
                    DiscountAmount = s.DiscountAmount,
                    FreeItemId = s.FreeItemId,
                    FreeQty = s.FreeQty
                });
            }

            // Rows with ItemId of 0 or less are dropped, and a BuyQty below 1 is stored as 1.
            foreach (var p in products.Where(p => p.ItemId > 0))
            {
                db.PromotionProducts.Add(new PromotionProduct
                {
                    PromotionId = row.PromotionId,
                    ItemId = p.ItemId,
                    RuleType = NormalizeRule(p.RuleType),
                    BuyQty = p.BuyQty <= 0 ? 1 : p.BuyQty,
                    GetQty = p.GetQty,
                    GetItemId = p.GetItemId,
                    DiscountPct = p.DiscountPct,
                    DiscountAmount = p.DiscountAmount,
                    MinLineQty = p.MinLineQty,
                    IsActive = p.IsActive
                });
            }

            // Slabs, products and any header changes are written together before the commit.
            db.SaveChanges();
            tx.Commit();
            return ServiceResult.Ok(row.PromotionId.ToString());
        }
        catch (Exception ex)
        {
            tx.Rollback();
            // GetBaseException returns the innermost error's message, such as a database
            // constraint failure.
            return ServiceResult.Fail(ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Only "QTY" in any letter case stays QTY; null and every other value become AMOUNT.
    /// </summary>
    private static string NormalizeBasis(string? value) =>
        string.Equals(value, "QTY", StringComparison.OrdinalIgnoreCase) ? "QTY" : "AMOUNT";

    /// <summary>
    /// Case is ignored, so "amt" gives FIXED, "free" gives FREE_ITEM, and null or unknown text
    /// gives PERCENT.
    /// </summary>
    private static string NormalizeBenefit(string? value)
    {
        return (value ?? "PERCENT").ToUpperInvariant() switch
        {
            "FIXED" or "AMOUNT" or "AMT" => "FIXED",
            "FREE_ITEM" or "FREE" => "FREE_ITEM",
            "PCT" or "PERCENT" or "%" => "PERCENT",
            _ => "PERCENT"
        };
    }

    /// <summary>
    /// Matching ignores case, so "buy_get" gives BUY_GET, and null or any unlisted value gives
    /// DISCOUNT_PCT.
    /// </summary>
    private static string NormalizeRule(string? value)
    {
        return (value ?? "DISCOUNT_PCT").ToUpperInvariant() switch
        {
            "DISCOUNT_AMT" => "DISCOUNT_AMT",
            "FREE_QTY" => "FREE_QTY",
            "BUY_GET" => "BUY_GET",
            _ => "DISCOUNT_PCT"
        };
    }
}
