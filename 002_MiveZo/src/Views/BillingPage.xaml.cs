/*
 * Hosts a set of billing modes in one page: the string in BillingPageState.SelectedMode picks both
 * a state object and a view, which is resolved from the service provider once per view type and
 * placed in ModeHost. A change of mode swaps the view at once, then prepares the mode
 * asynchronously, and refreshes it when the mode has been prepared before. AppState carries work
 * handed over from other pages: a pending mode, a pending search id or a pending customer. These
 * are applied when the page first loads or when navigation returns to the "Billing" route.
 * AppState also signals inventory changes, which trigger a catalog reload for the current mode.
 */
using MiveZo.Controllers;
using MiveZo.Services;
using MiveZo.Controls.Billing;
using System.Diagnostics.CodeAnalysis;
using MiveZo.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace MiveZo.Views;

public partial class BillingPage : ContentView
{
    /// <summary>
    /// Used only by GetView to resolve mode views.
    /// </summary>
    private readonly IServiceProvider services;
    private readonly AppState appState;
    private readonly INavigationService navigation;
    private readonly BillingPageState pageState;
    private readonly PosSalesCheckoutState checkoutState;
    private readonly IssueQuotationState issueQuotationState;
    private readonly SalesCheckoutQuotationState salesCheckoutQuotationState;
    private readonly CancelSalesState cancelSalesState;
    private readonly CancelPurchaseState cancelPurchaseState;
    private readonly HoldBillCheckoutState holdBillCheckoutState;
    private readonly PurchaseCheckoutState purchaseCheckoutState;
    private readonly MiscTransactionState miscTransactionState;
    private readonly AcceptPaymentState acceptPaymentState;
    private readonly RefundToCustomerState refundToCustomerState;
    private readonly SupplierSettlementState supplierSettlementState;
    private readonly TransactionMasterState transactionMasterState;
    private readonly Gstr1WizardState gstr1WizardState;
    private readonly UploadDailySummaryState uploadDailySummaryState;
    /// <summary>
    /// One view instance per view type. "Accept Payment" and "Refund to Customer" both map to
    /// CustomerPaymentView, so that single instance is rebound to a different state each time the
    /// mode switches between them.
    /// </summary>
    private readonly Dictionary<Type, View> viewCache = [];
    /// <summary>
    /// One initialization task per mode name, kept even after it completes, so a mode is
    /// prepared at most once per page; a faulted or canceled task is replaced on the next switch to
    /// that mode.
    /// </summary>
    private readonly Dictionary<string, Task> modeInitializationTasks = new(StringComparer.Ordinal);
    /// <summary>
    /// Set before the first await in OnLoaded, so a second Loaded event or OnPageShown call made
    /// while the first is still running returns immediately.
    /// </summary>
    private bool initialized;

    public BillingPage(
        IServiceProvider services,
        AppState appState,
        INavigationService navigation,
        BillingPageState pageState,
        PosSalesCheckoutState checkoutState,
        IssueQuotationState issueQuotationState,
        SalesCheckoutQuotationState salesCheckoutQuotationState,
        CancelSalesState cancelSalesState,
        CancelPurchaseState cancelPurchaseState,
        HoldBillCheckoutState holdBillCheckoutState,
        PurchaseCheckoutState purchaseCheckoutState,
        MiscTransactionState miscTransactionState,
        AcceptPaymentState acceptPaymentState,
        RefundToCustomerState refundToCustomerState,
        SupplierSettlementState supplierSettlementState,
        TransactionMasterState transactionMasterState,
        Gstr1WizardState gstr1WizardState,
        UploadDailySummaryState uploadDailySummaryState)
    {
        InitializeComponent();
        this.services = services;

        this.appState = appState;
        this.navigation = navigation;
        this.pageState = pageState;
        this.checkoutState = checkoutState;
        this.issueQuotationState = issueQuotationState;
        this.salesCheckoutQuotationState = salesCheckoutQuotationState;
        this.cancelSalesState = cancelSalesState;
        this.cancelPurchaseState = cancelPurchaseState;
        this.holdBillCheckoutState = holdBillCheckoutState;
        this.purchaseCheckoutState = purchaseCheckoutState;
        this.miscTransactionState = miscTransactionState;
        this.acceptPaymentState = acceptPaymentState;
        this.refundToCustomerState = refundToCustomerState;
        this.supplierSettlementState = supplierSettlementState;
        this.transactionMasterState = transactionMasterState;
        this.gstr1WizardState = gstr1WizardState;
        this.uploadDailySummaryState = uploadDailySummaryState;
        // The page binds to the mode selector state, while each hosted view gets its own mode
        // state in ShowSelectedMode.
        BindingContext = pageState;
        // The view is swapped synchronously and initialization is started without awaiting, so the
        // handler returns at once and the new view can appear before its state has loaded.
        pageState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BillingPageState.SelectedMode))
            {
                ShowSelectedMode();
                _ = InitializeAndRefreshSelectedModeAsync();
            }
        };

        // Inventory changes are acted on only while "Billing" is the current route. A change made
        // elsewhere is picked up by the RouteChanged handler, which refreshes the catalog on
        // return.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AppState.InventoryRevision))
                return;

            if (!string.Equals(navigation.CurrentRoute, "Billing", StringComparison.OrdinalIgnoreCase))
                return;

            RefreshInventoryForSelectedMode();
        };
        Loaded += OnLoaded;
        // Order on return: the pending customer goes to the mode that is still selected, its
        // catalog is reloaded, and only then may a pending search switch to another mode.
        navigation.RouteChanged += (_, route) =>
        {
            if (string.Equals(route, "Billing", StringComparison.OrdinalIgnoreCase))
            {
                ApplyPendingCustomerToActiveMode();
                RefreshInventoryForSelectedMode();
                _ = ApplyPendingBillingSearchAsync();
            }
        };
        // Puts the default or current mode's view in ModeHost before the page is shown; loading
        // its data waits for OnLoaded.
        ShowSelectedMode();
    }

    private async void OnLoaded(object? sender, EventArgs e)
    {
        if (initialized)
            return;

        initialized = true;

        // The selected mode is prepared before pending work is applied, because a pending search
        // may switch to a different mode.
        await InitializeSelectedModeAsync();
        await ApplyPendingBillingSearchAsync();

        // Dispatcher.Dispatch queues the focus call to run later on the UI thread instead of
        // inside this handler.
        if (pageState.IsPosSalesCheckout)
        {
            Dispatcher.Dispatch(() =>
            {
                var view = GetView<PosSalesCheckoutView>();
                view.BarcodeEntryControl.Focus();
            });
        }

    }

    private void ShowSelectedMode()
    {
        // Both switches must list the same mode strings. Any other value, including "POS Sales
        // Checkout", falls to checkoutState and PosSalesCheckoutView.
        object state = pageState.SelectedMode switch
        {
            "POS Purchase Checkout" => purchaseCheckoutState,
            "Misc Income / Expense" => miscTransactionState,
            "Issue Quotation" => issueQuotationState,
            "Sales Checkout (Quotation)" => salesCheckoutQuotationState,
            "Cancel Sales" => cancelSalesState,
            "Cancel Purchase" => cancelPurchaseState,
            "Retrieve Hold Bill" => holdBillCheckoutState,
            "Accept Payment" => acceptPaymentState,
            "Refund to Customer" => refundToCustomerState,
            "Supplier Payment Settlements" => supplierSettlementState,
            "POS Service Transaction | Checkout" => transactionMasterState,
            "GSTR | E-Filing Wizard" => gstr1WizardState,
            "Upload Summary Reports to Server" => uploadDailySummaryState,
            _ => checkoutState
        };

        View view = pageState.SelectedMode switch
        {
            "POS Purchase Checkout" => GetView<PurchaseCheckoutView>(),
            "Misc Income / Expense" => GetView<MiscTransactionView>(),
            "Issue Quotation" => GetView<IssueQuotationView>(),
            "Sales Checkout (Quotation)" => GetView<SalesCheckoutQuotationView>(),
            "Cancel Sales" => GetView<CancelSalesView>(),
            "Cancel Purchase" => GetView<CancelPurchaseView>(),
            "Retrieve Hold Bill" => GetView<HoldBillCheckoutView>(),
            "Accept Payment" => GetView<CustomerPaymentView>(),
            "Refund to Customer" => GetView<CustomerPaymentView>(),
            "Supplier Payment Settlements" => GetView<SupplierSettlementView>(),
            "POS Service Transaction | Checkout" => GetView<TransactionMasterView>(),
            "GSTR | E-Filing Wizard" => GetView<Gstr1WizardView>(),
            "Upload Summary Reports to Server" => GetView<UploadDailySummaryView>(),
            _ => GetView<PosSalesCheckoutView>()
        };

        // Setting BindingContext here lets a shared cached view such as CustomerPaymentView serve
        // more than one state.
        view.BindingContext = state;

        if (view is CancelSalesView cancelSalesView)
        {
            cancelSalesView.BindingContext = cancelSalesState;
        }

        if (view is CancelPurchaseView cancelPurchaseView)
        {
            cancelPurchaseView.BindingContext = cancelPurchaseState;
        }

        // Assigning Content replaces the previously hosted view; that view stays in viewCache and
        // keeps its binding.
        ModeHost.Content = view;

        // Called only after the view is placed in ModeHost.
        if (view is PurchaseCheckoutView purchaseCheckoutView)
            purchaseCheckoutView.OnPageShown();
    }

    /// <summary>
    /// Called when the page is shown again. It only affects the hosted purchase view and the
    /// one-time load.
    /// </summary>
    public void OnPageShown()
    {
        if (ModeHost.Content is PurchaseCheckoutView purchaseCheckoutView)
            purchaseCheckoutView.OnPageShown();

        // Loaded may not come again (or at all) for this cached page, so showing it also starts the
        // first initialization; the flag in OnLoaded keeps it to once.
        OnLoaded(this, EventArgs.Empty);
    }

    /// <summary>
    /// For example, the first request for CancelSalesView resolves it from services and stores it;
    /// every later request returns that same instance, so view fields and handlers persist across
    /// mode switches.
    /// </summary>
    private T GetView<T>() where T : View
    {
        if (viewCache.TryGetValue(typeof(T), out var cached))
            return (T)cached;

        var view = services.GetRequiredService<T>();
        viewCache[typeof(T)] = view;
        return view;
    }

    /// <summary>
    /// GSTR and upload modes skip the task cache, so their LoadAsync runs on every call. Every
    /// other mode reuses its stored task, even one still running, so quick repeated switches share
    /// one initialization.
    /// </summary>
    private Task InitializeSelectedModeAsync()
    {
        if (string.Equals(pageState.SelectedMode, "GSTR | E-Filing Wizard", StringComparison.Ordinal))
            return gstr1WizardState.LoadAsync();

        if (string.Equals(pageState.SelectedMode, "Upload Summary Reports to Server", StringComparison.Ordinal))
            return uploadDailySummaryState.LoadAsync();

        if (modeInitializationTasks.TryGetValue(pageState.SelectedMode, out var existingTask) &&
            !existingTask.IsFaulted && !existingTask.IsCanceled)
            return existingTask;

        // Stored before it completes, so a second caller arriving during the await gets the same
        // task.
        var task = InitializeModeAsync(pageState.SelectedMode);
        modeInitializationTasks[pageState.SelectedMode] = task;
        return task;
    }

    private async Task InitializeAndRefreshSelectedModeAsync()
    {
        var mode = pageState.SelectedMode;
        // Captured before awaiting, since InitializeSelectedModeAsync adds the mode to the cache;
        // a first-time initialization already loads the catalog and a number, so only a revisit
        // needs the explicit refresh, which also gives an empty bill a fresh number in case
        // another mode has taken the one shown.
        bool alreadyInitialized = mode != "GSTR | E-Filing Wizard" &&
            mode != "Upload Summary Reports to Server" &&
            modeInitializationTasks.ContainsKey(mode);

        await InitializeSelectedModeAsync();

        // The refresh applies only when the hosted view's state derives from
        // BillingCheckoutStateBase; for other states the null-conditional skips it.
        if (alreadyInitialized)
        {
            (ModeHost.Content?.BindingContext as BillingCheckoutStateBase)?.RefreshFromSettings();
            RefreshInventoryForSelectedMode();
        }
    }

    private void RefreshInventoryForSelectedMode()
    {
        // Modes not listed here (cancel, payment, settlement, GSTR and upload) have no catalog to
        // reload. Only the exact "POS Sales Checkout" string refreshes checkoutState; there is no
        // default branch.
        switch (pageState.SelectedMode)
        {
            case "POS Purchase Checkout":
                purchaseCheckoutState.RefreshInventoryCatalog();
                // Runs after the catalog reload, the same order InitializeModeAsync uses on first
                // preparation.
                purchaseCheckoutState.ApplyPendingProductSelection();
                break;
            case "Misc Income / Expense":
                miscTransactionState.RefreshInventoryCatalog();
                break;
            case "Issue Quotation":
                issueQuotationState.RefreshInventoryCatalog();
                break;
            case "Sales Checkout (Quotation)":
                salesCheckoutQuotationState.RefreshInventoryCatalog();
                break;
            case "Retrieve Hold Bill":
                holdBillCheckoutState.RefreshInventoryCatalog();
                break;
            case "POS Service Transaction | Checkout":
                transactionMasterState.RefreshInventoryCatalog();
                break;
            case "POS Sales Checkout":
                checkoutState.RefreshInventoryCatalog();
                break;
        }
    }

    /// <summary>
    /// GSTR and upload modes never reach this method, because InitializeSelectedModeAsync returns
    /// earlier for them. The default branch covers "POS Sales Checkout" and any unrecognized mode,
    /// matching the fallback view in ShowSelectedMode.
    /// </summary>
    private async Task InitializeModeAsync(string mode)
    {
        switch (mode)
        {
            case "POS Purchase Checkout":
                await purchaseCheckoutState.EnsureReadyAsync();
                purchaseCheckoutState.ApplyPendingProductSelection();
                break;
            case "Misc Income / Expense":
                await miscTransactionState.InitializeAsync();
                break;
            case "Issue Quotation":
                await issueQuotationState.InitializeAsync();
                break;
            case "Sales Checkout (Quotation)":
                await salesCheckoutQuotationState.InitializeAsync();
                break;
            case "Cancel Sales":
                await cancelSalesState.InitializeAsync();
                break;
            case "Cancel Purchase":
                await cancelPurchaseState.InitializeAsync();
                break;
            case "Retrieve Hold Bill":
                await holdBillCheckoutState.InitializeAsync();
                break;
            case "Accept Payment":
                await acceptPaymentState.InitializeAsync();
                break;
            case "Refund to Customer":
                await refundToCustomerState.InitializeAsync();
                break;
            case "Supplier Payment Settlements":
                await supplierSettlementState.InitializeAsync();
                break;
            case "POS Service Transaction | Checkout":
                await transactionMasterState.InitializeAsync();
                break;
            default:
                await checkoutState.EnsureBillingReadyAsync();
                // The pending customer is applied after billing is ready, the same order the
                // RouteChanged handler relies on.
                checkoutState.ApplyPendingCustomerSelection();
                break;
        }
    }

    /// <summary>
    /// A pending mode takes precedence and ends the method, so any pending search stays for a later
    /// call. A pending mode not found in Modes is still taken from AppState and dropped, and the
    /// method goes on to the search. The search's mode is used as given.
    /// </summary>
    private async Task ApplyPendingBillingSearchAsync()
    {
        if (appState.TryTakePendingBillingMode(out var pendingMode) &&
            pageState.Modes.Contains(pendingMode))
        {
            // Assigning SelectedMode may also raise the PropertyChanged handler. The explicit
            // calls make sure the view is shown and prepared either way, and for cached modes both
            // paths await the same stored task.
            pageState.SelectedMode = pendingMode;
            ShowSelectedMode();
            await InitializeAndRefreshSelectedModeAsync();
            return;
        }

        if (!appState.TryTakePendingBillingSearch(out var mode, out var id))
            return;

        pageState.SelectedMode = mode;
        ShowSelectedMode();
        await InitializeAndRefreshSelectedModeAsync();

        // The record is loaded only after the mode is prepared, so it lands in an initialized
        // state. For modes not listed below, the id is ignored.
        if (mode == "Cancel Sales")
        {
            cancelSalesState.LoadInvoiceFromSearch(id);
        }
        else if (mode == "Cancel Purchase")
        {
            cancelPurchaseState.LoadPurchaseFromSearch(id);
        }
        else if (mode == "Retrieve Hold Bill")
        {
            holdBillCheckoutState.LoadHoldBillFromSearch(id);
        }
        else if (mode == "Sales Checkout (Quotation)")
        {
            salesCheckoutQuotationState.LoadQuotationFromSearch(id);
        }
        else if (mode == "POS Service Transaction | Checkout")
        {
            transactionMasterState.LoadTransactionFromSearch(id);
        }
    }

    private void ApplyPendingCustomerToActiveMode()
    {
        // Only three modes take the customer into their own state. In every other mode, including
        // Cancel Sales, the customer goes to checkoutState even though another view is showing.
        switch (pageState.SelectedMode)
        {
            case "Issue Quotation":
                issueQuotationState.ApplyPendingCustomerSelection();
                break;
            case "Sales Checkout (Quotation)":
                salesCheckoutQuotationState.ApplyPendingCustomerSelection();
                break;
            case "Retrieve Hold Bill":
                holdBillCheckoutState.ApplyPendingCustomerSelection();
                break;
            default:
                checkoutState.ApplyPendingCustomerSelection();
                break;
        }
    }
}
