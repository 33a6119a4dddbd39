/*
 * Plain data shapes for the tailor and e-invoice modules, with no logic except one computed due
 * amount. A tailor category carries its measurement fields, options and images, and order details
 * reuse the same field and option rows, so one row type serves both setup and a saved order. The
 * list row, dashboard and payment summaries hold figures about orders, and the payment summary
 * also carries its list rows. The e-invoice settings, list row and print model hold what the
 * settings form, invoice list and printed invoice work with.
 */
using POS.Core.Enums;

namespace POS.Core.Models;

// ---- Tailor ----

/// <summary>A clothing category with its active measurement fields, options and images (setup and order form).</summary>
public class TailorCategoryDto
{
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public List<TailorFieldRow> Fields { get; set; } = new();
    public List<TailorOptionRow> Options { get; set; } = new();
    public List<TailorImageRow> Images { get; set; } = new();
}

/// <summary>A measurement field; Value holds the entered (or last used) measurement.</summary>
public class TailorFieldRow
{
    public int TailorFieldId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to Text, the same as the TailorFields.FieldType column default of 1.
    /// </summary>
    public TailorFieldType FieldType { get; set; } = TailorFieldType.Text;
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Kept as a string whatever the FieldType, so a Number field's measurement is held as text
    /// here too.
    /// </summary>
    public string? Value { get; set; }
}

public class TailorOptionRow
{
    public int TailorOptionId { get; set; }
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    public int SortOrder { get; set; }
    public bool Selected { get; set; }
}

public class TailorImageRow
{
    public int TailorImageId { get; set; }
    public string? Caption { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null, so a new row always has a byte array to read.
    /// </summary>
    public byte[] Image { get; set; } = Array.Empty<byte>();
}

/// <summary>One row of the tailor order list.</summary>
public class TailorOrderLine
{
    public int TailorOrderId { get; set; }
    public string OrderNo { get; set; } = "";
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = "";
    public string? Mobile { get; set; }
    public string CategoryName { get; set; } = "";
    /// <summary>
    /// Qty starts at 1, so a row built without a quantity counts as one piece.
    /// </summary>
    public int Qty { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Due is read-only and worked out from Total and Advance: Total 1200 with Advance 500 gives
    /// 700, while Advance 1500 against Total 1200 gives 0 rather than -300.
    /// </summary>
    public decimal Advance { get; set; }
    /// <summary>Never below zero, like the due check in TailorService.Advance.</summary>
    public decimal Due => Math.Max(0, Total - Advance);
    public TailorOrderStatus Status { get; set; } = TailorOrderStatus.Pending;
    public DateTime CreatedAt { get; set; }
}

public class TailorOrderDetail
{
    public int TailorOrderId { get; set; }
    public string OrderNo { get; set; } = "";
    public int CustomerId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string CustomerName { get; set; } = "";
    public string? Mobile { get; set; }
    public string? Address { get; set; }
    public string CategoryName { get; set; } = "";
    public int TailorCategoryId { get; set; }
    public int Qty { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public decimal Total { get; set; }
    public decimal Advance { get; set; }
    public TailorOrderStatus Status { get; set; } = TailorOrderStatus.Pending;
    public string? Notes { get; set; }
    /// <summary>
    /// Reuses TailorFieldRow, with Value holding the measurement for this order.
    /// </summary>
    public List<TailorFieldRow> Measurements { get; set; } = new();
    public List<TailorOptionRow> Options { get; set; } = new();
}

public class TailorDashboardSummary
{
    public int OpenOrders { get; set; }
    public int Pending { get; set; }
    public int Cutting { get; set; }
    public int Sewing { get; set; }
    public int Ready { get; set; }
    public int DueToday { get; set; }
    public int Overdue { get; set; }
    public decimal TotalDue { get; set; }
    public decimal TotalAdvance { get; set; }
    public decimal TotalSales { get; set; }
}

public class TailorPaymentSummary
{
    public int OrderCount { get; set; }
    public decimal Total { get; set; }
    public decimal Advance { get; set; }
    public decimal Due { get; set; }
    public List<TailorOrderLine> Rows { get; set; } = new();
}

// ---- E-invoice (Malaysia) ----

/// <summary>The e-invoice settings form; defaults follow the Configurations column defaults.</summary>
public class EInvoiceSettings
{
    /// <summary>
    /// Country starts as "Bangladesh", Enabled as false and Sandbox as true, so a new settings
    /// object is switched off and on sandbox until the form sets them.
    /// </summary>
    public string Country { get; set; } = "Bangladesh";
    public bool Enabled { get; set; }
    public string CompanyName { get; set; } = "";
    public string Tin { get; set; } = "";
    public string Brn { get; set; } = "";
    /// <summary>MSIC combo text or code; only the code is stored.</summary>
    public string Msic { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    /// <summary>State combo text or code; only the code is stored.</summary>
    public string State { get; set; } = "";
    public string Postcode { get; set; } = "";
    public string Phone { get; set; } = "";
    public string SstNo { get; set; } = "";
    public bool SstRegistered { get; set; }
    public decimal SstPercent { get; set; }
    public string ClientId { get; set; } = "";
    /// <summary>Blank keeps the stored secret.</summary>
    public string? ClientSecret { get; set; }
    public bool Sandbox { get; set; } = true;
    /// <summary>
    /// Starts at EveryFourHours, the enum value 2 that the existing comment names as the column
    /// default.
    /// </summary>
    public EInvoiceUploadFrequency Frequency { get; set; } = EInvoiceUploadFrequency.EveryFourHours;
}

/// <summary>One row of the e-invoice list and its CSV / Excel export.</summary>
public class EInvoiceRow
{
    public int Id { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public string BuyerName { get; set; } = "";
    public string BuyerTin { get; set; } = "";
    public decimal GrandTotal { get; set; }
    /// <summary>Display text, e.g. "Validated" or "Sandbox (local)".</summary>
    public string Status { get; set; } = "";
    public string? LhdnUuid { get; set; }
    public string? Error { get; set; }
    public int Attempts { get; set; }
}

public class EInvoicePrintModel
{
    /// <summary>
    /// SellerName and SellerTin may be null, while the other seller fields start as empty strings.
    /// </summary>
    public string? SellerName { get; set; }
    public string? SellerTin { get; set; }
    public string SellerBrn { get; set; } = "";
    public string SellerMsic { get; set; } = "";
    public string SellerAddress { get; set; } = "";
    public string SellerPhone { get; set; } = "";
    public string SellerEmail { get; set; } = "";

    public string InvoiceNo { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public string StatusLabel { get; set; } = "";
    public string? ErrorMessage { get; set; }
    public string Uuid { get; set; } = "";
    public string QrText { get; set; } = "";
    public bool Sandbox { get; set; }

    public string BuyerName { get; set; } = "";
    public string BuyerTin { get; set; } = "";

    public decimal SubTotal { get; set; }
    public decimal Tax { get; set; }
    public decimal GrandTotal { get; set; }
    public List<EInvoicePrintLine> Lines { get; set; } = new();
}

public class EInvoicePrintLine
{
    /// <summary>
    /// No is the line's number on the printed invoice.
    /// </summary>
    public int No { get; set; }
    public string Description { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxPercent { get; set; }
    public decimal TaxAmt { get; set; }
    public decimal Total { get; set; }
}
