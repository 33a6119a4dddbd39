/*
 * Sends license registration, verification, payment, login, password-reset, status and SMS-queue
 * requests to a configurable HTTP server and turns each JSON reply into an ApiResult. Every POST
 * helper goes through Post, which checks BlockCloudLicenseCalls first, then builds a fresh client,
 * sends the body as JSON and blocks until the reply arrives. Transport, HTTP-status and parse
 * failures come back as an ApiResult with Reached false and only a Message. PaymentInfoOrNull
 * fetches payment details with a GET and reduces any failure to null.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace POS.Data.Services;

/// <summary>Cloud license + SMS queue calls on the license server.</summary>
public static class LicenseServerClient
{
    /// <summary>Set from app Configuration — Counter uses the shop LAN server, not the cloud license server.</summary>
    public static bool BlockCloudLicenseCalls { get; set; }

    public const string DefaultLicenseServer = "https://license-server.example";

    /// <summary>
    /// Read on every access, so a change to the environment variable applies to the next call.
    /// </summary>
    public static string BaseUrl =>
        Environment.GetEnvironmentVariable("POS_LICENSE_URL") ?? DefaultLicenseServer;

    /// <summary>
    /// Case-insensitive matching lets camelCase fields in the server reply fill the PascalCase
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Filled by deserializing the server reply, so any field the server omits keeps its default of
    /// false, null or 0.
    /// </summary>
    public sealed class ApiResult
    {
        public static ApiResult FailMsg(string message) =>
            new() { Reached = true, Success = false, Message = message };

        /// <summary>
        /// Only the date part is kept, so a time of day is dropped and midnight of that same day is
        /// stored.
        /// </summary>
        public static ApiResult OkMsg(string key, DateTime validUntil, string message) =>
            new()
            {
                Reached = true,
                Success = true,
                Key = key,
                ValidUntil = validUntil.Date,
                Message = message
            };

        /// <summary>
        /// Set by the factories and by Post after a reply parses; Post's error paths leave it
        /// false, which separates an unreachable or misbehaving server from a refusal the server
        /// sent.
        /// </summary>
        public bool Reached { get; set; }
        public bool Success { get; set; }
        public bool Locked { get; set; }
        public bool Pending { get; set; }
        public DateTime? ValidUntil { get; set; }
        public string? Message { get; set; }
        public string? Key { get; set; }
        public string? Status { get; set; }
        public string? ShopName { get; set; }
        public string? PaymentStatus { get; set; }
        public bool OnlineSyncEnabled { get; set; }
        public int? LocationId { get; set; }
        public string? LocationCode { get; set; }
        public string? LocationName { get; set; }
        public int MaxCounters { get; set; }
    }

    public static ApiResult Register(string name, string mobile, string mac, string mode) =>
        Post("api/license/register", new { name, mobile, mac, mode, ts = DateTime.UtcNow });

    public static ApiResult Verify(string mobile, string key, string mac, string mode, string? locationCode = null, string? locationName = null) =>
        Post("api/license/verify", new { mobile, key, mac, mode, locationCode, locationName });

    public static ApiResult SubmitPayment(string mobile, string trxId, string senderBkash, string mac, string period = "Month", decimal amount = 0) =>
        Post("api/license/payment", new { mobile, trxId, senderBkash, mac, period, amount });

    public static ApiResult LoginPing(string mobile, string key, string userName, string locationCode) =>
        Post("api/license/login-ping", new { mobile, key, userName, locationCode });

    public static ApiResult PasswordReset(string mobile, string key, string mac, string userName, string action) =>
        Post("api/license/password-reset", new { mobile, key, mac, userName, action });

    public static ApiResult Status(string mobile, string mac) =>
        Post("api/license/status", new { mobile, mac });

    public static ApiResult EnqueueSms(string shopMobile, string phone, string message, string refType, string refId) =>
        Post("api/sms/enqueue", new
        {
            login = shopMobile,
            phone,
            message,
            refType,
            refId
        });

    public sealed class PaymentInfo
    {
        public string BkashNumber { get; set; } = "";
        public string Note { get; set; } = "";
        public string? QrPngBase64 { get; set; }
        public int MonthFee { get; set; }
        public int YearFee { get; set; }
    }

    public static PaymentInfo? PaymentInfoOrNull()
    {
        // A timeout, connection failure, non-success status or unreadable JSON all throw here and
        // become null.
        try
        {
            using var http = Create();
            return http.GetFromJsonAsync<PaymentInfo>("api/license/payment-info", Json).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// TrimEnd plus "/" leaves exactly one trailing slash, so a base ending in /app resolves
    /// "api/license/status" to /app/api/license/status instead of replacing the app segment.
    /// </summary>
    private static HttpClient Create() =>
        new()
        {
            BaseAddress = new Uri(BaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(8)
        };

    private static ApiResult Post(string url, object body)
    {
        // Checked before any network use, so a blocked call returns Reached true with this message
        // and sends nothing.
        if (BlockCloudLicenseCalls)
            return ApiResult.FailMsg(
                "Counter PC uses the shop server on LAN for Activate — not license-server.example. Use Activate on this screen (ensure Configuration = Counter + server IP).");

        try
        {
            using var http = Create();
            var res = http.PostAsJsonAsync(url, body).GetAwaiter().GetResult();
            var raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            // A non-success status returns without parsing the body, since it may be an error
            // page.
            if (!res.IsSuccessStatusCode)
            {
                return new ApiResult
                {
                    Message =
                        $"License server HTTP {(int)res.StatusCode}. Publish LICENSE-ADMIN — {BaseUrl} is another website now."
                };
            }

            try
            {
                // A body of literal null deserializes to null, which is replaced by an object
                // carrying a message; it is still marked Reached.
                var parsed = JsonSerializer.Deserialize<ApiResult>(raw, Json)
                             ?? new ApiResult { Message = "Empty response from license server." };
                parsed.Reached = true;
                return parsed;
            }
            catch (JsonException ex) when (raw.TrimStart().StartsWith('{'))
            {
                return new ApiResult
                {
                    Message = $"License server reply could not be read ({url}): {ex.Message}"
                };
            }
            catch
            {
                return new ApiResult
                {
                    Message = $"{BaseUrl} is not the license admin. Publish LICENSE-ADMIN on a new path or subdomain."
                };
            }
        }
        catch (Exception ex)
        {
            return new ApiResult
            {
                Message = $"Cannot reach license server ({BaseUrl}). {ex.GetBaseException().Message}"
            };
        }
    }
}
