namespace POS.Core;

/// <summary>
/// Scale label barcodes (EAN-13): "2" plus a flag digit, the 5-digit PLU (the item code of a
/// weight item), the 5-digit weight in grams, then the check digit.
/// </summary>
public static class WeightBarcode
{
    /// <summary>weight is in kilograms (grams / 1000).</summary>
    public static bool TryParse(string value, out string pluCode, out decimal weight)
    {
        pluCode = "";
        weight = 0m;
        var s = (value ?? "").Trim();
        if (s.Length != 13 || s[0] != '2' || !s.All(char.IsAsciiDigit))
            return false;

        pluCode = s.Substring(2, 5);
        weight = int.Parse(s.AsSpan(7, 5)) / 1000m;
        return true;
    }
}
