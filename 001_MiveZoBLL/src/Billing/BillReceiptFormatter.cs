/*
 * Turns a BillReceiptDraft into plain receipt text in one of three layouts, writing lines top to
 * bottom into a single StringBuilder. FormatText picks the layout. Non-GST drafts go to
 * FormatNonGst, whose sections and columns are driven by flags from BillPrintLayout.Resolve. GST
 * drafts go to either FormatBasic or FormatDetailed, which share AppendShopHeader,
 * AppendDocumentMeta and AppendTotals. Each layout trims trailing whitespace before returning.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing
{
    public static class BillReceiptFormatter
    {
        /// <summary>
        /// Length of every dash separator line and the cut-off for full-width item-name lines. In
        /// the detailed GST row the column widths 16 + 7 + 4 + 7 + 8 add up to this same 42.
        /// </summary>
        private const int Width = 42;

        /// <summary>
        /// GST mode is tested first, so a non-GST draft always uses FormatNonGst whatever its
        /// ReceiptType. Only a GST draft whose ReceiptType is Detailed gets the column table.
        /// </summary>
        public static string FormatText(BillReceiptDraft draft)
        {
            if (!draft.IsGstMode)
                return FormatNonGst(draft);

            if (draft.ReceiptType != PosReceiptType.Detailed)
                return FormatBasic(draft);

            return FormatDetailed(draft);
        }

        private static string FormatNonGst(BillReceiptDraft draft)
        {
            // The resolved flags (IsVat, HideTax, ShowCustomer, ShowItemTaxColumns and the rest)
            // decide every optional section below. The draft's own receipt type is read here only
            // through this call.
            var layout = BillPrintLayout.Resolve(
                draft.TaxMode,
                draft.ReceiptType,
                draft.GeneralBillFormat,
                draft.VatBillFormat);

            var sb = new StringBuilder();

            AppendCentered(sb, draft.ShopName);
            // Blank parts are dropped before joining, so there is never a dangling comma. For
            // example, address "A" with a blank city gives "A", and when both are blank the line
            // is skipped.
            var locality = string.Join(", ", new[] { draft.ShopAddress, draft.ShopCity }.Where(p => !string.IsNullOrWhiteSpace(p)));
            if (!string.IsNullOrWhiteSpace(locality))
                AppendCentered(sb, locality);
            if (!string.IsNullOrWhiteSpace(draft.ShopPhone))
                AppendCentered(sb, $"Ph: {draft.ShopPhone}");

            if (layout.IsVat)
            {
                // TIN takes priority: when it is non-blank, both the value and the "TIN No" label
                // come from it. Otherwise CST is used, and the line is omitted when both are
                // blank.
                var tax = !string.IsNullOrWhiteSpace(draft.ShopTin) ? draft.ShopTin : draft.ShopCst;
                var taxLabel = !string.IsNullOrWhiteSpace(draft.ShopTin) ? "TIN No" : "CST No";
                if (!string.IsNullOrWhiteSpace(tax))
                    AppendCentered(sb, $"{taxLabel} : {tax}");
            }

            if (!string.IsNullOrWhiteSpace(draft.ShopSsi))
                AppendCentered(sb, $"Reg No: {draft.ShopSsi}");

            sb.AppendLine(new string('-', Width));
            AppendCentered(sb, draft.DocumentTitle);
            sb.AppendLine(new string('-', Width));

            sb.AppendLine($"No   : {draft.DocumentNo}");
            sb.AppendLine($"Date : {draft.DocumentDate}");

            // The detailed VAT extra line depends on the manufacturer flag. It shows SSI with an
            // "N/A" fallback for manufacturers, and a fixed reverse-charge line otherwise.
            if (layout.IsVat && layout.IsVatDetailed)
            {
                if (layout.IsVatManufactures)
                    sb.AppendLine($"SSI  : {(string.IsNullOrWhiteSpace(draft.ShopSsi) ? "N/A" : draft.ShopSsi)}");
                else
                    sb.AppendLine("Reverse Charge: N/A");
            }

            if (layout.ShowCustomer)
            {
                if (!string.IsNullOrWhiteSpace(draft.CustomerName))
                    sb.AppendLine($"Customer: {draft.CustomerName}");
                // Phone and TIN need both ShowCustomer and ShowCustomerDetails, while the name
                // needs only ShowCustomer.
                if (layout.ShowCustomerDetails)
                {
                    if (!string.IsNullOrWhiteSpace(draft.CustomerPhone))
                        sb.AppendLine($"Phone   : {draft.CustomerPhone}");
                    if (!string.IsNullOrWhiteSpace(draft.CustomerTin))
                        sb.AppendLine($"TIN     : {draft.CustomerTin}");
                }
            }

            sb.AppendLine($"Payment : {draft.PaymentType}");
            sb.AppendLine(new string('-', Width));

            // Headers follow a fixed precedence: HideTax, then IsVat, then ShowItemTaxColumns,
            // then plain. The loop below tests in the same order, so each item line matches the
            // header printed here.
            if (layout.HideTax)
                sb.AppendLine("Item                      Qty        Total");
            else if (layout.IsVat)
                sb.AppendLine("Item            Qty  Rate   Tax%    Taxable");
            else if (layout.ShowItemTaxColumns)
                sb.AppendLine("Item            Qty  Rate   Tax%   Tax Amt");
            else
                sb.AppendLine("Item            Qty  Rate          Amount");

            sb.AppendLine(new string('-', Width));

            foreach (var line in draft.Lines)
            {
                // The name gets its own line, cut to Width, and the figures follow on an indented
                // line underneath.
                sb.AppendLine(Truncate(line.ItemName, Width));
                if (layout.HideTax)
                {
                    sb.AppendLine($"  {line.Qty:0.##}   {FormatCurrency(line.Amount)}");
                    continue;
                }

                // A zero or negative rate shows as "-". Otherwise trailing zeros are dropped, so
                // 18 becomes "18%" and 12.5 becomes "12.5%".
                var gstRate = line.TaxPercent > 0 ? $"{line.TaxPercent:0.##}%" : "-";
                if (layout.IsVat)
                {
                    sb.AppendLine($"  {line.Qty:0.##} x {FormatCurrency(line.Price)}  {gstRate}  {FormatCurrency(line.TaxableAmount)}");
                    continue;
                }

                if (layout.ShowItemTaxColumns)
                {
                    sb.AppendLine($"  {line.Qty:0.##} x {FormatCurrency(line.Price)}  {gstRate}  Tax {FormatCurrency(line.TaxAmount)}");
                    sb.AppendLine($"  {FormatCurrency(line.Amount)}");
                    continue;
                }

                sb.AppendLine($"  {line.Qty:0.##} x {FormatCurrency(line.Price)}  {FormatCurrency(line.Amount)}");
            }

            sb.AppendLine(new string('-', Width));
            if (layout.HideTax)
            {
                // With HideTax only the grand total is printed, with no subtotal, discount or tax
                // breakdown. The ",11" right-aligns the value in 11 characters, and longer values
                // simply widen the line.
                sb.AppendLine($"Total       {FormatCurrency(draft.GrandTotal),11}");
            }
            else
            {
                sb.AppendLine($"Sub Total   {FormatCurrency(draft.SubTotal),11}");
                if (draft.DiscountTotal > 0)
                    sb.AppendLine($"Discount   -{FormatCurrency(draft.DiscountTotal).TrimStart(),10}");
                // Under VAT a positive VatTotal replaces the generic Tax row. If VatTotal is zero,
                // TaxTotal can still appear through the else branch.
                if (layout.IsVat && draft.VatTotal > 0)
                    sb.AppendLine($"VAT         {FormatCurrency(draft.VatTotal),11}");
                else if (draft.TaxTotal > 0)
                    sb.AppendLine($"Tax         {FormatCurrency(draft.TaxTotal),11}");
                if (draft.CessTotal > 0)
                    sb.AppendLine($"CESS        {FormatCurrency(draft.CessTotal),11}");
                if (draft.HandlingCharges > 0)
                    sb.AppendLine($"Handling    {FormatCurrency(draft.HandlingCharges),11}");
                sb.AppendLine($"Grand Total {FormatCurrency(draft.GrandTotal),11}");
            }

            if (layout.ShowSeparateTax && !string.IsNullOrWhiteSpace(draft.SeparateTaxDescription))
                sb.AppendLine(draft.SeparateTaxDescription);

            if (!string.IsNullOrWhiteSpace(draft.AmountInWords))
                AppendCentered(sb, draft.AmountInWords);
            if (!string.IsNullOrWhiteSpace(draft.FooterText))
                AppendCentered(sb, draft.FooterText);

            // TrimEnd strips the newline left by the last AppendLine, so the result ends on text.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Has no column header. Each item is a name line, an indented quantity × price line with
        /// optional discount and rate, an optional taxable/tax line, and an amount line.
        /// </summary>
        private static string FormatBasic(BillReceiptDraft draft)
        {
            var sb = new StringBuilder();
            AppendShopHeader(sb, draft);
            sb.AppendLine(new string('-', Width));
            AppendCentered(sb, draft.DocumentTitle);
            sb.AppendLine(new string('-', Width));
            AppendDocumentMeta(sb, draft, includeState: false);

            foreach (var line in draft.Lines)
            {
                sb.AppendLine(Truncate(line.ItemName, Width));
                var qtyLine = $"{line.Qty:0.##} {line.Unit} x {FormatCurrency(line.Price)}";
                if (line.Discount > 0)
                    qtyLine += $"  Disc {line.Discount:N2}";
                // With ShowDetailedTaxInfo and a positive rate, the rate goes on the quantity line
                // and an extra line gives the taxable and tax amounts. N0 shows the rate with no
                // decimal places.
                if (draft.IsGstMode && draft.ShowDetailedTaxInfo && line.TaxPercent > 0)
                {
                    qtyLine += $"  Tax {line.TaxPercent:N0}%";
                    sb.AppendLine($"  {qtyLine}");
                    sb.AppendLine($"  Taxable {FormatCurrency(line.TaxableAmount)}  Tax {FormatCurrency(line.TaxAmount)}");
                }
                else
                {
                    if (!draft.IsGstMode && line.TaxPercent > 0)
                        qtyLine += $"  Tax {line.TaxPercent:N0}%";
                    sb.AppendLine($"  {qtyLine}");
                }
                sb.AppendLine($"  {FormatCurrency(line.Amount)}");
            }

            AppendTotals(sb, draft);
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The detailed GST row is built from fixed-width columns. The compact currency form has no
        /// symbol, which lets rate and amount fit in 7 and 8 characters. Padding never shortens
        /// text, so wider numbers push the row past Width.
        /// </summary>
        private static string FormatDetailed(BillReceiptDraft draft)
        {
            var sb = new StringBuilder();
            AppendShopHeader(sb, draft);
            sb.AppendLine(new string('-', Width));
            AppendCentered(sb, draft.DocumentTitle);
            sb.AppendLine(new string('-', Width));
            AppendDocumentMeta(sb, draft, includeState: true);

            if (draft.IsGstMode)
                sb.AppendLine("Item            HSN    Qty  Rate    Amount");
            else
                sb.AppendLine("Item            Qty  Unit  Rate   Tax%  Amount");

            sb.AppendLine(new string('-', Width));

            foreach (var line in draft.Lines)
            {
                if (draft.IsGstMode)
                {
                    // Cutting to 15 and padding to 16 keeps at least one space before the HSN
                    // column. For example, a 20-character name becomes its first 14 characters,
                    // "…" and a space.
                    var name = Truncate(line.ItemName, 15).PadRight(16);
                    var hsn = Truncate(line.HsnOrSac, 6).PadRight(7);
                    var qty = $"{line.Qty:0.##}".PadLeft(4);
                    var rate = FormatCurrencyCompact(line.Price).PadLeft(7);
                    var amt = FormatCurrencyCompact(line.Amount).PadLeft(8);
                    sb.AppendLine($"{name}{hsn}{qty}{rate}{amt}");

                    if (line.Discount > 0)
                        sb.AppendLine($"  Disc {FormatCurrency(line.Discount)}");

                    if (line.TaxPercent > 0)
                    {
                        // A supply inside the state shows the line's tax split into CGST and SGST.
                        // Otherwise it shows the single IGST amount, and the percent printed is
                        // the line's whole rate in both cases.
                        if (draft.IsInsideStateSupply)
                        {
                            sb.AppendLine(
                                $"  Taxable {FormatCurrency(line.TaxableAmount)}  CGST {FormatCurrency(line.CgstAmount)}  SGST {FormatCurrency(line.SgstAmount)} ({line.TaxPercent:N0}%)");
                        }
                        else
                        {
                            sb.AppendLine(
                                $"  Taxable {FormatCurrency(line.TaxableAmount)}  IGST {FormatCurrency(line.IgstAmount)} ({line.TaxPercent:N0}%)");
                        }
                    }

                    continue;
                }

                var plainName = Truncate(line.ItemName, 15).PadRight(16);
                var plainQty = $"{line.Qty:0.##}".PadLeft(4);
                var plainUnit = Truncate(line.Unit, 4).PadRight(5);
                var plainRate = FormatCurrencyCompact(line.Price).PadLeft(7);
                var plainTax = line.TaxPercent > 0 ? $"{line.TaxPercent:N0}%".PadLeft(4) : "   -";
                var plainAmt = FormatCurrencyCompact(line.Amount).PadLeft(8);
                sb.AppendLine($"{plainName}{plainQty} {plainUnit}{plainRate} {plainTax} {plainAmt}");

                if (line.Discount > 0)
                    sb.AppendLine($"  Disc {FormatCurrency(line.Discount)}");
            }

            AppendTotals(sb, draft);
            return sb.ToString().TrimEnd();
        }

        private static void AppendShopHeader(StringBuilder sb, BillReceiptDraft draft)
        {
            AppendCentered(sb, draft.ShopName);
            if (!string.IsNullOrWhiteSpace(draft.ShopAddress))
                AppendCentered(sb, draft.ShopAddress);
            if (!string.IsNullOrWhiteSpace(draft.ShopPhone))
                AppendCentered(sb, $"Ph: {draft.ShopPhone}");
            if (!string.IsNullOrWhiteSpace(draft.ShopGstin))
                AppendCentered(sb, $"GSTIN: {draft.ShopGstin}");
            if (!string.IsNullOrWhiteSpace(draft.ShopSsi))
                AppendCentered(sb, $"Reg No: {draft.ShopSsi}");
        }

        /// <summary>
        /// includeState is true only from FormatDetailed. Tax mode and receipt type labels are
        /// printed on every basic and detailed receipt.
        /// </summary>
        private static void AppendDocumentMeta(StringBuilder sb, BillReceiptDraft draft, bool includeState)
        {
            sb.AppendLine($"No   : {draft.DocumentNo}");
            sb.AppendLine($"Date : {draft.DocumentDate}");
            if (!string.IsNullOrWhiteSpace(draft.CustomerName))
                sb.AppendLine($"Customer: {draft.CustomerName}");
            if (!string.IsNullOrWhiteSpace(draft.CustomerPhone))
                sb.AppendLine($"Phone   : {draft.CustomerPhone}");
            if (includeState && !string.IsNullOrWhiteSpace(draft.CustomerState))
                sb.AppendLine($"State   : {draft.CustomerState}");
            sb.AppendLine($"Payment : {draft.PaymentType}");
            if (!string.IsNullOrWhiteSpace(draft.SalesPerson))
                sb.AppendLine($"Sales   : {draft.SalesPerson}");
            sb.AppendLine($"Tax mode: {draft.TaxModeLabel}");
            sb.AppendLine($"Receipt : {draft.ReceiptType.ToLabel()}");
        }

        /// <summary>
        /// Each tax component row appears only when positive. The generic Tax row is printed only
        /// when CGST, SGST, IGST and VAT are all zero, so the same tax is not listed twice. Grand
        /// Total and Payable are always printed.
        /// </summary>
        private static void AppendTotals(StringBuilder sb, BillReceiptDraft draft)
        {
            sb.AppendLine(new string('-', Width));
            sb.AppendLine($"Sub Total   {FormatCurrency(draft.SubTotal),11}");

            if (draft.DiscountTotal > 0)
                sb.AppendLine($"Discount   -{FormatCurrency(draft.DiscountTotal).TrimStart(),10}");
            if (draft.Cgst > 0)
                sb.AppendLine($"CGST        {FormatCurrency(draft.Cgst),11}");
            if (draft.Sgst > 0)
                sb.AppendLine($"SGST        {FormatCurrency(draft.Sgst),11}");
            if (draft.Igst > 0)
                sb.AppendLine($"IGST        {FormatCurrency(draft.Igst),11}");
            if (draft.VatTotal > 0)
                sb.AppendLine($"VAT         {FormatCurrency(draft.VatTotal),11}");
            if (draft.CessTotal > 0)
                sb.AppendLine($"CESS        {FormatCurrency(draft.CessTotal),11}");
            if (draft.HandlingCharges > 0)
                sb.AppendLine($"Handling    {FormatCurrency(draft.HandlingCharges),11}");
            if (draft.TaxTotal > 0 && draft.Cgst == 0 && draft.Sgst == 0 && draft.Igst == 0 && draft.VatTotal == 0)
                sb.AppendLine($"Tax         {FormatCurrency(draft.TaxTotal),11}");

            sb.AppendLine($"Grand Total {FormatCurrency(draft.GrandTotal),11}");
            sb.AppendLine($"Payable     {FormatCurrency(draft.AmountPayable),11}");
            sb.AppendLine(new string('-', Width));

            if (!string.IsNullOrWhiteSpace(draft.AmountInWords))
                AppendCentered(sb, draft.AmountInWords);
            if (!string.IsNullOrWhiteSpace(draft.FooterText))
                AppendCentered(sb, draft.FooterText);
        }

        /// <summary>
        /// Nothing is padded or centred here; the text is only trimmed and appended. Null or blank
        /// text adds no line at all, so an empty shop name leaves no gap.
        /// </summary>
        private static void AppendCentered(StringBuilder sb, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;

            sb.AppendLine(text.Trim());
        }

        /// <summary>
        /// Null or blank gives "". Longer text keeps maxLength − 1 characters plus "…", so the
        /// result is never longer than maxLength. For example, 20 characters with a limit of 15
        /// gives 14 characters and "…".
        /// </summary>
        private static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            var text = value.Trim();
            return text.Length <= maxLength ? text : text.Substring(0, maxLength - 1) + "…";
        }

        /// <summary>
        /// Invariant N2 gives comma grouping and two decimals regardless of machine culture, so
        /// 1234.5 becomes the symbol, a space and "1,234.50".
        /// </summary>
        private static string FormatCurrency(decimal value)
            => CurrencyFormatter.Symbol + " " + value.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// The same number format without the symbol, used in the narrow detailed columns.
        /// </summary>
        private static string FormatCurrencyCompact(decimal value)
            => value.ToString("N2", CultureInfo.InvariantCulture);
    }
}
