/*
 * Shows POS activity counts for one month or one year, chosen by SelectedSubType and PeriodDate,
 * and can export them as a report. Changing either property starts LoadAsync, which runs bootstrap
 * initialisation, then on the main thread reads the date format from settings, resolves the
 * period's date range, asks ReportsBLL for a PosStatisticsSummary and copies its counts into
 * string properties. The isLoading flag makes any load started while another runs return at once.
 * HasStatistics gates export: BuildReportDocument returns null until a load has succeeded, and
 * otherwise lists the counts as label/value lines under the shop header built by the base class.
 */
using System;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.DS.Entities;
using MiveZo.Constants;
using MiveZo.Services;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace MiveZo.Controllers;

public sealed class StatisticsReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly ReportsBLL reportsBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private bool isBusy;

    private bool statusIsError;
    private bool hasStatistics;
    private bool isLoading;
    /// <summary>
    /// Description and phase hint below are initialised from the same "Monthly" key so the three
    /// agree before any selection.
    /// </summary>
    private string selectedSubType = "Monthly";
    private string description = StatisticsSubTypes.GetDescription("Monthly");
    private string phaseHint = StatisticsSubTypes.GetPhaseHint("Monthly");
    /// <summary>
    /// Replaced from settings on every load; this value holds only until the first load reaches the
    /// main thread.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";
    private DateTime periodDate = DateTime.Today;
    private string statusMessage = "";
    private string periodLabel = "";
    /// <summary>
    /// Counts are kept as invariant-culture strings ready for binding and for export lines; each
    /// stays "0" until a load succeeds.
    /// </summary>
    private string purchaseCount = "0";
    private string cancelledPurchaseCount = "0";
    private string discountPurchaseCount = "0";
    private string serviceTransactionCount = "0";
    private string cancelledServiceTransactionCount = "0";
    private string miscTransactionCount = "0";
    private string miscIncomeCount = "0";
    private string miscExpenseCount = "0";

    public StatisticsReportState(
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
        SubTypes = new ObservableCollection<string>(StatisticsSubTypes.All);
        // Refresh is disabled while IsBusy is true, which is set only during the main-thread part
        // of a load.
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
    }

    public ObservableCollection<string> SubTypes { get; }

    public override string ReportTitle => SelectedSubType;

    public override string ReportSubtitle => PeriodLabel;

    public override bool CanExportReport => HasStatistics;

    public string SelectedSubType
    {
        get => selectedSubType;
        set
        {
            // Blank values are ignored, so SelectedSubType never becomes blank.
            if (string.IsNullOrWhiteSpace(value))
                return;
            // Set returns false for the current value, so reselecting the same subtype neither
            // refreshes headings nor reloads.
            if (!Set(ref selectedSubType, value))
                return;
            Description = StatisticsSubTypes.GetDescription(value);
            PhaseHint = StatisticsSubTypes.GetPhaseHint(value);
            OnPropertyChanged(nameof(IsAnnual));
            OnPropertyChanged(nameof(PeriodDateLabel));
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            // The reload is not awaited; if a load is already running, LoadCoreAsync returns at
            // once and the new subtype takes effect only on the next load.
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Raises notifications without changing values, so bound pickers re-read both the item list
    /// and the selection.
    /// </summary>
    public void RefreshSubTypePickerBindings()
    {
        OnPropertyChanged(nameof(SubTypes));
        OnPropertyChanged(nameof(SelectedSubType));
    }

    public DateTime PeriodDate
    {
        get => periodDate;
        set
        {
            if (!Set(ref periodDate, value))
                return;
            // While a load runs the new date is stored but not loaded; the next load picks it up
            // through ResolvePeriod.
            if (!isLoading)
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
    /// Ordinal, case-sensitive comparison: only the exact text "Annual" selects the yearly range,
    /// and every other subtype is treated as monthly.
    /// </summary>
    public bool IsAnnual => string.Equals(SelectedSubType, "Annual", StringComparison.Ordinal);

    public string PeriodDateLabel => IsAnnual ? "Select year" : "Select month";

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

    public bool HasStatistics
    {
        get => hasStatistics;
        private set => Set(ref hasStatistics, value);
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

    public string PeriodLabel
    {
        get => periodLabel;
        private set
        {
            if (!Set(ref periodLabel, value))
                return;
            // ReportSubtitle returns PeriodLabel, so the report heading is refreshed whenever the
            // label changes.
            NotifyReportHeadingChanged();
        }
    }

    public string PurchaseCount
    {
        get => purchaseCount;
        private set => Set(ref purchaseCount, value);
    }

    public string CancelledPurchaseCount
    {
        get => cancelledPurchaseCount;
        private set => Set(ref cancelledPurchaseCount, value);
    }

    public string DiscountPurchaseCount
    {
        get => discountPurchaseCount;
        private set => Set(ref discountPurchaseCount, value);
    }

    public string ServiceTransactionCount
    {
        get => serviceTransactionCount;
        private set => Set(ref serviceTransactionCount, value);
    }

    public string CancelledServiceTransactionCount
    {
        get => cancelledServiceTransactionCount;
        private set => Set(ref cancelledServiceTransactionCount, value);
    }

    public string MiscTransactionCount
    {
        get => miscTransactionCount;
        private set => Set(ref miscTransactionCount, value);
    }

    public string MiscIncomeCount
    {
        get => miscIncomeCount;
        private set => Set(ref miscIncomeCount, value);
    }

    public string MiscExpenseCount
    {
        get => miscExpenseCount;
        private set => Set(ref miscExpenseCount, value);
    }

    public ICommand RefreshCommand { get; }

    public Task LoadAsync() => LoadCoreAsync();

    protected override ReportDocument BuildReportDocument()
    {
        // CanExportReport is HasStatistics, so no document is produced until a load has succeeded.
        if (!CanExportReport)
            return null;

        // Shop header fields and the title and subtitle come from the base document; the period
        // and count lines are added here in fixed order.
        var baseDoc = CreateBaseDocument(ReportTitle, ReportSubtitle);
        return new ReportDocument
        {
            ShopName = baseDoc.ShopName,
            ShopAddress = baseDoc.ShopAddress,
            ShopPhone = baseDoc.ShopPhone,
            ShopLogoData = baseDoc.ShopLogoData,
            ShopTaxLine = baseDoc.ShopTaxLine,
            ShopRegLine = baseDoc.ShopRegLine,
            ReportTitle = baseDoc.ReportTitle,
            Subtitle = baseDoc.Subtitle,
            Lines = new[]
            {
                new ReportLine { Label = "Period", Value = PeriodLabel },
                new ReportLine { Label = "Purchases", Value = PurchaseCount },
                new ReportLine { Label = "Cancelled purchases", Value = CancelledPurchaseCount },
                new ReportLine { Label = "Discount purchases", Value = DiscountPurchaseCount },
                new ReportLine { Label = "Service transactions", Value = ServiceTransactionCount },
                new ReportLine { Label = "Cancelled service transactions", Value = CancelledServiceTransactionCount },
                new ReportLine { Label = "Misc transactions", Value = MiscTransactionCount },
                new ReportLine { Label = "Misc income", Value = MiscIncomeCount },
                new ReportLine { Label = "Misc expense", Value = MiscExpenseCount },
            }
        };
    }

    private async Task LoadCoreAsync()
    {
        // Non-reentrant rather than queued; isLoading is reset on every exit path: the not-ready
        // return, the inner finally and the catch.
        if (isLoading)
            return;

        isLoading = true;
        try
        {
            // Bootstrap runs off the UI context; all bound state below is then changed inside
            // InvokeOnMainThreadAsync.
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            {
                // This early return sits before the inner try, so its finally does not run and
                // isLoading is reset here instead.
                if (!database.IsReady)
                {
                    HasStatistics = false;
                    NotifyExportStateChanged();
                    SetStatus(database.LastError ?? "Database not ready.", isError: true);
                    isLoading = false;
                    return;
                }

                IsBusy = true;
                try
                {
                    // The date format is re-read on every load, so a changed setting applies to
                    // the next query.
                    dateFormat = settingsBll.Load(database.PosIniPath).DateFormat;
                    var (fromDate, toDate, label) = ResolvePeriod();
                    // A null summary means failure, with the reason in error; this call runs on
                    // the main thread.
                    var summary = reportsBll.GetPosStatistics(fromDate, toDate, dateFormat, label, out var error);
                    if (summary == null)
                    {
                        HasStatistics = false;
                        NotifyExportStateChanged();
                        SetStatus(error ?? "Failed to load POS statistics.", isError: true);
                        return;
                    }

                    ApplyStatistics(summary);
                    HasStatistics = true;
                    NotifyExportStateChanged();
                    // When these five counts are all 0 the status reads "No activity for" plus the
                    // period label; cancelled service, misc income and misc expense counts are not
                    // part of this check.
                    SetStatus(
                        summary.PurchaseCount == 0 && summary.CancelledPurchaseCount == 0
                            && summary.DiscountPurchaseCount == 0 && summary.ServiceTransactionCount == 0 && summary.MiscTransactionCount == 0
                            ? string.Concat("No activity for ", summary.PeriodLabel, ".")
                            : string.Concat("Statistics for ", summary.PeriodLabel, "."),
                        isError: false);
                }
                finally
                {
                    IsBusy = false;
                    isLoading = false;
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Also catches exceptions from the main-thread work, which InvokeOnMainThreadAsync
            // surfaces here; HasStatistics and the last counts are left unchanged.
            isLoading = false;
            await Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;
                SetStatus(ex.Message, isError: true);
            });
        }
    }

    private void ApplyStatistics(PosStatisticsSummary summary)
    {
        PeriodLabel = summary.PeriodLabel;
        // Invariant culture keeps the text independent of the device culture.
        PurchaseCount = summary.PurchaseCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CancelledPurchaseCount = summary.CancelledPurchaseCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DiscountPurchaseCount = summary.DiscountPurchaseCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ServiceTransactionCount = summary.ServiceTransactionCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CancelledServiceTransactionCount = summary.CancelledServiceTransactionCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        MiscTransactionCount = summary.MiscTransactionCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        MiscIncomeCount = summary.MiscIncomeCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        MiscExpenseCount = summary.MiscExpenseCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Annual: any date in year Y gives 1 January to 31 December of Y, labelled with Y. Monthly:
    /// the day is dropped, and the end is the day before the next month's first day, so a leap-year
    /// February ends on the 29th. All dates are at midnight.
    /// </summary>
    private (DateTime FromDate, DateTime ToDate, string Label) ResolvePeriod()
    {
        if (IsAnnual)
        {
            var year = PeriodDate.Year;
            var from = new DateTime(year, 1, 1);
            var to = new DateTime(year, 12, 31);
            return (from, to, year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        var fromMonth = new DateTime(PeriodDate.Year, PeriodDate.Month, 1);
        var toMonth = fromMonth.AddMonths(1).AddDays(-1);
        // Invariant culture gives English month names: the full month name followed by the
        // four-digit year.
        var monthLabel = PeriodDate.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return (fromMonth, toMonth, monthLabel);
    }


    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatusMessage is computed, so it is raised explicitly on every call, even when the
        // message did not change.
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
