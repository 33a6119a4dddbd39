using EInvoiceState = POS.Core.Enums.EInvoiceStatus;

namespace POS.Core.Enums;

/// <summary>Small enum helpers and the display text of enum values.</summary>
public static class EnumText
{
    public static bool TracksStock(this StockMode mode) => mode != StockMode.NoStock;

    /// <summary>Barcode type as written in the item CSV ("Normal" / "Weight").</summary>
    public static string Barcode(BarcodeType type) => type == BarcodeType.Weight ? "Weight" : "Normal";

    public static string EInvoiceStatus(EInvoiceState status) => status.ToString();

    /// <summary>The stage after this one, or null once delivered.</summary>
    public static TailorOrderStatus? NextTailorStatus(this TailorOrderStatus status) => status switch
    {
        TailorOrderStatus.Pending => TailorOrderStatus.Cutting,
        TailorOrderStatus.Cutting => TailorOrderStatus.Sewing,
        TailorOrderStatus.Sewing => TailorOrderStatus.Ready,
        TailorOrderStatus.Ready => TailorOrderStatus.Delivered,
        _ => null,
    };

    public static string TailorStatus(this TailorOrderStatus status) => status.ToString();
}
