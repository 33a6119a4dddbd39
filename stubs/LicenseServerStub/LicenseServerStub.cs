// Stand-in for the licence/SMS/cloud-sync server, for tests and local runs; not the real service.
// Written only from what LicenseServerClient and SyncServerClient send and read.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PosStubs;

/// <summary>
/// In a test: <c>using var app = LicenseServerStub.Start("http://127.0.0.1:0");</c>, then set
/// POS_LICENSE_URL to <c>app.Urls.First()</c> (the bound port). The stores are in app.Services
/// (<see cref="SmsQueue"/>, <see cref="CloudStore"/>). Stop with <c>app.StopAsync()</c> / Dispose.
/// </summary>
public static class LicenseServerStub
{
    public const string Refusal =
        "Stand-in licence server: licences are not issued, verified or renewed here (not the real service).";

    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    public static WebApplication Start(string url, string? syncStoreFile = null)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            throw new ArgumentException("The stand-in binds to loopback only (127.0.0.1, ::1 or localhost): " + url, nameof(url));

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(LicenseServerStub).Assembly.GetName().Name,
            // No file watchers: tests may start many instances.
            Args = ["--hostBuilder:reloadConfigOnChange=false"],
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Kestrel sends the Date header on every response (OnlineDateClient reads it).
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 100L * 1024 * 1024);
        builder.Services.AddSingleton(new SmsQueue());
        builder.Services.AddSingleton(new CloudStore(syncStoreFile));

        var app = builder.Build();
        app.Urls.Clear();
        app.Urls.Add(url);
        Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private static void Map(WebApplication app)
    {
        app.MapMethods("/", ["GET", "HEAD"], () => Results.Text("Stand-in for the licence/SMS/cloud-sync server (not the real service)."));

        // Licence: every call is answered "reached, success false"; no input makes a licence pass.
        // payment-info is read as PaymentInfo, so the refusal also goes into its note.
        app.MapGet("/api/license/payment-info", () => Results.Json(new
        {
            success = false,
            message = Refusal,
            onlineSyncEnabled = false,
            bkashNumber = "",
            note = Refusal,
            monthFee = 0,
            yearFee = 0,
        }));
        app.MapMethods("/api/license/{**path}", ["GET", "POST"], () => Results.Json(new
        {
            success = false,
            message = Refusal,
            onlineSyncEnabled = false,
        }));

        // Body: { login, phone, message, refType, refId }.
        app.MapPost("/api/sms/enqueue", async (HttpRequest req, SmsQueue sms) =>
        {
            var body = await ReadObject(req);
            if (body == null)
                return Answer(false, "Body is not a JSON object.");
            var phone = CloudStore.Text(body, "phone");
            var text = CloudStore.Text(body, "message");
            if (string.IsNullOrWhiteSpace(phone) || string.IsNullOrWhiteSpace(text))
                return Answer(false, "Phone and message are required.");
            var id = sms.Add(CloudStore.Text(body, "login"), phone, text,
                CloudStore.Text(body, "refType"), CloudStore.Text(body, "refId"));
            return Results.Json(new { success = true, message = $"SMS queued (#{id}).", id });
        });

        app.MapPost("/api/sync/push", async (HttpRequest req, CloudStore store) =>
        {
            var body = await ReadObject(req);
            if (body == null)
                return Answer(false, "Body is not a JSON object.");
            var (ok, message, uploadedAt, rows) = store.Push(body);
            return ok
                ? Results.Json(new { success = true, uploadedAt, rows })
                : Answer(false, message);
        });

        // Body: { licenseMobile, password, locationCode }.
        app.MapPost("/api/sync/restore", async (HttpRequest req, CloudStore store) =>
        {
            var body = await ReadObject(req);
            if (body == null)
                return Answer(false, "Body is not a JSON object.");
            return Results.Json(store.Restore(
                CloudStore.Text(body, "licenseMobile"),
                CloudStore.Text(body, "password"),
                CloudStore.Text(body, "locationCode")));
        });
    }

    private static IResult Answer(bool success, string message) => Results.Json(new { success, message });

    private static async Task<JsonObject?> ReadObject(HttpRequest req)
    {
        try
        {
            return await JsonNode.ParseAsync(req.Body, NodeOptions) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return null;
        }
    }
}
