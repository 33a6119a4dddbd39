/*
 * Records for the optional modules: tailor orders, an SMS outbox, the e-invoice upload queue,
 * promotions and loyalty points. A tailor category defines the fields, options and images its
 * orders use, and each order row stores the field or option name next to its id. Promotions
 * combine invoice-level slabs with item-level product rules. Loyalty pairs a program's earn and
 * redeem rates with a signed point ledger per customer. Several kinds (slab basis, benefit, rule,
 * entry type, SMS status) are plain strings matched against the codes named in the comments.
 */
using POS.Core.Enums;

namespace POS.Core.Entities;

// Tailor module (tables from DatabaseInitializer.EnsureTailorTables).

public class TailorCategory
{
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The category's default price; an order keeps its own UnitPrice and Total.
    /// </summary>
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    public List<TailorField> Fields { get; set; } = new();
    public List<TailorOption> Options { get; set; } = new();
    public List<TailorImage> Images { get; set; } = new();
}

public class TailorField
{
    public int TailorFieldId { get; set; }
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// A new field is free text until another TailorFieldType is set.
    /// </summary>
    public TailorFieldType FieldType { get; set; } = TailorFieldType.Text;
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class TailorOption
{
    public int TailorOptionId { get; set; }
    public int TailorCategoryId { get; set; }
    public string Name { get; set; } = "";
    public string? Note { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

public class TailorImage
{
    public int TailorImageId { get; set; }
    public int TailorCategoryId { get; set; }
    public string? Caption { get; set; }
    /// <summary>
    /// Raw image bytes; a new image starts with an empty array rather than null.
    /// </summary>
    public byte[] Image { get; set; } = Array.Empty<byte>();
    public int SortOrder { get; set; }
}

public class TailorOrder
{
    public int TailorOrderId { get; set; }
    public string OrderNo { get; set; } = "";
    /// <summary>
    /// CustomerId and TailorCategoryId are non-nullable, so every order names both a customer and a
    /// category.
    /// </summary>
    public int CustomerId { get; set; }
    public int TailorCategoryId { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public int Qty { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Total is stored as given; nothing in this type derives it from Qty and UnitPrice.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Advance { get; set; }
    public TailorOrderStatus Status { get; set; } = TailorOrderStatus.Pending;
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// ReadyAt and DeliveredAt are nullable; null means no time has been stamped for that stage
    /// yet.
    /// </summary>
    public DateTime? ReadyAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public int? CreatedBy { get; set; }

    public Customer? Customer { get; set; }
    public TailorCategory? Category { get; set; }
    public List<TailorOrderValue> Values { get; set; } = new();
    public List<TailorOrderOptionFlag> OptionFlags { get; set; } = new();
}

/// <summary>A measurement on an order; the field name is copied so later renames do not change it.</summary>
public class TailorOrderValue
{
    public int TailorOrderValueId { get; set; }
    public int TailorOrderId { get; set; }
    public int TailorFieldId { get; set; }
    public string FieldName { get; set; } = "";
    public string? Value { get; set; }
}

public class TailorOrderOptionFlag
{
    public int TailorOrderOptionFlagId { get; set; }
    public int TailorOrderId { get; set; }
    public int TailorOptionId { get; set; }
    public string OptionName { get; set; } = "";
    /// <summary>
    /// A row can hold Selected false, so an order may list each option with its state, not only the
    /// chosen ones.
    /// </summary>
    public bool Selected { get; set; }
}

/// <summary>Queued SMS; Status is "Pending" until synced to the SMS server ("Synced").</summary>
public class SmsOutbox
{
    public int SmsOutboxId { get; set; }
    public string Phone { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// RefType and RefId tie a message to what it concerns; RefId is a string, so keys of any shape
    /// fit.
    /// </summary>
    public string? RefType { get; set; }
    public string? RefId { get; set; }
    public string Status { get; set; } = "Pending";
    public DateTime CreatedAt { get; set; }
    public DateTime? SyncedAt { get; set; }
    public string? Error { get; set; }
}

/// <summary>One completed sale waiting for / sent to LHDN MyInvois.</summary>
public class EInvoiceQueue
{
    public int EInvoiceQueueId { get; set; }
    /// <summary>
    /// Invoice number, date, total and buyer are copied onto the queue row beside SaleId.
    /// </summary>
    public int SaleId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public decimal GrandTotal { get; set; }
    public string BuyerName { get; set; } = "";
    public string BuyerTin { get; set; } = "";
    public string? SellerName { get; set; }
    public string? SellerTin { get; set; }
    public string? PayloadJson { get; set; }
    public EInvoiceStatus Status { get; set; } = EInvoiceStatus.Pending;
    public string? LhdnUuid { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// AttemptCount starts at 0, and LhdnUuid, ErrorMessage and UploadedAt start null on a new row.
    /// </summary>
    public int AttemptCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UploadedAt { get; set; }
}

// Promotions (DatabaseInitializer.EnsurePromotionTables).

public class Promotion
{
    public int PromotionId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"AMOUNT" or "QTY": what the slab ranges are measured in.</summary>
    public string SlabBasis { get; set; } = "AMOUNT";
    /// <summary>
    /// Both dates are non-nullable, so every promotion has a start and an end.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int Priority { get; set; }
    public string? Remarks { get; set; }
    public bool IsActive { get; set; } = true;

    public List<PromotionSlab> Slabs { get; set; } = new();
    public List<PromotionProduct> Products { get; set; } = new();
}

/// <summary>Invoice-level tier: FromValue..ToValue (null = open ended) gives a PERCENT, FIXED or FREE_ITEM benefit.</summary>
public class PromotionSlab
{
    public int PromotionSlabId { get; set; }
    public int PromotionId { get; set; }
    /// <summary>
    /// Slab sequence within a promotion, starting at 1.
    /// </summary>
    public int SeqNo { get; set; } = 1;
    public decimal FromValue { get; set; }
    /// <summary>
    /// For instance, under SlabBasis AMOUNT a slab with FromValue 1000 and ToValue null takes in an
    /// invoice of 1500.
    /// </summary>
    public decimal? ToValue { get; set; }
    public string BenefitType { get; set; } = "PERCENT";
    public decimal? DiscountPct { get; set; }
    public decimal? DiscountAmount { get; set; }
    public int? FreeItemId { get; set; }
    public decimal? FreeQty { get; set; }

    public Promotion? Promotion { get; set; }
}

/// <summary>Item-level rule: DISCOUNT_PCT, DISCOUNT_AMT, FREE_QTY or BUY_GET.</summary>
public class PromotionProduct
{
    public int PromotionProductId { get; set; }
    public int PromotionId { get; set; }
    public int ItemId { get; set; }
    public string RuleType { get; set; } = "DISCOUNT_PCT";
    /// <summary>
    /// A new rule has BuyQty 1, GetQty 0, no get item and MinLineQty 0.
    /// </summary>
    public decimal BuyQty { get; set; } = 1;
    public decimal GetQty { get; set; }
    public int? GetItemId { get; set; }
    public decimal? DiscountPct { get; set; }
    public decimal? DiscountAmount { get; set; }
    public decimal MinLineQty { get; set; }
    public bool IsActive { get; set; } = true;

    public Promotion? Promotion { get; set; }
    public Item? Item { get; set; }
}

// Loyalty (DatabaseInitializer.EnsureLoyaltyTables).

public class LoyaltyProgram
{
    public int LoyaltyProgramId { get; set; }
    public string ProgramName { get; set; } = "Default";
    /// <summary>Amount spent per point earned.</summary>
    public decimal PointPerAmount { get; set; } = 100;
    /// <summary>Money value of one point when redeemed.</summary>
    public decimal AmountPerPoint { get; set; } = 1;
    /// <summary>
    /// With the defaults, spending 2500 earns 2500 / 100 = 25 points, worth 25 × 1 = 25 in money,
    /// which is still below the 100-point minimum for redeeming.
    /// </summary>
    public decimal MinimumRedeemPoint { get; set; } = 100;
    /// <summary>0 = no per-invoice limit.</summary>
    public decimal MaximumRedeemPointPerInvoice { get; set; }
    /// <summary>0 = earned points never expire.</summary>
    public int PointExpiryDays { get; set; } = 365;
    public bool IsActive { get; set; } = true;
}

/// <summary>Point ledger row: EARN, REDEEM, RETURN_EARN or RETURN_REDEEM; Points is signed.</summary>
public class LoyaltyPointEntry
{
    public int LoyaltyPointEntryId { get; set; }
    public int CustomerId { get; set; }
    /// <summary>
    /// Both links are optional, so a row may point at a sale, at a return or at neither.
    /// </summary>
    public int? SaleId { get; set; }
    public int? SaleReturnId { get; set; }
    public string EntryType { get; set; } = "EARN";
    public decimal Points { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Null fits points that never expire, as with PointExpiryDays 0.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}
