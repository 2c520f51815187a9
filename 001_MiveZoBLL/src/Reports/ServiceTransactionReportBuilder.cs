/*
 * Builds the shareable ReportDocument for a service transaction from its draft, the app settings
 * and the bill's tax mode. It first recalculates the draft's totals, then decides between the GST
 * intra-state split (CGST/SGST) and IGST from the shop and customer states. It adds header lines
 * that appear only when their values are non-blank. The services table is either a simple
 * four-column list or the detailed per-line layout, and a totals table, the amount in words and an
 * optional footer follow it. Shop heading lines come from ShopHeaderLines.
 */
using MiveZo.BLL.Billing;
using MiveZo.BLL.Transactions;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Reports;

/// <summary>
/// Share report for service bill (Transaction detail view).
/// </summary>
public static class ServiceTransactionReportBuilder
{
    public static ReportDocument Build(
        ServiceTransactionDraft draft,
        AppSettings settings,
        BillTaxMode taxMode,
        CustomerPosInfo? customerInfo,
        string? customerName,
        string? customerPhone,
        string? customerState)
    {
        // Totals are recalculated on the draft before TaxAmount, NetAmount, GrandTotal and Balance
        // are read below.
        TransactionsBLL.RecalculateTotals(draft);

        var receiptState = settings.State?.Trim() ?? "";
        var custState = FirstNonEmpty(customerState, customerInfo?.CustomerState);
        var isGstMode = taxMode == BillTaxMode.Gst;
        // In non-GST modes the state test is skipped and the bill counts as inside-state, which
        // keeps igst at 0.
        var isInsideState = !isGstMode
            || GstSupplyTax.IsInsideState(receiptState, custState);
        // A Detailed receipt type switches on the per-line services table and always shows the
        // customer's state when it is known.
        var isCounterInvoice = PosReceiptTypeExtensions.FromLabel(draft.ReceiptType) == PosReceiptType.Detailed;

        var totalTax = draft.TaxAmount;
        // The second share is taken as the total minus the rounded first share, so an odd cent
        // lands there. For 7.01, if the first share rounds to 3.50, the second is 3.51, and
        // together they still make the total.
        var sgst = isGstMode && isInsideState ? Math.Round(totalTax / 2, 2) : 0;
        var cgst = isGstMode && isInsideState ? Math.Round(totalTax - sgst, 2) : 0;
        var igst = isGstMode && !isInsideState ? totalTax : 0;

        // The customer's name is preferred, and the customer ID is shown only when the name is
        // blank.
        var customer = FirstNonEmpty(customerName, draft.CustomerId);

        var lines = new List<ReportLine>
        {
            new() { Label = "Transaction No", Value = draft.TransactionId },
            new() { Label = "Date", Value = draft.TransactionDate },
        };

        if (!string.IsNullOrWhiteSpace(customer))
            lines.Add(new ReportLine { Label = "Customer", Value = customer });
        if (!string.IsNullOrWhiteSpace(customerPhone))
            lines.Add(new ReportLine { Label = "Phone", Value = customerPhone.Trim() });

        if (isCounterInvoice && !string.IsNullOrWhiteSpace(custState))
            lines.Add(new ReportLine { Label = "State", Value = custState });
        else if (isGstMode && !string.IsNullOrWhiteSpace(custState)
                 && !string.Equals(custState, receiptState, StringComparison.OrdinalIgnoreCase))
        {
            lines.Add(new ReportLine { Label = "State", Value = custState });
        }

        var customerTaxId = CustomerTaxId(taxMode, customerInfo);
        if (!string.IsNullOrWhiteSpace(customerTaxId))
            lines.Add(new ReportLine { Label = TaxIdCaption(taxMode), Value = customerTaxId });

        if (!string.IsNullOrWhiteSpace(draft.PaymentType))
            lines.Add(new ReportLine { Label = "Payment", Value = draft.PaymentType });
        if (!string.IsNullOrWhiteSpace(draft.UserName))
            lines.Add(new ReportLine { Label = "Sales", Value = draft.UserName });
        // Status 2 is printed as CANCELLED, and no other status value adds a line.
        if (draft.Status == 2)
            lines.Add(new ReportLine { Label = "Status", Value = "CANCELLED" });

        var serviceTable = isCounterInvoice
            ? BuildDetailedServicesTable(draft, isGstMode, isInsideState)
            : new ReportTableSection
            {
                Title = "Services",
                Headers = ["Service", "Qty", "Rate", "Amount"],
                Rows = draft.Lines
                    .Select(IReadOnlyList<string> (line) =>
                    [
                        line.ServiceName,
                        $"{line.Quantity:0.##}",
                        Money(line.Rate),
                        Money(line.LineTotal),
                    ])
                    .ToList(),
            };

        var totalsRows = new List<IReadOnlyList<string>>();

        // A discount is printed as a negative amount and only when it is positive.
        if (draft.DiscountAmount > 0)
            totalsRows.Add(["Discount", "-" + Money(draft.DiscountAmount)]);
        totalsRows.Add(["Taxable amount", Money(draft.NetAmount)]);

        // No tax rows appear when the total tax is zero or less, whatever the mode.
        if (totalTax > 0)
        {
            if (isGstMode)
            {
                if (isInsideState)
                {
                    if (sgst > 0) totalsRows.Add(["CGST", Money(sgst)]);
                    if (cgst > 0) totalsRows.Add(["SGST", Money(cgst)]);
                }
                else if (igst > 0) totalsRows.Add(["IGST", Money(igst)]);
            }
            else if (taxMode == BillTaxMode.Vat)
            {
                totalsRows.Add(["VAT", Money(totalTax)]);
            }
            else
            {
                totalsRows.Add(["Tax", Money(totalTax)]);
            }
        }

        totalsRows.Add(["Grand Total", Money(draft.GrandTotal)]);
        // Advance appears only when it is positive, while Amount Payable always shows Balance.
        if (draft.Advance > 0)
            totalsRows.Add(["Advance", Money(draft.Advance)]);
        totalsRows.Add(["Amount Payable", Money(draft.Balance)]);

        var totalTable = new ReportTableSection
        {
            Title = "Totals",
            Rows = totalsRows,
        };

        var tables = new List<ReportTableSection> { serviceTable, totalTable };
        tables.Add(new ReportTableSection
        {
            Title = "Amount in words",
            Rows =
            [
                [AmountInWords.Format(
                    (decimal)draft.GrandTotal,
                    settings.MainCurrencyWord,
                    settings.SubCurrencyWord)],
            ],
        });
        // The footer becomes an untitled single-cell section and is left out when blank.
        if (!string.IsNullOrWhiteSpace(settings.ReceiptFooterText))
        {
            tables.Add(new ReportTableSection
            {
                Title = "",
                Rows = [[settings.ReceiptFooterText]],
            });
        }

        var taxLine = ShopHeaderLines.ForMode(taxMode, settings);
        return new ReportDocument
        {
            ShopName = string.IsNullOrWhiteSpace(settings.ShopName) ? "SelleVex Plus" : settings.ShopName,
            ShopAddress = settings.ShopAddress,
            ShopPhone = settings.ShopPhone,
            ShopLogoData = settings.ShopLogoData,
            ShopTaxLine = taxLine.TaxLine,
            ShopRegLine = taxLine.RegLine,
            ReportTitle = DocumentTitle(taxMode),
            Subtitle = "No " + draft.TransactionId + "  ·  " + draft.TransactionDate,
            Lines = lines,
            Tables = tables,
        };
    }

    /// <summary>
    /// One row per service; in GST mode each row carries a per-line GST detail.
    /// </summary>
    private static ReportTableSection BuildDetailedServicesTable(
        ServiceTransactionDraft draft,
        bool isGstMode,
        bool isInsideState)
    {
        // RowDetails is kept parallel to Rows, with one entry per row, and an empty string when
        // there is no detail, so the indexes match.
        var rows = new List<IReadOnlyList<string>>();
        var rowDetails = new List<string>();

        foreach (var line in draft.Lines)
        {
            if (isGstMode)
            {
                // The second cell is an empty placeholder under the HSN/SAC header.
                rows.Add([line.ServiceName, "", $"{line.Quantity:0.##}", Money(line.Rate), Money(line.LineTotal)]);
                rowDetails.Add(BuildServiceGstLineDetail(line, isInsideState));
            }
            else
            {
                // In non-GST modes the Unit column is always "No". Tax% shows a whole-number
                // percent, such as 5%, or "-" for a zero rate.
                rows.Add([line.ServiceName, $"{line.Quantity:0.##}", "No", Money(line.Rate),
                    line.TaxRate > 0 ? $"{line.TaxRate:N0}%" : "-", Money(line.LineTotal)]);
                rowDetails.Add("");
            }
        }

        return new ReportTableSection
        {
            Title = "Services",
            Headers = isGstMode
                ? ["Service", "HSN/SAC", "Qty", "Rate", "Amount"]
                : ["Service", "Qty", "Unit", "Rate", "Tax%", "Amount"],
            Rows = rows,
            RowDetails = rowDetails,
        };
    }

    private static string BuildServiceGstLineDetail(ServiceTransactionLine line, bool isInsideState)
    {
        // Lines with no positive tax rate get an empty detail string.
        if (line.TaxRate <= 0)
            return "";

        var tax = line.TotalTax;
        if (isInsideState)
        {
            // Here the first share is labelled CGST and the remainder SGST. With a TotalTax of 18
            // at 18%, the detail reads CGST 9.00 and SGST 9.00.
            var cgst = Math.Round(tax / 2, 2);
            var sgst = Math.Round(tax - cgst, 2);
            return $"Taxable {Money(line.Amount)}  CGST {Money(cgst)}  SGST {Money(sgst)} ({line.TaxRate:N0}%)";
        }

        // An inter-state line shows its full tax as IGST.
        return $"Taxable {Money(line.Amount)}  IGST {Money(tax)} ({line.TaxRate:N0}%)";
    }

    private static string DocumentTitle(BillTaxMode taxMode) =>
        taxMode switch
        {
            BillTaxMode.Vat => "VAT Invoice (Services)",
            BillTaxMode.Gst => "Tax Invoice (Services)",
            _ => "Service Transaction",
        };

    private static string ShopTaxLine(BillTaxMode taxMode, AppSettings settings) =>
        ShopHeaderLines.FormatTaxIdLine(taxMode, settings);

    private static string TaxIdCaption(BillTaxMode taxMode) =>
        taxMode switch
        {
            BillTaxMode.Vat => "TIN",
            BillTaxMode.Gst => "GSTIN",
            _ => "Tax ID",
        };

    /// <summary>
    /// The customer's TIN is used for VAT and the GSTIN for GST. Other modes, or no customer info,
    /// give "".
    /// </summary>
    private static string CustomerTaxId(BillTaxMode taxMode, CustomerPosInfo? info)
    {
        if (info is null)
            return "";

        return taxMode switch
        {
            BillTaxMode.Vat => info.TinNo?.Trim() ?? "",
            BillTaxMode.Gst => info.Gstin?.Trim() ?? "",
            _ => "",
        };
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, so (" ", " KA ") gives "KA". If every value is
    /// blank, it returns "".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>
    /// All money text goes through PdfText.FormatMoney, so amounts are formatted the same way in
    /// every cell.
    /// </summary>
    private static string Money(double value) => PdfText.FormatMoney(value);
}
