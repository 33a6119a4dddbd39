namespace POS.Core.Enums;

// Stored as INTEGER; the item CSV import reads "2" as Medicine.
public enum ItemType
{
    General = 1,
    Standard = General,
    Medicine = 2,
    Service = 3,
}

// Items.BarcodeType is INTEGER NOT NULL DEFAULT 1; the CSV import reads "2" as Weight.
public enum BarcodeType
{
    Normal = 1,
    Weight = 2,
}
