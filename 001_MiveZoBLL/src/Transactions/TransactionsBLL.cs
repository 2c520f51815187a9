/*
 * Reads, creates, edits, deletes and cancels service invoices held in SQLite tables, and keeps
 * each customer's running balance, the customer ledger and the shop cash balance in step with
 * them. The database methods reach EnsureTables before querying, and it creates the invoice, line,
 * ledger and tax tables and indexes when they are absent. Each write is built from a draft as a
 * list of SQL strings: header, lines, tax split, customer balance, ledger row and shop cash. That
 * list goes to ExecuteInTransaction as one batch. Reads turn missing columns and nulls into empty
 * text or zero. UpdateTransaction relies on a draft loaded by GetTransaction, whose previous
 * advance and outstanding figures drive the balance and ledger adjustments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using MiveZo.BLL.Billing;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Transactions;

/// <summary>
/// Service invoice (transaction) CRUD — SM_TRANSACTION_TB + SM_TRANSACTION_SERVICE_TB.
/// VB: SettingsScreen frmModify* / frmDelete* / frmCancelOrder.
/// </summary>
public sealed class TransactionsBLL : BLLBase
{
    /// <summary>
    /// Ledger event type written with an advance received against an invoice. Cancellation refunds
    /// and a lowered advance are written as type 3 instead.
    /// </summary>
    public const int EventTypeTransactionAdvance = 1;

    /// <summary>
    /// Reports whether a header row exists for the trimmed id. A blank id gives false without a
    /// query. Any exception, including the one a null id raises at Trim, is caught and also gives
    /// false, so a database failure reads the same as "not found".
    /// </summary>
    public bool TransactionIdExists(string transactionId)
    {
        try
        {
            EnsureTables();
            string? trimmedTransactionId = transactionId.Trim();
            if (string.IsNullOrWhiteSpace(trimmedTransactionId))
                return false;

            string queryString = "SELECT 1 FROM SM_TRANSACTION_TB "
                + "WHERE TransactionId = " + SqlQuote(trimmedTransactionId) + " LIMIT 1";
            var ds = m_objDatabaseUtils.GetRecords("Result", queryString);
            // One row from SELECT 1 is enough to mean the id is present; LIMIT 1 stops the scan
            // after the first match.
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists invoice summaries whose id, customer id, first name or last name starts with the
    /// search text. A blank search lists everything. The newest dates come first, with the id
    /// breaking ties, and a maxResults below 1 is treated as 1. On an exception the message goes to
    /// errorMessage and an empty list is returned.
    /// </summary>
    public IReadOnlyList<ServiceTransactionSummary> SearchTransactions(
        string? searchText,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            EnsureTables();
            var clauses = new List<string>();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Single quotes are doubled so the term stays inside the SQL string literals it is
                // placed in, e.g. O'Brien becomes O''Brien.
                string term = searchText.Trim().Replace("'", "''");
                clauses.Add(
                    $"(t.TransactionId LIKE '{term}%' OR t.CustomerID LIKE '{term}%' " +
                    $"OR c.FirstName LIKE '{term}%' OR c.LastName LIKE '{term}%')");
            }

            // Only one clause can exist, so the AND join matters only if more filters are added to
            // the list.
            string where = clauses.Count > 0 ? "WHERE " + string.Join(" AND ", clauses) : "";
            // Both joins are LEFT JOINs, so an invoice with no lines still appears with LineCount
            // 0, because COUNT over s.TransactionID skips the nulls. An invoice with no matching
            // customer gets an empty name after TRIM. Dates sort as stored text.
            string queryString =
                $"SELECT t.TransactionId, t.TransactionDate, t.CustomerID, t.Status,\r\n" +
                $"       t.GrandTotal, t.Advance, t.Balance,\r\n" +
                $"       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName,\r\n" +
                $"       COUNT(s.TransactionID) AS LineCount\r\n" +
                $"FROM SM_TRANSACTION_TB t\r\n" +
                $"LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID\r\n" +
                $"LEFT JOIN SM_TRANSACTION_SERVICE_TB s ON s.TransactionID = t.TransactionId\r\n" +
                $"{where}\r\n" +
                $"GROUP BY t.TransactionId, t.TransactionDate, t.CustomerID, t.Status,\r\n" +
                $"         t.GrandTotal, t.Advance, t.Balance, c.FirstName, c.LastName\r\n" +
                $"ORDER BY t.TransactionDate DESC, t.TransactionId DESC\r\n" +
                $"LIMIT {Math.Max(1, maxResults)}";

            return ReadSummaryList(queryString);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<ServiceTransactionSummary>();
        }
    }

    /// <summary>
    /// Returns summaries whose parsed date falls between the two dates inclusive, comparing date
    /// parts only. A range from 1 March to 31 March keeps a row dated 31 March at any time of day.
    /// Rows whose date text does not parse with dateFormat are dropped instead of failing the call.
    /// </summary>
    public IReadOnlyList<ServiceTransactionSummary> ListTransactionsByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        // An inverted range is rejected before the database is touched, and the error is reported
        // through errorMessage.
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<ServiceTransactionSummary>();
        }

        try
        {
            EnsureTables();
            // Dates are stored as text in a configurable format, so SQL cannot filter them. Every
            // row is read and then filtered in memory.
            string queryString =
                $"SELECT t.TransactionId, t.TransactionDate, t.CustomerID, t.Status,\r\n" +
                $"       t.GrandTotal, t.Advance, t.Balance,\r\n" +
                $"       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName,\r\n" +
                $"       COUNT(s.TransactionID) AS LineCount\r\n" +
                $"FROM SM_TRANSACTION_TB t\r\n" +
                $"LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID\r\n" +
                $"LEFT JOIN SM_TRANSACTION_SERVICE_TB s ON s.TransactionID = t.TransactionId\r\n" +
                $"GROUP BY t.TransactionId, t.TransactionDate, t.CustomerID, t.Status,\r\n" +
                $"         t.GrandTotal, t.Advance, t.Balance, c.FirstName, c.LastName\r\n" +
                $"ORDER BY t.TransactionDate DESC, t.TransactionId DESC";

            List<ServiceTransactionSummary> all = ReadSummaryList(queryString);
            List<ServiceTransactionSummary> filtered = new();
            foreach (ServiceTransactionSummary summary in all)
            {
                // The same parser that reads sales dates decides each row's date, so rows are
                // matched against the caller's dateFormat.
                if (!BillingBLL.TryParseSalesDate(
                        summary.TransactionDate,
                        dateFormat,
                        out DateTime txDate))
                {
                    continue;
                }

                if (txDate.Date < startDate.Date || txDate.Date > endDate.Date)
                    continue;

                filtered.Add(summary);
            }

            // The limit is applied after filtering, so up to maxResults matches are returned in
            // the newest-first order of the query.
            return filtered.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<ServiceTransactionSummary>();
        }
    }

    /// <summary>
    /// Loads one invoice header and its lines into an editable draft. A blank id or a missing row
    /// returns null and leaves errorMessage null. Only an exception, including one from loading the
    /// lines, sets the message. The stored Balance and Advance are copied a second time into
    /// PreviousOutstanding and PreviousAdvance, and UpdateTransaction uses these to reverse the old
    /// figures.
    /// </summary>
    public ServiceTransactionDraft? GetTransaction(string transactionId, out string? errorMessage)
    {
        errorMessage = null;
        transactionId = (transactionId ?? "").Trim();
        if (string.IsNullOrEmpty(transactionId))
            return null;

        try
        {
            EnsureTables();
            string queryString =
                $"SELECT TransactionId, TransactionDate, CustomerID, Status,\r\n" +
                $"       GrossAmount, DiscountAmount, DiscountDescription, TaxAmount,\r\n" +
                $"       NetAmount, GrandTotal, Advance, Balance, UserName,\r\n" +
                $"       Reserved1, Reserved2\r\n" +
                $"FROM SM_TRANSACTION_TB\r\n" +
                $"WHERE TransactionId = " + SqlQuote(transactionId) + "\r\n" +
                $"LIMIT 1";

            DataSet dataSet = m_objDatabaseUtils.GetRecords("Result", queryString);
            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                return null;

            DataRow row = dataSet.Tables[0].Rows[0];
            // Reserved1 holds the receipt type and Reserved2 the payment type, mirroring the
            // header insert and update. "Basic Receipt" applies only when Reserved1 is null, not
            // when it is empty text.
            return new ServiceTransactionDraft
            {
                TransactionId = ReadString(row, "TransactionId") ?? "",
                TransactionDate = ReadString(row, "TransactionDate") ?? "",
                CustomerId = ReadString(row, "CustomerID") ?? "",
                Status = ReadInt(row, "Status"),
                GrossAmount = ReadDouble(row, "GrossAmount"),
                DiscountAmount = ReadDouble(row, "DiscountAmount"),
                DiscountDescription = ReadString(row, "DiscountDescription") ?? "",
                TaxAmount = ReadDouble(row, "TaxAmount"),
                NetAmount = ReadDouble(row, "NetAmount"),
                GrandTotal = ReadDouble(row, "GrandTotal"),
                Advance = ReadDouble(row, "Advance"),
                Balance = ReadDouble(row, "Balance"),
                UserName = ReadString(row, "UserName") ?? "",
                ReceiptType = ReadString(row, "Reserved1") ?? "Basic Receipt",
                PaymentType = ReadString(row, "Reserved2") ?? "",
                PreviousOutstanding = ReadDouble(row, "Balance"),
                PreviousAdvance = ReadDouble(row, "Advance"),
                Lines = GetTransactionLines(transactionId).ToList()
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads every stored line of an invoice. The service name comes from the services table and
    /// falls back to the service id when no service matches. There is no try here, so database
    /// exceptions reach the caller; GetTransaction catches them for its own call. NetRate and
    /// Amount are stored per line but are not selected.
    /// </summary>
    public IReadOnlyList<ServiceTransactionLine> GetTransactionLines(string transactionId)
    {
        EnsureTables();
        string queryString =
            $"SELECT s.ServiceTypeID, s.Quantity, s.DateDelivery, s.Rate, s.TaxRate, s.TotalTax,\r\n" +
            $"       s.FunctionDate, s.FunctionTime, s.Venue, s.Description, s.CategoryName,\r\n" +
            $"       COALESCE(sv.ServiceType, s.ServiceTypeID) AS ServiceName\r\n" +
            $"FROM SM_TRANSACTION_SERVICE_TB s\r\n" +
            $"LEFT JOIN SM_SERVICES_TB sv ON sv.ServiceTypeId = s.ServiceTypeID\r\n" +
            $"WHERE s.TransactionID = " + SqlQuote(transactionId);

        DataSet dataSet = m_objDatabaseUtils.GetRecords("Result", queryString);
        if (dataSet.Tables.Count == 0)
            return Array.Empty<ServiceTransactionLine>();

        List<ServiceTransactionLine> lines = new();
        foreach (DataRow row in dataSet.Tables[0].Rows)
        {
            lines.Add(new ServiceTransactionLine
            {
                ServiceTypeId = ReadString(row, "ServiceTypeID") ?? "",
                ServiceName = ReadString(row, "ServiceName") ?? "",
                Quantity = ReadInt(row, "Quantity"),
                Rate = ReadDouble(row, "Rate"),
                TaxRate = ReadDouble(row, "TaxRate"),
                DateDelivery = ReadString(row, "DateDelivery") ?? "",
                FunctionDate = ReadString(row, "FunctionDate") ?? "",
                FunctionTime = ReadString(row, "FunctionTime") ?? "",
                Venue = ReadString(row, "Venue") ?? "",
                Description = ReadString(row, "Description") ?? "",
                CategoryName = ReadString(row, "CategoryName") ?? ""
            });
        }

        return lines;
    }

    /// <summary>
    /// VB frmCreateOrder_Load / CreateOrder: TransId prefix (not UAT in MAIN project).
    /// </summary>
    public string GenerateNextTransactionId(string serviceInvoicePrefix = "")
    {
        // Builds the next free invoice id as the prefix followed by a number. The count of ids
        // that start with the prefix sets the first number tried. For example, with prefix "SI"
        // and four matching ids it tries "SI5"; if "SI5" is taken it tries "SI6", and so on. A
        // null prefix is treated as empty, and then the count covers every invoice.
        serviceInvoicePrefix = serviceInvoicePrefix?.Trim() ?? "";
        EnsureTables();
        string countSql = string.IsNullOrEmpty(serviceInvoicePrefix)
            ? "SELECT COUNT(*) FROM SM_TRANSACTION_TB"
            : "SELECT COUNT(*) FROM SM_TRANSACTION_TB WHERE TransactionId LIKE " +
              SqlQuote(serviceInvoicePrefix + "%");

        // A count that cannot be parsed starts the search at 1.
        int currentCount = int.TryParse(ReadScalar(countSql), out int tmp) ? tmp : 0;
        string candidate;
        do
        {
            currentCount++;
            candidate = $"{serviceInvoicePrefix}{currentCount}";
        }
        // The loop stops at the first candidate for which the lookup returns no id.
        while (!string.IsNullOrWhiteSpace(
            ReadScalar("SELECT TransactionId FROM SM_TRANSACTION_TB WHERE TransactionId = " +
                       SqlQuote(candidate) + " LIMIT 1")));

        return candidate;
    }

    /// <summary>
    /// Saves a new invoice. The draft is validated, then its totals are recomputed from its lines,
    /// so any totals the caller set are overwritten. The batch inserts the header, lines and tax
    /// rows, raises the customer balance by the new outstanding amount, and adds a ledger row and
    /// shop cash for any advance. Example: customer at 1000, grand total 800 and advance 300 give
    /// an outstanding of 500, so the customer moves to 1500, a type 1 ledger row of 300 is written
    /// and shop cash rises by 300.
    /// </summary>
    public bool SaveTransaction(ServiceTransactionDraft draft, out string? errorMessage)
    {
        errorMessage = null;
        if (!ValidateDraft(draft, out errorMessage)) return false;

        try
        {
            EnsureTables();
            RecalculateTotals(draft);

            List<string> queries = new() { BuildInsertHeaderQuery(draft) };
            queries.AddRange(BuildInsertLineQueries(draft));
            queries.AddRange(BuildTaxDescriptionQueries(draft));

            // Customer balance increases by this sale's outstanding balance.
            double customerBalance = ReadCustomerBalance(draft.CustomerId);
            // The new balance is worked out here from a value read before the batch runs, and it
            // is written as a literal, not as Balance + x.
            queries.Add("UPDATE SM_CUSTOMER_TB SET Balance = " +
                Num(customerBalance + draft.Balance) +
                " WHERE CustomerId = " + SqlQuote(draft.CustomerId));

            // Ledger row for an advance paid with the order.
            if (draft.Advance > 0)
            {
                queries.Add(BuildCustomerAccountInsert(
                    draft.CustomerId, draft.TransactionDate, draft.TransactionId, draft.Advance,
                    EventTypeTransactionAdvance, draft.UserName));
            }

            // This is added even when the advance is 0, in which case it adds 0 to the shop cash.
            queries.Add(BuildAdjustShopBalanceQuery(draft.Advance));

            // A false result takes the database layer's own message when it has one, otherwise a
            // generic one.
            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save transaction.";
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
    /// Rewrites an existing invoice from a draft that GetTransaction loaded, since the reversal
    /// uses its PreviousOutstanding and PreviousAdvance. Totals are recomputed, the header is
    /// updated, and the old lines and tax rows are replaced. The old outstanding moves off the
    /// stored customer and the new one onto the draft's customer, and any change in the advance is
    /// booked. A blank transaction id is refused after the usual draft checks.
    /// </summary>
    public bool UpdateTransaction(ServiceTransactionDraft draft, out string? errorMessage)
    {
        errorMessage = null;
        if (!ValidateDraft(draft, out errorMessage)) return false;
        if (string.IsNullOrWhiteSpace(draft.TransactionId))
        {
            errorMessage = "Transaction ID is required for update.";
            return false;
        }

        try
        {
            EnsureTables();
            RecalculateTotals(draft);

            // The previous outstanding comes off the customer the transaction was saved for and
            // the new outstanding goes on the customer it is saved for now. For example, the same
            // customer at 1000, previous outstanding 300 and new outstanding 250 give 950.
            string savedCustomerId = GetTransaction(draft.TransactionId, out _)?.CustomerId ?? draft.CustomerId;
            // The stored customer is read from the database, so moving an invoice to another
            // customer still reverses the amount on the right account.
            double savedCustomerBalance = ReadCustomerBalance(savedCustomerId) - draft.PreviousOutstanding;
            // When the customer changes, the two accounts are handled separately. Example: stored
            // customer A at 1000 with previous outstanding 300 becomes 700, and new customer B at
            // 200 with new outstanding 250 becomes 450.
            double newCustomerBalance = (savedCustomerId == draft.CustomerId
                ? savedCustomerBalance : ReadCustomerBalance(draft.CustomerId)) + draft.Balance;

            // The deletes sit between the header update and the line inserts that follow. If the
            // inserts ran first, the deletes would also remove the newly written lines and tax
            // rows.
            List<string> queries = new()
            {
                BuildUpdateHeaderQuery(draft),
                "DELETE FROM SM_TRANSACTION_SERVICE_TB WHERE TransactionID = " +
                    SqlQuote(draft.TransactionId),
                "DELETE FROM SM_POS_SERVICE_TAX_DESCRIPTION_TB WHERE TransactionId = " +
                    SqlQuote(draft.TransactionId)
            };
            queries.AddRange(BuildInsertLineQueries(draft));
            queries.AddRange(BuildTaxDescriptionQueries(draft));

            // When the customer is unchanged, both updates hit the same row. The second value
            // already includes the subtraction, so the final balance is the one in the example
            // above.
            queries.Add("UPDATE SM_CUSTOMER_TB SET Balance = " + Num(savedCustomerBalance) +
                " WHERE CustomerId = " + SqlQuote(savedCustomerId));
            queries.Add("UPDATE SM_CUSTOMER_TB SET Balance = " +
                Num(newCustomerBalance) +
                " WHERE CustomerId = " + SqlQuote(draft.CustomerId));

            // The 0.0001 margin ignores floating-point noise. A higher advance writes an advance
            // ledger row and adds the difference to the shop cash; a lower advance writes a
            // money-returned row and takes the difference off it.
            double advanceDelta = draft.Advance - draft.PreviousAdvance;
            if (Math.Abs(advanceDelta) > 0.0001)
            {
                // The ledger row goes to the draft's current customer and holds the size of the
                // change. Example: previous advance 200 and new 350 give a type 1 row of 150 and
                // shop cash +150. A new advance of 120 gives a type 3 row of 80 and shop cash −80.
                queries.Add(BuildCustomerAccountInsert(
                    draft.CustomerId,
                    draft.TransactionDate,
                    draft.TransactionId,
                    Math.Abs(advanceDelta),
                    advanceDelta > 0 ? EventTypeTransactionAdvance : 3 /*TransactionAdvanceReturned*/,
                    draft.UserName));
                // The delta keeps its sign here, so a lowered advance takes cash off the shop
                // balance.
                queries.Add(BuildAdjustShopBalanceQuery(advanceDelta));
            }

            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage()
                    ?? "Failed to update transaction.";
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
    /// Deletes an invoice with its lines and tax rows and reverses its outstanding balance on the
    /// customer. Lookup failures keep any message GetTransaction set and only add "not found" when
    /// there is none. An open invoice, with status 0, is refused. Ledger rows and shop cash are not
    /// touched.
    /// </summary>
    public bool DeleteTransaction(string transactionId, out string? errorMessage)
    {
        errorMessage = null;
        transactionId = (transactionId ?? "").Trim();
        if (string.IsNullOrEmpty(transactionId))
        {
            errorMessage = "Transaction ID is required.";
            return false;
        }

        var draft = GetTransaction(transactionId, out errorMessage);
        if (draft == null)
        {
            errorMessage ??= "Transaction not found.";
            return false;
        }

        // Status values in this class: 0 open, 1 closed, 2 cancelled.
        if (draft.Status == 0) // TransactionStatusOpen
        {
            errorMessage = "The Status of the Transaction is Open.\n" +
                           "You cannot delete the Transaction.";
            return false;
        }

        try
        {
            EnsureTables();
            // Remove this transaction's outstanding balance from the customer.
            double customerBalance = ReadCustomerBalance(draft.CustomerId);
            // Only a closed transaction's outstanding balance is reversed; a cancelled one was
            // settled by the cancel. Ledger rows and shop cash from the advance are left as they were.
            double newCustomerBalance = customerBalance
                - (draft.Status == 1 /*TransactionStatusClosed*/ ? draft.Balance : 0);

            // Child rows are removed before the header, and the customer balance is written last
            // with a value computed before the batch. Example: closed invoice with outstanding 200
            // and customer at 700 gives 500.
            List<string> queries = new()
            {
                "DELETE FROM SM_TRANSACTION_SERVICE_TB WHERE TransactionID = " +
                    SqlQuote(transactionId),
                "DELETE FROM SM_POS_SERVICE_TAX_DESCRIPTION_TB WHERE TransactionId = " +
                    SqlQuote(transactionId),
                "DELETE FROM SM_TRANSACTION_TB WHERE TransactionId = " + SqlQuote(transactionId),
                "UPDATE SM_CUSTOMER_TB SET Balance = " + Num(newCustomerBalance) +
                    " WHERE CustomerId = " + SqlQuote(draft.CustomerId)
            };

            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage()
                    ?? "Failed to delete transaction.";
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
    /// Marks an invoice as cancelled and settles the customer account. The outstanding amount and
    /// the advance are taken off the customer balance, and amountReturned is added back. A positive
    /// refund also writes a type 3 ledger row dated cancelDate and lowers the shop cash. The tables
    /// are reached through the GetTransaction call before any write. A second cancel is refused.
    /// </summary>
    public bool CancelTransaction(
        string transactionId,
        double amountReturned,
        string cancelDate,
        out string? errorMessage)
    {
        errorMessage = null;
        transactionId = (transactionId ?? "").Trim();
        if (string.IsNullOrEmpty(transactionId))
        {
            errorMessage = "Transaction ID is required.";
            return false;
        }

        // ??= keeps an exception message from GetTransaction instead of replacing it with "not
        // found".
        var draft = GetTransaction(transactionId, out errorMessage);
        if (draft == null)
        {
            errorMessage ??= "Transaction not found.";
            return false;
        }

        // Status 2 = cancelled
        if (draft.Status == 2)
        {
            errorMessage = "Transaction is already cancelled.";
            return false;
        }

        try
        {
            // The balance is read before the batch, and the result is written as an absolute value
            // in the batch below.
            double customerBalance = ReadCustomerBalance(draft.CustomerId);
            // The outstanding amount and the advance are taken off and any refund is added back, as
            // Refund to Customer does. For example, current 500, outstanding 200, advance 100 and
            // 100 returned give 300.
            double newCustomerBalance = customerBalance - draft.Balance - draft.Advance + amountReturned;

            List<string> queries = new()
            {
                "UPDATE SM_TRANSACTION_TB SET Status = " + 2 /*TransactionStatusCancelled*/ +
                    " WHERE TransactionId = " + SqlQuote(transactionId),
                "UPDATE SM_CUSTOMER_TB SET Balance = " + Num(newCustomerBalance) +
                    " WHERE CustomerId = " + SqlQuote(draft.CustomerId)
            };

            // A refund ledger row is written only for a positive amount, and the shop cash goes
            // down by it.
            if (amountReturned > 0)
            {
                // This ledger insert matches BuildCustomerAccountInsert with event type 3 and the
                // cancel date as the event date. A zero or negative amountReturned still changes
                // the customer balance but writes no ledger row and moves no cash.
                string accountId = GenerateCustomerAccountId();
                queries.Add(
                    $"INSERT INTO SM_CUSTOMER_ACCOUNT_TB\r\n" +
                    $"  (AccountId, CustomerId, EventDate, EventId, AmountPaid, EventType, UserName)\r\n" +
                    $"VALUES\r\n" +
                    $"  ({SqlQuote(accountId)}, {SqlQuote(draft.CustomerId)}, {SqlQuote(cancelDate)},\r\n" +
                    $"   {SqlQuote(transactionId)}, {Num(amountReturned)}, {3 /*TransactionAdvanceReturned*/}, {SqlQuote(draft.UserName)})");
                queries.Add(BuildAdjustShopBalanceQuery(-amountReturned));
            }

            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage()
                    ?? "Failed to cancel transaction.";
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
    /// Derives every total from the lines, the discount and the advance, which are taken as given.
    /// Example: line amounts 1000 and 500, line taxes 90 and 0, and discount 100 give gross 1500,
    /// net 1400, tax 90 and grand total 1490. An advance of 2000 then gives a balance of 0, because
    /// the clamp keeps an overpayment from turning negative.
    /// </summary>
    public static void RecalculateTotals(ServiceTransactionDraft draft)
    {
        draft.GrossAmount = draft.Lines.Sum(l => l.Amount);
        draft.TaxAmount = draft.Lines.Sum(l => l.TotalTax);
        draft.NetAmount = draft.GrossAmount - draft.DiscountAmount;
        draft.GrandTotal = draft.NetAmount + draft.TaxAmount;
        draft.Balance = Math.Max(0, draft.GrandTotal - draft.Advance);
    }

    /// <summary>
    /// Requires a customer and at least one line. No amounts, dates or ids are checked here.
    /// </summary>
    private static bool ValidateDraft(ServiceTransactionDraft draft, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(draft.CustomerId))
        {
            errorMessage = "Select a customer.";
            return false;
        }

        if (draft.Lines.Count == 0)
        {
            errorMessage = "Add at least one service.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes every header column from the draft. Numbers are formatted with the invariant culture
    /// and text is quoted. Status is written as a bare integer.
    /// </summary>
    private string BuildInsertHeaderQuery(ServiceTransactionDraft draft)
    {
        return
            $"INSERT INTO SM_TRANSACTION_TB\r\n" +
            $"  (TransactionId, TransactionDate, CustomerID, Status, GrossAmount, DiscountAmount,\r\n" +
            $"   DiscountDescription, TaxAmount, NetAmount, GrandTotal, Advance, Balance, UserName,\r\n" +
            $"   Reserved1, Reserved2)\r\n" +
            $"VALUES (\r\n" +
            $"  {SqlQuote(draft.TransactionId)}, {SqlQuote(draft.TransactionDate)}, {SqlQuote(draft.CustomerId)},\r\n" +
            $"  {draft.Status}, {Num(draft.GrossAmount)}, {Num(draft.DiscountAmount)}, {SqlQuote(draft.DiscountDescription)},\r\n" +
            $"  {Num(draft.TaxAmount)}, {Num(draft.NetAmount)}, {Num(draft.GrandTotal)},\r\n" +
            $"  {Num(draft.Advance)}, {Num(draft.Balance)}, {SqlQuote(draft.UserName)},\r\n" +
            $"  {SqlQuote(draft.ReceiptType)}, {SqlQuote(draft.PaymentType)}\r\n" +
            $")";
    }

    /// <summary>
    /// Rewrites every stored header column, including the customer, for the row with the draft's
    /// id. The id itself is never changed.
    /// </summary>
    private string BuildUpdateHeaderQuery(ServiceTransactionDraft draft)
    {
        return
            $"UPDATE SM_TRANSACTION_TB SET\r\n" +
            $"  TransactionDate = {SqlQuote(draft.TransactionDate)},\r\n" +
            $"  CustomerID = {SqlQuote(draft.CustomerId)},\r\n" +
            $"  Status = {draft.Status},\r\n" +
            $"  GrossAmount = {Num(draft.GrossAmount)},\r\n" +
            $"  DiscountAmount = {Num(draft.DiscountAmount)},\r\n" +
            $"  DiscountDescription = {SqlQuote(draft.DiscountDescription)},\r\n" +
            $"  TaxAmount = {Num(draft.TaxAmount)},\r\n" +
            $"  NetAmount = {Num(draft.NetAmount)},\r\n" +
            $"  GrandTotal = {Num(draft.GrandTotal)},\r\n" +
            $"  Advance = {Num(draft.Advance)},\r\n" +
            $"  Balance = {Num(draft.Balance)},\r\n" +
            $"  UserName = {SqlQuote(draft.UserName)},\r\n" +
            $"  Reserved1 = {SqlQuote(draft.ReceiptType)},\r\n" +
            $"  Reserved2 = {SqlQuote(draft.PaymentType)}\r\n" +
            $"WHERE TransactionId = {SqlQuote(draft.TransactionId)}";
    }

    /// <summary>
    /// Produces one INSERT per draft line, all tied to the draft's transaction id. NetRate is
    /// filled with the same value as Rate. The sequence is lazy and runs when AddRange enumerates
    /// it.
    /// </summary>
    private IEnumerable<string> BuildInsertLineQueries(ServiceTransactionDraft draft)
    {
        return draft.Lines.Select(line =>
            $"INSERT INTO SM_TRANSACTION_SERVICE_TB\r\n" +
            $"  (ServiceTypeID, TransactionID, Quantity, DateDelivery, Rate, NetRate, Amount,\r\n" +
            $"   TaxRate, TotalTax, CategoryName, FunctionDate, FunctionTime, Venue, Description)\r\n" +
            $"VALUES (\r\n" +
            $"  {SqlQuote(line.ServiceTypeId)}, {SqlQuote(draft.TransactionId)}, {line.Quantity},\r\n" +
            $"  {SqlQuote(line.DateDelivery)}, {Num(line.Rate)}, {Num(line.Rate)}, {Num(line.Amount)},\r\n" +
            $"  {Num(line.TaxRate)}, {Num(line.TotalTax)}, {SqlQuote(line.CategoryName)},\r\n" +
            $"  {SqlQuote(line.FunctionDate)}, {SqlQuote(line.FunctionTime)}, {SqlQuote(line.Venue)},\r\n" +
            $"  {SqlQuote(line.Description)}\r\n" +
            $")");
    }

    /// <summary>
    /// VB: populateServiceTaxDescription / saveServiceTaxDescription.
    /// Same state: SGST + CGST. Other state or state empty: IGST.
    /// </summary>
    private IEnumerable<string> BuildTaxDescriptionQueries(ServiceTransactionDraft draft)
    {
        // Same-state or other-state treatment is decided once for the whole draft, not per line.
        bool isDoneState = ResolveInsideStateForCustomer(draft.CustomerId);
        var queries = new List<string>();
        foreach (var line in draft.Lines)
        {
            // Lines with no tax, or negative tax, get no tax description row.
            if (line.TotalTax <= 0)
                continue;

            if (isDoneState)
            {
                // CGST is the remainder after the rounded SGST, so the two rows always add up to
                // the line's TotalTax. Example: a TotalTax of 12.34 splits into 6.17 and 6.17.
                double sgst = Math.Round(line.TotalTax / 2.0, 2);
                double cgst = Math.Round(line.TotalTax - sgst, 2);
                // SGST / CGST rate = intraRate / 2 (e.g. 5 total → 2.5 each)
                double perStateRate = Math.Round(line.TaxRate / 2.0, 4);
                queries.Add(BuildTaxDescriptionInsert(draft.TransactionId,
                    line.ServiceTypeId, "SGST", perStateRate, sgst));
                queries.Add(BuildTaxDescriptionInsert(draft.TransactionId,
                    line.ServiceTypeId, "CGST", perStateRate, cgst));
            }
            else
            {
                // IGST carries the full line rate and the full tax amount in a single row.
                queries.Add(BuildTaxDescriptionInsert(draft.TransactionId,
                    line.ServiceTypeId, "IGST", line.TaxRate, line.TotalTax));
            }
        }

        return queries;
    }

    /// <summary>
    /// Builds one tax description row for one line and one tax category.
    /// </summary>
    private string BuildTaxDescriptionInsert(string transactionId, string serviceTypeId,
        string taxCategoryId, double taxRate, double totalTaxAmount)
    {
        return
            $"INSERT INTO SM_POS_SERVICE_TAX_DESCRIPTION_TB\r\n" +
            $"  (TransactionId, ServiceTypeId, TaxCategoryId, TaxRate, TotalTaxAmount)\r\n" +
            $"VALUES (\r\n" +
            $"  {SqlQuote(transactionId)}, {SqlQuote(serviceTypeId)}, {SqlQuote(taxCategoryId)},\r\n" +
            $"  {Num(taxRate)}, {Num(totalTaxAmount)}\r\n" +
            $")";
    }

    /// <summary>
    /// Shop state from SM_POS_GENERAL_SETTINGS_TB vs customer state from SM_POS_CUSTOMER_TB.Reserved2.
    /// Same state → SGST + CGST; otherwise IGST.
    /// </summary>
    private bool ResolveInsideStateForCustomer(string customerId)
    {
        // Reads the shop state from the first settings row and the customer state from the
        // customer's Reserved2. Any exception from either lookup is swallowed and leaves that
        // state empty. The state text is passed as read to GstSupplyTax.IsInsideState.
        string shopState = "";
        try
        {
            shopState = ReadScalar("SELECT State FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1")
                ?.Trim() ?? "";
        }
        catch
        {
        }

        string customerState = "";
        try
        {
            string? reserved2 = ReadScalar(
                "SELECT Reserved2\r\n" +
                "FROM SM_POS_CUSTOMER_TB\r\n" +
                "WHERE CustomerId = " + SqlQuote(customerId) + "\r\n" +
                "LIMIT 1");
            customerState = ParseCustomerState(reserved2 ?? "");
        }
        catch
        {
        }

        return GstSupplyTax.IsInsideState(shopState, customerState);
    }

    /// <summary>
    /// Extracts a state name from Reserved2 in one of three forms. A &lt;CustomerState&gt; element
    /// gives its trimmed content. Other text that contains '&lt;' gives empty. Otherwise the first
    /// '|' field is used, so "Goa|x|y" gives "Goa" and plain "Goa" gives "Goa".
    /// </summary>
    private static string ParseCustomerState(string reserved2)
    {
        if (string.IsNullOrWhiteSpace(reserved2))
            return "";

        Match match = Regex.Match(
            reserved2,
            @"<CustomerState>(.*?)</CustomerState>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (match.Success)
            return match.Groups[1].Value.Trim();

        if (reserved2.Contains('<'))
            return "";

        string[] parts = reserved2.Split('|');
        return parts.Length > 0 ? parts[0].Trim() : reserved2.Trim();
    }

    /// <summary>
    /// Builds a ledger insert with a freshly generated account id. The id is chosen when the query
    /// is built, before the batch runs.
    /// </summary>
    private string BuildCustomerAccountInsert(
        string customerId,
        string eventDate,
        string eventId,
        double amount,
        int eventType,
        string userName)
    {
        string accountId = GenerateCustomerAccountId();
        return
            $"INSERT INTO SM_CUSTOMER_ACCOUNT_TB\r\n" +
            $"  (AccountId, CustomerId, EventDate, EventId, AmountPaid, EventType, UserName)\r\n" +
            $"VALUES\r\n" +
            $"  ({SqlQuote(accountId)}, {SqlQuote(customerId)}, {SqlQuote(eventDate)},\r\n" +
            $"   {SqlQuote(eventId)}, {Num(amount)}, {eventType}, {SqlQuote(userName)})";
    }

    /// <summary>
    /// Chooses a numeric account id by starting at the row count plus one and stepping up until no
    /// row has that id. Example: 12 rows with "13" already used gives "14". The invariant culture
    /// keeps the digits plain.
    /// </summary>
    private string GenerateCustomerAccountId()
    {
        int n = int.TryParse(
            ReadScalar("SELECT COUNT(*) FROM SM_CUSTOMER_ACCOUNT_TB"),
            out int count) ? count : 0;
        string candidate;
        do
        {
            n++;
            candidate = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        while (!string.IsNullOrWhiteSpace(ReadScalar(
            "SELECT AccountId FROM SM_CUSTOMER_ACCOUNT_TB WHERE AccountId = " +
            SqlQuote(candidate) + " LIMIT 1")));
        return candidate;
    }

    /// <summary>
    /// Returns the stored balance, or 0 when the customer has no row or the value does not parse.
    /// NumberStyles.Any also accepts signs, thousands separators and exponents. A null id throws at
    /// Trim.
    /// </summary>
    private double ReadCustomerBalance(string customerId)
    {
        string? raw = ReadScalar(
            "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = " +
            SqlQuote(customerId.Trim()) + " LIMIT 1");
        return double.TryParse(raw, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double balance)
            ? balance
            : 0;
    }

    /// <summary>
    /// Creates each table only when it is missing. Existing tables are never altered, so a table
    /// created elsewhere keeps its own columns. Columns such as CategoryID, HandlingCharges and
    /// Reserved3 are created but are not written by this class.
    /// </summary>
    private void EnsureTables()
    {
        if (!TableExists("SM_TRANSACTION_TB"))
        {
            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE SM_TRANSACTION_TB (\r\n" +
                "  TransactionId TEXT PRIMARY KEY,\r\n" +
                "  TransactionDate TEXT,\r\n" +
                "  CustomerID TEXT,\r\n" +
                "  CategoryID TEXT,\r\n" +
                "  Status INTEGER,\r\n" +
                "  GrossAmount REAL,\r\n" +
                "  DiscountAmount REAL,\r\n" +
                "  DiscountDescription TEXT,\r\n" +
                "  TaxAmount REAL,\r\n" +
                "  NetAmount REAL,\r\n" +
                "  GrandTotal REAL,\r\n" +
                "  Advance REAL,\r\n" +
                "  Balance REAL,\r\n" +
                "  UserName TEXT,\r\n" +
                "  Description TEXT,\r\n" +
                "  HandlingCharges REAL,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT,\r\n" +
                "  Reserved3 TEXT\r\n" +
                ")");
        }

        if (!TableExists("SM_TRANSACTION_SERVICE_TB"))
        {
            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE SM_TRANSACTION_SERVICE_TB (\r\n" +
                "  ServiceTypeID TEXT,\r\n" +
                "  TransactionID TEXT,\r\n" +
                "  Quantity INTEGER,\r\n" +
                "  DateDelivery TEXT,\r\n" +
                "  Rate REAL,\r\n" +
                "  NetRate REAL,\r\n" +
                "  Amount REAL,\r\n" +
                "  TaxRate REAL,\r\n" +
                "  TotalTax REAL,\r\n" +
                "  CategoryName TEXT,\r\n" +
                "  FunctionDate TEXT,\r\n" +
                "  FunctionTime TEXT,\r\n" +
                "  Venue TEXT,\r\n" +
                "  Description TEXT,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT\r\n" +
                ")");
        }

        // These cover line lookups by invoice, header lookups by id and the date column used for
        // ordering.
        EnsureIndex(
            "IX_SM_TRANSACTION_SERVICE_TB_TransactionID",
            "CREATE INDEX IF NOT EXISTS IX_SM_TRANSACTION_SERVICE_TB_TransactionID\r\n" +
            "ON SM_TRANSACTION_SERVICE_TB (TransactionID)");
        EnsureIndex(
            "IX_SM_TRANSACTION_TB_TransactionId",
            "CREATE INDEX IF NOT EXISTS IX_SM_TRANSACTION_TB_TransactionId\r\n" +
            "ON SM_TRANSACTION_TB (TransactionId)");
        EnsureIndex(
            "IX_SM_TRANSACTION_TB_TransactionDate",
            "CREATE INDEX IF NOT EXISTS IX_SM_TRANSACTION_TB_TransactionDate\r\n" +
            "ON SM_TRANSACTION_TB (TransactionDate)");

        // The ledger table has no key. AccountId uniqueness rests on GenerateCustomerAccountId's
        // lookup.
        if (!TableExists("SM_CUSTOMER_ACCOUNT_TB"))
        {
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

        if (!TableExists("SM_POS_SERVICE_TAX_DESCRIPTION_TB"))
        {
            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE SM_POS_SERVICE_TAX_DESCRIPTION_TB (\r\n" +
                "  TransactionId TEXT,\r\n" +
                "  ServiceTypeId TEXT,\r\n" +
                "  TaxCategoryId TEXT,\r\n" +
                "  TaxRate REAL,\r\n" +
                "  TotalTaxAmount REAL,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT\r\n" +
                ")");
        }
    }

    /// <summary>
    /// Maps each summary row into a ServiceTransactionSummary. If GetRecords returns no table, the
    /// result is an empty list.
    /// </summary>
    private List<ServiceTransactionSummary> ReadSummaryList(string sql)
    {
        DataSet dataSet = m_objDatabaseUtils.GetRecords("Result", sql);
        if (dataSet.Tables.Count == 0)
            return new List<ServiceTransactionSummary>();

        var list = new List<ServiceTransactionSummary>();
        foreach (DataRow row in dataSet.Tables[0].Rows)
        {
            string customerName = ReadString(row, "CustomerName") ?? "";
            list.Add(new ServiceTransactionSummary
            {
                TransactionId = ReadString(row, "TransactionId") ?? "",
                TransactionDate = ReadString(row, "TransactionDate") ?? "",
                CustomerId = ReadString(row, "CustomerID") ?? "",
                CustomerName = customerName,
                Status = ReadInt(row, "Status"),
                GrandTotal = ReadDouble(row, "GrandTotal"),
                Advance = ReadDouble(row, "Advance"),
                Balance = ReadDouble(row, "Balance"),
                LineCount = ReadInt(row, "LineCount")
            });
        }

        return list;
    }

    /// <summary>
    /// Returns true only when the count text is exactly "1". An error returns false, which makes
    /// EnsureTables attempt the CREATE.
    /// </summary>
    private bool TableExists(string tableName)
    {
        try
        {
            string? result = ReadScalar(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '" + tableName + "'");
            return result == "1";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs createSql only when no index of that name is listed. Any failure, such as the table not
    /// existing, is ignored.
    /// </summary>
    private void EnsureIndex(string indexName, string createSql)
    {
        try
        {
            string? result = ReadScalar(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name = '" +
                indexName + "'");
            if (result == "1") return;
            m_objDatabaseUtils.ExceuteQuery(createSql);
        }
        catch
        {
            // Index or table not available.
        }
    }

    /// <summary>
    /// Returns the first column of the first row as trimmed text, or null when there is no row or
    /// the value is a database null. Exceptions from GetRecords reach the caller.
    /// </summary>
    private string? ReadScalar(string sql)
    {
        DataSet dataSet = m_objDatabaseUtils.GetRecords("Result", sql);
        if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            return null;

        object value = dataSet.Tables[0].Rows[0][0];
        if (value == DBNull.Value || value == null)
            return null;

        return Convert.ToString(value)?.Trim();
    }

    /// <summary>SM_SETTINGS_TB.CurrentBalance += delta.</summary>
    private static string BuildAdjustShopBalanceQuery(double delta)
    {
        // The UPDATE has no WHERE, so every row of SM_SETTINGS_TB gets the delta, and a null
        // balance counts as 0. A negative delta renders as "+ -80", which subtracts.
        return "UPDATE SM_SETTINGS_TB\r\n" +
               "SET CurrentBalance = COALESCE(CurrentBalance, 0) + " + Num(delta);
    }

    /// <summary>
    /// Returns null when the column is absent or null, otherwise the trimmed text. Callers supply
    /// their own defaults with ??.
    /// </summary>
    private static string? ReadString(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return null;
        return Convert.ToString(row[column])?.Trim();
    }

    /// <summary>
    /// Returns 0 when the column is absent, null or unparseable. Parsing uses the invariant culture
    /// to match how Num writes values.
    /// </summary>
    private static double ReadDouble(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return 0;
        return double.TryParse(Convert.ToString(row[column]),
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out double value)
            ? value
            : 0;
    }

    /// <summary>
    /// Returns 0 when the column is absent, null or unparseable. int.TryParse uses the current
    /// culture and rejects text such as "2.5".
    /// </summary>
    private static int ReadInt(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return 0;
        return int.TryParse(Convert.ToString(row[column]), out int value) ? value : 0;
    }

    /// <summary>
    /// The invariant culture always gives a '.' decimal point, e.g. 1234.5 becomes "1234.5" on any
    /// locale, so SQL numbers parse.
    /// </summary>
    private static string Num(double value)
    {
        return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Wraps text in single quotes and doubles any inside quote. Null becomes an empty literal, so
    /// "O'Neil" becomes 'O''Neil' and null becomes ''.
    /// </summary>
    private static string SqlQuote(string? value)
    {
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }
}
