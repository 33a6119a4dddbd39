/*
 * Handles Malaysian e-invoicing for a point-of-sale database: it saves country and seller
 * settings, queues completed sales with a prebuilt payload, uploads queued rows through
 * MyInvoisClient, and turns queue rows into list, print, CSV and spreadsheet views. Each data
 * method opens its own short-lived context from the injected factory, and all settings come from
 * the first Configurations row. IsActive gates queueing and uploading, and EnqueueCompletedSale,
 * UploadNow and RunScheduleIfDue all end in UploadPending, which rebuilds each row's payload
 * before submitting it and records status, error, identifier and attempt count. In sandbox mode
 * rows get locally made "SBX-" identifiers, which the display and print logic tells apart from
 * other identifiers. The static choice lists hold "code — label" strings, and CodeOnly,
 * MatchChoice and ChoiceName convert between these and stored codes.
 */
using System.Data;
using System.Text;
using System.Security;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace POS.Data.Services;

public sealed class EInvoiceService
{
    /// <summary>
    /// A factory rather than one context, so every call works on a fresh context that is disposed
    /// when the method ends and no tracked entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public EInvoiceService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>
    /// Exact match ignoring case only, so null or "Malaysia " with a trailing space returns false.
    /// </summary>
    public static bool IsMalaysia(string? country) =>
        string.Equals(country, "Malaysia", StringComparison.OrdinalIgnoreCase);

    /// <summary>Save the country pick. The e-invoice block is only meaningful when Malaysia is chosen.</summary>
    public ServiceResult SaveSettings(EInvoiceSettings settings)
    {
        using var db = _factory.CreateDbContext();
        // First() throws when there is no configuration row; this tracked row is edited in place
        // and saved at the end.
        var config = db.Configurations.First();

        // Countries.Contains compares case-sensitively, so an unknown or differently cased value
        // such as "malaysia" is stored as "Bangladesh", which also turns e-invoicing off.
        var country = Countries.Contains(settings.Country) ? settings.Country : "Bangladesh";
        config.Country = country;

        var malaysia = IsMalaysia(country);
        // Enabled can only stay true when Malaysia is the stored country.
        config.EInvoiceEnabled = malaysia && settings.Enabled;

        // Seller fields are written only for Malaysia; for any other country the previously saved
        // e-invoice values stay in the row unchanged.
        if (malaysia)
        {
            // The settings text fields are expected to be non-null, since Trim is called on them
            // directly.
            config.EinvoiceCompanyName = settings.CompanyName.Trim();
            config.EinvoiceTin = settings.Tin.Trim();
            config.EinvoiceBrn = settings.Brn.Trim();
            // MSIC and State pass through CodeOnly, so a combo entry like "47111 — Retail sale in
            // non-specialised stores" is stored as "47111".
            config.EinvoiceMsic = CodeOnly(settings.Msic);
            config.EinvoiceAddress = settings.Address.Trim();
            config.EinvoiceCity = settings.City.Trim();
            config.EinvoiceState = CodeOnly(settings.State);
            config.EinvoicePostcode = settings.Postcode.Trim();
            config.EinvoicePhone = settings.Phone.Trim();
            config.EinvoiceSstNo = settings.SstNo.Trim();
            config.EinvoiceSstRegistered = settings.SstRegistered;
            config.EinvoiceSstPercent = settings.SstPercent;

            config.EinvoiceClientId = settings.ClientId.Trim();
            // A blank secret keeps the stored one, so the settings screen can leave the secret box
            // empty without erasing it.
            if (!string.IsNullOrWhiteSpace(settings.ClientSecret))
                config.EinvoiceClientSecret = settings.ClientSecret.Trim();
            config.EinvoiceSandbox = settings.Sandbox;
            config.EinvoiceUploadFrequency = settings.Frequency;
        }
        else
        {
            config.EInvoiceEnabled = false;
        }

        // These checks run after the new values are on the tracked entity but before SaveChanges;
        // returning a failure skips the save, and disposing the context drops every edit,
        // including the country change.
        if (config.EInvoiceEnabled)
        {
            if (string.IsNullOrWhiteSpace(config.EinvoiceCompanyName) ||
                string.IsNullOrWhiteSpace(config.EinvoiceTin) ||
                string.IsNullOrWhiteSpace(config.EinvoiceBrn) ||
                string.IsNullOrWhiteSpace(config.EinvoiceMsic) ||
                string.IsNullOrWhiteSpace(config.EinvoiceAddress) ||
                string.IsNullOrWhiteSpace(config.EinvoiceCity) ||
                string.IsNullOrWhiteSpace(config.EinvoiceState) ||
                string.IsNullOrWhiteSpace(config.EinvoicePhone))
            {
                return ServiceResult.Fail("B2C needs Company, TIN, BRN, MSIC, Address, City, State and Phone.");
            }

            // SstPercent itself is not checked here; it is stored as given.
            if (config.EinvoiceSstRegistered && string.IsNullOrWhiteSpace(config.EinvoiceSstNo))
                return ServiceResult.Fail("SST registered shops must enter SST No.");

            // Every MyInvois status check needs a token — without these every invoice would fail.
            if (string.IsNullOrWhiteSpace(config.EinvoiceClientId) ||
                string.IsNullOrWhiteSpace(config.EinvoiceClientSecret))
            {
                return ServiceResult.Fail("LHDN Client ID and Client Secret are required.");
            }
        }

        // Only reached when e-invoicing is off or every required field passed.
        db.SaveChanges();
        return ServiceResult.Ok(config.EInvoiceEnabled
            ? (config.EinvoiceSandbox ? "E-invoice saved (Sandbox / test)." : "E-invoice saved (Live).")
            : "Country saved.");
    }

    /// <summary>
    /// Blank secret or TIN fall back to the saved values, so a test after saving needs no retyping;
    /// clientId has no fallback and is always taken as passed.
    /// </summary>
    public ServiceResult TestConnection(string clientId, string? secret, bool sandbox, string? tin = null)
    {
        using var db = _factory.CreateDbContext();
        // Reads only the two columns it needs; with no configuration row saved is null and both
        // fallbacks become null.
        var saved = db.Configurations.AsNoTracking()
            .Select(x => new { x.EinvoiceClientSecret, x.EinvoiceTin })
            .FirstOrDefault();

        var effectiveSecret = !string.IsNullOrWhiteSpace(secret) ? secret : saved?.EinvoiceClientSecret;
        var effectiveTin = !string.IsNullOrWhiteSpace(tin) ? tin : saved?.EinvoiceTin;

        // Fails when neither a typed nor a saved secret exists, before any network call is made.
        if (string.IsNullOrWhiteSpace(secret) && string.IsNullOrWhiteSpace(effectiveSecret))
        {
            return ServiceResult.Fail("Type the Client Secret to test. Leave-blank only works after you have saved a secret.");
        }

        // A null message from the client is replaced with a default text for either outcome.
        var result = MyInvoisClient.TestConnection(clientId, effectiveSecret, sandbox, effectiveTin);
        return result.Success
            ? ServiceResult.Ok(result.Message ?? "Connected.")
            : ServiceResult.Fail(result.Message ?? "LHDN connection failed.");
    }

    /// <summary>Hook for sale completion — only queues when e-invoice is active.</summary>
    public void EnqueueCompletedSale(int saleId)
    {
        // The configuration is read untracked, since nothing in it is changed here.
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.AsNoTracking().First();
        if (!IsActive(config)) return;

        // At most one queue row per sale: an existing row of any status stops a second one, so
        // repeated calls for the same sale do nothing.
        if (db.EInvoiceQueues.Any(x => x.SaleId == saleId)) return;

        var sale = db.Sales.Include(x => x.Details).ThenInclude(x => x.Item)
            .Include(x => x.Customer).FirstOrDefault(x => x.SaleId == saleId);
        // Unknown sales and sales not in Completed status are ignored without any message.
        if (sale == null || sale.Status != SaleStatus.Completed) return;

        // Every queued sale uses this same fixed buyer name and buyer TIN.
        var buyerName = "General Public";
        var buyerTin = "EI00000000010";

        // Build UBL *now* so later preview/export can never pick up a stale or empty payload.
        var payload = BuildPayload(config, sale, buyerName, buyerTin);

        // Header values are copied from the sale so List and the exports need no sale lookup; in
        // sandbox mode the row gets a local SBX- identifier right away, otherwise it stays null
        // until a submission returns one.
        db.EInvoiceQueues.Add(new EInvoiceQueue
        {
            SaleId = sale.SaleId,
            InvoiceNo = sale.InvoiceNo,
            InvoiceDate = sale.SaleDate,
            GrandTotal = sale.GrandTotal,
            BuyerName = buyerName,
            BuyerTin = buyerTin,
            SellerName = config.EinvoiceCompanyName ?? "",
            SellerTin = config.EinvoiceTin ?? "",
            PayloadJson = payload,
            Status = EInvoiceStatus.Pending,
            LhdnUuid = config.EinvoiceSandbox ? NewSandboxUuid() : null,
            CreatedAt = DateTime.Now
        });

        // Saved before any upload attempt so the queue row exists even if uploading fails; with
        // the Immediate schedule the following upload processes a whole batch of up to 50 Pending
        // or Failed rows, not just this sale.
        db.SaveChanges();

        // When the schedule is "Immediate", try to upload right away (only works when online).
        if (config.EinvoiceUploadFrequency == EInvoiceUploadFrequency.Immediate)
            UploadPending(db);
    }

    /// <summary>
    /// Date filters cover whole days: from 5 March and to 7 March keep rows from 5 March 00:00 up
    /// to, but not including, 8 March 00:00.
    /// </summary>
    public List<EInvoiceRow> List(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search = null)
    {
        using var db = _factory.CreateDbContext();
        var q = db.EInvoiceQueues.AsNoTracking().AsQueryable();

        if (from.HasValue) q = q.Where(x => x.InvoiceDate >= from.Value.Date);
        if (to.HasValue) q = q.Where(x => x.InvoiceDate < to.Value.Date.AddDays(1));
        if (status.HasValue) q = q.Where(x => x.Status == status.Value);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Search is case-insensitive by lowering both sides, and it matches invoice number,
            // buyer name or identifier.
            var s = search.Trim().ToLower();
            q = q.Where(x => x.InvoiceNo.ToLower().Contains(s) ||
                             x.BuyerName.ToLower().Contains(s) ||
                             (x.LhdnUuid != null && x.LhdnUuid.ToLower().Contains(s)));
        }

        // Read once for all rows; false when no configuration row exists.
        var sandbox = db.Configurations.AsNoTracking().Select(x => x.EinvoiceSandbox).FirstOrDefault();

        // Ordering and the cap of the 2000 newest rows run in the database; ToList comes before
        // the Select because DisplayStatus is a C# method that cannot be translated to SQL.
        return q.OrderByDescending(x => x.InvoiceDate).Take(2000)
            .ToList()
            .Select(x => new EInvoiceRow
            {
                Id = x.EInvoiceQueueId,
                InvoiceNo = x.InvoiceNo,
                InvoiceDate = x.InvoiceDate,
                BuyerName = x.BuyerName,
                BuyerTin = x.BuyerTin,
                GrandTotal = x.GrandTotal,
                Status = DisplayStatus(x.Status, x.LhdnUuid, sandbox),
                LhdnUuid = x.LhdnUuid,
                Error = x.ErrorMessage,
                Attempts = x.AttemptCount
            })
            .ToList();
    }

    public EInvoicePrintModel? GetPrintModel(int id)
    {
        using var db = _factory.CreateDbContext();
        // Returns null for an unknown queue id, before any other lookup.
        var row = db.EInvoiceQueues.AsNoTracking().FirstOrDefault(x => x.EInvoiceQueueId == id);
        if (row == null) return null;

        var config = db.Configurations.AsNoTracking().First();
        var company = db.Companies.AsNoTracking().FirstOrDefault();
        // The sale may be absent, in which case the values below fall back to the queue row.
        var sale = db.Sales.AsNoTracking().Include(x => x.Details).ThenInclude(x => x.Item)
            .FirstOrDefault(x => x.SaleId == row.SaleId);

        // Make sure an old queue row always gets a number (SBX is never treated as a real LHDN certificate).
        var sandbox = config.EinvoiceSandbox;
        var uuid = row.LhdnUuid ?? "";
        // In sandbox mode a row without an identifier gets one saved through a separately tracked
        // copy, because the row above is untracked; later prints then show the same number.
        if (sandbox && string.IsNullOrWhiteSpace(uuid))
        {
            uuid = NewSandboxUuid();
            var tracked = db.EInvoiceQueues.First(x => x.EInvoiceQueueId == id);
            tracked.LhdnUuid = uuid;
            db.SaveChanges();
        }

        // The tax percent printed on each line is zero unless the shop is SST registered.
        var taxRate = config.EinvoiceSstRegistered ? config.EinvoiceSstPercent : 0m;
        // Without a sale, subtotal falls back to the grand total and tax to zero.
        var sub = sale?.SubTotal ?? row.GrandTotal;
        var tax = sale?.Vat ?? 0m;

        var lines = (sale?.Details ?? []).Select((x, i) =>
        {
            // Total tax is shared out by line amount: tax 6.00, subtotal 100.00 and a line of
            // 25.00 give 1.50; each line is rounded separately with Math.Round's default
            // midpoint-to-even rule, so line taxes need not add up to the total exactly.
            var lineTax = sub == 0 ? 0m : Math.Round(tax * (x.Amount / sub), 2);
            return new EInvoicePrintLine
            {
                No = i + 1,
                Description = x.Item?.ItemName ?? "Item",
                Qty = x.Qty,
                UnitPrice = x.SaleRate,
                TaxPercent = taxRate,
                TaxAmt = lineTax,
                Total = x.Amount
            };
        }).ToList();

        // A single placeholder line keeps the printout from having an empty item table when the
        // sale is missing or has no details.
        if (lines.Count == 0)
            lines.Add(new EInvoicePrintLine { No = 1, Description = "Sale", Qty = 1, UnitPrice = row.GrandTotal, Total = row.GrandTotal });

        // Blank parts are skipped and the state code is printed as its label, so "10" becomes
        // "Selangor".
        var sellerAddr = string.Join(", ", new[]
        {
            config.EinvoiceAddress,
            config.EinvoiceCity,
            config.EinvoicePostcode,
            ChoiceName(StateChoices, config.EinvoiceState)
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // Row status "Validated" only when real-prod mode saved an actual UUID.
        var validated      = row.Status == EInvoiceStatus.Validated
                             && !string.IsNullOrWhiteSpace(uuid)
                             && !IsSandboxLocal(uuid);
        // Label order: validated with a non-SBX identifier, then sandbox mode, then Rejected, and
        // any other status, including Pending, prints as "FAILED".
        var statusLabel    = validated ? "VALIDATED" : sandbox ? "SANDBOX (local)" : row.Status == EInvoiceStatus.Rejected ? "REJECTED" : "FAILED";
        var portalBase     = sandbox ? "https://preprod.myinvois.hasil.gov.my" : "https://myinvois.hasil.gov.my";
        // The QR text is the portal base plus the identifier for validated or sandbox rows;
        // otherwise it carries the error message, or the status label when there is none.
        var qrText         = validated || sandbox
                             ? $"{portalBase}/{uuid}"
                             : (row.ErrorMessage ?? statusLabel);

        // Seller details prefer current settings over the values copied into the queue row, and
        // the phone falls back to the company mobile.
        return new EInvoicePrintModel
        {
            SellerName    = config.EinvoiceCompanyName ?? row.SellerName,
            SellerTin     = config.EinvoiceTin ?? row.SellerTin,
            SellerBrn     = config.EinvoiceBrn ?? "",
            SellerMsic    = config.EinvoiceMsic ?? "",
            SellerAddress = sellerAddr,
            SellerPhone   = config.EinvoicePhone ?? company?.Mobile ?? "",
            SellerEmail   = company?.Email ?? "",

            InvoiceNo     = row.InvoiceNo,
            InvoiceDate   = row.InvoiceDate,
            StatusLabel   = statusLabel,
            ErrorMessage  = validated ? null : row.ErrorMessage,
            Uuid          = string.IsNullOrWhiteSpace(uuid) ? "—" : uuid,
            QrText        = qrText,
            Sandbox       = sandbox,

            BuyerName     = row.BuyerName,
            BuyerTin      = row.BuyerTin,

            SubTotal      = sub,
            Tax           = tax,
            GrandTotal    = sale?.GrandTotal ?? row.GrandTotal,
            Lines         = lines
        };
    }

    /// <summary>
    /// "SBX-" followed by the first 16 of the 32 hex digits of a new GUID in "N" format, giving a
    /// 20-character identifier.
    /// </summary>
    public static string NewSandboxUuid() => "SBX-" + Guid.NewGuid().ToString("N")[..16];

    /// <summary>
    /// Case-insensitive prefix test; null counts as not local.
    /// </summary>
    public static bool IsSandboxLocal(string? uuid) =>
        (uuid ?? "").StartsWith("SBX-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A Validated row with a non-SBX identifier shows "Validated"; a Failed row with an SBX
    /// identifier while sandbox is on shows "Sandbox (local)"; every other case, including a
    /// Validated row holding an SBX identifier, uses the EnumText wording.
    /// </summary>
    private static string DisplayStatus(EInvoiceStatus status, string? uuid, bool sandbox)
    {
        if (status == EInvoiceStatus.Validated && !IsSandboxLocal(uuid))
            return "Validated";
        if (sandbox && IsSandboxLocal(uuid) && status == EInvoiceStatus.Failed)
            return "Sandbox (local)";
        return EnumText.EInvoiceStatus(status);
    }

    /// <summary>Full export of the e-invoice list, mirroring what the screen shows.</summary>
    public string ExportCsv(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search)
    {
        // Reuses List with the same filters, so the export shares the 2000-row cap and the
        // displayed status text.
        var rows = List(from, to, status, search);
        var sb = new StringBuilder();

        // Column order here must match the Append order in the loop below.
        sb.AppendLine("Invoice No,Date,Buyer,TIN,Amount (MYR),LHDN Status,Error / Reason,UUID,Tries");
        foreach (var r in rows)
        {
            // Text fields go through Csv quoting, while amount and attempt count are written as
            // plain numbers.
            sb.Append(Csv(r.InvoiceNo)).Append(',')
              .Append(Csv(r.InvoiceDate.ToString("dd-MM-yyyy HH:mm"))).Append(',')
              .Append(Csv(r.BuyerName)).Append(',')
              .Append(Csv(r.BuyerTin)).Append(',')
              .Append(r.GrandTotal.ToString("0.00")).Append(',')
              .Append(Csv(r.Status)).Append(',')
              .Append(Csv(r.Error)).Append(',')
              .Append(Csv(r.LhdnUuid)).Append(',')
              .Append(r.Attempts)
              .AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Excel workbook (SpreadsheetML 2003) — opens directly in Excel / LibreOffice
    /// with real numeric cells, not just a renamed CSV.
    /// </summary>
    public string ExportExcel(DateTime? from, DateTime? to, EInvoiceStatus? status, string? search)
    {
        var rows = List(from, to, status, search);
        var sb = new StringBuilder();

        // SpreadsheetML 2003 is plain XML, so the workbook is built as a string like the CSV.
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
        sb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\"");
        sb.AppendLine(" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">");
        sb.AppendLine("<Worksheet ss:Name=\"E-Invoice\"><Table>");

        var headers = new[]
        {
            "Invoice No", "Date", "Buyer", "TIN", "Amount (MYR)",
            "LHDN Status", "Error / Reason", "UUID", "Tries"
        };

        sb.Append("<Row>");
        foreach (var h in headers)
            sb.Append($"<Cell><Data ss:Type=\"String\">{Xml(h)}</Data></Cell>");
        sb.AppendLine("</Row>");

        foreach (var r in rows)
        {
            sb.Append("<Row>")
              .Append(Cell(r.InvoiceNo))
              .Append(Cell(r.InvoiceDate.ToString("dd-MM-yyyy HH:mm")))
              .Append(Cell(r.BuyerName))
              .Append(Cell(r.BuyerTin))
              .Append($"<Cell><Data ss:Type=\"Number\">{r.GrandTotal:0.00}</Data></Cell>")
              .Append(Cell(r.Status))
              .Append(Cell(r.Error))
              .Append(Cell(r.LhdnUuid))
              .Append($"<Cell><Data ss:Type=\"Number\">{r.Attempts}</Data></Cell>")
              .AppendLine("</Row>");
        }

        sb.AppendLine("</Table></Worksheet></Workbook>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string cell, so each row always has nine cells.
    /// </summary>
    private static string Cell(string? value) =>
        $"<Cell><Data ss:Type=\"String\">{Xml(value ?? "")}</Data></Cell>";

    /// <summary>
    /// SecurityElement.Escape turns &amp;, &lt;, &gt;, " and ' into XML entities.
    /// </summary>
    private static string Xml(string value) => SecurityElement.Escape(value ?? "") ?? "";

    private static string Csv(string? value)
    {
        var v = value ?? "";
        // Values holding a quote, comma or newline are wrapped in quotes with inner quotes
        // doubled, so He said "hi", becomes "He said ""hi"",".
        return v.Contains('"') || v.Contains(',') || v.Contains('\n')
            ? $"\"{v.Replace("\"", "\"\"")}\""
            : v;
    }

    /// <summary>Submit pending/failed invoices to LHDN MyInvois and mark results.</summary>
    public ServiceResult UploadNow()
    {
        using var db = _factory.CreateDbContext();
        // Checked with the untracked copy; UploadPending then loads its own tracked configuration
        // row, because none is passed in.
        var config = db.Configurations.AsNoTracking().First();
        if (!IsActive(config))
            return ServiceResult.Fail("E-invoice is not enabled for Malaysia.");

        // One call handles a single batch of at most 50 rows, so the counts refer only to that
        // batch.
        var (total, success, firstError) = UploadPending(db);
        // An empty batch counts as success; a batch where nothing succeeded fails with the first
        // error; a partial batch succeeds but reports the first error.
        if (total == 0) return ServiceResult.Ok("No pending invoices to upload.");
        if (success == 0)
            return ServiceResult.Fail(firstError ?? "Upload failed.");
        if (success < total)
            return ServiceResult.Ok($"Uploaded {success} of {total}. Others failed: {firstError}");
        return ServiceResult.Ok($"Uploaded {success} invoice(s) to MyInvois.");
    }

    /// <summary>Called on a timer — re-uploads when scheduling is due.</summary>
    public void RunScheduleIfDue()
    {
        using var db = _factory.CreateDbContext();
        // Loaded tracked and passed on, so the last-upload time set inside UploadPending is saved
        // by the same SaveChanges.
        var config = db.Configurations.First();
        if (!IsActive(config) || !IsDue(config)) return;
        UploadPending(db, config);
    }

    /// <summary>
    /// Takes up to 50 Pending or Failed rows, least-tried first and then oldest, submits them one
    /// at a time, and saves every change in a single SaveChanges at the end, so nothing is stored
    /// until the whole loop finishes.
    /// </summary>
    private (int total, int success, string? firstError) UploadPending(PosDbContext db, AppConfiguration? config = null)
    {
        config ??= db.Configurations.First();

        // Include Failed rows so "Resend Now" can retry them. Rows tried least come first, so
        // rows that keep failing cannot fill every batch ahead of new ones.
        var pending = db.EInvoiceQueues
            .Where(x => x.Status == EInvoiceStatus.Pending || x.Status == EInvoiceStatus.Failed)
            .OrderBy(x => x.AttemptCount).ThenBy(x => x.CreatedAt)
            .Take(50)
            .ToList();

        var success = 0;
        string? firstError = null;

        foreach (var item in pending)
        {
            // Counted before submitting, so failed attempts raise the count and push the row
            // behind less-tried rows next time.
            item.AttemptCount++;

            // Always rebuild so a stale empty payload can't slip through after a schema change.
            RefreshPayload(db, config, item);

            // The tracked row is passed with its freshly rebuilt payload.
            var result = MyInvoisClient.Submit(config, item);
            if (result.Success)
            {
                success++;
                // An existing identifier is kept when the result brings none, and the result
                // message is stored even on success.
                item.Status = EInvoiceStatus.Validated;
                // Record the LHDN-issued UUID — this proves the certificate is real.
                if (!string.IsNullOrWhiteSpace(result.Uuid))
                    item.LhdnUuid = result.Uuid;
                item.ErrorMessage = result.Message;
                item.UploadedAt = DateTime.Now;
            }
            else
            {
                // Rejected rows fall outside the Pending/Failed filter and are not picked up
                // again, while Failed rows are retried on later runs.
                item.Status = result.Rejected ? EInvoiceStatus.Rejected : EInvoiceStatus.Failed;
                item.ErrorMessage = result.Message;
                // Sandbox without network still gets the offline sample stored
                if (config.EinvoiceSandbox && string.IsNullOrWhiteSpace(item.LhdnUuid))
                    item.LhdnUuid = NewSandboxUuid();
                // Only the first failure message of the batch is returned.
                firstError ??= result.Message;
            }
        }

        // Set even when the batch is empty or every row fails, which restarts the schedule that
        // IsDue measures.
        config.EinvoiceLastUploadAt = DateTime.Now;
        db.SaveChanges();
        return (pending.Count, success, firstError);
    }

    /// <summary>
    /// EveryFourHours with a last upload at 08:00 is not due at 11:59 and is due at 12:00; EndOfDay
    /// is due only from 23:00 and only once per calendar day; Weekly needs seven full days; a null
    /// last upload counts as due, except EndOfDay before 23:00; unknown frequencies are never due.
    /// </summary>
    private static bool IsDue(AppConfiguration config)
    {
        var last = config.EinvoiceLastUploadAt;
        var now = DateTime.Now;

        return config.EinvoiceUploadFrequency switch
        {
            EInvoiceUploadFrequency.Immediate => true,
            EInvoiceUploadFrequency.EveryFourHours => last == null || now - last.Value >= TimeSpan.FromHours(4),
            EInvoiceUploadFrequency.EndOfDay => now.Hour >= 23 && (last == null || last.Value.Date < now.Date),
            EInvoiceUploadFrequency.Weekly => last == null || now - last.Value >= TimeSpan.FromDays(7),
            _ => false
        };
    }

    /// <summary>
    /// SaveSettings accepts only these exact spellings; anything else is stored as the first entry.
    /// </summary>
    public static readonly string[] Countries = { "Bangladesh", "Malaysia", "KSA", "UAE", "Oman" };

    // Combo entries are "CODE — Label" for easier reading. CodeOnly() splits them
    // for storage / XML, while MatchChoice() finds the right entry when re-opening Settings.

    /// <summary>Introductory B2C MSIC codes (retail / F&B) — MyInvois Portal → Supporting Codes → MSIC.</summary>
    public static readonly string[] MsicChoices =
    {
        "47111 — Retail sale in non-specialised stores",
        "47112 — Mini market / convenience",
        "47721 — Retail sale of pharmaceutical goods",
        "47722 — Retail sale of medical / orthopaedic goods",
        "56101 — Restaurants",
        "56102 — Cafes and coffee shops",
        "56103 — Fast food",
        "56290 — Other food service",
        "14100 — Manufacture of wearing apparel",
        "47510 — Retail sale of textiles",
        "95230 — Repair of footwear / leather",
        "96020 — Hairdressing / beauty"
    };

    /// <summary>Malaysian state / federal territory codes used on e-invoice party addresses.</summary>
    public static readonly string[] StateChoices =
    {
        "10 — Selangor",
        "14 — WP Kuala Lumpur",
        "16 — WP Putrajaya",
        "15 — WP Labuan",
        "01 — Johor",
        "02 — Kedah",
        "03 — Kelantan",
        "04 — Melaka",
        "05 — Negeri Sembilan",
        "06 — Pahang",
        "07 — Pulau Pinang",
        "08 — Perak",
        "09 — Perlis",
        "11 — Terengganu",
        "12 — Sabah",
        "13 — Sarawak",
        "17 — Not Applicable"
    };

    /// <summary>LHDN classification codes for consolidated (B2C) lines — portal names in English.</summary>
    public static readonly string[] LhdnChoices =
    {
        "022 — Food & Beverage",
        "002 — Raw Materials",
        "003 — Finished Goods / Retail / Discount",
        "004 — Service Charge",
        "006 — Return / Refund",
        "009 — Packaging",
        "012 — Non-food Beverage",
        "018 — Household Items",
        "023 — Tobacco",
        "026 — Personal Care",
        "028 — Other",
        "029 — Pharmaceuticals"
    };

    /// <summary>Take just the leading code of "47111 — Retail sale...". Plain codes pass through.</summary>
    public static string CodeOnly(string? value)
    {
        // The em dash is looked for first and the hyphen second, and the text is cut only when the
        // dash is not the first character: "10 — Selangor" gives "10", "AB-12" gives "AB", and
        // "56101" passes through unchanged.
        var v = (value ?? "").Trim();
        var dash = v.IndexOf('—');
        if (dash < 0) dash = v.IndexOf('-');
        return dash > 0 ? v[..dash].Trim() : v;
    }

    /// <summary>Re-find the combo entry for a stored code, defaulting to the first list entry.</summary>
    public static string MatchLhdnChoice(string? stored)
    {
        // Blank, "N/A" and unknown codes all give the first entry, "022 — Food & Beverage", so the
        // combo always has a selection.
        var code = CodeOnly(stored);
        if (string.IsNullOrWhiteSpace(code) ||
            code.Equals("N/A", StringComparison.OrdinalIgnoreCase))
            return LhdnChoices[0];

        return LhdnChoices.FirstOrDefault(x =>
                   CodeOnly(x).Equals(code, StringComparison.OrdinalIgnoreCase))
               ?? LhdnChoices[0];
    }

    /// <summary>
    /// Blank input gives an empty string; a code with no matching entry gives back the stored text
    /// trimmed, so a custom value still shows when Settings is reopened.
    /// </summary>
    public static string MatchChoice(string[] choices, string? stored)
    {
        var code = CodeOnly(stored);
        if (string.IsNullOrWhiteSpace(code)) return "";
        return choices.FirstOrDefault(x =>
                   CodeOnly(x).Equals(code, StringComparison.OrdinalIgnoreCase))
               ?? (stored ?? "").Trim();
    }

    /// <summary>Human label for display of a stored code.</summary>
    public static string ChoiceName(string[] choices, string? stored)
    {
        // Returns the text after the em dash of the matched entry, so "14" gives "WP Kuala
        // Lumpur"; a custom value without an em dash is returned whole.
        var match = MatchChoice(choices, stored);
        if (string.IsNullOrWhiteSpace(match)) return "";
        var dash = match.IndexOf('—');
        return dash > 0 ? match[(dash + 1)..].Trim() : match;
    }

    /// <summary>True when e-invoice generation should run for completed sales.</summary>
    public static bool IsActive(AppConfiguration config) =>
        IsMalaysia(config.Country) && config.EInvoiceEnabled;

    /// <summary>
    /// Enqueueing and refreshing both go through this one wrapper, so queued and uploaded payloads
    /// are built the same way.
    /// </summary>
    private static string BuildPayload(AppConfiguration config, Sale sale, string buyerName, string buyerTin) =>
        MyInvoisUblBuilder.Build(config, sale, buyerName, buyerTin);

    /// <summary>Re-generate UBL from live sale + Settings at upload time (fixes stale empty payloads).</summary>
    private static void RefreshPayload(PosDbContext db, AppConfiguration config, EInvoiceQueue row)
    {
        // The sale is loaded on the caller's context; if it no longer exists, the row keeps its
        // earlier payload and the upload goes ahead with it.
        var sale = db.Sales.Include(x => x.Details).ThenInclude(x => x.Item)
            .FirstOrDefault(x => x.SaleId == row.SaleId);
        if (sale == null) return;

        // Buyer name and TIN come from the queue row, not from the sale, so they match the values
        // stored when the sale was queued.
        row.PayloadJson = BuildPayload(config, sale, row.BuyerName, row.BuyerTin);
    }
}
