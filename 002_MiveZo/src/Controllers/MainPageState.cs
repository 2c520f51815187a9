/*
 * Holds the state of the main page shell: the gates, the top search bar, the bottom navigation,
 * the sidebar toggles and the in-app browser. Gate properties are read straight from AppState, and
 * a PropertyChanged relay re-raises them here. Route changes refresh the nav highlights and switch
 * the search box between item search and web-address entry, saving and restoring the typed text.
 * Every address is normalized by TryNormalizeWebAddress. When the app is unlocked, pages open on
 * the HelpTopics route. While it is locked they open in an overlay. In both cases
 * HelpTopicsUrlRequested tells the view which page to load.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MiveZo.Controls;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class MainPageState : NotifyBase
{
    private readonly INavigationService navigation;
    private readonly IGlobalSearchService globalSearch;
    private readonly AppState appState;

    private bool showHamburger;
    private bool useOverlayDrawer;
    private bool showingHelpTopicsSearch;
    private bool showInAppBrowserOverlay;
    private bool watchingForSiteAccountCompletion;
    private string? windowTitleBeforeBrowserOverlay;
    private string? pendingHelpTopicsNavigationUrl;
    /// <summary>
    /// The address currently shown in the help view. It starts at the default help page and is
    /// replaced by every accepted address.
    /// </summary>
    private string helpTopicsUrl = "https://help.vendor-site.example/lite-help-topics.aspx";
    private string inAppBrowserAddress = "";

    /// <summary>
    /// Raised with a normalized absolute http or https address whenever the help view or the
    /// overlay should load a page.
    /// </summary>
    public event EventHandler<string>? HelpTopicsUrlRequested;
    /// <summary>
    /// The search text the user had before entering HelpTopics, put back when the route leaves
    /// HelpTopics.
    /// </summary>
    private string searchTextBeforeHelpTopics = "";

    public MainPageState(
        AppState appState,
        MainState main,
        INavigationService navigation,
        IGlobalSearchService globalSearch)
    {
        // AppState and the private appState field hold the same object.
        AppState = appState;
        this.appState = appState;
        Main = main;
        this.navigation = navigation;
        this.globalSearch = globalSearch;

        HamburgerCommand = new Command(OnHamburger);
        LogoCommand = new Command(NavigateToDefault);
        CloseOverlayCommand = new Command(() => Main.IsSidebarOverlayOpen = false);
        CloseInAppBrowserOverlayCommand = new Command(CloseInAppBrowserOverlay);
        NavigateInAppBrowserAddressCommand = new Command(NavigateFromAddressBar);
        OpenAboutFromBrowserCommand = new Command(OpenAboutFromBrowser);
        GlobalSearchCommand = new Command(async () => await RunGlobalSearchAsync());
        // The Profile and TaxMode commands do nothing while the app is locked. TaxMode sets the
        // pending flag before navigating, so the flag is already in place when Settings opens.
        ProfileCommand = new Command(() =>
        {
            if (!AppState.IsAppUnlocked)
            {
                return;
            }

            navigation.NavigateTo("Profile", clearHistory: true);
        });
        TaxModeCommand = new Command(() =>
        {
            if (!AppState.IsAppUnlocked)
            {
                return;
            }

            appState.SetPendingOpenTaxSettings();
            navigation.NavigateTo("Settings", clearHistory: true);
        });

        // Five bottom items. The first four navigate. "More" has a null route and opens the
        // sidebar overlay instead.
        BottomNavItems = new ObservableCollection<MobileBottomNavItem>
        {
            new MobileBottomNavItem(
                navigation,
                "Dashboard",
                "Home",
                MobileBottomNavIcons.Home,
                new Command(() => NavigateFromBottomNav("Dashboard"))),
            new MobileBottomNavItem(
                navigation,
                "Billing",
                "Billing",
                MobileBottomNavIcons.Billing,
                new Command(() => NavigateFromBottomNav("Billing"))),
            new MobileBottomNavItem(
                navigation,
                "Inventory",
                "Inventory",
                MobileBottomNavIcons.Inventory,
                new Command(() => NavigateFromBottomNav("Inventory"))),
            new MobileBottomNavItem(
                navigation,
                "Reports",
                "Reports",
                MobileBottomNavIcons.Reports,
                new Command(() => NavigateFromBottomNav("Reports"))),
            new MobileBottomNavItem(
                navigation,
                null,
                "More",
                MobileBottomNavIcons.More,
                new Command(OpenMoreMenu))
        };

        navigation.RouteChanged += (_, _) =>
        {
            foreach (var item in BottomNavItems)
            {
                item.NotifyIsActiveChanged();
            }
        };

        AppThemePreferences.ThemeChanged += (_, _) =>
        {
            foreach (var item in BottomNavItems)
            {
                item.NotifyThemeChanged();
            }
        };

        // The gate properties here are pass-throughs, so they are re-raised whenever any AppState
        // property that affects the gates changes. Without this, bindings on this object would go
        // stale.
        appState.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppState.RequiresLogin)
                or nameof(AppState.IsAppUnlocked)
                or nameof(AppState.ShowLoginGate)
                or nameof(AppState.BypassLogin)
                or nameof(AppState.IsAuthenticated)
                or nameof(AppState.ShowLicenseGate)
                or nameof(AppState.IsLicenseValid)
                or nameof(AppState.NeedsShopSetup)
                or nameof(AppState.ShowSetupWizardGate)
                or nameof(AppState.ShowSetupWizardOverlay))
            {
                OnPropertyChanged(nameof(ShowLoginGate));
                OnPropertyChanged(nameof(ShowLicenseGate));
                OnPropertyChanged(nameof(ShowSetupWizardGate));
                OnPropertyChanged(nameof(ShowSetupWizardOverlay));
                OnPropertyChanged(nameof(IsAppUnlocked));
            }
        };

        // On entering HelpTopics, the search text is saved only if help mode was not already
        // active, so a repeat visit does not overwrite the saved text with an address. The pending
        // address, or the default page, is applied once and then cleared. Leaving help mode
        // restores the saved text.
        navigation.RouteChanged += (_, route) =>
        {
            var isHelpTopics = string.Equals(route, "HelpTopics", StringComparison.OrdinalIgnoreCase);
            if (isHelpTopics)
            {
                if (!showingHelpTopicsSearch)
                {
                    searchTextBeforeHelpTopics = AppState.GlobalSearchText;
                }

                var url = pendingHelpTopicsNavigationUrl ?? "https://help.vendor-site.example/lite-help-topics.aspx";
                pendingHelpTopicsNavigationUrl = null;
                ApplyHelpTopicsNavigation(url);
            }
            else if (showingHelpTopicsSearch)
            {
                AppState.GlobalSearchText = searchTextBeforeHelpTopics;
            }

            // The flag is updated after the branches above, so they see the state of the previous
            // route.
            showingHelpTopicsSearch = isHelpTopics;
            OnPropertyChanged(nameof(IsHelpTopicsSearch));
            OnPropertyChanged(nameof(SearchPlaceholder));
            OnPropertyChanged(nameof(SearchReturnType));
            OnPropertyChanged(nameof(ShowTopBarSearch));
        };
    }

    public AppState AppState { get; }
    public MainState Main { get; }
    public ObservableCollection<MobileBottomNavItem> BottomNavItems { get; }
    public ICommand HamburgerCommand { get; }
    public ICommand LogoCommand { get; }
    public ICommand CloseOverlayCommand { get; }
    public ICommand CloseInAppBrowserOverlayCommand { get; }
    public ICommand NavigateInAppBrowserAddressCommand { get; }
    public ICommand OpenAboutFromBrowserCommand { get; }
    public ICommand GlobalSearchCommand { get; }
    public ICommand ProfileCommand { get; }
    public ICommand TaxModeCommand { get; }

    public bool ShowLicenseGate => appState.ShowLicenseGate;

    public bool ShowSetupWizardGate => appState.ShowSetupWizardGate;

    public bool ShowSetupWizardOverlay => appState.ShowSetupWizardOverlay;

    public bool ShowLoginGate => appState.ShowLoginGate;

    public bool IsAppUnlocked => appState.IsAppUnlocked;
    public bool IsHelpTopicsSearch =>
        string.Equals(navigation.CurrentRoute, "HelpTopics", StringComparison.OrdinalIgnoreCase);

    public string SearchPlaceholder =>
        IsHelpTopicsSearch ? "Enter a web address" : "Search item / customer / invoice";

    public ReturnType SearchReturnType =>
        IsHelpTopicsSearch ? ReturnType.Go : ReturnType.Search;

    /// <summary>
    /// The top search bar is hidden on the About and BuyRenew routes.
    /// </summary>
    public bool ShowTopBarSearch =>
        !string.Equals(navigation.CurrentRoute, "About", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(navigation.CurrentRoute, "BuyRenew", StringComparison.OrdinalIgnoreCase);
    public string CurrentHelpTopicsUrl => helpTopicsUrl;

    public string InAppBrowserAddress
    {
        get => inAppBrowserAddress;
        // Null is stored as an empty string.
        set => Set(ref inAppBrowserAddress, value ?? "");
    }

    public bool WatchingForSiteAccountCompletion
    {
        get => watchingForSiteAccountCompletion;
        set => Set(ref watchingForSiteAccountCompletion, value);
    }

    public bool ShowInAppBrowserOverlay
    {
        get => showInAppBrowserOverlay;
        private set
        {
            // The window title is touched only when the overlay's visibility actually changes.
            if (!Set(ref showInAppBrowserOverlay, value))
            {
                return;
            }

            ApplyRegisterWindowTitle(value);
        }
    }

    public bool ShowHamburger
    {
        get => showHamburger;
        set => Set(ref showHamburger, value);
    }

    public bool UseOverlayDrawer
    {
        get => useOverlayDrawer;
        set => Set(ref useOverlayDrawer, value);
    }

    /// <summary>
    /// In drawer mode the hamburger toggles the overlay. Otherwise it toggles the docked sidebar
    /// between expanded and collapsed.
    /// </summary>
    private void OnHamburger()
    {
        if (!IsAppUnlocked)
        {
            return;
        }

        if (UseOverlayDrawer)
        {
            Main.IsSidebarOverlayOpen = !Main.IsSidebarOverlayOpen;
            return;
        }

        Main.IsSidebarExpanded = !Main.IsSidebarExpanded;
    }

    /// <summary>
    /// "More" opens the overlay only in drawer mode and only when the app is unlocked.
    /// </summary>
    private void OpenMoreMenu()
    {
        if (!IsAppUnlocked || !UseOverlayDrawer)
        {
            return;
        }

        Main.IsSidebarOverlayOpen = true;
    }

    private void NavigateFromBottomNav(string route)
    {
        if (!IsAppUnlocked)
        {
            return;
        }

        Main.IsSidebarOverlayOpen = false;
        navigation.NavigateTo(route);
    }

    public void NavigateToDefault()
    {
        if (!IsAppUnlocked)
        {
            return;
        }

        Main.IsSidebarOverlayOpen = false;
        navigation.NavigateTo("Dashboard", clearHistory: true);
    }

    /// <summary>
    /// In help mode the typed text is treated as an address. Invalid input is ignored and the text
    /// stays. A valid address replaces the text with its normalized form and is requested.
    /// Otherwise the global search runs, and the box is cleared afterwards on the captured UI
    /// context.
    /// </summary>
    private async Task RunGlobalSearchAsync()
    {
        if (!IsAppUnlocked)
        {
            return;
        }

        var text = AppState.GlobalSearchText;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (IsHelpTopicsSearch)
        {
            if (!TryNormalizeWebAddress(text, out var url))
            {
                return;
            }

            helpTopicsUrl = url;
            AppState.GlobalSearchText = url;
            HelpTopicsUrlRequested?.Invoke(this, url);
            return;
        }

        await globalSearch.SearchAsync(text).ConfigureAwait(true);
        AppState.GlobalSearchText = "";
    }

    /// <summary>
    /// Records the address the view reports it is on. It syncs the address bar, and the search box
    /// only in help mode. It does not raise HelpTopicsUrlRequested, so a reported page is not
    /// requested again.
    /// </summary>
    public void SetCurrentHelpTopicsUrl(string url)
    {
        if (!TryNormalizeWebAddress(url, out var normalizedUrl))
        {
            return;
        }

        helpTopicsUrl = normalizedUrl;
        InAppBrowserAddress = normalizedUrl;
        if (IsHelpTopicsSearch)
        {
            AppState.GlobalSearchText = normalizedUrl;
        }
    }

    /// <summary>
    /// Invalid addresses are dropped before any state changes. Sign-up, login or OAuth addresses
    /// turn on WatchingForSiteAccountCompletion. The rest of the method branches on whether the app
    /// is unlocked.
    /// </summary>
    public void OpenInAppBrowser(string url)
    {
        if (!TryNormalizeWebAddress(url, out var normalizedUrl))
        {
            return;
        }

        helpTopicsUrl = normalizedUrl;
        InAppBrowserAddress = normalizedUrl;
        if (IsSiteAccountAuthUrl(normalizedUrl))
        {
            WatchingForSiteAccountCompletion = true;
        }

        if (IsAppUnlocked)
        {
            // When unlocked, any open overlay is closed. The page loads at once if HelpTopics is
            // already showing. Otherwise it is queued as pending for the RouteChanged handler.
            CloseInAppBrowserOverlay();
            if (IsHelpTopicsSearch)
            {
                pendingHelpTopicsNavigationUrl = null;
                ApplyHelpTopicsNavigation(normalizedUrl);
            }
            else
            {
                // Must be set before NavigateTo, because the RouteChanged handler consumes it
                // during that call.
                pendingHelpTopicsNavigationUrl = normalizedUrl;
                navigation.NavigateTo("HelpTopics", clearHistory: true);
            }

            return;
        }

        // When locked, an open overlay just loads the new address. Otherwise the overlay is shown;
        // no event is raised, and helpTopicsUrl already holds the address.
        pendingHelpTopicsNavigationUrl = null;
        if (ShowInAppBrowserOverlay)
        {
            HelpTopicsUrlRequested?.Invoke(this, normalizedUrl);
            return;
        }

        ShowInAppBrowserOverlay = true;
    }

    /// <summary>
    /// Keeps helpTopicsUrl, the address bar and the search box on the same address, then asks the
    /// view to load it.
    /// </summary>
    private void ApplyHelpTopicsNavigation(string url)
    {
        helpTopicsUrl = url;
        InAppBrowserAddress = url;
        AppState.GlobalSearchText = url;
        HelpTopicsUrlRequested?.Invoke(this, url);
    }

    /// <summary>
    /// Closing also stops watching for account completion, so a later overlay starts without it.
    /// </summary>
    public void CloseInAppBrowserOverlay()
    {
        if (!ShowInAppBrowserOverlay)
        {
            return;
        }

        ShowInAppBrowserOverlay = false;
        WatchingForSiteAccountCompletion = false;
    }

    /// <summary>
    /// While locked this button opens the default help page in the overlay. Once unlocked it closes
    /// the overlay and goes to About.
    /// </summary>
    private void OpenAboutFromBrowser()
    {
        if (!AppState.IsAppUnlocked)
        {
            OpenInAppBrowser("https://help.vendor-site.example/lite-help-topics.aspx");
            return;
        }

        CloseInAppBrowserOverlay();
        navigation.NavigateTo("About", clearHistory: true);
    }

    /// <summary>
    /// An open overlay loads the normalized address in place. Otherwise the address is routed
    /// through OpenInAppBrowser, which picks the route or the overlay.
    /// </summary>
    private void NavigateFromAddressBar()
    {
        var address = InAppBrowserAddress?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(address))
        {
            return;
        }

        if (!TryNormalizeWebAddress(address, out var normalizedUrl))
        {
            return;
        }

        InAppBrowserAddress = normalizedUrl;
        helpTopicsUrl = normalizedUrl;
        if (ShowInAppBrowserOverlay)
        {
            HelpTopicsUrlRequested?.Invoke(this, normalizedUrl);
            return;
        }

        OpenInAppBrowser(normalizedUrl);
    }

    /// <summary>
    /// Runs on the main thread against the first window, if any. The ??= saves the title only once,
    /// so showing the overlay again does not save the overlay title. Hiding restores the saved
    /// title, or the default title when none was saved.
    /// </summary>
    private void ApplyRegisterWindowTitle(bool browserOverlayVisible)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var window = Application.Current?.Windows?.FirstOrDefault();
            if (window is null)
            {
                return;
            }

            if (browserOverlayVisible)
            {
                windowTitleBeforeBrowserOverlay ??= window.Title;
                window.Title = "Register with SelleVex + Site";
                return;
            }

            if (windowTitleBeforeBrowserOverlay is not null)
            {
                window.Title = windowTitleBeforeBrowserOverlay;
                windowTitleBeforeBrowserOverlay = null;
                return;
            }

            window.Title = "SelleVex + Lite";
        });
    }

    /// <summary>
    /// A case-insensitive substring match on the sign-up, login and OAuth-response paths, or on the
    /// Google accounts host.
    /// </summary>
    private static bool IsSiteAccountAuthUrl(string? url)
    {
        var normalized = url ?? "";
        return normalized.Contains("/signup.aspx", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("/login.aspx", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("/oauthresponse.aspx", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNormalizeWebAddress(string? input, out string url)
    {
        url = "";
        var address = input?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        if (!address.Contains("://", StringComparison.Ordinal))
        {
            address = "https://" + address;
        }

        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        url = uri.AbsoluteUri;
        return true;
    }
}
