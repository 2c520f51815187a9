/*
 * Backs the product list and the add or edit product form. LoadFromDatabaseAsync has to run first:
 * after bootstrap it fills the stock type, company and GST rate pick lists, caches the GST and VAT
 * tax categories and loads the first page of products, all on the main thread. BeginNewProduct or
 * BeginEditProduct fill the form fields, which are held as strings and parsed only when read, and
 * then turn IsEditing on. SaveProductAsync checks the fields and writes the stock item through
 * ProductsBLL, then the GST or VAT rows through PosTaxBLL; CancelEdit leaves without writing.
 * Property setters call into each other to keep the GST split, cess previews, purchase tax rate
 * and amount and the profit line in step, and two guard flags cut loops.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Products;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Form fields are plain strings that TryParseDouble reads on demand, so a field may hold text that
/// is not a number until a save or a preview reads it.
/// </summary>
public sealed class ProductsState : NotifyBase
{
    private readonly IDatabaseService _database;
    private readonly IAppBootstrapService _bootstrap;
    private readonly ProductsBLL _productsBll;
    private readonly PosTaxBLL _posTaxBll;
    private readonly SettingsBLL _settingsBll;
    /// <summary>
    /// Holds the tax mode, the list limit and the one-shot hand-offs for a pending search and for
    /// purchase checkout; the constructor subscribes to its PropertyChanged to drive reloads.
    /// </summary>
    private readonly AppState _appState;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Holds the pending search reload started by SearchText; RunSearchNow cancels it before
    /// loading straight away.
    /// </summary>
    private readonly SearchDebouncer _searchDebouncer = new();

    private string _searchText = string.Empty;
    /// <summary>
    /// Stock type name chosen in the list filter; null or blank means no filter.
    /// </summary>
    private string? _filterStockType;
    private ProductListItem? _selectedProduct;
    private bool _isEditing;
    private bool _isNew;
    private bool _isBusy;
    private bool _hasMoreProducts;
    private bool _showProductList = true;
    private bool _showEditForm;
    private string _statusMessage = string.Empty;
    private bool _statusIsError;
    /// <summary>
    /// Raised while code writes the purchase tax rate or amount itself, so the two recalculation
    /// methods return early instead of driving each other in a loop.
    /// </summary>
    private bool _updatingPurchaseTaxFields;
    /// <summary>
    /// Set while the GST rate list is cleared and filled again; the null the bound Pickers push
    /// meanwhile is no choice of the user's and is ignored.
    /// </summary>
    private bool _reloadingGstRateOptions;

    /// <summary>
    /// Only stores the services, creates empty collections and commands and subscribes to AppState;
    /// no data is read until LoadFromDatabaseAsync runs.
    /// </summary>
    public ProductsState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        ProductsBLL productsBll,
        PosTaxBLL posTaxBll,
        SettingsBLL settingsBll,
        AppState appState,
        INavigationService navigation)
    {
        _database = database;
        _bootstrap = bootstrap;
        _productsBll = productsBll;
        _posTaxBll = posTaxBll;
        _settingsBll = settingsBll;
        _appState = appState;
        _navigation = navigation;

        Products = [];
        StockTypeOptions = [];
        CompanyOptions = [];
        GstRateOptions = [];

        // CanExecute predicates are read again only when RefreshCommands or a ChangeCanExecute
        // call runs, so a new condition needs such a call wherever its inputs change.
        SearchCommand = new Command(RunSearchNow);
        LoadMoreCommand = new Command(LoadMoreProducts, () => HasMoreProducts && !IsBusy);
        NewCommand = new Command(BeginNewProduct, () => !IsBusy);
        EditCommand = new Command(BeginEditProduct, () => !IsBusy && SelectedProduct is not null);
        // The async commands start their task and return; IsBusy is set only around the database
        // writes, not during the confirmation or validation steps before them.
        DeleteCommand = new Command(async () => await DeleteProductAsync(), () => !IsBusy && SelectedProduct is not null && !IsEditing);
        SaveCommand = new Command(async () => await SaveProductAsync(), () => !IsBusy && IsEditing);
        CancelCommand = new Command(CancelEdit, () => IsEditing);
        ToggleGstBreakdownCommand = new Command(() => GstBreakdownExpanded = !GstBreakdownExpanded);
        ToggleMoreInfoCommand = new Command(() => MoreInfoExpanded = !MoreInfoExpanded);
        ToggleAddStockTypeCommand = new Command(ToggleAddStockTypeInline);
        SaveNewStockTypeCommand = new Command(SaveNewStockType, () => !IsBusy && !string.IsNullOrWhiteSpace(NewStockTypeName));
        OpenStockTypeMasterCommand = new Command(OpenStockTypeMaster, () => !IsBusy);
        SelectProductCommand = new Command<ProductListItem>(p => SelectedProduct = p);
        SelectImageCommand = new Command(async () => await SelectProductImageAsync(), () => !IsBusy && IsEditing);
        ClearImageCommand = new Command(ClearProductImage, () => !IsBusy && IsEditing && ProductImage is not null);

        // Reloads for a new display limit or inventory revision are skipped while the form is
        // open, so they cannot replace the list or selection under edit.
        _appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.ListDisplayLimit) && !IsEditing)
                ReloadProducts();

            if (e.PropertyName == nameof(AppState.InventoryRevision) && !IsEditing)
            {
                ReloadStockTypes();
                ReloadProducts();
            }

            // A tax mode change re-raises the visibility flags; on an open form the purchase GST
            // fields are then filled from the sale GST rate if they are now shown, or blanked if
            // they are hidden.
            if (e.PropertyName is nameof(AppState.EnablePurchaseTax) or nameof(AppState.BillTaxMode))
            {
                NotifyTaxModeProperties();
                if (IsEditing)
                {
                    if (ShowPurchaseTaxFields)
                        ApplyDefaultPurchaseTaxFromGstIfUnset();
                    else
                        ClearPurchaseTaxFields();
                }
            }
        };
    }

    // --- Collections ---
    public ObservableCollection<ProductListItem> Products { get; }
    public ObservableCollection<string> StockTypeOptions { get; }
    public ObservableCollection<string> CompanyOptions { get; }
    public ObservableCollection<string> GstRateOptions { get; }
    public IReadOnlyList<string> TaxTypeOptions => ProductTaxTypes.All;

    private bool _useCompactPricingLayout;

    /// <summary>
    /// When this flag changes, SelectedTaxTypeCompact is re-raised so the view can switch between
    /// the short and full tax type labels.
    /// </summary>
    public bool UseCompactPricingLayout
    {
        get => _useCompactPricingLayout;
        set
        {
            if (!Set(ref _useCompactPricingLayout, value))
                return;

            OnPropertyChanged(nameof(SelectedTaxTypeCompact));
        }
    }

    /// <summary>
    /// Maps the stored label to its code and back out as the short label, so it follows
    /// SelectedTaxType.
    /// </summary>
    public string SelectedTaxTypeCompact =>
        ProductTaxTypes.ToCompactLabel(ProductTaxTypes.FromLabel(_selectedTaxType));

    // --- Filter ---
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!Set(ref _searchText, value))
                return;

            // Each change restarts a 350 ms wait before the list reloads; the reload is sent to
            // the main thread because Products is bound to the view.
            _searchDebouncer.RunAsync(() => MainThread.InvokeOnMainThreadAsync(ReloadProducts), 350);
        }
    }

    public string? FilterStockType
    {
        get => _filterStockType;
        // A new filter reloads the list at once, without the debounce used for typed search text.
        set { if (Set(ref _filterStockType, value)) ReloadProducts(); }
    }

    // --- Selection ---
    public ProductListItem? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            if (!Set(ref _selectedProduct, value))
                return;
            // Row highlight flags are synced before the commands are refreshed; Edit and Delete
            // both need a selection.
            SyncProductSelectionStates();
            RefreshCommands();
        }
    }

    public bool IsEditing
    {
        get => _isEditing;
        private set
        {
            if (!Set(ref _isEditing, value))
                return;
            // The list and the form are shown one at a time, both driven from this flag.
            ShowProductList = !value;
            ShowEditForm = value;
            RefreshCommands();
        }
    }

    public bool IsNew { get => _isNew; private set => Set(ref _isNew, value); }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!Set(ref _isBusy, value))
                return;
            // Every command whose predicate reads IsBusy is checked again here.
            RefreshCommands();
        }
    }

    public string StatusMessage { get => _statusMessage; private set => Set(ref _statusMessage, value); }
    public bool StatusIsError { get => _statusIsError; private set => Set(ref _statusIsError, value); }
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Among the commands, only Load More reads this flag, so only it is checked again.
    /// </summary>
    public bool HasMoreProducts
    {
        get => _hasMoreProducts;
        private set
        {
            if (!Set(ref _hasMoreProducts, value))
                return;
            (LoadMoreCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool ShowProductList { get => _showProductList; private set => Set(ref _showProductList, value); }
    public bool ShowEditForm { get => _showEditForm; private set => Set(ref _showEditForm, value); }
    public string EditFormTitle => IsNew ? "Add Product" : "Edit Product";
    /// <summary>Tax entry mode shown on the product form.</summary>
    public bool IsGstMode => _appState.IsGstMode;
    public bool IsVatMode => _appState.IsVatMode;
    public bool IsGeneralTaxMode => _appState.IsGeneralTaxMode;

    // --- Tax mode ---
    private string _selectedTaxType = "Tax Included";

    public string SelectedTaxType
    {
        get => _selectedTaxType;
        set
        {
            // Any incoming label is turned into a code and back into a label, so the field holds
            // the label for that code rather than the raw text.
            var normalized = ProductTaxTypes.ToLabel(ProductTaxTypes.FromLabel(value));
            if (!Set(ref _selectedTaxType, normalized))
                return;
            OnPropertyChanged(nameof(SelectedTaxTypeCompact));
            NotifyTaxModeProperties();
            // Choosing the included type blanks every tax and cess field through
            // ApplyTaxIncludedDefaults, so switching back to a separate type starts from empty
            // rates.
            if (IsTaxIncluded)
                ApplyTaxIncludedDefaults();

            RefreshEditProfitStatus();
        }
    }

    /// <summary>
    /// Code 0 is the tax-included type; every other code counts as excluded and shows the tax
    /// section for the active mode.
    /// </summary>
    public bool IsTaxIncluded => ProductTaxTypes.FromLabel(SelectedTaxType) == 0;
    public bool IsTaxExcluded => !IsTaxIncluded;
    public bool ShowGeneralTaxSection => IsGeneralTaxMode && IsTaxExcluded;
    public bool ShowGstTaxSection => IsGstMode && IsTaxExcluded;
    public bool ShowVatTaxSection => IsVatMode && IsTaxExcluded;

    // --- Item Info ---
    public string ItemId { get => _itemId; set => Set(ref _itemId, value); }
    public string ItemName { get => _itemName; set => Set(ref _itemName, value); }
    public string SelectedStockType { get => _selectedStockType; set => Set(ref _selectedStockType, value); }
    private bool _showAddStockTypeInline;
    public bool ShowAddStockTypeInline
    {
        get => _showAddStockTypeInline;
        private set => Set(ref _showAddStockTypeInline, value);
    }

    private string _newStockTypeName = "";
    public string NewStockTypeName
    {
        get => _newStockTypeName;
        set
        {
            if (!Set(ref _newStockTypeName, value))
                return;

            (SaveNewStockTypeCommand as Command)?.ChangeCanExecute();
        }
    }

    public string Company
    {
        get => _company;
        set
        {
            // Null becomes empty, and a non-blank company typed here is added to CompanyOptions so
            // the picker can show it.
            var v = value ?? string.Empty;
            if (!Set(ref _company, v))
                return;

            EnsureOption(CompanyOptions, v);
        }
    }
    // --- Pricing ---
    public string PurchasePriceText
    {
        get => _purchasePriceText;
        set
        {
            if (!Set(ref _purchasePriceText, value))
                return;

            // Raises the cess preview notifications, recomputes the purchase tax amount from its
            // rate and updates the profit line.
            NotifyCessDisplays();
            RecalcPurchaseTaxAmountFromRate();
            RefreshEditProfitStatus();
        }
    }

    public string SellingPriceText
    {
        get => _sellingPriceText;
        set
        {
            if (!Set(ref _sellingPriceText, value))
                return;

            // The selling price is the base of each cess preview and of the profit line, so both
            // are refreshed.
            NotifyCessDisplays();
            RefreshEditProfitStatus();
        }
    }

    // --- Stock ---
    public string Unit { get => _unit; set => Set(ref _unit, value); }

    private bool _trackQuantity;

    public bool TrackQuantity
    {
        get => _trackQuantity;
        set => Set(ref _trackQuantity, value);
    }

    public string QuantityText { get => _quantityText; set => Set(ref _quantityText, value); }
    public string ReorderLevelText { get => _reorderLevelText; set => Set(ref _reorderLevelText, value); }
    public string Description { get => _description; set => Set(ref _description, value); }
    public string Location { get => _location; set => Set(ref _location, value); }

    // --- Tax Info ---
    public string TaxPercentText
    {
        get => _taxPercentText;
        set
        {
            if (!Set(ref _taxPercentText, value))
                return;

            // The free tax percent only reaches the profit line in general tax mode;
            // ResolveEditTaxPercent ignores it in GST and VAT modes.
            RefreshEditProfitStatus();
        }
    }

    private ImageSource? _productImage;
    public ImageSource? ProductImage
    {
        get => _productImage;
        private set
        {
            if (!Set(ref _productImage, value))
                return;

            // HasProductImage and the Clear Image command both read this value, so both are
            // refreshed with it.
            OnPropertyChanged(nameof(HasProductImage));
            (ClearImageCommand as Command)?.ChangeCanExecute();
        }
    }

    public bool HasProductImage => ProductImage is not null;

    public string HsnCode { get => _hsnCode; set => Set(ref _hsnCode, value); }

    public string GstRateText
    {
        get => _gstRateText;
        set
        {
            // Values pushed while ReloadGstRateOptions rebuilds the list are dropped, keeping the
            // current rate.
            if (_reloadingGstRateOptions)
                return;
            var v = value ?? string.Empty;
            // The option is added before the value is stored, so a rate outside the slab list can
            // still be chosen and shown by the Picker.
            EnsureOption(GstRateOptions, v);
            if (!Set(ref _gstRateText, v))
                return;

            // A new GST rate replaces SGST and CGST with halves of it, e.g. 18 gives 9 and 9, may
            // fill a blank purchase tax rate, and updates the profit line.
            ApplyDefaultGstBreakdown();
            ApplyDefaultPurchaseTaxFromGstIfUnset();
            RefreshEditProfitStatus();
        }
    }
    public string SgstRateText
    {
        get => _sgstRateText;
        set
        {
            if (!Set(ref _sgstRateText, value))
                return;

            // SGST plus CGST is what the IGST line shows, and both feed the cess previews.
            NotifyIgstDisplay();
            NotifyCessDisplays();
        }
    }
    public string CgstRateText
    {
        get => _cgstRateText;
        set
        {
            if (!Set(ref _cgstRateText, value))
                return;

            NotifyIgstDisplay();
            NotifyCessDisplays();
        }
    }

    private bool _includeCess;

    public bool IncludeCess
    {
        get => _includeCess;
        set
        {
            if (!Set(ref _includeCess, value))
                return;

            // CanEditCessFields and ShowVatCessFields both read IncludeCess, so they are raised
            // again with it.
            OnPropertyChanged(nameof(CanEditCessFields));
            OnPropertyChanged(nameof(ShowVatCessFields));
            NotifyCessDisplays();
            NotifyVatCessDisplay();
        }
    }

    public bool CanEditCessFields => IncludeCess;

    public string SgstCessRateText
    {
        get => _sgstCessRateText;
        set
        {
            if (!Set(ref _sgstCessRateText, value))
                return;

            // A positive rate switches IncludeCess on; a blank or zero rate leaves the flag as it
            // is.
            EnsureIncludeCessWhenRateEntered(value);
            NotifyCessDisplays();
        }
    }

    public string CgstCessRateText
    {
        get => _cgstCessRateText;
        set
        {
            if (!Set(ref _cgstCessRateText, value))
                return;

            EnsureIncludeCessWhenRateEntered(value);
            NotifyCessDisplays();
        }
    }

    public string IgstCessRateText
    {
        get => _igstCessRateText;
        set
        {
            if (!Set(ref _igstCessRateText, value))
                return;

            EnsureIncludeCessWhenRateEntered(value);
            NotifyCessDisplays();
        }
    }

    /// <summary>
    /// Each preview is rebuilt from the current fields whenever it is read; NotifyCessDisplays
    /// tells the view to read them again.
    /// </summary>
    public string SgstCessAmountDisplay => FormatCessAmount("SGST");
    public string CgstCessAmountDisplay => FormatCessAmount("CGST");
    public string IgstCessAmountDisplay => FormatCessAmount("IGST");
    public string BillingCessTotalDisplay => FormatBillingCessTotal();
    public string InterStateCessTotalDisplay => FormatInterStateCessTotal();

    public string IgstRateDisplay => FormatIgstDisplay();
    public bool HasGstBreakdown
    {
        get
        {
            // Blank GST text parses as 0, so an empty field reports no breakdown.
            return TryParseDouble(GstRateText, out var gst) && gst > 0;
        }
    }

    private bool _gstBreakdownExpanded;

    public bool GstBreakdownExpanded
    {
        get => _gstBreakdownExpanded;
        set
        {
            if (!Set(ref _gstBreakdownExpanded, value))
                return;

            OnPropertyChanged(nameof(GstBreakdownToggleText));
        }
    }

    public string GstBreakdownToggleText => GstBreakdownExpanded ? "▼ GST breakdown" : "▶ GST breakdown";

    private bool _moreInfoExpanded;

    public bool MoreInfoExpanded
    {
        get => _moreInfoExpanded;
        set
        {
            if (!Set(ref _moreInfoExpanded, value))
                return;

            OnPropertyChanged(nameof(MoreInfoToggleText));
        }
    }

    public string MoreInfoToggleText => MoreInfoExpanded ? "▼ More Information" : "▶ More Information";

    // --- VAT CESS ---
    public bool ShowVatCessFields => IsVatMode && IsTaxExcluded && IncludeCess;

    public string VatRateText
    {
        get => _vatRateText;
        set
        {
            if (!Set(ref _vatRateText, value))
                return;

            // The VAT rate feeds the VAT cess preview and, in VAT mode, the profit line.
            NotifyVatCessDisplay();
            RefreshEditProfitStatus();
        }
    }

    public string VatCessRateText
    {
        get => _vatCessRateText;
        set
        {
            if (!Set(ref _vatCessRateText, value))
                return;

            EnsureIncludeCessWhenRateEntered(value);
            NotifyVatCessDisplay();
        }
    }

    public string VatCessAmountDisplay => FormatVatCessAmount();

    // --- India purchase GST + price preview ---
    public bool ShowPurchaseTaxFields => _appState.EnablePurchaseTax && IsGstMode && IsTaxExcluded;

    public string PurchaseTaxRateText
    {
        get => _purchaseTaxRateText;
        set
        {
            // Same guard as GstRateText: the Picker's pushes during a slab list rebuild are
            // dropped.
            if (_reloadingGstRateOptions)
                return;
            var v = value ?? string.Empty;
            EnsureOption(GstRateOptions, v);
            if (!Set(ref _purchaseTaxRateText, v))
                return;

            // A new rate recomputes the tax amount held inside the entered purchase price.
            RecalcPurchaseTaxAmountFromRate();
        }
    }

    public string PurchaseTaxAmountText
    {
        get => _purchaseTaxAmountText;
        set
        {
            if (!Set(ref _purchaseTaxAmountText, value))
                return;

            // Typing an amount works the other way and derives the rate from it.
            RecalcPurchaseTaxRateFromAmount();
        }
    }

    public string PurchaseTaxTotalDisplay => FormatPurchaseTaxTotalDisplay();

    // --- Commands ---
    public ICommand SearchCommand { get; }
    public ICommand LoadMoreCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ToggleGstBreakdownCommand { get; }
    public ICommand ToggleMoreInfoCommand { get; }
    public ICommand ToggleAddStockTypeCommand { get; }
    public ICommand SaveNewStockTypeCommand { get; }
    public ICommand OpenStockTypeMasterCommand { get; }
    public ICommand SelectProductCommand { get; }
    public ICommand SelectImageCommand { get; }
    public ICommand ClearImageCommand { get; }

    // --- Data ---
    public Task LoadFromDatabaseAsync() => LoadCoreAsync();

    public bool TryOpenNewProductFromPurchaseCheckout()
    {
        // The request flag is consumed by this call, so only the first call after a checkout
        // request opens a new product form.
        if (!_appState.TryConsumeOpenNewProductFromPurchaseCheckout())
            return false;

        BeginNewProduct();
        SetStatus("Add a product for the current purchase.", false);
        return true;
    }

    public void AbandonProductReturnIfNeeded()
    {
        // Does nothing unless a purchase checkout is waiting for a product; otherwise it closes
        // the form and tells AppState the hand-off is dropped.
        if (!_appState.IsProductReturnToPurchaseCheckout)
            return;

        if (IsEditing)
        {
            // Only the two editing flags are reset, unlike ExitEditMode, which also collapses
            // sections and clears the inline stock type entry.
            IsEditing = false;
            IsNew = false;
        }

        _appState.AbandonProductReturnToPurchaseCheckout();
    }

    private async Task LoadCoreAsync()
    {
        // Bootstrap may resume on another thread; the UI work below is sent to the main thread.
        await _bootstrap.InitializeAsync().ConfigureAwait(false);

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (!_database.IsReady)
            {
                // Without a ready database nothing is loaded and the error, or a default text,
                // goes to the status line.
                SetStatus(_database.LastError ?? "Database not ready.", true);
                return;
            }

            ReloadStockTypes();
            ReloadCompanies();
            ReloadGstRateOptions();
            // The GST and VAT categories are cached here; BeginEditProduct reloads the GST list,
            // and SaveProductAsync reloads the list for the mode in use.
            _gstCategories = _posTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);
            _vatCategories = _posTaxBll.LoadTaxCategories(BillTaxMode.Vat, out _);
            NotifyTaxModeProperties();
            ReloadProducts();
            // Runs after the first load so that a search handed over from elsewhere replaces the
            // unfiltered page.
            ApplyPendingGlobalSearch();
            // The count is of rows on the first page, at most ListDisplayLimit.
            SetStatus($"Loaded {Products.Count} products.", false);
        });
    }

    private void ApplyPendingGlobalSearch()
    {
        // Does nothing unless AppState holds a pending search, which this call takes.
        if (!_appState.TryTakePendingProductsSearch(out var searchText))
            return;

        // Setting SearchText queues a debounced reload; RunSearchNow cancels that and reloads at
        // once.
        SearchText = searchText;
        RunSearchNow();
    }

    private void ReloadStockTypes()
    {
        // Clearing the list makes the bound Picker push null into SelectedStockType, so the chosen
        // type is put back once the list is filled again.
        var keepStockType = SelectedStockType;
        StockTypeOptions.Clear();

        // Only the names are kept, and the load error is not reported here.
        foreach (var item in _settingsBll.LoadStockTypeDetails(out _))
            StockTypeOptions.Add(item.Name);
        SelectedStockType = keepStockType;
    }

    /// <summary>Refreshes item type dropdown from the database (e.g. after Settings → Stock Type Master).</summary>
    public void RefreshStockTypeOptions() => ReloadStockTypes();

    private void ReloadCompanies()
    {
        CompanyOptions.Clear();

        foreach (var value in _productsBll.LoadDistinctCompanies(out _))
            CompanyOptions.Add(value);

        // The company on the form is added back, so a value not yet saved to any product stays
        // selectable.
        EnsureOption(CompanyOptions, Company);
    }

    private void ReloadGstRateOptions()
    {
        // The guard stays raised until both form rates are added back, since Clear makes the bound
        // Pickers push null into GstRateText and PurchaseTaxRateText.
        _reloadingGstRateOptions = true;
        GstRateOptions.Clear();

        foreach (var slab in _posTaxBll.LoadGstRateSlabs())
        {
            var rate = slab.SlabRate?.Trim();
            // Slab rates are trimmed, and blanks and repeats are skipped, so each rate text
            // appears once.
            if (string.IsNullOrWhiteSpace(rate) || GstRateOptions.Contains(rate))
                continue;

            GstRateOptions.Add(rate);
        }

        // If no usable slab came back, the built-in default slabs fill the list.
        if (GstRateOptions.Count == 0)
        {
            foreach (var (_, rate) in GstRateSlabXml.DefaultSlabs)
                GstRateOptions.Add(rate);
        }

        // The rates currently on the form are kept selectable even when they are not in the slab
        // list, and the Pickers show them again.
        EnsureOption(GstRateOptions, _gstRateText);
        EnsureOption(GstRateOptions, _purchaseTaxRateText);
        // The flag is lowered before the notifications, so the Pickers read the kept rates again
        // and any later user choice reaches the setters.
        _reloadingGstRateOptions = false;
        OnPropertyChanged(nameof(GstRateText));
        OnPropertyChanged(nameof(PurchaseTaxRateText));
    }

    private static void EnsureOption(ObservableCollection<string> options, string? value)
    {
        // Adds the trimmed value if the list lacks it; blank values are ignored, and the
        // comparison is exact text, so "18" and "18.0" are separate entries.
        if (string.IsNullOrWhiteSpace(value))
            return;

        var trimmed = value.Trim();
        if (!options.Contains(trimmed))
            options.Add(trimmed);
    }

    // --- List ---
    private void ReloadProducts()
    {
        // The selected id is saved first because Clear drops the rows the selection points to.
        var previousId = SelectedProduct?.ItemId;
        Products.Clear();

        string? stockTypeId = null;
        if (!string.IsNullOrWhiteSpace(FilterStockType))
            stockTypeId = _productsBll.ResolveStockTypeId(FilterStockType);

        // One row more than the page size is requested to learn whether more exist: with a limit
        // of 50, 51 rows are asked for, 50 shown and HasMoreProducts set. A limit of 0 or less
        // counts as 1.
        var pageSize = Math.Max(1, _appState.ListDisplayLimit);
        var results = _productsBll.SearchProducts(
            SearchText,
            stockTypeId,
            pageSize + 1,
            out var error);

        foreach (var item in results.Take(pageSize))
            Products.Add(item);

        HasMoreProducts = results.Count > pageSize;
        // The old selection is restored by item id only if that product is on the reloaded page;
        // otherwise nothing stays selected.
        SelectedProduct = !string.IsNullOrWhiteSpace(previousId)
            ? Products.FirstOrDefault(p => p.ItemId == previousId)
            : null;

        // A successful reload leaves the status line as it was; only an error replaces it.
        if (!string.IsNullOrWhiteSpace(error))
            SetStatus(error, true);
    }

    private void RunSearchNow()
    {
        _searchDebouncer.Cancel();
        ReloadProducts();
    }

    private void LoadMoreProducts()
    {
        // Appends the next page instead of replacing the list, using the same search text, filter
        // and page size as ReloadProducts.
        if (!HasMoreProducts || IsBusy)
            return;

        string? stockTypeId = null;
        if (!string.IsNullOrWhiteSpace(FilterStockType))
            stockTypeId = _productsBll.ResolveStockTypeId(FilterStockType);

        var pageSize = Math.Max(1, _appState.ListDisplayLimit);
        // The number of rows already listed is passed as the final argument, and again one extra
        // row is asked for to set HasMoreProducts.
        var results = _productsBll.SearchProducts(
            SearchText,
            stockTypeId,
            pageSize + 1,
            out var error,
            Products.Count);

        foreach (var item in results.Take(pageSize))
            Products.Add(item);

        HasMoreProducts = results.Count > pageSize;

        if (!string.IsNullOrWhiteSpace(error))
            SetStatus(error, true);
        else
            SetStatus($"Showing {Products.Count} products.", false);
    }

    private void SyncProductSelectionStates()
    {
        // Sets each row's IsSelected so that only rows whose ItemId equals the selected id are
        // highlighted; with no selection, no row that has an id matches.
        var selectedId = SelectedProduct?.ItemId;
        foreach (var product in Products)
            product.IsSelected = product.ItemId == selectedId;
    }

    private void BeginNewProduct()
    {
        // Each field goes through its setter, so side effects such as the cess previews fire; when
        // the form was closed before this call, RefreshEditProfitStatus returns early until
        // IsEditing turns on.
        IsNew = true;
        // The next id is taken from ProductsBLL when the form opens, not when it is saved.
        ItemId = _productsBll.GenerateNextItemId();
        ItemName = string.Empty;
        // The first stock type is preselected, or empty when none exist.
        SelectedStockType = StockTypeOptions.FirstOrDefault() ?? string.Empty;
        Company = string.Empty;
        PurchasePriceText = string.Empty;
        SellingPriceText = string.Empty;
        Unit = string.Empty;
        TrackQuantity = false;
        QuantityText = string.Empty;
        ReorderLevelText = string.Empty;
        Description = string.Empty;
        Location = string.Empty;
        SetProductImage(string.Empty);
        // If the type was already Tax Included, the setter changes nothing, so the tax fields
        // below are also reset explicitly.
        SelectedTaxType = "Tax Included";
        TaxPercentText = string.Empty;
        HsnCode = string.Empty;
        GstRateText = string.Empty;
        SgstRateText = string.Empty;
        CgstRateText = string.Empty;
        SgstCessRateText = string.Empty;
        CgstCessRateText = string.Empty;
        IgstCessRateText = string.Empty;
        IncludeCess = false;
        VatRateText = string.Empty;
        VatCessRateText = string.Empty;
        // Both purchase tax fields are blanked so the GST-based default can fill them later.
        ClearPurchaseTaxFields();
        GstBreakdownExpanded = false;
        MoreInfoExpanded = false;
        ShowAddStockTypeInline = false;
        NewStockTypeName = string.Empty;
        // IsEditing is switched on last, so the form is shown and Save is enabled only once every
        // field holds its new value.
        IsEditing = true;
        RefreshEditProfitStatus();
    }

    private void BeginEditProduct()
    {
        // Reloads the product from the database by the selected row's id rather than using the
        // list row, then fills the form and opens it.
        if (SelectedProduct is null)
            return;

        var item = _productsBll.GetProduct(SelectedProduct.ItemId, out var error);
        if (item is null)
        {
            SetStatus(error ?? "Product not found.", true);
            return;
        }

        IsNew = false;
        ItemId = item.ItemId;
        ItemName = item.ItemName;
        // A product without a stock type name falls back to the first option, or to empty.
        SelectedStockType = !string.IsNullOrWhiteSpace(item.StockTypeName)
            ? item.StockTypeName
            : StockTypeOptions.FirstOrDefault() ?? string.Empty;
        Company = item.Company;
        SellingPriceText = FormatNumber(item.SellingPrice);
        // A stored unit of "Nil", in any letter case, is shown as an empty field.
        Unit = string.Equals(item.Unit, "Nil", StringComparison.OrdinalIgnoreCase) ? string.Empty : item.Unit;
        TrackQuantity = item.TrackQuantity;
        // FormatNumber shows zero as empty, so a quantity or reorder level of 0 appears blank.
        QuantityText = FormatNumber(item.Quantity);
        ReorderLevelText = FormatNumber(item.ReorderLevel);
        Description = item.Description;
        Location = item.Location;
        SetProductImage(item.ImageData);

        // The errors from both reads are discarded; with no tax rows the GST rate falls back to
        // the product's TaxPercentage, and with no POS details the HSN code is empty.
        var taxRates = _posTaxBll.GetItemTaxRates(item.ItemId, out _);
        var posDetails = _posTaxBll.GetPosStockDetails(item.ItemId, out _);

        // The tax type is set before any rate, because its setter blanks the tax fields when it
        // resolves to included, and IsTaxExcluded below depends on it.
        SelectedTaxType = ResolveTaxTypeLabelForEdit(item, taxRates);
        TaxPercentText = FormatNumber(item.TaxPercentage);
        HsnCode = posDetails?.HsnCode ?? string.Empty;
        _gstCategories = _posTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);

        if (IsTaxExcluded)
        {
            double sgst = 0d;
            double cgst = 0d;
            // VatRateText is cleared first so that the loop and the fallback below decide it
            // again.
            VatRateText = string.Empty;
            foreach (var rate in taxRates)
            {
                // Cess rows are skipped. Rows named SGST or CGST fill the split. In VAT mode, any
                // other row of this product is taken as the VAT rate, and the last one wins; with
                // none, the VAT field stays empty.
                if (GstCessCalculator.IsCessRate(rate))
                    continue;

                var name = rate.TaxCategoryName.ToUpperInvariant();
                if (name.Contains("SGST"))
                    sgst = rate.TaxRate;
                else if (name.Contains("CGST"))
                    cgst = rate.TaxRate;
                else if (_appState.IsVatMode)
                    VatRateText = FormatNumber(rate.TaxRate);
            }

            // The GST percent comes from SGST plus CGST, else from IGST, else from the product's
            // TaxPercentage; e.g. rows of 9 and 9 give 18.
            var gstRate = ResolveGstRatePercent(taxRates, posDetails);
            if (gstRate <= 0)
                gstRate = item.TaxPercentage;

            // Setting GstRateText splits it into halves; the next two lines then put back the
            // stored SGST and CGST where they are positive, otherwise the halves stay.
            GstRateText = MatchGstRateOption(gstRate);
            SgstRateText = FormatNumber(sgst > 0 ? sgst : gstRate / 2d);
            CgstRateText = FormatNumber(cgst > 0 ? cgst : gstRate / 2d);

            // Cess rows are read for the active mode; general tax mode loads no cess.
            if (_appState.IsGstMode)
                LoadCessFromTaxRates(taxRates, item.SellingPrice, sgst, cgst);
            else if (_appState.IsVatMode)
                LoadVatCessFromTaxRates(taxRates);

            var purchaseTaxRate = posDetails?.PurchaseTaxRate ?? 0d;
            var purchaseTaxAmount = posDetails?.PurchaseTaxAmount ?? 0d;

            PurchasePriceText = FormatNumber(item.PurchasePrice);
            // With saved POS details, the stored rate is shown and the amount is then recomputed
            // from it and the current purchase price; without them, the rate defaults from the
            // sale GST rate.
            if (ShowPurchaseTaxFields)
            {
                if (posDetails is not null)
                {
                    SetPurchaseTaxFields(purchaseTaxRate, purchaseTaxAmount);
                    RecalcPurchaseTaxAmountFromRate();
                }
                else
                {
                    ApplyDefaultPurchaseTaxFromGstIfUnset();
                }
            }
            else
            {
                ClearPurchaseTaxFields();
            }

            // In VAT mode, if no non-cess row filled VatRateText, the first tax row of any kind is
            // used; a row with rate 0 still leaves the field empty.
            if (string.IsNullOrWhiteSpace(VatRateText) && _appState.IsVatMode && taxRates.Count > 0)
                VatRateText = FormatNumber(taxRates[0].TaxRate);
        }
        else
        {
            // For the included type, every tax field is blanked and only the purchase price is
            // filled.
            PurchasePriceText = FormatNumber(item.PurchasePrice);
            ApplyTaxIncludedDefaults();
        }

        NotifyIgstDisplay();
        MoreInfoExpanded = false;
        // IsEditing comes last, so the profit line, which returns early while editing is off, is
        // computed once from the finished form.
        IsEditing = true;
        RefreshEditProfitStatus();
    }

    private static string ResolveTaxTypeLabelForEdit(StockItem item, IReadOnlyList<ItemTaxRate> taxRates)
    {
        // Any sign of a separate tax wins: a type code of 1, a positive TaxPercentage, or any
        // positive non-cess tax row each give "Tax Separate", and only when none holds does the
        // stored code decide. A product stored as included but holding an 18% GST row opens as Tax
        // Separate.
        if (item.TaxType == 1)
            return "Tax Separate";

        if (item.TaxPercentage > 0)
            return "Tax Separate";

        if (taxRates.Any(rate => !GstCessCalculator.IsCessRate(rate) && rate.TaxRate > 0))
            return "Tax Separate";

        return ProductTaxTypes.ToLabel(item.TaxType);
    }
    private void CancelEdit()
    {
        // Leaves the form without reloading the list; if a purchase checkout is waiting, it is
        // told the product was not saved and navigation goes back to billing.
        ExitEditMode(reloadList: false);

        if (_appState.IsProductReturnToPurchaseCheckout)
            ReturnToPurchaseCheckoutIfNeeded(saved: false);
    }

    private void ExitEditMode(bool reloadList)
    {
        // Resets the layout state before IsEditing goes off so the next open starts collapsed;
        // field values are left for the next Begin method to overwrite.
        MoreInfoExpanded = false;
        GstBreakdownExpanded = false;
        ShowAddStockTypeInline = false;
        NewStockTypeName = string.Empty;
        IsEditing = false;
        IsNew = false;
        if (reloadList)
            ReloadProducts();
    }

    private void ToggleAddStockTypeInline()
    {
        ShowAddStockTypeInline = !ShowAddStockTypeInline;
        // Closing the inline entry throws away the half-typed name.
        if (!ShowAddStockTypeInline)
            NewStockTypeName = string.Empty;
    }

    private void SaveNewStockType()
    {
        if (!_database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // The name is trimmed before the emptiness check, so a name of only spaces is refused here
        // even though the command's predicate already blocks it.
        var typeName = NewStockTypeName.Trim();
        if (string.IsNullOrEmpty(typeName))
        {
            SetStatus("Enter item type name.", true);
            return;
        }

        if (!_settingsBll.AddStockType(typeName, out var error))
        {
            SetStatus(error ?? "Failed to add item type.", true);
            return;
        }

        // Reloading puts back the previous choice, so the new type is selected afterwards in its
        // place.
        ReloadStockTypes();
        SelectedStockType = typeName;
        NewStockTypeName = string.Empty;
        ShowAddStockTypeInline = false;
        _appState.NotifyInventoryChanged();
        SetStatus($"Item type \"{typeName}\" added.", false);
    }

    private void OpenStockTypeMaster()
    {
        // The pending inventory sub page is set before navigating, so it is already in AppState
        // when the Inventory page opens.
        _appState.SetPendingInventoryType("Stock Type Master");
        _navigation.NavigateTo("Inventory", true);
    }

    private void ReturnToPurchaseCheckoutIfNeeded(bool saved, string? productId = null)
    {
        // Checks the hand-off flag itself, so callers may call it unconditionally; the product id
        // is passed only after a save.
        if (!_appState.IsProductReturnToPurchaseCheckout)
            return;

        _appState.CompleteProductReturnToPurchaseCheckout(saved, productId);
        _navigation.NavigateTo("Billing");
    }

    private async Task SaveProductAsync()
    {
        // Unfocuses the page first, so a field still being typed in gives up focus before the
        // values below are read.
        CommitPendingBindings();

        if (!_database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // The stock type name must map to an id; an empty or unknown name stops the save.
        var stockTypeId = _productsBll.ResolveStockTypeId(SelectedStockType);
        if (string.IsNullOrWhiteSpace(stockTypeId))
        {
            SetStatus("Select a valid stock type.", true);
            return;
        }

        // Blank fields parse as 0 and pass, so an empty quantity or reorder level is saved as 0;
        // only unparsable text stops here.
        if (!TryParseDouble(PurchasePriceText, out var purchasePrice) ||
            !TryParseDouble(SellingPriceText, out var sellingPrice) ||
            !TryParseDouble(QuantityText, out var quantity) ||
            !TryParseDouble(ReorderLevelText, out var reorderLevel))
        {
            SetStatus("Enter valid numeric values for prices and quantities.", true);
            return;
        }

        double sgstGst = 0d;
        double cgstGst = 0d;
        double taxPercent;
        var taxTypeCode = ProductTaxTypes.FromLabel(SelectedTaxType);
        var purchasePriceForSave = purchasePrice;

        // With purchase tax on in GST mode and type code 1, the entered purchase price is taken as
        // tax inclusive: 118 at 18% gives 100.00. That value only goes to the GST settings; the
        // stock item keeps 118.
        if (taxTypeCode == 1
            && _appState.EnablePurchaseTax
            && _appState.IsGstMode
            && TryParseDouble(PurchaseTaxRateText, out var purchaseInclusiveRate)
            && purchaseInclusiveRate > 0)
        {
            purchasePriceForSave = ResolveExclusivePurchaseFromInclusive(purchasePrice, purchaseInclusiveRate);
        }

        // Tax included: the tax percent is 0, and every tax field on the form is blanked before
        // the save.
        if (taxTypeCode == 0)
        {
            taxPercent = 0d;
            ApplyTaxIncludedDefaults();
        }
        else if (_appState.IsGstMode)
        {
            if (!TryParseDouble(GstRateText, out var gstRate))
            {
                SetStatus("Enter a valid GST %.", true);
                return;
            }

            // A blank or non-positive SGST or CGST takes half of the GST rate.
            sgstGst = TryParseDouble(SgstRateText, out var sgst) && sgst > 0
                ? sgst
                : gstRate / 2d;
            cgstGst = TryParseDouble(CgstRateText, out var cgst) && cgst > 0
                ? cgst
                : gstRate / 2d;

            // The rate is checked against PosTaxBLL's rules; a failure is shown both on the status
            // line and in an alert.
            if (!_posTaxBll.TryValidateGstTaxRate(gstRate, out var gstRateError))
            {
                var gstMessage = gstRateError ?? "Please Enter Valid GST Tax Rate.";
                SetStatus(gstMessage, true);
                await DisplayMessageAsync("GST Tax Rate", gstMessage);
                return;
            }

            // If the split does not add up to the GST rate after rounding to two places, it is
            // recomputed: SGST gets half rounded away from zero and CGST the rest. So 0.25 gives
            // 0.13 and 0.12, and an entered 5 and 9 against 18 becomes 9 and 9.
            if (Math.Abs(Math.Round(sgstGst + cgstGst, 2, MidpointRounding.AwayFromZero) - gstRate) > 0.001)
            {
                sgstGst = Math.Round(gstRate / 2d, 2, MidpointRounding.AwayFromZero);
                cgstGst = Math.Round(gstRate - sgstGst, 2, MidpointRounding.AwayFromZero);
            }

            taxPercent = gstRate;

            if (_appState.EnablePurchaseTax)
            {
                // A blank purchase rate parses as 0 and is still validated.
                _ = TryParseDouble(PurchaseTaxRateText, out var purchaseRate);
                if (!_posTaxBll.TryValidatePurchaseGstTaxRate(purchaseRate, out var purchaseGstError))
                {
                    var purchaseMessage = purchaseGstError
                        ?? "The specified GST rate was not found in the slab list.";
                    SetStatus(purchaseMessage, true);
                    await DisplayMessageAsync("GST Tax Rate", purchaseMessage);
                    return;
                }
            }
        }
        else if (_appState.IsVatMode)
        {
            // VAT mode saves the VAT rate as the tax percent; blank counts as 0.
            if (!TryParseDouble(VatRateText, out taxPercent))
            {
                SetStatus("Enter a valid VAT %.", true);
                return;
            }
        }
        else if (!TryParseDouble(TaxPercentText, out taxPercent))
        {
            // General mode uses the free tax percent field; a bad value there reports the same
            // text as the price check.
            SetStatus("Enter valid numeric values for prices and quantities.", true);
            return;
        }

        // Profit and tax are derived from the entered purchase price, not from the tax-exclusive
        // one computed above.
        var profitPercent = CalculateProfitPercentage(purchasePrice, sellingPrice, taxPercent);
        var taxAmount = CalculateInclusiveTaxAmount(sellingPrice, taxPercent);

        // The MRP is set equal to the selling price, and ImageData is the trimmed text last given
        // to SetProductImage.
        var item = new StockItem
        {
            ItemId = ItemId.Trim(),
            ItemName = ItemName.Trim(),
            StockTypeId = stockTypeId,
            StockTypeName = SelectedStockType,
            Company = Company.Trim(),
            PurchasePrice = purchasePrice,
            ProfitPercentage = profitPercent,
            SellingPrice = sellingPrice,
            Mrp = sellingPrice,
            TrackQuantity = TrackQuantity,
            Quantity = quantity,
            ReorderLevel = reorderLevel,
            Unit = Unit.Trim(),
            TaxPercentage = taxPercent,
            Tax = taxAmount,
            TaxType = taxTypeCode,
            Description = Description.Trim(),
            ImageData = _productImageData,
            Location = Location.Trim()
        };

        // IsBusy disables the commands from here until the finally block, including while an error
        // alert is open.
        IsBusy = true;
        try
        {
            // The stock item is written first; if the tax settings step below then fails, the
            // method returns with the form still open and the error on the status line.
            if (!_productsBll.SaveProduct(item, IsNew, out var error))
            {
                SetStatus(error ?? "Failed to save product.", true);
                return;
            }

            if (_appState.IsGstMode)
            {
                _gstCategories = _posTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);
                // An included tax type saves all three cess rates as 0; otherwise they come from
                // the cess fields.
                var cessOptions = taxTypeCode == 0
                    ? new GstCessSaveOptions(0d, 0d, 0d)
                    : BuildCessSaveOptions();
                var purchaseTaxRate = 0d;
                // The purchase rate goes to the GST settings only for type code 1 with purchase
                // tax on; otherwise 0 is passed, along with false for the purchase tax switch.
                if (taxTypeCode == 1 && _appState.EnablePurchaseTax)
                    _ = TryParseDouble(PurchaseTaxRateText, out purchaseTaxRate);
                // Receives the SGST and CGST split settled above, the possibly tax-exclusive
                // purchase price and the freshly loaded GST categories.
                if (!_posTaxBll.SaveGstTaxSettings(
                        item.ItemId,
                        item.ItemName,
                        item.SellingPrice,
                        HsnCode.Trim(),
                        sgstGst,
                        cgstGst,
                        taxPercent,
                        purchasePriceForSave,
                        purchaseTaxRate,
                        _gstCategories,
                        taxTypeCode == 1 && _appState.EnablePurchaseTax,
                        out error,
                        cessOptions))
                {
                    var gstMessage = error ?? "Failed to save GST tax settings.";
                    SetStatus(gstMessage, true);
                    await DisplayMessageAsync("GST Tax Rate", gstMessage);
                    return;
                }
            }
            else if (_appState.IsVatMode)
            {
                _vatCategories = _posTaxBll.LoadTaxCategories(BillTaxMode.Vat, out _);
                // VAT cess is 0 when tax is included or IncludeCess is off; unparsable text also
                // gives 0.
                var vatCessPercent = taxTypeCode == 0 || !IncludeCess
                    ? 0d
                    : TryParseDouble(VatCessRateText, out var vatCessParsed)
                        ? vatCessParsed
                        : 0d;

                if (!_posTaxBll.SaveVatTaxSettings(
                        item.ItemId,
                        item.SellingPrice,
                        taxPercent,
                        _vatCategories,
                        out error,
                        vatCessPercent))
                {
                    SetStatus(error ?? "Failed to save VAT tax settings.", true);
                    return;
                }
            }

            // The list is reloaded with IsEditing already off, and then the companies are reloaded
            // so a new company appears in the picker.
            ExitEditMode(reloadList: true);
            ReloadCompanies();
            // The saved product is reselected only if it landed on the reloaded first page.
            SelectedProduct = Products.FirstOrDefault(p => p.ItemId == item.ItemId);
            _appState.NotifyInventoryChanged();
            SetStatus($"Product \"{item.ItemName}\" saved.", false);

            // A waiting purchase checkout receives the saved id, and navigation goes back to
            // billing.
            if (_appState.IsProductReturnToPurchaseCheckout)
                ReturnToPurchaseCheckoutIfNeeded(saved: true, item.ItemId);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DeleteProductAsync()
    {
        // Asks for confirmation, then deletes the selected product and reloads the list.
        if (SelectedProduct is null)
            return;

        // With no page to show the prompt on, DisplayAlertAsync returns false and nothing is
        // deleted.
        var confirmed = await DisplayAlertAsync("Delete product", $"Delete \"{SelectedProduct.ItemName}\"?", "Delete", "Cancel");

        if (!confirmed)
            return;

        IsBusy = true;
        try
        {
            if (!_productsBll.DeleteProduct(SelectedProduct.ItemId, out var error))
            {
                SetStatus(error ?? "Failed to delete product.", true);
                return;
            }

            // The selection is cleared before the reload, so ReloadProducts has no id to restore.
            SelectedProduct = null;
            ReloadProducts();
            _appState.NotifyInventoryChanged();
            SetStatus("Product deleted.", false);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static double CalculateProfitPercentage(double purchasePrice, double mrp, double taxPercent)
    {
        // Treats mrp as tax inclusive, so with tax the profit is measured against purchase price
        // plus tax. E.g. purchase 100, mrp 118, tax 18 gives 118 / (1.18 × 100) − 1 = 0%; with no
        // tax it gives (118 − 100) / 100 = 18%. A zero or negative price gives 0.
        if (purchasePrice <= 0 || mrp <= 0)
            return 0;

        if (taxPercent > 0)
            return Math.Round(((mrp / ((1 + taxPercent / 100d) * purchasePrice)) - 1) * 100d, 2);

        return Math.Round((mrp - purchasePrice) / purchasePrice * 100d, 2);
    }

    private static double CalculateInclusiveTaxAmount(double mrp, double taxPercent)
    {
        // Gives the tax share inside an inclusive price: 118 at 18% gives 118 × 18 / 118 = 18.00.
        // A zero or negative price or rate gives 0.
        if (mrp <= 0 || taxPercent <= 0)
            return 0;

        return Math.Round(mrp * taxPercent / (100d + taxPercent), 2);
    }

    private static double CalculateProfitPerItem(double purchasePrice, double sellingPrice, double taxPercent)
    {
        // Takes the tax out of the selling price and subtracts the purchase price: purchase 100,
        // selling 110 at 18% gives 110 / 1.18 − 100 = −6.78. Unlike the percentage, a zero
        // purchase price is allowed.
        if (sellingPrice <= 0)
            return 0;

        var taxableSale = taxPercent > 0
            ? sellingPrice / (1 + taxPercent / 100d)
            : sellingPrice;

        return Math.Round(taxableSale - purchasePrice, 2);
    }

    private double ResolveEditTaxPercent()
    {
        // Picks the rate field for the active mode, treating an included tax type as 0 and
        // unparsable text as 0.
        if (IsTaxIncluded)
            return 0d;

        if (_appState.IsGstMode)
            return TryParseDouble(GstRateText, out var gst) ? gst : 0d;

        if (_appState.IsVatMode)
            return TryParseDouble(VatRateText, out var vat) ? vat : 0d;

        return TryParseDouble(TaxPercentText, out var general) ? general : 0d;
    }

    private void RefreshEditProfitStatus()
    {
        // Writes the per-item profit to the status line while the form is open and marks it as an
        // error when negative; any later status message from another action replaces it.
        if (!IsEditing)
            return;

        // Parse results are ignored; a failed parse leaves 0 in the out value.
        TryParseDouble(PurchasePriceText, out var purchasePrice);
        TryParseDouble(SellingPriceText, out var sellingPrice);

        var taxPercent = ResolveEditTaxPercent();

        var profitPerItem = CalculateProfitPerItem(purchasePrice, sellingPrice, taxPercent);
        var isError = profitPerItem < 0;

        SetStatus("Profit per item sales: " + CurrencyFormatter.Format(profitPerItem), isError);
    }

    // --- Tax type rules ---
    private void ApplyTaxIncludedDefaults()
    {
        // Each setter runs its own side effects; SGST and CGST are cleared explicitly because
        // blanking GstRateText leaves the split alone.
        TaxPercentText = string.Empty;
        GstRateText = string.Empty;
        SgstRateText = string.Empty;
        CgstRateText = string.Empty;
        VatRateText = string.Empty;
        VatCessRateText = string.Empty;
        IncludeCess = false;
        SgstCessRateText = string.Empty;
        CgstCessRateText = string.Empty;
        IgstCessRateText = string.Empty;
        ClearPurchaseTaxFields();
        GstBreakdownExpanded = false;
        NotifyIgstDisplay();
        NotifyCessDisplays();
    }

    private void NotifyPurchaseTaxTotalDisplay() =>
        OnPropertyChanged(nameof(PurchaseTaxTotalDisplay));

    private void ApplyDefaultPurchaseTaxFromGstIfUnset()
    {
        // Fills the purchase rate from the sale GST only when the purchase rate is blank, so a
        // rate already set is kept.
        if (!ShowPurchaseTaxFields)
            return;

        if (!string.IsNullOrWhiteSpace(_purchaseTaxRateText))
            return;

        ApplyDefaultPurchaseTaxFromGst();
    }

    private void ApplyDefaultPurchaseTaxFromGst()
    {
        if (!ShowPurchaseTaxFields)
            return;

        // With no positive GST rate, whether from the GST field or from SGST plus CGST, both
        // purchase fields are blanked instead.
        if (!TryResolveGstRates(out _, out _, out var gstRate) || gstRate <= 0)
        {
            ClearPurchaseTaxFields();
            return;
        }

        // The backing field is written under the guard, and the amount is recomputed only after
        // the guard is lowered.
        _updatingPurchaseTaxFields = true;
        try
        {
            _purchaseTaxRateText = MatchGstRateOption(gstRate);
            EnsureOption(GstRateOptions, _purchaseTaxRateText);
            OnPropertyChanged(nameof(PurchaseTaxRateText));
        }
        finally
        {
            _updatingPurchaseTaxFields = false;
        }

        RecalcPurchaseTaxAmountFromRate();
    }

    /// <summary>
    /// Both fields read blank after a clear, so the purchase GST default fires again.
    /// </summary>
    private void ClearPurchaseTaxFields() => SetPurchaseTaxFields(0d, 0d, blank: true);

    private void SetPurchaseTaxFields(double rate, double amount, bool blank = false)
    {
        // Writes rate and amount straight to their backing fields under the guard, so neither
        // setter's recalculation runs; blank writes empty text for both whatever numbers are
        // given.
        _updatingPurchaseTaxFields = true;
        try
        {
            // A rate matching a slab option takes that option's text, e.g. 18 becomes "18" when
            // that option is listed.
            _purchaseTaxRateText = blank ? string.Empty : MatchGstRateOption(rate);
            EnsureOption(GstRateOptions, _purchaseTaxRateText);
            _purchaseTaxAmountText = blank ? string.Empty : FormatPurchaseTaxValue(amount);
            OnPropertyChanged(nameof(PurchaseTaxRateText));
            OnPropertyChanged(nameof(PurchaseTaxAmountText));
        }
        finally
        {
            _updatingPurchaseTaxFields = false;
        }

        NotifyPurchaseTaxTotalDisplay();
    }

    private void RecalcPurchaseTaxAmountFromRate()
    {
        // Derives the tax amount from the rate, taking the entered purchase price as tax
        // inclusive.
        if (_updatingPurchaseTaxFields || !ShowPurchaseTaxFields)
            return;

        // An unparsable rate or price leaves the amount as typed and only refreshes the exclusive
        // price line.
        if (!TryParseDouble(PurchaseTaxRateText, out var rate))
        {
            NotifyPurchaseTaxTotalDisplay();
            return;
        }

        if (!TryParseDouble(PurchasePriceText, out var enteredPrice))
        {
            NotifyPurchaseTaxTotalDisplay();
            return;
        }

        _updatingPurchaseTaxFields = true;
        try
        {
            // E.g. entered 118 at 18%: exclusive price 100.00 and amount 18.00, shown as "18". A
            // blank rate gives 0, and the amount becomes 0.
            var exclusivePrice = ResolveExclusivePurchaseFromInclusive(enteredPrice, rate);
            var taxAmount = Math.Round(Math.Max(0, enteredPrice - exclusivePrice), 2, MidpointRounding.AwayFromZero);
            // When rounding makes the inclusive difference vanish while the rate and exclusive
            // price are positive, the amount is taken as rate percent of the exclusive price
            // instead.
            if (rate > 0 && taxAmount <= 0 && exclusivePrice > 0)
                taxAmount = Math.Round(exclusivePrice * rate / 100d, 2, MidpointRounding.AwayFromZero);

            _purchaseTaxAmountText = FormatPurchaseTaxValue(taxAmount);
            OnPropertyChanged(nameof(PurchaseTaxAmountText));
        }
        finally
        {
            _updatingPurchaseTaxFields = false;
        }

        NotifyPurchaseTaxTotalDisplay();
    }

    private void RecalcPurchaseTaxRateFromAmount()
    {
        // The reverse of the method above: takes the typed amount as the tax inside the entered
        // price and derives the rate.
        if (_updatingPurchaseTaxFields || !ShowPurchaseTaxFields)
            return;

        if (!TryParseDouble(PurchaseTaxAmountText, out var amount))
        {
            NotifyPurchaseTaxTotalDisplay();
            return;
        }

        // A blank price parses as 0 and is rejected here, so no rate is derived without a price.
        if (!TryParseDouble(PurchasePriceText, out var enteredPrice) || enteredPrice <= 0)
        {
            NotifyPurchaseTaxTotalDisplay();
            return;
        }

        // E.g. entered 118 with amount 18 gives exclusive price 100 and rate 18 × 100 / 100 =
        // 18.00, shown as "18" if that option is listed. An amount equal to or above the price
        // yields no rate.
        var exclusivePrice = Math.Round(enteredPrice - amount, 2, MidpointRounding.AwayFromZero);
        if (exclusivePrice <= 0)
        {
            NotifyPurchaseTaxTotalDisplay();
            return;
        }

        _updatingPurchaseTaxFields = true;
        try
        {
            var rate = Math.Round(amount * 100d / exclusivePrice, 2, MidpointRounding.AwayFromZero);
            _purchaseTaxRateText = MatchGstRateOption(rate);
            EnsureOption(GstRateOptions, _purchaseTaxRateText);
            OnPropertyChanged(nameof(PurchaseTaxRateText));
        }
        finally
        {
            _updatingPurchaseTaxFields = false;
        }

        NotifyPurchaseTaxTotalDisplay();
    }

    private string MatchGstRateOption(double value)
    {
        // Returns the option text whose number lies within 0.001 of the value, so a computed 18.00
        // shows as the listed "18".
        foreach (var option in GstRateOptions)
        {
            if (TryParseDouble(option, out var parsed) && Math.Abs(parsed - value) < 0.001)
                return option;
        }

        // Values not in the list are written with two decimals, e.g. 12.5 becomes "12.50"; 0 gives
        // an empty string.
        return value == 0 ? string.Empty : value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps up to two decimals with trailing zeros dropped, in invariant culture; unlike
    /// FormatNumber, zero gives "0".
    /// </summary>
    private static string FormatPurchaseTaxValue(double value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    private string FormatPurchaseTaxTotalDisplay()
    {
        // Shows the tax-exclusive purchase price while the purchase tax fields are visible; a
        // blank or unparsable rate counts as 0, so the line then shows the entered price itself.
        if (!ShowPurchaseTaxFields)
            return string.Empty;

        if (!TryParseDouble(PurchasePriceText, out var enteredPrice) || enteredPrice <= 0)
            return string.Empty;

        TryParseDouble(PurchaseTaxRateText, out var rate);
        var exclusivePrice = ResolveExclusivePurchaseFromInclusive(enteredPrice, rate);
        if (exclusivePrice <= 0)
            return string.Empty;

        return $"Purchase price (excl. tax): {CurrencyFormatter.Format(exclusivePrice)}";
    }

    private static double ResolveExclusivePurchaseFromInclusive(double enteredPurchasePrice, double ratePercent)
    {
        // Divides the inclusive price by 1 + rate/100 and rounds to two places away from zero: 118
        // at 18 gives 100.00, 50 at 0 gives 50.00, and a price of 0 or less gives 0.
        if (enteredPurchasePrice <= 0)
            return 0d;

        if (ratePercent <= 0)
            return Math.Round(enteredPurchasePrice, 2, MidpointRounding.AwayFromZero);

        return Math.Round(
            enteredPurchasePrice / (1d + ratePercent / 100d),
            2,
            MidpointRounding.AwayFromZero);
    }

    private void NotifyTaxModeProperties()
    {
        // Raises every flag derived from the tax mode or tax type, so the tax sections show or
        // hide together.
        OnPropertyChanged(nameof(IsGstMode));
        OnPropertyChanged(nameof(IsVatMode));
        OnPropertyChanged(nameof(IsGeneralTaxMode));
        OnPropertyChanged(nameof(IsTaxIncluded));
        OnPropertyChanged(nameof(IsTaxExcluded));
        OnPropertyChanged(nameof(ShowGeneralTaxSection));
        OnPropertyChanged(nameof(ShowGstTaxSection));
        OnPropertyChanged(nameof(ShowVatTaxSection));
        OnPropertyChanged(nameof(ShowVatCessFields));
        OnPropertyChanged(nameof(ShowPurchaseTaxFields));
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        // HasStatusMessage is computed, so it is raised here by hand.
        OnPropertyChanged(nameof(HasStatusMessage));
    }

    /// <summary>
    /// Asks all ten commands that have a CanExecute predicate to check it again; the setters for
    /// busy, editing and selection state call this.
    /// </summary>
    private void RefreshCommands()
    {
        (NewCommand as Command)?.ChangeCanExecute();
        (EditCommand as Command)?.ChangeCanExecute();
        (DeleteCommand as Command)?.ChangeCanExecute();
        (SaveCommand as Command)?.ChangeCanExecute();
        (CancelCommand as Command)?.ChangeCanExecute();
        (LoadMoreCommand as Command)?.ChangeCanExecute();
        (SelectImageCommand as Command)?.ChangeCanExecute();
        (ClearImageCommand as Command)?.ChangeCanExecute();
        (SaveNewStockTypeCommand as Command)?.ChangeCanExecute();
        (OpenStockTypeMasterCommand as Command)?.ChangeCanExecute();
    }

    private async Task SelectProductImageAsync()
    {
        try
        {
            // A null result leaves the image as it is, and an exception is shown on the status
            // line.
            var value = await ImageStorageHelper.PickBase64ImageAsync("Select product image");
            if (value is not null)
                SetProductImage(value);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    private void ClearProductImage() => SetProductImage(string.Empty);

    private void SetProductImage(string? value)
    {
        // Keeps the trimmed text for saving and builds the preview from it; empty text is passed
        // on as well, which is how the image is cleared.
        _productImageData = value?.Trim() ?? string.Empty;
        ProductImage = ImageStorageHelper.CreateImageSource(_productImageData);
    }

    private static bool TryParseDouble(string? text, out double value)
    {
        // Blank text counts as a valid 0, so callers that need a value must check it themselves.
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return true;
        }

        // Invariant culture is tried first with thousands separators off, so "1,5" fails there and
        // is tried again in the current culture, where it may read as 1.5.
        return double.TryParse(text.Trim(), NumberStyles.Any & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.CurrentCulture, out value);
    }

    private void ApplyDefaultGstBreakdown()
    {
        // Overwrites SGST and CGST with equal halves through their backing fields, so their
        // setters' effects don't run, and refreshes the displays once; a blank or zero rate leaves
        // the split alone.
        if (TryParseDouble(GstRateText, out var gst) && gst > 0)
        {
            _sgstRateText = FormatNumber(gst / 2d);
            _cgstRateText = FormatNumber(gst / 2d);
            OnPropertyChanged(nameof(SgstRateText));
            OnPropertyChanged(nameof(CgstRateText));
        }

        NotifyIgstDisplay();
        NotifyCessDisplays();
    }

    private void NotifyCessDisplays()
    {
        OnPropertyChanged(nameof(SgstCessAmountDisplay));
        OnPropertyChanged(nameof(CgstCessAmountDisplay));
        OnPropertyChanged(nameof(IgstCessAmountDisplay));
        OnPropertyChanged(nameof(BillingCessTotalDisplay));
        OnPropertyChanged(nameof(InterStateCessTotalDisplay));
        NotifyVatCessDisplay();
    }

    private void LoadVatCessFromTaxRates(IReadOnlyList<ItemTaxRate> taxRates)
    {
        // Reads the VAT cess into backing fields, so the cess setters' auto-enable and per-field
        // notifications don't run, then raises them together.
        _includeCess = false;
        _vatCessRateText = string.Empty;

        // Only the first cached VAT category is matched against.
        var vatCategoryId = _vatCategories.FirstOrDefault()?.Id;
        foreach (var cess in taxRates.Where(GstTaxCategoryHelper.IsCessRate))
        {
            var parentId = GstTaxCategoryHelper.ParentIdFromCessCategoryId(cess.TaxCategoryId);
            // The first cess row whose parent is that category, or any cess row when either id is
            // missing, sets the rate and turns IncludeCess on; later rows are ignored.
            if (string.IsNullOrEmpty(vatCategoryId)
                || string.IsNullOrEmpty(parentId)
                || parentId.Equals(vatCategoryId, StringComparison.OrdinalIgnoreCase))
            {
                _includeCess = true;
                _vatCessRateText = FormatNumber(cess.TaxRate);
                break;
            }
        }

        OnPropertyChanged(nameof(IncludeCess));
        OnPropertyChanged(nameof(CanEditCessFields));
        OnPropertyChanged(nameof(ShowVatCessFields));
        OnPropertyChanged(nameof(VatCessRateText));
        NotifyVatCessDisplay();
    }

    private void NotifyVatCessDisplay() =>
        OnPropertyChanged(nameof(VatCessAmountDisplay));

    private string FormatVatCessAmount()
    {
        if (!ShowVatCessFields)
            return string.Empty;

        if (!TryParseDouble(SellingPriceText, out var selling)
            || !TryParseDouble(VatRateText, out var vat)
            || !TryParseDouble(VatCessRateText, out var cess))
            return string.Empty;

        var amount = GstCessCalculator.PreviewVatCessAmount(selling, vat, cess, IsTaxIncluded);
        return amount <= 0 ? string.Empty : $"CESS amount: {FormatNumber(amount)}";
    }

    private void LoadCessFromTaxRates(
        IReadOnlyList<ItemTaxRate> taxRates,
        double sellingPrice,
        double sgstRate,
        double cgstRate)
    {
        // The GST categories are reloaded before the cess rows are placed into slots.
        _gstCategories = _posTaxBll.LoadTaxCategories(BillTaxMode.Gst, out _);
        GstTaxCategoryHelper.ResolveGstSlots(_gstCategories, taxRates);

        // The backing fields are reset and written directly, so the setters' IncludeCess
        // auto-enable and per-field notifications don't fire mid-load; all of them are raised
        // together at the end.
        _includeCess = false;
        _sgstCessRateText = string.Empty;
        _cgstCessRateText = string.Empty;
        _igstCessRateText = string.Empty;

        foreach (var cess in taxRates.Where(GstTaxCategoryHelper.IsCessRate))
        {
            // Any cess row turns IncludeCess on, even one whose parent id cannot be read and which
            // is therefore placed in no slot.
            _includeCess = true;
            var parentId = GstTaxCategoryHelper.ParentIdFromCessCategoryId(cess.TaxCategoryId);
            if (string.IsNullOrEmpty(parentId))
                continue;

            // The slot token picks the field; an unknown token leaves all three as they are, and a
            // later row for the same slot overwrites an earlier one.
            var slot = GstTaxCategoryHelper.CessSlotTokenForParent(parentId, taxRates, _gstCategories);
            switch (slot)
            {
                case "SGST":
                    _sgstCessRateText = FormatNumber(cess.TaxRate);
                    break;
                case "CGST":
                    _cgstCessRateText = FormatNumber(cess.TaxRate);
                    break;
                case "IGST":
                    _igstCessRateText = FormatNumber(cess.TaxRate);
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
    /// Copies CESS % values entered in the UI into the view model.
    /// </summary>
    public void ApplyCessRatesFromUi(string? sgstCess, string? cgstCess, string? igstCess)
    {
        // Writes straight to the backing fields: no notification is raised and IncludeCess is not
        // switched on here; BuildCessSaveOptions turns it on at save if a rate is positive.
        _sgstCessRateText = sgstCess?.Trim() ?? string.Empty;
        _cgstCessRateText = cgstCess?.Trim() ?? string.Empty;
        _igstCessRateText = igstCess?.Trim() ?? string.Empty;
    }

    private GstCessSaveOptions BuildCessSaveOptions()
    {
        // Reads the three cess rates, with unparsable text counting as 0, and returns them whether
        // or not IncludeCess was on.
        var sgstCess = TryParseDouble(SgstCessRateText, out var sgst) ? sgst : 0d;
        var cgstCess = TryParseDouble(CgstCessRateText, out var cgst) ? cgst : 0d;
        var igstCess = TryParseDouble(IgstCessRateText, out var igst) ? igst : 0d;

        if (sgstCess > 0 || cgstCess > 0 || igstCess > 0)
        {
            // A positive rate with IncludeCess off turns the flag on, so the form matches what is
            // saved.
            if (!IncludeCess)
            {
                _includeCess = true;
                OnPropertyChanged(nameof(IncludeCess));
                OnPropertyChanged(nameof(CanEditCessFields));
            }
        }

        return new GstCessSaveOptions(sgstCess, cgstCess, igstCess);
    }

    private void EnsureIncludeCessWhenRateEntered(string? rateText)
    {
        // Only ever switches IncludeCess on; writing the backing field skips the setter's display
        // notifications, and the calling setters refresh the previews afterwards.
        if (IncludeCess)
            return;

        if (!TryParseDouble(rateText, out var rate) || rate <= 0)
            return;

        _includeCess = true;
        OnPropertyChanged(nameof(IncludeCess));
        OnPropertyChanged(nameof(CanEditCessFields));
    }

    private string FormatCessAmount(string slot)
    {
        // Builds the per-slot cess preview; IncludeCess off, a non-positive selling price, no
        // positive GST rate or a zero rate for this slot each show a dash.
        if (!IncludeCess
            || !TryParseDouble(SellingPriceText, out var selling)
            || selling <= 0)
            return "CESS amount: —";

        if (!TryResolveGstRates(out var sgstGst, out var cgstGst, out var totalGst))
            return "CESS amount: —";

        TryParseDouble(SgstCessRateText, out var sgstCess);
        TryParseDouble(CgstCessRateText, out var cgstCess);
        TryParseDouble(IgstCessRateText, out var igstCess);

        var rate = slot switch
        {
            "SGST" => sgstCess,
            "CGST" => cgstCess,
            "IGST" => igstCess,
            _ => 0d
        };

        if (rate <= 0)
            return "CESS amount: —";

        // The calculator gets all three cess rates and the GST split, and the slot names which
        // amount to return.
        var amount = GstCessCalculator.PreviewProductCessAmount(
            selling,
            totalGst,
            sgstGst,
            cgstGst,
            sgstCess,
            cgstCess,
            igstCess,
            slot);

        return amount <= 0 ? "CESS amount: —" : $"CESS amount: {CurrencyFormatter.Format(amount, 3)}";
    }

    private string FormatBillingCessTotal()
    {
        if (!IncludeCess
            || !TryParseDouble(SellingPriceText, out var selling)
            || selling <= 0)
            return string.Empty;

        if (!TryResolveGstRates(out var sgstGst, out var cgstGst, out var totalGst))
            return string.Empty;

        // The inside-state total uses only the SGST and CGST cess; it is empty unless at least one
        // of them is positive.
        TryParseDouble(SgstCessRateText, out var sgstCess);
        TryParseDouble(CgstCessRateText, out var cgstCess);
        if (sgstCess <= 0 && cgstCess <= 0)
            return string.Empty;

        var insideTotal = GstCessCalculator.PreviewInsideStateBillingCessTotal(
            selling,
            totalGst,
            sgstGst,
            cgstGst,
            sgstCess,
            cgstCess);

        if (insideTotal <= 0)
            return string.Empty;

        return "Billing CESS (inside state, 1 qty): " +
               CurrencyFormatter.Format(insideTotal);
    }

    private string FormatInterStateCessTotal()
    {
        if (!IncludeCess
            || !TryParseDouble(SellingPriceText, out var selling)
            || selling <= 0)
            return string.Empty;

        if (!TryResolveGstRates(out _, out _, out var totalGst))
            return string.Empty;

        // The inter-state total needs only the total GST rate and the IGST cess rate.
        TryParseDouble(IgstCessRateText, out var igstCess);
        if (igstCess <= 0)
            return string.Empty;

        var interTotal = GstCessCalculator.PreviewInterStateBillingCessTotal(
            selling,
            totalGst,
            igstCess);

        if (interTotal <= 0)
            return string.Empty;

        return "Billing CESS (inter-state, 1 qty): " +
               CurrencyFormatter.Format(interTotal);
    }

    private bool TryResolveGstRates(out double sgstGst, out double cgstGst, out double totalGst)
    {
        // Fills gaps from each other: a blank GST total becomes SGST + CGST, e.g. 9 + 9 = 18, and
        // with no split a total of 18 gives 9 and 9. Returns true only for a positive total.
        TryParseDouble(SgstRateText, out sgstGst);
        TryParseDouble(CgstRateText, out cgstGst);
        TryParseDouble(GstRateText, out totalGst);

        if (totalGst <= 0)
            totalGst = sgstGst + cgstGst;

        if (sgstGst <= 0 && cgstGst <= 0 && totalGst > 0)
        {
            sgstGst = totalGst / 2d;
            cgstGst = totalGst / 2d;
        }

        return totalGst > 0;
    }

    private static void CommitPendingBindings()
    {
        // With no current window or page, this does nothing.
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        page?.Unfocus();
    }

    private void NotifyIgstDisplay()
    {
        OnPropertyChanged(nameof(IgstRateDisplay));
        OnPropertyChanged(nameof(HasGstBreakdown));
    }

    private string FormatIgstDisplay()
    {
        _ = TryParseDouble(SgstRateText, out var sgst);
        _ = TryParseDouble(CgstRateText, out var cgst);
        // IGST is shown as SGST plus CGST, e.g. 9 + 9 gives "IGST: 18% (auto)"; a sum of 0 shows a
        // dash.
        var igst = sgst + cgst;
        return igst > 0 ? $"IGST: {FormatNumber(igst)}% (auto)" : "IGST: — (auto)";
    }

    private static double ResolveGstRatePercent(IReadOnlyList<ItemTaxRate> taxRates, PosStockDetails? details)
    {
        double sgst = 0;
        double cgst = 0;
        double igst = 0;

        // Names are matched as upper-case substrings, tested as SGST, then CGST, then IGST, and a
        // later row overwrites an earlier one; cess rows are skipped.
        foreach (var rate in taxRates)
        {
            if (GstCessCalculator.IsCessRate(rate))
                continue;

            var name = rate.TaxCategoryName.ToUpperInvariant();
            if (name.Contains("SGST"))
                sgst = rate.TaxRate;
            else if (name.Contains("CGST"))
                cgst = rate.TaxRate;
            else if (name.Contains("IGST"))
                igst = rate.TaxRate;
        }

        // SGST + CGST wins when positive, else IGST: 9 and 9 give 18, and a lone IGST row of 18
        // gives 18.
        var combined = sgst + cgst;
        return combined > 0 ? combined : igst;
    }

    /// <summary>
    /// Zero becomes an empty field; other values keep up to two decimals, e.g. 9.0 gives "9" and
    /// 12.5 gives "12.5".
    /// </summary>
    private static string FormatNumber(double value)
        => value == 0 ? string.Empty : value.ToString("0.##", CultureInfo.InvariantCulture);

    private static async Task DisplayMessageAsync(string title, string message)
    {
        // Shows an OK alert on the first window's page; with no page, the message is left only on
        // the status line that the caller set.
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return;

        await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, "OK"));
    }

    private static async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        // Returns the user's choice, or false when there is no page to ask on.
        var page = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
            return false;

        return await MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
    }

    /// <summary>
    /// Backing fields for the form's text inputs; all start empty, which TryParseDouble reads as 0.
    /// </summary>
    private string _itemId = string.Empty;
    private string _itemName = string.Empty;
    private string _selectedStockType = string.Empty;
    private string _company = string.Empty;
    private string _purchasePriceText = string.Empty;
    private string _sellingPriceText = string.Empty;
    private string _unit = string.Empty;
    private string _quantityText = string.Empty;
    private string _reorderLevelText = string.Empty;
    private string _description = string.Empty;
    private string _location = string.Empty;
    private string _taxPercentText = string.Empty;
    /// <summary>
    /// The image text last given to SetProductImage, saved as the product's ImageData.
    /// </summary>
    private string _productImageData = string.Empty;
    private string _hsnCode = string.Empty;
    private string _gstRateText = string.Empty;
    private string _sgstRateText = string.Empty;
    private string _cgstRateText = string.Empty;
    private string _sgstCessRateText = string.Empty;
    private string _cgstCessRateText = string.Empty;
    private string _igstCessRateText = string.Empty;
    private string _vatRateText = string.Empty;
    private string _vatCessRateText = string.Empty;
    /// <summary>
    /// Cached tax categories, filled by LoadCoreAsync and loaded again by edit and save before they
    /// use them.
    /// </summary>
    private IReadOnlyList<TaxCategoryInfo> _gstCategories = [];
    private IReadOnlyList<TaxCategoryInfo> _vatCategories = [];
    /// <summary>
    /// Purchase tax rate and amount text, written directly by the purchase tax helpers under the
    /// _updatingPurchaseTaxFields guard.
    /// </summary>
    private string _purchaseTaxRateText = string.Empty;
    private string _purchaseTaxAmountText = string.Empty;
}
