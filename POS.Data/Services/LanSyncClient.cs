using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Models;

namespace POS.Data.Services;

/// <summary>
/// Counter side of the LAN sync endpoints served by <see cref="LanSyncService"/> on the shop server
/// (server IP + ApiPort from Configuration).
/// </summary>
public static class LanSyncClient
{
    /// <summary>Replace the local catalog (items, batches, lookups, users, promotions…) with the server's.</summary>
    public static ServiceResult PullCatalog(AppConfiguration config, IDbContextFactory<PosDbContext> factory)
    {
        var (ok, body, error) = Get(config, "/api/lan/sync/catalog");
        if (!ok)
            return ServiceResult.Fail(error);
        return new LanSyncService(factory).ApplyCatalogFromJson(body, config);
    }

    /// <summary>Import the server's recent sales (by invoice no) for the counter's lists and reports.</summary>
    public static ServiceResult PullSalesHistory(AppConfiguration config, IDbContextFactory<PosDbContext> factory)
    {
        var (ok, body, error) = Get(config, "/api/lan/sync/sales");
        if (!ok)
            return ServiceResult.Fail(error);
        try
        {
            return new LanSyncService(factory).ApplySalesHistoryFromJson(body);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Sales pull failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>Import the server's recent purchases/GRNs (by invoice no).</summary>
    public static ServiceResult PullPurchaseHistory(AppConfiguration config, IDbContextFactory<PosDbContext> factory)
    {
        var (ok, body, error) = Get(config, "/api/lan/sync/purchases");
        if (!ok)
            return ServiceResult.Fail(error);
        try
        {
            return new LanSyncService(factory).ApplyPurchaseHistoryFromJson(body);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Purchase pull failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>The server's dashboard; null when the server is not reachable or refuses.</summary>
    public static DashboardSnapshot? FetchServerDashboard(AppConfiguration config)
    {
        // Called on every dashboard load: short timeouts so an offline server does not hang the counter.
        var (ok, body, _) = Get(config, "/api/lan/sync/dashboard", connectTimeoutMs: 1500, timeoutMs: 10000);
        return ok ? LanSyncService.ParseDashboardJson(body) : null;
    }

    /// <summary>
    /// Every counter sale is saved on the server first, so the server's figures are the shop totals:
    /// they replace the counter's. The licence days stay the counter's own.
    /// </summary>
    public static DashboardSnapshot CounterDashboardWithServer(DashboardSnapshot counter, DashboardSnapshot server)
    {
        counter.TodaySales = server.TodaySales;
        counter.TodayInvoices = server.TodayInvoices;
        counter.MonthSales = server.MonthSales;
        counter.MonthProfit = server.MonthProfit;
        counter.MonthProfitAfterExpense = server.MonthProfitAfterExpense;
        counter.ActiveItems = server.ActiveItems;
        counter.LowStockCount = server.LowStockCount;
        counter.ExpiringCount = server.ExpiringCount;
        counter.Receivable = server.Receivable;
        counter.Payable = server.Payable;
        return counter;
    }

    /// <summary>Server host and LAN port, as the counter licence client uses them (port 5050 when unset).</summary>
    internal static (string? Host, int Port) ServerEndpoint(AppConfiguration config)
    {
        var ip = config.ServerIp?.Trim();
        var port = config.ApiPort is < 1 or > 65535 ? 5050 : config.ApiPort;
        return (string.IsNullOrWhiteSpace(ip) ? null : ip, port);
    }

    private static (bool Ok, string Body, string Error) Get(
        AppConfiguration config,
        string path,
        int connectTimeoutMs = 2500,
        int timeoutMs = 120000)
    {
        var (ip, port) = ServerEndpoint(config);
        if (ip == null)
            return (false, "", "Server IP missing. Set in Initial Configuration.");
        if (!ServerReachability.CanConnect(ip, port, connectTimeoutMs))
            return (false, "", $"Cannot reach server POS at {ip}:{port}. Start MyShopPOS on the server PC.");

        var (ok, body, error) = LanRawHttp.Get(ip, port, path, timeoutMs);
        if (!ok)
            return (false, body, $"Server {ip}:{port}: {error ?? "no response"}");
        return (true, body, "");
    }
}
