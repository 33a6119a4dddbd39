/*
 * Checks whether a server answers on a LAN port: first a TCP connect, then an HTTP GET of
 * /api/lan/ping whose JSON is read into a PingResult. Describe turns that result into a one-line
 * status, telling a current server from an older one by its service name and lanLicense flag.
 */
using System.Text.Json;

namespace POS.Data.Services;

/// <summary>
/// Diagnose server LAN: TCP + HTTP ping (detects old v1 vs new v2 MyShopPOS).
/// </summary>
public static class LanPortDiagnostics
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public sealed class PingResult
    {
        public bool Reachable { get; set; }
        public string? Service { get; set; }
        public bool LanLicense { get; set; }
        /// <summary>
        /// A reply counts as v2 if its service name contains the v2 tag or it reports lanLicense.
        /// </summary>
        public bool IsV2 => Service?.Contains("MyShopPOS-LAN-v2", StringComparison.OrdinalIgnoreCase) == true
                            || LanLicense;
        /// <summary>
        /// An older server sends a service name with the LAN tag but has neither the v2 suffix nor
        /// lanLicense.
        /// </summary>
        public bool IsOldV1Only => Service?.Contains("MyShopPOS-LAN", StringComparison.OrdinalIgnoreCase) == true
                                   && !IsV2;
        public string? PosBuild { get; set; }
        public string? Raw { get; set; }
        public string? Error { get; set; }
    }

    public static PingResult PingHttp(string host, int port, int timeoutMs = 4000)
    {
        if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535)
            return new PingResult { Error = "Invalid host or port." };

        // A failed TCP connect returns before any HTTP attempt, with Reachable set to false.
        if (!ServerReachability.CanConnect(host.Trim(), port, timeoutMs))
            return new PingResult { Error = "No TCP response (firewall or POS not running).", Reachable = false };

        try
        {
            using var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
            using var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
            var url = $"http://{host.Trim()}:{port}/api/lan/ping";
            var text = http.GetStringAsync(url).GetAwaiter().GetResult();
            var parsed = JsonSerializer.Deserialize<PingResult>(text.Trim(), Json) ?? new PingResult();
            parsed.Reachable = true;
            // Keeps at most 200 characters of the reply for display.
            parsed.Raw = text.Length > 200 ? text[..200] + "…" : text;
            return parsed;
        }
        catch (Exception ex)
        {
            // An exception after a successful TCP connect still reports Reachable, since something
            // is listening on the port.
            return new PingResult
            {
                Reachable = true,
                Error = "Port open but not LAN v2 HTTP: " + ex.GetBaseException().Message
            };
        }
    }

    /// <summary>
    /// Checks in this order: unreachable, v2, old v1, error, then unknown. For example, a reachable
    /// result with an error and no service ends at the error branch.
    /// </summary>
    public static string Describe(PingResult r, int port)
    {
        if (!r.Reachable)
            return $"Port {port}: {r.Error ?? "not reachable"}";
        if (r.IsV2)
            return $"Port {port}: OK — {r.Service}" + (string.IsNullOrWhiteSpace(r.PosBuild) ? "" : " (build " + r.PosBuild + ")");
        if (r.IsOldV1Only)
            return $"Port {port}: OLD MyShopPOS (v1). Task Manager → end ALL MyShopPOS → open latest Server POS only.";
        if (r.Error != null)
            return $"Port {port}: {r.Error}";
        return $"Port {port}: unknown response" + (string.IsNullOrWhiteSpace(r.Raw) ? "" : " — " + r.Raw);
    }
}
