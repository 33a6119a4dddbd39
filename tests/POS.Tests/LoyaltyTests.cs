/*
 * Checks the loyalty program end to end through SaleService and LoyaltyService. It covers saving
 * programs, earning points on sales, redeeming them as a discount, taking them back on returns,
 * expiry, and the balance report. Start builds a SinglePC shop with no stock tracking, one item
 * priced 100 and one customer. It can optionally turn on cash discount and 15% VAT. Sell checks
 * out one line for that customer unless told otherwise. Ledger renders each point entry in id
 * order, so tests can compare the exact sequence of earn, redeem and return entries.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

public class LoyaltyTests
{
    /// <summary>
    /// The shop together with the ids of its one item and one customer.
    /// </summary>
    private sealed record Setup(TestShop Shop, int Item, int Customer);

    private static Setup Start(bool discountAndVat = false)
    {
        var shop = new TestShop();
        var setup = shop.Get<SetupService>();
        // NoStock mode lets sales go through without any purchase.
        setup.SaveInitialConfiguration(BusinessType.Retail, StockMode.NoStock, SystemMode.SinglePC, null, null);
        if (discountAndVat)
        {
            var company = setup.GetCompany();
            company.DiscountEnabled = true; company.VatEnabled = true; company.VatPercent = 15;
            Assert.True(setup.SaveShop(company).Success);
        }
        var cat = shop.Get<CatalogService>();
        var item = cat.SaveItem(new Item { ItemCode = "A", ItemName = "Apple", SalePrice = 100, BuyPrice = 60 }).Id!.Value;
        // The mobile is given with a dash; the report later shows it as digits only.
        return new Setup(shop, item, cat.FindOrCreatePosCustomer("Rahim", "01711-000001")!.CustomerId);
    }

    /// <summary>
    /// A customer of −1 means the fixture's customer, and null means no customer, so the
    /// missing-customer refusal can be tested.
    /// </summary>
    private static ServiceResult Sell(Setup s, decimal qty, decimal rate = 100, decimal redeem = 0, decimal discount = 0, int? customer = -1)
        => s.Shop.Get<SaleService>().Checkout(new SaleRequest
        {
            CustomerId = customer == -1 ? s.Customer : customer,
            Lines = { new CartLine { ItemId = s.Item, Qty = qty, SaleRate = rate } },
            LoyaltyPointsToRedeem = redeem,
            Discount = discount,
        });

    private static string[] Ledger(TestShop shop)
    {
        using var db = shop.Db();
        return db.LoyaltyPointEntries.OrderBy(x => x.LoyaltyPointEntryId).AsEnumerable()
            .Select(x => $"{x.EntryType} {x.Points:0} S{x.SaleId} R{x.SaleReturnId} {x.ExpiresAt:yyyy-MM-dd}").ToArray();
    }

    [Fact]
    public void SaleEarns_LaterSaleRedeems_ReturnsAdjust_ReportShowsBalance()
    {
        var s = Start();
        using var shop = s.Shop;
        var loyalty = shop.Get<LoyaltyService>();
        Assert.Equal("Program name is required.", loyalty.SaveProgram(new LoyaltyProgram { ProgramName = " " }).Message);
        Assert.Equal("Point per amount must be greater than zero.", loyalty.SaveProgram(new LoyaltyProgram { PointPerAmount = 0 }).Message);
        Assert.Equal("Amount per point must be greater than zero.", loyalty.SaveProgram(new LoyaltyProgram { AmountPerPoint = 0 }).Message);
        // The name is trimmed to "Std": 1 point per 100, 0.5 per point, redeeming 5 to 8 points,
        // with a 30-day expiry.
        Assert.True(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = " Std ", PointPerAmount = 100, AmountPerPoint = 0.5m, MinimumRedeemPoint = 5, MaximumRedeemPointPerInvoice = 8, PointExpiryDays = 30 }).Success);
        // An inactive program still saves, and its negative minimum is stored as 0.
        Assert.True(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = "Draft", IsActive = false, MinimumRedeemPoint = -3 }).Success);
        // GetActiveProgram skips the newer inactive Draft, which GetLatestProgram returns.
        Assert.Equal(("Std", "Draft", 0m), (loyalty.GetActiveProgram()!.ProgramName, loyalty.GetLatestProgram()!.ProgramName, loyalty.GetLatestProgram()!.MinimumRedeemPoint));

        // 1000 earns 10 points; the next bill of 200 redeems 8 (= 4.00 off) and earns floor(196 / 100) = 1.
        var first = Sell(s, 10);
        var second = Sell(s, 2, redeem: 8);
        Assert.True(second.Success, second.Message);
        var sale = shop.Get<SaleService>().GetSale(second.Id!.Value)!;
        // The redeemed 4.00 is counted in the sale's Discount, and the grand total is 200 − 4 =
        // 196.
        Assert.Equal((8m, 4m, 1m, 4m, 196m), (sale.LoyaltyPointsRedeemed, sale.LoyaltyRedeemAmount, sale.LoyaltyPointsEarned, sale.Discount, sale.GrandTotal));
        // Balance is 10 − 8 + 1 = 3.
        Assert.Equal(3m, loyalty.GetBalance(s.Customer));

        // Returning 3 of 10 takes back 3 earned points; 1 of 2 gives back floor(8 * 100 / 200) = 4 redeemed.
        Assert.True(shop.Get<SaleService>().ReturnSale(first.Id!.Value, null, new[] { (s.Item, 3m) }).Success);
        Assert.True(shop.Get<SaleService>().ReturnSale(second.Id!.Value, null, new[] { (s.Item, 1m) }).Success);
        var expires = $"{DateTime.Today.AddDays(30):yyyy-MM-dd}";
        // Only EARN entries carry an expiry. Return entries point at both the sale and the return
        // id.
        Assert.Equal(new[] { $"EARN 10 S1 R {expires}", "REDEEM -8 S2 R ", $"EARN 1 S2 R {expires}", "RETURN_EARN -3 S1 R1 ", "RETURN_REDEEM 4 S2 R2 " }, Ledger(shop));
        // 3 − 3 + 4 = 4.
        Assert.Equal(4m, loyalty.GetBalance(s.Customer));

        var row = Assert.Single(loyalty.GetCustomerBalanceReport());
        Assert.Equal(("Rahim", "01711000001", 4m), (row.CustomerName, row.Mobile, row.Points));
        // "1711" matches the stored mobile; page 7 of size 5 would be empty, so the page comes
        // back as 1.
        var page = loyalty.GetCustomerBalancePage("1711", 7, 5);
        Assert.Equal((1, 1, "Rahim"), (page.Total, page.Page, page.Rows.Single().CustomerName));
        // An empty result still reports page 1.
        Assert.Equal((0, 1), (loyalty.GetCustomerBalancePage("nobody", 1, 10).Total, loyalty.GetCustomerBalancePage("nobody", 1, 10).Page));

        // The report has every customer, not one page of 500.
        using (var db = shop.Db())
        {
            // Adds 500 one-point entries for customer ids 1000 to 1499 straight to the ledger.
            db.LoyaltyPointEntries.AddRange(Enumerable.Range(1000, 500).Select(i => new LoyaltyPointEntry { CustomerId = i, Points = 1, CreatedAt = DateTime.Now }));
            db.SaveChanges();
        }
        Assert.Equal(501, loyalty.GetCustomerBalanceReport().Count);
    }

    [Fact]
    public void Redeem_IsRefusedOutsideTheProgramLimits_AndNothingIsSaved()
    {
        var s = Start();
        using var shop = s.Shop;
        var loyalty = shop.Get<LoyaltyService>();
        // An expiry of 0 days leaves earned points with no expiry date.
        Assert.True(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = "Std", PointPerAmount = 100, AmountPerPoint = 1, MinimumRedeemPoint = 5, MaximumRedeemPointPerInvoice = 8, PointExpiryDays = 0 }).Success);
        Assert.True(Sell(s, 10).Success);
        var other = shop.Get<CatalogService>().FindOrCreatePosCustomer("Nila", "01911000002")!.CustomerId;

        // Each refused checkout saves no sale and no ledger entry, as the counts below confirm.
        Assert.Equal("Minimum redeem is 5 points.", Sell(s, 1, redeem: 4).Message);
        Assert.Equal("Maximum 8 points per invoice.", Sell(s, 1, redeem: 9).Message);
        Assert.Equal("Not enough loyalty points.", Sell(s, 1, redeem: 6, customer: other).Message);
        // 6 points at 1.00 each is 6.00 against a bill of 5.
        Assert.Equal("Point discount cannot exceed bill amount.", Sell(s, 1, rate: 5, redeem: 6).Message);
        Assert.Equal("Select a customer to redeem points.", Sell(s, 1, redeem: 6, customer: null).Message);
        using (var db = shop.Db())
            Assert.Equal(1, db.Sales.Count());
        Assert.Equal(new[] { "EARN 10 S1 R " }, Ledger(shop));

        var program = loyalty.GetActiveProgram()!;
        program.IsActive = false;
        Assert.True(loyalty.SaveProgram(program).Success);
        // With no active program, redeeming is refused and a plain sale of 5 earns nothing, so the
        // balance stays 10.
        Assert.Equal("Loyalty program is not active.", Sell(s, 1, redeem: 6).Message);
        Assert.True(Sell(s, 5).Success);
        Assert.Equal(10m, loyalty.GetBalance(s.Customer));
    }

    [Fact]
    public void Earn_UsesTheNewestActiveProgram_OnTheBillAfterDiscounts_AndPointsLapseAtExpiry()
    {
        var s = Start(discountAndVat: true);
        using var shop = s.Shop;
        var loyalty = shop.Get<LoyaltyService>();
        // Both programs are active; the newer "New" is the one used.
        Assert.True(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = "Old", PointPerAmount = 100, MinimumRedeemPoint = 0, PointExpiryDays = 0 }).Success);
        Assert.True(loyalty.SaveProgram(new LoyaltyProgram { ProgramName = "New", PointPerAmount = 40, AmountPerPoint = 1, MinimumRedeemPoint = 0, PointExpiryDays = 10 }).Success);
        Assert.Equal("New", loyalty.GetActiveProgram()!.ProgramName);

        // 1000 less 100 cash discount = 900, VAT not counted: floor(900 / 40) = 22 points.
        var sale = shop.Get<SaleService>().GetSale(Sell(s, 10, discount: 100).Id!.Value)!;
        // The grand total is 900 plus 15% VAT of 135.
        Assert.Equal((22m, 1035m), (sale.LoyaltyPointsEarned, sale.GrandTotal));
        // Redeeming 20 (= 20.00) on 300 less 50 leaves 230, which earns floor(230 / 40) = 5.
        sale = shop.Get<SaleService>().GetSale(Sell(s, 3, redeem: 20, discount: 50).Id!.Value)!;
        // Discount 70 is the 50 cash plus the 20 redeemed; 15% VAT on 230 is 34.5, giving 264.5.
        Assert.Equal((5m, 70m, 264.5m), (sale.LoyaltyPointsEarned, sale.Discount, sale.GrandTotal));

        // Earned points count until midnight ten days on; the 20 redeemed came out of the 22, so only
        // the 2 left and the 5 lapse.
        var lapse = DateTime.Today.AddDays(10);
        // Today the balance is 22 − 20 + 5 = 7, and one second before the lapse it is unchanged.
        Assert.Equal(7m, loyalty.GetBalance(s.Customer));
        Assert.Equal(7m, loyalty.GetBalance(s.Customer, lapse.AddSeconds(-1)));
        Assert.Equal(0m, loyalty.GetBalance(s.Customer, lapse));

        // A return of 600 against a base of 900 would take floor(22 * 600 / 900) = 14; a later return of
        // the other 4 (400) takes floor(9.78) = 9, capped at the 8 left of the 22.
        Assert.True(shop.Get<SaleService>().ReturnSale(1, null, new[] { (s.Item, 6m) }).Success);
        Assert.True(shop.Get<SaleService>().ReturnSale(1, null, new[] { (s.Item, 4m) }).Success);
        Assert.Equal(new[] { -14m, -8m }, Ledger(shop).Where(x => x.StartsWith("RETURN_EARN")).Select(x => decimal.Parse(x.Split(' ')[1])));
    }
}
