/*
 * Holds the state behind a billing screen: the bill's lines, the selected customer, the invoice
 * header fields, the tax totals and the commands the page binds to. Derived classes decide how a
 * document is saved and how a new one starts. Items arrive through search, barcode scan or a
 * picked product, and the business-layer classes turn each one into an InvoiceItem line. Line and
 * collection change events feed RecalculateTotals, which sets every total and raises notifications
 * for the display properties that depend on them. AppState change events drive settings, customer,
 * inventory and tax-mode refreshes once EnsureBillingReadyAsync has run, and the receipt draft
 * built at save time is kept so print, PDF, WhatsApp and UPI actions still work on the cleared
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Base for billing-style screens. A subclass supplies saving, starting a new document and the
/// ready message, and may override the virtual visibility and amount-paid members to show hold,
/// edit, amount-paid and cess options.
/// </summary>
public abstract class BillingCheckoutStateBase : NotifyBase
{
    protected readonly AppState appState;
    protected readonly BillingBLL billingBll;
    protected readonly ProductsBLL productsBll;
    protected readonly PosTaxBLL posTaxBll;
    protected readonly CustomersBLL customersBll;
    protected readonly SettingsBLL settingsBll;
    protected readonly IAppBootstrapService bootstrap;
    protected readonly IDatabaseService database;
    protected readonly INavigationService navigation;
    private readonly IBillActionService billActions;
    private readonly IBarcodeScanService barcodeScanService;

    /// <summary>
    /// Set by the first EnsureBillingReadyAsync call. Until then the AppState revision events are
    /// ignored, so no database reloads run before the screen has loaded.
    /// </summary>
    private bool billingInitialized;
    private Customer? selectedCustomer;
    private decimal subTotal;
    private decimal taxTotal;
    private decimal grandTotal;
    private decimal discountTotal;
    private bool statusIsError;
    private bool isBusy;
    private bool showProductFindResults;
    private bool customerDetailsExpanded;
    private bool invoiceInfoExpanded;
    private bool gstBreakdownExpanded;
    private decimal cessTotal;
    private decimal handlingChargesTotal;
    /// <summary>
    /// Receipt captured at the moment of the last save. It stays set after the screen clears, so
    /// post-save actions can still print or share that bill, and it is dropped when the first line
    /// of a new bill is added or the bill is cancelled.
    /// </summary>
    private BillReceiptDraft? lastSavedReceipt;

    /// <summary>
    /// Product and customer searches each get their own debouncer, so typing in one box does not
    /// affect work queued for the other.
    /// </summary>
    private readonly SearchDebouncer productSearchDebouncer = new SearchDebouncer();
    private readonly SearchDebouncer customerSearchDebouncer = new SearchDebouncer();
    private string invoiceNo = "";
    private DateTime invoiceDate = DateTime.Today;
    private string salesPerson = "Admin";
    private string paymentType = "Cash";
    private string barcodeOrSearchText = "";
    private string customerSearchText = "";
    private string statusMessage = "";
    private string receiptType = "Basic Receipt";
    private bool showDetailedTaxInfo = true;
    private bool includeCess = true;
    private string handlingChargesText = "0";
    /// <summary>
    /// Protected so derived screens can read or reset the raw text directly; ResetAmountPaid writes
    /// the field without going through the virtual setter.
    /// </summary>
    protected string amountPaidText = "";
    protected string documentPrefix = "";
    protected string defaultCounter = "Counter1";
    protected string dateFormat = "dd/MM/yyyy";
    protected string shopState = "";
    /// <summary>
    /// Trimmed state of the selected customer, or empty when there is none. Together with shopState
    /// it decides IsInsideStateSupply in GST mode.
    /// </summary>
    private string customerState = "";
    /// <summary>
    /// Cached unfiltered customer list from the last ReloadCustomers. It is shown when the customer
    /// search box is empty and checked first in SelectCustomerById.
    /// </summary>
    private List<Customer> allCustomers = new List<Customer>();

    /// <summary>
    /// Invoked by SaveCommand, which is enabled only while CanSaveBill holds.
    /// </summary>
    protected abstract void SaveCurrentDocument();

    /// <summary>
    /// Called after settings load, after a save, on cancel and on settings refresh when
    /// CanRefreshDocumentNumberFromSettings allows it.
    /// </summary>
    protected abstract void BeginNewDocument();

    protected abstract string ReadyStatusMessage { get; }

    protected BillingCheckoutStateBase(
        AppState appState,
        BillingBLL billingBll,
        ProductsBLL productsBll,
        PosTaxBLL posTaxBll,
        CustomersBLL customersBll,
        SettingsBLL settingsBll,
        IAppBootstrapService bootstrap,
        IDatabaseService database,
        INavigationService navigation,
        IBillActionService billActions,
        IBarcodeScanService barcodeScanService)
    {
        this.appState = appState;
        this.billingBll = billingBll;
        this.productsBll = productsBll;
        this.posTaxBll = posTaxBll;
        this.customersBll = customersBll;
        this.settingsBll = settingsBll;
        this.bootstrap = bootstrap;
        this.database = database;
        this.navigation = navigation;
        this.billActions = billActions;
        this.barcodeScanService = barcodeScanService;

        Customers = new ObservableCollection<Customer>();
        InvoiceItems = new ObservableCollection<InvoiceItem>();
        PaymentTypes = new ObservableCollection<string>();
        ProductSearchResults = new ObservableCollection<ProductListItem>();

        // One handler routes every AppState change. The revision events are skipped until billing
        // has been initialised, while the tax-mode, list-limit, discount, handling-charge and
        // currency events are handled at any time.
        this.appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "SettingsRevision")
            {
                if (billingInitialized)
                    RefreshFromSettings();
                return;
            }

            if (e.PropertyName == "CustomersRevision")
            {
                if (billingInitialized)
                    ReloadCustomers();
                return;
            }

            if (e.PropertyName == "InventoryRevision")
            {
                if (billingInitialized)
                    RefreshInventoryCatalog();
                return;
            }

            // A tax-mode switch changes every tax label and visibility flag, and may change each
            // line's tax percent, so the percents are re-resolved before the totals are
            // recomputed.
            if (e.PropertyName is "BillTaxMode" or "IsGstMode")
            {
                OnPropertyChanged(nameof(BillTaxMode));
                OnPropertyChanged(nameof(BillTaxModeLabel));
                OnPropertyChanged(nameof(ShowGstBreakdown));
                OnPropertyChanged(nameof(ShowVatTax));
                OnPropertyChanged(nameof(ShowGeneralTax));
                OnPropertyChanged(nameof(TaxSummaryLabel));
                OnPropertyChanged(nameof(IsInsideStateSupply));
                OnPropertyChanged(nameof(ShowDetailedTaxInfoOption));
                OnPropertyChanged(nameof(ShowIncludeCessOption));
                OnPropertyChanged(nameof(ShowCessAmount));
                ApplyGstLineTaxPercents();
                RecalculateTotals();
            }

            if (e.PropertyName == "ListDisplayLimit")
                ReloadCustomers();
            if (e.PropertyName == "AllowDiscount")
                OnAllowDiscountChanged();
            if (e.PropertyName == "AllowHandlingCharge")
                OnAllowHandlingChargeChanged();
            if (e.PropertyName == "CurrencySymbol")
                RecalculateTotals();
        };

        // Adding, removing or clearing lines recomputes the totals through this handler. Edits
        // inside an existing line come through OnInvoiceItemPropertyChanged instead.
        InvoiceItems.CollectionChanged += (_, _) => RecalculateTotals();
        RecalculateTotals();

        // The CanExecute lambdas read IsBusy and CanSaveBill when they are evaluated, so
        // RefreshCommands must call ChangeCanExecute whenever those values change.
        AddItemCommand = new Command(AddItem, () => !IsBusy);
        RemoveItemCommand = new Command<InvoiceItem>(RemoveItem);
        SelectCustomerCommand = new Command<Customer>(SelectCustomer);
        ClearCustomerCommand = new Command(ClearCustomer);
        AddCustomerCommand = new Command(AddCustomer, () => !IsBusy);
        PickProductCommand = new Command<ProductListItem>(PickProduct);
        ToggleCustomerDetailsCommand = new Command(() => CustomerDetailsExpanded = !CustomerDetailsExpanded);
        ToggleInvoiceInfoCommand = new Command(() => InvoiceInfoExpanded = !InvoiceInfoExpanded);
        ToggleGstBreakdownCommand = new Command(() => GstBreakdownExpanded = !GstBreakdownExpanded);
        SaveCommand = new Command(SaveCurrentDocument, () => CanSaveBill);
        PrintCommand = new Command(async () => await PrintBillAsync());
        PdfCommand = new Command(async () => await PdfBillAsync());
        WhatsAppCommand = new Command(async () => await WhatsAppBillAsync());
        UpiPayCommand = new Command(async () => await UpiPayBillAsync());
        CancelBillCommand = new Command(CancelBill, () => !IsBusy);
        ScanBarcodeCommand = new Command(async () => await ScanBarcodeAsync(), () => !IsBusy);
        FindItemCommand = new Command(FindItem, () => !IsBusy);
    }

    /// <summary>
    /// The hold and edit members default to hidden and null. RefreshCommands tolerates the null
    /// commands.
    /// </summary>
    public virtual bool ShowHoldBillOption => false;

    public virtual ICommand? HoldBillCommand => null;

    public virtual bool ShowEditInvoiceButton => false;

    public virtual ICommand? EditInvoiceCommand => null;

    public virtual string SaveBillButtonText => "Save Bill";

    public event Action? RequestBarcodeFocus;

    /// <summary>
    /// Falls back to a default AppSettings when the database is not ready, so callers still get
    /// formats. The receipt type comes from the current selection, not from settings.
    /// </summary>
    protected (string GeneralBillFormat, string VatBillFormat, PosReceiptType ReceiptType) LoadBillPrintOptions()
    {
        var settings = database.IsReady ? settingsBll.Load(database.PosIniPath) : new AppSettings();
        return (settings.GeneralBillFormat, settings.VatBillFormat, SelectedReceiptType);
    }

    protected virtual bool CanSaveDocument() => CanSaveBill;

    protected virtual string ReceiptDocumentTitle => "TAX INVOICE";

    protected virtual byte[] GenerateReceiptPdf(BillReceiptDraft draft) => BillReceiptPdfGenerator.Generate(draft);

    public BillTaxMode BillTaxMode => appState.BillTaxMode;

    public string BillTaxModeLabel => appState.BillTaxModeLabel;

    public bool ShowGstBreakdown => appState.IsGstMode;

    public bool ShowVatTax => appState.IsVatMode;

    public bool ShowGeneralTax => appState.IsGeneralTaxMode;

    public bool AllowDiscount => appState.AllowDiscount;

    public bool AllowHandlingCharge => appState.AllowHandlingCharge;

    /// <summary>
    /// Reads the static BarcodeScanService.IsSupported, not the injected scan service.
    /// </summary>
    public bool ShowBarcodeScanOption => BarcodeScanService.IsSupported;

    public string ItemSearchPlaceholder => ShowBarcodeScanOption ? "Scan barcode / Search item" : "Search item";

    /// <summary>
    /// Outside GST mode this is true, so the CGST/SGST/IGST split only changes when GST is active.
    /// </summary>
    public bool IsInsideStateSupply => !ShowGstBreakdown || GstSupplyTax.IsInsideState(shopState, customerState);

    public string TaxSummaryLabel => appState.BillTaxMode switch
    {
        BillTaxMode.Vat => "VAT",
        BillTaxMode.Gst => "GST Breakdown",
        _ => "Tax"
    };

    public ObservableCollection<InvoiceItem> InvoiceItems { get; }

    public ObservableCollection<Customer> Customers { get; }

    public ObservableCollection<string> PaymentTypes { get; }

    public ObservableCollection<ProductListItem> ProductSearchResults { get; }

    public Customer? SelectedCustomer
    {
        get => selectedCustomer;
        set
        {
            // Null and blank both collapse to Customer.Blank, so the stored value stays a non-null
            // customer after any assignment. A real customer with no state is first enriched
            // through a database lookup.
            var next = value == null || value.IsBlank ? Customer.Blank : EnrichCustomerWithState(value);
            if (!Set(ref selectedCustomer, next, nameof(SelectedCustomer)))
                return;
            OnPropertyChanged(nameof(HasSelectedCustomer));
            OnPropertyChanged(nameof(SelectedCustomerSummary));
            OnPropertyChanged(nameof(ShowCollapsedCustomerSummary));
            RefreshCustomerSupplyState();
            RefreshCommands();
        }
    }

    public bool HasSelectedCustomer => SelectedCustomer != null && !SelectedCustomer.IsBlank;

    public string SelectedCustomerSummary =>
        SelectedCustomer != null && !SelectedCustomer.IsBlank ? SelectedCustomer.BillingSummaryLine : "";

    public bool ShowCustomerMatches => !string.IsNullOrWhiteSpace(customerSearchText);

    public bool CustomerDetailsExpanded
    {
        get => customerDetailsExpanded;
        set
        {
            if (!Set(ref customerDetailsExpanded, value, nameof(CustomerDetailsExpanded)))
                return;
            OnPropertyChanged(nameof(CustomerDetailsToggleText));
            OnPropertyChanged(nameof(ShowCollapsedCustomerSummary));
        }
    }

    public string CustomerDetailsToggleText => CustomerDetailsExpanded ? "▼ Customer Details" : "▶ Customer Details";

    public bool ShowCollapsedCustomerSummary => HasSelectedCustomer && !CustomerDetailsExpanded;

    public bool GstBreakdownExpanded
    {
        get => gstBreakdownExpanded;
        set
        {
            if (!Set(ref gstBreakdownExpanded, value, nameof(GstBreakdownExpanded)))
                return;
            OnPropertyChanged(nameof(GstBreakdownToggleText));
        }
    }

    /// <summary>
    /// Used in the collapsed toggle text. Cess is added only when the cess option is both offered
    /// and switched on.
    /// </summary>
    public decimal GstBreakdownSummaryTax => TaxTotal + (ShowCessAmount ? CessTotal : 0m);

    public string GstBreakdownToggleText => GstBreakdownExpanded
        ? "▼ GST Breakdown"
        : "▶ GST Breakdown (Tax: " + CurrencyFormatter.Format(GstBreakdownSummaryTax) + ")";

    public bool InvoiceInfoExpanded
    {
        get => invoiceInfoExpanded;
        set
        {
            if (!Set(ref invoiceInfoExpanded, value, nameof(InvoiceInfoExpanded)))
                return;
            OnPropertyChanged(nameof(InvoiceInfoToggleText));
            OnPropertyChanged(nameof(ShowCollapsedInvoiceSummary));
        }
    }

    protected virtual string DocumentInfoLabel => "Invoice Info";

    public virtual string DocumentNumberFieldLabel => "Invoice No.";

    public IReadOnlyList<string> ReceiptTypeOptions => PosReceiptTypeExtensions.Options;

    public string ReceiptType
    {
        get => receiptType;
        set
        {
            if (!Set(ref receiptType, value, nameof(ReceiptType)))
                return;
            // The choice is stored in BillingReceiptPreferences, which LoadReceiptPreferences
            // reads back on the next load.
            BillingReceiptPreferences.SetReceiptType(PosReceiptTypeExtensions.FromLabel(value));
            OnPropertyChanged(nameof(ShowDetailedTaxInfoOption));
            NotifyInvoiceInfoSummary();
        }
    }

    public bool ShowDetailedTaxInfo
    {
        get => showDetailedTaxInfo;
        set
        {
            if (!Set(ref showDetailedTaxInfo, value, nameof(ShowDetailedTaxInfo)))
                return;
            BillingReceiptPreferences.SetShowDetailedTaxInfo(value);
        }
    }

    /// <summary>
    /// The detailed-tax-info option appears only for a Basic receipt in GST mode.
    /// </summary>
    public bool ShowDetailedTaxInfoOption =>
        ShowGstBreakdown && PosReceiptTypeExtensions.FromLabel(ReceiptType) == PosReceiptType.Basic;

    /// <summary>
    /// Stays false in the base class, so ShowCessAmount and the separate cess column stay off
    /// unless a derived screen overrides it.
    /// </summary>
    public virtual bool ShowIncludeCessOption => false;

    public bool IncludeCess
    {
        get => includeCess;
        set
        {
            if (!Set(ref includeCess, value, nameof(IncludeCess)))
                return;
            BillingReceiptPreferences.SetIncludeCess(value);
            OnPropertyChanged(nameof(ShowCessAmount));
            NotifyGstBreakdownSummary();
            RecalculateTotals();
        }
    }

    public bool ShowCessAmount => ShowIncludeCessOption && IncludeCess;

    public string HandlingChargesText
    {
        get => handlingChargesText;
        set
        {
            if (!Set(ref handlingChargesText, value, nameof(HandlingChargesText)))
                return;
            RecalculateTotals();
            OnPropertyChanged(nameof(ShowHandlingCharges));
        }
    }

    public decimal HandlingChargesTotal
    {
        get => handlingChargesTotal;
        private set => Set(ref handlingChargesTotal, value, nameof(HandlingChargesTotal));
    }

    public bool ShowHandlingCharges => AllowHandlingCharge && HandlingChargesTotal > 0m;

    public virtual bool ShowAmountPaid => false;

    public virtual bool ShowProjectedCustomerBalance => false;

    public virtual string AmountPaidText
    {
        get => amountPaidText;
        set => Set(ref amountPaidText, value, nameof(AmountPaidText));
    }

    public virtual decimal ProjectedCustomerBalance => 0m;

    /// <summary>
    /// With no amount-paid field shown, the payment equals the rounded payable amount.
    /// </summary>
    protected virtual decimal PaymentAmount => ShowAmountPaid ? ParseDecimal(amountPaidText) : AmountPayableRounded;

    protected virtual void OnAmountPaidContextChanged()
    {
    }

    /// <summary>
    /// Writes the backing field directly, so an overridden AmountPaidText setter does not run; the
    /// two hooks let derived classes react instead.
    /// </summary>
    protected void ResetAmountPaid()
    {
        amountPaidText = "";
        OnPropertyChanged(nameof(AmountPaidText));
        OnPropertyChanged(nameof(ProjectedCustomerBalance));
        OnAmountPaidReset();
        OnAmountPaidContextChanged();
    }

    protected virtual void OnAmountPaidReset()
    {
    }

    /// <summary>
    /// Formats with up to two decimals and no grouping, in invariant culture, so ParseDecimal reads
    /// the value back. For example, 1234.5 becomes "1234.5".
    /// </summary>
    protected static string FormatEditableAmount(decimal amount) =>
        amount.ToString("0.##", CultureInfo.InvariantCulture);

    protected virtual bool SeparateCessFromGst => false;

    public PosReceiptType SelectedReceiptType => PosReceiptTypeExtensions.FromLabel(ReceiptType);

    public string InvoiceInfoToggleText => (InvoiceInfoExpanded ? "▼ " : "▶ ") + DocumentInfoLabel;

    public bool ShowCollapsedInvoiceSummary => !InvoiceInfoExpanded;

    /// <summary>
    /// Blank fields show as a dash, so an empty invoice number and payment type gives "—  ·
    /// &lt;date&gt;  ·  —  ·  Admin  ·  Basic".
    /// </summary>
    public string InvoiceInfoSummary
    {
        get
        {
            var number = string.IsNullOrWhiteSpace(InvoiceNo) ? "—" : InvoiceNo.Trim();
            var date = InvoiceDate.ToString(dateFormat, CultureInfo.InvariantCulture);
            var payment = string.IsNullOrWhiteSpace(PaymentType) ? "—" : PaymentType;
            var person = string.IsNullOrWhiteSpace(SalesPerson) ? "—" : SalesPerson.Trim();
            var receipt = PosReceiptTypeExtensions.FromLabel(ReceiptType) == PosReceiptType.Detailed ? "Detailed" : "Basic";
            return $"{number}  ·  {date}  ·  {payment}  ·  {person}  ·  {receipt}";
        }
    }

    /// <summary>
    /// Also true after FindItem with an empty box, because that search lists products even without
    /// a term.
    /// </summary>
    public bool ShowProductMatches => showProductFindResults || !string.IsNullOrWhiteSpace(barcodeOrSearchText);

    public string InvoiceNo
    {
        get => invoiceNo;
        set
        {
            if (!Set(ref invoiceNo, value, nameof(InvoiceNo)))
                return;
            NotifyInvoiceInfoSummary();
        }
    }

    public DateTime InvoiceDate
    {
        get => invoiceDate;
        set
        {
            if (!Set(ref invoiceDate, value, nameof(InvoiceDate)))
                return;
            NotifyInvoiceInfoSummary();
        }
    }

    public string SalesPerson
    {
        get => salesPerson;
        set
        {
            if (!Set(ref salesPerson, value, nameof(SalesPerson)))
                return;
            NotifyInvoiceInfoSummary();
        }
    }

    public string PaymentType
    {
        get => paymentType;
        set
        {
            if (!Set(ref paymentType, value, nameof(PaymentType)))
                return;
            NotifyInvoiceInfoSummary();
        }
    }

    public decimal SubTotal
    {
        get => subTotal;
        private set => Set(ref subTotal, value, nameof(SubTotal));
    }

    public decimal TaxTotal
    {
        get => taxTotal;
        private set => Set(ref taxTotal, value, nameof(TaxTotal));
    }

    public decimal CessTotal
    {
        get => cessTotal;
        private set => Set(ref cessTotal, value, nameof(CessTotal));
    }

    public decimal GrandTotal
    {
        get => grandTotal;
        private set => Set(ref grandTotal, value, nameof(GrandTotal));
    }

    public decimal DiscountTotal
    {
        get => discountTotal;
        private set => Set(ref discountTotal, value, nameof(DiscountTotal));
    }

    public string BarcodeOrSearchText
    {
        get => barcodeOrSearchText;
        set
        {
            if (!Set(ref barcodeOrSearchText, value, nameof(BarcodeOrSearchText)))
                return;

            // Clearing the box cancels any queued search first, so a pending result cannot refill
            // the list after it has been emptied.
            if (string.IsNullOrWhiteSpace(value))
            {
                productSearchDebouncer.Cancel();
                ProductSearchResults.Clear();
                OnPropertyChanged(nameof(ShowProductMatches));
                return;
            }

            // The queued work runs on the main thread because it rewrites the bound
            // ProductSearchResults collection.
            productSearchDebouncer.RunAsync(() => MainThread.InvokeOnMainThreadAsync(() =>
            {
                ApplyProductSearch();
                OnPropertyChanged(nameof(ShowProductMatches));
            }), 350);
        }
    }

    public string CustomerSearchText
    {
        get => customerSearchText;
        set
        {
            if (!Set(ref customerSearchText, value, nameof(CustomerSearchText)))
                return;

            // Every non-equal text value, including an empty one, queues a refilter, so clearing
            // the box restores the full cached list.
            customerSearchDebouncer.RunAsync(() => MainThread.InvokeOnMainThreadAsync(() =>
            {
                ApplyCustomerFilter(null);
                OnPropertyChanged(nameof(ShowCustomerMatches));
            }), 350);
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (!Set(ref statusMessage, value, nameof(StatusMessage)))
                return;
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value, nameof(StatusIsError));
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy
    {
        get => isBusy;
        protected set
        {
            if (!Set(ref isBusy, value, nameof(IsBusy)))
                return;

            // ChangeCanExecute raises events that the UI listens to, so the refresh is moved onto
            // the main thread when IsBusy changes from a background continuation.
            if (MainThread.IsMainThread)
            {
                RefreshCommands();
                return;
            }

            MainThread.BeginInvokeOnMainThread(RefreshCommands);
        }
    }

    /// <summary>
    /// Each half is rounded to two places on its own. For example, 18.00 gives 9.00 each, while
    /// 10.05 halves to 5.025, which Math.Round's default to-even rule makes 5.02 for both halves.
    /// </summary>
    public decimal Cgst => !ShowGstBreakdown || !IsInsideStateSupply ? 0m : Math.Round(TaxTotal / 2m, 2);

    public decimal Sgst => !ShowGstBreakdown || !IsInsideStateSupply ? 0m : Math.Round(TaxTotal / 2m, 2);

    /// <summary>
    /// IGST carries the whole tax for an out-of-state GST supply, and is zero otherwise.
    /// </summary>
    public decimal Igst => !ShowGstBreakdown || IsInsideStateSupply ? 0m : TaxTotal;

    public decimal VatTotal => ShowVatTax ? TaxTotal : 0m;

    /// <summary>
    /// Rounds to whole units with midpoints away from zero, so 123.50 becomes 124 and 123.49
    /// becomes 123.
    /// </summary>
    public decimal AmountPayableRounded => Math.Round(GrandTotal, 0, MidpointRounding.AwayFromZero);

    public ICommand AddItemCommand { get; }

    public ICommand RemoveItemCommand { get; }

    public ICommand SelectCustomerCommand { get; }

    public ICommand ClearCustomerCommand { get; }

    public ICommand AddCustomerCommand { get; }

    public ICommand PickProductCommand { get; }

    public ICommand ToggleCustomerDetailsCommand { get; }

    public ICommand ToggleInvoiceInfoCommand { get; }

    public ICommand ToggleGstBreakdownCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand PrintCommand { get; }

    public ICommand PdfCommand { get; }

    public ICommand WhatsAppCommand { get; }

    public ICommand UpiPayCommand { get; }

    public ICommand CancelBillCommand { get; }

    public ICommand ScanBarcodeCommand { get; }

    public ICommand FindItemCommand { get; }

    /// <summary>
    /// After a save the lines are cleared and lastSavedReceipt is set, so the post-save actions
    /// show until a new line is added.
    /// </summary>
    public bool ShowPostSaveBillActions => lastSavedReceipt != null && InvoiceItems.Count == 0;

    public bool ShowSaveBillAction => !ShowPostSaveBillActions;

    public bool ShowHoldBillActionButton => ShowHoldBillOption && ShowSaveBillAction;

    /// <summary>
    /// Requires at least one line and no running operation; SaveCommand uses this as its
    /// CanExecute.
    /// </summary>
    public bool CanSaveBill => !IsBusy && InvoiceItems.Count > 0;

    /// <summary>
    /// Holding is blocked while an existing sale is being edited.
    /// </summary>
    public bool CanHoldBill => ShowHoldBillOption && CanSaveBill && !IsSalesEditMode;

    protected bool IsSalesEditMode { get; set; }

    public bool CanUsePostSaveActions => !IsBusy && lastSavedReceipt != null;

    public Task LoadFromDatabaseAsync() => EnsureBillingReadyAsync();

    /// <summary>
    /// Only the first call runs the full load; later calls just re-apply settings.
    /// </summary>
    public Task EnsureBillingReadyAsync()
    {
        if (billingInitialized)
        {
            RefreshFromSettings();
            return Task.CompletedTask;
        }

        // The flag is set before the load starts, so a second call made while loading takes the
        // refresh path instead of starting another load.
        billingInitialized = true;
        return LoadCoreAsync();
    }

    public void ApplyPendingCustomerSelection()
    {
        // AppState hands over a customer ID queued elsewhere, such as by the contacts screen after
        // AddCustomer, and the take consumes it.
        if (!appState.TryTakePendingBillingCustomer(out var customerId))
            return;

        SelectCustomerById(customerId);
        SetStatus("Customer '" + (SelectedCustomer?.Name ?? customerId) + "' selected.", false);
    }

    /// <summary>
    /// Does nothing before the database is ready. Otherwise it re-applies settings, payment types
    /// and customers, then raises the tax display properties and re-resolves line tax before
    /// recomputing the totals.
    /// </summary>
    public void RefreshFromSettings()
    {
        if (!database.IsReady)
            return;

        var settings = settingsBll.Load(database.PosIniPath);
        ApplyCommonSettings(settings);
        OnSettingsLoaded(settings);
        ReloadPaymentTypes(settings.PaymentMethods);
        ReloadCustomers();
        OnPropertyChanged(nameof(DatePickerFormat));
        OnPropertyChanged(nameof(IsInsideStateSupply));
        OnPropertyChanged(nameof(BillTaxMode));
        OnPropertyChanged(nameof(BillTaxModeLabel));
        OnPropertyChanged(nameof(ShowGstBreakdown));
        OnPropertyChanged(nameof(ShowVatTax));
        OnPropertyChanged(nameof(ShowGeneralTax));
        OnPropertyChanged(nameof(TaxSummaryLabel));
        OnPropertyChanged(nameof(ShowDetailedTaxInfoOption));
        OnPropertyChanged(nameof(ShowIncludeCessOption));
        OnPropertyChanged(nameof(ShowCessAmount));
        ApplyGstLineTaxPercents();
        RecalculateTotals();
        NotifyInvoiceInfoSummary();
        // The document number is refreshed only while the bill is empty by default, so a bill in
        // progress keeps its number.
        if (CanRefreshDocumentNumberFromSettings())
            BeginNewDocument();
    }

    public string DatePickerFormat => dateFormat;

    /// <summary>
    /// Derived screens can widen or narrow when a settings refresh may restart the document number.
    /// </summary>
    protected virtual bool CanRefreshDocumentNumberFromSettings() => InvoiceItems.Count == 0;

    protected virtual void OnSettingsLoaded(AppSettings settings)
    {
    }

    private async Task LoadCoreAsync()
    {
        // The awaited bootstrap may resume off the UI thread, so all state changes below are
        // marshalled back to the main thread.
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", true);
                return;
            }

            var settings = settingsBll.Load(database.PosIniPath);
            ApplyCommonSettings(settings);
            OnSettingsLoaded(settings);
            // The salesperson is taken from the logged-in user only on the first load; later
            // refreshes keep whatever is shown.
            SalesPerson = appState.CurrentUserName;
            ReloadPaymentTypes(settings.PaymentMethods);
            ReloadCustomers();
            // Runs before BeginNewDocument, so the receipt preferences are in place when the first
            // document starts.
            LoadReceiptPreferences();
            BeginNewDocument();
            SetStatus(ReadyStatusMessage, false);
        });
    }

    private void LoadReceiptPreferences()
    {
        // The fields are written directly so the setters do not save the values back to
        // preferences or trigger a recalculation; the notifications below stand in for them.
        receiptType = PosReceiptTypeExtensions.ToLabel(BillingReceiptPreferences.GetReceiptType());
        showDetailedTaxInfo = BillingReceiptPreferences.GetShowDetailedTaxInfo();
        includeCess = BillingReceiptPreferences.GetIncludeCess();
        OnPropertyChanged(nameof(ReceiptType));
        OnPropertyChanged(nameof(ShowDetailedTaxInfo));
        OnPropertyChanged(nameof(ShowDetailedTaxInfoOption));
        OnPropertyChanged(nameof(IncludeCess));
        OnPropertyChanged(nameof(ShowIncludeCessOption));
        OnPropertyChanged(nameof(ShowCessAmount));
        NotifyInvoiceInfoSummary();
    }

    private void ApplyCommonSettings(AppSettings settings)
    {
        defaultCounter = settings.DefaultCounter;
        dateFormat = settings.DateFormat;
        shopState = settings.State;
    }

    private void ReloadPaymentTypes(string paymentMethodsCsv)
    {
        // The current payment type is kept when the new list still contains it, compared
        // case-insensitively. Otherwise the first listed method is chosen, or "Cash" when the list
        // is empty, so "cash" survives a list of "Cash,UPI" but "Card" falls back to "Cash".
        var previous = PaymentType;
        PaymentTypes.Clear();
        foreach (var method in SettingsBLL.ParsePaymentMethods(paymentMethodsCsv))
            PaymentTypes.Add(method);

        PaymentType = PaymentTypes.Any(p => p.Equals(previous, StringComparison.OrdinalIgnoreCase))
            ? previous
            : PaymentTypes.FirstOrDefault() ?? "Cash";
    }

    public void ReloadCustomers()
    {
        // The selected ID is captured before the cached list is replaced, so the filter can
        // restore the same customer.
        var selectedId = SelectedCustomer?.Id;
        allCustomers = customersBll.LoadBillingCustomers(appState.ListDisplayLimit, out _).ToList();
        ApplyCustomerFilter(selectedId);
    }

    public void RefreshInventoryCatalog()
    {
        if (!database.IsReady)
            return;

        // When FindItem results are showing, the search is re-run with the current text, even if
        // it is empty, so the list stays open with fresh stock. Otherwise only a typed term
        // produces results.
        if (showProductFindResults)
        {
            ProductSearchResults.Clear();
            foreach (var product in productsBll.SearchProducts(barcodeOrSearchText.Trim(), null, appState.ListDisplayLimit, out _, 0))
                ProductSearchResults.Add(product);
            OnPropertyChanged(nameof(ShowProductMatches));
            return;
        }

        ApplyProductSearch();
    }

    /// <summary>
    /// A blank entry is always placed first so the user can select no customer. The selected
    /// customer, when not in the filtered list (for example one picked through search), is added so
    /// it stays selected.
    /// </summary>
    private void ApplyCustomerFilter(string? preserveCustomerId = null)
    {
        var selectedId = preserveCustomerId ?? SelectedCustomer?.Id;
        var selected = SelectedCustomer;
        var term = customerSearchText.Trim();
        Customers.Clear();
        Customers.Add(Customer.Blank);

        // A search term queries the database and has a minimum result limit; with no term, the
        // cached list from ReloadCustomers is used.
        IEnumerable<Customer> source = !string.IsNullOrEmpty(term)
            ? SearchCustomersForBilling(term)
            : allCustomers;
        foreach (var customer in source)
            Customers.Add(customer);
        // Only a customer whose ID matches the one being preserved is appended, and only when the
        // results lack it.
        if (selected != null && !selected.IsBlank && selected.Id == selectedId && Customers.All(c => c.Id != selectedId))
            Customers.Add(selected);

        // The selection is looked up again in the rebuilt list, so SelectedCustomer refers to the
        // instance shown. With no ID, the blank entry is selected.
        SelectedCustomer = !string.IsNullOrWhiteSpace(selectedId)
            ? Customers.FirstOrDefault(c => c.Id == selectedId) ?? Customer.Blank
            : Customer.Blank;
    }

    private IEnumerable<Customer> SearchCustomersForBilling(string term)
    {
        if (!database.IsReady)
            return Array.Empty<Customer>();

        // Search returns at least 25 rows: a display limit of 10 gives 25, while a limit of 100
        // gives 100.
        var limit = Math.Max(appState.ListDisplayLimit, 25);
        return customersBll.SearchCustomers(term, limit, out _, 0).Select(MapListItemToCustomer);
    }

    private static Customer MapListItemToCustomer(CustomerListItem item)
    {
        // Search rows carry only ID, name and phone. A missing display name falls back to the ID,
        // and state is filled later when the customer is selected.
        var name = item.DisplayName;
        if (string.IsNullOrWhiteSpace(name))
            name = item.CustomerId;

        return new Customer
        {
            Id = item.CustomerId,
            Name = name,
            Phone = string.IsNullOrWhiteSpace(item.PhoneNo) ? null : item.PhoneNo
        };
    }

    private void ApplyProductSearch()
    {
        ProductSearchResults.Clear();
        var term = barcodeOrSearchText.Trim();
        if (string.IsNullOrEmpty(term) || !database.IsReady)
            return;

        foreach (var product in productsBll.SearchProducts(term, null, appState.ListDisplayLimit, out _, 0))
            ProductSearchResults.Add(product);
    }

    private void SelectCustomer(Customer customer)
    {
        if (customer == null)
            return;

        // The field is cleared without the setter, so no debounced refilter is queued; the filter
        // below runs at once instead.
        customerSearchText = "";
        OnPropertyChanged(nameof(CustomerSearchText));
        OnPropertyChanged(nameof(ShowCustomerMatches));
        ApplyCustomerFilter(customer.IsBlank ? null : customer.Id);

        if (customer.IsBlank)
        {
            SelectedCustomer = Customer.Blank;
            return;
        }

        // When the filtered list lacks the chosen customer, it is added so the binding has an item
        // to select.
        var match = Customers.FirstOrDefault(c => c.Id == customer.Id);
        if (match == null)
        {
            Customers.Add(customer);
            match = customer;
        }

        SelectedCustomer = match;
    }

    private Customer EnrichCustomerWithState(Customer customer)
    {
        // A lookup is made only for a real customer with no state. The result is a new Customer
        // copy, so the passed instance is left as it was.
        if (customer.IsBlank || !string.IsNullOrWhiteSpace(customer.State))
            return customer;

        var info = customersBll.GetCustomerPosInfo(customer.Id, out _);
        if (string.IsNullOrWhiteSpace(info?.CustomerState))
            return customer;

        return new Customer
        {
            Id = customer.Id,
            Name = customer.Name,
            Phone = customer.Phone,
            Address = customer.Address,
            State = info.CustomerState
        };
    }

    protected void ClearCustomer()
    {
        SelectCustomer(Customer.Blank);
    }

    private void AddCustomer()
    {
        // The request flags are set in AppState before navigating, so the contacts screen can read
        // them when it opens.
        appState.RequestNewCustomerForBilling();
        appState.SetPendingContactType("Customers");
        navigation.NavigateTo("Contacts", false);
    }

    protected void SelectCustomerById(string customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId))
            return;

        // Reloading first means a newly created customer appears in the cache. Customers beyond
        // the display limit are loaded directly by ID.
        ReloadCustomers();
        var customer = allCustomers.FirstOrDefault(c => c.Id == customerId) ?? LoadCustomerForBilling(customerId);
        if (customer != null)
            SelectCustomer(customer);
    }

    protected DateTime? TryParseInvoiceDate(string text)
    {
        if (!BillingBLL.TryParseSalesDate(text, dateFormat, out var parsed))
            return null;
        // Drops any time of day from the parsed value, and gives null when the text does not match
        // the date format.
        return parsed.Date;
    }

    private Customer? LoadCustomerForBilling(string customerId)
    {
        var record = customersBll.GetCustomer(customerId, out _);
        if (record == null)
            return null;

        var info = customersBll.GetCustomerPosInfo(customerId, out _);
        return new Customer
        {
            Id = record.CustomerId,
            Name = record.DisplayName,
            Phone = string.IsNullOrWhiteSpace(record.PhoneNo) ? null : record.PhoneNo,
            Address = string.IsNullOrWhiteSpace(record.Address) ? null : record.Address,
            State = string.IsNullOrWhiteSpace(info?.CustomerState) ? null : info.CustomerState
        };
    }

    private void PickProduct(ProductListItem product)
    {
        if (product == null)
            return;

        AddProductLine(product.ItemId, product.ItemName);
    }

    private void FindItem()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        productSearchDebouncer.Cancel();
        ProductSearchResults.Clear();
        var term = BarcodeOrSearchText.Trim();
        // An empty term still searches, listing products up to the display limit.
        foreach (var product in productsBll.SearchProducts(term, null, appState.ListDisplayLimit, out _, 0))
            ProductSearchResults.Add(product);

        showProductFindResults = true;
        OnPropertyChanged(nameof(ShowProductMatches));

        // No results shows an error that depends on whether anything was typed.
        if (ProductSearchResults.Count == 0)
        {
            SetStatus(string.IsNullOrEmpty(term) ? "No products available." : "No products found.", true);
            return;
        }

        // A single match is added at once, without waiting for a tap.
        if (ProductSearchResults.Count == 1)
        {
            PickProduct(ProductSearchResults[0]);
            return;
        }

        SetStatus($"Found {ProductSearchResults.Count} product(s). Tap one to add.", false);
    }

    private void AddItem()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        productSearchDebouncer.Cancel();
        var query = BarcodeOrSearchText.Trim();
        if (string.IsNullOrEmpty(query))
        {
            SetStatus("Enter an item ID or name to search.", true);
            return;
        }

        // The line is resolved with the current tax mode and supply side, so its tax percent
        // matches the rest of the bill.
        var line = billingBll.ResolveProductLine(query, appState.BillTaxMode, IsInsideStateSupply, out var error);
        if (line == null)
        {
            SetStatus(error ?? "Product not found.", true);
            return;
        }

        MergeOrAddLine(line);
        SetStatus("Added " + line.ItemName + ".", false);
    }

    private void AddProductLine(string itemId, string itemNameForStatus)
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        var line = billingBll.ResolveProductLine(itemId, appState.BillTaxMode, IsInsideStateSupply, out var error);
        if (line == null)
        {
            SetStatus(error ?? "Product not found.", true);
            return;
        }

        MergeOrAddLine(line);
        SetStatus("Added " + itemNameForStatus + ".", false);
    }

    protected void MergeOrAddLine(InvoiceItem item)
    {
        // With discounts disallowed, an incoming line's discount is zeroed before it is merged or
        // added.
        if (!AllowDiscount)
            item.Discount = 0m;

        // Starting a new bill after a save drops the saved receipt, so the post-save buttons give
        // way to the save button.
        if (InvoiceItems.Count == 0)
            lastSavedReceipt = null;

        var existing = InvoiceItems.FirstOrDefault(i => i.ItemId == item.ItemId);
        if (existing != null)
        {
            // A repeat of the same item ID adds one unit to the existing line, whatever quantity
            // the new line carried, and the new instance is never attached or stored.
            existing.Qty += 1m;
        }
        else
        {
            AttachLineItem(item);
            InvoiceItems.Add(item);
        }

        BarcodeOrSearchText = "";
        ProductSearchResults.Clear();
        showProductFindResults = false;
        OnPropertyChanged(nameof(ShowProductMatches));
        NotifySaveActionVisibility();
        // In separate-cess mode, every line's tax percent is re-resolved after a change.
        if (SeparateCessFromGst)
            ApplyGstLineTaxPercents();
        RecalculateTotals();
    }

    protected void ReplaceInvoiceLines(IEnumerable<InvoiceItem> lines)
    {
        // Lines are detached before clearing so replaced items stop triggering recalculation. Each
        // Add below raises CollectionChanged, so the totals are recomputed once per line.
        foreach (var existing in InvoiceItems.ToList())
            DetachLineItem(existing);
        InvoiceItems.Clear();

        foreach (var line in lines)
        {
            AttachLineItem(line);
            InvoiceItems.Add(line);
        }
    }

    protected void AttachLineItem(InvoiceItem item)
    {
        item.PropertyChanged += OnInvoiceItemPropertyChanged;
    }

    protected void DetachLineItem(InvoiceItem item)
    {
        item.PropertyChanged -= OnInvoiceItemPropertyChanged;
    }

    private void OnInvoiceItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When discounts are off, a non-zero discount entered on a line is forced back to 0 and
        // the handler returns without recalculating in this pass.
        if (e.PropertyName == "Discount" && !AllowDiscount)
        {
            if (sender is InvoiceItem line && line.Discount != 0m)
            {
                line.Discount = 0m;
                return;
            }
        }

        // Only quantity, discount and price edits affect the totals. Other line property changes
        // are ignored here.
        if (e.PropertyName is "Qty" or "Discount" or "Price")
            RecalculateTotals();
    }

    private void OnAllowDiscountChanged()
    {
        OnPropertyChanged(nameof(AllowDiscount));
        if (!AllowDiscount)
            ClearLineDiscounts();
    }

    private void OnAllowHandlingChargeChanged()
    {
        OnPropertyChanged(nameof(AllowHandlingCharge));
        // Setting the text to "0" recalculates through its setter, so the explicit recalculation
        // is needed only when the text is already "0".
        if (!AllowHandlingCharge && handlingChargesText != "0")
        {
            HandlingChargesText = "0";
            return;
        }

        RecalculateTotals();
    }

    private void ClearLineDiscounts()
    {
        foreach (var line in InvoiceItems)
        {
            if (line.Discount != 0m)
                line.Discount = 0m;
        }

        RecalculateTotals();
    }

    private void RemoveItem(InvoiceItem item)
    {
        if (item == null)
            return;

        DetachLineItem(item);
        InvoiceItems.Remove(item);
        RecalculateTotals();
    }

    private void CancelBill()
    {
        // The saved receipt is dropped first, so post-save actions disappear along with the
        // cleared bill.
        lastSavedReceipt = null;
        IsBusy = false;
        ClearCustomer();
        BeginNewDocument();
        RefreshCommands();
        SetStatus("Cleared.", false);
    }

    protected void ClearDocumentShell()
    {
        // Clears the lines, date, payment type, search text, handling charge and amount paid, but
        // not the invoice number or customer; those are left to the caller.
        foreach (var line in InvoiceItems.ToList())
            DetachLineItem(line);
        InvoiceItems.Clear();
        InvoiceDate = DateTime.Today;
        PaymentType = PaymentTypes.FirstOrDefault() ?? "Cash";
        BarcodeOrSearchText = "";
        HandlingChargesText = "0";
        ResetAmountPaid();
        RecalculateTotals();
        RefreshCommands();
    }

    protected SalesLineDraft BuildSalesLine(InvoiceItem item)
    {
        var taxRates = posTaxBll.GetItemTaxRates(item.ItemId, out _);
        var cessAmount = CalculateLineCessAmount(item, taxRates);
        // In GST mode the stored rates keep only those matching the supply side. Cess rates are
        // removed when cess is kept apart, since it is sent separately as CessAmount.
        var lineRates = appState.IsGstMode ? GstSupplyTax.FilterRatesForSupply(taxRates, IsInsideStateSupply) : taxRates;
        if (SeparateCessFromGst)
            lineRates = lineRates.Where(rate => !GstCessCalculator.IsCessRate(rate)).ToList();

        // The decimal amounts become doubles here for the sales draft.
        return new SalesLineDraft
        {
            ItemId = item.ItemId,
            ItemName = item.ItemName,
            CategoryName = "",
            Price = (double)item.Price,
            Quantity = (double)item.Qty,
            Unit = item.Unit,
            LineGross = (double)item.LineGross,
            TotalPrice = (double)item.NetAmount,
            TaxRate = (double)item.TaxPercent,
            TotalTax = (double)item.TaxAmount,
            CessAmount = cessAmount,
            Discount = (double)item.Discount,
            TrackQuantity = item.TrackQuantity,
            TaxRates = lineRates
        };
    }

    protected double CalculateLineCessAmount(InvoiceItem item, IReadOnlyList<ItemTaxRate> taxRates)
    {
        // Cess is non-zero only when the screen keeps cess separate from GST and the user has it
        // switched on.
        if (!SeparateCessFromGst || !IncludeCess)
            return 0d;

        if (appState.IsVatMode)
            return GstCessCalculator.CalculateVatLineCess((double)item.TaxAmount, taxRates, true);

        // The GST cess path also uses the item's purchase price from stock, or 0 when no stock
        // record is found.
        var stock = posTaxBll.GetPosStockDetails(item.ItemId, out _);
        return GstCessCalculator.CalculateLineCess(item.LineGross, item.TaxAmount, taxRates, IsInsideStateSupply, stock?.PurchasePrice ?? 0d, true);
    }

    private void RefreshCustomerSupplyState()
    {
        var wasInsideState = IsInsideStateSupply;
        var state = "";
        if (HasSelectedCustomer)
            state = customersBll.GetCustomerPosInfo(SelectedCustomer!.Id, out _)?.CustomerState?.Trim() ?? "";

        // Returns early when neither the customer state nor the supply side changed, which avoids
        // re-resolving every line's tax.
        if (customerState == state && wasInsideState == IsInsideStateSupply)
            return;

        customerState = state;
        OnPropertyChanged(nameof(IsInsideStateSupply));
        ApplyGstLineTaxPercents();
        RecalculateTotals();
    }

    protected void ApplyGstLineTaxPercents()
    {
        if (!appState.IsGstMode)
            return;

        foreach (var line in InvoiceItems)
        {
            var taxRates = posTaxBll.GetItemTaxRates(line.ItemId, out _);
            var product = productsBll.GetProduct(line.ItemId, out _);
            // Lines whose product can no longer be loaded keep their current tax percent.
            if (product != null)
            {
                var percent = billingBll.ResolveCombinedTaxPercent(product, taxRates, appState.BillTaxMode, IsInsideStateSupply, SeparateCessFromGst);
                line.TaxPercent = (decimal)percent;
            }
        }
    }

    protected void RecalculateTotals()
    {
        var net = 0m;
        var tax = 0m;
        var discount = 0m;
        var cess = 0m;

        foreach (var line in InvoiceItems)
        {
            discount += line.Discount;
            tax += line.TaxAmount;
            net += line.NetAmount;
            // With separate cess on, each recalculation looks up every line's tax rates again to
            // sum the cess.
            if (SeparateCessFromGst && IncludeCess)
                cess += (decimal)CalculateLineCessAmount(line, posTaxBll.GetItemTaxRates(line.ItemId, out _));
        }

        SubTotal = net;
        DiscountTotal = discount;
        TaxTotal = tax;
        CessTotal = cess;
        HandlingChargesTotal = AllowHandlingCharge ? ParseHandlingCharges(handlingChargesText) : 0m;
        // The discount is summed for display but not subtracted here. For example, net 100, tax
        // 18, cess 0 and a handling charge of 5 give a grand total of 123.
        GrandTotal = net + tax + cess + HandlingChargesTotal;
        OnPropertyChanged(nameof(Cgst));
        OnPropertyChanged(nameof(Sgst));
        OnPropertyChanged(nameof(Igst));
        OnPropertyChanged(nameof(IsInsideStateSupply));
        OnPropertyChanged(nameof(VatTotal));
        OnPropertyChanged(nameof(ShowCessAmount));
        OnPropertyChanged(nameof(ShowHandlingCharges));
        OnPropertyChanged(nameof(AmountPayableRounded));
        NotifyGstBreakdownSummary();
        NotifySaveActionVisibility();
        RefreshCommands();
    }

    private void NotifyInvoiceInfoSummary()
    {
        OnPropertyChanged(nameof(InvoiceInfoSummary));
    }

    private void NotifyGstBreakdownSummary()
    {
        OnPropertyChanged(nameof(GstBreakdownSummaryTax));
        OnPropertyChanged(nameof(GstBreakdownToggleText));
    }

    protected void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    protected void CompleteSaveAndBeginNewDocument(string statusMessage)
    {
        // The receipt is built before the customer and lines are cleared, because it reads them
        // and the current totals.
        lastSavedReceipt = BuildReceiptDraft();
        SetStatus(statusMessage, false);
        ClearCustomer();
        BeginNewDocument();
        NotifyBillActionAvailability();
        RefreshCommands();
    }

    private void NotifySaveActionVisibility()
    {
        OnPropertyChanged(nameof(ShowPostSaveBillActions));
        OnPropertyChanged(nameof(ShowSaveBillAction));
        OnPropertyChanged(nameof(ShowHoldBillActionButton));
    }

    protected void ClearLastSavedReceipt()
    {
        lastSavedReceipt = null;
        NotifyBillActionAvailability();
    }

    private void NotifyBillActionAvailability()
    {
        NotifySaveActionVisibility();
        OnPropertyChanged(nameof(CanSaveBill));
        OnPropertyChanged(nameof(CanHoldBill));
        OnPropertyChanged(nameof(CanUsePostSaveActions));
    }

    private BillReceiptDraft? ResolveReceiptDraft()
    {
        // A bill with lines takes priority; an empty screen falls back to the last saved receipt,
        // which may be null.
        if (InvoiceItems.Count > 0)
            return BuildReceiptDraft();
        return lastSavedReceipt;
    }

    /// <summary>
    /// The casts skip commands that are null, such as the base hold and edit commands, or that are
    /// not a MAUI Command.
    /// </summary>
    private void RefreshCommands()
    {
        (AddItemCommand as Command)?.ChangeCanExecute();
        (FindItemCommand as Command)?.ChangeCanExecute();
        (ScanBarcodeCommand as Command)?.ChangeCanExecute();
        (SaveCommand as Command)?.ChangeCanExecute();
        (CancelBillCommand as Command)?.ChangeCanExecute();
        (HoldBillCommand as Command)?.ChangeCanExecute();
        (EditInvoiceCommand as Command)?.ChangeCanExecute();
        NotifyBillActionAvailability();
    }

    protected BillReceiptDraft BuildReceiptDraft()
    {
        // Settings are read fresh for each receipt, so shop details and formats reflect the latest
        // saved values.
        var settings = database.IsReady ? settingsBll.Load(database.PosIniPath) : new AppSettings();
        var customerTin = "";
        if (HasSelectedCustomer)
            customerTin = customersBll.GetCustomerPosInfo(SelectedCustomer!.Id, out _)?.TinNo ?? "";

        var layout = BillPrintLayout.Resolve(BillTaxMode, SelectedReceiptType, settings.GeneralBillFormat, settings.VatBillFormat, null);
        var lines = InvoiceItems.Select(item => BuildReceiptLine(item)).ToList();
        // GST receipts use the screen's own title. Otherwise only the default "TAX INVOICE" title
        // is handed to the layout, which may swap in the invoice heading, while derived titles are
        // kept as they are.
        var title = ShowGstBreakdown
            ? ReceiptDocumentTitle
            : string.Equals(ReceiptDocumentTitle, "TAX INVOICE", StringComparison.OrdinalIgnoreCase)
                ? layout.ResolveTitle(ReceiptDocumentTitle, settings.InvoiceHeading)
                : ReceiptDocumentTitle;

        return new BillReceiptDraft
        {
            ReceiptType = SelectedReceiptType,
            ShowDetailedTaxInfo = ShowDetailedTaxInfo,
            IsGstMode = ShowGstBreakdown,
            TaxMode = BillTaxMode,
            GeneralBillFormat = settings.GeneralBillFormat,
            VatBillFormat = settings.VatBillFormat,
            IsInsideStateSupply = IsInsideStateSupply,
            DocumentTitle = title,
            DocumentNo = string.IsNullOrWhiteSpace(InvoiceNo) ? "—" : InvoiceNo.Trim(),
            DocumentDate = InvoiceDate.ToString(dateFormat, CultureInfo.InvariantCulture),
            ShopName = settings.ShopName,
            ShopAddress = settings.ShopAddress,
            ShopPhone = settings.ShopPhone,
            ShopGstin = ShowGstBreakdown ? settings.Gstin : "",
            ShopTin = settings.TinNo,
            ShopCst = settings.CstNo,
            ShopSsi = settings.SsiNo,
            ShopCity = settings.ShopCity,
            InvoiceHeading = settings.InvoiceHeading,
            Declaration = settings.Declaration,
            AmountInWords = AmountInWords.Format(GrandTotal, settings.MainCurrencyWord, settings.SubCurrencyWord),
            SeparateTaxDescription = layout.ShowSeparateTax
                ? AmountInWords.TaxDescription(lines.Select(line => (line.TaxPercent, line.TaxAmount)))
                : "",
            CustomerName = HasSelectedCustomer ? SelectedCustomer!.Name : "",
            CustomerPhone = SelectedCustomer?.Phone ?? "",
            CustomerAddress = SelectedCustomer?.Address ?? "",
            CustomerState = customerState,
            CustomerTin = customerTin,
            PaymentType = PaymentType,
            SalesPerson = SalesPerson,
            TaxModeLabel = BillTaxModeLabel,
            SubTotal = SubTotal,
            DiscountTotal = DiscountTotal,
            Cgst = Cgst,
            Sgst = Sgst,
            Igst = Igst,
            VatTotal = VatTotal,
            TaxTotal = TaxTotal,
            CessTotal = CessTotal,
            HandlingCharges = AllowHandlingCharge ? HandlingChargesTotal : 0m,
            GrandTotal = GrandTotal,
            AmountPayable = AmountPayableRounded,
            FooterText = settings.ReceiptFooterText,
            Lines = lines
        };
    }

    private BillReceiptLine BuildReceiptLine(InvoiceItem item)
    {
        var tax = item.TaxAmount;
        // Each line's CGST and SGST are the same rounded half of the line tax, and IGST takes the
        // full tax for out-of-state GST supply.
        var cgst = ShowGstBreakdown && IsInsideStateSupply ? Math.Round(tax / 2m, 2) : 0m;
        var sgst = cgst;
        var igst = ShowGstBreakdown && !IsInsideStateSupply ? tax : 0m;

        // GrossAmount is quantity times price before discount and tax; for example, 3 × 25.50
        // gives 76.50.
        return new BillReceiptLine
        {
            ItemId = item.ItemId,
            ItemName = item.ItemName,
            HsnOrSac = item.HsnOrSac,
            Qty = item.Qty,
            Unit = item.Unit,
            Price = item.Price,
            Discount = item.Discount,
            TaxPercent = item.TaxPercent,
            TaxableAmount = item.NetAmount,
            TaxAmount = tax,
            CgstAmount = cgst,
            SgstAmount = sgst,
            IgstAmount = igst,
            Amount = item.Amount,
            GrossAmount = item.Qty * item.Price
        };
    }

    private async Task PrintBillAsync()
    {
        // Print and PDF share the same PDF path and differ only in their messages. Both use the
        // live bill when it has lines, or the last saved one.
        await ShareSavedReceiptPdfAsync(
            "Save the bill first to print a PDF.",
            (title, pdf, docNo) => billActions.ShareReceiptPdfAsync(title, pdf, docNo, default),
            docNo => "PDF for " + docNo + " ready — choose Print or another app from the share dialog.");
    }

    private async Task PdfBillAsync()
    {
        await ShareSavedReceiptPdfAsync(
            "Save the bill first to create a PDF.",
            (title, pdf, docNo) => billActions.ShareReceiptPdfAsync(title, pdf, docNo, default),
            docNo => "PDF for " + docNo + " ready — save or share from the dialog.");
    }

    private async Task WhatsAppBillAsync()
    {
        await ShareSavedReceiptPdfAsync(
            "Save the bill first to share a PDF.",
            (title, pdf, docNo) => billActions.ShareWhatsAppPdfAsync(title, pdf, docNo, default),
            docNo => "PDF for " + docNo + " ready — choose WhatsApp from the share dialog.");
    }

    private async Task ShareSavedReceiptPdfAsync(
        string missingDraftMessage,
        Func<string, byte[], string, Task> shareAsync,
        Func<string, string> successMessage)
    {
        var draft = ResolveReceiptDraft();
        // There is nothing to share when there is no draft or the draft has no lines.
        if (draft == null || draft.Lines.Count == 0)
        {
            SetStatus(missingDraftMessage, true);
            return;
        }

        IsBusy = true;
        try
        {
            // The PDF is built on a worker thread while IsBusy disables the busy-gated commands.
            // Any failure during building or sharing becomes the status message.
            var pdf = await Task.Run(() => GenerateReceiptPdf(draft));
            await shareAsync("Receipt " + draft.DocumentNo, pdf, draft.DocumentNo);
            SetStatus(successMessage(draft.DocumentNo), false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task UpiPayBillAsync()
    {
        var draft = ResolveReceiptDraft();
        if (draft == null || draft.Lines.Count == 0)
        {
            SetStatus("Save the bill first, or add items for UPI payment.", true);
            return;
        }

        IsBusy = true;
        try
        {
            // With the database not ready, an empty payee address is passed.
            var upiVpa = database.IsReady ? settingsBll.Load(database.PosIniPath).ShopUpiVpa : "";
            // PaymentAmount is the amount entered as paid when that field is shown, and otherwise
            // the rounded payable amount; once the bill is saved and cleared, the saved bill's
            // payable amount is used.
            var amount = InvoiceItems.Count > 0 ? PaymentAmount : draft.AmountPayable;
            var opened = await billActions.TryOpenUpiPaymentAsync(amount, draft.DocumentNo, upiVpa, default);
            SetStatus(opened ? "UPI app opened with payable amount." : "No UPI app found on this device.", !opened);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ScanBarcodeAsync()
    {
        // On devices without scanning, the button only asks the view to focus the text box.
        if (!ShowBarcodeScanOption)
        {
            RequestBarcodeFocus?.Invoke();
            return;
        }

        IsBusy = true;
        try
        {
            // The scan is cancelled after two minutes; a timeout or a user cancel is reported as a
            // non-error.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2d));
            // Resumes on the captured context, because the code below sets bound properties and
            // adds a line.
            var code = await barcodeScanService.ScanAsync(cts.Token).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(code))
            {
                // A scanned code goes through the same path as typed text. The return skips the
                // focus request, while finally still clears IsBusy.
                BarcodeOrSearchText = code;
                AddItem();
                return;
            }
        }
        catch (OperationCanceledException)
        {
            SetStatus("Scan cancelled.", false);
            return;
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Reached only when the scan returned no code, so the user can type one instead.
        RequestBarcodeFocus?.Invoke();
    }

    protected static decimal ParseDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        // Invariant culture without thousands separators is tried first, then the current culture
        // with grouping. "12.5" parses at once, while "1,234" fails the first pass and, on a
        // culture using comma grouping, reads as 1234 on the second.
        if (decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
            || decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value))
        {
            // Negative input is clamped, so "-5" gives 0; text that fails both passes also gives
            // 0.
            return Math.Max(0m, value);
        }

        return 0m;
    }

    private static decimal ParseHandlingCharges(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        // Uses the same two-pass parsing and zero clamp as ParseDecimal. For example, on a culture
        // with a comma decimal separator, "2,5" fails the invariant pass and then reads as 2.5.
        if (decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
            || decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value))
        {
            return Math.Max(0m, value);
        }

        return 0m;
    }
}
