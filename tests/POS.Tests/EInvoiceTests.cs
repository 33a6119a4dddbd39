/*
 * Runs EInvoiceService end to end against a local MyInvois server. It covers saving and checking
 * settings, testing credentials, queueing completed sales, building the JSON payload, uploading
 * and retrying, the upload schedule, listing, the print model, and CSV and Excel export. Each test
 * builds its own EInvoiceShop, so it gets its own database and server, and it reads results back
 * through Row, GetPrintModel or the stored payload. The helpers at the end turn a ServiceResult
 * into a tuple. They also read payload values, where each field is an array whose first element
 * holds the value under "_".
 */
using System.Text.Json;
using POS.Core.Models;
using POS.Core.Enums;
using POS.Data.Services;

namespace POS.Tests;

// The sale in EInvoiceShop.Sell: 36.00 + 19.98 = 55.98, less 5.00 = 50.98, 6% tax 3.06, total 54.04.
public class EInvoiceTests
{
    private const string BadTin = "25845632020"; // no "C" prefix: LHDN does not know it

    [Fact]
    public void SaveSettings_StoresCodes_RefusesMissingFields_KeepsBlankSecret_AndIsMalaysiaOnly()
    {
        using var s = new EInvoiceShop();
        // A new service call on each use, so every read shows the configuration as stored after
        // the latest save.
        var cfg = () => s.Shop.Get<SetupService>().GetConfiguration();
        var c = cfg();
        // MSIC and state are stored only as the code before " — ". The secret saved by the
        // constructor is kept, and sandbox is off by default.
        Assert.Equal(("47111", "14", "secret", true, false), (c.EinvoiceMsic, c.EinvoiceState, c.EinvoiceClientSecret, c.EInvoiceEnabled, c.EinvoiceSandbox));

        var st = EInvoiceShop.Settings();
        // A blank secret keeps the stored secret, and the TIN is saved trimmed, as the next
        // assertion shows.
        st.ClientSecret = " "; st.Sandbox = true; st.Tin = " IG12345678901 ";
        Assert.Equal("E-invoice saved (Sandbox / test).", s.EInv.SaveSettings(st).Message);
        Assert.Equal(("IG12345678901", "secret", true), (cfg().EinvoiceTin, cfg().EinvoiceClientSecret, cfg().EinvoiceSandbox));

        // Any empty required field refuses the save with the single B2C message that lists them
        // all.
        st.Tin = "C99999999999"; st.Phone = "";
        var r = s.EInv.SaveSettings(st);
        Assert.Equal((false, "B2C needs Company, TIN, BRN, MSIC, Address, City, State and Phone."), (r.Success, r.Message));
        // The checks run in order: required fields first, then the SST number, then the
        // credentials. Each fix here lets the next message through.
        st.Phone = "+60312345678"; st.SstNo = " ";
        Assert.Equal("SST registered shops must enter SST No.", s.EInv.SaveSettings(st).Message);
        st.SstNo = "W10"; st.ClientId = "";
        Assert.Equal("LHDN Client ID and Client Secret are required.", s.EInv.SaveSettings(st).Message);
        Assert.Equal("IG12345678901", cfg().EinvoiceTin); // a refused save stores nothing

        // Any country other than Malaysia stores only the country and turns e-invoicing off.
        // Earlier e-invoice values such as the TIN are left in place.
        st = EInvoiceShop.Settings(); st.Country = "KSA";
        Assert.Equal("Country saved.", s.EInv.SaveSettings(st).Message);
        Assert.Equal(("KSA", false, "IG12345678901"), (cfg().Country, cfg().EInvoiceEnabled, cfg().EinvoiceTin));
        Assert.True(s.Sell().Success);
        using var db = s.Shop.Db();
        // With e-invoicing off, checkout queues nothing.
        Assert.Empty(db.EInvoiceQueues);
    }

    [Fact]
    public void TestConnection_TakesTheSavedSecret_AndRefusesBadCredentials()
    {
        using var s = new EInvoiceShop();
        var url = s.Api!.Urls.First();
        // A null secret falls back to the saved one, and the success message names the URL that
        // was reached.
        Assert.Equal((true, $"Connected to LHDN MyInvois ({url})."), Result(s.EInv.TestConnection("cid", null, false)));
        const string refused = "LHDN refused the Client ID / Client Secret: HTTP 400 invalid_client";
        Assert.Equal((false, refused), Result(s.EInv.TestConnection("cid", "wrong", false)));
        // A wrong secret and an unknown client id give the same refusal text, taken from the
        // server's HTTP 400 reply.
        Assert.Equal((false, refused), Result(s.EInv.TestConnection("other", "secret", false)));
        // A blank client id is refused before any request is made.
        Assert.Equal((false, "Enter the LHDN Client ID."), Result(s.EInv.TestConnection(" ", "secret", false)));
        s.StopApi();
        // Only the start of the message is fixed. The server is down, so the URL used is the one
        // that could not be reached.
        Assert.StartsWith($"Cannot reach LHDN MyInvois ({url}).", s.EInv.TestConnection("cid", "secret", false).Message);
    }

    [Fact]
    public void CompletedSale_IsQueuedOnceWithItsPayload_AndAHeldSaleIsNot()
    {
        using var s = new EInvoiceShop();
        // A held sale is not queued.
        var held = s.Sell(status: SaleStatus.Hold);
        using (var db = s.Shop.Db()) Assert.Empty(db.EInvoiceQueues);

        // Completing the held sale keeps its invoice number, which the next line checks.
        var done = s.Sell(heldSaleId: held.Id);
        Assert.Equal(held.Text, done.Text);
        // Checkout has already queued the sale, so the Single below shows that queueing it again
        // adds no second row.
        s.EInv.EnqueueCompletedSale(done.Id!.Value);
        using (var db = s.Shop.Db())
        {
            var q = db.EInvoiceQueues.Single();
            // With no buyer given, the row uses General Public and that fixed buyer TIN. Seller
            // details come from the saved settings, and a new row is Pending with no UUID and no
            // attempts.
            Assert.Equal((done.Id.Value, done.Text, 54.04m, "General Public", "EI00000000010", "Kedai Maju Sdn Bhd", "C25845632020", EInvoiceStatus.Pending, (string?)null, 0),
                (q.SaleId, q.InvoiceNo, q.GrandTotal, q.BuyerName, q.BuyerTin, q.SellerName, q.SellerTin, q.Status, q.LhdnUuid, q.AttemptCount));
            // The invoice ID in the payload is the sale's invoice number.
            Assert.Equal(done.Text, Invoice(q.PayloadJson!).GetProperty("ID")[0].GetProperty("_").GetString());
        }
    }

    [Fact]
    public void UploadNow_MarksTheRowValidatedWithTheLhdnUuid()
    {
        using var s = new EInvoiceShop();
        var sale = s.Sell().Id!.Value;
        Assert.Equal((true, "Uploaded 1 invoice(s) to MyInvois."), Result(s.EInv.UploadNow()));
        var row = s.Row(sale);
        // A successful upload counts one attempt, stores a 26-character UUID and clears the error.
        Assert.Equal((EInvoiceStatus.Validated, 1, 26, (string?)null), (row.Status, row.AttemptCount, row.LhdnUuid!.Length, row.ErrorMessage));
        Assert.NotNull(row.UploadedAt);
        // With nothing pending, UploadNow still reports success.
        Assert.Equal((true, "No pending invoices to upload."), Result(s.EInv.UploadNow()));

        var off = EInvoiceShop.Settings(); off.Enabled = false;
        s.EInv.SaveSettings(off);
        // Once e-invoicing is disabled, uploads are refused.
        Assert.Equal((false, "E-invoice is not enabled for Malaysia."), Result(s.EInv.UploadNow()));
    }

    [Fact]
    public void Payload_TotalsAndTaxMatchTheSale()
    {
        using var s = new EInvoiceShop();
        var id = s.Sell().Id!.Value;
        var sale = s.Shop.Get<SaleService>().GetSale(id)!;
        Assert.Equal((55.98m, 5m, 3.06m, 54.04m), (sale.SubTotal, sale.Discount, sale.Vat, sale.GrandTotal));
        var inv = Invoice(s.Row(id).PayloadJson!);
        var totals = inv.GetProperty("LegalMonetaryTotal")[0];
        Assert.Equal(new[] { 55.98m, 50.98m, 54.04m, 5m, 54.04m },
            new[] { "LineExtensionAmount", "TaxExclusiveAmount", "TaxInclusiveAmount", "AllowanceTotalAmount", "PayableAmount" }.Select(n => Amount(totals, n)));
        // No rounding amount is written when the payable amount equals the tax-inclusive total.
        Assert.False(totals.TryGetProperty("PayableRoundingAmount", out _));
        // 6% of 50.98 is 3.0588, kept as 3.06 on the discounted base. The category code is
        // asserted as it stands.
        Assert.Equal((3.06m, 50.98m, 6m, "01"), Tax(inv.GetProperty("TaxTotal")[0]));
        var lines = inv.GetProperty("InvoiceLine").EnumerateArray().ToList();
        // The line taxes match splitting 3.06 by line amount: 3.06 × 36.00 / 55.98 ≈ 1.968, which
        // gives 1.97, and the last line takes the 1.09 left.
        Assert.Equal(new[] { (36m, 1.97m), (19.98m, 1.09m) }, lines.Select(l => (Amount(l, "LineExtensionAmount"), Tax(l.GetProperty("TaxTotal")[0]).Item1)));
        // The 1.50 line discount appears as that line's allowance.
        Assert.Equal(1.5m, Amount(lines[0].GetProperty("AllowanceCharge")[0], "Amount"));

        // Not SST registered: the percent is worked out from the sale. Three teas at 12.50 less 1.75: tax on 35.75
        // is 2.145, kept as 2.14; a third of it rounds to 0.71, so the last line takes the 0.72 left.
        var st = EInvoiceShop.Settings(); st.SstRegistered = false;
        s.EInv.SaveSettings(st);
        var tea = new CartLine { ItemId = s.Tea, Qty = 1, SaleRate = 12.50m };
        inv = Invoice(s.Row(s.Sell(1.75m, lines: new[] { tea, tea, tea }).Id!.Value).PayloadJson!);
        // The percent is tax over taxable amount: 2.14 / 35.75 ≈ 0.05986, written as 5.99. The
        // taxable amount is 37.50 less the 1.75 discount, and the payable amount is 35.75 + 2.14 =
        // 37.89.
        Assert.Equal((2.14m, 35.75m, 5.99m, "01"), Tax(inv.GetProperty("TaxTotal")[0]));
        Assert.Equal(37.89m, Amount(inv.GetProperty("LegalMonetaryTotal")[0], "PayableAmount"));
        Assert.Equal(new[] { 0.71m, 0.71m, 0.72m }, inv.GetProperty("InvoiceLine").EnumerateArray().Select(l => Tax(l.GetProperty("TaxTotal")[0]).Item1));
        // Both sales in this test are still pending, so one upload sends two invoices.
        Assert.Equal((true, "Uploaded 2 invoice(s) to MyInvois."), Result(s.EInv.UploadNow()));
    }

    [Fact]
    public void UploadNow_RejectedRowsStayRejected_FailedRowsAreRetried()
    {
        using var s = new EInvoiceShop();
        var bad = EInvoiceShop.Settings(); bad.Tin = BadTin;
        s.EInv.SaveSettings(bad);
        var a = s.Sell().Id!.Value;
        var reason = $"Rejected by LHDN: Validation error — Seller TIN \"{BadTin}\" is not a registered taxpayer, check the TIN.";
        // The rejection reason quotes the seller TIN that LHDN reported.
        Assert.Equal((false, reason), Result(s.EInv.UploadNow()));
        var row = s.Row(a);
        // A rejection counts as one attempt and leaves no UUID.
        Assert.Equal((EInvoiceStatus.Rejected, reason, 1, (string?)null), (row.Status, row.ErrorMessage, row.AttemptCount, row.LhdnUuid));
        // For a rejected row, the print model shows the reason where the QR link would be.
        Assert.Equal(("REJECTED", reason), (s.EInv.GetPrintModel(row.EInvoiceQueueId)!.StatusLabel, s.EInv.GetPrintModel(row.EInvoiceQueueId)!.QrText));

        // Good settings are back, but with the server stopped the next sale's upload can only
        // fail.
        s.EInv.SaveSettings(EInvoiceShop.Settings());
        var url = s.Api!.Urls.First();
        s.StopApi();
        var b = s.Sell().Id!.Value;
        var r = s.EInv.UploadNow();
        Assert.False(r.Success);
        Assert.StartsWith($"Cannot reach LHDN MyInvois ({url}).", r.Message);
        // A failed row keeps the same message the call returned and counts one attempt.
        Assert.Equal((EInvoiceStatus.Failed, 1, r.Message), (s.Row(b).Status, s.Row(b).AttemptCount, s.Row(b).ErrorMessage));

        s.StartApi(url); // back at the same address: the token kept from before is refused once, then renewed
        Assert.Equal((true, "Uploaded 1 invoice(s) to MyInvois."), Result(s.EInv.UploadNow()));
        // The failed row goes through on its second attempt. The rejected row is not sent again,
        // so its attempt count stays at 1.
        Assert.Equal((EInvoiceStatus.Validated, 2, (string?)null), (s.Row(b).Status, s.Row(b).AttemptCount, s.Row(b).ErrorMessage));
        Assert.Equal((EInvoiceStatus.Rejected, 1), (s.Row(a).Status, s.Row(a).AttemptCount));
    }

    [Fact]
    public void RunScheduleIfDue_UploadsOnlyWhenTheFrequencyIsDue()
    {
        using var s = new EInvoiceShop();
        // Optionally backdates the last upload time, runs the scheduler once and returns the
        // sale's queue status.
        EInvoiceStatus Run(int sale, TimeSpan? sinceLast)
        {
            if (sinceLast is { } ago) s.SetConfig(c => c.EinvoiceLastUploadAt = DateTime.Now - ago);
            s.EInv.RunScheduleIfDue();
            return s.Row(sale).Status;
        }
        // A null secret keeps the saved one, so only the frequency changes.
        void Every(EInvoiceUploadFrequency f) { var st = EInvoiceShop.Settings(f); st.ClientSecret = null; s.EInv.SaveSettings(st); }

        // Every four hours; never uploaded yet counts as due.
        Assert.Equal(EInvoiceStatus.Validated, Run(s.Sell().Id!.Value, null));
        // A scheduled upload stamps the last upload time with the current time.
        Assert.True(DateTime.Now - s.Shop.Get<SetupService>().GetConfiguration().EinvoiceLastUploadAt < TimeSpan.FromMinutes(1));
        var b = s.Sell().Id!.Value;
        // Right after an upload, the next four-hour run is not due: 239 minutes is still early and
        // 241 is past the 240-minute mark.
        Assert.Equal(EInvoiceStatus.Pending, Run(b, null));
        Assert.Equal(EInvoiceStatus.Pending, Run(b, TimeSpan.FromMinutes(239)));
        Assert.Equal(EInvoiceStatus.Validated, Run(b, TimeSpan.FromMinutes(241)));

        Every(EInvoiceUploadFrequency.Weekly);
        var c = s.Sell().Id!.Value;
        // The weekly boundary is seven days: 6.9 days is not due and 7.1 days is.
        Assert.Equal(EInvoiceStatus.Pending, Run(c, TimeSpan.FromDays(6.9)));
        Assert.Equal(EInvoiceStatus.Validated, Run(c, TimeSpan.FromDays(7.1)));

        // End of day: once a day, from 23:00.
        Every(EInvoiceUploadFrequency.EndOfDay);
        var d = s.Sell().Id!.Value;
        // With the last upload just made, the end-of-day run is not due at any hour.
        Assert.Equal(EInvoiceStatus.Pending, Run(d, TimeSpan.Zero));
        // Backdated a day, the run depends on the real clock, so the expected status is chosen
        // from the current hour.
        Assert.Equal(DateTime.Now.Hour >= 23 ? EInvoiceStatus.Validated : EInvoiceStatus.Pending, Run(d, TimeSpan.FromDays(1)));

        // Immediate: checkout uploads the new sale and anything still pending.
        Every(EInvoiceUploadFrequency.Immediate);
        // Sale d is either still pending or already validated from the step before. Either way,
        // both rows end up validated after the immediate checkout.
        var e = s.Sell().Id!.Value;
        Assert.Equal((EInvoiceStatus.Validated, EInvoiceStatus.Validated), (s.Row(e).Status, s.Row(d).Status));
    }

    [Fact]
    public void List_FiltersByDatesStatusAndSearch_AndShowsSandboxFailures()
    {
        using var s = new EInvoiceShop(sandbox: true);
        var a = s.Sell();
        s.EInv.UploadNow();
        // The server is stopped, so sale b's sandbox upload fails.
        s.StopApi();
        var b = s.Sell();
        s.EInv.UploadNow();
        var uuid = s.Row(a.Id!.Value).LhdnUuid!;

        var all = s.EInv.List(null, null, null);
        // The list is newest first, and a failed sandbox row shows as "Sandbox (local)".
        Assert.Equal(new[] { (b.Text, "Sandbox (local)"), (a.Text, "Validated") }, all.Select(x => ((string?)x.InvoiceNo, x.Status)));
        Assert.StartsWith("SBX-", all[0].LhdnUuid);
        var today = DateTime.Today;
        // The date bounds include the given days. A range starting tomorrow or ending yesterday
        // leaves out both of today's sales.
        Assert.Equal(2, s.EInv.List(today, today, null).Count);
        Assert.Empty(s.EInv.List(today.AddDays(1), null, null));
        Assert.Empty(s.EInv.List(null, today.AddDays(-1), null));
        Assert.Equal(b.Text, s.EInv.List(null, null, EInvoiceStatus.Failed).Single().InvoiceNo);
        Assert.Equal(a.Text, s.EInv.List(null, null, EInvoiceStatus.Validated).Single().InvoiceNo);
        // The search text is trimmed and compared without case against the invoice number.
        Assert.Equal(a.Text, s.EInv.List(null, null, null, " " + a.Text!.ToLower() + " ").Single().InvoiceNo);
        // Part of the UUID, characters 3 to 11 in lower case, also matches.
        Assert.Equal(a.Text, s.EInv.List(null, null, null, uuid[3..12].ToLower()).Single().InvoiceNo);
        // "general" matches the buyer name of both rows.
        Assert.Equal(2, s.EInv.List(today, today, null, "general").Count);

        var print = s.EInv.GetPrintModel(all[0].Id)!;
        // Sandbox rows link to the preprod host with the row's UUID.
        Assert.Equal(("SANDBOX (local)", "https://preprod.myinvois.hasil.gov.my/" + all[0].LhdnUuid), (print.StatusLabel, print.QrText));
    }

    [Fact]
    public void GetPrintModel_ShowsTheSaleLinesTaxAndTheValidatedLink()
    {
        using var s = new EInvoiceShop();
        var id = s.Sell().Id!.Value;
        s.EInv.UploadNow();
        var row = s.Row(id);
        var p = s.EInv.GetPrintModel(row.EInvoiceQueueId)!;
        Assert.Equal(("VALIDATED", row.LhdnUuid, "https://myinvois.hasil.gov.my/" + row.LhdnUuid, (string?)null), (p.StatusLabel, p.Uuid, p.QrText, p.ErrorMessage));
        // The seller address joins address, city and postcode with the state's text after " — ".
        // MSIC shows only its code.
        Assert.Equal(("C25845632020", "47111", "12 Jalan Ampang, Kuala Lumpur, 50450, WP Kuala Lumpur"), (p.SellerTin, p.SellerMsic, p.SellerAddress));
        // SubTotal is before the 5.00 discount, and Tax and GrandTotal match the sale.
        Assert.Equal((55.98m, 3.06m, 54.04m), (p.SubTotal, p.Tax, p.GrandTotal));
        Assert.Equal(new[] { ("Teh Tarik 1kg", 3m, 12.50m, 6m, 1.97m, 36m), ("Beras \"Wangi\" 5kg", 2m, 9.99m, 6m, 1.09m, 19.98m) },
            p.Lines.Select(l => (l.Description, l.Qty, l.UnitPrice, l.TaxPercent, l.TaxAmt, l.Total)));
        // An id with no queue row gives null.
        Assert.Null(s.EInv.GetPrintModel(row.EInvoiceQueueId + 1));
    }

    [Fact]
    public void ExportCsv_QuotesTheRejectionReason()
    {
        // The helper hands back the shop through out, and using (s) disposes it.
        var (sale, date) = RejectedSale(out var s);
        using (s)
            Assert.Equal("Invoice No,Date,Buyer,TIN,Amount (MYR),LHDN Status,Error / Reason,UUID,Tries\n" +
                $"{sale},{date:dd-MM-yyyy HH:mm},General Public,EI00000000010,54.04,Rejected," +
                $"\"Rejected by LHDN: Validation error — Seller TIN \"\"{BadTin}\"\" is not a registered taxpayer, check the TIN.\",,1\n",
                s.EInv.ExportCsv(null, null, null, null).Replace("\r\n", "\n"));
    }

    [Fact]
    public void ExportExcel_WritesNumberCellsAndEscapesText()
    {
        var (sale, date) = RejectedSale(out var s);
        using (s)
        {
            // Filtered to Rejected and searched by the sale number. The last Row is then the data
            // row, and each cell has one child element whose single attribute names its type.
            var xml = s.EInv.ExportExcel(null, null, EInvoiceStatus.Rejected, sale);
            var cells = System.Xml.Linq.XDocument.Parse(xml).Descendants().Where(x => x.Name.LocalName == "Row").Last().Elements()
                .Select(c => (c.Elements().Single().Attributes().Single().Value, c.Value));
            Assert.Equal(new[]
            {
                ("String", sale), ("String", $"{date:dd-MM-yyyy HH:mm}"), ("String", "General Public"), ("String", "EI00000000010"),
                ("Number", "54.04"), ("String", "Rejected"),
                ("String", $"Rejected by LHDN: Validation error — Seller TIN \"{BadTin}\" is not a registered taxpayer, check the TIN."),
                ("String", ""), ("Number", "1")
            }, cells);
            // The Validated filter leaves only the header row.
            Assert.Empty(System.Xml.Linq.XDocument.Parse(s.EInv.ExportExcel(null, null, EInvoiceStatus.Validated, null)).Descendants().Where(x => x.Name.LocalName == "Row").Skip(1));
        }
    }

    /// <summary>
    /// Makes a shop whose settings use an unregistered TIN, then sells once and uploads, so the one
    /// queue row is Rejected. The caller owns s and must dispose it.
    /// </summary>
    private static (string Sale, DateTime Date) RejectedSale(out EInvoiceShop s)
    {
        s = new EInvoiceShop();
        var bad = EInvoiceShop.Settings(); bad.Tin = BadTin;
        s.EInv.SaveSettings(bad);
        var id = s.Sell().Id!.Value;
        s.EInv.UploadNow();
        var row = s.Row(id);
        return (row.InvoiceNo, row.InvoiceDate);
    }

    private static (bool, string) Result(ServiceResult r) => (r.Success, r.Message);

    /// <summary>
    /// The payload root holds an "Invoice" array, and the tests read its first element.
    /// </summary>
    private static JsonElement Invoice(string payload) => JsonDocument.Parse(payload).RootElement.GetProperty("Invoice")[0];

    private static decimal Amount(JsonElement e, string name) => e.GetProperty(name)[0].GetProperty("_").GetDecimal();

    /// <summary>
    /// Returns the tax amount, taxable amount, percent and category ID from the first tax subtotal.
    /// </summary>
    private static (decimal, decimal, decimal, string) Tax(JsonElement taxTotal)
    {
        var sub = taxTotal.GetProperty("TaxSubtotal")[0];
        return (Amount(taxTotal, "TaxAmount"), Amount(sub, "TaxableAmount"), Amount(sub, "Percent"),
            sub.GetProperty("TaxCategory")[0].GetProperty("ID")[0].GetProperty("_").GetString()!);
    }
}
