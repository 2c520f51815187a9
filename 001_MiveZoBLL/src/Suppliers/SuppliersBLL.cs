/*
 * Manages supplier rows in SM_POS_SUPPLIER_INFO_TB, with each supplier's State kept in a separate
 * row of SM_POS_SUPPLIER_ADDITIONAL_INFO_TB keyed by SupplierId = RegNo. The balance lives in the
 * text column Reserved1: it is written as invariant-culture text and read back with invariant
 * parsing, while Reserved2 carries the Gstin value. Most public methods catch exceptions and
 * return false, null, zero or an empty list with errorMessage set. GenerateNextRegNo and
 * RegNoExists have no catch, so database errors from them reach the caller. SaveSupplier writes
 * the main row first and then calls SaveAdditionalInfo, and DeleteSupplier removes the
 * additional-info row before the main one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Suppliers
{
    public sealed class SuppliersBLL : BLLBase
    {
        /// <summary>
        /// Matches suppliers whose RegNo, Name or Phone starts with the trimmed search text, with
        /// single quotes doubled so the text stays inside one literal. An empty or whitespace
        /// search drops the WHERE clause and lists all suppliers by name. LIMIT has a floor of 1,
        /// so maxResults 0 or -5 still returns at most one row.
        /// </summary>
        public IReadOnlyList<SupplierListItem> SearchSuppliers(string? searchText, int maxResults, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                // Holds at most one condition, so the join yields either no WHERE clause or that
                // single condition.
                var predicates = new List<string>();
                if(!string.IsNullOrWhiteSpace(searchText))
                {
                    string filter = searchText.Trim().Replace("'", "''");
                    predicates.Add($"(RegNo LIKE '{filter}%' OR Name LIKE '{filter}%' OR Phone LIKE '{filter}%')");
                }

                string whereClause = predicates.Count > 0 ? "WHERE " + string.Join(" AND ", predicates) : "";
                string limitClause = $"LIMIT {Math.Max(1, maxResults)}";

                string sql = $@"SELECT RegNo, Name, Phone, Reserved1
FROM SM_POS_SUPPLIER_INFO_TB
{whereClause}
ORDER BY Name COLLATE NOCASE
{limitClause}";

                return ReadSupplierList(sql);
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return Array.Empty<SupplierListItem>();
            }
        }

        /// <summary>
        /// A blank regNo returns null with errorMessage left null, so a null result means an error
        /// only when errorMessage is set. The LEFT JOIN takes State from the additional-info table
        /// and gives an empty string when no such row exists. LIMIT 1 keeps only the first row if
        /// several additional-info rows share the supplier ID.
        /// </summary>
        public SupplierRecord? GetSupplier(string regNo, out string? errorMessage)
        {
            errorMessage = null;
            if(string.IsNullOrWhiteSpace(regNo))
            {
                return null;
            }

            try
            {
                string sql = $@"SELECT s.RegNo, s.Name, s.Address, s.Phone, s.email, s.Reserved1, s.Reserved2,
       COALESCE(a.State, '') AS SupplierState
FROM SM_POS_SUPPLIER_INFO_TB s
LEFT JOIN SM_POS_SUPPLIER_ADDITIONAL_INFO_TB a ON a.SupplierId = s.RegNo
WHERE s.RegNo = {SqlQuote(regNo.Trim())}
LIMIT 1";

                DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
                if(objDataSet.Tables.Count == 0 || objDataSet.Tables[0].Rows.Count == 0)
                {
                    return null;
                }

                return MapSupplierRecord(objDataSet.Tables[0].Rows[0]);
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns up to maxResults suppliers (at least 1), ordered by name. SupplierReportRow is
        /// built positionally, so the argument order here, with the Reserved2 text before the
        /// Reserved1 balance, must match its constructor.
        /// </summary>
        public IReadOnlyList<SupplierReportRow> ListSuppliersForReport(int maxResults, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                string sql = $@"SELECT RegNo, Name, Phone, email, Reserved1, Reserved2
FROM SM_POS_SUPPLIER_INFO_TB
ORDER BY Name COLLATE NOCASE
LIMIT {Math.Max(1, maxResults)}";

                DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
                if(objDataSet.Tables.Count == 0)
                {
                    return Array.Empty<SupplierReportRow>();
                }

                var list = new List<SupplierReportRow>();
                foreach(DataRow row in objDataSet.Tables[0].Rows)
                {
                    list.Add(new SupplierReportRow(
                        ReadString(row, "RegNo") ?? "",
                        ReadString(row, "Name") ?? "",
                        ReadString(row, "Phone") ?? "",
                        ReadString(row, "email") ?? "",
                        ReadString(row, "Reserved2") ?? "",
                        ReadDouble(row, "Reserved1")));
                }

                return list;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return Array.Empty<SupplierReportRow>();
            }
        }

        /// <summary>
        /// Starts from the current row count and counts up until it finds a number not used as a
        /// RegNo. With three suppliers numbered 1, 2 and 4, the count is 3, so 4 is tried and found
        /// taken, and 5 is returned. An empty table or an unreadable count starts from 0, which
        /// gives 1. The number is not reserved, so SaveSupplier repeats the existence check when
        /// isNew is true.
        /// </summary>
        public string GenerateNextRegNo()
        {
            int nextCount = int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_POS_SUPPLIER_INFO_TB"), out int count) ? count : 0;
            string regNo;
            do
            {
                nextCount++;
                regNo = nextCount.ToString();
            }
            while(!string.IsNullOrWhiteSpace(ReadSingleString("SELECT RegNo FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = " + SqlQuote(regNo))));

            return regNo;
        }

        /// <summary>
        /// Returns true when a row with the trimmed regNo exists. Database errors are not caught
        /// here.
        /// </summary>
        public bool RegNoExists(string regNo)
        {
            return !string.IsNullOrWhiteSpace(
                ReadSingleString("SELECT RegNo FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = " + SqlQuote(regNo.Trim())));
        }

        /// <summary>
        /// Trims every text field through a record copy before validation, so the checks and the
        /// SQL both see trimmed values. Validation runs in order: RegNo is required, then Name is
        /// required, then for a new supplier RegNo must be unused. The insert or update of the main
        /// row is followed by SaveAdditionalInfo for State, and that call's result and message
        /// become this method's result.
        /// </summary>
        public bool SaveSupplier(SupplierRecord supplier, bool isNew, out string? errorMessage)
        {
            errorMessage = null;
            supplier = supplier with
            {
                RegNo = supplier.RegNo.Trim(),
                Name = supplier.Name.Trim(),
                Address = supplier.Address.Trim(),
                Phone = supplier.Phone.Trim(),
                Email = supplier.Email.Trim(),
                Gstin = supplier.Gstin.Trim(),
                State = supplier.State.Trim()
            };

            if(string.IsNullOrEmpty(supplier.RegNo))
            {
                errorMessage = "Supplier registration number is required.";
                return false;
            }

            if(string.IsNullOrEmpty(supplier.Name))
            {
                errorMessage = "Supplier name is required.";
                return false;
            }

            // This check runs outside the try block, so an exception from the lookup reaches the
            // caller instead of being placed in errorMessage.
            if(isNew && RegNoExists(supplier.RegNo))
            {
                errorMessage = "Supplier registration number already exists.";
                return false;
            }

            try
            {
                // The balance is stored as quoted invariant-culture text in Reserved1, so 1250.5
                // becomes '1250.5', which ReadDouble parses back the same way.
                string balance = supplier.Balance.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string upsert;
                if(isNew)
                {
                    upsert = $@"INSERT INTO SM_POS_SUPPLIER_INFO_TB
  (RegNo, Name, Address, Phone, email, Reserved1, Reserved2)
VALUES (
  {SqlQuote(supplier.RegNo)}, {SqlQuote(supplier.Name)}, {SqlQuote(supplier.Address)},
  {SqlQuote(supplier.Phone)}, {SqlQuote(supplier.Email)},
  {SqlQuote(balance)}, {SqlQuote(supplier.Gstin)}
)";
                }
                else
                {
                    // The update never changes RegNo; RegNo is used only to find the row.
                    upsert = $@"UPDATE SM_POS_SUPPLIER_INFO_TB SET
  Name = {SqlQuote(supplier.Name)},
  Address = {SqlQuote(supplier.Address)},
  Phone = {SqlQuote(supplier.Phone)},
  email = {SqlQuote(supplier.Email)},
  Reserved1 = {SqlQuote(balance)},
  Reserved2 = {SqlQuote(supplier.Gstin)}
WHERE RegNo = {SqlQuote(supplier.RegNo)}";
                }

                if(!m_objDatabaseUtils.ExceuteQuery(upsert))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save supplier.";
                    return false;
                }

                // State is written in a separate statement after the main row, so a false result
                // here can follow a supplier row that was already inserted or updated.
                return SaveAdditionalInfo(supplier.RegNo, supplier.State, out errorMessage);
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Refuses, returning false with a message, when any purchase in SM_POS_PURCHASE_TB
        /// references the supplier. A blank regNo returns false with errorMessage left null.
        /// </summary>
        public bool DeleteSupplier(string regNo, out string? errorMessage)
        {
            errorMessage = null;
            if(string.IsNullOrWhiteSpace(regNo))
            {
                return false;
            }

            try
            {
                string hasPurchases = ReadSingleString(
                    $"SELECT PurchaseId FROM SM_POS_PURCHASE_TB WHERE SupplierId = {SqlQuote(regNo.Trim())} LIMIT 1");
                if(!string.IsNullOrWhiteSpace(hasPurchases))
                {
                    errorMessage = "Cannot delete a supplier with purchase history.";
                    return false;
                }

                // The additional-info row is deleted first and its result is not checked, so a
                // supplier with no State row still deletes normally.
                m_objDatabaseUtils.ExceuteQuery(
                    $"DELETE FROM SM_POS_SUPPLIER_ADDITIONAL_INFO_TB WHERE SupplierId = {SqlQuote(regNo.Trim())}");

                if(!m_objDatabaseUtils.ExceuteQuery(
                    $"DELETE FROM SM_POS_SUPPLIER_INFO_TB WHERE RegNo = {SqlQuote(regNo.Trim())}"))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to delete supplier.";
                    return false;
                }

                return true;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes the balance as invariant text into Reserved1, with no check on the amount or on
        /// whether the supplier exists. Negative values are stored as given.
        /// </summary>
        public bool UpdateSupplierBalance(string regNo, double newBalance, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                string amount = newBalance.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if(!m_objDatabaseUtils.ExceuteQuery(
                    $"UPDATE SM_POS_SUPPLIER_INFO_TB SET Reserved1 = {SqlQuote(amount)} WHERE RegNo = {SqlQuote(regNo.Trim())}"))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to update supplier balance.";
                    return false;
                }

                return true;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes State as an upsert: it first looks for an existing SupplierId, updates State if
        /// one is found, and otherwise inserts a new row. SaveSupplier passes regNo and state in
        /// already trimmed.
        /// </summary>
        private bool SaveAdditionalInfo(string regNo, string state, out string? errorMessage)
        {
            errorMessage = null;
            string sql;
            if(!string.IsNullOrWhiteSpace(ReadSingleString(
                "SELECT SupplierId FROM SM_POS_SUPPLIER_ADDITIONAL_INFO_TB WHERE SupplierId = " + SqlQuote(regNo) + " LIMIT 1")))
            {
                sql = $@"UPDATE SM_POS_SUPPLIER_ADDITIONAL_INFO_TB
SET State = {SqlQuote(state)}
WHERE SupplierId = {SqlQuote(regNo)}";
            }
            else
            {
                sql = $@"INSERT INTO SM_POS_SUPPLIER_ADDITIONAL_INFO_TB (SupplierId, State)
VALUES ({SqlQuote(regNo)}, {SqlQuote(state)})";
            }

            if(!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save supplier state.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the search list. Balance comes from the Reserved1 text, so a value that does not
        /// parse shows as 0.
        /// </summary>
        private List<SupplierListItem> ReadSupplierList(string sql)
        {
            DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
            if(objDataSet.Tables.Count == 0)
            {
                return new List<SupplierListItem>();
            }

            var list = new List<SupplierListItem>();
            foreach(DataRow row in objDataSet.Tables[0].Rows)
            {
                list.Add(new SupplierListItem
                {
                    RegNo = ReadString(row, "RegNo") ?? "",
                    Name = ReadString(row, "Name") ?? "",
                    Phone = ReadString(row, "Phone") ?? "",
                    Balance = ReadDouble(row, "Reserved1")
                });
            }

            return list;
        }

        /// <summary>
        /// Maps a GetSupplier row to the record, reading State from the SupplierState alias rather
        /// than from a column of the main table.
        /// </summary>
        private SupplierRecord MapSupplierRecord(DataRow row)
        {
            return new SupplierRecord(
                RegNo: ReadString(row, "RegNo") ?? "",
                Name: ReadString(row, "Name") ?? "",
                Address: ReadString(row, "Address") ?? "",
                Phone: ReadString(row, "Phone") ?? "",
                Email: ReadString(row, "email") ?? "",
                Balance: ReadDouble(row, "Reserved1"),
                Gstin: ReadString(row, "Reserved2") ?? "",
                State: ReadString(row, "SupplierState") ?? "");
        }

        /// <summary>
        /// Counts all suppliers. A missing or non-numeric result gives 0.
        /// </summary>
        public int GetSupplierCount(out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                string? value = ReadSingleString("SELECT COUNT(*) FROM SM_POS_SUPPLIER_INFO_TB");
                return int.TryParse(value, out int count) ? count : 0;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return 0;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, trimmed. It returns null when there is no
        /// row, the value is NULL, or the text trims to empty, and the existence checks above rely
        /// on that null.
        /// </summary>
        private string? ReadSingleString(string sql)
        {
            DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
            if(objDataSet.Tables.Count == 0 || objDataSet.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object value = objDataSet.Tables[0].Rows[0][0];
            if(value == DBNull.Value || value == null)
            {
                return null;
            }

            string? result = Convert.ToString(value)?.Trim();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        /// <summary>
        /// Doubles embedded single quotes and wraps the result in quotes, so it's becomes 'it''s'.
        /// Null gives ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        private static string? ReadString(DataRow row, string column)
        {
            if(!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToString(row[column])?.Trim();
        }

        /// <summary>
        /// Unlike the StockBLL helper, this one formats and parses with the invariant culture and
        /// allows thousands separators. So "1,250.50" reads as 1250.5, and text that does not parse
        /// gives 0.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if(!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return double.TryParse(Convert.ToString(row[column], System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : 0;
        }
    }
}
