/*
 * Backs a service-transaction screen that works in four modes (Add, Edit, Delete, Cancel): it
 * holds every bound form value, raises change notifications for derived values, and turns UI
 * commands into calls on the transaction, customer, service and settings BLL classes. Data flows
 * from customer search and a filtered service picker into a list of lines, each carrying its own
 * function details. The form edits those details through shared fields that are copied to and from
 * the selected line. Totals and the GST split are computed on read and re-announced whenever
 * inputs change. Save, load and search calls run on the thread pool and their results are applied
 * back on the main thread. InitializeAsync must run first, because it loads settings and starts
 * the first transaction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Customers;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Services;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Transactions;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Setters throughout treat a false return from Set as "value unchanged" and skip their side
/// effects, so assigning the same value twice never re-runs filtering, syncing or notifications.
/// </summary>
public sealed class TransactionMasterState : NotifyBase
{
	private readonly IDatabaseService database;
	private readonly IAppBootstrapService bootstrap;
	private readonly TransactionsBLL transactionsBll;
	private readonly CustomersBLL customersBll;
	private readonly ServicesBLL servicesBll;
	private readonly SettingsBLL settingsBll;
	private readonly ServiceTaxBLL serviceTaxBll;
	private readonly IBillActionService billActions;
	private readonly AppState appState;
	/// <summary>
	/// Written only through the Mode property, whose setter re-raises every mode-dependent flag and
	/// the mode label.
	/// </summary>
	private TransactionMasterMode mode;
	private bool isBusy;
	private bool statusIsError;
	private string statusMessage = "";
	/// <summary>
	/// Replaced from settings in RefreshFromSettings; the same format is used both to write date
	/// strings and to parse them back exactly in ParseDate, so stored strings only round-trip while
	/// this value stays the same.
	/// </summary>
	private string dateFormat = "dd/MM/yyyy";
	/// <summary>
	/// shopState and customerState are compared by GstSupplyTax.IsInsideState to choose the
	/// CGST+SGST or IGST split; customerState is reset by ClearFormCore and recomputed by
	/// RefreshCustomerSupplyState.
	/// </summary>
	private string shopState = "";
	private string customerState = "";
	/// <summary>
	/// Re-read from settings at every BeginNewTransaction when the database is ready, so each new
	/// transaction id uses the current prefix.
	/// </summary>
	private string serviceInvoicePrefix = "";
	private string transactionId = "";
	private DateTime transactionDateValue = DateTime.Today;
	private string selectedStatusText = "Open";
	private string paymentType = "";
	private string receiptType = "Basic Receipt";
	private string salesExecutive = "";
	private string selectedModeText = "Add";
	/// <summary>
	/// Set after a successful Add save and cleared when a draft is loaded, when the first line of a
	/// new bill is added, or when the form returns to mode start; while set it keeps print and PDF
	/// available after the form has been emptied.
	/// </summary>
	private string lastSavedTransactionId;
	/// <summary>
	/// Incremented after each reset in the non-Add modes; only the change is meaningful, because
	/// FindListRevision is raised with it.
	/// </summary>
	private int findListRevision;
	/// <summary>
	/// Numeric status as read and written by ServiceTransactionStatus: the code treats 2 as
	/// cancelled, and it blocks Delete while the value is 0, which the delete message calls Open.
	/// </summary>
	private int status;
	/// <summary>
	/// Raised only while ApplyPickerSelection writes the search text, so the ServiceSearchText
	/// setter does not refilter and reselect in the middle of a selection.
	/// </summary>
	private bool suppressServiceFilter;
	private string customerSearchText = "";
	private string serviceSearchText = "";
	private string discountText = "";
	private string discountDescriptionText = "";
	private string advanceText = "";
	private string amountReturnedText = "";
	private bool invoiceInfoExpanded;
	private bool customerDetailsExpanded = true;
	private bool functionDetailsExpanded;
	/// <summary>
	/// Each function detail has a string form (stored on the line) and, for date and time, a picker
	/// value form; the selected line is the one that receives these values.
	/// </summary>
	private string functionDate = "";
	private string functionTime = "";
	private string functionVenue = "";
	private string dateDelivery = "";
	private string functionDescription = "";
	private DateTime functionDateValue = DateTime.Today;
	private TimeSpan functionTimeValue;
	private DateTime dateDeliveryValue = DateTime.Today;
	private CustomerListItem selectedCustomer;
	/// <summary>
	/// servicePickerItems and ServicePickerOptions are rebuilt together in the same order; each
	/// option string is the item's ListLine, and that string is how a picker choice is mapped back
	/// to a service.
	/// </summary>
	private readonly List<ServicePickerItem> servicePickerItems = new();
	/// <summary>
	/// Full catalog from ServicesBLL; the filter and the line tax-rate refresh both read from it.
	/// </summary>
	private readonly List<ServiceItem> allServices = new();
	private ServiceItem selectedPickerService;
	private ServicePickerItem selectedPickerItem;
	private string selectedServicePickerText;
	private ServiceTransactionLine selectedLine;
	/// <summary>
	/// loadedSummary and loadedAdvance are captured when an existing transaction is opened and feed
	/// PreviousOutstanding and PreviousAdvance in BuildDraft; ClearFormCore resets both.
	/// </summary>
	private ServiceTransactionSummary loadedSummary;
	private double loadedAdvance;

	public TransactionMasterState(IDatabaseService database, IAppBootstrapService bootstrap, TransactionsBLL transactionsBll,
		CustomersBLL customersBll, ServicesBLL servicesBll, SettingsBLL settingsBll, ServiceTaxBLL serviceTaxBll, IBillActionService billActions, AppState appState)
	{
		this.database = database;
		this.bootstrap = bootstrap;
		this.transactionsBll = transactionsBll;
		this.customersBll = customersBll;
		this.servicesBll = servicesBll;
		this.settingsBll = settingsBll;
		this.serviceTaxBll = serviceTaxBll;
		this.billActions = billActions;
		this.appState = appState;
		// Reacts to shared app state: a settings change reloads everything derived from settings,
		// an inventory change reloads the service catalog, a tax-mode change re-announces tax
		// properties and recomputes every line's rate, and a currency change only needs the
		// formatted totals re-raised.
		appState.PropertyChanged += (_, e) =>
		{
			if (e.PropertyName == nameof(AppState.SettingsRevision))
			{
				RefreshFromSettings();
				return;
			}

			if (e.PropertyName == nameof(AppState.InventoryRevision))
			{
				RefreshInventoryCatalog();
				return;
			}

			if (e.PropertyName is nameof(AppState.BillTaxMode)
				or nameof(AppState.BillTaxModeLabel)
				or nameof(AppState.IsGstMode)
				or nameof(AppState.IsVatMode)
				or nameof(AppState.IsGeneralTaxMode))
			{
				NotifyTaxModeProperties();
				RefreshLineTaxRates();
			}

			if (e.PropertyName == nameof(AppState.CurrencySymbol))
				RefreshTotals();
		};
		Lines = new ObservableCollection<ServiceTransactionLine>();
		CustomerResults = new ObservableCollection<CustomerListItem>();
		ServicePickerOptions = new ObservableCollection<string>();
		TransactionResults = new ObservableCollection<ServiceTransactionSummary>();
		PaymentTypes = new ObservableCollection<string>();
		// Starts with the editable options; ApplyInvoiceStatusForMode and
		// ApplyInvoiceStatusFromDraft later replace the list to suit the mode or the loaded
		// status.
		StatusOptions = new ObservableCollection<string>(ServiceTransactionStatus.EditableOptions);
		ModeOptions = new ObservableCollection<string>(TransactionMasterModeExtensions.OptionLabels);
		SelectCustomerCommand = new Command<CustomerListItem>(SelectCustomer);
		SelectTransactionCommand = new Command<ServiceTransactionSummary>(SelectTransaction);
		SelectLineCommand = new Command<ServiceTransactionLine>(SelectLine);
		// Executable only with a picked service, while not busy, and in Add or Edit mode;
		// RefreshCommands has to run whenever any of these inputs change, or the button keeps its
		// old state.
		AddLineCommand = new Command(AddLine, () => SelectedPickerService is not null && !IsBusy && ShowServicePicker);
		RemoveLineCommand = new Command<ServiceTransactionLine>(RemoveLine);
		// SaveCommand and the two export commands wrap async methods that catch their own
		// exceptions and report them through SetStatus.
		SaveCommand = new Command(async () => await SaveAsync(), () => CanSave);
		PdfCommand = new Command(async () => await ExportPdfAsync(), () => CanExport);
		PrintCommand = new Command(async () => await PrintAsync(), () => CanExport);
		ClearCommand = new Command(ClearForm);
		ToggleCustomerDetailsCommand = new Command(() => CustomerDetailsExpanded = !CustomerDetailsExpanded);
		ToggleInvoiceInfoCommand = new Command(() => InvoiceInfoExpanded = !InvoiceInfoExpanded);
		ToggleFunctionDetailsCommand = new Command(() => FunctionDetailsExpanded = !FunctionDetailsExpanded);
		ClearCustomerCommand = new Command(ClearCustomer);
	}

	public ObservableCollection<ServiceTransactionLine> Lines { get; }
	public ObservableCollection<CustomerListItem> CustomerResults { get; }
	public ObservableCollection<string> ServicePickerOptions { get; }
	public ObservableCollection<ServiceTransactionSummary> TransactionResults { get; }
	public ObservableCollection<string> PaymentTypes { get; }
	public ObservableCollection<string> StatusOptions { get; }
	public ObservableCollection<string> ModeOptions { get; }

	/// <summary>
	/// Maps the picker label to a mode and switches only when the mode really differs, since
	/// SetMode clears the form.
	/// </summary>
	public string SelectedModeText
	{
		get => selectedModeText;
		set
		{
			if (!Set(ref selectedModeText, value)) return;
			var newMode = TransactionMasterModeExtensions.FromOptionLabel(value);
			if (mode != newMode)
				SetMode(newMode);
		}
	}

	public bool HasCustomerResults => CustomerResults.Count > 0;

	/// <summary>
	/// The picker binds to display strings, so a choice is resolved back to its item by exact
	/// ordinal text; if two services format to the same line the first one wins. The choice also
	/// copies the service id into the search box without refiltering.
	/// </summary>
	public string SelectedServicePickerText
	{
		get => selectedServicePickerText;
		set
		{
			if (!Set(ref selectedServicePickerText, value))
				return;

			var item = FindPickerItemByLine(value);
			ApplyPickerSelection(item, syncSearchText: true, updatePickerText: false);
		}
	}

	public bool HasAvailableServices => ServicePickerOptions.Count > 0;

	public bool HasTransactionResults => TransactionResults.Count > 0;

	public bool HasLines => Lines.Count > 0;

	public bool IsAddMode => Mode == TransactionMasterMode.Add;

	public bool IsEditMode => Mode == TransactionMasterMode.Edit;

	public bool IsDeleteMode => Mode == TransactionMasterMode.Delete;

	public bool IsCancelMode => Mode == TransactionMasterMode.Cancel;

	public bool ShowTransactionSearch => Mode is TransactionMasterMode.Edit or TransactionMasterMode.Delete or TransactionMasterMode.Cancel;

	public int FindListRevision => findListRevision;

	public bool ShowAmountReturned => Mode == TransactionMasterMode.Cancel;

	public bool ShowServicePicker => Mode is TransactionMasterMode.Add or TransactionMasterMode.Edit;

	public bool IsFormReadOnly => Mode is TransactionMasterMode.Delete or TransactionMasterMode.Cancel;

	public bool CanEditInvoiceInfo => !IsFormReadOnly;

	public bool CanEditStatus => !IsFormReadOnly && !StatusIsCancelled;

	public bool StatusIsCancelled => status == 2;

	/// <summary>
	/// A receipt type choice is offered only in GST or VAT mode.
	/// </summary>
	public bool ShowReceiptTypeOption => appState.IsGstMode || appState.IsVatMode;

	public BillTaxMode BillTaxMode => appState.BillTaxMode;
	public string BillTaxModeLabel => appState.BillTaxModeLabel;
	public bool IsGstMode => appState.IsGstMode;
	public bool IsVatMode => appState.IsVatMode;
	public bool IsGeneralTaxMode => appState.IsGeneralTaxMode;

	public string TaxSummaryLabel => appState.BillTaxMode switch
	{
		BillTaxMode.Vat => "VAT",
		BillTaxMode.Gst => "GST",
		_ => "Tax",
	};

	public bool ShowGstBreakdown => appState.IsGstMode;
	public bool ShowVatTax => appState.IsVatMode;
	public bool ShowGeneralTax => appState.IsGeneralTaxMode;
	/// <summary>
	/// Outside GST mode this is always true, which also means a customer change cannot flip it
	/// there.
	/// </summary>
	public bool IsInsideStateSupply => !ShowGstBreakdown || GstSupplyTax.IsInsideState(shopState, customerState);
	/// <summary>
	/// CGST and SGST are each half of TaxAmount rounded to two decimals, for example 18.5 gives
	/// 9.25 and 9.25; the two rounded halves need not add back to TaxAmount exactly, while IGST is
	/// the full unrounded amount.
	/// </summary>
	public double Cgst => ShowGstBreakdown && IsInsideStateSupply ? Math.Round(TaxAmount / 2d, 2) : 0d;
	public double Sgst => ShowGstBreakdown && IsInsideStateSupply ? Math.Round(TaxAmount / 2d, 2) : 0d;
	public double Igst => ShowGstBreakdown && !IsInsideStateSupply ? TaxAmount : 0d;
	public string CgstText => CurrencyFormatter.Format(Cgst);
	public string SgstText => CurrencyFormatter.Format(Sgst);
	public string IgstText => CurrencyFormatter.Format(Igst);
	public string SupplyTypeLabel => ShowGstBreakdown
		? IsInsideStateSupply ? "Inside state (SGST + CGST)" : "Outside state (IGST)"
		: "";
	public string LineTaxColumnLabel => appState.BillTaxMode.ToTaxTypeGridLabel() + " %";

	public IReadOnlyList<string> ReceiptTypeOptions => PosReceiptTypeExtensions.Options;

	public PosReceiptType SelectedReceiptType => PosReceiptTypeExtensions.FromLabel(ReceiptType);

	public string ReceiptDocumentTitle => appState.BillTaxMode switch
	{
		BillTaxMode.Vat => "VAT Invoice (Services)",
		BillTaxMode.Gst => "Tax Invoice (Services)",
		_ => "Service Transaction",
	};

	public string ModeTitle => Mode switch
	{
		TransactionMasterMode.Edit => "Edit Transaction",
		TransactionMasterMode.Delete => "Delete Transaction",
		TransactionMasterMode.Cancel => "Cancel Transaction",
		_ => "Add Transaction",
	};

	public string SaveButtonText => Mode switch
	{
		TransactionMasterMode.Edit => "Update",
		TransactionMasterMode.Delete => "Delete",
		TransactionMasterMode.Cancel => "Cancel Transaction",
		_ => "Save",
	};

	public Color SaveButtonColor => Mode switch
	{
		TransactionMasterMode.Delete => Color.FromArgb("#DC2626"),
		_ => Color.FromArgb("#16A34A"),
	};

	/// <summary>
	/// Private: only SetMode assigns it. The label is written to the backing field directly, so the
	/// SelectedModeText setter, and with it SetMode, is not re-entered.
	/// </summary>
	public TransactionMasterMode Mode
	{
		get => mode;
		private set
		{
			if (!Set(ref mode, value)) return;
			selectedModeText = TransactionMasterModeExtensions.ToOptionLabel(value);
			OnPropertyChanged(nameof(SelectedModeText));
			OnPropertyChanged(nameof(IsAddMode));
			OnPropertyChanged(nameof(IsEditMode));
			OnPropertyChanged(nameof(IsDeleteMode));
			OnPropertyChanged(nameof(IsCancelMode));
			OnPropertyChanged(nameof(ShowTransactionSearch));
			OnPropertyChanged(nameof(ShowAmountReturned));
			OnPropertyChanged(nameof(ShowServicePicker));
			OnPropertyChanged(nameof(IsFormReadOnly));
			OnPropertyChanged(nameof(CanEditInvoiceInfo));
			OnPropertyChanged(nameof(CanEditStatus));
			OnPropertyChanged(nameof(CanEditFunctionDetails));
			OnPropertyChanged(nameof(ModeTitle));
			OnPropertyChanged(nameof(SaveButtonText));
			OnPropertyChanged(nameof(SaveButtonColor));
			OnPropertyChanged(nameof(CanSave));
			RefreshCommands();
		}
	}

	/// <summary>
	/// Private because ids come from BeginNewTransaction or a loaded draft.
	/// </summary>
	public string TransactionId
	{
		get => transactionId;
		private set
		{
			if (!Set(ref transactionId, value)) return;
			NotifyInvoiceInfoSummary();
		}
	}

	public DateTime TransactionDateValue
	{
		get => transactionDateValue;
		set
		{
			if (!Set(ref transactionDateValue, value)) return;
			NotifyInvoiceInfoSummary();
		}
	}

	/// <summary>
	/// Blank values are ignored, so clearing and refilling StatusOptions cannot wipe the current
	/// status; a real value is parsed into the numeric status.
	/// </summary>
	public string SelectedStatusText
	{
		get => selectedStatusText;
		set
		{
			if (string.IsNullOrWhiteSpace(value) || !Set(ref selectedStatusText, value))
				return;
			status = ServiceTransactionStatus.FromText(value);
			NotifyInvoiceInfoSummary();
		}
	}

	public string PaymentType
	{
		get => paymentType;
		set
		{
			if (!Set(ref paymentType, value)) return;
			NotifyInvoiceInfoSummary();
		}
	}

	public string ReceiptType
	{
		get => receiptType;
		set
		{
			if (!Set(ref receiptType, value)) return;
			NotifyInvoiceInfoSummary();
		}
	}

	public string SalesExecutive
	{
		get => salesExecutive;
		set
		{
			if (!Set(ref salesExecutive, value)) return;
			NotifyInvoiceInfoSummary();
		}
	}

	public string CustomerSearchText
	{
		get => customerSearchText;
		set => Set(ref customerSearchText, value);
	}

	/// <summary>
	/// Every accepted change refilters the picker unless ApplyPickerSelection is writing the text.
	/// </summary>
	public string ServiceSearchText
	{
		get => serviceSearchText;
		set
		{
			if (!Set(ref serviceSearchText, value)) return;
			if (!suppressServiceFilter) ApplyServiceFilter();
		}
	}

	/// <summary>
	/// Discount and advance are kept as text and parsed on each read through ParseDouble, so
	/// unparsable input counts as 0 in the totals.
	/// </summary>
	public string DiscountText
	{
		get => discountText;
		set
		{
			if (!Set(ref discountText, value)) return;
			RefreshTotals();
		}
	}

	public string DiscountDescriptionText { get => discountDescriptionText; set => Set(ref discountDescriptionText, value); }

	public string AdvanceText
	{
		get => advanceText;
		set
		{
			if (!Set(ref advanceText, value)) return;
			RefreshTotals();
		}
	}

	/// <summary>
	/// Read only by CancelExisting; ApplyDraft pre-fills it with the transaction's advance.
	/// </summary>
	public string AmountReturnedText { get => amountReturnedText; set => Set(ref amountReturnedText, value); }

	public bool CustomerDetailsExpanded
	{
		get => customerDetailsExpanded;
		set
		{
			if (!Set(ref customerDetailsExpanded, value)) return;
			OnPropertyChanged(nameof(CustomerDetailsToggleText));
			OnPropertyChanged(nameof(ShowCollapsedCustomerSummary));
		}
	}

	public bool InvoiceInfoExpanded
	{
		get => invoiceInfoExpanded;
		set
		{
			if (!Set(ref invoiceInfoExpanded, value)) return;
			OnPropertyChanged(nameof(InvoiceInfoToggleText));
			OnPropertyChanged(nameof(ShowCollapsedInvoiceSummary));
		}
	}

	public bool FunctionDetailsExpanded
	{
		get => functionDetailsExpanded;
		set
		{
			if (!Set(ref functionDetailsExpanded, value)) return;
			OnPropertyChanged(nameof(FunctionDetailsToggleText));
			OnPropertyChanged(nameof(ShowCollapsedFunctionSummary));
		}
	}

	public string CustomerDetailsToggleText => CustomerDetailsExpanded ? "▼ Customer Details" : "▶ Customer Details";
	public bool ShowCollapsedCustomerSummary => HasSelectedCustomer && !CustomerDetailsExpanded;
	public string InvoiceInfoToggleText => InvoiceInfoExpanded ? "▼ Invoice Info" : "▶ Invoice Info";
	public bool ShowCollapsedInvoiceSummary => !InvoiceInfoExpanded;
	public string FunctionDetailsToggleText => FunctionDetailsExpanded ? "▼ Function Details" : "▶ Function Details";
	public bool ShowCollapsedFunctionSummary => HasSelectedLine && !FunctionDetailsExpanded;
	public string DatePickerFormat => dateFormat;
	public bool CanEditFunctionDetails => !IsFormReadOnly;

	/// <summary>
	/// Picker value: writing it also writes the string form in the current date format and pushes
	/// both to the selected line.
	/// </summary>
	public DateTime FunctionDateValue
	{
		get => functionDateValue;
		set
		{
			if (!Set(ref functionDateValue, value)) return;
			functionDate = value.ToString(dateFormat, CultureInfo.InvariantCulture);
			OnPropertyChanged(nameof(FunctionDate));
			SyncFunctionDetailsToSelectedLine();
			NotifyFunctionDetailsSummary();
		}
	}

	/// <summary>
	/// Time is formatted by adding the span to today, so 14:30 shows as "14:30"; a span past 24
	/// hours wraps, so 25:00 shows as "01:00".
	/// </summary>
	public TimeSpan FunctionTimeValue
	{
		get => functionTimeValue;
		set
		{
			if (!Set(ref functionTimeValue, value)) return;
			functionTime = DateTime.Today.Add(value).ToString("HH:mm", CultureInfo.InvariantCulture);
			OnPropertyChanged(nameof(FunctionTime));
			SyncFunctionDetailsToSelectedLine();
			NotifyFunctionDetailsSummary();
		}
	}

	public DateTime DateDeliveryValue
	{
		get => dateDeliveryValue;
		set
		{
			if (!Set(ref dateDeliveryValue, value)) return;
			dateDelivery = value.ToString(dateFormat, CultureInfo.InvariantCulture);
			OnPropertyChanged(nameof(DateDelivery));
			SyncFunctionDetailsToSelectedLine();
			NotifyFunctionDetailsSummary();
		}
	}

	/// <summary>
	/// All string setters push to the selected line, but the sync rebuilds the date, time and
	/// delivery strings from the picker values before copying them; only venue and description
	/// reach the line exactly as typed.
	/// </summary>
	public string FunctionDate { get => functionDate; set { if (!Set(ref functionDate, value)) return; SyncFunctionDetailsToSelectedLine(); NotifyFunctionDetailsSummary(); } }
	public string FunctionTime { get => functionTime; set { if (!Set(ref functionTime, value)) return; SyncFunctionDetailsToSelectedLine(); NotifyFunctionDetailsSummary(); } }
	public string FunctionVenue { get => functionVenue; set { if (!Set(ref functionVenue, value)) return; SyncFunctionDetailsToSelectedLine(); NotifyFunctionDetailsSummary(); } }
	public string DateDelivery { get => dateDelivery; set { if (!Set(ref dateDelivery, value)) return; SyncFunctionDetailsToSelectedLine(); NotifyFunctionDetailsSummary(); } }
	public string FunctionDescription { get => functionDescription; set { if (!Set(ref functionDescription, value)) return; SyncFunctionDetailsToSelectedLine(); NotifyFunctionDetailsSummary(); } }

	/// <summary>
	/// Private: customers are set by SelectCustomer, ClearCustomer, ApplyDraft and ClearFormCore,
	/// and each change re-evaluates CanSave.
	/// </summary>
	public CustomerListItem SelectedCustomer
	{
		get => selectedCustomer;
		private set
		{
			if (!Set(ref selectedCustomer, value)) return;
			OnPropertyChanged(nameof(SelectedCustomerName));
			OnPropertyChanged(nameof(SelectedCustomerId));
			OnPropertyChanged(nameof(HasSelectedCustomer));
			OnPropertyChanged(nameof(SelectedCustomerSummary));
			OnPropertyChanged(nameof(ShowCollapsedCustomerSummary));
			OnPropertyChanged(nameof(CanSave));
			RefreshCommands();
		}
	}

	public ServiceItem SelectedPickerService => selectedPickerService;

	/// <summary>
	/// Before switching, the form is first written into the outgoing line so its edits are kept.
	/// Re-selecting the same line only re-asserts its IsSelected flag. A real switch clears the old
	/// flag, sets the new one and loads the new line's details into the form.
	/// </summary>
	public ServiceTransactionLine SelectedLine
	{
		get => selectedLine;
		set
		{
			SyncFunctionDetailsToSelectedLine();
			if (ReferenceEquals(selectedLine, value))
			{
				if (value is not null) value.IsSelected = true;
				return;
			}

			if (selectedLine is not null)
				selectedLine.IsSelected = false;

			if (!Set(ref selectedLine, value)) return;

			if (selectedLine is not null)
				selectedLine.IsSelected = true;

			LoadFunctionDetailsFromSelectedLine();
			OnPropertyChanged(nameof(HasSelectedLine));
			OnPropertyChanged(nameof(SelectedLineSummary));
			OnPropertyChanged(nameof(ShowCollapsedFunctionSummary));
			NotifyFunctionDetailsSummary();
		}
	}

	public string SelectedCustomerId => SelectedCustomer?.CustomerId ?? "";
	/// <summary>
	/// Falls back to the id when there is no display name, which is the case for a loaded
	/// transaction, because ApplyDraft builds the customer item from the id and balance only.
	/// </summary>
	public string SelectedCustomerName => SelectedCustomer is null ? "" : (string.IsNullOrWhiteSpace(SelectedCustomer.DisplayName) ? SelectedCustomer.CustomerId : SelectedCustomer.DisplayName);

	public string SelectedCustomerSummary
	{
		get
		{
			if (!HasSelectedCustomer) return "No customer selected";
			return $"{SelectedCustomerName}  ·  {SelectedCustomerId}";
		}
	}
	public bool HasSelectedCustomer => SelectedCustomer is not null;
	public bool HasSelectedLine => SelectedLine is not null;
	public string SelectedLineSummary => SelectedLine is null ? "Select a service line to edit function details." : $"Editing: {SelectedLine.ServiceName}";

	/// <summary>
	/// Blank id, payment and user show as a dash, and the receipt part is reduced to Detailed or
	/// Basic.
	/// </summary>
	public string InvoiceInfoSummary
	{
		get
		{
			var id = string.IsNullOrWhiteSpace(TransactionId) ? "—" : TransactionId.Trim();
			var date = TransactionDateValue.ToString(dateFormat, CultureInfo.InvariantCulture);
			var payment = string.IsNullOrWhiteSpace(PaymentType) ? "—" : PaymentType;
			var statusText = ServiceTransactionStatus.ToText(status);
			var user = string.IsNullOrWhiteSpace(SalesExecutive) ? "—" : SalesExecutive.Trim();
			var receipt = PosReceiptTypeExtensions.FromLabel(ReceiptType) == PosReceiptType.Detailed ? "Detailed" : "Basic";
			return $"{id}  ·  {date}  ·  {statusText}  ·  {payment}  ·  {user}  ·  {receipt}";
		}
	}

	/// <summary>
	/// Joins the non-blank details in the order date, time, venue, delivery; with only time "18:00"
	/// and venue "Hall A" it reads "18:00  ·  Hall A". When no detail is filled it falls back to
	/// the service name.
	/// </summary>
	public string FunctionDetailsSummary
	{
		get
		{
			if (SelectedLine is null) return "No line selected";
			var parts = new List<string>();
			if (!string.IsNullOrWhiteSpace(FunctionDate)) parts.Add(FunctionDate.Trim());
			if (!string.IsNullOrWhiteSpace(FunctionTime)) parts.Add(FunctionTime.Trim());
			if (!string.IsNullOrWhiteSpace(FunctionVenue)) parts.Add(FunctionVenue.Trim());
			if (!string.IsNullOrWhiteSpace(DateDelivery)) parts.Add("Delivery " + DateDelivery.Trim());
			return parts.Count > 0 ? string.Join("  ·  ", parts) : SelectedLine.ServiceName;
		}
	}

	/// <summary>
	/// Totals are computed on every read: with line amounts 1000 and 500 carrying tax 90 and 45, a
	/// discount of 100 and an advance of 2000, Gross is 1500, Net 1400 and Grand 1535, and Balance
	/// is max(0, 1535 − 2000) = 0. Tax comes from the lines and is not reduced by the discount.
	/// </summary>
	public double GrossAmount => Lines.Sum(l => l.Amount);
	public double TaxAmount => Lines.Sum(l => l.TotalTax);
	public double DiscountAmount => ParseDouble(DiscountText);
	public double NetAmount => GrossAmount - DiscountAmount;
	public double GrandTotal => NetAmount + TaxAmount;
	public double Advance => ParseDouble(AdvanceText);
	public double Balance => Math.Max(0, GrandTotal - Advance);

	public string GrossAmountText => CurrencyFormatter.Format(GrossAmount);
	public string TaxAmountText => CurrencyFormatter.Format(TaxAmount);
	public string NetAmountText => CurrencyFormatter.Format(NetAmount);
	public string GrandTotalText => CurrencyFormatter.Format(GrandTotal);
	public string BalanceText => CurrencyFormatter.Format(Balance);

	/// <summary>
	/// Nothing can be saved while busy. Add needs a customer and at least one line, Edit also needs
	/// an id, Delete needs an id and a non-zero status, and Cancel needs only an id.
	/// </summary>
	public bool CanSave
	{
		get
		{
			if (IsBusy)
				return false;

			return Mode switch
			{
				TransactionMasterMode.Add => SelectedCustomer is not null && Lines.Count > 0,
				TransactionMasterMode.Edit => !string.IsNullOrWhiteSpace(TransactionId) && SelectedCustomer is not null && Lines.Count > 0,
				TransactionMasterMode.Delete => !string.IsNullOrWhiteSpace(TransactionId) && status != 0,
				TransactionMasterMode.Cancel => !string.IsNullOrWhiteSpace(TransactionId),
				_ => false,
			};
		}
	}

	/// <summary>
	/// After an Add save the form holds no lines but keeps the saved id, which is the state in
	/// which the post-save bill actions are shown and export still works.
	/// </summary>
	public bool CanExport => Lines.Count > 0 || !string.IsNullOrWhiteSpace(lastSavedTransactionId);
	public bool ShowPostSaveBillActions => !string.IsNullOrWhiteSpace(lastSavedTransactionId) && Lines.Count == 0;
	public bool ShowSaveBillAction => !ShowPostSaveBillActions;
	public bool CanUsePostSaveActions => !IsBusy && !string.IsNullOrWhiteSpace(lastSavedTransactionId);

	/// <summary>
	/// Private: set only around SaveAsync, and every change re-evaluates the command states.
	/// </summary>
	public bool IsBusy
	{
		get => isBusy;
		private set
		{
			if (!Set(ref isBusy, value)) return;
			OnPropertyChanged(nameof(CanSave));
			OnPropertyChanged(nameof(CanUsePostSaveActions));
			RefreshCommands();
		}
	}

	public string StatusMessage
	{
		get => statusMessage;
		private set
		{
			if (!Set(ref statusMessage, value)) return;
			OnPropertyChanged(nameof(HasStatusMessage));
		}
	}

	public bool StatusIsError { get => statusIsError; private set => Set(ref statusIsError, value); }
	public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

	public ICommand SelectCustomerCommand { get; }
	public ICommand SelectTransactionCommand { get; }
	public ICommand SelectLineCommand { get; }
	public ICommand AddLineCommand { get; }
	public ICommand RemoveLineCommand { get; }
	public ICommand SaveCommand { get; }
	public ICommand PdfCommand { get; }
	public ICommand PrintCommand { get; }
	public ICommand ClearCommand { get; }
	public ICommand ToggleCustomerDetailsCommand { get; }
	public ICommand ToggleInvoiceInfoCommand { get; }
	public ICommand ToggleFunctionDetailsCommand { get; }
	public ICommand ClearCustomerCommand { get; }

	/// <summary>
	/// After the bootstrap await with ConfigureAwait(false) the code may be on a pool thread, so
	/// all UI state is updated through the main thread. The status shows the database's last error
	/// when it is not ready, and the first transaction is started in Add mode.
	/// </summary>
	public async Task InitializeAsync()
	{
		await bootstrap.InitializeAsync().ConfigureAwait(false);
		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			RefreshFromSettings(true);
			SetStatus(database.IsReady ? TransactionMasterModeExtensions.ToStatusMessage(Mode, true) : database.LastError ?? TransactionMasterModeExtensions.ToStatusMessage(Mode, false), !database.IsReady);
		});
	}

	/// <summary>
	/// Does nothing when the database is not ready, so the current picker list is kept.
	/// </summary>
	public void RefreshInventoryCatalog()
	{
		if (!database.IsReady) return;
		ReloadAvailableServices();
	}

	/// <summary>
	/// Order matters: the date format and shop state are set before the supply state and picker
	/// lines are rebuilt, and payment types are loaded before a new transaction picks the first
	/// one. Without the flag, Add mode starts a new transaction only when there are no lines, so a
	/// settings change does not discard a bill in progress.
	/// </summary>
	private void RefreshFromSettings(bool beginNewWhenAddMode = false)
	{
		var settings = database.IsReady ? settingsBll.Load(database.PosIniPath) : new AppSettings();
		dateFormat = settings.DateFormat;
		shopState = settings.State?.Trim() ?? "";
		serviceInvoicePrefix = settings.ServiceInvoicePrefix;
		OnPropertyChanged(nameof(DatePickerFormat));
		RefreshCustomerSupplyState();
		NotifyTaxModeProperties();
		ReloadPaymentTypes(settings.PaymentMethods);
		SalesExecutive = appState.CurrentUserName;
		ReloadAvailableServices();
		RefreshTotals();
		if (beginNewWhenAddMode && Mode == TransactionMasterMode.Add)
		{
			BeginNewTransaction();
			return;
		}

		if (Mode == TransactionMasterMode.Add && Lines.Count == 0)
			BeginNewTransaction();
	}

	/// <summary>
	/// Switches to Edit first, which clears the form, then searches synchronously for up to 10
	/// matches and prefers a case-insensitive exact id over the first result; for input "12" a
	/// result with id "12" wins over one listed earlier.
	/// </summary>
	public void LoadTransactionFromSearch(string transactionId)
	{
		if (!database.IsReady)
		{
			SetStatus("Database not ready.", true);
			return;
		}

		var trimmed = transactionId?.Trim() ?? "";
		if (string.IsNullOrWhiteSpace(trimmed))
		{
			SetStatus("Enter a transaction ID.", true);
			return;
		}

		SetMode(TransactionMasterMode.Edit);
		SetStatus("Loading transaction...", false);

		var results = transactionsBll.SearchTransactions(trimmed, maxResults: 10, out var error);
		if (!string.IsNullOrWhiteSpace(error))
		{
			SetStatus(error, true);
			return;
		}

		if (results.Count == 0)
		{
			SetStatus($"No service transaction matching '{trimmed}' was found.", true);
			return;
		}

		var match = results.FirstOrDefault(r => r.TransactionId.Equals(trimmed, StringComparison.OrdinalIgnoreCase)) ?? results[0];
		SelectTransaction(match);
	}

	/// <summary>
	/// Results are cleared before the term is checked, so a blank search leaves the list empty; at
	/// most 20 matches are shown, and read-only modes ignore searches.
	/// </summary>
	public void SearchCustomers(string text = null)
	{
		if (!database.IsReady || IsFormReadOnly) return;

		var term = (text ?? CustomerSearchText).Trim();
		CustomerResults.Clear();
		OnPropertyChanged(nameof(HasCustomerResults));
		if (string.IsNullOrWhiteSpace(term))
			return;

		var items = customersBll.SearchCustomers(term, maxResults: 20, out var error);
		if (!string.IsNullOrWhiteSpace(error))
		{
			SetStatus(error, true);
			return;
		}

		foreach (var item in items)
			CustomerResults.Add(item);
		OnPropertyChanged(nameof(HasCustomerResults));
	}

	/// <summary>
	/// Clears the catalog and both picker lists before checking readiness, so a database that is
	/// not ready, or a listing error, leaves an empty picker.
	/// </summary>
	private void ReloadAvailableServices()
	{
		allServices.Clear();
		servicePickerItems.Clear();
		ServicePickerOptions.Clear();
		OnPropertyChanged(nameof(HasAvailableServices));

		if (!database.IsReady)
			return;

		var items = servicesBll.ListServices(out var error);
		if (!string.IsNullOrWhiteSpace(error))
		{
			SetStatus(error, true);
			return;
		}

		foreach (var item in items)
			allServices.Add(item);

		ApplyServiceFilter();
	}

	/// <summary>
	/// The previously picked id is remembered before the lists are rebuilt, so the selection can
	/// survive a refilter. Each display line embeds the current tax label and the rate resolved for
	/// the current mode, which means every refilter resolves tax rates for every listed service.
	/// </summary>
	private void ApplyServiceFilter()
	{
		var previousId = SelectedPickerService?.ServiceTypeId;
		var term = (ServiceSearchText ?? "").Trim();
		var filtered = FilterServices(allServices, term).ToList();
		var taxLabel = appState.BillTaxMode.ToTaxTypeGridLabel();
		var items = filtered
			.Select(item => new ServicePickerItem
			{
				Service = item,
				ListLine = item.FormatListLine(taxLabel, ResolveServiceTaxRate(item)),
			})
			.ToList();

		servicePickerItems.Clear();
		ServicePickerOptions.Clear();
		foreach (var item in items)
		{
			servicePickerItems.Add(item);
			ServicePickerOptions.Add(item.ListLine);
		}

		var preferred = ResolvePickerSelection(items, term, previousId);
		ApplyPickerSelection(preferred, syncSearchText: false, updatePickerText: true);
		OnPropertyChanged(nameof(HasAvailableServices));
		RefreshCommands();
	}

	private ServicePickerItem FindPickerItemByLine(string line)
	{
		if (string.IsNullOrWhiteSpace(line))
			return null;

		return servicePickerItems.FirstOrDefault(i =>
			string.Equals(i.ListLine, line, StringComparison.Ordinal));
	}

	/// <summary>
	/// Tiers stop at the first that matches anything: exact id, then id prefix, then name or type
	/// containing the term. With ids "S1" and "S10", "S1" returns only S1 while "S" returns both;
	/// ids and display names are dereferenced without null checks.
	/// </summary>
	private static IEnumerable<ServiceItem> FilterServices(IReadOnlyList<ServiceItem> services, string term)
	{
		if (string.IsNullOrWhiteSpace(term))
			return services;

		var idMatches = services.Where(s =>
			string.Equals(s.ServiceTypeId, term, StringComparison.OrdinalIgnoreCase)).ToList();
		if (idMatches.Count > 0)
			return idMatches;

		var idStarts = services.Where(s =>
			s.ServiceTypeId.StartsWith(term, StringComparison.OrdinalIgnoreCase)).ToList();
		if (idStarts.Count > 0)
			return idStarts;

		return services.Where(s =>
			(s.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase))
			|| (!string.IsNullOrWhiteSpace(s.ServiceType) && s.ServiceType.Contains(term, StringComparison.OrdinalIgnoreCase)));
	}

	/// <summary>
	/// With a search term, the choice is an exact id, then the only id starting with the term, then
	/// the only item whose name contains it, then the sole item. Without such a match it keeps the
	/// previous id when still listed, and otherwise falls back to the first item.
	/// </summary>
	private static ServicePickerItem ResolvePickerSelection(IReadOnlyList<ServicePickerItem> items, string term, string previousId)
	{
		if (items.Count == 0)
			return null;

		if (!string.IsNullOrWhiteSpace(term))
		{
			var exactId = items.FirstOrDefault(i =>
				string.Equals(i.Service.ServiceTypeId, term, StringComparison.OrdinalIgnoreCase));
			if (exactId is not null)
				return exactId;

			var idStarts = items.Where(i =>
				i.Service.ServiceTypeId.StartsWith(term, StringComparison.OrdinalIgnoreCase)).ToList();
			if (idStarts.Count == 1)
				return idStarts[0];

			var nameStarts = items.Where(i =>
				i.Service.DisplayName.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
			if (nameStarts.Count == 1)
				return nameStarts[0];

			if (items.Count == 1)
				return items[0];
		}

		if (!string.IsNullOrWhiteSpace(previousId))
		{
			var previous = items.FirstOrDefault(i =>
				string.Equals(i.Service.ServiceTypeId, previousId, StringComparison.OrdinalIgnoreCase));
			if (previous is not null)
				return previous;
		}

		return items.FirstOrDefault();
	}

	/// <summary>
	/// Updates the backing fields directly. The picker text is rewritten only when the change did
	/// not come from the picker itself, so a picker write is not echoed back.
	/// </summary>
	private void ApplyPickerSelection(ServicePickerItem value, bool syncSearchText, bool updatePickerText)
	{
		selectedPickerItem = value;
		selectedPickerService = value?.Service;

		if (updatePickerText)
		{
			var line = value?.ListLine;
			if (!string.Equals(selectedServicePickerText, line, StringComparison.Ordinal))
			{
				selectedServicePickerText = line;
				OnPropertyChanged(nameof(SelectedServicePickerText));
			}
		}

		OnPropertyChanged(nameof(SelectedPickerService));

		if (syncSearchText)
		{
			var id = value?.Service.ServiceTypeId;
			if (!string.IsNullOrWhiteSpace(id)
				&& !string.Equals(serviceSearchText, id, StringComparison.OrdinalIgnoreCase))
			{
				// The flag is reset in finally so an exception from a change handler cannot leave
				// filtering switched off.
				suppressServiceFilter = true;
				try
				{
					var _ = Set(ref serviceSearchText, id);
					OnPropertyChanged(nameof(ServiceSearchText));
				}
				finally
				{
					suppressServiceFilter = false;
				}
			}
		}

		RefreshCommands();
	}

	/// <summary>
	/// Not awaited: callers continue before results arrive, and any exception stays inside the
	/// discarded task.
	/// </summary>
	public void SearchTransactions(string text = null) => _ = SearchTransactionsAsync(text);

	/// <summary>
	/// Does nothing in Add mode. The query of up to 30 results runs on the thread pool; the list is
	/// always cleared on the main thread, and on error it stays empty.
	/// </summary>
	private async Task SearchTransactionsAsync(string text)
	{
		if (!database.IsReady || !ShowTransactionSearch) return;

		var term = text?.Trim() ?? "";
		string error = null;
		IReadOnlyList<ServiceTransactionSummary> results = Array.Empty<ServiceTransactionSummary>();
		await Task.Run(() =>
		{
			results = transactionsBll.SearchTransactions(term, maxResults: 30, out error);
		}).ConfigureAwait(false);

		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			TransactionResults.Clear();
			if (!string.IsNullOrWhiteSpace(error))
			{
				OnPropertyChanged(nameof(HasTransactionResults));
				SetStatus(error, true);
				return;
			}

			foreach (var item in results)
				TransactionResults.Add(item);
			OnPropertyChanged(nameof(HasTransactionResults));
		});
	}

	/// <summary>
	/// Mode is set before ClearFormCore so the status options are rebuilt for the new mode. Add
	/// starts a new transaction; the other modes start a search with an empty term. An existing
	/// error message is kept rather than replaced by the mode message.
	/// </summary>
	private void SetMode(TransactionMasterMode newMode)
	{
		Mode = newMode;
		ClearFormCore();
		ReloadAvailableServices();
		if (newMode == TransactionMasterMode.Add)
		{
			BeginNewTransaction();
		}
		else
		{
			SearchTransactions();
		}

		if (!StatusIsError)
			SetStatus(TransactionMasterModeExtensions.ToStatusMessage(newMode, database.IsReady), !database.IsReady);
	}

	/// <summary>
	/// Generates the next id from the BLL using the freshly loaded prefix, then resets the invoice
	/// header and puts the status back to the Add options.
	/// </summary>
	private void BeginNewTransaction()
	{
		if (database.IsReady)
			serviceInvoicePrefix = settingsBll.Load(database.PosIniPath).ServiceInvoicePrefix;
		TransactionId = transactionsBll.GenerateNextTransactionId(serviceInvoicePrefix);
		TransactionDateValue = DateTime.Today;
		ReceiptType = "Basic Receipt";
		PaymentType = PaymentTypes.FirstOrDefault() ?? "Cash";
		SalesExecutive = appState.CurrentUserName;
		ApplyInvoiceStatusForMode(TransactionMasterMode.Add);
	}

	/// <summary>
	/// Cancel forces status 2 with that as the only option, Delete offers all three statuses, and
	/// Edit and Add reset to status 0 with the editable options. The field is written directly,
	/// bypassing the setter's blank check and parsing.
	/// </summary>
	private void ApplyInvoiceStatusForMode(TransactionMasterMode targetMode)
	{
		StatusOptions.Clear();
		switch (targetMode)
		{
			case TransactionMasterMode.Cancel:
				status = 2;
				StatusOptions.Add(ServiceTransactionStatus.ToText(2));
				break;
			case TransactionMasterMode.Delete:
				status = 0;
				PopulateAllStatusOptions();
				break;
			case TransactionMasterMode.Edit:
				status = 0;
				PopulateEditableStatusOptions();
				break;
			default:
				status = 0;
				PopulateEditableStatusOptions();
				break;
		}

		selectedStatusText = ServiceTransactionStatus.ToText(status);
		OnPropertyChanged(nameof(SelectedStatusText));
		NotifyInvoiceStatusUi();
	}

	/// <summary>
	/// Delete and Cancel list all three statuses. A cancelled transaction opened in Edit shows only
	/// the cancelled option, and the loaded text is always added if missing, so the picker can show
	/// whatever status was stored.
	/// </summary>
	private void ApplyInvoiceStatusFromDraft(int draftStatus)
	{
		status = draftStatus;
		var statusText = ServiceTransactionStatus.ToText(status);
		StatusOptions.Clear();
		if (Mode is TransactionMasterMode.Delete or TransactionMasterMode.Cancel)
			PopulateAllStatusOptions();
		else if (status == 2)
			StatusOptions.Add(ServiceTransactionStatus.ToText(2));
		else
			PopulateEditableStatusOptions();

		if (!StatusOptions.Contains(statusText))
			StatusOptions.Add(statusText);

		selectedStatusText = statusText;
		OnPropertyChanged(nameof(SelectedStatusText));
		NotifyInvoiceStatusUi();
	}

	private static void PopulateEditableStatusOptions(ObservableCollection<string> options)
	{
		foreach (var option in ServiceTransactionStatus.EditableOptions)
			options.Add(option);
	}

	private void PopulateEditableStatusOptions()
	{
		if (StatusOptions.Count > 0)
			StatusOptions.Clear();
		PopulateEditableStatusOptions(StatusOptions);
	}

	private void PopulateAllStatusOptions()
	{
		if (StatusOptions.Count > 0)
			StatusOptions.Clear();
		StatusOptions.Add(ServiceTransactionStatus.ToText(0));
		StatusOptions.Add(ServiceTransactionStatus.ToText(1));
		StatusOptions.Add(ServiceTransactionStatus.ToText(2));
	}

	private void NotifyInvoiceStatusUi()
	{
		OnPropertyChanged(nameof(CanEditStatus));
		OnPropertyChanged(nameof(StatusIsCancelled));
		OnPropertyChanged(nameof(CanSave));
		NotifyInvoiceInfoSummary();
		RefreshCommands();
	}

	/// <summary>
	/// Collapses the customer panel and looks up the customer's state, since a changed state can
	/// switch the GST split and line rates.
	/// </summary>
	private void SelectCustomer(CustomerListItem item)
	{
		if (item is null) return;
		SelectedCustomer = item;
		CustomerResults.Clear();
		CustomerDetailsExpanded = false;
		OnPropertyChanged(nameof(HasCustomerResults));
		RefreshCustomerSupplyState();
		SetStatus($"Customer {SelectedCustomerName} selected.", false);
	}

	private void ClearCustomer()
	{
		SelectedCustomer = null;
		CustomerSearchText = "";
		CustomerResults.Clear();
		OnPropertyChanged(nameof(HasCustomerResults));
		RefreshCustomerSupplyState();
	}

	private void SelectTransaction(ServiceTransactionSummary summary)
	{
		if (summary is null) return;
		_ = SelectTransactionAsync(summary);
	}

	/// <summary>
	/// loadedSummary is stored before loading so BuildDraft can use its balance as the previous
	/// outstanding. The draft is fetched on the thread pool; a null draft counts as failure, and
	/// the result list is cleared only when loading succeeds.
	/// </summary>
	private async Task SelectTransactionAsync(ServiceTransactionSummary summary)
	{
		loadedSummary = summary;
		await MainThread.InvokeOnMainThreadAsync(() => SetStatus($"Loading {summary.TransactionId}...", false));

		ServiceTransactionDraft draft = null;
		string error = null;
		await Task.Run(() => draft = transactionsBll.GetTransaction(summary.TransactionId, out error)).ConfigureAwait(false);

		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			if (draft is null)
			{
				SetStatus(error ?? "Failed to load transaction.", true);
				return;
			}

			ApplyDraft(draft);
			TransactionResults.Clear();
			OnPropertyChanged(nameof(HasTransactionResults));
			SetStatus($"Transaction {summary.TransactionId} loaded.", false);
		});
	}

	private void SelectLine(ServiceTransactionLine line)
	{
		if (line is null) return;
		SelectedLine = line;
	}

	/// <summary>
	/// Amounts are written with "0.##" in the current culture, so 12.5 becomes "12.5", or "12,5" in
	/// a comma-decimal culture, and ParseDouble reads them back with the current culture first.
	/// Each loaded line gets a change handler so edits recompute totals, and the first line is
	/// selected so its function details fill the form.
	/// </summary>
	private void ApplyDraft(ServiceTransactionDraft draft)
	{
		lastSavedTransactionId = null;
		loadedAdvance = draft.Advance;
		TransactionId = draft.TransactionId;
		TransactionDateValue = ParseDate(draft.TransactionDate);
		ApplyInvoiceStatusFromDraft(draft.Status);
		PaymentType = string.IsNullOrWhiteSpace(draft.PaymentType) ? (PaymentTypes.FirstOrDefault() ?? "Cash") : draft.PaymentType;
		ReceiptType = string.IsNullOrWhiteSpace(draft.ReceiptType) ? "Basic Receipt" : draft.ReceiptType;
		SalesExecutive = string.IsNullOrWhiteSpace(draft.UserName) ? appState.CurrentUserName : draft.UserName;
		DiscountText = draft.DiscountAmount.ToString("0.##", CultureInfo.CurrentCulture);
		DiscountDescriptionText = draft.DiscountDescription;
		AdvanceText = draft.Advance.ToString("0.##", CultureInfo.CurrentCulture);
		AmountReturnedText = draft.Advance.ToString("0.##", CultureInfo.CurrentCulture);
		SelectedCustomer = new CustomerListItem
		{
			CustomerId = draft.CustomerId,
			Balance = customersBll.GetCustomerBalance(draft.CustomerId, out _),
		};
		RefreshCustomerSupplyState();

		Lines.Clear();
		foreach (var line in draft.Lines)
		{
			Lines.Add(line);
			AttachLineHandlers(line);
		}

		SelectedLine = Lines.FirstOrDefault();
		CustomerDetailsExpanded = false;
		InvoiceInfoExpanded = false;
		RefreshTotals();
		OnPropertyChanged(nameof(HasLines));
		NotifyInvoiceInfoSummary();
	}

	/// <summary>
	/// Starting a bill on an empty list forgets the last saved id. The current line's details are
	/// saved before the new line becomes selected. New lines default to quantity 1, the picked
	/// service's rate, the rate resolved for the current tax mode, and today's date with the
	/// current time.
	/// </summary>
	private void AddLine()
	{
		if (SelectedPickerService is null)
			return;

		if (Lines.Count == 0)
			lastSavedTransactionId = null;

		SyncFunctionDetailsToSelectedLine();

		var defaultDate = DateTime.Today.ToString(dateFormat, CultureInfo.InvariantCulture);
		var functionDateText = DateTime.Today.ToString(dateFormat, CultureInfo.InvariantCulture);
		var functionTimeText = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
		var line = new ServiceTransactionLine
		{
			ServiceTypeId = SelectedPickerService.ServiceTypeId,
			ServiceName = SelectedPickerService.DisplayName,
			Quantity = 1,
			Rate = SelectedPickerService.Rate,
			TaxRate = ResolveServiceTaxRate(SelectedPickerService),
			FunctionDate = functionDateText,
			FunctionTime = functionTimeText,
			Venue = "",
			DateDelivery = defaultDate,
			Description = "",
		};

		Lines.Add(line);
		AttachLineHandlers(line);
		SelectedLine = line;
		RefreshTotals();
		OnPropertyChanged(nameof(HasLines));
		RefreshCommands();
		SetStatus($"Service \"{line.ServiceName}\" added. Set function details for this line, then Add more or Save.", false);
	}

	/// <summary>
	/// Detaches the handler before removal. When the removed line was selected, the first remaining
	/// line, or none, is selected; the setter first writes the form into the removed line, which no
	/// longer affects the bill.
	/// </summary>
	private void RemoveLine(ServiceTransactionLine line)
	{
		if (line is null) return;
		DetachLineHandlers(line);
		Lines.Remove(line);
		if (SelectedLine == line)
			SelectedLine = Lines.FirstOrDefault();
		RefreshTotals();
		OnPropertyChanged(nameof(HasLines));
	}

	/// <summary>
	/// The focused control loses focus and the form is written into the selected line before the
	/// mode's action runs. IsBusy disables the commands until the finally block, and any exception
	/// becomes an error status.
	/// </summary>
	private async Task SaveAsync()
	{
		if (!database.IsReady)
		{
			SetStatus("Database not ready.", true);
			return;
		}

		var page = Microsoft.Maui.Controls.Application.Current?.Windows
			.FirstOrDefault()?.Page;
		page?.Unfocus();

		SyncFunctionDetailsToSelectedLine();

		IsBusy = true;
		try
		{
			switch (Mode)
			{
				case TransactionMasterMode.Edit:
					await UpdateExistingAsync();
					break;
				case TransactionMasterMode.Delete:
					await DeleteExistingAsync();
					break;
				case TransactionMasterMode.Cancel:
					CancelExisting();
					break;
				case TransactionMasterMode.Add:
					await SaveNewAsync();
					break;
			}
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

	/// <summary>
	/// After the ConfigureAwait(false) await the code can be on a pool thread, so the result is
	/// applied on the main thread. The saved id is recorded before the form is cleared, so print
	/// and PDF can reload the bill from the database, and a new transaction id is generated.
	/// </summary>
	private async Task SaveNewAsync()
	{
		var draft = BuildDraft(status);
		string error = null;
		bool ok = false;
		await Task.Run(() => ok = transactionsBll.SaveTransaction(draft, out error)).ConfigureAwait(false);
		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			if (!ok)
			{
				SetStatus(error ?? "Failed to save transaction.", true);
				return;
			}

			lastSavedTransactionId = draft.TransactionId;
			SetStatus($"Transaction {draft.TransactionId} saved.", false);
			ClearFormCore();
			BeginNewTransaction();
			RefreshCommands();
		});
	}

	/// <summary>
	/// The id is captured before the update because ReturnToModeStart clears TransactionId before
	/// the message is shown.
	/// </summary>
	private async Task UpdateExistingAsync()
	{
		var draft = BuildDraft(status);
		var updatedId = draft.TransactionId;
		string error = null;
		bool ok = false;
		await Task.Run(() => ok = transactionsBll.UpdateTransaction(draft, out error)).ConfigureAwait(false);
		await MainThread.InvokeOnMainThreadAsync(() =>
		{
			if (!ok)
			{
				SetStatus(error ?? "Failed to update transaction.", true);
				return;
			}

			ReturnToModeStart();
			SetStatus($"Transaction {updatedId} updated.", false);
		});
	}

	/// <summary>
	/// Open transactions are refused here as well as in CanSave. The user must confirm, and the
	/// delete then runs synchronously on the calling thread.
	/// </summary>
	private async Task DeleteExistingAsync()
	{
		if (status == 0)
		{
			SetStatus("The Status of the Transaction is Open.\nYou cannot delete the Transaction.", true);
			return;
		}

		if (!await DisplayAlertAsync("Delete transaction", $"Delete transaction {TransactionId}?", "Delete", "Cancel"))
			return;

		string error = null;
		if (!transactionsBll.DeleteTransaction(TransactionId, out error))
		{
			SetStatus(error ?? "Failed to delete transaction.", true);
			return;
		}

		ReturnToModeStart();
	}

	/// <summary>
	/// Passes the parsed returned amount, 0 when the text does not parse, and the transaction date
	/// formatted with the current date format.
	/// </summary>
	private void CancelExisting()
	{
		var amountReturned = ParseDouble(AmountReturnedText);
		var date = TransactionDateValue.ToString(dateFormat, CultureInfo.InvariantCulture);
		if (!transactionsBll.CancelTransaction(TransactionId, amountReturned, date, out var error))
		{
			SetStatus(error ?? "Failed to cancel transaction.", true);
			return;
		}

		ReturnToModeStart();
	}

	/// <summary>
	/// Syncs the selected line first so its details are included. PreviousOutstanding uses the
	/// loaded summary's balance when an existing transaction was opened, and the form's own Balance
	/// otherwise. The line list is a new list holding the same line objects, and the BLL then
	/// recalculates the draft's totals.
	/// </summary>
	private ServiceTransactionDraft BuildDraft(int draftStatus)
	{
		SyncFunctionDetailsToSelectedLine();

		var draft = new ServiceTransactionDraft
		{
			TransactionId = TransactionId.Trim(),
			TransactionDate = TransactionDateValue.ToString(dateFormat, CultureInfo.InvariantCulture),
			CustomerId = SelectedCustomer?.CustomerId ?? "",
			Status = draftStatus,
			DiscountAmount = DiscountAmount,
			DiscountDescription = DiscountDescriptionText.Trim(),
			Advance = Advance,
			UserName = SalesExecutive.Trim(),
			PaymentType = PaymentType.Trim(),
			ReceiptType = ReceiptType.Trim(),
			PreviousOutstanding = loadedSummary?.Balance ?? Balance,
			PreviousAdvance = loadedAdvance,
			Lines = Lines.ToList(),
		};
		TransactionsBLL.RecalculateTotals(draft);
		return draft;
	}

	/// <summary>
	/// Builds a text receipt and hands it to the share sheet; printing is done from there.
	/// </summary>
	private async Task PrintAsync()
	{
		var draft = ResolveExportDraft();
		if (draft is null || draft.Lines.Count == 0)
		{
			SetStatus("Save the transaction first, or add services to print a receipt.", true);
			return;
		}

		try
		{
			var document = BuildReportDocument(draft);
			var receiptText = ReportFormatter.FormatText(document);
			await billActions.ShareReceiptAsync($"{document.ReportTitle} {draft.TransactionId}", receiptText);
			SetStatus($"Receipt for {draft.TransactionId} ready — choose Print from the share dialog.", false);
		}
		catch (Exception ex)
		{
			SetStatus(ex.Message, true);
		}
	}

	/// <summary>
	/// PDF generation runs on the thread pool, and failures are reported as status errors.
	/// </summary>
	private async Task ExportPdfAsync()
	{
		var draft = ResolveExportDraft();
		if (draft is null || draft.Lines.Count == 0)
		{
			SetStatus("Save the transaction first, or add services to create a PDF.", true);
			return;
		}

		try
		{
			var document = BuildReportDocument(draft);
			var pdf = await Task.Run(() => ReportPdfGenerator.Generate(document));
			await billActions.ShareReceiptPdfAsync($"{document.ReportTitle} {draft.TransactionId}", pdf, draft.TransactionId);
			SetStatus($"PDF for {draft.TransactionId} ready — save or share from the dialog.", false);
		}
		catch (Exception ex)
		{
			SetStatus(ex.Message, true);
		}
	}

	/// <summary>
	/// Tries three sources in order: the lines on the form, then the last saved transaction when it
	/// has lines, then the transaction with the current id. It returns null only when the id is
	/// blank.
	/// </summary>
	private ServiceTransactionDraft ResolveExportDraft()
	{
		if (Lines.Count > 0)
			return BuildDraft(status);

		if (!string.IsNullOrWhiteSpace(lastSavedTransactionId))
		{
			var loaded = transactionsBll.GetTransaction(lastSavedTransactionId, out _);
			if (loaded?.Lines.Count > 0)
				return loaded;
		}

		var id = TransactionId?.Trim() ?? "";
		return string.IsNullOrWhiteSpace(id) ? null : transactionsBll.GetTransaction(id, out _);
	}

	/// <summary>
	/// Sets the shared currency symbol from settings, which also changes every formatted amount on
	/// the screen. The customer name prefers the stored display name, then the selected name, then
	/// the id; the phone falls back to the selected customer.
	/// </summary>
	private ReportDocument BuildReportDocument(ServiceTransactionDraft draft)
	{
		var settings = database.IsReady ? settingsBll.Load(database.PosIniPath) : new AppSettings();
		CurrencyFormatter.SetSymbol(settings.CurrencySymbol);
		var posInfo = string.IsNullOrWhiteSpace(draft.CustomerId) ? null : customersBll.GetCustomerPosInfo(draft.CustomerId, out _);
		var customer = string.IsNullOrWhiteSpace(draft.CustomerId) ? null : customersBll.GetCustomer(draft.CustomerId, out _);
		var customerName = FirstNonEmpty(customer?.DisplayName, SelectedCustomerName, draft.CustomerId);
		return ServiceTransactionReportBuilder.Build(
			draft,
			settings,
			appState.BillTaxMode,
			posInfo,
			customerName,
			customer?.PhoneNo ?? SelectedCustomer?.PhoneNo,
			FirstNonEmpty(posInfo?.CustomerState));
	}

	/// <summary>
	/// Returns the first non-blank value trimmed, or "" when none qualifies: (null, " ", " A1 ")
	/// gives "A1".
	/// </summary>
	private static string FirstNonEmpty(params string[] values) =>
		values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

	private void ClearForm() => ReturnToModeStart();

	/// <summary>
	/// Keeps the current mode. Add starts a new transaction, while the other modes reset the header
	/// fields, bump the find-list revision and rerun the transaction search; an existing error
	/// message is not overwritten.
	/// </summary>
	private void ReturnToModeStart()
	{
		lastSavedTransactionId = null;
		CustomerDetailsExpanded = false;
		InvoiceInfoExpanded = false;
		ClearFormCore();
		if (Mode == TransactionMasterMode.Add)
		{
			BeginNewTransaction();
		}
		else
		{
			TransactionDateValue = DateTime.Today;
			PaymentType = PaymentTypes.FirstOrDefault() ?? "Cash";
			ReceiptType = "Basic Receipt";
			SalesExecutive = appState.CurrentUserName;
			findListRevision++;
			OnPropertyChanged(nameof(FindListRevision));
			if (ShowTransactionSearch)
				SearchTransactions();
		}
		if (!StatusIsError)
			SetStatus(TransactionMasterModeExtensions.ToStatusMessage(Mode, database.IsReady), !database.IsReady);
		RefreshCommands();
	}

	/// <summary>
	/// Clearing SelectedLine before Lines lets the setter save and release the old line. Setting
	/// ServiceSearchText to "" refilters the picker before the first item is picked. The function
	/// detail fields are then written directly so no line receives them, and Mode must already be
	/// set because the status options depend on it.
	/// </summary>
	private void ClearFormCore()
	{
		loadedSummary = null;
		loadedAdvance = 0;
		SelectedCustomer = null;
		SelectedLine = null;
		Lines.Clear();
		CustomerResults.Clear();
		TransactionResults.Clear();
		customerState = "";
		OnPropertyChanged(nameof(IsInsideStateSupply));
		CustomerSearchText = "";
		ServiceSearchText = "";
		DiscountText = "";
		DiscountDescriptionText = "";
		AdvanceText = "";
		AmountReturnedText = "";
		TransactionId = "";
		SalesExecutive = appState.CurrentUserName;
		ApplyInvoiceStatusForMode(Mode);
		ApplyPickerSelection(servicePickerItems.FirstOrDefault(), syncSearchText: false, updatePickerText: true);
		functionDate = "";
		functionTime = "";
		functionVenue = "";
		dateDelivery = "";
		functionDescription = "";
		functionDateValue = DateTime.Today;
		functionTimeValue = DateTime.Now.TimeOfDay;
		dateDeliveryValue = DateTime.Today;
		OnPropertyChanged(nameof(FunctionDateValue));
		OnPropertyChanged(nameof(FunctionTimeValue));
		OnPropertyChanged(nameof(DateDeliveryValue));
		OnPropertyChanged(nameof(FunctionDate));
		OnPropertyChanged(nameof(FunctionTime));
		OnPropertyChanged(nameof(FunctionVenue));
		OnPropertyChanged(nameof(DateDelivery));
		OnPropertyChanged(nameof(FunctionDescription));
		OnPropertyChanged(nameof(HasCustomerResults));
		OnPropertyChanged(nameof(HasTransactionResults));
		OnPropertyChanged(nameof(HasLines));
		RefreshTotals();
		NotifyInvoiceInfoSummary();
		NotifyFunctionDetailsSummary();
		NotifyGstBreakdownProperties();
	}

	/// <summary>
	/// Every line added to Lines gets this handler, and RemoveLine detaches it, so removed lines
	/// stop changing the totals.
	/// </summary>
	private void AttachLineHandlers(ServiceTransactionLine line)
	{
		line.PropertyChanged += OnLinePropertyChanged;
	}

	private void DetachLineHandlers(ServiceTransactionLine line)
	{
		line.PropertyChanged -= OnLinePropertyChanged;
	}

	/// <summary>
	/// Only the price and tax fields affect the totals; function detail edits do not trigger a
	/// recompute.
	/// </summary>
	private void OnLinePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(ServiceTransactionLine.Quantity)
			or nameof(ServiceTransactionLine.Rate)
			or nameof(ServiceTransactionLine.TaxRate)
			or nameof(ServiceTransactionLine.Amount)
			or nameof(ServiceTransactionLine.TotalTax))
		{
			RefreshTotals();
		}
	}

	/// <summary>
	/// Keeps the previous choice when it matches case-insensitively, keeping the previous text
	/// itself, so "cash" stays "cash" against a listed "Cash"; otherwise it takes the first method,
	/// or "Cash" when the list is empty.
	/// </summary>
	private void ReloadPaymentTypes(string paymentMethodsCsv)
	{
		var previous = PaymentType;
		PaymentTypes.Clear();
		foreach (var method in SettingsBLL.ParsePaymentMethods(paymentMethodsCsv))
			PaymentTypes.Add(method);

		PaymentType = PaymentTypes.Any(p => p.Equals(previous, StringComparison.OrdinalIgnoreCase))
			? previous
			: PaymentTypes.FirstOrDefault() ?? "Cash";
	}

	/// <summary>
	/// Fields are written directly rather than through the setters, so loading a line does not sync
	/// the same values back into it. Blank dates become today and an unparsable or blank time
	/// becomes the current time.
	/// </summary>
	private void LoadFunctionDetailsFromSelectedLine()
	{
		if (SelectedLine is null)
		{
			functionDate = "";
			functionTime = "";
			functionVenue = "";
			dateDelivery = "";
			functionDescription = "";
			functionDateValue = DateTime.Today;
			functionTimeValue = DateTime.Now.TimeOfDay;
			dateDeliveryValue = DateTime.Today;
		}
		else
		{
			functionDate = SelectedLine.FunctionDate;
			functionTime = SelectedLine.FunctionTime;
			functionVenue = SelectedLine.Venue;
			dateDelivery = SelectedLine.DateDelivery;
			functionDescription = SelectedLine.Description;
			functionDateValue = string.IsNullOrWhiteSpace(functionDate) ? DateTime.Today : ParseDate(functionDate);
			functionTimeValue = ParseFunctionTime(functionTime);
			dateDeliveryValue = string.IsNullOrWhiteSpace(dateDelivery) ? DateTime.Today : ParseDate(dateDelivery);
		}

		OnPropertyChanged(nameof(FunctionDateValue));
		OnPropertyChanged(nameof(FunctionTimeValue));
		OnPropertyChanged(nameof(DateDeliveryValue));
		OnPropertyChanged(nameof(FunctionDate));
		OnPropertyChanged(nameof(FunctionTime));
		OnPropertyChanged(nameof(FunctionVenue));
		OnPropertyChanged(nameof(DateDelivery));
		OnPropertyChanged(nameof(FunctionDescription));
		NotifyFunctionDetailsSummary();
	}

	private void ApplyFunctionPickerValuesToStrings()
	{
		functionDate = functionDateValue.ToString(dateFormat, CultureInfo.InvariantCulture);
		functionTime = DateTime.Today.Add(functionTimeValue).ToString("HH:mm", CultureInfo.InvariantCulture);
		dateDelivery = dateDeliveryValue.ToString(dateFormat, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Runs before a line switch, before adding a line, before saving and inside BuildDraft. The
	/// three date and time strings are regenerated from the picker values before copying, and all
	/// five values are trimmed.
	/// </summary>
	private void SyncFunctionDetailsToSelectedLine()
	{
		if (SelectedLine is null)
			return;

		ApplyFunctionPickerValuesToStrings();
		SelectedLine.FunctionDate = functionDate.Trim();
		SelectedLine.FunctionTime = functionTime.Trim();
		SelectedLine.Venue = FunctionVenue.Trim();
		SelectedLine.DateDelivery = dateDelivery.Trim();
		SelectedLine.Description = FunctionDescription.Trim();
	}

	/// <summary>
	/// Tries an invariant time span, then the current culture, then a full date-time such as "6:30
	/// PM" in an English culture, which gives 18:30; blank or unparsable text gives the current
	/// time.
	/// </summary>
	private static TimeSpan ParseFunctionTime(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return DateTime.Now.TimeOfDay;

		if (TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var span))
			return span;
		if (TimeSpan.TryParse(text, CultureInfo.CurrentCulture, out span))
			return span;
		if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dtm))
			return dtm.TimeOfDay;
		return DateTime.Now.TimeOfDay;
	}

	/// <summary>
	/// The exact configured format is tried first so day-first strings are not read by a culture's
	/// own order; a culture-based parse follows, and anything else becomes today.
	/// </summary>
	private DateTime ParseDate(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return DateTime.Today;

		if (DateTime.TryParseExact(text.Trim(), dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
			return exact;
		return DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.Today;
	}

	/// <summary>
	/// All totals are computed on read, so every derived total and flag is re-raised and the
	/// command states are re-evaluated.
	/// </summary>
	private void RefreshTotals()
	{
		OnPropertyChanged(nameof(GrossAmount));
		OnPropertyChanged(nameof(TaxAmount));
		OnPropertyChanged(nameof(DiscountAmount));
		OnPropertyChanged(nameof(NetAmount));
		OnPropertyChanged(nameof(GrandTotal));
		OnPropertyChanged(nameof(Advance));
		OnPropertyChanged(nameof(Balance));
		OnPropertyChanged(nameof(GrossAmountText));
		OnPropertyChanged(nameof(TaxAmountText));
		OnPropertyChanged(nameof(NetAmountText));
		OnPropertyChanged(nameof(GrandTotalText));
		OnPropertyChanged(nameof(BalanceText));
		NotifyGstBreakdownProperties();
		OnPropertyChanged(nameof(CanSave));
		OnPropertyChanged(nameof(CanExport));
		OnPropertyChanged(nameof(ShowPostSaveBillActions));
		OnPropertyChanged(nameof(ShowSaveBillAction));
		OnPropertyChanged(nameof(CanUsePostSaveActions));
		RefreshCommands();
	}

	/// <summary>
	/// Only these four commands have CanExecute predicates; the rest can always run.
	/// </summary>
	private void RefreshCommands()
	{
		(SaveCommand as Command)?.ChangeCanExecute();
		(PdfCommand as Command)?.ChangeCanExecute();
		(PrintCommand as Command)?.ChangeCanExecute();
		(AddLineCommand as Command)?.ChangeCanExecute();
	}

	private void NotifyInvoiceInfoSummary() => OnPropertyChanged(nameof(InvoiceInfoSummary));
	private void NotifyFunctionDetailsSummary() => OnPropertyChanged(nameof(FunctionDetailsSummary));

	private void NotifyTaxModeProperties()
	{
		OnPropertyChanged(nameof(BillTaxMode));
		OnPropertyChanged(nameof(BillTaxModeLabel));
		OnPropertyChanged(nameof(IsGstMode));
		OnPropertyChanged(nameof(IsVatMode));
		OnPropertyChanged(nameof(IsGeneralTaxMode));
		OnPropertyChanged(nameof(TaxSummaryLabel));
		OnPropertyChanged(nameof(LineTaxColumnLabel));
		OnPropertyChanged(nameof(ShowGstBreakdown));
		OnPropertyChanged(nameof(ShowVatTax));
		OnPropertyChanged(nameof(ShowGeneralTax));
		OnPropertyChanged(nameof(IsInsideStateSupply));
		NotifyGstBreakdownProperties();
	}

	private void NotifyGstBreakdownProperties()
	{
		OnPropertyChanged(nameof(Cgst));
		OnPropertyChanged(nameof(Sgst));
		OnPropertyChanged(nameof(Igst));
		OnPropertyChanged(nameof(CgstText));
		OnPropertyChanged(nameof(SgstText));
		OnPropertyChanged(nameof(IgstText));
		OnPropertyChanged(nameof(SupplyTypeLabel));
		OnPropertyChanged(nameof(IsInsideStateSupply));
	}

	/// <summary>
	/// Reads the customer's state from POS info, and "" when no customer is selected. Outside GST
	/// mode the inside flag is always true, so rates are recomputed only in GST mode, where the
	/// split can change the combined rate.
	/// </summary>
	private void RefreshCustomerSupplyState()
	{
		var prevInside = IsInsideStateSupply;
		var newState = "";
		if (HasSelectedCustomer && !string.IsNullOrWhiteSpace(SelectedCustomer.CustomerId))
			newState = customersBll.GetCustomerPosInfo(SelectedCustomer.CustomerId, out _)?.CustomerState?.Trim() ?? "";
		customerState = newState;
		OnPropertyChanged(nameof(IsInsideStateSupply));
		NotifyGstBreakdownProperties();
		if (prevInside != IsInsideStateSupply || appState.IsGstMode)
			RefreshLineTaxRates();
	}

	/// <summary>
	/// Lines are matched to the catalog by case-insensitive id; a line whose service is no longer
	/// listed keeps its rate. The picker is rebuilt so its displayed rates follow the mode.
	/// </summary>
	private void RefreshLineTaxRates()
	{
		foreach (var line in Lines)
		{
			var service = allServices.FirstOrDefault(s =>
				s.ServiceTypeId.Equals(line.ServiceTypeId, StringComparison.OrdinalIgnoreCase));
			if (service is not null)
				line.TaxRate = ResolveServiceTaxRate(service);
		}

		if (ServicePickerOptions.Count > 0 || allServices.Count > 0)
			ApplyServiceFilter();

		RefreshTotals();
	}

	/// <summary>
	/// General mode uses the service's own percentage. With no configured rates the own percentage
	/// is also used. GST combines rates for the current supply type. VAT sums the non-cess rates,
	/// so 5 and 2 give 7, and falls back to the own percentage when the sum is 0.
	/// </summary>
	private double ResolveServiceTaxRate(ServiceItem service)
	{
		if (appState.IsGeneralTaxMode)
			return service.TaxPercentage;

		var taxRates = serviceTaxBll.GetServiceTaxRates(service.ServiceTypeId, out _);
		if (taxRates.Count == 0)
			return service.TaxPercentage;

		if (appState.IsGstMode)
		{
			var insideState = IsInsideStateSupply;
			return GstSupplyTax.CombinedRate(taxRates, insideState, service.TaxPercentage);
		}

		var vatRate = taxRates.Where(r => !GstCessCalculator.IsCessRate(r)).Sum(r => r.TaxRate);
		return vatRate > 0 ? vatRate : service.TaxPercentage;
	}

	private void SetStatus(string message, bool isError)
	{
		StatusMessage = message;
		StatusIsError = isError;
	}

	/// <summary>
	/// The current culture is tried without thousands separators first, so "1,5" in a comma-decimal
	/// culture is 1.5. In an English culture "1,500" fails that pass and the invariant pass with
	/// separators then gives 1500; anything unparsable is 0.
	/// </summary>
	private static double ParseDouble(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return 0;
		return double.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var v)
			|| double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out v)
				? v
				: 0;
	}

	/// <summary>
	/// With no window page the result is false, the same as a declined dialog, so a delete does not
	/// proceed.
	/// </summary>
	private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
	{
		var page = Microsoft.Maui.Controls.Application.Current?.Windows
			.FirstOrDefault()?.Page;
		if (page is null)
			return false;

		return await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
	}
}
