/*
 * Manages a loyalty scheme whose balance is never stored: each customer's points come from a
 * ledger of signed point entries, where earns and redeem refunds add and redeems and earn
 * reversals subtract. Program settings are read and saved through short-lived contexts from the
 * factory, while the sale and return methods only add entries to the caller's context and leave
 * saving to the caller. At checkout, PrepareSaleLoyalty validates a redemption and fills the
 * sale's loyalty fields, and WriteSaleLedger must come after it because it turns those fields into
 * REDEEM and EARN entries. UnexpiredBalance is the one place balances are computed, for single
 * customers, the checkout and the report.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Models;

namespace POS.Data.Services;

public sealed class LoyaltyService
{
    private readonly IDbContextFactory<PosDbContext> _factory;

    public LoyaltyService(IDbContextFactory<PosDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// When several programs are active, the one with the highest id wins, because SaveProgram
    /// never deactivates the others.
    /// </summary>
    public LoyaltyProgram? GetActiveProgram()
    {
        using var db = _factory.CreateDbContext();
        return db.LoyaltyPrograms.AsNoTracking().Where(x => x.IsActive).OrderByDescending(x => x.LoyaltyProgramId).FirstOrDefault();
    }

    public LoyaltyProgram? GetProgram(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.LoyaltyPrograms.AsNoTracking().FirstOrDefault(x => x.LoyaltyProgramId == id);
    }

    /// <summary>
    /// Unlike GetActiveProgram, this ignores IsActive and returns the newest program even if it is
    /// switched off.
    /// </summary>
    public LoyaltyProgram? GetLatestProgram()
    {
        using var db = _factory.CreateDbContext();
        return db.LoyaltyPrograms.AsNoTracking().OrderByDescending(x => x.LoyaltyProgramId).FirstOrDefault();
    }

    /// <summary>
    /// An id of zero or less inserts a new program; any other id must exist, or First throws.
    /// Negative limits and expiry days are stored as zero, which the other methods read as "no
    /// maximum" and "never expires".
    /// </summary>
    public ServiceResult SaveProgram(LoyaltyProgram program)
    {
        if (string.IsNullOrWhiteSpace(program.ProgramName))
            return ServiceResult.Fail("Program name is required.");
        if (program.PointPerAmount <= 0)
            return ServiceResult.Fail("Point per amount must be greater than zero.");
        if (program.AmountPerPoint <= 0)
            return ServiceResult.Fail("Amount per point must be greater than zero.");

        using var db = _factory.CreateDbContext();
        LoyaltyProgram entity;
        if (program.LoyaltyProgramId <= 0)
        {
            entity = new LoyaltyProgram();
            db.LoyaltyPrograms.Add(entity);
        }
        else
        {
            entity = db.LoyaltyPrograms.First(x => x.LoyaltyProgramId == program.LoyaltyProgramId);
        }

        entity.ProgramName = program.ProgramName.Trim();
        entity.PointPerAmount = program.PointPerAmount;
        entity.AmountPerPoint = program.AmountPerPoint;
        entity.MinimumRedeemPoint = Math.Max(0, program.MinimumRedeemPoint);
        entity.MaximumRedeemPointPerInvoice = Math.Max(0, program.MaximumRedeemPointPerInvoice);
        entity.PointExpiryDays = Math.Max(0, program.PointExpiryDays);
        entity.IsActive = program.IsActive;
        db.SaveChanges();
        // The id is read after SaveChanges, so a newly inserted program reports its
        // database-generated key.
        return ServiceResult.Ok("Loyalty program saved.", entity.LoyaltyProgramId);
    }

    public decimal GetBalance(int customerId, DateTime? asOf = null)
    {
        var now = asOf ?? DateTime.Now;
        using var db = _factory.CreateDbContext();
        // The expiry and the decimal sum run in memory after the customer's entries are loaded.
        return UnexpiredBalance(db.LoyaltyPointEntries.AsNoTracking()
            .Where(x => x.CustomerId == customerId)
            .AsEnumerable(), now);
    }

    /// <summary>
    /// Spent points (redeem and return entries) use up the oldest earned points that had not
    /// lapsed yet, so an earn entry that expires later takes only its unspent part with it.
    /// </summary>
    private static decimal UnexpiredBalance(IEnumerable<LoyaltyPointEntry> entries, DateTime now)
    {
        // Each lot is an earn, or any other non-negative entry, with its remaining points. owed
        // collects spending that no live lot could cover, and it is subtracted from the final
        // balance.
        var lots = new List<(decimal Left, DateTime? ExpiresAt)>();
        decimal owed = 0;
        // CreatedAt orders the entries; when two share a timestamp, the entry id breaks the tie.
        foreach (var e in entries.OrderBy(x => x.CreatedAt).ThenBy(x => x.LoyaltyPointEntryId))
        {
            if (e.Points >= 0) { lots.Add((e.Points, e.ExpiresAt)); continue; }
            var need = -e.Points;
            for (var i = 0; i < lots.Count && need > 0; i++)
            {
                // A lot that expired at or before the moment of spending cannot pay for it.
                // Example: earn 100 expiring at T2, earn 50 with no expiry, redeem 30 at T1 before
                // T2. The first lot keeps 70, so after T2 the balance is 50, not 120.
                if (lots[i].ExpiresAt != null && lots[i].ExpiresAt <= e.CreatedAt) continue;
                var take = Math.Min(need, lots[i].Left);
                lots[i] = (lots[i].Left - take, lots[i].ExpiresAt);
                need -= take;
            }
            owed += need;
        }
        // Lots are checked against now, not against their spend times, so expired leftovers drop
        // out while the points already spent from them stay spent.
        return lots.Where(x => x.ExpiresAt == null || x.ExpiresAt > now).Sum(x => x.Left) - owed;
    }

    public sealed record CustomerBalanceRow(int CustomerId, string CustomerName, string? Mobile, decimal Points);

    public List<CustomerBalanceRow> GetCustomerBalanceReport()
        => BuildCustomerBalances();

    /// <summary>
    /// Page is at least 1 and pageSize is held between 10 and 500. Every balance is built and
    /// filtered in memory, and the search is case-insensitive on name or mobile.
    /// </summary>
    public CustomerBalancePageResult GetCustomerBalancePage(string? search, int page, int pageSize)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 10, 500);
        var all = BuildCustomerBalances();
        var q = (search ?? "").Trim();
        IEnumerable<CustomerBalanceRow> filtered = all;
        if (q.Length > 0)
            filtered = all.Where(x => x.CustomerName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (x.Mobile ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
        var list = filtered.ToList();
        var total = list.Count;
        // With 45 matches and pageSize 20 there are 3 pages, so a request for page 5 becomes page
        // 3 (skip 40, take 5). No matches still gives one empty page.
        var pages = Math.Max(1, (int)Math.Ceiling(total / (double)pageSize));
        if (page > pages)
            page = pages;
        var rows = list.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        return new CustomerBalancePageResult(rows, total, page);
    }

    public sealed record CustomerBalancePageResult(IReadOnlyList<CustomerBalanceRow> Rows, int Total, int Page);

    private List<CustomerBalanceRow> BuildCustomerBalances()
    {
        using var db = _factory.CreateDbContext();
        var now = DateTime.Now;
        // Every ledger entry is loaded and grouped in memory. Customers whose balance is exactly
        // zero are left out, but negative balances stay.
        var balances = db.LoyaltyPointEntries.AsNoTracking()
            .AsEnumerable()
            .GroupBy(x => x.CustomerId)
            .Select(g => new { CustomerId = g.Key, Points = UnexpiredBalance(g, now) })
            .Where(x => x.Points != 0)
            .ToList();

        var ids = balances.Select(x => x.CustomerId).ToList();
        var customers = db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.CustomerId))
            .ToDictionary(c => c.CustomerId);

        return balances
            .Select(x =>
            {
                // A customer id that has entries but no customer row is listed as "#id" with no
                // mobile.
                customers.TryGetValue(x.CustomerId, out var c);
                return new CustomerBalanceRow(
                    x.CustomerId,
                    c?.CustomerName ?? $"#{x.CustomerId}",
                    c?.Mobile,
                    x.Points);
            })
            .OrderByDescending(x => x.Points)
            .ThenBy(x => x.CustomerName)
            .ToList();
    }

    /// <summary>
    /// PointPerAmount is the divisor, and any fraction is dropped: with 100, an amount of 250 earns
    /// 2 points.
    /// </summary>
    public static decimal CalculateEarn(decimal eligibleAmount, LoyaltyProgram program)
    {
        if (program.PointPerAmount <= 0 || eligibleAmount <= 0) return 0;
        return Math.Floor(eligibleAmount / program.PointPerAmount);
    }

    /// <summary>
    /// Negative points count as zero, and the result is rounded to 2 decimals: 150 points at an
    /// AmountPerPoint of 0.5 gives 75.00.
    /// </summary>
    public static decimal RedeemToDiscount(decimal points, LoyaltyProgram program)
        => Math.Round(Math.Max(0, points) * program.AmountPerPoint, 2);

    /// <summary>
    /// Returns null when the redemption is allowed or no points are asked for. Otherwise it returns
    /// the message of the first failed check: minimum, per-invoice cap (skipped when the cap is 0),
    /// balance, then bill amount.
    /// </summary>
    public static string? ValidateRedeem(LoyaltyProgram program, decimal balance, decimal pointsToRedeem, decimal eligibleAmountBeforeLoyalty)
    {
        if (pointsToRedeem <= 0) return null;
        if (pointsToRedeem < program.MinimumRedeemPoint)
            return $"Minimum redeem is {program.MinimumRedeemPoint:0.##} points.";
        if (program.MaximumRedeemPointPerInvoice > 0 && pointsToRedeem > program.MaximumRedeemPointPerInvoice)
            return $"Maximum {program.MaximumRedeemPointPerInvoice:0.##} points per invoice.";
        if (pointsToRedeem > balance)
            return "Not enough loyalty points.";
        if (RedeemToDiscount(pointsToRedeem, program) > eligibleAmountBeforeLoyalty)
            return "Point discount cannot exceed bill amount.";
        return null;
    }

    public string? PrepareSaleLoyalty(PosDbContext db, Sale sale, LoyaltyProgram program, decimal promoManualDiscount, decimal pointsToRedeem)
    {
        // Without a customer the sale's loyalty fields stay untouched. Asking to redeem points is
        // then the only error.
        if (sale.CustomerId is not > 0)
        {
            if (pointsToRedeem > 0)
                return "Select a customer to redeem points.";
            return null;
        }

        var customerId = sale.CustomerId.Value;
        // The balance is read through the caller's context, so it covers the entries that context
        // can see.
        var balance = UnexpiredBalance(db.LoyaltyPointEntries
            .Where(x => x.CustomerId == customerId)
            .AsEnumerable(), DateTime.Now);

        var baseBeforeLoyalty = Math.Max(0, sale.SubTotal - promoManualDiscount);
        var validateError = ValidateRedeem(program, balance, pointsToRedeem, baseBeforeLoyalty);
        if (validateError != null)
            return validateError;

        var redeemAmt = RedeemToDiscount(pointsToRedeem, program);
        sale.LoyaltyPointsRedeemed = pointsToRedeem;
        sale.LoyaltyRedeemAmount = redeemAmt;

        // Points are earned only on the amount left after the point discount. Example: SubTotal
        // 1000, promo 100, 200 points at 0.5 gives 100 off, so 800 remains and a PointPerAmount of
        // 100 earns 8.
        var earnBase = Math.Max(0, baseBeforeLoyalty - redeemAmt);
        sale.LoyaltyPointsEarned = CalculateEarn(earnBase, program);
        return null;
    }

    public void WriteSaleLedger(PosDbContext db, Sale sale, LoyaltyProgram program)
    {
        if (sale.CustomerId is not > 0) return;
        var customerId = sale.CustomerId.Value;
        var now = DateTime.Now;
        // Expiry counts from midnight of the current day, so the points lapse at the start of the
        // last day. Zero days leaves ExpiresAt null, and such points never expire.
        DateTime? expires = program.PointExpiryDays > 0
            ? now.Date.AddDays(program.PointExpiryDays)
            : null;

        // The redeem entry is added before the earn entry, and both share one timestamp. Neither
        // is saved here.
        if (sale.LoyaltyPointsRedeemed > 0)
        {
            db.LoyaltyPointEntries.Add(new LoyaltyPointEntry
            {
                CustomerId = customerId,
                SaleId = sale.SaleId,
                EntryType = "REDEEM",
                Points = -sale.LoyaltyPointsRedeemed,
                CreatedAt = now
            });
        }

        if (sale.LoyaltyPointsEarned > 0)
        {
            db.LoyaltyPointEntries.Add(new LoyaltyPointEntry
            {
                CustomerId = customerId,
                SaleId = sale.SaleId,
                EntryType = "EARN",
                Points = sale.LoyaltyPointsEarned,
                CreatedAt = now,
                ExpiresAt = expires
            });
        }
    }

    public void ApplyReturnAdjustments(PosDbContext db, Sale sale, SaleReturn ret)
    {
        if (sale.CustomerId is not > 0) return;
        var customerId = sale.CustomerId.Value;
        // The base removes only the non-loyalty part of Discount. If that leaves zero or less it
        // falls back to SubTotal, and when SubTotal is also not positive both adjustments are
        // skipped.
        var saleBase = sale.SubTotal - (sale.Discount - sale.LoyaltyRedeemAmount);
        if (saleBase <= 0) saleBase = sale.SubTotal;
        if (saleBase <= 0) return;

        // Only RETURN_EARN entries already saved for this sale are summed; negating them gives the
        // points reversed so far.
        var refundEarn = -db.LoyaltyPointEntries.AsNoTracking()
            .Where(x => x.SaleId == sale.SaleId && x.EntryType == "RETURN_EARN")
            .AsEnumerable()
            .Sum(x => x.Points);

        // The reversal follows the returned share of the base and is capped by what is still
        // unreversed. Example: 8 earned, base 900, two returns of 450 each reverse 4 and then 4,
        // never more than 8 in total.
        var remainingEarn = Math.Max(0, sale.LoyaltyPointsEarned - refundEarn);
        var proportionalEarn = Math.Floor(sale.LoyaltyPointsEarned * ret.TotalAmount / saleBase);
        var earnAdjust = sale.LoyaltyPointsEarned > 0
            ? Math.Min(remainingEarn, proportionalEarn)
            : 0;

        if (earnAdjust > 0)
        {
            db.LoyaltyPointEntries.Add(new LoyaltyPointEntry
            {
                CustomerId = customerId,
                SaleId = sale.SaleId,
                SaleReturnId = ret.SaleReturnId,
                EntryType = "RETURN_EARN",
                Points = -earnAdjust,
                CreatedAt = DateTime.Now
            });
        }

        // Redeemed points come back in proportion to SubTotal rather than the base above. Example:
        // 200 redeemed, SubTotal 1000, return 450 gives back floor(90) = 90 points. The refund
        // entry has no ExpiresAt, so its points never expire.
        if (sale.LoyaltyPointsRedeemed > 0 && sale.SubTotal > 0)
        {
            var refundPts = Math.Floor(sale.LoyaltyPointsRedeemed * ret.TotalAmount / sale.SubTotal);
            if (refundPts > 0)
            {
                db.LoyaltyPointEntries.Add(new LoyaltyPointEntry
                {
                    CustomerId = customerId,
                    SaleId = sale.SaleId,
                    SaleReturnId = ret.SaleReturnId,
                    EntryType = "RETURN_REDEEM",
                    Points = refundPts,
                    CreatedAt = DateTime.Now
                });
            }
        }
    }
}
