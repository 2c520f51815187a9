/*
 * Backs a screen that lists sales bills, quotations, purchase invoices or service transactions,
 * either by date range or by a document-number search, and previews a printable receipt for the
 * one picked. Changing the sub-type, search mode, query or dates starts LoadAsync. LoadAsync
 * initializes the bootstrap service, then on the main thread reads the date format from settings
 * and hands off to one of four list loaders chosen by SelectedSubType. Each loader clears the
 * selection and the list, fills Receipts from the matching BLL, sets a status line and, in
 * bill-number mode, auto-selects an exact match. Selecting an item builds a ReportDocument, which
 * is stored both as currentDocument for the base class's export and as ReceiptDocument for the
 * preview.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Transactions;
using MiveZo.Constants;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controllers;

public sealed class PrintPosReceiptsReportState : ReportStateBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly BillingBLL billingBll;
    private readonly QuotationBLL quotationBll;
    private readonly PurchaseBLL purchaseBll;
    private readonly TransactionsBLL transactionsBll;
    private readonly CustomersBLL customersBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    /// <summary>
    /// False means date-range mode; IsSearchByDateRange, ShowDateRange and ShowBillNoSearch are all
    /// derived from this one flag.
    /// </summary>
    private bool searchByBillNo;
    private bool isBusy;
    /// <summary>
    /// True while a load runs. LoadCoreAsync returns at once when it is set, and the search and
    /// date setters check it before starting a load.
    /// </summary>
    private bool isLoading;
    private bool statusIsError;
    private ReceiptListItem? selectedReceipt;
    /// <summary>
    /// Holds the fetched snapshot for sales, quotations and purchases; it stays null for service
    /// transactions, whose document is built from a transaction draft instead.
    /// </summary>
    private PosReceiptSnapshot? currentReceipt;
    /// <summary>
    /// The document the base class exports through BuildReportDocument; CanExportReport is true
    /// only while it is non-null. It is always assigned together with ReceiptDocument.
    /// </summary>
    private ReportDocument? currentDocument;
    private ReportDocument? receiptDocument;
    private string selectedSubType = "Sales";
    private string description = PrintReceiptSubTypes.GetDescription("Sales");
    private string phaseHint = PrintReceiptSubTypes.GetPhaseHint("Sales");
    /// <summary>
    /// Default until LoadCoreAsync reads the configured format; it is used for the date-range
    /// queries, the date picker and the dates in status messages.
    /// </summary>
    private string dateFormat = "dd/MM/yyyy";
    private DateTime startDate = DateTime.Today;
    private DateTime endDate = DateTime.Today;
    private string billNoQuery = "";
    private string statusMessage = "";
    private string receiptPreview = "";

    public PrintPosReceiptsReportState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        BillingBLL billingBll,
        QuotationBLL quotationBll,
        PurchaseBLL purchaseBll,
        TransactionsBLL transactionsBll,
        CustomersBLL customersBll,
        SettingsBLL settingsBll,
        AppState appState,
        IBillActionService billActions)
        : base(appState, billActions, settingsBll, database)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.billingBll = billingBll;
        this.quotationBll = quotationBll;
        this.purchaseBll = purchaseBll;
        this.transactionsBll = transactionsBll;
        this.customersBll = customersBll;
        this.settingsBll = settingsBll;
        this.appState = appState;

        SubTypes = new ObservableCollection<string>(PrintReceiptSubTypes.All);
        Receipts = new ObservableCollection<ReceiptListItem>();

        // Disabled while IsBusy is true; the IsBusy setter calls ChangeCanExecute so the button
        // state follows each load.
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
        SelectReceiptCommand = new Command<ReceiptListItem>(SelectReceipt, item => item != null);
    }

    public ObservableCollection<string> SubTypes { get; }

    public ObservableCollection<ReceiptListItem> Receipts { get; }

    public override string ReportTitle => SelectedSubType;

    /// <summary>
    /// Empty until a receipt is selected, then shows its number and date, e.g. "S-12  ·
    /// 05/06/2024".
    /// </summary>
    public override string ReportSubtitle =>
        selectedReceipt is null
            ? ""
            : $"{selectedReceipt.DocumentNo}  ·  {selectedReceipt.DocumentDate}";

    public override bool CanExportReport => currentDocument is not null;

    public override bool ShowReportHeader => !HasReceiptPreview;

    public ICommand RefreshCommand { get; }

    public ICommand SelectReceiptCommand { get; }

    public string SelectedSubType
    {
        get => selectedSubType;
        set
        {
            // A blank value leaves the current sub-type in place and starts no load.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // When Set reports no change, nothing below runs, so choosing the same sub-type again
            // does not reload.
            if (!Set(ref selectedSubType, value))
            {
                return;
            }

            Description = PrintReceiptSubTypes.GetDescription(value);
            PhaseHint = PrintReceiptSubTypes.GetPhaseHint(value);
            // The old selection is cleared first so a document of the previous type cannot stay
            // exportable; BillNoLabel is re-raised because it depends on the sub-type.
            ClearSelection();
            OnPropertyChanged(nameof(BillNoLabel));
            NotifyReportHeadingChanged();
            _ = LoadAsync();
        }
    }

    /// <summary>
    /// Raises change notifications for both the item list and the selected value without changing
    /// either, so a bound picker reads them again.
    /// </summary>
    public void RefreshSubTypePickerBindings()
    {
        OnPropertyChanged(nameof(SubTypes));
        OnPropertyChanged(nameof(SelectedSubType));
    }

    public bool IsSearchByBillNo
    {
        get => searchByBillNo;
        set
        {
            if (!Set(ref searchByBillNo, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsSearchByDateRange));
            OnPropertyChanged(nameof(ShowDateRange));
            OnPropertyChanged(nameof(ShowBillNoSearch));

            // A load already in progress is not restarted; outside of one, switching mode reloads
            // the list in the new mode.
            if (!isLoading)
            {
                _ = LoadAsync();
            }
        }
    }

    public bool IsSearchByDateRange
    {
        get => !searchByBillNo;
        set
        {
            // Routes through IsSearchByBillNo so the notifications and the reload happen in one
            // place.
            IsSearchByBillNo = !value;
        }
    }

    public bool ShowDateRange => !searchByBillNo;

    public bool ShowBillNoSearch => searchByBillNo;

    public string BillNoQuery
    {
        get => billNoQuery;
        set
        {
            if (!Set(ref billNoQuery, value))
            {
                return;
            }

            // Query edits reload only in bill-number mode, and each changed value starts a new
            // load; in date-range mode the query is just stored.
            if (!isLoading && searchByBillNo)
            {
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Matched case-insensitively; any other sub-type, including "Sales", gets "Bill No". The label
    /// feeds the search prompt and the number label on sales and quotation receipts.
    /// </summary>
    public string BillNoLabel =>
        string.Equals(SelectedSubType, "Quotation", StringComparison.OrdinalIgnoreCase)
            ? "Quotation No"
            : string.Equals(SelectedSubType, "Service Transaction", StringComparison.OrdinalIgnoreCase)
                ? "Transaction No"
                : string.Equals(SelectedSubType, "Purchase", StringComparison.OrdinalIgnoreCase)
                    ? "Purchase No"
                    : "Bill No";

    public DateTime StartDate
    {
        get => startDate;
        set
        {
            if (!Set(ref startDate, value))
            {
                return;
            }

            // Date changes reload only in date-range mode; in bill-number mode the new date is
            // kept for the next date-range load.
            if (!isLoading && !searchByBillNo)
            {
                _ = LoadAsync();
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

            if (!isLoading && !searchByBillNo)
            {
                _ = LoadAsync();
            }
        }
    }

    public string DatePickerFormat => dateFormat;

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

    public bool HasReceipts => Receipts.Count > 0;

    /// <summary>
    /// Hidden while a load is busy so the empty message does not flash before results arrive.
    /// </summary>
    public bool ShowEmptyState => !IsBusy && !HasReceipts;

    /// <summary>
    /// Shown when there are rows but nothing is previewed yet.
    /// </summary>
    public bool ShowPickHint => HasReceipts && !HasReceiptPreview;

    public ReportDocument? ReceiptDocument
    {
        get => receiptDocument;
        // Raises every flag derived from the preview, since the view binds to those rather than to
        // the document itself.
        private set
        {
            if (!Set(ref receiptDocument, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowGridPreview));
            OnPropertyChanged(nameof(HasReceiptPreview));
            OnPropertyChanged(nameof(ShowReportHeader));
            OnPropertyChanged(nameof(ShowPickHint));
        }
    }

    public bool ShowGridPreview => ReceiptDocument is not null;

    public string ReceiptPreview
    {
        get => receiptPreview;
        private set
        {
            if (!Set(ref receiptPreview, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowTextPreview));
            OnPropertyChanged(nameof(HasReceiptPreview));
            OnPropertyChanged(nameof(ShowReportHeader));
            OnPropertyChanged(nameof(ShowPickHint));
        }
    }

    /// <summary>
    /// Whitespace-only text counts as no text preview.
    /// </summary>
    public bool ShowTextPreview => !string.IsNullOrWhiteSpace(ReceiptPreview);

    public bool HasReceiptPreview => ShowGridPreview || ShowTextPreview;

    public ReceiptListItem? SelectedReceipt
    {
        get => selectedReceipt;
        // Assigning null only stores it; a non-null item that differs from the current one loads
        // its receipt through SelectReceipt.
        set
        {
            if (!Set(ref selectedReceipt, value))
            {
                return;
            }

            if (value != null)
            {
                SelectReceipt(value);
            }
        }
    }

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
            OnPropertyChanged(nameof(ShowEmptyState));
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

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public Task LoadAsync() => LoadCoreAsync();

    /// <summary>
    /// Returns the cached document rather than building a new one; null means there is nothing to
    /// export.
    /// </summary>
    protected override ReportDocument? BuildReportDocument() => currentDocument;

    /// <summary>
    /// Runs the whole load: bootstrap initialization off the UI thread, then list loading on the
    /// main thread. A call made while another load is running returns without doing anything.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        if (isLoading)
        {
            return;
        }

        isLoading = true;

        try
        {
            // ConfigureAwait(false) lets the continuation run off the UI thread, which is why all
            // bound state below is touched inside InvokeOnMainThreadAsync.
            await bootstrap.InitializeAsync().ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // When the database is not ready, isLoading is cleared here because the
                // try/finally below is never entered; IsBusy is never raised in this case.
                if (!database.IsReady)
                {
                    isLoading = false;
                    SetStatus(database.LastError ?? "Database not ready.", true);
                    return;
                }

                IsBusy = true;

                try
                {
                    // Read on every load so a changed date format in settings takes effect on the
                    // next refresh.
                    dateFormat = settingsBll.Load(database.PosIniPath).DateFormat;
                    OnPropertyChanged(nameof(DatePickerFormat));

                    // Checked in this order; any sub-type that is not service, purchase or
                    // quotation falls through to the sales list.
                    if (IsServiceTransaction)
                    {
                        LoadServiceTransactionList();
                        return;
                    }

                    if (IsPurchase)
                    {
                        LoadPurchaseList();
                        return;
                    }

                    if (IsQuotation)
                    {
                        LoadQuotationList();
                        return;
                    }

                    LoadSalesList();
                }
                finally
                {
                    // Runs even when a loader returns early or throws, so the busy and loading
                    // flags are always reset; an exception then surfaces from
                    // InvokeOnMainThreadAsync into the catch below.
                    IsBusy = false;
                    isLoading = false;
                    OnPropertyChanged(nameof(HasReceipts));
                    OnPropertyChanged(nameof(ShowEmptyState));
                    OnPropertyChanged(nameof(ShowPickHint));
                }
            });
        }
        catch (Exception ex)
        {
            // Covers failures from bootstrap initialization and from the loaders; the message is
            // shown as an error status and the list is left as it was.
            isLoading = false;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsBusy = false;
                SetStatus(ex.Message, true);
            });
        }
    }

    private bool IsQuotation =>
        string.Equals(SelectedSubType, "Quotation", StringComparison.OrdinalIgnoreCase);

    private bool IsPurchase =>
        string.Equals(SelectedSubType, "Purchase", StringComparison.OrdinalIgnoreCase);

    private bool IsServiceTransaction =>
        string.Equals(SelectedSubType, "Service Transaction", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The four list loaders share one shape: clear, then either search by trimmed number or list
    /// by date range, capped by ListDisplayLimit, then set status and try an exact match.
    /// </summary>
    private void LoadPurchaseList()
    {
        ClearSelection();
        Receipts.Clear();

        if (searchByBillNo)
        {
            // A blank query issues no search and leaves the list empty, e.g. the prompt "Enter a
            // purchase no to search." for the Purchase sub-type.
            if (string.IsNullOrWhiteSpace(BillNoQuery))
            {
                SetStatus($"Enter a {BillNoLabel.ToLowerInvariant()} to search.", false);
                return;
            }

            // The BLL reports failure through search_error rather than by throwing; it is passed
            // to SetLoadStatus, which shows it in place of the count.
            var bills = purchaseBll.SearchPurchaseBills(
                BillNoQuery.Trim(),
                appState.ListDisplayLimit,
                out var search_error);

            foreach (var purchase in bills)
            {
                Receipts.Add(ReceiptListItem.FromPurchase(purchase));
            }

            SetLoadStatus(Receipts.Count, search_error, "purchase invoice");
            // In date-range mode TryAutoSelectExactBillMatch returns at once, so only the search
            // branch can auto-select.
            TryAutoSelectExactBillMatch();
            return;
        }

        // The date range is passed with the current dateFormat; the result count is capped by
        // ListDisplayLimit.
        var list = purchaseBll.ListPurchasesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out var error);

        foreach (var purchase in list)
        {
            Receipts.Add(ReceiptListItem.FromPurchase(purchase));
        }

        SetLoadStatus(Receipts.Count, error, "purchase invoice");

        TryAutoSelectExactBillMatch();
    }

    private void LoadServiceTransactionList()
    {
        ClearSelection();
        Receipts.Clear();

        if (searchByBillNo)
        {
            if (string.IsNullOrWhiteSpace(BillNoQuery))
            {
                SetStatus($"Enter a {BillNoLabel.ToLowerInvariant()} to search.", false);
                return;
            }

            // Service transactions are searched by the trimmed query and shown under the noun
            // "service transaction receipt".
            var rows = transactionsBll.SearchTransactions(
                BillNoQuery.Trim(),
                appState.ListDisplayLimit,
                out var search_error);

            foreach (var tx in rows)
            {
                Receipts.Add(ReceiptListItem.FromServiceTransaction(tx));
            }

            SetLoadStatus(Receipts.Count, search_error, "service transaction receipt");
            TryAutoSelectExactBillMatch();
            return;
        }

        var list = transactionsBll.ListTransactionsByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out var error);

        foreach (var tx in list)
        {
            Receipts.Add(ReceiptListItem.FromServiceTransaction(tx));
        }

        SetLoadStatus(Receipts.Count, error, "service transaction receipt");

        TryAutoSelectExactBillMatch();
    }

    private void LoadSalesList()
    {
        ClearSelection();
        Receipts.Clear();

        if (searchByBillNo)
        {
            if (string.IsNullOrWhiteSpace(BillNoQuery))
            {
                SetStatus($"Enter a {BillNoLabel.ToLowerInvariant()} to search.", false);
                return;
            }

            // Sales bills use BillingBLL for both search and date-range listing.
            var bills = billingBll.SearchSalesBills(
                BillNoQuery.Trim(),
                appState.ListDisplayLimit,
                out var search_error);

            foreach (var bill in bills)
            {
                Receipts.Add(ReceiptListItem.FromSale(bill));
            }

            SetLoadStatus(Receipts.Count, search_error, "sale receipt");
            TryAutoSelectExactBillMatch();
            return;
        }

        var list = billingBll.ListSalesByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out var error);

        foreach (var bill in list)
        {
            Receipts.Add(ReceiptListItem.FromSale(bill));
        }

        SetLoadStatus(Receipts.Count, error, "sale receipt");

        TryAutoSelectExactBillMatch();
    }

    private void LoadQuotationList()
    {
        ClearSelection();
        Receipts.Clear();

        if (searchByBillNo)
        {
            if (string.IsNullOrWhiteSpace(BillNoQuery))
            {
                SetStatus($"Enter a {BillNoLabel.ToLowerInvariant()} to search.", false);
                return;
            }

            // Number searches for quotations go through ListQuotationsForBrowse with the trimmed
            // query and the display limit.
            var quotations = quotationBll.ListQuotationsForBrowse(
                BillNoQuery.Trim(),
                appState.ListDisplayLimit,
                out var search_error);

            foreach (var quotation in quotations)
            {
                Receipts.Add(ReceiptListItem.FromQuotation(quotation));
            }

            SetLoadStatus(Receipts.Count, search_error, "quotation receipt");
            TryAutoSelectExactBillMatch();
            return;
        }

        var list = quotationBll.ListQuotationsByDateRange(
            StartDate,
            EndDate,
            dateFormat,
            appState.ListDisplayLimit,
            out var error);

        foreach (var quotation in list)
        {
            Receipts.Add(ReceiptListItem.FromQuotation(quotation));
        }

        SetLoadStatus(Receipts.Count, error, "quotation receipt");

        TryAutoSelectExactBillMatch();
    }

    /// <summary>
    /// Writes the field directly instead of the SelectedReceipt property, whose setter would call
    /// this method again; the change is then raised by hand.
    /// </summary>
    private void SelectReceipt(ReceiptListItem item)
    {
        if (item is null)
        {
            return;
        }

        selectedReceipt = item;
        OnPropertyChanged(nameof(SelectedReceipt));

        // Service and purchase items are routed by the current sub-type; every other item is
        // fetched as a quotation or a sale according to its own IsQuotation flag.
        if (IsServiceTransaction)
        {
            LoadServiceReceipt(item);
            return;
        }

        if (IsPurchase)
        {
            LoadPurchaseReceipt(item);
            return;
        }

        // The error variable declared in the first branch is in scope for the whole statement, so
        // the second branch reuses it as its out argument.
        var snapshot = item.IsQuotation
            ? quotationBll.GetQuotationReceipt(item.DocumentNo, out var error)
            : billingBll.GetSalesReceipt(item.DocumentNo, out error);

        // On failure all receipt state is cleared so a stale document from an earlier selection
        // cannot be previewed or exported.
        if (snapshot is null)
        {
            currentReceipt = null;
            currentDocument = null;
            ReceiptDocument = null;
            ReceiptPreview = "";
            SetStatus(error ?? "Unable to load the selected receipt.", true);
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            return;
        }

        currentReceipt = snapshot;
        // The preview and the export share the same document instance.
        currentDocument = BuildReceiptDocument(snapshot);
        ReceiptDocument = currentDocument;
        ReceiptPreview = "";
        SetStatus(
            $"Receipt {snapshot.DocumentNo} ready — use Print, PDF, WhatsApp or Telegram to share.",
            false);

        NotifyReportHeadingChanged();
        NotifyExportStateChanged();
    }

    private void LoadPurchaseReceipt(ReceiptListItem item)
    {
        var snapshot = purchaseBll.GetPurchaseReceipt(item.DocumentNo, out var error);
        if (snapshot is null)
        {
            currentReceipt = null;
            currentDocument = null;
            ReceiptDocument = null;
            ReceiptPreview = "";
            SetStatus(error ?? "Unable to load the selected purchase invoice.", true);
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            return;
        }

        currentReceipt = snapshot;
        // Passes the label explicitly instead of relying on BillNoLabel, so the purchase receipt
        // is labelled "Purchase No" whatever the sub-type.
        currentDocument = BuildReceiptDocument(snapshot, billNoLabel: "Purchase No");
        ReceiptDocument = currentDocument;
        ReceiptPreview = "";
        SetStatus(
            $"Purchase invoice {snapshot.DocumentNo} ready — use Print, PDF, WhatsApp or Telegram to share.",
            false);

        NotifyReportHeadingChanged();
        NotifyExportStateChanged();
    }

    private void LoadServiceReceipt(ReceiptListItem item)
    {
        var draft = transactionsBll.GetTransaction(item.DocumentNo, out var error);
        // A transaction with no lines is treated as a failure; error may then be null and the
        // default message is shown.
        if (draft is null || draft.Lines.Count == 0)
        {
            currentReceipt = null;
            currentDocument = null;
            ReceiptDocument = null;
            ReceiptPreview = "";
            SetStatus(error ?? "Unable to load the selected service transaction receipt.", true);
            NotifyReportHeadingChanged();
            NotifyExportStateChanged();
            return;
        }

        var settings = settingsBll.Load(database.PosIniPath);
        // Customer lookups are skipped for a blank id, and their error outputs are discarded,
        // leaving null for a missing record.
        var customerInfo = string.IsNullOrWhiteSpace(draft.CustomerId)
            ? null
            : customersBll.GetCustomerPosInfo(draft.CustomerId, out _);

        var customer = string.IsNullOrWhiteSpace(draft.CustomerId)
            ? null
            : customersBll.GetCustomer(draft.CustomerId, out _);

        // Fallback order: customer record name, list row name, raw customer id, else "". For
        // example, with no record and a blank row name, the trimmed id is printed.
        var customerName = FirstNonEmpty(customer?.DisplayName, item.CustomerName, draft.CustomerId);

        // No PosReceiptSnapshot exists for a service transaction, so only the document is kept.
        currentReceipt = null;
        currentDocument = ServiceTransactionReportBuilder.Build(
            draft,
            settings,
            appState.BillTaxMode,
            customerInfo,
            customerName,
            customer?.PhoneNo,
            customerInfo?.CustomerState);
        ReceiptDocument = currentDocument;
        ReceiptPreview = "";

        SetStatus(
            $"Receipt {draft.TransactionId} ready — use Print, PDF, WhatsApp or Telegram to share.",
            false);

        NotifyReportHeadingChanged();
        NotifyExportStateChanged();
    }

    /// <summary>
    /// Loads settings on each build and sets the currency symbol on the static CurrencyFormatter,
    /// which the list rows also use when their amounts are read.
    /// </summary>
    private ReportDocument BuildReceiptDocument(
        PosReceiptSnapshot snapshot,
        string? billNoLabel = null)
    {
        var settings = settingsBll.Load(database.PosIniPath);
        CurrencyFormatter.SetSymbol(settings.CurrencySymbol);

        var customerInfo = string.IsNullOrWhiteSpace(snapshot.CustomerId)
            ? null
            : customersBll.GetCustomerPosInfo(snapshot.CustomerId, out _);

        return PosReceiptReportBuilder.Build(
            snapshot,
            settings,
            appState.BillTaxMode,
            customerInfo,
            billNoLabel ?? BillNoLabel,
            ResolveReceiptType(snapshot),
            snapshot.SalesCategoryId,
            settings.GeneralBillFormat,
            settings.VatBillFormat);
    }

    /// <summary>
    /// A receipt type stored on the snapshot wins; a blank one falls back to the current billing
    /// receipt preference.
    /// </summary>
    private static PosReceiptType ResolveReceiptType(PosReceiptSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.ReceiptType))
        {
            return PosReceiptTypeExtensions.FromLabel(snapshot.ReceiptType);
        }

        return BillingReceiptPreferences.GetReceiptType();
    }

    /// <summary>
    /// Only the chosen value is trimmed; if every value is null or whitespace the result is "".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
    }

    /// <summary>
    /// Selects the first row whose number equals the trimmed query, ignoring case, e.g. query "
    /// s-12 " selects row "S-12". Setting the property loads its receipt, and because the loader
    /// cleared the selection first, the setter always sees a change.
    /// </summary>
    private void TryAutoSelectExactBillMatch()
    {
        if (!searchByBillNo)
        {
            return;
        }

        var query = BillNoQuery.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        var exact = Receipts.FirstOrDefault(r =>
            r.DocumentNo.Equals(query, StringComparison.OrdinalIgnoreCase));

        if (exact is not null)
        {
            SelectedReceipt = exact;
        }
    }

    /// <summary>
    /// Fields are reset directly and the dependent flags raised afterwards. ReceiptDocument and
    /// ReceiptPreview go through their setters so their own derived flags are raised as well.
    /// </summary>
    private void ClearSelection()
    {
        selectedReceipt = null;
        currentReceipt = null;
        currentDocument = null;
        ReceiptDocument = null;
        ReceiptPreview = "";
        OnPropertyChanged(nameof(SelectedReceipt));
        OnPropertyChanged(nameof(HasReceiptPreview));
        OnPropertyChanged(nameof(ShowReportHeader));
        NotifyExportStateChanged();
    }

    /// <summary>
    /// An error message takes precedence over the count. Otherwise, for example, count 3 with noun
    /// "sale receipt" gives "3 sale receipt(s) found — tap one to preview and print.".
    /// </summary>
    private void SetLoadStatus(int count, string? error, string noun)
    {
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            return;
        }

        if (count == 0)
        {
            // The empty message names the query in bill-number mode and the date range otherwise.
            var message = searchByBillNo
                ? $"No {noun}s match '{BillNoQuery.Trim()}'."
                : $"No {noun}s found between {FormatDate(StartDate)} and {FormatDate(EndDate)}.";

            SetStatus(message, false);
            return;
        }

        SetStatus($"{count} {noun}(s) found — tap one to preview and print.", false);
    }

    /// <summary>
    /// Invariant culture keeps the output tied to dateFormat alone, independent of the device
    /// locale.
    /// </summary>
    private string FormatDate(DateTime date) =>
        date.ToString(dateFormat, CultureInfo.InvariantCulture);

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatusMessage is derived from StatusMessage, so its change is raised explicitly.
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}

/// <summary>
/// One list row built from any of the four source summaries. DocumentNo is the key sent back to the
/// BLL when a row is selected, and IsQuotation picks the quotation fetch in SelectReceipt.
/// </summary>
public sealed class ReceiptListItem
{
    public string DocumentNo { get; init; } = "";

    public string DocumentDate { get; init; } = "";

    public bool IsQuotation { get; init; }

    /// <summary>
    /// Filled only from service transactions and from purchases, where it holds the supplier name;
    /// it stays empty for sales and quotations.
    /// </summary>
    public string CustomerName { get; init; } = "";

    public string DisplayLine { get; init; } = "";

    public string DetailLine { get; init; } = "";

    public double GrandTotal { get; init; }

    /// <summary>
    /// Formatted each time it is read, so it follows whatever currency symbol was last set on
    /// CurrencyFormatter.
    /// </summary>
    public string AmountText => CurrencyFormatter.Format(GrandTotal);

    public string PickerLabel =>
        $"{DocumentNo}  ·  {DocumentDate}  ·  {CurrencyFormatter.Format(GrandTotal)}";

    public static ReceiptListItem FromSale(MiveZo.DS.Entities.SalesBillSummary bill) =>
        new()
        {
            DocumentNo = bill.SalesId,
            DocumentDate = bill.SalesDate,
            IsQuotation = false,
            DisplayLine = bill.FindDisplayLine,
            DetailLine = bill.FindDetailLine,
            GrandTotal = bill.GrandTotal
        };

    public static ReceiptListItem FromQuotation(MiveZo.DS.Entities.QuotationSummary quotation) =>
        new()
        {
            DocumentNo = quotation.QuotationId,
            DocumentDate = quotation.SalesDate,
            IsQuotation = true,
            DisplayLine = quotation.FindDisplayLine,
            DetailLine = quotation.FindDetailLine,
            GrandTotal = quotation.GrandTotal
        };

    /// <summary>
    /// The detail line is composed here from the status text and the formatted balance, e.g. "Paid
    /// ·  Balance 0.00" in whatever format CurrencyFormatter produces.
    /// </summary>
    public static ReceiptListItem FromServiceTransaction(ServiceTransactionSummary transaction) =>
        new()
        {
            DocumentNo = transaction.TransactionId,
            DocumentDate = transaction.TransactionDate,
            IsQuotation = false,
            CustomerName = transaction.CustomerName,
            DisplayLine = transaction.ListLine,
            DetailLine = $"{transaction.StatusText}  ·  Balance {CurrencyFormatter.Format(transaction.Balance)}",
            GrandTotal = transaction.GrandTotal
        };

    /// <summary>
    /// The supplier name is stored in CustomerName so purchase rows can share the same list
    /// template.
    /// </summary>
    public static ReceiptListItem FromPurchase(PurchaseBillSummary purchase) =>
        new()
        {
            DocumentNo = purchase.PurchaseId,
            DocumentDate = purchase.PurchaseDate,
            IsQuotation = false,
            CustomerName = purchase.SupplierName,
            DisplayLine = purchase.FindDisplayLine,
            DetailLine = purchase.FindDetailLine,
            GrandTotal = purchase.GrandTotal
        };
}
