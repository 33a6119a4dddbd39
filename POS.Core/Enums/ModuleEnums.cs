namespace POS.Core.Enums;

/// <summary>Stages a tailor order moves through, in this order (TailorOrders.Status, default 1).</summary>
public enum TailorOrderStatus
{
    Pending = 1,
    Cutting = 2,
    Sewing = 3,
    Ready = 4,
    Delivered = 5,
}

/// <summary>TailorFields.FieldType, default 1.</summary>
public enum TailorFieldType
{
    Text = 1,
    Number = 2,
}

/// <summary>EInvoiceQueues.Status, default 1.</summary>
public enum EInvoiceStatus
{
    Pending = 1,
    Validated = 2,
    Rejected = 3,
    Failed = 4,
}

/// <summary>Configurations.EinvoiceUploadFrequency, default 2 (every four hours).</summary>
public enum EInvoiceUploadFrequency
{
    Immediate = 1,
    EveryFourHours = 2,
    EndOfDay = 3,
    Weekly = 4,
}
