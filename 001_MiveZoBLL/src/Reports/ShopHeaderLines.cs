/*
 * Formats the optional tax-ID and registration lines for shop headings from AppSettings. Each
 * formatter returns an empty string instead of a placeholder when its value is blank.
 */
using MiveZo.DS;

namespace MiveZo.BLL.Reports;

/// <summary>Shop heading lines reused across invoice and reports.</summary>
public static class ShopHeaderLines
{
    public const string RegNoLabel = "Reg No";
    /// <summary>Omits blank lines (no "TIN/GST : N/A" etc.).</summary>
    public static string FormatTaxIdLine(BillTaxMode taxMode, AppSettings settings)
    {
        if (taxMode == BillTaxMode.Gst)
        {
            var gstin = settings.Gstin?.Trim() ?? "";
            return string.IsNullOrWhiteSpace(gstin) ? "" : "GSTIN: " + gstin;
        }

        // VAT mode prefers the TIN number and falls back to the CST number only when the TIN is
        // blank.
        if (taxMode == BillTaxMode.Vat)
        {
            var tin = settings.TinNo?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(tin))
                return "TIN No : " + tin;

            var cst = settings.CstNo?.Trim() ?? "";
            return string.IsNullOrWhiteSpace(cst) ? "" : "CST No : " + cst;
        }

        return "";
    }

    public static string FormatRegNoLine(AppSettings settings)
    {
        var reg = settings.SsiNo?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(reg) ? "" : "Reg No: " + reg;
    }

    /// <summary>
    /// Both lines are returned together, and either one may be empty.
    /// </summary>
    public static (string TaxLine, string RegLine) ForMode(BillTaxMode taxMode, AppSettings settings) =>
        (FormatTaxIdLine(taxMode, settings), FormatRegNoLine(settings));
}
