/*
 * Reads and writes miscellaneous income and expense transactions stored in SM_MISC_TRANSACTION_TB,
 * joined to SM_MISC_ITEM_TB for the item name and type. Saving and deleting also keep the shop's
 * running CurrentBalance in SM_SETTINGS_TB in step: an "Income" item adds its amount, and any
 * other type subtracts it. Each row change and its balance adjustment are sent together through
 * ExecuteInTransaction. SQL text is built by string concatenation with SqlQuote, and numbers are
 * written through Num. Dates are stored as text, so date filtering happens in memory through the
 * shared date parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Misc
{
    public sealed class MiscTransactionBLL : BLLBase
    {
        /// <summary>
        /// Returns the newest transactions first, optionally filtered by item type and by an
        /// inclusive date range. It returns an empty list when nothing matches or on error, and in
        /// the error case errorMessage is set. maxResults below 1 is treated as 1.
        /// </summary>
        public IReadOnlyList<MiscTransactionListItem> SearchTransactions(
            string miscItemType,
            DateTime? fromDate,
            DateTime? toDate,
            int maxResults,
            string dateFormat,
            out string errorMessage)
        {
            errorMessage = null;

            try
            {
                var clauses = new System.Collections.Generic.List<string>();

                if (!string.IsNullOrWhiteSpace(miscItemType))
                {
                    clauses.Add("m.Type = " + SqlQuote(miscItemType.Trim()));
                }

                string where = clauses.Count > 0 ? "WHERE " + string.Join(" AND ", clauses) : "";
                bool hasDateBounds = fromDate.HasValue || toDate.HasValue;
                // Without date bounds the SQL LIMIT caps the rows. With bounds every row must be
                // read so that the in-memory filter can find matches beyond the newest few.
                string limit = hasDateBounds ? "" : "LIMIT " + Math.Max(1, maxResults);
                string q = $@"SELECT t.MiscTransactionId, t.MiscItemId, t.Amount, t.TransactionDate, t.Description,
       COALESCE(m.Name, '') AS MiscItemName,
       COALESCE(m.Type, '') AS MiscItemType
FROM SM_MISC_TRANSACTION_TB t
LEFT JOIN SM_MISC_ITEM_TB m ON m.MiscItemId = t.MiscItemId
{where}
ORDER BY t.TransactionDate DESC, t.MiscTransactionId DESC
{limit}";

                var ds = m_objDatabaseUtils.GetRecords("Result", q);
                // A query that returns no table gives an empty list, not an error.
                if (ds.Tables.Count == 0)
                {
                    return Array.Empty<MiscTransactionListItem>();
                }

                var list = new System.Collections.Generic.List<MiscTransactionListItem>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    MiscTransactionListItem item = MapListItem(row);

                    // Dates are stored as text in the configured format, so they can't be compared
                    // in SQL. The date range is applied here, and when a bound is given the
                    // maxResults limit is applied in this loop instead of in SQL.
                    if (fromDate.HasValue || toDate.HasValue)
                    {
                        // When a bound is given, a row whose stored date text cannot be parsed is
                        // skipped, because it cannot be placed in the range.
                        if (!TryParseTransactionDate(item.TransactionDate, dateFormat, out DateTime txnDate))
                        {
                            continue;
                        }

                        if (fromDate.HasValue && txnDate.Date < fromDate.Value.Date)
                        {
                            continue;
                        }

                        if (toDate.HasValue && txnDate.Date > toDate.Value.Date)
                        {
                            continue;
                        }
                    }

                    list.Add(item);
                    // The cap is checked after each accepted row, so filtered-out rows do not
                    // count. With maxResults 10 and a range, the loop stops at the tenth match.
                    if (list.Count >= Math.Max(1, maxResults))
                    {
                        break;
                    }
                }

                return list;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<MiscTransactionListItem>();
            }
        }

        /// <summary>
        /// Exposes the same parsing rules the search filter uses, so callers can interpret stored
        /// dates consistently.
        /// </summary>
        public bool TryParseTransactionDate(string text, string dateFormat, out DateTime date)
        {
            return TryParseTransactionDateInternal(text, dateFormat, out date);
        }

        /// <summary>
        /// Returns null both when no row has the trimmed id and when the query throws. Only the
        /// exception case sets errorMessage, so callers use "getError ?? not found" to tell the two
        /// apart. All text fields are trimmed, and missing ones become empty strings.
        /// </summary>
        public MiscTransactionRecord GetTransaction(string transactionId, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                string q = $@"SELECT t.MiscTransactionId, t.MiscItemId, t.Amount, t.TransactionDate, t.Description,
       COALESCE(m.Name, '') AS MiscItemName,
       COALESCE(m.Type, '') AS MiscItemType
FROM SM_MISC_TRANSACTION_TB t
LEFT JOIN SM_MISC_ITEM_TB m ON m.MiscItemId = t.MiscItemId
WHERE t.MiscTransactionId = {SqlQuote(transactionId.Trim())}
LIMIT 1";

                var ds = m_objDatabaseUtils.GetRecords("Result", q);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return null;
                }

                DataRow row = ds.Tables[0].Rows[0];
                return new MiscTransactionRecord(
                    ReadString(row, "MiscTransactionId") ?? "",
                    ReadString(row, "MiscItemId") ?? "",
                    ReadString(row, "MiscItemName") ?? "",
                    ReadString(row, "MiscItemType") ?? "",
                    ReadDouble(row, "Amount"),
                    ReadString(row, "TransactionDate") ?? "",
                    ReadString(row, "Description") ?? "");
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Starts one past the current row count and probes upward until an id is unused. Example:
        /// five rows with ids 1, 2, 4, 5 and 6 give a count of 5, so it tries "6", which is taken,
        /// then "7", which is free. A count that cannot be parsed starts the search from 1.
        /// </summary>
        public string GenerateNextTransactionId()
        {
            int count = int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_MISC_TRANSACTION_TB"), out int totalCount)
                ? totalCount
                : 0;

            int next = count;
            string candidate;

            do
            {
                next++;
                candidate = next.ToString();
            }
            while (!string.IsNullOrWhiteSpace(ReadSingleString(
                "SELECT MiscTransactionId FROM SM_MISC_TRANSACTION_TB WHERE MiscTransactionId = " + SqlQuote(candidate))));

            return candidate;
        }

        /// <summary>
        /// Checks the item id and a positive amount before touching the database. It then builds
        /// the insert or update plus an optional balance adjustment and runs them as one batch.
        /// Returns false with a message on any failure.
        /// </summary>
        public bool SaveTransaction(MiscTransactionRecord record, bool isNew, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(record.MiscItemId))
            {
                errorMessage = "Misc item is required.";
                return false;
            }

            if (record.Amount <= 0)
            {
                errorMessage = "Amount must be greater than zero.";
                return false;
            }

            try
            {
                // The type decides the sign of the balance effect, so a save is refused when
                // neither the record nor the item table supplies one.
                string miscItemType = ResolveMiscItemType(record);
                if (string.IsNullOrWhiteSpace(miscItemType))
                {
                    errorMessage = "Misc item type could not be resolved.";
                    return false;
                }

                var queries = new System.Collections.Generic.List<string>();
                double delta;

                if (isNew)
                {
                    // A new row affects the balance by its full signed amount. For example, Income
                    // 50 gives +50 and Expense 50 gives -50.
                    delta = SignedShopEffect(miscItemType, record.Amount);
                    queries.Add($@"INSERT INTO SM_MISC_TRANSACTION_TB
  (MiscTransactionId, MiscItemId, Amount, TransactionDate, Description)
VALUES (
  {SqlQuote(record.TransactionId.Trim())},
  {SqlQuote(record.MiscItemId.Trim())},
  {Num(record.Amount)},
  {SqlQuote(record.TransactionDate.Trim())},
  {SqlQuote(record.Description.Trim())}
)");
                }
                else
                {
                    var existing = GetTransaction(record.TransactionId, out string getError);
                    if (existing == null)
                    {
                        errorMessage = getError ?? "Transaction not found.";
                        return false;
                    }

                    // If the stored row's item has no type, the old effect is assumed to have the
                    // new type, so only the change in amount moves the balance.
                    string existingType = string.IsNullOrWhiteSpace(existing.MiscItemType)
                        ? miscItemType
                        : existing.MiscItemType;

                    // The net change is the new effect minus the old one. For example, changing an
                    // Expense of 100 into an Income of 150 gives 150 - (-100) = +250. Changing
                    // only the description gives 0.
                    delta = SignedShopEffect(miscItemType, record.Amount) - SignedShopEffect(existingType, existing.Amount);

                    queries.Add($@"UPDATE SM_MISC_TRANSACTION_TB SET
  MiscItemId = {SqlQuote(record.MiscItemId.Trim())},
  Amount = {Num(record.Amount)},
  TransactionDate = {SqlQuote(record.TransactionDate.Trim())},
  Description = {SqlQuote(record.Description.Trim())}
WHERE MiscTransactionId = {SqlQuote(record.TransactionId.Trim())}");
                }

                // Differences within 0.0001 are treated as zero, so a save that changes no money
                // does not add an UPDATE to the settings table.
                if (Math.Abs(delta) > 0.0001)
                {
                    queries.Add(BuildAdjustShopBalanceQuery(delta));
                }

                // The row change and the balance update go in one call, so they are applied or
                // rejected together. The fallback text covers the case where the database layer
                // reports no message.
                if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save misc transaction.";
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

        /// <summary>
        /// Loads the row first, because its amount and type are needed to reverse its effect on the
        /// balance. Passing false removes the row and leaves CurrentBalance unchanged.
        /// </summary>
        public bool DeleteTransaction(string transactionId, bool adjustShopBalance, out string errorMessage)
        {
            errorMessage = null;

            try
            {
                transactionId = transactionId.Trim();
                var existing = GetTransaction(transactionId, out string getError);
                if (existing == null)
                {
                    errorMessage = getError ?? "Transaction not found.";
                    return false;
                }

                var queries = new System.Collections.Generic.List<string>
                {
                    "DELETE FROM SM_MISC_TRANSACTION_TB WHERE MiscTransactionId = " + SqlQuote(transactionId)
                };

                if (adjustShopBalance)
                {
                    // The type is looked up by item id when the join gave none. If that also finds
                    // nothing, the empty type counts as not Income, so the amount is added back as
                    // if it were an expense.
                    string miscType = string.IsNullOrWhiteSpace(existing.MiscItemType)
                        ? ResolveTypeByItemId(existing.MiscItemId)
                        : existing.MiscItemType;

                    double delta = -SignedShopEffect(miscType, existing.Amount);
                    if (Math.Abs(delta) > 0.0001)
                    {
                        queries.Add(BuildAdjustShopBalanceQuery(delta));
                    }
                }

                if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to delete misc transaction.";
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

        /// <summary>
        /// The two-argument form always reverses the balance effect.
        /// </summary>
        public bool DeleteTransaction(string transactionId, out string errorMessage)
        {
            return DeleteTransaction(transactionId, true, out errorMessage);
        }

        /// <summary>
        /// Only a case-insensitive "Income" counts as positive. Every other value, including empty
        /// or null, is negative.
        /// </summary>
        private static double SignedShopEffect(string itemType, double amount)
        {
            return string.Equals(itemType, "Income", StringComparison.OrdinalIgnoreCase) ? amount : -amount;
        }

        private string ResolveMiscItemType(MiscTransactionRecord record)
        {
            if (!string.IsNullOrWhiteSpace(record.MiscItemType))
            {
                return record.MiscItemType.Trim();
            }

            return ResolveTypeByItemId(record.MiscItemId);
        }

        private string ResolveTypeByItemId(string miscItemId)
        {
            return ReadSingleString("SELECT Type FROM SM_MISC_ITEM_TB WHERE MiscItemId = " + SqlQuote(miscItemId.Trim()) + " LIMIT 1") ?? "";
        }

        /// <summary>
        /// Adds the signed delta to CurrentBalance, treating a null balance as 0. The statement has
        /// no WHERE clause, so it applies to every row in SM_SETTINGS_TB.
        /// </summary>
        private static string BuildAdjustShopBalanceQuery(double delta)
        {
            string deltaText = Num(delta);
            return $@"UPDATE SM_SETTINGS_TB
SET CurrentBalance = COALESCE(CurrentBalance, 0) + {deltaText}";
        }

        /// <summary>
        /// Invariant culture keeps a '.' decimal separator in SQL whatever the machine's locale, so
        /// 12.5 is never written as "12,5".
        /// </summary>
        private static string Num(double value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private MiscTransactionListItem MapListItem(DataRow row)
        {
            return new MiscTransactionListItem
            {
                TransactionId = ReadString(row, "MiscTransactionId") ?? "",
                MiscItemId = ReadString(row, "MiscItemId") ?? "",
                MiscItemName = ReadString(row, "MiscItemName") ?? "",
                MiscItemType = ReadString(row, "MiscItemType") ?? "",
                Amount = ReadDouble(row, "Amount"),
                TransactionDate = ReadString(row, "TransactionDate") ?? "",
                Description = ReadString(row, "Description") ?? ""
            };
        }

        /// <summary>
        /// Tries the configured format first, then a fixed list of day-first and ISO patterns, and
        /// last a culture-dependent parse. An ambiguous text such as "03/04/2024" is therefore read
        /// as day-first unless the configured format says otherwise.
        /// </summary>
        private static bool TryParseTransactionDateInternal(string text, string dateFormat, out DateTime date)
        {
            text = text.Trim();

            if (!string.IsNullOrWhiteSpace(dateFormat)
                && DateTime.TryParseExact(text, dateFormat.Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
            {
                return true;
            }

            string[] formats =
            {
                "dd/MM/yyyy", "dd-MM-yyyy", "dd-MMM-yyyy", "MMM-dd-yyyy", "d/M/yyyy", "d-M-yyyy",
                "yyyy-MM-dd"
            };

            if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
            {
                return true;
            }

            return DateTime.TryParse(text, out date);
        }

        /// <summary>
        /// Returns the first column of the first row, trimmed, or null when there is no row, the
        /// value is a database null, or the value is blank.
        /// </summary>
        private string ReadSingleString(string sql)
        {
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object value = ds.Tables[0].Rows[0][0];
            if (value == DBNull.Value || value == null)
            {
                return null;
            }

            string text = Convert.ToString(value)?.Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded quote, so O'Neil becomes
        /// 'O''Neil'. A null becomes ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns null for an absent column or a database null, so callers can supply their own
        /// default with ??.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && row[column] != DBNull.Value
                ? Convert.ToString(row[column])?.Trim()
                : null;
        }

        /// <summary>
        /// Tries invariant parsing first, then the current culture, so "12.5" and a locale form
        /// like "12,5" can both be read. A missing column, a null or text that cannot be parsed
        /// gives 0.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return double.TryParse(Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture),
                       System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.InvariantCulture,
                       out double value)
                   || double.TryParse(Convert.ToString(row[column]),
                       System.Globalization.NumberStyles.Any,
                       System.Globalization.CultureInfo.CurrentCulture,
                       out value)
                ? value
                : 0;
        }
    }
}
