using POS.Core.Entities;

namespace POS.Data.Services;

/// <summary>
/// Counter rows and their invoice series. Each counter has its own InvoiceCode (C1, C2, ...), so
/// the invoice numbers it issues (IN-yy-C2-0000001) never clash with another counter's, and
/// NextInvoiceNo / InvoiceYear carry its own sequence (see SaleService.NextInvoice).
/// </summary>
public static class CounterSaleService
{
    /// <summary>
    /// Gives every counter a distinct invoice code. The InvoiceCode column was added with the
    /// default 'C1', so an old database with several counters has them all on C1: the lowest
    /// CounterId keeps a code, later holders of the same code and counters without one get the
    /// next free C-number. Counters that already have distinct codes are left as they are, so it
    /// is safe to run on every start.
    /// </summary>
    public static void RepairLegacyInvoiceCodes(PosDbContext db)
    {
        var counters = db.Counters.OrderBy(x => x.CounterId).ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var needCode = new List<Counter>();
        // Codes are reserved first, so a counter that already holds e.g. C2 keeps it even when an
        // earlier duplicate of C1 needs a new code.
        foreach (var c in counters)
        {
            var code = (c.InvoiceCode ?? "").Trim();
            if (code.Length == 0 || !used.Add(code))
                needCode.Add(c);
        }

        if (needCode.Count == 0)
            return;

        foreach (var c in needCode)
        {
            c.InvoiceCode = NextFreeCode(used);
            used.Add(c.InvoiceCode);
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Shop server, on counter activation: finds or creates the counter row for a LAN counter PC
    /// (by its counter name, else the licence name) and makes sure it has its own invoice code.
    /// </summary>
    public static Counter EnsureServerCounter(PosDbContext db, string? counterName, string? name)
    {
        var wanted = !string.IsNullOrWhiteSpace(counterName)
            ? counterName.Trim()
            : !string.IsNullOrWhiteSpace(name) ? name.Trim() : "LAN Counter";
        return EnsureCounter(db, wanted);
    }

    /// <summary>Counter PC: makes sure this PC's own counter row exists (saved) and has an invoice code.</summary>
    public static Counter EnsureLocalCounter(PosDbContext db, AppConfiguration config)
        => EnsureCounter(db, DefaultCounterName(config));

    /// <summary>Counter PC: the counter a sale is booked on when the sale screen gives none.</summary>
    public static int ResolveSaleCounterId(PosDbContext db, AppConfiguration config)
        => EnsureLocalCounter(db, config).CounterId;

    /// <summary>This PC's counter name from the configuration, else the machine name.</summary>
    public static string DefaultCounterName(AppConfiguration config)
        => string.IsNullOrWhiteSpace(config.CounterName) ? Environment.MachineName : config.CounterName.Trim();

    /// <summary>
    /// Case-insensitive match on the trimmed counter name. Counters added to the context but not
    /// yet saved (e.g. while the LAN catalog is being applied) are found too.
    /// </summary>
    public static Counter? FindByName(PosDbContext db, string name)
    {
        var key = (name ?? "").Trim();
        bool Same(Counter c) => string.Equals((c.CounterName ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase);
        return db.Counters.Local.FirstOrDefault(Same)
               ?? db.Counters.OrderBy(x => x.CounterId).AsEnumerable().FirstOrDefault(Same);
    }

    private static Counter EnsureCounter(PosDbContext db, string counterName)
    {
        var counter = FindByName(db, counterName);
        if (counter is null)
        {
            counter = new Counter
            {
                CounterName = counterName,
                InvoiceCode = NextFreeCode(UsedCodes(db)),
                NextInvoiceNo = 1,
                IsActive = true,
            };
            db.Counters.Add(counter);
        }
        else if (string.IsNullOrWhiteSpace(counter.InvoiceCode))
        {
            counter.InvoiceCode = NextFreeCode(UsedCodes(db));
        }

        // Saved here so the caller gets a real CounterId and a later lookup by name finds the row.
        db.SaveChanges();
        return counter;
    }

    /// <summary>Codes in the database plus those on counters tracked by this context.</summary>
    private static HashSet<string> UsedCodes(PosDbContext db)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in db.Counters.Select(x => x.InvoiceCode).ToList().Concat(db.Counters.Local.Select(x => x.InvoiceCode)))
        {
            if (!string.IsNullOrWhiteSpace(code))
                used.Add(code.Trim());
        }
        return used;
    }

    private static string NextFreeCode(HashSet<string> used)
    {
        var n = 1;
        while (used.Contains($"C{n}"))
            n++;
        return $"C{n}";
    }
}
