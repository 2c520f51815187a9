/*
 * Handles supplier purchases: numbering them, pricing lines, saving them, reading them back as
 * receipts or summaries, and cancelling a whole purchase or single lines. Each write builds a list
 * of SQL statements, with text values escaped by SqlQuote or SqlLikeContains, and hands the list
 * to the inherited m_objDatabaseUtils.ExecuteInTransaction in one call. One save or cancel
 * therefore carries the header, lines, stock, supplier balance and shop cash changes together.
 * Reads go through GetRecords and the ReadString, ReadDouble and ReadInt helpers, which turn
 * missing, null or unparsable cells into null or zero. Cancel status is not read from the header
 * but worked out by IsPurchaseCancelled, which receipts and every summary row call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Products;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Purchases
{
    /// <summary>
    /// Every query goes through m_objDatabaseUtils, inherited from BLLBase, as SQL text that this
    /// class builds.
    /// </summary>
    public sealed class PurchaseBLL : BLLBase
    {
        /// <summary>
        /// Looks up the product when a line is priced, and reads TrackQuantity when a cancelled
        /// line decides whether stock changes.
        /// </summary>
        private readonly ProductsBLL productsBll;
        /// <summary>
        /// Supplies per-item tax rates and stock details: the purchase tax rate, the inclusive and
        /// exclusive prices, and the HSN code shown on receipts.
        /// </summary>
        private readonly PosTaxBLL posTaxBll;
        /// <summary>
        /// Gives the combined tax percent when an item has no purchase tax rate of its own, and the
        /// date parser used by the date-range listing.
        /// </summary>
        private readonly BillingBLL billingBll;

        public PurchaseBLL(ProductsBLL productsBll, PosTaxBLL posTaxBll, BillingBLL billingBll)
        {
            this.productsBll = productsBll;
            this.posTaxBll = posTaxBll;
            this.billingBll = billingBll;
        }

        /// <summary>
        /// Starts counting from the number of purchase rows and steps up until an id is free. For
        /// example, prefix "PU" with 5 rows and PU6 already taken gives PU7, after one database
        /// probe per candidate.
        /// </summary>
        public string GenerateNextPurchaseId(string purchasePrefix)
        {
            // A null or blank prefix becomes empty, so ids are then plain numbers such as "6".
            purchasePrefix = purchasePrefix?.Trim() ?? "";
            int counter = 0;
            // If the count comes back empty or not numeric, counting starts from 0, so the first
            // candidate tried is prefix + "1".
            counter = int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_POS_PURCHASE_TB"), out int c) ? c : 0;

            string candidate;
            do
            {
                counter++;
                candidate = $"{purchasePrefix}{counter}";
            } while (PurchaseIdExists(candidate));

            return candidate;
        }

        /// <summary>
        /// Matches the trimmed id exactly. Any non-blank value returned counts as a hit.
        /// </summary>
        public bool PurchaseIdExists(string purchaseId)
        {
            string existing = ReadSingleString(
                $"SELECT PurchaseId FROM SM_POS_PURCHASE_TB WHERE PurchaseId = {SqlQuote(purchaseId.Trim())}");
            return !string.IsNullOrWhiteSpace(existing);
        }

        /// <summary>
        /// Builds a one-unit purchase line from free text. It tries an exact product lookup first,
        /// then takes the first search match. Tax rate and unit price are then set by the same
        /// rules ApplyPurchaseLinePricing uses. It returns null with errorMessage set when the text
        /// is blank or no product resolves.
        /// </summary>
        public PurchaseLineItem ResolveProductLine(
            string searchText,
            BillTaxMode billTaxMode,
            bool isInsideStateSupply,
            bool includeTax,
            bool enablePurchaseTax,
            out string errorMessage)
        {
            errorMessage = null;
            // Trimming first means input made only of spaces is rejected by the emptiness check
            // below.
            searchText = searchText.Trim();
            if (string.IsNullOrEmpty(searchText))
            {
                errorMessage = "Enter an item ID or name to search.";
                return null;
            }

            // The exact lookup comes first, so an id that also appears inside other names still
            // resolves to its own product.
            StockItem product = productsBll.GetProduct(searchText, out errorMessage);
            if (product == null)
            {
                // The fallback reuses errorMessage, so a message from the failed exact lookup may
                // be replaced by the search's own message.
                IReadOnlyList<ProductListItem> matches = productsBll.SearchProducts(searchText, null, 1, out errorMessage);
                product = matches.Count > 0
                    ? productsBll.GetProduct(matches[0].ItemId, out errorMessage)
                    : null;
            }

            if (product == null)
            {
                // Keeps any message set by the lookups and falls back to a generic text only when
                // they left none.
                errorMessage ??= "Product not found.";
                return null;
            }

            string taxError;
            // Errors from both tax lookups land in taxError and do not stop pricing. A null
            // details value just sends the code down the fallback branches below.
            IReadOnlyList<ItemTaxRate> taxRates = posTaxBll.GetItemTaxRates(product.ItemId, out taxError);
            PosStockDetails details = posTaxBll.GetPosStockDetails(product.ItemId, out taxError);
            double taxRate = 0;
            // With purchase tax off, the rate stays 0. With it on, a positive PurchaseTaxRate on
            // the stock details wins, else BillingBLL combines the item's rates for the bill's tax
            // mode and supply state.
            if (enablePurchaseTax)
            {
                taxRate = details != null && details.PurchaseTaxRate > 0
                    ? details.PurchaseTaxRate
                    : billingBll.ResolveCombinedTaxPercent(product, taxRates, billTaxMode, isInsideStateSupply, false);
            }

            // New lines start at quantity 1. TaxType is 0 for tax-inclusive entry and 1 for
            // exclusive entry, and TaxPercent carries the same rate used to derive UnitPrice.
            return new PurchaseLineItem
            {
                ItemId = product.ItemId,
                ItemName = product.ItemName,
                Qty = 1m,
                UnitPrice = ResolvePurchaseUnitPrice(product, details, includeTax, enablePurchaseTax, taxRate),
                TaxPercent = (decimal)taxRate,
                TaxType = includeTax ? 0 : 1,
                TrackQuantity = product.TrackQuantity
            };
        }

        /// <summary>
        /// Re-prices an existing line when the product or tax settings change, using the same rate
        /// choice as ResolveProductLine. Quantity, id and name are left alone.
        /// </summary>
        public void ApplyPurchaseLinePricing(
            PurchaseLineItem line,
            StockItem product,
            BillTaxMode billTaxMode,
            bool isInsideStateSupply,
            bool includeTax,
            bool enablePurchaseTax)
        {
            string taxError;
            IReadOnlyList<ItemTaxRate> taxRates = posTaxBll.GetItemTaxRates(product.ItemId, out taxError);
            PosStockDetails details = posTaxBll.GetPosStockDetails(product.ItemId, out taxError);
            double taxRate = 0;
            if (enablePurchaseTax)
            {
                taxRate = details != null && details.PurchaseTaxRate > 0
                    ? details.PurchaseTaxRate
                    : billingBll.ResolveCombinedTaxPercent(product, taxRates, billTaxMode, isInsideStateSupply, false);
            }

            // Only TaxType, UnitPrice and TaxPercent are overwritten, so edited quantities and
            // batch data survive a re-price.
            line.TaxType = includeTax ? 0 : 1;
            line.UnitPrice = ResolvePurchaseUnitPrice(product, details, includeTax, enablePurchaseTax, taxRate);
            line.TaxPercent = (decimal)taxRate;
        }

        /// <summary>
        /// Picks the unit price to show for a line. With purchase tax off, it is the product's raw
        /// purchase price. For exclusive entry, it is the tax-stripped price. For inclusive entry,
        /// it prefers the stock details' TotalPrice and falls back to the raw purchase price.
        /// </summary>
        private static decimal ResolvePurchaseUnitPrice(
            StockItem product,
            PosStockDetails details,
            bool includeTax,
            bool enablePurchaseTax,
            double taxPercent)
        {
            if (!enablePurchaseTax)
            {
                return (decimal)product.PurchasePrice;
            }

            decimal exclusivePrice = ResolveAdjustedExclusivePurchasePrice(product, details, taxPercent);
            if (!includeTax)
            {
                return exclusivePrice;
            }

            // Inclusive entry takes details.TotalPrice only when it is positive; zero or missing
            // details fall through to the product price.
            if (details != null && details.TotalPrice > 0)
            {
                return (decimal)details.TotalPrice;
            }

            return (decimal)product.PurchasePrice;
        }

        /// <summary>
        /// Derives a tax-exclusive unit price from the product's purchase price. A positive stored
        /// exclusive price is used only when it is lower than the base price; otherwise tax is
        /// divided out and rounded to 2 places.
        /// </summary>
        private static decimal ResolveAdjustedExclusivePurchasePrice(
            StockItem product,
            PosStockDetails details,
            double taxPercent)
        {
            decimal basePrice = (decimal)product.PurchasePrice;
            // A zero or negative purchase price yields 0 whatever the tax rate.
            if (basePrice <= 0)
            {
                return 0;
            }

            // With no tax there is nothing to strip, so the base price is already exclusive.
            if (taxPercent <= 0)
            {
                return basePrice;
            }

            // Example with base 118: stored exclusive 95 is below 118 and is returned, while a
            // stored 120 is ignored and the division below runs.
            if (details != null && details.PurchasePrice > 0)
            {
                decimal detailsExclusive = (decimal)details.PurchasePrice;
                if (detailsExclusive < basePrice)
                {
                    return detailsExclusive;
                }
            }

            // With base 118 and 18 percent: 118 / 1.18 = 100.00. With base 10 and 18 percent:
            // 8.4745... rounds to 8.47.
            return Math.Round(basePrice / (1 + ((decimal)taxPercent / 100)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Validates the request, then queues these statements: the header insert, one insert per
        /// line, stock increments for tracked items, the supplier balance update, a reverse-charge
        /// GST row, and the shop cash change. All of them go in a single ExecuteInTransaction call.
        /// </summary>
        public SavePurchaseResult SavePurchase(PurchaseSaveRequest request)
        {
            // Checks run in this order, and the first failure returns: id present, at least one
            // line, id unused, then each line.
            if (string.IsNullOrWhiteSpace(request.PurchaseId))
            {
                return SavePurchaseResult.Fail("Purchase number is required.");
            }

            if (request.Lines.Count == 0)
            {
                return SavePurchaseResult.Fail("Add at least one item.");
            }

            // Uniqueness is checked before any statement is built, so a duplicate id never reaches
            // the insert.
            if (PurchaseIdExists(request.PurchaseId))
            {
                return SavePurchaseResult.Fail("Purchase number already exists.");
            }

            // The loop stops at the first line with no item id or with a quantity of zero or less,
            // and names that line's item in the message.
            foreach (PurchaseLineDraft line in request.Lines)
            {
                if (string.IsNullOrWhiteSpace(line.ItemId))
                {
                    return SavePurchaseResult.Fail("Each line must reference a product.");
                }

                if (line.Qty <= 0)
                {
                    return SavePurchaseResult.Fail($"Invalid quantity for {line.ItemName}.");
                }
            }

            // The cess amount is stored as invariant text in the header's Reserved1 column, so
            // "12.5" is written with a dot whatever the machine culture.
            string cessAmountText = request.CessAmount.ToString(CultureInfo.InvariantCulture);
            // FormattableString.Invariant formats the numeric holes with a dot decimal separator,
            // so amounts such as 1234.5 stay valid SQL under any culture.
            var queries = new List<string>
            {
                FormattableString.Invariant($@"INSERT INTO SM_POS_PURCHASE_TB
  (PurchaseId, PurchaseDate, SupplierId, SupplierName, SupplierAddress,
   PurchaseAmount, PurchaseTaxAmount, DiscountAmount, HandlingCharge, TotalPrice, UserName, Reserved1)
VALUES (
  {SqlQuote(request.PurchaseId)}, {SqlQuote(request.PurchaseDate)}, {SqlQuote(request.SupplierId)},
  {SqlQuote(request.SupplierName)}, {SqlQuote(request.SupplierAddress)},
  {request.PurchaseAmount}, {request.PurchaseTaxAmount}, {request.DiscountAmount},
  {request.HandlingCharge}, {request.TotalPrice}, {SqlQuote(request.UserName)}, {SqlQuote(cessAmountText)}
)")
            };

            foreach (PurchaseLineDraft line in request.Lines)
            {
                // Every line is written with Status 'Open'. IsPurchaseCancelled and the cancel
                // path treat any status other than 'Cancel' as still active.
                queries.Add(FormattableString.Invariant($@"INSERT INTO SM_POS_PURCHASE_TRANSACTION_TB
  (SlNo, PurchaseId, ItemId, ItemName, Qty, UnitPrice, TaxRate, TaxAmount, TotalPrice, BatchNo, ItemPrice, Status)
VALUES (
  {line.SlNo}, {SqlQuote(request.PurchaseId)}, {SqlQuote(line.ItemId)}, {SqlQuote(line.ItemName)},
  {line.Qty}, {line.UnitPrice}, {line.TaxRate}, {line.TaxAmount}, {line.TotalPrice},
  {SqlQuote(line.BatchNo)}, {line.ItemPrice}, 'Open'
)"));

                // Update stock quantity
                if (line.TrackQuantity)
                {
                    // This string is a plain interpolation, not Invariant, so the quantity is
                    // formatted explicitly. Only stock rows whose SetQuantity is 1 change.
                    queries.Add($@"UPDATE SM_STOCK_TB
SET Quantity = Quantity + {line.Qty.ToString(CultureInfo.InvariantCulture)}
WHERE ItemId = {SqlQuote(line.ItemId)} AND SetQuantity = 1");
                }
            }

            // Update supplier outstanding balance
            if (!string.IsNullOrWhiteSpace(request.SupplierId))
            {
                // The new balance adds the unpaid part of this purchase. For example, a current
                // balance of 500, a total of 100 and 40 paid give 560, written back as invariant
                // text.
                double newSupplierBalance = request.SupplierCurrentBalance + request.TotalPrice - request.AmountPaid;
                string balanceText = newSupplierBalance.ToString(CultureInfo.InvariantCulture);
                queries.Add($@"UPDATE SM_POS_SUPPLIER_INFO_TB
SET Reserved1 = {SqlQuote(balanceText)}
WHERE RegNo = {SqlQuote(request.SupplierId.Trim())}");
            }

            // When a supplier is set but has no GSTIN, a ReverseCharge 'Yes' row keyed by the
            // purchase id is queued.
            if (string.IsNullOrWhiteSpace(request.SupplierGstin) && !string.IsNullOrWhiteSpace(request.SupplierId))
            {
                queries.Add($@"INSERT INTO SM_POS_PURCHASE_DETAILS_GST_TB (BillNo, ReverseCharge)
VALUES ({SqlQuote(request.PurchaseId)}, 'Yes')");
            }

            // Only the amount paid leaves shop cash: 40 paid on a total of 100 drops it by 40, and a
            // credit purchase (0 paid) leaves it unchanged.
            if (Math.Abs(request.AmountPaid) > 0.0001)
            {
                // The delta is negative, so paying 40 adds -40 to the current balance.
                queries.Add(BuildAdjustShopBalanceQuery(-request.AmountPaid));
            }

            // On failure, the database utility's own message is returned when it has one, else a
            // generic text.
            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                string error = m_objDatabaseUtils.GetErrorMessage();
                return SavePurchaseResult.Fail(string.IsNullOrWhiteSpace(error) ? "Failed to save purchase." : error);
            }

            return SavePurchaseResult.Ok(request.PurchaseId);
        }

        /// <summary>
        /// Rebuilds a purchase as a receipt snapshot. It reads the header, the supplier's phone and
        /// state, the lines in SlNo order, each line's HSN code and the derived cancel flag. The
        /// supplier fills the snapshot's customer fields. A missing header or a purchase with no
        /// lines returns null with a message, and any exception becomes errorMessage.
        /// </summary>
        public PosReceiptSnapshot GetPurchaseReceipt(string purchaseId, out string errorMessage)
        {
            errorMessage = null;
            purchaseId = purchaseId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                errorMessage = "Enter a purchase number.";
                return null;
            }

            try
            {
                string headerSql = $@"SELECT PurchaseId, PurchaseDate, SupplierId, SupplierName, SupplierAddress,
       PurchaseAmount, PurchaseTaxAmount, DiscountAmount, HandlingCharge,
       TotalPrice, UserName, Reserved1
FROM SM_POS_PURCHASE_TB
WHERE PurchaseId = {SqlQuote(purchaseId)}
LIMIT 1";

                DataSet headerSet = m_objDatabaseUtils.GetRecords("Result", headerSql);
                if (headerSet.Tables.Count == 0 || headerSet.Tables[0].Rows.Count == 0)
                {
                    errorMessage = "Purchase not found.";
                    return null;
                }

                DataRow row = headerSet.Tables[0].Rows[0];
                string supplierId = ReadString(row, "SupplierId") ?? "";
                string supplierState = "";
                string supplierPhone = "";
                // Supplier details are looked up only when the header has a supplier id. The LEFT
                // JOIN keeps the phone even without an additional-info row, and COALESCE turns
                // missing values into empty text.
                if (!string.IsNullOrWhiteSpace(supplierId))
                {
                    string supplierSql = $@"SELECT COALESCE(s.Phone, '') AS Phone,
       COALESCE(a.State, '') AS SupplierState
FROM SM_POS_SUPPLIER_INFO_TB s
LEFT JOIN SM_POS_SUPPLIER_ADDITIONAL_INFO_TB a ON a.SupplierId = s.RegNo
WHERE s.RegNo = {SqlQuote(supplierId)}
LIMIT 1";

                    DataSet supplierSet = m_objDatabaseUtils.GetRecords("Result", supplierSql);
                    if (supplierSet.Tables.Count > 0 && supplierSet.Tables[0].Rows.Count > 0)
                    {
                        DataRow supplierRow = supplierSet.Tables[0].Rows[0];
                        supplierPhone = ReadString(supplierRow, "Phone") ?? "";
                        supplierState = ReadString(supplierRow, "SupplierState") ?? "";
                    }
                }

                var lines = new List<PosReceiptLineSnapshot>();
                // UnitPrice is selected a second time as Price, so the receipt's Price field reads
                // the stored unit price.
                string lineSql = $@"SELECT ItemId, ItemName, UnitPrice, Qty, UnitPrice AS Price, TotalPrice, TaxRate, TaxAmount
FROM SM_POS_PURCHASE_TRANSACTION_TB
WHERE PurchaseId = {SqlQuote(purchaseId)}
ORDER BY SlNo";

                DataSet lineSet = m_objDatabaseUtils.GetRecords("Result", lineSql);
                if (lineSet.Tables.Count > 0)
                {
                    foreach (DataRow lineRow in lineSet.Tables[0].Rows)
                    {
                        string itemId = ReadString(lineRow, "ItemId") ?? "";
                        // Each line costs one extra stock-details query for its HSN code. The
                        // receipt's line total is net of tax: a stored total of 118 with 18 tax
                        // shows 100.00.
                        lines.Add(new PosReceiptLineSnapshot
                        {
                            ItemId = itemId,
                            ItemName = ReadString(lineRow, "ItemName") ?? "",
                            HsnOrSac = ResolveHsnCode(itemId),
                            Price = ReadDouble(lineRow, "Price"),
                            Quantity = ReadDouble(lineRow, "Qty"),
                            Unit = "Pcs",
                            TotalPrice = Math.Round(ReadDouble(lineRow, "TotalPrice") - ReadDouble(lineRow, "TaxAmount"), 2, MidpointRounding.AwayFromZero),
                            TaxRate = ReadDouble(lineRow, "TaxRate"),
                            TotalTax = ReadDouble(lineRow, "TaxAmount")
                        });
                    }
                }

                // A header with no line rows is reported as an error rather than returned as an
                // empty receipt.
                if (lines.Count == 0)
                {
                    errorMessage = "Purchase has no line items.";
                    return null;
                }

                double purchaseAmount = ReadDouble(row, "PurchaseAmount");
                double purchaseTax = ReadDouble(row, "PurchaseTaxAmount");
                double discountAmount = ReadDouble(row, "DiscountAmount");
                double handlingCharge = ReadDouble(row, "HandlingCharge");
                double totalPrice = ReadDouble(row, "TotalPrice");

                // Runs up to three more queries to decide whether the receipt is flagged as
                // cancelled.
                bool isPurchaseCancelled = IsPurchaseCancelled(purchaseId);

                // NetAmount is the gross purchase amount minus the discount. For example, 500 with
                // 20 off gives 480, and the stored TotalPrice stays the grand total.
                return new PosReceiptSnapshot
                {
                    DocumentNo = ReadString(row, "PurchaseId") ?? purchaseId,
                    DocumentDate = ReadString(row, "PurchaseDate") ?? "",
                    DocumentTitle = "PURCHASE INVOICE",
                    CustomerId = supplierId,
                    CustomerName = ReadString(row, "SupplierName") ?? "",
                    CustomerPhone = supplierPhone,
                    CustomerState = supplierState,
                    PaymentType = "",
                    SalesPerson = ReadString(row, "UserName") ?? "",
                    ReceiptType = "Basic Receipt",
                    GrossAmount = purchaseAmount,
                    DiscountAmount = discountAmount,
                    NetAmount = purchaseAmount - discountAmount,
                    TaxAmount = purchaseTax,
                    HandlingCharges = handlingCharge,
                    GrandTotal = totalPrice,
                    IsCancelled = isPurchaseCancelled,
                    Lines = lines
                };
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Exact-id lookup, capped at one match. It returns null with a message when the id is
        /// blank or not found.
        /// </summary>
        public PurchaseBillSummary GetPurchaseBillSummary(string purchaseId, out string errorMessage)
        {
            return TryGetPurchaseBillSummary(purchaseId, exactOnly: true, out errorMessage);
        }

        /// <summary>
        /// Partial match on purchase id, supplier id or supplier name.
        /// </summary>
        public IReadOnlyList<PurchaseBillSummary> SearchPurchaseBills(string searchText, int maxResults, out string errorMessage)
        {
            return SearchPurchaseBillsCore(searchText, maxResults, out errorMessage, exactOnly: false);
        }

        /// <summary>
        /// A blank filter lists every purchase, up to maxResults.
        /// </summary>
        public IReadOnlyList<PurchaseBillSummary> ListPurchaseBillsForBrowse(string filterText, int maxResults, out string errorMessage)
        {
            return ListPurchaseBillsForBrowseCore(filterText, maxResults, out errorMessage);
        }

        /// <summary>
        /// Lists purchases dated from startDate to endDate, both whole days inclusive, by parsing
        /// each stored date text with dateFormat. A reversed range returns an empty list with a
        /// message.
        /// </summary>
        public IReadOnlyList<PurchaseBillSummary> ListPurchasesByDateRange(
            DateTime startDate,
            DateTime endDate,
            string dateFormat,
            int maxResults,
            out string errorMessage)
        {
            errorMessage = null;
            // Only the date parts are compared, so the same day with different times passes.
            if (endDate.Date < startDate.Date)
            {
                errorMessage = "End date must be on or after start date.";
                return Array.Empty<PurchaseBillSummary>();
            }

            try
            {
                // Fetches every row before filtering by date, because dates are stored as text and
                // are parsed here.
                List<PurchaseBillSummary> all = ListPurchaseBillsForBrowseCore("", int.MaxValue, out errorMessage);
                // An error from the underlying listing returns an empty list and keeps its
                // message.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    return Array.Empty<PurchaseBillSummary>();
                }

                // Rows whose date text fails to parse in dateFormat are dropped. Take uses at
                // least 1, so a maxResults of 0 still returns up to one match.
                return all
                    .Where(p =>
                        BillingBLL.TryParseSalesDate(p.PurchaseDate, dateFormat, out DateTime billDate) &&
                        billDate.Date >= startDate.Date &&
                        billDate.Date <= endDate.Date)
                    .Take(Math.Max(1, maxResults))
                    .ToList();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<PurchaseBillSummary>();
            }
        }

        /// <summary>
        /// Returns the raw lines of one purchase in SlNo order, including cancelled lines with
        /// Status 'Cancel' and quantity 0. A blank id or no result table gives an empty list.
        /// </summary>
        public IReadOnlyList<PurchaseBillLineDetail> GetPurchaseBillLines(string purchaseId)
        {
            var lines = new List<PurchaseBillLineDetail>();
            purchaseId = purchaseId.Trim();
            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                return lines;
            }

            string sql = $@"SELECT SlNo, ItemId, ItemName, Qty, UnitPrice, TotalPrice, Status
FROM SM_POS_PURCHASE_TRANSACTION_TB
WHERE PurchaseId = {SqlQuote(purchaseId)}
ORDER BY SlNo";

            DataSet results = m_objDatabaseUtils.GetRecords("Result", sql);
            if (results.Tables.Count == 0)
            {
                return lines;
            }

            foreach (DataRow row in results.Tables[0].Rows)
            {
                lines.Add(new PurchaseBillLineDetail
                {
                    SlNo = ReadInt(row, "SlNo"),
                    ItemId = ReadString(row, "ItemId") ?? "",
                    ItemName = ReadString(row, "ItemName") ?? "",
                    Qty = ReadDouble(row, "Qty"),
                    UnitPrice = ReadDouble(row, "UnitPrice"),
                    TotalPrice = ReadDouble(row, "TotalPrice"),
                    Status = ReadString(row, "Status") ?? ""
                });
            }

            return lines;
        }

        /// <summary>
        /// A purchase counts as cancelled when it has line rows but none is open, meaning a
        /// quantity above 0.0001 and a status other than 'cancel' in any case. With no line rows at
        /// all, it counts as cancelled only if a rollback row exists. A blank id gives false.
        /// </summary>
        public bool IsPurchaseCancelled(string purchaseId)
        {
            purchaseId = purchaseId.Trim();
            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                return false;
            }

            // One open line is enough to answer "not cancelled" without further queries.
            string openSql = $@"SELECT PurchaseId FROM SM_POS_PURCHASE_TRANSACTION_TB
WHERE PurchaseId = {SqlQuote(purchaseId)}
  AND IFNULL(Qty, 0) > 0.0001
  AND LOWER(IFNULL(Status, '')) != 'cancel'
LIMIT 1";

            string openValue = ReadSingleString(openSql);
            if (!string.IsNullOrWhiteSpace(openValue))
            {
                return false;
            }

            // Reaching here means every line is zeroed or cancelled, so any line row at all means
            // the whole purchase is cancelled.
            string anySql = $@"SELECT PurchaseId FROM SM_POS_PURCHASE_TRANSACTION_TB
WHERE PurchaseId = {SqlQuote(purchaseId)} LIMIT 1";

            string anyValue = ReadSingleString(anySql);
            if (!string.IsNullOrWhiteSpace(anyValue))
            {
                return true;
            }

            // No line rows at all: the rollback table decides. An id unknown to both tables gives
            // false.
            string rollbackSql = $@"SELECT PurchaseId FROM SM_POS_ROLLBACK_PURCHASE_TB
WHERE PurchaseId = {SqlQuote(purchaseId)} LIMIT 1";

            return !string.IsNullOrWhiteSpace(ReadSingleString(rollbackSql));
        }

        /// <summary>
        /// Cancels every open line of the purchase.
        /// </summary>
        public CancelPurchaseResult CancelPurchase(string purchaseId, string cancelReason, string rollbackDate, string userName)
        {
            return CancelPurchaseLines(purchaseId, null, cancelReason, rollbackDate, userName);
        }

        /// <summary>
        /// Cancels just the line with this SlNo.
        /// </summary>
        public CancelPurchaseResult CancelPurchaseLine(string purchaseId, int slNo, string cancelReason, string rollbackDate, string userName)
        {
            return CancelPurchaseLines(purchaseId, new[] { slNo }, cancelReason, rollbackDate, userName);
        }

        /// <summary>
        /// Shared cancel path; a null slNos selects every line. For each selected open line it
        /// queues a rollback record, zeroes the line, and decreases stock if the product tracks
        /// quantity. It then credits the supplier balance or the shop cash with the summed line
        /// totals, and runs everything in one ExecuteInTransaction call.
        /// </summary>
        private CancelPurchaseResult CancelPurchaseLines(string purchaseId, IReadOnlyList<int> slNos, string cancelReason, string rollbackDate, string userName)
        {
            purchaseId = purchaseId.Trim();
            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                return CancelPurchaseResult.Fail("Enter a purchase number.");
            }

            string summaryError;
            // The exact-match summary check rejects unknown ids before any line is read. The
            // header is then read again for the date and supplier.
            PurchaseBillSummary summary = GetPurchaseBillSummary(purchaseId, out summaryError);
            if (summary == null)
            {
                return CancelPurchaseResult.Fail(summaryError ?? "Purchase not found.");
            }

            string headerSql = $@"SELECT PurchaseDate, SupplierId, TotalPrice
FROM SM_POS_PURCHASE_TB
WHERE PurchaseId = {SqlQuote(purchaseId)}
LIMIT 1";

            DataSet headerSet = m_objDatabaseUtils.GetRecords("Result", headerSql);
            if (headerSet.Tables.Count == 0 || headerSet.Tables[0].Rows.Count == 0)
            {
                return CancelPurchaseResult.Fail("Purchase not found.");
            }

            DataRow header = headerSet.Tables[0].Rows[0];
            string purchaseDate = ReadString(header, "PurchaseDate") ?? "";
            string supplierId = ReadString(header, "SupplierId") ?? "";

            string inventorySql = $@"SELECT SlNo, ItemId, Qty, TaxAmount, TotalPrice, ItemPrice, Status
FROM SM_POS_PURCHASE_TRANSACTION_TB
WHERE PurchaseId = {SqlQuote(purchaseId)}";

            DataSet inventorySet = m_objDatabaseUtils.GetRecords("Result", inventorySql);
            if (inventorySet.Tables.Count == 0 || inventorySet.Tables[0].Rows.Count == 0)
            {
                return CancelPurchaseResult.Fail("Purchase has no line items.");
            }

            var queries = new List<string>();
            double totalAmount = 0;
            // Lines are skipped when not selected, already cancelled in any case, or at zero or
            // negative quantity. Skipped lines add nothing to totalAmount.
            foreach (DataRow row in inventorySet.Tables[0].Rows)
            {
                string lineStatus = ReadString(row, "Status") ?? "";
                int slNo = ReadInt(row, "SlNo");
                // slNos.Contains does a linear scan, which is fine for the single number
                // CancelPurchaseLine passes.
                bool selected = slNos == null || slNos.Contains(slNo);
                if (!selected)
                {
                    continue;
                }

                if (string.Equals(lineStatus, "Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                double qty = ReadDouble(row, "Qty");
                if (qty <= 0)
                {
                    continue;
                }

                string itemId = ReadString(row, "ItemId") ?? "";
                double totalPrice = ReadDouble(row, "TotalPrice");
                // totalAmount sums the stored line TotalPrice of the lines being cancelled, and it
                // drives the balance changes below.
                totalAmount += totalPrice;

                // The full line quantity is recorded as both returned and updated, with nothing
                // replaced. The amount to return is the line's stored total.
                queries.Add($@"INSERT INTO SM_POS_ROLLBACK_PURCHASE_TB
  (PurchaseId, PurchaseDate, Discription, QtyReturned, QtyUpdated, QtyReplaced,
   AmtToBeReturn, UserName, RollBackDate)
VALUES (
  {SqlQuote(purchaseId)}, {SqlQuote(purchaseDate)}, {SqlQuote(cancelReason)},
  {qty.ToString(CultureInfo.InvariantCulture)}, {qty.ToString(CultureInfo.InvariantCulture)}, 0,
  {totalPrice.ToString(CultureInfo.InvariantCulture)}, {SqlQuote(userName)}, {SqlQuote(rollbackDate)}
)");

                // Zeroing Qty and setting Status 'Cancel' is what makes the loop above and
                // IsPurchaseCancelled treat the line as closed from now on.
                queries.Add($@"UPDATE SM_POS_PURCHASE_TRANSACTION_TB
SET Status = 'Cancel', Qty = 0, TaxAmount = 0, TotalPrice = 0, ItemPrice = 0
WHERE PurchaseId = {SqlQuote(purchaseId)} AND SlNo = {slNo}");

                // Whether stock changes depends on the product's current TrackQuantity, not on how
                // it was set when the purchase was saved.
                if (ShouldRestoreStock(itemId))
                {
                    queries.Add($@"UPDATE SM_STOCK_TB
SET Quantity = Quantity - {qty.ToString(CultureInfo.InvariantCulture)}
WHERE ItemId = {SqlQuote(itemId)} AND SetQuantity = 1");
                }
            }

            // Nothing queued means every selected line was already closed. A single-line cancel
            // gets an item-specific message.
            if (queries.Count == 0)
            {
                return slNos != null
                    ? CancelPurchaseResult.Fail("This item is already cancelled.")
                    : CancelPurchaseResult.Fail("Purchase has no open line items to cancel.");
            }

            // Reduce supplier outstanding balance
            if (!string.IsNullOrWhiteSpace(supplierId) && Math.Abs(totalAmount) > 0.0001)
            {
                // The balance is read from the supplier row's Reserved1 text. A blank or
                // unparsable value counts as 0. For example, 560 minus a cancelled total of 100
                // writes 460.
                string balanceSql = $@"SELECT COALESCE(Reserved1, '0') FROM SM_POS_SUPPLIER_INFO_TB
WHERE RegNo = {SqlQuote(supplierId)} LIMIT 1";
                double currentBalance = double.TryParse(ReadSingleString(balanceSql),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out double bal) ? bal : 0;
                double newBalance = currentBalance - totalAmount;
                queries.Add($@"UPDATE SM_POS_SUPPLIER_INFO_TB
SET Reserved1 = {SqlQuote(newBalance.ToString(CultureInfo.InvariantCulture))}
WHERE RegNo = {SqlQuote(supplierId)}");
            }

            if (string.IsNullOrWhiteSpace(supplierId) && Math.Abs(totalAmount) > 0.0001)
            {
                // With a supplier the cancelled total is credited to the supplier above; with none
                // the purchase was paid from cash, so the total goes back into shop cash.
                queries.Add(BuildAdjustShopBalanceQuery(totalAmount));
            }

            // On failure, the database utility's message is returned when it has one, else a
            // generic text.
            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                string error = m_objDatabaseUtils.GetErrorMessage();
                return CancelPurchaseResult.Fail(string.IsNullOrWhiteSpace(error) ? "Failed to cancel purchase." : error);
            }

            return CancelPurchaseResult.Ok(purchaseId);
        }

        /// <summary>
        /// Returns the first match, or null. exactOnly asks for one row by exact id; otherwise up
        /// to 10 partial matches are fetched and the newest is returned.
        /// </summary>
        private PurchaseBillSummary TryGetPurchaseBillSummary(string purchaseId, bool exactOnly, out string errorMessage)
        {
            errorMessage = null;
            purchaseId = purchaseId.Trim();
            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                errorMessage = "Enter a purchase number.";
                return null;
            }

            var matches = SearchPurchaseBillsCore(purchaseId, exactOnly ? 1 : 10, out errorMessage, exactOnly);
            return matches.Count > 0 ? matches[0] : null;
        }

        /// <summary>
        /// Blank search text returns an empty list with a message. exactOnly compares the purchase
        /// id with '='; otherwise the same text is matched as a substring of purchase id, supplier
        /// id or supplier name.
        /// </summary>
        private List<PurchaseBillSummary> SearchPurchaseBillsCore(
            string searchText,
            int maxResults,
            out string errorMessage,
            bool exactOnly = false)
        {
            errorMessage = null;
            searchText = searchText.Trim();

            if (string.IsNullOrWhiteSpace(searchText))
            {
                errorMessage = "Enter a purchase number.";
                return new List<PurchaseBillSummary>();
            }

            string filterClause = exactOnly
                ? $"p.PurchaseId = {SqlQuote(searchText)}"
                : $"(p.PurchaseId LIKE {SqlLikeContains(searchText)} OR p.SupplierId LIKE {SqlLikeContains(searchText)} OR p.SupplierName LIKE {SqlLikeContains(searchText)})";

            return QueryPurchaseSummaries(filterClause, maxResults, out errorMessage);
        }

        private List<PurchaseBillSummary> ListPurchaseBillsForBrowseCore(string filterText, int maxResults, out string errorMessage)
        {
            filterText = filterText?.Trim() ?? "";
            // "1 = 1" keeps the WHERE clause valid when no filter is given, so every purchase
            // qualifies.
            string filterClause = string.IsNullOrWhiteSpace(filterText)
                ? "1 = 1"
                : $"(p.PurchaseId LIKE {SqlLikeContains(filterText)} OR p.SupplierId LIKE {SqlLikeContains(filterText)} OR p.SupplierName LIKE {SqlLikeContains(filterText)})";

            return QueryPurchaseSummaries(filterClause, maxResults, out errorMessage);
        }

        /// <summary>
        /// Runs the summary query for a filter clause that the callers have already escaped. The
        /// INNER JOIN leaves out purchases with no line rows, and LineCount counts every line,
        /// cancelled ones included. Each row then costs up to three more queries for its cancel
        /// flag. Exceptions return the rows gathered so far, with the message set.
        /// </summary>
        private List<PurchaseBillSummary> QueryPurchaseSummaries(string filterClause, int maxResults, out string errorMessage)
        {
            errorMessage = null;
            var summaries = new List<PurchaseBillSummary>();

            try
            {
                // Rows are sorted by stored date text, newest text first, then by id. The LIMIT is
                // at least 1 even for a maxResults of 0 or less.
                string sql = $@"SELECT p.PurchaseId, p.PurchaseDate, p.SupplierId, p.SupplierName, p.TotalPrice,
       COUNT(t.ItemId) AS LineCount
FROM SM_POS_PURCHASE_TB p
INNER JOIN SM_POS_PURCHASE_TRANSACTION_TB t ON t.PurchaseId = p.PurchaseId
WHERE {filterClause}
GROUP BY p.PurchaseId, p.PurchaseDate, p.SupplierId, p.SupplierName, p.TotalPrice
ORDER BY p.PurchaseDate DESC, p.PurchaseId DESC
LIMIT {Math.Max(1, maxResults)}";

                DataSet results = m_objDatabaseUtils.GetRecords("Result", sql);
                if (results.Tables.Count == 0)
                {
                    return summaries;
                }

                foreach (DataRow row in results.Tables[0].Rows)
                {
                    string purchaseId = ReadString(row, "PurchaseId") ?? "";
                    summaries.Add(new PurchaseBillSummary
                    {
                        PurchaseId = purchaseId,
                        PurchaseDate = ReadString(row, "PurchaseDate") ?? "",
                        SupplierId = ReadString(row, "SupplierId") ?? "",
                        SupplierName = ReadString(row, "SupplierName") ?? "",
                        GrandTotal = ReadDouble(row, "TotalPrice"),
                        LineCount = ReadInt(row, "LineCount"),
                        IsCancelled = IsPurchaseCancelled(purchaseId)
                    });
                }

                return summaries;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return summaries;
            }
        }

        /// <summary>
        /// A product that cannot be found counts as not tracked, so its stock is left unchanged.
        /// </summary>
        private bool ShouldRestoreStock(string itemId)
        {
            string productError;
            StockItem product = productsBll.GetProduct(itemId, out productError);
            return product?.TrackQuantity ?? false;
        }

        /// <summary>
        /// A blank id, missing details or a missing code all give an empty string for the receipt.
        /// </summary>
        private string ResolveHsnCode(string itemId)
        {
            itemId = itemId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(itemId))
            {
                return "";
            }

            string taxError;
            PosStockDetails details = posTaxBll.GetPosStockDetails(itemId, out taxError);
            return details?.HsnCode?.Trim() ?? "";
        }

        /// <summary>
        /// Builds a quoted LIKE pattern that matches the value anywhere. Quotes are doubled,
        /// backslashes are doubled, and % and _ get a backslash prefix, declared with ESCAPE. For
        /// example, 10%_a becomes '%10\%\_a%' ESCAPE '\'.
        /// </summary>
        private static string SqlLikeContains(string value)
        {
            string escaped = (value ?? "")
                .Replace("'", "''")
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            return $"'%{escaped}%' ESCAPE '\\'";
        }

        /// <summary>
        /// A missing column, a DBNull cell or text that is blank after trimming all give null, so
        /// callers use ?? "" for defaults.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            string value = Convert.ToString(row[column])?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Any, so "1,234.5" reads as 1234.5.
        /// Missing, null or unparsable cells give 0.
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
        /// NumberStyles.Integer rejects a decimal point, so a cell reading "3.0" gives 0, as do
        /// missing or null cells.
        /// </summary>
        private static int ReadInt(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return int.TryParse(Convert.ToString(row[column]), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                ? value
                : 0;
        }

        /// <summary>
        /// Sums and counts purchases whose stored date text equals todayDateText exactly after
        /// trimming, so the caller must pass the same format the purchases were saved with. No rows
        /// give (0, 0), and exceptions give (0, 0) with the message.
        /// </summary>
        public (double TotalAmount, int Count) GetTodayPurchaseSummary(string todayDateText, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                string sql = $@"SELECT COALESCE(SUM(TotalPrice), 0) AS TotalAmount, COUNT(*) AS PurchaseCount
FROM SM_POS_PURCHASE_TB
WHERE PurchaseDate = {SqlQuote(todayDateText.Trim())}";
                DataSet results = m_objDatabaseUtils.GetRecords("Result", sql);
                if (results.Tables.Count == 0 || results.Tables[0].Rows.Count == 0)
                {
                    return (0, 0);
                }

                DataRow row = results.Tables[0].Rows[0];
                double total = double.TryParse(Convert.ToString(row["TotalAmount"]), out double t) ? t : 0;
                int count = int.TryParse(Convert.ToString(row["PurchaseCount"]), out int c) ? c : 0;
                return (total, count);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return (0, 0);
            }
        }

        /// <summary>
        /// Returns the first column of the first row, trimmed. No table, no row, a null cell or
        /// blank text gives null, which callers treat as "no match".
        /// </summary>
        private string ReadSingleString(string sql)
        {
            DataSet results = m_objDatabaseUtils.GetRecords("Result", sql);
            if (results.Tables.Count == 0 || results.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object value = results.Tables[0].Rows[0][0];
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            string text = Convert.ToString(value)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// The update has no WHERE clause, so it applies to every settings row. A positive delta
        /// adds cash and a negative one takes it away, such as -40 after paying 40.
        /// </summary>
        private static string BuildAdjustShopBalanceQuery(double delta)
        {
            return $@"UPDATE SM_SETTINGS_TB
SET CurrentBalance = COALESCE(CurrentBalance, 0) + {delta.ToString(CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Wraps the value in single quotes with inner quotes doubled, so it's becomes 'it''s'. A
        /// null value becomes ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }
}
