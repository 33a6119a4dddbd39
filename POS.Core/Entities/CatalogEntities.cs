/*
 * Catalog records of the shop: the master lists (category, brand, unit, generic, manufacturer,
 * supplier, customer, rack and bin), the Item that links to them, and the per-item batches that
 * hold quantity, expiry and prices. Every master type has IsActive defaulting to true, so a new
 * record starts active. Item refers to each master through a nullable id paired with a navigation
 * property, so any link may stay empty. A Bin, by contrast, always carries a non-null RackId.
 */
using POS.Core.Enums;

namespace POS.Core.Entities;

public class Category
{
    public int CategoryId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Brand
{
    public int BrandId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Unit
{
    public int UnitId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Generic
{
    public int GenericId { get; set; }
    public string GenericCode { get; set; } = "";
    public string GenericName { get; set; } = "";
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Manufacturer
{
    public int ManufacturerId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Supplier
{
    public int SupplierId { get; set; }
    public string SupplierCode { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string? Mobile { get; set; }
    public string? Address { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CreditLimit { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Customer
{
    public int CustomerId { get; set; }
    public string CustomerCode { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? Mobile { get; set; }
    public string? Address { get; set; }
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
}

public class Rack
{
    public int RackId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Starts as an empty list, so bins can be added to a new rack without a null check.
    /// </summary>
    public ICollection<Bin> Bins { get; set; } = new List<Bin>();
}

public class Bin
{
    public int BinId { get; set; }
    /// <summary>
    /// Non-nullable, unlike the rack and bin links on Item, so every bin belongs to a rack.
    /// </summary>
    public int RackId { get; set; }
    public Rack? Rack { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

public class Item
{
    public int ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string? Barcode { get; set; }
    /// <summary>
    /// Stored as the enum's integer; a new item starts as Normal, which is 1.
    /// </summary>
    public BarcodeType BarcodeType { get; set; } = BarcodeType.Normal;
    public string ItemName { get; set; } = "";
    /// <summary>
    /// General and Standard share the value 1, so either name reads back as the same stored value
    /// and the two compare equal.
    /// </summary>
    public ItemType ItemType { get; set; } = ItemType.General;

    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public int? BrandId { get; set; }
    public Brand? Brand { get; set; }
    public int? UnitId { get; set; }
    public Unit? Unit { get; set; }
    public int? GenericId { get; set; }
    public Generic? Generic { get; set; }
    public int? ManufacturerId { get; set; }
    public Manufacturer? Manufacturer { get; set; }
    public int? DefaultSupplierId { get; set; }
    public Supplier? DefaultSupplier { get; set; }
    /// <summary>
    /// Rack and bin are two separate optional links; this type lets a bin be chosen with or without
    /// a rack.
    /// </summary>
    public int? RackId { get; set; }
    public Rack? Rack { get; set; }
    public int? BinId { get; set; }
    public Bin? Bin { get; set; }

    /// <summary>
    /// Item-level prices; each ItemBatch also keeps its own PurchasePrice and SalePrice.
    /// </summary>
    public decimal BuyPrice { get; set; }
    public decimal SalePrice { get; set; }
    public decimal MinStock { get; set; }
    public decimal Sst { get; set; } = 0;
    public string Lhdn { get; set; } = "N/A";
    public byte[]? Image { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<ItemBatch> Batches { get; set; } = new List<ItemBatch>();
}

public class ItemBatch
{
    public int ItemBatchId { get; set; }
    public int ItemId { get; set; }
    public Item? Item { get; set; }
    public string BatchNo { get; set; } = "";
    /// <summary>
    /// Null means the batch has no expiry date.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    /// <summary>
    /// Quantity of this batch, held as a decimal so fractional amounts fit.
    /// </summary>
    public decimal Qty { get; set; }
}
