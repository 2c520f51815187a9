/*
 * Backs a service master screen as a bindable view model. It loads services from servicesBll into
 * Services, mirrors a search-filtered subset into FilteredServices, and copies the selected
 * service into editable text fields. Tax entry follows the bill tax mode held by appState: GST
 * mode keeps a total rate split into SGST and CGST with optional cess per slot, VAT mode keeps one
 * rate plus optional cess, and the general mode keeps a single percentage. Many methods write
 * backing fields directly and raise change events by hand, so derived previews, command states and
 * cess flags stay in step without setters calling each other. LoadFromDatabaseAsync has to run
 * before the lists and rate options hold anything, and each save or delete reloads the list and
 * resets the form.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using MiveZo.BLL.Services;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Each setter relies on Set returning false for an unchanged value and returns early, so follow-up
/// notifications and side effects run only on real changes.
/// </summary>
public sealed class ServiceMasterState : NotifyBase
{
    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly ServicesBLL servicesBll;
    private readonly MiveZo.BLL.Services.ServiceTaxBLL serviceTaxBll;
    private readonly AppState appState;

    private string searchText = "";
    private string serviceId = "";
    private string serviceName = "";
    private string serviceDescription = "";
    private string rateText = "";
    private string taxPercentText = "";
    private string hsnCode = "";
    private string gstRateText = "";
    private string sgstRateText = "";
    private string cgstRateText = "";
    private string sgstCessRateText = "";
    private string cgstCessRateText = "";
    private string igstCessRateText = "";
    private string vatRateText = "";
    private string vatCessRateText = "";
    /// <summary>
    /// Tax categories cached per mode. They are reloaded from serviceTaxBll on load, when a service
    /// is selected and right before each GST or VAT save, then passed to the save calls and the
    /// cess slot lookup.
    /// </summary>
    private IReadOnlyList<TaxCategoryInfo> gstCategories = [];
    private IReadOnlyList<TaxCategoryInfo> vatCategories = [];
    private bool isBusy;
    private bool isNew;
    private bool statusIsError;
    private string statusMessage = "";
    /// <summary>
    /// Single current selection. SyncSelection copies it onto each listed item's IsSelected flag by
    /// id.
    /// </summary>
    private ServiceItem? selectedService;
    private bool includeCess;
    private bool gstBreakdownExpanded;
    // Set while the GST rate list is cleared and filled again; the null the bound Picker pushes
    // meanwhile is no choice of the user's and is ignored.
    private bool reloadingGstRateOptions;

    /// <summary>
    /// Only stores dependencies and wires commands. No data is loaded here, so the lists and GST
    /// options stay empty until LoadFromDatabaseAsync runs.
    /// </summary>
    public ServiceMasterState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        ServicesBLL servicesBll,
        MiveZo.BLL.Services.ServiceTaxBLL serviceTaxBll,
        AppState appState)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.servicesBll = servicesBll;
        this.serviceTaxBll = serviceTaxBll;
        this.appState = appState;

        Services = [];
        FilteredServices = [];
        GstRateOptions = [];

        // A Command re-reads its can-execute delegate only when ChangeCanExecute is called, which
        // RefreshCommands does whenever IsBusy, IsNew, the selection or the name changes.
        NewCommand = new Command(BeginNew, () => !IsBusy);
        SaveCommand = new Command(async () => await SaveAsync(), () => CanSave);
        DeleteCommand = new Command(async () => await DeleteAsync(), () => CanDelete);
        ClearCommand = new Command(ClearForm);
        RefreshCommand = new Command(async () => await LoadFromDatabaseAsync(), () => !IsBusy);
        SelectServiceCommand = new Command<ServiceItem>(SelectService);
        // Clear, select and toggle commands have no can-execute check, so they stay usable while a
        // save or delete is running.
        ToggleGstBreakdownCommand = new Command(() => GstBreakdownExpanded = !GstBreakdownExpanded);

        // Re-raises the three mode flags when the bill tax mode changes so mode-dependent parts of
        // the form update. The handler captures this instance, so appState keeps it reachable
        // while appState lives.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.BillTaxMode))
            {
                NotifyTaxModeProperties();
            }
        };
    }

    public ObservableCollection<ServiceItem> Services { get; }

    public ObservableCollection<ServiceItem> FilteredServices { get; }

    public ObservableCollection<string> GstRateOptions { get; }

    public bool HasServices => FilteredServices.Count > 0;

    /// <summary>
    /// Shows the empty-list hint only when nothing is listed and no search term is typed, so a
    /// search with no matches is not shown as an empty catalogue.
    /// </summary>
    public bool ShowNoServicesHint => FilteredServices.Count == 0 && string.IsNullOrWhiteSpace(SearchText);

    public ICommand NewCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand ClearCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand SelectServiceCommand { get; }

    public ICommand ToggleGstBreakdownCommand { get; }

    public bool IsGstMode => appState.IsGstMode;

    public bool IsVatMode => appState.IsVatMode;

    public bool IsGeneralTaxMode => appState.IsGeneralTaxMode;

    public string SearchText
    {
        get => searchText;
        set
        {
            // Every real change rebuilds FilteredServices at once; there is no delay between
            // keystrokes.
            if (!Set(ref searchText, value))
            {
                return;
            }

            ApplyFilter();
        }
    }

    public string ServiceId
    {
        get => serviceId;
        private set => Set(ref serviceId, value);
    }

    public string ServiceName
    {
        get => serviceName;
        set
        {
            // The name decides CanSave, so each change refreshes command states.
            if (!Set(ref serviceName, value))
            {
                return;
            }

            RefreshCommands();
        }
    }

    public string ServiceDescription
    {
        get => serviceDescription;
        set => Set(ref serviceDescription, value);
    }

    public string RateText
    {
        get => rateText;
        set
        {
            // Cess previews use the rate as the unit price, so they are re-raised on every change.
            if (!Set(ref rateText, value))
            {
                return;
            }

            NotifyCessDisplays();
        }
    }

    public string TaxPercentText
    {
        get => taxPercentText;
        set => Set(ref taxPercentText, value);
    }

    public string HsnCode
    {
        get => hsnCode;
        set => Set(ref hsnCode, value);
    }

    public string GstRateText
    {
        get => gstRateText;
        set
        {
            // The existing field comment covers this guard; the value is dropped entirely, not
            // stored later.
            if (reloadingGstRateOptions)
            {
                return;
            }

            // A null becomes an empty string. Any value missing from GstRateOptions is appended so
            // the Picker can show it. A real change then overwrites SGST and CGST with the default
            // half split, for example 18 gives 9 and 9, so code that wants stored SGST and CGST
            // values must set them after this property.
            string text = value ?? "";
            EnsureGstRateOption(text);
            if (!Set(ref gstRateText, text))
            {
                return;
            }

            ApplyDefaultGstBreakdown();
        }
    }

    public string SgstRateText
    {
        get => sgstRateText;
        set
        {
            if (!Set(ref sgstRateText, value))
            {
                return;
            }

            // The IGST preview is the sum of SGST and CGST, and the cess previews use these rates,
            // so both are refreshed.
            NotifyIgstDisplay();
            NotifyCessDisplays();
        }
    }

    public string CgstRateText
    {
        get => cgstRateText;
        set
        {
            if (!Set(ref cgstRateText, value))
            {
                return;
            }

            NotifyIgstDisplay();
            NotifyCessDisplays();
        }
    }

    public bool IncludeCess
    {
        get => includeCess;
        set
        {
            if (!Set(ref includeCess, value))
            {
                return;
            }

            // Cess visibility and editability both follow this flag, and the previews return a
            // dash or empty text while it is off.
            OnPropertyChanged(nameof(CanEditCessFields));
            OnPropertyChanged(nameof(ShowVatCessFields));
            NotifyCessDisplays();
        }
    }

    /// <summary>
    /// VAT cess inputs appear only in VAT mode with cess switched on.
    /// </summary>
    public bool ShowVatCessFields => IsVatMode && IncludeCess;

    public bool CanEditCessFields => IncludeCess;

    public string SgstCessRateText
    {
        get => sgstCessRateText;
        set
        {
            if (!Set(ref sgstCessRateText, value))
            {
                return;
            }

            EnsureIncludeCessWhenRateEntered(value);
            NotifyCessDisplays();
        }
    }

    public string CgstCessRateText
    {
        get => cgstCessRateText;
        set
        {
            if (!Set(ref cgstCessRateText, value))
            {
                return;
            }

            EnsureIncludeCessWhenRateEntered(value);
            NotifyCessDisplays();
        }
    }

    public string IgstCessRateText
    {
        get => igstCessRateText;
        set
        {
            if (!Set(ref igstCessRateText, value))
            {
                return;
            }

            EnsureIncludeCessWhenRateEntered(value);
            NotifyCessDisplays();
        }
    }

    /// <summary>
    /// Each slot preview is rebuilt on every read from the current text fields. Nothing is cached,
    /// so the Notify helpers only have to raise the names.
    /// </summary>
    public string SgstCessAmountDisplay => FormatCessAmount("SGST");

    public string CgstCessAmountDisplay => FormatCessAmount("CGST");

    public string IgstCessAmountDisplay => FormatCessAmount("IGST");

    public string BillingCessTotalDisplay => FormatBillingCessTotal();

    public string InterStateCessTotalDisplay => FormatInterStateCessTotal();

    public string IgstRateDisplay => FormatIgstDisplay();

    /// <summary>
    /// True only for a GST rate above zero. Blank text parses as 0 and so hides the breakdown.
    /// </summary>
    public bool HasGstBreakdown
        => TryParseDouble(GstRateText, out double total) && total > 0d;

    public bool GstBreakdownExpanded
    {
        get => gstBreakdownExpanded;
        set
        {
            if (!Set(ref gstBreakdownExpanded, value))
            {
                return;
            }

            OnPropertyChanged(nameof(GstBreakdownToggleText));
        }
    }

    /// <summary>
    /// The arrow reflects the expanded state; the text is re-raised by the GstBreakdownExpanded
    /// setter.
    /// </summary>
    public string GstBreakdownToggleText => GstBreakdownExpanded
        ? "▼ GST breakdown"
        : "▶ GST breakdown";

    public string VatRateText
    {
        get => vatRateText;
        set
        {
            if (!Set(ref vatRateText, value))
            {
                return;
            }

            NotifyVatCessDisplay();
        }
    }

    public string VatCessRateText
    {
        get => vatCessRateText;
        set
        {
            if (!Set(ref vatCessRateText, value))
            {
                return;
            }

            // A positive VAT cess entry switches IncludeCess on, the same as the GST slot fields
            // do.
            EnsureIncludeCessWhenRateEntered(value);
            NotifyVatCessDisplay();
        }
    }

    public string VatCessAmountDisplay => FormatVatCessAmount();

    public bool IsNew
    {
        get => isNew;
        private set
        {
            // IsEditing and CanDelete depend on new mode, so they are raised along with the
            // command states.
            if (!Set(ref isNew, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(CanDelete));
            RefreshCommands();
        }
    }

    /// <summary>
    /// True while a new service is being entered or an existing one is selected. ClearForm is the
    /// only path shown that turns both off.
    /// </summary>
    public bool IsEditing => IsNew || SelectedService is not null;

    public bool CanSave => !IsBusy && !string.IsNullOrWhiteSpace(ServiceName);

    /// <summary>
    /// Deletion needs a stored selection, so it is off for a new, unsaved service and while busy.
    /// </summary>
    public bool CanDelete => !IsBusy && SelectedService is not null && !IsNew;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
            {
                return;
            }

            // Busy state gates New, Save, Delete and Refresh through their can-execute checks.
            RefreshCommands();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (!Set(ref statusMessage, value))
            {
                return;
            }

            // HasStatusMessage depends on the text, so it is raised with each change.
            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public ServiceItem? SelectedService
    {
        get => selectedService;
        set
        {
            // Null clears the selection but leaves the form fields as they are. It re-syncs the
            // row flags and refreshes the edit and command state.
            if (value is null)
            {
                if (!Set(ref selectedService, null))
                {
                    return;
                }

                SyncSelection();
                OnPropertyChanged(nameof(IsEditing));
                OnPropertyChanged(nameof(CanDelete));
                RefreshCommands();
                return;
            }

            // Assigning the current item again skips reloading its details but still re-marks
            // IsSelected flags. A different item re-syncs the flags and then reloads every form
            // field from the service and its stored tax rows.
            if (!Set(ref selectedService, value))
            {
                SyncSelection();
                return;
            }

            SyncSelection();
            ApplySelectedServiceDetails(value);
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(CanDelete));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Public entry for the initial load and the Refresh command.
    /// </summary>
    public Task LoadFromDatabaseAsync()
        => LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        // Bootstrap runs with ConfigureAwait(false), so the code after it may run on a pool
        // thread. All collection and property changes are therefore marshalled to the main thread.
        await bootstrap.InitializeAsync().ConfigureAwait(false);

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // When the database is not ready, nothing is loaded and the lists keep their previous
            // contents. The status shows the database's last error, or a fallback text.
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", true);
                return;
            }

            // Errors reported by these category loads are discarded here.
            gstCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);
            vatCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Vat, out _);
            NotifyTaxModeProperties();
            ReloadGstRateOptions();
            // The status is cleared first so that StatusIsError afterwards reflects only an error
            // set by ReloadServices. This way the count message never replaces that error.
            SetStatus(string.Empty, false);
            ReloadServices();
            if (!StatusIsError)
                SetStatus($"{Services.Count} service(s) loaded.", false);
        });
    }

    /// <summary>
    /// Rebuilds Services from servicesBll, then the filtered view, then tries to reselect by id. It
    /// uses selectId if given, otherwise the id of the current selection, matched without regard to
    /// case. A match goes through SelectService and so refills the form and the status. A listing
    /// error is shown, but any items returned are still listed.
    /// </summary>
    private void ReloadServices(string? selectId = null)
    {
        string? previous = selectId ?? SelectedService?.ServiceTypeId;
        Services.Clear();

        string? error;
        foreach (ServiceItem item in servicesBll.ListServices(out error))
        {
            Services.Add(item);
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
        }

        FilterServices();

        if (!string.IsNullOrWhiteSpace(previous))
        {
            ServiceItem? restored = Services.FirstOrDefault(s =>
                s.ServiceTypeId.Equals(previous, StringComparison.OrdinalIgnoreCase));
            if (restored is not null)
            {
                SelectService(restored);
            }
        }

        OnPropertyChanged(nameof(HasServices));
        OnPropertyChanged(nameof(ShowNoServicesHint));
    }

    /// <summary>
    /// Trims the search term. An empty term copies every service. Otherwise a service matches when
    /// its id, name or description contains the term, ignoring case; for example "wash" matches a
    /// name "Car Wash". The order follows Services.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredServices.Clear();
        string term = SearchText.Trim();

        IEnumerable<ServiceItem> filtered = string.IsNullOrEmpty(term)
            ? Services
            : Services.Where(s =>
                s.ServiceTypeId.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                s.ServiceType.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                s.Description.Contains(term, StringComparison.OrdinalIgnoreCase));

        foreach (ServiceItem item in filtered)
        {
            FilteredServices.Add(item);
        }

        OnPropertyChanged(nameof(HasServices));
        OnPropertyChanged(nameof(ShowNoServicesHint));
    }

    private void FilterServices()
    {
        ApplyFilter();
    }

    /// <summary>
    /// Clears the selection before setting IsNew, so IsEditing and CanDelete end up reflecting new
    /// mode. The id comes from servicesBll and can only be changed inside this class, because
    /// ServiceId has a private setter.
    /// </summary>
    private void BeginNew()
    {
        SelectedService = null;
        IsNew = true;
        ServiceId = servicesBll.GenerateNextServiceId();
        ServiceName = "";
        ServiceDescription = "";
        RateText = "";
        ClearTaxFields();
        GstBreakdownExpanded = false;
        SetStatus("Enter service details and tap Save.", false);
    }

    /// <summary>
    /// Marks only the items whose id equals the selection's id, ignoring case. With no selection,
    /// no non-null id equals null, so every item is unmarked.
    /// </summary>
    private void SyncSelection()
    {
        string? selectedId = SelectedService?.ServiceTypeId;
        foreach (ServiceItem item in Services)
        {
            item.IsSelected = string.Equals(item.ServiceTypeId, selectedId, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Used by the row command and by reselection after a reload. A null argument is ignored rather
    /// than clearing the selection.
    /// </summary>
    private void SelectService(ServiceItem? item)
    {
        if (item is null)
        {
            return;
        }

        SelectedService = item;
    }

    /// <summary>
    /// Fills the form from the service and its stored tax rows. Non-cess rows are read by category
    /// name: names containing SGST or CGST give the split, and in VAT mode any other row gives the
    /// VAT rate; the last matching row wins. The GST total is set before the split because the
    /// GstRateText setter overwrites SGST and CGST with halves. Stored positive values then replace
    /// those halves, so a total of 18 with stored 12 and 6 ends as 12 and 6.
    /// </summary>
    private void ApplySelectedServiceDetails(ServiceItem item)
    {
        IsNew = false;
        ServiceId = item.ServiceTypeId;
        ServiceName = item.ServiceType;
        ServiceDescription = item.Description;
        RateText = FormatNumber(item.Rate);
        TaxPercentText = FormatNumber(item.TaxPercentage);

        IReadOnlyList<ItemTaxRate> taxRates = serviceTaxBll.GetServiceTaxRates(item.ServiceTypeId, out _);
        HsnCode = serviceTaxBll.GetServiceHsnCode(item.ServiceTypeId);
        gstCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);

        VatRateText = "";
        double taxableSgst = 0d;
        double taxableCgst = 0d;
        foreach (ItemTaxRate rate in taxRates)
        {
            if (MiveZo.BLL.Billing.GstCessCalculator.IsCessRate(rate))
            {
                continue;
            }

            string upper = rate.TaxCategoryName.ToUpperInvariant();
            if (upper.Contains("SGST"))
            {
                taxableSgst = rate.TaxRate;
            }
            else if (upper.Contains("CGST"))
            {
                taxableCgst = rate.TaxRate;
            }
            else if (appState.IsVatMode)
            {
                VatRateText = FormatNumber(rate.TaxRate);
            }
        }

        // The total prefers stored SGST plus CGST, then IGST, and falls back to the service's own
        // TaxPercentage when both give zero.
        double gstPercent = ResolveGstRatePercent(taxRates);
        if (gstPercent <= 0d)
        {
            gstPercent = item.TaxPercentage;
        }

        // Returns the listed option text for the same number, so the Picker selects an existing
        // entry instead of a differently formatted duplicate.
        GstRateText = MatchGstRateOption(gstPercent);

        if (taxableSgst > 0d)
        {
            SgstRateText = FormatNumber(taxableSgst);
        }

        if (taxableCgst > 0d)
        {
            CgstRateText = FormatNumber(taxableCgst);
        }

        if (appState.IsVatMode)
        {
            vatCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Vat, out _);
        }

        // Only the active mode's cess fields are read from the stored rows.
        if (appState.IsGstMode)
        {
            LoadCessFromTaxRates(taxRates);
        }
        else if (appState.IsVatMode)
        {
            LoadVatCessFromTaxRates(taxRates);
        }

        // The VAT rate falls back to the first stored row's rate, or to TaxPercentage when there
        // are no rows.
        if (string.IsNullOrWhiteSpace(VatRateText) && appState.IsVatMode)
        {
            VatRateText = taxRates.Count > 0
                ? FormatNumber(taxRates[0].TaxRate)
                : FormatNumber(item.TaxPercentage);
        }

        if (appState.IsGeneralTaxMode && string.IsNullOrWhiteSpace(TaxPercentText))
        {
            TaxPercentText = FormatNumber(item.TaxPercentage);
        }

        NotifyIgstDisplay();
        // The breakdown section starts collapsed for each service loaded.
        GstBreakdownExpanded = false;
        SetStatus($"Editing service {item.DisplayName}.", false);
    }

    /// <summary>
    /// Validates the form, saves the service row through servicesBll, then saves or clears the tax
    /// rows for the current mode. The busy flag is set only after validation, so an early return on
    /// bad input leaves the commands enabled. Blank numeric fields pass validation as 0, because
    /// TryParseDouble accepts empty text.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        string name = ServiceName.Trim();
        if (string.IsNullOrEmpty(name))
        {
            SetStatus("Service name is required.", true);
            return;
        }

        if (!TryParseDouble(RateText, out double rate))
        {
            SetStatus("Enter a valid service rate.", true);
            return;
        }

        double sgstRate = 0d;
        double cgstRate = 0d;
        double taxableTotal = 0d;
        double taxPercentage;
        if (appState.IsGstMode)
        {
            if (!TryParseDouble(GstRateText, out double totalGstPercent))
            {
                SetStatus("Enter a valid GST %.", true);
                return;
            }

            // A missing, zero or unparseable SGST or CGST defaults to half the total; for example,
            // GST 12 with blank fields gives 6 and 6.
            sgstRate = TryParseDouble(SgstRateText, out double parsedSgst) && parsedSgst > 0d
                ? parsedSgst
                : totalGstPercent / 2d;
            cgstRate = TryParseDouble(CgstRateText, out double parsedCgst) && parsedCgst > 0d
                ? parsedCgst
                : totalGstPercent / 2d;

            // A failed GST rate check is shown twice: in the status line and in a dialog.
            if (!serviceTaxBll.TryValidateGstTaxRate(totalGstPercent, out string? gstHint))
            {
                string hintMessage = gstHint ?? "Please Enter Valid GST Tax Rate.";
                SetStatus(hintMessage, true);
                await DisplayMessageAsync("GST Tax Rate", hintMessage);
                return;
            }

            // If the split, rounded to two places, differs from the total by more than 0.001, both
            // halves are recomputed from the total. For example, a total of 18 with SGST 9 and
            // CGST 8 becomes 9 and 9, and a total of 0.25 becomes 0.13 and 0.12.
            if (Math.Abs(Math.Round(sgstRate + cgstRate, 2, MidpointRounding.AwayFromZero) - totalGstPercent) > 0.001)
            {
                sgstRate = Math.Round(totalGstPercent / 2d, 2, MidpointRounding.AwayFromZero);
                cgstRate = Math.Round(totalGstPercent - sgstRate, 2, MidpointRounding.AwayFromZero);
            }

            // Only GST mode sets taxableTotal and the SGST and CGST rates; in the other modes they
            // stay 0.
            taxableTotal = totalGstPercent;
            taxPercentage = totalGstPercent;
        }
        else if (appState.IsVatMode)
        {
            if (!TryParseDouble(VatRateText, out taxPercentage))
            {
                SetStatus("Enter a valid VAT %.", true);
                return;
            }
        }
        else if (!TryParseDouble(TaxPercentText, out taxPercentage))
        {
            SetStatus("Enter a valid tax %.", true);
            return;
        }

        // The id is saved as shown in the form, trimmed. For a new service it came from
        // GenerateNextServiceId.
        var item = new ServiceItem
        {
            ServiceTypeId = ServiceId.Trim(),
            ServiceType = name,
            Description = ServiceDescription.Trim(),
            Rate = rate,
            TaxPercentage = taxPercentage
        };

        IsBusy = true;
        try
        {
            // The service row is saved first. If that fails, no tax data is touched, and the
            // finally block still clears the busy flag.
            if (!servicesBll.SaveService(item, IsNew, out string? error))
            {
                SetStatus(error ?? "Failed to save service.", true);
                return;
            }

            if (appState.IsGstMode)
            {
                // Categories are reloaded right before the save, so the rows are written against
                // the current category list.
                gstCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);
                // May switch IncludeCess on when any slot rate is positive.
                MiveZo.BLL.Products.GstCessSaveOptions cessOptions = BuildCessSaveOptions();
                if (!serviceTaxBll.SaveGstTaxSettings(
                        item.ServiceTypeId,
                        item.Rate,
                        HsnCode.Trim(),
                        sgstRate,
                        cgstRate,
                        taxableTotal,
                        gstCategories,
                        out error,
                        cessOptions))
                {
                    string saveError = error ?? "Failed to save GST tax settings.";
                    SetStatus(saveError, true);
                    await DisplayMessageAsync("GST Tax Rate", saveError);
                    return;
                }
            }
            else if (appState.IsVatMode)
            {
                vatCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Vat, out _);
                // VAT cess is passed only when IncludeCess is on and the text parses; otherwise 0
                // is passed.
                double vatCessRate = IncludeCess && TryParseDouble(VatCessRateText, out double vatCessVal)
                    ? vatCessVal
                    : 0d;
                if (!serviceTaxBll.SaveVatTaxSettings(
                        item.ServiceTypeId,
                        item.Rate,
                        HsnCode.Trim(),
                        taxPercentage,
                        vatCategories,
                        out error,
                        vatCessRate))
                {
                    SetStatus(error ?? "Failed to save VAT tax settings.", true);
                    return;
                }
            }
            else if (!serviceTaxBll.DeleteServiceTaxData(item.ServiceTypeId, out error))
            {
                SetStatus(error ?? "Failed to clear advanced tax settings.", true);
                return;
            }

            // The message is built before ClearForm because ClearForm resets IsNew, which decides
            // between "added" and "updated". ClearForm also sets its own status, which the final
            // SetStatus replaces.
            string saved = $"Service \"{name}\" {(IsNew ? "added" : "updated")}.";
            ReloadServices();
            ClearForm();
            appState.NotifyInventoryChanged();
            SetStatus(saved, false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation before deleting. If no page is available, the dialog helper returns
    /// false and nothing is deleted. The selected item is captured first, so its name is still
    /// available for the final message after ClearForm drops the selection.
    /// </summary>
    private async Task DeleteAsync()
    {
        // When the database is not ready or nothing is selected, the call returns without setting
        // any status.
        if (!database.IsReady || SelectedService is null)
        {
            return;
        }

        ServiceItem service = SelectedService;
        bool ok = await DisplayAlertAsync(
            "Delete service",
            $"Delete service \"{service.DisplayName}\"?",
            "Delete",
            "Cancel");

        if (!ok)
        {
            return;
        }

        IsBusy = true;
        try
        {
            if (!servicesBll.DeleteService(service.ServiceTypeId, out string? error))
            {
                SetStatus(error ?? "Failed to delete service.", true);
                return;
            }

            // The form is cleared before the reload, so the selection is already null and no
            // reselection of the deleted id is attempted.
            ClearForm();
            ReloadServices();
            appState.NotifyInventoryChanged();
            SetStatus($"Service \"{service.DisplayName}\" deleted.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds the Picker options from the stored slabs, trimmed, skipping blanks and duplicates;
    /// if none remain, the built-in default slabs are used. The current rate is appended if absent
    /// so the selected value survives the rebuild. The final notification lets the Picker reselect
    /// it once the guard is cleared.
    /// </summary>
    private void ReloadGstRateOptions()
    {
        reloadingGstRateOptions = true;
        GstRateOptions.Clear();
        foreach (CGstRateSlab slab in serviceTaxBll.LoadGstRateSlabs())
        {
            string rate = slab.SlabRate?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(rate) && !GstRateOptions.Contains(rate))
            {
                GstRateOptions.Add(rate);
            }
        }

        if (GstRateOptions.Count == 0)
        {
            // Only the second element of each default slab pair is used, and these entries are
            // added without the duplicate check.
            foreach ((string _, string rate) in MiveZo.BLL.Settings.GstRateSlabXml.DefaultSlabs)
            {
                GstRateOptions.Add(rate);
            }
        }

        EnsureGstRateOption(gstRateText);
        reloadingGstRateOptions = false;
        OnPropertyChanged(nameof(GstRateText));
    }

    /// <summary>
    /// Blank values are never added. Other values are trimmed before the lookup, so " 18 " and "18"
    /// count as one option.
    /// </summary>
    private void EnsureGstRateOption(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        string normalized = value.Trim();
        if (!GstRateOptions.Contains(normalized))
        {
            GstRateOptions.Add(normalized);
        }
    }

    /// <summary>
    /// Returns to a neutral state with no selection and not new, so IsEditing ends false and Save
    /// stays disabled until a name is typed.
    /// </summary>
    private void ClearForm()
    {
        SelectedService = null;
        IsNew = false;
        ServiceId = "";
        ServiceName = "";
        ServiceDescription = "";
        RateText = "";
        ClearTaxFields();
        GstBreakdownExpanded = false;
        SetStatus("Select a service to edit or tap New to add one.", false);
    }

    /// <summary>
    /// Goes through the public setters, so each reset raises its own dependent notifications. An
    /// empty GST rate skips the half split, because it parses as 0.
    /// </summary>
    private void ClearTaxFields()
    {
        TaxPercentText = "";
        HsnCode = "";
        GstRateText = "";
        SgstRateText = "";
        CgstRateText = "";
        SgstCessRateText = "";
        CgstCessRateText = "";
        IgstCessRateText = "";
        IncludeCess = false;
        VatRateText = "";
        VatCessRateText = "";
    }

    /// <summary>
    /// Raises the derived flags and asks each guarded command to re-read its can-execute delegate.
    /// </summary>
    private void RefreshCommands()
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(IsEditing));
        (NewCommand as Command)?.ChangeCanExecute();
        (SaveCommand as Command)?.ChangeCanExecute();
        (DeleteCommand as Command)?.ChangeCanExecute();
        (RefreshCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// Pairs a message with its error flag. An empty message makes HasStatusMessage false.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    private void NotifyTaxModeProperties()
    {
        OnPropertyChanged(nameof(IsGstMode));
        OnPropertyChanged(nameof(IsVatMode));
        OnPropertyChanged(nameof(IsGeneralTaxMode));
    }

    /// <summary>
    /// Writes the backing fields instead of the SgstRateText and CgstRateText setters, then raises
    /// their changes by hand, so the split triggers one round of IGST and cess refreshes at the
    /// end. CGST is the total minus the rounded SGST, so the pair adds back to the total; for
    /// example, 0.25 gives 0.13 and 0.12. A blank or zero total leaves both fields unchanged.
    /// </summary>
    private void ApplyDefaultGstBreakdown()
    {
        if (TryParseDouble(GstRateText, out double total) && total > 0d)
        {
            double sgst = Math.Round(total / 2d, 2, MidpointRounding.AwayFromZero);
            double cgst = Math.Round(total - sgst, 2, MidpointRounding.AwayFromZero);
            sgstRateText = FormatNumber(sgst);
            cgstRateText = FormatNumber(cgst);
            OnPropertyChanged(nameof(SgstRateText));
            OnPropertyChanged(nameof(CgstRateText));
        }

        NotifyIgstDisplay();
        NotifyCessDisplays();
    }

    /// <summary>
    /// Compares numerically within 0.001 and returns the first option that matches, so a stored 18
    /// selects an option written "18".
    /// </summary>
    private string MatchGstRateOption(double value)
    {
        foreach (string option in GstRateOptions)
        {
            if (TryParseDouble(option, out double parsed) && Math.Abs(parsed - value) < 0.001)
            {
                return option;
            }
        }

        // With no match, the value is formatted with two decimals, so 7 becomes "7.00"; zero gives
        // an empty string.
        return value == 0d ? "" : value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Zero shows as empty, so unset rates leave the field blank. Other values show up to two
    /// decimals with trailing zeros dropped; for example, 18 gives "18" and 2.5 gives "2.5".
    /// </summary>
    private static string FormatNumber(double value)
        => value == 0 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Raises every GST cess preview and the VAT one, since each depends on the price, rates and
    /// IncludeCess.
    /// </summary>
    private void NotifyCessDisplays()
    {
        OnPropertyChanged(nameof(SgstCessAmountDisplay));
        OnPropertyChanged(nameof(CgstCessAmountDisplay));
        OnPropertyChanged(nameof(IgstCessAmountDisplay));
        OnPropertyChanged(nameof(BillingCessTotalDisplay));
        OnPropertyChanged(nameof(InterStateCessTotalDisplay));
        NotifyVatCessDisplay();
    }

    /// <summary>
    /// Backing fields are reset and written during the load, so the positive-rate check in
    /// EnsureIncludeCessWhenRateEntered does not run. Dependent properties are raised by hand at
    /// the end.
    /// </summary>
    private void LoadVatCessFromTaxRates(IReadOnlyList<ItemTaxRate> taxRates)
    {
        includeCess = false;
        vatCessRateText = "";

        string? parentId = vatCategories.FirstOrDefault()?.Id;
        // Uses the first cess row linked to the first VAT category. A row is also accepted when
        // either id is empty, so with no VAT categories the first cess row is used.
        foreach (ItemTaxRate rate in taxRates.Where(MiveZo.BLL.Products.GstTaxCategoryHelper.IsCessRate))
        {
            string? linkedParent = MiveZo.BLL.Products.GstTaxCategoryHelper.ParentIdFromCessCategoryId(rate.TaxCategoryId);
            if (!string.IsNullOrEmpty(parentId)
                && !string.IsNullOrEmpty(linkedParent)
                && !linkedParent.Equals(parentId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            includeCess = true;
            vatCessRateText = FormatNumber(rate.TaxRate);
            break;
        }

        OnPropertyChanged(nameof(IncludeCess));
        OnPropertyChanged(nameof(CanEditCessFields));
        OnPropertyChanged(nameof(ShowVatCessFields));
        OnPropertyChanged(nameof(VatCessRateText));
        NotifyVatCessDisplay();
    }

    private void NotifyVatCessDisplay()
    {
        OnPropertyChanged(nameof(VatCessAmountDisplay));
    }

    /// <summary>
    /// Returns empty text unless the VAT cess fields are shown and the price, VAT % and cess % all
    /// parse; blank fields parse as 0. The amount comes from GstCessCalculator.PreviewVatCessAmount
    /// and is hidden when it is not positive.
    /// </summary>
    private string FormatVatCessAmount()
    {
        if (!ShowVatCessFields
            || !TryParseDouble(RateText, out double price)
            || !TryParseDouble(VatRateText, out double vatPercent)
            || !TryParseDouble(VatCessRateText, out double cessPercent))
        {
            return "";
        }

        double cess = MiveZo.BLL.Billing.GstCessCalculator.PreviewVatCessAmount(
            price,
            vatPercent,
            cessPercent,
            false);
        return cess > 0d ? "CESS amount: " + FormatNumber(cess) : "";
    }

    /// <summary>
    /// Each cess row is assigned to the SGST, CGST or IGST slot by the token CessSlotTokenForParent
    /// returns for its parent category. Other tokens are ignored, and a later row for the same slot
    /// overwrites an earlier one. IncludeCess turns on for any cess row, even one whose parent id
    /// cannot be read.
    /// </summary>
    private void LoadCessFromTaxRates(IReadOnlyList<ItemTaxRate> taxRates)
    {
        gstCategories = serviceTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);
        includeCess = false;
        sgstCessRateText = "";
        cgstCessRateText = "";
        igstCessRateText = "";

        foreach (ItemTaxRate rate in taxRates.Where(MiveZo.BLL.Products.GstTaxCategoryHelper.IsCessRate))
        {
            includeCess = true;
            string? parentId = MiveZo.BLL.Products.GstTaxCategoryHelper.ParentIdFromCessCategoryId(rate.TaxCategoryId);
            if (string.IsNullOrEmpty(parentId))
            {
                continue;
            }

            string token = MiveZo.BLL.Products.GstTaxCategoryHelper.CessSlotTokenForParent(parentId, taxRates, gstCategories);
            switch (token)
            {
                case "SGST":
                    sgstCessRateText = FormatNumber(rate.TaxRate);
                    break;
                case "CGST":
                    cgstCessRateText = FormatNumber(rate.TaxRate);
                    break;
                case "IGST":
                    igstCessRateText = FormatNumber(rate.TaxRate);
                    break;
            }
        }

        OnPropertyChanged(nameof(IncludeCess));
        OnPropertyChanged(nameof(CanEditCessFields));
        OnPropertyChanged(nameof(SgstCessRateText));
        OnPropertyChanged(nameof(CgstCessRateText));
        OnPropertyChanged(nameof(IgstCessRateText));
        NotifyCessDisplays();
    }

    /// <summary>
    /// Unparseable slot text counts as 0. Any positive slot forces IncludeCess on, and the three
    /// rates are passed as parsed whether or not IncludeCess was on before.
    /// </summary>
    private MiveZo.BLL.Products.GstCessSaveOptions BuildCessSaveOptions()
    {
        double sgst = TryParseDouble(SgstCessRateText, out double s) ? s : 0d;
        double cgst = TryParseDouble(CgstCessRateText, out double c) ? c : 0d;
        double igst = TryParseDouble(IgstCessRateText, out double i) ? i : 0d;
        if (sgst > 0d || cgst > 0d || igst > 0d)
        {
            if (!IncludeCess)
            {
                includeCess = true;
                OnPropertyChanged(nameof(IncludeCess));
                OnPropertyChanged(nameof(CanEditCessFields));
            }
        }

        return new MiveZo.BLL.Products.GstCessSaveOptions(sgst, cgst, igst);
    }

    /// <summary>
    /// Only switches cess on, never off. It writes the field directly, so it raises IncludeCess and
    /// CanEditCessFields itself and leaves the cess previews to the calling setter.
    /// </summary>
    private void EnsureIncludeCessWhenRateEntered(string? rateText)
    {
        if (IncludeCess || !TryParseDouble(rateText, out double rate) || rate <= 0d)
        {
            return;
        }

        includeCess = true;
        OnPropertyChanged(nameof(IncludeCess));
        OnPropertyChanged(nameof(CanEditCessFields));
    }

    /// <summary>
    /// Previews the cess for one slot at one unit of RateText. The base tax is the price times the
    /// slot's GST share: SGST and CGST use their own rates, and IGST uses the full total. For
    /// example, price 1000, GST 18 split 9 and 9, and SGST cess 10 give a taxAmount of 1000 × 9 /
    /// 100 = 90, which CessOnTaxAmount turns into the cess. Any missing input or non-positive
    /// result shows a dash.
    /// </summary>
    private string FormatCessAmount(string slot)
    {
        if (!IncludeCess || !TryParseDouble(RateText, out double price) || price <= 0d)
        {
            return "CESS amount: —";
        }

        if (!TryResolveGstRates(out double sgstGst, out double cgstGst, out double totalGst))
        {
            return "CESS amount: —";
        }

        double sgstPercent = TryParseDouble(SgstCessRateText, out double cs) ? cs : 0d;
        double cgstPercent = TryParseDouble(CgstCessRateText, out double cc) ? cc : 0d;
        double igstPercent = TryParseDouble(IgstCessRateText, out double ci) ? ci : 0d;
        double cessPercent = slot switch
        {
            "SGST" => sgstPercent,
            "CGST" => cgstPercent,
            "IGST" => igstPercent,
            _ => 0d
        };

        // A slot with no cess rate shows a dash even when other slots have one.
        if (cessPercent <= 0d)
        {
            return "CESS amount: —";
        }

        double taxAmount = slot switch
        {
            "SGST" => price * sgstGst / 100d,
            "CGST" => price * cgstGst / 100d,
            "IGST" => price * totalGst / 100d,
            _ => 0d
        };

        double cess = MiveZo.BLL.Billing.GstCessCalculator.CessOnTaxAmount(taxAmount, cessPercent);
        return cess <= 0d ? "CESS amount: —" : "CESS amount: " + CurrencyFormatter.Format(cess, 3);
    }

    /// <summary>
    /// Intra-state total: the SGST and CGST cess are each applied to their own tax share and
    /// summed, and IGST cess is left out. Returns empty text rather than a dash when nothing
    /// applies.
    /// </summary>
    private string FormatBillingCessTotal()
    {
        if (!IncludeCess || !TryParseDouble(RateText, out double price) || price <= 0d)
        {
            return "";
        }

        if (!TryResolveGstRates(out double sgstGst, out double cgstGst, out double totalGst))
        {
            return "";
        }

        double sgstCess = TryParseDouble(SgstCessRateText, out double cs) ? cs : 0d;
        double cgstCess = TryParseDouble(CgstCessRateText, out double cc) ? cc : 0d;
        if (sgstCess <= 0d && cgstCess <= 0d)
        {
            return "";
        }

        double cessSgst = MiveZo.BLL.Billing.GstCessCalculator.CessOnTaxAmount(price * sgstGst / 100d, sgstCess);
        double cessCgst = MiveZo.BLL.Billing.GstCessCalculator.CessOnTaxAmount(price * cgstGst / 100d, cgstCess);
        double total = cessSgst + cessCgst;
        return total <= 0d
            ? ""
            : "Billing CESS (inside state, 1 qty): " + CurrencyFormatter.Format(total);
    }

    /// <summary>
    /// Inter-state total: the IGST cess is applied to the full GST tax; for example, price 500 at
    /// 12% gives a base of 60.
    /// </summary>
    private string FormatInterStateCessTotal()
    {
        if (!IncludeCess || !TryParseDouble(RateText, out double price) || price <= 0d)
        {
            return "";
        }

        if (!TryResolveGstRates(out _, out _, out double totalGst))
        {
            return "";
        }

        double igstCess = TryParseDouble(IgstCessRateText, out double ci) ? ci : 0d;
        if (igstCess <= 0d)
        {
            return "";
        }

        double totalTax = price * totalGst / 100d;
        double cess = MiveZo.BLL.Billing.GstCessCalculator.CessOnTaxAmount(totalTax, igstCess);
        return cess <= 0d
            ? ""
            : "Billing CESS (inter-state, 1 qty): " + CurrencyFormatter.Format(cess);
    }

    /// <summary>
    /// Fills gaps from the values that are present. A blank or zero total becomes SGST plus CGST.
    /// When both halves are blank but a total exists, each becomes half of it without rounding, so
    /// a total of 5 gives 2.5 and 2.5. Returns false only when no positive total can be found,
    /// which all three previews treat as nothing to show.
    /// </summary>
    private bool TryResolveGstRates(out double sgstGst, out double cgstGst, out double totalGst)
    {
        sgstGst = TryParseDouble(SgstRateText, out double s) ? s : 0d;
        cgstGst = TryParseDouble(CgstRateText, out double c) ? c : 0d;
        totalGst = TryParseDouble(GstRateText, out double t) ? t : 0d;
        if (totalGst <= 0d)
        {
            totalGst = sgstGst + cgstGst;
        }

        if (sgstGst <= 0d && cgstGst <= 0d && totalGst > 0d)
        {
            sgstGst = totalGst / 2d;
            cgstGst = totalGst / 2d;
        }

        return totalGst > 0d;
    }

    private void NotifyIgstDisplay()
    {
        OnPropertyChanged(nameof(IgstRateDisplay));
        OnPropertyChanged(nameof(HasGstBreakdown));
    }

    /// <summary>
    /// IGST is never entered; it is shown as the sum of SGST and CGST, so 9 and 9 give "IGST: 18%
    /// (auto)".
    /// </summary>
    private string FormatIgstDisplay()
    {
        double sgst = TryParseDouble(SgstRateText, out double s) ? s : 0d;
        double cgst = TryParseDouble(CgstRateText, out double c) ? c : 0d;
        double igst = sgst + cgst;
        return igst <= 0d ? "IGST: — (auto)" : "IGST: " + FormatNumber(igst) + "% (auto)";
    }

    /// <summary>
    /// Reads the GST total from stored rows by category name, skipping cess rows: SGST plus CGST
    /// when positive, otherwise the IGST row. For example, SGST 9, CGST 9 and IGST 18 give 18 from
    /// the intra-state pair; a lone IGST 12 gives 12; no matching rows give 0. A later row of the
    /// same kind replaces an earlier one.
    /// </summary>
    private static double ResolveGstRatePercent(IReadOnlyList<ItemTaxRate> taxRates)
    {
        double sgst = 0d, cgst = 0d, igst = 0d;
        foreach (ItemTaxRate rate in taxRates)
        {
            if (MiveZo.BLL.Billing.GstCessCalculator.IsCessRate(rate))
            {
                continue;
            }

            string upper = rate.TaxCategoryName.ToUpperInvariant();
            if (upper.Contains("SGST"))
            {
                sgst = rate.TaxRate;
            }
            else if (upper.Contains("CGST"))
            {
                cgst = rate.TaxRate;
            }
            else if (upper.Contains("IGST"))
            {
                igst = rate.TaxRate;
            }
        }

        double intra = sgst + cgst;
        if (intra > 0d)
        {
            return intra;
        }

        return igst;
    }

    /// <summary>
    /// Blank or null text counts as a valid 0, which callers rely on for optional fields. Otherwise
    /// the invariant culture is tried first, then the current culture with NumberStyles.Any. So
    /// "12.5" always parses, and "1,5" parses as 1.5 where the current culture uses a comma as
    /// decimal separator.
    /// </summary>
    private static bool TryParseDouble(string? text, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        return double.TryParse(
                   text.Trim(),
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(
                   text.Trim(),
                   NumberStyles.Any,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    /// <summary>
    /// Shows an OK dialog on the first window's page. If there is no page, the message is dropped
    /// without notice.
    /// </summary>
    private static async Task DisplayMessageAsync(string title, string message)
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            return;
        }

        await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, "OK"));
    }

    /// <summary>
    /// Returns the user's choice. With no page it returns false, which the delete flow treats as a
    /// cancel.
    /// </summary>
    private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        Page? page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            return false;
        }

        return await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
    }
}
