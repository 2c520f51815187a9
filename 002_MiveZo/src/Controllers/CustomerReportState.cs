/*
 * Holds the state for a report screen that shows one of four sub-reports: customer list, customer
 * receivables, supplier list or refund details, selected by an exact sub-type string. Changing the
 * sub-type starts a load, and so does changing either date while refund details are shown. A load
 * initializes the bootstrap, then on the main thread reads the date format, clears all three row
 * collections and fills the one that matches the sub-type, along with its total text and status
 * line. An isLoading flag makes a call that arrives during a load return at once instead of
 * waiting its turn. BuildReportDocument turns whatever rows are loaded into an export document for
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Suppliers;
using MiveZo.Constants;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class CustomerReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly CustomersBLL customersBll;
    private readonly SuppliersBLL suppliersBll;
    private readonly ReportsBLL reportsBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;

    private bool isBusy;
    private bool statusIsError;
    /// <summary>
    /// Re-entry guard kept separate from IsBusy: it is set before the awaited bootstrap, so a
    /// second call during initialization returns at once. Every exit path of LoadCoreAsync clears
    /// it.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// The description and phase hint are computed from the same literal so they match the initial
    /// sub-type; the setter is not run here, so construction starts no load.
    /// </summary>
    private string selectedSubType = "Customer List";
    private string description = CustomerSubTypes.GetDescription("Customer List");
    private string phaseHint = CustomerSubTypes.GetPhaseHint("Customer List");
    private string totalBalanceText = "";
    private string totalRefundText = "";
    /// <summary>
    /// Used until the first load reads the configured format from settings.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";
    /// <summary>
    /// The default range runs from one month back up to today; AddMonths clamps to the last valid
    /// day, so a 31st becomes the 30th or earlier in a shorter month.
    /// </summary>
    private DateTime startDate = DateTime.Today.AddMonths(-1);
    private DateTime endDate = DateTime.Today;
    private string statusMessage = "";

    public CustomerReportState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        CustomersBLL customersBll,
        SuppliersBLL suppliersBll,
        ReportsBLL reportsBll,
        SettingsBLL settingsBll,
        AppState appState,
        IBillActionService billActions)
        : base(appState, billActions, settingsBll, database)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.customersBll = customersBll;
        this.suppliersBll = suppliersBll;
        this.reportsBll = reportsBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        // ApplyPendingSubType accepts only names found in this collection.
        SubTypes = new ObservableCollection<string>(CustomerSubTypes.All);
        Customers = new ObservableCollection<CustomerReportRow>();
        Suppliers = new ObservableCollection<SupplierReportRow>();
        Refunds = new ObservableCollection<CustomerRefundRow>();

        // The can-execute check reads IsBusy, and the IsBusy setter calls ChangeCanExecute, so the
        // command stays disabled for the length of a load.
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
    }

    public ObservableCollection<string> SubTypes { get; }
    public ObservableCollection<CustomerReportRow> Customers { get; }
    public ObservableCollection<SupplierReportRow> Suppliers { get; }
    public ObservableCollection<CustomerRefundRow> Refunds { get; }

    public override string ReportTitle => SelectedSubType;
    public override string ReportSubtitle => BuildReportSubtitle();

    /// <summary>
    /// Customer list and receivables share the Customers collection, so either one can export as
    /// soon as that collection has rows.
    /// </summary>
    public override bool CanExportReport =>
        ((ShowCustomerList || ShowCustomerReceivables) && HasCustomers)
        || (ShowSupplierList && HasSuppliers)
        || (ShowRefundDetails && HasRefunds);

    public string SelectedSubType
    {
        get => selectedSubType;
        set
        {
            // Null or whitespace is ignored, which keeps the previous sub-type and starts no load.
            if (string.IsNullOrWhiteSpace(value))
                return;

            // Set returns false for an unchanged value, so choosing the current sub-type again
            // does not reload.
            if (!Set(ref selectedSubType, value))
                return;

            Description = CustomerSubTypes.GetDescription(value);
            PhaseHint = CustomerSubTypes.GetPhaseHint(value);
            NotifySubTypeUiChanged();
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            // Fire-and-forget; LoadCoreAsync catches its own exceptions and shows them as status,
            // and it returns at once if a load is already running.
            _ = LoadAsync();
        }
    }

    public DateTime StartDate
    {
        get => startDate;
        set
        {
            if (!Set(ref startDate, value))
                return;
            NotifyReportHeadingChanged();
            // Only the refund query uses the dates, so for the other sub-types a date change only
            // refreshes the heading.
            if (!isLoading && ShowRefundDetails)
                _ = LoadAsync();
        }
    }

    public DateTime EndDate
    {
        get => endDate;
        set
        {
            if (!Set(ref endDate, value))
                return;
            NotifyReportHeadingChanged();
            if (!isLoading && ShowRefundDetails)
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

    public string TotalBalanceText
    {
        get => totalBalanceText;
        private set => Set(ref totalBalanceText, value);
    }

    public string TotalRefundText
    {
        get => totalRefundText;
        private set => Set(ref totalRefundText, value);
    }

    /// <summary>
    /// These flags compare exact ordinal strings; any other value falls through to the refund
    /// branch in LoadCoreAsync and in BuildReportDocument.
    /// </summary>
    public bool ShowCustomerList => string.Equals(SelectedSubType, "Customer List", StringComparison.Ordinal);
    public bool ShowCustomerReceivables => string.Equals(SelectedSubType, "Customer Receivables", StringComparison.Ordinal);
    public bool ShowSupplierList => string.Equals(SelectedSubType, "Supplier List", StringComparison.Ordinal);
    public bool ShowRefundDetails => string.Equals(SelectedSubType, "Refund Details", StringComparison.Ordinal);

    public bool HasCustomers => Customers.Count > 0;
    public bool HasSuppliers => Suppliers.Count > 0;
    public bool HasRefunds => Refunds.Count > 0;

    /// <summary>
    /// Rows show only when the sub-type matches and its collection has items.
    /// </summary>
    public bool ShowCustomerRows => (ShowCustomerList || ShowCustomerReceivables) && HasCustomers;
    public bool ShowSupplierRows => ShowSupplierList && HasSuppliers;
    public bool ShowRefundRows => ShowRefundDetails && HasRefunds;

    /// <summary>
    /// The empty-state flags also require the screen not to be busy, so the empty message stays
    /// hidden while a load runs.
    /// </summary>
    public bool ShowEmptyState => (ShowCustomerList || ShowCustomerReceivables) && !IsBusy && !HasCustomers;
    public bool ShowSupplierEmptyState => ShowSupplierList && !IsBusy && !HasSuppliers;
    public bool ShowRefundEmptyState => ShowRefundDetails && !IsBusy && !HasRefunds;

    /// <summary>
    /// This label is also used as the total line of the exported customer document.
    /// </summary>
    public string CustomerBalanceTotalLabel => ShowCustomerReceivables ? "Total receivables" : "Total customer balance";
    public string CustomerEmptyMessage => ShowCustomerReceivables
        ? "No customers with outstanding receivables."
        : "No customers found.";

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;

            (RefreshCommand as Command)?.ChangeCanExecute();
            // All three empty-state flags depend on IsBusy, so they are re-raised whenever it
            // changes; the refresh command is also re-evaluated so it disables during a load.
            OnPropertyChanged(nameof(ShowEmptyState));
            OnPropertyChanged(nameof(ShowSupplierEmptyState));
            OnPropertyChanged(nameof(ShowRefundEmptyState));
        }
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
    /// Derived from StatusMessage, so SetStatus raises its change notice explicitly.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public System.Windows.Input.ICommand RefreshCommand { get; }

    public Task LoadAsync() => LoadCoreAsync();

    /// <summary>
    /// Returns when nothing is pending; an unknown name is dropped, and a known one goes through
    /// the SelectedSubType setter, which reloads only if the value differs.
    /// </summary>
    public void ApplyPendingSubType()
    {
        if (!appState.TryTakePendingCustomerReportSubType(out var subType))
            return;

        if (SubTypes.Contains(subType))
            SelectedSubType = subType;
    }

    /// <summary>
    /// Raises change notices without changing any value, so a bound picker reads its items and
    /// selection again.
    /// </summary>
    public void RefreshSubTypePickerBindings()
    {
        OnPropertyChanged(nameof(SubTypes));
        OnPropertyChanged(nameof(SelectedSubType));
    }

    /// <summary>
    /// Returns null when there is nothing to export. Each branch copies the shop header fields from
    /// the base document and adds one total line and one table.
    /// </summary>
    protected override ReportDocument? BuildReportDocument()
    {
        if (!CanExportReport)
            return null;

        var baseDoc = CreateBaseDocument(ReportTitle, ReportSubtitle);

        if (ShowCustomerList || ShowCustomerReceivables)
        {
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
                Lines =
                [
                    new ReportLine { Label = CustomerBalanceTotalLabel, Value = TotalBalanceText }
                ],
                Tables =
                [
                    new ReportTableSection
                    {
                        // Receivables rows carry only ID, name and balance (see
                        // LoadCustomerReceivables), so that view exports three columns instead of
                        // five.
                        Title = ShowCustomerReceivables ? "Customer receivables" : "Customers",
                        Headers = ShowCustomerReceivables
                            ? ["ID", "Name", "Balance"]
                            : ["ID", "Name", "Phone", "Email", "Balance"],
                        Rows = Customers.Select<CustomerReportRow, IReadOnlyList<string>>(c => ShowCustomerReceivables
                            ? [c.CustomerId, c.DisplayName, PdfMoney(c.Balance)]
                            : [
                                c.CustomerId, c.DisplayName, c.PhoneNo, c.Email,
                                PdfMoney(c.Balance)
                            ]).ToList()
                    }
                ]
            };
        }

        if (ShowSupplierList)
        {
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
                Lines =
                [
                    new ReportLine { Label = "Total supplier balance", Value = TotalBalanceText }
                ],
                Tables =
                [
                    new ReportTableSection
                    {
                        Title = "Suppliers",
                        Headers = ["RegNo", "Name", "Phone", "Email", "GSTIN", "Balance"],
                        Rows = Suppliers.Select<SupplierReportRow, IReadOnlyList<string>>(s => [
                            s.RegNo, s.Name, s.Phone, s.Email, s.Gstin, PdfMoney(s.Balance)
                        ]).ToList()
                    }
                ]
            };
        }

        // Only refund details remains here; its subtitle adds the sub-type name to the date range
        // instead of reusing the base subtitle.
        return new ReportDocument
        {
            ShopName = baseDoc.ShopName,
            ShopAddress = baseDoc.ShopAddress,
            ShopPhone = baseDoc.ShopPhone,
            ShopLogoData = baseDoc.ShopLogoData,
            ShopTaxLine = baseDoc.ShopTaxLine,
            ShopRegLine = baseDoc.ShopRegLine,
            ReportTitle = baseDoc.ReportTitle,
            Subtitle = $"{SelectedSubType} ({FormatDate(StartDate)} - {FormatDate(EndDate)})",
            Lines =
            [
                new ReportLine { Label = "Total refunded", Value = TotalRefundText }
            ],
            Tables =
            [
                new ReportTableSection
                {
                    Title = "Refunds",
                    Headers = ["Date", "Customer", "Event ID", "Amount", "Description"],
                    Rows = Refunds.Select<CustomerRefundRow, IReadOnlyList<string>>(r => [
                        r.EventDate, r.CustomerName, r.EventId,
                        PdfMoney(r.AmountPaid), r.Description
                    ]).ToList()
                }
            ]
        };
    }

    /// <summary>
    /// Runs the bootstrap first, then does all collection and property work inside one main-thread
    /// delegate, because bound ObservableCollections are changed there.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        if (isLoading)
            return;

        isLoading = true;
        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
            // everything after it is marshalled through InvokeOnMainThreadAsync.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // When the database is not ready, only the status changes; IsBusy and the
                // collections are left alone, so earlier rows stay visible.
                if (!database.IsReady)
                {
                    isLoading = false;
                    SetStatus(database.LastError ?? "Database not ready.", isError: true);
                    return;
                }

                IsBusy = true;
                try
                {
                    // The format is read again on every load, so a changed setting reaches both
                    // the refund query and FormatDate.
                    dateFormat = settingsBll.Load(database.PosIniPath).DateFormat;
                    // Clearing all three collections keeps rows from a previously selected
                    // sub-type out of view.
                    ResetCollections();

                    if (ShowCustomerList)
                        LoadCustomerList();
                    else if (ShowCustomerReceivables)
                        LoadCustomerReceivables();
                    else if (ShowSupplierList)
                        LoadSupplierList();
                    else
                        LoadRefunds();
                }
                finally
                {
                    // Runs even when a loader throws; the exception then leaves the delegate and
                    // reaches the outer catch below.
                    IsBusy = false;
                    isLoading = false;
                }
            });
        }
        catch (Exception ex)
        {
            // Handles both bootstrap failures and loader exceptions passed up from the main-thread
            // delegate.
            isLoading = false;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;
                SetStatus(ex.Message, isError: true);
            });
        }
    }

    /// <summary>
    /// The total is summed over the rows returned by the call, and is set before the error check,
    /// so rows and total stay on screen next to an error status.
    /// </summary>
    private void LoadCustomerList()
    {
        Customers.Clear();
        var list = customersBll.ListCustomersForReport(appState.ListDisplayLimit, out var error);
        foreach (var row in list)
            Customers.Add(row);

        var total = list.Sum(c => c.Balance);
        TotalBalanceText = ReportDisplayHelper.FormatMoney(total, appState.CurrencySymbol);

        // On error the export state is still refreshed, so a partial list can be exported.
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, isError: true);
            NotifyExportStateChanged();
            return;
        }

        SetStatus(
            Customers.Count == 0
                ? "No customers found."
                : $"{Customers.Count} customer(s); total balance {TotalBalanceText}.",
            isError: false);
        NotifyExportStateChanged();
        NotifySubTypeUiChanged();
    }

    /// <summary>
    /// Receivables rows are mapped into CustomerReportRow with only ID, name and balance; a blank
    /// name falls back to the ID.
    /// </summary>
    private void LoadCustomerReceivables()
    {
        Customers.Clear();
        // The total and totalCount come from the business layer, not from the loaded rows, so the
        // status can read "50 of 120" when the list is cut short.
        var rows = reportsBll.ListDashboardReceivables(appState.ListDisplayLimit, out var total, out var totalCount, out var error);
        foreach (var row in rows)
        {
            Customers.Add(new CustomerReportRow
            {
                CustomerId = row.CustomerId,
                DisplayName = string.IsNullOrWhiteSpace(row.CustomerName) ? row.CustomerId : row.CustomerName,
                Balance = row.Balance
            });
        }

        TotalBalanceText = ReportDisplayHelper.FormatMoney(total, appState.CurrencySymbol);

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, isError: true);
            NotifyExportStateChanged();
            return;
        }

        SetStatus(
            Customers.Count == 0
                ? "No customers with outstanding receivables."
                : $"{Customers.Count} of {totalCount} receivable customer(s); total {TotalBalanceText}.",
            isError: false);
        NotifyExportStateChanged();
        NotifySubTypeUiChanged();
    }

    /// <summary>
    /// Follows the same steps as LoadCustomerList, but fills Suppliers and sums supplier balances
    /// into the shared TotalBalanceText.
    /// </summary>
    private void LoadSupplierList()
    {
        Suppliers.Clear();
        var list = suppliersBll.ListSuppliersForReport(appState.ListDisplayLimit, out var error);
        foreach (var row in list)
            Suppliers.Add(row);

        var total = list.Sum(s => s.Balance);
        TotalBalanceText = ReportDisplayHelper.FormatMoney(total, appState.CurrencySymbol);

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, isError: true);
            NotifyExportStateChanged();
            return;
        }

        SetStatus(
            Suppliers.Count == 0
                ? "No suppliers found."
                : $"{Suppliers.Count} supplier(s); total balance {TotalBalanceText}.",
            isError: false);
        NotifyExportStateChanged();
        NotifySubTypeUiChanged();
    }

    /// <summary>
    /// The configured date format is passed to the query together with the range; the refund total
    /// goes into its own TotalRefundText.
    /// </summary>
    private void LoadRefunds()
    {
        Refunds.Clear();
        var list = reportsBll.ListCustomerRefundsByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out var error);

        foreach (var row in list)
            Refunds.Add(row);

        // Sums AmountPaid over the returned rows; for example, rows of 10 and 15.5 give 25.5,
        // formatted with the app currency symbol.
        var total = list.Sum(r => r.AmountPaid);
        TotalRefundText = ReportDisplayHelper.FormatMoney(total, appState.CurrencySymbol);

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, isError: true);
            NotifyExportStateChanged();
            return;
        }

        SetStatus(
            Refunds.Count == 0
                ? $"No refunds found between {FormatDate(StartDate)} and {FormatDate(EndDate)}."
                : $"{Refunds.Count} refund(s); total {TotalRefundText}.",
            isError: false);
        NotifyExportStateChanged();
        NotifySubTypeUiChanged();
    }

    /// <summary>
    /// Raises the UI flags right after clearing, so bound views drop the old rows while the new
    /// ones load.
    /// </summary>
    private void ResetCollections()
    {
        Customers.Clear();
        Suppliers.Clear();
        Refunds.Clear();
        NotifySubTypeUiChanged();
    }

    /// <summary>
    /// The computed flags have no setters, so each change has to be announced here by name; a new
    /// derived flag needs a line here or bound views will not update.
    /// </summary>
    private void NotifySubTypeUiChanged()
    {
        OnPropertyChanged(nameof(ShowCustomerList));
        OnPropertyChanged(nameof(ShowCustomerReceivables));
        OnPropertyChanged(nameof(ShowSupplierList));
        OnPropertyChanged(nameof(ShowRefundDetails));
        OnPropertyChanged(nameof(HasCustomers));
        OnPropertyChanged(nameof(HasSuppliers));
        OnPropertyChanged(nameof(HasRefunds));
        OnPropertyChanged(nameof(ShowCustomerRows));
        OnPropertyChanged(nameof(ShowSupplierRows));
        OnPropertyChanged(nameof(ShowRefundRows));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowSupplierEmptyState));
        OnPropertyChanged(nameof(ShowRefundEmptyState));
        OnPropertyChanged(nameof(CustomerBalanceTotalLabel));
        OnPropertyChanged(nameof(CustomerEmptyMessage));
    }

    /// <summary>
    /// Only refund details depends on dates; the other sub-types have an empty subtitle.
    /// </summary>
    private string BuildReportSubtitle()
    {
        if (!ShowRefundDetails)
            return "";

        return $"{FormatDate(StartDate)} - {FormatDate(EndDate)}";
    }

    /// <summary>
    /// Invariant culture makes '/' in the format stay a literal slash instead of the device's date
    /// separator.
    /// </summary>
    private string FormatDate(DateTime date) =>
        date.ToString(dateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Always sets the error flag along with the message, so a success status clears an earlier
    /// error state.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
