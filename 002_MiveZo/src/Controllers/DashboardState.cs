/*
 * Runs the dashboard screen: it loads one summary snapshot from the dashboard logic layer on a
 * background thread and publishes it as formatted strings and bindable collections. A load goes
 * through four steps: app bootstrap, a main-thread readiness check that sets IsBusy, the snapshot
 * fetch on a worker thread, and a main-thread step that applies the results and picks the status
 * message. A loadInFlight flag spans the whole sequence so overlapping loads are dropped. Two
 * expand/collapse toggles are stored in Preferences. The navigation commands first record a
 * pending selection on the shared AppState, then switch page.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MiveZo.BLL.Dashboard;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Set from NotifyBase returns whether the value changed, and several setters below use that to
/// skip side effects when nothing changed.
/// </summary>
public sealed class DashboardState : NotifyBase
{
    /// <summary>
    /// The keys persist each expander's state across app runs. They are read once by the field
    /// initializers and written only by the property setters, so renaming a key makes saved choices
    /// fall back to collapsed.
    /// </summary>
    private const string StatsTrendsExpandedPreferenceKey = "Dashboard.StatsTrendsExpanded.v2";
    private const string OverviewExpandedPreferenceKey = "Dashboard.OverviewExpanded.v2";
    /// <summary>
    /// A load counts as slow when the snapshot fetch takes 3000 ms or more. For example, exactly
    /// 3000 ms is slow because the test uses &gt;=.
    /// </summary>
    private const int SlowLoadThresholdMs = 3000;

    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly DashboardBLL dashboardBll;
    private readonly AppState appState;
    private readonly INavigationService navigation;

    private bool isBusy;
    /// <summary>
    /// This is separate from isBusy. loadInFlight covers the whole LoadCoreAsync run, including
    /// bootstrap and the slow-load dialog. isBusy covers only the fetch and apply steps and drives
    /// whether RefreshCommand can execute.
    /// </summary>
    private bool loadInFlight;
    private bool statusIsError;
    private bool hasData;
    /// <summary>
    /// Set by RequestLicenseStatusBanner and cleared by the next load, whether or not the database
    /// is ready, so one request produces at most one banner.
    /// </summary>
    private bool pendingLicenseStatusBanner;
    private bool showDatabaseGrowthWarning;
    /// <summary>
    /// Lives as long as this instance, so the slow-load dialog appears at most once per instance
    /// even if every later load is slow.
    /// </summary>
    private bool slowLoadPromptShownThisSession;
    /// <summary>
    /// Starts true so the very first load shows the license text when there is any, then it is
    /// cleared for good.
    /// </summary>
    private bool isInitialDashboardLoad = true;
    /// <summary>
    /// Plain field with no change notification. Its dependent ShowReceivablesTop5Chrome is raised
    /// explicitly after each successful load.
    /// </summary>
    private int receivableCustomerCount;
    /// <summary>
    /// False by default, so the top-items list starts on the multi-day period list.
    /// </summary>
    private bool showTopItemsToday;
    private string statusMessage = "";
    private string todayGrandTotal = "";
    /// <summary>
    /// The count fields start as "0" and the money fields as "" until a snapshot arrives. They are
    /// display text, not numbers, so nothing should compute with them.
    /// </summary>
    private string todayBillCount = "0";
    private string customerCount = "0";
    private string lowStockCount = "0";
    private string totalBillCount = "0";
    private string totalStockValue = "";
    private string trackedStockCount = "0";
    private string supplierCount = "0";
    private string todayPurchaseTotal = "";
    private string todayPurchaseCount = "0";
    private string todayServiceTransactionCount = "0";
    private string todayServiceTransactionTotal = "";
    private string todayMiscTransactionCount = "0";
    private string todayCanceledSalesCount = "0";
    private string shopBalance = "";
    private string totalReceivables = "";
    /// <summary>
    /// Both top-item lists from the last snapshot are cached here so the period toggle can swap
    /// between them without another database query.
    /// </summary>
    private IReadOnlyList<DashboardTopItem> topItemsToday = Array.Empty<DashboardTopItem>();
    private IReadOnlyList<DashboardTopItem> topItemsPeriod = Array.Empty<DashboardTopItem>();
    /// <summary>
    /// Read from Preferences when the instance is built, defaulting to collapsed (false) when
    /// nothing has been saved.
    /// </summary>
    private bool statsTrendsExpanded = Preferences.Default.Get(StatsTrendsExpandedPreferenceKey, false);

    private bool overviewExpanded = Preferences.Default.Get(OverviewExpandedPreferenceKey, false);

    public DashboardState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        DashboardBLL dashboardBll,
        AppState appState,
        INavigationService navigation)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.dashboardBll = dashboardBll;
        this.appState = appState;
        this.navigation = navigation;

        SevenDaySales = new ObservableCollection<DashboardSalesDay>();
        TopItems = new ObservableCollection<DashboardTopItem>();
        CustomerReceivables = new ObservableCollection<DashboardReceivable>();

        // OverviewToggleText embeds ShopName, so a shop name change on AppState has to raise both
        // properties for bindings to refresh.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.ShopName))
            {
                OnPropertyChanged(nameof(ShopName));
                OnPropertyChanged(nameof(OverviewToggleText));
            }
        };

        // CanExecute reads IsBusy, and the IsBusy setter calls ChangeCanExecute, so Refresh is
        // disabled during the fetch and apply steps.
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
        ToggleTopItemsPeriodCommand = new Command(ToggleTopItemsPeriod);
        // The toggles go through the private setters, so each flip is also saved to Preferences.
        ToggleStatsTrendsCommand = new Command(() => StatsTrendsExpanded = !StatsTrendsExpanded);
        ToggleOverviewCommand = new Command(() => OverviewExpanded = !OverviewExpanded);
        OpenBillingCommand = new Command(OpenPosSalesCheckout);
        OpenProductsCommand = new Command(OpenProducts);
        OpenCustomersCommand = new Command(OpenCustomers);
        OpenStockCommand = new Command(OpenStock);
        OpenDailySummaryCommand = new Command(OpenDailySummary);
        OpenStockListReportCommand = new Command(OpenStockListReport);
        OpenCustomerReportCommand = new Command(OpenCustomerReport);
        OpenCustomerReceivablesReportCommand = new Command(OpenCustomerReceivablesReport);
        OpenTaxReportCommand = new Command(OpenTaxReport);
        OpenCancelledSalesReportCommand = new Command(OpenCancelledSalesReport);
        OpenDiscountSalesReportCommand = new Command(OpenDiscountSalesReport);
        OpenSalesListReportCommand = new Command(OpenSalesListReport);
        OpenMiscIncomeExpenseReportCommand = new Command(OpenMiscIncomeExpenseReport);
        OpenServiceTransactionListReportCommand = new Command(OpenServiceTransactionListReport);
        OpenCancelledServiceTransactionsReportCommand = new Command(OpenCancelledServiceTransactionsReport);
        OpenServiceTaxReportCommand = new Command(OpenServiceTaxReport);
        OpenServicesToBeDeliveredReportCommand = new Command(OpenServicesToBeDeliveredReport);
        OpenSuppliersCommand = new Command(OpenSuppliers);
        OpenPurchaseCheckoutCommand = new Command(OpenPurchaseCheckout);
        OpenServiceTransactionMasterCommand = new Command(OpenServiceTransactionMaster);
        OpenServiceMasterCommand = new Command(OpenServiceMaster);
        OpenMiscIncomeExpenseCommand = new Command(OpenMiscIncomeExpense);
        OpenAcceptPaymentCommand = new Command(OpenAcceptPayment);
        OpenRefundToCustomerCommand = new Command(OpenRefundToCustomer);
        OpenIssueQuotationCommand = new Command(OpenIssueQuotation);
        OpenSupplierSettlementCommand = new Command(OpenSupplierSettlement);
        OpenSettingsCommand = new Command(OpenSettings);
        OpenBuyRenewCommand = new Command(OpenBuyRenew);
        OpenHelpTopicsCommand = new Command(OpenHelpTopics);
        OpenAboutCommand = new Command(OpenAbout);
        OpenDataMaintenanceCommand = new Command(OpenDataMaintenance);
        // This only hides the banner; the next slow load sets it again.
        DismissDatabaseGrowthWarningCommand = new Command(() => ShowDatabaseGrowthWarning = false);
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // CanExecute is re-evaluated only when the value actually changes, which avoids
            // redundant CanExecuteChanged events.
            if (!Set(ref isBusy, value))
            {
                return;
            }

            (RefreshCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool HasData
    {
        get => hasData;
        private set => Set(ref hasData, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    /// <summary>
    /// Computed from StatusMessage and has no notification of its own, so SetStatus raises it after
    /// changing the message.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool ShowDatabaseGrowthWarning
    {
        get => showDatabaseGrowthWarning;
        private set => Set(ref showDatabaseGrowthWarning, value);
    }

    public string TodayGrandTotal
    {
        get => todayGrandTotal;
        private set => Set(ref todayGrandTotal, value);
    }

    public string TodayBillCount
    {
        get => todayBillCount;
        private set => Set(ref todayBillCount, value);
    }

    public string CustomerCount
    {
        get => customerCount;
        private set => Set(ref customerCount, value);
    }

    public string LowStockCount
    {
        get => lowStockCount;
        private set => Set(ref lowStockCount, value);
    }

    public string TotalBillCount
    {
        get => totalBillCount;
        private set => Set(ref totalBillCount, value);
    }

    public string TotalStockValue
    {
        get => totalStockValue;
        private set => Set(ref totalStockValue, value);
    }

    public string TrackedStockCount
    {
        get => trackedStockCount;
        private set => Set(ref trackedStockCount, value);
    }

    public string SupplierCount
    {
        get => supplierCount;
        private set => Set(ref supplierCount, value);
    }

    public string TodayPurchaseTotal
    {
        get => todayPurchaseTotal;
        private set => Set(ref todayPurchaseTotal, value);
    }

    public string TodayPurchaseCount
    {
        get => todayPurchaseCount;
        private set => Set(ref todayPurchaseCount, value);
    }

    public string TodayServiceTransactionCount
    {
        get => todayServiceTransactionCount;
        private set => Set(ref todayServiceTransactionCount, value);
    }

    public string TodayServiceTransactionTotal
    {
        get => todayServiceTransactionTotal;
        private set => Set(ref todayServiceTransactionTotal, value);
    }

    public string TodayMiscTransactionCount
    {
        get => todayMiscTransactionCount;
        private set => Set(ref todayMiscTransactionCount, value);
    }

    public string TodayCanceledSalesCount
    {
        get => todayCanceledSalesCount;
        private set => Set(ref todayCanceledSalesCount, value);
    }

    public string ShopBalance
    {
        get => shopBalance;
        private set => Set(ref shopBalance, value);
    }

    public string TotalReceivables
    {
        get => totalReceivables;
        private set => Set(ref totalReceivables, value);
    }

    /// <summary>
    /// A blank or whitespace shop name falls back to a fixed default label.
    /// </summary>
    public string ShopName => !string.IsNullOrWhiteSpace(appState.ShopName)
        ? appState.ShopName
        : "SelleVex Plus";

    public bool OverviewExpanded
    {
        get => overviewExpanded;
        // When the value changes, the setter saves it and raises the two properties that are
        // computed from OverviewExpanded.
        private set
        {
            if (!Set(ref overviewExpanded, value))
            {
                return;
            }

            Preferences.Default.Set(OverviewExpandedPreferenceKey, value);
            OnPropertyChanged(nameof(OverviewToggleText));
            OnPropertyChanged(nameof(ShowCollapsedOverviewSummary));
        }
    }

    /// <summary>
    /// The arrow shows the expander state: expanded gives "▼  " followed by the shop name,
    /// collapsed gives "▶  " followed by the shop name.
    /// </summary>
    public string OverviewToggleText => OverviewExpanded ? $"▼  {ShopName}" : $"▶  {ShopName}";
    public bool ShowCollapsedOverviewSummary => !OverviewExpanded;

    /// <summary>
    /// Missing values are replaced with placeholders. Before the first load, TodayGrandTotal is "",
    /// so the summary reads "Today's sales: —  ·  Bills: 0  ·  Customers: 0".
    /// </summary>
    public string OverviewCollapsedSummary
    {
        get
        {
            var sales = string.IsNullOrWhiteSpace(TodayGrandTotal) ? "—" : TodayGrandTotal!;
            var bills = string.IsNullOrWhiteSpace(TodayBillCount) ? "0" : TodayBillCount!;
            var customers = string.IsNullOrWhiteSpace(CustomerCount) ? "0" : CustomerCount!;
            return $"Today's sales: {sales}  ·  Bills: {bills}  ·  Customers: {customers}";
        }
    }

    /// <summary>
    /// Depends on the currency symbol, which is why each load raises it again.
    /// </summary>
    public string SalesTrendTitle => $"Last 7 days sales ({appState.CurrencySymbol})";

    /// <summary>
    /// Builds one spoken sentence from the chart data. Each day gives "label: money, N bill(s)";
    /// the singular is used only when BillCount is 1, so 0 and 3 both read "bills", and the days
    /// are joined with "; ".
    /// </summary>
    public string SalesTrendAccessibilityText
    {
        get
        {
            if (SevenDaySales.Count == 0)
            {
                return "No sales data for the last seven days.";
            }

            var parts = SevenDaySales.Select(day =>
                $"{day.DayLabel}: {ReportDisplayHelper.FormatMoney(day.SalesTotal, appState.CurrencySymbol)}, " +
                $"{day.BillCount} bill{(day.BillCount == 1 ? "" : "s")}");
            return "Last seven days sales. " + string.Join("; ", parts);
        }
    }

    /// <summary>
    /// Both strings follow showTopItemsToday. The button text names the other period, the one a tap
    /// would switch to.
    /// </summary>
    public string TopItemsTitle => showTopItemsToday ? "Top selling items — today" : "Top selling items — last 7 days";

    public string ToggleTopItemsPeriodText => showTopItemsToday ? "Show 7 Days" : "Show Today";

    public bool HasTopItems => TopItems.Count > 0;

    public bool HasReceivables => CustomerReceivables.Count > 0;

    /// <summary>
    /// True only when at least five customers owe money. For example, 4 gives false and 5 gives
    /// true.
    /// </summary>
    public bool ShowReceivablesTop5Chrome => receivableCustomerCount >= 5;

    public bool StatsTrendsExpanded
    {
        get => statsTrendsExpanded;
        private set
        {
            if (!Set(ref statsTrendsExpanded, value))
            {
                return;
            }

            Preferences.Default.Set(StatsTrendsExpandedPreferenceKey, value);
            OnPropertyChanged(nameof(StatsTrendsToggleText));
        }
    }

    /// <summary>
    /// Reads the backing field directly; the result is the same as reading the property.
    /// </summary>
    public string StatsTrendsToggleText => statsTrendsExpanded ? "▼  Stats & Trends" : "▶  Stats & Trends";

    /// <summary>
    /// The collections are created once and then only cleared and refilled, so bound views keep the
    /// same instances across loads.
    /// </summary>
    public ObservableCollection<DashboardSalesDay> SevenDaySales { get; }
    public ObservableCollection<DashboardTopItem> TopItems { get; }
    public ObservableCollection<DashboardReceivable> CustomerReceivables { get; }

    public ICommand RefreshCommand { get; }
    public ICommand ToggleOverviewCommand { get; }
    public ICommand ToggleTopItemsPeriodCommand { get; }
    public ICommand ToggleStatsTrendsCommand { get; }
    public ICommand OpenBillingCommand { get; }
    public ICommand OpenProductsCommand { get; }
    public ICommand OpenCustomersCommand { get; }
    public ICommand OpenStockCommand { get; }
    public ICommand OpenDailySummaryCommand { get; }
    public ICommand OpenStockListReportCommand { get; }
    public ICommand OpenCustomerReportCommand { get; }
    public ICommand OpenCustomerReceivablesReportCommand { get; }
    public ICommand OpenTaxReportCommand { get; }
    public ICommand OpenCancelledSalesReportCommand { get; }
    public ICommand OpenDiscountSalesReportCommand { get; }
    public ICommand OpenSalesListReportCommand { get; }
    public ICommand OpenMiscIncomeExpenseReportCommand { get; }
    public ICommand OpenServiceTransactionListReportCommand { get; }
    public ICommand OpenCancelledServiceTransactionsReportCommand { get; }
    public ICommand OpenServiceTaxReportCommand { get; }
    public ICommand OpenServicesToBeDeliveredReportCommand { get; }
    public ICommand OpenSuppliersCommand { get; }
    public ICommand OpenPurchaseCheckoutCommand { get; }
    public ICommand OpenServiceTransactionMasterCommand { get; }
    public ICommand OpenServiceMasterCommand { get; }
    public ICommand OpenMiscIncomeExpenseCommand { get; }
    public ICommand OpenAcceptPaymentCommand { get; }
    public ICommand OpenRefundToCustomerCommand { get; }
    public ICommand OpenIssueQuotationCommand { get; }
    public ICommand OpenSupplierSettlementCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenBuyRenewCommand { get; }
    public ICommand OpenHelpTopicsCommand { get; }
    public ICommand OpenAboutCommand { get; }
    public ICommand OpenDataMaintenanceCommand { get; }
    public ICommand DismissDatabaseGrowthWarningCommand { get; }

    /// <summary>
    /// Public entry point for Refresh and for callers that want a reload.
    /// </summary>
    public Task LoadAsync() => LoadCoreAsync();

    /// <summary>
    /// Only records the request; nothing loads here. The next LoadAsync shows the license text if
    /// AppState has any that is not blank.
    /// </summary>
    public void RequestLicenseStatusBanner()
    {
        pendingLicenseStatusBanner = true;
    }

    /// <summary>
    /// The main-thread and worker-thread steps trade values through captured locals
    /// (showLicenseStatus, canLoad, result, shouldPromptSlowLoad), so the order of the awaits
    /// matters.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        // A second call made while a load is running returns at once without queuing, so its task
        // completes without loading anything.
        if (loadInFlight)
        {
            return;
        }

        loadInFlight = true;

        try
        {
            // ConfigureAwait(false) lets the code after this await run off the UI thread. That is
            // why every later change to bound state is wrapped in InvokeOnMainThreadAsync.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            var showLicenseStatus = false;
            var canLoad = false;

            // The one-shot banner flags are consumed here before the readiness check, so a failed
            // load still uses up a pending banner request.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                showLicenseStatus = (pendingLicenseStatusBanner || isInitialDashboardLoad)
                    && !string.IsNullOrWhiteSpace(appState.LicenseStatusText);
                pendingLicenseStatusBanner = false;
                isInitialDashboardLoad = false;
                OnPropertyChanged(nameof(ShopName));
                OnPropertyChanged(nameof(SalesTrendTitle));

                // When the database is not ready, IsBusy is never set, so Refresh stays enabled
                // and the error from LastError, or a fallback text, is shown.
                if (!database.IsReady)
                {
                    HasData = false;
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                IsBusy = true;
                canLoad = true;
            });

            // canLoad is written inside the main-thread lambda, which has to finish before this
            // check. That order is kept by awaiting the call above.
            if (!canLoad)
            {
                return;
            }

            // The timer covers only the snapshot fetch, not bootstrap or the main-thread steps.
            var loadStarted = DateTime.UtcNow;
            // GetSnapshot is synchronous and returns its error through an out parameter. Task.Run
            // keeps it off the UI thread, and the tuple carries both values back because the out
            // variable cannot leave the lambda any other way.
            var result = await Task.Run(() =>
            {
                var snapshot = dashboardBll.GetSnapshot(
                    database.PosIniPath,
                    out var error);
                return (Snapshot: snapshot, Error: error);
            }).ConfigureAwait(false);

            var elapsedMs = (DateTime.UtcNow - loadStarted).TotalMilliseconds;
            // For example, a fetch that takes 3200 ms gives wasSlow true and one that takes 1500
            // ms gives false.
            var wasSlow = elapsedMs >= SlowLoadThresholdMs;
            var shouldPromptSlowLoad = false;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The finally block clears IsBusy even on the early return for a null snapshot or
                // if applying a value throws, so Refresh is enabled again.
                try
                {
                    // On failure, HasData goes false but the previously shown values and lists are
                    // left as they were.
                    if (result.Snapshot == null)
                    {
                        HasData = false;
                        SetStatus(result.Error ?? "Failed to load dashboard.", true);
                        return;
                    }

                    var snapshot = result.Snapshot;
                    TodayGrandTotal = ReportDisplayHelper.FormatMoney(snapshot.TodaySales.GrandTotal, appState.CurrencySymbol);
                    TodayBillCount = snapshot.TodaySales.BillCount.ToString();
                    CustomerCount = snapshot.CustomerCount.ToString();
                    // Raised here, after TodayGrandTotal, TodayBillCount and CustomerCount are
                    // set, so the summary reads the new values.
                    OnPropertyChanged(nameof(OverviewCollapsedSummary));
                    LowStockCount = snapshot.LowStockCount.ToString();
                    TotalBillCount = snapshot.TotalBillCount.ToString();
                    TotalStockValue = ReportDisplayHelper.FormatMoney(snapshot.TotalStockValue, appState.CurrencySymbol);
                    TrackedStockCount = snapshot.TrackedStockCount.ToString();
                    SupplierCount = snapshot.SupplierCount.ToString();
                    TodayPurchaseTotal = ReportDisplayHelper.FormatMoney(snapshot.TodayPurchaseTotal, appState.CurrencySymbol);
                    TodayPurchaseCount = snapshot.TodayPurchaseCount.ToString();
                    TodayServiceTransactionCount = snapshot.TodayServiceTransactionCount.ToString();
                    TodayServiceTransactionTotal = ReportDisplayHelper.FormatMoney(snapshot.TodayServiceTransactionTotal, appState.CurrencySymbol);
                    TodayMiscTransactionCount = snapshot.TodayMiscTransactionCount.ToString();
                    TodayCanceledSalesCount = snapshot.TodayCanceledSalesCount.ToString();
                    // A null balance is shown as "—" rather than a formatted zero.
                    ShopBalance = snapshot.ShopBalance.HasValue
                        ? ReportDisplayHelper.FormatMoney(snapshot.ShopBalance.Value, appState.CurrencySymbol)
                        : "—";
                    TotalReceivables = ReportDisplayHelper.FormatMoney(snapshot.TotalReceivables, appState.CurrencySymbol);
                    // Stored without notification here; ShowReceivablesTop5Chrome is raised after
                    // the receivables list is rebuilt.
                    receivableCustomerCount = snapshot.ReceivableCustomerCount;

                    // Cleared and refilled in place. SalesTrendAccessibilityText is computed from
                    // this collection and is raised once refilling is done.
                    SevenDaySales.Clear();
                    foreach (var day in snapshot.SevenDaySales)
                    {
                        SevenDaySales.Add(day);
                    }

                    OnPropertyChanged(nameof(SalesTrendAccessibilityText));

                    // Both lists are stored, and ApplyTopItems shows whichever one the current
                    // toggle selects.
                    topItemsToday = snapshot.TopItemsToday;
                    topItemsPeriod = snapshot.TopItemsPeriod;
                    ApplyTopItems();

                    CustomerReceivables.Clear();
                    foreach (var receivable in snapshot.CustomerReceivables)
                    {
                        CustomerReceivables.Add(receivable);
                    }

                    OnPropertyChanged(nameof(HasReceivables));
                    OnPropertyChanged(nameof(ShowReceivablesTop5Chrome));
                    HasData = true;
                    // The warning banner follows each load, so a later fast load hides it again.
                    ShowDatabaseGrowthWarning = wasSlow;

                    // The dialog is only flagged here. It is shown after IsBusy is cleared and
                    // outside this lambda, so the data is already on screen when it appears.
                    if (wasSlow && !slowLoadPromptShownThisSession)
                    {
                        slowLoadPromptShownThisSession = true;
                        shouldPromptSlowLoad = true;
                    }

                    // Priority is license text, then slow warning, then success. A first load that
                    // is slow and has license text shows the license text, while the warning
                    // banner and the dialog still appear.
                    if (showLicenseStatus)
                    {
                        SetStatus(appState.LicenseStatusText, false);
                    }
                    else if (wasSlow)
                    {
                        SetStatus("Dashboard is slow — large database. Back up, then delete old data in Settings.", true);
                    }
                    else
                    {
                        SetStatus("Dashboard updated.", false);
                    }
                }
                finally
                {
                    IsBusy = false;
                }
            });

            // Awaited inside the outer try, so loadInFlight stays true until the dialog closes.
            // Refresh taps in the meantime return without loading.
            if (shouldPromptSlowLoad)
            {
                await PromptSlowLoadMaintenanceAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            loadInFlight = false;
        }
    }

    /// <summary>
    /// Accepting the dialog opens the data-maintenance area of Settings; declining, or having no
    /// page to show it on, does nothing.
    /// </summary>
    private async Task PromptSlowLoadMaintenanceAsync()
    {
        var openSettings = await DisplayAlertAsync(
            "Dashboard is slow",
            "Dashboard stats took longer than expected, likely because the database has a large number of records.\n\n" +
            "Please take a database backup, then delete some old data from Settings to improve performance.",
            "Open Settings",
            "Later").ConfigureAwait(false);

        if (openSettings)
        {
            // Navigation and AppState changes are marshalled to the main thread because the code
            // here may be on a worker thread after ConfigureAwait(false).
            await MainThread.InvokeOnMainThreadAsync(OpenDataMaintenance).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uses the page of the first window. When there is no application, window or page, it returns
    /// false, which callers handle the same as pressing cancel.
    /// </summary>
    private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page == null)
        {
            return false;
        }

        // DisplayAlert returns true for the accept button and false for cancel.
        return await MainThread.InvokeOnMainThreadAsync(() =>
            page.DisplayAlert(title, message, accept, cancel));
    }

    /// <summary>
    /// Switches between the cached lists without touching the database, then raises the two texts
    /// that depend on the flag.
    /// </summary>
    private void ToggleTopItemsPeriod()
    {
        showTopItemsToday = !showTopItemsToday;
        ApplyTopItems();
        OnPropertyChanged(nameof(TopItemsTitle));
        OnPropertyChanged(nameof(ToggleTopItemsPeriodText));
    }

    /// <summary>
    /// Rebuilds TopItems from whichever cached list the flag selects. HasTopItems is computed, so
    /// it is raised explicitly.
    /// </summary>
    private void ApplyTopItems()
    {
        TopItems.Clear();
        var source = showTopItemsToday ? topItemsToday : topItemsPeriod;
        foreach (var item in source)
        {
            TopItems.Add(item);
        }

        OnPropertyChanged(nameof(HasTopItems));
    }

    private void OpenPosSalesCheckout()
    {
        NavigateBilling("POS Sales Checkout");
    }

    /// <summary>
    /// Navigation follows one pattern throughout: the pending selection is stored on AppState
    /// before NavigateTo, so the destination page finds it when it opens. Reversing the two calls
    /// could open the page before the selection is set.
    /// </summary>
    private void OpenProducts()
    {
        appState.SetPendingInventoryType("Products");
        navigation.NavigateTo("Inventory");
    }

    private void OpenCustomers()
    {
        appState.SetPendingContactType("Customers");
        navigation.NavigateTo("Contacts");
    }

    private void OpenStock()
    {
        appState.SetPendingInventoryType("Stock");
        navigation.NavigateTo("Inventory");
    }

    private void OpenServiceMaster()
    {
        appState.SetPendingInventoryType("Service Master");
        navigation.NavigateTo("Inventory");
    }

    private void OpenDailySummary()
    {
        appState.SetPendingReportType("Daily Summary");
        navigation.NavigateTo("Reports");
    }

    /// <summary>
    /// Reports that have sub-pages take two pending values, the report type and then its sub-type,
    /// before navigating.
    /// </summary>
    private void OpenStockListReport()
    {
        appState.SetPendingReportType("Inventory");
        appState.SetPendingInventoryReportSubType("Stock List");
        navigation.NavigateTo("Reports");
    }

    private void OpenCustomerReport()
    {
        appState.SetPendingReportType("Customer | Supplier");
        appState.SetPendingCustomerReportSubType("Customer List");
        navigation.NavigateTo("Reports");
    }

    private void OpenCustomerReceivablesReport()
    {
        appState.SetPendingReportType("Customer | Supplier");
        appState.SetPendingCustomerReportSubType("Customer Receivables");
        navigation.NavigateTo("Reports");
    }

    private void OpenTaxReport()
    {
        appState.SetPendingReportType("Tax");
        appState.SetPendingTaxReportSubType("Tax Payable");
        navigation.NavigateTo("Reports");
    }

    private void OpenCancelledSalesReport()
    {
        appState.SetPendingReportType("Transaction");
        appState.SetPendingTransactionSubType("Cancelled Sales");
        navigation.NavigateTo("Reports");
    }

    private void OpenDiscountSalesReport()
    {
        appState.SetPendingReportType("Transaction");
        appState.SetPendingTransactionSubType("Discount Sales");
        navigation.NavigateTo("Reports");
    }

    private void OpenSalesListReport()
    {
        appState.SetPendingReportType("Transaction");
        appState.SetPendingTransactionSubType("Sales List");
        navigation.NavigateTo("Reports");
    }

    private void OpenMiscIncomeExpenseReport()
    {
        appState.SetPendingReportType("Transaction");
        appState.SetPendingTransactionSubType("Misc Income | Expense");
        navigation.NavigateTo("Reports");
    }

    private void OpenServiceTransactionListReport()
    {
        OpenTransactionReport("Service Transaction List");
    }

    private void OpenCancelledServiceTransactionsReport()
    {
        OpenTransactionReport("Cancelled Service Transactions");
    }

    private void OpenServiceTaxReport()
    {
        OpenTransactionReport("Service Tax Report");
    }

    private void OpenServicesToBeDeliveredReport()
    {
        OpenTransactionReport("Services to be Delivered");
    }

    /// <summary>
    /// Shared by the service-transaction report shortcuts. It sets the same two pending values as
    /// the sales report openers above.
    /// </summary>
    private void OpenTransactionReport(string subType)
    {
        appState.SetPendingReportType("Transaction");
        appState.SetPendingTransactionSubType(subType);
        navigation.NavigateTo("Reports");
    }

    private void OpenSuppliers()
    {
        appState.SetPendingContactType("Suppliers");
        navigation.NavigateTo("Contacts");
    }

    private void OpenPurchaseCheckout()
    {
        NavigateBilling("POS Purchase Checkout");
    }

    private void OpenServiceTransactionMaster()
    {
        NavigateBilling("POS Service Transaction | Checkout");
    }

    private void OpenMiscIncomeExpense()
    {
        NavigateBilling("Misc Income / Expense");
    }

    private void OpenAcceptPayment()
    {
        NavigateBilling("Accept Payment");
    }

    private void OpenRefundToCustomer()
    {
        NavigateBilling("Refund to Customer");
    }

    private void OpenIssueQuotation()
    {
        NavigateBilling("Issue Quotation");
    }

    private void OpenSupplierSettlement()
    {
        NavigateBilling("Supplier Payment Settlements");
    }

    private void OpenSettings()
    {
        navigation.NavigateTo("Settings");
    }

    /// <summary>
    /// Sets a pending flag before navigating so Settings opens at its data-maintenance section.
    /// Plain OpenSettings leaves this flag unset.
    /// </summary>
    private void OpenDataMaintenance()
    {
        appState.SetPendingOpenDataMaintenance();
        navigation.NavigateTo("Settings");
    }

    private void OpenBuyRenew()
    {
        navigation.NavigateTo("BuyRenew");
    }

    private void OpenHelpTopics()
    {
        navigation.NavigateTo("HelpTopics", true);
    }

    private void OpenAbout()
    {
        navigation.NavigateTo("About");
    }

    /// <summary>
    /// Every billing shortcut goes to the same page and differs only in the pending mode text set
    /// first.
    /// </summary>
    private void NavigateBilling(string mode)
    {
        appState.SetPendingBillingMode(mode);
        navigation.NavigateTo("Billing");
    }

    /// <summary>
    /// Sets the message and the error flag together so the banner text and its styling stay
    /// matched.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
