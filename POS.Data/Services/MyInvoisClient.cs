using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using POS.Core.Entities;

namespace POS.Data.Services;

/// <summary>LHDN MyInvois API calls: OAuth token, TIN check and document submission.</summary>
public static class MyInvoisClient
{
    public const string SandboxHost = "https://preprod-api.myinvois.hasil.gov.my";
    public const string LiveHost = "https://api.myinvois.hasil.gov.my";

    /// <summary>
    /// POS_MYINVOIS_URL (read on every call) points the client at another host, e.g. the local
    /// stand-in; without it the Sandbox flag picks LHDN's pre-production or live host.
    /// </summary>
    public static string BaseUrl(bool sandbox) =>
        Environment.GetEnvironmentVariable("POS_MYINVOIS_URL") is { Length: > 0 } url
            ? url
            : sandbox ? SandboxHost : LiveHost;

    public sealed class Result
    {
        public bool Success { get; set; }
        /// <summary>LHDN answered and refused the document; false with Success false means it was not reached or not read.</summary>
        public bool Rejected { get; set; }
        public string? Uuid { get; set; }
        public string? Message { get; set; }

        /// <summary>
        /// Success and Rejected both stay false, which Submit's callers treat as retryable.
        /// </summary>
        public static Result Fail(string message) => new() { Message = message };
    }

    // Tokens live about an hour and LHDN limits logins per client, so one is reused per
    // host + client until shortly before it expires.
    private static readonly Dictionary<string, (string Token, DateTime ExpiresAt)> Tokens = new();

    public static Result TestConnection(string clientId, string? secret, bool sandbox, string? tin = null, string? brn = null)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            return Result.Fail("Enter the LHDN Client ID.");

        var host = BaseUrl(sandbox);
        try
        {
            using var http = Create(host);
            // The test always logs in anew, so a kept token cannot hide a changed secret. The new
            // token is still kept for Submit, which uses the same trimmed key.
            var (token, error) = GetToken(http, host, clientId.Trim(), (secret ?? "").Trim(), fresh: true);
            if (token == null) return Result.Fail(error!);

            // The TIN check needs the ID it was registered with; LHDN takes the BRN for a business.
            if (string.IsNullOrWhiteSpace(tin) || string.IsNullOrWhiteSpace(brn))
                return new Result { Success = true, Message = $"Connected to LHDN MyInvois ({host})." };

            // TIN and BRN are escaped because they go into the path and query.
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"api/v1.0/taxpayer/validate/{Uri.EscapeDataString(tin.Trim())}?idType=BRN&idValue={Uri.EscapeDataString(brn.Trim())}");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = http.SendAsync(req).GetAwaiter().GetResult();

            if (res.IsSuccessStatusCode)
                return new Result { Success = true, Message = $"Connected to LHDN MyInvois ({host}). TIN {tin.Trim()} is valid." };
            if (res.StatusCode == HttpStatusCode.NotFound)
                return Result.Fail($"Connected, but LHDN does not know TIN {tin.Trim()} with BRN {brn.Trim()}.");
            return Result.Fail($"Connected, but the TIN check failed: {ErrorText(res)}");
        }
        catch (Exception ex)
        {
            // The innermost message, e.g. the socket error under an HttpRequestException. The
            // 20-second timeout also ends up here.
            return Result.Fail($"Cannot reach LHDN MyInvois ({host}). {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Submits the row's UBL payload as one document. Success carries the LHDN UUID; Rejected is
    /// set only when LHDN returned the document under rejectedDocuments. Anything else (no
    /// network, refused login, HTTP error, unreadable reply) is a plain failure, to be retried.
    /// </summary>
    public static Result Submit(AppConfiguration config, EInvoiceQueue item)
    {
        if (string.IsNullOrWhiteSpace(config.EinvoiceClientId) || string.IsNullOrWhiteSpace(config.EinvoiceClientSecret))
            return Result.Fail("LHDN Client ID and Client Secret are not set.");
        if (string.IsNullOrWhiteSpace(item.PayloadJson))
            return Result.Fail("No e-invoice payload for " + item.InvoiceNo + ".");

        // The base64 document and its SHA-256 hash come from the same UTF-8 bytes. Hashing a
        // differently encoded copy would not match what is sent.
        var bytes = Encoding.UTF8.GetBytes(item.PayloadJson);
        var body = new
        {
            documents = new[]
            {
                new
                {
                    format = "JSON",
                    document = Convert.ToBase64String(bytes),
                    documentHash = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                    codeNumber = item.InvoiceNo
                }
            }
        };

        var host = BaseUrl(config.EinvoiceSandbox);
        // Trimmed the same way as in TestConnection, so both share one token entry per host.
        var clientId = config.EinvoiceClientId.Trim();
        var secret = config.EinvoiceClientSecret.Trim();
        try
        {
            using var http = Create(host);
            // A kept token the server no longer takes (401) is dropped and a new one fetched once.
            for (var attempt = 0; ; attempt++)
            {
                var (token, error) = GetToken(http, host, clientId, secret, fresh: attempt > 0);
                if (token == null) return Result.Fail(error!);

                // The request is built anew on each pass because an HttpRequestMessage cannot be
                // sent twice. The body is shared, so a retry sends the same document and hash.
                using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1.0/documentsubmissions/")
                {
                    Content = JsonContent.Create(body)
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var res = http.SendAsync(req).GetAwaiter().GetResult();

                if (res.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                    continue;
                if (!res.IsSuccessStatusCode)
                    return Result.Fail("LHDN submission failed: " + ErrorText(res));

                // A 2xx reply can still list the document as rejected; ReadSubmission decides.
                return ReadSubmission(res.Content.ReadAsStringAsync().GetAwaiter().GetResult(), item.InvoiceNo);
            }
        }
        catch (Exception ex)
        {
            return Result.Fail($"Cannot reach LHDN MyInvois ({host}). {ex.GetBaseException().Message}");
        }
    }

    private static Result ReadSubmission(string raw, string invoiceNo)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (root.TryGetProperty("acceptedDocuments", out var accepted) && accepted.ValueKind == JsonValueKind.Array)
            {
                foreach (var a in accepted.EnumerateArray())
                {
                    // An entry without a string invoiceCodeNumber counts as this invoice, since
                    // the request carries one document. Accepted entries with a blank uuid are
                    // skipped.
                    if (Text(a, "invoiceCodeNumber") is { } code && code != invoiceNo) continue;
                    var uuid = Text(a, "uuid");
                    if (!string.IsNullOrWhiteSpace(uuid))
                        return new Result { Success = true, Uuid = uuid };
                }
            }

            if (root.TryGetProperty("rejectedDocuments", out var rejected) && rejected.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in rejected.EnumerateArray())
                {
                    if (Text(r, "invoiceCodeNumber") is { } code && code != invoiceNo) continue;
                    return new Result
                    {
                        Rejected = true,
                        Message = "Rejected by LHDN: " +
                                  (r.TryGetProperty("error", out var err) ? DescribeError(err) : "no reason given.")
                    };
                }
            }

            // Neither list names the invoice, so this stays a plain failure (not Rejected) and is
            // retried.
            return Result.Fail("LHDN reply did not list invoice " + invoiceNo + ".");
        }
        catch (JsonException)
        {
            return Result.Fail("LHDN reply could not be read.");
        }
    }

    /// <summary>"message (code) — detail; detail", from an LHDN error object.</summary>
    private static string DescribeError(JsonElement error)
    {
        // A non-object error, such as a plain string, is shown as it stands.
        // {"message":"Invalid","details":[{"code":"A"},"B"]} gives "Invalid — A; B".
        if (error.ValueKind != JsonValueKind.Object) return error.ToString();

        var text = Text(error, "message") ?? Text(error, "code") ?? "error";
        if (error.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Array)
        {
            var parts = details.EnumerateArray()
                .Select(d => d.ValueKind == JsonValueKind.Object ? Text(d, "message") ?? Text(d, "code") : d.ToString())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            if (parts.Count > 0) text += " — " + string.Join("; ", parts);
        }
        return text;
    }

    private static (string? Token, string? Error) GetToken(HttpClient http, string host, string clientId, string secret, bool fresh)
    {
        // The secret is part of the key, so a changed secret never reuses a token fetched with the
        // old one.
        var key = host + "|" + clientId + "|" + secret;
        // The lock covers only the dictionary, not the login. Two callers may both log in, and the
        // later write wins.
        lock (Tokens)
        {
            if (!fresh && Tokens.TryGetValue(key, out var kept) && kept.ExpiresAt > DateTime.UtcNow)
                return (kept.Token, null);
            // Dropped before logging in, so a failed login leaves no token behind for this key.
            Tokens.Remove(key);
        }

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["client_secret"] = secret,
            ["grant_type"] = "client_credentials",
            ["scope"] = "InvoicingAPI"
        });
        using var res = http.PostAsync("connect/token", form).GetAwaiter().GetResult();
        if (!res.IsSuccessStatusCode)
        {
            // Token endpoints answer bad credentials with 400 (e.g. invalid_client) or 401. Other
            // codes are reported as a general login failure.
            return (null, res.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                ? "LHDN refused the Client ID / Client Secret: " + ErrorText(res)
                : "LHDN login failed: " + ErrorText(res));
        }

        try
        {
            using var doc = JsonDocument.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var token = Text(doc.RootElement, "access_token");
            if (string.IsNullOrWhiteSpace(token))
                return (null, "LHDN login reply had no access token.");

            // A missing or non-integer expires_in counts as 3600. The token is kept until 60 s
            // early, so 3600 gives 3540 s of reuse. Anything under 60 stores an entry that is
            // already expired and never reused.
            var seconds = doc.RootElement.TryGetProperty("expires_in", out var exp) && exp.TryGetInt32(out var s) ? s : 3600;
            lock (Tokens)
                Tokens[key] = (token, DateTime.UtcNow.AddSeconds(Math.Max(0, seconds - 60)));
            return (token, null);
        }
        catch (JsonException)
        {
            return (null, "LHDN login reply could not be read.");
        }
    }

    /// <summary>"HTTP 400 invalid_client" or "HTTP 400: message", from an OAuth or LHDN error body.</summary>
    private static string ErrorText(HttpResponseMessage res)
    {
        var status = $"HTTP {(int)res.StatusCode}";
        var raw = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // OAuth errors carry "error" as a string plus error_description, giving "HTTP 400
                // invalid_client (...)". LHDN API errors carry it as an object.
                if (root.TryGetProperty("error", out var err))
                {
                    return err.ValueKind == JsonValueKind.String
                        ? $"{status} {err.GetString()}" + (Text(root, "error_description") is { } d ? $" ({d})" : "")
                        : $"{status}: {DescribeError(err)}";
                }
                if (Text(root, "message") is { } m) return $"{status}: {m}";
            }
        }
        catch (JsonException)
        {
            // not JSON: status only
        }
        // A non-JSON body or an unrecognised shape gives e.g. "HTTP 502.".
        return status + ".";
    }

    /// <summary>
    /// Null for a missing property, a non-string value or a non-object element, so numeric codes
    /// are ignored.
    /// </summary>
    private static string? Text(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>A new client per call; the trailing slash lets relative paths append to the host.</summary>
    private static HttpClient Create(string host) =>
        new()
        {
            BaseAddress = new Uri(host.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(20)
        };
}
