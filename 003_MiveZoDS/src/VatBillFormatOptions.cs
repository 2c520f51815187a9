/*
 * Normalizes stored VAT format codes, ignoring case and surrounding spaces. "MANUFACTURERS" is
 * accepted as Manufactures, and blank, null or unknown text becomes "RETAILERS".
 */
namespace MiveZo.DS;

/// <summary>Stored <c>VAT_FORMAT</c> values.</summary>
public static class VatBillFormatOptions
{
    public const string Retailers = "RETAILERS";
    public const string Dealers = "DEALERS";
    public const string Manufactures = "MANUFACTURES";

    public static string Normalize(string? storedValue)
    {
        var key = storedValue?.Trim().ToUpperInvariant() ?? "";
        return key switch
        {
            Dealers => Dealers,
            Manufactures or "MANUFACTURERS" => Manufactures,
            _ => Retailers,
        };
    }
}
