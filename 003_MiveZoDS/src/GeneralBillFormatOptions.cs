/*
 * Maps the general bill format between stored codes and combo labels. ToLabel goes from code to
 * label through Normalize; FromLabel goes from a label or code back to a code. Both turn blank and
 * unknown input into "TOTAL", and Normalize does the same for "CUSTOM", so only three codes ever
 * come out.
 */
namespace MiveZo.DS;

/// <summary>Stored <c>BILL_FORMAT</c> values.</summary>
public static class GeneralBillFormatOptions
{
    public const string Total = "TOTAL";
    public const string Simple = "SIMPLE";
    /// <summary>
    /// Separate stores the text "SEPERATE". Both spellings are accepted on input, but only this one
    /// is written back.
    /// </summary>
    public const string Separate = "SEPERATE";
    public const string Custom = "CUSTOM";

    /// <summary>
    /// Reading the constants declared below works because const values are fixed at compile time.
    /// The list order is Total, Separate, Simple.
    /// </summary>
    public static readonly IReadOnlyList<string> DisplayLabels = new[]
    {
        TotalLabel,
        SeparateLabel,
        SimpleLabel,
    };

    public const string TotalLabel = "Show Total Tax On Bill";
    public const string SeparateLabel = "Show SeparateTax On Bill";
    public const string SeparateLabelAlt = "Show Separate Tax On Bill";
    public const string SimpleLabel = "Show Simple Bill";

    public static string ToLabel(string? storedValue) =>
        Normalize(storedValue) switch
        {
            Simple => SimpleLabel,
            Separate => SeparateLabel,
            _ => TotalLabel,
        };

    /// <summary>Resolves combo/display text or a raw stored value to <c>TOTAL</c>, <c>SIMPLE</c>, or <c>SEPERATE</c>.</summary>
    public static string FromLabel(string? labelOrStored)
    {
        // Null, empty or whitespace input returns Total.
        var t = labelOrStored?.Trim() ?? "";
        if (t.Length == 0)
            return Total;
        if (string.Equals(t, SimpleLabel, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, Simple, StringComparison.OrdinalIgnoreCase))
            return Simple;
        // Matches the "SeparateTax" label, the spaced "Separate Tax" label and either spelling of
        // the code, all ignoring case.
        if (string.Equals(t, SeparateLabel, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, SeparateLabelAlt, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, Separate, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, "SEPARATE", StringComparison.OrdinalIgnoreCase))
            return Separate;
        return Total;
    }

    public static string Normalize(string? storedValue)
    {
        // Compares against upper-cased, trimmed input, so "simple " gives Simple. Display labels
        // are not recognized here and map to Total.
        var key = storedValue?.Trim().ToUpperInvariant() ?? "";
        return key switch
        {
            Simple => Simple,
            Separate or "SEPARATE" => Separate,
            Custom => Total,
            _ => Total,
        };
    }
}
