/*
 * Tests the shop server's LAN host from outside, through its real ports. It uses raw HTTP GETs on
 * the sync and licence-info routes, counter activation through LanLicenseClient, and a
 * hand-written chunked POST over a TCP socket. Each test builds a fresh LanTestShops fixture,
 * whose server already holds one item, one purchase and an active licence. It then checks both the
 * JSON replies and the rows the server wrote. Replies are read by property name, so a renamed
 * field in the server's output fails these tests.
 */
using System.Text.Json;
using POS.Core.Entities;
using POS.Data.Services;

namespace POS.Tests;

/// <summary>The shop server PC: PosLanServerHost on its ports, routed through LanLicenseService to LanSyncService.</summary>
public class LanServerTests
{
    private static JsonElement GetJson(string path)
    {
        // A transport or status failure fails the test with the reader's error text before parsing
        // is attempted.
        var (ok, body, error) = LanRawHttp.Get("127.0.0.1", LanTestShops.Port, path);
        Assert.True(ok, error);
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Builds a bare configuration that holds only an IP and the fixture's port, as a counter PC
    /// would. Mobile and branch default to the values the server's licence accepts.
    /// </summary>
    private static LicenseServerClient.ApiResult Activate(string mac, string counterName, string mobile = LanTestShops.Mobile, string branch = "MAIN") =>
        LanLicenseClient.ActivateCounter(new AppConfiguration { ServerIp = "127.0.0.1", ApiPort = LanTestShops.Port }, "Shop", mobile, mac, counterName, branch);

    [Fact]
    public void Start_ListensOnTheDefaultAndGivenPort_AnswersPing_AndStopFreesThePorts()
    {
        using var lan = new LanTestShops();
        // The host listens on 5050 as well as on the port given to Start.
        Assert.Contains(5050, lan.Host.ActivePorts);
        Assert.Contains(LanTestShops.Port, lan.Host.ActivePorts);
        // The ping reply names the assembly version, so the expected text is built from the
        // running build.
        var build = typeof(PosLanServerHost).Assembly.GetName().Version!.ToString();
        var ping = LanPortDiagnostics.PingHttp("127.0.0.1", LanTestShops.Port);
        Assert.Equal($"Port 5057: OK — MyShopPOS-LAN-v2 (build {build})", LanPortDiagnostics.Describe(ping, LanTestShops.Port));

        lan.Host.Stop();
        Assert.False(lan.Host.IsListening);
        // After Stop both ports refuse connections; the one-second timeouts keep these failing
        // checks short.
        Assert.False(ServerReachability.CanConnect("127.0.0.1", 5050, 1000));
        var closed = LanPortDiagnostics.PingHttp("127.0.0.1", LanTestShops.Port, 1000);
        Assert.Equal("Port 5057: No TCP response (firewall or POS not running).", LanPortDiagnostics.Describe(closed, LanTestShops.Port));
    }

    [Fact]
    public void CounterInfoAndSyncRoutes_AnswerWithTheServersLicenceCatalogDashboardSalesAndPurchases()
    {
        using var lan = new LanTestShops();
        // The sale of 2 leaves 8 in batch B1, which the catalog route reports.
        var invoice = lan.ServerSale(2);

        var info = GetJson("/api/license/counter/info");
        Assert.Equal(("Shop", LanTestShops.Mobile, "MAIN"), (info.GetProperty("name").GetString(), info.GetProperty("mobile").GetString(), info.GetProperty("locationCode").GetString()));

        var catalog = GetJson("/api/lan/sync/catalog");
        Assert.Equal(1, catalog.GetProperty("itemCount").GetInt32());
        Assert.Equal("A1", catalog.GetProperty("items")[0].GetProperty("itemCode").GetString());
        Assert.Equal(8m, catalog.GetProperty("batches")[0].GetProperty("qty").GetDecimal());

        // Today: one sale of 2 x 10 bought at 6 -> 20 sold, 8 profit; the GRN of 60 is unpaid.
        var dash = GetJson("/api/lan/sync/dashboard").GetProperty("dashboard");
        Assert.Equal((20m, 1, 8m, 60m), (dash.GetProperty("todaySales").GetDecimal(), dash.GetProperty("todayInvoices").GetInt32(),
            dash.GetProperty("monthProfit").GetDecimal(), dash.GetProperty("payable").GetDecimal()));

        var sale = GetJson("/api/lan/sync/sales").GetProperty("sales").EnumerateArray().Single();
        Assert.Equal((invoice, 20m), (sale.GetProperty("invoiceNo").GetString(), sale.GetProperty("grandTotal").GetDecimal()));
        var grn = GetJson("/api/lan/sync/purchases").GetProperty("purchases").EnumerateArray().Single();
        Assert.Equal(("GRN-1", 60m, "B1"), (grn.GetProperty("invoiceNo").GetString(), grn.GetProperty("totalAmount").GetDecimal(),
            grn.GetProperty("details")[0].GetProperty("batchNo").GetString()));
    }

    [Fact]
    public void CounterActivate_RegistersEachMacOnce_WithinTheCounterLimit_EachWithItsOwnInvoiceCode()
    {
        using var lan = new LanTestShops();
        // The counter limit is lowered to 2 so the third MAC runs into it.
        lan.UpdateServerConfig(c => c.LicenseMaxCounters = 2);

        // C1 already belongs to the server's own counter, so the first registered PC gets C2.
        var first = Activate("AA-00-00-00-00-01", "Till 1");
        Assert.Equal((true, "KEY-1", LanTestShops.ValidUntil), (first.Success, first.Key, first.ValidUntil));
        Assert.Equal("Counter allowed on LAN (1/2). Invoice code C2.", first.Message);
        // The same MAC in lower case matches the existing registration, so no new counter or code
        // is issued.
        Assert.Equal("Counter already registered (Till 1). Invoice code C2.", Activate("aa-00-00-00-00-01", "Till 1").Message);
        Assert.Equal("Counter allowed on LAN (2/2). Invoice code C3.", Activate("AA-00-00-00-00-02", "Till 2").Message);
        var third = Activate("AA-00-00-00-00-03", "Till 3");
        Assert.False(third.Success);
        Assert.Equal("Counter limit reached (2). Ask license admin to increase counters for branch MAIN.", third.Message);

        using var db = lan.Server.Db();
        // Only the first spelling of the MAC is stored, and the refused third device leaves no
        // row.
        Assert.Equal(["AA-00-00-00-00-01", "AA-00-00-00-00-02"], db.LanCounterDevices.OrderBy(d => d.Mac).Select(d => d.Mac).ToArray());
        Assert.Equal(["Counter-01 C1", "Till 1 C2", "Till 2 C3"], db.Counters.OrderBy(c => c.CounterId).Select(c => c.CounterName + " " + c.InvoiceCode).ToArray());
    }

    [Fact]
    public void CounterActivate_IsRefusedForAnotherMobileOrBranch_AndByAServerWithoutAnActiveLicence()
    {
        using var lan = new LanTestShops();
        // Each refusal changes a single input and keeps the others valid.
        Assert.Equal("Mobile number does not match this server shop.", Activate("AA-00-00-00-00-01", "Till", mobile: "01999000000").Message);
        Assert.Equal("Branch code must be MAIN (same as server).", Activate("AA-00-00-00-00-01", "Till", branch: "UTTARA").Message);

        var expired = DateTime.Today.AddDays(-1);
        lan.UpdateServerConfig(c => c.LicenseValidUntil = expired);
        // The expiry date appears in the message as day-month-year.
        Assert.Equal($"Server license expired {expired:dd-MM-yyyy}. Renew on server PC.", Activate("AA-00-00-00-00-01", "Till").Message);

        // Restoring the expiry while clearing the key leaves the missing key as the only cause of
        // refusal.
        lan.UpdateServerConfig(c => { c.LicenseValidUntil = LanTestShops.ValidUntil; c.LicenseKey = null; });
        Assert.Equal("Activate license on the server PC first (online).", Activate("AA-00-00-00-00-01", "Till").Message);
        // The info route also reports failure when the server holds no key.
        Assert.False(GetJson("/api/license/counter/info").GetProperty("success").GetBoolean());

        using var db = lan.Server.Db();
        Assert.Empty(db.LanCounterDevices);
        // None of the refused calls created a device or counter row; only the server's own counter
        // remains.
        Assert.Single(db.Counters);
    }

    [Fact]
    public void ChunkedActivate_WithAnAccentedCounterName_IsAnsweredAndStoredWhole()
    {
        using var lan = new LanTestShops();
        using var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", LanTestShops.Port);
        var stream = tcp.GetStream();
        // The JSON is built by hand with a name holding non-ASCII letters, each taking more than
        // one byte in UTF-8.
        var json = System.Text.Encoding.UTF8.GetBytes($"{{\"mobile\":\"{LanTestShops.Mobile}\",\"mac\":\"AA-00-00-00-00-01\",\"counterName\":\"Caixa Açaí São\"}}");
        stream.Write("POST /api/license/counter/activate HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n"u8);
        // Chunks are cut every 41 bytes without regard to character boundaries, so a multi-byte
        // letter may be split. Each chunk is written as its byte count in hex, CRLF, the bytes,
        // then CRLF.
        foreach (var part in json.Chunk(41))
            stream.Write([.. System.Text.Encoding.ASCII.GetBytes($"{part.Length:x}\r\n"), .. part, .. "\r\n"u8]);
        // A zero-length chunk followed by an empty line ends the body.
        stream.Write("0\r\n\r\n"u8);
        // ReadToEnd returns once the server closes the connection. The headers are skipped by
        // slicing from the first brace.
        var reply = new StreamReader(stream).ReadToEnd();
        // With the limit at the fixture's value, the first device is 1 of 3 and gets C2.
        Assert.Equal("Counter allowed on LAN (1/3). Invoice code C2.", JsonDocument.Parse(reply[reply.IndexOf('{')..]).RootElement.GetProperty("message").GetString());
        using var db = lan.Server.Db();
        // The stored name comes back whole, so the chunks' bytes were joined before being decoded.
        Assert.Equal("Caixa Açaí São", db.LanCounterDevices.Single().CounterName);
    }
}
