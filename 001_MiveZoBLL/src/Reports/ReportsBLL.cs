/*
 * Builds the shop's report and dashboard figures. It sends SQL text through the database helper
 * inherited from the base class and shapes the returned rows into report entities. Dates are
 * stored as text, so one-day reports compare the quoted date string exactly. Range reports either
 * read whole tables and keep rows whose text parses into the range under the configured format, or
 * match an IN list of candidate spellings of each day. Public methods check their date input, do
 * their work inside a try, and on failure return null, an empty list or zero with the exception
 * message in an out parameter. Private readers turn cells and scalars into numbers or strings,
 * using zero or null as defaults, and per-call dictionaries cache customer, tax and GST lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiveZo.BLL.Reports;

/// <summary>
/// No instance state is declared here; every query goes through m_objDatabaseUtils from the base
/// class, and every cache is a local dictionary created by one public call and passed down to the
/// helpers it uses.
/// </summary>
public sealed class ReportsBLL : BLLBase
{
    /// <summary>
    /// Uses the local machine's date with the time cleared, so the result is the same text that
    /// FormatSalesDate would give for any time on that day.
    /// </summary>
    public string FormatToday(string dateFormat)
    {
        return FormatSalesDate(DateTime.Today, dateFormat);
    }

    /// <summary>
    /// The invariant culture keeps digits, separators and month abbreviations the same on every
    /// machine, so a format such as dd-MMM-yyyy always writes the English three-letter month
    /// whatever the user's locale.
    /// </summary>
    public string FormatSalesDate(DateTime date, string dateFormat)
    {
        return date.ToString(dateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts every row of the sales table, with no date, status or rollback filter. A zero result
    /// can mean either no bills or a failure, so callers must check errorMessage to tell them
    /// apart.
    /// </summary>
    public int GetTotalSalesBillCount(out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            return ReadCount("SELECT COUNT(*) FROM SM_SALES_TB");
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return 0;
        }
    }

    /// <summary>
    /// Collects one day's dashboard figures, each from its own query on the same quoted date. The
    /// ReadCount and ReadDouble fields, and the discount count, let exceptions through, so one
    /// failure abandons the whole summary with null and the message. The TryRead fields turn their
    /// own failures into zero, so only that field is blanked. CurrentShopBalance stays null when
    /// includeCurrentShopBalance is false, which lets callers tell "not asked for" apart from a
    /// zero balance.
    /// </summary>
    public MiveZo.DS.Entities.WindowsDailySummary? GetWindowsDailySummary(
        string salesDate,
        bool includeCurrentShopBalance,
        out string? errorMessage,
        MiveZo.DS.BillTaxMode billTaxMode = MiveZo.DS.BillTaxMode.Gst)
    {
        errorMessage = null;
        // salesDate must not be null. Trim runs before the try, so a null argument throws to the
        // caller instead of filling errorMessage.
        salesDate = salesDate.Trim();
        if (string.IsNullOrWhiteSpace(salesDate))
        {
            errorMessage = "Sales date is required.";
            return null;
        }

        try
        {
            // The date is quoted once and reused by every query. It must match the stored text
            // exactly, including separators and zero padding, because each WHERE clause compares
            // strings for equality.
            string quoted = SqlQuote(salesDate);
            // Initializer expressions run top to bottom, so queries execute in field order and an
            // exception in any non-Try reader skips the ones after it. SalesCount counts every
            // bill on the date, while SalesTransactionsGrandTotal sums only bills that are not
            // status 0 and not rolled back, so the two figures cover different sets of bills.
            var summary = new MiveZo.DS.Entities.WindowsDailySummary
            {
                SalesDate = salesDate,
                SalesCount = ReadCount($@"SELECT COUNT(*) FROM SM_SALES_TB
WHERE SalesDate = {quoted}"),
                SalesTransactionsGrandTotal = TryReadSalesTransactionsGrandTotal(salesDate),
                CanceledSalesCount = ReadCount($@"SELECT COUNT(DISTINCT BillNo) FROM SM_ROLLBACK_TB
WHERE RollBackDate = {quoted}"),
                DiscountSalesCount = CountDiscountSales(salesDate),
                ServiceTransactionsCount = TryReadCount($@"SELECT COUNT(*) FROM SM_TRANSACTION_TB
WHERE TransactionDate = {quoted}"),
                CancelledServiceTransactionsCount = TryReadCount($@"SELECT COUNT(*) FROM SM_TRANSACTION_TB
WHERE TransactionDate = {quoted}
  AND Status = {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}"),
                ServiceTransactionsGrandTotal = TryReadDouble($@"SELECT COALESCE(SUM(GrandTotal), 0)
FROM SM_TRANSACTION_TB
WHERE TransactionDate = {quoted}
  AND COALESCE(Status, 0) <> {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}"),
                MiscTransactionsCount = TryReadCount($@"SELECT COUNT(*) FROM SM_MISC_TRANSACTION_TB
WHERE TransactionDate = {quoted}"),
                MiscIncomeTotal = TryReadMiscAmountTotal(salesDate, "Income"),
                MiscExpenseTotal = TryReadMiscAmountTotal(salesDate, "Expense"),
                NewStockItemsCount = ReadCount($@"SELECT COUNT(*) FROM SM_STOCK_TB
WHERE StockDate = {quoted}"),
                NewCustomersCount = ReadCount($@"SELECT COUNT(*) FROM SM_CUSTOMER_TB
WHERE MembershipDate = {quoted}"),
                HandlingChargesCount = TryReadCount($@"SELECT COUNT(*) FROM SM_SALES_TB
WHERE SalesDate = {quoted}
  AND HandlingCharges > 0"),
                PurchaseCount = TryReadCount($@"SELECT COUNT(*) FROM SM_POS_PURCHASE_TB
WHERE PurchaseDate = {quoted}"),
                StockValue = TryReadStockValue(),
                LowStockCount = TryReadLowStockCount(),
                TotalSalesProfit = TryReadDailySalesProfit(salesDate, billTaxMode),
                CurrentShopBalance = includeCurrentShopBalance ? ReadDouble("SELECT CurrentBalance FROM SM_SETTINGS_TB LIMIT 1") : null
            };

            // Reached only when every throwing reader above succeeded; fields backed by Try
            // readers may still hold zero from swallowed failures.
            return summary;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Builds the upload figures for one day as strings. Counts are written with invariant digits,
    /// and money is written with two decimals and a dot, so 1234.5 becomes "1234.50". The sales,
    /// new stock and new customer counts use ReadCount, so their failure returns null. All other
    /// figures use Try readers and fall back to zero.
    /// </summary>
    public MiveZo.DS.Entities.DailySummaryUploadPayload? BuildDailySummaryUploadPayload(
        string salesDate,
        MiveZo.DS.BillTaxMode billTaxMode,
        out string? errorMessage)
    {
        errorMessage = null;
        salesDate = salesDate.Trim();
        if (string.IsNullOrWhiteSpace(salesDate))
        {
            errorMessage = "Sales date is required.";
            return null;
        }

        try
        {
            string quoted = SqlQuote(salesDate);
            // COUNT(SalesId) skips rows whose SalesId is NULL, unlike the COUNT(*) used in the
            // dashboard summary, so the two counts can differ on such rows.
            int salesCount = ReadCount($@"SELECT COUNT(SalesId) FROM SM_SALES_TB
WHERE SalesDate = {quoted}");
            // Counting distinct bill numbers means a bill with several rollback rows on the date
            // counts once.
            int canceledSales = TryReadCount($@"SELECT COUNT(DISTINCT BillNo) FROM SM_ROLLBACK_TB
WHERE RollBackDate = {quoted}");
            int serviceCount = TryReadCount($@"SELECT COUNT(TransactionId) FROM SM_TRANSACTION_TB
WHERE TransactionDate = {quoted}");
            int miscCount = TryReadCount($@"SELECT COUNT(MiscTransactionId) FROM SM_MISC_TRANSACTION_TB
WHERE TransactionDate = {quoted}");
            int newStockItems = ReadCount($@"SELECT COUNT(ItemId) FROM SM_STOCK_TB
WHERE StockDate = {quoted}");
            int newCustomers = ReadCount($@"SELECT COUNT(CustomerId) FROM SM_CUSTOMER_TB
WHERE MembershipDate = {quoted}");
            // This is the sum of the handling charge amounts for the day, whereas the dashboard
            // summary counts the bills that have a charge. COALESCE makes a day without sales give
            // 0 rather than NULL.
            double handling = TryReadDouble($@"SELECT COALESCE(SUM(HandlingCharges), 0) FROM SM_SALES_TB
WHERE SalesDate = {quoted}");
            double purchaseTotal = TryReadDouble($@"SELECT COALESCE(SUM(TotalPrice), 0) FROM SM_POS_PURCHASE_TB
WHERE PurchaseDate = {quoted}");
            // Uses the same kept-bill profit as the dashboard summary; a failure inside it yields
            // 0 here too.
            double profit = TryReadDailySalesProfit(salesDate, billTaxMode);
            // Only the header DiscountAmount is summed. Line-level discounts are not added in,
            // unlike the combined header-plus-line rule used when counting or listing discount
            // sales.
            double discount = TryReadDouble($@"SELECT COALESCE(SUM(DiscountAmount), 0) FROM SM_SALES_TB
WHERE SalesDate = {quoted}");
            // Read through TryReadDouble, so a missing settings row or a failed query gives "0.00"
            // rather than aborting the payload, unlike the dashboard summary's balance read.
            double balance = TryReadDouble("SELECT CurrentBalance FROM SM_SETTINGS_TB LIMIT 1");

            // Every figure is converted with the invariant culture, so the payload text does not
            // depend on the machine's locale.
            return new MiveZo.DS.Entities.DailySummaryUploadPayload
            {
                NoOfSales = salesCount.ToString(CultureInfo.InvariantCulture),
                CanceledSales = canceledSales.ToString(CultureInfo.InvariantCulture),
                NoOfTransactions = serviceCount.ToString(CultureInfo.InvariantCulture),
                MiscTransactions = miscCount.ToString(CultureInfo.InvariantCulture),
                NewStockItems = newStockItems.ToString(CultureInfo.InvariantCulture),
                NoOfNewCustomers = newCustomers.ToString(CultureInfo.InvariantCulture),
                HandlingCharges = handling.ToString("0.00", CultureInfo.InvariantCulture),
                PurchaseTotal = purchaseTotal.ToString("0.00", CultureInfo.InvariantCulture),
                TotalSalesProfit = profit.ToString("0.00", CultureInfo.InvariantCulture),
                DiscountSales = discount.ToString("0.00", CultureInfo.InvariantCulture),
                CurrentShopBalance = balance.ToString("0.00", CultureInfo.InvariantCulture)
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns the count and grand total of one day's service transactions in a single query,
    /// leaving out the Cancelled status. COALESCE(Status, 0) means a NULL status is compared as 0.
    /// Blank input and failures both return (0, 0); errorMessage tells them apart.
    /// </summary>
    public (int Count, double GrandTotal) GetServiceTransactionDailyTotals(string transactionDate, out string? errorMessage)
    {
        errorMessage = null;
        transactionDate = transactionDate.Trim();
        if (string.IsNullOrWhiteSpace(transactionDate))
        {
            errorMessage = "Transaction date is required.";
            return (0, 0);
        }

        try
        {
            string quoted = SqlQuote(transactionDate);
            string sql = $@"SELECT
  COUNT(*) AS TxnCount,
  COALESCE(SUM(GrandTotal), 0) AS GrandTotal
FROM SM_TRANSACTION_TB
WHERE TransactionDate = {quoted}
  AND COALESCE(Status, 0) <> {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}";
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            // These guards cover a helper result without a table or row. An aggregate query
            // without GROUP BY normally yields exactly one row, even on an empty day.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return (0, 0);
            }

            DataRow row = ds.Tables[0].Rows[0];
            // Both readers parse the cell text and return 0 for NULL or non-numeric values, so a
            // malformed total reads as zero rather than throwing.
            return (ReadInt(row, "TxnCount"), ReadDouble(row, "GrandTotal"));
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return (0, 0);
        }
    }

    /// <summary>
    /// No try is needed here: TryReadCount already turns a query failure into 0, so errorMessage
    /// stays null in that case, and only a blank date sets it.
    /// </summary>
    public int GetMiscTransactionDailyCount(string transactionDate, out string? errorMessage)
    {
        errorMessage = null;
        transactionDate = transactionDate.Trim();
        if (string.IsNullOrWhiteSpace(transactionDate))
        {
            errorMessage = "Transaction date is required.";
            return 0;
        }

        return TryReadCount($@"SELECT COUNT(*) FROM SM_MISC_TRANSACTION_TB
WHERE TransactionDate = {SqlQuote(transactionDate)}");
    }

    /// <summary>
    /// Lists service transactions whose stored date text parses into the range, either only
    /// cancelled ones or only non-cancelled ones. Because SQL comparisons with NULL are never true,
    /// a row with a NULL Status matches neither branch of the status filter and never appears.
    /// Results follow the query order and are capped after filtering.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.ServiceTransactionReportRow> ListServiceTransactionsByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        bool cancelledOnly,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        // Only the day parts are compared, so times on either argument are ignored, and a one-day
        // range with equal days is allowed.
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.ServiceTransactionReportRow>();
        }

        try
        {
            string statusWhere = cancelledOnly
                ? $"t.Status = {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}"
                : $"t.Status <> {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}";
            // The query cannot filter by date because dates are stored as text, so it reads every
            // row and filters by parsed date in C#.

            DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT t.TransactionId, t.TransactionDate, t.CustomerID, t.Status,
       t.GrossAmount, t.DiscountAmount, t.NetAmount, t.TaxAmount,
       t.GrandTotal, t.Advance, t.Balance,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_TRANSACTION_TB t
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID
WHERE {statusWhere}
ORDER BY t.TransactionDate DESC, t.TransactionId DESC");

            // With no table there is nothing to filter. An empty table still goes through the
            // filter and yields an empty list.
            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.ServiceTransactionReportRow>();
            }

            // The cap is applied after date filtering because the query returns every date. Rows
            // keep the query's descending text order of TransactionDate, which is day order only
            // when the stored text sorts that way.
            return FilterServiceTransactionRows(ds.Tables[0], startDate, endDate, dateFormat, maxResults);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.ServiceTransactionReportRow>();
        }
    }

    /// <summary>
    /// Lists each service line of non-cancelled transactions whose transaction date falls in the
    /// range, together with its tax. In GST mode the tax is split into CGST, SGST and IGST. The
    /// split comes from stored tax description rows, or, when those give nothing, from whether the
    /// customer's state is the shop's state. Results are in ascending text order of transaction
    /// date and are capped after filtering.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.ServiceTransactionTaxReportRow> ListServiceTaxLinesByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        bool isGstMode,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.ServiceTransactionTaxReportRow>();
        }

        try
        {
            // Every row is read and filtered by parsed date, as in the transaction list.
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT COALESCE(sv.ServiceType, '') AS ServiceName,
       l.TransactionId, l.ServiceTypeID, l.Quantity, l.Amount, l.TaxRate, l.TotalTax,
       l.FunctionDate, l.FunctionTime, l.Venue,
       t.TransactionDate, t.CustomerID,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_TRANSACTION_SERVICE_TB l
INNER JOIN SM_TRANSACTION_TB t ON t.TransactionId = l.TransactionId
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID
LEFT JOIN SM_SERVICES_TB sv ON sv.ServiceTypeId = l.ServiceTypeID
WHERE t.Status <> {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}
ORDER BY t.TransactionDate ASC, l.TransactionId ASC");

            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.ServiceTransactionTaxReportRow>();
            }

            // Read once per call. A failure, missing row or blank value gives an empty shop state,
            // which is passed on unchanged to the inside-state check for every line.
            string shopState = ReadShopState();
            // Both caches live only for this call and ignore case. The first maps a trimmed
            // customer id to its parsed state; the second maps "transactionId|serviceTypeId" to a
            // computed split, so repeated ids query once.
            var customerStateCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var gstCache = new Dictionary<string, (double Cgst, double Sgst, double Igst)>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<MiveZo.DS.Entities.ServiceTransactionTaxReportRow>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string txDate = ReadString(row, "TransactionDate") ?? "";
                // A date that is empty or does not parse under dateFormat silently drops the row;
                // it does not raise an error.
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(txDate, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                string transactionId = ReadString(row, "TransactionId") ?? "";
                string serviceTypeId = ReadString(row, "ServiceTypeID") ?? "";
                string customerId = ReadString(row, "CustomerID") ?? "";
                double taxAmount = ReadDouble(row, "TotalTax");
                double cgst;
                double sgst;
                double igst;
                // Outside GST mode all three parts stay zero and no tax lookups run, but TotalTax
                // is still reported unchanged.
                if (!isGstMode)
                {
                    cgst = 0;
                    sgst = 0;
                    igst = 0;
                }
                else
                {
                    (cgst, sgst, igst) = ResolveServiceLineGstSplit(
                        transactionId,
                        serviceTypeId,
                        taxAmount,
                        IsInsideStateForCustomer(customerId, shopState, customerStateCache),
                        gstCache);
                }

                // Text columns default to empty strings and numbers to 0, so a row whose service
                // or customer did not join still produces a line.
                rows.Add(new MiveZo.DS.Entities.ServiceTransactionTaxReportRow
                {
                    ServiceName = ReadString(row, "ServiceName") ?? "",
                    TransactionId = transactionId,
                    TransactionDate = txDate,
                    CustomerName = ReadString(row, "CustomerName") ?? "",
                    Quantity = ReadInt(row, "Quantity"),
                    Amount = ReadDouble(row, "Amount"),
                    TaxRate = ReadDouble(row, "TaxRate"),
                    TotalTax = taxAmount,
                    Cgst = cgst,
                    Sgst = sgst,
                    Igst = igst,
                    FunctionDate = ReadString(row, "FunctionDate") ?? "",
                    FunctionTime = ReadString(row, "FunctionTime") ?? "",
                    Venue = ReadString(row, "Venue") ?? ""
                });
            }

            // Math.Max(1, maxResults) means a cap of 0 or below still keeps one row: maxResults 0
            // becomes Take(1), not an empty list.
            return rows.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.ServiceTransactionTaxReportRow>();
        }
    }

    /// <summary>
    /// Lists service lines that have a delivery date in range, from non-cancelled transactions,
    /// sorted by the delivery date text. The query drops NULL and space-only delivery dates. The
    /// loop also drops values flagged by IsInvalidDeliveryDate and values that do not parse.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.ServiceDeliveryReportRow> ListServicesToBeDeliveredByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.ServiceDeliveryReportRow>();
        }

        try
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT l.TransactionId, l.DateDelivery, l.Quantity, l.Amount,
       l.FunctionDate, l.FunctionTime, l.Venue,
       COALESCE(sv.ServiceType, '') AS ServiceName,
       t.CustomerID AS CustomerId,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_TRANSACTION_SERVICE_TB l
INNER JOIN SM_TRANSACTION_TB t ON t.TransactionId = l.TransactionId
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID
LEFT JOIN SM_SERVICES_TB sv ON sv.ServiceTypeId = l.ServiceTypeID
WHERE t.Status <> {(int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled}
  AND l.DateDelivery IS NOT NULL
  AND TRIM(l.DateDelivery) <> ''
ORDER BY l.DateDelivery ASC, l.TransactionId ASC");

            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.ServiceDeliveryReportRow>();
            }

            var rows = new List<MiveZo.DS.Entities.ServiceDeliveryReportRow>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // The delivery date text is kept as stored in the returned row; it is parsed only
                // to test the range.
                string deliveryDate = ReadString(row, "DateDelivery") ?? "";
                // This runs before parsing, so any text containing "invalid", in any case, is
                // dropped even if the parser could read part of it.
                if (IsInvalidDeliveryDate(deliveryDate))
                {
                    continue;
                }

                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(deliveryDate, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                rows.Add(new MiveZo.DS.Entities.ServiceDeliveryReportRow
                {
                    TransactionId = ReadString(row, "TransactionId") ?? "",
                    DateDelivery = deliveryDate,
                    ServiceName = ReadString(row, "ServiceName") ?? "",
                    CustomerId = ReadString(row, "CustomerId") ?? "",
                    CustomerName = ReadString(row, "CustomerName") ?? "",
                    Quantity = ReadInt(row, "Quantity"),
                    Amount = ReadDouble(row, "Amount"),
                    FunctionDate = ReadString(row, "FunctionDate") ?? "",
                    FunctionTime = ReadString(row, "FunctionTime") ?? "",
                    Venue = ReadString(row, "Venue") ?? ""
                });

                // Unlike the other lists, the cap stops the loop early, so rows after the limit
                // are never read. With maxResults 3 the loop ends right after the third kept row,
                // and with 0 it ends after the first.
                if (rows.Count >= Math.Max(1, maxResults))
                {
                    break;
                }
            }

            return rows;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.ServiceDeliveryReportRow>();
        }
    }

    /// <summary>
    /// Keeps the table rows whose TransactionDate parses into the range by day, maps every column
    /// with empty-string or zero defaults, and caps the kept rows. It is static because it only
    /// reads the DataTable passed in.
    /// </summary>
    private static List<MiveZo.DS.Entities.ServiceTransactionReportRow> FilterServiceTransactionRows(
        DataTable table,
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults)
    {
        var rows = new List<MiveZo.DS.Entities.ServiceTransactionReportRow>();
        foreach (DataRow row in table.Rows)
        {
            string txDate = ReadString(row, "TransactionDate") ?? "";
            if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(txDate, dateFormat, out DateTime parsed)
                || parsed.Date < startDate.Date
                || parsed.Date > endDate.Date)
            {
                continue;
            }

            // When no customer joins, both name parts are empty, and the SQL TRIM reduces the
            // joined " " to an empty name.
            string customerName = ReadString(row, "CustomerName") ?? "";
            rows.Add(new MiveZo.DS.Entities.ServiceTransactionReportRow
            {
                TransactionId = ReadString(row, "TransactionId") ?? "",
                TransactionDate = txDate,
                CustomerId = ReadString(row, "CustomerID") ?? "",
                CustomerName = customerName.Trim(),
                Status = ReadInt(row, "Status"),
                GrossAmount = ReadDouble(row, "GrossAmount"),
                DiscountAmount = ReadDouble(row, "DiscountAmount"),
                NetAmount = ReadDouble(row, "NetAmount"),
                TaxAmount = ReadDouble(row, "TaxAmount"),
                GrandTotal = ReadDouble(row, "GrandTotal"),
                Advance = ReadDouble(row, "Advance"),
                Balance = ReadDouble(row, "Balance")
            });
        }

        // The cap runs after every row has been filtered and mapped; a cap below 1 is raised to 1.
        return rows.Take(Math.Max(1, maxResults)).ToList();
    }

    /// <summary>
    /// Returns the CGST, SGST and IGST parts of one service line's tax, checking the per-call cache
    /// first. Otherwise it sums stored description rows by category. When those give nothing and
    /// the tax is positive, it derives a split from isInsideState: half-and-half inside the state,
    /// all IGST outside. The result is cached under the same key either way.
    /// </summary>
    private (double Cgst, double Sgst, double Igst) ResolveServiceLineGstSplit(
        string transactionId,
        string serviceTypeId,
        double totalTax,
        bool isInsideState,
        Dictionary<string, (double Cgst, double Sgst, double Igst)> cache)
    {
        // The separator keeps distinct id pairs apart: transaction "1" with service "23" gives
        // "1|23", while "12" with "3" gives "12|3".
        string key = transactionId + "|" + serviceTypeId;
        if (cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        double cgst = 0;
        double sgst = 0;
        double igst = 0;
        // Any failure while reading the description rows is swallowed and leaves the sums at zero,
        // so the line falls through to the derived split below.
        try
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT TaxCategoryId, TotalTaxAmount
FROM SM_POS_SERVICE_TAX_DESCRIPTION_TB
WHERE TransactionId = {SqlQuote(transactionId)}
  AND ServiceTypeId = {SqlQuote(serviceTypeId)}");
            if (ds.Tables.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    // Upper-casing lets categories written in any case match. The tests run in the
                    // order CGST, SGST, IGST, so a category containing more than one of those
                    // names counts only under the first, and one containing none is ignored.
                    string category = (ReadString(row, "TaxCategoryId") ?? "").ToUpperInvariant();
                    double amount = ReadDouble(row, "TotalTaxAmount");
                    if (category.Contains("CGST", StringComparison.Ordinal))
                    {
                        cgst += amount;
                    }
                    else if (category.Contains("SGST", StringComparison.Ordinal))
                    {
                        sgst += amount;
                    }
                    else if (category.Contains("IGST", StringComparison.Ordinal))
                    {
                        igst += amount;
                    }
                }
            }
        }
        catch
        {
        }

        // A derived split is used only when no stored category matched and the tax is positive;
        // zero or negative tax with no stored rows stays all zero.
        if (cgst == 0 && sgst == 0 && igst == 0 && totalTax > 0)
        {
            if (isInsideState)
            {
                cgst = Math.Round(totalTax / 2, 2);
                // SGST takes the rounded remainder, so the two halves add back to the total: a tax
                // of 7.50 inside the state gives 3.75 and 3.75.
                sgst = Math.Round(totalTax - cgst, 2);
            }
            else
            {
                igst = totalTax;
            }
        }

        var result = (cgst, sgst, igst);
        // The cache key includes the transaction, whose single customer fixes isInsideState, so a
        // later line with the same transaction and service type reuses the same answer.
        cache[key] = result;
        return result;
    }

    /// <summary>
    /// Takes State from the first general-settings row. A missing row, NULL, blank value or any
    /// exception all give an empty string.
    /// </summary>
    private string ReadShopState()
    {
        try
        {
            return ReadSingleString("SELECT State FROM SM_POS_GENERAL_SETTINGS_TB LIMIT 1")?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A blank customer id counts as inside the state, without any lookup. Otherwise the customer's
    /// state is parsed from its Reserved2 text once per call and cached. The final decision is then
    /// left to GstSupplyTax.IsInsideState with the shop's state.
    /// </summary>
    private bool IsInsideStateForCustomer(
        string customerId,
        string shopState,
        Dictionary<string, string> customerStateCache)
    {
        customerId = customerId.Trim();
        if (string.IsNullOrWhiteSpace(customerId))
        {
            return true;
        }

        // Lookup is by trimmed id and ignores case, so " c1" and "C1" share one entry.
        if (!customerStateCache.TryGetValue(customerId, out string? customerState))
        {
            customerState = "";
            try
            {
                customerState = ParseCustomerState(ReadSingleString(
                    $@"SELECT Reserved2
FROM SM_POS_CUSTOMER_TB
WHERE CustomerId = {SqlQuote(customerId)}
LIMIT 1"));
            }
            catch
            {
            }

            // Empty states are cached too, so a customer whose row is missing or whose query
            // failed is not queried again during this call.
            customerStateCache[customerId] = customerState;
        }

        return MiveZo.BLL.Billing.GstSupplyTax.IsInsideState(shopState, customerState);
    }

    /// <summary>
    /// Treats blank or whitespace text, and any text containing "invalid" in any case, as having no
    /// usable delivery date.
    /// </summary>
    private static bool IsInvalidDeliveryDate(string dateDelivery)
    {
        if (string.IsNullOrWhiteSpace(dateDelivery))
        {
            return true;
        }

        return dateDelivery.Contains("invalid", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Totals one day's kept bills in one query and attaches a tax breakdown for the same single
    /// date string. A bill is kept when its status is NULL or non-zero and it has no rollback row.
    /// The date match is exact text equality on the trimmed input.
    /// </summary>
    public MiveZo.DS.Entities.DailySalesSummary? GetDailySalesSummary(string salesDate, out string? errorMessage)
    {
        errorMessage = null;
        salesDate = salesDate.Trim();
        if (string.IsNullOrWhiteSpace(salesDate))
        {
            errorMessage = "Sales date is required.";
            return null;
        }

        try
        {
            // COALESCE(s.Status, 1) makes a NULL status count as active, so only an explicit 0
            // excludes a bill. NOT EXISTS drops a bill with any rollback row, however many it has.
            string sql = $@"SELECT
  COUNT(*) AS BillCount,
  COALESCE(SUM(s.GrossAmount), 0) AS GrossAmount,
  COALESCE(SUM(s.DiscountAmount), 0) AS DiscountAmount,
  COALESCE(SUM(s.NetAmount), 0) AS NetAmount,
  COALESCE(SUM(s.TaxAmount), 0) AS TaxAmount,
  COALESCE(SUM(s.GrandTotal), 0) AS GrandTotal,
  COALESCE(SUM(s.HandlingCharges), 0) AS HandlingCharges
FROM SM_SALES_TB s
WHERE s.SalesDate = {SqlQuote(salesDate)}
  AND COALESCE(s.Status, 1) <> 0
  AND NOT EXISTS (
    SELECT 1 FROM SM_ROLLBACK_TB r
    WHERE r.BillNo = s.SalesId
  )";

            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            // If no row comes back, the summary carries only the date, and its numbers and
            // breakdown are left at the entity's defaults without the breakdown query.
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return new MiveZo.DS.Entities.DailySalesSummary { SalesDate = salesDate };
            }

            DataRow row = ds.Tables[0].Rows[0];
            return new MiveZo.DS.Entities.DailySalesSummary
            {
                SalesDate = salesDate,
                BillCount = ReadInt(row, "BillCount"),
                GrossAmount = ReadDouble(row, "GrossAmount"),
                DiscountAmount = ReadDouble(row, "DiscountAmount"),
                NetAmount = ReadDouble(row, "NetAmount"),
                TaxAmount = ReadDouble(row, "TaxAmount"),
                GrandTotal = ReadDouble(row, "GrandTotal"),
                HandlingCharges = ReadDouble(row, "HandlingCharges"),
                TaxBreakdown = SalesTaxBreakdownReader.QueryForSalesDates(m_objDatabaseUtils, new List<string> { salesDate })
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Ranks items sold in the range by quantity, then by sales total, counting only kept bills.
    /// Because dates are text, the query matches TRIM(SalesDate) against every candidate spelling
    /// of each day. That lets both the filter and the LIMIT run in SQL rather than in a C# scan.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.DashboardTopItem> ListDashboardTopItems(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.DashboardTopItem>();
        }

        try
        {
            // The candidates are the spellings of each day that survive the read-back check under
            // dateFormat, so the SQL filter matches only dates the app itself would read as in
            // range.
            var candidateDates = BuildSalesDateCandidates(startDate, endDate, dateFormat);
            // Each candidate is quoted separately. For example, a two-day range where two
            // spellings survive per day gives an IN list of four literals.
            string datesIn = string.Join(", ", candidateDates.Select(SqlQuote));
            // The list is empty only when no spelling survives, and the method then returns before
            // sending a query with an empty IN list.
            if (string.IsNullOrWhiteSpace(datesIn))
            {
                return Array.Empty<MiveZo.DS.Entities.DashboardTopItem>();
            }
            // Items are grouped by id and display name, with a blank name replaced by the id, so
            // one id sold under two different names yields two ranked rows.
            string sql = $@"SELECT
  t.ItemId,
  COALESCE(NULLIF(TRIM(t.ItemName), ''), t.ItemId) AS ItemName,
  COALESCE(SUM(t.Quantity), 0) AS Quantity,
  COALESCE(SUM(t.TotalPrice), 0) AS SalesTotal
FROM SM_SALES_TRANSACTION_TB t
INNER JOIN SM_SALES_TB s ON s.SalesId = t.SalesId
WHERE TRIM(s.SalesDate) IN ({datesIn})
  AND COALESCE(s.Status, 1) <> 0
  AND NOT EXISTS (
    SELECT 1 FROM SM_ROLLBACK_TB r
    WHERE r.BillNo = s.SalesId
  )
GROUP BY t.ItemId, COALESCE(NULLIF(TRIM(t.ItemName), ''), t.ItemId)
ORDER BY Quantity DESC, SalesTotal DESC
LIMIT {Math.Max(1, maxResults)}";

            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.DashboardTopItem>();
            }

            // Rows keep the SQL ranking; Quantity is read as a double, so fractional quantities
            // are kept.
            return ds.Tables[0].Rows.Cast<DataRow>().Select(row => new MiveZo.DS.Entities.DashboardTopItem
            {
                ItemId = ReadString(row, "ItemId") ?? "",
                ItemName = ReadString(row, "ItemName") ?? "",
                Quantity = ReadDouble(row, "Quantity"),
                SalesTotal = ReadDouble(row, "SalesTotal")
            }).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.DashboardTopItem>();
        }
    }

    /// <summary>
    /// Runs three queries: the total of positive customer balances, how many customers have one,
    /// and the top customers by balance. The two out figures cover every customer with a balance
    /// above zero, while the list is cut to maxResults in SQL, with at least one row.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.DashboardReceivable> ListDashboardReceivables(
        int maxResults,
        out double totalReceivables,
        out int receivableCustomerCount,
        out string? errorMessage)
    {
        // The outs are set before the try so they read 0 if the first query fails. If a later
        // query fails, the earlier outs keep their values next to the errorMessage.
        totalReceivables = 0;
        receivableCustomerCount = 0;
        errorMessage = null;
        try
        {
            // Zero and negative balances are excluded from both the total and the count.
            totalReceivables = ReadDoubleScalar(@"SELECT COALESCE(SUM(Balance), 0)
FROM SM_CUSTOMER_TB
WHERE Balance > 0");
            receivableCustomerCount = ReadIntScalar(@"SELECT COUNT(*)
FROM SM_CUSTOMER_TB
WHERE Balance > 0");

            // Sorted by balance, largest first, and limited in SQL, so only the top rows leave the
            // database.
            string sql = $@"SELECT
  CustomerId,
  TRIM(COALESCE(FirstName, '') || ' ' || COALESCE(LastName, '')) AS CustomerName,
  Balance
FROM SM_CUSTOMER_TB
WHERE Balance > 0
ORDER BY Balance DESC
LIMIT {Math.Max(1, maxResults)}";

            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.DashboardReceivable>();
            }

            return ds.Tables[0].Rows.Cast<DataRow>().Select(row => new MiveZo.DS.Entities.DashboardReceivable
            {
                CustomerId = ReadString(row, "CustomerId") ?? "",
                CustomerName = ReadString(row, "CustomerName") ?? "",
                Balance = ReadDouble(row, "Balance")
            }).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.DashboardReceivable>();
        }
    }

    /// <summary>
    /// Counts the day's bills whose combined header and line discount is not zero, running one
    /// line-sum query per bill. Status and rollback are not checked, so cancelled bills with a
    /// discount are counted too. There is no try here, so a failure reaches the dashboard summary
    /// and aborts it.
    /// </summary>
    private int CountDiscountSales(string salesDate)
    {
        string quoted = SqlQuote(salesDate);
        DataSet headerSet = m_objDatabaseUtils.GetRecords("Result", $@"SELECT SalesId, DiscountAmount
FROM SM_SALES_TB
WHERE SalesDate = {quoted}");

        if (headerSet.Tables.Count == 0)
        {
            return 0;
        }

        int count = 0;
        foreach (DataRow row in headerSet.Tables[0].Rows)
        {
            string? salesId = ReadString(row, "SalesId");
            double headerDiscount = ReadDouble(row, "DiscountAmount");
            double lineDiscount = ReadDoubleScalar($@"SELECT COALESCE(SUM(Discount), 0)
FROM SM_SALES_TRANSACTION_TB
WHERE SalesId = {SqlQuote(salesId)}");
            if (Math.Abs(CombineSavedDiscount(headerDiscount, lineDiscount)) > 0.0001)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Lists rolled-back bills whose RollBackDate text parses into the range. DISTINCT merges
    /// identical rollback rows, but rows for one bill that differ in date, customer or reason stay
    /// separate lines. GrandTotal takes the sale's total, then the rollback's AmountReturned, then
    /// 0.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.CancelledSaleReportRow> ListCancelledSalesByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.CancelledSaleReportRow>();
        }

        try
        {
            // The whole rollback table is read, and the date filter runs in C# below, because the
            // stored dates are text.
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT DISTINCT r.BillNo, r.RollBackDate, r.CustomerId, r.CauseOfReturn,
       COALESCE(s.GrandTotal, r.AmountReturned, 0) AS GrandTotal
FROM SM_ROLLBACK_TB r
LEFT JOIN SM_SALES_TB s ON s.SalesId = r.BillNo
ORDER BY r.RollBackDate DESC, r.BillNo DESC");

            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.CancelledSaleReportRow>();
            }

            var rows = new List<MiveZo.DS.Entities.CancelledSaleReportRow>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string date = ReadString(row, "RollBackDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                rows.Add(new MiveZo.DS.Entities.CancelledSaleReportRow
                {
                    BillNo = ReadString(row, "BillNo") ?? "",
                    RollBackDate = date,
                    CustomerId = ReadString(row, "CustomerId") ?? "",
                    CancelReason = ReadString(row, "CauseOfReturn") ?? "",
                    GrandTotal = ReadDouble(row, "GrandTotal")
                });
            }

            return rows.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.CancelledSaleReportRow>();
        }
    }

    /// <summary>
    /// Lists cancelled purchases whose RollBackDate text parses into the range. Rollback rows are
    /// grouped per purchase, dates, description and user, and AmtToBeReturn is summed within each
    /// group. The supplier name comes from the purchase when one joins, and is empty otherwise.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.CancelledPurchaseReportRow> ListCancelledPurchasesByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.CancelledPurchaseReportRow>();
        }

        try
        {
            // Because the grouping includes the description and user, one purchase rolled back by
            // two users or with two descriptions yields two lines, each with its own sum.
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT r.PurchaseId, r.PurchaseDate, r.RollBackDate, r.Discription, r.UserName,
       COALESCE(SUM(r.AmtToBeReturn), 0) AS AmountReturned,
       COALESCE(p.SupplierName, '') AS SupplierName
FROM SM_POS_ROLLBACK_PURCHASE_TB r
LEFT JOIN SM_POS_PURCHASE_TB p ON p.PurchaseId = r.PurchaseId
GROUP BY r.PurchaseId, r.PurchaseDate, r.RollBackDate, r.Discription, r.UserName, p.SupplierName
ORDER BY r.RollBackDate DESC, r.PurchaseId DESC");

            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.CancelledPurchaseReportRow>();
            }

            var rows = new List<MiveZo.DS.Entities.CancelledPurchaseReportRow>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string date = ReadString(row, "RollBackDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                rows.Add(new MiveZo.DS.Entities.CancelledPurchaseReportRow
                {
                    PurchaseId = ReadString(row, "PurchaseId") ?? "",
                    PurchaseDate = ReadString(row, "PurchaseDate") ?? "",
                    RollBackDate = date,
                    SupplierName = ReadString(row, "SupplierName") ?? "",
                    AmountReturned = ReadDouble(row, "AmountReturned"),
                    CancelReason = ReadString(row, "Discription") ?? "",
                    UserName = ReadString(row, "UserName") ?? ""
                });
            }

            return rows.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.CancelledPurchaseReportRow>();
        }
    }

    /// <summary>
    /// Reads every sale and keeps those whose date parses into the range. For each kept sale it
    /// queries the line discount sum and keeps the sale only when the combined discount is not
    /// zero. Status and rollback are not checked, so the list can include cancelled bills. The cap
    /// applies after all those per-bill queries.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.DiscountSaleReportRow> ListDiscountSalesByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.DiscountSaleReportRow>();
        }

        try
        {
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT s.SalesId, s.SalesDate, s.DiscountAmount, s.GrandTotal,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_SALES_TB s
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = s.CustomerId
ORDER BY s.SalesDate DESC, s.SalesId DESC");

            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.DiscountSaleReportRow>();
            }

            var rows = new List<MiveZo.DS.Entities.DiscountSaleReportRow>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string date = ReadString(row, "SalesDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                string salesId = ReadString(row, "SalesId") ?? "";
                double headerDiscount = ReadDouble(row, "DiscountAmount");
                // This runs once per bill in range, so a long range with many bills issues that
                // many extra queries.
                double lineDiscount = ReadDoubleScalar($@"SELECT COALESCE(SUM(Discount), 0)
FROM SM_SALES_TRANSACTION_TB
WHERE SalesId = {SqlQuote(salesId)}");
                double totalDiscount = CombineSavedDiscount(headerDiscount, lineDiscount);
                // The 0.0001 tolerance treats floating-point leftovers as no discount; a negative
                // combined discount is kept, because the test uses Math.Abs.
                if (Math.Abs(totalDiscount) <= 0.0001)
                {
                    continue;
                }

                rows.Add(new MiveZo.DS.Entities.DiscountSaleReportRow
                {
                    SalesId = salesId,
                    SalesDate = date,
                    CustomerName = ReadString(row, "CustomerName") ?? "",
                    HeaderDiscount = headerDiscount,
                    LineDiscount = lineDiscount,
                    TotalDiscount = totalDiscount,
                    GrandTotal = ReadDouble(row, "GrandTotal")
                });
            }

            return rows.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.DiscountSaleReportRow>();
        }
    }

    /// <summary>
    /// Builds tax-payable lines for item sales and for services across the range, totals each
    /// section, and chooses which totals the report shows. The report's totals cover every line in
    /// range, but each returned line list is cut to maxResults, with at least one line.
    /// </summary>
    public MiveZo.DS.Entities.TaxPayableReport? GetTaxPayableByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        bool enablePurchaseTax,
        bool isGstMode,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return null;
        }

        try
        {
            // Purchase-tax caches are created here and handed to the loaders, so each item or
            // service type is looked up at most once per report.
            var itemTaxCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var serviceTaxCache = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // int.MaxValue disables the cap so the totals cover every bill in range; only the
            // returned lists are cut to maxResults.
            List<MiveZo.DS.Entities.TaxPayableLine> itemLines = LoadItemSalesTaxPayableLines(
                startDate,
                endDate,
                dateFormat,
                enablePurchaseTax,
                itemTaxCache,
                int.MaxValue);
            List<MiveZo.DS.Entities.TaxPayableLine> serviceLines = LoadServiceTaxPayableLines(
                startDate,
                endDate,
                dateFormat,
                enablePurchaseTax,
                isGstMode,
                serviceTaxCache,
                int.MaxValue);

            // When neither section has a line in range, an empty report object is returned instead
            // of null, so callers can still tell it apart from a failure.
            if (itemLines.Count == 0 && serviceLines.Count == 0)
            {
                return new MiveZo.DS.Entities.TaxPayableReport();
            }

            MiveZo.DS.Entities.TaxPayableTotals itemTotals = SumTaxPayableLines(itemLines, "ITEM SALES TOTAL");
            MiveZo.DS.Entities.TaxPayableTotals serviceTotals = SumTaxPayableLines(serviceLines, "SERVICE TOTAL");
            // Section totals are shown only when services exist. Example: items with bill 100 and
            // tax 18 plus services with bill 50 and tax 9 give a grand total with bill 150 and tax
            // 27, and that is also the overall total.
            bool showSectionTotals = serviceLines.Count > 0;
            MiveZo.DS.Entities.TaxPayableTotals grandTotals;
            MiveZo.DS.Entities.TaxPayableTotals overallTotals;
            if (showSectionTotals)
            {
                grandTotals = new MiveZo.DS.Entities.TaxPayableTotals
                {
                    Label = "GRAND TOTAL",
                    BillAmount = itemTotals.BillAmount + serviceTotals.BillAmount,
                    TaxAmount = itemTotals.TaxAmount + serviceTotals.TaxAmount,
                    PurchaseTax = itemTotals.PurchaseTax + serviceTotals.PurchaseTax,
                    TaxPayable = itemTotals.TaxPayable + serviceTotals.TaxPayable
                };

                // With services but no item lines, the overall total is the service total. With
                // both sections it is the grand total. The item-only branch cannot occur here,
                // because this path requires service lines.
                overallTotals = itemLines.Count > 0 && serviceLines.Count > 0
                    ? grandTotals
                    : itemLines.Count > 0
                        ? itemTotals
                        : serviceTotals;
            }
            else
            {
                // Without services, the grand total is the item total itself, and the overall
                // total is a copy of it relabelled "TOTAL".
                grandTotals = itemTotals;
                overallTotals = new MiveZo.DS.Entities.TaxPayableTotals
                {
                    Label = "TOTAL",
                    BillAmount = itemTotals.BillAmount,
                    TaxAmount = itemTotals.TaxAmount,
                    PurchaseTax = itemTotals.PurchaseTax,
                    TaxPayable = itemTotals.TaxPayable
                };
            }

            // Only the line lists are capped, and the totals were computed above from the uncapped
            // lists.
            return new MiveZo.DS.Entities.TaxPayableReport
            {
                ItemSalesLines = itemLines.Take(Math.Max(1, maxResults)).ToList(),
                ServiceLines = serviceLines.Take(Math.Max(1, maxResults)).ToList(),
                ShowSectionTotals = showSectionTotals,
                ItemSalesTotals = itemTotals,
                ServiceTotals = serviceTotals,
                GrandTotals = grandTotals,
                OverallTotals = overallTotals
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Makes one line per kept bill whose date parses into the range. BillAmount is the bill's
    /// GrandTotal and TaxAmount its stored tax. When enabled, PurchaseTax is the per-unit purchase
    /// tax of each sold item times its quantity, and TaxPayable is tax minus purchase tax. Example:
    /// tax 18 with two units of an item whose purchase tax is 4 gives 8 and a payable of 10.
    /// </summary>
    private List<MiveZo.DS.Entities.TaxPayableLine> LoadItemSalesTaxPayableLines(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        bool enablePurchaseTax,
        Dictionary<string, double> purchaseTaxCache,
        int maxResults)
    {
        // Cancelled (status 0) and rolled-back bills are left out, as in the e-filing and summary
        // paths; a NULL status counts as active.
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT s.SalesId, s.SalesDate, s.GrandTotal, s.TaxAmount
FROM SM_SALES_TB s
WHERE COALESCE(s.Status, 1) <> 0
  AND NOT EXISTS (
    SELECT 1 FROM SM_ROLLBACK_TB r
    WHERE r.BillNo = s.SalesId
  )
ORDER BY s.SalesDate ASC, s.SalesId ASC");
        if (ds.Tables.Count == 0)
        {
            return new List<MiveZo.DS.Entities.TaxPayableLine>();
        }

        var lines = new List<MiveZo.DS.Entities.TaxPayableLine>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            string date = ReadString(row, "SalesDate") ?? "";
            if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                || parsed.Date < startDate.Date
                || parsed.Date > endDate.Date)
            {
                continue;
            }

            string salesId = ReadString(row, "SalesId") ?? "";
            double taxAmount = ReadDouble(row, "TaxAmount");
            // With purchase tax disabled, no per-bill line query runs. Otherwise there is one line
            // query per bill, plus one stock query per distinct item across the whole report,
            // thanks to the shared cache.
            double purchaseTax = enablePurchaseTax
                ? GetSalesPurchaseTaxPaid(salesId, purchaseTaxCache)
                : 0;
            lines.Add(new MiveZo.DS.Entities.TaxPayableLine
            {
                BillNo = salesId,
                BillDate = date,
                BillAmount = ReadDouble(row, "GrandTotal"),
                TaxAmount = taxAmount,
                PurchaseTax = purchaseTax,
                TaxPayable = taxAmount - purchaseTax
            });
        }

        // The cap is applied after date filtering.
        return lines.Take(Math.Max(1, maxResults)).ToList();
    }

    /// <summary>
    /// Makes one line per service line whose transaction date is in range, from transactions whose
    /// status is not 2, with NULL read as 0. BillAmount is the line amount plus its tax. When
    /// enabled, PurchaseTax is the service type's summed tax amount times the quantity. In GST mode
    /// the tax is split as in the tax-lines report.
    /// </summary>
    private List<MiveZo.DS.Entities.TaxPayableLine> LoadServiceTaxPayableLines(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        bool enablePurchaseTax,
        bool isGstMode,
        Dictionary<string, double> serviceTaxCache,
        int maxResults)
    {
        // The service name falls back to the ServiceTypeID when no service row joins, so a line
        // always has a description.
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT l.TransactionId, l.ServiceTypeID, l.Quantity, l.Amount, l.TotalTax,
       COALESCE(sv.ServiceType, l.ServiceTypeID) AS ServiceName,
       t.TransactionDate, t.CustomerID
FROM SM_TRANSACTION_SERVICE_TB l
INNER JOIN SM_TRANSACTION_TB t ON t.TransactionId = l.TransactionId
LEFT JOIN SM_SERVICES_TB sv ON sv.ServiceTypeId = l.ServiceTypeID
WHERE COALESCE(t.Status, 0) <> 2
ORDER BY t.TransactionDate ASC, l.TransactionId ASC");
        if (ds.Tables.Count == 0)
        {
            return new List<MiveZo.DS.Entities.TaxPayableLine>();
        }

        // The shop state and the customer and split caches are local to this call; they are not
        // shared with the item-sales loader or with other reports.
        string shopState = ReadShopState();
        var customerStateCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var gstCache = new Dictionary<string, (double Cgst, double Sgst, double Igst)>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<MiveZo.DS.Entities.TaxPayableLine>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            string date = ReadString(row, "TransactionDate") ?? "";
            if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                || parsed.Date < startDate.Date
                || parsed.Date > endDate.Date)
            {
                continue;
            }

            string transactionId = ReadString(row, "TransactionId") ?? "";
            string serviceTypeId = ReadString(row, "ServiceTypeID") ?? "";
            string customerId = ReadString(row, "CustomerID") ?? "";
            int quantity = ReadInt(row, "Quantity");
            double amount = ReadDouble(row, "Amount");
            double taxAmount = ReadDouble(row, "TotalTax");
            // Example: a line amount of 100 with tax of 18 gives a bill amount of 118.
            double billAmount = amount + taxAmount;
            // Math.Max(1, quantity) charges at least one unit, so a line with quantity 0 and a
            // service-type tax of 5 still gets a purchase tax of 5.
            double purchaseTax = enablePurchaseTax
                ? GetServiceTypeTaxAmount(serviceTypeId, serviceTaxCache) * Math.Max(1, quantity)
                : 0;
            double cgst;
            double sgst;
            double igst;
            if (!isGstMode)
            {
                cgst = 0;
                sgst = 0;
                igst = 0;
            }
            else
            {
                (cgst, sgst, igst) = ResolveServiceLineGstSplit(
                    transactionId,
                    serviceTypeId,
                    taxAmount,
                    IsInsideStateForCustomer(customerId, shopState, customerStateCache),
                    gstCache);
            }

            lines.Add(new MiveZo.DS.Entities.TaxPayableLine
            {
                BillNo = transactionId,
                BillDate = date,
                LineDescription = ReadString(row, "ServiceName") ?? "",
                BillAmount = billAmount,
                TaxAmount = taxAmount,
                PurchaseTax = purchaseTax,
                TaxPayable = taxAmount - purchaseTax,
                Cgst = cgst,
                Sgst = sgst,
                Igst = igst
            });
        }

        return lines.Take(Math.Max(1, maxResults)).ToList();
    }

    /// <summary>
    /// Sums each money column over the lines. An empty list gives all zeros with the label still
    /// set.
    /// </summary>
    private static MiveZo.DS.Entities.TaxPayableTotals SumTaxPayableLines(
        IReadOnlyList<MiveZo.DS.Entities.TaxPayableLine> lines,
        string label)
    {
        return new MiveZo.DS.Entities.TaxPayableTotals
        {
            Label = label,
            BillAmount = lines.Sum(line => line.BillAmount),
            TaxAmount = lines.Sum(line => line.TaxAmount),
            PurchaseTax = lines.Sum(line => line.PurchaseTax),
            TaxPayable = lines.Sum(line => line.TaxPayable)
        };
    }

    /// <summary>
    /// Adds up, over the bill's lines, each item's per-unit purchase tax times the line quantity.
    /// Quantities are read as doubles, so fractional quantities scale the tax. A bill with no lines
    /// gives 0.
    /// </summary>
    private double GetSalesPurchaseTaxPaid(string salesId, Dictionary<string, double> purchaseTaxCache)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT ItemId, Quantity
FROM SM_SALES_TRANSACTION_TB
WHERE SalesId = {SqlQuote(salesId)}");
        if (ds.Tables.Count == 0)
        {
            return 0;
        }

        double total = 0;
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            string itemId = ReadString(row, "ItemId") ?? "";
            double quantity = ReadDouble(row, "Quantity");
            total += GetItemPurchaseTaxAmount(itemId, purchaseTaxCache) * quantity;
        }

        return total;
    }

    private double GetServiceTransactionTaxPaid(string transactionId, Dictionary<string, double> serviceTaxCache)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT ServiceTypeId, Quantity
FROM SM_TRANSACTION_SERVICE_TB
WHERE TransactionId = {SqlQuote(transactionId)}");
        if (ds.Tables.Count == 0)
        {
            return 0;
        }

        double total = 0;
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            string serviceTypeId = ReadString(row, "ServiceTypeId") ?? "";
            double quantity = ReadDouble(row, "Quantity");
            total += GetServiceTypeTaxAmount(serviceTypeId, serviceTaxCache) * quantity;
        }

        return total;
    }

    /// <summary>
    /// A blank item id gives 0, without a query and without caching. Otherwise the value is read
    /// once per item id, ignoring case, and cached, including zero when no stock detail row exists.
    /// </summary>
    private double GetItemPurchaseTaxAmount(string itemId, Dictionary<string, double> purchaseTaxCache)
    {
        if (string.IsNullOrWhiteSpace(itemId))
        {
            return 0;
        }

        if (purchaseTaxCache.TryGetValue(itemId, out double cached))
        {
            return cached;
        }

        // LIMIT 1 with no ORDER BY takes whichever stock detail row the database returns first
        // when an item has several.
        double taxAmount = ReadDoubleScalar($@"SELECT PurchaseTaxAmount
FROM SM_POS_STOCK_DETAILS_TB
WHERE ItemId = {SqlQuote(itemId)}
LIMIT 1");
        purchaseTaxCache[itemId] = taxAmount;
        return taxAmount;
    }

    /// <summary>
    /// A blank service type gives 0 without a query. Otherwise all of the type's tax rows are
    /// summed and cached, so a type with taxes of 5 and 3 yields 8 per unit.
    /// </summary>
    private double GetServiceTypeTaxAmount(string serviceTypeId, Dictionary<string, double> serviceTaxCache)
    {
        if (string.IsNullOrWhiteSpace(serviceTypeId))
        {
            return 0;
        }

        if (serviceTaxCache.TryGetValue(serviceTypeId, out double cached))
        {
            return cached;
        }

        double taxAmount = ReadDoubleScalar($@"SELECT COALESCE(SUM(TaxAmount), 0)
FROM SM_POS_SERVICE_TAX_TB
WHERE ServiceTypeId = {SqlQuote(serviceTypeId)}");
        serviceTaxCache[serviceTypeId] = taxAmount;
        return taxAmount;
    }

    /// <summary>
    /// Totals kept bills over a range under a caller-chosen label. It first matches every candidate
    /// date spelling in SQL. When that finds no bill, it parses every bill's date in C# instead.
    /// The label is stored in SalesDate, so the same entity serves days and periods.
    /// </summary>
    public MiveZo.DS.Entities.DailySalesSummary? GetSalesSummaryByDateRange(DateTime startDate, DateTime endDate, string dateFormat, string periodLabel, out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return null;
        }

        try
        {
            // Candidate spellings let the database do the filtering; they only catch stored text
            // that matches one of the generated layouts exactly after trimming.
            var candidateDates = BuildSalesDateCandidates(startDate, endDate, dateFormat);
            // An empty candidate set returns a labelled empty summary straight away, without
            // trying the parsed-date fallback.
            if (candidateDates.Count == 0)
            {
                return new MiveZo.DS.Entities.DailySalesSummary { SalesDate = periodLabel };
            }

            // The same candidate list feeds both the totals query and the tax breakdown, so both
            // cover the same stored date strings.
            string datesIn = string.Join(", ", candidateDates.Select(SqlQuote));
            string sql = $@"SELECT
  COUNT(*) AS BillCount,
  COALESCE(SUM(s.GrossAmount), 0) AS GrossAmount,
  COALESCE(SUM(s.DiscountAmount), 0) AS DiscountAmount,
  COALESCE(SUM(s.NetAmount), 0) AS NetAmount,
  COALESCE(SUM(s.TaxAmount), 0) AS TaxAmount,
  COALESCE(SUM(s.GrandTotal), 0) AS GrandTotal,
  COALESCE(SUM(s.HandlingCharges), 0) AS HandlingCharges
FROM SM_SALES_TB s
WHERE TRIM(s.SalesDate) IN ({datesIn})
  AND COALESCE(s.Status, 1) <> 0
  AND NOT EXISTS (
    SELECT 1 FROM SM_ROLLBACK_TB r
    WHERE r.BillNo = s.SalesId
  )";

            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return new MiveZo.DS.Entities.DailySalesSummary { SalesDate = periodLabel };
            }

            DataRow row = ds.Tables[0].Rows[0];
            var summary = new MiveZo.DS.Entities.DailySalesSummary
            {
                SalesDate = periodLabel,
                BillCount = ReadInt(row, "BillCount"),
                GrossAmount = ReadDouble(row, "GrossAmount"),
                DiscountAmount = ReadDouble(row, "DiscountAmount"),
                NetAmount = ReadDouble(row, "NetAmount"),
                TaxAmount = ReadDouble(row, "TaxAmount"),
                GrandTotal = ReadDouble(row, "GrandTotal"),
                HandlingCharges = ReadDouble(row, "HandlingCharges"),
                TaxBreakdown = SalesTaxBreakdownReader.QueryForSalesDates(m_objDatabaseUtils, candidateDates)
            };

            // A count of zero is also what a truly empty period gives, and in that case the
            // fallback only confirms it at the cost of a full table scan.
            if (summary.BillCount > 0)
            {
                return summary;
            }

            // Stored dates may use a different day/month order than the configured format,
            // so fall back to parsed C# date aggregation when string matching returns no rows.
            return AggregateSalesSummaryByParsedDates(startDate, endDate, dateFormat, periodLabel);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads every bill, keeps those whose date parses into the range and that are kept bills, and
    /// sums the same columns as the SQL path. Kept ids are collected so the tax breakdown is
    /// fetched by bill id rather than by date text.
    /// </summary>
    private MiveZo.DS.Entities.DailySalesSummary AggregateSalesSummaryByParsedDates(DateTime startDate, DateTime endDate, string dateFormat, string periodLabel)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT s.SalesId, s.SalesDate, s.GrossAmount, s.DiscountAmount, s.NetAmount,
       s.TaxAmount, s.GrandTotal, s.HandlingCharges, s.Status
FROM SM_SALES_TB s
ORDER BY s.SalesDate DESC, s.SalesId DESC");

        if (ds.Tables.Count == 0)
        {
            return new MiveZo.DS.Entities.DailySalesSummary { SalesDate = periodLabel };
        }

        int billCount = 0;
        double gross = 0, discount = 0, net = 0, tax = 0, grand = 0, handling = 0;
        var includedSalesIds = new List<string>();

        foreach (DataRow row in ds.Tables[0].Rows)
        {
            string date = ReadString(row, "SalesDate") ?? "";
            string salesId = ReadString(row, "SalesId") ?? "";
            // Unparsable dates are skipped before the range and status checks, so those rows never
            // trigger a rollback query.
            if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed))
            {
                continue;
            }

            // Both ends of the range are inclusive by day.
            if (parsed.Date < startDate.Date || parsed.Date > endDate.Date)
            {
                continue;
            }

            // These checks match the SQL path: status 0 or any rollback row excludes the bill, and
            // a NULL status counts as active. The rollback check runs one query per row.
            if ((ReadString(row, "Status") != null && ReadInt(row, "Status") == 0) || IsCancelledSale(salesId))
            {
                continue;
            }

            // The id list grows in step with billCount, so the breakdown covers exactly the bills
            // counted here.
            billCount++;
            includedSalesIds.Add(salesId);
            gross += ReadDouble(row, "GrossAmount");
            discount += ReadDouble(row, "DiscountAmount");
            net += ReadDouble(row, "NetAmount");
            tax += ReadDouble(row, "TaxAmount");
            grand += ReadDouble(row, "GrandTotal");
            handling += ReadDouble(row, "HandlingCharges");
        }

        return new MiveZo.DS.Entities.DailySalesSummary
        {
            SalesDate = periodLabel,
            BillCount = billCount,
            GrossAmount = gross,
            DiscountAmount = discount,
            NetAmount = net,
            TaxAmount = tax,
            GrandTotal = grand,
            HandlingCharges = handling,
            TaxBreakdown = SalesTaxBreakdownReader.QueryForSalesIds(m_objDatabaseUtils, includedSalesIds)
        };
    }

    /// <summary>
    /// Combines the range's sales summary with service, purchase and misc income and expense
    /// totals. If the sales summary fails, its null and message are passed straight on. The other
    /// totals run inside this try, so a failure in any of them also returns null with that
    /// exception's message.
    /// </summary>
    public MiveZo.DS.Entities.AccountsPeriodSummary? GetAccountsSummaryByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        string periodLabel,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return null;
        }

        try
        {
            // errorMessage itself is the out argument, so the sales error text reaches the caller
            // unchanged.
            MiveZo.DS.Entities.DailySalesSummary? sales = GetSalesSummaryByDateRange(startDate, endDate, dateFormat, periodLabel, out errorMessage);
            if (sales == null)
            {
                return null;
            }

            return new MiveZo.DS.Entities.AccountsPeriodSummary
            {
                PeriodLabel = periodLabel,
                Sales = sales,
                Service = AggregateServicePeriodTotals(startDate, endDate, dateFormat),
                Purchases = AggregatePurchasePeriodTotals(startDate, endDate, dateFormat),
                MiscIncome = AggregateMiscPeriodTotals(startDate, endDate, dateFormat, "Income"),
                MiscExpense = AggregateMiscPeriodTotals(startDate, endDate, dateFormat, "Expense")
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Counts and sums service transactions in range whose status is not Cancelled, reading the
    /// whole table. ReadInt turns a NULL or non-numeric status into 0, which is then compared with
    /// Cancelled like any other value.
    /// </summary>
    private MiveZo.DS.Entities.ServicePeriodTotals AggregateServicePeriodTotals(DateTime startDate, DateTime endDate, string dateFormat)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT TransactionDate, Status, GrossAmount, TaxAmount, GrandTotal
FROM SM_TRANSACTION_TB");
        int count = 0;
        double gross = 0, tax = 0, grand = 0;
        if (ds.Tables.Count > 0)
        {
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // Status is tested before the date, so cancelled rows are skipped without parsing
                // their dates.
                if (ReadInt(row, "Status") == (int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled)
                {
                    continue;
                }

                string date = ReadString(row, "TransactionDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                count++;
                gross += ReadDouble(row, "GrossAmount");
                tax += ReadDouble(row, "TaxAmount");
                grand += ReadDouble(row, "GrandTotal");
            }
        }

        return new MiveZo.DS.Entities.ServicePeriodTotals
        {
            TransactionCount = count,
            GrossAmount = gross,
            TaxAmount = tax,
            GrandTotal = grand
        };
    }

    /// <summary>
    /// Every purchase whose date parses into the range counts, with no cancellation or rollback
    /// filter, so rolled-back purchases stay in these totals.
    /// </summary>
    private MiveZo.DS.Entities.PurchasePeriodTotals AggregatePurchasePeriodTotals(DateTime startDate, DateTime endDate, string dateFormat)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", @"SELECT PurchaseDate, PurchaseAmount, PurchaseTaxAmount, TotalPrice
FROM SM_POS_PURCHASE_TB");
        int count = 0;
        double amount = 0, tax = 0, total = 0;
        if (ds.Tables.Count > 0)
        {
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string date = ReadString(row, "PurchaseDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                count++;
                amount += ReadDouble(row, "PurchaseAmount");
                tax += ReadDouble(row, "PurchaseTaxAmount");
                total += ReadDouble(row, "TotalPrice");
            }
        }

        return new MiveZo.DS.Entities.PurchasePeriodTotals
        {
            BillCount = count,
            PurchaseAmount = amount,
            TaxAmount = tax,
            GrandTotal = total
        };
    }

    /// <summary>
    /// Counts and sums misc transactions in range whose item type equals miscType. Type is compared
    /// in SQL under the database's own string comparison, while dates are parsed in C#.
    /// </summary>
    private MiveZo.DS.Entities.MiscPeriodTotals AggregateMiscPeriodTotals(DateTime startDate, DateTime endDate, string dateFormat, string miscType)
    {
        // The filter on m.Type drops transactions that have no matching misc item, just as an
        // inner join would, so the COALESCE default never reaches a kept row.
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", $@"SELECT t.TransactionDate, t.Amount, COALESCE(m.Type, '') AS MiscItemType
FROM SM_MISC_TRANSACTION_TB t
LEFT JOIN SM_MISC_ITEM_TB m ON m.MiscItemId = t.MiscItemId
WHERE m.Type = {SqlQuote(miscType)}");
        int count = 0;
        double total = 0;
        if (ds.Tables.Count > 0)
        {
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string date = ReadString(row, "TransactionDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                count++;
                total += ReadDouble(row, "Amount");
            }
        }

        return new MiveZo.DS.Entities.MiscPeriodTotals
        {
            TransactionCount = count,
            TotalAmount = total
        };
    }

    /// <summary>
    /// Returns every textual form each day in the range might be stored in, across the configured
    /// format and common fixed layouts. Comparison is case-insensitive so month abbreviations match
    /// in any case. A form is kept only where it reads back, under the configured format, as the
    /// day it was made for, so MM/dd text that is another day's dd/MM text is left out. A HashSet
    /// drops forms that coincide. The set grows by up to nine strings per day, so a long range
    /// makes a long IN list.
    /// </summary>
    private static HashSet<string> BuildSalesDateCandidates(DateTime startDate, DateTime endDate, string dateFormat)
    {
        // The configured format is tried first; the fixed layouts cover common day, month and year
        // orders, month abbreviations and a year-first form.
        string[] formats =
        {
            dateFormat,
            "dd/MM/yyyy",
            "MM/dd/yyyy",
            "d/M/yyyy",
            "M/d/yyyy",
            "dd-MM-yyyy",
            "dd-MMM-yyyy",
            "d-MMM-yyyy",
            "yyyy-MM-dd"
        };

        // Ignoring case means a "Mar" spelling and a "MAR" spelling occupy one slot.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks each day from start to end inclusive, one day at a time; a start after the end
        // gives an empty set.
        for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
        {
            foreach (string format in formats)
            {
                // A blank dateFormat is not used to build text, but the fixed layouts are still
                // tried for each day.
                if (string.IsNullOrWhiteSpace(format))
                {
                    continue;
                }

                // Invariant culture keeps the English month abbreviations and "/" separators
                // regardless of the machine's locale.
                string text = date.ToString(format, CultureInfo.InvariantCulture);
                if (MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(text, dateFormat, out DateTime readBack) && readBack.Date == date)
                {
                    candidates.Add(text);
                }
            }
        }

        return candidates;
    }

    /// <summary>
    /// Counts events in the range: purchases and those with a discount, rolled-back purchases,
    /// service transactions split into cancelled and not cancelled, and misc transactions split
    /// into income and expense. Each source table is read in full and filtered by parsed date in
    /// C#, with no cap. Any failure returns null with the message.
    /// </summary>
    public MiveZo.DS.Entities.PosStatisticsSummary? GetPosStatistics(DateTime startDate, DateTime endDate, string dateFormat, string periodLabel, out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return null;
        }

        try
        {
            int purchaseCount = 0, discountPurchaseCount = 0;
            DataSet purchases = m_objDatabaseUtils.GetRecords("Result", @"SELECT PurchaseId, PurchaseDate, DiscountAmount
FROM SM_POS_PURCHASE_TB");
            if (purchases.Tables.Count > 0)
            {
                foreach (DataRow row in purchases.Tables[0].Rows)
                {
                    string date = ReadString(row, "PurchaseDate") ?? "";
                    if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        || parsed.Date < startDate.Date
                        || parsed.Date > endDate.Date)
                    {
                        continue;
                    }

                    purchaseCount++;
                    // A DiscountAmount above 0.0001 counts as a discount purchase; zero, a
                    // negative value, or NULL (read as 0) does not.
                    if (ReadDouble(row, "DiscountAmount") > 0.0001)
                    {
                        discountPurchaseCount++;
                    }
                }
            }

            // This is counted separately from purchaseCount, so a rolled-back purchase also
            // remains among the purchases counted above.
            int rolledBackPurchases = 0;
            DataSet rollback = m_objDatabaseUtils.GetRecords("Result", @"SELECT DISTINCT PurchaseId, PurchaseDate
FROM SM_POS_ROLLBACK_PURCHASE_TB");
            if (rollback.Tables.Count > 0)
            {
                foreach (DataRow row in rollback.Tables[0].Rows)
                {
                    string date = ReadString(row, "PurchaseDate") ?? "";
                    // Rolled-back purchases are counted by the original purchase date, not the
                    // rollback date, each purchase once however many rollback rows it has.
                    if (MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        && parsed.Date >= startDate.Date
                        && parsed.Date <= endDate.Date)
                    {
                        rolledBackPurchases++;
                    }
                }
            }

            int serviceCount = 0, cancelledServiceCount = 0;
            DataSet services = m_objDatabaseUtils.GetRecords("Result", @"SELECT TransactionDate, Status
FROM SM_TRANSACTION_TB");
            if (services.Tables.Count > 0)
            {
                foreach (DataRow row in services.Tables[0].Rows)
                {
                    string date = ReadString(row, "TransactionDate") ?? "";
                    if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        || parsed.Date < startDate.Date
                        || parsed.Date > endDate.Date)
                    {
                        continue;
                    }

                    // A NULL or non-numeric status reads as 0 and is counted as not cancelled,
                    // unless Cancelled itself equals 0.
                    if (ReadInt(row, "Status") == (int)MiveZo.DS.Entities.ServiceTransactionStatus.Cancelled)
                    {
                        cancelledServiceCount++;
                    }
                    else
                    {
                        serviceCount++;
                    }
                }
            }

            int miscIncomeCount = 0, miscExpenseCount = 0;
            DataSet misc = m_objDatabaseUtils.GetRecords("Result", @"SELECT t.TransactionDate, COALESCE(m.Type, '') AS MiscItemType
FROM SM_MISC_TRANSACTION_TB t
LEFT JOIN SM_MISC_ITEM_TB m ON m.MiscItemId = t.MiscItemId");
            if (misc.Tables.Count > 0)
            {
                foreach (DataRow row in misc.Tables[0].Rows)
                {
                    string date = ReadString(row, "TransactionDate") ?? "";
                    if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        || parsed.Date < startDate.Date
                        || parsed.Date > endDate.Date)
                    {
                        continue;
                    }

                    string type = ReadString(row, "MiscItemType") ?? "";
                    // Types other than Income or Expense in any case, including the empty type of
                    // an unmatched item, count in neither group. MiscTransactionCount can
                    // therefore be lower than the number of misc rows in range.
                    if (type.Equals("Income", StringComparison.OrdinalIgnoreCase))
                    {
                        miscIncomeCount++;
                    }
                    else if (type.Equals("Expense", StringComparison.OrdinalIgnoreCase))
                    {
                        miscExpenseCount++;
                    }
                }
            }

            return new MiveZo.DS.Entities.PosStatisticsSummary
            {
                PeriodLabel = periodLabel,
                PurchaseCount = purchaseCount,
                CancelledPurchaseCount = rolledBackPurchases,
                DiscountPurchaseCount = discountPurchaseCount,
                ServiceTransactionCount = serviceCount,
                CancelledServiceTransactionCount = cancelledServiceCount,
                MiscTransactionCount = miscIncomeCount + miscExpenseCount,
                MiscIncomeCount = miscIncomeCount,
                MiscExpenseCount = miscExpenseCount
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Lists customer account rows with EventType 3 whose EventDate text parses into the range,
    /// newest text first, capped after filtering. A blank joined customer name is replaced by the
    /// customer id.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.CustomerRefundRow> ListCustomerRefundsByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.CustomerRefundRow>();
        }

        try
        {
            // The EventType filter runs in SQL; the date filter cannot, because EventDate is text.
            DataSet ds = m_objDatabaseUtils.GetRecords(
                "Result",
                @"SELECT a.AccountId, a.CustomerId, a.EventDate, a.EventId, a.AmountPaid,
       a.Description,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_CUSTOMER_ACCOUNT_TB a
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = a.CustomerId
WHERE a.EventType = 3
ORDER BY a.EventDate DESC, a.AccountId DESC");
            if (ds.Tables.Count == 0)
            {
                return Array.Empty<MiveZo.DS.Entities.CustomerRefundRow>();
            }

            var rows = new List<MiveZo.DS.Entities.CustomerRefundRow>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                string date = ReadString(row, "EventDate") ?? "";
                if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                    || parsed.Date < startDate.Date
                    || parsed.Date > endDate.Date)
                {
                    continue;
                }

                string customerName = ReadString(row, "CustomerName") ?? "";
                // When no customer row joins, both name parts are empty, the trimmed name is
                // empty, and the id is shown in its place.
                if (string.IsNullOrWhiteSpace(customerName))
                {
                    customerName = ReadString(row, "CustomerId") ?? "";
                }

                rows.Add(new MiveZo.DS.Entities.CustomerRefundRow
                {
                    AccountId = ReadString(row, "AccountId") ?? "",
                    CustomerId = ReadString(row, "CustomerId") ?? "",
                    CustomerName = customerName,
                    EventDate = date,
                    EventId = ReadString(row, "EventId") ?? "",
                    AmountPaid = ReadDouble(row, "AmountPaid"),
                    Description = ReadString(row, "Description") ?? ""
                });
            }

            return rows.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.CustomerRefundRow>();
        }
    }

    /// <summary>
    /// Builds e-filing lines in two passes. It first takes item sales, kept when the status is not
    /// an explicit 0 and the bill has no rollback row. It then takes service transactions whose
    /// status is not 2. Each line is tagged with a Section, and buyer details are resolved per
    /// customer. Item lines all come before service lines, so a small maxResults can leave services
    /// out entirely.
    /// </summary>
    public IReadOnlyList<MiveZo.DS.Entities.EFilingSalesLine> ListEFilingSalesByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        string shopState,
        int maxResults,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return Array.Empty<MiveZo.DS.Entities.EFilingSalesLine>();
        }

        try
        {
            var lines = new List<MiveZo.DS.Entities.EFilingSalesLine>();
            // This cache is shared by both passes, so a customer with both sales and services is
            // looked up only once.
            var customerCache = new Dictionary<string, (string Gstin, string State, string SupplyType)>(StringComparer.OrdinalIgnoreCase);

            DataSet salesDs = m_objDatabaseUtils.GetRecords("Result", @"SELECT s.SalesId, s.SalesDate, s.CustomerId, s.NetAmount, s.TaxAmount, s.GrandTotal, s.Status,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_SALES_TB s
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = s.CustomerId
ORDER BY s.SalesDate ASC, s.SalesId ASC");
            if (salesDs.Tables.Count > 0)
            {
                foreach (DataRow row in salesDs.Tables[0].Rows)
                {
                    string date = ReadString(row, "SalesDate") ?? "";
                    if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        || parsed.Date < startDate.Date
                        || parsed.Date > endDate.Date)
                    {
                        continue;
                    }

                    string salesId = ReadString(row, "SalesId") ?? "";
                    // Status is first read as text, so NULL keeps the bill and only an explicit 0
                    // drops it. The rollback check issues one query per bill in range.
                    if ((ReadString(row, "Status") != null && ReadInt(row, "Status") == 0) || IsCancelledSale(salesId))
                    {
                        continue;
                    }

                    string customerId = ReadString(row, "CustomerId") ?? "";
                    string customerName = ReadString(row, "CustomerName") ?? "";
                    (string gstin, string state, string supplyType) = ResolveEfilingBuyerInfo(customerId, shopState, customerCache);
                    // A blank customer name becomes "Walk-in". TaxableValue comes from the bill's
                    // NetAmount, not its gross amount.
                    lines.Add(new MiveZo.DS.Entities.EFilingSalesLine
                    {
                        BillNo = salesId,
                        BillDate = date,
                        CustomerName = string.IsNullOrWhiteSpace(customerName) ? "Walk-in" : customerName,
                        BuyerGstin = gstin,
                        BuyerState = state,
                        SupplyType = supplyType,
                        Section = "ITEM SALES",
                        TaxableValue = ReadDouble(row, "NetAmount"),
                        TaxAmount = ReadDouble(row, "TaxAmount"),
                        GrandTotal = ReadDouble(row, "GrandTotal")
                    });
                }
            }

            // Service transactions take no rollback check; only the status filter in SQL excludes
            // any.
            DataSet serviceDs = m_objDatabaseUtils.GetRecords("Result", @"SELECT t.TransactionId, t.TransactionDate, t.CustomerID, t.NetAmount, t.TaxAmount, t.GrandTotal,
       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName
FROM SM_TRANSACTION_TB t
LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID
WHERE COALESCE(t.Status, 0) <> 2
ORDER BY t.TransactionDate ASC, t.TransactionId ASC");
            if (serviceDs.Tables.Count > 0)
            {
                foreach (DataRow row in serviceDs.Tables[0].Rows)
                {
                    string date = ReadString(row, "TransactionDate") ?? "";
                    if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        || parsed.Date < startDate.Date
                        || parsed.Date > endDate.Date)
                    {
                        continue;
                    }

                    string transactionId = ReadString(row, "TransactionId") ?? "";
                    string customerId = ReadString(row, "CustomerID") ?? "";
                    string customerName = ReadString(row, "CustomerName") ?? "";
                    (string gstin, string state, string supplyType) = ResolveEfilingBuyerInfo(customerId, shopState, customerCache);
                    lines.Add(new MiveZo.DS.Entities.EFilingSalesLine
                    {
                        BillNo = transactionId,
                        BillDate = date,
                        CustomerName = string.IsNullOrWhiteSpace(customerName) ? "Walk-in" : customerName,
                        BuyerGstin = gstin,
                        BuyerState = state,
                        SupplyType = supplyType,
                        Section = "SERVICE",
                        TaxableValue = ReadDouble(row, "NetAmount"),
                        TaxAmount = ReadDouble(row, "TaxAmount"),
                        GrandTotal = ReadDouble(row, "GrandTotal")
                    });
                }
            }

            // The cap is applied to the combined list after both passes, so the whole date range
            // has been scanned before it is cut.
            return lines.Take(Math.Max(1, maxResults)).ToList();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiveZo.DS.Entities.EFilingSalesLine>();
        }
    }

    /// <summary>
    /// Takes the uncapped e-filing lines, splits them by Section text, and sums each group. It then
    /// adds purchase totals read and filtered in C#. Purchases are not filtered by status or
    /// rollback, unlike sales.
    /// </summary>
    public MiveZo.DS.Entities.EFilingSummaryReport? GetEFilingSummaryByDateRange(
        DateTime startDate,
        DateTime endDate,
        string dateFormat,
        string periodLabel,
        string shopState,
        out string? errorMessage)
    {
        errorMessage = null;
        if (endDate.Date < startDate.Date)
        {
            errorMessage = "End date must be on or after start date.";
            return null;
        }

        try
        {
            // int.MaxValue disables the cap so the summary totals cover every line in range.
            IReadOnlyList<MiveZo.DS.Entities.EFilingSalesLine> allSales = ListEFilingSalesByDateRange(
                startDate,
                endDate,
                dateFormat,
                shopState,
                int.MaxValue,
                out string? listError);
            // The list method signals failure through its out text and an empty list; checking the
            // text separates a failure from a period with no sales.
            if (!string.IsNullOrWhiteSpace(listError))
            {
                errorMessage = listError;
                return null;
            }

            // The section strings must match, exactly and with the same case, those set in
            // ListEFilingSalesByDateRange. Lines with any other label fall into neither total.
            var itemSales = allSales.Where(line => line.Section == "ITEM SALES").ToList();
            var serviceSales = allSales.Where(line => line.Section == "SERVICE").ToList();

            int purchaseCount = 0;
            double purchaseTaxable = 0;
            double purchaseTax = 0;
            double purchaseGrand = 0;
            // Every purchase row is read and the date filter runs in C#.
            DataSet purchases = m_objDatabaseUtils.GetRecords("Result", @"SELECT PurchaseId, PurchaseDate, PurchaseAmount, PurchaseTaxAmount, TotalPrice
FROM SM_POS_PURCHASE_TB");
            if (purchases.Tables.Count > 0)
            {
                foreach (DataRow row in purchases.Tables[0].Rows)
                {
                    string date = ReadString(row, "PurchaseDate") ?? "";
                    if (!MiveZo.BLL.Billing.BillingBLL.TryParseSalesDate(date, dateFormat, out DateTime parsed)
                        || parsed.Date < startDate.Date
                        || parsed.Date > endDate.Date)
                    {
                        continue;
                    }

                    purchaseCount++;
                    purchaseTaxable += ReadDouble(row, "PurchaseAmount");
                    purchaseTax += ReadDouble(row, "PurchaseTaxAmount");
                    purchaseGrand += ReadDouble(row, "TotalPrice");
                }
            }

            return new MiveZo.DS.Entities.EFilingSummaryReport
            {
                PeriodLabel = periodLabel,
                SalesBillCount = itemSales.Count,
                SalesTaxableValue = itemSales.Sum(line => line.TaxableValue),
                SalesTaxAmount = itemSales.Sum(line => line.TaxAmount),
                SalesGrandTotal = itemSales.Sum(line => line.GrandTotal),
                ServiceBillCount = serviceSales.Count,
                ServiceTaxableValue = serviceSales.Sum(line => line.TaxableValue),
                ServiceTaxAmount = serviceSales.Sum(line => line.TaxAmount),
                ServiceGrandTotal = serviceSales.Sum(line => line.GrandTotal),
                PurchaseBillCount = purchaseCount,
                PurchaseTaxableValue = purchaseTaxable,
                PurchaseTaxAmount = purchaseTax,
                PurchaseGrandTotal = purchaseGrand
            };
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Returns a customer's GSTIN, state and supply type for e-filing. A blank id gives ("---", "",
    /// "") without a lookup or cache entry. Otherwise Reserved1 and Reserved2 are read once per
    /// customer per call, and query failures leave the defaults in place.
    /// </summary>
    private (string Gstin, string State, string SupplyType) ResolveEfilingBuyerInfo(
        string customerId,
        string shopState,
        Dictionary<string, (string Gstin, string State, string SupplyType)> cache)
    {
        customerId = customerId.Trim();
        if (string.IsNullOrWhiteSpace(customerId))
        {
            // Walk-in lines without a customer id get the placeholder GSTIN and no state or supply
            // type.
            return ("---", "", "");
        }

        if (cache.TryGetValue(customerId, out var cached))
        {
            return cached;
        }

        string gstin = "---";
        string state = "";
        try
        {
            DataSet customerSet = m_objDatabaseUtils.GetRecords(
                "Result",
                $@"SELECT Reserved1, Reserved2
FROM SM_POS_CUSTOMER_TB
WHERE CustomerId = {SqlQuote(customerId)}
LIMIT 1");
            if (customerSet.Tables.Count > 0 && customerSet.Tables[0].Rows.Count > 0)
            {
                DataRow row = customerSet.Tables[0].Rows[0];
                string gstinRaw = ReadString(row, "Reserved1") ?? "";
                // A blank Reserved1 keeps the "---" placeholder; otherwise the trimmed text is
                // used as the GSTIN.
                gstin = string.IsNullOrWhiteSpace(gstinRaw) ? "---" : gstinRaw.Trim();
                state = ParseCustomerState(ReadString(row, "Reserved2"));
            }
        }
        catch
        {
        }

        // The supply type stays empty unless both the customer's and the shop's states are known;
        // only then does GstSupplyTax.IsInsideState choose between "Inside state" and "Outside
        // state".
        string supplyType = "";
        if (!string.IsNullOrWhiteSpace(state) && !string.IsNullOrWhiteSpace(shopState))
        {
            supplyType = MiveZo.BLL.Billing.GstSupplyTax.IsInsideState(shopState, state)
                ? "Inside state"
                : "Outside state";
        }

        var result = (gstin, state, supplyType);
        cache[customerId] = result;
        return result;
    }

    /// <summary>
    /// Extracts a state from the Reserved2 text, which holds either a tagged value or plain text.
    /// Example: "&lt;CustomerState&gt; X &lt;/CustomerState&gt;" gives "X". Other markup without
    /// that tag gives "". Plain "X|more" gives "X".
    /// </summary>
    private static string ParseCustomerState(string? reserved2)
    {
        if (string.IsNullOrWhiteSpace(reserved2))
        {
            return "";
        }

        // The match is lazy, ignores case and spans lines, so the first tag pair wins, and its
        // content may contain line breaks.
        Match match = Regex.Match(reserved2, "<CustomerState>(.*?)</CustomerState>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (match.Success)
        {
            return match.Groups[1].Value.Trim();
        }

        // Text with markup but no state tag yields no state rather than the raw markup.
        if (reserved2.Contains('<'))
        {
            return "";
        }

        // Plain text is cut at the first "|" and trimmed; text without "|" is returned whole,
        // trimmed.
        string[] parts = reserved2.Split('|');
        return parts.Length == 0 ? reserved2.Trim() : parts[0].Trim();
    }

    /// <summary>
    /// A sale counts as cancelled when any rollback row carries its bill number. A blank id is
    /// never cancelled and makes no query.
    /// </summary>
    private bool IsCancelledSale(string salesId)
    {
        if (string.IsNullOrWhiteSpace(salesId))
        {
            return false;
        }

        string sql = $@"SELECT COUNT(*)
FROM SM_ROLLBACK_TB
WHERE BillNo = {SqlQuote(salesId)}";
        return ReadIntScalar(sql) > 0;
    }

    /// <summary>
    /// Returns the first column of the first row as trimmed text. No table, no row, NULL, or blank
    /// text all give null, so callers need to handle only one empty case.
    /// </summary>
    private string? ReadSingleString(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
        {
            return null;
        }

        object value = ds.Tables[0].Rows[0][0];
        if (value == DBNull.Value || value == null)
        {
            return null;
        }

        // Empty text after trimming is folded into null, so "  " and a missing value look the same
        // to callers.
        string? text = Convert.ToString(value)?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Unlike TryReadCount, this lets exceptions through, so the calling method's catch decides
    /// whether the failure aborts it.
    /// </summary>
    private int ReadCount(string sql)
    {
        return ReadIntScalar(sql);
    }

    /// <summary>
    /// Turns any exception into 0, so a failed count is indistinguishable from a true zero.
    /// </summary>
    private int TryReadCount(string sql)
    {
        try
        {
            return ReadIntScalar(sql);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Turns any exception into 0, so a failed amount reads as zero with no message.
    /// </summary>
    private double TryReadDouble(string sql)
    {
        try
        {
            return ReadDoubleScalar(sql);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Sums purchase price times quantity over stock rows whose SetQuantity is 1; for example, 4
    /// units at 2.50 add 10.00. A failure gives 0.
    /// </summary>
    private double TryReadStockValue()
    {
        return TryReadDouble(@"SELECT COALESCE(SUM(PurchasePrice * Quantity), 0)
FROM SM_STOCK_TB
WHERE SetQuantity = 1");
    }

    /// <summary>
    /// Counts stock rows whose SetQuantity is 1 and whose quantity is strictly below the reorder
    /// level, so a quantity equal to the level does not count.
    /// </summary>
    private int TryReadLowStockCount()
    {
        return TryReadCount(@"SELECT COUNT(*)
FROM SM_STOCK_TB
WHERE SetQuantity = 1
  AND Quantity < ReorderLevel");
    }

    /// <summary>
    /// Computes the day's profit as net sales minus purchase cost. Example: net sales 1000 and one
    /// item sold 3 times at a purchase price of 200 give a cost of 600 and a profit of 400. Any
    /// failure inside returns 0, the same as a day with no profit.
    /// </summary>
    private double TryReadDailySalesProfit(string salesDate, MiveZo.DS.BillTaxMode billTaxMode)
    {
        try
        {
            string quoted = SqlQuote(salesDate);
            // Only kept bills count, as in the summary's totals: not cancelled, not rolled back.
            string keptBills = @"
  AND COALESCE(s.Status, 1) <> 0
  AND NOT EXISTS (SELECT 1 FROM SM_ROLLBACK_TB r WHERE r.BillNo = s.SalesId)";
            double netTotal = TryReadDouble($@"SELECT COALESCE(SUM(s.NetAmount), 0)
FROM SM_SALES_TB s
WHERE s.SalesDate = {quoted}{keptBills}");

            // Cost of goods comes from the stock details table in GST mode and from the
            // stock table otherwise. Each item's quantity sold is multiplied by every purchase
            // price it has in that table.
            string purchaseQuery = billTaxMode == MiveZo.DS.BillTaxMode.Gst
                ? $@"SELECT SUM(t.Quantity) AS Quantity, d.PurchasePrice AS PurchasePrice
FROM SM_SALES_TRANSACTION_TB t
INNER JOIN SM_SALES_TB s ON s.SalesId = t.SalesId
INNER JOIN SM_POS_STOCK_DETAILS_TB d ON d.ItemId = t.ItemId
WHERE s.SalesDate = {quoted}{keptBills}
GROUP BY t.ItemId, d.PurchasePrice"
                : $@"SELECT SUM(t.Quantity) AS Quantity, st.PurchasePrice AS PurchasePrice
FROM SM_SALES_TRANSACTION_TB t
INNER JOIN SM_SALES_TB s ON s.SalesId = t.SalesId
INNER JOIN SM_STOCK_TB st ON st.ItemId = t.ItemId
WHERE s.SalesDate = {quoted}{keptBills}
GROUP BY t.ItemId, st.PurchasePrice";

            DataSet ds = m_objDatabaseUtils.GetRecords("Result", purchaseQuery);
            double totalPurchase = 0;
            if (ds.Tables.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    totalPurchase += ReadDouble(row, "Quantity") * ReadDouble(row, "PurchasePrice");
                }
            }

            // Profit is net sales minus purchase cost of the kept bills on the date.
            return netTotal - totalPurchase;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Sums GrandTotal under the same kept-bill rules as the daily summary: status not an explicit
    /// 0, and no rollback row. A failure gives 0.
    /// </summary>
    private double TryReadSalesTransactionsGrandTotal(string salesDate)
    {
        return TryReadDouble($@"SELECT COALESCE(SUM(s.GrandTotal), 0)
FROM SM_SALES_TB s
WHERE s.SalesDate = {SqlQuote(salesDate)}
  AND COALESCE(s.Status, 1) <> 0
  AND NOT EXISTS (
    SELECT 1 FROM SM_ROLLBACK_TB r
    WHERE r.BillNo = s.SalesId
  )");
    }

    /// <summary>
    /// The inner join leaves out misc transactions without a matching item; the type comparison
    /// happens in SQL. Any failure gives 0.
    /// </summary>
    private double TryReadMiscAmountTotal(string transactionDate, string miscType)
    {
        try
        {
            string quoted = SqlQuote(transactionDate);
            return ReadDoubleScalar($@"SELECT COALESCE(SUM(t.Amount), 0)
FROM SM_MISC_TRANSACTION_TB t
INNER JOIN SM_MISC_ITEM_TB m ON m.MiscItemId = t.MiscItemId
WHERE t.TransactionDate = {quoted}
  AND m.Type = {SqlQuote(miscType)}");
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads the first cell of the first row as an int. No row, NULL, text such as "12.0", or a
    /// value outside the int range all give 0.
    /// </summary>
    private int ReadIntScalar(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
        {
            return 0;
        }

        object value = ds.Tables[0].Rows[0][0];
        if (value == DBNull.Value || value == null)
        {
            return 0;
        }

        // int.TryParse here uses the current culture and integer styles, so only whole-number text
        // parses.
        return int.TryParse(Convert.ToString(value), out int result) ? result : 0;
    }

    /// <summary>
    /// Reads the first cell of the first row as a double. No row, NULL or unparsable text give 0.
    /// Parsing uses the invariant culture with NumberStyles.Any, so "1234.5" reads as 1234.5.
    /// </summary>
    private double ReadDoubleScalar(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
        {
            return 0;
        }

        object value = ds.Tables[0].Rows[0][0];
        if (value == DBNull.Value || value == null)
        {
            return 0;
        }

        // NumberStyles.Any also accepts a leading sign, exponents, thousands separators and a
        // currency symbol under the invariant culture.
        return double.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.InvariantCulture, out double result)
            ? result
            : 0;
    }

    /// <summary>
    /// Same as ReadDoubleScalar, so exceptions pass through; the Try variant is the one that
    /// swallows them.
    /// </summary>
    private double ReadDouble(string sql)
    {
        return ReadDoubleScalar(sql);
    }

    /// <summary>
    /// A missing column or DBNull gives null; otherwise the value's text, trimmed, which may be
    /// empty.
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
    /// Wraps the value in single quotes and doubles each embedded quote, so a'b becomes 'a''b';
    /// null becomes the empty literal ''.
    /// </summary>
    private static string SqlQuote(string value)
    {
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }

    /// <summary>
    /// A missing column, DBNull or unparsable text gives 0; parsing is invariant and accepts any
    /// number style.
    /// </summary>
    private static double ReadDouble(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
        {
            return 0;
        }

        return double.TryParse(Convert.ToString(row[column]), NumberStyles.Any, CultureInfo.InvariantCulture, out double value)
            ? value
            : 0;
    }

    /// <summary>
    /// A missing column, DBNull, or text that is not a whole number gives 0, so a status stored as
    /// "1.0" reads as 0.
    /// </summary>
    private static int ReadInt(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
        {
            return 0;
        }

        return int.TryParse(Convert.ToString(row[column]), out int value) ? value : 0;
    }

    /// <summary>
    /// When the header and line discounts are both positive and within 0.011 of each other, they
    /// are treated as one discount and the header value is returned. Otherwise the two are added.
    /// Examples: 10.00 and 10.01 give 10.00, 10.00 and 2.00 give 12.00, and 0 and 3 give 3.
    /// </summary>
    private static double CombineSavedDiscount(double headerDiscount, double lineDiscount)
    {
        if (headerDiscount > 0.0001 && lineDiscount > 0.0001
            && Math.Abs(headerDiscount - lineDiscount) <= 0.011)
        {
            return headerDiscount;
        }

        return headerDiscount + lineDiscount;
    }
}
