using System.Text;

namespace POS.Data.Services;

/// <summary>
/// Small CSV reader/writer for the item, GRN and opening-stock files. Cells holding commas,
/// quotes or line breaks are quoted, so Write output reads back unchanged through Read.
/// </summary>
public static class CsvFile
{
    // Column order of the item template and export; ImportItemsFromCsv reads these names.
    public static readonly string[] ItemHeaders =
    {
        "ItemCode", "Barcode", "ItemName", "ItemType", "BarcodeType",
        "Category", "Brand", "Unit", "Generic", "Manufacturer", "Supplier",
        "BuyPrice", "SalePrice", "MinStock", "Rack", "Bin",
        "Active", "SST", "LHDN", "OpeningQty",
    };

    // GRN template and supplier export; ImportGrnLinesFromCsv reads these names.
    public static readonly string[] GrnHeaders =
    {
        "ItemCode", "Barcode", "ItemName", "BatchNo", "ExpiryDate", "Qty", "BuyPrice",
    };

    // Opening-stock template and export; ImportOpeningStockFromCsv reads these names.
    public static readonly string[] OpeningStockHeaders =
    {
        "ItemCode", "Barcode", "ItemName", "OpeningQty", "Remarks",
    };

    public static string Write(IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        WriteLine(sb, headers);
        foreach (var row in rows)
            WriteLine(sb, row);
        return sb.ToString();
    }

    private static void WriteLine(StringBuilder sb, IReadOnlyList<string> cells)
    {
        for (var i = 0; i < cells.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Quote(cells[i]));
        }
        sb.Append("\r\n");
    }

    private static string Quote(string? value)
    {
        var v = value ?? "";
        if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 && v.Trim() == v)
            return v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Data rows keyed by header name (case-insensitive). The first line is the header; blank
    /// lines are skipped; missing cells read as "".
    /// </summary>
    public static List<Dictionary<string, string>> Read(string? csvText)
    {
        var result = new List<Dictionary<string, string>>();
        var lines = Parse((csvText ?? "").TrimStart('\uFEFF'));
        if (lines.Count == 0) return result;

        var headers = lines[0].Select(x => x.Trim()).ToList();
        foreach (var cells in lines.Skip(1))
        {
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Count; i++)
            {
                if (headers[i].Length == 0) continue;
                row.TryAdd(headers[i], i < cells.Count ? cells[i] : "");
            }
            result.Add(row);
        }
        return result;
    }

    private static List<List<string>> Parse(string text)
    {
        var lines = new List<List<string>>();
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { cells.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\r' || ch == '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                cells.Add(cell.ToString());
                cell.Clear();
                lines.Add(cells);
                cells = new List<string>();
            }
            else cell.Append(ch);
        }
        if (cell.Length > 0 || cells.Count > 0)
        {
            cells.Add(cell.ToString());
            lines.Add(cells);
        }
        return lines;
    }

    /// <summary>The first non-blank cell among the given header names, trimmed; "" when none.</summary>
    public static string Cell(IReadOnlyDictionary<string, string> row, params string[] names)
    {
        foreach (var name in names)
            if (row.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        return "";
    }

    /// <summary>
    /// False for a blank key, "Auto" or a "(Item N)" placeholder: those leave the code to
    /// automatic numbering.
    /// </summary>
    public static bool IsRealKey(string? value)
    {
        var v = (value ?? "").Trim();
        if (v.Length == 0) return false;
        if (v.Equals("auto", StringComparison.OrdinalIgnoreCase)) return false;
        if (v.StartsWith("(item", StringComparison.OrdinalIgnoreCase) && v.EndsWith(')')) return false;
        return true;
    }
}
