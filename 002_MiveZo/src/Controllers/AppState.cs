/*
 * Holds app-wide state shared across pages: shop settings copied from stored settings, tax mode,
 * theme choice, database and sync status, and the computed gates that decide which overlay shows
 * before the app unlocks. Stored values raise change notifications through NotifyBase. Computed
 * gates have no backing field, so every method that changes one of their inputs raises their
 * notifications itself. The app is unlocked only when the license is valid, the license overlay is
 * dismissed, shop setup is complete and login is not required. The rest of the class is one-shot
 * hand-off slots: a page stores a value before navigating, and the destination takes it once,
 * which clears it.
 */
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class AppState : NotifyBase
{
    /// <summary>
    /// Supplies CurrentRoute for IsDarkModeToggleVisible and the RouteChanged event that keeps that
    /// property's notification current.
    /// </summary>
    private readonly INavigationService navigation;

    public AppState(INavigationService navigation)
    {
        this.navigation = navigation;

        // IsDarkModeToggleVisible is computed from CurrentRoute and has no setter that could
        // notify, so each route change re-raises it here. The handler captures this instance, so
        // the navigation service keeps a reference to it.
        this.navigation.RouteChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsDarkModeToggleVisible));
        };
    }

    private BillTaxMode billTaxMode;

    public BillTaxMode BillTaxMode
    {
        get => billTaxMode;
        // Only raises follow-up notifications when Set reports a change. It then refreshes the
        // label and the three mode flags, which are all computed from this value. For example,
        // going from General to Gst flips IsGeneralTaxMode to false and IsGstMode to true, and
        // both are notified.
        private set
        {
            if (!Set(ref billTaxMode, value))
                return;

            BillTaxModeLabel = value.ToDisplayLabel();
            OnPropertyChanged(nameof(IsGstMode));
            OnPropertyChanged(nameof(IsVatMode));
            OnPropertyChanged(nameof(IsGeneralTaxMode));
        }
    }

    /// <summary>
    /// Starts with the General label to match the default BillTaxMode. The setter returns early when
    /// the value is unchanged, so it would never fill in the label for the default mode.
    /// </summary>
    private string billTaxModeLabel = BillTaxMode.General.ToDisplayLabel();

    /// <summary>
    /// Only the BillTaxMode setter writes this, so the label changes only together with the mode.
    /// </summary>
    public string BillTaxModeLabel
    {
        get => billTaxModeLabel;
        private set => Set(ref billTaxModeLabel, value);
    }

    /// <summary>
    /// Matching ignores case, so a route of "settings" counts. Any route outside these five,
    /// including a null CurrentRoute, gives false.
    /// </summary>
    public bool IsDarkModeToggleVisible =>
        string.Equals(navigation.CurrentRoute, "Dashboard", StringComparison.OrdinalIgnoreCase)
        || string.Equals(navigation.CurrentRoute, "BuyRenew", StringComparison.OrdinalIgnoreCase)
        || string.Equals(navigation.CurrentRoute, "About", StringComparison.OrdinalIgnoreCase)
        || string.Equals(navigation.CurrentRoute, "HelpTopics", StringComparison.OrdinalIgnoreCase)
        || string.Equals(navigation.CurrentRoute, "Settings", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Read from the stored theme preference when the instance is built. The setter writes back
    /// only on a real change, so assigning the current value persists nothing.
    /// </summary>
    private bool darkModeEnabled = AppThemePreferences.IsDarkModeEnabled();

    public bool DarkModeEnabled
    {
        get => darkModeEnabled;
        set
        {
            if (!Set(ref darkModeEnabled, value))
                return;

            AppThemePreferences.SetDarkModeEnabled(value);
        }
    }

    /// <summary>
    /// The three mode flags below are computed from BillTaxMode and are notified by its setter, not
    /// by their own.
    /// </summary>
    public bool IsGstMode => BillTaxMode == BillTaxMode.Gst;

    public bool IsVatMode => BillTaxMode == BillTaxMode.Vat;

    public bool IsGeneralTaxMode => BillTaxMode == BillTaxMode.General;

    /// <summary>
    /// Stays 15 until ApplyAppSettings replaces it with the normalized TopListingNumber.
    /// </summary>
    private int listDisplayLimit = 15;

    public int ListDisplayLimit
    {
        get => listDisplayLimit;
        private set => Set(ref listDisplayLimit, value);
    }

    private bool allowDiscount = true;

    public bool AllowDiscount
    {
        get => allowDiscount;
        private set => Set(ref allowDiscount, value);
    }

    private bool allowHandlingCharge;

    public bool AllowHandlingCharge
    {
        get => allowHandlingCharge;
        private set => Set(ref allowHandlingCharge, value);
    }

    private bool enablePurchaseTax;

    public bool EnablePurchaseTax
    {
        get => enablePurchaseTax;
        private set => Set(ref enablePurchaseTax, value);
    }

    private string shopName = "";

    public string ShopName
    {
        get => shopName;
        private set => Set(ref shopName, value);
    }

    /// <summary>
    /// The setter pushes the symbol to CurrencyFormatter only when Set reports a change.
    /// ApplyAppSettings also calls SetSymbol directly, so the formatter gets the symbol even when
    /// it equals this default.
    /// </summary>
    private string currencySymbol = "Rs.";

    public string CurrencySymbol
    {
        get => currencySymbol;
        private set
        {
            if (Set(ref currencySymbol, value))
                CurrencyFormatter.SetSymbol(value);
        }
    }

    private string defaultCounter = "Counter1";

    public string DefaultCounter
    {
        get => defaultCounter;
        private set => Set(ref defaultCounter, value);
    }

    private bool isDatabaseReady;

    public bool IsDatabaseReady
    {
        get => isDatabaseReady;
        private set => Set(ref isDatabaseReady, value);
    }

    /// <summary>
    /// Shown until ApplyAppSettings or ApplyDatabaseUnavailable replaces it with a real outcome.
    /// </summary>
    private string syncStatusText = "Connecting…";

    public string SyncStatusText
    {
        get => syncStatusText;
        set => Set(ref syncStatusText, value);
    }

    private bool isSyncHealthy = true;

    public bool IsSyncHealthy
    {
        get => isSyncHealthy;
        set => Set(ref isSyncHealthy, value);
    }

    /// <summary>
    /// Also the fallback name used by MarkAuthenticated when no user id is given.
    /// </summary>
    private string currentUserName = "Admin";

    public string CurrentUserName
    {
        get => currentUserName;
        set => Set(ref currentUserName, value);
    }

    private string globalSearchText = "";

    public string GlobalSearchText
    {
        get => globalSearchText;
        set => Set(ref globalSearchText, value);
    }

    /// <summary>
    /// Starts true, so RequiresLogin is false before any settings arrive. The setter re-raises the
    /// three computed properties that read this value.
    /// </summary>
    private bool bypassLogin = true;

    public bool BypassLogin
    {
        get => bypassLogin;
        private set
        {
            if (!Set(ref bypassLogin, value))
                return;

            OnPropertyChanged(nameof(RequiresLogin));
            OnPropertyChanged(nameof(ShowLoginGate));
            OnPropertyChanged(nameof(IsAppUnlocked));
        }
    }

    /// <summary>
    /// Raises the same three computed properties as BypassLogin, because all of them combine both
    /// values.
    /// </summary>
    private bool isAuthenticated;

    public bool IsAuthenticated
    {
        get => isAuthenticated;
        private set
        {
            if (!Set(ref isAuthenticated, value))
                return;

            OnPropertyChanged(nameof(RequiresLogin));
            OnPropertyChanged(nameof(ShowLoginGate));
            OnPropertyChanged(nameof(IsAppUnlocked));
        }
    }

    /// <summary>
    /// Example: with BypassLogin false and IsAuthenticated false, this is true. If either one is
    /// true, it is false.
    /// </summary>
    public bool RequiresLogin => !BypassLogin && !IsAuthenticated;

    /// <summary>
    /// Written only by ApplyLicenseCheck.
    /// </summary>
    private bool isLicenseValid;

    public bool IsLicenseValid
    {
        get => isLicenseValid;
        private set => Set(ref isLicenseValid, value);
    }

    /// <summary>
    /// Set to true by ApplyLicenseCheck on an invalid result and set back to false only by
    /// DismissLicenseGate.
    /// </summary>
    private bool showLicenseGate;

    /// <summary>Shows the license gate overlay.</summary>
    public bool ShowLicenseGate
    {
        get => showLicenseGate;
        private set => Set(ref showLicenseGate, value);
    }

    private string licenseStatusText = "Not checked";

    public string LicenseStatusText
    {
        get => licenseStatusText;
        private set => Set(ref licenseStatusText, value);
    }

    /// <summary>
    /// ApplyAppSettings increments this as its last step, so anything reacting to it sees every
    /// other setting already updated.
    /// </summary>
    private int settingsRevision;

    /// <summary>Increments when persisted shop settings change.</summary>
    public int SettingsRevision
    {
        get => settingsRevision;
        private set => Set(ref settingsRevision, value);
    }

    private int customersRevision;

    /// <summary>
    /// Each notify call adds one, so the value always differs from the previous one and Set raises
    /// a change that pages can use as a reload signal.
    /// </summary>
    public int CustomersRevision
    {
        get => customersRevision;
        private set => Set(ref customersRevision, value);
    }

    /// <summary>
    /// Bumps CustomersRevision so pages watching it can reload their customer data.
    /// </summary>
    public void NotifyCustomersChanged() => CustomersRevision++;

    private int inventoryRevision;

    /// <summary>Increments when inventory changes.</summary>
    public int InventoryRevision
    {
        get => inventoryRevision;
        private set => Set(ref inventoryRevision, value);
    }

    public void NotifyInventoryChanged() => InventoryRevision++;

    /// <summary>
    /// Its setter raises nothing for the gates that read it, so ApplyAppSettings raises those gates
    /// itself after assigning it.
    /// </summary>
    private bool needsShopSetup;

    /// <summary>Shop setup incomplete.</summary>
    public bool NeedsShopSetup
    {
        get => needsShopSetup;
        private set => Set(ref needsShopSetup, value);
    }

    /// <summary>Setup wizard gate (hidden while the license screen is active).</summary>
    public bool ShowSetupWizardGate => IsLicenseValid && !ShowLicenseGate && NeedsShopSetup;

    /// <summary>
    /// A plain field with no notifying setter, so the two wizard methods raise
    /// ShowSetupWizardOverlay themselves.
    /// </summary>
    private bool setupWizardManuallyOpen;

    /// <summary>Setup wizard overlay — gate flow and/or manual open.</summary>
    public bool ShowSetupWizardOverlay =>
        ShowSetupWizardGate || setupWizardManuallyOpen;

    public bool IsSetupWizardManuallyOpen => setupWizardManuallyOpen;

    /// <summary>Open the setup wizard manually while the license is valid and its gate is hidden.</summary>
    public void RequestSetupWizard()
    {
        // Refuses while the license is invalid or its overlay is up, which keeps the wizard from
        // appearing above the license screen.
        if (!IsLicenseValid || ShowLicenseGate)
            return;

        setupWizardManuallyOpen = true;
        OnPropertyChanged(nameof(ShowSetupWizardOverlay));
    }

    /// <summary>Close a manually opened wizard; does not clear automatic setup-gate flow.</summary>
    public void DismissSetupWizardOverlay()
    {
        // Clears only the manual flag. If ShowSetupWizardGate is still true, the overlay stays
        // visible.
        if (!setupWizardManuallyOpen)
            return;

        setupWizardManuallyOpen = false;
        OnPropertyChanged(nameof(ShowSetupWizardOverlay));
    }

    /// <summary>
    /// Gates apply in order: license, then setup, then login. Example: a valid license, dismissed
    /// license gate, completed setup, BypassLogin false and not authenticated gives true here and
    /// false for IsAppUnlocked.
    /// </summary>
    public bool ShowLoginGate => IsLicenseValid && !ShowLicenseGate && !NeedsShopSetup && RequiresLogin;

    /// <summary>
    /// Differs from ShowLoginGate only in the login term, so while the license and setup checks
    /// pass, exactly one of the two is true.
    /// </summary>
    public bool IsAppUnlocked => IsLicenseValid && !ShowLicenseGate && !NeedsShopSetup && !RequiresLogin;

    public void ApplyLicenseCheck(LicenseCheckResult result)
    {
        // The computed gates cannot report their old values afterwards, so they are captured
        // before any input changes.
        var previousUnlocked = IsAppUnlocked;
        var previousLoginGate = ShowLoginGate;
        var previousLicenseGate = ShowLicenseGate;
        var previousLicenseValid = IsLicenseValid;

        IsLicenseValid = result.IsValid;
        LicenseStatusText = result.StatusText;

        // A valid result never lowers the gate. Example: if the gate is up after an invalid check,
        // a later valid check keeps it up, and IsAppUnlocked stays false until DismissLicenseGate
        // runs.
        if (!result.IsValid)
            ShowLicenseGate = true;

        // Raises notifications only if some captured value moved. Example: starting invalid with
        // no gate, an invalid result raises the gate, so the values differ and the gates are
        // notified.
        if (previousLicenseValid != IsLicenseValid
            || previousLicenseGate != ShowLicenseGate
            || previousLoginGate != ShowLoginGate
            || previousUnlocked != IsAppUnlocked)
        {
            OnPropertyChanged(nameof(ShowSetupWizardGate));
            OnPropertyChanged(nameof(ShowSetupWizardOverlay));
            OnPropertyChanged(nameof(ShowLoginGate));
            OnPropertyChanged(nameof(IsAppUnlocked));
            OnPropertyChanged(nameof(RequiresLogin));
        }
    }

    /// <summary>Hides the license gate when the license is valid.</summary>
    public void DismissLicenseGate()
    {
        // Does nothing unless the license is valid and the gate is currently shown.
        if (!IsLicenseValid)
            return;
        if (!ShowLicenseGate)
            return;

        ShowLicenseGate = false;
        // Every gate below reads ShowLicenseGate, so each one is re-raised after hiding it.
        OnPropertyChanged(nameof(ShowSetupWizardGate));
        OnPropertyChanged(nameof(ShowSetupWizardOverlay));
        OnPropertyChanged(nameof(ShowLoginGate));
        OnPropertyChanged(nameof(IsAppUnlocked));
    }

    public void MarkAuthenticated(string? userId = null)
    {
        // Null or blank falls back to "Admin", otherwise the id is trimmed, so " bob " becomes
        // "bob". The name is set before IsAuthenticated so that listeners reacting to sign-in see
        // the new name.
        CurrentUserName = string.IsNullOrWhiteSpace(userId) ? "Admin" : userId.Trim();
        IsAuthenticated = true;
    }

    public void ClearAuthentication()
    {
        // While BypassLogin is true, RequiresLogin stays false, so clearing authentication does
        // not bring up the login gate.
        IsAuthenticated = false;
    }

    public void ApplyPosSettings(PosSettings settings)
    {
        // Copies only these five fields. Every other AppSettings value is whatever a new
        // AppSettings holds.
        ApplyAppSettings(new AppSettings
        {
            BillTaxMode = settings.BillTaxMode,
            ShopName = settings.ShopName,
            ShopCity = settings.ShopCity,
            CurrencySymbol = settings.CurrencySymbol,
            DefaultCounter = settings.DefaultCounter
        });
    }

    public void ApplyAppSettings(AppSettings settings)
    {
        BillTaxMode = settings.BillTaxMode;
        ShopName = settings.ShopName;
        CurrencySymbol = settings.CurrencySymbol;
        CurrencyFormatter.SetSymbol(settings.CurrencySymbol);
        DefaultCounter = settings.DefaultCounter;
        AllowDiscount = settings.AllowDiscount;
        AllowHandlingCharge = settings.AllowHandlingCharge;
        EnablePurchaseTax = settings.EnablePurchaseTax;
        // SettingsListLimits normalizes the stored number before it becomes the display limit.
        ListDisplayLimit = SettingsListLimits.NormalizeTopListingNumber(settings.TopListingNumber);
        BypassLogin = settings.BypassLogin;
        // Turning bypass on marks the user authenticated. Turning it off later does not clear
        // IsAuthenticated.
        if (BypassLogin)
            IsAuthenticated = true;
        // SetupWizardState decides from the settings whether setup is still incomplete.
        NeedsShopSetup = SetupWizardState.ComputeNeedsShopSetup(settings);
        // Marks the database ready and sync healthy, replacing any earlier
        // ApplyDatabaseUnavailable state.
        IsDatabaseReady = true;
        IsSyncHealthy = true;
        // The status line shows the shop name, or "Ready" when the name is blank.
        SyncStatusText = string.IsNullOrWhiteSpace(settings.ShopName) ? "Ready" : settings.ShopName;
        // NeedsShopSetup and the other inputs are already assigned here, so the gate notifications
        // reflect the final state.
        OnPropertyChanged(nameof(ShowSetupWizardGate));
        OnPropertyChanged(nameof(ShowSetupWizardOverlay));
        OnPropertyChanged(nameof(ShowLoginGate));
        OnPropertyChanged(nameof(IsAppUnlocked));
        SettingsRevision++;
    }

    public void ApplyDatabaseUnavailable(string error)
    {
        // Changes only status values. The license, setup and login gates are left as they are.
        IsDatabaseReady = false;
        IsSyncHealthy = false;
        SyncStatusText = string.IsNullOrWhiteSpace(error) ? "Database unavailable" : error;
    }

    /// <summary>
    /// These fields and pendingBillingCustomerId carry the Billing to new customer to Billing round
    /// trip between pages.
    /// </summary>
    private string? customerReturnRoute;
    private bool openNewCustomerOnCustomersPage;

    /// <summary>Billing → New customer, returning to Billing afterwards.</summary>
    public void RequestNewCustomerForBilling()
    {
        // Sets both the return route and the one-shot open request.
        customerReturnRoute = "Billing";
        openNewCustomerOnCustomersPage = true;
    }

    /// <summary>Returns the pending request to open a new customer from Billing once, then clears it.</summary>
    public bool TryConsumeOpenNewCustomerFromBilling()
    {
        // Needs both the flag and the Billing route. It consumes only the flag, leaving the route
        // so IsCustomerReturnToBilling stays true until the flow is completed or abandoned.
        if (!openNewCustomerOnCustomersPage
            || !string.Equals(customerReturnRoute, "Billing", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        openNewCustomerOnCustomersPage = false;
        return true;
    }

    public bool IsCustomerReturnToBilling =>
        string.Equals(customerReturnRoute, "Billing", StringComparison.OrdinalIgnoreCase);

    private string? pendingBillingCustomerId;

    public void SetPendingBillingCustomer(string customerId)
    {
        // Trims the id, so customerId must not be null.
        pendingBillingCustomerId = customerId.Trim();
    }

    public bool TryTakePendingBillingCustomer(out string customerId)
    {
        // With nothing pending, the out value is "" and false is returned. The slot is cleared
        // only on success.
        customerId = pendingBillingCustomerId ?? "";
        if (string.IsNullOrWhiteSpace(customerId))
            return false;

        pendingBillingCustomerId = null;
        return true;
    }

    /// <summary>Called after save or cancel of a new customer.</summary>
    public void CompleteCustomerReturnToBilling(bool savedCustomer, string? customerId = null)
    {
        // Does nothing unless a return to Billing is pending.
        if (!IsCustomerReturnToBilling)
            return;

        // Queues the customer only when it was saved with a non-blank id. A cancel just ends the
        // flow.
        if (savedCustomer && !string.IsNullOrWhiteSpace(customerId))
            SetPendingBillingCustomer(customerId);

        customerReturnRoute = null;
        openNewCustomerOnCustomersPage = false;
    }

    public void AbandonCustomerReturnToBilling()
    {
        // Unlike Complete, this also drops any customer already queued for Billing.
        customerReturnRoute = null;
        openNewCustomerOnCustomersPage = false;
        pendingBillingCustomerId = null;
    }

    /// <summary>
    /// The product round trip mirrors the customer one and also returns to the "Billing" route.
    /// </summary>
    private string? productReturnRoute;
    private bool openNewProductOnProductsPage;

    /// <summary>Purchase Checkout → New Product, returning to Billing afterwards.</summary>
    public void RequestNewProductForPurchaseCheckout()
    {
        productReturnRoute = "Billing";
        openNewProductOnProductsPage = true;
    }

    /// <summary>Returns the pending request to open a new product from Purchase Checkout once, then clears it.</summary>
    public bool TryConsumeOpenNewProductFromPurchaseCheckout()
    {
        // Consumes only the open flag, so IsProductReturnToPurchaseCheckout stays true until the
        // flow is completed or abandoned.
        if (!openNewProductOnProductsPage
            || !string.Equals(productReturnRoute, "Billing", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        openNewProductOnProductsPage = false;
        return true;
    }

    public bool IsProductReturnToPurchaseCheckout =>
        string.Equals(productReturnRoute, "Billing", StringComparison.OrdinalIgnoreCase);

    private string? pendingBillingProductId;

    public void SetPendingBillingProduct(string productId)
    {
        pendingBillingProductId = productId.Trim();
    }

    public bool TryTakePendingBillingProduct(out string productId)
    {
        productId = pendingBillingProductId ?? "";
        if (string.IsNullOrWhiteSpace(productId))
            return false;

        pendingBillingProductId = null;
        return true;
    }

    /// <summary>Called after save or cancel of a new product while returning to Purchase Checkout.</summary>
    public void CompleteProductReturnToPurchaseCheckout(bool savedProduct, string? productId = null)
    {
        if (!IsProductReturnToPurchaseCheckout)
            return;

        // Queues the product only when it was saved with a non-blank id.
        if (savedProduct && !string.IsNullOrWhiteSpace(productId))
            SetPendingBillingProduct(productId);

        // Runs even on cancel, so Billing reopens in the purchase checkout mode. If a billing
        // search id is also pending, the search take method claims this mode instead.
        SetPendingBillingMode("POS Purchase Checkout");
        productReturnRoute = null;
        openNewProductOnProductsPage = false;
    }

    public void AbandonProductReturnToPurchaseCheckout()
    {
        // Also drops any product already queued for Billing.
        productReturnRoute = null;
        openNewProductOnProductsPage = false;
        pendingBillingProductId = null;
    }

    /// <summary>
    /// This and the slots below share one pattern: Set trims and stores, and TryTake returns the
    /// value once and then clears it. A blank value counts as nothing pending.
    /// </summary>
    private string? pendingProductsSearch;

    public void SetPendingProductsSearch(string query)
    {
        pendingProductsSearch = query.Trim();
    }

    public bool TryTakePendingProductsSearch(out string query)
    {
        query = pendingProductsSearch ?? "";
        if (string.IsNullOrWhiteSpace(query))
            return false;

        pendingProductsSearch = null;
        return true;
    }

    /// <summary>
    /// Same one-shot pattern for the customers page search.
    /// </summary>
    private string? pendingCustomersSearch;

    public void SetPendingCustomersSearch(string query)
    {
        pendingCustomersSearch = query.Trim();
    }

    public bool TryTakePendingCustomersSearch(out string query)
    {
        query = pendingCustomersSearch ?? "";
        if (string.IsNullOrWhiteSpace(query))
            return false;

        pendingCustomersSearch = null;
        return true;
    }

    /// <summary>
    /// Same one-shot pattern for the suppliers page search.
    /// </summary>
    private string? pendingSuppliersSearch;

    public void SetPendingSuppliersSearch(string query)
    {
        pendingSuppliersSearch = query.Trim();
    }

    public bool TryTakePendingSuppliersSearch(out string query)
    {
        query = pendingSuppliersSearch ?? "";
        if (string.IsNullOrWhiteSpace(query))
            return false;

        pendingSuppliersSearch = null;
        return true;
    }

    /// <summary>
    /// One-shot contact type, taken once by the page that reads it.
    /// </summary>
    private string? pendingContactType;

    public void SetPendingContactType(string type)
    {
        pendingContactType = type.Trim();
    }

    public bool TryTakePendingContactType(out string type)
    {
        type = pendingContactType ?? "";
        if (string.IsNullOrWhiteSpace(type))
            return false;

        pendingContactType = null;
        return true;
    }

    /// <summary>
    /// One-shot inventory type.
    /// </summary>
    private string? pendingInventoryType;

    public void SetPendingInventoryType(string type)
    {
        pendingInventoryType = type.Trim();
    }

    public bool TryTakePendingInventoryType(out string type)
    {
        type = pendingInventoryType ?? "";
        if (string.IsNullOrWhiteSpace(type))
            return false;

        pendingInventoryType = null;
        return true;
    }

    /// <summary>
    /// One-shot inventory report sub-type.
    /// </summary>
    private string? pendingInventoryReportSubType;

    public void SetPendingInventoryReportSubType(string subType)
    {
        pendingInventoryReportSubType = subType.Trim();
    }

    public bool TryTakePendingInventoryReportSubType(out string subType)
    {
        subType = pendingInventoryReportSubType ?? "";
        if (string.IsNullOrWhiteSpace(subType))
            return false;

        pendingInventoryReportSubType = null;
        return true;
    }

    /// <summary>
    /// One-shot transaction sub-type.
    /// </summary>
    private string? pendingTransactionSubType;

    public void SetPendingTransactionSubType(string subType)
    {
        pendingTransactionSubType = subType.Trim();
    }

    public bool TryTakePendingTransactionSubType(out string subType)
    {
        subType = pendingTransactionSubType ?? "";
        if (string.IsNullOrWhiteSpace(subType))
            return false;

        pendingTransactionSubType = null;
        return true;
    }

    /// <summary>
    /// One-shot customer report sub-type.
    /// </summary>
    private string? pendingCustomerReportSubType;

    public void SetPendingCustomerReportSubType(string subType)
    {
        pendingCustomerReportSubType = subType.Trim();
    }

    public bool TryTakePendingCustomerReportSubType(out string subType)
    {
        subType = pendingCustomerReportSubType ?? "";
        if (string.IsNullOrWhiteSpace(subType))
            return false;

        pendingCustomerReportSubType = null;
        return true;
    }

    /// <summary>
    /// One-shot tax report sub-type.
    /// </summary>
    private string? pendingTaxReportSubType;

    public void SetPendingTaxReportSubType(string subType)
    {
        pendingTaxReportSubType = subType.Trim();
    }

    public bool TryTakePendingTaxReportSubType(out string subType)
    {
        subType = pendingTaxReportSubType ?? "";
        if (string.IsNullOrWhiteSpace(subType))
            return false;

        pendingTaxReportSubType = null;
        return true;
    }

    /// <summary>
    /// One-shot report type.
    /// </summary>
    private string? pendingReportType;

    public void SetPendingReportType(string type)
    {
        pendingReportType = type.Trim();
    }

    public bool TryTakePendingReportType(out string type)
    {
        type = pendingReportType ?? "";
        if (string.IsNullOrWhiteSpace(type))
            return false;

        pendingReportType = null;
        return true;
    }

    /// <summary>
    /// A flag-only slot: it has no value, and taking it resets it to false.
    /// </summary>
    private bool pendingOpenTaxSettings;

    public void SetPendingOpenTaxSettings()
    {
        pendingOpenTaxSettings = true;
    }

    public bool TryTakePendingOpenTaxSettings()
    {
        if (!pendingOpenTaxSettings)
            return false;

        pendingOpenTaxSettings = false;
        return true;
    }

    /// <summary>
    /// Same flag-only pattern for opening data maintenance.
    /// </summary>
    private bool pendingOpenDataMaintenance;

    public void SetPendingOpenDataMaintenance()
    {
        pendingOpenDataMaintenance = true;
    }

    public bool TryTakePendingOpenDataMaintenance()
    {
        if (!pendingOpenDataMaintenance)
            return false;

        pendingOpenDataMaintenance = false;
        return true;
    }

    /// <summary>
    /// Shared by both Billing take methods. Which one succeeds depends on whether a search id is
    /// present.
    /// </summary>
    private string? pendingBillingMode;
    private string? pendingBillingSearchId;

    /// <summary>Pending invoice search before navigating to Billing.</summary>
    public void SetPendingBillingSearch(string mode, string id)
    {
        pendingBillingMode = mode.Trim();
        pendingBillingSearchId = id.Trim();
    }

    /// <summary>Open Billing in the selected counter mode without auto-searching an invoice id.</summary>
    public void SetPendingBillingMode(string mode)
    {
        // Leaves any pending search id in place, so if one remains, the mode goes to
        // TryTakePendingBillingSearch.
        pendingBillingMode = mode.Trim();
    }

    /// <summary>Returns a pending Billing mode once, then clears it.</summary>
    public bool TryTakePendingBillingMode(out string mode)
    {
        // A mode that comes with a pending search id is left for TryTakePendingBillingSearch.
        mode = pendingBillingMode ?? "";
        // Example: with mode "X" and id "42" pending, this returns false and leaves both for the
        // search take.
        if (string.IsNullOrWhiteSpace(mode) || !string.IsNullOrWhiteSpace(pendingBillingSearchId))
            return false;

        pendingBillingMode = null;
        return true;
    }

    /// <summary>Returns a pending Billing/Purchases search once, then clears it.</summary>
    public bool TryTakePendingBillingSearch(out string mode, out string id)
    {
        mode = pendingBillingMode ?? "";
        id = pendingBillingSearchId ?? "";
        // Needs both values. A mode with no id stays pending for TryTakePendingBillingMode.
        if (string.IsNullOrWhiteSpace(mode) || string.IsNullOrWhiteSpace(id))
            return false;

        pendingBillingMode = null;
        pendingBillingSearchId = null;
        return true;
    }
}
