/*
 * Computes GST and VAT cess amounts from a line's tax-rate rows, and previews them from a
 * tax-inclusive MRP. CalculateLineCess first picks the cess rows that fit the supply (same-state
 * SGST/CGST or inter-state IGST) in GetApplicableCessRates, then CalculatePerComponentCessAmount
 * backs the taxable base out of the inclusive line amount and applies each cess to its parent
 * component's GST. The preview methods chain the small MRP helpers the same way: taxable base,
 * then component GST, then cess on that tax. Every method is static and holds no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiveZo.BLL.Products;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing
{
    /// <summary>
    /// GST cess: SGST-cess on SGST component, CGST-cess on CGST, IGST-cess on IGST.
    /// Cess categories reference their main GST category.
    /// </summary>
    public static class GstCessCalculator
    {
        public static bool IsCessRate(ItemTaxRate rate)
        {
            return GstTaxCategoryHelper.IsCessRate(rate);
        }

        /// <summary>
        /// The line amount is treated as GST-inclusive, like an MRP, so the base is backed out of
        /// it rather than used directly. Returns 0 when cess is switched off or no cess row fits
        /// the supply.
        /// </summary>
        public static double CalculateLineCess(
            decimal lineGross,
            decimal gstTaxAmount,
            IReadOnlyList<ItemTaxRate> allRates,
            bool isInsideState,
            double purchasePrice,
            bool includeCess)
        {
            if (!includeCess)
            {
                return 0;
            }

            var cessRates = GetApplicableCessRates(allRates, isInsideState);
            if (cessRates.Count == 0)
            {
                return 0;
            }

            return CalculatePerComponentCessAmount((double)lineGross, allRates, cessRates);
        }

        /// <summary>
        /// Product MRP includes GST. Taxable base = MRP × 100 / (100 + total GST%).
        /// </summary>
        public static double TaxableAmountFromMrp(double mrp, double totalGstRate)
        {
            // Non-positive inputs return the MRP unchanged, so a zero-rate product is taxed on its
            // full price. Example: MRP 118 at 18% gives 118 × 100 / 118 = 100.
            if (totalGstRate <= 0 || mrp <= 0)
            {
                return mrp;
            }

            return mrp * 100.0 / (100.0 + totalGstRate);
        }

        public static double TotalGstFromMrp(double mrp, double totalGstRate)
        {
            if (totalGstRate <= 0 || mrp <= 0)
            {
                return 0;
            }

            // Example: MRP 118 at 18% gives 118 × 18 / 118 = 18, the tax part of the inclusive
            // price.
            return mrp * totalGstRate / (100.0 + totalGstRate);
        }

        /// <summary>
        /// Component GST amount on product taxable base.
        /// </summary>
        public static double ComponentGstOnTaxable(double taxableAmount, double componentRate)
        {
            if (componentRate <= 0 || taxableAmount <= 0)
            {
                return 0;
            }

            // Example: taxable 100 at a 9% CGST component gives 9.
            return taxableAmount * componentRate / 100.0;
        }

        public static double ComponentGstFromMrp(double mrp, double totalGstRate, double componentRate)
        {
            return ComponentGstOnTaxable(TaxableAmountFromMrp(mrp, totalGstRate), componentRate);
        }

        public static double CessOnTaxAmount(double componentGstTaxAmount, double cessRate)
        {
            if (componentGstTaxAmount <= 0 || cessRate <= 0)
            {
                return 0;
            }

            // Cess is a percentage of the tax, not of the price. Example: 9 of CGST with a 10%
            // cess gives 0.9.
            return componentGstTaxAmount * cessRate / 100.0;
        }

        /// <summary>Preview cess on MRP: CGST cess = CGST% of MRP portion × cess%, SGST similarly, IGST = tax × cess.</summary>
        public static double PreviewProductCessAmount(
            double mrp,
            double totalGstRate,
            double sgstGstRate,
            double cgstGstRate,
            double sgstCessRate,
            double cgstCessRate,
            double igstCessRate,
            string slot)
        {
            // Any other slot text returns 0, and a null slot throws at the first Equals call.
            if (mrp <= 0 || totalGstRate <= 0)
            {
                return 0;
            }

            if (slot.Equals("SGST", StringComparison.OrdinalIgnoreCase))
            {
                return CessOnTaxAmount(ComponentGstFromMrp(mrp, totalGstRate, sgstGstRate), sgstCessRate);
            }

            if (slot.Equals("CGST", StringComparison.OrdinalIgnoreCase))
            {
                return CessOnTaxAmount(ComponentGstFromMrp(mrp, totalGstRate, cgstGstRate), cgstCessRate);
            }

            if (slot.Equals("IGST", StringComparison.OrdinalIgnoreCase))
            {
                // IGST uses the whole GST rate as its component, so MRP 118 at 18% with a 10% cess
                // gives 18 × 10% = 1.8.
                return CessOnTaxAmount(ComponentGstFromMrp(mrp, totalGstRate, totalGstRate), igstCessRate);
            }

            return 0;
        }

        /// <summary>Total cess on MRP for inside-state billing (SGST + CGST cess).</summary>
        public static double PreviewInsideStateBillingCessTotal(
            double mrp,
            double totalGstRate,
            double sgstGstRate,
            double cgstGstRate,
            double sgstCessRate,
            double cgstCessRate)
        {
            // The IGST cess argument is 0 because only the SGST and CGST slots are asked for.
            // Example: MRP 118, 18% total, 9% + 9% components, 10% cess on each gives 0.9 + 0.9 =
            // 1.8.
            return PreviewProductCessAmount(mrp, totalGstRate, sgstGstRate, cgstGstRate, sgstCessRate, cgstCessRate, 0, "SGST")
                + PreviewProductCessAmount(mrp, totalGstRate, sgstGstRate, cgstGstRate, sgstCessRate, cgstCessRate, 0, "CGST");
        }

        /// <summary>Total cess on MRP for inter-state billing (IGST cess only).</summary>
        public static double PreviewInterStateBillingCessTotal(double mrp, double totalGstRate, double igstCessRate)
        {
            return PreviewProductCessAmount(mrp, totalGstRate, 0, 0, 0, 0, igstCessRate, "IGST");
        }

        private static double CalculatePerComponentCessAmount(
            double lineMrp,
            IReadOnlyList<ItemTaxRate> allRates,
            IReadOnlyList<ItemTaxRate> cessRates)
        {
            // Cess rows are removed first so the total GST rate and the parent lookup see only
            // main tax rows.
            var gstMainLines = allRates.Where(rate => !IsCessRate(rate)).ToList();
            var totalGstRate = ResolveTotalGstRate(gstMainLines);
            // Without a main GST rate the taxable base cannot be derived, so no cess is charged.
            if (totalGstRate <= 0)
            {
                return 0;
            }

            var taxableAmount = TaxableAmountFromMrp(lineMrp, totalGstRate);
            double totalCess = 0;

            foreach (var cessRate in cessRates)
            {
                // A cess row whose id yields no parent id is skipped rather than failing the line.
                var parentId = GstTaxCategoryHelper.ParentIdFromCessCategoryId(cessRate.TaxCategoryId);
                if (string.IsNullOrEmpty(parentId))
                {
                    continue;
                }

                var parent = gstMainLines.FirstOrDefault(line =>
                    line.TaxCategoryId.Equals(parentId, StringComparison.OrdinalIgnoreCase));
                var parentRate = parent?.TaxRate ?? 0;
                // A missing parent, or a non-positive parent or cess rate, adds nothing. Example:
                // taxable 100, parent CGST 9%, cess 10% adds 9 × 10% = 0.9.
                if (parentRate <= 0 || cessRate.TaxRate <= 0)
                {
                    continue;
                }

                var componentAmount = ComponentGstOnTaxable(taxableAmount, parentRate);
                totalCess += CessOnTaxAmount(componentAmount, cessRate.TaxRate);
            }

            return totalCess;
        }

        private static double ResolveTotalGstRate(IReadOnlyList<ItemTaxRate> gstLines)
        {
            // A positive IGST rate wins outright; otherwise SGST and CGST are added, e.g. 9 + 9 =
            // 18. Only the first row matching each name is used.
            var igst = gstLines.FirstOrDefault(line => line.TaxCategoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase));
            if (igst?.TaxRate > 0)
            {
                return igst.TaxRate;
            }

            var sgst = gstLines.FirstOrDefault(line => line.TaxCategoryName.Contains("SGST", StringComparison.OrdinalIgnoreCase))?.TaxRate ?? 0;
            var cgst = gstLines.FirstOrDefault(line => line.TaxCategoryName.Contains("CGST", StringComparison.OrdinalIgnoreCase))?.TaxRate ?? 0;
            return sgst + cgst;
        }

        private static IReadOnlyList<ItemTaxRate> GetApplicableCessRates(IReadOnlyList<ItemTaxRate> rates, bool isInsideState)
        {
            // Each id comes from the first non-cess row whose name holds the token, or null if
            // there is none.
            var sgstId = FindCategoryId(rates, "SGST");
            var cgstId = FindCategoryId(rates, "CGST");
            var igstId = FindCategoryId(rates, "IGST");

            if (isInsideState)
            {
                var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(sgstId))
                {
                    ids.Add(GstTaxCategoryHelper.BuildCessCategoryId(sgstId));
                }

                if (!string.IsNullOrEmpty(cgstId))
                {
                    ids.Add(GstTaxCategoryHelper.BuildCessCategoryId(cgstId));
                }

                // Once a main SGST or CGST id exists, only rows carrying the cess id built from it
                // count, and the name-based fallback below is not used, even if that match finds
                // nothing.
                if (ids.Count > 0)
                {
                    return rates.Where(rate => ids.Contains(rate.TaxCategoryId)).ToList();
                }

                // Used only when no main SGST/CGST row exists: every cess row whose name lacks
                // IGST is taken.
                return rates.Where(rate => IsCessRate(rate) && !rate.TaxCategoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase)).ToList();
            }

            var igstCessId = string.IsNullOrEmpty(igstId) ? null : GstTaxCategoryHelper.BuildCessCategoryId(igstId);
            if (!string.IsNullOrEmpty(igstCessId))
            {
                var exact = rates.Where(rate => rate.TaxCategoryId.Equals(igstCessId, StringComparison.OrdinalIgnoreCase)).ToList();
                // An exact IGST-cess id match is preferred; if there is none, cess rows whose name
                // holds IGST are used.
                if (exact.Count > 0)
                {
                    return exact;
                }
            }

            return rates.Where(rate => IsCessRate(rate) && rate.TaxCategoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private static string FindCategoryId(IReadOnlyList<ItemTaxRate> rates, string token)
        {
            return rates.FirstOrDefault(rate =>
                rate.TaxCategoryName.Contains(token, StringComparison.OrdinalIgnoreCase) && !IsCessRate(rate))
                ?.TaxCategoryId;
        }

        /// <summary>VAT cess: each cess rate applied to the line VAT amount.</summary>
        public static double CalculateVatLineCess(double lineVatTaxAmount, IReadOnlyList<ItemTaxRate> allRates, bool includeCess)
        {
            if (!includeCess || lineVatTaxAmount <= 0)
            {
                return 0;
            }

            double totalCess = 0;
            // Every cess row is applied to the same VAT amount with no supply filtering, so two 1%
            // cess rows on 12 of VAT give 0.24.
            foreach (var cessRate in allRates.Where(IsCessRate))
            {
                totalCess += CessOnTaxAmount(lineVatTaxAmount, cessRate.TaxRate);
            }

            return totalCess;
        }

        public static double PreviewVatCessAmount(double sellingPrice, double vatRate, double vatCessRate, bool taxIncluded)
        {
            if (sellingPrice <= 0 || vatRate <= 0 || vatCessRate <= 0)
            {
                return 0;
            }

            // A tax-included price is split with the same inclusive formula used for GST: 112 at
            // 12% gives 12 of VAT, the same as an exclusive 100 at 12%.
            var vatAmount = taxIncluded
                ? TotalGstFromMrp(sellingPrice, vatRate)
                : sellingPrice * vatRate / 100.0;
            return CessOnTaxAmount(vatAmount, vatCessRate);
        }
    }
}
