// Stand-in for the LHDN MyInvois API, for tests and local runs; not the real service.
// It offers the three calls the POS client makes: OAuth client-credentials token, taxpayer TIN
// check and document submission, with a small set of document checks. State is kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MyInvoisStub;

public static class MyInvoisStubServer
{
    private const int TokenSeconds = 3600;

    /// <summary>
    /// Starts the stand-in on <paramref name="url"/> (loopback only, e.g. http://127.0.0.1:5081;
    /// port 0 picks a free port, read it from app.Urls) and returns the running app. Only the
    /// given client id / secret pair gets a token. Stop it with StopAsync / DisposeAsync.
    /// </summary>
    public static WebApplication Start(string url, string clientId, string clientSecret)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            throw new ArgumentException("The MyInvois stand-in binds to loopback only, e.g. http://127.0.0.1:5081.", nameof(url));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(MyInvoisStubServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var app = builder.Build();
        var tokens = new ConcurrentDictionary<string, DateTime>();

        app.MapPost("/connect/token", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType)
                return OAuthError(400, "invalid_request", "Form-encoded body expected.");
            var form = await req.ReadFormAsync();

            if (form["grant_type"] != "client_credentials")
                return OAuthError(400, "unsupported_grant_type", "Only client_credentials is supported.");
            if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                return OAuthError(400, "invalid_request", "client_id and client_secret are required.");
            if (form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return OAuthError(400, "invalid_client", null);
            var scope = form["scope"].ToString();
            if (scope.Length > 0 && scope != "InvoicingAPI")
                return OAuthError(400, "invalid_scope", null);

            var token = NewId(40);
            tokens[token] = DateTime.UtcNow.AddSeconds(TokenSeconds);
            return Results.Json(new
            {
                access_token = token,
                expires_in = TokenSeconds,
                token_type = "Bearer",
                scope = "InvoicingAPI"
            });
        });

        app.MapGet("/api/v1.0/taxpayer/validate/{tin}", (HttpRequest req, string tin, string? idType, string? idValue) =>
        {
            if (!Authorized(req, tokens)) return Results.Unauthorized();

            if (idType is not ("NRIC" or "PASSPORT" or "BRN" or "ARMY") || string.IsNullOrWhiteSpace(idValue))
                return ApiError(400, "BadArgument", "idType (NRIC, PASSPORT, BRN, ARMY) and idValue are required.");

            // The TIN is checked only for its form and idValue only for being non-blank, whereas
            // the real MyInvois validation answers from its taxpayer register for the given TIN
            // and ID pair, so a made-up TIN of the right form passes here.
            return KnownTin(tin) ? Results.Ok() : Results.NotFound();
        });

        app.MapPost("/api/v1.0/documentsubmissions", async (HttpRequest req) =>
        {
            if (!Authorized(req, tokens)) return Results.Unauthorized();

            List<JsonElement> documents;
            try
            {
                using var body = await JsonDocument.ParseAsync(req.Body);
                if (!body.RootElement.TryGetProperty("documents", out var docs) ||
                    docs.ValueKind != JsonValueKind.Array || docs.GetArrayLength() == 0)
                    return ApiError(400, "BadStructure", "documents is required and may not be empty.");
                // Only the number of documents is limited here. The real API also refuses a
                // submission larger than 5 MB or a single document larger than 300 KB, which this
                // stub accepts.
                if (docs.GetArrayLength() > 100)
                    return ApiError(400, "MaximumSizeExceeded", "At most 100 documents per submission.");
                documents = docs.EnumerateArray().Select(x => x.Clone()).ToList();
            }
            catch (JsonException)
            {
                return ApiError(400, "BadStructure", "The submission body is not JSON.");
            }

            var accepted = new List<object>();
            var rejected = new List<object>();
            foreach (var d in documents)
            {
                var codeNumber = Str(d, "codeNumber") ?? "";
                var problems = CheckDocument(d, codeNumber);
                if (problems.Count == 0)
                {
                    // A document counts as accepted here once it passes these checks. The real
                    // service validates accepted documents afterwards and can still mark one
                    // invalid, but this stub keeps no later status for any document.
                    accepted.Add(new { uuid = NewId(26), invoiceCodeNumber = codeNumber });
                    continue;
                }

                rejected.Add(new
                {
                    invoiceCodeNumber = codeNumber,
                    error = new
                    {
                        code = "ValidationError",
                        message = "Validation error",
                        target = codeNumber,
                        details = problems.Select(p => new { code = "InvalidDocument", message = p.Message, target = codeNumber, propertyPath = p.Path })
                    }
                });
            }

            return Results.Json(new { submissionUid = NewId(26), acceptedDocuments = accepted, rejectedDocuments = rejected },
                statusCode: StatusCodes.Status202Accepted);
        });

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    /// <summary>Problems that make LHDN refuse the document; empty when it is accepted.</summary>
    private static List<(string Message, string? Path)> CheckDocument(JsonElement d, string codeNumber)
    {
        var problems = new List<(string, string?)>();
        if (string.IsNullOrWhiteSpace(codeNumber))
            problems.Add(("codeNumber is missing.", "codeNumber"));

        if (!string.Equals(Str(d, "format"), "JSON", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(("Only JSON documents are read by this stand-in.", "format"));
            return problems;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(Str(d, "document") ?? "");
        }
        catch (FormatException)
        {
            problems.Add(("document is not valid base64.", "document"));
            return problems;
        }
        if (bytes.Length == 0)
        {
            problems.Add(("document is empty.", "document"));
            return problems;
        }

        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (!string.Equals(hash, Str(d, "documentHash"), StringComparison.OrdinalIgnoreCase))
        {
            problems.Add(("documentHash does not match the SHA-256 of the document.", "documentHash"));
            return problems;
        }

        JsonDocument ubl;
        try
        {
            ubl = JsonDocument.Parse(bytes);
        }
        catch (JsonException)
        {
            problems.Add(("document is not JSON.", "document"));
            return problems;
        }

        using (ubl)
        {
            // No digital signature is read or checked here, unlike the real service, which checks
            // the signature of signed (version 1.1) documents.
            if (First(ubl.RootElement, "Invoice") is not { } inv)
            {
                problems.Add(("Invoice element is missing.", "Invoice"));
                return problems;
            }

            var invoiceNo = Value(inv, "ID");
            if (string.IsNullOrWhiteSpace(invoiceNo))
                problems.Add(("Invoice number (ID) is missing.", "Invoice.ID"));

            var sellerTin = First(First(inv, "AccountingSupplierParty"), "Party") is { } party &&
                            party.TryGetProperty("PartyIdentification", out var ids) && ids.ValueKind == JsonValueKind.Array
                ? ids.EnumerateArray()
                    .Select(x => First(x, "ID"))
                    .Where(x => x is { } id && Str(id, "schemeID") == "TIN")
                    .Select(x => Str(x!.Value, "_"))
                    .FirstOrDefault()
                : null;
            if (string.IsNullOrWhiteSpace(sellerTin))
                problems.Add(("Seller TIN is missing.", "Invoice.AccountingSupplierParty.Party.PartyIdentification"));
            else if (!KnownTin(sellerTin))
                problems.Add(($"Seller TIN \"{sellerTin}\" is not a registered taxpayer, check the TIN.", "Invoice.AccountingSupplierParty.Party.PartyIdentification"));

            var lines = inv.TryGetProperty("InvoiceLine", out var l) && l.ValueKind == JsonValueKind.Array
                ? l.EnumerateArray().ToList()
                : [];
            if (lines.Count == 0)
            {
                problems.Add(("Invoice lines are missing.", "Invoice.InvoiceLine"));
                return problems;
            }

            CheckTotals(inv, lines, problems);
        }
        return problems;
    }

    /// <summary>Lines, discounts, charges, tax, rounding and payable must add up (to the cent).</summary>
    private static void CheckTotals(JsonElement inv, List<JsonElement> lines, List<(string, string?)> problems)
    {
        const string at = "Invoice.LegalMonetaryTotal";
        var totals = First(inv, "LegalMonetaryTotal");
        var lineExt = Amount(totals, "LineExtensionAmount");
        var taxExcl = Amount(totals, "TaxExclusiveAmount");
        var taxIncl = Amount(totals, "TaxInclusiveAmount");
        var payable = Amount(totals, "PayableAmount");
        if (lineExt is null || taxExcl is null || taxIncl is null || payable is null)
        {
            problems.Add(("LegalMonetaryTotal needs LineExtensionAmount, TaxExclusiveAmount, TaxInclusiveAmount and PayableAmount.", at));
            return;
        }
        var allowance = Amount(totals, "AllowanceTotalAmount") ?? 0m;
        var charge = Amount(totals, "ChargeTotalAmount") ?? 0m;
        var rounding = Amount(totals, "PayableRoundingAmount") ?? 0m;
        var tax = TaxOf(inv);

        var lineAmounts = lines.Select(x => Amount(x, "LineExtensionAmount")).ToList();
        if (lineAmounts.Any(x => x is null))
            problems.Add(("Every invoice line needs a LineExtensionAmount.", "Invoice.InvoiceLine.LineExtensionAmount"));
        else if (Differ(lineAmounts.Sum(x => x!.Value), lineExt.Value))
            problems.Add(($"Line amounts add up to {lineAmounts.Sum(x => x!.Value)}, not LineExtensionAmount {lineExt}.", at + ".LineExtensionAmount"));

        if (Differ(lineExt.Value - allowance + charge, taxExcl.Value))
            problems.Add(($"LineExtensionAmount - AllowanceTotalAmount + ChargeTotalAmount is {lineExt - allowance + charge}, not TaxExclusiveAmount {taxExcl}.", at + ".TaxExclusiveAmount"));
        if (Differ(taxExcl.Value + tax, taxIncl.Value))
            problems.Add(($"TaxExclusiveAmount + tax {tax} is {taxExcl + tax}, not TaxInclusiveAmount {taxIncl}.", at + ".TaxInclusiveAmount"));
        if (Differ(taxIncl.Value + rounding, payable.Value))
            problems.Add(($"TaxInclusiveAmount + PayableRoundingAmount is {taxIncl + rounding}, not PayableAmount {payable}.", at + ".PayableAmount"));

        // When every line carries its own tax, the line taxes must add up to the invoice tax.
        if (lines.All(x => x.TryGetProperty("TaxTotal", out _)))
        {
            var lineTax = lines.Sum(TaxOf);
            if (Differ(lineTax, tax))
                problems.Add(($"Line taxes add up to {lineTax}, not the invoice tax {tax}.", "Invoice.InvoiceLine.TaxTotal"));
        }
    }

    /// <summary>
    /// The stand-in has no taxpayer register: a TIN of the usual LHDN form (letter prefix and
    /// digits, e.g. C25845632020 or IG12345678901) is taken as registered, on the TIN check and
    /// for a document's seller.
    /// </summary>
    private static bool KnownTin(string tin) => Regex.IsMatch(tin, "^[A-Z]{1,2}[0-9]{8,13}$");

    private static bool Differ(decimal a, decimal b) => Math.Abs(a - b) >= 0.005m;

    private static decimal TaxOf(JsonElement e) =>
        e.TryGetProperty("TaxTotal", out var t) && t.ValueKind == JsonValueKind.Array
            ? t.EnumerateArray().Sum(x => Amount(x, "TaxAmount") ?? 0m)
            : 0m;

    /// <summary>The first object of a UBL-JSON array property, e.g. Invoice[0].</summary>
    private static JsonElement? First(JsonElement? e, string name) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var a) &&
        a.ValueKind == JsonValueKind.Array && a.GetArrayLength() > 0 && a[0].ValueKind == JsonValueKind.Object
            ? a[0]
            : null;

    /// <summary>The "_" value of a UBL-JSON element as text, e.g. ID[0]._.</summary>
    private static string? Value(JsonElement e, string name) =>
        First(e, name) is { } v && v.TryGetProperty("_", out var x)
            ? x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString()
            : null;

    private static decimal? Amount(JsonElement? e, string name)
    {
        if (e is not { } o || First(o, name) is not { } v || !v.TryGetProperty("_", out var x)) return null;
        if (x.ValueKind == JsonValueKind.Number && x.TryGetDecimal(out var n)) return n;
        return x.ValueKind == JsonValueKind.String &&
               decimal.TryParse(x.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var s)
            ? s
            : null;
    }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static bool Authorized(HttpRequest req, ConcurrentDictionary<string, DateTime> tokens)
    {
        var header = req.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
               tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var expires) &&
               expires > DateTime.UtcNow;
    }

    private static IResult OAuthError(int status, string error, string? description) =>
        Results.Json(description == null ? new { error } : (object)new { error, error_description = description }, statusCode: status);

    private static IResult ApiError(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    /// <summary>Upper-case letters and digits, like LHDN's document and submission ids.</summary>
    private static string NewId(int length)
    {
        const string chars = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sb = new StringBuilder(length);
        for (var i = 0; i < length; i++)
            sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
        return sb.ToString();
    }
}
