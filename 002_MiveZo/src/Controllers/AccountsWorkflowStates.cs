/*
 * Holds two view states for accounting screens. AcceptPaymentState only fills in text, an event
 * code and a balance rule for a customer-payment base class, where the new balance is the old
 * balance minus the amount. AccountsSummaryReportState loads an accounts summary for a day, month,
 * year or custom date range and turns it into bindable strings for sales, tax, service, purchase
 * and miscellaneous totals. Changing a picker starts LoadAsync, and the isLoading flag stops loads
 * from running at the same time. Export reads the strings and the cached tax figures left by the
 * last successful load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.Constants;
using MiveZo.BLL.Accounts;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Payment screen state. All of the workflow lives in CustomerPaymentStateBase, and this class only
/// supplies labels, the event code and how the balance moves.
/// </summary>
public sealed class AcceptPaymentState : CustomerPaymentStateBase
{
    public AcceptPaymentState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        CustomersBLL customersBll,
        AccountsBLL accountsBll,
        SettingsBLL settingsBll,
        AppState appState)
        : base(database, bootstrap, customersBll, accountsBll, settingsBll, appState)
    {
    }

    public override string Title => "Accept Payment";
    public override string Description => "Record a payment received from a customer. The amount is deducted from the customer balance and added to the shop balance.";
    public override string AmountLabel => "Payment Received";
    public override string ActionText => "Payment";
    public override int EventType => 2;

    /// <summary>
    /// Balance rule for the base class: the payment lowers what the customer owes. For example, 500
    /// - 200 = 300. Nothing stops the result going below zero, so an overpayment of 150 on a
    /// balance of 100 gives -50.
    /// </summary>
    protected override double ComputeNewBalance(double previousBalance, double amount)
        => previousBalance - amount;
}

/// <summary>
/// Bindable state for the accounts summary report. The sub type decides which pickers show and how
/// the date range is built, and each successful load copies the summary into string properties for
/// display and export.
/// </summary>
public sealed class AccountsSummaryReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly ReportsBLL reportsBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;

    /// <summary>
    /// Drives the UI busy state and the RefreshCommand CanExecute. It is separate from isLoading,
    /// which guards against a second load starting.
    /// </summary>
    private bool isBusy;
    private bool statusIsError;
    private bool hasSummaryData;
    /// <summary>
    /// Set while a load is running. LoadCoreAsync returns at once when it is true, and the picker
    /// setters check it so they don't start more loads during a refresh.
    /// </summary>
    private bool isLoading;
    private bool showShopTaxId;
    private bool showGstTaxSplit;
    private bool showCgstTax;
    private bool showSgstTax;
    private bool showIgstTax;
    private bool showVatTax;
    private bool showGeneralTax;
    private bool showCombinedTax;
    private bool showCessTax;
    /// <summary>
    /// Header tax and cess from the last successful load. They are kept so the exported document
    /// uses the same figures that were shown on screen.
    /// </summary>
    private double currentHeaderTaxAmount;
    private double currentHeaderCessAmount;

    /// <summary>
    /// Starts as "Daily", so the first load covers the single date in periodDate.
    /// </summary>
    private string selectedSubType = "Daily";
    private string description = AccountsSummarySubTypes.GetDescription("Daily");
    private string phaseHint = AccountsSummarySubTypes.GetPhaseHint("Daily");
    /// <summary>
    /// Fallback pattern for date labels. LoadCoreAsync replaces it with the pattern from settings
    /// before any label is formatted.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";

    private DateTime periodDate = DateTime.Today;
    /// <summary>
    /// The default custom range runs from the first of the current month to today.
    /// </summary>
    private DateTime startDate = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime endDate = DateTime.Today;
    /// <summary>
    /// Filled in by the constructor once MonthOptions exists.
    /// </summary>
    private string selectedMonthName = string.Empty;
    private int selectedYear = DateTime.Today.Year;

    private string statusMessage = string.Empty;
    private string reportDate = string.Empty;
    private string billCount = "0";
    private string taxableAmount = string.Empty;
    private string discountAmount = string.Empty;
    private string netAmount = string.Empty;
    private string taxAmount = string.Empty;
    private string grandTotal = string.Empty;
    private string handlingCharges = string.Empty;
    private string serviceTransactionCount = "0";
    private string serviceGrossAmount = string.Empty;
    private string serviceTaxAmount = string.Empty;
    private string serviceGrandTotal = string.Empty;
    private string purchaseBillCount = "0";
    private string purchaseAmount = string.Empty;
    private string purchaseTaxAmount = string.Empty;
    private string purchaseGrandTotal = string.Empty;
    private string miscIncomeCount = "0";
    private string miscIncomeTotal = string.Empty;
    private string miscExpenseCount = "0";
    private string miscExpenseTotal = string.Empty;
    private string shopTaxIdLabel = string.Empty;
    private string shopTaxId = string.Empty;
    private string cgstAmount = string.Empty;
    private string sgstAmount = string.Empty;
    private string igstAmount = string.Empty;
    private string vatAmount = string.Empty;
    private string generalTaxAmount = string.Empty;
    private string combinedTaxAmount = string.Empty;
    private string cessAmount = string.Empty;
    /// <summary>
    /// Tax breakdown from the last successful load, passed to ReportTaxSummaryHelper when the PDF
    /// lines are built.
    /// </summary>
    private SalesTaxBreakdown currentTaxBreakdown = new();

    /// <summary>
    /// Builds the picker lists and the refresh command. It starts no load itself, so the caller
    /// must call LoadAsync or change a picker.
    /// </summary>
    public AccountsSummaryReportState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        ReportsBLL reportsBll,
        SettingsBLL settingsBll,
        AppState appState,
        IBillActionService billActions)
        : base(appState, billActions, settingsBll, database)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.reportsBll = reportsBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        SubTypes = new ObservableCollection<string>(AccountsSummarySubTypes.All);
        // The invariant culture's MonthNames array has 13 entries and the last one is empty, so
        // Take(12) keeps only the real months.
        MonthOptions = new ObservableCollection<string>(
            CultureInfo.InvariantCulture.DateTimeFormat.MonthNames.Take(12));
        YearOptions = new ObservableCollection<int>(BuildYearOptions());
        // Month is 1-based and the list is 0-based, so month 3 selects index 2, "March".
        selectedMonthName = MonthOptions[DateTime.Today.Month - 1];

        // The command is disabled while IsBusy is true. The IsBusy setter calls ChangeCanExecute
        // so the button updates.
        RefreshCommand = new Command(
            async () => await LoadAsync(),
            () => !IsBusy);
    }

    public ObservableCollection<string> SubTypes { get; }
    public ObservableCollection<string> MonthOptions { get; }
    public ObservableCollection<int> YearOptions { get; }

    public override string ReportTitle => SelectedSubType;

    public override string ReportSubtitle => ReportDate;

    public override bool CanExportReport => HasSummaryData;

    /// <summary>
    /// Setting a blank or unchanged value does nothing. Any real change updates the description
    /// texts and picker visibility, then starts a load that nothing awaits. If a load is already
    /// running, LoadCoreAsync returns without loading.
    /// </summary>
    public string SelectedSubType
    {
        get => selectedSubType;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            if (!Set(ref selectedSubType, value))
                return;

            Description = AccountsSummarySubTypes.GetDescription(value);
            PhaseHint = AccountsSummarySubTypes.GetPhaseHint(value);
            NotifyPickerVisibilityChanged();
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Raises change for the list and the selection so a picker can bind its selected item again.
    /// </summary>
    public void RefreshSubTypePickerBindings()
    {
        OnPropertyChanged(nameof(SubTypes));
        OnPropertyChanged(nameof(SelectedSubType));
    }

    /// <summary>
    /// The date used in daily mode. The setter writes the year and month straight into their
    /// backing fields, not through their setters. That avoids SyncPeriodDateFromPickers and a
    /// second load, and the change events are then raised by hand.
    /// </summary>
    public DateTime PeriodDate
    {
        get => periodDate;
        set
        {
            if (!Set(ref periodDate, value))
                return;

            selectedYear = value.Year;
            selectedMonthName = MonthOptions[value.Month - 1];
            OnPropertyChanged(nameof(SelectedYear));
            OnPropertyChanged(nameof(SelectedMonthName));
            // Only daily mode reloads on a date change. In the other modes this date just tracks
            // the pickers.
            if (!isLoading && ShowDailyDatePicker)
                _ = LoadAsync();
        }
    }

    /// <summary>
    /// Month name from MonthOptions. A change rebuilds periodDate and reloads, but only while the
    /// monthly pickers are showing.
    /// </summary>
    public string SelectedMonthName
    {
        get => selectedMonthName;
        set
        {
            if (!Set(ref selectedMonthName, value))
                return;

            SyncPeriodDateFromPickers();
            if (!isLoading && ShowMonthlyPickers)
                _ = LoadAsync();
        }
    }

    /// <summary>
    /// A year change reloads in both monthly and annual mode, because both ranges are built from
    /// SelectedYear.
    /// </summary>
    public int SelectedYear
    {
        get => selectedYear;
        set
        {
            if (!Set(ref selectedYear, value))
                return;

            SyncPeriodDateFromPickers();
            if (!isLoading && (ShowMonthlyPickers || ShowAnnualYearPicker))
                _ = LoadAsync();
        }
    }

    /// <summary>
    /// Start of the custom range. It reloads only in "Specific Period" mode, so changing it
    /// elsewhere just stores the value.
    /// </summary>
    public DateTime StartDate
    {
        get => startDate;
        set
        {
            if (!Set(ref startDate, value))
                return;

            if (!isLoading && ShowDateRange)
                _ = LoadAsync();
        }
    }

    /// <summary>
    /// End of the custom range, with the same reload rule as StartDate. The two dates are passed on
    /// in the order the user set them.
    /// </summary>
    public DateTime EndDate
    {
        get => endDate;
        set
        {
            if (!Set(ref endDate, value))
                return;

            if (!isLoading && ShowDateRange)
                _ = LoadAsync();
        }
    }

    public string Description
    {
        get => description;
        private set => Set(ref description, value);
    }

    public string PhaseHint
    {
        get => phaseHint;
        private set => Set(ref phaseHint, value);
    }

    /// <summary>
    /// The sub type checks ignore case, so "daily" and "Daily" both select daily mode.
    /// </summary>
    public bool ShowDailySummary =>
        string.Equals(SelectedSubType, "Daily", StringComparison.OrdinalIgnoreCase);

    public bool ShowDailyDatePicker => ShowDailySummary;

    public bool ShowMonthlyPickers =>
        string.Equals(SelectedSubType, "Monthly", StringComparison.OrdinalIgnoreCase);

    public bool ShowAnnualYearPicker =>
        string.Equals(SelectedSubType, "Annual", StringComparison.OrdinalIgnoreCase);

    public bool ShowDateRange =>
        string.Equals(SelectedSubType, "Specific Period", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exposes the pattern from settings so the date picker shows dates the same way as the report
    /// labels.
    /// </summary>
    public string DailyDatePickerFormat => dateFormat;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;
            (RefreshCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool HasSummaryData
    {
        get => hasSummaryData;
        private set => Set(ref hasSummaryData, value);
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
    /// Computed from StatusMessage. SetStatus raises its change event, because nothing else does.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// ReportSubtitle reads this value, so a change also refreshes the report heading.
    /// </summary>
    public string ReportDate
    {
        get => reportDate;
        private set
        {
            if (!Set(ref reportDate, value))
                return;
            NotifyReportHeadingChanged();
        }
    }

    public string BillCount { get => billCount; private set => Set(ref billCount, value); }
    public string TaxableAmount { get => taxableAmount; private set => Set(ref taxableAmount, value); }
    public string DiscountAmount { get => discountAmount; private set => Set(ref discountAmount, value); }
    public string NetAmount { get => netAmount; private set => Set(ref netAmount, value); }
    public string TaxAmount { get => taxAmount; private set => Set(ref taxAmount, value); }
    public string GrandTotal { get => grandTotal; private set => Set(ref grandTotal, value); }
    public string HandlingCharges { get => handlingCharges; private set => Set(ref handlingCharges, value); }
    public string ServiceTransactionCount { get => serviceTransactionCount; private set => Set(ref serviceTransactionCount, value); }
    public string ServiceGrossAmount { get => serviceGrossAmount; private set => Set(ref serviceGrossAmount, value); }
    public string ServiceTaxAmount { get => serviceTaxAmount; private set => Set(ref serviceTaxAmount, value); }
    public string ServiceGrandTotal { get => serviceGrandTotal; private set => Set(ref serviceGrandTotal, value); }
    public string PurchaseBillCount { get => purchaseBillCount; private set => Set(ref purchaseBillCount, value); }
    public string PurchaseAmount { get => purchaseAmount; private set => Set(ref purchaseAmount, value); }
    public string PurchaseTaxAmount { get => purchaseTaxAmount; private set => Set(ref purchaseTaxAmount, value); }
    public string PurchaseGrandTotal { get => purchaseGrandTotal; private set => Set(ref purchaseGrandTotal, value); }
    public string MiscIncomeCount { get => miscIncomeCount; private set => Set(ref miscIncomeCount, value); }
    public string MiscIncomeTotal { get => miscIncomeTotal; private set => Set(ref miscIncomeTotal, value); }
    public string MiscExpenseCount { get => miscExpenseCount; private set => Set(ref miscExpenseCount, value); }
    public string MiscExpenseTotal { get => miscExpenseTotal; private set => Set(ref miscExpenseTotal, value); }
    public string ShopTaxIdLabel { get => shopTaxIdLabel; private set => Set(ref shopTaxIdLabel, value); }
    public string ShopTaxId { get => shopTaxId; private set => Set(ref shopTaxId, value); }
    public bool ShowShopTaxId { get => showShopTaxId; private set => Set(ref showShopTaxId, value); }
    public string CgstAmount { get => cgstAmount; private set => Set(ref cgstAmount, value); }
    public string SgstAmount { get => sgstAmount; private set => Set(ref sgstAmount, value); }
    public string IgstAmount { get => igstAmount; private set => Set(ref igstAmount, value); }
    public string VatAmount { get => vatAmount; private set => Set(ref vatAmount, value); }
    public string GeneralTaxAmount { get => generalTaxAmount; private set => Set(ref generalTaxAmount, value); }
    public string CombinedTaxAmount { get => combinedTaxAmount; private set => Set(ref combinedTaxAmount, value); }
    public string CessAmount { get => cessAmount; private set => Set(ref cessAmount, value); }
    public bool ShowGstTaxSplit { get => showGstTaxSplit; private set => Set(ref showGstTaxSplit, value); }
    public bool ShowCgstTax { get => showCgstTax; private set => Set(ref showCgstTax, value); }
    public bool ShowSgstTax { get => showSgstTax; private set => Set(ref showSgstTax, value); }
    public bool ShowIgstTax { get => showIgstTax; private set => Set(ref showIgstTax, value); }
    public bool ShowVatTax { get => showVatTax; private set => Set(ref showVatTax, value); }
    public bool ShowGeneralTax { get => showGeneralTax; private set => Set(ref showGeneralTax, value); }
    public bool ShowCombinedTax { get => showCombinedTax; private set => Set(ref showCombinedTax, value); }
    public bool ShowCessTax { get => showCessTax; private set => Set(ref showCessTax, value); }

    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Public entry point for the view and RefreshCommand. It shares the single-load guard in
    /// LoadCoreAsync.
    /// </summary>
    public Task LoadAsync() => LoadCoreAsync();

    /// <summary>
    /// Returns null until a load has succeeded. Otherwise it copies the shop header fields from
    /// CreateBaseDocument and lists the lines in a fixed order: taxable amount, discount, the
    /// helper's tax lines, handling, sales total, then the service, purchase and miscellaneous
    /// figures.
    /// </summary>
    protected override MiveZo.DS.Entities.ReportDocument? BuildReportDocument()
    {
        if (!CanExportReport)
            return null;

        var template = CreateBaseDocument(ReportTitle, ReportSubtitle);
        var lines = new List<MiveZo.DS.Entities.ReportLine>
        {
            new() { Label = "Taxable amount", Value = TaxableAmount },
            new() { Label = "Discount", Value = DiscountAmount },
        };
        // The tax lines depend on the app's bill tax mode and use the breakdown cached by the last
        // load, not a fresh query.
        lines.AddRange(ReportTaxSummaryHelper.BuildPdfLines(
            appState.BillTaxMode,
            currentTaxBreakdown,
            currentHeaderTaxAmount,
            currentHeaderCessAmount,
            appState.CurrencySymbol,
            ShopTaxIdLabel,
            ShopTaxId));
        lines.Add(new() { Label = "Handling charges", Value = HandlingCharges });
        lines.Add(new() { Label = "Grand total (sales)", Value = GrandTotal });
        lines.Add(new() { Label = "Service transactions", Value = ServiceTransactionCount });
        lines.Add(new() { Label = "Service gross", Value = ServiceGrossAmount });
        lines.Add(new() { Label = "Service tax", Value = ServiceTaxAmount });
        lines.Add(new() { Label = "Service grand total", Value = ServiceGrandTotal });
        lines.Add(new() { Label = "Purchase bills", Value = PurchaseBillCount });
        lines.Add(new() { Label = "Purchase amount", Value = PurchaseAmount });
        lines.Add(new() { Label = "Purchase tax", Value = PurchaseTaxAmount });
        lines.Add(new() { Label = "Purchase grand total", Value = PurchaseGrandTotal });
        lines.Add(new() { Label = "Misc income transactions", Value = MiscIncomeCount });
        lines.Add(new() { Label = "Misc income total", Value = MiscIncomeTotal });
        lines.Add(new() { Label = "Misc expense transactions", Value = MiscExpenseCount });
        lines.Add(new() { Label = "Misc expense total", Value = MiscExpenseTotal });

        return new MiveZo.DS.Entities.ReportDocument
        {
            ShopName = template.ShopName,
            ShopAddress = template.ShopAddress,
            ShopPhone = template.ShopPhone,
            ShopLogoData = template.ShopLogoData,
            ShopTaxLine = template.ShopTaxLine,
            ShopRegLine = template.ShopRegLine,
            ReportTitle = template.ReportTitle,
            Subtitle = template.Subtitle,
            Lines = lines
        };
    }

    /// <summary>
    /// Runs the bootstrap off the UI thread, then moves every property update to the main thread.
    /// It stops early if the database is not ready or no summary comes back. In each exit path
    /// isLoading and IsBusy are cleared, so later loads can run.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        // A second call while a load runs is dropped, not queued.
        if (isLoading)
            return;

        isLoading = true;
        try
        {
            // ConfigureAwait(false) lets the rest of the method resume on any thread, which is why
            // the property updates below are sent back to the main thread.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // This return comes before the inner try/finally, so isLoading has to be cleared
                // here by hand. Otherwise every later load would be skipped.
                if (!database.IsReady)
                {
                    HasSummaryData = false;
                    NotifyExportStateChanged();
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    isLoading = false;
                    return;
                }

                IsBusy = true;
                try
                {
                    // Settings are read on every load so that changes to the date format or tax
                    // identity take effect on the next refresh.
                    var settings = settingsBll.Load(database.PosIniPath);
                    dateFormat = settings.DateFormat;
                    OnPropertyChanged(nameof(DailyDatePickerFormat));

                    var (taxIdLabel, taxIdValue) = ReportTaxSummaryHelper.ShopTaxIdentity(appState.BillTaxMode, settings);
                    ShopTaxIdLabel = taxIdLabel;
                    ShopTaxId = taxIdValue;
                    // The tax ID row shows only when the value has visible characters.
                    ShowShopTaxId = !string.IsNullOrWhiteSpace(taxIdValue);

                    DateTime rangeFrom;
                    DateTime rangeTo;
                    string periodLabel;
                    // Daily mode queries a single day: from and to are the same date with the time
                    // removed.
                    if (ShowDailySummary)
                    {
                        var selectedDate = PeriodDate.Date;
                        rangeFrom = selectedDate;
                        rangeTo = selectedDate;
                        periodLabel = FormatDate(PeriodDate);
                    }
                    else
                    {
                        (rangeFrom, rangeTo, periodLabel) = ResolvePeriod();
                    }

                    // The query gets the resolved range, the date pattern and the label. On
                    // failure it returns null and reports the reason through error.
                    var summary = reportsBll.GetAccountsSummaryByDateRange(
                        rangeFrom,
                        rangeTo,
                        dateFormat,
                        periodLabel,
                        out var error);

                    // On failure the export state is cleared, so a failed reload hides data from
                    // an earlier success. The finally block below still resets the busy flags.
                    if (summary == null)
                    {
                        HasSummaryData = false;
                        NotifyExportStateChanged();
                        SetStatus(error ?? "Failed to load account summary.", true);
                        return;
                    }

                    // The helper sets the sales fields through callbacks, one for each property,
                    // so change events fire as usual.
                    ReportDisplayHelper.ApplyDailySummary(
                        summary.Sales,
                        appState.CurrencySymbol,
                        v => ReportDate = v,
                        v => BillCount = v,
                        v => TaxableAmount = v,
                        v => DiscountAmount = v,
                        v => NetAmount = v,
                        v => TaxAmount = v,
                        v => GrandTotal = v,
                        v => HandlingCharges = v);

                    // These are cached before the on-screen tax fields are set, so export and
                    // display use the same breakdown.
                    currentTaxBreakdown = summary.Sales.TaxBreakdown;
                    currentHeaderTaxAmount = summary.Sales.TaxAmount;
                    currentHeaderCessAmount = summary.Sales.TaxBreakdown.Cess;
                    ReportTaxSummaryHelper.Apply(
                        appState.BillTaxMode,
                        summary.Sales.TaxBreakdown,
                        summary.Sales.TaxAmount,
                        summary.Sales.TaxBreakdown.Cess,
                        appState.CurrencySymbol,
                        v => CgstAmount = v,
                        v => SgstAmount = v,
                        v => IgstAmount = v,
                        v => VatAmount = v,
                        v => GeneralTaxAmount = v,
                        v => CombinedTaxAmount = v,
                        v => CessAmount = v,
                        v => ShowGstTaxSplit = v,
                        v => ShowCgstTax = v,
                        v => ShowSgstTax = v,
                        v => ShowIgstTax = v,
                        v => ShowVatTax = v,
                        v => ShowGeneralTax = v,
                        v => ShowCombinedTax = v,
                        v => ShowCessTax = v);

                    // Counts use the invariant culture and amounts go through FormatMoney with the
                    // app currency symbol, the same formatting the sales fields get.
                    ServiceTransactionCount = summary.Service.TransactionCount.ToString(CultureInfo.InvariantCulture);
                    ServiceGrossAmount = ReportDisplayHelper.FormatMoney(summary.Service.GrossAmount, appState.CurrencySymbol);
                    ServiceTaxAmount = ReportDisplayHelper.FormatMoney(summary.Service.TaxAmount, appState.CurrencySymbol);
                    ServiceGrandTotal = ReportDisplayHelper.FormatMoney(summary.Service.GrandTotal, appState.CurrencySymbol);

                    PurchaseBillCount = summary.Purchases.BillCount.ToString(CultureInfo.InvariantCulture);
                    PurchaseAmount = ReportDisplayHelper.FormatMoney(summary.Purchases.PurchaseAmount, appState.CurrencySymbol);
                    PurchaseTaxAmount = ReportDisplayHelper.FormatMoney(summary.Purchases.TaxAmount, appState.CurrencySymbol);
                    PurchaseGrandTotal = ReportDisplayHelper.FormatMoney(summary.Purchases.GrandTotal, appState.CurrencySymbol);

                    MiscIncomeCount = summary.MiscIncome.TransactionCount.ToString(CultureInfo.InvariantCulture);
                    MiscIncomeTotal = ReportDisplayHelper.FormatMoney(summary.MiscIncome.TotalAmount, appState.CurrencySymbol);
                    MiscExpenseCount = summary.MiscExpense.TransactionCount.ToString(CultureInfo.InvariantCulture);
                    MiscExpenseTotal = ReportDisplayHelper.FormatMoney(summary.MiscExpense.TotalAmount, appState.CurrencySymbol);

                    // Any non-null summary makes the report exportable, even one with no activity.
                    HasSummaryData = true;
                    NotifyExportStateChanged();
                    // A period counts as empty only when all five counts are zero. It still loads
                    // successfully, just with a different status message.
                    var hasActivity = summary.Sales.BillCount != 0
                        || summary.Service.TransactionCount != 0
                        || summary.Purchases.BillCount != 0
                        || summary.MiscIncome.TransactionCount != 0
                        || summary.MiscExpense.TransactionCount != 0;
                    SetStatus(
                        hasActivity
                            ? $"Account summary loaded for {summary.PeriodLabel}."
                            : $"No account activity recorded for {summary.PeriodLabel}.",
                        false);
                }
                finally
                {
                    // Runs on the main thread inside the lambda, so the flags are cleared on the
                    // same thread that set them.
                    IsBusy = false;
                    isLoading = false;
                }
            });
        }
        catch (Exception ex)
        {
            isLoading = false;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;
                SetStatus(ex.Message, true);
            });
        }
    }

    /// <summary>
    /// Builds the query range and label for the modes other than daily. Monthly runs from the first
    /// of the month to the day before the next month starts, so February ends on the 28th or the
    /// 29th as the calendar gives. Annual runs from 1 January to 31 December. Any other mode uses
    /// the custom dates with the time removed.
    /// </summary>
    private (DateTime from, DateTime to, string label) ResolvePeriod()
    {
        if (ShowMonthlyPickers)
        {
            var monthNumber = ResolveSelectedMonth();
            var from = new DateTime(SelectedYear, monthNumber, 1);
            var to = from.AddMonths(1).AddDays(-1);
            return (from, to, from.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
        }

        if (ShowAnnualYearPicker)
        {
            var from = new DateTime(SelectedYear, 1, 1);
            var to = new DateTime(SelectedYear, 12, 31);
            return (from, to, SelectedYear.ToString(CultureInfo.InvariantCulture));
        }

        // The custom-range label uses the settings date pattern, while the monthly and annual
        // labels above use fixed invariant forms.
        var label = $"{FormatDate(StartDate)} - {FormatDate(EndDate)}";
        return (StartDate.Date, EndDate.Date, label);
    }

    /// <summary>
    /// Turns the selected name into a month number: "March" is index 2, so it returns 3. A name not
    /// in the list falls back to periodDate's month.
    /// </summary>
    private int ResolveSelectedMonth()
    {
        var index = MonthOptions.IndexOf(selectedMonthName);
        if (index < 0)
            return periodDate.Month;

        return index + 1;
    }

    /// <summary>
    /// Keeps periodDate on the first day of the period shown by the pickers. It writes the field
    /// directly so the PeriodDate setter does not run and start its own load. In daily and custom
    /// modes the date is left alone, but the change event is still raised.
    /// </summary>
    private void SyncPeriodDateFromPickers()
    {
        if (ShowMonthlyPickers)
        {
            var monthNumber = ResolveSelectedMonth();
            periodDate = new DateTime(SelectedYear, monthNumber, 1);
        }
        else if (ShowAnnualYearPicker)
        {
            periodDate = new DateTime(SelectedYear, 1, 1);
        }

        OnPropertyChanged(nameof(PeriodDate));
    }

    /// <summary>
    /// The visibility properties are computed from SelectedSubType, so they have to be announced by
    /// hand each time it changes.
    /// </summary>
    private void NotifyPickerVisibilityChanged()
    {
        OnPropertyChanged(nameof(ShowDailySummary));
        OnPropertyChanged(nameof(ShowDailyDatePicker));
        OnPropertyChanged(nameof(ShowMonthlyPickers));
        OnPropertyChanged(nameof(ShowAnnualYearPicker));
        OnPropertyChanged(nameof(ShowDateRange));
    }

    /// <summary>
    /// Lists years from next year down to fifteen years back, newest first. For year Y that is Y+1
    /// through Y-15, which is 17 entries.
    /// </summary>
    private static IEnumerable<int> BuildYearOptions()
    {
        var currentYear = DateTime.Today.Year;
        for (var year = currentYear + 1; year >= currentYear - 15; year--)
            yield return year;
    }

    /// <summary>
    /// Formats with the settings pattern and the invariant culture, so labels don't depend on the
    /// device locale.
    /// </summary>
    private string FormatDate(DateTime date)
        => date.ToString(dateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets the message and the error flag together, and raises HasStatusMessage, which is computed
    /// from the message.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
