/*
 * Manages customer records and their tax details in SQLite tables through the inherited
 * m_objDatabaseUtils. Every query is SQL text: values go through SqlQuote, and DataSet rows are
 * mapped with ReadString and ReadDouble, which give empty or zero values for missing or null
 * columns. Most public methods catch exceptions and return an empty list, null or false with the
 * message in errorMessage. SaveCustomer moves CurrentBalance in SM_SETTINGS_TB by the change in
 * membership fee plus deposit, in the same transaction as the customer write. Tax details live in
 * SM_POS_CUSTOMER_TB, with the state wrapped in XML in Reserved2; DeleteCustomer removes that row
 * before the customer row.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;
using System.Net.Mail;
using System.Text.RegularExpressions;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Customers
{
    public sealed class CustomersBLL : BLLBase
    {
        /// <summary>
        /// Matches the search text as a prefix of the ID, first name, last name or phone number,
        /// and returns rows ordered by name, case-insensitively. maxResults is raised to at least 1
        /// and offset to at least 0, so a page size of 0 still returns one row. A blank search text
        /// lists all customers.
        /// </summary>
        public IReadOnlyList<CustomerListItem> SearchCustomers(
            string? searchText,
            int maxResults,
            out string? errorMessage,
            int offset = 0)
        {
            errorMessage = null;
            try
            {
                var where = new List<string>();
                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    // Single quotes are doubled so that the text stays inside the SQL string
                    // literal.
                    var term = searchText.Trim().Replace("'", "''");
                    where.Add(
                        $"(c.CustomerId LIKE '{term}%' OR c.FirstName LIKE '{term}%' OR c.LastName LIKE '{term}%' OR c.PhoneNo LIKE '{term}%')");
                }

                var whereSql = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
                var sql = $@"SELECT c.CustomerId, c.FirstName, c.LastName, c.PhoneNo, c.Balance
FROM SM_CUSTOMER_TB c
{whereSql}
ORDER BY c.FirstName COLLATE NOCASE, c.LastName COLLATE NOCASE
LIMIT {Math.Max(1, maxResults)}
OFFSET {Math.Max(0, offset)}";
                return ReadCustomerList(sql);
            }
            catch (Exception ex)
            {
                // On failure the caller gets an empty list and the message, never an exception.
                errorMessage = ex.Message;
                return Array.Empty<CustomerListItem>();
            }
        }

        /// <summary>
        /// The LEFT JOIN keeps customers who have no category, and COALESCE gives them an empty
        /// CategoryName.
        /// </summary>
        public IReadOnlyList<CustomerReportRow> ListCustomersForReport(int maxResults, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                var sql = $@"SELECT c.CustomerId, c.FirstName, c.LastName, c.PhoneNo, c.Email, c.Balance,
       COALESCE(cat.CategoryName, '') AS CategoryName
FROM SM_CUSTOMER_TB c
LEFT JOIN SM_CATEGORY_TB cat ON cat.CategoryId = c.CategoryId
ORDER BY c.FirstName COLLATE NOCASE, c.LastName COLLATE NOCASE
LIMIT {Math.Max(1, maxResults)}";
                DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
                if (ds.Tables.Count == 0)
                {
                    return Array.Empty<CustomerReportRow>();
                }

                var rows = new List<CustomerReportRow>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var firstName = ReadString(row, "FirstName") ?? "";
                    var lastName = ReadString(row, "LastName") ?? "";
                    // Joins only the non-blank name parts, so "Ravi" with a blank last name gives
                    // "Ravi". When both parts are blank, the customer ID is used instead.
                    var displayName = string.Join(" ", new[] { firstName, lastName }
                        .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
                    rows.Add(new CustomerReportRow
                    {
                        CustomerId = ReadString(row, "CustomerId") ?? "",
                        DisplayName = string.IsNullOrWhiteSpace(displayName)
                            ? ReadString(row, "CustomerId") ?? ""
                            : displayName,
                        PhoneNo = ReadString(row, "PhoneNo") ?? "",
                        Email = ReadString(row, "Email") ?? "",
                        CategoryName = ReadString(row, "CategoryName") ?? "",
                        Balance = ReadDouble(row, "Balance")
                    });
                }

                return rows;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<CustomerReportRow>();
            }
        }

        /// <summary>
        /// Returns null both when no customer matches and on error. Callers tell the two apart by
        /// whether errorMessage is set.
        /// </summary>
        public CustomerRecord? GetCustomer(string customerId, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                // Selects every customer column plus CategoryName, because MapCustomerRecord reads
                // columns by name.
                var sql = @"SELECT c.*, COALESCE(cat.CategoryName, '') AS CategoryName
FROM SM_CUSTOMER_TB c
LEFT JOIN SM_CATEGORY_TB cat ON cat.CategoryId = c.CategoryId
WHERE c.CustomerId = " + SqlQuote(customerId.Trim()) + @"
LIMIT 1";
                DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return null;
                }

                return MapCustomerRecord(ds.Tables[0].Rows[0]);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Outstanding balance on SM_CUSTOMER_TB.
        /// </summary>
        public double GetCustomerBalance(string customerId, out string? errorMessage)
        {
            errorMessage = null;
            // A blank ID returns 0 without querying.
            customerId = customerId.Trim();
            if (string.IsNullOrEmpty(customerId))
            {
                return 0d;
            }

            try
            {
                var raw = ReadSingleString(
                    "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = " + SqlQuote(customerId));
                // Parses with the invariant culture. A missing customer, a null balance or
                // non-numeric text all return 0.
                if (double.TryParse(
                        raw,
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var balance))
                {
                    return balance;
                }

                return 0d;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return 0d;
            }
        }

        /// <summary>
        /// Reserved1 is exposed as Gstin. Reserved2 holds the state, wrapped in XML, and is
        /// unwrapped by ParseCustomerState.
        /// </summary>
        public CustomerPosInfo? GetCustomerPosInfo(string customerId, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                var sql = @"SELECT CustomerId, TinNo, CSTNo, Reserved1, Reserved2
FROM SM_POS_CUSTOMER_TB
WHERE CustomerId = " + SqlQuote(customerId.Trim()) + @"
LIMIT 1";
                DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
                if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    return null;
                }

                DataRow row = ds.Tables[0].Rows[0];
                return new CustomerPosInfo
                {
                    CustomerId = ReadString(row, "CustomerId") ?? "",
                    TinNo = ReadString(row, "TinNo") ?? "",
                    CstNo = ReadString(row, "CSTNo") ?? "",
                    Gstin = ReadString(row, "Reserved1") ?? "",
                    CustomerState = ParseCustomerState(ReadString(row, "Reserved2"))
                };
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds the customer list for billing with the state taken from the joined POS row.
        /// Unlike the report rows, Phone and Address stay null when the column is null. Customers
        /// without a POS row get an empty State.
        /// </summary>
        public IReadOnlyList<Customer> LoadBillingCustomers(int maxResults, out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                var sql = $@"SELECT c.CustomerId, c.FirstName, c.LastName, c.PhoneNo, c.Address, p.Reserved2 AS PosReserved2
FROM SM_CUSTOMER_TB c
LEFT JOIN SM_POS_CUSTOMER_TB p ON p.CustomerId = c.CustomerId
ORDER BY c.FirstName COLLATE NOCASE, c.LastName COLLATE NOCASE
LIMIT {Math.Max(1, maxResults)}";
                DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
                if (ds.Tables.Count == 0)
                {
                    return Array.Empty<Customer>();
                }

                var rows = new List<Customer>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var firstName = ReadString(row, "FirstName") ?? "";
                    var lastName = ReadString(row, "LastName") ?? "";
                    var displayName = string.Join(" ", new[] { firstName, lastName }
                        .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        displayName = ReadString(row, "CustomerId") ?? "";
                    }
                    rows.Add(new Customer
                    {
                        Id = ReadString(row, "CustomerId") ?? "",
                        Name = displayName,
                        Phone = ReadString(row, "PhoneNo"),
                        Address = ReadString(row, "Address"),
                        State = ParseCustomerState(ReadString(row, "PosReserved2"))
                    });
                }

                return rows;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<Customer>();
            }
        }

        /// <summary>
        /// Prefers the category flagged IsDefault = 1. Otherwise it takes the lowest CategoryId,
        /// and returns null if there are no categories.
        /// </summary>
        public string? GetDefaultCategoryId()
        {
            var sql = "SELECT CategoryId FROM SM_CATEGORY_TB WHERE IsDefault = 1 LIMIT 1";
            var value = ReadSingleString(sql);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            const string fallbackSql = "SELECT CategoryId FROM SM_CATEGORY_TB ORDER BY CategoryId LIMIT 1";
            return ReadSingleString(fallbackSql);
        }

        /// <summary>
        /// Starts at the row count plus one and steps up until an unused ID is found. Example: with
        /// IDs "1", "2" and "4" the count is 3, so "4" is tried, found taken, and "5" is returned.
        /// </summary>
        public string GenerateNextCustomerId()
        {
            var countValue = ReadSingleString("SELECT COUNT(*) FROM SM_CUSTOMER_TB");
            var count = int.TryParse(countValue, out var n) ? n : 0;
            string candidate;
            do
            {
                count++;
                candidate = count.ToString();
            }
            while (CustomerIdExists(candidate));

            return candidate;
        }

        /// <summary>
        /// Returns 0 both on error and when the count can't be parsed.
        /// </summary>
        public int GetCustomerCount(out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                var raw = ReadSingleString("SELECT COUNT(*) FROM SM_CUSTOMER_TB");
                return int.TryParse(raw, out var n) ? n : 0;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return 0;
            }
        }

        /// <summary>
        /// The ID is trimmed before the lookup. A row whose stored ID reads back blank counts as
        /// absent, because ReadSingleString returns null for blank values.
        /// </summary>
        public bool CustomerIdExists(string customerId)
        {
            var sql = "SELECT CustomerId FROM SM_CUSTOMER_TB WHERE CustomerId = " + SqlQuote(customerId.Trim());
            return !string.IsNullOrWhiteSpace(ReadSingleString(sql));
        }

        /// <summary>
        /// Checks run in order: first name, email format, duplicate ID for new records, then
        /// category. The first failure sets errorMessage and returns false before anything is
        /// written.
        /// </summary>
        public bool SaveCustomer(CustomerRecord customer, bool isNew, out string? errorMessage)
        {
            errorMessage = null;
            var firstName = customer.FirstName.Trim();
            if (string.IsNullOrWhiteSpace(firstName))
            {
                errorMessage = "First name is required.";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(customer.Email) && !IsValidEmail(customer.Email))
            {
                errorMessage = "Enter a valid email address.";
                return false;
            }

            // Duplicate IDs are checked only for new records; an update targets the existing ID.
            if (isNew && CustomerIdExists(customer.CustomerId))
            {
                errorMessage = "Customer ID already exists.";
                return false;
            }

            // The record's own category is kept; the default category is used only when the
            // record carries none.
            var categoryId = string.IsNullOrWhiteSpace(customer.CategoryId) ? GetDefaultCategoryId() : customer.CategoryId;
            if (string.IsNullOrWhiteSpace(categoryId))
            {
                errorMessage = "No default customer category found in the database.";
                return false;
            }

            try
            {
                string sql;
                // The change in membership fee plus deposit that the shop balance must follow.
                double shopBalanceDelta = 0;
                if (isNew)
                {
                    // Numeric fields are interpolated with the invariant culture's number format.
                    sql = $@"INSERT INTO SM_CUSTOMER_TB
  (CustomerId, FirstName, LastName, Title, Address, PhoneNo, Email,
   CategoryId, MembershipDate, ExpairyDate, MembershipFee, Deposit, Balance, Picture, Comments)
VALUES (
  {SqlQuote(customer.CustomerId)}, {SqlQuote(firstName)}, {SqlQuote(customer.LastName)},
  {SqlQuote(customer.Title)}, {SqlQuote(customer.Address)}, {SqlQuote(customer.PhoneNo)},
  {SqlQuote(customer.Email)}, {SqlQuote(categoryId)}, {SqlQuote(customer.MembershipDate)},
  {SqlQuote(customer.ExpiryDate)}, {customer.MembershipFee.ToString(CultureInfo.InvariantCulture)}, {customer.Deposit.ToString(CultureInfo.InvariantCulture)},
  {customer.Balance.ToString(CultureInfo.InvariantCulture)}, {SqlQuote(customer.Picture)}, {SqlQuote(customer.Comments)}
)";
                    // For a new customer, the full fee plus deposit is added to the shop balance.
                    shopBalanceDelta = customer.MembershipFee + customer.Deposit;
                }
                else
                {
                    // The stored values are read before the UPDATE so that only the difference is
                    // applied. Example: a fee changing from 500 to 700 with a deposit that stays
                    // at 1000 gives a delta of +200. If the old record can't be read, its fee and
                    // deposit count as 0.
                    var previous = GetCustomer(customer.CustomerId, out _);
                    var oldFee = previous?.MembershipFee ?? 0;
                    var oldDeposit = previous?.Deposit ?? 0;
                    sql = $@"UPDATE SM_CUSTOMER_TB SET
  FirstName = {SqlQuote(firstName)},
  LastName = {SqlQuote(customer.LastName)},
  Title = {SqlQuote(customer.Title)},
  Address = {SqlQuote(customer.Address)},
  PhoneNo = {SqlQuote(customer.PhoneNo)},
  Email = {SqlQuote(customer.Email)},
  CategoryId = {SqlQuote(categoryId)},
  MembershipDate = {SqlQuote(customer.MembershipDate)},
  ExpairyDate = {SqlQuote(customer.ExpiryDate)},
  MembershipFee = {customer.MembershipFee.ToString(CultureInfo.InvariantCulture)},
  Deposit = {customer.Deposit.ToString(CultureInfo.InvariantCulture)},
  Balance = {customer.Balance.ToString(CultureInfo.InvariantCulture)},
  Picture = {SqlQuote(customer.Picture)},
  Comments = {SqlQuote(customer.Comments)}
WHERE CustomerId = {SqlQuote(customer.CustomerId)}";
                    shopBalanceDelta = (customer.MembershipFee + customer.Deposit) - (oldFee + oldDeposit);
                }

                // A change smaller than 0.0001 counts as none. When there is a change, the
                // customer write and the shop-balance update run in one transaction, so the
                // balance moves only if the customer is saved. Otherwise only the customer
                // statement runs.
                if (Math.Abs(shopBalanceDelta) > 0.0001)
                {
                    var shopSql = BuildAdjustShopBalanceQuery(shopBalanceDelta);
                    var queries = new List<string> { sql, shopSql };
                    if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
                    {
                        errorMessage = m_objDatabaseUtils.GetErrorMessage();
                        if (string.IsNullOrWhiteSpace(errorMessage))
                        {
                            errorMessage = "Failed to save customer.";
                        }
                        return false;
                    }
                }
                else if (!m_objDatabaseUtils.ExceuteQuery(sql))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    if (string.IsNullOrWhiteSpace(errorMessage))
                    {
                        errorMessage = "Failed to save customer.";
                    }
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
        /// The customer must already exist. With no existing POS row and no tax data nothing is
        /// written and the call succeeds. An existing row is always updated, even to blank values.
        /// </summary>
        public bool SaveCustomerPosInfo(CustomerPosInfo info, out string? errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(info.CustomerId))
            {
                errorMessage = "Customer ID is required.";
                return false;
            }

            if (!CustomerIdExists(info.CustomerId))
            {
                errorMessage = "Save the customer before adding tax details.";
                return false;
            }

            // The state is stored in the XML wrapper that ParseCustomerState reads back.
            var customerStateXml = BuildCustomerStateXml(info.CustomerState);
            var hasTaxData = !string.IsNullOrWhiteSpace(info.TinNo)
                || !string.IsNullOrWhiteSpace(info.CstNo)
                || !string.IsNullOrWhiteSpace(info.Gstin)
                || !string.IsNullOrWhiteSpace(info.CustomerState);

            try
            {
                var exists = !string.IsNullOrWhiteSpace(ReadSingleString(
                    "SELECT CustomerId FROM SM_POS_CUSTOMER_TB WHERE CustomerId = " + SqlQuote(info.CustomerId)));
                // Nothing is inserted when there is no existing row and no tax data to store.
                if (!exists && !hasTaxData)
                {
                    return true;
                }

                string sql;
                if (!exists)
                {
                    sql = $@"INSERT INTO SM_POS_CUSTOMER_TB (CustomerId, TinNo, CSTNo, Reserved1, Reserved2)
VALUES ({SqlQuote(info.CustomerId)}, {SqlQuote(info.TinNo)}, {SqlQuote(info.CstNo)},
        {SqlQuote(info.Gstin)}, {SqlQuote(customerStateXml)})";
                }
                else
                {
                    sql = $@"UPDATE SM_POS_CUSTOMER_TB SET
  TinNo = {SqlQuote(info.TinNo)},
  CSTNo = {SqlQuote(info.CstNo)},
  Reserved1 = {SqlQuote(info.Gstin)},
  Reserved2 = {SqlQuote(customerStateXml)}
WHERE CustomerId = {SqlQuote(info.CustomerId)}";
                }

                if (!m_objDatabaseUtils.ExceuteQuery(sql))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    if (string.IsNullOrWhiteSpace(errorMessage))
                    {
                        errorMessage = "Failed to save customer tax details.";
                    }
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
        /// Deletes a customer that has zero balance and no sales or transactions.
        /// </summary>
        public bool DeleteCustomer(string customerId, out string? errorMessage)
        {
            errorMessage = null;
            customerId = customerId.Trim();
            if (string.IsNullOrEmpty(customerId))
            {
                errorMessage = "Select a customer to delete.";
                return false;
            }

            try
            {
                // A missing or unparseable balance doesn't block deletion; only a parsed value
                // away from zero does.
                var balanceStr = ReadSingleString(
                    "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = " + SqlQuote(customerId));
                if (double.TryParse(balanceStr, out var balance) && Math.Abs(balance) > 0.0001)
                {
                    errorMessage = "Cannot delete a customer with a non-zero balance.";
                    return false;
                }

                // Any sale or transaction linked to the ID blocks deletion.
                if (CustomerHasTransactions(customerId))
                {
                    errorMessage = "Cannot delete a customer with sales or transactions.";
                    return false;
                }

                // The POS row is deleted first, and the customer row is deleted only if that
                // succeeds.
                var deletePos = "DELETE FROM SM_POS_CUSTOMER_TB WHERE CustomerId = " + SqlQuote(customerId);
                if (!m_objDatabaseUtils.ExceuteQuery(deletePos))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }

                var deleteCustomer = "DELETE FROM SM_CUSTOMER_TB WHERE CustomerId = " + SqlQuote(customerId);
                if (!m_objDatabaseUtils.ExceuteQuery(deleteCustomer))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    if (string.IsNullOrWhiteSpace(errorMessage))
                    {
                        errorMessage = "Failed to delete customer.";
                    }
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
        /// Checks the sales table first and returns true on the first hit. It looks for at most one
        /// row per table.
        /// </summary>
        private bool CustomerHasTransactions(string customerId)
        {
            var sales = ReadSingleString(
                "SELECT SalesId FROM SM_SALES_TB WHERE CustomerId = " + SqlQuote(customerId) + " LIMIT 1");
            if (!string.IsNullOrWhiteSpace(sales))
            {
                return true;
            }

            var tx = ReadSingleString(
                "SELECT TransactionId FROM SM_TRANSACTION_TB WHERE CustomerID = " + SqlQuote(customerId) + " LIMIT 1");
            return !string.IsNullOrWhiteSpace(tx);
        }

        /// <summary>
        /// Maps the five columns of the search query. Null text becomes "" and a null balance
        /// becomes 0.
        /// </summary>
        private List<CustomerListItem> ReadCustomerList(string sql)
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0)
            {
                return new List<CustomerListItem>();
            }

            var rows = new List<CustomerListItem>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                rows.Add(new CustomerListItem
                {
                    CustomerId = ReadString(row, "CustomerId") ?? "",
                    FirstName = ReadString(row, "FirstName") ?? "",
                    LastName = ReadString(row, "LastName") ?? "",
                    PhoneNo = ReadString(row, "PhoneNo") ?? "",
                    Balance = ReadDouble(row, "Balance")
                });
            }

            return rows;
        }

        /// <summary>
        /// Collects the first column of every row, trimmed, and skips nulls and blank values.
        /// </summary>
        private List<string> ReadStringList(string sql)
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0)
            {
                return new List<string>();
            }

            var rows = new List<string>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                if (row[0] == DBNull.Value)
                {
                    continue;
                }

                var value = Convert.ToString(row[0])?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    rows.Add(value);
                }
            }

            return rows;
        }

        /// <summary>
        /// The ExpairyDate column feeds ExpiryDate, matching the column name used in SaveCustomer.
        /// Missing text columns become "" and missing numbers become 0.
        /// </summary>
        private static CustomerRecord MapCustomerRecord(DataRow row)
        {
            return new CustomerRecord
            {
                CustomerId = ReadString(row, "CustomerId") ?? "",
                FirstName = ReadString(row, "FirstName") ?? "",
                LastName = ReadString(row, "LastName") ?? "",
                Title = ReadString(row, "Title") ?? "",
                Address = ReadString(row, "Address") ?? "",
                PhoneNo = ReadString(row, "PhoneNo") ?? "",
                Email = ReadString(row, "Email") ?? "",
                CategoryId = ReadString(row, "CategoryId") ?? "",
                CategoryName = ReadString(row, "CategoryName") ?? "",
                MembershipDate = ReadString(row, "MembershipDate") ?? "",
                ExpiryDate = ReadString(row, "ExpairyDate") ?? "",
                MembershipFee = ReadDouble(row, "MembershipFee"),
                Deposit = ReadDouble(row, "Deposit"),
                Balance = ReadDouble(row, "Balance"),
                Picture = ReadString(row, "Picture") ?? "",
                Comments = ReadString(row, "Comments") ?? ""
            };
        }

        /// <summary>
        /// Returns the first column of the first row, trimmed. It returns null when there are no
        /// rows, the value is null or the text is blank. Existence checks rely on this.
        /// </summary>
        private string? ReadSingleString(string sql)
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            var value = ds.Tables[0].Rows[0][0];
            if (value is null || value == DBNull.Value)
            {
                return null;
            }

            var text = Convert.ToString(value)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// A column absent from the result gives null, so the same mapper works for queries that
        /// select fewer columns.
        /// </summary>
        private static string? ReadString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToString(row[column])?.Trim();
        }

        /// <summary>
        /// The statement has no WHERE clause, so it adjusts CurrentBalance on every row of
        /// SM_SETTINGS_TB. A negative delta such as -200 yields "+ -200", which subtracts.
        /// </summary>
        private static string BuildAdjustShopBalanceQuery(double delta)
        {
            return @"UPDATE SM_SETTINGS_TB
SET CurrentBalance = COALESCE(CurrentBalance, 0) + " + delta.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns 0 for a missing column, a null value or text that doesn't parse.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return double.TryParse(Convert.ToString(row[column]), out var value) ? value : 0;
        }

        /// <summary>
        /// Null becomes the empty literal ''. Example: O'Brien becomes 'O''Brien'.
        /// </summary>
        private static string SqlQuote(string? value)
        {
            var text = value ?? "";
            return "'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// The MailAddress constructor throws on text it can't parse, and that exception is the
        /// test.
        /// </summary>
        private static bool IsValidEmail(string email)
        {
            try
            {
                _ = new MailAddress(email.Trim());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads three forms. For &lt;CustomerState&gt;Goa&lt;/CustomerState&gt; inside any wrapper
        /// it returns "Goa", for other XML it returns "", and for plain text such as "Goa|x" it
        /// returns the part before the first '|'.
        /// </summary>
        private static string ParseCustomerState(string? xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return "";
            }

            var match = Regex.Match(xml, @"<CustomerState>(.*?)</CustomerState>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }

            if (xml.Contains('<'))
            {
                return "";
            }

            var parts = xml.Split('|');
            return parts.Length > 0 ? parts[0].Trim() : xml.Trim();
        }

        /// <summary>
        /// Builds the wrapper that ParseCustomerState's regex extracts. A null state is stored as
        /// an empty element.
        /// </summary>
        private static string BuildCustomerStateXml(string? state)
        {
            return "<CustomerAdditionalInfo>\r\n<CustomerState>" + (state ?? "") + "</CustomerState>\r\n</CustomerAdditionalInfo>";
        }
    }
}
