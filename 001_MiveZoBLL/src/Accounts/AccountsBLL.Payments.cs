/*
 * Records money moving between the shop and a customer or supplier. Each save method first
 * validates its input and makes sure the ledger table exists, creating it when sqlite_master has
 * no row for it. It then picks the next free numeric account id and builds three SQL statements: a
 * balance update on the party, a ledger insert and a shop balance change. All three go in one list
 * to ExecuteInTransaction. Failures come back as false with text in errorMessage instead of as
 * exceptions, and every lookup goes through ReadScalar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace MiveZo.BLL.Accounts
{
    public sealed class AccountsBLL : BLLBase
    {
        /// <summary>
        /// Codes written to the ledger's EventType column; only EventTypeRefund changes behaviour
        /// here, by flipping the sign of the shop balance change.
        /// </summary>
        public const int EventTypeAcceptPayment = 2;
        public const int EventTypeRefund = 3;

        /// <summary>
        /// Saves a customer payment or refund: updates SM_CUSTOMER_TB.Balance,
        /// inserts into SM_CUSTOMER_ACCOUNT_TB and adjusts the shop balance.
        /// </summary>
        public bool SaveCustomerPayment(
            string customerId,
            double amount,
            double newBalance,
            int eventType,
            string eventDate,
            string userName,
            out string errorMessage)
        {
            errorMessage = null;
            // Null becomes empty and spaces are trimmed, so a blank id fails the check below and
            // the trimmed id is what gets written.
            customerId = (customerId ?? "").Trim();
            if (string.IsNullOrEmpty(customerId))
            {
                errorMessage = "Select a customer.";
                return false;
            }
            // Zero and negative amounts are rejected; direction comes from eventType, not from the
            // sign.
            if (amount <= 0)
            {
                errorMessage = "Enter an amount greater than zero.";
                return false;
            }

            try
            {
                // Must run before id generation, which counts rows in this same table.
                EnsureCustomerAccountTable();
                string accountId = GenerateCustomerAccountId();
                // A refund of 50 lowers the shop's CurrentBalance by 50; any other event type,
                // including EventTypeAcceptPayment, raises it by 50.
                double shopDelta = eventType == EventTypeRefund ? -amount : amount;

                // newBalance is written as given and is not derived from amount here; the
                // generated id fills both AccountId and EventId.
                List<string> queries = new List<string>
                {
                    "UPDATE SM_CUSTOMER_TB SET Balance = " + Num(newBalance) +
                        " WHERE CustomerId = " + SqlQuote(customerId),
                    "INSERT INTO SM_CUSTOMER_ACCOUNT_TB\r\n" +
                    "  (AccountId, CustomerId, EventDate, EventId, AmountPaid, EventType, UserName)\r\n" +
                    "VALUES\r\n" +
                    "  (" + SqlQuote(accountId) + ", " + SqlQuote(customerId) + ", " + SqlQuote(eventDate) + ",\r\n" +
                    "   " + SqlQuote(accountId) + ", " + Num(amount) + ", " + eventType + ", " + SqlQuote(userName) + ")",
                    BuildAdjustShopBalanceQuery(shopDelta)
                };

                // The database utility's own error text is preferred, with a fixed message when it
                // returns null.
                if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save payment.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from table creation, id lookup or execution all end up here, so
                // callers only need the return value.
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves a supplier payment: updates the supplier balance, inserts into
        /// SM_POS_SUPPLIER_ACCOUNT_TB and reduces the shop balance.
        /// </summary>
        public bool SaveSupplierPayment(
            string regNo,
            double amount,
            double newBalance,
            string eventDate,
            string userName,
            out string errorMessage)
        {
            errorMessage = null;
            regNo = (regNo ?? "").Trim();
            if (string.IsNullOrEmpty(regNo))
            {
                errorMessage = "Select a supplier.";
                return false;
            }
            if (amount <= 0)
            {
                errorMessage = "Enter an amount greater than zero.";
                return false;
            }

            try
            {
                EnsureSupplierAccountTable();
                string accountId = GenerateSupplierAccountId();

                // Supplier entries always get event type 2 and always lower the shop balance by
                // the amount.
                const int supplierEventPayment = 2;
                // The supplier balance is kept in the Reserved1 text column, so the formatted
                // number is quoted as a string literal.
                List<string> queries = new List<string>
                {
                    "UPDATE SM_POS_SUPPLIER_INFO_TB SET Reserved1 = "
                        + SqlQuote(Num(newBalance)) + " WHERE RegNo = " + SqlQuote(regNo),
                    "INSERT INTO SM_POS_SUPPLIER_ACCOUNT_TB\r\n" +
                    "  (AccountID, SupplierRegNo, EventDate, EventID, AmountPaid, EventType, UserName)\r\n" +
                    "VALUES\r\n" +
                    "  (" + SqlQuote(accountId) + ", " + SqlQuote(regNo) + ", " + SqlQuote(eventDate) + ",\r\n" +
                    "   " + SqlQuote(accountId) + ", " + Num(amount) + ", " + supplierEventPayment + ", " + SqlQuote(userName) + ")",
                    BuildAdjustShopBalanceQuery(-amount)
                };

                if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save supplier payment.";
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

        private void EnsureCustomerAccountTable()
        {
            // If the existence check throws, TableExists returns false and CREATE TABLE is
            // attempted.
            if (TableExists("SM_CUSTOMER_ACCOUNT_TB"))
            {
                return;
            }

            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE SM_CUSTOMER_ACCOUNT_TB (\r\n" +
                "  AccountId TEXT,\r\n" +
                "  CustomerId TEXT,\r\n" +
                "  EventDate TEXT,\r\n" +
                "  EventId TEXT,\r\n" +
                "  AmountPaid REAL,\r\n" +
                "  EventType INTEGER,\r\n" +
                "  UserName TEXT,\r\n" +
                "  Description TEXT,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT,\r\n" +
                "  Reserved3 TEXT\r\n" +
                ")");
        }

        private void EnsureSupplierAccountTable()
        {
            if (TableExists("SM_POS_SUPPLIER_ACCOUNT_TB"))
            {
                return;
            }

            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE SM_POS_SUPPLIER_ACCOUNT_TB (\r\n" +
                "  AccountID TEXT,\r\n" +
                "  SupplierRegNo TEXT,\r\n" +
                "  EventDate TEXT,\r\n" +
                "  EventID TEXT,\r\n" +
                "  AmountPaid REAL,\r\n" +
                "  EventType INTEGER,\r\n" +
                "  UserName TEXT,\r\n" +
                "  Description TEXT,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT,\r\n" +
                "  Reserved3 TEXT\r\n" +
                ")");
        }

        private string GenerateCustomerAccountId()
        {
            return GenerateAccountId("SM_CUSTOMER_ACCOUNT_TB", "AccountId");
        }

        private string GenerateSupplierAccountId()
        {
            return GenerateAccountId("SM_POS_SUPPLIER_ACCOUNT_TB", "AccountID");
        }

        /// <summary>
        /// Starts at the row count and tries each next integer until one is unused, so gaps in the
        /// ids do not produce duplicates. Example: ids 1, 2 and 4 give a count of 3, a first try of
        /// 4, which exists, then 5, which is returned. An empty table or an unparsable count leaves
        /// seed at 0 and yields 1.
        /// </summary>
        private string GenerateAccountId(string table, string idColumn)
        {
            int seed = 0;
            string countRaw = ReadScalar("SELECT COUNT(*) FROM " + table);
            int.TryParse(countRaw, out seed);

            for (;;)
            {
                seed++;
                string candidate = seed.ToString(CultureInfo.InvariantCulture);
                string existing = ReadScalar("SELECT " + idColumn + " FROM " + table +
                    " WHERE " + idColumn + " = " + SqlQuote(candidate) + " LIMIT 1");
                // ReadScalar returns null when no row matches, which marks the candidate as free.
                if (string.IsNullOrWhiteSpace(existing))
                {
                    return candidate;
                }
            }
        }

        private bool TableExists(string tableName)
        {
            try
            {
                string v = ReadScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '" + tableName + "'");
                // Only an exact count of 1 counts as present.
                return v == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first cell of the first row as trimmed text, or null when there is no table,
        /// no row or a database null.
        /// </summary>
        private string ReadScalar(string sql)
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object raw = ds.Tables[0].Rows[0][0];
            if (raw == null || raw == DBNull.Value)
            {
                return null;
            }
            return Convert.ToString(raw)?.Trim();
        }

        /// <summary>
        /// Adjusts SM_SETTINGS_TB.CurrentBalance by the given delta.
        /// </summary>
        private static string BuildAdjustShopBalanceQuery(double delta)
        {
            // COALESCE turns a null CurrentBalance into 0 before adding; with no WHERE clause the
            // update applies to every settings row.
            return "UPDATE SM_SETTINGS_TB\r\n" +
                   "SET CurrentBalance = COALESCE(CurrentBalance, 0) + " + Num(delta);
        }

        private static string Num(double value)
        {
            // Invariant culture keeps a dot as the decimal separator, so 1234.5 is never written
            // as 1234,5 into the SQL.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string SqlQuote(string value)
        {
            // Null gives an empty literal, and inner quotes are doubled: it's becomes 'it''s'.
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
