/*
 * Turns a stored tax breakdown plus the header tax and cess totals into the tax rows of a report,
 * either as strings and visibility flags for the screen (Apply) or as PDF lines (BuildPdfLines).
 * The tax mode picks the rows: GST shows its CGST/SGST/IGST split, VAT and General show one row
 * each, and other cases show a combined Tax row. Both methods pass the GST split through
 * ReconcileGstSplit so that its parts add up to the header tax, and both use the breakdown's own
 * VAT, general tax or cess value when it is positive, otherwise the header amount.
 */
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.Controllers;

/// <summary>Maps persisted tax split + header tax/cess to Tax report rows (GST / VAT / Tax).</summary>
internal static class ReportTaxSummaryHelper
{
    /// <summary>
    /// Only the VAT and GST modes have a shop tax identity; any other mode gives empty label and
    /// number.
    /// </summary>
    public static (string TaxRegLabel, string TaxNo) ShopTaxIdentity(BillTaxMode taxMode, AppSettings settings) =>
        taxMode switch
        {
            BillTaxMode.Vat => ("Shop TIN", settings.TinNo),
            BillTaxMode.Gst => ("Shop GSTIN", settings.Gstin),
            _ => ("", "")
        };

    public static void Apply(
        BillTaxMode taxMode,
        SalesTaxBreakdown breakdown,
        double headerTaxAmount,
        double headerCessAmount,
        string currencySymbol,
        Action<string> setCgstAmount,
        Action<string> setSgstAmount,
        Action<string> setIgstAmount,
        Action<string> setVatAmount,
        Action<string> setGeneralTaxAmount,
        Action<string> setCombinedTaxAmount,
        Action<string> setCessAmount,
        Action<bool> setShowGstSplit,
        Action<bool> setShowCgst,
        Action<bool> setShowSgst,
        Action<bool> setShowIgst,
        Action<bool> setShowVatTax,
        Action<bool> setShowGeneralTax,
        Action<bool> setShowCombinedTax,
        Action<bool> setShowCessTax)
    {
        // A blank symbol becomes "Rs." and others are trimmed, the same rule that FormatMoney
        // applies.
        var symbol = string.IsNullOrWhiteSpace(currencySymbol) ? "Rs." : currencySymbol.Trim();
        var money = (double amount) => ReportDisplayHelper.FormatMoney(amount, symbol);
        var (cgst, sgst, igst) = ReconcileGstSplit(breakdown, headerTaxAmount);
        var showGst = taxMode == BillTaxMode.Gst && breakdown.HasGstSplit;
        // VAT and General rows also show when only the header carries tax, as long as the
        // breakdown value or the header amount is positive.
        var showVat = taxMode == BillTaxMode.Vat && (breakdown.Vat > 0d || headerTaxAmount > 0d);
        var showGeneral = taxMode == BillTaxMode.General && (breakdown.GeneralTax > 0d || headerTaxAmount > 0d);
        // Otherwise show only the combined Tax row when tax is present.
        var showCombined = !showGst && !showVat && !showGeneral && headerTaxAmount > 0d;

        setShowGstSplit(showGst);
        // Within the GST split, each component row shows only when its reconciled amount is
        // positive, so an intra-state bill with zero IGST hides the IGST row.
        setShowCgst(showGst && cgst > 0);
        setShowSgst(showGst && sgst > 0);
        setShowIgst(showGst && igst > 0);
        setShowVatTax(showVat);
        setShowGeneralTax(showGeneral);
        setShowCombinedTax(showCombined);

        // The amount strings are always set, even for hidden rows, so bound labels never keep an
        // older value.
        setCgstAmount(money(cgst));
        setSgstAmount(money(sgst));
        setIgstAmount(money(igst));
        // A positive breakdown VAT is used as is; otherwise the header tax stands in, so a
        // breakdown VAT of 0 with a header tax of 18 shows 18.
        setVatAmount(money(breakdown.Vat > 0 ? breakdown.Vat : headerTaxAmount));
        setGeneralTaxAmount(money(breakdown.GeneralTax > 0 ? breakdown.GeneralTax : headerTaxAmount));
        setCombinedTaxAmount(money(headerTaxAmount));

        // Cess follows the same fallback as VAT, and its row shows only when the chosen value is
        // positive.
        var cess = breakdown.Cess > 0 ? breakdown.Cess : headerCessAmount;
        setShowCessTax(cess > 0);
        setCessAmount(money(cess));
    }

    public static List<ReportLine> BuildPdfLines(
        BillTaxMode taxMode,
        SalesTaxBreakdown breakdown,
        double headerTaxAmount,
        double headerCessAmount,
        string currencySymbol,
        string? shopTaxLabel,
        string? shopTaxId)
    {
        var lines = new List<ReportLine>();
        var symbol = string.IsNullOrWhiteSpace(currencySymbol) ? "Rs." : currencySymbol.Trim();
        var money = (double amount) => ReportDisplayHelper.FormatMoney(amount, symbol);

        // The shop tax identity line is added only when a tax number exists, whatever label was
        // passed.
        if (!string.IsNullOrWhiteSpace(shopTaxId))
        {
            lines.Add(new ReportLine { Label = shopTaxLabel, Value = shopTaxId });
        }

        // Unlike Apply, the VAT and General branches add their line even when the amount is zero,
        // and the plain Tax line is reached only for modes other than GST, VAT and General or a
        // GST bill with no split.
        if (taxMode == BillTaxMode.Gst && breakdown.HasGstSplit)
        {
            var (cgst, sgst, igst) = ReconcileGstSplit(breakdown, headerTaxAmount);
            if (cgst > 0)
            {
                lines.Add(new ReportLine { Label = "CGST", Value = money(cgst) });
            }

            if (sgst > 0)
            {
                lines.Add(new ReportLine { Label = "SGST", Value = money(sgst) });
            }

            if (igst > 0)
            {
                lines.Add(new ReportLine { Label = "IGST", Value = money(igst) });
            }
        }
        else if (taxMode == BillTaxMode.Vat)
        {
            lines.Add(new ReportLine { Label = "VAT", Value = money(breakdown.Vat > 0 ? breakdown.Vat : headerTaxAmount) });
        }
        else if (taxMode == BillTaxMode.General)
        {
            lines.Add(new ReportLine { Label = "Tax", Value = money(breakdown.GeneralTax > 0 ? breakdown.GeneralTax : headerTaxAmount) });
        }
        else if (headerTaxAmount > 0)
        {
            lines.Add(new ReportLine { Label = "Tax", Value = money(headerTaxAmount) });
        }

        var cess = breakdown.Cess > 0 ? breakdown.Cess : headerCessAmount;
        if (cess > 0)
        {
            lines.Add(new ReportLine { Label = "CESS", Value = money(cess) });
        }

        return lines;
    }

    /// <summary>Scales the stored GST split so that it adds up to the header tax amount.</summary>
    private static (double Cgst, double Sgst, double Igst) ReconcileGstSplit(
        SalesTaxBreakdown breakdown,
        double headerTaxAmount)
    {
        var cgst = breakdown.Cgst;
        var sgst = breakdown.Sgst;
        var igst = breakdown.Igst;
        var splitTotal = cgst + sgst + igst;

        // No scaling when the header tax or the split total is not positive or the two agree
        // within 0.01; for example CGST 5, SGST 5, IGST 0 with header 12 gives factor 1.2 and
        // returns 6, 6, 0.
        if (headerTaxAmount <= 0 || splitTotal <= 0 || Math.Abs(splitTotal - headerTaxAmount) <= 0.01)
        {
            return (cgst, sgst, igst);
        }

        var factor = headerTaxAmount / splitTotal;
        // Each part is rounded to two decimals on its own, so the rounded parts can differ from
        // the header tax by a cent.
        return (Math.Round(cgst * factor, 2), Math.Round(sgst * factor, 2), Math.Round(igst * factor, 2));
    }
}
