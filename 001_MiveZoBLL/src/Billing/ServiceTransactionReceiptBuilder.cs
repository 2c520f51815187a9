/*
 * Turns a service transaction draft into a printable receipt draft for a given tax mode and
 * customer. It refreshes the draft's totals first, then decides whether the supply is inside the
 * shop's state. Tax is split into CGST/SGST or IGST at bill level here and again per line in
 * BuildLine under the same rule. Money values pass through ToDecimal, and the title comes from
 * DocumentTitle.
 */
using System;
using System.Linq;
using MiveZo.BLL.Transactions;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing
{
    /// <summary>
    /// Converts a <see cref="ServiceTransactionDraft"/> into a
    /// <see cref="BillReceiptDraft"/> for receipt printing.
    /// </summary>
    public static class ServiceTransactionReceiptBuilder
    {
        // Build from the draft plus the effective per-bill context (tax mode / customer).
        public static BillReceiptDraft Build(
            ServiceTransactionDraft draft,
            AppSettings settings,
            BillTaxMode taxMode,
            string customerName,
            string customerPhone,
            string customerState)
        {
            // Called before any amount is read, so the receipt uses the draft's figures as they
            // stand after recalculation.
            TransactionsBLL.RecalculateTotals(draft);

            bool isGstMode = taxMode == BillTaxMode.Gst;
            string shopState = settings.State?.Trim() ?? "";
            string custState = customerState?.Trim() ?? "";
            // Outside GST mode the supply counts as inside-state, which only affects GST splits;
            // in GST mode the state comparison is left to GstSupplyTax.
            bool isInside = !isGstMode || GstSupplyTax.IsInsideState(shopState, custState);
            PosReceiptType receiptType = PosReceiptTypeExtensions.FromLabel(draft.ReceiptType);

            // Half-rate split at transaction level: CGST = SGST = tax/2, IGST/VAT = tax.
            double tax = draft.TaxAmount;
            // Example: GST with tax 18.50 inside the state gives CGST 9.25 and SGST 9.25, and
            // outside it gives IGST 18.50; VAT or General mode gives zero for all three.
            double cgst = isGstMode && isInside ? Math.Round(tax / 2.0, 2) : 0.0;
            double sgst = cgst;
            double igst = isGstMode && !isInside ? tax : 0.0;

            string footer = settings.ReceiptFooterText;
            // Status 2 appends the cancelled marker to the footer, or uses the marker alone when
            // the footer is blank.
            if (draft.Status == 2)
            {
                footer = string.IsNullOrWhiteSpace(footer) ? "CANCELLED" : footer + "  ·  CANCELLED";
            }

            // The GSTIN shows only in GST mode. VatTotal is filled only for VAT and TaxTotal only
            // for General, so in GST mode the tax appears only through the CGST, SGST and IGST
            // fields.
            return new BillReceiptDraft
            {
                ReceiptType = receiptType,
                ShowDetailedTaxInfo = isGstMode && receiptType == PosReceiptType.Detailed,
                IsGstMode = isGstMode,
                TaxMode = taxMode,
                IsInsideStateSupply = isInside,
                DocumentTitle = DocumentTitle(taxMode),
                DocumentNo = draft.TransactionId,
                DocumentDate = draft.TransactionDate,
                ShopName = string.IsNullOrWhiteSpace(settings.ShopName) ? "SelleVex Plus" : settings.ShopName,
                ShopAddress = settings.ShopAddress,
                ShopPhone = settings.ShopPhone,
                ShopGstin = isGstMode ? settings.Gstin : "",
                ShopTin = settings.TinNo,
                ShopCst = settings.CstNo,
                ShopSsi = settings.SsiNo,
                ShopCity = settings.ShopCity,
                CustomerName = customerName?.Trim() ?? "",
                CustomerPhone = customerPhone?.Trim() ?? "",
                CustomerState = custState,
                PaymentType = draft.PaymentType,
                SalesPerson = draft.UserName,
                TaxModeLabel = taxMode.ToDisplayLabel(),
                SubTotal = ToDecimal(draft.GrossAmount),
                DiscountTotal = ToDecimal(draft.DiscountAmount),
                Cgst = ToDecimal(cgst),
                Sgst = ToDecimal(sgst),
                Igst = ToDecimal(igst),
                VatTotal = taxMode == BillTaxMode.Vat ? ToDecimal(tax) : 0m,
                TaxTotal = taxMode == BillTaxMode.General ? ToDecimal(tax) : 0m,
                GrandTotal = ToDecimal(draft.GrandTotal),
                AmountPayable = ToDecimal(draft.Balance),
                FooterText = footer,
                // Every line carries the same per-line tax treatment as the bill.
                Lines = draft.Lines.Select(line => BuildLine(line, isGstMode, isInside)).ToList()
            };
        }

        private static string DocumentTitle(BillTaxMode taxMode)
        {
            // Any mode other than GST or VAT, General included, gets the plain title.
            switch (taxMode)
            {
                case BillTaxMode.Gst: return "Tax Invoice (Services)";
                case BillTaxMode.Vat: return "VAT Invoice (Services)";
                default: return "Service Transaction";
            }
        }

        /// <summary>
        /// Applies the bill's inside/outside decision to one line's TotalTax, rounding each half on
        /// its own; quantity is cast without rounding and the unit is fixed.
        /// </summary>
        private static BillReceiptLine BuildLine(ServiceTransactionLine line, bool isGstMode, bool isInside)
        {
            double lineTax = line.TotalTax;
            double lineCgst = isGstMode && isInside ? Math.Round(lineTax / 2.0, 2) : 0.0;
            double lineSgst = lineCgst;
            double lineIgst = isGstMode && !isInside ? lineTax : 0.0;

            return new BillReceiptLine
            {
                ItemName = line.ServiceName,
                Qty = (decimal)line.Quantity,
                Unit = "No",
                Price = ToDecimal(line.Rate),
                TaxPercent = ToDecimal(line.TaxRate),
                TaxableAmount = ToDecimal(line.Amount),
                TaxAmount = ToDecimal(lineTax),
                CgstAmount = ToDecimal(lineCgst),
                SgstAmount = ToDecimal(lineSgst),
                IgstAmount = ToDecimal(lineIgst),
                Amount = ToDecimal(line.LineTotal)
            };
        }

        private static decimal ToDecimal(double value)
        {
            // Rounds to two places with halves going away from zero, then converts to decimal.
            return (decimal)Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
