/*
 * Saves and reads back quotations and held bills. Both use the same tables and the same id space,
 * and they differ only by the kind text stored in the header's Reserved3 column. A save writes one
 * header row, one row per line and one sales-category row as a single ExecuteInTransaction batch,
 * and a delete removes those same three sets. Reads build SQL text with SqlQuote or
 * SqlLikeContains and map rows through ReadString, ReadDouble and ReadInt, which give null or 0
 * for absent values. GetQuotationReceipt combines a load, a customer lookup and the stored
 * category id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MiveZo.DS;
using MiveZo.BLL.Products;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing
{
    public sealed class QuotationBLL : BLLBase
    {
        private readonly ProductsBLL productsBll;

        public QuotationBLL(ProductsBLL productsBll)
        {
            this.productsBll = productsBll;
        }

        /// <summary>
        /// Starts from the table's row count and increments until an unused id appears. For
        /// example, with prefix "Q", 5 rows and "Q6" already taken, it tries Q6 and then returns
        /// Q7. An unparseable or empty count starts the search at prefix plus "1".
        /// </summary>
        public string GenerateNextQuotationId(string quotationPrefix)
        {
            quotationPrefix = quotationPrefix?.Trim() ?? "";
            // The count has no Reserved3 filter, so held bills and quotations both advance the
            // numbering.
            var countText = ReadSingleString("SELECT COUNT(*) FROM SM_POS_QUOTATION_TB");
            var count = int.TryParse(countText, out var parsed) ? parsed : 0;
            string next;
            do
            {
                count++;
                next = $"{quotationPrefix}{count}";
            } while (QuotationIdExists(next));

            return next;
        }

        /// <summary>
        /// The lookup spans every document kind and compares the trimmed id, so quotationId must
        /// not be null.
        /// </summary>
        public bool QuotationIdExists(string quotationId)
        {
            var sql = "SELECT QuotatioId FROM SM_POS_QUOTATION_TB WHERE QuotatioId = " + SqlQuote(quotationId.Trim());
            return !string.IsNullOrWhiteSpace(ReadSingleString(sql));
        }

        /// <summary>
        /// Every check runs before any SQL is built, and the first failing check's message is
        /// returned, so a rejected draft writes nothing.
        /// </summary>
        public SaveQuotationResult SaveQuotation(
            QuotationHeaderDraft header,
            IReadOnlyList<QuotationLineDraft> lines,
            BillTaxMode billTaxMode,
            string counterName,
            string documentType = "QUOTATION_TYPE",
            string? generalBillFormat = null,
            string? vatBillFormat = null,
            PosReceiptType? receiptType = null)
        {
            if (string.IsNullOrWhiteSpace(header.QuotationId))
            {
                return SaveQuotationResult.Fail("Quotation number is required.");
            }

            if (lines.Count == 0)
            {
                return SaveQuotationResult.Fail("Add at least one item.");
            }

            // Uniqueness is checked across both kinds, so a held bill and a quotation can never
            // share a number.
            if (QuotationIdExists(header.QuotationId))
            {
                return SaveQuotationResult.Fail("Quotation number already exists.");
            }

            // Stops at the first bad line; a blank ItemId is reported before that line's quantity
            // is looked at.
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line.ItemId))
                {
                    return SaveQuotationResult.Fail("Each line must reference a product.");
                }

                if (line.Quantity <= 0)
                {
                    return SaveQuotationResult.Fail($"Invalid quantity for {line.ItemName}.");
                }
            }

            var sqlList = new List<string>();
            // Numeric fields are formatted with InvariantCulture. Columns are reused: Description holds the receipt type,
            // Reserved1 holds the customer state, Reserved2 holds cess and Reserved3 holds the
            // document type.
            sqlList.Add($@"INSERT INTO SM_POS_QUOTATION_TB
  (QuotatioId, SalesDate, CustomerID, GrossAmount, DiscountAmount, Discount,
   NetAmount, TaxAmount, GrandTotal, PayType, UserName, HandlingCharges,
   QuotationTitle, Description, Reserved1, Reserved2, Reserved3)
VALUES (
  {SqlQuote(header.QuotationId)}, {SqlQuote(header.SalesDate)}, {SqlQuote(header.CustomerId)},
  {header.GrossAmount.ToString(CultureInfo.InvariantCulture)}, {header.DiscountAmount.ToString(CultureInfo.InvariantCulture)}, {header.DiscountPercent.ToString(CultureInfo.InvariantCulture)},
  {header.NetAmount.ToString(CultureInfo.InvariantCulture)}, {header.TaxAmount.ToString(CultureInfo.InvariantCulture)}, {header.GrandTotal.ToString(CultureInfo.InvariantCulture)},
  {SqlQuote(header.PayType)}, {SqlQuote(header.UserName)}, {header.HandlingCharges.ToString(CultureInfo.InvariantCulture)},
  {SqlQuote(header.QuotationTitle)},
  {SqlQuote(string.IsNullOrWhiteSpace(header.ReceiptType) ? "Basic Receipt" : header.ReceiptType)},
  {SqlQuote(header.CustomerState)},
  {header.CessAmount.ToString(CultureInfo.InvariantCulture)}, {SqlQuote(documentType)}
)");

            // Each line row repeats the header's QuotatioId, which is the only link LoadQuotation
            // and DeleteQuotation use to find it; per-line cess is stored in Reserved1.
            foreach (var line in lines)
            {
                sqlList.Add($@"INSERT INTO SM_POS_QUOTATION_TRANSACTION_TB
  (QuotatioId, ItemId, ItemName, Price, Quantity, TotalPrice, TaxRate, TotalTax,
   CategoryName, Unit, Discount, Reserved1)
VALUES (
  {SqlQuote(header.QuotationId)}, {SqlQuote(line.ItemId)}, {SqlQuote(line.ItemName)},
  {line.Price.ToString(CultureInfo.InvariantCulture)}, {line.Quantity.ToString(CultureInfo.InvariantCulture)}, {line.TotalPrice.ToString(CultureInfo.InvariantCulture)}, {line.TaxRate.ToString(CultureInfo.InvariantCulture)}, {line.TotalTax.ToString(CultureInfo.InvariantCulture)},
  {SqlQuote(line.CategoryName)}, {SqlQuote(line.Unit)}, {line.Discount.ToString(CultureInfo.InvariantCulture)},
  {line.CessAmount.ToString(CultureInfo.InvariantCulture)}
)");
            }

            // An explicit receiptType argument wins. Otherwise the header's raw ReceiptType label
            // is parsed, not the "Basic Receipt" fallback written to Description.
            var categoryId = BillPrintLayout.ResolveSalesCategoryId(
                billTaxMode,
                generalBillFormat,
                vatBillFormat,
                receiptType ?? PosReceiptTypeExtensions.FromLabel(header.ReceiptType));

            sqlList.Add($@"INSERT INTO SM_POS_QUOTATION_TYPE_TB (QuotatioId, SalesCategoryId, CounterName)
VALUES ({SqlQuote(header.QuotationId)}, {categoryId}, {SqlQuote(counterName)})");

            // The header, line and category statements go in one batch. When it fails, the
            // database utility's message is returned, or a generic one if that is blank.
            if (!m_objDatabaseUtils.ExecuteInTransaction(sqlList))
            {
                var error = m_objDatabaseUtils.GetErrorMessage();
                return SaveQuotationResult.Fail(string.IsNullOrWhiteSpace(error) ? "Failed to save quotation." : error!);
            }

            return SaveQuotationResult.Ok(header.QuotationId);
        }

        /// <summary>
        /// Same validation and rows as SaveQuotation with the kind set to "HOLD_BILL", so reading
        /// it back needs LoadQuotation with that same documentType.
        /// </summary>
        public SaveQuotationResult SaveHoldBill(
            QuotationHeaderDraft header,
            IReadOnlyList<QuotationLineDraft> lines,
            BillTaxMode billTaxMode,
            string counterName,
            string? generalBillFormat = null,
            string? vatBillFormat = null,
            PosReceiptType? receiptType = null)
        {
            return SaveQuotation(
                header,
                lines,
                billTaxMode,
                counterName,
                documentType: "HOLD_BILL",
                generalBillFormat: generalBillFormat,
                vatBillFormat: vatBillFormat,
                receiptType: receiptType);
        }

        /// <summary>
        /// Child rows (lines, then category) are removed before the header, for any document kind
        /// with this id. A blank id returns false without touching the database.
        /// </summary>
        public bool DeleteQuotation(string quotationId)
        {
            quotationId = quotationId.Trim();
            if (string.IsNullOrWhiteSpace(quotationId))
            {
                return false;
            }

            var sqlList = new List<string>
            {
                "DELETE FROM SM_POS_QUOTATION_TRANSACTION_TB WHERE QuotatioId = " + SqlQuote(quotationId),
                "DELETE FROM SM_POS_QUOTATION_TYPE_TB WHERE QuotatioId = " + SqlQuote(quotationId),
                "DELETE FROM SM_POS_QUOTATION_TB WHERE QuotatioId = " + SqlQuote(quotationId)
            };

            return m_objDatabaseUtils.ExecuteInTransaction(sqlList);
        }

        public IReadOnlyList<QuotationSummary> ListHoldBillsForBrowse(string filterText, int maxResults, out string? errorMessage)
        {
            return ListQuotationsForBrowseCore(filterText, maxResults, "HOLD_BILL", out errorMessage);
        }

        /// <summary>
        /// Missing text columns fall back to defaults ("Cash", "QUOTATION", "Pcs"). Missing or
        /// unparseable numbers become 0. Only a document of the given kind (Reserved3) is found.
        /// </summary>
        public LoadQuotationResult LoadQuotation(string quotationId, string documentType = "QUOTATION_TYPE")
        {
            // A null id throws here; a whitespace-only id fails before any query.
            quotationId = quotationId.Trim();
            if (string.IsNullOrWhiteSpace(quotationId))
            {
                return LoadQuotationResult.Fail("Enter a quotation number.");
            }

            // COALESCE makes a NULL kind compare as an empty string, so such a row matches only
            // when documentType is empty.
            var headerSql = $@"SELECT QuotatioId, SalesDate, CustomerID, GrossAmount, DiscountAmount, Discount,
       NetAmount, TaxAmount, GrandTotal, PayType, UserName, QuotationTitle,
       COALESCE(Description, '') AS ReceiptType, Reserved1, Reserved2, HandlingCharges
FROM SM_POS_QUOTATION_TB
WHERE QuotatioId = {SqlQuote(quotationId)}
  AND COALESCE(Reserved3, '') = {SqlQuote(documentType)}
LIMIT 1";

            var headerDs = m_objDatabaseUtils.GetRecords("Result", headerSql);
            if (headerDs.Tables.Count == 0 || headerDs.Tables[0].Rows.Count == 0)
            {
                return LoadQuotationResult.Fail("Quotation not found.");
            }

            var row = headerDs.Tables[0].Rows[0];
            // ReadString treats whitespace-only text as missing, so a blank stored title becomes
            // "QUOTATION" and a blank pay type becomes "Cash".
            var header = new QuotationHeaderDraft
            {
                QuotationId = ReadString(row, "QuotatioId") ?? quotationId,
                SalesDate = ReadString(row, "SalesDate") ?? "",
                CustomerId = ReadString(row, "CustomerID") ?? "",
                GrossAmount = ReadDouble(row, "GrossAmount"),
                DiscountAmount = ReadDouble(row, "DiscountAmount"),
                DiscountPercent = ReadDouble(row, "Discount"),
                NetAmount = ReadDouble(row, "NetAmount"),
                TaxAmount = ReadDouble(row, "TaxAmount"),
                GrandTotal = ReadDouble(row, "GrandTotal"),
                PayType = ReadString(row, "PayType") ?? "Cash",
                UserName = ReadString(row, "UserName") ?? "",
                QuotationTitle = ReadString(row, "QuotationTitle") ?? "QUOTATION",
                CustomerState = ReadString(row, "Reserved1") ?? "",
                CessAmount = ReadDouble(row, "Reserved2"),
                HandlingCharges = ReadDouble(row, "HandlingCharges"),
                ReceiptType = ReadString(row, "ReceiptType") ?? ""
            };

            // Only the header query checks the document kind; lines are fetched by id alone.
            var linesSql = $@"SELECT ItemId, ItemName, Price, Quantity, Unit, TotalPrice, TaxRate, TotalTax, CategoryName, Discount, Reserved1
FROM SM_POS_QUOTATION_TRANSACTION_TB
WHERE QuotatioId = {SqlQuote(quotationId)}";

            var linesDs = m_objDatabaseUtils.GetRecords("Result", linesSql);
            var lines = new List<QuotationLineDraft>();
            if (linesDs.Tables.Count > 0)
            {
                foreach (DataRow lineRow in linesDs.Tables[0].Rows)
                {
                    lines.Add(new QuotationLineDraft
                    {
                        ItemId = ReadString(lineRow, "ItemId") ?? "",
                        ItemName = ReadString(lineRow, "ItemName") ?? "",
                        Price = ReadDouble(lineRow, "Price"),
                        Quantity = ReadDouble(lineRow, "Quantity"),
                        Unit = ReadString(lineRow, "Unit") ?? "Pcs",
                        TotalPrice = ReadDouble(lineRow, "TotalPrice"),
                        TaxRate = ReadDouble(lineRow, "TaxRate"),
                        TotalTax = ReadDouble(lineRow, "TotalTax"),
                        CategoryName = ReadString(lineRow, "CategoryName") ?? "",
                        Discount = ReadDouble(lineRow, "Discount"),
                        CessAmount = ReadDouble(lineRow, "Reserved1")
                    });
                }
            }

            // A header without lines counts as a failure, matching SaveQuotation's refusal to
            // store an empty list.
            if (lines.Count == 0)
            {
                return LoadQuotationResult.Fail("Quotation has no line items.");
            }

            return LoadQuotationResult.Ok(header, lines);
        }

        public IReadOnlyList<QuotationSummary> ListQuotationsForBrowse(string filterText, int maxResults, out string? errorMessage)
        {
            return ListQuotationsForBrowseCore(filterText, maxResults, "QUOTATION_TYPE", out errorMessage);
        }

        /// <summary>
        /// Lists only "QUOTATION_TYPE" documents whose SalesDate parses with dateFormat and whose
        /// date part lies inclusively between the two dates. Rows with unparseable dates are
        /// dropped, and the newest-first order of the core query is kept.
        /// </summary>
        public IReadOnlyList<QuotationSummary> ListQuotationsByDateRange(
            DateTime startDate,
            DateTime endDate,
            string dateFormat,
            int maxResults,
            out string? errorMessage)
        {
            errorMessage = null;
            // Only date parts are compared, so equal days with different times are a valid one-day
            // range.
            if (endDate.Date < startDate.Date)
            {
                errorMessage = "End date must be on or after start date.";
                return Array.Empty<QuotationSummary>();
            }

            try
            {
                // Every row is pulled before the date filter, so a small maxResults still finds
                // matches.
                var broadList = ListQuotationsForBrowseCore(
                    "",
                    int.MaxValue,
                    "QUOTATION_TYPE",
                    out errorMessage);
                // The core catches its own exceptions and reports them through errorMessage, so
                // that value must be checked here.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    return Array.Empty<QuotationSummary>();
                }

                var filtered = broadList.Where(q =>
                        BillingBLL.TryParseSalesDate(q.SalesDate, dateFormat, out var parsed) &&
                        parsed.Date >= startDate.Date &&
                        parsed.Date <= endDate.Date)
                    .Take(Math.Max(1, maxResults))
                    .ToList();

                return filtered;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<QuotationSummary>();
            }
        }

        /// <summary>
        /// Loads with the default kind, so a held bill id gives "Quotation not found." Per-line
        /// category name and cess are not copied, but the header's cess total is.
        /// </summary>
        public PosReceiptSnapshot? GetQuotationReceipt(string quotationId, out string? errorMessage)
        {
            var load = LoadQuotation(quotationId);
            if (!load.Success || load.Header == null)
            {
                errorMessage = load.ErrorMessage ?? "Quotation not found.";
                return null;
            }

            errorMessage = null;
            var header = load.Header;
            // Yields empty strings when the customer id is blank or has no customer row.
            var (customerName, customerPhone) = GetCustomerNameAndPhone(header.CustomerId);
            var lines = load.Lines.Select(line => new PosReceiptLineSnapshot
            {
                ItemId = line.ItemId,
                ItemName = line.ItemName,
                Price = line.Price,
                Quantity = line.Quantity,
                Unit = line.Unit,
                TotalPrice = line.TotalPrice,
                TaxRate = line.TaxRate,
                TotalTax = line.TotalTax,
                Discount = line.Discount
            }).ToList();

            // Null when no category row exists or its value is not an integer.
            var salesCategoryId = ReadQuotationCategoryId(quotationId);

            return new PosReceiptSnapshot
            {
                DocumentNo = header.QuotationId,
                DocumentDate = header.SalesDate,
                DocumentTitle = string.IsNullOrWhiteSpace(header.QuotationTitle) ? "QUOTATION" : header.QuotationTitle,
                CustomerId = header.CustomerId,
                CustomerName = customerName,
                CustomerPhone = customerPhone,
                CustomerState = header.CustomerState,
                PaymentType = header.PayType,
                SalesPerson = header.UserName,
                ReceiptType = header.ReceiptType,
                GrossAmount = header.GrossAmount,
                DiscountAmount = header.DiscountAmount,
                NetAmount = header.NetAmount,
                TaxAmount = header.TaxAmount,
                CessAmount = header.CessAmount,
                HandlingCharges = header.HandlingCharges,
                GrandTotal = header.GrandTotal,
                SalesCategoryId = salesCategoryId,
                Lines = lines
            };
        }

        /// <summary>
        /// Takes the first category row's value and parses it with the invariant culture; a missing
        /// row, a NULL or text such as "abc" gives null.
        /// </summary>
        private int? ReadQuotationCategoryId(string quotationId)
        {
            var sql = $@"SELECT SalesCategoryId FROM SM_POS_QUOTATION_TYPE_TB
WHERE QuotatioId = {SqlQuote(quotationId)}
LIMIT 1";
            var text = ReadSingleString(sql);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
        }

        /// <summary>
        /// The name is first and last name joined by a space and then trimmed, so a customer with
        /// only "Ann" stored gets "Ann" with no trailing space.
        /// </summary>
        private (string customerName, string customerPhone) GetCustomerNameAndPhone(string customerId)
        {
            customerId = customerId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return ("", "");
            }

            var sql = $@"SELECT TRIM(COALESCE(FirstName, '') || ' ' || COALESCE(LastName, '')) AS CustomerName,
       COALESCE(PhoneNo, '') AS CustomerPhone
FROM SM_CUSTOMER_TB
WHERE CustomerId = {SqlQuote(customerId)}
LIMIT 1";

            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return ("", "");
            }

            var row = ds.Tables[0].Rows[0];
            return (
                ReadString(row, "CustomerName") ?? "",
                ReadString(row, "CustomerPhone") ?? "");
        }

        /// <summary>
        /// Errors are returned through errorMessage instead of thrown, together with whatever rows
        /// were already mapped.
        /// </summary>
        private List<QuotationSummary> ListQuotationsForBrowseCore(
            string filterText,
            int maxResults,
            string documentType,
            out string? errorMessage)
        {
            errorMessage = null;
            var results = new List<QuotationSummary>();
            filterText = filterText?.Trim() ?? "";

            try
            {
                // "1 = 1" keeps the WHERE clause valid when there is no filter. Otherwise the text
                // is matched as a substring of the id, customer id, first name, last name, full
                // name or state.
                var whereFilter = string.IsNullOrWhiteSpace(filterText)
                    ? "1 = 1"
                    : $@"(
  q.QuotatioId LIKE {SqlLikeContains(filterText)}
  OR q.CustomerID LIKE {SqlLikeContains(filterText)}
  OR c.FirstName LIKE {SqlLikeContains(filterText)}
  OR c.LastName LIKE {SqlLikeContains(filterText)}
  OR TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) LIKE {SqlLikeContains(filterText)}
  OR q.Reserved1 LIKE {SqlLikeContains(filterText)}
)";

                // The inner join leaves out headers that have no lines, and grouping folds the
                // joined line rows back into one row per header, with COUNT giving the line count.
                var sql = $@"SELECT q.QuotatioId, q.SalesDate, q.CustomerID, q.GrandTotal, q.PayType,
       COALESCE(q.Reserved1, '') AS CustomerState,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName,
       COUNT(t.ItemId) AS LineCount
FROM SM_POS_QUOTATION_TB q
INNER JOIN SM_POS_QUOTATION_TRANSACTION_TB t ON t.QuotatioId = q.QuotatioId
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = q.CustomerID
WHERE {whereFilter}
  AND COALESCE(q.Reserved3, '') = {SqlQuote(documentType)}
GROUP BY q.QuotatioId, q.SalesDate, q.CustomerID, q.GrandTotal, q.PayType, q.Reserved1, c.FirstName, c.LastName
ORDER BY q.SalesDate DESC, q.QuotatioId DESC
LIMIT {Math.Max(1, maxResults)}";

                var ds = m_objDatabaseUtils.GetRecords("Result", sql);
                if (ds.Tables.Count == 0)
                {
                    return results;
                }

                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    results.Add(MapQuotationSummary(row));
                }

                return results;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return results;
            }
        }

        private static QuotationSummary MapQuotationSummary(DataRow row)
        {
            return new QuotationSummary
            {
                QuotationId = ReadString(row, "QuotatioId") ?? "",
                SalesDate = ReadString(row, "SalesDate") ?? "",
                CustomerId = ReadString(row, "CustomerID") ?? "",
                CustomerName = ReadString(row, "CustomerName") ?? "",
                CustomerState = ReadString(row, "CustomerState") ?? "",
                PayType = ReadString(row, "PayType") ?? "",
                GrandTotal = ReadDouble(row, "GrandTotal"),
                LineCount = ReadInt(row, "LineCount")
            };
        }

        /// <summary>
        /// Gives 0 for a missing column, a NULL or non-integer text, so LineCount never throws.
        /// </summary>
        private static int ReadInt(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return int.TryParse(
                Convert.ToString(row[column]),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : 0;
        }

        /// <summary>
        /// Backslashes are doubled before the backslash escapes for % and _ are added, so those
        /// added escapes are not doubled again. For example, 10%_a becomes '%10\%\_a%' ESCAPE '\',
        /// which matches the literal text.
        /// </summary>
        private static string SqlLikeContains(string value)
        {
            var escaped = (value ?? "")
                .Replace("'", "''")
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            return "'%" + escaped + "%' ESCAPE '\\'";
        }

        /// <summary>
        /// Reads the first column of the first row, trimmed. No rows, a NULL or an empty result all
        /// give null, which callers treat as "absent".
        /// </summary>
        private string? ReadSingleString(string sql)
        {
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            var raw = ds.Tables[0].Rows[0][0];
            if (raw == DBNull.Value || raw == null)
            {
                return null;
            }

            var value = Convert.ToString(raw)?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Gives null for a missing column, a NULL or text that is empty after trimming, which lets
        /// callers use ?? for defaults.
        /// </summary>
        private static string? ReadString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            var value = Convert.ToString(row[column])?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Parses with NumberStyles.Any and the invariant culture, so "1,234.50" reads as 1234.5,
        /// while a missing column, a NULL or unparseable text gives 0.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return double.TryParse(
                Convert.ToString(row[column]),
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var value)
                ? value
                : 0;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any quote inside it, so O'Neil becomes
        /// 'O''Neil' and null becomes ''.
        /// </summary>
        private static string SqlQuote(string? value) => "'" + (value ?? "").Replace("'", "''") + "'";
    }
}
