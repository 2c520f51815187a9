/*
 * Drives the Billing page's sales modes end to end: POS Sales Checkout, Retrieve Hold Bill, Issue
 * Quotation, Sales Checkout (Quotation) and Cancel Sales. Each test starts its own AppSession,
 * seeds products and customers through the TestSteps helpers, and opens a mode to get its state
 * object. It then sets properties and runs commands inside Ui calls, usually reading the bill
 * number before SaveCommand so the saved rows can be queried by it. Checks go to the database
 * through Number, Scalar and TaxCategories, or to the files and URIs the headless host records.
 * Hold bills and quotations share SM_POS_QUOTATION_TB and are told apart by Reserved3, so several
 * tests check that each mode sees only its own kind.
 */
using System.Data;
using System.Globalization;
using System.Text;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.Controllers;
using MiveZo.Controls.Billing;
using MiveZo.DS;
using MiveZo.Host;
using MiveZo.Services;
using Xunit;
using static MiveZo.Tests.TestSteps;

namespace MiveZo.Tests;

/// <summary>
/// The Billing page's sales modes, driven as a user would: the page is shown, a mode picked, fields
/// typed and commands run on the app's UI thread; results are read from the database or the
/// written PDF.
/// </summary>
public class SalesTests
{
    /// <summary>
    /// The tax split follows the customer's state against the shop's: Meera shares Kerala with the
    /// shop and gets two tax rows, while Ravi in Tamil Nadu gets one.
    /// </summary>
    [Fact]
    public async Task SalesBill_SavesSaleTaxRowsStockAndBalances_CustomerStateDecidesGstSplit()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s, "Kerala");
        // The assertions below take 118 as the price and 10 as the opening stock: two sold leave
        // 8, and one more leaves 7.
        AddProduct(s, "G1", "Table Fan", 118, 10);
        // The rates 9, 9 and 18 put an 18% tax inside the 118 price, so one fan is 100 of value
        // plus 18 of tax. The categories loaded for BillTaxMode.Gst are passed straight back, and
        // the error text becomes the assertion message if saving fails.
        Assert.True(s.Get<PosTaxBLL>().SaveGstTaxSettings("G1", "Table Fan", 118, "8414", 9, 9, 18, 0, 0,
            s.Get<PosTaxBLL>().LoadTaxCategories(BillTaxMode.Gst, out _), false, out var taxError), taxError);
        await AddCustomerAsync(s, "C1", "Meera", "Kerala");
        await AddCustomerAsync(s, "C2", "Ravi", "Tamil Nadu");
        // Captured before the first sale so the shop's cash movement is checked as a difference
        // rather than as an absolute figure.
        double shopBefore = ShopBalance(s);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");

        // Same state, partly paid: CGST + SGST, the unpaid part goes on the customer.
        await SelectCustomerAsync(s, pos, "Meera", "C1");
        // The bill number is read before SaveCommand runs because the queries below find the saved
        // rows by it.
        string first = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "G1";
            Run(pos.AddItemCommand);
            pos.InvoiceItems[0].Qty = 2;
            pos.AmountPaidText = "200";
            var id = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return id;
        });
        // Two fans at 118 make 236.
        Assert.Equal(236d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", first));
        Assert.Equal(2d, Number(s, "SELECT Quantity FROM SM_SALES_TRANSACTION_TB WHERE SalesId = $id", first));
        Assert.Equal(new[] { "1", "2" }, TaxCategories(s, first));
        // 236 billed less 200 paid leaves 36 owed on the customer's balance.
        Assert.Equal(36d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(8d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "G1"));
        // Only the 200 actually paid reaches the shop balance; the 36 on credit does not.
        Assert.Equal(shopBefore + 200, ShopBalance(s));

        // Other state, found by name: IGST only; the next bill number was taken.
        await SelectCustomerAsync(s, pos, "Ravi", "C2");
        string second = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "Table Fan";
            Run(pos.AddItemCommand);
            var id = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return id;
        });
        // A second bill from the same state object must draw a new number instead of reusing the
        // first.
        Assert.NotEqual(first, second);
        Assert.Equal(new[] { "3" }, TaxCategories(s, second));
        // One fan at 118 with 18% inside it works out as 118 / 1.18 = 100 of value and 18 of tax,
        // all in the single IGST row.
        Assert.Equal(18d, Number(s, "SELECT TotalTaxAmount FROM SM_POS_TAX_DESCRIPTION_TB WHERE SalesId = $id", second));
        // 8 after the first bill, less the one fan sold here.
        Assert.Equal(7d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "G1"));

        // An item kept with SGST + CGST and their cess, but no IGST row: other state, one IGST row of
        // 12% under the CGST category.
        AddProduct(s, "G2", "Soda", 112, 10);
        // IGST is given as 0 while CGST and SGST are 6 each, and GstCessSaveOptions carries the
        // cess figures 1, 1 and 0.
        Assert.True(s.Get<PosTaxBLL>().SaveGstTaxSettings("G2", "Soda", 112, "2202", 6, 6, 0, 0, 0,
            s.Get<PosTaxBLL>().LoadTaxCategories(BillTaxMode.Gst, out _), false, out taxError, new GstCessSaveOptions(1, 1, 0)), taxError);
        await SelectCustomerAsync(s, pos, "Ravi", "C2");
        string third = await SaveBillAsync(s, pos, "G2");
        Assert.Equal(new[] { "2" }, TaxCategories(s, third));
        // The single row's rate is the sum of the two intra-state rates: 6 + 6 = 12.
        Assert.Equal(12d, Number(s, "SELECT TaxRate FROM SM_POS_TAX_DESCRIPTION_TB WHERE SalesId = $id", third));

        // The till runs in a comma-decimal culture: the fractional amounts are still saved.
        string fourth = await Ui(s, () =>
        {
            // CurrentCulture is set on the thread that runs the callback, where the commands
            // execute. The finally block puts it back so that later steps on that thread are not
            // left in de-DE.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                pos.BarcodeOrSearchText = "G1";
                Run(pos.AddItemCommand);
                pos.InvoiceItems[0].Qty = 0.25m;
                var id = pos.InvoiceNo;
                Run(pos.SaveCommand);
                return id;
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        });
        // A quarter of a 118 fan is 0.25 × 118 = 29.5, which de-DE writes as 29,5; the stored
        // total must still read back as 29.5.
        Assert.Equal(29.5d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", fourth));
    }

    [Fact]
    public async Task Receipt_PrintPdfWhatsAppAndUpiOfTheSavedBill()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await SaveBillAsync(s, pos, "P1", 1);

        // Print, PDF and WhatsApp are each expected to add exactly one item to the host's shared
        // items.
        foreach (var command in new[] { pos.PrintCommand, pos.PdfCommand, pos.WhatsAppCommand })
        {
            // The count is taken per command so that the wait looks for one new item from this
            // command alone.
            int before = HeadlessHost.SharedItems.Count;
            await Ui(s, () => Run(command));
            // The item can appear after Run returns, so the test polls, and it also waits for
            // IsBusy to clear before the next command starts.
            Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == before + 1 && !pos.IsBusy));
        }

        // UPI pay launches a URI instead of sharing a file, so it is checked through LaunchedUris.
        await Ui(s, () => Run(pos.UpiPayCommand));
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.LaunchedUris.Count == 1 && !pos.IsBusy));

        foreach (var shared in HeadlessHost.SharedItems)
        {
            // Every shared file is named after the saved bill, so all three outputs came from the
            // bill just saved.
            Assert.Contains("Receipt_" + id + "_", Path.GetFileName(shared.SharedPath));
            byte[] pdf = File.ReadAllBytes(shared.SharedPath!);
            // A PDF file begins with the four ASCII bytes %PDF.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        }

        string upi = HeadlessHost.LaunchedUris[0];
        Assert.StartsWith("upi://pay?", upi);
        // One Soap at 100 appears as the amount with two decimals.
        Assert.Contains("am=100.00", upi);
        // The tn parameter carries the bill number.
        Assert.Contains("tn=" + id, upi);
    }

    [Fact]
    public async Task EditSavedBill_UpdatesItsLinesTotalAndStock()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await SaveBillAsync(s, pos, "P1", 1);

        // Putting the saved number into InvoiceNo and running EditInvoiceCommand loads the bill
        // back onto the page, and the same SaveCommand then writes over it.
        string status = await Ui(s, () =>
        {
            pos.InvoiceNo = id;
            Run(pos.EditInvoiceCommand);
            pos.InvoiceItems[0].Qty = 3;
            Run(pos.SaveCommand);
            return pos.StatusMessage;
        });

        Assert.Contains("updated", status);
        // There is still one header row for this number, so the edit rewrote the bill in place and
        // did not add a second one.
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_SALES_TB WHERE SalesId = $id", id));
        Assert.Equal(300d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", id));
        Assert.Equal(3d, Number(s, "SELECT Quantity FROM SM_SALES_TRANSACTION_TB WHERE SalesId = $id", id));
        // The stock is 10 less 3, not 10 less 1 less 3 = 6, because the edit accounts for the unit
        // the first save took.
        Assert.Equal(7d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
    }

    [Fact]
    public async Task HoldBill_RetrievedAndSavedAsSale_UnderTheShopCounter()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        // The hold puts two Soaps on a held bill instead of making a sale.
        await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            pos.InvoiceItems[0].Qty = 2;
            Run(pos.HoldBillCommand);
        });
        // The held bill sits in the quotation table, marked HOLD_BILL in Reserved3, and
        // SM_SALES_TB stays empty until the bill is sold.
        Assert.Equal("HOLD_BILL", s.Scalar("SELECT Reserved3 FROM SM_POS_QUOTATION_TB"));
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_SALES_TB"));

        var hold = await OpenModeAsync<HoldBillCheckoutState>(s, "Retrieve Hold Bill");
        string id = await Ui(s, () =>
        {
            Run(hold.OpenFindHoldBillCommand);
            // Only one held bill exists, so the finder's single result is the one just held;
            // Single throws if there is none or more than one.
            Run(hold.SelectFindHoldBillCommand, hold.FindHoldBillResults.Single());
            var salesId = hold.InvoiceNo;
            Run(hold.SaveCommand);
            return salesId;
        });

        // The held quantity of 2 at 100 each comes through as a 200 sale, and stock falls from 10
        // to 8.
        Assert.Equal(200d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", id));
        Assert.Equal(8d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        // Selling the held bill removes it and its lines from both quotation tables.
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_POS_QUOTATION_TB"));
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_POS_QUOTATION_TRANSACTION_TB"));
        // The default counter is read from the settings file found at PosIniPath.
        var settings = s.Get<SettingsBLL>().Load(s.Get<IDatabaseService>().PosIniPath);
        // A bill sold from Retrieve Hold Bill is recorded under that default counter in
        // SM_POS_SALES_TYPE_TB.
        Assert.Equal(settings.DefaultCounter, s.Scalar("SELECT CounterName FROM SM_POS_SALES_TYPE_TB WHERE SalesId = $id", ("$id", id)));
    }

    [Fact]
    public async Task GstBill_DiscountedLine_TaxRowsAddUpToTheLinesTax()
    {
        using var s = await AppSession.StartAsync();
        await UseGstShopAsync(s, "Kerala");
        AddGstProduct(s, "K1", "Kettle", 1180);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "K1";
            Run(pos.AddItemCommand);
            // The 59 discount brings the line from 1180 to 1121. At the 18% implied by 180 on
            // 1000, 1121 / 1.18 = 950 of value and 950 × 0.18 = 171 of tax.
            pos.InvoiceItems[0].Discount = 59;
            var salesId = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return salesId;
        });

        // 1121 after the discount holds 171 of tax, not the 180 stored for the full price.
        Assert.Equal(171d, Number(s, "SELECT TaxAmount FROM SM_SALES_TB WHERE SalesId = $id", id), 6);
        // The shop and customer share a state here, so the discounted line still splits into the
        // two intra-state rows.
        Assert.Equal(new[] { "1", "2" }, TaxCategories(s, id));
        // The two rows must together hold the bill's 171. The last argument compares to six
        // decimal places so that floating-point rounding does not fail the check.
        Assert.Equal(171d, Number(s, "SELECT SUM(TotalTaxAmount) FROM SM_POS_TAX_DESCRIPTION_TB WHERE SalesId = $id", id), 6);
    }

    [Fact]
    public async Task HoldBillAndQuotation_EachModeLoadsOnlyItsOwnKind_ThenAPosBillTakesAFreshNumber()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        await AddCustomerAsync(s, "C1", "Meera", null);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            Run(pos.HoldBillCommand);
        });
        // The hold bill is the only row in the quotation table at this point, so a bare Scalar
        // reads its number.
        string holdId = Convert.ToString(s.Scalar("SELECT QuotatioId FROM SM_POS_QUOTATION_TB"))!;
        var issue = await OpenModeAsync<IssueQuotationState>(s, "Issue Quotation");
        await SelectCustomerAsync(s, issue, "Meera", "C1");
        string quotationId = await Ui(s, () =>
        {
            issue.BarcodeOrSearchText = "P1";
            Run(issue.AddItemCommand);
            var id = issue.InvoiceNo;
            Run(issue.SaveCommand);
            return id;
        });

        // The quotation's number typed at Retrieve Hold Bill, and the hold bill's at Sales Checkout
        // (Quotation), are not found.
        var hold = await OpenModeAsync<HoldBillCheckoutState>(s, "Retrieve Hold Bill");
        // Both kinds share SM_POS_QUOTATION_TB, so this checks that the hold-bill lookup does not
        // pick up a quotation.
        var (holdStatus, holdLoaded) = await Ui(s, () =>
        {
            hold.HoldBillSearchText = quotationId;
            Run(hold.LoadHoldBillCommand);
            return (hold.StatusMessage, hold.HasLoadedHoldBill);
        });
        // The message alone does not show whether anything reached the page, so the loaded flag is
        // checked as well.
        Assert.Equal(("Quotation not found.", false), (holdStatus, holdLoaded));
        var checkout = await OpenModeAsync<SalesCheckoutQuotationState>(s, "Sales Checkout (Quotation)");
        var (quotationStatus, quotationLoaded) = await Ui(s, () =>
        {
            checkout.QuotationSearchText = holdId;
            Run(checkout.LoadQuotationCommand);
            return (checkout.StatusMessage, checkout.HasLoadedQuotation);
        });
        // The same cross-check runs the other way: the quotation checkout must not load a hold
        // bill.
        Assert.Equal(("Quotation not found.", false), (quotationStatus, quotationLoaded));

        // Each sold in its own mode; back at the POS the empty bill saves under a number not taken.
        await OpenModeAsync<HoldBillCheckoutState>(s, "Retrieve Hold Bill");
        // The states returned by the OpenModeAsync calls are discarded; the commands run on the
        // hold and checkout objects obtained earlier.
        await Ui(s, () => { hold.HoldBillSearchText = holdId; Run(hold.LoadHoldBillCommand); Run(hold.SaveCommand); });
        await OpenModeAsync<SalesCheckoutQuotationState>(s, "Sales Checkout (Quotation)");
        await Ui(s, () => { checkout.QuotationSearchText = quotationId; Run(checkout.LoadQuotationCommand); Run(checkout.SaveCommand); });
        // One sale comes from the hold bill and one from the quotation.
        Assert.Equal(2d, Number(s, "SELECT COUNT(*) FROM SM_SALES_TB"));
        // The sold hold bill is gone while the sold quotation stays, so the single remaining row
        // is the quotation's.
        Assert.Equal(quotationId, s.Scalar("SELECT QuotatioId FROM SM_POS_QUOTATION_TB"));
        await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        await SaveBillAsync(s, pos, "P1");
        // A third row shows that the POS drew a number that clashes with neither earlier sale.
        Assert.Equal(3d, Number(s, "SELECT COUNT(*) FROM SM_SALES_TB"));
    }

    [Fact]
    public async Task HoldBillAndQuotation_LoadedUnderMonthFirstDates_KeepTheirDate()
    {
        using var s = await AppSession.StartAsync();
        // Under a month-first format, 4 March and 3 April share the digits 03 and 04, so any read
        // that swapped day and month would show up.
        await UseShopSettingsAsync(s, settings => settings with { DateFormat = "MM/dd/yyyy" });
        AddProduct(s, "P1", "Soap", 100, 10);
        await AddCustomerAsync(s, "C1", "Meera", null);
        // March 4 has a day of 12 or less, so it can also be read as a valid date with day and
        // month swapped.
        var march4 = new DateTime(2024, 3, 4);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        await Ui(s, () =>
        {
            pos.InvoiceDate = march4;
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            Run(pos.HoldBillCommand);
        });
        var issue = await OpenModeAsync<IssueQuotationState>(s, "Issue Quotation");
        await SelectCustomerAsync(s, issue, "Meera", "C1");
        string quotationId = await Ui(s, () =>
        {
            issue.InvoiceDate = march4;
            issue.BarcodeOrSearchText = "P1";
            Run(issue.AddItemCommand);
            var id = issue.InvoiceNo;
            Run(issue.SaveCommand);
            return id;
        });
        // The hold bill and the quotation are both stored with their date as text in the shop
        // format: 03/04/2024 for 4 March.
        Assert.Equal(2d, Number(s, "SELECT COUNT(*) FROM SM_POS_QUOTATION_TB WHERE SalesDate = '03/04/2024'"));

        var hold = await OpenModeAsync<HoldBillCheckoutState>(s, "Retrieve Hold Bill");
        // Loading the held bill back must yield 4 March; reading the stored text day-first would
        // give 3 April.
        Assert.Equal(march4, await Ui(s, () =>
        {
            Run(hold.OpenFindHoldBillCommand);
            Run(hold.SelectFindHoldBillCommand, hold.FindHoldBillResults.Single());
            return hold.InvoiceDate;
        }));
        var checkout = await OpenModeAsync<SalesCheckoutQuotationState>(s, "Sales Checkout (Quotation)");
        // The quotation's date makes the same round trip through the checkout mode.
        Assert.Equal(march4, await Ui(s, () =>
        {
            checkout.QuotationSearchText = quotationId;
            Run(checkout.LoadQuotationCommand);
            return checkout.InvoiceDate;
        }));
    }

    [Fact]
    public async Task Quotation_IssuedThenTurnedIntoASale()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        // The opening balance of 50 is the baseline for the last assertion.
        await AddCustomerAsync(s, "C1", "Meera", null, openingBalance: 50);
        var issue = await OpenModeAsync<IssueQuotationState>(s, "Issue Quotation");
        await SelectCustomerAsync(s, issue, "Meera", "C1");
        string quotationId = await Ui(s, () =>
        {
            issue.BarcodeOrSearchText = "P1";
            Run(issue.AddItemCommand);
            var id = issue.InvoiceNo;
            Run(issue.SaveCommand);
            Run(issue.PdfCommand);
            return id;
        });
        // The PDF can land after PdfCommand returns, so the test waits for the one shared item and
        // for IsBusy to clear.
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == 1 && !issue.IsBusy));
        // An issued quotation is marked QUOTATION_TYPE in Reserved3, the field that separates it
        // from a hold bill.
        Assert.Equal("QUOTATION_TYPE", s.Scalar("SELECT Reserved3 FROM SM_POS_QUOTATION_TB WHERE QuotatioId = $id", ("$id", quotationId)));
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(HeadlessHost.SharedItems[0].SharedPath!), 0, 4));

        var checkout = await OpenModeAsync<SalesCheckoutQuotationState>(s, "Sales Checkout (Quotation)");
        string salesId = await Ui(s, () =>
        {
            checkout.QuotationSearchText = quotationId;
            Run(checkout.LoadQuotationCommand);
            var id = checkout.InvoiceNo;
            Run(checkout.SaveCommand);
            return id;
        });

        Assert.Equal("C1", s.Scalar("SELECT CustomerId FROM SM_SALES_TB WHERE SalesId = $id", ("$id", salesId)));
        Assert.Equal(100d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", salesId));
        Assert.Equal(9d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        // Unlike a sold hold bill, the quotation row is kept after it becomes a sale.
        Assert.Equal(1d, Number(s, "SELECT COUNT(*) FROM SM_POS_QUOTATION_TB WHERE QuotatioId = $id", quotationId));
        // The customer's balance is still the opening 50, so the sale left nothing owing.
        Assert.Equal(50d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
    }

    [Fact]
    public async Task CancelSale_RollsBackLineReturnsStockAndMarksTheBill()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await SaveBillAsync(s, pos, "P1", 2);
        // Taken after the 200 sale so that the refund shows as a fall from this point.
        double shopBefore = ShopBalance(s);

        var cancel = await OpenModeAsync<CancelSalesState>(s, "Cancel Sales");
        // The view is needed because the invoice is picked by tapping its row in the results list.
        var view = ModeView<CancelSalesView>(s);
        string status = await Ui(s, () =>
        {
            Run(cancel.OpenFindInvoiceCommand);
            // The bill is found among the finder's results by its number, and Single requires
            // exactly one match.
            Tap(view, cancel.FindInvoiceResults, cancel.FindInvoiceResults.Single(r => r.SalesId == id));
            cancel.QtyReturnedText = "2";
            // Both quantities are set to 2. With QtyUpdatedText set, stock returns to 10; the
            // later cancel test leaves it unset, and stock stays at 8 there.
            cancel.QtyUpdatedText = "2";
            cancel.CancelReason = "Damaged";
            Run(cancel.RollBackCommand);
            Run(cancel.SaveCancelCommand);
            return cancel.StatusMessage;
        });

        Assert.Contains("cancellation saved", status);
        Assert.Equal(10d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));
        // Cancelling keeps the bill's row and sets its Status to 0.
        Assert.Equal(0d, Number(s, "SELECT Status FROM SM_SALES_TB WHERE SalesId = $id", id));
        Assert.Equal(2d, Number(s, "SELECT QtyReturned FROM SM_ROLLBACK_TB WHERE BillNo = $id", id));
        // Two units at 100 refunded take 200 out of the shop balance.
        Assert.Equal(shopBefore - 200, ShopBalance(s));
    }

    [Fact]
    public async Task Checkout_RefusesEmptyBillsMissingCustomerOverpaymentAndShortStock()
    {
        using var s = await AppSession.StartAsync();
        // The stock is one, so asking for two below trips the stock check.
        AddProduct(s, "P1", "Soap", 100, 1);
        await AddCustomerAsync(s, "C1", "Meera", null);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");

        var (canSave, emptyStatus) = await Ui(s, () =>
        {
            // CanExecute is false for an empty bill, yet Execute is called directly to read the
            // message the command sets.
            var can = pos.SaveCommand.CanExecute(null);
            pos.SaveCommand.Execute(null);
            return (can, pos.StatusMessage);
        });
        Assert.False(canSave);
        Assert.Equal("Add at least one item.", emptyStatus);

        await SelectCustomerAsync(s, pos, "Meera", "C1");
        string overpaid = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            // One Soap costs 100, so paying 150 is more than the bill.
            pos.AmountPaidText = "150";
            Run(pos.SaveCommand);
            return pos.StatusMessage;
        });
        Assert.Equal("Amount paid cannot exceed grand total.", overpaid);

        string shortStock = await Ui(s, () =>
        {
            pos.InvoiceItems[0].Qty = 2;
            // Paying 200 for two keeps the amount within the total, so the stock check is the one
            // that refuses the save.
            pos.AmountPaidText = "200";
            Run(pos.SaveCommand);
            return pos.StatusMessage;
        });
        Assert.StartsWith("Insufficient stock for item P1", shortStock);
        // None of the refused saves wrote a sale.
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_SALES_TB"));

        var issue = await OpenModeAsync<IssueQuotationState>(s, "Issue Quotation");
        string noCustomer = await Ui(s, () =>
        {
            issue.BarcodeOrSearchText = "P1";
            Run(issue.AddItemCommand);
            Run(issue.SaveCommand);
            return issue.StatusMessage;
        });
        Assert.Equal("Select a customer before saving the quotation.", noCustomer);
        // The refused quotation wrote nothing to the quotation table either.
        Assert.Equal(0d, Number(s, "SELECT COUNT(*) FROM SM_POS_QUOTATION_TB"));
    }

    [Fact]
    public async Task EditBill_SameCustomer_PaidAsLoaded_CustomerBalanceKept_ShopMovesByTheChangeOfTheTotal()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 50, 10);
        // The price is 50 and the customer starts with 60 owed.
        await AddCustomerAsync(s, "C1", "Meera", null, openingBalance: 60);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        await SelectCustomerAsync(s, pos, "Meera", "C1");
        double shopBefore = ShopBalance(s);
        string id = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            // Paying 10 of 50 adds 40 owed: 60 + 40 = 100.
            pos.AmountPaidText = "10";
            var salesId = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return salesId;
        });
        Assert.Equal(100d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(shopBefore + 10, ShopBalance(s));

        // Edited and saved with no change and the amount paid as the edit loads it.
        await Ui(s, () =>
        {
            // The edit loads the amount paid along with the bill. Saving it unchanged must neither
            // charge the customer again nor count the 10 into the shop a second time.
            pos.InvoiceNo = id;
            Run(pos.EditInvoiceCommand);
            Run(pos.SaveCommand);
        });
        Assert.Equal(100d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(shopBefore + 10, ShopBalance(s));

        // Two instead of one: the grand total goes 50 -> 100, the amount paid as loaded follows it.
        await Ui(s, () =>
        {
            pos.InvoiceNo = id;
            Run(pos.EditInvoiceCommand);
            // With the total now 100, the loaded paid amount follows it, so the extra 50 counts as
            // paid: the customer's 100 holds and the shop rises by 50 more.
            pos.InvoiceItems[0].Qty = 2;
            Run(pos.SaveCommand);
        });
        Assert.Equal(100d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", id));
        Assert.Equal(100d, Number(s, "SELECT Balance FROM SM_CUSTOMER_TB WHERE CustomerId = $id", "C1"));
        Assert.Equal(shopBefore + 10 + 50, ShopBalance(s));
    }

    [Fact]
    public async Task Cancel_RefusesReturningMoreThanRemains_AndACancelledBillCannotBeEdited()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await SaveBillAsync(s, pos, "P1", 2);
        var cancel = await OpenModeAsync<CancelSalesState>(s, "Cancel Sales");

        // The bill number typed in the view's box is looked up once typing pauses.
        await Ui(s, () => ModeView<CancelSalesView>(s).FindByName<Entry>("EntInvoiceNo").Text = id);
        // The lookup is not immediate, so the test polls until the one line loads, and the status
        // message is reported if it never does.
        Assert.True(HeadlessHost.WaitUntil(() => cancel.BillLines.Count == 1), cancel.StatusMessage);
        string tooMany = await Ui(s, () =>
        {
            cancel.QtyReturnedText = "3";
            Run(cancel.RollBackCommand);
            return cancel.StatusMessage;
        });
        // Two were sold and none returned yet, so 2 remain.
        Assert.Equal("Quantity returned cannot exceed remaining 2.", tooMany);

        // One returned, saved; the line keeps one remaining and the bill counts as cancelled.
        await Ui(s, () =>
        {
            // QtyUpdatedText is not set here, and stock stays at 8 (10 less the 2 sold); in the
            // first cancel test, setting it to 2 put stock back to 10.
            cancel.QtyReturnedText = "1";
            Run(cancel.RollBackCommand);
            Run(cancel.SaveCancelCommand);
        });
        // Returning one of the two leaves one remaining on the line.
        Assert.Equal(1d, await Ui(s, () => cancel.BillLines.Single().RemainingQuantity));
        Assert.Equal(8d, Number(s, "SELECT Quantity FROM SM_STOCK_TB WHERE ItemId = $id", "P1"));

        var again = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string editStatus = await Ui(s, () =>
        {
            again.InvoiceNo = id;
            Run(again.EditInvoiceCommand);
            return again.StatusMessage;
        });
        // A single returned unit is enough to make the bill count as cancelled and refuse editing.
        Assert.Equal("This invoice is cancelled and cannot be edited.", editStatus);
    }

    [Fact]
    public async Task CancelSale_AFullyDiscountedLineRefundsNothing()
    {
        using var s = await AppSession.StartAsync();
        AddProduct(s, "P1", "Soap", 100, 10);
        AddProduct(s, "P2", "Comb", 50, 10);
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        string id = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            pos.BarcodeOrSearchText = "P2";
            Run(pos.AddItemCommand);
            // A 50 discount on the 50 Comb makes that line free, so the bill is just the Soap's
            // 100.
            pos.InvoiceItems.Single(i => i.ItemId == "P2").Discount = 50;
            var salesId = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return salesId;
        });
        Assert.Equal(100d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", id));
        double shopBefore = ShopBalance(s);

        // Both lines returned: the bill's 100 comes back, the free line adds nothing.
        var cancel = await OpenModeAsync<CancelSalesState>(s, "Cancel Sales");
        var view = ModeView<CancelSalesView>(s);
        await Ui(s, () => view.FindByName<Entry>("EntInvoiceNo").Text = id);
        Assert.True(HeadlessHost.WaitUntil(() => cancel.BillLines.Count == 2), cancel.StatusMessage);
        await Ui(s, () =>
        {
            // The loop runs over a copy, so changes RollBackCommand makes to BillLines cannot
            // break the enumeration. Each line is tapped to select it before its rollback.
            foreach (var line in cancel.BillLines.ToList())
            {
                Tap(view, cancel.BillLines, line);
                Run(cancel.RollBackCommand);
            }
            Run(cancel.SaveCancelCommand);
        });

        // The free line refunds 0, which follows its discounted total rather than its 50 price.
        Assert.Equal(0d, Number(s, "SELECT AmountReturned FROM SM_ROLLBACK_TB WHERE BillNo = $id AND ItemId = 'P2'", id));
        // Only the 100 actually paid goes back out of the shop balance.
        Assert.Equal(shopBefore - 100, ShopBalance(s));
    }

    // ----- helpers -----

    private static string[] TaxCategories(AppSession s, string salesId) =>
        s.Query("SELECT TaxCategoryId FROM SM_POS_TAX_DESCRIPTION_TB WHERE SalesId = $id ORDER BY TaxCategoryId", ("$id", salesId))
            .Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])!).ToArray();
}
