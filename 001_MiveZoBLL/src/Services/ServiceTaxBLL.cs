/*
 * Reads, saves and deletes per-service tax lines in the SQLite table SM_POS_SERVICE_TAX_TB,
 * creating the table on first use, and hands category loading, rate validation and slab lookups to
 * PosTaxBLL. The GST save validates the total rate, calls gstCategoryEnsure, resolves ordered GST
 * slots from the given categories and the service's current rows, builds SGST, CGST and IGST
 * entries by slot position, optionally adds cess entries based on those amounts, then replaces the
 * service's stored rows. The VAT save builds at most one VAT entry plus one cess entry. Each
 * inserted row repeats the HSN/SAC code in Reserved1, which GetServiceHsnCode reads back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MiveZo.BLL.Products;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Services
{
    /// <summary>
    /// Tax categories and options for the POS.
    /// </summary>
    public sealed class ServiceTaxBLL : BLLBase
    {
        private readonly GstTaxCategoryEnsure gstCategoryEnsure;
        private readonly PosTaxBLL posTaxBll;

        public ServiceTaxBLL(GstTaxCategoryEnsure gstCategoryEnsure, PosTaxBLL posTaxBll)
        {
            this.gstCategoryEnsure = gstCategoryEnsure;
            this.posTaxBll = posTaxBll;
        }

        /// <summary>
        /// These three members pass their arguments unchanged to PosTaxBLL and return its result.
        /// </summary>
        public IReadOnlyList<TaxCategoryInfo> LoadTaxCategories(BillTaxMode mode, out string errorMessage)
        {
            return posTaxBll.LoadTaxCategories(mode, out errorMessage);
        }

        public bool TryValidateGstTaxRate(double rate, out string errorMessage)
        {
            return posTaxBll.TryValidateGstTaxRate(rate, out errorMessage);
        }

        public IReadOnlyList<CGstRateSlab> LoadGstRateSlabs()
        {
            return posTaxBll.LoadGstRateSlabs();
        }

        /// <summary>
        /// Loads saved tax rate lines for a POS service from SM_POS_SERVICE_TAX_TB.
        ///
        /// Columns: ServiceTypeId, TaxCategoryId, TaxRate, TaxAmount
        /// Returns category name from SM_POS_TAX_CATEGORY_TB.
        /// </summary>
        public IReadOnlyList<ItemTaxRate> GetServiceTaxRates(string serviceTypeId, out string errorMessage)
        {
            // Set first so callers see null both on success and on the empty-id early return.
            errorMessage = null;

            serviceTypeId = (serviceTypeId ?? "").Trim();
            // A null or blank id returns an empty list without touching the database.
            if (string.IsNullOrEmpty(serviceTypeId)) return Array.Empty<ItemTaxRate>();

            try
            {
                EnsureServiceTaxTable();

                // The LEFT JOIN keeps rows whose category is absent from SM_POS_TAX_CATEGORY_TB,
                // and COALESCE then uses the category id as the display name.
                var record = m_objDatabaseUtils.GetRecords(
                    "Result",
                    "SELECT t.ServiceTypeId, t.TaxCategoryId, t.TaxRate, t.TaxAmount,\r\n" +
                    "       COALESCE(c.TaxCategoryName, t.TaxCategoryId) AS TaxCategoryName\r\n" +
                    "FROM SM_POS_SERVICE_TAX_TB t\r\n" +
                    "LEFT JOIN SM_POS_TAX_CATEGORY_TB c ON t.TaxCategoryId = c.TaxCategoryId\r\n" +
                    "WHERE t.ServiceTypeId = " + SqlQuote(serviceTypeId));

                if (record.Tables.Count == 0) return Array.Empty<ItemTaxRate>();

                var result = new List<ItemTaxRate>(record.Tables[0].Rows.Count);

                foreach (DataRow row in record.Tables[0].Rows)
                {
                    // Convert.ToString turns DBNull into an empty string, and ReadDouble gives 0
                    // for null or unparseable numbers, so each row yields an entry.
                    result.Add(new ItemTaxRate(
                        TaxCategoryId: System.Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "",
                        TaxCategoryName: System.Convert.ToString(row["TaxCategoryName"])?.Trim() ?? "",
                        TaxRate: ReadDouble(row, "TaxRate"),
                        TaxAmount: ReadDouble(row, "TaxAmount")));
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including one in EnsureServiceTaxTable, returns an empty list with
                // the message, so an empty result alone does not tell "no rows" from an error.
                errorMessage = ex.Message;
                return Array.Empty<ItemTaxRate>();
            }
        }

        /// <summary>
        /// Loads the saved HSN/SAC code for a POS service (stored in Reserved1 of SM_POS_SERVICE_TAX_TB).
        /// </summary>
        public string GetServiceHsnCode(string serviceTypeId)
        {
            serviceTypeId = (serviceTypeId ?? "").Trim();
            if (string.IsNullOrEmpty(serviceTypeId)) return "";

            try
            {
                EnsureServiceTaxTable();

                // Rows with a blank Reserved1 are skipped and the first remaining row wins; rows
                // written by SaveTaxEntries all carry the same code.
                var val = ReadSingleString(
                    "SELECT Reserved1 FROM SM_POS_SERVICE_TAX_TB\r\n" +
                    "WHERE ServiceTypeId = " + SqlQuote(serviceTypeId) + "\r\n" +
                    "  AND TRIM(COALESCE(Reserved1, '')) <> ''\r\n" +
                    "LIMIT 1");
                return val ?? "";
            }
            catch
            {
                // Errors give the same empty string as a service with no stored code.
                return "";
            }
        }

        public bool SaveGstTaxSettings(
            string serviceTypeId,
            double netRate,
            string hsnCode,
            double sgstRate,
            double cgstRate,
            double igstRate,
            IReadOnlyList<TaxCategoryInfo> categories,
            out string errorMessage,
            GstCessSaveOptions cessSettings = null)
        {
            errorMessage = null;

            // Unlike the read and delete methods, a null serviceTypeId here, or a null hsnCode
            // below, throws NullReferenceException instead of being treated as empty.
            serviceTypeId = serviceTypeId.Trim();
            // IGST is used when positive, otherwise SGST plus CGST: 9/9/0 validates 18, and 0/0/18
            // also validates 18.
            double totalRate = ResolveTotalGstRate(sgstRate, cgstRate, igstRate);
            if (!posTaxBll.TryValidateGstTaxRate(totalRate, out errorMessage)) return false;

            gstCategoryEnsure.EnsureGstTaxCategories();
            // The read error is discarded; on failure GetServiceTaxRates returns an empty list,
            // which is what ResolveGstSlots then receives.
            var existingRates = GetServiceTaxRates(serviceTypeId, out _);
            var gstSlots = GstTaxCategoryHelper.ResolveGstSlots(categories, existingRates);
            if (gstSlots.Count == 0)
            {
                errorMessage = "GST tax categories are not configured.";
                return false;
            }

            // Slots are positional: index 0 takes the SGST rate, index 1 CGST and index 2 IGST.
            var entries = BuildServiceGstTaxEntries(netRate, sgstRate, cgstRate, igstRate, gstSlots);
            // Cess entries come after the GST entries because their base amount is looked up from
            // those entries.
            if (cessSettings != null)
                AddServiceCessEntries(entries, netRate, cessSettings, gstSlots, sgstRate, cgstRate, igstRate);

            // With no entries (zero total rate or zero netRate) this still deletes the service's
            // old rows and stores nothing, so the HSN code is not kept either.
            return SaveTaxEntries(serviceTypeId, hsnCode.Trim(), entries, out errorMessage);
        }

        public bool SaveVatTaxSettings(
            string serviceTypeId,
            double netRate,
            string hsnCode,
            double vatRate,
            IReadOnlyList<TaxCategoryInfo> categories,
            out string errorMessage,
            double vatCessRate = 0)
        {
            errorMessage = null;

            serviceTypeId = serviceTypeId.Trim();
            // The VAT entry goes on the first category, or on id "1" when the list is empty; a
            // null list throws.
            var vatCategoryId = categories.FirstOrDefault()?.Id ?? "1";
            var entries = new List<(string CategoryId, double Rate, double Amount)>();
            if (vatRate > 0 && netRate > 0)
            {
                // Example: netRate 200 at vatRate 5 gives 10; any cess is then computed from this
                // rounded VAT amount, not from netRate.
                var taxAmount = RoundTaxAmount(netRate * vatRate / 100d);
                entries.Add((vatCategoryId, vatRate, taxAmount));
                if (vatCessRate > 0)
                    TryAddServiceVatCess(
                        entries,
                        GstTaxCategoryHelper.BuildCessCategoryId(vatCategoryId),
                        vatCessRate,
                        taxAmount);
            }

            return SaveTaxEntries(serviceTypeId, hsnCode.Trim(), entries, out errorMessage);
        }

        private static void TryAddServiceVatCess(
            List<(string CategoryId, double Rate, double Amount)> entries,
            string cessCategoryId,
            double cessRate,
            double vatTaxAmount)
        {
            // A non-positive rate, blank category id or non-positive VAT amount adds nothing; a
            // cess that rounds to zero or below is dropped too.
            if (cessRate <= 0 || string.IsNullOrWhiteSpace(cessCategoryId) || vatTaxAmount <= 0)
                return;

            var cessAmount = RoundTaxAmount(Billing.GstCessCalculator.CessOnTaxAmount(vatTaxAmount, cessRate));
            if (cessAmount <= 0)
                return;

            entries.Add((cessCategoryId, cessRate, cessAmount));
        }

        public bool DeleteServiceTaxData(string serviceTypeId, out string errorMessage)
        {
            errorMessage = null;

            serviceTypeId = (serviceTypeId ?? "").Trim();
            // An empty id counts as success and nothing is deleted.
            if (string.IsNullOrEmpty(serviceTypeId)) return true;

            try
            {
                EnsureServiceTaxTable();

                var delete =
                    "DELETE FROM SM_POS_SERVICE_TAX_TB WHERE ServiceTypeId = " + SqlQuote(serviceTypeId);

                // ExceuteQuery signals failure by returning false, with the text taken from
                // GetErrorMessage; thrown exceptions are caught below.
                if (!m_objDatabaseUtils.ExceuteQuery(delete))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        private static List<(string CategoryId, double Rate, double Amount)> BuildServiceGstTaxEntries(
            double netRate,
            double sgstRate,
            double cgstRate,
            double igstRate,
            IReadOnlyList<TaxCategoryInfo> orderedCategories)
        {
            var entries = new List<(string CategoryId, double Rate, double Amount)>();
            // Nothing is taxed when the total rate or netRate is zero or negative. Example:
            // netRate 1000 with SGST 9 and CGST 9 gives two entries of 90 on slots 0 and 1; a
            // missing slot or a zero component adds no entry.
            if (ResolveTotalGstRate(sgstRate, cgstRate, igstRate) <= 0 || netRate <= 0)
                return entries;

            if (orderedCategories.Count > 0 && sgstRate > 0)
                entries.Add((orderedCategories[0].Id, sgstRate, RoundTaxAmount(netRate * sgstRate / 100d)));
            if (orderedCategories.Count > 1 && cgstRate > 0)
                entries.Add((orderedCategories[1].Id, cgstRate, RoundTaxAmount(netRate * cgstRate / 100d)));
            if (orderedCategories.Count > 2 && igstRate > 0)
                entries.Add((orderedCategories[2].Id, igstRate, RoundTaxAmount(netRate * igstRate / 100d)));

            return entries;
        }

        private static void AddServiceCessEntries(
            List<(string CategoryId, double Rate, double Amount)> entries,
            double netRate,
            GstCessSaveOptions cessSettings,
            IReadOnlyList<TaxCategoryInfo> orderedCategories,
            double sgstRate,
            double cgstRate,
            double igstRate)
        {
            // Each cess uses its own rate from cessSettings, with the GST amount already stored
            // for the same slot as its base.
            if (orderedCategories.Count > 0)
                TryAddServiceCess(entries, GstTaxCategoryHelper.BuildCessCategoryId(orderedCategories[0].Id),
                    cessSettings.SgstCessRate, ResolveServiceCessGstBase(entries, orderedCategories[0].Id, netRate, sgstRate));
            if (orderedCategories.Count > 1)
                TryAddServiceCess(entries, GstTaxCategoryHelper.BuildCessCategoryId(orderedCategories[1].Id),
                    cessSettings.CgstCessRate, ResolveServiceCessGstBase(entries, orderedCategories[1].Id, netRate, cgstRate));
            if (orderedCategories.Count > 2)
            {
                // The IGST cess base falls back to the total rate, so with SGST 9, CGST 9, no IGST
                // entry and netRate 1000 the base is 1000 * 18 / 100 = 180.
                var totalGstRate = ResolveTotalGstRate(sgstRate, cgstRate, igstRate);
                TryAddServiceCess(entries, GstTaxCategoryHelper.BuildCessCategoryId(orderedCategories[2].Id),
                    cessSettings.IgstCessRate, ResolveServiceCessGstBase(entries, orderedCategories[2].Id, netRate, totalGstRate));
            }
        }

        private static double ResolveServiceCessGstBase(
            IReadOnlyList<(string CategoryId, double Rate, double Amount)> entries,
            string categoryId,
            double netRate,
            double componentRate)
        {
            // FirstOrDefault on a double yields 0 when no entry matches, which falls through to
            // computing the base from componentRate.
            var fromGstEntry = entries
                .Where(entry => entry.CategoryId == categoryId)
                .Select(entry => entry.Amount)
                .FirstOrDefault();
            if (fromGstEntry > 0)
                return fromGstEntry;

            return componentRate > 0 && netRate > 0
                ? RoundTaxAmount(netRate * componentRate / 100d)
                : 0;
        }

        private static void TryAddServiceCess(
            List<(string CategoryId, double Rate, double Amount)> entries,
            string cessCategoryId,
            double cessRate,
            double gstTaxAmount)
        {
            if (cessRate <= 0 || string.IsNullOrWhiteSpace(cessCategoryId) || gstTaxAmount <= 0)
                return;

            var cessAmount = RoundTaxAmount(Billing.GstCessCalculator.CessOnTaxAmount(gstTaxAmount, cessRate));
            if (cessAmount <= 0)
                return;

            entries.Add((cessCategoryId, cessRate, cessAmount));
        }

        private static double ResolveTotalGstRate(double sgstRate, double cgstRate, double igstRate)
        {
            return igstRate > 0 ? igstRate : sgstRate + cgstRate;
        }

        private static double RoundTaxAmount(double amount)
        {
            // Amounts keep three decimals; Math.Round on a double rounds an exact midpoint to the
            // even digit.
            return Math.Round(amount, 3);
        }

        private bool SaveTaxEntries(
            string serviceTypeId,
            string hsnCode,
            IReadOnlyList<(string CategoryId, double Rate, double Amount)> entries,
            out string errorMessage)
        {
            errorMessage = null;

            EnsureServiceTaxTable();

            // All rows for the service are deleted before the inserts, so the new entries fully
            // replace the old set; the delete and each insert run as separate statements, so a
            // failing insert returns false after the delete and any earlier inserts have already
            // run.
            if (!m_objDatabaseUtils.ExceuteQuery(
                "DELETE FROM SM_POS_SERVICE_TAX_TB WHERE ServiceTypeId = " + SqlQuote(serviceTypeId)))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            foreach (var (categoryId, rate, amount) in entries)
            {
                // Entries with a non-positive rate or blank category are skipped without error.
                if (rate <= 0 || string.IsNullOrWhiteSpace(categoryId)) continue;

                var insert =
                    "INSERT INTO SM_POS_SERVICE_TAX_TB (ServiceTypeId, TaxCategoryId, TaxRate, TaxAmount, Reserved1)\r\n" +
                    "VALUES (" +
                    SqlQuote(serviceTypeId) + ", " +
                    SqlQuote(categoryId) + ", " +
                    rate.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                    SqlQuote(hsnCode) + ")";

                if (!m_objDatabaseUtils.ExceuteQuery(insert))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }
            }

            return true;
        }

        private void EnsureServiceTaxTable()
        {
            // Called before each read and write so the table exists on first use; the CREATE runs
            // only when TableExists returns false.
            if (TableExists("SM_POS_SERVICE_TAX_TB")) return;

            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE SM_POS_SERVICE_TAX_TB (\r\n" +
                "  ServiceTypeId TEXT,\r\n" +
                "  TaxCategoryId TEXT,\r\n" +
                "  TaxRate REAL,\r\n" +
                "  TaxAmount REAL,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT\r\n" +
                ")");
        }

        private bool TableExists(string tableName)
        {
            try
            {
                var val = ReadSingleString(
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name = '" + tableName + "' LIMIT 1");
                // Any query error counts as "not existing", which makes EnsureServiceTaxTable
                // attempt the CREATE.
                return val == tableName;
            }
            catch { return false; }
        }

        private string ReadSingleString(string sql)
        {
            var record = m_objDatabaseUtils.GetRecords("Result", sql);

            // Returns null for no table, no rows, DBNull or a value that trims to empty, so
            // callers see either null or non-empty trimmed text.
            if (record.Tables.Count == 0 || record.Tables[0].Rows.Count == 0)
                return null;

            var val = record.Tables[0].Rows[0][0];
            if (val == DBNull.Value || val == null) return null;

            var str = System.Convert.ToString(val)?.Trim();
            return string.IsNullOrEmpty(str) ? null : str;
        }

        private static double ReadDouble(DataRow row, string column)
        {
            // A missing column, DBNull, or text that double.TryParse rejects all read as 0.
            if (!row.Table.Columns.Contains(column)) return 0;
            if (row[column] == DBNull.Value) return 0;
            return double.TryParse(System.Convert.ToString(row[column]), out var v) ? v : 0;
        }

        private static string SqlQuote(string value)
        {
            // Single quotes are doubled and null becomes an empty literal: it's becomes 'it''s'.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
