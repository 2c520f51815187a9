/*
 * Drives the Reports page and the Dashboard end to end in a headless app session, and compares
 * each report's figures with amounts derived from a known set of entries. Each test starts its own
 * AppSession and either seeds it through SeedShopAsync or leaves it empty. It then opens a report
 * with ShowReportAsync, which picks the type on ReportsPageState and returns the state bound to
 * the view in the page's TypeHost once that state is idle. State is changed on the UI thread
 * through Ui. Because a report reloads after a property is set, reads that follow a change wait in
 * HeadlessHost.WaitUntil until IsBusy clears. Amounts are compared as text formatted by Money.
 */
using System.Globalization;
using System.Text;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Misc;
using MiveZo.BLL.Products;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Services;
using MiveZo.BLL.Suppliers;
using MiveZo.BLL.Transactions;
using MiveZo.Controllers;
using MiveZo.Controls.Charts;
using MiveZo.Controls.Reports;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;
using static MiveZo.Tests.TestSteps;

namespace MiveZo.Tests;

/// <summary>
/// The Reports page and the Dashboard on a shop that holds a sale, a purchase, a service
/// transaction and a misc income made through the program: a report type is picked on the page,
/// fields set and commands run as a user does; figures are read from the report's state and
/// checked against what was entered.
/// </summary>
public class ReportsTests
{
    /// <summary>
    /// The date text that the seed passes to each save call, and that ReportDate is compared
    /// against. The invariant culture keeps the dd/MM/yyyy slashes whatever the machine's culture
    /// is.
    /// </summary>
    private static string Today => DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    [Fact]
    public async Task Dashboard_ShowsTodaysFiguresChartTopItemsReceivables_AndItsShortcutsOpenReports()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);
        var page = await Ui(s, () => s.Get<DashboardPage>());
        var dashboard = s.Get<DashboardState>();

        // LoadAsync is awaited on the UI thread, so every dashboard property below has been filled
        // when the asserts run.
        await s.RunOnUiAsync(() => dashboard.LoadAsync());

        Assert.True(dashboard.HasData, dashboard.StatusMessage);
        Assert.Equal("1", dashboard.TodayBillCount);
        // 2 Tea Packs at 100 net each, plus 18% GST of 36, gives 236.
        Assert.Equal(Money(236), dashboard.TodayGrandTotal);
        Assert.Equal("1", dashboard.CustomerCount);
        Assert.Equal("1", dashboard.SupplierCount);
        Assert.Equal("1", dashboard.TodayPurchaseCount);
        // 200 of sugar plus 10 purchase tax.
        Assert.Equal(Money(210), dashboard.TodayPurchaseTotal);
        Assert.Equal("1", dashboard.TodayServiceTransactionCount);
        Assert.Equal(Money(590), dashboard.TodayServiceTransactionTotal);
        Assert.Equal("1", dashboard.TodayMiscTransactionCount);
        Assert.Equal(Money(shop.ShopBalance), dashboard.ShopBalance);
        // 536 is 36 left unpaid on the sale (236 - 200) plus 500 left on the service transaction
        // (590 - 90 advance).
        Assert.Equal(Money(536), dashboard.TotalReceivables);
        Assert.Equal(7, dashboard.SevenDaySales.Count);
        // The last of the seven days is today, which holds the only sale.
        Assert.Equal(236d, dashboard.SevenDaySales[^1].SalesTotal);
        Assert.Equal("Tea Pack", Assert.Single(dashboard.TopItems).ItemName);
        Assert.Equal(536d, Assert.Single(dashboard.CustomerReceivables).Balance);

        // The seven-day chart on the page is bound to the same days.
        var chart = await Ui(s, () => Find<SalesTrendChart>(page));
        // Assert.Same checks that the chart holds the very collection instance the state exposes,
        // not just equal contents.
        Assert.Same(dashboard.SevenDaySales, chart.ItemsSource);

        // A page shortcut opens Billing in its mode.
        await Ui(s, () => Run(dashboard.OpenPurchaseCheckoutCommand));
        Assert.Equal("Billing", s.Get<INavigationService>().CurrentRoute);
        // The mode switch can finish after the command returns, so the test polls until Billing
        // shows the purchase checkout.
        Assert.True(HeadlessHost.WaitUntil(() => s.Get<BillingPageState>().SelectedMode == "POS Purchase Checkout"));

        // A report shortcut stores the report and sub-type, then goes to Reports, which shows it.
        await Ui(s, () => Run(dashboard.OpenCustomerReceivablesReportCommand));
        Assert.Equal("Reports", s.Get<INavigationService>().CurrentRoute);
        // The shortcut only records a pending report type; ShowPendingReportAsync takes it and
        // picks it on the page, as the page does when it loads.
        var state = await ShowPendingReportAsync<CustomerReportState>(s);
        Assert.Equal("Customer Receivables", state.SelectedSubType);
        Assert.Equal(Money(536), state.TotalBalanceText);
    }

    [Fact]
    public async Task DailySummary_ForTheChosenDate()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);
        var daily = await ShowReportAsync<DailySummaryReportState>(s, "Daily Summary");

        Assert.True(daily.HasData, daily.StatusMessage);
        // With no date chosen, the report opens on today.
        Assert.Equal(Today, daily.ReportDate);
        Assert.Equal("1", daily.SalesCount);
        Assert.Equal("1", daily.ServiceTransactionsCount);
        Assert.Equal(Money(590), daily.ServiceTransactionsGrandTotal);
        Assert.Equal("1", daily.MiscTransactionsCount);
        Assert.Equal(Money(300), daily.MiscIncomeTotal);
        Assert.Equal("1", daily.PurchaseTotal);
        // The seed saved two products, P1 and P2.
        Assert.Equal("2", daily.NewStockItemsCount);
        // Sugar, at 1 + 5 = 6, is below its reorder level of 8. Tea Pack, at 10 - 2 = 8, is above
        // its level of 2. So one item is low.
        Assert.Equal("1 Items", daily.LowStock);
        Assert.True(daily.ShowCurrentShopBalanceValue);
        Assert.Equal(Money(shop.ShopBalance), daily.CurrentShopBalance);

        // Yesterday: nothing was entered, and the balance row is not offered.
        await Ui(s, () => daily.SelectedDate = DateTime.Today.AddDays(-1));
        Assert.True(HeadlessHost.WaitUntil(() => daily.ReportDate != Today && !daily.IsBusy));
        Assert.Equal("0", daily.SalesCount);
        Assert.Equal("0", daily.PurchaseTotal);
        // The current shop balance row is offered only for today's date.
        Assert.False(daily.ShowCurrentShopBalanceValue);
    }

    [Fact]
    public async Task PrintPosReceipts_FindsSaleQuotationServiceAndPurchase_ByDateOrNumber_AndPreviewsTheReceipt()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);
        var receipts = await ShowReportAsync<PrintPosReceiptsReportState>(s, "Print POS Receipts");

        // Sales by today's date: the bill is listed; picking it previews its receipt.
        var sale = Assert.Single(receipts.Receipts);
        Assert.Equal(shop.SalesId, sale.DocumentNo);
        Assert.Equal(236d, sale.GrandTotal);
        // Selecting a receipt builds its preview document. The checks right after it read that
        // preview.
        await Ui(s, () => receipts.SelectedReceipt = sale);
        Assert.True(receipts.HasReceiptPreview);
        Assert.Contains(shop.SalesId, DocumentText(receipts.ReceiptDocument!));
        Assert.Contains("236.00", DocumentText(receipts.ReceiptDocument!));
        Assert.True(receipts.CanExportReport);

        // The others by their number: an exact number is picked at once.
        foreach (var (subType, number, total) in new[]
                 {
                     ("Quotation", shop.QuotationId, "118.00"),
                     ("Service Transaction", shop.ServiceId, "590.00"),
                     ("Purchase", shop.PurchaseId, "210.00")
                 })
        {
            // All four settings change in one UI call, ending with an explicit refresh. The search
            // then runs with the sub-type, the mode and the number already in place.
            await Ui(s, () =>
            {
                receipts.SelectedSubType = subType;
                receipts.IsSearchByBillNo = true;
                receipts.BillNoQuery = number;
                Run(receipts.RefreshCommand);
            });
            // The sub-type and the status message are passed as the failure message, so a timeout
            // names the document kind that found nothing.
            Assert.True(HeadlessHost.WaitUntil(() => !receipts.IsBusy && receipts.HasReceiptPreview), subType + ": " + receipts.StatusMessage);
            Assert.Equal(number, receipts.SelectedReceipt!.DocumentNo);
            // The preview arrives either as a ReportDocument or as plain ReceiptPreview text, and
            // both forms are searched.
            string preview = receipts.ReceiptDocument is { } doc ? DocumentText(doc) : receipts.ReceiptPreview;
            Assert.Contains(number, preview);
            Assert.Contains(total, preview);
            // This leaves the page in date-range search between passes, so each pass switches into
            // number search again.
            await Ui(s, () => receipts.IsSearchByDateRange = true);
        }
    }

    [Fact]
    public async Task AccountsSummary_DailyMonthlyAnnualAndPeriod()
    {
        using var s = await AppSession.StartAsync();
        await SeedShopAsync(s);
        var accounts = await ShowReportAsync<AccountsSummaryReportState>(s, "Accounts Summary");

        // Each sub-type's period includes today, so all four must report the same figures for the
        // seeded entries.
        foreach (var subType in new[] { "Daily", "Monthly", "Annual", "Specific Period" })
        {
            await Ui(s, () =>
            {
                accounts.SelectedSubType = subType;
                // The start three days back keeps today inside the Specific Period range, whose
                // end date is not set here.
                accounts.StartDate = DateTime.Today.AddDays(-3);
            });
            Assert.True(HeadlessHost.WaitUntil(() => !accounts.IsBusy && accounts.HasSummaryData), subType);
            Assert.Equal("1", accounts.BillCount);
            Assert.Equal(Money(200), accounts.TaxableAmount);
            // The customer and the shop are both in Kerala, so the tax shows as CGST and SGST (18
            // each, half of 36) and IGST stays hidden.
            Assert.True(accounts.ShowCgstTax && accounts.ShowSgstTax && !accounts.ShowIgstTax, subType);
            Assert.Equal(Money(18), accounts.CgstAmount);
            Assert.Equal(Money(18), accounts.SgstAmount);
            Assert.Equal(Money(236), accounts.GrandTotal);
            Assert.Equal("1", accounts.ServiceTransactionCount);
            Assert.Equal(Money(590), accounts.ServiceGrandTotal);
            Assert.Equal("1", accounts.PurchaseBillCount);
            Assert.Equal(Money(210), accounts.PurchaseGrandTotal);
            // The whole purchase's tax of 10, on 5 x Sugar at 5%.
            Assert.Equal(Money(10), accounts.PurchaseTaxAmount);
            Assert.Equal(Money(300), accounts.MiscIncomeTotal);
            // The seed entered only a misc income, no expense.
            Assert.Equal(Money(0), accounts.MiscExpenseTotal);
        }

        // A period with nothing in it says so.
        await Ui(s, () =>
        {
            // A period long before any entry, so every count is zero.
            accounts.StartDate = new DateTime(2020, 1, 1);
            accounts.EndDate = new DateTime(2020, 1, 31);
        });
        // Waiting on BillCount "0" confirms the empty period's reload has finished before the
        // status text is read.
        Assert.True(HeadlessHost.WaitUntil(() => !accounts.IsBusy && accounts.BillCount == "0"));
        Assert.StartsWith("No account activity recorded for", accounts.StatusMessage);
    }

    [Fact]
    public async Task TaxReport_TaxPayableEFilingSalesAndSummary()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);
        AddOldSales(s);
        var tax = await ShowReportAsync<TaxReportState>(s, "Tax");

        // Bill tax 36 (sale) + 90 (service), less the purchase tax paid on the 2 Tea Packs sold
        // (5% of the purchase price 80 each).
        Assert.True(tax.ShowTaxPayable);
        Assert.Equal(shop.SalesId, Assert.Single(tax.ItemSalesLines).BillNo);
        var service = Assert.Single(tax.ServiceLines);
        Assert.Equal(90d, service.TaxAmount);
        // The CGST is half of the service's 90 tax.
        Assert.Equal(45d, service.Cgst);
        Assert.Equal(Money(126), tax.TotalTaxText);
        Assert.Equal(Money(8), tax.TotalPurchaseTaxText);
        Assert.Equal(Money(118), tax.TotalTaxPayableText);

        // One line per bill: the sale and the service transaction, both to a buyer in the shop's state.
        await Ui(s, () => tax.SelectedSubType = "E-filing Sales");
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy && tax.HasEFilingLines), tax.StatusMessage);
        // Arrays are compared in order, so the sale's line must come before the service's line.
        Assert.Equal(new[]
            {
                ("ITEM SALES", shop.SalesId, 200d, 36d, 236d, "Kerala"),
                ("SERVICE", shop.ServiceId, 500d, 90d, 590d, "Kerala")
            },
            tax.EFilingSalesLines.Select(l => (l.Section, l.BillNo, l.TaxableValue, l.TaxAmount, l.GrandTotal, l.BuyerState)).ToArray());
        Assert.Equal("2", tax.EFilingSalesBillCount);
        // 36 on the sale plus 90 on the service.
        Assert.Equal(Money(126), tax.EFilingSalesTaxText);

        await Ui(s, () => tax.SelectedSubType = "E-filing Summary");
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy && tax.HasEFilingSummary), tax.StatusMessage);
        Assert.Equal("1", tax.EFilingSummarySalesBillCount);
        Assert.Equal(Money(36), tax.EFilingSummarySalesTaxText);
        Assert.Equal("1", tax.EFilingSummaryServiceBillCount);
        Assert.Equal(Money(90), tax.EFilingSummaryServiceTaxText);
        Assert.Equal("1", tax.EFilingSummaryPurchaseBillCount);
        // The summary counts the full purchase tax of 10, not the 8 charged against the items
        // sold.
        Assert.Equal(Money(10), tax.EFilingSummaryPurchaseTaxText);
    }

    [Fact]
    public async Task Statistics_MonthlyAndAnnual()
    {
        using var s = await AppSession.StartAsync();
        await SeedShopAsync(s);
        var stats = await ShowReportAsync<StatisticsReportState>(s, "Statistics");

        // Both periods include today, so each must show the seeded purchase, service transaction
        // and misc income.
        foreach (var subType in new[] { "Monthly", "Annual" })
        {
            await Ui(s, () => stats.SelectedSubType = subType);
            Assert.True(HeadlessHost.WaitUntil(() => !stats.IsBusy && stats.HasStatistics), subType);
            Assert.Equal("1", stats.PurchaseCount);
            Assert.Equal("0", stats.CancelledPurchaseCount);
            Assert.Equal("1", stats.ServiceTransactionCount);
            Assert.Equal("0", stats.CancelledServiceTransactionCount);
            Assert.Equal("1", stats.MiscTransactionCount);
            Assert.Equal("1", stats.MiscIncomeCount);
            Assert.Equal("0", stats.MiscExpenseCount);
        }
    }

    [Fact]
    public async Task CustomerSupplier_CustomerListReceivablesRefundsAndSuppliers()
    {
        using var s = await AppSession.StartAsync();
        await SeedShopAsync(s);
        // A refund of 50 to Meera, as Refund to Customer records it.
        Assert.True(s.Get<BLL.Accounts.AccountsBLL>().SaveCustomerPayment("C1", 50, 586, 3, Today, "Admin", out var error), error);
        var report = await ShowReportAsync<CustomerReportState>(s, "Customer | Supplier");

        // Balance: 36 unpaid on the sale + 500 left on the service transaction + the 50 refund.
        var customer = Assert.Single(report.Customers);
        Assert.Equal("C1", customer.CustomerId);
        // The sum of 36 + 500 + 50.
        Assert.Equal(586d, customer.Balance);
        Assert.Equal(Money(586), report.TotalBalanceText);

        await Ui(s, () => report.SelectedSubType = "Customer Receivables");
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.ShowCustomerRows));
        // The customer owes a positive balance, so the receivables view lists the same row.
        Assert.Equal(586d, Assert.Single(report.Customers).Balance);

        await Ui(s, () => report.SelectedSubType = "Refund Details");
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.ShowRefundRows));
        var refund = Assert.Single(report.Refunds);
        Assert.Equal(50d, refund.AmountPaid);
        Assert.Equal("Meera", refund.CustomerName);
        // The one refund recorded is the whole refund total.
        Assert.Equal(Money(50), report.TotalRefundText);

        await Ui(s, () => report.SelectedSubType = "Supplier List");
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.ShowSupplierRows));
        var supplier = Assert.Single(report.Suppliers);
        Assert.Equal("Agro Traders", supplier.Name);
        // 210 bought, 150 paid.
        Assert.Equal(60d, supplier.Balance);
    }

    [Fact]
    public async Task Inventory_StockListWithValuation_AndReorderList()
    {
        using var s = await AppSession.StartAsync();
        await SeedShopAsync(s);
        var inventory = await ShowReportAsync<InventoryReportState>(s, "Inventory");

        // The sub-type is set explicitly, whatever the report opens on.
        await Ui(s, () => inventory.SelectedSubType = "Stock List");
        Assert.True(HeadlessHost.WaitUntil(() => !inventory.IsBusy && inventory.HasStockItems));
        // Tea Pack 10 - 2 sold at 80, Sugar 1 + 5 bought at 40.
        Assert.Equal(new[] { ("Sugar", 6d, 240d), ("Tea Pack", 8d, 640d) },
            inventory.StockItems.Select(i => (i.ItemName, i.Quantity, i.StockValue)).OrderBy(i => i.ItemName).ToArray());
        // 240 + 640 = 880.
        Assert.Equal(Money(880), inventory.TotalStockValueText);

        await Ui(s, () => inventory.SelectedSubType = "Reorder List");
        Assert.True(HeadlessHost.WaitUntil(() => !inventory.IsBusy && inventory.HasReorderItems));
        // Only Sugar (6 in stock, reorder level 8) is below its level. Tea Pack (8 in stock, level
        // 2) is not.
        Assert.Equal("Sugar", Assert.Single(inventory.ReorderItems).ItemName);
    }

    [Fact]
    public async Task TransactionReports_EachSubType_AndARowOpensItsBillInBilling()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);
        var report = await ShowReportAsync<TransactionReportState>(s, "Transaction");

        // Each row holds a sub-type, a function that counts the list that sub-type fills, and how
        // many of its entries the seed made.
        var expected = new (string SubType, Func<int> Count, int Entered)[]
        {
            ("Sales List", () => report.SalesItems.Count, 1),
            ("Service Transaction List", () => report.ServiceTransactionItems.Count, 1),
            ("Cancelled Service Transactions", () => report.CancelledServiceItems.Count, 0),
            ("Service Tax Report", () => report.ServiceTaxItems.Count, 1),
            ("Services to be Delivered", () => report.ServiceDeliveryItems.Count, 1),
            ("Cancelled Sales", () => report.CancelledItems.Count, 0),
            ("Cancelled Purchases", () => report.CancelledPurchaseItems.Count, 0),
            ("Discount Sales", () => report.DiscountItems.Count, 0),
            ("Misc Income | Expense", () => report.MiscItems.Count, 0)
        };
        foreach (var (subType, count, entered) in expected)
        {
            await Ui(s, () => report.SelectedSubType = subType);
            // The UI queue is drained first, then the state's own loading flag is awaited, so the
            // count read belongs to the sub-type just picked.
            Assert.True(HeadlessHost.WaitForIdle());
            Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy));
            Assert.Equal(entered, count());
            // A sub-type with nothing in the period says so and offers no export.
            Assert.Equal(entered > 0, report.CanExportReport);
            Assert.Equal(entered == 0, report.StatusMessage.StartsWith("No ", StringComparison.Ordinal));
        }

        // The misc list shows expenses until Income is picked.
        await Ui(s, () => report.IsMiscIncome = true);
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.HasMiscItems));
        // The seeded rent income of 300.
        Assert.Equal(300d, Assert.Single(report.MiscItems).Amount);

        await Ui(s, () => report.SelectedSubType = "Service Tax Report");
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.HasServiceTaxItems));
        // The service's 90 tax and its 590 grand total.
        Assert.Equal(Money(90), report.ServiceTaxAmountText);
        Assert.Equal(Money(590), report.ServiceTaxTotalText);

        // Tapping the sale opens it in Billing (its Cancel Sales search).
        await Ui(s, () => report.SelectedSubType = "Sales List");
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.HasSalesItems));
        var bill = Assert.Single(report.SalesItems);
        Assert.Equal(shop.SalesId, bill.SalesId);
        Assert.Equal(236d, bill.GrandTotal);
        // The row is passed as the command parameter, as a tap on it would pass it.
        await Ui(s, () => Run(report.OpenBillCommand, bill));
        Assert.Equal("Billing", s.Get<INavigationService>().CurrentRoute);
        var cancelSales = s.Get<CancelSalesState>();
        // The bill loads in Cancel Sales after navigation, so the test waits for its summary
        // before reading it.
        Assert.True(HeadlessHost.WaitUntil(() => cancelSales.HasBillSummary), cancelSales.StatusMessage);
        Assert.Equal("Cancel Sales", s.Get<BillingPageState>().SelectedMode);
        Assert.Equal(shop.SalesId, cancelSales.BillSummary!.SalesId);
    }

    [Fact]
    public async Task Export_PrintPdfWhatsAppTelegram_OfTheReportShown()
    {
        using var s = await AppSession.StartAsync();
        await SeedShopAsync(s);
        var daily = await ShowReportAsync<DailySummaryReportState>(s, "Daily Summary");
        // Each export adds one item to SharedItems. Counting from here lets the waits below tell
        // each export's item apart from earlier ones.
        int shared = HeadlessHost.SharedItems.Count;

        // Print: the report as text, shared as a file.
        await Ui(s, () => Run(daily.PrintCommand));
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == shared + 1));
        var text = File.ReadAllText(HeadlessHost.SharedItems[^1].SharedPath!);
        Assert.Contains("Corner Store", text);
        Assert.Contains("Daily Summary", text);
        Assert.Contains("Service Transactions Total", text);
        Assert.Contains("590.00", text);

        // PDF: a PDF file named after the report and date.
        await Ui(s, () => Run(daily.PdfCommand));
        // The wait also covers PdfCommand becoming executable again, which shows the PDF run has
        // ended and its file is written.
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == shared + 2 && daily.PdfCommand.CanExecute(null)));
        var pdf = HeadlessHost.SharedItems[^1];
        Assert.Contains("Daily Summary", Path.GetFileName(pdf.SharedPath));
        // The first four bytes of the shared file must be the PDF signature.
        Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf.SharedPath!), 0, 4));

        // WhatsApp opens the app with the text; Telegram, with neither app nor web link, shares it.
        try
        {
            // Only the whatsapp scheme reports as openable. WhatsApp therefore launches a URI, and
            // Telegram has to fall back to sharing. The finally block clears this static hook so
            // later tests are not affected.
            HeadlessHost.CanOpenUri = uri => uri.Scheme == "whatsapp";
            int launched = HeadlessHost.LaunchedUris.Count;
            await Ui(s, () => Run(daily.WhatsAppCommand));
            Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.LaunchedUris.Count == launched + 1));
            var whatsApp = new Uri(HeadlessHost.LaunchedUris[^1]);
            Assert.StartsWith("whatsapp://send?text=", whatsApp.OriginalString);
            // The message body sits URL-encoded in the query string, so it is unescaped before it
            // is searched.
            Assert.Contains("Number of Sales", Uri.UnescapeDataString(whatsApp.Query));

            await Ui(s, () => Run(daily.TelegramCommand));
            Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == shared + 3));
            Assert.Contains("Purchase Total", HeadlessHost.SharedItems[^1].Text);
            // The launch count is unchanged, so Telegram opened no URI.
            Assert.Equal(launched + 1, HeadlessHost.LaunchedUris.Count);
        }
        finally
        {
            HeadlessHost.CanOpenUri = null;
        }
    }

    [Fact]
    public async Task CancelledServiceTransaction_IsCountedAsCancelled_AndLeftOutOfTotalsTaxAndLists()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);
        // The service transaction is cancelled through the business layer before any report is
        // opened, so every report below loads after the cancellation.
        Assert.True(s.Get<TransactionsBLL>().CancelTransaction(shop.ServiceId, 0, Today, out var error), error);

        var daily = await ShowReportAsync<DailySummaryReportState>(s, "Daily Summary");
        Assert.Equal("1", daily.ServiceTransactionsCount);
        Assert.Equal("1", daily.CancelledServiceTransactionsCount);
        // The cancelled transaction is still counted, both in the count and as cancelled, but its
        // 590 drops out of the total.
        Assert.Equal(Money(0), daily.ServiceTransactionsGrandTotal);

        var accounts = await ShowReportAsync<AccountsSummaryReportState>(s, "Accounts Summary");
        Assert.Equal("0", accounts.ServiceTransactionCount);
        Assert.Equal(Money(0), accounts.ServiceGrandTotal);

        var stats = await ShowReportAsync<StatisticsReportState>(s, "Statistics");
        Assert.Equal("1", stats.CancelledServiceTransactionCount);

        var tax = await ShowReportAsync<TaxReportState>(s, "Tax");
        Assert.Empty(tax.ServiceLines);
        // Only the sale's 36 is left once the service's 90 is gone.
        Assert.Equal(Money(36), tax.TotalTaxText);

        var report = await ShowReportAsync<TransactionReportState>(s, "Transaction");
        // Each pair gives a service sub-type and how many rows it should list after the
        // cancellation; only the cancelled list keeps the transaction.
        foreach (var (subType, count) in new[] { ("Service Transaction List", 0), ("Cancelled Service Transactions", 1), ("Service Tax Report", 0), ("Services to be Delivered", 0) })
        {
            await Ui(s, () => report.SelectedSubType = subType);
            Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy));
            // Maps the sub-type just picked to the collection that sub-type fills.
            int listed = subType switch
            {
                "Service Transaction List" => report.ServiceTransactionItems.Count,
                "Cancelled Service Transactions" => report.CancelledServiceItems.Count,
                "Service Tax Report" => report.ServiceTaxItems.Count,
                _ => report.ServiceDeliveryItems.Count
            };
            // Assert.True carries the sub-type as its message, so a failure names the list that
            // differed.
            Assert.True(count == listed, subType);
        }
        Assert.Equal(shop.ServiceId, Assert.Single(report.CancelledServiceItems).TransactionId);
    }

    [Fact]
    public async Task EmptyAndRefusedReports_SaySo_AndOfferNoExport()
    {
        // No seed runs, so every report opens on an empty shop.
        using var s = await AppSession.StartAsync();

        // A shop with nothing entered.
        var customers = await ShowReportAsync<CustomerReportState>(s, "Customer | Supplier");
        Assert.True(customers.ShowEmptyState);
        Assert.Equal("No customers found.", customers.StatusMessage);
        // An empty report offers no print.
        Assert.False(customers.PrintCommand.CanExecute(null));

        var receipts = await ShowReportAsync<PrintPosReceiptsReportState>(s, "Print POS Receipts");
        Assert.True(receipts.ShowEmptyState);
        Assert.False(receipts.PdfCommand.CanExecute(null));

        var inventory = await ShowReportAsync<InventoryReportState>(s, "Inventory");
        await Ui(s, () => inventory.SelectedSubType = "Reorder List");
        Assert.True(HeadlessHost.WaitUntil(() => !inventory.IsBusy && inventory.ShowReorderEmptyState));
        Assert.False(inventory.WhatsAppCommand.CanExecute(null));

        // A range that ends before it starts is refused.
        await Ui(s, () =>
        {
            customers.SelectedSubType = "Refund Details";
            // The end date is set one day before the start date, which the report must reject
            // rather than load.
            customers.EndDate = customers.StartDate.AddDays(-1);
        });
        Assert.True(HeadlessHost.WaitUntil(() => !customers.IsBusy && customers.StatusIsError));
        Assert.Equal("End date must be on or after start date.", customers.StatusMessage);

        // E-filing needs GST mode: a shop billing without tax gets no e-filing report.
        await UseTaxModeAsync(s, BillTaxMode.General);
        Assert.False(s.Get<AppState>().IsGstMode);
        var tax = await ShowReportAsync<TaxReportState>(s, "Tax");
        await Ui(s, () => tax.SelectedSubType = "E-filing Sales");
        Assert.True(HeadlessHost.WaitUntil(() => !tax.IsBusy));
        Assert.True(tax.ShowNonGstMessage);
        Assert.Equal("E-filing reports require GST tax mode.", tax.StatusMessage);
        // A refused report offers no export.
        Assert.False(tax.TelegramCommand.CanExecute(null));
    }

    [Fact]
    public async Task OptionalRows_ReceivablesOnlyCustomersWhoOwe_ShopBalanceOnlyWhenAskedForToday()
    {
        using var s = await AppSession.StartAsync();
        await SeedShopAsync(s);
        var customersBll = s.Get<CustomersBLL>();
        // C2 is saved with no balance given, and C3 with a balance of -40.
        Assert.True(customersBll.SaveCustomer(new CustomerRecord { CustomerId = "C2", FirstName = "Ravi" }, true, out var error), error);
        Assert.True(customersBll.SaveCustomer(new CustomerRecord { CustomerId = "C3", FirstName = "Anu", Balance = -40 }, true, out error), error);

        var report = await ShowReportAsync<CustomerReportState>(s, "Customer | Supplier");
        Assert.Equal(new[] { "C1", "C2", "C3" }, report.Customers.Select(c => c.CustomerId).OrderBy(id => id).ToArray());
        // 536 (C1) + C2's balance - 40 (C3) = 496; C2 is included here without a balance of its
        // own.
        Assert.Equal(Money(496), report.TotalBalanceText);
        await Ui(s, () => report.SelectedSubType = "Customer Receivables");
        Assert.True(HeadlessHost.WaitUntil(() => !report.IsBusy && report.ShowCustomerRows));
        Assert.Equal("C1", Assert.Single(report.Customers).CustomerId);
        // Only C1 owes, and the total comes back to its 536.
        Assert.Equal(Money(536), report.TotalBalanceText);

        // The shop balance row: shown for today while its box is ticked, and exported with it.
        var daily = await ShowReportAsync<DailySummaryReportState>(s, "Daily Summary");
        // For today both the option and the value show, until the box is cleared below.
        Assert.True(daily.ShowCurrentShopBalanceOption && daily.ShowCurrentShopBalanceValue);
        await Ui(s, () => daily.ShowCurrentShopBalance = false);
        Assert.True(HeadlessHost.WaitUntil(() => !daily.IsBusy));
        // Clearing the box hides the value after the reload.
        Assert.False(daily.ShowCurrentShopBalanceValue);
        int shared = HeadlessHost.SharedItems.Count;
        await Ui(s, () => Run(daily.PrintCommand));
        Assert.True(HeadlessHost.WaitUntil(() => HeadlessHost.SharedItems.Count == shared + 1));
        string text = File.ReadAllText(HeadlessHost.SharedItems[^1].SharedPath!);
        // The printed text still holds the other rows but not the balance row.
        Assert.Contains("Total Sales profit", text);
        Assert.DoesNotContain("Current Shop Balance", text);
    }

    [Fact]
    public async Task CancelledBillsAndOtherMonthsSales_AreLeftOutOfProfitStatisticsAndMonthlySummaries()
    {
        using var s = await AppSession.StartAsync();
        var shop = await SeedShopAsync(s);

        // A second sale of 1 Tea Pack, cancelled: the day's profit is the kept sale's, 200 less 2 x 80.
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        // This second sale is saved through the POS checkout and cancelled at once, so only the
        // seeded sale should count toward profit.
        string cancelledSale = await SaveBillAsync(s, pos, "P1");
        Assert.True(s.Get<BLL.Billing.BillingBLL>().CancelSales(cancelledSale, "Damaged", Today, "Admin").Success);
        var daily = await ShowReportAsync<DailySummaryReportState>(s, "Daily Summary");
        Assert.Equal(Money(40), daily.TotalSalesProfit);

        // A purchase of two lines, cancelled: one cancelled purchase.
        string cancelledPurchase = await SavePurchaseAsync(s, "S1", ("P1", 1, 80), ("P2", 2, 40));
        Assert.True(s.Get<PurchaseBLL>().CancelPurchase(cancelledPurchase, "Damaged", Today, "Admin").Success);
        var stats = await ShowReportAsync<StatisticsReportState>(s, "Statistics");
        // The count includes the cancelled purchase, and the cancelled count below shows it apart.
        Assert.Equal("2", stats.PurchaseCount);
        Assert.Equal("1", stats.CancelledPurchaseCount);

        // The kept sale dated 3 January of last year, "03/01/yyyy", which is also 1 March's MM/dd
        // text: January's summary takes it in, March's does not.
        int year = DateTime.Today.Year - 1;
        // Only the stored date text is rewritten, straight in the table, since the bill itself is
        // already saved.
        s.Query("UPDATE SM_SALES_TB SET SalesDate = $date WHERE SalesId = $id", ("$date", $"03/01/{year}"), ("$id", shop.SalesId));
        var accounts = await ShowReportAsync<AccountsSummaryReportState>(s, "Accounts Summary");
        await Ui(s, () => accounts.SelectedSubType = "Monthly");
        Assert.True(HeadlessHost.WaitUntil(() => !accounts.IsBusy));
        // Each pair holds a month and the bill count the Monthly summary should show for it.
        foreach (var (month, bills) in new[] { (1, "1"), (3, "0") })
        {
            await Ui(s, () =>
            {
                // PeriodDate is set and the refresh is run in the same UI call, so the reload uses
                // the new month.
                accounts.PeriodDate = new DateTime(year, month, 1);
                Run(accounts.RefreshCommand);
            });
            string label = new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);
            // Waiting on the month label in ReportDate ensures the count is read from this month's
            // reload, not the previous one.
            Assert.True(HeadlessHost.WaitUntil(() => !accounts.IsBusy && accounts.ReportDate.Contains(label)), accounts.ReportDate);
            Assert.True(bills == accounts.BillCount, label);
        }
    }

    // ----- the shop -----

    private sealed record Shop(string SalesId, string QuotationId, string PurchaseId, string ServiceId, double ShopBalance);

    /// <summary>
    /// A GST shop in Kerala with two products, a customer and a supplier; then, today: a sale of
    /// 2 x Tea Pack (118 incl. 18% GST, 200 paid of 236) through the POS checkout, a quotation, a purchase of
    /// 5 x Sugar (200 + 10 tax, 150 paid), a service transaction of 500 + 18% (90 advance) and a misc income
    /// of 300.
    /// </summary>
    private static async Task<Shop> SeedShopAsync(AppSession s)
    {
        // UseGstShopAsync sets the shop to GST billing in Kerala before any product or bill is
        // saved.
        await UseGstShopAsync(s, "Kerala");

        var products = s.Get<ProductsBLL>();
        // Tea Pack starts with 10 in stock and a reorder level of 2.
        Assert.True(products.SaveProduct(new StockItem
        {
            ItemId = "P1", ItemName = "Tea Pack", StockTypeId = "2", PurchasePrice = 80, SellingPrice = 118,
            TrackQuantity = true, Quantity = 10, ReorderLevel = 2
        }, true, out var error), error);
        // Sugar starts with 1 in stock and a reorder level of 8, so it is low before and after the
        // purchase of 5.
        Assert.True(products.SaveProduct(new StockItem
        {
            ItemId = "P2", ItemName = "Sugar", StockTypeId = "2", PurchasePrice = 40, SellingPrice = 50,
            TrackQuantity = true, Quantity = 1, ReorderLevel = 8
        }, true, out error), error);
        var tax = s.Get<PosTaxBLL>();
        // Tea Pack's GST settings are saved with the tax categories loaded for GST mode.
        Assert.True(tax.SaveGstTaxSettings("P1", "Tea Pack", 118, "0902", 9, 9, 18, 80, 5,
            tax.LoadTaxCategories(BillTaxMode.Gst, out _), true, out error), error);

        var customers = s.Get<CustomersBLL>();
        Assert.True(customers.SaveCustomer(new CustomerRecord { CustomerId = "C1", FirstName = "Meera", PhoneNo = "9000000001" }, true, out error), error);
        Assert.True(customers.SaveCustomerPosInfo(new CustomerPosInfo { CustomerId = "C1", CustomerState = "Kerala" }, out error), error);
        Assert.True(s.Get<SuppliersBLL>().SaveSupplier(new SupplierRecord("S1", "Agro Traders", "", "9000000002", "", 0, "32ABCDE1234F1Z5", "Kerala"), true, out error), error);
        // Notifying on the UI thread lets customer pickers opened afterwards include C1.
        await Ui(s, () => s.Get<AppState>().NotifyCustomersChanged());

        // The sale, as the POS checkout saves it.
        var pos = await OpenModeAsync<PosSalesCheckoutState>(s, "POS Sales Checkout");
        await SelectCustomerAsync(s, pos, "Meera", "C1");
        // The invoice number is read before SaveCommand runs, and it is returned as the saved
        // bill's id.
        string salesId = await Ui(s, () =>
        {
            pos.BarcodeOrSearchText = "P1";
            Run(pos.AddItemCommand);
            // 2 x 118 including 18% GST is 200 net + 36 tax = 236. Paying 200 leaves 36 owed.
            pos.InvoiceItems[0].Qty = 2;
            pos.AmountPaidText = "200";
            var id = pos.InvoiceNo;
            Run(pos.SaveCommand);
            return id;
        });
        Assert.True(HeadlessHost.WaitForIdle());
        // The stored grand total confirms that the bill was saved with the expected amount.
        Assert.Equal(236d, Number(s, "SELECT GrandTotal FROM SM_SALES_TB WHERE SalesId = $id", salesId));

        // A quotation of 1 x Tea Pack, as Issue Quotation saves it.
        await Ui(s, () => s.Get<BillingPageState>().SelectedMode = "Issue Quotation");
        Assert.True(HeadlessHost.WaitForIdle());
        var issue = s.Get<IssueQuotationState>();
        await SelectCustomerAsync(s, issue, "Meera", "C1");
        string quotationId = await Ui(s, () =>
        {
            issue.BarcodeOrSearchText = "P1";
            Run(issue.AddItemCommand);
            var id = issue.InvoiceNo;
            Run(issue.SaveCommand);
            return id;
        });
        Assert.True(HeadlessHost.WaitForIdle());
        // One Tea Pack at 118, with the quantity left as added.
        Assert.Equal(118d, Number(s, "SELECT GrandTotal FROM SM_POS_QUOTATION_TB WHERE QuotatioId = $id", quotationId));

        // The purchase is saved straight through PurchaseBLL with the fixed id PUR-1, which the
        // Shop record returns. Its 150 paid of 210 leaves the supplier 60 owed.
        var purchase = s.Get<PurchaseBLL>().SavePurchase(new PurchaseSaveRequest
        {
            PurchaseId = "PUR-1", PurchaseDate = Today, SupplierId = "S1", SupplierName = "Agro Traders",
            SupplierGstin = "32ABCDE1234F1Z5", PurchaseAmount = 200, PurchaseTaxAmount = 10, TotalPrice = 210, AmountPaid = 150, UserName = "Admin",
            Lines = [new PurchaseLineDraft { SlNo = 1, ItemId = "P2", ItemName = "Sugar", Qty = 5, UnitPrice = 40, ItemPrice = 40, TaxRate = 5, TaxAmount = 10, TotalPrice = 210, TrackQuantity = true }]
        });
        Assert.True(purchase.Success, purchase.ErrorMessage);

        // Catering is a 500 service at 18%, so one unit is 500 + 90 = 590.
        Assert.True(s.Get<ServicesBLL>().SaveService(new ServiceItem { ServiceTypeId = "SV1", ServiceType = "Catering", Rate = 500, TaxPercentage = 18 }, true, out error), error);
        var transactions = s.Get<TransactionsBLL>();
        var draft = new ServiceTransactionDraft
        {
            TransactionId = transactions.GenerateNextTransactionId(), TransactionDate = Today, CustomerId = "C1",
            Advance = 90, UserName = "Admin", PaymentType = "Cash",
            Lines = [new ServiceTransactionLine { ServiceTypeId = "SV1", ServiceName = "Catering", Quantity = 1, Rate = 500, TaxRate = 18, DateDelivery = Today }]
        };
        Assert.True(transactions.SaveTransaction(draft, out error), error);

        Assert.True(s.Get<MiscItemBLL>().Add(new MiscItemRecord("M1", "Rent received", "Income", ""), out error), error);
        // The transaction refers to misc item M1, which is added just above.
        Assert.True(s.Get<MiscTransactionBLL>().SaveTransaction(new MiscTransactionRecord("MT1", "M1", "Rent received", "Income", 300, Today, "Shop front"), true, out error), error);

        // The balance is read from settings after all the entries, so the tests compare against
        // the stored figure rather than a computed one.
        return new Shop(salesId, quotationId, "PUR-1", draft.TransactionId, Number(s, "SELECT CurrentBalance FROM SM_SETTINGS_TB"));
    }

    // ----- helpers -----

    /// <summary>
    /// The Reports page with the type picked in its Type drop-down: the page puts that type's view
    /// in its TypeHost, bound to the type's state, and loads it.
    /// </summary>
    private static async Task<T> ShowReportAsync<T>(AppSession s, string type) where T : ReportStateBase
    {
        // Resolving the page on the UI thread creates it, and so its TypeHost, before a type is
        // picked.
        var page = await Ui(s, () => s.Get<ReportsPage>());
        var pageState = s.Get<ReportsPageState>();
        await Ui(s, () =>
        {
            // Picking the type shown already changes nothing, so another is picked first.
            if (pageState.SelectedType == type)
                pageState.SelectedType = ReportTypesOtherThan(pageState, type);
            pageState.SelectedType = type;
        });
        // Returns the state bound to the view the pick placed in TypeHost, once it has finished
        // loading.
        return await ShownStateAsync<T>(s, page);
    }

    /// <summary>
    /// The Reports page as it comes into view after a shortcut: it takes the pending report type
    /// into its Type drop-down (ReportsPage.ApplyPendingReportType on Loaded), and the type change
    /// applies the pending sub-type and shows the report.
    /// </summary>
    private static async Task<T> ShowPendingReportAsync<T>(AppSession s) where T : ReportStateBase
    {
        var page = await Ui(s, () => s.Get<ReportsPage>());
        var pageState = s.Get<ReportsPageState>();
        await Ui(s, () =>
        {
            // Taking the pending type consumes it, and the assert fails if the shortcut stored
            // none.
            Assert.True(s.Get<AppState>().TryTakePendingReportType(out var report));
            if (pageState.SelectedType == report)
                pageState.SelectedType = ReportTypesOtherThan(pageState, report);
            pageState.SelectedType = report;
        });
        return await ShownStateAsync<T>(s, page);
    }

    private static async Task<T> ShownStateAsync<T>(AppSession s, ReportsPage page) where T : ReportStateBase
    {
        // The view the page placed in its TypeHost for the current type.
        var view = await Ui(s, () => page.FindByName<ContentView>("TypeHost").Content);
        Assert.NotNull(view);
        // The view's BindingContext must be exactly the requested state type.
        var state = Assert.IsType<T>(await Ui(s, () => view!.BindingContext));
        Assert.True(HeadlessHost.WaitForIdle());
        // Waits first for the UI queue to drain, then for the state's loading flag to clear.
        Assert.True(HeadlessHost.WaitUntil(() => !IsBusy(state)));
        return state;
    }

    /// <summary>
    /// Returns the first listed type that differs from the one given. First throws if the page
    /// lists no other type.
    /// </summary>
    private static string ReportTypesOtherThan(ReportsPageState pageState, string type) =>
        pageState.Types.First(t => t != type);

    /// <summary>
    /// IsBusy is read by reflection, by property name. A null value counts as not busy.
    /// </summary>
    private static bool IsBusy(object state) => (bool)(state.GetType().GetProperty("IsBusy")!.GetValue(state) ?? false);

    /// <summary>
    /// First throws if the tree holds no element of that type.
    /// </summary>
    private static T Find<T>(IVisualTreeElement root) where T : Element =>
        root.GetVisualTreeDescendants().OfType<T>().First();

    /// <summary>
    /// The title and subtitle come first, then each label/value line, then each table row with its
    /// cells joined by spaces. Table headers are left out.
    /// </summary>
    private static string DocumentText(ReportDocument document) =>
        string.Join("\n", document.Lines.Select(l => l.Label + " " + l.Value)
            .Concat(document.Tables.SelectMany(t => t.Rows.Select(r => string.Join(" ", r))))
            .Prepend(document.ReportTitle + " " + document.Subtitle));

    /// <summary>
    /// N2 with the invariant culture gives thousands commas and two decimals. For example, 236
    /// becomes "Rs. 236.00" and 1234.5 becomes "Rs. 1,234.50".
    /// </summary>
    private static string Money(double amount) => "Rs. " + amount.ToString("N2", CultureInfo.InvariantCulture);
}
