/*
 * Converts product tax types between the integer codes 0 and 1 and their full or compact labels.
 * Checks test only for Included, so any code other than 0 is labelled as excluded. Likewise, any
 * non-empty label other than the two included labels parses as Excluded.
 */
namespace MiveZo.DS;

/// <summary>Product <c>TAX_TYPE</c> — 0 = inclusive, 1 = exclusive.</summary>
public static class ProductTaxTypes
{
    /// <summary>Tax is part of the gross amount.</summary>
    public const int Included = 0;

    /// <summary>Tax is added on top.</summary>
    public const int Excluded = 1;

    public const string IncludedLabel = "Tax Included";
    public const string ExcludedLabel = "Tax Separate";
    public const string CompactIncludedLabel = "Tax I";
    public const string CompactExcludedLabel = "Tax S";

    /// <summary>Checkout grid / bill total is always tax-inclusive.</summary>
    public const int CheckoutTaxType = Included;

    public static readonly IReadOnlyList<string> All = new[]
    {
        IncludedLabel,
        ExcludedLabel,
    };

    /// <summary>
    /// Both ToLabel(1) and ToLabel(5) give "Tax Separate".
    /// </summary>
    public static string ToLabel(int taxType) =>
        taxType != Included ? ExcludedLabel : IncludedLabel;

    public static string ToCompactLabel(int taxType) =>
        taxType != Included ? CompactExcludedLabel : CompactIncludedLabel;

    /// <summary>
    /// A blank or null label returns Included, matching the default code. "tax i" also gives
    /// Included because the comparison ignores case.
    /// </summary>
    public static int FromLabel(string? label)
    {
        var t = label?.Trim() ?? "";
        if (t.Length == 0)
            return Included;
        if (string.Equals(t, IncludedLabel, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, CompactIncludedLabel, StringComparison.OrdinalIgnoreCase))
            return Included;
        return Excluded;
    }
}
