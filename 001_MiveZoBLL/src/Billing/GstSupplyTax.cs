/*
 * Decides whether a sale is inside the shop's state and shapes a product's stored tax rows to
 * match that supply: SGST and CGST within the state, IGST across states. FilterRatesForSupply
 * keeps the matching rows plus every cess row. When no main row fits, it builds the missing ones
 * from what is stored, either by splitting IGST in half or by adding SGST and CGST into one IGST
 * row. CombinedRate runs that filter and reduces the result to a single GST percentage for
 * inclusive pricing. State names are normalized before they are compared, so a numeric code prefix
 * or extra spaces do not make the sale count as inter-state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing
{
    /// <summary>
    /// Inside same state: SGST + CGST (and cess on those components).
    /// Interstate / different state: IGST (and cess on IGST).
    /// </summary>
    public static partial class GstSupplyTax
    {
        /// <summary>
        /// Both names are normalized first. A blank customer or shop state counts as same-state,
        /// and the comparison ignores case.
        /// </summary>
        public static bool IsInsideState(string shopState, string customerState)
        {
            customerState = NormalizeStateName(customerState);
            if (string.IsNullOrEmpty(customerState))
            {
                // No state on bill → same-state (SGST+CGST), matching store GST billing.
                return true;
            }

            shopState = NormalizeStateName(shopState);
            if (string.IsNullOrEmpty(shopState))
            {
                return true;
            }

            return customerState.Equals(shopState, StringComparison.OrdinalIgnoreCase);
        }

        public static IReadOnlyList<ItemTaxRate> FilterRatesForSupply(IReadOnlyList<ItemTaxRate> rates, bool isInsideState)
        {
            // An empty list is returned as is, so no rows are synthesized from nothing.
            if (rates.Count == 0)
            {
                return rates;
            }

            // Any row whose name holds CESS passes for either supply, including an IGST cess on a
            // same-state sale.
            var filtered = rates
                .Where(rate => AppliesToSupply(rate.TaxCategoryName, isInsideState))
                .ToList();

            // Synthesis happens only when no stored non-cess row fits the supply. Cess rows that
            // fit are kept beside the synthesized rows.
            if (filtered.Any(rate => !GstCessCalculator.IsCessRate(rate)))
            {
                return filtered;
            }

            if (!isInsideState)
            {
                // Legacy same-state SGST+CGST rates synthesized as IGST.
                return WithCessRows(SynthesizeIgstRates(rates), rates, filtered);
            }

            // Outside state stored only as IGST — synthesize SGST + CGST split.
            return WithCessRows(SynthesizeInsideStateRates(rates), rates, filtered);
        }

        private static IReadOnlyList<ItemTaxRate> WithCessRows(
            IReadOnlyList<ItemTaxRate> synthesized,
            IReadOnlyList<ItemTaxRate> rates,
            List<ItemTaxRate> cessRows)
        {
            if (cessRows.Count == 0)
            {
                return synthesized;
            }

            // When synthesis had nothing to build it hands back the original list. Only the
            // fitting cess rows are returned then, so main rows for the other supply are not
            // brought back in.
            if (ReferenceEquals(synthesized, rates))
            {
                return cessRows;
            }

            // Example: an IGST 18% row split into SGST 9% and CGST 9% is followed by the kept cess
            // rows.
            return synthesized.Concat(cessRows).ToList();
        }

        /// <summary>Single combined GST % for MRP (inclusive) pricing on the sale line.</summary>
        public static double CombinedRate(
            IReadOnlyList<ItemTaxRate> rates,
            bool isInsideState,
            double fallbackRate = 0,
            bool excludeCess = false)
        {
            // Rates ≤ 0 after filtering fall back to the caller's rate, so a product with no
            // usable rows still prices at its default percentage.
            var supply = FilterRatesForSupply(rates, isInsideState);
            if (excludeCess)
            {
                supply = supply.Where(rate => !GstCessCalculator.IsCessRate(rate)).ToList();
            }

            var combined = ResolveCombinedGstPercent(supply);
            if (combined <= 0)
            {
                return fallbackRate;
            }

            return combined;
        }

        /// <summary>Calculator / preview: combined GST % = SGST + CGST, or IGST only.</summary>
        public static double ResolveCombinedGstPercent(IReadOnlyList<ItemTaxRate> rates)
        {
            double sgst = 0;
            double cgst = 0;
            double igst = 0;
            // For each name a later row overwrites an earlier one, so duplicates are not added. A
            // name holding both SGST and CGST counts as SGST.
            foreach (var rate in rates)
            {
                if (GstCessCalculator.IsCessRate(rate))
                {
                    continue;
                }

                var name = rate.TaxCategoryName.ToUpperInvariant();
                if (name.Contains("SGST"))
                {
                    sgst = rate.TaxRate;
                }
                else if (name.Contains("CGST"))
                {
                    cgst = rate.TaxRate;
                }
                else if (name.Contains("IGST"))
                {
                    igst = rate.TaxRate;
                }
            }

            // SGST + CGST takes priority over IGST, e.g. 9 + 9 = 18 even if an IGST row is also
            // present.
            if (sgst + cgst > 0)
            {
                return sgst + cgst;
            }

            if (igst > 0)
            {
                return igst;
            }

            // When no row is named SGST, CGST or IGST, all non-cess rates are summed; a single 5%
            // row under another name gives 5.
            return rates.Where(rate => !GstCessCalculator.IsCessRate(rate))
                .Sum(rate => rate.TaxRate);
        }

        private static IReadOnlyList<ItemTaxRate> SynthesizeInsideStateRates(IReadOnlyList<ItemTaxRate> rates)
        {
            var sgst = rates.FirstOrDefault(rate => rate.TaxCategoryName.Contains("SGST", StringComparison.OrdinalIgnoreCase));
            var cgst = rates.FirstOrDefault(rate => rate.TaxCategoryName.Contains("CGST", StringComparison.OrdinalIgnoreCase));
            var igst = rates.FirstOrDefault(rate =>
                rate.TaxCategoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase) &&
                !rate.TaxCategoryName.Contains("CESS", StringComparison.OrdinalIgnoreCase));

            var existing = new List<ItemTaxRate>();
            if (sgst != null)
            {
                existing.Add(sgst);
            }

            if (cgst != null)
            {
                existing.Add(cgst);
            }

            // Existing SGST/CGST rows are returned unchanged and no split is done.
            if (existing.Count > 0)
            {
                return existing;
            }

            if (igst == null || igst.TaxRate <= 0)
            {
                return rates;
            }

            // Example: IGST 18% with amount 36.00 becomes SGST and CGST rows of 9% and 18.00 each,
            // both keeping the IGST row's category id. Rates are rounded to 4 places and amounts
            // to 2.
            var half = Math.Round(igst.TaxRate / 2.0, 4);
            var halfAmount = Math.Round(igst.TaxAmount / 2.0, 2);
            return new[]
            {
                new ItemTaxRate(igst.TaxCategoryId, "SGST", half, halfAmount),
                new ItemTaxRate(igst.TaxCategoryId, "CGST", half, halfAmount)
            };
        }

        private static IReadOnlyList<ItemTaxRate> SynthesizeIgstRates(IReadOnlyList<ItemTaxRate> rates)
        {
            var sgst = rates.FirstOrDefault(rate => rate.TaxCategoryName.Contains("SGST", StringComparison.OrdinalIgnoreCase));
            var cgst = rates.FirstOrDefault(rate => rate.TaxCategoryName.Contains("CGST", StringComparison.OrdinalIgnoreCase));
            var igstBase = rates.FirstOrDefault(rate =>
                rate.TaxCategoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase)
                && !rate.TaxCategoryName.Contains("CESS", StringComparison.OrdinalIgnoreCase));
            // A positive non-cess IGST row is used alone rather than being rebuilt from its
            // components.
            if (igstBase != null && igstBase.TaxRate > 0)
            {
                return new[] { igstBase };
            }

            // Example: SGST 9% (amount 9.00) and CGST 9% (amount 9.00) become one IGST row at 18%
            // with amount 18.00. The category id is taken from CGST, then SGST, then "0".
            var rate = (sgst?.TaxRate ?? 0) + (cgst?.TaxRate ?? 0);
            if (rate <= 0)
            {
                return rates;
            }

            var amount = (sgst?.TaxAmount ?? 0) + (cgst?.TaxAmount ?? 0);
            return new[] { new ItemTaxRate(cgst?.TaxCategoryId ?? sgst?.TaxCategoryId ?? "0", "IGST", rate, amount) };
        }

        private static bool AppliesToSupply(string categoryName, bool isInsideState)
        {
            var name = categoryName.ToUpperInvariant();
            // The name is upper-cased first, so CESS, SGST, CGST and IGST match in any case.
            if (name.Contains("CESS"))
            {
                return true;
            }

            if (isInsideState)
            {
                return name.Contains("SGST") || name.Contains("CGST");
            }

            return name.Contains("IGST");
        }
    }

    public static partial class GstSupplyTax
    {
        /// <summary>
        /// Trims, collapses inner spaces and drops a leading "32-" style state code, so "32-Kerala"
        /// and " Kerala " compare equal. Null gives "".
        /// </summary>
        private static string NormalizeStateName(string? stateName)
        {
            // Splitting on whitespace with empty entries removed and joining with single spaces
            // trims the ends and collapses inner runs.
            string name = string.Join(" ", (stateName ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            int dash = name.IndexOf('-');
            // The dash must come after at least one character, and that prefix must be all digits.
            // A name like "Jammu-Kashmir" is therefore kept whole, while "32-Kerala" becomes
            // "Kerala".
            if (dash > 0 && name.Substring(0, dash).Trim().All(char.IsDigit))
            {
                name = name.Substring(dash + 1).Trim();
            }

            return name;
        }
    }
}
