/*
 * Keeps one process-wide currency symbol, set through SetSymbol, and puts it before amounts
 * written with thousands separators and a period decimal point.
 */
using System.Globalization;

namespace MiveZo.DS;

/// <summary>Formats amounts with the POS currency symbol (for example Rs. 1,234.50).</summary>
public static class CurrencyFormatter
{
    public const string DefaultSymbol = "Rs.";

    /// <summary>
    /// Shared static state: a SetSymbol call changes the output of every later Format call in the
    /// process.
    /// </summary>
    private static string symbol = DefaultSymbol;

    public static string Symbol => symbol;

    /// <summary>
    /// Blank or null input restores "Rs." rather than leaving no symbol.
    /// </summary>
    public static void SetSymbol(string? value) =>
        symbol = string.IsNullOrWhiteSpace(value) ? DefaultSymbol : value.Trim();

    public static string Format(decimal amount) => $"{symbol} {amount.ToString("N2", CultureInfo.InvariantCulture)}";

    public static string Format(double amount) => $"{symbol} {amount.ToString("N2", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// With decimals 3, 1234.5 becomes "Rs. 1,234.500". "N2" above rounds 1234.567 to "1,234.57".
    /// </summary>
    public static string Format(double amount, int decimals) => $"{symbol} {amount.ToString("N" + decimals, CultureInfo.InvariantCulture)}";
}
