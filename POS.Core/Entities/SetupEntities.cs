/*
 * Setup records: the single shop row with its invoice and tax defaults, this PC's configuration
 * with its licence, e-invoice and cloud-sync state, and the users, roles, counters, printers and
 * audit trail. At startup the app loads AppConfiguration into Session.Config. There, SystemMode
 * decides whether the PC runs as a counter or serves counters on the LAN at ApiPort. The cloud
 * upload timer reads the CloudAutoUpload settings. Invoice numbering is kept twice: on Company
 * through InvoicePrefix and NextInvoiceNo, and on each Counter through InvoiceCode, NextInvoiceNo
 * and InvoiceYear.
 */
using POS.Core.Enums;

namespace POS.Core.Entities;

/// <summary>The shop (one row). A new row holds the defaults of a new shop.</summary>
public class Company
{
    public int CompanyId { get; set; }
    public string ShopName { get; set; } = "My Shop";
    public string? Address { get; set; }
    public string? Mobile { get; set; }
    public string? Email { get; set; }
    public byte[]? Logo { get; set; }
    /// <summary>
    /// Currency "BDT" with 2 decimal places is the default for a new shop, alongside
    /// AppConfiguration's default Country of Bangladesh.
    /// </summary>
    public string Currency { get; set; } = "BDT";
    public int DecimalPlaces { get; set; } = 2;
    public string InvoicePrefix { get; set; } = "INV";
    public int NextInvoiceNo { get; set; } = 1;
    /// <summary>
    /// VAT is off for a new shop, and VatPercent starts at 0.
    /// </summary>
    public bool VatEnabled { get; set; }
    public decimal VatPercent { get; set; }
    public bool DiscountEnabled { get; set; } = true;
    public bool AllowAdjustRateOnInvoice { get; set; }
    public bool AddDescriptionOnInvoice { get; set; }
    public bool UpdateSalePriceOnInvoice { get; set; }
    /// <summary>
    /// Of the price-update switches, only this one is on for a new shop.
    /// </summary>
    public bool UpdateBuyPriceOnGrn { get; set; } = true;
    public InvoiceFormat InvoiceFormat { get; set; } = InvoiceFormat.Zreport;
    public string ThankYouMessage { get; set; } = "Thank you";
}

/// <summary>App settings, licence state and sync state of this PC (one row).</summary>
public class AppConfiguration
{
    public int AppConfigurationId { get; set; }
    public bool Initialized { get; set; }
    public bool ShopSetupDone { get; set; }
    public BusinessType BusinessType { get; set; } = BusinessType.Retail;
    public StockMode StockMode { get; set; } = StockMode.Immediate;
    /// <summary>
    /// App treats every mode other than Counter as a server and starts the LAN host on ApiPort, so
    /// a SinglePC also listens.
    /// </summary>
    public SystemMode SystemMode { get; set; } = SystemMode.SinglePC;
    public string? ServerIp { get; set; }
    /// <summary>
    /// 5050 by default; this is the port passed to the LAN server host at startup.
    /// </summary>
    public int ApiPort { get; set; } = 5050;
    public string? CounterName { get; set; }
    public string Country { get; set; } = "Bangladesh";
    public bool SmsEnabled { get; set; }
    public bool PharmacyCatalogSeeded { get; set; }
    public string? BackupPath { get; set; }

    // Licence
    public string? LicenseName { get; set; }
    public string? LicenseMobile { get; set; }
    public string? LicenseKey { get; set; }
    public DateTime? LicenseActivatedOn { get; set; }
    public DateTime? LicenseValidUntil { get; set; }
    public int LicenseUsageDays { get; set; }
    public DateTime? LicenseLastUsageDate { get; set; }
    public DateTime? LicenseTrustedDate { get; set; }
    public DateTime? LicenseLastOnlineCheck { get; set; }
    public string? LicenseDeviceMac { get; set; }
    public bool LicenseCloudBlocked { get; set; }
    public DateTime? LicenseLastLoginPing { get; set; }
    public bool LicensePasswordResetPending { get; set; }
    public bool LicenseOnlineSyncEnabled { get; set; }
    public DateTime? LicenseOnlineSyncCheckedAt { get; set; }
    public int LicenseLocationId { get; set; }
    public string LicenseLocationCode { get; set; } = "MAIN";
    public string? LicenseLocationName { get; set; }
    /// <summary>
    /// A new PC defaults to 3 counters and the location code "MAIN".
    /// </summary>
    public int LicenseMaxCounters { get; set; } = 3;

    // E-invoice (Malaysia)
    public bool EInvoiceEnabled { get; set; }
    public string? EinvoiceCompanyName { get; set; }
    public string? EinvoiceTin { get; set; }
    public string? EinvoiceBrn { get; set; }
    public string? EinvoiceMsic { get; set; }
    public string? EinvoiceAddress { get; set; }
    public string? EinvoiceCity { get; set; }
    public string? EinvoiceState { get; set; }
    public string? EinvoicePostcode { get; set; }
    public string? EinvoicePhone { get; set; }
    public string? EinvoiceSstNo { get; set; }
    public bool EinvoiceSstRegistered { get; set; }
    public decimal EinvoiceSstPercent { get; set; }
    public string? EinvoiceClientId { get; set; }
    public string? EinvoiceClientSecret { get; set; }
    /// <summary>
    /// A new configuration starts in sandbox mode.
    /// </summary>
    public bool EinvoiceSandbox { get; set; } = true;
    public EInvoiceUploadFrequency EinvoiceUploadFrequency { get; set; } = EInvoiceUploadFrequency.EveryFourHours;
    public DateTime? EinvoiceLastUploadAt { get; set; }

    // Cloud sync
    public DateTime? CloudLastUploadAt { get; set; }
    public string? CloudLastUploadFingerprint { get; set; }
    public DateTime? CloudLastRestoreAt { get; set; }
    public bool CloudAutoUploadEnabled { get; set; }
    /// <summary>
    /// Once auto upload is enabled, the main window's timer tries an upload every 15 minutes by
    /// default; while it is disabled the timer stays stopped.
    /// </summary>
    public int CloudAutoUploadIntervalMinutes { get; set; } = 15;
    public string? CloudAutoUploadUserName { get; set; }
    public string? CloudAutoUploadPassword { get; set; }
}

public class Role
{
    public int RoleId { get; set; }
    public string RoleName { get; set; } = "";
    public bool IsSystem { get; set; }
    public List<Permission> Permissions { get; set; } = new();
}

/// <summary>Legacy per-module access of a role; menu access now lives in UserMenuAccess.</summary>
public class Permission
{
    public int PermissionId { get; set; }
    public int RoleId { get; set; }
    public string Module { get; set; } = "";
    public bool CanAccess { get; set; }
    public bool HideCostAndProfit { get; set; }
}

public class User
{
    public int UserId { get; set; }
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Mobile { get; set; }
    public string PasswordHash { get; set; } = "";
    /// <summary>Plain login PIN/password; when empty the user signs in by picking the name.</summary>
    public string? LoginPassword { get; set; }
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    public bool IsOwner { get; set; }
    public bool IsActive { get; set; } = true;
    public bool AllowMobileApp { get; set; }
    /// <summary>
    /// Per-user switches for the sale screen, both off for a new user.
    /// </summary>
    public bool SaleInStockOnly { get; set; }
    public bool SaleAskQty { get; set; }
    public byte[]? Photo { get; set; }
    public string? Theme { get; set; }
    /// <summary>
    /// The menu slugs this user may open; the list starts empty.
    /// </summary>
    public List<UserMenuAccess> MenuAccess { get; set; } = new();
}

/// <summary>One menu page (slug) a non-owner user may open.</summary>
public class UserMenuAccess
{
    public int UserMenuAccessId { get; set; }
    public int UserId { get; set; }
    public string MenuSlug { get; set; } = "";
}

public class Counter
{
    public int CounterId { get; set; }
    public string CounterName { get; set; } = "";
    /// <summary>
    /// Nullable, so a counter may have no printer.
    /// </summary>
    public int? PrinterId { get; set; }
    public Printer? Printer { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Invoice number prefix of this counter's sales.</summary>
    public string InvoiceCode { get; set; } = "C1";
    /// <summary>
    /// Each counter keeps its own series, starting from code "C1" and number 1; InvoiceYear stays 0
    /// until it is set.
    /// </summary>
    public int NextInvoiceNo { get; set; } = 1;
    public int InvoiceYear { get; set; }
}

/// <summary>A counter PC registered on the shop server by its MAC address.</summary>
public class LanCounterDevice
{
    public int LanCounterDeviceId { get; set; }
    public string Mac { get; set; } = "";
    public string? CounterName { get; set; }
    public DateTime RegisteredAt { get; set; }
}

public class Printer
{
    public int PrinterId { get; set; }
    public string PrinterName { get; set; } = "";
    /// <summary>
    /// A new printer is USB with 80 mm paper, and its NetworkAddress is null.
    /// </summary>
    public PrinterConnectionType PrinterType { get; set; } = PrinterConnectionType.Usb;
    public PaperSizeMm PaperSize { get; set; } = PaperSizeMm.Mm80;
    public string? NetworkAddress { get; set; }
    public bool AutoPrint { get; set; }
    public bool IsActive { get; set; } = true;
}

public class AuditLog
{
    public int AuditLogId { get; set; }
    /// <summary>
    /// Set to the local DateTime.Now when the object is built, not when it is saved.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;
    /// <summary>
    /// Nullable, so an entry can be logged without a user.
    /// </summary>
    public int? UserId { get; set; }
    public string Action { get; set; } = "";
    public string Module { get; set; } = "";
    public string? Details { get; set; }
}
