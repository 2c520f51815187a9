/*
 * Seeds a SQLite POS database with reference data, and converts GST rate slab lists to and from
 * XML. DatabaseSchemaEnsure creates the stock-type and state tables when they are absent and fills
 * them only when they are empty. It then sets NULL sales statuses to 1 and hands off to
 * GstTaxCategoryEnsure. EnsureReferenceTablesIfRequired wraps that pass with a version marker,
 * kept as a semicolon-separated entry in SM_POS_VERSION_INFO_TB.Reserved1, so the pass is skipped
 * once version 1 is recorded. GstRateSlabXml writes slabs as two comma-terminated lists and reads
 * them back, falling back to seven default slabs whenever input is absent, malformed or a legacy
 * default rate list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using MiveZo.BLL.Products;
using MiveZo.DS;

namespace MiveZo.BLL.Settings
{
    /// <summary>
    /// Creates minimal POS reference data tables for new installations.
    /// Only the tables required for states, stock master, and GST masters are seeded.
    /// </summary>
    public sealed class DatabaseSchemaEnsure : BLLBase
    {
        /// <summary>
        /// The number the stored marker must reach. Raising it makes
        /// EnsureReferenceTablesIfRequired run the pass again on every database recorded at a lower
        /// number.
        /// </summary>
        private const int CurrentLiteSchemaVersion = 1;
        private const string LiteSchemaVersionPrefix = "MiveZoLiteSchema=";

        /// <summary>
        /// Runs last in EnsureReferenceTables, after stock types, states and sales statuses have
        /// been handled.
        /// </summary>
        private readonly GstTaxCategoryEnsure gstCategoryEnsure;

        public DatabaseSchemaEnsure(GstTaxCategoryEnsure gstCategoryEnsure)
        {
            this.gstCategoryEnsure = gstCategoryEnsure;
        }

        /// <summary>
        /// Returns 0 when the version table is missing, when Reserved1 is NULL or empty, or when it
        /// has no marker entry. Only the first row is read, because of LIMIT 1.
        /// </summary>
        private int ReadLiteSchemaVersion()
        {
            if (!TableExists("SM_POS_VERSION_INFO_TB"))
                return 0;

            string info = ReadScalar("SELECT COALESCE(Reserved1, '')\r\nFROM SM_POS_VERSION_INFO_TB\r\nLIMIT 1") ?? "";
            foreach (string part in info.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!part.StartsWith(LiteSchemaVersionPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only the first matching entry counts. "MiveZoLiteSchema=abc" gives 0, not
                // an error.
                return int.TryParse(part.Substring(LiteSchemaVersionPrefix.Length), out int parsed) ? parsed : 0;
            }
            return 0;
        }

        /// <summary>
        /// If the version table is missing, nothing is recorded, so EnsureReferenceTablesIfRequired
        /// repeats the pass on every call. The UPDATE has no WHERE clause, so every row receives
        /// the value built from the first row.
        /// </summary>
        private void WriteLiteSchemaVersion(int version)
        {
            if (!TableExists("SM_POS_VERSION_INFO_TB"))
                return;

            string info = ReadScalar("SELECT COALESCE(Reserved1, '')\r\nFROM SM_POS_VERSION_INFO_TB\r\nLIMIT 1") ?? "";
            // Drops any earlier version entry before appending, so repeated writes keep one entry.
            // For example "A=1;MiveZoLiteSchema=0" becomes "A=1;MiveZoLiteSchema=1".
            var parts = info.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => !part.StartsWith(LiteSchemaVersionPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            parts.Add($"{LiteSchemaVersionPrefix}{version}");
            // SqlQuote doubles single quotes, so other entries in Reserved1 that contain
            // apostrophes are written back unchanged.
            Exec($"UPDATE SM_POS_VERSION_INFO_TB SET Reserved1 = {SqlQuote(string.Join(';', parts))}");
        }

        /// <summary>
        /// Ensures bundled reference rows exist (GST masters, stock types, states).
        /// </summary>
        public void EnsureReferenceTables()
        {
            // The first three steps create only missing tables and seed only empty ones, so
            // running the pass again adds no duplicate rows.
            EnsureStockTypes();
            EnsureStateInfo();
            EnsureSalesStatusParity();
            gstCategoryEnsure.EnsureGstTaxCategories();
        }

        /// <summary>
        /// Runs reference ensure once per lite database when the pass has never recorded a completed run.
        /// </summary>
        /// <returns><see langword="true"/> when ensure ran this call; <see langword="false"/> when already applied.</returns>
        public bool EnsureReferenceTablesIfRequired()
        {
            // A missing or non-numeric marker reads as 0 and triggers the pass. A stored 1 returns
            // false without touching any table.
            if (ReadLiteSchemaVersion() >= CurrentLiteSchemaVersion)
                return false;

            EnsureReferenceTables();
            // The marker is written only after every step has returned. If a step throws, nothing
            // is recorded and the next call retries the whole pass.
            WriteLiteSchemaVersion(CurrentLiteSchemaVersion);
            return true;
        }

        private void EnsureStockTypes()
        {
            if (!TableExists("SM_STOCK_TYPE_TB"))
            {
                Exec("CREATE TABLE SM_STOCK_TYPE_TB (\r\n" +
                    "  StockTypeId TEXT,\r\n" +
                    "  StockType TEXT,\r\n" +
                    "  Description TEXT,\r\n" +
                    "  Reserved1 TEXT,\r\n" +
                    "  Reserved2 TEXT\r\n)");
            }

            // Seeding depends on the row count, not on whether the table was just created. An
            // existing empty table gets filled, while a table holding any rows, including custom
            // ones, is left alone.
            if (CountRows("SM_STOCK_TYPE_TB") == 0)
                InsertDefaultStockTypes();
        }

        private void EnsureStateInfo()
        {
            if (!TableExists("SM_POS_STATE_INFO_TB"))
            {
                // StateId is the primary key, so every seeded id must be distinct across both GST
                // and VAT rows.
                Exec("CREATE TABLE SM_POS_STATE_INFO_TB (\r\n" +
                    "  StateId TEXT PRIMARY KEY,\r\n" +
                    "  StateName TEXT,\r\n" +
                    "  Reserved1 TEXT,\r\n" +
                    "  Reserved2 TEXT\r\n)");
            }

            if (CountRows("SM_POS_STATE_INFO_TB") == 0)
                InsertDefaultStates();
        }

        private void EnsureSalesStatusParity()
        {
            // A missing sales table is skipped, not created.
            if (!TableExists("SM_SALES_TB"))
                return;

            // Normalize NULL statuses.
            Exec("UPDATE SM_SALES_TB SET Status = 1 WHERE Status IS NULL");
        }

        private void InsertDefaultStockTypes()
        {
            Exec("INSERT INTO SM_STOCK_TYPE_TB (StockTypeId, StockType, Description) VALUES ('1', 'Rice', 'Rice')");
            Exec("INSERT INTO SM_STOCK_TYPE_TB (StockTypeId, StockType, Description) VALUES ('2', 'Grocery', 'General grocery')");
            Exec("INSERT INTO SM_STOCK_TYPE_TB (StockTypeId, StockType, Description) VALUES ('3', 'Electronics', 'Electronics')");
        }

        private void InsertDefaultStates()
        {
            // The local helpers set Reserved1 to the tax scheme label, so each row records which
            // scheme its id belongs to. GST rows also carry the code in Reserved2, and VAT rows
            // leave it NULL.
            void Gst(string id, string name, string code)
            {
                Exec($"INSERT INTO SM_POS_STATE_INFO_TB (StateId, StateName, Reserved1, Reserved2) VALUES ('{id}', '{name}', 'GST', '{code}')");
            }

            void Vat(string id, string name)
            {
                Exec($"INSERT INTO SM_POS_STATE_INFO_TB (StateId, StateName, Reserved1) VALUES ('{id}', '{name}', 'VAT')");
            }

            // Reserved2 holds the GST state code.
            Gst("KL", "Kerala", "32");
            Gst("MH", "Maharashtra", "27");
            Gst("KA", "Karnataka", "29");
            Gst("TN", "Tamil Nadu", "33");
            Gst("DL", "Delhi", "07");
            Gst("GJ", "Gujarat", "24");
            Gst("AP", "Andhra Pradesh", "28");
            Gst("TG", "Telangana", "36");
            Gst("UP", "Uttar Pradesh", "09");
            Gst("WB", "West Bengal", "19");

            // Legacy VAT state ids.
            Vat("19", "Kerala");
            Vat("22", "Maharashtra");
            Vat("18", "Karnataka");
            Vat("32", "Tamil Nadu");
            Vat("11", "Delhi");
            Vat("13", "Gujarat");
            Vat("2", "Andhra Pradesh");
            Vat("33", "Telangana");
            Vat("35", "Uttar Pradesh");
            Vat("37", "West Bengal");
        }

        /// <summary>
        /// Looks the name up in sqlite_master. Any exception is reported as absent, which makes
        /// EnsureStockTypes and EnsureStateInfo try CREATE TABLE.
        /// </summary>
        private bool TableExists(string tableName)
        {
            try
            {
                var result = ReadScalar(
                    $"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '{tableName}'");
                // Compared as text: an exact-name count gives "1" or "0", and a null result from
                // ReadScalar gives false.
                return result == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null or unparsable result counts as 0, which makes the callers seed defaults.
        /// </summary>
        private int CountRows(string tableName)
        {
            string raw = ReadScalar($"SELECT COUNT(*) FROM {tableName}");
            return int.TryParse(raw, out int count) ? count : 0;
        }

        private void Exec(string sql)
        {
            m_objDatabaseUtils.ExceuteQuery(sql);
        }

        private static string SqlQuote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns the first column of the first row as a string, or null when there is no table or
        /// no row. Convert.ToString turns a database NULL into an empty string, not null.
        /// </summary>
        private string ReadScalar(string sql)
        {
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return null;

            return Convert.ToString(ds.Tables[0].Rows[0][0]);
        }
    }

    /// <summary>
    /// Serializes GST slab masters as structured XML.
    /// Element values are comma-terminated CSV lists.
    /// </summary>
    public static class GstRateSlabXml
    {
        public const string RootName = "GstRateSlab";

        /// <summary>
        /// Rates are stored as two-decimal strings, matching FormatRate's output and the legacy
        /// list IsLegacyDefaultRateCsv recognises.
        /// </summary>
        public static readonly IReadOnlyList<(string Name, string Rate)> DefaultSlabs = new[]
        {
            ("Slab1", "0.00"),
            ("Slab2", "0.25"),
            ("Slab3", "3.00"),
            ("Slab4", "5.00"),
            ("Slab5", "12.00"),
            ("Slab6", "18.00"),
            ("Slab7", "28.00")
        };

        public static string GenerateDefaultXml()
        {
            return Serialize(CreateDefaultSlabs());
        }

        /// <summary>
        /// Null or empty input writes the defaults. For example, slabs A=5 and B=12.5 give names
        /// "A,B," and rates "5.00,12.50,". A blank rate becomes "0.00", and SecurityElement.Escape
        /// keeps characters such as &amp; or &lt; parseable.
        /// </summary>
        public static string Serialize(IReadOnlyList<CGstRateSlab> slabs)
        {
            IReadOnlyList<CGstRateSlab> slabList = slabs != null && slabs.Count > 0
                ? slabs
                : CreateDefaultSlabs();

            string names = string.Join(",", slabList.Select(s => (s.SlabName ?? "").Trim())) + ",";
            string rates = string.Join(",", slabList.Select(s =>
                FormatRate(string.IsNullOrWhiteSpace(s.SlabRate) ? "0" : s.SlabRate))) + ",";

            return $"<{RootName}>\r\n" +
                $"<GstSlabName>{SecurityElement.Escape(names)}</GstSlabName>\r\n" +
                $"<GstSlabRate>{SecurityElement.Escape(rates)}</GstSlabRate>\r\n" +
                $"</{RootName}>";
        }

        /// <summary>
        /// Only a substring test, with no parsing. Deserialize's try block does the real
        /// validation.
        /// </summary>
        public static bool HasDocument(string xml)
        {
            return !string.IsNullOrWhiteSpace(xml)
                && xml.Contains("<GstRateSlab", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses stored GST master XML. Legacy CSV rate-only blobs return packaged defaults.
        /// Missing names use Slab1, Slab2, … in order.
        /// </summary>
        public static IReadOnlyList<CGstRateSlab> Deserialize(string xml)
        {
            if (!HasDocument(xml))
                return CreateDefaultSlabs();

            try
            {
                var doc = XDocument.Parse(xml);
                var root = doc.Root;
                if (root == null || !string.Equals(root.Name.LocalName, RootName, StringComparison.OrdinalIgnoreCase))
                    return CreateDefaultSlabs();

                string namesCsv = ReadElement(root, "GstSlabName");
                string ratesCsv = ReadElement(root, "GstSlabRate");

                // Without rates there is nothing to pair names with, so defaults are returned even
                // when names are present.
                if (string.IsNullOrWhiteSpace(ratesCsv))
                    return CreateDefaultSlabs();

                // Legacy blob with default rates only and no names: use defaults.
                if (IsLegacyDefaultRateCsv(ratesCsv) && string.IsNullOrWhiteSpace(namesCsv))
                    return CreateDefaultSlabs();

                var names = SplitCsv(namesCsv);
                var rates = SplitCsv(ratesCsv);
                if (rates.Count == 0)
                    return CreateDefaultSlabs();

                var slabs = new List<CGstRateSlab>();
                // Rates drive the loop, so extra names are ignored. A rate with no matching name
                // is named by its position, so the third rate with no name becomes "Slab3".
                for (int i = 0; i < rates.Count; i++)
                {
                    string rate = FormatRate(rates[i]);
                    if (string.IsNullOrWhiteSpace(rate))
                        continue;

                    string slabName = i < names.Count && !string.IsNullOrWhiteSpace(names[i])
                        ? names[i]
                        : $"Slab{i + 1}";

                    slabs.Add(new CGstRateSlab { SlabName = slabName, SlabRate = rate });
                }

                return slabs.Count > 0 ? slabs : (IReadOnlyList<CGstRateSlab>)CreateDefaultSlabs();
            }
            catch
            {
                // Every path returns at least one slab. Callers never receive an exception or an
                // empty list from Deserialize.
                return CreateDefaultSlabs();
            }
        }

        /// <summary>
        /// Both sides are rounded to two places, away from zero, then compared within 0.001. For
        /// example, 18.004 rounds to 18.00 and matches the default 18.00 slab. An empty slab list
        /// gives false.
        /// </summary>
        public static bool IsValidGstTaxRate(IReadOnlyList<CGstRateSlab> slabs, double rate)
        {
            double target = Math.Round(rate, 2, MidpointRounding.AwayFromZero);
            foreach (var slab in slabs)
            {
                double slabRate = Math.Round(slab.RateValue, 2, MidpointRounding.AwayFromZero);
                if (Math.Abs(slabRate - target) < 0.001)
                    return true;
            }

            return false;
        }

        private static IReadOnlyList<CGstRateSlab> CreateDefaultSlabs()
        {
            return DefaultSlabs.Select(s => new CGstRateSlab
            {
                SlabName = s.Name,
                SlabRate = s.Rate
            }).ToList();
        }

        /// <summary>
        /// Detects legacy content that stored the default rates only,
        /// e.g. "0.00,0.25,3.00,5.00,12.00,18.00,28.00,".
        /// </summary>
        private static bool IsLegacyDefaultRateCsv(string ratesCsv)
        {
            // Only these two exact strings match after trimming. An unformatted list such as
            // "0,0.25,3,…" is parsed as ordinary rates.
            string trimmed = ratesCsv.Trim();
            return string.Equals(trimmed, "0.00,0.25,3.00,5.00,12.00,18.00,28.00,", StringComparison.OrdinalIgnoreCase)
                || string.Equals(trimmed, "0.00,0.25,3.00,5.00,12.00,18.00,28.00", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Empty parts are dropped, so the trailing comma adds no entry, and "5.00,,12.00," yields
        /// two entries.
        /// </summary>
        private static List<string> SplitCsv(string csv)
        {
            return csv.Split(',')
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Formats a parsable rate to 2dp; unparsable text is returned trimmed.
        /// </summary>
        private static string FormatRate(string raw)
        {
            // Tries the invariant culture first and the current culture second. For example,
            // "12.5" becomes "12.50", while "abc" fails both and comes back as "abc".
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                && !double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            {
                return raw.Trim();
            }

            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string ReadElement(XElement root, string name)
        {
            // The first child whose local name matches, ignoring case, wins. A missing element
            // reads as "".
            var el = root.Elements().FirstOrDefault(e =>
                string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return el?.Value?.Trim() ?? "";
        }
    }
}
