/*
 * Talks to the cloud sync server over HTTP. Push posts a caller-built object to api/sync/push, and
 * Restore posts login details to api/sync/restore and gets back one payload that holds every
 * table's rows as nested DTO lists. Both build a fresh client through Create, whose base address
 * comes from LicenseServerClient.BaseUrl, and both block on the async calls. Neither throws: any
 * exception becomes a failed result carrying its message. Response bodies are read as text and
 * handed to ParseSyncResult or ParseRestorePayload, which tell JSON from HTML or other text and
 * turn each case into a result with a readable message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using POS.Core.Entities;

namespace POS.Data.Services;

public static class SyncServerClient
{
    /// <summary>
    /// Shared by every request and response. CamelCase writes property names such as LicenseMobile
    /// as licenseMobile on the wire, and case-insensitive matching lets replies bind whether the
    /// server uses camelCase or PascalCase names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Read each time Create runs, so every request goes to whatever address LicenseServerClient
    /// holds at that moment.
    /// </summary>
    public static string BaseUrl => LicenseServerClient.BaseUrl;

    public sealed class SyncResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public DateTime? UploadedAt { get; set; }
    }

    /// <summary>
    /// Deserialized straight from the restore reply. The list properties have no initializers, so
    /// any list the server leaves out stays null rather than empty, and callers must check before
    /// iterating. Success is false when the reply has no success field.
    /// </summary>
    public sealed class RestorePayload
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string ShopName { get; set; }
        public List<RestoreUser> Users { get; set; }
        public RestoreCompany Company { get; set; }
        public List<RestoreCategory> Categories { get; set; }
        public List<RestoreItem> Items { get; set; }
        public List<RestoreSale> Sales { get; set; }
        public List<RestoreSaleDetail> SaleDetails { get; set; }
        public List<RestoreLookup> Brands { get; set; }
        public List<RestoreLookup> Units { get; set; }
        public List<RestoreCustomer> Customers { get; set; }
        public List<RestoreSupplier> Suppliers { get; set; }
        public List<RestoreCounter> Counters { get; set; }
        public List<RestorePurchase> Purchases { get; set; }
        public List<RestorePurchaseDetail> PurchaseDetails { get; set; }
        public List<RestoreStockTransaction> StockTransactions { get; set; }
        public List<RestoreSaleReturn> SaleReturns { get; set; }
        public List<RestoreSaleReturnDetail> SaleReturnDetails { get; set; }
        public List<RestorePurchaseReturn> PurchaseReturns { get; set; }
        public List<RestorePurchaseReturnDetail> PurchaseReturnDetails { get; set; }
        public List<RestoreItemBatch> ItemBatches { get; set; }
        public List<RestoreReceipt> Receipts { get; set; }
        public List<RestorePayment> Payments { get; set; }
        public List<RestoreTailorCategory> TailorCategories { get; set; }
        public List<RestoreTailorField> TailorFields { get; set; }
        public List<RestoreTailorOption> TailorOptions { get; set; }
        public List<RestoreTailorOrder> TailorOrders { get; set; }
        public List<RestoreTailorOrderValue> TailorOrderValues { get; set; }
        /// <summary>
        /// The JSON key is TailorOrderOptionFlags, because the property name, not the element
        /// type's name, sets the wire key.
        /// </summary>
        public List<RestoreTailorOrderFlag> TailorOrderOptionFlags { get; set; }
    }

    /// <summary>
    /// The restore DTOs below rely on System.Text.Json setting only the properties present in the
    /// JSON. A missing field keeps its initializer (empty string, IsActive true, Qty 1), but an
    /// explicit JSON null still overwrites a string initializer with null.
    /// </summary>
    public sealed class RestoreSaleReturn
    {
        public int LocalSaleReturnId { get; set; }
        public string ReturnNo { get; set; } = "";
        public DateTime ReturnDate { get; set; }
        public int? LocalSaleId { get; set; }
        public int? LocalUserId { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public sealed class RestoreSaleReturnDetail
    {
        public int LocalSaleReturnDetailId { get; set; }
        public int LocalSaleReturnId { get; set; }
        public int LocalItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class RestorePurchaseReturn
    {
        public int LocalPurchaseReturnId { get; set; }
        public string ReturnNo { get; set; } = "";
        public DateTime ReturnDate { get; set; }
        public int? LocalPurchaseId { get; set; }
        public int? LocalSupplierId { get; set; }
        public int? LocalUserId { get; set; }
        public decimal TotalAmount { get; set; }
    }

    public sealed class RestorePurchaseReturnDetail
    {
        public int LocalPurchaseReturnDetailId { get; set; }
        public int LocalPurchaseReturnId { get; set; }
        public int LocalItemId { get; set; }
        public int? LocalItemBatchId { get; set; }
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class RestoreItemBatch
    {
        public int LocalItemBatchId { get; set; }
        public int LocalItemId { get; set; }
        public string BatchNo { get; set; } = "";
        public DateTime? ExpiryDate { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal Qty { get; set; }
    }

    public sealed class RestoreReceipt
    {
        public int LocalReceiptId { get; set; }
        public DateTime Date { get; set; }
        public int? LocalCustomerId { get; set; }
        public decimal Amount { get; set; }
        public string Remarks { get; set; }
        public int? LocalUserId { get; set; }
    }

    public sealed class RestorePayment
    {
        public int LocalPaymentId { get; set; }
        public DateTime Date { get; set; }
        public int? LocalSupplierId { get; set; }
        public decimal Amount { get; set; }
        public string Remarks { get; set; }
        public int? LocalUserId { get; set; }
    }

    public sealed class RestoreTailorCategory
    {
        public int LocalTailorCategoryId { get; set; }
        public string Name { get; set; } = "";
        public decimal Price { get; set; }
        public bool IsActive { get; set; } = true;
        public int SortOrder { get; set; }
    }

    public sealed class RestoreTailorField
    {
        public int LocalTailorFieldId { get; set; }
        public int LocalTailorCategoryId { get; set; }
        public string Name { get; set; } = "";
        public int FieldType { get; set; }
        public bool IsRequired { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreTailorOption
    {
        public int LocalTailorOptionId { get; set; }
        public int LocalTailorCategoryId { get; set; }
        public string Name { get; set; } = "";
        public string Note { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreTailorOrder
    {
        public int LocalTailorOrderId { get; set; }
        public int LocalCustomerId { get; set; }
        public int LocalTailorCategoryId { get; set; }
        public string OrderNo { get; set; } = "";
        public DateTime? DeliveryDate { get; set; }
        public int Qty { get; set; } = 1;
        public decimal UnitPrice { get; set; }
        public decimal Total { get; set; }
        public decimal Advance { get; set; }
        public int Status { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ReadyAt { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public int? LocalCreatedBy { get; set; }
    }

    public sealed class RestoreTailorOrderValue
    {
        public int LocalTailorOrderValueId { get; set; }
        public int LocalTailorOrderId { get; set; }
        public int LocalTailorFieldId { get; set; }
        public string FieldName { get; set; } = "";
        public string Value { get; set; }
    }

    public sealed class RestoreTailorOrderFlag
    {
        public int LocalTailorOrderOptionFlagId { get; set; }
        public int LocalTailorOrderId { get; set; }
        public int LocalTailorOptionId { get; set; }
        public bool Selected { get; set; }
        public string OptionName { get; set; } = "";
    }

    /// <summary>
    /// One shape serves both Brands and Units, so it carries LocalBrandId, LocalUnitId and LocalId
    /// together. Whichever ids the server omits stay 0.
    /// </summary>
    public sealed class RestoreLookup
    {
        public int LocalBrandId { get; set; }
        public int LocalUnitId { get; set; }
        public int LocalId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreCustomer
    {
        public int LocalCustomerId { get; set; }
        public string CustomerCode { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Mobile { get; set; }
        public string Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreSupplier
    {
        public int LocalSupplierId { get; set; }
        public string SupplierCode { get; set; } = "";
        public string SupplierName { get; set; } = "";
        public string Mobile { get; set; }
        public string Address { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal CreditLimit { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreCounter
    {
        public int LocalCounterId { get; set; }
        public string CounterName { get; set; } = "";
    }

    public sealed class RestorePurchase
    {
        public int LocalPurchaseId { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime PurchaseDate { get; set; }
        public int? LocalSupplierId { get; set; }
        public int? LocalUserId { get; set; }
        public decimal TotalAmount { get; set; }
        public string Remarks { get; set; }
    }

    public sealed class RestorePurchaseDetail
    {
        public int LocalPurchaseDetailId { get; set; }
        public int LocalPurchaseId { get; set; }
        public int LocalItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal Amount { get; set; }
    }

    public sealed class RestoreStockTransaction
    {
        public int LocalTransactionId { get; set; }
        public DateTime Date { get; set; }
        public int LocalItemId { get; set; }
        public int TransactionType { get; set; }
        public int? ReferenceId { get; set; }
        public decimal QtyIn { get; set; }
        public decimal QtyOut { get; set; }
        public decimal Rate { get; set; }
        public string Remarks { get; set; }
    }

    public sealed class RestoreUser
    {
        public int LocalUserId { get; set; }
        public string UserName { get; set; } = "";
        public string FullName { get; set; } = "";
        public string PasswordHash { get; set; } = "";
        public string Mobile { get; set; }
        public string RoleName { get; set; } = "";
        public bool IsOwner { get; set; }
        public bool IsActive { get; set; }
        public bool AllowMobileApp { get; set; }
    }

    public sealed class RestoreCompany
    {
        public string ShopName { get; set; } = "";
        public string Address { get; set; }
        public string Mobile { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// These defaults apply only when the reply omits the field. For example, a company object
        /// with no currency key leaves Currency as BDT and DecimalPlaces as 2.
        /// </summary>
        public string Currency { get; set; } = "BDT";
        public int DecimalPlaces { get; set; } = 2;
        public bool VatEnabled { get; set; }
        public decimal VatPercent { get; set; }
        public string InvoicePrefix { get; set; } = "INV";
        public int NextInvoiceNo { get; set; } = 1;
        public bool DiscountEnabled { get; set; } = true;
        public string ThankYouMessage { get; set; } = "Thank you";
    }

    public sealed class RestoreCategory
    {
        public int LocalCategoryId { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreItem
    {
        public int LocalItemId { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Barcode { get; set; }
        public int? LocalCategoryId { get; set; }
        public int? LocalBrandId { get; set; }
        public int? LocalUnitId { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal MinStock { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public sealed class RestoreSale
    {
        public int LocalSaleId { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime SaleDate { get; set; }
        public int? LocalCustomerId { get; set; }
        public int? LocalUserId { get; set; }
        public int? LocalCounterId { get; set; }
        public decimal SubTotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Vat { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        public int PaymentMethod { get; set; }
        public int Status { get; set; }
    }

    /// <summary>
    /// Detail rows arrive in their own list rather than nested under each sale. LocalSaleId here
    /// shares its name with RestoreSale's key.
    /// </summary>
    public sealed class RestoreSaleDetail
    {
        public int LocalSaleDetailId { get; set; }
        public int LocalSaleId { get; set; }
        public int LocalItemId { get; set; }
        public decimal Qty { get; set; }
        public decimal SaleRate { get; set; }
        public decimal CostRate { get; set; }
        public decimal Discount { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public string LineDescription { get; set; }
    }

    /// <summary>
    /// Serializes body with the shared options. Because the parameter is typed object,
    /// System.Text.Json writes the runtime type's public properties. The call blocks the calling
    /// thread until the reply arrives or the five-minute timeout fires. The HTTP status is not
    /// checked here: the body is read for every status and ParseSyncResult decides.
    /// </summary>
    public static SyncResult Push(object body)
    {
        try
        {
            using var http = Create();
            var response = http.PostAsJsonAsync("api/sync/push", body, Json).GetAwaiter().GetResult();
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return ParseSyncResult(text, response.StatusCode);
        }
        catch (Exception ex)
        {
            // Catches network failures, a timeout (which surfaces as a cancellation exception) and
            // anything the parser throws, so Push returns a failed SyncResult instead of throwing.
            return new SyncResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Sends the credentials as licenseMobile, password and locationCode. A null locationCode is
    /// still written as JSON null, because the options do not drop null values. Error handling
    /// matches Push: any exception becomes a failed payload carrying the exception message.
    /// </summary>
    public static RestorePayload Restore(string licenseMobile, string password, string locationCode = null)
    {
        try
        {
            using var http = Create();
            var response = http.PostAsJsonAsync("api/sync/restore", new
            {
                LicenseMobile = licenseMobile,
                Password = password,
                LocationCode = locationCode,
            }, Json).GetAwaiter().GetResult();

            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return ParseRestorePayload(text, response.StatusCode);
        }
        catch (Exception ex)
        {
            return new RestorePayload { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Builds a SyncResult by trying, in order: a 413 status, then JSON-looking text, then HTML,
    /// then a last JSON attempt, then a truncated raw snippet. The status code only chooses
    /// messages, so a 4xx or 5xx reply whose JSON says success true still counts as success.
    /// </summary>
    private static SyncResult ParseSyncResult(string text, HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        // Checked before the body is looked at. The fixed message tells the operator to raise the
        // proxy's request body limit to 100m and reload it.
        if (statusCode == HttpStatusCode.RequestEntityTooLarge)
        {
            return new SyncResult
            {
                Success = false,
                Message = "HTTP 413 — request still too large for nginx/proxy. " +
                          "Set client_max_body_size 100m in http {}, server {}, and location /api/ {}; run nginx -t && reload. " +
                          "Update POS for batch upload. If 413 on GET /api/sync/ping, nginx limit is wrong site block or Cloudflare in front.",
            };
        }

        // Leading whitespace is ignored when checking the first character, so a body of "  {...}"
        // still takes the JSON path.
        var trimmed = text.TrimStart();
        if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // Only a literal JSON true counts; "success": "true" or 1 gives false. If the root
                // is an array, TryGetProperty throws InvalidOperationException, which the
                // JsonException catch here does not take, so it reaches Push's catch and becomes
                // the result message.
                var success = root.TryGetProperty("success", out var successEl) &&
                              successEl.ValueKind == JsonValueKind.True;
                string message = root.TryGetProperty("message", out var messageEl) ? messageEl.GetString() : null;
                DateTime? uploadedAt = null;
                // uploadedAt is kept only when it parses as an ISO 8601 date. Any other string, or
                // a missing key, leaves UploadedAt null without failing the result.
                if (root.TryGetProperty("uploadedAt", out var upEl) && upEl.TryGetDateTime(out var utc))
                    uploadedAt = utc;
                // Ensures a failure always has text. For example, a 502 with body {} gives success
                // false and the message Upload failed (HTTP 502).
                if (!success && string.IsNullOrWhiteSpace(message))
                    message = $"Upload failed (HTTP {code}).";

                return new SyncResult { Success = success, Message = message, UploadedAt = uploadedAt };
            }
            catch (JsonException)
            {
                // fall through to HTML/generic handling
            }
        }

        // An HTML page here means something other than the sync API answered. A 500 gets a
        // redeploy hint; any other code points at deployment and the per-shop sync setting.
        if (trimmed.StartsWith('<'))
        {
            return new SyncResult
            {
                Success = false,
                Message = statusCode == HttpStatusCode.InternalServerError
                    ? "Cloud server error (HTTP 500). Redeploy the latest LICENSE-ADMIN build and restart the app (schema patch runs on startup). Check server logs if it persists."
                    : "Cloud server did not return JSON (HTTP " + code + "). " +
                      "Deploy latest LICENSE-ADMIN and enable " +
                      "Licenses → Edit → Online POS sync for this shop.",
            };
        }

        // Reached when the text starts with neither a brace, a bracket nor an angle bracket, or
        // when JSON failed to parse above, in which case it fails again and falls to the snippet.
        // A bare JSON value such as 42 parses, but TryGetProperty then throws
        // InvalidOperationException on the non-object root, and Push's catch reports that.
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var success = root.TryGetProperty("success", out var successEl) &&
                          successEl.ValueKind == JsonValueKind.True;
            string message = root.TryGetProperty("message", out var messageEl) ? messageEl.GetString() : null;
            DateTime? uploadedAt = null;
            if (root.TryGetProperty("uploadedAt", out var upEl) && upEl.TryGetDateTime(out var utc))
                uploadedAt = utc;
            if (!success && string.IsNullOrWhiteSpace(message))
                message = $"Upload failed (HTTP {code}).";

            return new SyncResult { Success = success, Message = message, UploadedAt = uploadedAt };
        }
        catch (JsonException)
        {
            // Caps the echoed body at 150 characters plus an ellipsis. An empty body makes Parse
            // throw, so the message is just "Invalid server response: " with nothing after it.
            var snippet = text.Length > 150 ? text[..150] + "…" : text;
            return new SyncResult { Success = false, Message = "Invalid server response: " + snippet };
        }
    }

    /// <summary>
    /// Unlike ParseSyncResult, there is no 413 or 500 special case. HTML of any status gets one
    /// deployment message, and any other body is deserialized whole into RestorePayload, whatever
    /// the status.
    /// </summary>
    private static RestorePayload ParseRestorePayload(string text, HttpStatusCode statusCode)
    {
        var trimmed = text.TrimStart();
        if (trimmed.StartsWith('<'))
            return new RestorePayload { Success = false, Message = "Cloud server did not return JSON (HTTP " + (int)statusCode + "). Deploy latest LICENSE-ADMIN first." };

        try
        {
            // A body of JSON null deserializes to null. That case, like malformed JSON or an array
            // root, falls through to the generic message below. A JSON object with success false
            // and a message is returned exactly as the server wrote it.
            var payload = JsonSerializer.Deserialize<RestorePayload>(text, Json);
            if (payload != null)
                return payload;
        }
        catch (JsonException)
        {
            // fall through
        }

        return new RestorePayload { Success = false, Message = "Invalid restore response from server." };
    }

    private static HttpClient Create() => new HttpClient
    {
        BaseAddress = new Uri(BaseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromMinutes(5),
    };
}
