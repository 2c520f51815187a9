/*
 * Builds GSTR-1 report rows from stored sales and service transactions that fall in a date range,
 * one row per invoice line. ListGstr1LinesByDateRange checks its inputs, then fills one list with
 * sales lines first and service lines second. Both passes share a per-call buyer cache, so each
 * customer's GSTIN and state are looked up once. Each invoice is classed as B2B, B2CL or B2CS from
 * the buyer GSTIN, the shop and buyer states and a value threshold. Its tax is then split into
 * equal CGST and SGST halves or kept whole as IGST.
 */
using MiveZo.BLL;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Services;
using MiveZo.DS.Entities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiveZo.BLL.Reports
{
    public sealed class Gstr1ExportBLL : BLLBase
    {
        /// <summary>
        /// Not read anywhere in this class. The threshold actually applied is the b2ClThreshold
        /// argument, and an invoice total must be strictly greater than it.
        /// </summary>
        public const double DefaultB2ClThreshold = 250000d;

        /// <summary>
        /// Supplies the HSN/SAC code for each service line.
        /// </summary>
        private readonly ServiceTaxBLL serviceTaxBll;

        public Gstr1ExportBLL(ServiceTaxBLL serviceTaxBll)
        {
            this.serviceTaxBll = serviceTaxBll;
        }

        /// <summary>
        /// Returns at most maxResults lines, with sales before services. It returns an empty list
        /// with errorMessage set when the range is reversed, no section is chosen, or any query
        /// throws. Only the date parts of startDate and endDate are compared, so both bounds are
        /// whole days and inclusive.
        /// </summary>
        public IReadOnlyList<Gstr1Line> ListGstr1LinesByDateRange(
            DateTime startDate,
            DateTime endDate,
            string dateFormat,
            string shopState,
            string shopGstin,
            bool includeB2B,
            bool includeB2CL,
            bool includeB2CS,
            double b2ClThreshold,
            int maxResults,
            out string errorMessage)
        {
            errorMessage = null;
            // Times are dropped, so a range from 10:00 to 09:00 on the same day is still valid.
            if (endDate.Date < startDate.Date)
            {
                errorMessage = "End date must be on or after start date.";
                return Array.Empty<Gstr1Line>();
            }

            // With all three flags off, every line would be filtered out. The call stops early
            // with a message instead.
            if (!includeB2B && !includeB2CL && !includeB2CS)
            {
                errorMessage = "Select at least one GSTR-1 section.";
                return Array.Empty<Gstr1Line>();
            }

            try
            {
                List<Gstr1Line> lines = new List<Gstr1Line>();
                // Keyed by trimmed customer id, ignoring case, and shared by both passes. A
                // customer with both sales and service invoices is queried once per call.
                Dictionary<string, (string Gstin, string State, string Name)> buyerCache =
                    new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase);

                // Null or padded inputs become trimmed text. An empty shop state makes every
                // invoice intra-state, because inter-state detection needs both states.
                shopState = shopState?.Trim() ?? "";
                shopGstin = shopGstin?.Trim() ?? "";

                AppendSalesLines(lines, startDate, endDate, dateFormat, shopState, shopGstin,
                    includeB2B, includeB2CL, includeB2CS, b2ClThreshold, buyerCache);
                AppendServiceLines(lines, startDate, endDate, dateFormat, shopState, shopGstin,
                    includeB2B, includeB2CL, includeB2CS, b2ClThreshold, buyerCache);

                // Truncation happens after all lines are built, so every matching invoice is still
                // read. A maxResults of zero or less still yields up to one line; for example, -5
                // becomes Take(1).
                return lines.Take(Math.Max(1, maxResults)).ToList();
            }
            catch (Exception ex)
            {
                // Any failure in either pass discards the lines gathered so far and reports only
                // the exception message.
                errorMessage = ex.Message;
                return Array.Empty<Gstr1Line>();
            }
        }

        /// <summary>
        /// Adds one line per item row of each active, non-cancelled sale that is dated inside the
        /// range and whose section is selected.
        /// </summary>
        private void AppendSalesLines(
            List<Gstr1Line> lines,
            DateTime startDate,
            DateTime endDate,
            string dateFormat,
            string shopState,
            string shopGstin,
            bool includeB2B,
            bool includeB2CL,
            bool includeB2CS,
            double b2ClThreshold,
            Dictionary<string, (string Gstin, string State, string Name)> buyerCache)
        {
            // The date filter is applied in code, not SQL, because SalesDate is text in a
            // configurable format. All sales are read and then filtered by date here.
            string sql =
                "SELECT s.SalesId, s.SalesDate, s.CustomerId, s.GrandTotal, s.Status,\r\n" +
                "       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName\r\n" +
                "FROM SM_SALES_TB s\r\n" +
                "LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = s.CustomerId\r\n" +
                "ORDER BY s.SalesDate ASC, s.SalesId ASC";
            System.Data.DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0)
            {
                return;
            }

            foreach (System.Data.DataRow row in ds.Tables[0].Rows)
            {
                string salesDate = ReadString(row, "SalesDate") ?? "";
                // Rows whose date text does not parse with dateFormat are skipped rather than
                // failing the report.
                if (!BillingBLL.TryParseSalesDate(salesDate, dateFormat, out DateTime parsed))
                {
                    continue;
                }

                // Both ends of the range are inclusive.
                if (parsed.Date < startDate.Date || parsed.Date > endDate.Date)
                {
                    continue;
                }

                string salesId = ReadString(row, "SalesId") ?? "";
                // Status 0 excludes the sale; a NULL Status counts as active, as in the SQL paths.
                if (ReadString(row, "Status") != null && ReadInt(row, "Status") == 0)
                {
                    continue;
                }

                // A sale whose id appears as a BillNo in the rollback table is left out even when
                // its Status is active.
                if (IsCancelledSale(salesId))
                {
                    continue;
                }

                string customerId = ReadString(row, "CustomerId") ?? "";
                string customerName = ReadString(row, "CustomerName") ?? "";
                (string buyerGstin, string buyerState, string buyerName) = ResolveBuyer(customerId, customerName, buyerCache);
                double invoiceTotal = ReadDouble(row, "GrandTotal");
                // Both states must be known and IsInsideState must report false. A missing buyer
                // or shop state treats the supply as intra-state, so it gets CGST/SGST and can
                // never be B2CL.
                bool isInterState = !string.IsNullOrWhiteSpace(shopState)
                    && !string.IsNullOrWhiteSpace(buyerState)
                    && !GstSupplyTax.IsInsideState(shopState, buyerState);
                // The comparison is strictly greater. With a threshold of 250000, an inter-state
                // total of 250000 stays B2CS while 250000.01 becomes B2CL. A buyer GSTIN makes
                // either one B2B.
                bool isB2CLInvoice = isInterState && invoiceTotal > b2ClThreshold;
                string section = ClassifySection(buyerGstin, isInterState, isB2CLInvoice);

                // This check runs before the detail query, so invoices in unselected sections cost
                // no item lookups.
                if (!ShouldIncludeSection(section, includeB2B, includeB2CL, includeB2CS))
                {
                    continue;
                }

                string detailSql =
                    "SELECT ItemId, ItemName, Price, Quantity, Discount, TotalPrice, TaxRate, TotalTax, Reserved1\r\n" +
                    "FROM SM_SALES_TRANSACTION_TB\r\n" +
                    "WHERE SalesId = " + SqlQuote(salesId);
                System.Data.DataSet detailDs = m_objDatabaseUtils.GetRecords("Result", detailSql);
                if (detailDs.Tables.Count == 0)
                {
                    continue;
                }

                // An invoice with no item rows contributes nothing to the report.
                foreach (System.Data.DataRow detail in detailDs.Tables[0].Rows)
                {
                    // The line's stored TotalPrice is its taxable value in both tax modes.
                    double taxable = ReadDouble(detail, "TotalPrice");
                    double taxRate = ReadDouble(detail, "TaxRate");
                    double taxAmount = ReadDouble(detail, "TotalTax");
                    string itemId = ReadString(detail, "ItemId") ?? "";
                    // Every line of an invoice carries the invoice's grand total.
                    double invoiceValue = invoiceTotal;

                    // Place of supply falls back to the shop state when the buyer state is blank.
                    // For an intra-state line, TotalTax 180 gives CGST 90 and SGST 90; an
                    // inter-state line puts all 180 in IGST. A blank customer name is shown as
                    // Walk-in.
                    lines.Add(new Gstr1Line
                    {
                        Section = section,
                        BuyerGstin = buyerGstin,
                        BuyerName = string.IsNullOrWhiteSpace(buyerName) ? "Walk-in" : buyerName,
                        InvoiceNo = salesId,
                        InvoiceDate = salesDate,
                        InvoiceValue = invoiceValue,
                        PlaceOfSupply = FormatPlaceOfSupply(string.IsNullOrWhiteSpace(buyerState) ? shopState : buyerState),
                        ShopGstin = shopGstin,
                        HsnOrSac = ResolveHsnCode(itemId),
                        TaxRate = taxRate,
                        TaxableValue = taxable,
                        CessAmount = ReadDouble(detail, "Reserved1"),
                        CgstAmount = isInterState ? 0d : taxAmount / 2d,
                        SgstAmount = isInterState ? 0d : taxAmount / 2d,
                        IgstAmount = isInterState ? taxAmount : 0d
                    });
                }
            }
        }

        /// <summary>
        /// Mirrors the sales pass for service transactions, but has no rollback-table check. The
        /// taxable value comes from Amount, or is rebuilt from Quantity and Rate.
        /// </summary>
        private void AppendServiceLines(
            List<Gstr1Line> lines,
            DateTime startDate,
            DateTime endDate,
            string dateFormat,
            string shopState,
            string shopGstin,
            bool includeB2B,
            bool includeB2CL,
            bool includeB2CS,
            double b2ClThreshold,
            Dictionary<string, (string Gstin, string State, string Name)> buyerCache)
        {
            // Status 2 is excluded in SQL; a null Status counts as 0 and is kept. As with sales,
            // all remaining rows are read and filtered by date here.
            string sql =
                "SELECT t.TransactionId, t.TransactionDate, t.CustomerID, t.GrandTotal,\r\n" +
                "       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName\r\n" +
                "FROM SM_TRANSACTION_TB t\r\n" +
                "LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = t.CustomerID\r\n" +
                "WHERE COALESCE(t.Status, 0) <> 2\r\n" +
                "ORDER BY t.TransactionDate ASC, t.TransactionId ASC";
            System.Data.DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0)
            {
                return;
            }

            foreach (System.Data.DataRow row in ds.Tables[0].Rows)
            {
                string transactionDate = ReadString(row, "TransactionDate") ?? "";
                // Uses the same parsing rule as sales, so service dates must follow the same
                // configured format.
                if (!BillingBLL.TryParseSalesDate(transactionDate, dateFormat, out DateTime parsed))
                {
                    continue;
                }

                if (parsed.Date < startDate.Date || parsed.Date > endDate.Date)
                {
                    continue;
                }

                string transactionId = ReadString(row, "TransactionId") ?? "";
                string customerId = ReadString(row, "CustomerID") ?? "";
                string customerName = ReadString(row, "CustomerName") ?? "";
                (string buyerGstin, string buyerState, string buyerName) = ResolveBuyer(customerId, customerName, buyerCache);
                double invoiceTotal = ReadDouble(row, "GrandTotal");
                bool isInterState = !string.IsNullOrWhiteSpace(shopState)
                    && !string.IsNullOrWhiteSpace(buyerState)
                    && !GstSupplyTax.IsInsideState(shopState, buyerState);
                bool isB2CLInvoice = isInterState && invoiceTotal > b2ClThreshold;
                string section = ClassifySection(buyerGstin, isInterState, isB2CLInvoice);

                if (!ShouldIncludeSection(section, includeB2B, includeB2CL, includeB2CS))
                {
                    continue;
                }

                string detailSql =
                    "SELECT ServiceTypeID, Quantity, Rate, Amount, TaxRate, TotalTax\r\n" +
                    "FROM SM_TRANSACTION_SERVICE_TB\r\n" +
                    "WHERE TransactionID = " + SqlQuote(transactionId);
                System.Data.DataSet detailDs = m_objDatabaseUtils.GetRecords("Result", detailSql);
                if (detailDs.Tables.Count == 0)
                {
                    continue;
                }

                foreach (System.Data.DataRow detail in detailDs.Tables[0].Rows)
                {
                    double qty = ReadDouble(detail, "Quantity");
                    double rate = ReadDouble(detail, "Rate");
                    double taxable = ReadDouble(detail, "Amount");
                    // A zero or negative Amount is rebuilt as Quantity times Rate, floored at
                    // zero. Amount 0, Quantity 2, Rate 150 gives 300; Quantity 2, Rate -10 gives
                    // 0.
                    if (taxable <= 0d)
                    {
                        taxable = Math.Max(0d, qty * rate);
                    }

                    double taxRate = ReadDouble(detail, "TaxRate");
                    double taxAmount = ReadDouble(detail, "TotalTax");
                    string serviceId = ReadString(detail, "ServiceTypeID") ?? "";
                    double invoiceValue = invoiceTotal;

                    // Unlike sales lines, no cess is read here, and the HSN/SAC comes from
                    // serviceTaxBll by ServiceTypeID.
                    lines.Add(new Gstr1Line
                    {
                        Section = section,
                        BuyerGstin = buyerGstin,
                        BuyerName = string.IsNullOrWhiteSpace(buyerName) ? "Walk-in" : buyerName,
                        InvoiceNo = transactionId,
                        InvoiceDate = transactionDate,
                        InvoiceValue = invoiceValue,
                        PlaceOfSupply = FormatPlaceOfSupply(string.IsNullOrWhiteSpace(buyerState) ? shopState : buyerState),
                        ShopGstin = shopGstin,
                        HsnOrSac = serviceTaxBll.GetServiceHsnCode(serviceId),
                        TaxRate = taxRate,
                        TaxableValue = taxable,
                        CgstAmount = isInterState ? 0d : taxAmount / 2d,
                        SgstAmount = isInterState ? 0d : taxAmount / 2d,
                        IgstAmount = isInterState ? taxAmount : 0d
                    });
                }
            }
        }

        /// <summary>
        /// The GSTIN is checked first. Any non-blank value other than "---" (compared ignoring
        /// case) makes the invoice B2B regardless of state or value. Otherwise B2CL needs an
        /// inter-state, over-threshold invoice, and everything else falls to B2CS.
        /// </summary>
        private static string ClassifySection(string buyerGstin, bool isInterState, bool isB2Cl)
        {
            if (!string.IsNullOrWhiteSpace(buyerGstin) && !string.Equals(buyerGstin, "---", StringComparison.OrdinalIgnoreCase))
            {
                return "B2B";
            }

            if (isInterState && isB2Cl)
            {
                return "B2CL";
            }

            return "B2CS";
        }

        /// <summary>
        /// Maps a section name to its include flag; any unknown name is excluded.
        /// </summary>
        private static bool ShouldIncludeSection(string section, bool includeB2B, bool includeB2CL, bool includeB2CS)
        {
            return section switch
            {
                "B2B" => includeB2B,
                "B2CL" => includeB2CL,
                "B2CS" => includeB2CS,
                _ => false
            };
        }

        /// <summary>
        /// Returns the buyer's GSTIN and state together with the name passed in. A blank id yields
        /// empty GSTIN and state without touching the cache. Query failures are swallowed, so the
        /// buyer is treated as having no GSTIN and no state, and that empty result stays cached for
        /// the rest of the call. A cached entry keeps the name from the first row seen for that id.
        /// </summary>
        private (string Gstin, string State, string Name) ResolveBuyer(
            string customerId,
            string customerName,
            Dictionary<string, (string Gstin, string State, string Name)> cache)
        {
            // Callers always pass non-null text. Trimming first makes " C1 " and "C1" share one
            // cache entry.
            customerId = customerId.Trim();
            if (string.IsNullOrWhiteSpace(customerId))
            {
                return ("", "", customerName);
            }

            if (cache.TryGetValue(customerId, out (string Gstin, string State, string Name) cached))
            {
                return cached;
            }

            string buyerGstin = "";
            string buyerState = "";
            try
            {
                string custSql =
                    "SELECT Reserved1, Reserved2\r\n" +
                    "FROM SM_POS_CUSTOMER_TB\r\n" +
                    "WHERE CustomerId = " + SqlQuote(customerId) + "\r\n" +
                    "LIMIT 1";
                System.Data.DataSet ds = m_objDatabaseUtils.GetRecords("Result", custSql);
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    System.Data.DataRow row = ds.Tables[0].Rows[0];
                    // Reserved1 is read as the GSTIN and Reserved2 as the state field. Blank GSTIN
                    // text becomes empty, so ClassifySection sees no registration.
                    string gstin = ReadString(row, "Reserved1") ?? "";
                    buyerGstin = string.IsNullOrWhiteSpace(gstin) ? "" : gstin.Trim();
                    buyerState = ParseCustomerState(ReadString(row, "Reserved2"));
                }
            }
            catch
            {
            }

            (string, string, string) result = (buyerGstin, buyerState, customerName);
            cache[customerId] = result;
            return result;
        }

        /// <summary>
        /// Accepts either a tagged value or plain text. "&lt;CustomerState&gt; Goa
        /// &lt;/CustomerState&gt;" gives "Goa" and "Goa|extra" gives "Goa". Tagged text without a
        /// CustomerState element gives empty.
        /// </summary>
        private static string ParseCustomerState(string reserved2)
        {
            if (string.IsNullOrWhiteSpace(reserved2))
            {
                return "";
            }

            // The lazy match takes the first element only and ignores case.
            Match stateMatch = Regex.Match(reserved2, @"<CustomerState>(.*?)</CustomerState>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (stateMatch.Success)
            {
                return stateMatch.Groups[1].Value.Trim();
            }

            // Any other markup is not treated as a state name.
            if (reserved2.Contains('<'))
            {
                return "";
            }

            string[] parts = reserved2.Split('|');
            if (parts.Length == 0)
            {
                return reserved2.Trim();
            }

            return parts[0].Trim();
        }

        /// <summary>
        /// A sale counts as cancelled when any rollback row has its trimmed id as BillNo.
        /// </summary>
        private bool IsCancelledSale(string salesId)
        {
            string sql =
                "SELECT BillNo FROM SM_ROLLBACK_TB WHERE BillNo = " + SqlQuote(salesId.Trim()) + " LIMIT 1";
            string value = ReadSingleString(sql);
            return !string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Reads the item's HSN code from Reserved1 of the stock details table. A blank id and a
        /// missing item both give empty text.
        /// </summary>
        private string ResolveHsnCode(string itemId)
        {
            itemId = itemId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return "";
            }

            string sql =
                "SELECT COALESCE(Reserved1, '') AS HSNCode\r\n" +
                "FROM SM_POS_STOCK_DETAILS_TB\r\n" +
                "WHERE ItemId = " + SqlQuote(itemId) + "\r\n" +
                "LIMIT 1";
            return ReadSingleString(sql) ?? "";
        }

        /// <summary>
        /// Prefixes the state with its code when a state info row marked GST has a non-blank code,
        /// so state "StateA" with code "99" gives "99-StateA". Otherwise the bare state name is
        /// returned, and a blank state gives empty.
        /// </summary>
        private string FormatPlaceOfSupply(string state)
        {
            state = state?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(state))
            {
                return "";
            }

            string sql =
                "SELECT COALESCE(Reserved2, '') AS StateCode\r\n" +
                "FROM SM_POS_STATE_INFO_TB\r\n" +
                "WHERE StateName = " + SqlQuote(state) + "\r\n" +
                "  AND COALESCE(Reserved1, '') = 'GST'\r\n" +
                "LIMIT 1";
            string code = ReadSingleString(sql);
            if (!string.IsNullOrWhiteSpace(code))
            {
                return code + "-" + state;
            }

            return state;
        }

        /// <summary>
        /// Returns the first column of the first row as trimmed text. It returns null when there is
        /// no row, the value is NULL, or the text trims to empty, so callers can test with
        /// IsNullOrWhiteSpace or ?? alone.
        /// </summary>
        private string ReadSingleString(string sql)
        {
            System.Data.DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object raw = ds.Tables[0].Rows[0][0];
            if (raw == DBNull.Value || raw == null)
            {
                return null;
            }

            string text = Convert.ToString(raw)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Absent columns, NULLs and whitespace-only values all come back as null, which is why
        /// callers add ?? "".
        /// </summary>
        private static string ReadString(System.Data.DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            string text = Convert.ToString(row[column])?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Absent, NULL or unparsable values count as zero. NumberStyles.Any with the invariant
        /// culture reads "1,234.50" as 1234.5, but a decimal comma such as "12,5" reads as 125.
        /// </summary>
        private static double ReadDouble(System.Data.DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0d;
            }

            return double.TryParse(Convert.ToString(row[column]), NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed)
                ? parsed
                : 0d;
        }

        /// <summary>
        /// Only plain integer text parses. "1.0" gives 0, so a sale whose Status holds that text is
        /// skipped by the sales pass.
        /// </summary>
        private static int ReadInt(System.Data.DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return int.TryParse(Convert.ToString(row[column]), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : 0;
        }

        /// <summary>
        /// Wraps text in single quotes and doubles any embedded quote, so it's becomes 'it''s'.
        /// Null becomes ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
