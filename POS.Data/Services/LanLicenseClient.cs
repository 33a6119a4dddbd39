/*
 * Activates a counter PC against the shop server over the LAN. It takes the server IP and port
 * from the configuration, checks that the port accepts a TCP connection, then POSTs the counter's
 * details as JSON and turns the reply into an ApiResult. Every failure path returns a FailMsg
 * result instead of throwing, including exceptions, so callers only need to inspect the result.
 * Some reply texts are screened before JSON parsing, so a reply from the wrong site or from an
 * older server gets a specific message.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace POS.Data.Services;

/// <summary>
/// HTTP client to the shop server (port 5050), with a short TCP reachability check before activate.
/// </summary>
public static class LanLicenseClient
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static LicenseServerClient.ApiResult ActivateCounter(
        POS.Core.Entities.AppConfiguration config,
        string name,
        string mobile,
        string mac,
        string counterName,
        string locationCode)
    {
        var ip = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(ip))
            return LicenseServerClient.ApiResult.FailMsg("Server IP is missing. Set in Initial Configuration.");

        // An out-of-range port falls back to 5050. For example, an ApiPort of 0 or 70000 gives
        // 5050, while 8080 stays 8080.
        var port = config.ApiPort is < 1 or > 65535 ? 5050 : config.ApiPort;

        // Quick fail only if nothing listens on this IP:port.
        if (!ServerReachability.CanConnect(ip, port, 2500))
        {
            return LicenseServerClient.ApiResult.FailMsg(
                $"Cannot reach server POS at {ip}:{port}. Start server MyShopPOS on the server PC.");
        }

        try
        {
            // The proxy is switched off so the request goes straight to the LAN address instead of
            // through a system proxy.
            using var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            using var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(8);
            var url = $"http://{ip}:{port}/api/license/counter/activate";
            // An empty or blank branch code is sent as "MAIN".
            var loc = string.IsNullOrWhiteSpace(locationCode) ? "MAIN" : locationCode.Trim();
            var body = JsonSerializer.Serialize(
                new { mobile = mobile.Trim(), mac, name = name.Trim(), counterName, locationCode = loc },
                Json);
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.ExpectContinue = false;
            // Blocks synchronously on the async calls, and the 8-second timeout bounds the wait.
            var res = http.SendAsync(req).GetAwaiter().GetResult();
            var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Reply text that mentions the cloud license site means the request never reached the
            // LAN server, so it is rejected before any parsing.
            if (text.Contains("license-admin.example", StringComparison.OrdinalIgnoreCase)
                || text.Contains("license-cloud.example", StringComparison.OrdinalIgnoreCase)
                || text.Contains("is not the license admin", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseServerClient.ApiResult.FailMsg(
                    "LAN request was sent to the cloud license site (proxy/VPN?). "
                    + $"Use direct Wi‑Fi to server {ip}:{port} or disable proxy. Counter must not use license-cloud.example.");
            }
            // A reply that names the LAN service but has no "key" field is treated as coming from
            // a server that cannot issue counter keys.
            if (text.Contains("MyShopPOS-LAN", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("\"key\"", StringComparison.OrdinalIgnoreCase))
            {
                return LicenseServerClient.ApiResult.FailMsg(
                    "Server POS is old or LAN license is off. Publish the latest MyShopPOS on the server PC, run it in Server/Single PC mode, login once, then Activate again on this counter.");
            }
            var parsed = JsonSerializer.Deserialize<LicenseServerClient.ApiResult>(text, Json)
                         ?? LicenseServerClient.ApiResult.FailMsg("Empty response from server PC.");
            // Reached records that the server answered, which separates these results from the
            // connect failures above.
            parsed.Reached = true;
            // A success without a key is turned into a failure, so the caller never stores an
            // empty key.
            if (parsed.Success && string.IsNullOrWhiteSpace(parsed.Key))
            {
                return LicenseServerClient.ApiResult.FailMsg(
                    "Server did not return a license key. Update server POS to the latest build and activate license on the server first.");
            }
            if (!parsed.Success && string.IsNullOrWhiteSpace(parsed.Message))
                parsed.Message = "Counter activate failed on server PC.";
            return parsed;
        }
        catch (Exception ex)
        {
            return LicenseServerClient.ApiResult.FailMsg(
                $"Cannot reach server PC license service. " + ex.GetBaseException().Message);
        }
    }
}
