using System.Text.Json;
using POS.Core.Entities;

namespace POS.Data.Services;

/// <summary>Counter PC: a final sale goes to the shop server (POST /api/lan/sync/sale) before it is saved locally.</summary>
public static class CounterLanSales
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Push the not-yet-saved (or held) sale with its lines. Null when the server saved it (or already
    /// had it); otherwise the reason. When the server had to rename the invoice, the sale takes its number.
    /// </summary>
    public static string? TryPushDraftSale(Sale sale, AppConfiguration config)
    {
        var (ip, port) = LanSyncClient.ServerEndpoint(config);
        if (ip == null)
            return "Server IP missing. Set in Initial Configuration.";
        if (!ServerReachability.CanConnect(ip, port, 2500))
            return $"Cannot reach server POS at {ip}:{port}. Start MyShopPOS on the server PC.";

        // No push uid: the server tags the push by local sale id (held sale) or invoice + total,
        // so a retry after a lost reply is recognised as "already on server".
        var body = JsonSerializer.Serialize(new
        {
            counterMac = DeviceIdentity.Mac(),
            counterName = config.CounterName,
            localSaleId = sale.SaleId,
            invoiceNo = sale.InvoiceNo,
            saleDate = sale.SaleDate,
            customerId = sale.CustomerId,
            userId = sale.UserId,
            counterId = sale.CounterId,
            subTotal = sale.SubTotal,
            discount = sale.Discount,
            vat = sale.Vat,
            grandTotal = sale.GrandTotal,
            paid = sale.Paid,
            changeAmount = sale.ChangeAmount,
            paymentMethod = (int)sale.PaymentMethod,
            lines = sale.Details.Select(d => new
            {
                itemId = d.ItemId,
                itemBatchId = d.ItemBatchId,
                qty = d.Qty,
                saleRate = d.SaleRate,
                costRate = d.CostRate,
                discount = d.Discount,
                amount = d.Amount,
                profit = d.Profit,
                lineDescription = d.LineDescription,
            }).ToList(),
        }, Json);

        var (ok, text, error) = LanRawHttp.PostJson(ip, port, "/api/lan/sync/sale", body);
        if (!ok)
            return $"Server {ip}:{port}: {error ?? "no response"}";

        PushReply? reply;
        try
        {
            reply = JsonSerializer.Deserialize<PushReply>(text, Json);
        }
        catch (Exception ex)
        {
            return "Bad reply from server: " + ex.Message;
        }

        if (reply == null)
            return "Empty reply from server.";
        if (!reply.Success)
            return string.IsNullOrWhiteSpace(reply.Message) ? "Server refused the sale." : reply.Message;

        // A fresh save (saleId set) may carry a renamed invoice when the counter's number was taken.
        if (reply.SaleId > 0 && !string.IsNullOrWhiteSpace(reply.Invoice) && reply.Invoice != sale.InvoiceNo)
            sale.InvoiceNo = reply.Invoice;
        return null;
    }

    private sealed class PushReply
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int SaleId { get; set; }
        public string? Invoice { get; set; }
    }
}
