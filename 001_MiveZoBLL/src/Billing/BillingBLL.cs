/*
 * Sales invoices are created, edited, looked up and cancelled here against a SQLite database,
 * using SQL text built in place and run through m_objDatabaseUtils. Each write follows the same
 * steps. The method validates its input and reads the current stock, customer and rollback
 * figures. It then adds every INSERT, UPDATE and DELETE as a string to one list, passes that list
 * to ExecuteInTransaction, and turns the outcome into a result object. New lines are priced with
 * ProductsBLL and PosTaxBLL. Stock and customer balances are written as absolute values computed
 * before the batch runs, while the shop balance is raised or lowered inside the SQL. Editing
 * deletes an invoice and inserts it again, and cancelling adds rows to SM_ROLLBACK_TB.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Products;
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Billing
{
    /// <summary>
    /// Billing — builds/saves SM_SALES_TB + SM_SALES_TRANSACTION_TB.
    /// </summary>
    public sealed class BillingBLL : BLLBase
    {
        /// <summary>
        /// Looks up stock items by id or search text, and decides for each item whether its
        /// quantity is tracked (ShouldRestoreStock, LoadSalesBillForEdit).
        /// </summary>
        private readonly ProductsBLL productsBll;
        /// <summary>
        /// Supplies per-item tax rates and POS stock details (the HSN code) for new invoice lines
        /// and receipts.
        /// </summary>
        private readonly PosTaxBLL posTaxBll;

        /// <summary>
        /// Both collaborators are stored as given, and the methods below call them directly, so
        /// they must not be null.
        /// </summary>
        public BillingBLL(ProductsBLL productsBll, PosTaxBLL posTaxBll)
        {
            this.productsBll = productsBll;
            this.posTaxBll = posTaxBll;
        }

        /// <summary>
        /// Starts from the row count of SM_SALES_TB and counts upward until prefix plus number is
        /// not already a SalesId. For example, prefix " INV " trims to "INV". With 5 rows it tries
        /// INV6, and if INV6 is taken, INV7. A null prefix becomes empty, which gives plain
        /// numbers. The count is only a starting point, so deleted or out-of-order ids only cost
        /// extra lookups.
        /// </summary>
        public string GenerateNextSalesId(string invoicePrefix)
        {
            invoicePrefix = invoicePrefix?.Trim() ?? "";
            // If the count cannot be read or parsed it falls back to 0, so the first candidate
            // becomes prefix plus 1.
            int count = int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_SALES_TB"), out var c) ? c : 0;
            string candidate;
            do
            {
                count++;
                candidate = $"{invoicePrefix}{count}";
            }
            while (SalesIdExists(candidate));

            return candidate;
        }

        /// <summary>
        /// An invoice exists when the lookup returns a non-blank SalesId. The id is trimmed first,
        /// so salesId must not be null.
        /// </summary>
        public bool SalesIdExists(string salesId) =>
            !string.IsNullOrWhiteSpace(ReadSingleString(
                "SELECT SalesId FROM SM_SALES_TB WHERE SalesId = " + SqlQuote(salesId.Trim())));

        /// <summary>
        /// First tries the text as an exact item id through GetProduct. If nothing is found, it
        /// takes the first hit of a SearchProducts call limited to one result and loads that item
        /// by its ItemId. A found product becomes a one-unit InvoiceItem via CreateInvoiceItem.
        /// Otherwise the method returns null and sets errorMessage.
        /// </summary>
        public InvoiceItem ResolveProductLine(string searchText, BillTaxMode billTaxMode, bool isInsideStateSupply, out string errorMessage)
        {
            errorMessage = null;
            // searchText must not be null. Trimming keeps surrounding spaces from defeating the
            // exact-id lookup.
            searchText = searchText.Trim();
            if (string.IsNullOrEmpty(searchText))
            {
                errorMessage = "Enter an item ID or name to search.";
                return null;
            }

            // errorMessage is overwritten by each lookup, so after a failure it holds the message
            // from the last call made.
            StockItem product = productsBll.GetProduct(searchText, out errorMessage);
            if (product == null)
            {
                // The limit of 1 means only the top search match is considered, even when several
                // items match.
                IReadOnlyList<ProductListItem> matches = productsBll.SearchProducts(searchText, null, 1, out errorMessage);
                if (matches.Count > 0)
                    product = productsBll.GetProduct(matches[0].ItemId, out errorMessage);
            }

            if (product == null)
            {
                // Keeps any message left by the last GetProduct or SearchProducts call, and uses
                // the generic text only when that call left none.
                errorMessage ??= "Product not found.";
                return null;
            }

            return CreateInvoiceItem(product, billTaxMode, isInsideStateSupply);
        }

        /// <summary>
        /// Combines product master data with tax data. The tax percent comes from
        /// ResolveCombinedTaxPercent for the bill's tax mode and supply location. The HSN code
        /// comes from PosStockDetails, or is empty when there is none. The line starts at quantity
        /// 1, with no discount, at the product's selling price converted from double to decimal.
        /// </summary>
        public InvoiceItem CreateInvoiceItem(StockItem product, BillTaxMode billTaxMode, bool isInsideStateSupply)
        {
            // Errors from both tax lookups are discarded. A missing POS stock record only leaves
            // the HSN code blank.
            var taxRates = posTaxBll.GetItemTaxRates(product.ItemId, out _);
            PosStockDetails posStock = posTaxBll.GetPosStockDetails(product.ItemId, out _);
            double combinedTax = ResolveCombinedTaxPercent(product, taxRates, billTaxMode, isInsideStateSupply);
            // A unit stored as "Nil" (in any letter case) is shown as "Pcs". The tax type is
            // always ProductTaxTypes.CheckoutTaxType.
            return new InvoiceItem
            {
                ItemId = product.ItemId,
                ItemName = product.ItemName,
                HsnOrSac = posStock?.HsnCode ?? "",
                Qty = 1,
                Unit = string.Equals(product.Unit, "Nil", StringComparison.OrdinalIgnoreCase) ? "Pcs" : product.Unit,
                Price = (decimal)product.SellingPrice,
                Discount = 0,
                TaxPercent = (decimal)combinedTax,
                TaxType = ProductTaxTypes.CheckoutTaxType,
                TrackQuantity = product.TrackQuantity
            };
        }

        /// <summary>
        /// Saves a new invoice. It validates the header and lines and checks stock for tracked
        /// items. It then builds one statement list: the header row, one transaction row per line
        /// with its tax-description rows and stock update, the POS sales-type row, the customer
        /// balance and the shop balance. The list runs through ExecuteInTransaction. Returns Ok
        /// with the SalesId, or Fail with the first validation message or the database error text.
        /// </summary>
        public SaveBillResult SaveBill(
            SalesHeaderDraft header,
            IReadOnlyList<SalesLineDraft> lines,
            BillTaxMode billTaxMode,
            string counterName,
            string generalBillFormat = null,
            string vatBillFormat = null,
            PosReceiptType? receiptType = null)
        {
            // header and lines must not be null. The SalesId must already be chosen, for example
            // by GenerateNextSalesId.
            if (string.IsNullOrWhiteSpace(header.SalesId))
                return SaveBillResult.Fail("Invoice number is required.");

            if (lines.Count == 0)
                return SaveBillResult.Fail("Add at least one item.");

            // A duplicate invoice number is rejected before any SQL is built.
            if (SalesIdExists(header.SalesId))
                return SaveBillResult.Fail("Invoice number already exists.");

            // Validation stops at the first bad line and returns its message; nothing has been
            // queued yet at that point.
            foreach (SalesLineDraft line in lines)
            {
                if (string.IsNullOrWhiteSpace(line.ItemId))
                    return SaveBillResult.Fail("Each line must reference a product.");

                if (line.Quantity <= 0)
                    return SaveBillResult.Fail($"Invalid quantity for {line.ItemName}.");

                // Only lines flagged TrackQuantity are checked. CanSellQuantity accepts a
                // shortfall of at most 0.0001 and supplies the message on failure.
                if (line.TrackQuantity && !CanSellQuantity(line.ItemId, line.Quantity, out string stockError))
                    return SaveBillResult.Fail(stockError ?? "Insufficient stock.");
            }

            var queries = new List<string>();

            // Column order matters. Reserved1 holds the customer state, Reserved2 the cess amount
            // and Reserved3 the receipt type (default "Basic Receipt"), and GetSalesReceipt reads
            // them back under those meanings. Status is written as 1, and CancelSales later sets
            // it to 0. Numbers pass through FormattableString.Invariant so the current culture
            // cannot turn decimal points into commas.
            string headerSql = "INSERT INTO SM_SALES_TB\r\n" +
                "  (SalesId, SalesDate, CustomerId, GrossAmount, DiscountAmount, Discount,\r\n" +
                "   NetAmount, TaxAmount, GrandTotal, PayType, Status, UserName, HandlingCharges, Reserved1, Reserved2, Reserved3)\r\n" +
                "VALUES (\r\n" +
                $"  {SqlQuote(header.SalesId)}, {SqlQuote(header.SalesDate)}, {SqlQuote(header.CustomerId)},\r\n" +
                FormattableString.Invariant($"  {header.GrossAmount}, {header.DiscountAmount}, {header.DiscountPercent},\r\n") +
                FormattableString.Invariant($"  {header.NetAmount}, {header.TaxAmount}, {header.GrandTotal},\r\n") +
                FormattableString.Invariant($"  {SqlQuote(header.PayType)}, 1, {SqlQuote(header.UserName)}, {header.HandlingCharges},\r\n") +
                FormattableString.Invariant($"  {SqlQuote(header.CustomerState)}, {header.CessAmount},\r\n") +
                $"  {SqlQuote(string.IsNullOrWhiteSpace(header.ReceiptType) ? "Basic Receipt" : header.ReceiptType)}\r\n" +
                ")";
            queries.Add(headerSql);

            foreach (SalesLineDraft line in lines)
            {
                // Reserved1 on the transaction row holds the line's cess amount. Every line
                // carries the header's SalesId, which the reads and deletes in this class use as
                // their key.
                string lineSql = "INSERT INTO SM_SALES_TRANSACTION_TB\r\n" +
                    "  (SalesId, ItemId, ItemName, Price, Quantity, TotalPrice, TaxRate, TotalTax,\r\n" +
                    "   CategoryName, Unit, Discount, Reserved1)\r\n" +
                    "VALUES (\r\n" +
                    $"  {SqlQuote(header.SalesId)}, {SqlQuote(line.ItemId)}, {SqlQuote(line.ItemName)},\r\n" +
                    FormattableString.Invariant($"  {line.Price}, {line.Quantity}, {line.TotalPrice}, {line.TaxRate}, {line.TotalTax},\r\n") +
                    FormattableString.Invariant($"  {SqlQuote(line.CategoryName)}, {SqlQuote(line.Unit)}, {line.Discount},\r\n") +
                    $"  {line.CessAmount.ToString(CultureInfo.InvariantCulture)}\r\n" +
                    ")";
                queries.Add(lineSql);
                // Adds zero or more SM_POS_TAX_DESCRIPTION_TB rows for this line, depending on its
                // TaxRates list and TotalTax.
                queries.AddRange(BuildTaxDescriptionQueries(header.SalesId, line, billTaxMode));

                if (line.TrackQuantity)
                {
                    // The new stock level is computed here from the stored value and written as a
                    // fixed number. For example, 10 in stock with 3 sold writes 7.
                    double remaining = ReadStockQuantity(line.ItemId) - line.Quantity;
                    queries.Add(FormattableString.Invariant($"UPDATE SM_STOCK_TB SET Quantity = {remaining} WHERE ItemId = {SqlQuote(line.ItemId)}"));
                }
            }

            // The sales category id depends on the tax mode, the configured general and VAT bill
            // formats, and the receipt type. An explicit receiptType argument takes priority over
            // the one parsed from the header's label.
            int posCategoryId = BillPrintLayout.ResolveSalesCategoryId(
                billTaxMode,
                generalBillFormat,
                vatBillFormat,
                receiptType ?? PosReceiptTypeExtensions.FromLabel(header.ReceiptType));
            queries.Add("INSERT INTO SM_POS_SALES_TYPE_TB (SalesId, SalesCategoryId, CounterName)\r\n" +
                        $"VALUES ({SqlQuote(header.SalesId)}, {posCategoryId}, {SqlQuote(counterName)})");

            // Without a customer, the whole grand total is added to the shop balance.
            double shopBalanceDelta = header.GrandTotal;
            if (!string.IsNullOrWhiteSpace(header.CustomerId))
            {
                // An AmountPaid of zero or less means paid in full. For example, total 500, paid
                // 300 and a current balance of 100 give a new customer balance of 300, and 300 is
                // added to the shop balance. A payment of 600 is rejected.
                double paid = header.AmountPaid > 0 ? header.AmountPaid : header.GrandTotal;
                // The 0.0001 margin absorbs floating-point rounding when paid equals the total.
                if (paid > header.GrandTotal + 0.0001)
                    return SaveBillResult.Fail("Amount paid cannot exceed grand total.");

                // The current balance comes from the caller's header, not from a fresh read. Only
                // the unpaid part raises it.
                double newBalance = header.CustomerCurrentBalance + header.GrandTotal - paid;
                queries.Add(
                    "UPDATE SM_CUSTOMER_TB\r\n" +
                    "SET Balance = " + newBalance.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "WHERE CustomerId = " + SqlQuote(header.CustomerId.Trim()));
                shopBalanceDelta = paid;
            }

            // BuildAdjustShopBalanceQuery adds the delta to CurrentBalance in SQL, so the result
            // depends on the value stored when the batch runs.
            queries.Add(BuildAdjustShopBalanceQuery(shopBalanceDelta));

            // Nothing is written before this point. All queued statements go to
            // ExecuteInTransaction together, and its error text, if any, goes back to the caller.
            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                string error = m_objDatabaseUtils.GetErrorMessage();
                return SaveBillResult.Fail(string.IsNullOrWhiteSpace(error) ? "Failed to save bill." : error);
            }

            return SaveBillResult.Ok(header.SalesId);
        }

        /// <summary>
        /// Turns a stored invoice into the draft header and lines that UpdateBill accepts, using
        /// GetSalesReceipt. Invoices with any rollback row are refused as cancelled. The discount
        /// percent is rebuilt from the amounts: discount 50 on gross 200 gives 25, and a gross of 0
        /// gives 0. Lines get an empty category and zero cess. Their TrackQuantity comes from the
        /// current product record, and is false when the product no longer exists.
        /// </summary>
        public LoadSalesBillResult LoadSalesBillForEdit(string salesId)
        {
            salesId = salesId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(salesId))
                return LoadSalesBillResult.Fail("Enter an invoice number.");

            PosReceiptSnapshot snapshot = GetSalesReceipt(salesId, out string errorMessage);
            if (snapshot == null)
                return LoadSalesBillResult.Fail(errorMessage ?? "Invoice not found.");

            // IsCancelled in the snapshot comes from IsSalesCancelled, so even a partial return
            // blocks editing.
            if (snapshot.IsCancelled)
                return LoadSalesBillResult.Fail("This invoice is cancelled and cannot be edited.");

            var header = new SalesHeaderDraft
            {
                SalesId = snapshot.DocumentNo,
                SalesDate = snapshot.DocumentDate,
                CustomerId = snapshot.CustomerId,
                GrossAmount = snapshot.GrossAmount,
                DiscountAmount = snapshot.DiscountAmount,
                DiscountPercent = snapshot.GrossAmount > 0
                    ? snapshot.DiscountAmount / snapshot.GrossAmount * 100.0
                    : 0,
                NetAmount = snapshot.NetAmount,
                TaxAmount = snapshot.TaxAmount,
                GrandTotal = snapshot.GrandTotal,
                PayType = snapshot.PaymentType,
                UserName = snapshot.SalesPerson,
                CustomerState = snapshot.CustomerState,
                CessAmount = snapshot.CessAmount,
                HandlingCharges = snapshot.HandlingCharges,
                ReceiptType = string.IsNullOrWhiteSpace(snapshot.ReceiptType)
                    ? "Basic Receipt"
                    : snapshot.ReceiptType
            };

            // Each line's gross is price times quantity, for example 2.5 × 4 = 10, while the
            // stored TotalPrice is kept unchanged.
            var lines = snapshot.Lines.Select(line =>
            {
                // Costs one product lookup per line, and lookup errors are ignored.
                StockItem product = productsBll.GetProduct(line.ItemId, out _);
                return new SalesLineDraft
                {
                    ItemId = line.ItemId,
                    ItemName = line.ItemName,
                    CategoryName = "",
                    Price = line.Price,
                    Quantity = line.Quantity,
                    Unit = line.Unit,
                    LineGross = line.Price * line.Quantity,
                    TotalPrice = line.TotalPrice,
                    TaxRate = line.TaxRate,
                    TotalTax = line.TotalTax,
                    Discount = line.Discount,
                    CessAmount = 0,
                    TrackQuantity = product?.TrackQuantity == true
                };
            }).ToList();

            return LoadSalesBillResult.Ok(header, lines);
        }

        /// <summary>
        /// Edits an invoice by deleting it and inserting it again under the same SalesId, all in
        /// one statement list. Before building any SQL it checks that the invoice exists and is not
        /// cancelled. It also checks that each tracked line fits within current stock plus what the
        /// old version of the bill took. Stock, customer balance and shop balance are then
        /// corrected for the switch from the old version to the new one.
        /// </summary>
        public SaveBillResult UpdateBill(
            SalesHeaderDraft header,
            IReadOnlyList<SalesLineDraft> lines,
            BillTaxMode billTaxMode,
            string counterName,
            string generalBillFormat = null,
            string vatBillFormat = null,
            PosReceiptType? receiptType = null)
        {
            // header.SalesId must not be null. The trimmed id is used for lookups and deletes,
            // while the inserts use header.SalesId as given.
            string salesId = header.SalesId.Trim();
            if (string.IsNullOrWhiteSpace(salesId))
                return SaveBillResult.Fail("Invoice number is required.");

            if (lines.Count == 0)
                return SaveBillResult.Fail("Add at least one item.");

            // Both the existence check and the header read below must succeed, and either can
            // report "Invoice not found."
            if (!SalesIdExists(salesId))
                return SaveBillResult.Fail("Invoice not found.");

            // Any rollback row on the bill stops the edit here, before the old rows are read.
            if (IsSalesCancelled(salesId))
                return SaveBillResult.Fail("This invoice is cancelled and cannot be edited.");

            // Only CustomerId and GrandTotal of the old header are needed, to reverse its effect
            // on balances.
            ExistingSalesHeader existing = ReadSalesHeaderRow(salesId);
            if (existing == null)
                return SaveBillResult.Fail("Invoice not found.");

            // Old lines are read before anything is deleted. Their quantities are credited back in
            // the stock check and in the stock deltas below.
            IReadOnlyList<ExistingSalesLine> existingLines = ReadSalesLineRows(salesId);

            foreach (SalesLineDraft line in lines)
            {
                if (string.IsNullOrWhiteSpace(line.ItemId))
                    return SaveBillResult.Fail("Each line must reference a product.");

                if (line.Quantity <= 0)
                    return SaveBillResult.Fail($"Invalid quantity for {line.ItemName}.");

                if (line.TrackQuantity)
                {
                    // The quantity the old bill took for this item counts as available again. For
                    // example, with stock 2 and an old quantity of 3, a new line asking for 5 sees
                    // 5 available and passes.
                    double existingQty = existingLines
                        .Where(existing => string.Equals(existing.ItemId, line.ItemId, StringComparison.OrdinalIgnoreCase))
                        .Sum(existing => existing.Quantity);

                    double available = ReadStockQuantity(line.ItemId) + existingQty;
                    if (available - line.Quantity < -0.0001)
                    {
                        return SaveBillResult.Fail(
                            $"Insufficient stock for item {line.ItemId}. Available: {available:0.##}.");
                    }
                }
            }

            var queries = new List<string>();
            // Net stock change per item, keyed without regard to case so "a1" and "A1" merge. Old
            // quantities are added and new quantities subtracted.
            var stockDeltas = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            foreach (ExistingSalesLine existingLine in existingLines)
            {
                // Whether stock comes back depends on the product's current TrackQuantity flag,
                // not on anything stored with the old line.
                if (!ShouldRestoreStock(existingLine.ItemId))
                    continue;

                stockDeltas[existingLine.ItemId] = stockDeltas.GetValueOrDefault(existingLine.ItemId)
                    + existingLine.Quantity;
            }

            foreach (SalesLineDraft line in lines.Where(line => line.TrackQuantity))
            {
                // For example, an old quantity of 3 and a new quantity of 5 for one item give a
                // delta of -2, so stock drops by 2. Equal quantities cancel out to 0.
                stockDeltas[line.ItemId] = stockDeltas.GetValueOrDefault(line.ItemId) - line.Quantity;
            }

            foreach ((string itemId, double delta) in stockDeltas)
            {
                // Deltas within 0.0001 of zero produce no UPDATE statement.
                if (Math.Abs(delta) <= 0.0001)
                    continue;

                // The adjusted level is computed from the stock read now and written as a fixed
                // quantity.
                double adjusted = ReadStockQuantity(itemId) + delta;
                queries.Add(
                    "UPDATE SM_STOCK_TB\r\n" +
                    "SET Quantity = " + adjusted.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "WHERE ItemId = " + SqlQuote(itemId));
            }

            // The tax-description and sales-type tables are checked for existence first, so the
            // delete is only queued when the table is present.
            if (TableExists("SM_POS_TAX_DESCRIPTION_TB"))
                queries.Add("DELETE FROM SM_POS_TAX_DESCRIPTION_TB WHERE SalesId = " + SqlQuote(salesId));

            // Child rows are deleted before the header row. The old customer effect is removed
            // before the new one is added below.
            queries.Add("DELETE FROM SM_SALES_TRANSACTION_TB WHERE SalesId = " + SqlQuote(salesId));

            if (TableExists("SM_POS_SALES_TYPE_TB"))
                queries.Add("DELETE FROM SM_POS_SALES_TYPE_TB WHERE SalesId = " + SqlQuote(salesId));

            queries.Add("DELETE FROM SM_SALES_TB WHERE SalesId = " + SqlQuote(salesId));

            // Runs only when the old bill had a customer, and uses the balance read before the
            // batch runs.
            if (!string.IsNullOrWhiteSpace(existing.CustomerId))
            {
                double customerBalance = ReadCustomerBalance(existing.CustomerId) - existing.GrandTotal;
                queries.Add(
                    "UPDATE SM_CUSTOMER_TB\r\n" +
                    "SET Balance = " + customerBalance.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "WHERE CustomerId = " + SqlQuote(existing.CustomerId.Trim()));
            }

            // Uses the same column layout as SaveBill, so Reserved1–3 keep their meanings and
            // Status is set back to 1.
            queries.Add("INSERT INTO SM_SALES_TB\r\n" +
                        "  (SalesId, SalesDate, CustomerId, GrossAmount, DiscountAmount, Discount,\r\n" +
                        "   NetAmount, TaxAmount, GrandTotal, PayType, Status, UserName, HandlingCharges, Reserved1, Reserved2, Reserved3)\r\n" +
                        "VALUES (\r\n" +
                        $"  {SqlQuote(header.SalesId)}, {SqlQuote(header.SalesDate)}, {SqlQuote(header.CustomerId)},\r\n" +
                        FormattableString.Invariant($"  {header.GrossAmount}, {header.DiscountAmount}, {header.DiscountPercent},\r\n") +
                        FormattableString.Invariant($"  {header.NetAmount}, {header.TaxAmount}, {header.GrandTotal},\r\n") +
                        FormattableString.Invariant($"  {SqlQuote(header.PayType)}, 1, {SqlQuote(header.UserName)}, {header.HandlingCharges},\r\n") +
                        FormattableString.Invariant($"  {SqlQuote(header.CustomerState)}, {header.CessAmount},\r\n") +
                        $"  {SqlQuote(string.IsNullOrWhiteSpace(header.ReceiptType) ? "Basic Receipt" : header.ReceiptType)}\r\n" +
                        ")");

            // Line rows are inserted again without stock statements, because stock was already
            // covered by the net deltas above.
            foreach (SalesLineDraft line in lines)
            {
                queries.Add("INSERT INTO SM_SALES_TRANSACTION_TB\r\n" +
                            "  (SalesId, ItemId, ItemName, Price, Quantity, TotalPrice, TaxRate, TotalTax,\r\n" +
                            "   CategoryName, Unit, Discount, Reserved1)\r\n" +
                            "VALUES (\r\n" +
                            $"  {SqlQuote(header.SalesId)}, {SqlQuote(line.ItemId)}, {SqlQuote(line.ItemName)},\r\n" +
                            FormattableString.Invariant($"  {line.Price}, {line.Quantity}, {line.TotalPrice}, {line.TaxRate}, {line.TotalTax},\r\n") +
                            FormattableString.Invariant($"  {SqlQuote(line.CategoryName)}, {SqlQuote(line.Unit)}, {line.Discount},\r\n") +
                            $"  {line.CessAmount.ToString(CultureInfo.InvariantCulture)}\r\n" +
                            ")");
                // Tax-description rows are rebuilt from the new lines, replacing the ones deleted
                // earlier.
                queries.AddRange(BuildTaxDescriptionQueries(header.SalesId, line, billTaxMode));
            }

            // The category is resolved the same way as in SaveBill. An explicit receiptType takes
            // priority over the header label.
            int posCategoryId = BillPrintLayout.ResolveSalesCategoryId(
                billTaxMode,
                generalBillFormat,
                vatBillFormat,
                receiptType ?? PosReceiptTypeExtensions.FromLabel(header.ReceiptType));

            // The sales-type row is only inserted again when its table exists.
            if (TableExists("SM_POS_SALES_TYPE_TB"))
            {
                queries.Add("INSERT INTO SM_POS_SALES_TYPE_TB (SalesId, SalesCategoryId, CounterName)\r\n" +
                            $"VALUES ({SqlQuote(header.SalesId)}, {posCategoryId}, {SqlQuote(counterName)})");
            }

            // Without a customer, the new bill counts as fully paid.
            double paid = header.GrandTotal;
            if (!string.IsNullOrWhiteSpace(header.CustomerId))
            {
                // An AmountPaid of zero or less again means paid in full, and paying more than the
                // total is refused before anything runs.
                paid = header.AmountPaid > 0 ? header.AmountPaid : header.GrandTotal;
                if (paid > header.GrandTotal + 0.0001)
                    return SaveBillResult.Fail("Amount paid cannot exceed grand total.");

                double newBalance = ReadCustomerBalance(header.CustomerId) + header.GrandTotal - paid;
                queries.Add(
                    "UPDATE SM_CUSTOMER_TB\r\n" +
                    "SET Balance = " + newBalance.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "WHERE CustomerId = " + SqlQuote(header.CustomerId.Trim()));
            }

            // The shop balance moves by the new payment minus the old grand total. For example, an
            // old total of 500 and a new payment of 450 give -50. A change within 0.0001 writes
            // nothing.
            double shopDelta = paid - existing.GrandTotal;
            if (Math.Abs(shopDelta) > 0.0001)
                queries.Add(BuildAdjustShopBalanceQuery(shopDelta));

            // When the database gives no message, the caller receives "Failed to update bill."
            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                string error = m_objDatabaseUtils.GetErrorMessage();
                return SaveBillResult.Fail(string.IsNullOrWhiteSpace(error) ? "Failed to update bill." : error);
            }

            return SaveBillResult.Ok(header.SalesId);
        }

        /// <summary>
        /// Looks up one invoice by exact SalesId. The search joins line rows with an inner join, so
        /// an invoice without lines is not found.
        /// </summary>
        public SalesBillSummary GetSalesBillSummary(string salesId, out string errorMessage) =>
            TryGetSalesBillSummary(salesId, exactOnly: true, out errorMessage);

        /// <summary>
        /// Matches any SalesId that contains the text, newest SalesDate text first, returning up to
        /// maxResults (at least 1).
        /// </summary>
        public IReadOnlyList<SalesBillSummary> SearchSalesBills(string searchText, int maxResults, out string errorMessage) =>
            SearchSalesBillsCore(searchText, maxResults, out errorMessage);

        /// <summary>
        /// Browse list filtered on invoice id, customer id, customer name and state. An empty
        /// filter lists every invoice that has lines.
        /// </summary>
        public IReadOnlyList<SalesBillSummary> ListSalesBillsForBrowse(string filterText, int maxResults, out string errorMessage) =>
            ListSalesBillsForBrowseCore(filterText, maxResults, out errorMessage);

        /// <summary>
        /// Rejects an end day earlier than the start day, then keeps bills whose date parses and
        /// falls within the inclusive day range. It returns up to maxResults of them (at least 1).
        /// Times of day are ignored on both bounds, so a start with a late time still includes
        /// bills from earlier that same day.
        /// </summary>
        public IReadOnlyList<SalesBillSummary> ListSalesByDateRange(
            DateTime startDate,
            DateTime endDate,
            string dateFormat,
            int maxResults,
            out string errorMessage)
        {
            // Errors from the browse query or from parsing arrive through errorMessage, and the
            // caller then gets an empty array rather than a partial list.
            errorMessage = null;
            if (endDate.Date < startDate.Date)
            {
                errorMessage = "End date must be on or after start date.";
                return Array.Empty<SalesBillSummary>();
            }

            try
            {
                // Dates are stored as text, so the range is filtered in code over every bill.
                IReadOnlyList<SalesBillSummary> all = ListSalesBillsForBrowseCore("", int.MaxValue, out errorMessage);
                if (!string.IsNullOrWhiteSpace(errorMessage))
                    return Array.Empty<SalesBillSummary>();

                return all
                    .Where(b => TryParseSalesDate(b.SalesDate, dateFormat, out DateTime date)
                                && date.Date >= startDate.Date
                                && date.Date <= endDate.Date)
                    .Take(Math.Max(1, maxResults))
                    .ToList();
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return Array.Empty<SalesBillSummary>();
            }
        }

        /// <summary>
        /// Parses a stored sales date. It drops anything after the first space (the time part),
        /// then tries the caller's format, then a fixed list of common formats, then a general
        /// invariant-culture parse. The result comes back through date, which stays default when
        /// every attempt fails.
        /// </summary>
        public static bool TryParseSalesDate(string salesDate, string dateFormat, out DateTime date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(salesDate))
                return false;

            string text = salesDate.Trim();
            // After Trim a space cannot be at index 0, so any space found separates the date from
            // a trailing time.
            int timeIndex = text.IndexOf(' ');
            if (timeIndex > 0)
                text = text.Substring(0, timeIndex);

            if (DateTime.TryParseExact(text, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return true;

            // The caller's format is skipped here because it has already failed. Order matters for
            // ambiguous text: day-first formats are tried before month-first ones, so the first
            // format that fits wins.
            foreach (string fmt in new[] { "dd/MM/yyyy", "MM/dd/yyyy", "d/M/yyyy", "M/d/yyyy", "dd-MM-yyyy", "dd-MMM-yyyy", "d-MMM-yyyy", "yyyy-MM-dd" })
            {
                if (!string.Equals(fmt, dateFormat, StringComparison.OrdinalIgnoreCase)
                    && DateTime.TryParseExact(text, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    return true;
                }
            }

            // Last resort, when neither the caller's format nor the fixed list matched.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Picks the row that sorts last by SalesDate text, then SalesId text. Returns null for an
        /// empty table.
        /// </summary>
        public string GetLatestSalesId()
        {
            return ReadSingleString(
                "SELECT SalesId FROM SM_SALES_TB\r\n" +
                "ORDER BY SalesDate DESC, SalesId DESC\r\n" +
                "LIMIT 1");
        }

        /// <summary>
        /// Builds the full printable snapshot of an invoice: the header joined to the customer,
        /// lines ordered by item name with HSN codes, the GST/VAT breakdown, the sales category and
        /// the cancelled flag. Returns null with errorMessage when the id is blank, the invoice is
        /// missing, it has no lines, or any query throws.
        /// </summary>
        public PosReceiptSnapshot GetSalesReceipt(string salesId, out string errorMessage)
        {
            errorMessage = null;
            salesId = salesId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(salesId))
            {
                errorMessage = "Enter an invoice number.";
                return null;
            }

            try
            {
                // Reserved1–3 are read back as customer state, cess amount and receipt type. The
                // LEFT JOIN keeps invoices whose customer row is missing, giving an empty name and
                // phone.
                string headerSql =
                    "SELECT s.SalesId, s.SalesDate, s.CustomerId, s.GrossAmount, s.DiscountAmount,\r\n" +
                    "       s.NetAmount, s.TaxAmount, s.GrandTotal, s.PayType, s.UserName, s.HandlingCharges,\r\n" +
                    "       COALESCE(s.Reserved1, '') AS CustomerState,\r\n" +
                    "       COALESCE(s.Reserved2, 0) AS CessAmount,\r\n" +
                    "       COALESCE(s.Reserved3, '') AS ReceiptType,\r\n" +
                    "       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName,\r\n" +
                    "       COALESCE(c.PhoneNo, '') AS CustomerPhone\r\n" +
                    "FROM SM_SALES_TB s\r\n" +
                    "LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = s.CustomerId\r\n" +
                    "WHERE s.SalesId = " + SqlQuote(salesId) + "\r\n" +
                    "LIMIT 1";

                // A missing result table and an empty one are both treated as "Invoice not found."
                DataSet headerSet = m_objDatabaseUtils.GetRecords("Result", headerSql);
                if (headerSet.Tables.Count == 0 || headerSet.Tables[0].Rows.Count == 0)
                {
                    errorMessage = "Invoice not found.";
                    return null;
                }

                DataRow row = headerSet.Tables[0].Rows[0];
                var lines = new System.Collections.Generic.List<PosReceiptLineSnapshot>();

                string linesSql =
                    "SELECT ItemId, ItemName, Price, Quantity, Unit, TotalPrice, TaxRate, TotalTax, Discount\r\n" +
                    "FROM SM_SALES_TRANSACTION_TB\r\n" +
                    "WHERE SalesId = " + SqlQuote(salesId) + "\r\n" +
                    "ORDER BY ItemName";

                DataSet lineSet = m_objDatabaseUtils.GetRecords("Result", linesSql);
                if (lineSet.Tables.Count > 0)
                {
                    // Each line costs one extra HSN lookup through PosTaxBLL.
                    foreach (DataRow lineRow in lineSet.Tables[0].Rows)
                    {
                        string lineItemId = ReadString(lineRow, "ItemId") ?? "";
                        lines.Add(new PosReceiptLineSnapshot
                        {
                            ItemId = lineItemId,
                            ItemName = ReadString(lineRow, "ItemName") ?? "",
                            HsnOrSac = ResolveHsnCode(lineItemId),
                            Price = ReadDouble(lineRow, "Price"),
                            Quantity = ReadDouble(lineRow, "Quantity"),
                            Unit = ReadString(lineRow, "Unit") ?? "",
                            TotalPrice = ReadDouble(lineRow, "TotalPrice"),
                            TaxRate = ReadDouble(lineRow, "TaxRate"),
                            TotalTax = ReadDouble(lineRow, "TotalTax"),
                            Discount = ReadDouble(lineRow, "Discount")
                        });
                    }
                }

                // A header without line rows is treated as unusable for a receipt.
                if (lines.Count == 0)
                {
                    errorMessage = "Invoice has no line items.";
                    return null;
                }

                // The tax breakdown is read from the stored tax-description rows, not recomputed
                // from the lines.
                SalesTaxBreakdown taxBreakdown = SalesTaxBreakdownReader.QueryForSales(m_objDatabaseUtils, salesId);
                int? salesCategoryId = ReadSalesCategoryId(salesId);

                // The document title is fixed. IsCancelled is true when any rollback row exists
                // for the bill.
                return new PosReceiptSnapshot
                {
                    DocumentNo = ReadString(row, "SalesId") ?? salesId,
                    DocumentDate = ReadString(row, "SalesDate") ?? "",
                    DocumentTitle = "TAX INVOICE",
                    CustomerId = ReadString(row, "CustomerId") ?? "",
                    CustomerName = ReadString(row, "CustomerName") ?? "",
                    CustomerPhone = ReadString(row, "CustomerPhone") ?? "",
                    CustomerState = ReadString(row, "CustomerState") ?? "",
                    PaymentType = ReadString(row, "PayType") ?? "",
                    SalesPerson = ReadString(row, "UserName") ?? "",
                    ReceiptType = ReadString(row, "ReceiptType") ?? "",
                    GrossAmount = ReadDouble(row, "GrossAmount"),
                    DiscountAmount = ReadDouble(row, "DiscountAmount"),
                    NetAmount = ReadDouble(row, "NetAmount"),
                    TaxAmount = ReadDouble(row, "TaxAmount"),
                    CessAmount = ReadDouble(row, "CessAmount"),
                    HandlingCharges = ReadDouble(row, "HandlingCharges"),
                    GrandTotal = ReadDouble(row, "GrandTotal"),
                    IsCancelled = IsSalesCancelled(salesId),
                    CgstAmount = taxBreakdown.Cgst,
                    SgstAmount = taxBreakdown.Sgst,
                    IgstAmount = taxBreakdown.Igst,
                    VatAmount = taxBreakdown.Vat,
                    SalesCategoryId = salesCategoryId,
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
        /// CGST / SGST / IGST (and optionally VAT) totals stored when the bill was saved.
        /// </summary>
        public SalesTaxBreakdown GetSalesTaxBreakdown(string salesId) =>
            SalesTaxBreakdownReader.QueryForSales(m_objDatabaseUtils, salesId);

        /// <summary>Line items for an existing invoice (for cancel/rollback UI).</summary>
        public IReadOnlyList<SalesBillLineDetail> GetSalesBillLines(string salesId)
        {
            // Every line reports how much can still be returned: the sold quantity minus all
            // quantities already rolled back, never below 0. For example, 5 sold with 2 returned
            // earlier leaves 3. salesId must not be null, and a blank id gives an empty list.
            var lines = new System.Collections.Generic.List<SalesBillLineDetail>();
            salesId = salesId.Trim();
            if (string.IsNullOrWhiteSpace(salesId))
                return lines;

            string sql =
                "SELECT ItemId, ItemName, Price, Quantity, Unit, TotalPrice, TaxRate, TotalTax\r\n" +
                "FROM SM_SALES_TRANSACTION_TB\r\n" +
                "WHERE SalesId = " + SqlQuote(salesId) + "\r\n" +
                "ORDER BY ItemName";

            DataSet set = m_objDatabaseUtils.GetRecords("Result", sql);
            if (set.Tables.Count == 0)
                return lines;

            foreach (DataRow row in set.Tables[0].Rows)
            {
                string itemId = ReadString(row, "ItemId") ?? "";
                double saleQty = ReadDouble(row, "Quantity");
                // Runs one rollback-sum query per line.
                double rolledQty = GetRollbackedQuantity(salesId, itemId);
                double remainingQty = Math.Max(0, saleQty - rolledQty);

                // Stock figures are filled in only for items whose product currently tracks
                // quantity. For other items, AvailableStock stays 0 and StockAvailable stays
                // false.
                bool trackQuantity = ShouldRestoreStock(itemId);
                double availableStock = 0;
                bool stockOk = false;
                if (trackQuantity)
                {
                    // For an item whose SetQuantity is not 1, ReadStockQuantity returns
                    // double.MaxValue, and that value appears as AvailableStock.
                    availableStock = ReadStockQuantity(itemId);
                    stockOk = true;
                }

                lines.Add(new SalesBillLineDetail
                {
                    ItemId = itemId,
                    ItemName = ReadString(row, "ItemName") ?? "",
                    Quantity = saleQty,
                    RemainingQuantity = remainingQty,
                    Unit = ReadString(row, "Unit") ?? "",
                    UnitPrice = ReadDouble(row, "Price"),
                    TaxRate = ReadDouble(row, "TaxRate"),
                    TotalTax = ReadDouble(row, "TotalTax"),
                    TotalPrice = ReadDouble(row, "TotalPrice"),
                    TrackQuantity = trackQuantity,
                    AvailableStock = availableStock,
                    StockAvailable = stockOk
                });
            }

            return lines;
        }

        /// <summary>
        /// Total quantity already returned for one item on one bill, summed over all rollback rows.
        /// COALESCE makes "no rows" come back as 0.
        /// </summary>
        private double GetRollbackedQuantity(string salesId, string itemId)
        {
            string sql =
                "SELECT COALESCE(SUM(QtyReturned), 0)\r\n" +
                "FROM SM_ROLLBACK_TB\r\n" +
                "WHERE BillNo = " + SqlQuote(salesId) + " AND ItemId = " + SqlQuote(itemId);

            string raw = ReadSingleString(sql);

            // Parse the sum; if null/empty/not a valid number → 0
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double qty))
                return 0;

            return qty;
        }

        /// <summary>
        /// With exactOnly, the search uses SalesId equality and a limit of 1. Otherwise it runs a
        /// LIKE search returning up to 10. A result whose id equals the input, ignoring case, is
        /// chosen first. In the non-exact case a single partial match is also accepted, while
        /// several partial matches return null with no message.
        /// </summary>
        private SalesBillSummary TryGetSalesBillSummary(string salesId, bool exactOnly, out string errorMessage)
        {
            errorMessage = null;
            // salesId must not be null.
            salesId = salesId.Trim();
            if (string.IsNullOrWhiteSpace(salesId))
            {
                errorMessage = "Enter an invoice number.";
                return null;
            }

            var results = SearchSalesBillsCore(salesId, exactOnly ? 1 : 10, out errorMessage, exactOnly);
            if (!string.IsNullOrWhiteSpace(errorMessage))
                return null;

            if (results.Count == 0)
            {
                errorMessage = "Invoice not found.";
                return null;
            }

            SalesBillSummary exact = results.FirstOrDefault(matches => matches.SalesId.Equals(salesId, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;

            if (exactOnly)
            {
                errorMessage = "Invoice not found.";
                return null;
            }

            return results.Count == 1 ? results[0] : null;
        }

        /// <summary>
        /// Queries invoices by SalesId, using equality or contains, together with their line
        /// counts, newest SalesDate text first. The INNER JOIN drops invoices with no line rows.
        /// Exceptions are caught, and errorMessage is returned with whatever rows were already
        /// collected.
        /// </summary>
        private System.Collections.Generic.List<SalesBillSummary> SearchSalesBillsCore(
            string searchText,
            int maxResults,
            out string errorMessage,
            bool exactOnly = false)
        {
            errorMessage = null;
            var results = new System.Collections.Generic.List<SalesBillSummary>();
            searchText = searchText.Trim();
            if (string.IsNullOrWhiteSpace(searchText))
                return results;

            try
            {
                // The LIKE pattern goes through SqlLikeContains, so % and _ typed by the user
                // match literally.
                string idWhere = exactOnly
                    ? "s.SalesId = " + SqlQuote(searchText)
                    : "s.SalesId LIKE " + SqlLikeContains(searchText);

                string sql =
                    $"SELECT s.SalesId, s.SalesDate, s.CustomerId, s.GrandTotal, s.Status,\r\n" +
                    "       COUNT(t.ItemId) AS LineCount\r\n" +
                    "FROM SM_SALES_TB s\r\n" +
                    "INNER JOIN SM_SALES_TRANSACTION_TB t ON t.SalesId = s.SalesId\r\n" +
                    $"WHERE {idWhere}\r\n" +
                    "GROUP BY s.SalesId, s.SalesDate, s.CustomerId, s.GrandTotal, s.Status\r\n" +
                    "ORDER BY s.SalesDate DESC, s.SalesId DESC\r\n" +
                    $"LIMIT {Math.Max(1, maxResults)}";

                DataSet set = m_objDatabaseUtils.GetRecords("Result", sql);
                if (set.Tables.Count == 0)
                    return results;

                foreach (DataRow row in set.Tables[0].Rows)
                {
                    results.Add(MapSalesBillSummary(row));
                }

                return results;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return results;
            }
        }

        /// <summary>
        /// A null or blank filter selects every invoice (1 = 1). Otherwise the text matches when
        /// any one of six columns contains it, with Reserved1 being the customer state. Exceptions
        /// come back through errorMessage with the rows collected so far.
        /// </summary>
        private System.Collections.Generic.List<SalesBillSummary> ListSalesBillsForBrowseCore(
            string filterText,
            int maxResults,
            out string errorMessage)
        {
            errorMessage = null;
            var results = new System.Collections.Generic.List<SalesBillSummary>();
            filterText = filterText?.Trim() ?? "";

            try
            {
                string where = string.IsNullOrWhiteSpace(filterText)
                    ? "1 = 1"
                    : "(\r\n" +
                      "  s.SalesId LIKE " + SqlLikeContains(filterText) + "\r\n" +
                      "  OR s.CustomerId LIKE " + SqlLikeContains(filterText) + "\r\n" +
                      "  OR c.FirstName LIKE " + SqlLikeContains(filterText) + "\r\n" +
                      "  OR c.LastName LIKE " + SqlLikeContains(filterText) + "\r\n" +
                      "  OR TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) LIKE " + SqlLikeContains(filterText) + "\r\n" +
                      "  OR s.Reserved1 LIKE " + SqlLikeContains(filterText) + "\r\n" +
                      ")";

                // Grouping by every selected column that is not aggregated gives one row per
                // invoice with its line count. The customer name is first and last name joined
                // with a space, then trimmed.
                string sql =
                    $"SELECT s.SalesId, s.SalesDate, s.CustomerId, s.GrandTotal, s.Status, s.PayType,\r\n" +
                    "       COALESCE(s.Reserved1, '') AS CustomerState,\r\n" +
                    "       TRIM(COALESCE(c.FirstName, '') || ' ' || COALESCE(c.LastName, '')) AS CustomerName,\r\n" +
                    "       COUNT(t.ItemId) AS LineCount\r\n" +
                    "FROM SM_SALES_TB s\r\n" +
                    "INNER JOIN SM_SALES_TRANSACTION_TB t ON t.SalesId = s.SalesId\r\n" +
                    "LEFT JOIN SM_CUSTOMER_TB c ON c.CustomerId = s.CustomerId\r\n" +
                    $"WHERE {where}\r\n" +
                    "GROUP BY s.SalesId, s.SalesDate, s.CustomerId, s.GrandTotal, s.Status, s.PayType, s.Reserved1, c.FirstName, c.LastName\r\n" +
                    "ORDER BY s.SalesDate DESC, s.SalesId DESC\r\n" +
                    $"LIMIT {Math.Max(1, maxResults)}";

                DataSet set = m_objDatabaseUtils.GetRecords("Result", sql);
                if (set.Tables.Count == 0)
                    return results;

                foreach (DataRow row in set.Tables[0].Rows)
                    results.Add(MapSalesBillSummary(row));

                return results;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return results;
            }
        }

        /// <summary>
        /// Columns missing from a query, such as CustomerName, CustomerState and PayType in the
        /// search variant, come back as empty strings. A bill counts as cancelled when its Status
        /// is 0 or any rollback row exists. The rollback query is skipped when the status already
        /// says cancelled.
        /// </summary>
        private SalesBillSummary MapSalesBillSummary(DataRow row)
        {
            string salesId = ReadString(row, "SalesId") ?? "";
            return new SalesBillSummary
            {
                SalesId = salesId,
                SalesDate = ReadString(row, "SalesDate") ?? "",
                CustomerId = ReadString(row, "CustomerId") ?? "",
                CustomerName = ReadString(row, "CustomerName") ?? "",
                CustomerState = ReadString(row, "CustomerState") ?? "",
                PayType = ReadString(row, "PayType") ?? "",
                GrandTotal = ReadDouble(row, "GrandTotal"),
                LineCount = ReadInt(row, "LineCount"),
                IsCancelled = !string.IsNullOrWhiteSpace(salesId)
                              && (IsSalesStatusCancelled(row) || IsSalesCancelled(salesId))
            };
        }

        /// <summary>
        /// Returns false when the column is absent or null. Otherwise a value read as 0 means
        /// cancelled, and text that does not parse also reads as 0 through ReadInt.
        /// </summary>
        private static bool IsSalesStatusCancelled(DataRow row)
        {
            if (!row.Table.Columns.Contains("Status") || row["Status"] == DBNull.Value)
                return false;

            return ReadInt(row, "Status") == 0;
        }

        /// <summary>Quoted LIKE pattern matching the value anywhere, with wildcards escaped.</summary>
        private static string SqlLikeContains(string value)
        {
            // Single quotes are doubled for the SQL literal. Backslash is escaped first, so the
            // backslashes added for % and _ are not escaped again. For example, 50%_a becomes
            // '%50\%\_a%' ESCAPE '\'.
            string escaped = (value ?? "")
                .Replace("'", "''")
                .Replace("\\", "\\\\")
                .Replace("%", "\\%")
                .Replace("_", "\\_");
            return "'%" + escaped + "%' ESCAPE '\\'";
        }

        /// <summary>
        /// Any rollback row for the bill makes this true, even one covering part of a single line.
        /// salesId must not be null, and a blank id is never cancelled.
        /// </summary>
        public bool IsSalesCancelled(string salesId)
        {
            salesId = salesId.Trim();
            if (string.IsNullOrWhiteSpace(salesId))
                return false;

            string sql = "SELECT BillNo FROM SM_ROLLBACK_TB WHERE BillNo = " + SqlQuote(salesId) + " LIMIT 1";
            return !string.IsNullOrWhiteSpace(ReadSingleString(sql));
        }

        /// <summary>
        /// Cancels everything still returnable on an invoice in one step. For each line with
        /// remaining quantity, it requests a return of that quantity and puts it back into stock
        /// only when the item is tracked. It refunds the unit amount paid times the quantity and
        /// passes the negated refund total as the shop-balance change. The customer balance is left
        /// alone. For example, 3 remaining at 40 paid per unit refund 120 and move the shop balance
        /// by -120.
        /// </summary>
        public CancelSalesResult CancelSales(string salesId, string cancelReason, string rollbackDate, string userName)
        {
            salesId = salesId.Trim();
            if (string.IsNullOrWhiteSpace(salesId))
                return CancelSalesResult.Fail("Enter an invoice number.");

            SalesBillSummary summary = GetSalesBillSummary(salesId, out string summaryError);
            if (summary == null)
                return CancelSalesResult.Fail(summaryError ?? "Invoice not found.");

            IReadOnlyList<SalesBillLineDetail> lines = GetSalesBillLines(salesId);
            // A bill with rollback rows that still has some remaining quantity passes this check,
            // so a partly returned bill can be finished.
            if (summary.IsCancelled && lines.All(l => l.RemainingQuantity <= 0.0001))
                return CancelSalesResult.Fail("This invoice is already fully cancelled.");

            var lineRequests = new System.Collections.Generic.List<SalesCancelLineRequest>();
            foreach (SalesBillLineDetail line in lines)
            {
                if (line.RemainingQuantity <= 0.0001)
                    continue;

                double unitPaid = line.GetUnitAmountPaid();
                lineRequests.Add(new SalesCancelLineRequest
                {
                    ItemId = line.ItemId,
                    QtyReturned = line.RemainingQuantity,
                    QtyUpdatedToStock = line.TrackQuantity ? line.RemainingQuantity : 0,
                    QtyReplaced = 0,
                    TotalAmount = unitPaid * line.RemainingQuantity,
                    AmountReturned = unitPaid * line.RemainingQuantity,
                    Deduction = 0,
                    CauseOfReturn = cancelReason ?? ""
                });
            }

            // Only lines with remaining quantity become requests, so an empty list means nothing
            // is left to return.
            if (lineRequests.Count == 0)
                return CancelSalesResult.Fail("Invoice has no remaining line items to cancel.");

            double shopDelta = -lineRequests.Sum(l => l.AmountReturned);
            return CancelSales(new SalesCancelRequest
            {
                SalesId = salesId,
                RollbackDate = rollbackDate,
                UserName = userName,
                ReturnMoney = true,
                AdjustWithCustomerBalance = false,
                CustomerNewBalance = 0,
                ShopBalanceDelta = shopDelta,
                Lines = lineRequests
            });
        }

        /// <summary>
        /// Validates each requested line against what remains on the bill. It then queues one
        /// rollback row per line, net stock increases, an optional fixed customer balance, Status 0
        /// on the header and an optional shop-balance increment, and runs them together. Validation
        /// stops at the first failing line, before anything is executed.
        /// </summary>
        public CancelSalesResult CancelSales(SalesCancelRequest request)
        {
            string salesId = (request.SalesId ?? "").Trim();
            if (string.IsNullOrWhiteSpace(salesId))
                return CancelSalesResult.Fail("Enter an invoice number.");

            if (request.Lines == null || request.Lines.Count == 0)
                return CancelSalesResult.Fail("Add at least one rollback line.");

            SalesBillSummary summary = GetSalesBillSummary(salesId, out string summaryError);
            if (summary == null)
                return CancelSalesResult.Fail(summaryError ?? "Invoice not found.");

            if (summary.IsCancelled && GetSalesBillLines(salesId).All(l => l.RemainingQuantity <= 0.0001))
                return CancelSalesResult.Fail("This invoice is already fully cancelled.");

            // Gives one entry per item id. ToDictionary throws ArgumentException if the bill holds
            // two lines whose ids are equal ignoring case.
            Dictionary<string, SalesBillLineDetail> linesByItem = GetSalesBillLines(salesId)
                .ToDictionary(l => l.ItemId, StringComparer.OrdinalIgnoreCase);

            var queries = new System.Collections.Generic.List<string>();
            var stockDelta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Rollback ids start from the current row count and are advanced in memory by
            // AllocateRollbackId, so each id handed out in this loop is different even though none
            // are inserted yet.
            int candidateId = PeekNextRollbackIdCandidate();

            foreach (SalesCancelLineRequest lineRequest in request.Lines)
            {
                string itemId = (lineRequest.ItemId ?? "").Trim();
                if (string.IsNullOrWhiteSpace(itemId))
                    return CancelSalesResult.Fail("Each rollback line must reference an item.");

                if (lineRequest.QtyReturned <= 0)
                    return CancelSalesResult.Fail($"Quantity returned must be greater than zero for item {itemId}.");

                // Replaced and restocked quantities are each limited to the returned quantity,
                // with a 0.0001 margin.
                if (lineRequest.QtyReplaced > lineRequest.QtyReturned + 0.0001)
                    return CancelSalesResult.Fail($"Qty replaced cannot exceed qty returned for item {itemId}.");

                if (lineRequest.QtyUpdatedToStock > lineRequest.QtyReturned + 0.0001)
                    return CancelSalesResult.Fail($"Qty updated to stock cannot exceed qty returned for item {itemId}.");

                // An item id that is not on the bill fails here, compared ignoring case through
                // the dictionary.
                if (!linesByItem.TryGetValue(itemId, out SalesBillLineDetail saleLine))
                    return CancelSalesResult.Fail($"Item {itemId} is not on this invoice.");

                // RemainingQuantity already has earlier rollbacks taken off, so this limits the
                // return to what is still outstanding for the item.
                if (lineRequest.QtyReturned > saleLine.RemainingQuantity + 0.0001)
                {
                    return CancelSalesResult.Fail(
                        $"Qty returned ({lineRequest.QtyReturned:0.##}) exceeds remaining quantity ({saleLine.RemainingQuantity:0.##}) for item {itemId}.");
                }

                // When ReturnMoney is false, the refund and deduction are written as 0. Negative
                // values are raised to 0.
                double amountReturned = request.ReturnMoney ? Math.Max(0, lineRequest.AmountReturned) : 0;
                double deduction = request.ReturnMoney ? Math.Max(0, lineRequest.Deduction) : 0;
                // A TotalAmount of 0 or less is derived from the unit amount paid. For example, 25
                // per unit times 4 returned gives 100.
                double totalAmount = lineRequest.TotalAmount > 0
                    ? lineRequest.TotalAmount
                    : saleLine.GetUnitAmountPaid() * lineRequest.QtyReturned;

                string rollbackId = AllocateRollbackId(ref candidateId);
                queries.Add("INSERT INTO SM_ROLLBACK_TB\r\n" +
                            "  (RollBackID, RollBackDate, BillNo, CustomerId, ItemId, QtyReturned, TotalAmount,\r\n" +
                            "   QtyUpdatedToStock, QtyReplaced, AmountReturned, Deduction, CauseOfReturn)\r\n" +
                            "VALUES (\r\n" +
                            $"  {SqlQuote(rollbackId)}, {SqlQuote(request.RollbackDate)}, {SqlQuote(salesId)},\r\n" +
                            $"  {SqlQuote(summary.CustomerId)}, {SqlQuote(itemId)},\r\n" +
                            $"  {lineRequest.QtyReturned.ToString(CultureInfo.InvariantCulture)},\r\n" +
                            $"  {totalAmount.ToString(CultureInfo.InvariantCulture)},\r\n" +
                            $"  {lineRequest.QtyUpdatedToStock.ToString(CultureInfo.InvariantCulture)},\r\n" +
                            $"  {lineRequest.QtyReplaced.ToString(CultureInfo.InvariantCulture)},\r\n" +
                            $"  {amountReturned.ToString(CultureInfo.InvariantCulture)},\r\n" +
                            $"  {deduction.ToString(CultureInfo.InvariantCulture)},\r\n" +
                            $"  {SqlQuote(lineRequest.CauseOfReturn ?? "")}\r\n" +
                            ")");

                // Only the quantity sent back to stock for a tracked item changes stock. Amounts
                // for the same item are summed first.
                if (ShouldRestoreStock(itemId) && Math.Abs(lineRequest.QtyUpdatedToStock) > 0.0001)
                    stockDelta[itemId] = stockDelta.GetValueOrDefault(itemId) + lineRequest.QtyUpdatedToStock;
            }

            foreach ((string itemId, double qty) in stockDelta)
            {
                // The new level is computed from the stock read now and written as a fixed
                // quantity, for example 7 in stock plus 2 restocked writes 9.
                double balance = ReadStockQuantity(itemId) + qty;
                queries.Add(
                    "UPDATE SM_STOCK_TB\r\n" +
                    "SET Quantity = " + balance.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "WHERE ItemId = " + SqlQuote(itemId));
            }

            // CustomerNewBalance is written exactly as given, so the caller must compute it. This
            // runs only when the bill has a customer and AdjustWithCustomerBalance is set.
            if (!string.IsNullOrWhiteSpace(summary.CustomerId) && request.AdjustWithCustomerBalance)
            {
                queries.Add(
                    "UPDATE SM_CUSTOMER_TB\r\n" +
                    "SET Balance = " + request.CustomerNewBalance.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                    "WHERE CustomerId = " + SqlQuote(summary.CustomerId.Trim()));
            }

            // IsSalesStatusCancelled reads Status 0 as cancelled. It is set even when only part of
            // the bill is returned.
            queries.Add("UPDATE SM_SALES_TB SET Status = 0 WHERE SalesId = " + SqlQuote(salesId));

            // The shop-balance change is taken from the request as is, and changes within 0.0001
            // of zero are skipped.
            if (Math.Abs(request.ShopBalanceDelta) > 0.0001)
                queries.Add(BuildAdjustShopBalanceQuery(request.ShopBalanceDelta));

            if (!m_objDatabaseUtils.ExecuteInTransaction(queries))
            {
                string error = m_objDatabaseUtils.GetErrorMessage();
                return CancelSalesResult.Fail(string.IsNullOrWhiteSpace(error) ? "Failed to cancel sales." : error);
            }

            return CancelSalesResult.Ok(salesId);
        }

        /// <summary>
        /// Single-id form of the PeekNextRollbackIdCandidate and AllocateRollbackId pair.
        /// </summary>
        private string GenerateNextRollbackId()
        {
            int candidate = PeekNextRollbackIdCandidate();
            return AllocateRollbackId(ref candidate);
        }

        /// <summary>
        /// Returns the number of rollback rows, or 0 when it cannot be parsed. AllocateRollbackId
        /// increments before its first try, so the first candidate tried is this count plus 1.
        /// </summary>
        private int PeekNextRollbackIdCandidate()
        {
            int count = int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_ROLLBACK_TB"), out var c) ? c : 0;
            return count;
        }

        /// <summary>Returns the next unused rollback id; <paramref name="candidate"/> advances on each try.</summary>
        private string AllocateRollbackId(ref int candidate)
        {
            // Loops until an unused id is found, and ids are plain invariant-culture numbers. For
            // example, candidate 7 with ids 8 and 9 taken returns "10" and leaves candidate at 10.
            for (;;)
            {
                candidate++;
                string id = candidate.ToString(CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(ReadSingleString(
                    "SELECT RollBackID FROM SM_ROLLBACK_TB WHERE RollBackID = " + SqlQuote(id) + " LIMIT 1")))
                {
                    return id;
                }
            }
        }

        /// <summary>
        /// Reads the product fresh on every call. An unknown item counts as not tracked.
        /// </summary>
        private bool ShouldRestoreStock(string itemId)
        {
            StockItem item = productsBll.GetProduct(itemId, out _);
            return item?.TrackQuantity ?? false;
        }

        /// <summary>
        /// A blank id or a missing POS stock record gives an empty HSN code.
        /// </summary>
        private string ResolveHsnCode(string itemId)
        {
            itemId = itemId?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(itemId))
                return "";

            PosStockDetails pos = posTaxBll.GetPosStockDetails(itemId, out _);
            return pos?.HsnCode?.Trim() ?? "";
        }

        /// <summary>
        /// A missing column, DB null and whitespace-only text all read as null. Other text is
        /// trimmed.
        /// </summary>
        private static string ReadString(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return null;

            string text = Convert.ToString(row[column])?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Yields the tax-description rows for one line. When the line has no per-rate detail, a
        /// single row with category '0' carries the line's own TaxRate and TotalTax, and nothing is
        /// written when that total is 0 or less.
        /// </summary>
        private IEnumerable<string> BuildTaxDescriptionQueries(
            string salesId,
            SalesLineDraft line,
            BillTaxMode billTaxMode)
        {
            if (line.TaxRates.Count > 0)
            {
                // The line's total tax (after discount) is split by each rate's share, so the rows
                // add up to it. Example: rates 9 and 9 on 36 tax give 18 each. Only a rate with no
                // percent to share by takes its stored per-unit amount times the quantity.
                double totalRate = line.TaxRates.Sum(r => r.TaxRate);
                foreach (ItemTaxRate rate in line.TaxRates)
                {
                    double taxAmount = rate.TaxRate > 0 && totalRate > 0
                        ? line.TotalTax * (rate.TaxRate / totalRate)
                        : rate.TaxAmount * line.Quantity;

                    // A rate whose computed amount is zero or negative gets no row.
                    if (taxAmount <= 0)
                        continue;

                    yield return
                        "INSERT INTO SM_POS_TAX_DESCRIPTION_TB\r\n" +
                        "  (SalesId, ItemId, TaxCategoryId, TaxRate, TotalTaxAmount)\r\n" +
                        $"VALUES ({SqlQuote(salesId)}, {SqlQuote(line.ItemId)}, " +
                        FormattableString.Invariant($"{SqlQuote(rate.TaxCategoryId)}, {rate.TaxRate}, {taxAmount})");
                }
                // Ends the sequence here, so the single fallback row is never added once per-rate
                // rows were handled.
                yield break;
            }

            if (line.TotalTax <= 0)
                yield break;

            yield return
                "INSERT INTO SM_POS_TAX_DESCRIPTION_TB\r\n" +
                "  (SalesId, ItemId, TaxCategoryId, TaxRate, TotalTaxAmount)\r\n" +
                FormattableString.Invariant($"VALUES ({SqlQuote(salesId)}, {SqlQuote(line.ItemId)}, '0', {line.TaxRate}, {line.TotalTax})");
        }

        /// <summary>
        /// Returns null when no sales-type row exists or its value is not an integer.
        /// </summary>
        private int? ReadSalesCategoryId(string salesId)
        {
            string raw = ReadSingleString(
                "SELECT SalesCategoryId FROM SM_POS_SALES_TYPE_TB\r\n" +
                "WHERE SalesId = " + SqlQuote(salesId) + "\r\n" +
                "LIMIT 1");

            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int categoryId)
                ? categoryId
                : null;
        }

        /// <summary>
        /// General mode, and items without rate rows, use the product's own TaxPercentage. GST mode
        /// hands the rates, supply location and cess option to GstSupplyTax.CombinedRate. Any other
        /// mode sums every rate that is not cess, so rates 5 and 5 plus a cess row give 10.
        /// excludeCess is only passed on in GST mode.
        /// </summary>
        public double ResolveCombinedTaxPercent(
            StockItem product,
            IReadOnlyList<ItemTaxRate> taxRates,
            BillTaxMode billTaxMode,
            bool isInsideStateSupply,
            bool excludeCess = false)
        {
            if (billTaxMode == BillTaxMode.General)
                return product.TaxPercentage;

            if (taxRates.Count == 0)
                return product.TaxPercentage;

            if (billTaxMode == BillTaxMode.Gst)
                return GstSupplyTax.CombinedRate(taxRates, isInsideStateSupply, product.TaxPercentage, excludeCess);

            return taxRates
                .Where(rate => !GstCessCalculator.IsCessRate(rate))
                .Sum(rate => rate.TaxRate);
        }

        /// <summary>
        /// Allows selling down to zero, with a 0.0001 shortfall tolerated. For example, 2 in stock
        /// with 2 requested passes, while 2.5 requested fails and the message shows the stock to
        /// two decimals.
        /// </summary>
        private bool CanSellQuantity(string itemId, double quantity, out string errorMessage)
        {
            errorMessage = null;
            double available = ReadStockQuantity(itemId);
            if (available - quantity < -0.0001)
            {
                errorMessage = $"Insufficient stock for item {itemId}. Available: {available:0.##}.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// An item with no stock row reads as 0, so a tracked item without a row cannot be sold.
        /// When SetQuantity is not 1 the item reads as double.MaxValue, so any quantity passes the
        /// stock checks. itemId must not be null.
        /// </summary>
        private double ReadStockQuantity(string itemId)
        {
            string sql =
                "SELECT Quantity, SetQuantity\r\n" +
                "FROM SM_STOCK_TB\r\n" +
                $"WHERE ItemId = {SqlQuote(itemId.Trim())}\r\n" +
                "LIMIT 1";

            DataSet set = m_objDatabaseUtils.GetRecords("Result", sql);
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0)
                return 0;

            DataRow row = set.Tables[0].Rows[0];
            int setQuantity = ReadInt(row, "SetQuantity");
            if (setQuantity != 1)
                return double.MaxValue;

            return ReadDouble(row, "Quantity");
        }

        /// <summary>
        /// Returns the first column of the first row as trimmed text, or null for no rows, DB null
        /// or blank text. Callers treat null as "not found".
        /// </summary>
        private string ReadSingleString(string sql)
        {
            DataSet set = m_objDatabaseUtils.GetRecords("Result", sql);
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0)
                return null;

            object value = set.Tables[0].Rows[0][0];
            if (value == DBNull.Value || value == null)
                return null;

            string text = Convert.ToString(value)?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Values are parsed from their string form with invariant culture. Missing, null or
        /// unparsable values read as 0.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;

            return double.TryParse(Convert.ToString(row[column]), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
        }

        /// <summary>
        /// Follows the same rules as ReadDouble. A value such as "1.0" does not parse as an int and
        /// reads as 0.
        /// </summary>
        private static int ReadInt(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
                return 0;

            return int.TryParse(Convert.ToString(row[column]), out int v) ? v : 0;
        }

        /// <summary>
        /// A blank id, or a balance that is missing or cannot be parsed, reads as 0. customerId
        /// must not be null.
        /// </summary>
        private double ReadCustomerBalance(string customerId)
        {
            customerId = customerId.Trim();
            if (string.IsNullOrWhiteSpace(customerId))
                return 0;

            string raw = ReadSingleString(
                "SELECT Balance\r\n" +
                "FROM SM_CUSTOMER_TB\r\n" +
                $"WHERE CustomerId = {SqlQuote(customerId)}\r\n" +
                "LIMIT 1");

            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double balance)
                ? balance
                : 0;
        }

        /// <summary>
        /// Returns null when the invoice row is gone. A null CustomerId becomes an empty string.
        /// </summary>
        private ExistingSalesHeader ReadSalesHeaderRow(string salesId)
        {
            DataSet set = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT CustomerId, GrandTotal\r\n" +
                "FROM SM_SALES_TB\r\n" +
                $"WHERE SalesId = {SqlQuote(salesId)}\r\n" +
                "LIMIT 1");

            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0)
                return null;

            DataRow row = set.Tables[0].Rows[0];
            return new ExistingSalesHeader
            {
                CustomerId = ReadString(row, "CustomerId") ?? "",
                GrandTotal = ReadDouble(row, "GrandTotal")
            };
        }

        /// <summary>
        /// Rows with a blank ItemId are skipped. The same item may appear more than once, and
        /// callers sum those rows.
        /// </summary>
        private System.Collections.Generic.List<ExistingSalesLine> ReadSalesLineRows(string salesId)
        {
            var lines = new System.Collections.Generic.List<ExistingSalesLine>();
            DataSet set = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT ItemId, Quantity\r\n" +
                $"FROM SM_SALES_TRANSACTION_TB\r\nWHERE SalesId = {SqlQuote(salesId)}");

            if (set.Tables.Count == 0)
                return lines;

            foreach (DataRow row in set.Tables[0].Rows)
            {
                string itemId = ReadString(row, "ItemId") ?? "";
                if (string.IsNullOrWhiteSpace(itemId))
                    continue;

                lines.Add(new ExistingSalesLine
                {
                    ItemId = itemId,
                    Quantity = ReadDouble(row, "Quantity")
                });
            }

            return lines;
        }

        /// <summary>
        /// Checks SQLite's sqlite_master catalogue for a table with exactly this name.
        /// </summary>
        private bool TableExists(string table)
        {
            DataSet set = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT 1\r\n" +
                "FROM sqlite_master\r\n" +
                "WHERE type = 'table'\r\n" +
                $"  AND name = {SqlQuote(table)}\r\n" +
                "LIMIT 1");

            return set.Tables.Count > 0 && set.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// The increment happens in SQL, with a null balance counted as 0. For example, delta -120
        /// on 1000 gives 880. With no WHERE clause it applies to every row of SM_SETTINGS_TB.
        /// </summary>
        private static string BuildAdjustShopBalanceQuery(double delta)
        {
            return "UPDATE SM_SETTINGS_TB\r\n" +
                   "SET CurrentBalance = COALESCE(CurrentBalance, 0) + " +
                   delta.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any embedded ones, and null becomes ''. For
        /// example, it's becomes 'it''s'.
        /// </summary>
        private static string SqlQuote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

        /// <summary>
        /// Holds the parts of an old invoice header that UpdateBill needs to undo its effect on
        /// balances.
        /// </summary>
        private sealed class ExistingSalesHeader
        {
            public string CustomerId { get; init; } = "";

            public double GrandTotal { get; init; }
        }

        /// <summary>
        /// One stored item quantity from an invoice, as read by ReadSalesLineRows. UpdateBill sums
        /// these per item.
        /// </summary>
        private sealed class ExistingSalesLine
        {
            public string ItemId { get; init; } = "";

            public double Quantity { get; init; }
        }
    }
}
