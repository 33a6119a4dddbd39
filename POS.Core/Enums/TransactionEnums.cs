namespace POS.Core.Enums;

/// <summary>Stored as INTEGER in Sales.Status; the normal (completed) value is 1.</summary>
public enum SaleStatus
{
    // One value under three names: checkout saves Final, reports and the e-invoice queue look for
    // Completed, LAN/cloud imported sales are saved as Active.
    Final = 1,
    Completed = Final,
    Active = Final,
    Hold = 2,
    Return = 3,
    PartialReturn = 4,
}

/// <summary>Stock ledger movement kind, stored as INTEGER and sent as int over LAN/cloud sync.</summary>
public enum TransactionType
{
    Purchase = 1,
    Sale = 2,
    Sales = Sale,
    SalesReturn = 3,
    PurchaseReturn = 4,
    Adjustment = 5,
}

public enum PaymentMethod
{
    Cash = 1,
    Card = 2,
    MobileBanking = 3,
    Credit = 4,
}
