/*
 * Holds the state and commands behind a purchase checkout screen: a supplier, a list of purchase
 * lines priced through PurchaseBLL, running totals, an amount paid, and saving plus PDF sharing.
 * User actions arrive as ICommand calls or property sets and change LineItems or the text fields,
 * and each such change leads into RecalculateTotals, which updates the totals and which commands
 * are available. AppState changes (settings, inventory, tax mode) and edits inside each attached
 * line item are subscribed to, so prices and totals are recomputed without the view asking.
 * EnsureReadyAsync must run first; until it does, settings and inventory notifications are ignored
 * and no purchase ID has been generated.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.BLL.Billing;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Products;
using MiveZo.BLL.Purchases;
using MiveZo.BLL.Settings;
using MiveZo.BLL.Suppliers;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>
/// Derives from NotifyBase, whose Set helper is used throughout: setters return early when Set
/// reports no change, so dependent notifications and recalculation run only on a real change.
/// </summary>
public sealed class PurchaseCheckoutState : NotifyBase
{
    private readonly AppState appState;
    private readonly PurchaseBLL purchaseBll;
    private readonly ProductsBLL productsBll;
    private readonly PosTaxBLL posTaxBll;
    private readonly SuppliersBLL suppliersBll;
    private readonly SettingsBLL settingsBll;
    private readonly IAppBootstrapService bootstrap;
    private readonly IDatabaseService database;
    private readonly INavigationService navigation;
    private readonly IBillActionService billActions;
    private readonly IBarcodeScanService barcodeScanService;
    /// <summary>
    /// Delays the live product search while the user types in ProductSearchText. Cancel is called
    /// wherever a search runs directly or the text is emptied, so a pending delayed search cannot
    /// refill the result list afterwards.
    /// </summary>
    private readonly SearchDebouncer productSearchDebouncer = new();
    /// <summary>
    /// Set on the first EnsureReadyAsync call, before loading finishes. The AppState handlers check
    /// it so settings and inventory refreshes do not run before the first load has started.
    /// </summary>
    private bool initialized;
    private string supplierRegNo = "";
    private string supplierName = "";
    private string supplierAddress = "";
    private string supplierGstin = "";
    /// <summary>
    /// Kept as double and converted at the SupplierBalance property, so the decimal view and the
    /// double sent in PurchaseSaveRequest come from the same stored value.
    /// </summary>
    private double supplierBalance;
    private string purchaseId = "";
    private DateTime purchaseDate = DateTime.Today;
    private string userName = "Admin";
    private string productSearchText = "";
    /// <summary>
    /// True after FindItem lists products. It keeps the match list visible and makes inventory
    /// refreshes re-run the search even for empty text. It is cleared when a line is added.
    /// </summary>
    private bool showProductFindResults;
    private string discountText = "0";
    private string handlingChargesText = "0";
    private string amountPaidText = "0";
    private decimal purchaseAmount;
    private decimal taxTotal;
    private decimal discountTotal;
    private decimal handlingTotal;
    private decimal grandTotal;
    private string statusMessage = "";
    private bool statusIsError;
    private bool isBusy;
    private bool isFindSupplierOpen;
    private string findSupplierFilter = "";
    private string shopState = "";
    private string supplierState = "";
    private string purchasePrefix = "";
    private string dateFormat = "dd/MM/yyyy";
    private bool includeTax;
    /// <summary>
    /// Set when the user types an amount paid; while false, the amount follows GrandTotal. It is
    /// reset whenever a supplier is loaded or cleared, and when the checkout is reset.
    /// </summary>
    private bool amountPaidManuallyEdited;
    /// <summary>
    /// Registration number of the supplier actually fetched from the database. HasSupplier compares
    /// it to the typed SupplierRegNo, so editing the box after a lookup drops the supplier until it
    /// is looked up again.
    /// </summary>
    private string loadedSupplierRegNo = "";
    /// <summary>
    /// Receipt of the most recently saved purchase, used by print and PDF once the line list is
    /// empty. It is cleared when a new purchase gets its first line or when the checkout is
    /// cleared.
    /// </summary>
    private BillReceiptDraft? lastSavedReceipt;

    public PurchaseCheckoutState(
        AppState appState,
        PurchaseBLL purchaseBll,
        ProductsBLL productsBll,
        PosTaxBLL posTaxBll,
        SuppliersBLL suppliersBll,
        SettingsBLL settingsBll,
        IAppBootstrapService bootstrap,
        IDatabaseService database,
        INavigationService navigation,
        IBillActionService billActions,
        IBarcodeScanService barcodeScanService)
    {
        this.appState = appState;
        this.purchaseBll = purchaseBll;
        this.productsBll = productsBll;
        this.posTaxBll = posTaxBll;
        this.suppliersBll = suppliersBll;
        this.settingsBll = settingsBll;
        this.bootstrap = bootstrap;
        this.database = database;
        this.navigation = navigation;
        this.billActions = billActions;
        this.barcodeScanService = barcodeScanService;
        LineItems = new ObservableCollection<PurchaseLineItem>();
        ProductSearchResults = new ObservableCollection<ProductListItem>();
        FindSupplierResults = new ObservableCollection<SupplierListItem>();

        // Adding, removing or clearing lines recomputes totals; edits inside a line are handled
        // separately by OnLineItemPropertyChanged.
        LineItems.CollectionChanged += (_, _) => RecalculateTotals();
        // Reacts to shared app settings. Settings and inventory revisions refresh only after the
        // first load has begun. Tax-mode and display flags always re-raise the bound properties,
        // and lines are repriced only when the change affects tax.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.SettingsRevision))
            {
                if (initialized)
                    RefreshFromSettings();
                return;
            }

            if (e.PropertyName == nameof(AppState.InventoryRevision))
            {
                if (initialized)
                    RefreshInventoryCatalog();
                return;
            }

            if (e.PropertyName is nameof(AppState.BillTaxMode)
                or nameof(AppState.IsGstMode)
                or nameof(AppState.AllowDiscount)
                or nameof(AppState.AllowHandlingCharge)
                or nameof(AppState.CurrencySymbol)
                or nameof(AppState.EnablePurchaseTax))
            {
                NotifyPurchaseSettingsChanged();
                if (initialized && e.PropertyName is nameof(AppState.EnablePurchaseTax)
                        or nameof(AppState.BillTaxMode)
                        or nameof(AppState.IsGstMode))
                    RepriceLineItems();
            }
        };

        // Self-subscription: a change in HasSupplier resets the amount-paid default, and a change
        // in GrandTotal lets the amount paid follow the new total unless the user has edited it.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(HasSupplier))
            {
                OnSupplierPaymentContextChanged();
                return;
            }

            if (e.PropertyName == nameof(GrandTotal))
                SyncAmountPaidDefault();
        };

        // Most commands are disabled while IsBusy is true. Save also needs a loaded supplier and
        // at least one line. RefreshCommands makes the view re-check these conditions.
        LookupSupplierCommand = new Command(LookupSupplier, () => !IsBusy);
        OpenFindSupplierCommand = new Command(OpenFindSupplier, () => !IsBusy);
        CloseFindSupplierCommand = new Command(CloseFindSupplier);
        SelectFindSupplierCommand = new Command<SupplierListItem>(SelectFindSupplier);
        AddItemCommand = new Command(AddItem, () => !IsBusy);
        RemoveItemCommand = new Command<PurchaseLineItem>(RemoveItem);
        PickProductCommand = new Command<ProductListItem>(PickProduct);
        AddProductCommand = new Command(AddProduct, () => !IsBusy);
        ScanBarcodeCommand = new Command(async () => await ScanBarcodeAsync(), () => !IsBusy);
        FindItemCommand = new Command(FindItem, () => !IsBusy);
        SaveCommand = new Command(SavePurchase, () => CanSave);
        PrintCommand = new Command(async () => await PrintPurchaseAsync());
        PdfCommand = new Command(async () => await PdfPurchaseAsync());
        ClearCommand = new Command(ClearPurchase, () => !IsBusy);
    }

    public ObservableCollection<PurchaseLineItem> LineItems { get; }
    public ObservableCollection<ProductListItem> ProductSearchResults { get; }
    public ObservableCollection<SupplierListItem> FindSupplierResults { get; }

    public bool ShowGstBreakdown => appState.IsGstMode;
    public bool ShowBarcodeScanOption => BarcodeScanService.IsSupported;
    public bool AllowDiscount => appState.AllowDiscount;
    public bool AllowHandlingCharge => appState.AllowHandlingCharge;

    /// <summary>
    /// Switching tax inclusion reprices every line through PurchaseBLL with the new flag, then
    /// refreshes the totals and the visibility of the tax column.
    /// </summary>
    public bool IncludeTax
    {
        get => includeTax;
        set
        {
            if (!Set(ref includeTax, value))
                return;

            ApplyIncludeTaxToLineItems();
            RecalculateTotals();
            OnPropertyChanged(nameof(ShowPurchaseTaxColumn));
        }
    }

    /// <summary>
    /// The separate tax column is hidden when line prices already include tax.
    /// </summary>
    public bool ShowPurchaseTaxColumn => !IncludeTax;

    public string PurchaseTaxColumnLabel =>
        "Tax (" + appState.BillTaxMode.ToTaxTypeGridLabel() + ")";

    /// <summary>
    /// Outside GST mode this is always true, so pricing and receipts take the intra-state path. In
    /// GST mode the shop's state is compared with the supplier's state.
    /// </summary>
    public bool IsInsideStateSupply =>
        !ShowGstBreakdown || GstSupplyTax.IsInsideState(shopState, supplierState);

    /// <summary>
    /// Example: after looking up S01, both values are S01 and this is true. Typing S02 into the box
    /// makes it false, which hides amount paid and disables Save until LookupSupplier loads S02.
    /// </summary>
    public bool HasSupplier => !string.IsNullOrWhiteSpace(supplierRegNo) && supplierRegNo == loadedSupplierRegNo;
    public bool ShowAmountPaid => HasSupplier;

    public bool ShowProjectedSupplierBalance => HasSupplier;

    public string SupplierSummary => HasSupplier
        ? $"{supplierName} ({supplierRegNo})"
        : "No supplier selected";

    public string SupplierRegNo
    {
        get => supplierRegNo;
        set
        {
            // Raising HasSupplier on every edit also triggers the self-subscription handler, which
            // clears the manual amount-paid flag each time the box changes.
            if (!Set(ref supplierRegNo, value))
                return;

            OnPropertyChanged(nameof(HasSupplier));
            OnPropertyChanged(nameof(SupplierSummary));
            RefreshCommands();
        }
    }

    public string SupplierName
    {
        get => supplierName;
        private set => Set(ref supplierName, value);
    }

    public string SupplierAddress
    {
        get => supplierAddress;
        private set => Set(ref supplierAddress, value);
    }

    public decimal SupplierBalance
    {
        get => (decimal)supplierBalance;
        private set
        {
            if (!Set(ref supplierBalance, (double)value))
                return;

            OnPropertyChanged(nameof(SupplierBalance));
            OnPropertyChanged(nameof(ProjectedSupplierBalance));
        }
    }

    public decimal ProjectedSupplierBalance
    {
        get
        {
            // Example: a balance of 1000, a grand total of 250.50 and an amount paid of 200 give
            // 1050.50. An empty or unreadable amount paid counts as 0, so the whole total is added
            // to the balance.
            var projected = Math.Round(SupplierBalance + GrandTotal - ParseDecimal(amountPaidText), 2, MidpointRounding.AwayFromZero);
            // A result within half a cent of zero is returned as plain 0m.
            return Math.Abs(projected) < 0.005m ? 0m : projected;
        }
    }

    public string PurchaseId
    {
        get => purchaseId;
        set => Set(ref purchaseId, value);
    }

    public DateTime PurchaseDate
    {
        get => purchaseDate;
        set => Set(ref purchaseDate, value);
    }

    public string UserName
    {
        get => userName;
        set => Set(ref userName, value);
    }

    public string ProductSearchText
    {
        get => productSearchText;
        set
        {
            if (!Set(ref productSearchText, value))
                return;

            // Empty text clears the results at once. Any other text schedules ApplyProductSearch
            // through the debouncer with a delay argument of 350, and the results are updated on
            // the main thread because the list is bound to the view.
            if (string.IsNullOrWhiteSpace(value))
            {
                productSearchDebouncer.Cancel();
                ProductSearchResults.Clear();
                OnPropertyChanged(nameof(ShowProductMatches));
            }
            else
            {
                productSearchDebouncer.RunAsync(
                    () => MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        ApplyProductSearch();
                        OnPropertyChanged(nameof(ShowProductMatches));
                    }),
                    350);
            }
        }
    }

    /// <summary>
    /// Matches stay visible while there is search text, and also after FindItem even when the text
    /// is empty.
    /// </summary>
    public bool ShowProductMatches => showProductFindResults || !string.IsNullOrWhiteSpace(productSearchText);

    public string DiscountText
    {
        get => discountText;
        set
        {
            if (!Set(ref discountText, value))
                return;

            // The text is parsed on each recalculation. It is kept even when discounts are
            // switched off, in which case it counts as 0.
            RecalculateTotals();
        }
    }

    public string HandlingChargesText
    {
        get => handlingChargesText;
        set
        {
            if (!Set(ref handlingChargesText, value))
                return;

            RecalculateTotals();
        }
    }

    public string AmountPaidText
    {
        get => amountPaidText;
        set
        {
            if (!Set(ref amountPaidText, value))
                return;

            // Any real edit, including clearing the box, marks the amount as user-set, so later
            // changes to the total no longer overwrite it.
            amountPaidManuallyEdited = true;
            OnPropertyChanged(nameof(ProjectedSupplierBalance));
        }
    }

    public decimal PurchaseAmount
    {
        get => purchaseAmount;
        private set => Set(ref purchaseAmount, value);
    }

    public decimal TaxTotal
    {
        get => taxTotal;
        private set => Set(ref taxTotal, value);
    }

    public decimal DiscountTotal
    {
        get => discountTotal;
        private set => Set(ref discountTotal, value);
    }

    public decimal HandlingTotal
    {
        get => handlingTotal;
        private set => Set(ref handlingTotal, value);
    }

    public decimal GrandTotal
    {
        get => grandTotal;
        private set
        {
            if (!Set(ref grandTotal, value))
                return;

            OnPropertyChanged(nameof(ProjectedSupplierBalance));
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (!Set(ref statusMessage, value))
                return;

            OnPropertyChanged(nameof(HasStatusMessage));
        }
    }
    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;

            RefreshCommands();
        }
    }

    /// <summary>
    /// Saving needs an idle state, a supplier confirmed by lookup, and at least one line.
    /// </summary>
    public bool CanSave => !IsBusy && HasSupplier && LineItems.Count > 0;

    public bool CanUsePostSaveActions => !IsBusy && lastSavedReceipt != null;
    /// <summary>
    /// After a save the lines are empty and lastSavedReceipt is set, so the view swaps Save for the
    /// print and PDF actions. Adding a line brings Save back.
    /// </summary>
    public bool ShowSavePurchaseAction => lastSavedReceipt == null || LineItems.Count > 0;
    public bool ShowPostSavePurchaseActions => lastSavedReceipt != null && LineItems.Count == 0;

    public bool IsFindSupplierOpen
    {
        get => isFindSupplierOpen;
        private set => Set(ref isFindSupplierOpen, value);
    }

    public string FindSupplierFilter
    {
        get => findSupplierFilter;
        set
        {
            if (!Set(ref findSupplierFilter, value))
                return;

            LoadFindSupplierResults();
        }
    }

    public bool HasFindSupplierResults => FindSupplierResults.Count > 0;

    public ICommand LookupSupplierCommand { get; }
    public ICommand OpenFindSupplierCommand { get; }
    public ICommand CloseFindSupplierCommand { get; }
    public ICommand SelectFindSupplierCommand { get; }
    public ICommand AddItemCommand { get; }
    public ICommand RemoveItemCommand { get; }
    public ICommand PickProductCommand { get; }
    public ICommand AddProductCommand { get; }
    public ICommand ScanBarcodeCommand { get; }
    public ICommand FindItemCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand PdfCommand { get; }
    public ICommand ClearCommand { get; }

    /// <summary>
    /// The first call marks the state as initialized and runs the full load; later calls only
    /// reload settings. Because the flag is set before loading, a second call during the first load
    /// does not start another load.
    /// </summary>
    public Task EnsureReadyAsync()
    {
        if (initialized)
        {
            RefreshFromSettings();
            return Task.CompletedTask;
        }

        initialized = true;
        return LoadCoreAsync();
    }

    /// <summary>
    /// Picks up a product chosen elsewhere, for example after AddProduct navigates to inventory.
    /// The item ID is also used as the name in the status text.
    /// </summary>
    public void ApplyPendingProductSelection()
    {
        if (!appState.TryTakePendingBillingProduct(out var itemId))
            return;

        AddProductLine(itemId!, itemId!);
    }

    /// <summary>
    /// In find mode the search is re-run directly, so even an empty search text lists products
    /// again. Otherwise ApplyProductSearch is used, which clears the list and leaves it empty for
    /// empty text.
    /// </summary>
    public void RefreshInventoryCatalog()
    {
        if (!database.IsReady || showProductFindResults)
        {
            if (database.IsReady)
            {
                ProductSearchResults.Clear();
                foreach (var product in productsBll.SearchProducts(
                             productSearchText.Trim(), null, appState.ListDisplayLimit, out _))
                    ProductSearchResults.Add(product);
                OnPropertyChanged(nameof(ShowProductMatches));
            }

            return;
        }

        ApplyProductSearch();
    }

    public void RefreshFromSettings()
    {
        if (!database.IsReady)
            return;

        // Reloads the shop state, date format and purchase prefix from the settings file, then
        // reprices, because the shop state feeds IsInsideStateSupply.
        var settings = settingsBll.Load(database.PosIniPath);
        shopState = settings.State;
        dateFormat = settings.DateFormat;
        purchasePrefix = settings.PurchasePrefix;
        NotifyPurchaseSettingsChanged();
        RepriceLineItems();
        // The purchase ID is regenerated only for an empty checkout, so a purchase in progress
        // keeps its number when the prefix changes.
        if (LineItems.Count == 0 && initialized)
            PurchaseId = purchaseBll.GenerateNextPurchaseId(purchasePrefix);
    }

    private void NotifyPurchaseSettingsChanged()
    {
        OnPropertyChanged(nameof(ShowGstBreakdown));
        OnPropertyChanged(nameof(AllowDiscount));
        OnPropertyChanged(nameof(AllowHandlingCharge));
        OnPropertyChanged(nameof(IsInsideStateSupply));
        OnPropertyChanged(nameof(PurchaseTaxColumnLabel));
        OnPropertyChanged(nameof(ShowPurchaseTaxColumn));
        OnPropertyChanged(nameof(DatePickerFormat));
    }

    public string DatePickerFormat => dateFormat;

    private async Task LoadCoreAsync()
    {
        // Bootstrap may finish on a background thread. The rest runs on the main thread because it
        // touches bound collections and properties.
        await bootstrap.InitializeAsync().ConfigureAwait(false);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            // On failure only the error is shown, and no purchase ID is generated.
            if (!database.IsReady)
            {
                SetStatus(database.LastError ?? "Database not ready.", true);
                return;
            }

            var settings = settingsBll.Load(database.PosIniPath);
            shopState = settings.State;
            dateFormat = settings.DateFormat;
            purchasePrefix = settings.PurchasePrefix;
            UserName = appState.CurrentUserName;

            BeginNewPurchase();
            SetStatus("Ready for purchase checkout.", false);
        });
    }

    /// <summary>
    /// Resets everything for a fresh purchase. The supplier is cleared first, which also clears the
    /// manual amount-paid flag through the HasSupplier handler.
    /// </summary>
    private void BeginNewPurchase()
    {
        ClearSupplier();
        // Handlers are removed before Clear because ObservableCollection.Clear raises a Reset
        // without the old items, so the lines could not be detached afterwards.
        foreach (var line in LineItems.ToList())
            DetachLineItem(line);

        LineItems.Clear();
        PurchaseDate = DateTime.Today;
        PurchaseId = purchaseBll.GenerateNextPurchaseId(purchasePrefix);
        DiscountText = "0";
        HandlingChargesText = "0";
        ResetAmountPaid();
        ProductSearchText = "";
        ProductSearchResults.Clear();
        RecalculateTotals();
        RefreshCommands();
    }

    private void ClearPurchase()
    {
        lastSavedReceipt = null;
        BeginNewPurchase();
        SetStatus("Cleared.", false);
    }

    private void ResetAmountPaid()
    {
        amountPaidManuallyEdited = false;
        // The field is written directly rather than through AmountPaidText, whose setter would
        // mark the value as user-edited. With no supplier the box is hidden and saving uses
        // GrandTotal instead.
        amountPaidText = "";
        OnPropertyChanged(nameof(AmountPaidText));
        OnPropertyChanged(nameof(ShowAmountPaid));
        OnPropertyChanged(nameof(ShowProjectedSupplierBalance));
        OnPropertyChanged(nameof(ProjectedSupplierBalance));
    }

    /// <summary>
    /// Called when a supplier is loaded or cleared, so the amount paid goes back to following
    /// GrandTotal.
    /// </summary>
    private void OnSupplierPaymentContextChanged()
    {
        amountPaidManuallyEdited = false;
        OnPropertyChanged(nameof(ShowAmountPaid));
        OnPropertyChanged(nameof(ShowProjectedSupplierBalance));
        SyncAmountPaidDefault();
        OnPropertyChanged(nameof(ProjectedSupplierBalance));
    }

    /// <summary>
    /// Amount paid tracks the total only when a supplier is loaded and the user has not edited it.
    /// Example: with the 0.## format, a GrandTotal of 1150.50 becomes 1150.5 and 1150 stays 1150.
    /// </summary>
    private void SyncAmountPaidDefault()
    {
        if (!HasSupplier || amountPaidManuallyEdited)
            return;

        SetAmountPaidWithoutManualFlag(FormatEditableAmount(GrandTotal));
        OnPropertyChanged(nameof(ProjectedSupplierBalance));
    }

    /// <summary>
    /// Bypasses the AmountPaidText setter so the automatic value is not taken for a user edit.
    /// </summary>
    private void SetAmountPaidWithoutManualFlag(string value)
    {
        if (amountPaidText == value)
            return;

        amountPaidText = value;
        OnPropertyChanged(nameof(AmountPaidText));
    }

    /// <summary>
    /// Invariant culture gives a dot as the decimal separator, which the first, invariant attempt
    /// in ParseDecimal reads back.
    /// </summary>
    private static string FormatEditableAmount(decimal amount)
        => amount.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fields are written directly and notifications are raised by hand. Raising HasSupplier here
    /// runs the self-subscription handler, which resets the amount-paid default.
    /// </summary>
    private void ClearSupplier()
    {
        supplierRegNo = "";
        loadedSupplierRegNo = "";
        supplierName = "";
        supplierAddress = "";
        supplierGstin = "";
        supplierState = "";
        supplierBalance = 0;
        OnPropertyChanged(nameof(SupplierRegNo));
        OnPropertyChanged(nameof(SupplierName));
        OnPropertyChanged(nameof(SupplierAddress));
        OnPropertyChanged(nameof(SupplierBalance));
        OnPropertyChanged(nameof(HasSupplier));
        OnPropertyChanged(nameof(SupplierSummary));
        OnPropertyChanged(nameof(IsInsideStateSupply));
        OnPropertyChanged(nameof(ProjectedSupplierBalance));
        RefreshCommands();
    }

    private void LookupSupplier()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // Surrounding spaces are ignored for the lookup. On success, the registration number from
        // the record replaces the typed text.
        var regNo = SupplierRegNo.Trim();
        if (string.IsNullOrEmpty(regNo))
        {
            SetStatus("Enter a supplier registration number.", true);
            return;
        }

        var supplier = suppliersBll.GetSupplier(regNo, out var error);
        if (supplier == null)
        {
            SetStatus(error ?? "Supplier not found.", true);
            return;
        }

        ApplySupplier(supplier);
    }

    private void ApplySupplier(SupplierRecord supplier)
    {
        // loadedSupplierRegNo is set before SupplierRegNo so that HasSupplier already evaluates to
        // true when the setter raises it.
        loadedSupplierRegNo = supplier.RegNo;
        SupplierRegNo = supplier.RegNo;
        SupplierName = supplier.Name;
        SupplierAddress = supplier.Address;
        supplierGstin = supplier.Gstin;
        supplierState = supplier.State;
        SupplierBalance = (decimal)supplier.Balance;
        OnPropertyChanged(nameof(HasSupplier));
        OnPropertyChanged(nameof(SupplierSummary));
        OnPropertyChanged(nameof(IsInsideStateSupply));
        // The supplier's state can switch between intra-state and inter-state supply, so lines are
        // repriced before the amount paid is reset to the new total.
        RepriceLineItems();
        OnSupplierPaymentContextChanged();
        SetStatus($"Supplier '{supplier.Name}' loaded.", false);
    }

    private void OpenFindSupplier()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        // The field is set directly to avoid the search run by the FindSupplierFilter setter, so
        // the list loads once after the panel opens. The typed registration number seeds the
        // filter.
        findSupplierFilter = SupplierRegNo.Trim();
        OnPropertyChanged(nameof(FindSupplierFilter));
        IsFindSupplierOpen = true;
        LoadFindSupplierResults();
    }

    private void CloseFindSupplier()
    {
        IsFindSupplierOpen = false;
    }

    private void LoadFindSupplierResults()
    {
        // Clearing comes first so stale results disappear even when the database is unavailable or
        // the search fails.
        FindSupplierResults.Clear();
        if (!database.IsReady)
            return;

        var results = suppliersBll.SearchSuppliers(findSupplierFilter, appState.ListDisplayLimit, out var error);
        if (!string.IsNullOrWhiteSpace(error))
        {
            SetStatus(error, true);
            OnPropertyChanged(nameof(HasFindSupplierResults));
            return;
        }

        foreach (var supplier in results)
            FindSupplierResults.Add(supplier);

        OnPropertyChanged(nameof(HasFindSupplierResults));
    }

    /// <summary>
    /// Only the registration number of the chosen row is used. The supplier is fetched again
    /// through LookupSupplier so all fields come from the full record.
    /// </summary>
    private void SelectFindSupplier(SupplierListItem? item)
    {
        if (item == null)
            return;

        IsFindSupplierOpen = false;
        SupplierRegNo = item.RegNo;
        LookupSupplier();
    }

    /// <summary>
    /// Empty text yields an empty list here; listing everything is left to FindItem.
    /// </summary>
    private void ApplyProductSearch()
    {
        ProductSearchResults.Clear();

        var term = productSearchText.Trim();
        if (string.IsNullOrEmpty(term) || !database.IsReady)
            return;

        foreach (var product in productsBll.SearchProducts(term, null, appState.ListDisplayLimit, out _))
            ProductSearchResults.Add(product);
    }

    private void PickProduct(ProductListItem? product)
    {
        if (product == null)
            return;

        AddProductLine(product.ItemId, product.ItemName);
    }

    /// <summary>
    /// An explicit search: any pending debounced search is dropped and an empty term is passed
    /// through. A single match is added straight away, and several matches stay listed for the user
    /// to tap.
    /// </summary>
    private void FindItem()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        productSearchDebouncer.Cancel();
        ProductSearchResults.Clear();
        var searchText = ProductSearchText.Trim();
        foreach (var product in productsBll.SearchProducts(searchText, null, appState.ListDisplayLimit, out _))
            ProductSearchResults.Add(product);

        showProductFindResults = true;
        OnPropertyChanged(nameof(ShowProductMatches));

        if (ProductSearchResults.Count == 0)
        {
            SetStatus(string.IsNullOrEmpty(searchText) ? "No products available." : "No products found.", true);
            return;
        }

        if (ProductSearchResults.Count == 1)
        {
            PickProduct(ProductSearchResults[0]);
            return;
        }

        SetStatus($"Found {ProductSearchResults.Count} product(s). Tap one to add.", false);
    }

    /// <summary>
    /// The scan is cancelled after two minutes. Cancellation shows a neutral status, and any other
    /// failure shows its message as an error. A blank result does nothing.
    /// </summary>
    private async Task ScanBarcodeAsync()
    {
        if (!ShowBarcodeScanOption)
            return;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var code = await barcodeScanService.ScanAsync(cts.Token);
            if (string.IsNullOrWhiteSpace(code))
                return;

            // Setting the text schedules a debounced search, which AddItem then cancels before
            // resolving the code as an item ID or name.
            ProductSearchText = code;
            AddItem();
        }
        catch (OperationCanceledException)
        {
            SetStatus("Scan cancelled.", false);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
    }

    private void AddItem()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        productSearchDebouncer.Cancel();
        var searchText = ProductSearchText.Trim();
        if (string.IsNullOrEmpty(searchText))
        {
            SetStatus("Enter an item ID or name to search.", true);
            return;
        }

        // The line is priced for the current tax mode, supply type and include-tax flag. A null
        // result carries the reason in error.
        var line = purchaseBll.ResolveProductLine(
            searchText, appState.BillTaxMode, IsInsideStateSupply, IncludeTax, appState.EnablePurchaseTax, out var error);
        if (line == null)
        {
            SetStatus(error ?? "Product not found.", true);
            return;
        }

        MergeOrAddLine(line);
        SetStatus($"Added {line.ItemName}.", false);
    }

    private void AddProductLine(string itemId, string itemNameForStatus)
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        var line = purchaseBll.ResolveProductLine(
            itemId, appState.BillTaxMode, IsInsideStateSupply, IncludeTax, appState.EnablePurchaseTax, out var error);
        if (line == null)
        {
            SetStatus(error ?? "Product not found.", true);
            return;
        }

        MergeOrAddLine(line);
        SetStatus($"Added {itemNameForStatus}.", false);
    }

    /// <summary>
    /// Hands off to the inventory screen to create a product. The new product comes back through
    /// ApplyPendingProductSelection.
    /// </summary>
    private void AddProduct()
    {
        appState.RequestNewProductForPurchaseCheckout();
        appState.SetPendingInventoryType("Products");
        navigation.NavigateTo("Inventory", false);
    }

    /// <summary>
    /// Lines whose product is no longer found keep their previous pricing. Unlike RepriceLineItems,
    /// this does nothing at all when the database is not ready.
    /// </summary>
    private void ApplyIncludeTaxToLineItems()
    {
        if (!database.IsReady)
            return;

        foreach (var line in LineItems)
        {
            var product = productsBll.GetProduct(line.ItemId, out _);
            if (product == null)
                continue;

            purchaseBll.ApplyPurchaseLinePricing(
                line, product, appState.BillTaxMode, IsInsideStateSupply, IncludeTax, appState.EnablePurchaseTax);
        }

        OnPropertyChanged(nameof(ShowPurchaseTaxColumn));
        RecalculateTotals();
    }

    /// <summary>
    /// Re-applies pricing to each line for the current tax context. Totals are recomputed on every
    /// path, including an empty list.
    /// </summary>
    private void RepriceLineItems()
    {
        if (!database.IsReady || LineItems.Count == 0)
        {
            RecalculateTotals();
            return;
        }

        foreach (var line in LineItems)
        {
            var product = productsBll.GetProduct(line.ItemId, out _);
            if (product == null)
                continue;

            purchaseBll.ApplyPurchaseLinePricing(
                line, product, appState.BillTaxMode, IsInsideStateSupply, IncludeTax, appState.EnablePurchaseTax);
        }

        RecalculateTotals();
    }

    private void MergeOrAddLine(PurchaseLineItem item)
    {
        // The first line of a new purchase drops the saved receipt, so print and PDF switch from
        // the last saved purchase to the current one.
        if (LineItems.Count == 0)
            lastSavedReceipt = null;

        // Lines are merged by ItemId. A repeat raises the existing quantity by 1, and the newly
        // resolved line, including its prices, is discarded.
        var existing = LineItems.FirstOrDefault(i => i.ItemId == item.ItemId);
        if (existing != null)
        {
            existing.Qty += 1;
        }
        else
        {
            AttachLineItem(item);
            LineItems.Add(item);
        }

        // Search text, results and find mode are reset so the next item can be entered.
        ProductSearchText = "";
        ProductSearchResults.Clear();
        showProductFindResults = false;
        OnPropertyChanged(nameof(ShowProductMatches));
        RecalculateTotals();
    }

    private void AttachLineItem(PurchaseLineItem item) => item.PropertyChanged += OnLineItemPropertyChanged;

    private void DetachLineItem(PurchaseLineItem item) => item.PropertyChanged -= OnLineItemPropertyChanged;

    /// <summary>
    /// Only changes to the quantity or money fields trigger a recalculation.
    /// </summary>
    private void OnLineItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PurchaseLineItem.Qty)
            or nameof(PurchaseLineItem.UnitPrice)
            or nameof(PurchaseLineItem.TaxAmount)
            or nameof(PurchaseLineItem.TotalPrice)
            or nameof(PurchaseLineItem.ItemPrice))
            RecalculateTotals();
    }

    private void RemoveItem(PurchaseLineItem? item)
    {
        if (item == null)
            return;

        // The handler is detached before removal so a removed line no longer affects the totals.
        DetachLineItem(item);
        LineItems.Remove(item);
        RecalculateTotals();
    }

    /// <summary>
    /// PurchaseAmount and TaxTotal are sums of ItemPrice and TaxAmount, while GrandTotal starts
    /// from the sum of TotalPrice. Example: line totals of 1180, a discount of 50 and handling of
    /// 20 give 1150; a discount of 2000 clamps the total to 0. Discount and handling count as 0
    /// when they are switched off in settings.
    /// </summary>
    private void RecalculateTotals()
    {
        decimal purchase = 0;
        decimal tax = 0;
        foreach (var line in LineItems)
        {
            purchase += line.ItemPrice;
            tax += line.TaxAmount;
        }

        PurchaseAmount = Math.Round(purchase, 2, MidpointRounding.AwayFromZero);
        TaxTotal = Math.Round(tax, 2, MidpointRounding.AwayFromZero);
        DiscountTotal = AllowDiscount ? ParseDecimal(discountText) : 0m;
        HandlingTotal = AllowHandlingCharge ? ParseDecimal(handlingChargesText) : 0m;
        var lineTotal = LineItems.Sum(i => i.TotalPrice);
        GrandTotal = Math.Round(
            Math.Max(0m, lineTotal - DiscountTotal + HandlingTotal),
            2,
            MidpointRounding.AwayFromZero);
        // IsInsideStateSupply and ProjectedSupplierBalance are re-raised here. Commands are
        // re-checked because CanSave depends on the line count.
        OnPropertyChanged(nameof(IsInsideStateSupply));
        OnPropertyChanged(nameof(ProjectedSupplierBalance));
        RefreshCommands();
    }

    private void SavePurchase()
    {
        if (!database.IsReady)
        {
            SetStatus("Database not ready.", true);
            return;
        }

        if (LineItems.Count == 0)
        {
            SetStatus("Add at least one item.", true);
            return;
        }

        // Without a supplier, the purchase is recorded as paid in full. Example: with a grand
        // total of 100, a typed 100.004 rounds to 100.00 and passes, while 100.01 is rejected.
        double amountPaid = HasSupplier ? (double)ParseDecimal(amountPaidText) : (double)GrandTotal;
        var grandRounded = Math.Round((double)GrandTotal, 2, MidpointRounding.AwayFromZero);
        var paidRounded = Math.Round(amountPaid, 2, MidpointRounding.AwayFromZero);
        if (HasSupplier && paidRounded > grandRounded + 0.001)
        {
            SetStatus("Amount paid cannot exceed grand total.", true);
            return;
        }

        // Lines are numbered from 1 in list order and converted from decimal to double for the
        // save request.
        var drafts = LineItems.Select((item, index) => new PurchaseLineDraft
        {
            SlNo = index + 1,
            ItemId = item.ItemId,
            ItemName = item.ItemName,
            Qty = (double)item.Qty,
            UnitPrice = (double)item.UnitPrice,
            TaxRate = (double)item.TaxPercent,
            TaxAmount = (double)item.TaxAmount,
            TotalPrice = (double)item.TotalPrice,
            BatchNo = item.BatchNo,
            ItemPrice = (double)item.ItemPrice,
            TrackQuantity = item.TrackQuantity
        }).ToList();

        // The date is stored as text in the configured format, using invariant culture.
        var request = new PurchaseSaveRequest
        {
            PurchaseId = PurchaseId.Trim(),
            PurchaseDate = PurchaseDate.ToString(dateFormat, CultureInfo.InvariantCulture),
            SupplierId = SupplierRegNo.Trim(),
            SupplierName = SupplierName.Trim(),
            SupplierAddress = SupplierAddress.Trim(),
            SupplierGstin = supplierGstin.Trim(),
            PurchaseAmount = (double)PurchaseAmount,
            PurchaseTaxAmount = (double)TaxTotal,
            DiscountAmount = (double)DiscountTotal,
            HandlingCharge = (double)HandlingTotal,
            TotalPrice = (double)GrandTotal,
            UserName = UserName.Trim(),
            CessAmount = 0,
            AmountPaid = amountPaid,
            SupplierCurrentBalance = supplierBalance,
            Lines = drafts
        };

        // IsBusy disables commands during the save. The finally block clears it on every path,
        // including a failed save.
        IsBusy = true;
        try
        {
            var result = purchaseBll.SavePurchase(request);
            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Failed to save purchase.", true);
                return;
            }

            SetStatus($"Purchase {result.PurchaseId} saved.", false);
            // The receipt is built before BeginNewPurchase clears the supplier, the lines and the
            // purchase ID, so it still describes the saved purchase.
            lastSavedReceipt = BuildReceiptDraft();
            BeginNewPurchase();
            OnPropertyChanged(nameof(CanUsePostSaveActions));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    /// <summary>
    /// Raises CanExecuteChanged on each command so bound controls re-query whether they are
    /// enabled, then re-raises the save and post-save flags.
    /// </summary>
    private void RefreshCommands()
    {
        (LookupSupplierCommand as Command)?.ChangeCanExecute();
        (OpenFindSupplierCommand as Command)?.ChangeCanExecute();
        (AddItemCommand as Command)?.ChangeCanExecute();
        (AddProductCommand as Command)?.ChangeCanExecute();
        (ScanBarcodeCommand as Command)?.ChangeCanExecute();
        (FindItemCommand as Command)?.ChangeCanExecute();
        (SaveCommand as Command)?.ChangeCanExecute();
        (ClearCommand as Command)?.ChangeCanExecute();
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanUsePostSaveActions));
        OnPropertyChanged(nameof(ShowSavePurchaseAction));
        OnPropertyChanged(nameof(ShowPostSavePurchaseActions));
    }

    /// <summary>
    /// With lines present, the current unsaved purchase is used; otherwise the receipt of the last
    /// saved purchase is returned, or null.
    /// </summary>
    private BillReceiptDraft? ResolveReceiptDraft()
    {
        if (LineItems.Count > 0)
            return BuildReceiptDraft();

        return lastSavedReceipt;
    }

    private BillReceiptDraft BuildReceiptDraft()
    {
        // Falls back to default settings when the database is not ready, which leaves the shop
        // fields at their defaults.
        var shop = database.IsReady ? settingsBll.Load(database.PosIniPath) : new AppSettings();
        var tax = TaxTotal;
        // Intra-state GST splits the tax into equal CGST and SGST halves, while inter-state supply
        // puts it all in IGST. Math.Round without a mode rounds halves to even, so a tax of 18.05
        // gives 9.02 for each half.
        var cgst = ShowGstBreakdown && IsInsideStateSupply ? Math.Round(tax / 2, 2) : 0m;
        var sgst = cgst;
        var igst = ShowGstBreakdown && !IsInsideStateSupply ? tax : 0m;
        // As in SavePurchase, a purchase without a supplier counts as fully paid.
        var customerPaid = HasSupplier ? ParseDecimal(amountPaidText) : GrandTotal;

        // AmountPayable rounds the grand total to a whole amount, with halves rounded away from
        // zero, so 1150.50 becomes 1151.
        return new BillReceiptDraft
        {
            ReceiptType = PosReceiptType.Basic,
            ShowDetailedTaxInfo = false,
            IsGstMode = ShowGstBreakdown,
            IsInsideStateSupply = IsInsideStateSupply,
            DocumentTitle = "PURCHASE INVOICE",
            DocumentNo = string.IsNullOrWhiteSpace(PurchaseId) ? "—" : PurchaseId.Trim(),
            DocumentDate = PurchaseDate.ToString(dateFormat, CultureInfo.InvariantCulture),
            ShopName = shop.ShopName,
            ShopAddress = shop.ShopAddress,
            ShopPhone = shop.ShopPhone,
            ShopGstin = shop.Gstin,
            CustomerName = HasSupplier ? SupplierName : "",
            CustomerPhone = "",
            CustomerState = supplierState,
            PaymentType = HasSupplier
                ? "Paid " + CurrencyFormatter.Format(customerPaid)
                : "",
            SalesPerson = UserName,
            TaxModeLabel = appState.BillTaxModeLabel,
            SubTotal = PurchaseAmount,
            DiscountTotal = DiscountTotal,
            HandlingCharges = HandlingTotal,
            Cgst = cgst,
            Sgst = sgst,
            Igst = igst,
            VatTotal = appState.IsVatMode ? tax : 0m,
            TaxTotal = tax,
            GrandTotal = GrandTotal,
            AmountPayable = Math.Round(GrandTotal, 0, MidpointRounding.AwayFromZero),
            FooterText = shop.ReceiptFooterText,
            Lines = LineItems.Select(BuildReceiptLine).ToList()
        };
    }

    /// <summary>
    /// The taxable amount is the line total less its tax, never below zero. Example: a total of 118
    /// and a tax of 18 give 100.
    /// </summary>
    private static BillReceiptLine BuildReceiptLine(PurchaseLineItem item)
    {
        var tax = item.TaxAmount;
        var lineTotal = item.TotalPrice;
        var taxable = Math.Max(0m, lineTotal - tax);

        return new BillReceiptLine
        {
            ItemName = item.ItemName,
            Qty = item.Qty,
            Unit = "Pcs",
            Price = item.UnitPrice,
            TaxPercent = item.TaxPercent,
            TaxableAmount = taxable,
            TaxAmount = tax,
            Amount = lineTotal
        };
    }

    /// <summary>
    /// Print and PDF follow the same path and differ only in their status text. The PDF is built on
    /// a worker thread via Task.Run and handed to the share service; a missing or empty draft stops
    /// with an error.
    /// </summary>
    private async Task PrintPurchaseAsync()
    {
        var draft = ResolveReceiptDraft();
        if (draft == null || draft.Lines.Count == 0)
        {
            SetStatus("Save the purchase first to print a PDF.", true);
            return;
        }

        IsBusy = true;
        try
        {
            var pdf = await Task.Run(() => GeneratePurchasePdf(draft));
            await billActions.ShareReceiptPdfAsync($"Purchase {draft.DocumentNo}", pdf, draft.DocumentNo);
            SetStatus($"PDF for purchase {draft.DocumentNo} ready — choose Print or another app from the share dialog.", false);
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
    /// Same flow as PrintPurchaseAsync. IsBusy is cleared in finally even when generation or
    /// sharing throws.
    /// </summary>
    private async Task PdfPurchaseAsync()
    {
        var draft = ResolveReceiptDraft();
        if (draft == null || draft.Lines.Count == 0)
        {
            SetStatus("Save the purchase first to create a PDF.", true);
            return;
        }

        IsBusy = true;
        try
        {
            var pdf = await Task.Run(() => GeneratePurchasePdf(draft));
            await billActions.ShareReceiptPdfAsync($"Purchase {draft.DocumentNo}", pdf, draft.DocumentNo);
            SetStatus($"PDF for purchase {draft.DocumentNo} ready — save or share from the dialog.", false);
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
    /// A saved purchase is read back from storage by its document number. When none is found, as
    /// for the current unsaved lines, a snapshot is built from the draft. The currency symbol is
    /// set from settings before the report is built.
    /// </summary>
    private byte[] GeneratePurchasePdf(BillReceiptDraft draft)
    {
        var snapshot = purchaseBll.GetPurchaseReceipt(draft.DocumentNo, out _);
        if (snapshot == null)
            snapshot = BuildUnsavedPurchaseSnapshot(draft);

        var settings = settingsBll.Load(database.PosIniPath);
        CurrencyFormatter.SetSymbol(settings.CurrencySymbol);

        var report = PosReceiptReportBuilder.Build(
            snapshot,
            settings,
            appState.BillTaxMode,
            null,
            "Purchase No",
            draft.ReceiptType);
        return ReportPdfGenerator.Generate(report);
    }

    /// <summary>
    /// Maps the draft to the snapshot shape the report builder uses. NetAmount is the subtotal less
    /// the discount, and each line's TotalPrice carries the taxable amount rather than the line
    /// total including tax.
    /// </summary>
    private static PosReceiptSnapshot BuildUnsavedPurchaseSnapshot(BillReceiptDraft draft)
    {
        return new PosReceiptSnapshot
        {
            DocumentNo = draft.DocumentNo,
            DocumentDate = draft.DocumentDate,
            DocumentTitle = draft.DocumentTitle,
            CustomerName = draft.CustomerName,
            CustomerPhone = draft.CustomerPhone,
            CustomerState = draft.CustomerState,
            PaymentType = draft.PaymentType,
            SalesPerson = draft.SalesPerson,
            ReceiptType = draft.ReceiptType.ToLabel(),
            GrossAmount = (double)draft.SubTotal,
            DiscountAmount = (double)draft.DiscountTotal,
            NetAmount = (double)(draft.SubTotal - draft.DiscountTotal),
            TaxAmount = (double)draft.TaxTotal,
            HandlingCharges = (double)draft.HandlingCharges,
            GrandTotal = (double)draft.GrandTotal,
            CgstAmount = (double)draft.Cgst,
            SgstAmount = (double)draft.Sgst,
            IgstAmount = (double)draft.Igst,
            VatAmount = (double)draft.VatTotal,
            Lines = draft.Lines.Select(line => new PosReceiptLineSnapshot
            {
                ItemName = line.ItemName,
                HsnOrSac = line.HsnOrSac,
                Quantity = (double)line.Qty,
                Unit = line.Unit,
                Price = (double)line.Price,
                TaxRate = (double)line.TaxPercent,
                TotalTax = (double)line.TaxAmount,
                TotalPrice = (double)(line.TaxableAmount)
            }).ToList()
        };
    }

    /// <summary>
    /// Tries invariant culture without thousands separators first, then the current culture with
    /// them. Examples: 12.5 reads as 12.5 in any culture; 12,5 fails the first attempt and reads as
    /// 12.5 under a comma-decimal culture. Negative values become 0, and blank or unreadable text
    /// gives 0.
    /// </summary>
    private static decimal ParseDecimal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0;

        if (decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value)
            || decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value))
        {
            return Math.Max(0, value);
        }

        return 0;
    }
}
