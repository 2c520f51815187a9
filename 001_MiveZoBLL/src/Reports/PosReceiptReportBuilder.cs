/*
 * Turns a finished sale snapshot plus shop settings into a printable ReportDocument made of header
 * fields, labelled meta lines and a list of titled tables. Build first resolves a BillPrintLayout
 * from the tax mode, receipt type, bill formats and sales category, and hands every non-GST layout
 * to BuildNonGst. GST layouts stay in Build, which picks a detailed or basic items table and
 * splits tax into CGST and SGST or into IGST by comparing shop and customer states. Both paths end
 * the same way: totals, amount in words, optional extra sections, the footer text last, and shop
 * header lines chosen for the effective tax mode. All helpers are static and pure; they only read
 * the snapshot and settings and return new sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.BLL.Billing;

namespace MiveZo.BLL.Reports
{
    /// <summary>
    /// Section "D": per-bill-type printable receipt layout.
    /// Three axes drive the layout:
    ///
    ///   BillTaxMode        — Non GST | VAT | GST  (shop setting)
    ///   PosReceiptType     — Detailed | Basic  (sales-category flag)
    ///   BillPrintLayout    — resolved from TaxMode + ReceiptType + bill formats
    ///
    /// Bill fidelity rules:
    ///   • GST   → Inside State  : CGST + SGST split
    ///   • GST   → Outside State : IGST
    ///   • NonGST / VAT          : built by BuildNonGst from the resolved print layout
    /// </summary>
    public static class PosReceiptReportBuilder
    {
        public static ReportDocument Build(
            PosReceiptSnapshot snapshot,
            AppSettings settings,
            BillTaxMode taxMode,
            CustomerPosInfo? customerInfo,
            string billNoLabel,
            PosReceiptType receiptType,
            int? salesCategoryId = null,
            string? generalBillFormat = null,
            string? vatBillFormat = null)
        {
            // Explicit format arguments win over the shop-wide settings, so a caller can print one
            // bill in a different format without changing AppSettings.
            var resolvedGeneralFormat = generalBillFormat ?? settings.GeneralBillFormat;
            var resolvedVatFormat = vatBillFormat ?? settings.VatBillFormat;
            // A sales category passed in overrides the one stored on the snapshot. The resolved
            // layout, not taxMode alone, decides whether the GST path below runs at all.
            var layout = BillPrintLayout.Resolve(taxMode, receiptType, resolvedGeneralFormat, resolvedVatFormat, salesCategoryId ?? snapshot.SalesCategoryId);
            if (!layout.IsGst)
                return BuildNonGst(snapshot, settings, layout, customerInfo, billNoLabel, receiptType);

            // Held as a constant here because only GST layouts reach this point; it is passed to
            // the shared helpers so they take their GST branches (HSN column, CGST/SGST/IGST rows,
            // conditional State line).
            var isGstMode     = true;
            // A missing shop state becomes an empty string, so the comparison in IsInsideState
            // never receives null from this side.
            var shopState     = settings.State?.Trim() ?? "";
            // The state recorded on the sale wins; the customer master record is used only when
            // the snapshot state is blank.
            var customerState = FirstNonEmpty(snapshot.CustomerState, customerInfo?.CustomerState);
            var isInside      = Billing.GstSupplyTax.IsInsideState(shopState, customerState);
            // Detailed receipts get the HSN table with per-line tax details and always show the
            // customer state; basic ones get the four-column table.
            var isDetailed    = receiptType == PosReceiptType.Detailed;

            // BillTaxMode.Gst is passed explicitly rather than taxMode, so the customer tax ID
            // line is captioned GSTIN and read from the Gstin field.
            var metaLines = BuildMetaLines(snapshot, BillTaxMode.Gst, customerInfo, billNoLabel,
                                           customerState, shopState, isGstMode, isDetailed);

            // ── ItemsTable: GST detailed vs GST basic ────────────────────────
            var itemsTable = isDetailed
                ? BuildDetailedItemsTable(snapshot, isGstMode, isInside)
                : BuildBasicItemsTable(snapshot);

            // The totals table decides inside or outside state on its own through
            // IsInterStateSupply, which prefers the stored CGST/SGST/IGST amounts over the state
            // comparison made above, so the two can disagree when stored amounts contradict the
            // states.
            var totalsTable = BuildTotalsTable(snapshot, BillTaxMode.Gst, customerState, settings.State, isGstMode);
            var tables = new List<ReportTableSection> { itemsTable, totalsTable };

            // GrandTotal is a double; it is cast to decimal because AmountInWords.Format works on
            // decimal values, with the main and sub currency words taken from settings.
            var words = AmountInWords.Format((decimal)snapshot.GrandTotal, settings.MainCurrencyWord, settings.SubCurrencyWord);
            tables.Add(new ReportTableSection
            {
                Title = "Amount in words",
                Rows  = new[] { new[] { words } }
            });

            // The footer is added only when it has visible text and is always the last section,
            // after the amount in words.
            if (!string.IsNullOrWhiteSpace(settings.ReceiptFooterText))
            {
                // An empty Title marks a plain untitled block; the same convention is used for the
                // footer and signature rows in BuildNonGst.
                tables.Add(new ReportTableSection
                {
                    Title = "",
                    Rows  = new[] { new[] { settings.ReceiptFooterText! } }
                });
            }

            // ForMode returns a pair: Item1 feeds the shop tax line and Item2 the registration
            // line of the header.
            var header = ShopHeaderLines.ForMode(BillTaxMode.Gst, settings);

            // A blank ShopName falls back to a fixed default name. The GST path uses ShopAddress
            // as stored, while BuildNonGst joins address and city.
            return new ReportDocument
            {
                ShopName     = string.IsNullOrWhiteSpace(settings.ShopName) ? "SelleVex Plus" : settings.ShopName,
                ShopAddress  = settings.ShopAddress,
                ShopPhone    = settings.ShopPhone,
                ShopLogoData = settings.ShopLogoData,
                ShopTaxLine  = header.Item1,
                ShopRegLine  = header.Item2,
                ReportTitle  = snapshot.DocumentTitle,
                Subtitle     = $"No {snapshot.DocumentNo}  ·  {snapshot.DocumentDate}",
                Lines        = metaLines,
                Tables       = tables
            };
        }

        /// <summary>
        /// Same single-cell "Amount in words" section that Build creates inline; BuildNonGst uses
        /// this helper for it.
        /// </summary>
        private static ReportTableSection BuildAmountInWordsTable(double grandTotal, AppSettings settings)
        {
            var words = AmountInWords.Format((decimal)grandTotal, settings.MainCurrencyWord, settings.SubCurrencyWord);
            return new ReportTableSection
            {
                Title = "Amount in words",
                Rows  = new[] { new[] { words } }
            };
        }

        // ═════════════════════════════════════════════════════════════════════
        // HEADER / META LINES  (GST layout)
        // ═════════════════════════════════════════════════════════════════════
        private static List<ReportLine> BuildMetaLines(
            PosReceiptSnapshot snapshot,
            BillTaxMode taxMode,
            CustomerPosInfo? customerInfo,
            string billNoLabel,
            string customerState,
            string shopState,
            bool isGstMode,
            bool isDetailed)
        {
            // Bill number and date always come first and are added even when empty; every later
            // line is optional and skipped when its value is blank.
            var lines = new List<ReportLine>
            {
                new ReportLine { Label = billNoLabel,  Value = snapshot.DocumentNo   },
                new ReportLine { Label = "Date",       Value = snapshot.DocumentDate }
            };

            // ── Customer identity ─────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(snapshot.CustomerName))
                lines.Add(new ReportLine { Label = "Customer", Value = snapshot.CustomerName! });
            else if (!string.IsNullOrWhiteSpace(snapshot.CustomerId))
                lines.Add(new ReportLine { Label = "Customer", Value = snapshot.CustomerId! });

            // Customer name wins over customer ID; when both are blank no Customer line is printed
            // at all.
            if (!string.IsNullOrWhiteSpace(snapshot.CustomerPhone))
                lines.Add(new ReportLine { Label = "Phone", Value = snapshot.CustomerPhone! });

            // Detailed receipts print any known customer state. Basic GST receipts print it only
            // when it differs from the shop state, compared trimmed and case-insensitively; for
            // example shop " goa " and customer "Goa" print no State line.
            if (isDetailed && !string.IsNullOrWhiteSpace(customerState))
                lines.Add(new ReportLine { Label = "State", Value = customerState });
            else if (isGstMode && !string.IsNullOrWhiteSpace(customerState) &&
                     !string.Equals(customerState, shopState?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
                lines.Add(new ReportLine { Label = "State", Value = customerState });

            // ── Tax ID lines (GSTIN / TIN) ───────────────────────────────
            var customerTaxId = CustomerTaxId(taxMode, customerInfo);
            // The caption follows taxMode: TIN for VAT, GSTIN for GST, otherwise "Tax ID", though
            // CustomerTaxId returns an empty value in that last case so no line appears.
            if (!string.IsNullOrWhiteSpace(customerTaxId))
                lines.Add(new ReportLine { Label = TaxIdCaption(taxMode), Value = customerTaxId });

            // Payment, salesperson and cancelled status close the block in that fixed order; a
            // cancelled bill still prints in full, marked only by this Status line.
            if (!string.IsNullOrWhiteSpace(snapshot.PaymentType))
                lines.Add(new ReportLine { Label = "Payment", Value = snapshot.PaymentType! });
            if (!string.IsNullOrWhiteSpace(snapshot.SalesPerson))
                lines.Add(new ReportLine { Label = "Sales",   Value = snapshot.SalesPerson! });
            // Mirrors the closing lines of BuildNonGstMetaLines, so both layouts mark cancelled
            // bills the same way.
            if (snapshot.IsCancelled)
                lines.Add(new ReportLine { Label = "Status",  Value = "CANCELLED"            });

            return lines;
        }

        // ═════════════════════════════════════════════════════════════════════
        // ITEMS TABLES
        // ═════════════════════════════════════════════════════════════════════

        /// <summary>Basic GST receipt: lean 4-column table.</summary>
        private static ReportTableSection BuildBasicItemsTable(PosReceiptSnapshot snapshot)
        {
            // The Amount column is tax-inclusive (TotalPrice + TotalTax), while Rate is the unit
            // price as stored. Trim drops the trailing space when Unit is empty, e.g. quantity 2
            // with no unit prints "2".
            return new ReportTableSection
            {
                Title   = "Items",
                Headers = new[] { "Item", "Qty", "Rate", "Amount" },
                Rows    = snapshot.Lines.Select(line => (IReadOnlyList<string>)new[]
                {
                    line.ItemName,
                    $"{line.Quantity:0.##} {line.Unit}".Trim(),
                    Money(line.Price),
                    Money(line.TotalPrice + line.TotalTax)
                }).ToList()
            };
        }

        /// <summary>
        /// Detailed item table.
        ///   GST  → Item | HSN/SAC | Qty | Rate | Amount
        ///   Non-GST → Item | Qty | Unit | Rate | Tax% | Amount
        /// Per-line tax split is appended in RowDetails below the table.
        /// </summary>
        private static ReportTableSection BuildDetailedItemsTable(
            PosReceiptSnapshot snapshot, bool isGstMode, bool isInsideState)
        {
            // rows and details grow in step, one entry each per snapshot line, so RowDetails[i]
            // always belongs to Rows[i].
            var rows    = new List<IReadOnlyList<string>>();
            var details = new List<string>();

            foreach (var line in snapshot.Lines)
            {
                // Build always passes true here, so only the GST branch runs from this file.
                if (isGstMode)
                {
                    rows.Add(new[]
                    {
                        line.ItemName,
                        line.HsnOrSac,
                        $"{line.Quantity:0.##}",
                        Money(line.Price),
                        Money(line.TotalPrice + line.TotalTax)
                    });
                    // The detail string may be empty when the line has neither a discount nor tax;
                    // it is still added to keep the indices aligned with rows.
                    details.Add(BuildGstLineDetail(line, isInsideState));
                }
                else
                {
                    // The non-GST branch shows the tax rate with N0, i.e. no decimals, and a dash
                    // when the rate is zero or negative.
                    rows.Add(new[]
                    {
                        line.ItemName,
                        $"{line.Quantity:0.##}",
                        line.Unit,
                        Money(line.Price),
                        line.TaxRate > 0 ? $"{line.TaxRate:N0}%" : "-",
                        Money(line.TotalPrice + line.TotalTax)
                    });
                    // An empty string is added for lines without a discount, again to keep details
                    // aligned with rows.
                    details.Add(line.Discount > 0 ? $"Disc {Money(line.Discount)}" : "");
                }
            }

            // Headers are picked by the same flag as the rows, so column counts match: five for
            // GST, six otherwise.
            return new ReportTableSection
            {
                Title   = "Items",
                Headers = isGstMode
                    ? new[] { "Item", "HSN/SAC", "Qty", "Rate", "Amount" }
                    : new[] { "Item", "Qty", "Unit", "Rate", "Tax%", "Amount" },
                Rows    = rows,
                RowDetails = details
            };
        }

        /// <summary>
        /// Builds the small line printed under an item row: an optional discount, then the taxable
        /// value with its tax split.
        /// </summary>
        private static string BuildGstLineDetail(PosReceiptLineSnapshot line, bool isInsideState)
        {
            var parts = new List<string>();
            if (line.Discount > 0) parts.Add($"Disc {Money(line.Discount)}");
            // Lines with a zero rate get no tax text even if TotalTax is non-zero, so such a line
            // may show only its discount or nothing.
            if (line.TaxRate > 0)
            {
                var tax = line.TotalTax;
                if (isInsideState)
                {
                    // CGST is half the line tax rounded to two places and SGST takes the
                    // remainder, so the two halves add back to the line tax instead of each being
                    // rounded on its own; for example tax 10.00 gives CGST 5.00 and SGST 5.00.
                    var cgst = Math.Round(tax / 2, 2);
                    var sgst = Math.Round(tax - cgst, 2);
                    parts.Add($"Taxable {Money(line.TotalPrice)}  CGST {Money(cgst)}  SGST {Money(sgst)} ({line.TaxRate:N0}%)");
                }
                else
                {
                    // Outside the state the whole line tax is shown as IGST with the line's rate.
                    parts.Add($"Taxable {Money(line.TotalPrice)}  IGST {Money(tax)} ({line.TaxRate:N0}%)");
                }
            }
            // Parts are joined with two spaces; the result is empty when neither discount nor tax
            // applied.
            return string.Join("  ", parts).Trim();
        }

        // ═════════════════════════════════════════════════════════════════════
        // TOTALS TABLE  (GST / VAT / Non-GST unified)
        // ═════════════════════════════════════════════════════════════════════
        private static ReportTableSection BuildTotalsTable(
            PosReceiptSnapshot snapshot,
            BillTaxMode taxMode,
            string customerState,
            string shopState,
            bool isGstMode)
        {
            // Row order is fixed: discount, taxable amount, tax rows, cess, handling, grand total.
            var rows = new List<IReadOnlyList<string>>();

            if (snapshot.DiscountAmount > 0)
                rows.Add(new[] { "Discount", "-" + Money(snapshot.DiscountAmount) });

            rows.Add(new[] { "Taxable amount", Money(snapshot.NetAmount) });

            // Tax is derived from the totals rather than summed from lines: grand total minus net,
            // cess and handling. For example GrandTotal 120.00, NetAmount 100.00, CessAmount 1.00
            // and HandlingCharges 1.00 give a tax total of 18.00.
            var taxTotal = Math.Round(
                snapshot.GrandTotal - snapshot.NetAmount
                                    - snapshot.CessAmount - snapshot.HandlingCharges, 2);
            // A negative difference, e.g. when cess or handling exceed the gap, falls back to the
            // stored TaxAmount; a result of exactly zero prints no tax row.
            if (taxTotal < 0) taxTotal = snapshot.TaxAmount;

            if (taxTotal > 0)
            {
                // With the 18.00 example an inside-state sale prints CGST 9.00 and SGST 9.00, with
                // SGST again taking the remainder after rounding CGST.
                if (isGstMode)
                {
                    if (IsInterStateSupply(snapshot, customerState, shopState))
                    {
                        rows.Add(new[] { "IGST", Money(taxTotal) });
                    }
                    else
                    {
                        var cgst = Math.Round(taxTotal / 2, 2);
                        rows.Add(new[] { "CGST", Money(cgst) });
                        rows.Add(new[] { "SGST", Money(taxTotal - cgst) });
                    }
                }
                else if (taxMode == BillTaxMode.Vat)
                {
                    rows.Add(new[] { "VAT", Money(taxTotal) });
                }
                else
                {
                    rows.Add(new[] { "Tax", Money(taxTotal) });
                }
            }

            // Cess and handling are printed separately because they were subtracted out of the
            // derived tax total above.
            if (snapshot.CessAmount > 0)
                rows.Add(new[] { "Cess", Money(snapshot.CessAmount) });
            if (snapshot.HandlingCharges > 0)
                rows.Add(new[] { "Handling", Money(snapshot.HandlingCharges) });

            rows.Add(new[] { "Grand Total", Money(snapshot.GrandTotal) });

            return new ReportTableSection { Title = "Totals", Rows = rows };
        }

        /// <summary>
        /// Stored amounts decide first: any IGST means inter-state and any CGST or SGST means
        /// intra-state; only when all three are zero do the shop and customer states decide.
        /// </summary>
        private static bool IsInterStateSupply(PosReceiptSnapshot snapshot, string customerState, string shopState)
        {
            if (snapshot.IgstAmount > 0) return true;
            if (snapshot.CgstAmount > 0 || snapshot.SgstAmount > 0) return false;
            return !Billing.GstSupplyTax.IsInsideState(shopState, customerState);
        }

        // ═════════════════════════════════════════════════════════════════════
        // ADDRESS / TAX-ID HELPERS
        // ═════════════════════════════════════════════════════════════════════

        private static string? ShopTaxLine(BillTaxMode taxMode, AppSettings settings) =>
            ShopHeaderLines.FormatTaxIdLine(taxMode, settings);

        /// <summary>
        /// Caption for the customer tax ID line; it must stay in step with CustomerTaxId so the
        /// caption names the field actually shown.
        /// </summary>
        private static string TaxIdCaption(BillTaxMode taxMode) => taxMode switch
        {
            BillTaxMode.Vat => "TIN",
            BillTaxMode.Gst => "GSTIN",
            _               => "Tax ID"
        };

        /// <summary>
        /// Returns an empty string, never null, when the info or the field is missing, so callers
        /// only test for blanks.
        /// </summary>
        private static string CustomerTaxId(BillTaxMode taxMode, CustomerPosInfo? info) => taxMode switch
        {
            BillTaxMode.Vat => info?.TinNo?.Trim()  ?? "",
            BillTaxMode.Gst => info?.Gstin?.Trim()  ?? "",
            _               => ""
        };

        /// <summary>
        /// Returns the first value that has visible text, trimmed, or an empty string if none does;
        /// for example (" ", " Goa ") gives "Goa".
        /// </summary>
        private static string FirstNonEmpty(params string?[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

        /// <summary>
        /// All amounts pass through PdfText.FormatMoney so every table formats money the same way.
        /// </summary>
        private static string Money(double value) => PdfText.FormatMoney(value);

        // ═════════════════════════════════════════════════════════════════════
        // SECTION "E": Per-bill-type print format (General / VAT)
        // ═════════════════════════════════════════════════════════════════════
        private static ReportDocument BuildNonGst(
            PosReceiptSnapshot snapshot,
            AppSettings settings,
            BillPrintLayout layout,
            CustomerPosInfo? customerInfo,
            string billNoLabel,
            PosReceiptType receiptType)
        {
            // Resolved exactly as in Build: the sale's state first, then the customer record.
            var customerState = FirstNonEmpty(snapshot.CustomerState, customerInfo?.CustomerState);
            // Quotations keep their own title; everything else is mapped by the print layout.
            var title = string.Equals(snapshot.DocumentTitle, "QUOTATION", StringComparison.OrdinalIgnoreCase)
                ? snapshot.DocumentTitle
                : layout.ResolveTitle(snapshot.DocumentTitle, settings.InvoiceHeading);

            // Meta lines depend on the layout flags, unlike the GST path where every optional line
            // depends only on data being present.
            var metaLines = BuildNonGstMetaLines(snapshot, settings, layout, customerInfo, billNoLabel, customerState);
            // The order of tests sets the priority: HideTax wins over everything, then VAT
            // detailed, then VAT basic, then a general table with or without per-item tax columns.
            var itemsTable = layout.HideTax
                ? BuildSimpleItemsTable(snapshot)
                : layout.IsVat && layout.IsVatDetailed
                    ? BuildVatDetailedItemsTable(snapshot)
                    : layout.IsVat
                        ? BuildVatBasicItemsTable(snapshot, receiptType)
                        : layout.ShowItemTaxColumns
                            ? BuildGeneralTaxItemsTable(snapshot)
                            : BuildGeneralTotalTaxItemsTable(snapshot);

            // The totals section always follows the items section directly; all other sections
            // come after these two.
            var tables = new List<ReportTableSection> { itemsTable, BuildNonGstTotalsTable(snapshot, layout) };

            if (layout.ShowSeparateTax)
            {
                // Each line contributes a (rate, tax) pair as decimals; the section is skipped
                // when the description comes back blank.
                var taxDesc = AmountInWords.TaxDescription(snapshot.Lines.Select(l => ((decimal)l.TaxRate, (decimal)l.TotalTax)));
                if (!string.IsNullOrWhiteSpace(taxDesc))
                    tables.Add(new ReportTableSection
                    {
                        Title = "Tax description",
                        Rows  = new[] { new[] { taxDesc } }
                    });
            }

            // Amount in words is printed for every non-GST layout, including the hidden-tax basic
            // receipt.
            tables.Add(BuildAmountInWordsTable(snapshot.GrandTotal, settings));
            // The shop declaration is printed as terms only on VAT detailed bills, and only when
            // it has text.
            if (layout.IsVat && layout.IsVatDetailed && !string.IsNullOrWhiteSpace(settings.Declaration))
                tables.Add(new ReportTableSection { Title = "Terms and Conditions", Rows = new[] { new[] { settings.Declaration! } } });

            // Untitled signature row: "E & OE" and the authorised signature line.
            if (!layout.HideTax)
                tables.Add(new ReportTableSection
                {
                    Title = "",
                    Rows  = new[] { new[] { "E & OE", "Authorized Signature & Office Seal" } }
                });

            // As in the GST path, the footer is always the final section.
            if (!string.IsNullOrWhiteSpace(settings.ReceiptFooterText))
                tables.Add(new ReportTableSection { Title = "", Rows = new[] { new[] { settings.ReceiptFooterText! } } });

            // The header is chosen from the layout rather than the taxMode argument: VAT layouts
            // get VAT header lines, all others the General ones.
            var header = ShopHeaderLines.ForMode(
                layout.IsVat ? BillTaxMode.Vat : BillTaxMode.General, settings);

            // Unlike the GST path, the subtitle repeats the bill number label, and the address is
            // joined from address and city.
            return new ReportDocument
            {
                ShopName     = string.IsNullOrWhiteSpace(settings.ShopName) ? "SelleVex Plus" : settings.ShopName,
                ShopAddress  = JoinShopAddress(settings),
                ShopPhone    = settings.ShopPhone,
                ShopLogoData = settings.ShopLogoData,
                ShopTaxLine  = header.Item1,
                ShopRegLine  = header.Item2,
                ReportTitle  = title,
                Subtitle     = $"{billNoLabel} {snapshot.DocumentNo}  ·  {snapshot.DocumentDate}",
                Lines        = metaLines,
                Tables       = tables
            };
        }

        /// <summary>
        /// Builds the labelled lines for non-GST bills, where the layout switches whole groups of
        /// lines on or off.
        /// </summary>
        private static List<ReportLine> BuildNonGstMetaLines(
            PosReceiptSnapshot snapshot,
            AppSettings settings,
            BillPrintLayout layout,
            CustomerPosInfo? customerInfo,
            string billNoLabel,
            string customerState)
        {
            // Bill number and date are always the first two lines, as in the GST meta lines.
            var lines = new List<ReportLine>
            {
                new ReportLine { Label = billNoLabel, Value = snapshot.DocumentNo! },
                new ReportLine { Label = "Date",      Value = snapshot.DocumentDate! }
            };

            // Only VAT detailed bills get this extra line: manufacturing layouts show the shop's
            // SSI number, all others a fixed "N/A" reverse charge line.
            if (layout.IsVat && layout.IsVatDetailed)
            {
                if (layout.IsVatManufactures)
                {
                    // Manufacturing industries: shop SSI registry number from Settings.
                    var ssi = string.IsNullOrWhiteSpace(settings.SsiNo) ? "N/A" : settings.SsiNo!.Trim();
                    lines.Add(new ReportLine { Label = "SSI | MSI | LSI NO", Value = ssi });
                }
                else
                {
                    lines.Add(new ReportLine { Label = "Reverse Charge", Value = "N/A" });
                }
            }

            // With ShowCustomer off, no customer name, phone, state or TIN is printed even if the
            // sale has them.
            if (layout.ShowCustomer)
            {
                if (!string.IsNullOrWhiteSpace(snapshot.CustomerName))
                    lines.Add(new ReportLine { Label = "Customer", Value = snapshot.CustomerName! });
                else if (!string.IsNullOrWhiteSpace(snapshot.CustomerId))
                    lines.Add(new ReportLine { Label = "Customer", Value = snapshot.CustomerId! });

                // Customer details need both flags; the tax ID here is always the TIN, whatever
                // the layout.
                if (layout.ShowCustomerDetails)
                {
                    if (!string.IsNullOrWhiteSpace(snapshot.CustomerPhone))
                        lines.Add(new ReportLine { Label = "Phone", Value = snapshot.CustomerPhone! });
                    if (!string.IsNullOrWhiteSpace(customerState))
                        lines.Add(new ReportLine { Label = "State", Value = customerState });
                    var tin = customerInfo?.TinNo?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(tin))
                        lines.Add(new ReportLine { Label = "TIN", Value = tin });
                }
            }

            // These closing lines print regardless of the layout flags.
            if (!string.IsNullOrWhiteSpace(snapshot.PaymentType))
                lines.Add(new ReportLine { Label = "Payment", Value = snapshot.PaymentType! });
            if (!string.IsNullOrWhiteSpace(snapshot.SalesPerson))
                lines.Add(new ReportLine { Label = "Sales",   Value = snapshot.SalesPerson! });
            if (snapshot.IsCancelled)
                lines.Add(new ReportLine { Label = "Status",  Value = "CANCELLED" });

            return lines;
        }

        /// <summary>
        /// General (non-VAT): Sl | Item Name | Qty | Rate | Amount.
        /// </summary>
        private static ReportTableSection BuildGeneralTotalTaxItemsTable(PosReceiptSnapshot snapshot)
        {
            // Sl numbers are 1-based from the Select index, so they follow the snapshot line
            // order.
            return new ReportTableSection
            {
                Title   = "Items",
                Headers = new[] { "Sl", "Item", "Qty", "Rate", "Amount" },
                Rows    = snapshot.Lines.Select((line, index) => (IReadOnlyList<string>)new[]
                {
                    $"{index + 1}",
                    line.ItemName,
                    $"{line.Quantity:0.##}",
                    Money(line.Price),
                    Money(line.TotalPrice + line.TotalTax)
                }).ToList()
            };
        }

        /// <summary>
        /// General format per-item tax columns: Sl | Item | Qty | Rate | Tax% | Tax Amt | Amount.
        ///
        /// Tax% and Tax Amt are shown in SEPARATE columns (not combined into the Amount cell)
        /// for readability.
        /// </summary>
        private static ReportTableSection BuildGeneralTaxItemsTable(PosReceiptSnapshot snapshot)
        {
            // The 0.## format keeps up to two decimals for the rate, e.g. 12.5 prints "12.5%",
            // while the GST tables use N0.
            return new ReportTableSection
            {
                Title   = "Items",
                Headers = new[] { "Sl", "Item", "Qty", "Rate", "Tax%", "Tax Amt", "Amount" },
                Rows    = snapshot.Lines.Select((line, index) => (IReadOnlyList<string>)new[]
                {
                    $"{index + 1}",
                    line.ItemName,
                    $"{line.Quantity:0.##}",
                    Money(line.Price),
                    line.TaxRate > 0 ? $"{line.TaxRate:0.##}%" : "-",                 // Tax%    (e.g. 5%)
                    Money(line.TotalTax),                                              // Tax Amt (e.g. 2.38)
                    Money(line.TotalPrice + line.TotalTax)                            // Amount
                }).ToList()
            };
        }

        /// <summary>
        /// VAT basic: Item | Qty | Rate [| Tax%] | Taxable Amount.
        /// </summary>
        private static ReportTableSection BuildVatBasicItemsTable(
            PosReceiptSnapshot snapshot,
            PosReceiptType receiptType)
        {
            // Only detailed receipts get the Tax% column; headers and rows are chosen by the same
            // flag, so column counts match.
            var showTaxPercent = receiptType == PosReceiptType.Detailed;
            // This table shows TotalPrice without tax, so the VAT is visible only in the totals
            // table.
            return new ReportTableSection
            {
                Title = "Items",
                Headers = showTaxPercent
                    ? new[] { "Item Name", "Qty", "Rate", "Tax%", "Taxable Amount" }
                    : new[] { "Item Name", "Qty", "Rate", "Taxable Amount" },
                Rows = snapshot.Lines.Select(line => (IReadOnlyList<string>)(showTaxPercent
                    ? new[]
                    {
                        line.ItemName,
                        $"{line.Quantity:0.##}",
                        Money(line.Price),
                        line.TaxRate > 0 ? $"{line.TaxRate:0.##}%" : "-",
                        Money(line.TotalPrice)
                    }
                    : new[]
                    {
                        line.ItemName,
                        $"{line.Quantity:0.##}",
                        Money(line.Price),
                        Money(line.TotalPrice)
                    })).ToList()
            };
        }

        /// <summary>
        /// VAT detailed: Sl | Item | HSN | Qty | Tax% | Rate | Taxable | Tax Amt | Total.
        /// </summary>
        private static ReportTableSection BuildVatDetailedItemsTable(PosReceiptSnapshot snapshot)
        {
            // The Total column equals Taxable plus Tax Amt on each row, so each row shows the full
            // tax breakdown.
            return new ReportTableSection
            {
                Title   = "Items",
                Headers = new[] { "Sl", "Item", "HSN", "Qty", "Tax%", "Rate", "Taxable", "Tax Amt", "Total" },
                Rows    = snapshot.Lines.Select((line, index) => (IReadOnlyList<string>)new[]
                {
                    $"{index + 1}",
                    line.ItemName,
                    line.HsnOrSac,
                    $"{line.Quantity:0.##}",
                    line.TaxRate > 0 ? $"{line.TaxRate:0.##}%" : "-",
                    Money(line.Price),
                    Money(line.TotalPrice),
                    Money(line.TotalTax),
                    Money(line.TotalPrice + line.TotalTax)
                }).ToList()
            };
        }

        /// <summary>
        /// Basic receipt items: Sl | Item Name | Qty | Total.
        /// </summary>
        private static ReportTableSection BuildSimpleItemsTable(PosReceiptSnapshot snapshot)
        {
            // Used when the layout hides tax: no rate or tax columns, and the Total column already
            // includes the line tax.
            return new ReportTableSection
            {
                Title   = "Items",
                Headers = new[] { "Sl", "Item Name", "Qty", "Total" },
                Rows    = snapshot.Lines.Select((line, index) => (IReadOnlyList<string>)new[]
                {
                    $"{index + 1}",
                    line.ItemName,
                    $"{line.Quantity:0.##}",
                    Money(line.TotalPrice + line.TotalTax)
                }).ToList()
            };
        }

        /// <summary>
        /// Mirrors BuildTotalsTable without the CGST/SGST/IGST split, plus layout-specific rows.
        /// </summary>
        private static ReportTableSection BuildNonGstTotalsTable(PosReceiptSnapshot snapshot, BillPrintLayout layout)
        {
            var rows = new List<IReadOnlyList<string>>();

            // Hidden-tax receipts return early with a single Total row, so no discount, cess or
            // handling rows appear.
            if (layout.HideTax)
            {
                // Basic receipt: single Total row, no tax breakdown.
                rows.Add(new[] { "Total", Money(snapshot.GrandTotal) });
                return new ReportTableSection { Title = "Totals", Rows = rows };
            }

            if (snapshot.DiscountAmount > 0)
                rows.Add(new[] { "Discount",       "-" + Money(snapshot.DiscountAmount) });

            rows.Add(new[] { "Taxable amount", Money(snapshot.NetAmount) });

            // Same derivation as the GST totals: grand total minus net, cess and handling, with
            // the stored TaxAmount used when the result is negative.
            var taxTotal = Math.Round(
                snapshot.GrandTotal - snapshot.NetAmount
                                    - snapshot.CessAmount - snapshot.HandlingCharges, 2);
            if (taxTotal < 0) taxTotal = snapshot.TaxAmount;

            // A zero or negative derived tax prints no tax row; the caption is VAT for VAT layouts
            // and Tax otherwise.
            if (taxTotal > 0)
                rows.Add(new[] { layout.IsVat ? "VAT" : "Tax", Money(taxTotal) });

            if (snapshot.CessAmount > 0)
                rows.Add(new[] { "Cess",     Money(snapshot.CessAmount) });
            if (snapshot.HandlingCharges > 0)
                rows.Add(new[] { "Handling", Money(snapshot.HandlingCharges) });

            rows.Add(new[] { "Grand Total", Money(snapshot.GrandTotal) });

            // VAT basic bills repeat the grand total as a separate BILL AMOUNT row after Grand
            // Total.
            if (layout.IsVat && !layout.IsVatDetailed)
                rows.Add(new[] { "BILL AMOUNT", Money(snapshot.GrandTotal) });

            return new ReportTableSection { Title = "Totals", Rows = rows };
        }

        /// <summary>
        /// Blank parts are dropped and the rest trimmed, so an address with no city prints without
        /// a trailing comma, and both blank give an empty string.
        /// </summary>
        private static string JoinShopAddress(AppSettings settings)
        {
            var parts = new[] { settings.ShopAddress, settings.ShopCity }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part!.Trim());
            return string.Join(", ", parts);
        }
    }
}
