/*
 * Applies cart promotions in three steps that share one rule lookup. ApplyProductLine sets an
 * ordinary line's discount from the first matching active product rule, BuildBuyGetFreeLines
 * creates zero-priced auto lines for buy-get rules, and ApplyInvoiceSlab picks a bill discount or
 * free item from promotion slabs. Promotions are ranked by Priority, then PromotionId, both
 * descending. Auto-promotion lines are skipped by every step, and ApplyInvoiceSlab subtracts
 * whatever line discounts are already set.
 */
using POS.Core.Entities;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>
/// At most one benefit is filled: either BillDiscount or the free item and quantity, with Label
/// naming the matched promotion.
/// </summary>
public sealed class InvoicePromoResult
{
    public decimal BillDiscount { get; set; }
    public int? FreeItemId { get; set; }
    public decimal FreeQty { get; set; }
    public string? Label { get; set; }
}

public static class PromotionCalculator
{
    public static void ApplyProductLine(
        CartLine line,
        IReadOnlyList<Promotion> promos,
        Func<int, Item?> getItem)
    {
        // Auto lines keep their zero price and are left untouched.
        if (line.IsAutoPromotionLine)
            return;

        // Reset first, so a line that no longer qualifies loses any earlier discount.
        line.Discount = 0;
        var pp = FindBestProductRule(line.ItemId, promos);
        if (pp == null)
            return;

        var gross = line.Qty * line.SaleRate;
        // Below MinLineQty the discount stays 0.
        if (line.Qty < pp.MinLineQty)
            return;

        // Example: qty 3 at 50 is gross 150. DISCOUNT_PCT 10 gives 15, DISCOUNT_AMT 4 gives 12
        // (per unit) and FREE_QTY 1 gives one unit's price, 50. Unknown types or zero values leave
        // 0.
        switch (pp.RuleType.ToUpperInvariant())
        {
            case "DISCOUNT_PCT" when pp.DiscountPct is > 0:
                line.Discount = Round(gross * pp.DiscountPct!.Value / 100m);
                break;
            case "DISCOUNT_AMT" when pp.DiscountAmount is > 0:
                line.Discount = Round(pp.DiscountAmount!.Value * line.Qty);
                break;
            case "FREE_QTY" when pp.GetQty > 0:
                line.Discount = Round(pp.GetQty * line.SaleRate);
                break;
            // Buy-get rules give no line discount; their benefit comes as separate free lines from
            // BuildBuyGetFreeLines.
            case "BUY_GET" when pp.BuyQty > 0 && pp.GetQty > 0:
                break;
        }

        // Caps the discount at gross, e.g. FREE_QTY 5 on a qty-3 line, so the line total cannot go
        // negative.
        if (line.Discount > gross)
            line.Discount = gross;
    }

    public static IReadOnlyList<CartLine> BuildBuyGetFreeLines(
        IReadOnlyList<CartLine> cart,
        IReadOnlyList<Promotion> promos,
        Func<int, Item?> getItem)
    {
        var free = new List<CartLine>();
        foreach (var line in cart.Where(x => !x.IsAutoPromotionLine))
        {
            var pp = FindBestProductRule(line.ItemId, promos);
            if (pp == null || !string.Equals(pp.RuleType, "BUY_GET", StringComparison.OrdinalIgnoreCase))
                continue;
            if (pp.BuyQty <= 0 || pp.GetQty <= 0 || line.Qty < pp.BuyQty)
                continue;

            // Only whole sets count: qty 7 with BuyQty 3 gives 2 sets, and GetQty 1 then yields 2
            // free units.
            var times = (int)Math.Floor(line.Qty / pp.BuyQty);
            if (times <= 0)
                continue;

            // Without a GetItemId, the free unit is the same item.
            var freeItemId = pp.GetItemId ?? line.ItemId;
            var freeItem = getItem(freeItemId);
            if (freeItem == null)
                continue;

            var totalFreeQty = times * pp.GetQty;
            if (totalFreeQty <= 0)
                continue;

            // The tag identifies the promotion, the source item and the free item; a cart that
            // already has an auto line with this tag and item gets no duplicate.
            var promoTag = $"BG:{pp.PromotionId}:{line.ItemId}:{freeItemId}";
            if (cart.Any(x => x.IsAutoPromotionLine && x.ItemId == freeItemId && x.LineDescription == promoTag))
                continue;

            free.Add(new CartLine
            {
                ItemId = freeItem.ItemId,
                ItemCode = freeItem.ItemCode,
                ItemName = freeItem.ItemName + " (promo)",
                LineDescription = promoTag,
                Qty = totalFreeQty,
                SaleRate = 0,
                CostRate = freeItem.BuyPrice,
                IsAutoPromotionLine = true
            });
        }

        return free;
    }

    public static InvoicePromoResult ApplyInvoiceSlab(
        IReadOnlyList<CartLine> cart,
        IReadOnlyList<Promotion> promos)
    {
        var result = new InvoicePromoResult();
        if (cart.Count == 0)
            return result;

        // Free auto lines are left out of both the value basis and the quantity basis.
        var nonFree = cart.Where(x => !x.IsAutoPromotionLine).ToList();
        if (nonFree.Count == 0)
            return result;

        // The first promotion whose matched slab has a usable benefit returns at once.
        foreach (var promo in promos.OrderByDescending(p => p.Priority).ThenByDescending(p => p.PromotionId))
        {
            if (promo.Slabs.Count == 0)
                continue;

            // The basis picks the slab; a percent or fixed benefit is taken off the bill value.
            var billValue = nonFree.Sum(x => x.Qty * x.SaleRate - x.Discount);
            // Any basis other than QTY, including null, uses the bill value; e.g. lines worth 480
            // with 30 already discounted give 450.
            var basis = string.Equals(promo.SlabBasis, "QTY", StringComparison.OrdinalIgnoreCase)
                ? nonFree.Sum(x => x.Qty)
                : billValue;

            // Slabs are tried in SeqNo order. FromValue is inclusive, and a null or non-positive
            // ToValue makes the slab open-ended, so basis 450 matches a slab from 300 with ToValue
            // 0.
            var slab = promo.Slabs
                .OrderBy(s => s.SeqNo)
                .FirstOrDefault(s => basis >= s.FromValue
                                     && (s.ToValue == null || s.ToValue <= 0 || basis <= s.ToValue.Value));

            if (slab == null)
                continue;

            // A null BenefitType counts as percent; a slab with a zero benefit or an unknown type
            // falls through to the next promotion.
            switch ((slab.BenefitType ?? "PERCENT").ToUpperInvariant())
            {
                case "PERCENT":
                case "PCT":
                case "%":
                    if (slab.DiscountPct is > 0)
                    {
                        // e.g. 5% of 450 gives 22.50.
                        result.BillDiscount = Round(billValue * slab.DiscountPct!.Value / 100m);
                        result.Label = promo.Name;
                        return result;
                    }
                    break;
                case "AMT":
                case "FIXED":
                case "AMOUNT":
                    if (slab.DiscountAmount is > 0)
                    {
                        // A fixed bill discount never exceeds the bill value it is applied to.
                        result.BillDiscount = Round(Math.Min(slab.DiscountAmount!.Value, billValue));
                        result.Label = promo.Name;
                        return result;
                    }
                    break;
                case "FREE_ITEM":
                case "FREE":
                    // Both the item id and the quantity must be positive; this only reports the
                    // free item and does not add a cart line.
                    if (slab.FreeItemId is > 0 && slab.FreeQty is > 0)
                    {
                        result.FreeItemId = slab.FreeItemId;
                        result.FreeQty = slab.FreeQty.Value;
                        result.Label = promo.Name;
                        return result;
                    }
                    break;
            }
        }

        return result;
    }

    private static PromotionProduct? FindBestProductRule(int itemId, IReadOnlyList<Promotion> promos)
    {
        foreach (var promo in promos.OrderByDescending(p => p.Priority).ThenByDescending(p => p.PromotionId))
        {
            // Within a promotion, the first active product entry for the item is used.
            var pp = promo.Products.FirstOrDefault(p => p.IsActive && p.ItemId == itemId);
            if (pp != null)
                return pp;
        }

        return null;
    }

    /// <summary>
    /// Away-from-zero rounding turns 2.345 into 2.35 rather than the banker's 2.34.
    /// </summary>
    private static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
