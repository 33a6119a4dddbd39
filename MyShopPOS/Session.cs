using Microsoft.Extensions.DependencyInjection;
using POS.Core.Entities;
using POS.Data.Services;

namespace MyShopPOS;

/// <summary>What the running app shares: the services, the configuration and the logged-in user.</summary>
public static class Session
{
    public static IServiceProvider Services { get; set; } = null!;
    public static AppConfiguration Config { get; set; } = null!;
    public static User? CurrentUser { get; set; }

    // All are registered as singletons by AddPosData, so each read returns the same instance.
    public static SetupService Setup => Services.GetRequiredService<SetupService>();
    public static AdminService Admin => Services.GetRequiredService<AdminService>();
    public static SyncService CloudSync => Services.GetRequiredService<SyncService>();
    public static EInvoiceService EInvoice => Services.GetRequiredService<EInvoiceService>();

    public static void RefreshSettings() => Config = Setup.GetConfiguration();
}
