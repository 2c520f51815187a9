/*
 * Removes old or selected records from the sales, transaction, purchase and quotation tables, and
 * also lists invoices that can be deleted. Each public delete entry point follows the same path:
 * check the inputs, collect ids by reading rows and parsing their text dates with
 * BillingBLL.TryParseSalesDate in C#, and turn the ids into chunked DELETE statements. Those
 * statements then go through ExecuteBatch, and CompactDatabase runs after a successful delete.
 * Optional tables are deleted from only when TableExists finds them. The advanced delete paths
 * also check rollback tables so cancelled invoices are refused or filtered out, and they add rows
 * to SM_POS_LOG_TB.
 */
using MiveZo.BLL.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace MiveZo.BLL.Settings
{
    /// <summary>
    /// Holds no fields of its own. Every query runs through the inherited m_objDatabaseUtils, and
    /// each statement is built as SQL text with values wrapped by SqlQuote.
    /// </summary>
    public sealed class OldDataMaintenanceBLL : BLLBase
    {
        /// <summary>
        /// Deletes every selected kind of record dated on or before cutoffDate, counting the whole
        /// day. All statements are gathered into one list and run as a single batch. Returns false
        /// with errorMessage set if no option was chosen, the batch fails or an exception is
        /// thrown.
        /// </summary>
        public bool DeleteOldDataOldTab(
            DateTime cutoffDate,
            string dateFormat,
            bool deleteMiscTransaction,
            bool deleteSales,
            bool deleteTransactions,
            out string errorMessage)
        {
            errorMessage = null;

            // With all three flags off there is nothing to delete, so the call is rejected before
            // any database read.
            if (!deleteMiscTransaction && !deleteSales && !deleteTransactions)
            {
                errorMessage = "Select at least one option to delete.";
                return false;
            }

            try
            {
                // Statements are queued in the order they must run. ExecuteBatch runs them in list
                // order, so child rows are queued before their header rows.
                var queries = new List<string>();

                if (deleteMiscTransaction)
                {
                    // Misc transactions have no child tables here, so only their own table is
                    // deleted from.
                    var miscTransactionIds = SelectIdsByDate("SM_MISC_TRANSACTION_TB", "MiscTransactionId", "TransactionDate", dateFormat, cutoffDate).ToList();
                    AddDeleteInChunks(queries, "SM_MISC_TRANSACTION_TB", "MiscTransactionId", miscTransactionIds);
                }

                if (deleteSales)
                {
                    // One list of sales ids drives the deletes on the detail, header and rollback
                    // tables. If there are no matching ids, all three are skipped.
                    var salesIds = SelectIdsByDate("SM_SALES_TB", "SalesId", "SalesDate", dateFormat, cutoffDate).ToList();
                    if (salesIds.Count > 0)
                    {
                        // The sales detail rows are queued ahead of SM_SALES_TB, which holds the
                        // header rows sharing the same SalesId values.
                        AddDeleteInChunks(queries, "SM_SALES_TRANSACTION_TB", "SalesId", salesIds);
                        AddDeleteInChunks(queries, "SM_SALES_TB", "SalesId", salesIds);

                        // Only the return rows of the deleted sales go with them.
                        if (TableExists("SM_ROLLBACK_TB"))
                        {
                            AddDeleteInChunks(queries, "SM_ROLLBACK_TB", "BillNo", salesIds);
                        }
                    }
                }

                if (deleteTransactions)
                {
                    // Passing 0 as the open status means transactions with status 0, or with a
                    // blank or unreadable status, are never chosen. Only closed transactions dated
                    // on or before the cutoff are deleted.
                    var transactionIds = SelectTransactionIdsByDate(dateFormat, cutoffDate, 0).ToList();
                    if (transactionIds.Count > 0)
                    {
                        // The service and tax description rows for these transactions are queued
                        // before SM_TRANSACTION_TB itself.
                        AddDeleteInChunks(queries, "SM_TRANSACTION_SERVICE_TB", "TransactionId", transactionIds);

                        if (TableExists("SM_POS_SERVICE_TAX_DESCRIPTION_TB"))
                        {
                            AddDeleteInChunks(queries, "SM_POS_SERVICE_TAX_DESCRIPTION_TB", "TransactionId", transactionIds);
                        }

                        AddDeleteInChunks(queries, "SM_TRANSACTION_TB", "TransactionId", transactionIds);

                        // Like the rollback rows, only the deleted transactions' cancelled rows go.
                        if (TableExists("SM_CANCELED_TRANSACTION_TB"))
                        {
                            AddDeleteInChunks(queries, "SM_CANCELED_TRANSACTION_TB", "TransactionId", transactionIds);
                        }
                    }
                }

                // Runs even when deleteSales is off. It queues cleanup of tax, purchase-detail and
                // sales-type rows whose sales id is no longer in SM_SALES_TB. Because these
                // statements come after the sales deletes, their NOT IN subqueries see the sales
                // table after the deletion.
                AddDeletePosEntriesQueries(queries);

                // Nothing was queued, so there was nothing to delete. This counts as success and
                // compaction is skipped.
                if (queries.Count == 0)
                {
                    return true;
                }

                // On failure, the message comes from m_objDatabaseUtils, since ExecuteBatch only
                // reports true or false.
                if (!ExecuteBatch(queries))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }

                // Compaction runs only after a successful delete. Its own result is discarded and
                // does not change the return value.
                CompactDatabase(out _);

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// selectAll takes precedence over the other flags, and deleteCancelledPurchases takes
        /// precedence over deletePurchases. The selectAll path deletes the cancelled-purchase
        /// rollback rows and then the purchase data; deletePurchases deletes purchase data only.
        /// </summary>
        public bool DeletePurchaseDataTab(DateTime cutoffDate, string dateFormat, bool deletePurchases, bool deleteCancelledPurchases, bool selectAll, out string errorMessage)
        {
            errorMessage = null;

            // This rejects the call up front when no flag is set, before the try block and before
            // any database work.
            if (!selectAll && !deletePurchases && !deleteCancelledPurchases)
            {
                errorMessage = "Select at least one option to delete.";
                return false;
            }

            try
            {
                bool ok;

                // A failure in any branch returns false with errorMessage set by the helper.
                // Compaction then does not run.
                if (selectAll)
                {
                    ok = DeleteCancelledPurchasesThenPurchaseData(cutoffDate, dateFormat, out errorMessage);
                }
                else if (deleteCancelledPurchases)
                {
                    ok = DeleteCancelledPurchasesOnly(cutoffDate, dateFormat, out errorMessage);
                }
                else if (deletePurchases)
                {
                    ok = DeletePurchaseDataOnly(cutoffDate, dateFormat, out errorMessage);
                }
                else
                {
                    errorMessage = "Select at least one option to delete.";
                    return false;
                }

                if (!ok)
                {
                    return false;
                }

                // Compaction runs once, after whichever delete path succeeded. Its result is
                // ignored.
                CompactDatabase(out _);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Deletes either one invoice (BillNo scope) or every invoice in an inclusive date range
        /// (any other scope) for one receipt type. Invoices already present in a rollback table are
        /// refused or filtered out. The delete statements and one log insert per deleted id run
        /// together in a single batch. Validation failures return false with a message, and nothing
        /// is deleted.
        /// </summary>
        public bool AdvancedDelete(
            AdvancedReceiptType receiptType,
            AdvancedScope scope,
            string billNo,
            DateTime? fromDate,
            DateTime? toDate,
            string dateFormat,
            string userName,
            out string errorMessage)
        {
            errorMessage = null;

            try
            {
                var idsToDelete = new List<string>();

                // This label goes into the log type and message text. Any value that is not Sales
                // or Quotation is logged as Purchase.
                var receiptTypeLabel = receiptType switch
                {
                    AdvancedReceiptType.Sales => "Sales",
                    AdvancedReceiptType.Quotation => "Quotation",
                    _ => "Purchase"
                };

                // The log table must exist before ReadLogStartId queries it further down.
                EnsureLogTable();

                // Each cancelled-id set is read only for the receipt type that uses it. Other
                // types get an empty set, so the Contains checks below find nothing for them.
                var salesCanceledSet = receiptType == AdvancedReceiptType.Sales
                    ? ReadCanceledSalesSet()
                    : new HashSet<string>();
                var purchaseCanceledSet = receiptType == AdvancedReceiptType.Purchase
                    ? ReadCanceledPurchaseSet()
                    : new HashSet<string>();

                // For a single bill, the id is checked to be non-blank, not cancelled, and present
                // in the table of its receipt type, in that order.
                if (scope == AdvancedScope.BillNo)
                {
                    // Surrounding whitespace is trimmed, and a null billNo becomes blank, which
                    // the next check rejects.
                    var id = (billNo ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        errorMessage = "Enter a valid invoice number.";
                        return false;
                    }

                    if (receiptType == AdvancedReceiptType.Sales)
                    {
                        if (salesCanceledSet.Contains(id))
                        {
                            errorMessage = "This Sales invoice is already cancelled.";
                            return false;
                        }
                        if (!TableRowExists("SM_SALES_TB", "SalesId", id))
                        {
                            errorMessage = "Sales invoice not found.";
                            return false;
                        }
                    }
                    else if (receiptType == AdvancedReceiptType.Purchase)
                    {
                        if (purchaseCanceledSet.Contains(id))
                        {
                            errorMessage = "This Purchase invoice is already cancelled.";
                            return false;
                        }
                        if (!TableRowExists("SM_POS_PURCHASE_TB", "PurchaseId", id))
                        {
                            errorMessage = "Purchase invoice not found.";
                            return false;
                        }
                    }
                    else
                    {
                        if (!TableRowExists("SM_POS_QUOTATION_TB", "QuotatioId", id))
                        {
                            errorMessage = "Quotation not found.";
                            return false;
                        }
                    }

                    idsToDelete.Add(id);
                }
                else
                {
                    // Any scope other than BillNo is handled as a date range, and both ends are
                    // required.
                    if (!fromDate.HasValue || !toDate.HasValue)
                    {
                        errorMessage = "Select a valid date range.";
                        return false;
                    }

                    // Only the date parts are compared. A start and end on the same day are valid,
                    // and the range then covers that one day.
                    if (toDate.Value.Date < fromDate.Value.Date)
                    {
                        errorMessage = "End date must be on or after start date.";
                        return false;
                    }

                    // The time of day is dropped, so SelectIdsBetweenDates compares whole days and
                    // includes both end days.
                    var from = fromDate.Value.Date;
                    var to = toDate.Value.Date;

                    // Sales and purchase ids found in their rollback table are filtered out.
                    // Quotations have no cancelled set, so every quotation in range is kept.
                    if (receiptType == AdvancedReceiptType.Sales)
                    {
                        idsToDelete.AddRange(
                            SelectIdsBetweenDates("SM_SALES_TB", "SalesId", "SalesDate", dateFormat, from, to)
                                .Where(id => !salesCanceledSet.Contains(id)));
                    }
                    else if (receiptType == AdvancedReceiptType.Quotation)
                    {
                        idsToDelete.AddRange(
                            SelectIdsBetweenDates("SM_POS_QUOTATION_TB", "QuotatioId", "SalesDate", dateFormat, from, to));
                    }
                    else if (receiptType == AdvancedReceiptType.Purchase)
                    {
                        idsToDelete.AddRange(
                            SelectIdsBetweenDates("SM_POS_PURCHASE_TB", "PurchaseId", "PurchaseDate", dateFormat, from, to)
                                .Where(id => !purchaseCanceledSet.Contains(id)));
                    }
                }

                // An empty list can come from a range with no rows or from every row in range
                // being cancelled. Both return the same message.
                if (idsToDelete.Count == 0)
                {
                    errorMessage = "No eligible invoices found for deletion.";
                    return false;
                }

                // Detail, optional type and header deletes for the chosen type are queued, with
                // child tables ahead of the header table.
                var queries = BuildAdvancedDeleteQueries(receiptType, idsToDelete);
                // Only sales deletes leave orphan rows that AddDeletePosEntriesQueries cleans up,
                // so it is queued for sales only.
                if (receiptType == AdvancedReceiptType.Sales)
                {
                    AddDeletePosEntriesQueries(queries);
                }

                // The start id is read once, before any insert. The log rows then take consecutive
                // ids from it, for example start 6 with three invoices gives 6, 7 and 8.
                var logStartId = ReadLogStartId();
                // Log inserts are placed after the deletes in the same batch, so the log rows are
                // written by the same ExecuteBatch call as the deletes.
                var logQueries = BuildAdvancedLogInsertQueries(receiptTypeLabel, idsToDelete, userName, logStartId);
                var batch = new List<string>(queries.Count + logQueries.Count);
                batch.AddRange(queries);
                batch.AddRange(logQueries);

                if (!ExecuteBatch(batch))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }

                CompactDatabase(out _);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the invoices that AdvancedDelete or DeleteAdvancedInvoice could act on, numbered
        /// for display. Any exception is swallowed and returns an empty list.
        /// </summary>
        public IReadOnlyList<AdvancedInvoiceListItem> ListAdvancedInvoices(AdvancedReceiptType receiptType, AdvancedScope scope, string billNo,
            DateTime? fromDate, DateTime? toDate, string dateFormat)
        {
            try
            {
                // Only the two known scopes produce rows. Any other scope value returns an empty
                // list.
                var rows = scope == AdvancedScope.BillNo
                    ? ListAdvancedInvoicesByBillNo(receiptType, billNo, dateFormat)
                    : scope == AdvancedScope.SpecifiedPeriod
                        ? ListAdvancedInvoicesByPeriod(receiptType, fromDate, toDate, dateFormat)
                        : Array.Empty<AdvancedInvoiceListItem>();

                // RowNumber is assigned here, counting from 1 in result order. For example, three
                // rows get 1, 2 and 3. The other fields are copied unchanged.
                var numbered = new List<AdvancedInvoiceListItem>(rows.Count);
                for (var i = 0; i < rows.Count; i++)
                {
                    var source = rows[i];
                    numbered.Add(new AdvancedInvoiceListItem
                    {
                        RowNumber = i + 1,
                        InvoiceNo = source.InvoiceNo,
                        InvoiceDate = source.InvoiceDate,
                        InvoiceAmount = source.InvoiceAmount
                    });
                }

                return numbered;
            }
            catch
            {
                // Errors are hidden from the caller; a failed query looks the same as no matches.
                return Array.Empty<AdvancedInvoiceListItem>();
            }
        }

        /// <summary>
        /// Deletes one invoice chosen from the list. The checks are the same as the BillNo path of
        /// AdvancedDelete, but the log is written in a separate batch after the delete has
        /// succeeded.
        /// </summary>
        public bool DeleteAdvancedInvoice(AdvancedReceiptType receiptType, string invoiceNo, string userName, out string errorMessage)
        {
            errorMessage = null;

            // The same trim and blank check as AdvancedDelete, but done before the try block and
            // before the log table is created.
            var id = (invoiceNo ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                errorMessage = "Select a valid invoice.";
                return false;
            }

            try
            {
                var receiptTypeLabel = receiptType switch
                {
                    AdvancedReceiptType.Sales => "Sales",
                    AdvancedReceiptType.Quotation => "Quotation",
                    _ => "Purchase"
                };
                EnsureLogTable();

                if (receiptType == AdvancedReceiptType.Sales)
                {
                    var salesCanceledSet = ReadCanceledSalesSet();
                    if (salesCanceledSet.Contains(id))
                    {
                        errorMessage = "This Sales invoice is already cancelled.";
                        return false;
                    }

                    if (!TableRowExists("SM_SALES_TB", "SalesId", id))
                    {
                        errorMessage = "Sales invoice not found.";
                        return false;
                    }
                }
                else if (receiptType == AdvancedReceiptType.Purchase)
                {
                    var purchaseCanceledSet = ReadCanceledPurchaseSet();
                    if (purchaseCanceledSet.Contains(id))
                    {
                        errorMessage = "This Purchase invoice is already cancelled.";
                        return false;
                    }

                    if (!TableRowExists("SM_POS_PURCHASE_TB", "PurchaseId", id))
                    {
                        errorMessage = "Purchase invoice not found.";
                        return false;
                    }
                }
                else
                {
                    if (!TableRowExists("SM_POS_QUOTATION_TB", "QuotatioId", id))
                    {
                        errorMessage = "Quotation not found.";
                        return false;
                    }
                }

                // A one-element array lets the same chunked builders used for bulk deletes handle
                // a single id.
                var deletedIds = new[] { id };
                var queries = BuildAdvancedDeleteQueries(receiptType, deletedIds);
                if (receiptType == AdvancedReceiptType.Sales)
                {
                    AddDeletePosEntriesQueries(queries);
                }

                // Only the delete batch decides the return value and the error message.
                if (!ExecuteBatch(queries))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage();
                    return false;
                }

                // The log start id is read after the delete has run, and its batch runs
                // separately.
                var logStartId = ReadLogStartId();
                var logQueries = BuildAdvancedLogInsertQueries(receiptTypeLabel, deletedIds, userName, logStartId);
                // The result of the log batch is not checked, so a failed log insert still returns
                // true.
                ExecuteBatch(logQueries);

                CompactDatabase(out _);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Wraps the database compact call. If it fails, a fixed message is used when
        /// m_objDatabaseUtils gives no error text.
        /// </summary>
        public bool CompactDatabase(out string errorMessage)
        {
            errorMessage = null;

            if (m_objDatabaseUtils.CompactDatabase())
            {
                return true;
            }

            // The null-coalescing operator means a null error text from the database layer still
            // yields a non-null message.
            errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Database compact failed.";
            return false;
        }

        /// <summary>
        /// Looks up one invoice by its id. A blank id returns an empty list without querying.
        /// </summary>
        private IReadOnlyList<AdvancedInvoiceListItem> ListAdvancedInvoicesByBillNo(AdvancedReceiptType receiptType, string billNo, string dateFormat)
        {
            var id = (billNo ?? "").Trim();
            if (string.IsNullOrWhiteSpace(id))
            {
                return Array.Empty<AdvancedInvoiceListItem>();
            }

            // Cancelled sales and purchases are excluded in SQL with NOT IN subqueries against the
            // rollback tables, not with the in-memory sets. Quotations are not filtered for
            // cancellation.
            var sql = receiptType switch
            {
                AdvancedReceiptType.Sales =>
                    $"SELECT SalesId, SalesDate, GrandTotal\r\n" +
                    $"FROM SM_SALES_TB\r\n" +
                    $"WHERE SalesId LIKE {SqlQuote(id)}\r\n" +
                    "  AND SalesId NOT IN (SELECT BillNo FROM SM_ROLLBACK_TB)",
                AdvancedReceiptType.Quotation =>
                    $"SELECT QuotatioId, SalesDate, GrandTotal\r\n" +
                    $"FROM SM_POS_QUOTATION_TB\r\n" +
                    $"WHERE QuotatioId LIKE {SqlQuote(id)}",
                _ =>
                    $"SELECT PurchaseId, PurchaseDate, TotalPrice\r\n" +
                    $"FROM SM_POS_PURCHASE_TB\r\n" +
                    $"WHERE PurchaseId LIKE {SqlQuote(id)}\r\n" +
                    "  AND PurchaseId NOT IN (SELECT PurchaseId FROM SM_POS_ROLLBACK_PURCHASE_TB)"
            };

            // The column names must match the ones ReadAdvancedInvoiceRows picks for the same
            // receipt type.
            return ReadAdvancedInvoiceRows(receiptType, sql, dateFormat);
        }

        /// <summary>
        /// Lists invoices dated within an inclusive range. The whole table is read and filtered in
        /// C#, because dates are parsed with dateFormat.
        /// </summary>
        private IReadOnlyList<AdvancedInvoiceListItem> ListAdvancedInvoicesByPeriod(
            AdvancedReceiptType receiptType,
            DateTime? fromDate,
            DateTime? toDate,
            string dateFormat)
        {
            // A missing date or a reversed range returns an empty list here, whereas
            // AdvancedDelete reports an error message for the same input.
            if (!fromDate.HasValue || !toDate.HasValue || toDate.Value.Date < fromDate.Value.Date)
            {
                return Array.Empty<AdvancedInvoiceListItem>();
            }

            var from = fromDate.Value.Date;
            var to = toDate.Value.Date;
            // One tuple selects the table and its three columns per receipt type. Purchases use
            // PurchaseDate and TotalPrice where the other types use SalesDate and GrandTotal.
            var (table, idColumn, dateColumn, amountColumn) = receiptType switch
            {
                AdvancedReceiptType.Sales => ("SM_SALES_TB", "SalesId", "SalesDate", "GrandTotal"),
                AdvancedReceiptType.Quotation => ("SM_POS_QUOTATION_TB", "QuotatioId", "SalesDate", "GrandTotal"),
                _ => ("SM_POS_PURCHASE_TB", "PurchaseId", "PurchaseDate", "TotalPrice")
            };

            // There is no WHERE clause; the date filter is applied per row below.
            var sql = $"SELECT {idColumn}, {dateColumn}, {amountColumn}\r\nFROM {table}";
            // Sets are left null for types that do not use them. The ?.Contains(...) == true
            // checks below then skip the filter instead of failing.
            var salesCanceledSet = receiptType == AdvancedReceiptType.Sales
                ? ReadCanceledSalesSet()
                : null;
            var purchaseCanceledSet = receiptType == AdvancedReceiptType.Purchase
                ? ReadCanceledPurchaseSet()
                : null;
            // The data layer is given the name "Result" each time; only the first table of the
            // returned DataSet is read.
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return Array.Empty<AdvancedInvoiceListItem>();
            }

            var rows = new List<AdvancedInvoiceListItem>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var invoiceNo = ReadString(row, idColumn) ?? "";
                var invoiceDateRaw = ReadString(row, dateColumn) ?? "";
                if (string.IsNullOrWhiteSpace(invoiceNo) || string.IsNullOrWhiteSpace(invoiceDateRaw))
                {
                    continue;
                }

                // Rows are dropped if the id or date is blank, the invoice is cancelled, the date
                // cannot be parsed, or the day falls outside from and to.
                if (salesCanceledSet?.Contains(invoiceNo) == true)
                {
                    continue;
                }

                if (purchaseCanceledSet?.Contains(invoiceNo) == true)
                {
                    continue;
                }

                // Row dates are parsed by BillingBLL.TryParseSalesDate with the caller's
                // dateFormat. Unreadable dates are skipped rather than failing the listing.
                if (!BLL.Billing.BillingBLL.TryParseSalesDate(invoiceDateRaw, dateFormat, out var parsedDate))
                {
                    continue;
                }

                var rowDate = parsedDate.Date;
                // Both bounds are inclusive, because only dates at midnight are compared.
                if (rowDate < from || rowDate > to)
                {
                    continue;
                }

                rows.Add(new AdvancedInvoiceListItem
                {
                    InvoiceNo = invoiceNo,
                    InvoiceDate = FormatDisplayDate(rowDate, dateFormat),
                    InvoiceAmount = FormatAmount(ReadDouble(row, amountColumn))
                });
            }

            return rows;
        }

        /// <summary>
        /// Turns the rows of the bill-number query into list items. Column names come from the
        /// receipt type and must match those in the SELECT.
        /// </summary>
        private IReadOnlyList<AdvancedInvoiceListItem> ReadAdvancedInvoiceRows(AdvancedReceiptType receiptType, string sql, string dateFormat)
        {
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return Array.Empty<AdvancedInvoiceListItem>();
            }

            // These column names repeat the SELECT lists in ListAdvancedInvoicesByBillNo, so both
            // must change together.
            var (idCol, dateCol, amountCol) = receiptType switch
            {
                AdvancedReceiptType.Sales => ("SalesId", "SalesDate", "GrandTotal"),
                AdvancedReceiptType.Quotation => ("QuotatioId", "SalesDate", "GrandTotal"),
                _ => ("PurchaseId", "PurchaseDate", "TotalPrice")
            };

            var rows = new List<AdvancedInvoiceListItem>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var invoiceNo = ReadString(row, idCol) ?? "";
                var invoiceDateRaw = ReadString(row, dateCol) ?? "";
                // Only a blank id drops the row. A blank or unreadable date still lets the row
                // through.
                if (string.IsNullOrWhiteSpace(invoiceNo))
                {
                    continue;
                }

                // If the date cannot be parsed, the raw stored text is shown instead of being
                // reformatted.
                var invoiceDate = invoiceDateRaw;
                if (BLL.Billing.BillingBLL.TryParseSalesDate(invoiceDateRaw, dateFormat, out var parsedDate))
                {
                    invoiceDate = FormatDisplayDate(parsedDate, dateFormat);
                }

                rows.Add(new AdvancedInvoiceListItem
                {
                    InvoiceNo = invoiceNo,
                    InvoiceDate = invoiceDate,
                    InvoiceAmount = FormatAmount(ReadDouble(row, amountCol))
                });
            }

            return rows;
        }

        /// <summary>
        /// Writes the date back out in the same dateFormat used for parsing. The invariant culture
        /// keeps month names and separators independent of the machine locale.
        /// </summary>
        private static string FormatDisplayDate(DateTime date, string dateFormat)
        {
            return date.ToString(dateFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Always two decimals with a point separator. For example, 12.5 becomes "12.50" and 0
        /// becomes "0.00".
        /// </summary>
        private static string FormatAmount(double amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A missing column, DBNull or unparsable text all give 0. The value goes through its
        /// string form, so numeric and text columns are handled the same way.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0d;
            }

            var raw = Convert.ToString(row[column]);
            // NumberStyles.Any accepts signs, thousands separators and currency symbols under the
            // invariant culture. For example, "1,234.50" parses as 1234.5.
            return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0d;
        }

        /// <summary>
        /// Runs the rollback cleanup and the purchase delete as two separate batches. If the first
        /// fails, the second is not attempted and its error message stands.
        /// </summary>
        private bool DeleteCancelledPurchasesThenPurchaseData(DateTime cutoffDate, string dateFormat, out string errorMessage)
        {
            errorMessage = null;

            if (!DeleteCancelledPurchasesOnly(cutoffDate, dateFormat, out errorMessage))
            {
                return false;
            }

            return DeletePurchaseDataOnly(cutoffDate, dateFormat, out errorMessage);
        }

        /// <summary>
        /// Deletes purchases dated on or before the cutoff, with their transaction rows queued
        /// first. Having no matching purchases counts as success.
        /// </summary>
        private bool DeletePurchaseDataOnly(DateTime cutoffDate, string dateFormat, out string errorMessage)
        {
            errorMessage = null;
            var purchaseIds = SelectIdsByDate("SM_POS_PURCHASE_TB", "PurchaseId", "PurchaseDate", dateFormat, cutoffDate).ToList();

            if (purchaseIds.Count == 0)
            {
                return true;
            }

            var queries = new List<string>();
            // Both deletes use the same id list, and each is split into chunks of up to 500 ids.
            AddDeleteInChunks(queries, "SM_POS_PURCHASE_TRANSACTION_TB", "PurchaseId", purchaseIds);
            AddDeleteInChunks(queries, "SM_POS_PURCHASE_TB", "PurchaseId", purchaseIds);

            return ExecuteBatch(queries);
        }

        /// <summary>
        /// Deletes rows from the purchase rollback table whose RollBackDate is on or before the
        /// cutoff. The purchases themselves are left in place.
        /// </summary>
        private bool DeleteCancelledPurchasesOnly(DateTime cutoffDate, string dateFormat, out string errorMessage)
        {
            errorMessage = null;

            var ds = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT PurchaseId, RollBackDate\r\n" +
                "FROM SM_POS_ROLLBACK_PURCHASE_TB");

            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return true;
            }

            var cutoff = cutoffDate.Date;
            // Pairs are kept instead of bare ids, so that a purchase with several rollback rows
            // only loses the ones dated within the cutoff. The HashSet collapses identical pairs
            // into one statement.
            var pairs = new HashSet<(string PurchaseId, string RollBackDate)>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var pid = ReadString(row, "PurchaseId") ?? "";
                var rbDate = ReadString(row, "RollBackDate") ?? "";
                if (string.IsNullOrWhiteSpace(pid) || string.IsNullOrWhiteSpace(rbDate))
                {
                    continue;
                }

                if (!BLL.Billing.BillingBLL.TryParseSalesDate(rbDate, dateFormat, out var rbParsed))
                {
                    continue;
                }

                // Like the other selections, the cutoff compares whole days and includes the
                // cutoff day itself.
                if (rbParsed.Date <= cutoff)
                {
                    pairs.Add((pid, rbDate));
                }
            }

            if (pairs.Count == 0)
            {
                return true;
            }

            // Each pair gets its own DELETE matching both columns on the text as read, rather than
            // an IN list, because the match depends on two columns.
            var queries = pairs
                .Select(p =>
                    "DELETE FROM SM_POS_ROLLBACK_PURCHASE_TB\r\n" +
                    "WHERE PurchaseId = " + SqlQuote(p.PurchaseId) + "\r\n" +
                    "  AND RollBackDate = " + SqlQuote(p.RollBackDate))
                .ToList();

            return ExecuteBatch(queries);
        }

        /// <summary>
        /// Picks a free numeric LogId above every existing numeric id, starting from the count of
        /// existing ids plus one and stepping past any taken value. Example: existing ids "1", "2"
        /// and "5" give a start of 6.
        /// </summary>
        private int ReadLogStartId()
        {
            // The set is case-insensitive and holds trimmed ids, so Contains below matches the
            // same way as the stored key text.
            var maxExisting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ds = m_objDatabaseUtils.GetRecords("Result", "SELECT LogId FROM SM_POS_LOG_TB");
            if (ds.Tables.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var id = ReadString(row, "LogId");
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        maxExisting.Add(id.Trim());
                    }
                }
            }

            // Starting above the highest numeric id keeps the consecutive ids that follow the
            // start free as well; the while loop steps past any remaining taken value.
            var next = maxExisting.Count + 1;
            foreach (var existing in maxExisting)
            {
                // NumberStyles.None accepts only plain digits, so ids with signs, spaces or other
                // text are skipped in the max search but still count toward the starting count.
                if (int.TryParse(existing, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= next)
                {
                    next = n + 1;
                }
            }
            // The loop compares the invariant decimal string with the stored ids. It only moves
            // past a non-numeric id whose text happens to equal the candidate number.
            while (maxExisting.Contains(next.ToString(CultureInfo.InvariantCulture)))
            {
                next++;
            }

            return next;
        }

        /// <summary>
        /// Builds one INSERT per deleted invoice, giving ids logStartId, logStartId + 1 and so on
        /// in list order.
        /// </summary>
        private List<string> BuildAdvancedLogInsertQueries(
            string receiptTypeLabel,
            IReadOnlyList<string> deletedIds,
            string userName,
            int logStartId)
        {
            // The log date always uses the month/day/year pattern, regardless of the dateFormat
            // used for invoice dates.
            var logDate = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            var offset = 0;
            var queries = new List<string>();

            foreach (var invoiceNo in deletedIds)
            {
                // The post-increment gives the first invoice logStartId itself. For example, start
                // 6 with ids A and B gives log ids "6" and "7".
                var logId = (logStartId + offset++).ToString(CultureInfo.InvariantCulture);
                var logType = "Delete Invoice Data : " + receiptTypeLabel;
                var message = $"User {userName} delete {receiptTypeLabel} InvoiceNo: {invoiceNo} on Date: {logDate}";

                queries.Add(
                    $"INSERT INTO SM_POS_LOG_TB (LogId, LogDate, UserName, LogType, Message)\r\n" +
                    $"VALUES ({SqlQuote(logId)}, {SqlQuote(logDate)}, {SqlQuote(userName)}, {SqlQuote(logType)}, {SqlQuote(message)})");
            }

            return queries;
        }

        /// <summary>
        /// Returns the chunked delete statements for the given ids, queued as detail rows, then the
        /// optional type table, then the header table.
        /// </summary>
        private List<string> BuildAdvancedDeleteQueries(AdvancedReceiptType receiptType, IReadOnlyList<string> deletedIds)
        {
            var queries = new List<string>();
            // There is no default case, so a receipt type outside the three enum values returns an
            // empty list, and ExecuteBatch treats that as success.
            switch (receiptType)
            {
                case AdvancedReceiptType.Sales:
                    AddDeleteInChunks(queries, "SM_SALES_TRANSACTION_TB", "SalesId", deletedIds);
                    if (TableExists("SM_POS_SALES_TYPE_TB"))
                    {
                        AddDeleteInChunks(queries, "SM_POS_SALES_TYPE_TB", "SalesId", deletedIds);
                    }
                    AddDeleteInChunks(queries, "SM_SALES_TB", "SalesId", deletedIds);
                    break;
                case AdvancedReceiptType.Quotation:
                    AddDeleteInChunks(queries, "SM_POS_QUOTATION_TRANSACTION_TB", "QuotatioId", deletedIds);
                    if (TableExists("SM_POS_QUOTATION_TYPE_TB"))
                    {
                        AddDeleteInChunks(queries, "SM_POS_QUOTATION_TYPE_TB", "QuotatioId", deletedIds);
                    }
                    AddDeleteInChunks(queries, "SM_POS_QUOTATION_TB", "QuotatioId", deletedIds);
                    break;
                case AdvancedReceiptType.Purchase:
                    AddDeleteInChunks(queries, "SM_POS_PURCHASE_TRANSACTION_TB", "PurchaseId", deletedIds);
                    AddDeleteInChunks(queries, "SM_POS_PURCHASE_TB", "PurchaseId", deletedIds);
                    break;
            }

            return queries;
        }

        /// <summary>
        /// Queues deletes for rows in optional sales-side tables whose sales id or bill number has
        /// no matching SalesId left in SM_SALES_TB. The target tables are not limited to the ids
        /// just deleted.
        /// </summary>
        private void AddDeletePosEntriesQueries(List<string> queries)
        {
            // Each table is checked with its own sqlite_master lookup when the queue is built, not
            // when the batch runs.
            if (TableExists("SM_POS_TAX_DESCRIPTION_TB"))
            {
                queries.Add(
                    "DELETE FROM SM_POS_TAX_DESCRIPTION_TB\r\n" +
                    "WHERE SalesId NOT IN (SELECT SalesId FROM SM_SALES_TB)");
            }

            if (TableExists("SM_POS_PURCHASE_DETAILS_TB"))
            {
                queries.Add(
                    "DELETE FROM SM_POS_PURCHASE_DETAILS_TB\r\n" +
                    "WHERE BillNo NOT IN (SELECT SalesId FROM SM_SALES_TB)");
            }

            if (TableExists("SM_POS_PURCHASE_DETAILS_GST_TB"))
            {
                queries.Add(
                   "DELETE FROM SM_POS_PURCHASE_DETAILS_GST_TB\r\n" +
                    "WHERE BillNo NOT IN (SELECT SalesId FROM SM_SALES_TB)");
            }

            if (TableExists("SM_POS_SALES_TYPE_TB"))
            {
                queries.Add(
                    "DELETE FROM SM_POS_SALES_TYPE_TB\r\n" +
                    "WHERE SalesId NOT IN (SELECT SalesId FROM SM_SALES_TB)");
            }
        }

        /// <summary>
        /// Returns ids whose parsed date is on or before the cutoff day. The whole table is loaded
        /// and dates are parsed in C# using dateFormat.
        /// </summary>
        private IEnumerable<string> SelectIdsByDate(string table, string idColumn, string dateColumn, string dateFormat, DateTime cutoffDate)
        {
            // The time of day is dropped so that every row on the cutoff day qualifies.
            var cutoff = cutoffDate.Date;
            var ds = m_objDatabaseUtils.GetRecords(
                "Result",
                $"SELECT {idColumn}, {dateColumn}\r\n" +
                $"FROM {table}");

            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return Array.Empty<string>();
            }

            var ids = new List<string>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var id = ReadString(row, idColumn) ?? "";
                var raw = ReadString(row, dateColumn) ?? "";
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                if (!BLL.Billing.BillingBLL.TryParseSalesDate(raw, dateFormat, out var parsed))
                {
                    continue;
                }

                // Rows with a blank id, a blank date or an unparsable date have already been
                // skipped, so only readable dates reach this comparison.
                if (parsed.Date <= cutoff)
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Same scan as SelectIdsByDate, but keeps ids whose day falls from from to to inclusive.
        /// The callers pass date-only bounds.
        /// </summary>
        private IEnumerable<string> SelectIdsBetweenDates(string table, string idColumn, string dateColumn, string dateFormat, DateTime from, DateTime to)
        {
            var ds = m_objDatabaseUtils.GetRecords(
                "Result",
                $"SELECT {idColumn}, {dateColumn}\r\n" +
                $"FROM {table}");

            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return Array.Empty<string>();
            }

            var ids = new List<string>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var id = ReadString(row, idColumn) ?? "";
                var raw = ReadString(row, dateColumn) ?? "";
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                if (!BLL.Billing.BillingBLL.TryParseSalesDate(raw, dateFormat, out var parsed))
                {
                    continue;
                }

                var d = parsed.Date;
                // For example, from and to on the same day keep only rows dated that day.
                if (d >= from && d <= to)
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// Returns closed transactions dated on or before the cutoff, where closed means any parsed
        /// Status other than statusOpenValue.
        /// </summary>
        private IEnumerable<string> SelectTransactionIdsByDate(string dateFormat, DateTime cutoffDate, int statusOpenValue)
        {
            var cutoff = cutoffDate.Date;
            var ds = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT TransactionId, TransactionDate, Status\r\n" +
                "FROM SM_TRANSACTION_TB");

            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return Array.Empty<string>();
            }

            var transactionIds = new List<string>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var transactionId = ReadString(row, "TransactionId") ?? "";
                var raw = ReadString(row, "TransactionDate") ?? "";
                // Status is read directly rather than through ReadString. A missing Status column
                // therefore throws, while DBNull becomes null.
                var statusRaw = row["Status"] is DBNull ? null : row["Status"]?.ToString();
                if (string.IsNullOrWhiteSpace(transactionId) || string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Status starts at the open value, so a blank status leaves it open. A failed
                // TryParse sets the value to 0, which is why it is reset to statusOpenValue.
                var status = statusOpenValue;
                if (!string.IsNullOrWhiteSpace(statusRaw))
                {
                    if (!int.TryParse(statusRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out status))
                    {
                        status = statusOpenValue;
                    }
                }

                // A blank or unreadable Status counts as open, so the transaction is kept.
                if (status == statusOpenValue)
                {
                    continue;
                }

                // The status check comes before date parsing, so open transactions are skipped
                // whatever their date text holds.
                if (!BLL.Billing.BillingBLL.TryParseSalesDate(raw, dateFormat, out var parsed))
                {
                    continue;
                }

                if (parsed.Date <= cutoff)
                {
                    transactionIds.Add(transactionId);
                }
            }

            return transactionIds;
        }

        /// <summary>
        /// Reads every BillNo from the sales rollback table into a case-insensitive set of trimmed
        /// ids. Each sales id found there counts as cancelled.
        /// </summary>
        private HashSet<string> ReadCanceledSalesSet()
        {
            var ds = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT BillNo\r\n" +
                "FROM SM_ROLLBACK_TB");

            // An empty table or an empty result still returns an empty set, never null, so callers
            // can call Contains directly.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return set;
            }

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var id = ReadString(row, "BillNo");
                if (!string.IsNullOrWhiteSpace(id))
                {
                    set.Add(id.Trim());
                }
            }

            return set;
        }

        private HashSet<string> ReadCanceledPurchaseSet()
        {
            var ds = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT PurchaseId\r\n" +
                "FROM SM_POS_ROLLBACK_PURCHASE_TB");

            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return set;
            }

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                var id = ReadString(row, "PurchaseId");
                if (!string.IsNullOrWhiteSpace(id))
                {
                    set.Add(id.Trim());
                }
            }

            return set;
        }

        /// <summary>
        /// Checks for a row whose key equals the given value exactly, using the quoted value and
        /// LIMIT 1.
        /// </summary>
        private bool TableRowExists(string table, string keyColumn, string keyValue)
        {
            var sql =
                $"SELECT 1\r\n" +
                $"FROM {table}\r\n" +
                $"WHERE {keyColumn} = {SqlQuote(keyValue)}\r\n" +
                "LIMIT 1";
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// Looks the table up in SQLite's sqlite_master catalogue, so optional tables are deleted
        /// from only when they exist.
        /// </summary>
        private bool TableExists(string table)
        {
            var sql =
                "SELECT 1\r\n" +
                "FROM sqlite_master\r\n" +
                "WHERE type = 'table'\r\n" +
                $"  AND name = {SqlQuote(table)}\r\n" +
                "LIMIT 1";
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS makes repeated calls harmless. LogId is a TEXT primary key,
        /// which is why ReadLogStartId parses ids from strings.
        /// </summary>
        private void EnsureLogTable()
        {
            m_objDatabaseUtils.ExceuteQuery(
                "CREATE TABLE IF NOT EXISTS SM_POS_LOG_TB (\r\n" +
                "  LogId TEXT PRIMARY KEY,\r\n" +
                "  LogDate TEXT,\r\n" +
                "  UserName TEXT,\r\n" +
                "  LogType TEXT,\r\n" +
                "  Message TEXT,\r\n" +
                "  Reserved1 TEXT,\r\n" +
                "  Reserved2 TEXT,\r\n" +
                "  Reserved3 TEXT,\r\n" +
                "  Reserved4 TEXT\r\n" +
                ")");
        }

        /// <summary>
        /// Returns the first column of the first row as trimmed text, or null when there is no row
        /// or the value is DBNull.
        /// </summary>
        private string ReadScalar(string sql)
        {
            var ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            var value = ds.Tables[0].Rows[0][0];
            if (value is DBNull || value == null)
            {
                return null;
            }

            return Convert.ToString(value)?.Trim();
        }

        /// <summary>
        /// Runs statements in list order. An empty list succeeds without touching the database.
        /// </summary>
        private bool ExecuteBatch(IReadOnlyList<string> queries)
        {
            if (queries.Count == 0)
            {
                return true;
            }

            // On SQLite, the whole list goes to ExecuteInTransaction in a single call.
            var currentDatabaseType = DatabaseUtils.GetCurrentDatabaseType();
            if (currentDatabaseType == DatabaseType.SQLite)
            {
                return m_objDatabaseUtils.ExecuteInTransaction(queries);
            }

            // On other databases, statements run one at a time and stop at the first failure.
            // Statements that already ran are not undone here.
            foreach (var query in queries)
            {
                if (!m_objDatabaseUtils.ExceuteQuery(query))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Splits ids into IN lists of at most chunkSize each, one DELETE per chunk. For example,
        /// 1,200 ids give three statements holding 500, 500 and 200 ids.
        /// </summary>
        private void AddDeleteInChunks(List<string> queries, string table, string idColumn, IReadOnlyList<string> ids, int chunkSize = 500)
        {
            if (ids.Count == 0)
            {
                return;
            }

            for (var i = 0; i < ids.Count; i += chunkSize)
            {
                // Skip and Take walk the list in order, so the chunks together cover each id once.
                var chunk = ids.Skip(i).Take(chunkSize).ToList();
                var idList = string.Join(", ", chunk.Select(SqlQuote));
                queries.Add(
                    $"DELETE FROM {table}\r\n" +
                    $"WHERE {idColumn} IN ({idList})");
            }
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any quote inside, so O'Neil becomes
        /// 'O''Neil'. Null is quoted like an empty value.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Returns trimmed text, or null for a missing column, DBNull, or whitespace-only text.
        /// Callers can therefore test blank and missing with one check.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            // Trimming here means ids and dates reach the callers without surrounding spaces.
            var value = Convert.ToString(row[column])?.Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// The numeric values are given explicitly, so stored or passed integers map to the same
        /// members.
        /// </summary>
        public enum AdvancedReceiptType
        {
            Sales = 0,
            Quotation = 1,
            Purchase = 2
        }

        /// <summary>
        /// AdvancedDelete treats any value other than BillNo as a date range. ListAdvancedInvoices
        /// returns nothing for values other than these two.
        /// </summary>
        public enum AdvancedScope
        {
            BillNo = 0,
            SpecifiedPeriod = 1
        }
    }
}
