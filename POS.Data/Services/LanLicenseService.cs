/*
 * Serves the shop server's LAN HTTP routes. HandleHttp normalizes the path, answers ping requests,
 * forwards sync paths to a LanSyncService built on the same DbContext factory, and routes counter
 * info and counter activation requests. Replies are camelCase JSON strings, and a null return
 * means the path is not handled here. Counter activation parses a tolerant JSON body and checks
 * that this PC is the licensed server, that the mobile and branch code match, and that the license
 * is active. It then registers the counter MAC against a slot limit and returns the server's
 * license key with a counter invoice code. Each database operation uses its own short-lived
 * context from the factory.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;

namespace POS.Data.Services;

/// <summary>
/// Shop-server LAN license API — handles /api/license/* and LAN sync requests.
/// </summary>
public sealed class LanLicenseService
{
    /// <summary>
    /// Case-insensitive reading accepts request bodies with any property casing, and camelCase
    /// writing shapes every JSON reply built by JsonOk.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly IDbContextFactory<PosDbContext> _factory;
    private readonly LanSyncService _sync;

    public LanLicenseService(IDbContextFactory<PosDbContext> factory)
    {
        _factory = factory;
        // The sync handler is given the same factory, so both services work on the same database.
        _sync = new LanSyncService(_factory);
    }

    /// <summary>
    /// Returns a JSON reply string for ping, sync and license paths, or null for any other path so
    /// the caller can handle it. Method names are compared ignoring case, and the path is
    /// lower-cased first.
    /// </summary>
    public string? HandleHttp(string method, string path, string? bodyJson)
    {
        var p = NormalizePath(path);
        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
            && (p == "/" || p == "/api/lan/ping" || p == "/api/sync/ping"))
        {
            // The service, lanLicense and posBuild fields match the properties that
            // LanPortDiagnostics.PingResult reads.
            return JsonOk(new
            {
                success = true,
                service = "MyShopPOS-LAN-v2",
                lanLicense = true,
                lanEngine = PosLanServerHost.LanEngineVersion,
                posBuild = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            });
        }

        // Sync paths are dispatched before license paths and receive the normalized, lower-cased
        // path.
        if (p.StartsWith("/api/lan/sync", StringComparison.OrdinalIgnoreCase))
            return _sync.HandleHttp(method, p, bodyJson);

        if (IsCounterInfoPath(p))
        {
            if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                return JsonOk(LicenseServerClient.ApiResult.FailMsg("Use GET for counter license info."));
            return GetCounterLicenseInfo();
        }

        if (IsCounterActivatePath(p))
        {
            // A GET on the activate path only confirms reachability and changes nothing.
            if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                return JsonOk(new
                {
                    success = true,
                    service = "MyShopPOS-LAN-v2",
                    lanLicense = true,
                    message = "Counter PC reached the server LAN. Browser GET does not activate — open MyShopPOS on the counter and click Activate."
                });
            }
            if (string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                return ActivateCounter(bodyJson);
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("Use POST for counter activate."));
        }

        // Any other /api/license path gets a failure result rather than null, so it is not passed
        // on to other handlers.
        if (p.StartsWith("/api/license", StringComparison.OrdinalIgnoreCase))
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("Unknown license LAN path: " + p));

        return null;
    }

    /// <summary>
    /// Drops the query string, ensures a leading slash, strips trailing slashes and lower-cases the
    /// result. For example, "API/License/Counter/Info/?x=1" becomes "/api/license/counter/info".
    /// </summary>
    private static string NormalizePath(string? path)
    {
        var p = (path ?? "/").Split('?')[0].Trim();
        if (!p.StartsWith('/'))
            p = "/" + p;
        return p.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Matches the exact path or any path ending in /counter/info, so prefixed routes also match.
    /// An ordinal compare works because the path is already lower-case.
    /// </summary>
    private static bool IsCounterInfoPath(string p)
        => p == "/api/license/counter/info" || p.EndsWith("/counter/info", StringComparison.Ordinal);

    private static bool IsCounterActivatePath(string p)
        => p == "/api/license/counter/activate" || p.EndsWith("/counter/activate", StringComparison.Ordinal);

    /// <summary>
    /// Sends a counter the shop name, mobile, branch code and expiry, but not the key. Only a
    /// server in Server or SinglePC mode with a stored mobile and key answers with success. The
    /// first configuration row is read without tracking.
    /// </summary>
    private string GetCounterLicenseInfo()
    {
        using var db = _factory.CreateDbContext();
        var config = db.Configurations.AsNoTracking().First();
        if (config.SystemMode is not (SystemMode.Server or SystemMode.SinglePC))
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("This PC is not the shop server."));
        if (string.IsNullOrWhiteSpace(config.LicenseMobile) || string.IsNullOrWhiteSpace(config.LicenseKey))
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg(
                "Server license not activated. Activate license on the server PC first (online)."));
        }

        return JsonOk(new
        {
            success = true,
            name = config.LicenseName ?? "",
            mobile = config.LicenseMobile,
            locationCode = string.IsNullOrWhiteSpace(config.LicenseLocationCode)
                ? "MAIN"
                : config.LicenseLocationCode.Trim(),
            licenseValidUntil = config.LicenseValidUntil,
            message = "Shop license loaded from server."
        });
    }

    /// <summary>
    /// Wraps activation so that any exception, including database errors, becomes a failure JSON
    /// reply.
    /// </summary>
    private string ActivateCounter(string? bodyJson)
    {
        try
        {
            return ActivateCounterCore(bodyJson);
        }
        catch (Exception ex)
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("Activate failed on server: " + ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// The checks run in this order: body, mobile, MAC, server mode, stored server license, mobile
    /// match, branch match, active license, then slot use. Each failure returns early, before the
    /// device table is written.
    /// </summary>
    private string ActivateCounterCore(string? bodyJson)
    {
        // Strips a BOM and everything outside the outer braces before parsing.
        bodyJson = NormalizeActivateBody(bodyJson);
        if (string.IsNullOrWhiteSpace(bodyJson))
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg(
                "Empty POST body. Update SERVER MyShopPOS (lanEngine 3) and try Activate again."));
        }

        var request = ParseActivateRequest(bodyJson);
        if (request == null || string.IsNullOrWhiteSpace(request.Mobile))
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg(
                "Bad JSON: need mobile, mac, name, locationCode. Body length=" + bodyJson.Length));
        }

        // Only digits are compared, so "+1 (555) 010" and "1555010" count as the same number.
        var mobileDigits = LicenseDigits(request.Mobile);
        // The MAC is upper-cased so the same device matches its stored row whatever case the
        // counter sends. A MAC shorter than 8 characters is rejected.
        var mac = (request.Mac ?? "").Trim().ToUpperInvariant();
        if (mac.Length < 8)
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("Invalid counter MAC."));

        using var db = _factory.CreateDbContext();
        CounterSaleService.RepairLegacyInvoiceCodes(db);
        var config = db.Configurations.First();
        if (config.SystemMode is not (SystemMode.Server or SystemMode.SinglePC))
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("This PC is not the shop server."));
        if (string.IsNullOrWhiteSpace(config.LicenseMobile) || string.IsNullOrWhiteSpace(config.LicenseKey))
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg(
                "Activate license on the server PC first (online)."));
        }
        if (!string.Equals(LicenseDigits(config.LicenseMobile), mobileDigits, StringComparison.Ordinal))
            return JsonOk(LicenseServerClient.ApiResult.FailMsg("Mobile number does not match this server shop."));

        // If the request has no branch code, the server's own code is used, so leaving it out
        // passes the branch check.
        var reqLoc = NormalizeLocationCode(request.LocationCode ?? config.LicenseLocationCode);
        var serverLoc = NormalizeLocationCode(config.LicenseLocationCode);
        if (!string.Equals(reqLoc, serverLoc, StringComparison.Ordinal))
            return JsonOk(LicenseServerClient.ApiResult.FailMsg($"Branch code must be {serverLoc} (same as server)."));

        // The license must have an expiry date, must not be cloud-blocked, and must pass
        // IsLicenseActive with the usage days and trusted date.
        if (!config.LicenseValidUntil.HasValue || config.LicenseCloudBlocked ||
            !LicenseKeyService.IsLicenseActive(config.LicenseValidUntil, config.LicenseUsageDays, config.LicenseTrustedDate))
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg(
                $"Server license expired {config.LicenseValidUntil:dd-MM-yyyy}. Renew on server PC."));
        }

        // A slot limit outside 1..99 defaults to 3. For example, 0 gives 3 slots and 5 gives 5.
        var slots = config.LicenseMaxCounters < 1 || config.LicenseMaxCounters > 99
            ? 3
            : config.LicenseMaxCounters;

        // A MAC already on record reactivates without using a slot, even when the limit has been
        // reached. Only its counter name can change.
        var existing = db.LanCounterDevices.FirstOrDefault(x => x.Mac == mac);
        if (existing != null)
        {
            if (!string.IsNullOrWhiteSpace(request.CounterName))
                existing.CounterName = request.CounterName.Trim();
            db.SaveChanges();
            // EnsureServerCounter supplies the counter record whose invoice code, id and name go
            // back in the reply.
            var counter = CounterSaleService.EnsureServerCounter(db, request.CounterName, request.Name);
            return JsonOk(ActivateOk(config, counter,
                $"Counter already registered ({existing.CounterName ?? mac}). Invoice code {counter.InvoiceCode}."));
        }

        // The count covers every registered device. For example, with 3 slots and 2 devices the
        // new one is added and the message shows 3/3, and a fourth is refused.
        var used = db.LanCounterDevices.Count();
        if (used >= slots)
        {
            return JsonOk(LicenseServerClient.ApiResult.FailMsg(
                $"Counter limit reached ({slots}). Ask license admin to increase counters for branch {serverLoc}."));
        }

        db.LanCounterDevices.Add(new LanCounterDevice
        {
            Mac = mac,
            CounterName = string.IsNullOrWhiteSpace(request.CounterName) ? request.Name?.Trim() : request.CounterName.Trim(),
            RegisteredAt = DateTime.UtcNow
        });
        db.SaveChanges();

        var server = CounterSaleService.EnsureServerCounter(db, request.CounterName, request.Name);
        return JsonOk(ActivateOk(config, server,
            $"Counter allowed on LAN ({used + 1}/{slots}). Invoice code {server.InvoiceCode}."));
    }

    /// <summary>
    /// Keeps only digit characters. For example, "+1 (555) 010" gives "1555010".
    /// </summary>
    private static string LicenseDigits(string mobile)
        => new string(mobile.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Upper-cases the code, keeps letters, digits, '-' and '_', caps the length at 20 characters,
    /// and maps an empty result to "MAIN". For example, " br 01/a " gives "BR01A".
    /// </summary>
    private static string NormalizeLocationCode(string? code)
    {
        var s = (code ?? "").Trim().ToUpperInvariant();
        s = new string(s.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        return s.Length == 0 ? "MAIN" : s[..Math.Min(s.Length, 20)];
    }

    /// <summary>
    /// Returns null for a blank body. Otherwise it trims, removes a leading BOM and keeps the span
    /// from the first '{' to the last '}', so "x{...}y" becomes "{...}". Text without such a brace
    /// pair is returned trimmed.
    /// </summary>
    private static string? NormalizeActivateBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;
        body = body.Trim().TrimStart('\uFEFF');
        var start = body.IndexOf('{');
        var end = body.LastIndexOf('}');
        if (start >= 0 && end > start)
            body = body[start..(end + 1)];
        return body;
    }

    /// <summary>
    /// Tries typed deserialization first. If that throws or finds no mobile, it falls back to a
    /// JsonDocument scan. Returns null when no mobile is found or the JSON cannot be parsed.
    /// </summary>
    private static CounterActivateRequest? ParseActivateRequest(string bodyJson)
    {
        bodyJson = NormalizeActivateBody(bodyJson) ?? "";
        if (bodyJson.Length == 0)
            return null;

        try
        {
            var typed = JsonSerializer.Deserialize<CounterActivateRequest>(bodyJson, Json);
            if (typed != null && !string.IsNullOrWhiteSpace(typed.Mobile))
                return typed;
        }
        catch
        {
            /* fallback below */
        }

        try
        {
            using var doc = JsonDocument.Parse(bodyJson);
            var root = doc.RootElement;
            // Tries the given names in order and returns the first property matching one of them,
            // ignoring case. The first match decides: a string gives its value, a number gives its
            // raw text so a numeric mobile still works, and any other kind gives null.
            string? Get(params string[] names)
            {
                foreach (var name in names)
                {
                    foreach (var prop in root.EnumerateObject())
                    {
                        if (!string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                            continue;
                        return prop.Value.ValueKind switch
                        {
                            JsonValueKind.String => prop.Value.GetString(),
                            JsonValueKind.Number => prop.Value.GetRawText(),
                            _ => null
                        };
                    }
                }
                return null;
            }

            var mobile = Get("mobile", "Mobile", "licenseMobile");
            if (string.IsNullOrWhiteSpace(mobile))
                return null;
            return new CounterActivateRequest
            {
                Mobile = mobile,
                Mac = Get("mac", "Mac"),
                Name = Get("name", "Name"),
                CounterName = Get("counterName", "CounterName"),
                LocationCode = Get("locationCode", "LocationCode")
            };
        }
        catch
        {
            return null;
        }
    }

    private static string JsonOk(object obj) => JsonSerializer.Serialize(obj, Json);

    /// <summary>
    /// The success reply carries the server's key and expiry. ActivateCounterCore checks that
    /// LicenseValidUntil has a value before this is called.
    /// </summary>
    private static object ActivateOk(AppConfiguration config, POS.Core.Entities.Counter counter, string message)
        => new
        {
            success = true,
            key = config.LicenseKey,
            validUntil = config.LicenseValidUntil!.Value,
            message,
            invoiceCode = counter.InvoiceCode,
            counterId = counter.CounterId,
            counterName = counter.CounterName
        };

    /// <summary>
    /// The shape of the activate body. Its properties bind case-insensitively through the shared
    /// options.
    /// </summary>
    private sealed class CounterActivateRequest
    {
        public string? Mobile { get; set; }
        public string? Mac { get; set; }
        public string? Name { get; set; }
        public string? CounterName { get; set; }
        public string? LocationCode { get; set; }
    }
}
