namespace POS.Core.Enums;

/// <summary>How this PC runs. One value can carry several names used by the callers.</summary>
public enum SystemMode
{
    /// <summary>Single PC without a LAN server role of its own (also called Offline).</summary>
    SinglePC = 1,
    Offline = SinglePC,
    /// <summary>Shop server that counters reach over the LAN.</summary>
    Server = 2,
    /// <summary>Counter PC that takes its catalog and licence from the shop server.</summary>
    Counter = 3,
    CounterPc = Counter,
    LanCounter = Counter,
}

public enum BusinessType
{
    Retail = 1,
    Pharmacy = 2,
    MedicalStore = 3,
    MedicineShop = MedicalStore,
    PharmacyGrocery = 4,
    Wholesale = 5,
    Tailor = 6,
}

public enum StockMode
{
    /// <summary>Stock is not tracked.</summary>
    NoStock = 0,
    /// <summary>Stock is tracked and a final sale cannot take more than is on hand.</summary>
    Immediate = 1,
    /// <summary>Stock is tracked, but a sale may take more than is on hand.</summary>
    AllowNegative = 2,
}

/// <summary>POS receipt layout. Value 1 is retired (moved to 2 on start).</summary>
public enum InvoiceFormat
{
    Zreport = 2,
    Zreport58mm = 3,
}

public enum PrinterConnectionType
{
    Usb = 1,
    Network = 2,
}

public enum PaperSizeMm
{
    Mm58 = 58,
    Mm80 = 80,
}
