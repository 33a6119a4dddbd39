/*
 * Result holders for catalog work: the counts and error messages from an item or opening-stock CSV
 * import, and one page of items with its paging numbers.
 */
using POS.Core.Entities;

namespace POS.Core.Models;

/// <summary>Outcome of an item or opening-stock CSV import.</summary>
public class ItemImportResult
{
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int OpeningStockSet { get; set; }
    public List<string> Errors { get; set; } = new();
}

public class ItemPageResult
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<Item> Rows { get; set; } = new();
}
