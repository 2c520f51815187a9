/*
 * Reads and writes per-item tax data for a point-of-sale database: tax categories, an item's
 * per-category tax rows, its purchase and stock details, and a GST rate slab list kept as XML in
 * the default settings table. SaveGstTaxSettings is the main write path. It checks the rates
 * against the slab list and makes sure the GST categories exist. It then resolves three category
 * slots by position (SGST, CGST, IGST), builds tax rows and optional cess rows from the selling
 * price, replaces the item's tax rows and upserts its stock details. All SQL is built as text,
 * with string values passed through SqlQuote and run by the inherited m_objDatabaseUtils. Public
 * methods report failure through an errorMessage out parameter rather than by throwing.
 */
using MiveZo.BLL.Billing;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace MiveZo.BLL.Products
{
    /// <summary>
    /// Apart from the injected category ensurer, instances hold no state, so every call reads the
    /// database afresh through the m_objDatabaseUtils inherited from BLLBase.
    /// </summary>
    public sealed class PosTaxBLL : BLLBase
    {
        /// <summary>
        /// Called only from SaveGstTaxSettings, before categories are loaded for slot resolution.
        /// </summary>
        private readonly GstTaxCategoryEnsure gstCategoryEnsure;

        public PosTaxBLL(GstTaxCategoryEnsure gstCategoryEnsure)
        {
            this.gstCategoryEnsure = gstCategoryEnsure;
        }

        /// <summary>
        /// In Gst mode the result is ordered by the helper. If it has fewer than three entries, it
        /// is merged with all categories (tagged ones first, duplicates by id dropped) and
        /// reordered, so that untagged SGST/CGST/IGST rows can fill the missing slots. Any
        /// exception yields an empty list with the exception message.
        /// </summary>
        public IReadOnlyList<TaxCategoryInfo> LoadTaxCategories(BillTaxMode mode, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                // COALESCE turns a NULL tag into an empty string, so untagged rows never match
                // GST. The non-GST branch lists NULL separately because NULL <> 'GST' is not true
                // in SQL and would otherwise drop those rows.
                string filter = mode == BillTaxMode.Gst
                    ? "UPPER(TRIM(COALESCE(Reserved1, ''))) = 'GST'"
                    : "(Reserved1 IS NULL OR UPPER(TRIM(Reserved1)) <> 'GST')";

                var dataSet = m_objDatabaseUtils.GetRecords(
                    "Result",
                    $@"SELECT TaxCategoryId, TaxCategoryName, Reserved1
FROM SM_POS_TAX_CATEGORY_TB
WHERE {filter}");

                // A query with no result table gives an empty list with errorMessage left null.
                if (dataSet.Tables.Count == 0)
                {
                    return Array.Empty<TaxCategoryInfo>();
                }

                var list = new List<TaxCategoryInfo>();
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    string id = Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "";
                    string name = Convert.ToString(row["TaxCategoryName"])?.Trim() ?? id;
                    string? reserved = Convert.ToString(row["Reserved1"])?.Trim();
                    // Rows whose trimmed id is empty are skipped, so every returned category has a
                    // usable id.
                    if (!string.IsNullOrEmpty(id))
                    {
                        list.Add(new TaxCategoryInfo(id, name, reserved));
                    }
                }

                list = GstTaxCategoryHelper.OrderGstCategories(list).ToList();
                // The merge applies only to GST mode. Non-GST mode returns the filtered, ordered
                // list unchanged.
                if (list.Count < 3 && mode == BillTaxMode.Gst)
                {
                    list = GstTaxCategoryHelper.OrderGstCategories(MergeTaxCategories(list, LoadAllTaxCategories())).ToList();
                }

                // Reached only when both the tagged list and the merge came out empty. The
                // fallback resets errorMessage to null.
                if (list.Count == 0 && mode == BillTaxMode.Gst)
                {
                    return LoadGstCategoriesFallback(out errorMessage);
                }

                return list;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<TaxCategoryInfo>();
            }
        }

        /// <summary>
        /// Uses the same row mapping as LoadTaxCategories but applies no filter and no ordering. It
        /// has no try block, so database exceptions reach the caller. LoadTaxCategories catches
        /// them; SaveGstTaxSettings does not.
        /// </summary>
        private IReadOnlyList<TaxCategoryInfo> LoadAllTaxCategories()
        {
            var dataSet = m_objDatabaseUtils.GetRecords(
                "Result",
                @"SELECT TaxCategoryId, TaxCategoryName, Reserved1
FROM SM_POS_TAX_CATEGORY_TB");
            if (dataSet.Tables.Count == 0)
            {
                return Array.Empty<TaxCategoryInfo>();
            }

            var list = new List<TaxCategoryInfo>();
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                string id = Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "";
                string name = Convert.ToString(row["TaxCategoryName"])?.Trim() ?? id;
                string? reserved = Convert.ToString(row["Reserved1"])?.Trim();
                if (!string.IsNullOrEmpty(id))
                {
                    list.Add(new TaxCategoryInfo(id, name, reserved));
                }
            }

            return list;
        }

        /// <summary>
        /// Keeps the first occurrence of each id, compared ignoring case, so entries from primary
        /// win. For example, primary [A] and secondary [a, B] give [A, B].
        /// </summary>
        private static IReadOnlyList<TaxCategoryInfo> MergeTaxCategories(
            IReadOnlyList<TaxCategoryInfo> primary,
            IReadOnlyList<TaxCategoryInfo> secondary)
        {
            var merged = new List<TaxCategoryInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TaxCategoryInfo category in primary.Concat(secondary))
            {
                if (!seen.Add(category.Id))
                {
                    continue;
                }

                merged.Add(category);
            }

            return merged;
        }

        /// <summary>Some databases keep SGST / CGST / IGST rows untagged (Reserved1 empty).</summary>
        private IReadOnlyList<TaxCategoryInfo> LoadGstCategoriesFallback(out string? errorMessage)
        {
            errorMessage = null;
            IReadOnlyList<TaxCategoryInfo> all = LoadAllTaxCategories();
            // If the helper's ordering yields nothing, the unordered full list is returned so the
            // caller still has categories to choose from.
            var ordered = GstTaxCategoryHelper.OrderGstCategories(all).ToList();
            if (ordered.Count > 0)
            {
                return ordered;
            }

            return all;
        }

        /// <summary>
        /// The LEFT JOIN keeps tax rows whose category no longer exists and shows their id as the
        /// name. Cess rows are returned as well, since nothing filters them here. On any exception
        /// the result is an empty list and the message is set.
        /// </summary>
        public IReadOnlyList<ItemTaxRate> GetItemTaxRates(string itemId, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                var dataSet = m_objDatabaseUtils.GetRecords(
                    "Result",
                    $@"SELECT t.ItemId, t.TaxCategoryId, t.TaxRate, t.TaxAmount,
       COALESCE(c.TaxCategoryName, t.TaxCategoryId) AS TaxCategoryName
FROM SM_POS_TAX_TB t
LEFT JOIN SM_POS_TAX_CATEGORY_TB c ON t.TaxCategoryId = c.TaxCategoryId
WHERE t.ItemId = {SqlQuote(itemId.Trim())}");

                if (dataSet.Tables.Count == 0)
                {
                    return Array.Empty<ItemTaxRate>();
                }

                var list = new List<ItemTaxRate>();
                foreach (DataRow row in dataSet.Tables[0].Rows)
                {
                    // ReadDouble turns missing, null or unparsable numbers into 0, so a damaged
                    // row still loads with zero amounts.
                    list.Add(new ItemTaxRate(
                        Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "",
                        Convert.ToString(row["TaxCategoryName"])?.Trim() ?? "",
                        ReadDouble(row, "TaxRate"),
                        ReadDouble(row, "TaxAmount")));
                }

                return list;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<ItemTaxRate>();
            }
        }

        /// <summary>
        /// Only the first matching row is read. A null result means either no row or an error;
        /// errorMessage tells the two apart. Reserved1 is read back as the HSN code, matching what
        /// SavePosStockDetails writes there.
        /// </summary>
        public PosStockDetails? GetPosStockDetails(string itemId, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                var dataSet = m_objDatabaseUtils.GetRecords(
                    "Result",
                    $@"SELECT ItemId, ItemName, PurchasePrice, PurchaseTaxRate, PurchaseTaxAmount, TotalPrice, Reserved1
FROM SM_POS_STOCK_DETAILS_TB
WHERE ItemId = {SqlQuote(itemId.Trim())}
LIMIT 1");

                if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                {
                    return null;
                }

                DataRow row = dataSet.Tables[0].Rows[0];
                return new PosStockDetails
                {
                    ItemId = Convert.ToString(row["ItemId"])?.Trim() ?? "",
                    ItemName = Convert.ToString(row["ItemName"])?.Trim() ?? "",
                    PurchasePrice = ReadDouble(row, "PurchasePrice"),
                    PurchaseTaxRate = ReadDouble(row, "PurchaseTaxRate"),
                    PurchaseTaxAmount = ReadDouble(row, "PurchaseTaxAmount"),
                    TotalPrice = ReadDouble(row, "TotalPrice"),
                    HsnCode = Convert.ToString(row["Reserved1"])?.Trim() ?? ""
                };
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Makes sure a settings row exists, then reads Reserved3 from the first row. When that
        /// holds no slab document, defaults are generated and saved, so later reads see the same
        /// list. On any failure it returns whatever GstRateSlabXml.Deserialize gives for null and
        /// writes nothing.
        /// </summary>
        public IReadOnlyList<CGstRateSlab> LoadGstRateSlabs()
        {
            try
            {
                EnsurePosDefaultSettingsRow();
                string? xml = ReadSingleString("SELECT Reserved3 FROM SM_POS_DEFAULT_SETTINGS_TB LIMIT 1");
                if (!GstRateSlabXml.HasDocument(xml))
                {
                    xml = GstRateSlabXml.GenerateDefaultXml();
                    SaveGstRateSlabXml(xml);
                }

                return GstRateSlabXml.Deserialize(xml);
            }
            catch
            {
                return GstRateSlabXml.Deserialize(null);
            }
        }

        /// <summary>
        /// A null or empty list is rejected before the database is touched. SaveGstRateSlabXml
        /// throws on a failed write, and that is caught here into errorMessage.
        /// </summary>
        public bool SaveGstRateSlabs(IReadOnlyList<CGstRateSlab> slabs, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                if (slabs == null || slabs.Count == 0)
                {
                    errorMessage = "At least one GST tax percentage is required.";
                    return false;
                }

                EnsurePosDefaultSettingsRow();
                SaveGstRateSlabXml(GstRateSlabXml.Serialize(slabs));
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reloads the slabs on every call, so validation can also write the default slab row as a
        /// side effect of LoadGstRateSlabs.
        /// </summary>
        public bool IsValidGstTaxRate(double rate)
        {
            return GstRateSlabXml.IsValidGstTaxRate(LoadGstRateSlabs(), rate);
        }

        /// <summary>
        /// Same check as TryValidatePurchaseGstTaxRate. Only the error text differs, so callers can
        /// tell which rate failed.
        /// </summary>
        public bool TryValidateGstTaxRate(double rate, out string? errorMessage)
        {
            if (IsValidGstTaxRate(rate))
            {
                errorMessage = null;
                return true;
            }

            errorMessage = "Please Enter Valid GST Tax Rate.";
            return false;
        }

        public bool TryValidatePurchaseGstTaxRate(double rate, out string? errorMessage)
        {
            if (IsValidGstTaxRate(rate))
            {
                errorMessage = null;
                return true;
            }

            errorMessage = "The specified GST rate was not found in the slab list.";
            return false;
        }

        /// <summary>
        /// Validation runs before any write, so a rejected rate leaves the database untouched.
        /// </summary>
        public bool SaveGstTaxSettings(
            string itemId,
            string itemName,
            double sellingPrice,
            string hsnCode,
            double sgstRate,
            double cgstRate,
            double igstRate,
            double purchasePrice,
            double purchaseTaxRate,
            IReadOnlyList<TaxCategoryInfo> categories,
            bool enablePurchaseTax,
            out string? errorMessage,
            GstCessSaveOptions? cessSettings = null)
        {
            errorMessage = null;
            itemId = itemId.Trim();
            // The total is validated, not each component. With SGST 9 and CGST 9 the total 18 must
            // be a slab; with IGST 18 the SGST and CGST values are ignored for this check.
            double totalGstRate = ResolveTotalGstRate(sgstRate, cgstRate, igstRate);
            if (!TryValidateGstTaxRate(totalGstRate, out errorMessage))
            {
                return false;
            }

            // The purchase rate is checked only when purchase tax is enabled. Otherwise
            // SavePosStockDetails stores it as 0.
            if (enablePurchaseTax && !TryValidatePurchaseGstTaxRate(purchaseTaxRate, out errorMessage))
            {
                return false;
            }

            gstCategoryEnsure.EnsureGstTaxCategories();
            // The item's current rows are read before they are replaced and passed, with the
            // merged categories, to the slot resolver. A read failure is discarded and acts as an
            // empty list.
            IReadOnlyList<ItemTaxRate> existingTaxes = GetItemTaxRates(itemId, out _);
            // The caller's categories come first in the merge, so they win over database rows that
            // have the same id.
            IReadOnlyList<TaxCategoryInfo> orderedCategories = GstTaxCategoryHelper.ResolveGstSlots(
                MergeTaxCategories(categories, LoadAllTaxCategories()),
                existingTaxes);
            if (orderedCategories.Count == 0)
            {
                errorMessage = "GST tax categories are not configured.";
                return false;
            }

            // The entries are built before the delete, so an exception thrown while computing
            // amounts leaves the stored rows unchanged.
            var entries = BuildWindowsGstTaxEntries(
                sellingPrice,
                sgstRate,
                cgstRate,
                igstRate,
                orderedCategories);

            if (cessSettings is not null)
            {
                AddWindowsCessEntries(entries, sellingPrice, cessSettings, orderedCategories, sgstRate, cgstRate, igstRate);
            }

            // The && short-circuit skips the stock details when the tax rows fail, so errorMessage
            // keeps the tax-row error instead of being overwritten.
            return SaveTaxEntries(itemId, entries, out errorMessage) &&
                   SavePosStockDetails(
                       itemId,
                       itemName,
                       purchasePrice,
                       purchaseTaxRate,
                       hsnCode,
                       enablePurchaseTax,
                       out errorMessage);
        }

        /// <summary>
        /// Slot 0 takes SGST and slot 1 takes CGST, each with its component amount on the taxable
        /// base. Slot 2 takes IGST with the whole GST amount rather than a share. A component is
        /// left out when its rate is not positive or its slot does not exist. A zero total rate or
        /// a non-positive price gives no entries.
        /// </summary>
        private static List<(string CategoryId, double Rate, double TaxAmount)> BuildWindowsGstTaxEntries(
            double sellingPrice,
            double sgstRate,
            double cgstRate,
            double igstRate,
            IReadOnlyList<TaxCategoryInfo> orderedCategories)
        {
            var entries = new List<(string CategoryId, double Rate, double TaxAmount)>();
            double totalRate = ResolveTotalGstRate(sgstRate, cgstRate, igstRate);
            if (totalRate <= 0 || sellingPrice <= 0)
            {
                return entries;
            }

            double taxable = GstCessCalculator.TaxableAmountFromMrp(sellingPrice, totalRate);
            double totalGstAmount = RoundGstAmount(GstCessCalculator.TotalGstFromMrp(sellingPrice, totalRate));

            if (orderedCategories.Count > 0 && sgstRate > 0)
            {
                double amount = RoundGstAmount(GstCessCalculator.ComponentGstOnTaxable(taxable, sgstRate));
                entries.Add((orderedCategories[0].Id, sgstRate, amount));
            }

            if (orderedCategories.Count > 1 && cgstRate > 0)
            {
                double amount = RoundGstAmount(GstCessCalculator.ComponentGstOnTaxable(taxable, cgstRate));
                entries.Add((orderedCategories[1].Id, cgstRate, amount));
            }

            if (orderedCategories.Count > 2 && igstRate > 0)
            {
                entries.Add((orderedCategories[2].Id, igstRate, totalGstAmount));
            }

            return entries;
        }

        /// <summary>
        /// Cess rows are appended after the GST rows for the same slots, so the lookup in
        /// ResolveWindowsCessGstBase finds the GST amounts that were just computed. Each slot has
        /// its own cess rate from cessSettings, and its cess id is derived from the slot's category
        /// id.
        /// </summary>
        private static void AddWindowsCessEntries(
            List<(string CategoryId, double Rate, double TaxAmount)> entries,
            double sellingPrice,
            GstCessSaveOptions cessSettings,
            IReadOnlyList<TaxCategoryInfo> orderedCategories,
            double sgstRate,
            double cgstRate,
            double igstRate)
        {
            double totalRate = ResolveTotalGstRate(sgstRate, cgstRate, igstRate);

            if (orderedCategories.Count > 0)
            {
                double gstBase = ResolveWindowsCessGstBase(
                    entries,
                    orderedCategories[0].Id,
                    sellingPrice,
                    sgstRate,
                    totalRate,
                    isIgstSlot: false);
                string cessId = GstTaxCategoryHelper.BuildCessCategoryId(orderedCategories[0].Id);
                TryAddWindowsCess(entries, cessId, cessSettings.SgstCessRate, gstBase);
            }

            if (orderedCategories.Count > 1)
            {
                double gstBase = ResolveWindowsCessGstBase(
                    entries,
                    orderedCategories[1].Id,
                    sellingPrice,
                    cgstRate,
                    totalRate,
                    isIgstSlot: false);
                string cessId = GstTaxCategoryHelper.BuildCessCategoryId(orderedCategories[1].Id);
                TryAddWindowsCess(entries, cessId, cessSettings.CgstCessRate, gstBase);
            }

            // For the IGST slot the total rate is passed as the component rate and isIgstSlot is
            // set, so the fallback base is the full GST amount.
            if (orderedCategories.Count > 2)
            {
                double gstBase = ResolveWindowsCessGstBase(
                    entries,
                    orderedCategories[2].Id,
                    sellingPrice,
                    totalRate,
                    totalRate,
                    isIgstSlot: true);
                string cessId = GstTaxCategoryHelper.BuildCessCategoryId(orderedCategories[2].Id);
                TryAddWindowsCess(entries, cessId, cessSettings.IgstCessRate, gstBase);
            }
        }

        /// <summary>
        /// Prefers the positive amount already stored for the category; FirstOrDefault gives 0 when
        /// there is none. Only then does it recompute: a component share for SGST and CGST slots,
        /// the total GST for the IGST slot, rounded like the stored amounts.
        /// </summary>
        private static double ResolveWindowsCessGstBase(
            IReadOnlyList<(string CategoryId, double Rate, double TaxAmount)> entries,
            string categoryId,
            double sellingPrice,
            double componentRate,
            double totalGstRate,
            bool isIgstSlot)
        {
            double stored = entries
                .Where(entry => entry.CategoryId == categoryId)
                .Select(entry => entry.TaxAmount)
                .FirstOrDefault();
            if (stored > 0)
            {
                return stored;
            }

            if (!isIgstSlot)
            {
                return RoundGstAmount(GstCessCalculator.ComponentGstFromMrp(sellingPrice, totalGstRate, componentRate));
            }

            return RoundGstAmount(GstCessCalculator.TotalGstFromMrp(sellingPrice, totalGstRate));
        }

        /// <summary>
        /// IGST takes precedence when it is positive; otherwise the total is SGST plus CGST. For
        /// example, (9, 9, 0) gives 18, and (9, 9, 18) gives 18 as well.
        /// </summary>
        private static double ResolveTotalGstRate(double sgstRate, double cgstRate, double igstRate)
        {
            if (igstRate > 0)
            {
                return igstRate;
            }

            return sgstRate + cgstRate;
        }

        /// <summary>
        /// All GST and cess amounts on the Windows path use three decimals. Math.Round uses its
        /// default midpoint mode, round-half-to-even.
        /// </summary>
        private static double RoundGstAmount(double amount)
        {
            return Math.Round(amount, 3);
        }

        /// <summary>
        /// Nothing is added when the cess rate, the GST base or the rounded cess amount is not
        /// positive, or when the id is blank. The stored Rate is the cess rate, not the GST rate.
        /// </summary>
        private static void TryAddWindowsCess(
            List<(string CategoryId, double Rate, double TaxAmount)> entries,
            string cessCategoryId,
            double cessRate,
            double gstTaxAmount)
        {
            if (cessRate <= 0 || string.IsNullOrWhiteSpace(cessCategoryId) || gstTaxAmount <= 0)
            {
                return;
            }

            double cessAmount = Math.Round(GstCessCalculator.CessOnTaxAmount(gstTaxAmount, cessRate), 3);
            if (cessAmount <= 0)
            {
                return;
            }

            entries.Add((cessCategoryId, cessRate, cessAmount));
        }

        /// <summary>
        /// Each amount is the tax share of a tax-inclusive price, rounded to two decimals. For
        /// example, price 118 with lines at 9 and 9 gives total 18, and each line gets 118 × 9 /
        /// 118 = 9.00. Lines with a non-positive rate or a blank id are skipped and do not count
        /// toward the total.
        /// </summary>
        private static List<(string CategoryId, double Rate, double TaxAmount)> BuildGstTaxEntries(
            double sellingPrice,
            IReadOnlyList<(string CategoryId, double Rate)> gstLines)
        {
            double totalRate = gstLines.Where(line => line.Rate > 0).Sum(line => line.Rate);
            var entries = new List<(string CategoryId, double Rate, double TaxAmount)>();
            foreach ((string categoryId, double rate) in gstLines)
            {
                if (rate <= 0 || string.IsNullOrWhiteSpace(categoryId))
                {
                    continue;
                }

                double taxAmount = totalRate > 0
                    ? Math.Round(sellingPrice * rate / (100 + totalRate), 2)
                    : 0;
                entries.Add((categoryId, rate, taxAmount));
            }

            return entries;
        }

        /// <summary>
        /// Resolution order: first, the position in the helper's ordering (SGST → 0, CGST → 1, IGST
        /// → 2) when enough categories exist. Second, the first non-cess category whose name
        /// contains the token. Third, an item line whose category name contains it. Fourth, the
        /// line at positionalIndex. If all of these fail, the result is null.
        /// </summary>
        public static string? ResolveParentCategoryId(
            IReadOnlyList<(string CategoryId, double Rate)> gstLines,
            IReadOnlyList<TaxCategoryInfo> categories,
            string token,
            int positionalIndex)
        {
            IReadOnlyList<TaxCategoryInfo> ordered = GstTaxCategoryHelper.OrderGstCategories(categories);
            if (token.Equals("SGST", StringComparison.OrdinalIgnoreCase) && ordered.Count > 0)
            {
                return ordered[0].Id;
            }

            if (token.Equals("CGST", StringComparison.OrdinalIgnoreCase) && ordered.Count > 1)
            {
                return ordered[1].Id;
            }

            if (token.Equals("IGST", StringComparison.OrdinalIgnoreCase) && ordered.Count > 2)
            {
                return ordered[2].Id;
            }

            TaxCategoryInfo? match = categories.FirstOrDefault(category =>
                IsGstComponentCategory(category.Name, token) &&
                !category.Name.Contains("CESS", StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                return match.Id;
            }

            foreach ((string categoryId, double rate) line in gstLines)
            {
                TaxCategoryInfo? category = categories.FirstOrDefault(c => c.Id == line.categoryId);
                if (category is not null && IsGstComponentCategory(category.Name, token))
                {
                    return line.categoryId;
                }
            }

            // The last resort is position alone. For example, positionalIndex 1 with two lines
            // returns the second line's id. A negative or out-of-range index gives null.
            if (positionalIndex >= 0 && positionalIndex < gstLines.Count)
            {
                return gstLines[positionalIndex].CategoryId;
            }

            return null;
        }

        /// <summary>
        /// Cess rows are removed before mapping, so positionalIndex counts only the non-cess rows,
        /// in stored order.
        /// </summary>
        public static string? ResolveParentCategoryId(
            IReadOnlyList<ItemTaxRate> taxRates,
            IReadOnlyList<TaxCategoryInfo> categories,
            string token,
            int positionalIndex)
        {
            var lines = taxRates
                .Where(rate => !GstCessCalculator.IsCessRate(rate))
                .Select(rate => (rate.TaxCategoryId, rate.TaxRate))
                .ToList();

            return ResolveParentCategoryId(lines, categories, token, positionalIndex);
        }

        /// <summary>
        /// Any name containing CESS is rejected first. With no token, the name must contain SGST,
        /// CGST or IGST. With a token, it is a substring test that ignores case, so "Central CGST
        /// 9%" matches "CGST" but "CGST CESS" does not.
        /// </summary>
        private static bool IsGstComponentCategory(string? categoryName, string? token = null)
        {
            if (categoryName.Contains("CESS", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.IsNullOrEmpty(token))
            {
                return categoryName.Contains("SGST", StringComparison.OrdinalIgnoreCase)
                    || categoryName.Contains("CGST", StringComparison.OrdinalIgnoreCase)
                    || categoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase);
            }

            return categoryName.Contains(token, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes one line to the first category, or to id "1" when the list is empty. A zero VAT
        /// rate produces no entries, so the save only deletes the item's tax rows. The stock
        /// details are not touched.
        /// </summary>
        public bool SaveVatTaxSettings(
            string itemId,
            double sellingPrice,
            double vatRate,
            IReadOnlyList<TaxCategoryInfo> categories,
            out string? errorMessage,
            double vatCessRate = 0)
        {
            errorMessage = null;
            string categoryId = categories.FirstOrDefault()?.Id ?? "1";
            var lines = vatRate > 0
                ? new List<(string CategoryId, double Rate)> { (categoryId, vatRate) }
                : new List<(string CategoryId, double Rate)>();
            var entries = BuildGstTaxEntries(sellingPrice, lines);

            // Cess is computed on the VAT amount just built. For example, price 105 at 5% gives a
            // VAT amount of 105 × 5 / 105 = 5.00.
            if (vatCessRate > 0 && vatRate > 0)
            {
                double gstAmount = entries
                    .Where(entry => entry.CategoryId == categoryId)
                    .Select(entry => entry.TaxAmount)
                    .FirstOrDefault();
                string cessId = GstTaxCategoryHelper.BuildCessCategoryId(categoryId);
                TryAddWindowsCess(entries, cessId, vatCessRate, gstAmount);
            }

            return SaveTaxEntries(itemId, entries, out errorMessage);
        }

        /// <summary>
        /// Tax rows are deleted first. If that fails, the stock details are not attempted, and the
        /// message comes from the database utility.
        /// </summary>
        public bool DeleteItemTaxData(string itemId, out string? errorMessage)
        {
            errorMessage = null;
            string id = SqlQuote(itemId.Trim());
            if (!m_objDatabaseUtils.ExceuteQuery($"DELETE FROM SM_POS_TAX_TB WHERE ItemId = {id}"))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            if (!m_objDatabaseUtils.ExceuteQuery($"DELETE FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = {id}"))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the two-decimal, inclusive-price amounts of BuildGstTaxEntries, then replaces the
        /// item's rows.
        /// </summary>
        private bool SaveTaxLines(string itemId, double sellingPrice, IReadOnlyList<(string CategoryId, double Rate)> lines, out string? errorMessage)
        {
            var entries = BuildGstTaxEntries(sellingPrice, lines);
            return SaveTaxEntries(itemId, entries, out errorMessage);
        }

        /// <summary>
        /// Replaces the item's rows by deleting them all and then inserting each entry. Entries
        /// with a non-positive rate or a blank id are never stored. Empty entries leave the item
        /// with no tax rows. The loop stops at the first failed insert, and the rows inserted
        /// before it stay in place.
        /// </summary>
        private bool SaveTaxEntries(
            string itemId,
            IReadOnlyList<(string CategoryId, double Rate, double TaxAmount)> entries,
            out string? errorMessage)
        {
            errorMessage = null;
            if (!m_objDatabaseUtils.ExceuteQuery($"DELETE FROM SM_POS_TAX_TB WHERE ItemId = {SqlQuote(itemId)}"))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            foreach ((string categoryId, double rate, double taxAmount) in entries)
            {
                if (rate <= 0 || string.IsNullOrWhiteSpace(categoryId))
                {
                    continue;
                }

                // Doubles are put straight into the SQL text, formatted with the invariant
                // culture.
                string sql = $@"INSERT INTO SM_POS_TAX_TB (ItemId, TaxCategoryId, TaxRate, TaxAmount)
VALUES ({SqlQuote(itemId)}, {SqlQuote(categoryId)}, {rate.ToString(CultureInfo.InvariantCulture)}, {taxAmount.ToString(CultureInfo.InvariantCulture)})";
                if (!m_objDatabaseUtils.ExceuteQuery(sql))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The purchase tax amount is price × rate / 100, rounded to two decimals. For example, 200
        /// at 12% gives 24.00 and a total of 224.00. Existing rows are updated. A new row is
        /// inserted only when there is a price, an HSN code or purchase tax; otherwise nothing is
        /// written and the result is true.
        /// </summary>
        private bool SavePosStockDetails(
            string itemId,
            string itemName,
            double purchasePrice,
            double purchaseTaxRate,
            string hsnCode,
            bool enablePurchaseTax,
            out string? errorMessage)
        {
            errorMessage = null;
            if (!enablePurchaseTax)
            {
                purchaseTaxRate = 0;
            }

            double purchaseTaxAmount = Math.Round(purchasePrice * purchaseTaxRate / 100, 2);
            double totalPrice = Math.Round(purchasePrice + purchaseTaxAmount, 2);

            string? existing = ReadSingleString(
                $"SELECT ItemId FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = {SqlQuote(itemId)}");

            string sql;
            // An existing row is always updated, even when every value is empty, so earlier
            // purchase data is overwritten.
            if (!string.IsNullOrWhiteSpace(existing))
            {
                sql = $@"UPDATE SM_POS_STOCK_DETAILS_TB SET
  ItemName = {SqlQuote(itemName)},
  PurchasePrice = {purchasePrice},
  PurchaseTaxRate = {purchaseTaxRate},
  PurchaseTaxAmount = {purchaseTaxAmount},
  TotalPrice = {totalPrice},
  Reserved1 = {SqlQuote(hsnCode)}
WHERE ItemId = {SqlQuote(itemId)}";
            }
            else if (purchasePrice > 0 || !string.IsNullOrWhiteSpace(hsnCode) || enablePurchaseTax)
            {
                sql = $@"INSERT INTO SM_POS_STOCK_DETAILS_TB
  (ItemId, ItemName, PurchasePrice, PurchaseTaxRate, PurchaseTaxAmount, TotalPrice, Reserved1)
VALUES (
  {SqlQuote(itemId)}, {SqlQuote(itemName)}, {purchasePrice}, {purchaseTaxRate},
  {purchaseTaxAmount}, {totalPrice}, {SqlQuote(hsnCode)}
)";
            }
            else
            {
                return true;
            }

            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first column of the first row, trimmed. It returns null when there is no
        /// table, no row, a database null or blank text. COUNT(*) therefore comes back as a digit
        /// string that callers compare with "0".
        /// </summary>
        private string? ReadSingleString(string sql)
        {
            var dataSet = m_objDatabaseUtils.GetRecords("Result", sql);
            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object value = dataSet.Tables[0].Rows[0][0];
            if (value == DBNull.Value || value is null)
            {
                return null;
            }

            string? text = Convert.ToString(value)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// The default row is inserted only when the count reads exactly "0". The insert's result
        /// is not checked, so a failure surfaces later, when Reserved3 is read.
        /// </summary>
        private void EnsurePosDefaultSettingsRow()
        {
            string? count = ReadSingleString("SELECT COUNT(*) FROM SM_POS_DEFAULT_SETTINGS_TB");
            if (count == "0")
            {
                m_objDatabaseUtils.ExceuteQuery(
                    $"INSERT INTO SM_POS_DEFAULT_SETTINGS_TB (Reserved3) VALUES ({SqlQuote(GstRateSlabXml.GenerateDefaultXml())})");
            }
        }

        /// <summary>
        /// Inserts the first settings row when the table is empty; otherwise the UPDATE has no
        /// WHERE clause and writes the XML to every row. A failed write throws
        /// InvalidOperationException carrying the database message.
        /// </summary>
        private void SaveGstRateSlabXml(string xml)
        {
            string? count = ReadSingleString("SELECT COUNT(*) FROM SM_POS_DEFAULT_SETTINGS_TB");
            if (count == "0")
            {
                if (!m_objDatabaseUtils.ExceuteQuery(
                    $"INSERT INTO SM_POS_DEFAULT_SETTINGS_TB (Reserved3) VALUES ({SqlQuote(xml)})"))
                {
                    throw new InvalidOperationException(m_objDatabaseUtils.GetErrorMessage());
                }
            }
            else
            {
                if (!m_objDatabaseUtils.ExceuteQuery(
                    $"UPDATE SM_POS_DEFAULT_SETTINGS_TB SET Reserved3 = {SqlQuote(xml)}"))
                {
                    throw new InvalidOperationException(m_objDatabaseUtils.GetErrorMessage());
                }
            }
        }

        /// <summary>
        /// Returns 0 for a missing column, a database null, or text that does not parse. Parsing
        /// uses the current culture.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return double.TryParse(Convert.ToString(row[column]), out double value) ? value : 0;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, so it's becomes
        /// 'it''s'. A null value becomes ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
