// Stand-in for the licence/SMS/cloud-sync server, for tests and local runs; not the real service.
using System.Text.Json;
using System.Text.Json.Nodes;
using POS.Core.Security;

namespace PosStubs;

/// <summary>
/// Cloud copy of each shop (licence mobile + location code). Rows are kept as opaque JSON objects
/// per batch name and local id; only the users' log-in fields are read.
/// </summary>
public sealed class CloudStore
{
    /// <summary>Batch (list) names SyncService pushes and RestorePayload reads, with each row's id field.</summary>
    public static readonly IReadOnlyDictionary<string, string> Batches = new Dictionary<string, string>
    {
        ["users"] = "localUserId",
        ["categories"] = "localCategoryId",
        ["brands"] = "localId",
        ["units"] = "localId",
        ["counters"] = "localCounterId",
        ["customers"] = "localCustomerId",
        ["suppliers"] = "localSupplierId",
        ["items"] = "localItemId",
        ["purchases"] = "localPurchaseId",
        ["purchaseDetails"] = "localPurchaseDetailId",
        ["stockTransactions"] = "localTransactionId",
        ["sales"] = "localSaleId",
        ["saleDetails"] = "localSaleDetailId",
        ["saleReturns"] = "localSaleReturnId",
        ["saleReturnDetails"] = "localSaleReturnDetailId",
        ["purchaseReturns"] = "localPurchaseReturnId",
        ["purchaseReturnDetails"] = "localPurchaseReturnDetailId",
        ["itemBatches"] = "localItemBatchId",
        ["receipts"] = "localReceiptId",
        ["payments"] = "localPaymentId",
        ["tailorCategories"] = "localTailorCategoryId",
        ["tailorFields"] = "localTailorFieldId",
        ["tailorOptions"] = "localTailorOptionId",
        ["tailorOrders"] = "localTailorOrderId",
        ["tailorOrderValues"] = "localTailorOrderValueId",
        ["tailorOrderOptionFlags"] = "localTailorOrderOptionFlagId",
    };

    public sealed class Shop
    {
        public JsonObject? Company { get; set; }
        public Dictionary<string, SortedDictionary<long, JsonObject>> Rows { get; set; } = new();
        public DateTime? UploadedAt { get; set; }
    }

    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };

    private readonly object _gate = new();
    private readonly string? _file;
    private readonly Dictionary<string, Shop> _shops;

    /// <param name="file">When set, the store is loaded from and saved to this JSON file.</param>
    public CloudStore(string? file = null)
    {
        _file = file;
        _shops = file != null && File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Shop>>(File.ReadAllText(file), FileJson) ?? new()
            : new();
    }

    /// <summary>
    /// Body: { mobile, locationCode, adminUserName, password, deviceId, company?, &lt;batch&gt;: [rows]... }.
    /// A batch carrying users (SyncService's first, "master" batch) is checked against those users,
    /// which authorises a shop's first push; any other batch against the users stored for the shop.
    /// </summary>
    public (bool Ok, string Message, DateTime UploadedAt, int Rows) Push(JsonObject body)
    {
        var mobile = Text(body, "mobile")?.Trim();
        var location = Location(Text(body, "locationCode"));
        var userName = Text(body, "adminUserName");
        var password = Text(body, "password");
        if (string.IsNullOrWhiteSpace(mobile))
            return (false, "Licence mobile is missing.", default, 0);
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return (false, "Admin user name and password are required.", default, 0);

        // Read every batch first, so a bad row refuses the whole push.
        var incoming = new Dictionary<string, List<(long Id, JsonObject Row)>>();
        foreach (var (batch, idField) in Batches)
        {
            var node = body[batch];
            if (node == null)
                continue;
            if (node is not JsonArray array)
                return (false, $"'{batch}' must be a list.", default, 0);
            var rows = new List<(long, JsonObject)>();
            foreach (var item in array)
            {
                if (item is not JsonObject row || !TryGetId(row, idField, out var id))
                    return (false, $"Every '{batch}' row needs a numeric '{idField}'.", default, 0);
                rows.Add((id, row));
            }
            incoming[batch] = rows;
        }

        lock (_gate)
        {
            _shops.TryGetValue(Key(mobile, location), out var shop);
            IEnumerable<JsonObject> users = incoming.TryGetValue("users", out var pushedUsers)
                ? pushedUsers.Select(x => x.Row)
                : shop?.Rows.GetValueOrDefault("users")?.Values ?? Enumerable.Empty<JsonObject>();
            if (shop == null && pushedUsers == null)
                return (false, $"No cloud copy for shop {mobile} ({location}) yet: the users batch must come first.", default, 0);
            if (!users.Any(u => IsAdmin(u, userName, password)))
                return (false, "Wrong admin user name or password, or the user is not the owner or an Admin.", default, 0);

            if (shop == null)
                _shops[Key(mobile, location)] = shop = new Shop();
            if (body["company"] is JsonObject company)
                shop.Company = company.DeepClone().AsObject();
            var count = 0;
            foreach (var (batch, rows) in incoming)
            {
                if (!shop.Rows.TryGetValue(batch, out var stored))
                    shop.Rows[batch] = stored = new SortedDictionary<long, JsonObject>();
                foreach (var (id, row) in rows)
                {
                    stored[id] = row.DeepClone().AsObject();
                    count++;
                }
            }
            shop.UploadedAt = DateTime.UtcNow;
            Save();
            return (true, "", shop.UploadedAt.Value, count);
        }
    }

    /// <summary>
    /// Checks the password of the shop's owner (the user of the licence mobile) and answers the
    /// stored copy in the shape SyncServerClient.RestorePayload reads.
    /// </summary>
    public JsonObject Restore(string? licenseMobile, string? password, string? locationCode)
    {
        var mobile = licenseMobile?.Trim();
        var location = Location(locationCode);
        if (string.IsNullOrWhiteSpace(mobile))
            return Fail("Licence mobile is missing.");
        if (string.IsNullOrWhiteSpace(password))
            return Fail("Enter the password of the licence mobile's owner.");

        lock (_gate)
        {
            if (!_shops.TryGetValue(Key(mobile, location), out var shop))
                return Fail($"No cloud copy for shop {mobile} ({location}).");

            var users = shop.Rows.GetValueOrDefault("users")?.Values.ToList() ?? new List<JsonObject>();
            var owners = users.Where(u => Bool(u, "isOwner") == true
                                          && (Text(u, "userName") == mobile || Text(u, "mobile")?.Trim() == mobile)).ToList();
            if (owners.Count == 0)
                owners = users.Where(u => Bool(u, "isOwner") == true).ToList();
            if (!owners.Any(u => PasswordHasher.Verify(password, Text(u, "passwordHash"))))
                return Fail("Wrong password for the licence mobile's owner.");

            var payload = new JsonObject
            {
                ["success"] = true,
                ["message"] = $"Cloud copy of {mobile} ({location}), uploaded {shop.UploadedAt:yyyy-MM-dd HH:mm} UTC.",
                ["shopName"] = shop.Company == null ? "" : Text(shop.Company, "shopName") ?? "",
                ["company"] = shop.Company?.DeepClone(),
            };
            foreach (var batch in Batches.Keys)
            {
                var list = new JsonArray();
                if (shop.Rows.TryGetValue(batch, out var rows))
                    foreach (var row in rows.Values)
                        list.Add(row.DeepClone());
                payload[batch] = list;
            }
            return payload;
        }
    }

    private static bool IsAdmin(JsonObject user, string userName, string password) =>
        Text(user, "userName") == userName
        && (Bool(user, "isOwner") == true || string.Equals(Text(user, "roleName"), "Admin", StringComparison.OrdinalIgnoreCase))
        && Bool(user, "isActive") != false
        && PasswordHasher.Verify(password, Text(user, "passwordHash"));

    private void Save()
    {
        if (_file == null)
            return;
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_shops, FileJson));
        File.Move(tmp, _file, overwrite: true);
    }

    private static JsonObject Fail(string message) => new() { ["success"] = false, ["message"] = message };

    private static string Key(string mobile, string location) => mobile + "|" + location;

    private static string Location(string? code) =>
        string.IsNullOrWhiteSpace(code) ? "MAIN" : code.Trim().ToUpperInvariant();

    private static bool TryGetId(JsonObject row, string field, out long id)
    {
        id = 0;
        return row[field] is JsonValue v && v.TryGetValue(out id);
    }

    internal static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool? Bool(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
