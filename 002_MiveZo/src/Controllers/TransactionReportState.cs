/*
 * Backs a transaction report screen that shows one of nine lists, chosen by matching the selected
 * subtype name: sales, service transactions, cancelled service transactions, service tax lines,
 * services to be delivered, cancelled sales, cancelled purchases, discount sales, or misc
 * income/expense. Changing the subtype, and when no load is running a date or the income/expense
 * toggle, calls LoadAsync. LoadAsync initialises the app, reads the date format from settings, and
 * then refills only the selected subtype's collection on the main thread through the billing,
 * reports or misc BLL. Computed Show*, Has* and *EmptyState flags hold no state of their own, so
 * they are re-announced after each change and each load. BuildReportDocument turns the visible
 * list into a one-table export, and the row commands put an ID into appState and then navigate to
 * the billing screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Misc;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.Constants;
using MiveZo.DS.Entities;
using MiveZo.Services;
using System.Threading.Tasks;

namespace MiveZo.Controllers;

/// <summary>
/// Each list has its own collection, but only the one that matches SelectedSubType is cleared and
/// refilled on a load. The other collections keep whatever they last held.
/// </summary>
public sealed class TransactionReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly BillingBLL billingBll;
    private readonly MiscTransactionBLL miscTransactionBll;
    private readonly ReportsBLL reportsBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private readonly INavigationService navigation;

    /// <summary>
    /// The starting subtype is "Sales List", and description and phaseHint below are taken from the
    /// same name, so all three agree before any selection is made.
    /// </summary>
    private string selectedSubType = "Sales List";
    private bool isMiscIncome;
    private bool isBusy;
    private string description = TransactionSubTypes.GetDescription("Sales List");
    private string phaseHint = TransactionSubTypes.GetPhaseHint("Sales List");
    /// <summary>
    /// This is the fallback date format until LoadCoreAsync replaces it with the format from
    /// settings. It drives both the date pickers and every date string this class formats.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";
    /// <summary>
    /// Both ends of the range start at today, so the first load covers a single day.
    /// </summary>
    private DateTime startDate = DateTime.Today;
    private DateTime endDate = DateTime.Today;
    private bool statusIsError;
    /// <summary>
    /// Guards LoadCoreAsync against overlapping runs. It is also checked by the date and
    /// income/expense setters so that changes made during a load do not queue further loads.
    /// </summary>
    private bool isLoading;
    private string statusMessage = "";

    /// <summary>
    /// billActions is passed only to the base class and is not stored here. Every other dependency
    /// is kept in a field for the loaders, the export and the navigation commands.
    /// </summary>
    public TransactionReportState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        BillingBLL billingBll,
        MiscTransactionBLL miscTransactionBll,
        ReportsBLL reportsBll,
        SettingsBLL settingsBll,
        AppState appState,
        IBillActionService billActions,
        INavigationService navigation)
        : base(appState, billActions, settingsBll, database)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.billingBll = billingBll;
        this.miscTransactionBll = miscTransactionBll;
        this.reportsBll = reportsBll;
        this.settingsBll = settingsBll;
        this.appState = appState;
        this.navigation = navigation;
        // The picker's options are copied from TransactionSubTypes.All. ApplyPendingSubType
        // accepts a requested subtype only if it appears in this collection.
        SubTypes = new ObservableCollection<string>(TransactionSubTypes.All);
        SalesItems = new ObservableCollection<SalesBillSummary>();
        ServiceTransactionItems = new ObservableCollection<ServiceTransactionReportRow>();
        CancelledServiceItems = new ObservableCollection<ServiceTransactionReportRow>();
        ServiceTaxItems = new ObservableCollection<ServiceTransactionTaxReportRow>();
        ServiceDeliveryItems = new ObservableCollection<ServiceDeliveryReportRow>();
        CancelledItems = new ObservableCollection<CancelledSaleReportRow>();
        CancelledPurchaseItems = new ObservableCollection<CancelledPurchaseReportRow>();
        DiscountItems = new ObservableCollection<DiscountSaleReportRow>();
        MiscItems = new ObservableCollection<MiscTransactionListItem>();
        // CanExecute is false while IsBusy is set. The IsBusy setter calls ChangeCanExecute so the
        // refresh button re-enables once the load ends.
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
        // The commands below accept only non-null rows. Each handler then also ignores a row whose
        // ID is blank.
        OpenBillCommand = new Command<SalesBillSummary>(OpenBill, bill => bill != null);
        OpenCancelledBillCommand = new Command<CancelledSaleReportRow>(OpenCancelledBill, row => row != null);
        OpenCancelledPurchaseCommand = new Command<CancelledPurchaseReportRow>(OpenCancelledPurchase, row => row != null);
        OpenServiceTransactionCommand = new Command<ServiceTransactionReportRow>(OpenServiceTransaction, row => row != null);
        // Tax lines and delivery rows have no screen of their own, so both open the parent service
        // transaction through its TransactionId.
        OpenServiceTaxLineCommand = new Command<ServiceTransactionTaxReportRow>(
            row => OpenServiceTransactionById(row?.TransactionId),
            row => row != null);
        OpenServiceDeliveryCommand = new Command<ServiceDeliveryReportRow>(
            row => OpenServiceTransactionById(row?.TransactionId),
            row => row != null);
    }

    public ObservableCollection<string> SubTypes { get; }
    public ObservableCollection<SalesBillSummary> SalesItems { get; }
    public ObservableCollection<ServiceTransactionReportRow> ServiceTransactionItems { get; }
    public ObservableCollection<ServiceTransactionReportRow> CancelledServiceItems { get; }
    public ObservableCollection<ServiceTransactionTaxReportRow> ServiceTaxItems { get; }
    public ObservableCollection<ServiceDeliveryReportRow> ServiceDeliveryItems { get; }
    public ObservableCollection<CancelledSaleReportRow> CancelledItems { get; }
    public ObservableCollection<CancelledPurchaseReportRow> CancelledPurchaseItems { get; }
    public ObservableCollection<DiscountSaleReportRow> DiscountItems { get; }
    public ObservableCollection<MiscTransactionListItem> MiscItems { get; }

    /// <summary>
    /// The exported report is titled with the subtype name itself, such as "Cancelled Sales".
    /// </summary>
    public override string ReportTitle => SelectedSubType;
    public override string ReportSubtitle => BuildReportSubtitle();
    /// <summary>
    /// Export is allowed only when the selected subtype's own collection has rows. Rows left over
    /// in another subtype's collection do not count, because each term pairs a Show flag with its
    /// matching Has flag.
    /// </summary>
    public override bool CanExportReport
        => (ShowSalesList && HasSalesItems)
            || (ShowServiceTransactionList && HasServiceTransactionItems)
            || (ShowCancelledServiceTransactions && HasCancelledServiceItems)
            || (ShowServiceTaxReport && HasServiceTaxItems)
            || (ShowServicesToBeDelivered && HasServiceDeliveryItems)
            || (ShowCancelledSales && HasCancelledItems)
            || (ShowCancelledPurchases && HasCancelledPurchaseItems)
            || (ShowDiscountSales && HasDiscountItems)
            || (ShowMiscIncomeExpense && HasMiscItems);

    /// <summary>
    /// Each change of subtype updates the description and hint, refreshes every derived flag and
    /// the heading, and then reloads.
    /// </summary>
    public string SelectedSubType
    {
        get => selectedSubType;
        set
        {
            // Blank values are ignored, which keeps a picker that briefly reports null or empty
            // from wiping the current subtype.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Set returns false when the value is unchanged, so picking the same subtype again
            // neither refreshes nor reloads.
            if (!Set(ref selectedSubType, value))
            {
                return;
            }

            Description = TransactionSubTypes.GetDescription(value);
            PhaseHint = TransactionSubTypes.GetPhaseHint(value);
            NotifySubTypeUiChanged();
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            // The task is not awaited, so the setter returns at once. If a load is already
            // running, LoadCoreAsync returns immediately and this call does nothing further.
            LoadAsync();
        }
    }

    public DateTime StartDate
    {
        get => startDate;
        set
        {
            if (!Set(ref startDate, value))
            {
                return;
            }

            NotifyReportHeadingChanged();
            // UsesDateRange is always true, so in practice only the isLoading check decides
            // whether the date change starts a reload. A date set during a load is stored but does
            // not start one.
            if (!isLoading && UsesDateRange)
            {
                LoadAsync();
            }
        }
    }

    public DateTime EndDate
    {
        get => endDate;
        set
        {
            if (!Set(ref endDate, value))
            {
                return;
            }

            NotifyReportHeadingChanged();
            // Same rule as StartDate: the heading is always refreshed, but a reload starts only
            // when no load is running.
            if (!isLoading && UsesDateRange)
            {
                LoadAsync();
            }
        }
    }

    /// <summary>
    /// Public entry point that is used by the refresh command and the setters. All the work and the
    /// overlap guard live in LoadCoreAsync.
    /// </summary>
    public Task LoadAsync() => LoadCoreAsync();

    /// <summary>
    /// Applies a subtype requested elsewhere in the app through appState. Setting SelectedSubType
    /// runs its setter, so a different subtype triggers a reload. A pending value equal to the
    /// current subtype does nothing, and a name not in SubTypes is dropped.
    /// </summary>
    public void ApplyPendingSubType()
    {
        if (!appState.TryTakePendingTransactionSubType(out string pending))
        {
            return;
        }

        if (SubTypes.Contains(pending))
        {
            SelectedSubType = pending;
        }
    }

    /// <summary>
    /// Re-raises the picker's item source and selection and all derived flags without changing any
    /// value, so a picker that lost its bindings redraws from the current state.
    /// </summary>
    public void RefreshSubTypePickerBindings()
    {
        OnPropertyChanged(nameof(SubTypes));
        OnPropertyChanged(nameof(SelectedSubType));
        NotifySubTypeUiChanged();
    }

    /// <summary>
    /// Returns null when there is nothing to export. Otherwise it returns a document with one table
    /// for the selected subtype. The branches are checked in a fixed order and each returns at
    /// once.
    /// </summary>
    protected override ReportDocument BuildReportDocument()
    {
        if (!CanExportReport)
        {
            return null;
        }

        // The shell holds the shop header fields and the title and subtitle. Every branch copies
        // those eight fields into a new document and adds its own table.
        ReportDocument shell = CreateBaseDocument(ReportTitle, ReportSubtitle);

        if (ShowSalesList)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        // The customer column falls back to the customer ID when the name is
                        // blank. Status reads "Cancelled" or "Active" from IsCancelled.
                        Title = "Sales invoices",
                        Headers = ["Invoice", "Date", "Customer", "Total", "Status"],
                        Rows = SalesItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.SalesId,
                                item.SalesDate,
                                string.IsNullOrWhiteSpace(item.CustomerName) ? item.CustomerId : item.CustomerName,
                                PdfMoney(item.GrandTotal),
                                item.IsCancelled ? "Cancelled" : "Active"
                            })
                            .ToList()
                    }
                ]
            };
        }

        if (ShowServiceTransactionList)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        // Money columns go through PdfMoney. The status column is the row's own
                        // StatusText string.
                        Title = "Service transactions",
                        Headers = ["Transaction", "Date", "Customer", "Gross", "Tax", "Grand total", "Balance", "Status"],
                        Rows = ServiceTransactionItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.TransactionId,
                                item.TransactionDate,
                                string.IsNullOrWhiteSpace(item.CustomerName) ? item.CustomerId : item.CustomerName,
                                PdfMoney(item.GrossAmount),
                                PdfMoney(item.TaxAmount),
                                PdfMoney(item.GrandTotal),
                                PdfMoney(item.Balance),
                                item.StatusText
                            })
                            .ToList()
                    }
                ]
            };
        }

        if (ShowCancelledServiceTransactions)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        // The cancelled list shows the advance instead of tax and balance, because
                        // cancelled rows are exported with grand total and advance only.
                        Title = "Cancelled service transactions",
                        Headers = ["Transaction", "Date", "Customer", "Grand total", "Advance"],
                        Rows = CancelledServiceItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.TransactionId,
                                item.TransactionDate,
                                string.IsNullOrWhiteSpace(item.CustomerName) ? item.CustomerId : item.CustomerName,
                                PdfMoney(item.GrandTotal),
                                PdfMoney(item.Advance)
                            })
                            .ToList()
                    }
                ]
            };
        }

        // The column set depends on GST mode. With the breakdown there are ten columns and the
        // rate column is replaced by CGST, SGST and IGST. Without it there are eight columns with
        // a single tax rate.
        if (ShowServiceTaxReport)
        {
            // Each row below builds exactly as many cells as the header chosen here, because both
            // use the same ShowServiceTaxGstBreakdown test.
            string[] headers = ShowServiceTaxGstBreakdown
                ? ["Service", "Transaction", "Date", "Qty", "Amount", "Tax", "CGST", "SGST", "IGST", "Total"]
                : ["Service", "Transaction", "Date", "Qty", "Amount", "Tax %", "Tax", "Total"];
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        Title = "Service tax lines",
                        Headers = headers,
                        Rows = ServiceTaxItems
                            .Select(item => (IReadOnlyList<string>)(!ShowServiceTaxGstBreakdown
                                ? new[]
                                {
                                    item.ServiceName,
                                    item.TransactionId,
                                    item.TransactionDate,
                                    item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    PdfMoney(item.Amount),
                                    $"{item.TaxRate:0.##}%",
                                    PdfMoney(item.TotalTax),
                                    PdfMoney(item.LineTotal)
                                }
                                : new[]
                                {
                                    item.ServiceName,
                                    item.TransactionId,
                                    item.TransactionDate,
                                    item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    PdfMoney(item.Amount),
                                    PdfMoney(item.TotalTax),
                                    PdfMoney(item.Cgst),
                                    PdfMoney(item.Sgst),
                                    PdfMoney(item.Igst),
                                    PdfMoney(item.LineTotal)
                                }))
                            .ToList()
                    }
                ]
            };
        }

        if (ShowServicesToBeDelivered)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        // Rows lead with the delivery date, matching the "Delivery dates" wording
                        // that BuildReportSubtitle uses for this subtype.
                        Title = "Services to be delivered",
                        Headers = ["Delivery", "Transaction", "Service", "Customer", "Qty", "Amount", "Function"],
                        Rows = ServiceDeliveryItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.DateDelivery,
                                item.TransactionId,
                                item.ServiceName,
                                string.IsNullOrWhiteSpace(item.CustomerName) ? item.CustomerId : item.CustomerName,
                                item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                PdfMoney(item.Amount),
                                $"{item.FunctionDate} {item.FunctionTime}".Trim()
                            })
                            .ToList()
                    }
                ]
            };
        }

        if (ShowCancelledSales)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        // This table shows the customer ID only, with no fallback to a name. The
                        // date column holds the cancellation date.
                        Title = "Cancelled sales",
                        Headers = ["Invoice", "Cancel date", "Customer", "Amount", "Reason"],
                        Rows = CancelledItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.BillNo,
                                item.RollBackDate,
                                item.CustomerId,
                                PdfMoney(item.GrandTotal),
                                item.CancelReason
                            })
                            .ToList()
                    }
                ]
            };
        }

        if (ShowCancelledPurchases)
        {
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        // The amount column holds the amount returned on cancellation, and both
                        // the purchase date and the cancel date are listed.
                        Title = "Cancelled purchases",
                        Headers = ["Purchase", "Purchase date", "Cancel date", "Supplier", "Amount", "Reason", "User"],
                        Rows = CancelledPurchaseItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.PurchaseId,
                                item.PurchaseDate,
                                item.RollBackDate,
                                item.SupplierName,
                                PdfMoney(item.AmountReturned),
                                item.CancelReason,
                                item.UserName
                            })
                            .ToList()
                    }
                ]
            };
        }

        // The table title follows the toggle. For example, IsMiscIncome false gives "Misc
        // expense".
        if (ShowMiscIncomeExpense)
        {
            string transactionType = IsMiscIncome ? "Income" : "Expense";
            return new ReportDocument
            {
                ShopName = shell.ShopName,
                ShopAddress = shell.ShopAddress,
                ShopPhone = shell.ShopPhone,
                ShopLogoData = shell.ShopLogoData,
                ShopTaxLine = shell.ShopTaxLine,
                ShopRegLine = shell.ShopRegLine,
                ReportTitle = shell.ReportTitle,
                Subtitle = shell.Subtitle,
                Tables =
                [
                    new ReportTableSection
                    {
                        Title = "Misc " + transactionType.ToLowerInvariant(),
                        Headers = ["ID", "Date", "Item", "Amount", "Description"],
                        Rows = MiscItems
                            .Select(item => (IReadOnlyList<string>)new[]
                            {
                                item.TransactionId,
                                item.TransactionDate,
                                item.MiscItemName,
                                PdfMoney(item.Amount),
                                item.Description
                            })
                            .ToList()
                    }
                ]
            };
        }

        // This is reached only for the discount subtype. CanExportReport guarantees that some
        // Show/Has pair is true, and every other Show flag has already returned above.
        return new ReportDocument
        {
            ShopName = shell.ShopName,
            ShopAddress = shell.ShopAddress,
            ShopPhone = shell.ShopPhone,
            ShopLogoData = shell.ShopLogoData,
            ShopTaxLine = shell.ShopTaxLine,
            ShopRegLine = shell.ShopRegLine,
            ReportTitle = shell.ReportTitle,
            Subtitle = shell.Subtitle,
            Tables =
            [
                new ReportTableSection
                {
                    Title = "Discount sales",
                    Headers = ["Invoice", "Date", "Customer", "Discount", "Grand total"],
                    Rows = DiscountItems
                        .Select(item => (IReadOnlyList<string>)new[]
                        {
                            item.SalesId,
                            item.SalesDate,
                            item.CustomerName,
                            PdfMoney(item.TotalDiscount),
                            PdfMoney(item.GrandTotal)
                        })
                        .ToList()
                }
            ]
        };
    }

    /// <summary>
    /// Runs one load at a time. It initialises the app and checks the database, loads the date
    /// format from settings on a worker thread, then picks the loader for the selected subtype on
    /// the main thread. The finally block always clears the busy state.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        // A second call while a load runs returns at once without queuing, so only the first
        // caller's load happens.
        if (isLoading)
        {
            return;
        }

        isLoading = true;
        try
        {
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why every later
            // UI or property change is wrapped in InvokeOnMainThreadAsync.
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            // When the database is not ready, the return still passes through finally, so the busy
            // flag and the derived flags are refreshed even though nothing was loaded.
            if (!database.IsReady)
            {
                // The database's own last error is shown when present, otherwise a generic
                // message. Either way the status is flagged as an error.
                await MainThread.InvokeOnMainThreadAsync(() => SetStatus(database.LastError ?? "Database not ready.", true));
                return;
            }

            // IsBusy is raised before the settings read, so the refresh command is disabled and
            // empty-state placeholders are hidden for the whole load.
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = true);
            // The settings file is read on a worker thread, and only the date format is taken from
            // it.
            string fmt = await Task.Run(() => settingsBll.Load(database.PosIniPath).DateFormat).ConfigureAwait(false);
            // The loaders fill ObservableCollections that the UI is bound to, so the format update
            // and the whole loader call run on the main thread. The BLL queries inside them
            // therefore also run there.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                dateFormat = fmt;
                // DatePickerFormat has no setter of its own and just returns dateFormat, so it
                // must be announced by hand whenever dateFormat changes.
                OnPropertyChanged(nameof(DatePickerFormat));
                // Exactly one branch runs, because the Show flags each compare SelectedSubType
                // with a different fixed name. A subtype matching none of them loads nothing.
                if (ShowSalesList)
                {
                    LoadSalesList();
                }
                else if (ShowServiceTransactionList)
                {
                    LoadServiceTransactionList(cancelledOnly: false);
                }
                else if (ShowCancelledServiceTransactions)
                {
                    LoadServiceTransactionList(cancelledOnly: true);
                }
                else if (ShowServiceTaxReport)
                {
                    LoadServiceTaxList();
                }
                else if (ShowServicesToBeDelivered)
                {
                    LoadServiceDeliveryList();
                }
                else if (ShowCancelledSales)
                {
                    LoadCancelledList();
                }
                else if (ShowCancelledPurchases)
                {
                    LoadCancelledPurchasesList();
                }
                else if (ShowDiscountSales)
                {
                    LoadDiscountList();
                }
                else if (ShowMiscIncomeExpense)
                {
                    LoadMiscList();
                }
            });
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() => SetStatus(ex.Message, true));
        }
        finally
        {
            // isLoading is cleared before the final UI update. Once that update runs, date changes
            // can trigger loads again.
            isLoading = false;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;
                // Has* and *EmptyState depend on the collection counts that the loader just
                // changed, so all derived flags and export availability are re-announced here.
                NotifySubTypeUiChanged();
                NotifyExportStateChanged();
            });
        }
    }

    /// <summary>
    /// Each loader follows the same pattern: clear its collection, query the BLL for the current
    /// range and format, capped at appState.ListDisplayLimit, then add the rows one by one and set
    /// the status from the count and the error.
    /// </summary>
    private void LoadSalesList()
    {
        SalesItems.Clear();
        // The date format is passed along with the dates, so the BLL can match dates stored as
        // text in that format.
        IReadOnlyList<SalesBillSummary> items = billingBll.ListSalesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out string error);

        foreach (SalesBillSummary item in items)
        {
            SalesItems.Add(item);
        }

        SetLoadStatus(items.Count, error, "sale");
    }

    /// <summary>
    /// Serves both the service transaction list and the cancelled service list. cancelledOnly picks
    /// the target collection and the status noun, and it is also passed to the BLL as the filter.
    /// </summary>
    private void LoadServiceTransactionList(bool cancelledOnly)
    {
        if (cancelledOnly)
        {
            CancelledServiceItems.Clear();
        }
        else
        {
            ServiceTransactionItems.Clear();
        }

        IReadOnlyList<ServiceTransactionReportRow> items = reportsBll.ListServiceTransactionsByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            cancelledOnly,
            appState.ListDisplayLimit,
            out string error);

        if (cancelledOnly)
        {
            foreach (ServiceTransactionReportRow item in items)
            {
                CancelledServiceItems.Add(item);
            }

            SetLoadStatus(items.Count, error, "cancelled service transaction");
        }
        else
        {
            foreach (ServiceTransactionReportRow item in items)
            {
                ServiceTransactionItems.Add(item);
            }

            SetLoadStatus(items.Count, error, "service transaction");
        }
    }

    private void LoadServiceTaxList()
    {
        ServiceTaxItems.Clear();
        // GST mode is passed so the BLL can fill the CGST, SGST and IGST split that the GST table
        // shows.
        IReadOnlyList<ServiceTransactionTaxReportRow> items = reportsBll.ListServiceTaxLinesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.IsGstMode,
            appState.ListDisplayLimit,
            out string error);

        foreach (ServiceTransactionTaxReportRow item in items)
        {
            ServiceTaxItems.Add(item);
        }

        // The count and the two totals are computed from ServiceTaxItems and have no backing
        // fields, so they are announced after every refill.
        OnPropertyChanged(nameof(ServiceTaxLineCount));
        OnPropertyChanged(nameof(ServiceTaxTotalText));
        OnPropertyChanged(nameof(ServiceTaxAmountText));
        SetLoadStatus(items.Count, error, "service tax line");
    }

    private void LoadServiceDeliveryList()
    {
        ServiceDeliveryItems.Clear();
        IReadOnlyList<ServiceDeliveryReportRow> items = reportsBll.ListServicesToBeDeliveredByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out string error);

        foreach (ServiceDeliveryReportRow item in items)
        {
            ServiceDeliveryItems.Add(item);
        }

        SetLoadStatus(items.Count, error, "service delivery");
    }

    private void LoadCancelledList()
    {
        CancelledItems.Clear();
        IReadOnlyList<CancelledSaleReportRow> items = reportsBll.ListCancelledSalesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out string error);

        foreach (CancelledSaleReportRow item in items)
        {
            CancelledItems.Add(item);
        }

        SetLoadStatus(items.Count, error, "cancelled bill");
    }

    private void LoadCancelledPurchasesList()
    {
        CancelledPurchaseItems.Clear();
        IReadOnlyList<CancelledPurchaseReportRow> items = reportsBll.ListCancelledPurchasesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out string error);

        foreach (CancelledPurchaseReportRow item in items)
        {
            CancelledPurchaseItems.Add(item);
        }

        SetLoadStatus(items.Count, error, "cancelled purchase");
    }

    private void LoadDiscountList()
    {
        DiscountItems.Clear();
        IReadOnlyList<DiscountSaleReportRow> items = reportsBll.ListDiscountSalesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out string error);

        foreach (DiscountSaleReportRow item in items)
        {
            DiscountItems.Add(item);
        }

        SetLoadStatus(items.Count, error, "discount sale");
    }

    private void LoadMiscList()
    {
        MiscItems.Clear();
        // The toggle becomes the transaction type string. This call takes its arguments in a
        // different order from the report loaders: type first, then the dates, then the limit
        // before the format.
        string transactionType = IsMiscIncome ? "Income" : "Expense";
        IReadOnlyList<MiscTransactionListItem> items = miscTransactionBll.SearchTransactions(
            transactionType,
            StartDate,
            EndDate,
            appState.ListDisplayLimit,
            dateFormat,
            out string error);

        foreach (MiscTransactionListItem item in items)
        {
            MiscItems.Add(item);
        }

        // The total and the summary line are sums over MiscItems, so they are re-announced after
        // the refill. ShowMiscSummary also changes when the list goes from empty to non-empty.
        OnPropertyChanged(nameof(MiscTotalText));
        OnPropertyChanged(nameof(MiscSummaryText));
        OnPropertyChanged(nameof(ShowMiscSummary));
        // The noun becomes, for example, "misc income transaction", which gives "3 misc income
        // transaction(s) loaded." or "No misc income transactions found between ...".
        SetLoadStatus(items.Count, error, "misc " + transactionType.ToLowerInvariant() + " transaction");
    }

    /// <summary>
    /// A non-blank error takes priority and is shown as an error even if rows came back. Otherwise
    /// zero rows give a "No ...s found between" message using the formatted range, and any other
    /// count gives "N noun(s) loaded.", which is not flagged as an error.
    /// </summary>
    private void SetLoadStatus(int count, string error, string noun)
    {
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            return;
        }

        SetStatus(
            count == 0
                ? $"No {noun}s found between {FormatDate(StartDate)} and {FormatDate(EndDate)}."
                : $"{count} {noun}(s) loaded.",
            false);
    }

    /// <summary>
    /// Sales and cancelled sales both open in the billing screen's "Cancel Sales" mode, keyed by
    /// the invoice number.
    /// </summary>
    private void OpenBill(SalesBillSummary bill)
    {
        OpenBillById(bill?.SalesId);
    }

    private void OpenCancelledBill(CancelledSaleReportRow row)
    {
        OpenBillById(row?.BillNo);
    }

    /// <summary>
    /// A cancelled purchase is opened in the billing screen's "Cancel Purchase" mode by storing its
    /// purchase ID as a pending search in appState before navigating.
    /// </summary>
    private void OpenCancelledPurchase(CancelledPurchaseReportRow row)
    {
        if (string.IsNullOrWhiteSpace(row?.PurchaseId))
        {
            return;
        }

        appState.SetPendingBillingSearch("Cancel Purchase", row.PurchaseId);
        // The route comparison ignores case. The result tells NavigateTo whether Billing is
        // already the current route.
        bool alreadyOnBilling = string.Equals(navigation.CurrentRoute, "Billing", StringComparison.OrdinalIgnoreCase);
        navigation.NavigateTo("Billing", alreadyOnBilling);
    }

    private void OpenServiceTransaction(ServiceTransactionReportRow row)
    {
        OpenServiceTransactionById(row?.TransactionId);
    }

    /// <summary>
    /// Shared by the service transaction, tax line and delivery commands. A blank ID is ignored,
    /// and any other ID is stored as a pending search for the service transaction checkout mode
    /// before Billing is opened.
    /// </summary>
    private void OpenServiceTransactionById(string transactionId)
    {
        if (string.IsNullOrWhiteSpace(transactionId))
        {
            return;
        }

        appState.SetPendingBillingSearch("POS Service Transaction | Checkout", transactionId);
        bool alreadyOnBilling = string.Equals(navigation.CurrentRoute, "Billing", StringComparison.OrdinalIgnoreCase);
        navigation.NavigateTo("Billing", alreadyOnBilling);
    }

    /// <summary>
    /// The pending search is stored before navigating, so the billing screen already has the mode
    /// and ID waiting when it opens or is re-shown.
    /// </summary>
    private void OpenBillById(string salesId)
    {
        if (string.IsNullOrWhiteSpace(salesId))
        {
            return;
        }

        appState.SetPendingBillingSearch("Cancel Sales", salesId);
        bool alreadyOnBilling = string.Equals(navigation.CurrentRoute, "Billing", StringComparison.OrdinalIgnoreCase);
        navigation.NavigateTo("Billing", alreadyOnBilling);
    }

    public ICommand RefreshCommand { get; }
    public ICommand OpenBillCommand { get; }
    public ICommand OpenCancelledBillCommand { get; }
    public ICommand OpenCancelledPurchaseCommand { get; }
    public ICommand OpenServiceTransactionCommand { get; }
    public ICommand OpenServiceTaxLineCommand { get; }
    public ICommand OpenServiceDeliveryCommand { get; }

    /// <summary>
    /// Every flag announced here is computed from SelectedSubType, IsBusy, the collection counts or
    /// appState, and none has a backing field that would announce itself. Call this after any
    /// change to those inputs.
    /// </summary>
    private void NotifySubTypeUiChanged()
    {
        OnPropertyChanged(nameof(ShowSalesList));
        OnPropertyChanged(nameof(ShowServiceTransactionList));
        OnPropertyChanged(nameof(ShowCancelledServiceTransactions));
        OnPropertyChanged(nameof(ShowServiceTaxReport));
        OnPropertyChanged(nameof(ShowServicesToBeDelivered));
        OnPropertyChanged(nameof(ShowCancelledSales));
        OnPropertyChanged(nameof(ShowCancelledPurchases));
        OnPropertyChanged(nameof(ShowDiscountSales));
        OnPropertyChanged(nameof(ShowMiscIncomeExpense));
        OnPropertyChanged(nameof(UsesDateRange));
        OnPropertyChanged(nameof(UsesTransactionDateRange));
        OnPropertyChanged(nameof(UsesDeliveryDateRange));
        OnPropertyChanged(nameof(ShowServiceTaxGstBreakdown));
        OnPropertyChanged(nameof(HasSalesItems));
        OnPropertyChanged(nameof(HasServiceTransactionItems));
        OnPropertyChanged(nameof(HasCancelledServiceItems));
        OnPropertyChanged(nameof(HasServiceTaxItems));
        OnPropertyChanged(nameof(HasServiceDeliveryItems));
        OnPropertyChanged(nameof(HasCancelledItems));
        OnPropertyChanged(nameof(HasCancelledPurchaseItems));
        OnPropertyChanged(nameof(HasDiscountItems));
        OnPropertyChanged(nameof(HasMiscItems));
        OnPropertyChanged(nameof(ShowSalesEmptyState));
        OnPropertyChanged(nameof(ShowServiceTransactionEmptyState));
        OnPropertyChanged(nameof(ShowCancelledServiceEmptyState));
        OnPropertyChanged(nameof(ShowServiceTaxEmptyState));
        OnPropertyChanged(nameof(ShowServiceDeliveryEmptyState));
        OnPropertyChanged(nameof(ShowCancelledEmptyState));
        OnPropertyChanged(nameof(ShowCancelledPurchasesEmptyState));
        OnPropertyChanged(nameof(ShowDiscountEmptyState));
        OnPropertyChanged(nameof(ShowMiscEmptyState));
        OnPropertyChanged(nameof(ShowOpenBillHint));
        OnPropertyChanged(nameof(ShowOpenCancelledPurchaseHint));
        OnPropertyChanged(nameof(ShowOpenServiceTransactionHint));
    }

    /// <summary>
    /// The invariant culture makes the output follow the format string exactly. For example,
    /// "dd/MM/yyyy" always gives two-digit day and month separated by slashes, whatever the device
    /// locale.
    /// </summary>
    private string FormatDate(DateTime date) => date.ToString(dateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The plain range is "start - end". Delivery reports prefix it with "Delivery dates · ", and
    /// the misc report prefixes it with "Income · " or "Expense · " according to the toggle.
    /// </summary>
    private string BuildReportSubtitle()
    {
        string range = $"{FormatDate(StartDate)} - {FormatDate(EndDate)}";
        if (ShowServicesToBeDelivered)
        {
            return "Delivery dates · " + range;
        }

        if (ShowMiscIncomeExpense)
        {
            return (IsMiscIncome ? "Income" : "Expense") + " · " + range;
        }

        return range;
    }
    /// <summary>
    /// The setter is private. Only the SelectedSubType setter changes it, using
    /// TransactionSubTypes.GetDescription.
    /// </summary>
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
    /// Each Show flag is an exact, case-sensitive match against one subtype name, so at most one of
    /// these nine is true at a time.
    /// </summary>
    public bool ShowSalesList => string.Equals(SelectedSubType, "Sales List", StringComparison.Ordinal);
    public bool ShowServiceTransactionList => string.Equals(SelectedSubType, "Service Transaction List", StringComparison.Ordinal);
    public bool ShowCancelledServiceTransactions => string.Equals(SelectedSubType, "Cancelled Service Transactions", StringComparison.Ordinal);
    public bool ShowServiceTaxReport => string.Equals(SelectedSubType, "Service Tax Report", StringComparison.Ordinal);
    public bool ShowServicesToBeDelivered => string.Equals(SelectedSubType, "Services to be Delivered", StringComparison.Ordinal);
    public bool ShowCancelledSales => string.Equals(SelectedSubType, "Cancelled Sales", StringComparison.Ordinal);
    public bool ShowCancelledPurchases => string.Equals(SelectedSubType, "Cancelled Purchases", StringComparison.Ordinal);
    public bool ShowDiscountSales => string.Equals(SelectedSubType, "Discount Sales", StringComparison.Ordinal);
    public bool ShowMiscIncomeExpense => string.Equals(SelectedSubType, "Misc Income | Expense", StringComparison.Ordinal);
    /// <summary>
    /// This is a constant, so the date setters' UsesDateRange check always passes.
    /// </summary>
    public bool UsesDateRange => true;
    /// <summary>
    /// True for every subtype except services to be delivered. UsesDeliveryDateRange covers that
    /// one, so for any of the nine names exactly one of the two is true.
    /// </summary>
    public bool UsesTransactionDateRange =>
        ShowSalesList || ShowServiceTransactionList || ShowCancelledServiceTransactions
            || ShowServiceTaxReport || ShowCancelledSales || ShowCancelledPurchases
            || ShowDiscountSales || ShowMiscIncomeExpense;
    public bool UsesDeliveryDateRange => ShowServicesToBeDelivered;

    /// <summary>
    /// The GST table columns apply only on the tax report and only while appState is in GST mode.
    /// </summary>
    public bool ShowServiceTaxGstBreakdown => ShowServiceTaxReport && appState.IsGstMode;
    /// <summary>
    /// Reflects the format loaded from settings. LoadCoreAsync announces it after replacing
    /// dateFormat.
    /// </summary>
    public string DatePickerFormat => dateFormat;

    /// <summary>
    /// Income and expense share this one flag. A change refreshes the mirrored IsMiscExpense
    /// property, and it refreshes the heading and reloads only while the misc subtype is shown,
    /// because no other report depends on the flag.
    /// </summary>
    public bool IsMiscIncome
    {
        get => isMiscIncome;
        set
        {
            if (!Set(ref isMiscIncome, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsMiscExpense));
            if (ShowMiscIncomeExpense)
            {
                NotifyReportHeadingChanged();
            }

            // Like the date setters, a toggle made during a running load is stored but does not
            // start a reload.
            if (!isLoading && ShowMiscIncomeExpense)
            {
                LoadAsync();
            }
        }
    }

    /// <summary>
    /// Mirror of IsMiscIncome for a second radio button. Setting it true sets IsMiscIncome false,
    /// and that setter then raises both notifications.
    /// </summary>
    public bool IsMiscExpense
    {
        get => !isMiscIncome;
        set => IsMiscIncome = !value;
    }

    public bool HasSalesItems => SalesItems.Count > 0;
    public bool HasServiceTransactionItems => ServiceTransactionItems.Count > 0;
    public bool HasCancelledServiceItems => CancelledServiceItems.Count > 0;
    public bool HasServiceTaxItems => ServiceTaxItems.Count > 0;
    public bool HasServiceDeliveryItems => ServiceDeliveryItems.Count > 0;
    public bool HasCancelledItems => CancelledItems.Count > 0;
    public bool HasCancelledPurchaseItems => CancelledPurchaseItems.Count > 0;
    public bool HasDiscountItems => DiscountItems.Count > 0;
    public bool HasMiscItems => MiscItems.Count > 0;
    /// <summary>
    /// An empty state appears only for the selected subtype, only once loading has finished, and
    /// only when its list is empty. This keeps a "no results" placeholder from flashing during a
    /// load.
    /// </summary>
    public bool ShowSalesEmptyState => ShowSalesList && !IsBusy && !HasSalesItems;
    public bool ShowServiceTransactionEmptyState => ShowServiceTransactionList && !IsBusy && !HasServiceTransactionItems;
    public bool ShowCancelledServiceEmptyState => ShowCancelledServiceTransactions && !IsBusy && !HasCancelledServiceItems;
    public bool ShowServiceTaxEmptyState => ShowServiceTaxReport && !IsBusy && !HasServiceTaxItems;
    public bool ShowServiceDeliveryEmptyState => ShowServicesToBeDelivered && !IsBusy && !HasServiceDeliveryItems;
    public bool ShowCancelledEmptyState => ShowCancelledSales && !IsBusy && !HasCancelledItems;
    public bool ShowCancelledPurchasesEmptyState => ShowCancelledPurchases && !IsBusy && !HasCancelledPurchaseItems;
    public bool ShowDiscountEmptyState => ShowDiscountSales && !IsBusy && !HasDiscountItems;

    /// <summary>
    /// Sums Amount across the loaded misc rows and formats the total with appState's currency
    /// symbol. An empty list sums to zero.
    /// </summary>
    public string MiscTotalText =>
        ReportDisplayHelper.FormatMoney(MiscItems.Sum(item => item.Amount), appState.CurrencySymbol);

    /// <summary>
    /// Combines the row count with the formatted total, for example "2 transaction(s)  ·  Total "
    /// followed by the money text.
    /// </summary>
    public string MiscSummaryText => $"{MiscItems.Count} transaction(s)  ·  Total {MiscTotalText}";
    public bool ShowMiscEmptyState => ShowMiscIncomeExpense && !IsBusy && !HasMiscItems;
    /// <summary>
    /// The summary bar is shown only when the misc report is selected and has at least one row, so
    /// it never shows a zero total.
    /// </summary>
    public bool ShowMiscSummary => ShowMiscIncomeExpense && HasMiscItems;
    public bool ShowOpenBillHint => ShowSalesList || ShowCancelledSales;
    public bool ShowOpenCancelledPurchaseHint => ShowCancelledPurchases;
    /// <summary>
    /// Shown for the four service subtypes, whose row commands open a service transaction.
    /// </summary>
    public bool ShowOpenServiceTransactionHint =>
        ShowServiceTransactionList || ShowCancelledServiceTransactions || ShowServiceTaxReport || ShowServicesToBeDelivered;
    /// <summary>
    /// These three values are announced only by LoadServiceTaxList after it refills the list.
    /// </summary>
    public string ServiceTaxLineCount => ServiceTaxItems.Count.ToString();
    public string ServiceTaxTotalText =>
        ReportDisplayHelper.FormatMoney(ServiceTaxItems.Sum(line => line.LineTotal), appState.CurrencySymbol);

    public string ServiceTaxAmountText =>
        ReportDisplayHelper.FormatMoney(ServiceTaxItems.Sum(line => line.TotalTax), appState.CurrencySymbol);

    /// <summary>
    /// The setter is private and is changed only inside LoadCoreAsync's main-thread blocks. Besides
    /// re-enabling the refresh command, each change re-announces every empty-state flag, because
    /// they all depend on IsBusy.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
            {
                return;
            }

            (RefreshCommand as Command)?.ChangeCanExecute();
            OnPropertyChanged(nameof(ShowSalesEmptyState));
            OnPropertyChanged(nameof(ShowServiceTransactionEmptyState));
            OnPropertyChanged(nameof(ShowCancelledServiceEmptyState));
            OnPropertyChanged(nameof(ShowServiceTaxEmptyState));
            OnPropertyChanged(nameof(ShowServiceDeliveryEmptyState));
            OnPropertyChanged(nameof(ShowCancelledEmptyState));
            OnPropertyChanged(nameof(ShowCancelledPurchasesEmptyState));
            OnPropertyChanged(nameof(ShowDiscountEmptyState));
            OnPropertyChanged(nameof(ShowMiscEmptyState));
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
    /// Derived from StatusMessage with no setter of its own, so SetStatus announces it after each
    /// change.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Status text and its error flag are always set together, so the UI never shows a new message
    /// with the previous message's error styling.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
