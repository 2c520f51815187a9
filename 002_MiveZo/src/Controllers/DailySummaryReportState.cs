/*
 * Loads one day's shop summary through the reports layer and exposes each figure as a preformatted
 * string property for binding, along with an exportable report document. Changing SelectedDate or
 * ShowCurrentShopBalance, or running RefreshCommand, starts LoadCoreAsync. LoadCoreAsync
 * initializes the bootstrap service and checks that the database is ready. It then reads settings
 * and the summary on a worker thread and writes every property back on the main thread. The
 * isLoading flag stops overlapping loads and stops property setters from starting new ones, while
 * IsBusy drives whether the refresh command is enabled. BuildReportDocument reads the same
 * formatted strings, so an export reflects the last successful load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class DailySummaryReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly ReportsBLL reportsBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    /// <summary>
    /// isBusy is raised only once the database is ready. isLoading is set synchronously at the
    /// start of a load, before the first await, and guards re-entry.
    /// </summary>
    private bool isBusy;
    private bool isLoading;
    private bool statusIsError;
    private bool hasData;
    private string statusMessage = "";
    /// <summary>
    /// Defaults to true, so the balance is requested whenever today is selected, unless the user
    /// turns it off.
    /// </summary>
    private bool showCurrentShopBalance = true;
    private DateTime selectedDate = DateTime.Today;
    /// <summary>
    /// Placeholder format used until a load reads the configured format from settings.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";
    private string reportDate = "";
    /// <summary>
    /// Counts start as "0" and money fields start empty, so unloaded money figures render blank
    /// rather than as zero.
    /// </summary>
    private string salesCount = "0";
    private string salesTransactionsGrandTotal = "";
    private string canceledSalesCount = "0";
    private string discountSalesCount = "0";
    private string serviceTransactionsCount = "0";
    private string cancelledServiceTransactionsCount = "0";
    private string serviceTransactionsGrandTotal = "";
    private string miscTransactionsCount = "0";
    private string miscIncomeTotal = "";
    private string miscExpenseTotal = "";
    private string newStockItemsCount = "0";
    private string newCustomersCount = "0";
    private string handlingChargesCount = "0";
    private string purchaseTotal = "0";
    private string stockValue = "";
    /// <summary>
    /// Matches the "N Items" shape that a load writes, so the initial display is consistent.
    /// </summary>
    private string lowStock = "0 Items";
    private string totalSalesProfit = "";
    private string currentShopBalance = "";

    public DailySummaryReportState(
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
        // The command can run only while not busy. The IsBusy setter calls ChangeCanExecute, so
        // bound buttons re-evaluate this.
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
    }

    public override string ReportTitle => "Daily Summary";

    public override string ReportSubtitle => ReportDate;

    public override bool CanExportReport => HasData;

    public string DatePickerFormat => dateFormat;

    public DateTime SelectedDate
    {
        get => selectedDate;
        set
        {
            // Set returns false when the value is unchanged, so picking the same date again
            // neither raises events nor reloads. The two dependent properties are derived, so they
            // must be raised by hand.
            if (!Set(ref selectedDate, value)) return;
            OnPropertyChanged(nameof(IsTodaySelected));
            OnPropertyChanged(nameof(ShowCurrentShopBalanceOption));
            // Skipped while a load is running, which avoids a nested load when a load assigns
            // these properties.
            if (!isLoading) _ = LoadAsync();
        }
    }

    public bool ShowCurrentShopBalance
    {
        get => showCurrentShopBalance;
        set
        {
            if (!Set(ref showCurrentShopBalance, value)) return;
            if (!isLoading) _ = LoadAsync();
        }
    }

    /// <summary>
    /// Compares only the date part against today's date at the moment of the call, so the result
    /// can change after midnight without a reload.
    /// </summary>
    public bool IsTodaySelected => SelectedDate.Date == DateTime.Today;

    public bool ShowCurrentShopBalanceOption => IsTodaySelected;

    /// <summary>
    /// Requires all three conditions. For example, with yesterday selected the balance stays hidden
    /// even when the toggle is on.
    /// </summary>
    public bool ShowCurrentShopBalanceValue => IsTodaySelected && ShowCurrentShopBalance && HasData;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // ChangeCanExecute only runs when the value actually changed.
            if (!Set(ref isBusy, value)) return;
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

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public string ReportDate
    {
        get => reportDate;
        private set
        {
            // The subtitle is ReportDate, so the shared report heading must be told when it
            // changes.
            if (!Set(ref reportDate, value)) return;
            NotifyReportHeadingChanged();
        }
    }

    public string SalesCount
    {
        get => salesCount;
        private set => Set(ref salesCount, value);
    }

    public string SalesTransactionsGrandTotal
    {
        get => salesTransactionsGrandTotal;
        private set => Set(ref salesTransactionsGrandTotal, value);
    }

    public string CanceledSalesCount
    {
        get => canceledSalesCount;
        private set => Set(ref canceledSalesCount, value);
    }

    public string DiscountSalesCount
    {
        get => discountSalesCount;
        private set => Set(ref discountSalesCount, value);
    }

    public string ServiceTransactionsCount
    {
        get => serviceTransactionsCount;
        private set => Set(ref serviceTransactionsCount, value);
    }

    public string CancelledServiceTransactionsCount
    {
        get => cancelledServiceTransactionsCount;
        private set => Set(ref cancelledServiceTransactionsCount, value);
    }

    public string ServiceTransactionsGrandTotal
    {
        get => serviceTransactionsGrandTotal;
        private set => Set(ref serviceTransactionsGrandTotal, value);
    }

    public string MiscTransactionsCount
    {
        get => miscTransactionsCount;
        private set => Set(ref miscTransactionsCount, value);
    }

    public string MiscIncomeTotal
    {
        get => miscIncomeTotal;
        private set => Set(ref miscIncomeTotal, value);
    }

    public string MiscExpenseTotal
    {
        get => miscExpenseTotal;
        private set => Set(ref miscExpenseTotal, value);
    }

    public string NewStockItemsCount
    {
        get => newStockItemsCount;
        private set => Set(ref newStockItemsCount, value);
    }

    public string NewCustomersCount
    {
        get => newCustomersCount;
        private set => Set(ref newCustomersCount, value);
    }

    public string HandlingChargesCount
    {
        get => handlingChargesCount;
        private set => Set(ref handlingChargesCount, value);
    }

    public string PurchaseTotal
    {
        get => purchaseTotal;
        private set => Set(ref purchaseTotal, value);
    }

    public string StockValue
    {
        get => stockValue;
        private set => Set(ref stockValue, value);
    }

    public string LowStock
    {
        get => lowStock;
        private set => Set(ref lowStock, value);
    }

    public string TotalSalesProfit
    {
        get => totalSalesProfit;
        private set => Set(ref totalSalesProfit, value);
    }

    public string CurrentShopBalance
    {
        get => currentShopBalance;
        private set => Set(ref currentShopBalance, value);
    }

    public ICommand RefreshCommand { get; }

    public Task LoadAsync() => LoadCoreAsync();

    protected override ReportDocument? BuildReportDocument()
    {
        // Returns null when nothing is loaded; this matches CanExportReport, which is also tied to
        // HasData.
        if (!HasData) return null;
        var lines = new List<ReportLine>
        {
            new() { Label = "Number of Sales", Value = SalesCount },
            new() { Label = "Sales Transactions Total", Value = SalesTransactionsGrandTotal },
            new() { Label = "Number of Canceled Sales", Value = CanceledSalesCount },
            new() { Label = "Discount Sales", Value = DiscountSalesCount },
            new() { Label = "No of Service Transactions", Value = ServiceTransactionsCount },
            new() { Label = "Cancelled Service Transactions", Value = CancelledServiceTransactionsCount },
            new() { Label = "Service Transactions Total", Value = ServiceTransactionsGrandTotal },
            new() { Label = "Number of Misc Transactions", Value = MiscTransactionsCount },
            new() { Label = "Misc Income Total", Value = MiscIncomeTotal },
            new() { Label = "Misc Expense Total", Value = MiscExpenseTotal },
            new() { Label = "Number of New Stock Items", Value = NewStockItemsCount },
            new() { Label = "Number of New Customers", Value = NewCustomersCount },
            new() { Label = "Handling Charges", Value = HandlingChargesCount },
            new() { Label = "Purchase Total", Value = PurchaseTotal },
            new() { Label = "Stock Value", Value = StockValue },
            new() { Label = "Low Stock", Value = LowStock },
            new() { Label = "Total Sales profit", Value = TotalSalesProfit }
        };
        // The balance line is appended last and only under the same rule the screen uses to show
        // it.
        if (ShowCurrentShopBalanceValue)
            lines.Add(new ReportLine { Label = "Current Shop Balance", Value = CurrentShopBalance });
        // The base document supplies the shop header fields, which are copied into a new document
        // that carries this report's lines.
        var parsed = CreateBaseDocument(ReportTitle, ReportSubtitle);
        return new ReportDocument
        {
            ShopName = parsed.ShopName,
            ShopAddress = parsed.ShopAddress,
            ShopPhone = parsed.ShopPhone,
            ShopLogoData = parsed.ShopLogoData,
            ShopTaxLine = parsed.ShopTaxLine,
            ShopRegLine = parsed.ShopRegLine,
            ReportTitle = parsed.ReportTitle,
            Subtitle = parsed.Subtitle,
            Lines = lines
        };
    }

    private async Task LoadCoreAsync()
    {
        // A second call made while a load is in progress returns immediately instead of queueing.
        if (isLoading) return;
        isLoading = true;
        try
        {
            // ConfigureAwait(false) lets later code run off the UI thread, which is why every
            // property write below goes through MainThread.
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            // When the database is not ready, data is marked absent and the error is shown. Older
            // figures stay in their properties, but export and the balance display are disabled.
            if (!database.IsReady)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    HasData = false;
                    NotifyExportStateChanged();
                    OnPropertyChanged(nameof(ShowCurrentShopBalanceValue));
                    SetStatus(database.LastError ?? "Database not ready.", isError: true);
                });
                return;
            }
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = true);
            // These values are snapshotted before Task.Run, so the worker uses a consistent date
            // and flags even if the user changes them mid-load.
            var selected = SelectedDate;
            // The balance is requested only for today. For example, a past date with the toggle on
            // still passes false.
            var includeBalance = IsTodaySelected && ShowCurrentShopBalance;
            var billTax = appState.BillTaxMode;
            var currency = appState.CurrencySymbol;
            // The settings file is read on each load, so a changed date format takes effect on the
            // next refresh. The summary call reports failure through a null result plus an error
            // string.
            var (settingsDateFormat, salesDate, summary, error) = await Task.Run(() =>
            {
                var settings = settingsBll.Load(database.PosIniPath);
                var fmt = settings.DateFormat;
                var df = reportsBll.FormatSalesDate(selected, fmt);
                var s = reportsBll.GetWindowsDailySummary(df, includeBalance, out var err, billTax);
                return (fmt, df, s, err);
            }).ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The picker format is updated even when the summary then fails.
                dateFormat = settingsDateFormat;
                OnPropertyChanged(nameof(DatePickerFormat));
                // A null summary takes the failure path, which uses the returned error or a
                // generic message.
                if (summary is null)
                {
                    HasData = false;
                    NotifyExportStateChanged();
                    OnPropertyChanged(nameof(ShowCurrentShopBalanceValue));
                    SetStatus(error ?? "Failed to load daily summary.", isError: true);
                    return;
                }
                // The heading uses the date string returned in the summary rather than the picker
                // value.
                ReportDate = summary.SalesDate;
                SalesCount = FormatCount(summary.SalesCount);
                SalesTransactionsGrandTotal = ReportDisplayHelper.FormatMoney(summary.SalesTransactionsGrandTotal, currency);
                CanceledSalesCount = FormatCount(summary.CanceledSalesCount);
                DiscountSalesCount = FormatCount(summary.DiscountSalesCount);
                ServiceTransactionsCount = FormatCount(summary.ServiceTransactionsCount);
                CancelledServiceTransactionsCount = FormatCount(summary.CancelledServiceTransactionsCount);
                ServiceTransactionsGrandTotal = ReportDisplayHelper.FormatMoney(summary.ServiceTransactionsGrandTotal, currency);
                MiscTransactionsCount = FormatCount(summary.MiscTransactionsCount);
                MiscIncomeTotal = ReportDisplayHelper.FormatMoney(summary.MiscIncomeTotal, currency);
                MiscExpenseTotal = ReportDisplayHelper.FormatMoney(summary.MiscExpenseTotal, currency);
                NewStockItemsCount = FormatCount(summary.NewStockItemsCount);
                NewCustomersCount = FormatCount(summary.NewCustomersCount);
                HandlingChargesCount = FormatCount(summary.HandlingChargesCount);
                PurchaseTotal = FormatCount(summary.PurchaseCount);
                StockValue = ReportDisplayHelper.FormatMoney(summary.StockValue, currency);
                // The item count gets a suffix, for example 3 becomes "3 Items".
                LowStock = FormatCount(summary.LowStockCount) + " Items";
                TotalSalesProfit = ReportDisplayHelper.FormatMoney(summary.TotalSalesProfit, currency);
                // When the summary carries no balance (for example, when it was not requested),
                // the field is cleared to an empty string.
                CurrentShopBalance = summary.CurrentShopBalance is { } bal
                    ? ReportDisplayHelper.FormatMoney(bal, currency)
                    : "";
                // HasData is set only after every field has been written, so observers of export
                // state and balance visibility see complete values.
                HasData = true;
                NotifyExportStateChanged();
                OnPropertyChanged(nameof(ShowCurrentShopBalanceValue));
                SetStatus($"Daily summary loaded for {salesDate}.", isError: false);
            });
        }
        catch (Exception ex)
        {
            // Unexpected errors surface their message, and HasData keeps whatever value it had
            // before.
            await MainThread.InvokeOnMainThreadAsync(() => SetStatus(ex.Message, isError: true));
        }
        finally
        {
            // isLoading is cleared before IsBusy drops, so once the command is enabled again a new
            // load is not rejected by the guard.
            isLoading = false;
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false);
        }
    }

    /// <summary>
    /// Invariant culture gives plain digits with no grouping, for example 1234 becomes "1234".
    /// </summary>
    private static string FormatCount(int count) =>
        count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// HasStatusMessage is computed from StatusMessage, so its change notification has to be raised
    /// explicitly here.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
