/*
 * Turns a daily sales summary into display strings and hands each one to a caller-supplied setter,
 * so the caller decides where each value lands. Money is shown as a normalized currency symbol,
 * then a space, then the amount with two decimals and invariant culture grouping.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Controllers;

/// <summary>Maps daily summary numbers to report rows.</summary>
internal static class ReportDisplayHelper
{
    /// <summary>
    /// The amount is formatted with "N2" in invariant culture, so 1234.5 with symbol "$" becomes "$
    /// 1,234.50" whatever the device locale is.
    /// </summary>
    public static string FormatMoney(double amount, string currencySymbol) =>
        $"{NormalizeSymbol(currencySymbol)} {amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A null, empty or whitespace-only symbol falls back to "Rs."; any other symbol is trimmed, so
    /// " € " becomes "€".
    /// </summary>
    private static string NormalizeSymbol(string? currencySymbol) =>
        !string.IsNullOrWhiteSpace(currencySymbol) ? currencySymbol.Trim() : "Rs.";

    /// <summary>Populates report labels from a <see cref="DailySalesSummary"/>.</summary>
    public static void ApplyDailySummary(
        DailySalesSummary summary,
        string currencySymbol,
        Action<string> setReportDate,
        Action<string> setBillCount,
        Action<string> setTaxableAmount,
        Action<string> setDiscountAmount,
        Action<string> setNetAmount,
        Action<string> setTaxAmount,
        Action<string> setGrandTotal,
        Action<string> setHandlingCharges)
    {
        setReportDate(summary.SalesDate);
        // The bill count is written with invariant culture so it does not pick up locale-specific
        // digit formatting.
        setBillCount(summary.BillCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        setTaxableAmount(FormatMoney(summary.NetAmount, currencySymbol));
        setDiscountAmount(FormatMoney(summary.DiscountAmount, currencySymbol));
        setNetAmount(FormatMoney(summary.NetAmount, currencySymbol));
        setTaxAmount(FormatMoney(summary.TaxAmount, currencySymbol));
        setGrandTotal(FormatMoney(summary.GrandTotal, currencySymbol));
        setHandlingCharges(FormatMoney(summary.HandlingCharges, currencySymbol));
    }
}
