/*
 * Tests promotions end to end: PromotionService saves, lists, numbers and date-filters them, and
 * the static PromotionCalculator applies them to carts of CartLine. Each test builds its own
 * TestShop, adds items through CatalogService and saves promotions through the Save helper, which
 * asserts success and reads the new id from the result's Message. The calculator is always fed the
 * list from GetActiveForSale and resolves items through CatalogService.GetItem. Line rules,
 * buy-get free lines and invoice slabs are checked separately, with worked amounts for caps,
 * minimum quantities, rounding and priority.
 */
using POS.Core.Entities;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

public class PromotionTests
{
    /// <summary>
    /// Every start and end date in the class is relative to this one value, so a promotion saved by
    /// Save is active on exactly this day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Uses the code as the name too and returns the new id; the buy price defaults to 1, so free
    /// lines built from the item carry a cost.
    /// </summary>
    private static int Item(TestShop shop, string code, decimal sale, decimal buy = 1)
        => shop.Get<CatalogService>().SaveItem(new Item { ItemCode = code, ItemName = code, SalePrice = sale, BuyPrice = buy }).Id!.Value;

    /// <summary>
    /// Start and end are both today. On success the result's Message holds the new promotion id as
    /// text, which is why it is parsed.
    /// </summary>
    private static int Save(TestShop shop, string name, int priority, PromotionSlab[] slabs, PromotionProduct[] products, string basis = "AMOUNT")
    {
        var r = shop.Get<PromotionService>().Save(new Promotion { Name = name, Priority = priority, SlabBasis = basis, StartDate = Today, EndDate = Today }, slabs, products);
        Assert.True(r.Success, r.Message);
        return int.Parse(r.Message);
    }

    /// <summary>
    /// Builds a line with no discount, so any discount afterwards comes from the calculator.
    /// </summary>
    private static CartLine Line(int item, decimal qty, decimal rate) => new() { ItemId = item, Qty = qty, SaleRate = rate };

    [Fact]
    public void Save_List_Get_NextCode_ActiveForSale_AndTheCalculatorOnTheActiveList()
    {
        using var shop = new TestShop();
        var ps = shop.Get<PromotionService>();
        int a = Item(shop, "A", 40), b = Item(shop, "B", 10);

        // The stored result, read back below, shows the normalising: the name is trimmed,
        // "amount", "pct", "amt", "discount_pct" become AMOUNT, PERCENT, FIXED and DISCOUNT_PCT,
        // and the slab with FromValue -1 and the product with ItemId 0 are dropped. The remaining
        // slabs are renumbered 1 and 2, and ToValue 0 comes back as an open upper end.
        var saved = ps.Save(new Promotion { Name = " Summer ", Priority = 1, SlabBasis = "amount", StartDate = Today.AddDays(-1), EndDate = Today.AddDays(5) },
            new[]
            {
                new PromotionSlab { FromValue = 100, ToValue = 499, BenefitType = "pct", DiscountPct = 5 },
                new PromotionSlab { FromValue = -1, DiscountPct = 50 },
                new PromotionSlab { FromValue = 500, ToValue = 0, BenefitType = "amt", DiscountAmount = 60 },
            },
            new[]
            {
                new PromotionProduct { ItemId = a, RuleType = "discount_pct", DiscountPct = 10 },
                new PromotionProduct { ItemId = b, RuleType = "BUY_GET", BuyQty = 3, GetQty = 1 },
                new PromotionProduct { ItemId = 0, DiscountPct = 99 },
            });
        Assert.True(saved.Success, saved.Message);
        var id = int.Parse(saved.Message);
        // Codes are PR plus four digits; after one save the next is PR0002.
        Assert.Equal("PR0002", ps.NextCode());

        // The typed code is trimmed before the duplicate check, so " PR0001 " clashes with the
        // saved one.
        Assert.Equal("Promotion code already exists.", ps.Save(new Promotion { Code = " PR0001 ", Name = "X", StartDate = Today, EndDate = Today }, [], []).Message);
        Assert.Equal("Promotion name is required.", ps.Save(new Promotion { Name = " ", StartDate = Today, EndDate = Today }, [], []).Message);
        Assert.Equal("End date cannot be before start date.", ps.Save(new Promotion { Name = "X", StartDate = Today, EndDate = Today.AddDays(-1) }, [], []).Message);
        // This takes code PR0002. It is then fetched from List and saved again with new dates,
        // which updates it rather than adding a third promotion.
        Save(shop, "Later", 5, [], []);
        var later = ps.List().Single(x => x.Name == "Later");
        later.StartDate = Today.AddDays(3); later.EndDate = Today.AddDays(9);
        Assert.True(ps.Save(later, [], []).Success);
        // The inactive promotion takes PR0003.
        Assert.True(ps.Save(new Promotion { Name = "Off", Priority = 9, IsActive = false, StartDate = Today, EndDate = Today }, [], []).Success);

        // List() includes inactive promotions. Here the order is both descending code and
        // descending priority (9, 5, 1).
        Assert.Equal(new[] { "PR0003", "PR0002", "PR0001" }, ps.List().Select(x => x.Code));
        // List(true) drops the inactive one.
        Assert.Equal(new[] { "PR0002", "PR0001" }, ps.List(true).Select(x => x.Code));

        var got = ps.Get(id)!;
        Assert.Equal(("PR0001", "Summer", "AMOUNT"), (got.Code, got.Name, got.SlabBasis));
        // An open upper end formats as empty, so the second slab reads "500-".
        Assert.Equal(new[] { "1 PERCENT 100-499", "2 FIXED 500-" }, got.Slabs.Select(s => $"{s.SeqNo} {s.BenefitType} {s.FromValue:0}-{s.ToValue:0}"));
        Assert.Equal(new[] { "A DISCOUNT_PCT", "B BUY_GET" }, got.Products.OrderBy(p => p.ItemId).Select(p => $"{p.Item!.ItemName} {p.RuleType}"));

        // With no date the check is for today: PR0001 runs from yesterday to day 5, and Later
        // starts only on day 3.
        Assert.Equal(new[] { "PR0001" }, ps.GetActiveForSale().Select(x => x.Code));
        // On day 4 both windows overlap; on day 10 both have ended (days 5 and 9).
        Assert.Equal(new[] { "PR0002", "PR0001" }, ps.GetActiveForSale(Today.AddDays(4)).Select(x => x.Code));
        Assert.Empty(ps.GetActiveForSale(Today.AddDays(10)));

        // 3 x 40 less 10% = 108, 7 x 10 buys 2 free B, the bill of 178 is in the 5% slab.
        var active = ps.GetActiveForSale();
        var cart = new List<CartLine> { Line(a, 3, 40), Line(b, 7, 10) };
        // A buy-get rule gives no discount on its own line (0 for B); its free units come only
        // from BuildBuyGetFreeLines.
        foreach (var l in cart) PromotionCalculator.ApplyProductLine(l, active, shop.Get<CatalogService>().GetItem);
        Assert.Equal(new[] { 12m, 0m }, cart.Select(x => x.Discount));
        // 7 bought over BuyQty 3 gives 2 whole groups, so 2 free units. With no GetItemId the free
        // item is B itself, at rate 0 with " (promo)" after its name.
        var free = Assert.Single(PromotionCalculator.BuildBuyGetFreeLines(cart, active, shop.Get<CatalogService>().GetItem));
        Assert.Equal((b, 2m, 0m, "B (promo)"), (free.ItemId, free.Qty, free.SaleRate, free.ItemName));
        // The free line is not added to this cart, so the bill stays 108 + 70 = 178, and 5% of it
        // is 8.90. The label is the promotion's name.
        var slab = PromotionCalculator.ApplyInvoiceSlab(cart, active);
        Assert.Equal((8.90m, "Summer"), (slab.BillDiscount, slab.Label));

        // An edit keeps the code and replaces slabs and products wholesale.
        got.Name = "Summer 2";
        // "FREE" is stored as FREE_ITEM, and the empty product list removes both earlier product
        // rules.
        Assert.True(ps.Save(got, new[] { new PromotionSlab { FromValue = 0, BenefitType = "FREE", FreeItemId = b, FreeQty = 2 } }, []).Success);
        got = ps.Get(id)!;
        Assert.Equal(("PR0001", "Summer 2", "FREE_ITEM", 0), (got.Code, got.Name, Assert.Single(got.Slabs).BenefitType, got.Products.Count));

        // A code typed by hand is not drawn again for a blank one.
        Assert.True(ps.Save(new Promotion { Code = "PR0005", Name = "Typed", StartDate = Today, EndDate = Today }, [], []).Success);
        // Codes run PR0001 to PR0003 and PR0005 was typed, so the next drawn code is PR0006, not
        // PR0004.
        Assert.Equal("PR0006", ps.NextCode());
    }

    [Fact]
    public void ProductLineRules_PercentAmountFreeQtyBuyGet_WithCapsMinimumsAndPriority()
    {
        using var shop = new TestShop();
        // E's rate of 33.33 makes the percent rule produce a value with more than two decimals,
        // which checks the rounding.
        int a = Item(shop, "A", 40), b = Item(shop, "B", 40, 25), c = Item(shop, "C", 10), d = Item(shop, "D", 30), e = Item(shop, "E", 33.33m);
        // Low gives A 10%; High, with the higher priority, also has a rule for A and takes
        // precedence.
        Save(shop, "Low", 1, [], new[] { new PromotionProduct { ItemId = a, RuleType = "DISCOUNT_PCT", DiscountPct = 10 } });
        var high = Save(shop, "High", 2, [], new[]
        {
            new PromotionProduct { ItemId = a, RuleType = "DISCOUNT_AMT", DiscountAmount = 2.5m, MinLineQty = 2 },
            new PromotionProduct { ItemId = b, RuleType = "FREE_QTY", GetQty = 2 },
            new PromotionProduct { ItemId = c, RuleType = "BUY_GET", BuyQty = 3, GetQty = 1, GetItemId = b },
            new PromotionProduct { ItemId = d, RuleType = "DISCOUNT_AMT", DiscountAmount = 50 },
            new PromotionProduct { ItemId = e, RuleType = "DISCOUNT_PCT", DiscountPct = 12.5m },
        });
        var promos = shop.Get<PromotionService>().GetActiveForSale();
        var getItem = shop.Get<CatalogService>().GetItem;

        // The discount is preset to 99 so the result shows that ApplyProductLine replaces it
        // rather than keeping or adding to it.
        decimal Discount(int item, decimal qty, decimal rate)
        {
            var line = Line(item, qty, rate);
            line.Discount = 99;
            PromotionCalculator.ApplyProductLine(line, promos, getItem);
            return line.Discount;
        }
        // Amount per unit from the higher priority; below its minimum quantity the line gets nothing,
        // not the lower priority's 10%.
        Assert.Equal(7.50m, Discount(a, 3, 40));
        // One unit is below High's MinLineQty of 2.
        Assert.Equal(0m, Discount(a, 1, 40));
        // Free quantity is the value of GetQty units, capped at the line's gross.
        Assert.Equal(80m, Discount(b, 5, 40));
        // Two free units are worth 80, but a one-unit line grosses only 40, so the discount is 40.
        Assert.Equal(40m, Discount(b, 1, 40));
        // The fixed amount is per unit, as with A (2.5 × 3 = 7.50): 50 × 2 = 100, capped at the
        // gross of 60.
        Assert.Equal(60m, Discount(d, 2, 30));
        // 3 × 33.33 = 99.99, and 12.5% of that is 12.49875, which comes back as 12.50.
        Assert.Equal(12.50m, Discount(e, 3, 33.33m));
        // C's buy-get rule discounts nothing on its own line.
        Assert.Equal(0m, Discount(c, 7, 10));

        var cart = new List<CartLine> { Line(c, 7, 10), Line(a, 9, 40) };
        // C's 7 units give 2 groups of 3, and GetItemId sends the free units to B. A has no
        // buy-get rule, so it adds no line.
        var free = Assert.Single(PromotionCalculator.BuildBuyGetFreeLines(cart, promos, getItem));
        // The free line is costed at B's buy price of 25. Its description joins the promotion id,
        // the bought item and the free item, and it is flagged as an automatic promotion line.
        Assert.Equal((b, 2m, 0m, 25m, $"BG:{high}:{c}:{b}", true), (free.ItemId, free.Qty, free.SaleRate, free.CostRate, free.LineDescription, free.IsAutoPromotionLine));
        cart.Add(free);
        // Once the free line is in the cart a second call builds none, so repeated calls do not
        // stack free units.
        Assert.Empty(PromotionCalculator.BuildBuyGetFreeLines(cart, promos, getItem));
        // Two units are below BuyQty 3 and earn nothing.
        Assert.Empty(PromotionCalculator.BuildBuyGetFreeLines(new[] { Line(c, 2, 10) }, promos, getItem));
    }

    [Fact]
    public void InvoiceSlab_ChoosesByBasisRangeAndPriority_AndSkipsSlabsWithoutBenefit()
    {
        using var shop = new TestShop();
        int a = Item(shop, "A", 40), b = Item(shop, "B", 5);
        // Amount basis, priority 1. The gap between 50 and 100 is left on purpose.
        Save(shop, "ByAmount", 1, new[]
        {
            new PromotionSlab { FromValue = 0, ToValue = 50, BenefitType = "FIXED", DiscountAmount = 80 },
            new PromotionSlab { FromValue = 100, ToValue = 199.99m, BenefitType = "PERCENT", DiscountPct = 5 },
            new PromotionSlab { FromValue = 200, BenefitType = "FIXED", DiscountAmount = 30 },
        }, []);
        // Quantity basis at priority 2; its benefit is one free B from 10 units.
        Save(shop, "ByQty", 2, new[] { new PromotionSlab { FromValue = 10, BenefitType = "FREE_ITEM", FreeItemId = b, FreeQty = 1 } }, [], "qty");
        // Matches every bill by amount and has the higher priority, but a 0% benefit is skipped,
        // so it never wins a case below.
        Save(shop, "Empty", 3, new[] { new PromotionSlab { FromValue = 0, BenefitType = "PERCENT", DiscountPct = 0 } }, []);
        // Highest priority, counted by quantity, but its benefits are taken off the bill value.
        Save(shop, "QtyBill", 4, new[]
        {
            new PromotionSlab { FromValue = 30, ToValue = 39, BenefitType = "PERCENT", DiscountPct = 10 },
            new PromotionSlab { FromValue = 40, BenefitType = "FIXED", DiscountAmount = 100 },
        }, [], "qty");
        var promos = shop.Get<PromotionService>().GetActiveForSale();

        (string?, decimal, int?, decimal) Apply(params CartLine[] cart)
        {
            var r = PromotionCalculator.ApplyInvoiceSlab(cart, promos);
            return (r.Label, r.BillDiscount, r.FreeItemId, r.FreeQty);
        }
        // The amount basis is the net after line discounts: 120 - 12 = 108 gives 5%.
        Assert.Equal(("ByAmount", 5.40m, (int?)null, 0m), Apply(new CartLine { ItemId = a, Qty = 3, SaleRate = 40, Discount = 12 }));
        // The fixed 80 is capped at the 20 bill; from 200 up it is 30, the free line left out.
        Assert.Equal(("ByAmount", 20m, (int?)null, 0m), Apply(Line(a, 1, 20)));
        // The auto promotion line is left out of both bases. Counted, its 20 units would make 25
        // and reach ByQty's 10. Left out, 5 units reach no quantity slab, and 250 reaches
        // ByAmount's open slab from 200.
        Assert.Equal(("ByAmount", 30m, (int?)null, 0m), Apply(Line(a, 5, 50), new CartLine { ItemId = a, Qty = 20, IsAutoPromotionLine = true }));
        // Between 50 and 100 no slab fits anywhere.
        Assert.Equal(((string?)null, 0m, (int?)null, 0m), Apply(Line(a, 2, 40)));
        // 12 units reach the higher priority quantity slab.
        Assert.Equal(("ByQty", 0m, (int?)b, 1m), Apply(Line(a, 12, 1)));
        // A quantity slab takes its percent or fixed benefit off the bill value: 10% of 60, and 100 of 200.
        Assert.Equal(("QtyBill", 6m, (int?)null, 0m), Apply(Line(a, 30, 2)));
        // 40 units reach QtyBill's open slab, and its priority 4 beats ByAmount, whose amount slab
        // the 200 bill would also reach.
        Assert.Equal(("QtyBill", 100m, (int?)null, 0m), Apply(Line(a, 40, 5)));
    }
}
