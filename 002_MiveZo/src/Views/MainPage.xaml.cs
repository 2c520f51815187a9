/*
 * Hosts the app shell: a sidebar that is either a docked column with animated width (600 wide or
 * more) or a slide-in overlay drawer (narrower), a content host showing one cached view per route,
 * and separate hosts for the license, setup wizard, login and in-app browser overlays. On first
 * load it runs bootstrap once, then ApplyPostBootstrapUi reads the MainPageState flags to choose
 * which gate or route to show, and later changes to those flags re-run it through one dispatched
 * call. Route changes are ignored until the app is unlocked. Hardware back is resolved in priority
 * order from overlays down to navigation history, with a 300 ms debounce.
 */
using MiveZo.Controllers;
using MiveZo.Controls;
using MiveZo.Services;

namespace MiveZo.Views;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Docked column widths: ApplyResponsiveLayout picks the expanded width at 1024 or wider and
    /// the collapsed width between 600 and 1024.
    /// </summary>
    private const double SidebarExpanded = 240;
    private const double SidebarCollapsed = 72;
    /// <summary>
    /// The closed drawer sits fully off-screen at -280, and the open drawer pushes MainContent
    /// right by the same 280 so both move together.
    /// </summary>
    private const double DrawerClosedX = -280;
    private const double DrawerOpenX = 0;
    private const double DrawerWidthOverlay = 280;

    private readonly INavigationService navigation;
    private readonly IPluginService plugins;
    private readonly IServiceProvider services;
    private readonly MainPageState state;
    private readonly IAppBootstrapService bootstrap;
    /// <summary>
    /// Each route gets one view, created on its first visit and reused afterwards; keys are
    /// case-insensitive, so "billing" and "Billing" share one view.
    /// </summary>
    private readonly Dictionary<string, View> hostedPages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while ApplyPostBootstrapUi runs, so a nested call made during that run returns at once.
    /// </summary>
    private bool applyingBootstrapUi;
    /// <summary>
    /// Collapses several gate-flag changes in one dispatcher turn into a single
    /// ApplyPostBootstrapUi call.
    /// </summary>
    private bool bootstrapUiScheduled;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last back press that was handled, used for the
    /// debounce in HandleHardwareBack.
    /// </summary>
    private long lastHandledBackTicks;

    public MainPage(
        IServiceProvider services,
        INavigationService navigation,
        IPluginService plugins,
        MainPageState state,
        IAppBootstrapService bootstrap)
    {
        InitializeComponent();
        this.services = services;
        this.navigation = navigation;
        this.plugins = plugins;
        this.state = state;
        this.bootstrap = bootstrap;
        BindingContext = state;

        Loaded += OnShellLoaded;
        // Dispatched so the layout runs on a later main-thread turn after loading; SizeChanged
        // then reapplies it on every resize.
        Loaded += (_, __) => Dispatcher.Dispatch(ApplyResponsiveLayout);
        SizeChanged += (_, __) => ApplyResponsiveLayout();

        // Below 600 wide the column is 0 and the drawer is used, so expand or collapse changes are
        // not animated there.
        state.Main.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName != nameof(MainState.IsSidebarExpanded) || Width < 600)
                return;
            var target = state.Main.IsSidebarExpanded ? SidebarExpanded : SidebarCollapsed;
            await AnimateSidebarWidthAsync(target);
        };

        state.Main.PropertyChanged += async (_, e) =>
        {
            if (e.PropertyName != nameof(MainState.IsSidebarOverlayOpen))
                return;
            // Width 0 (not yet laid out) or docked mode snaps everything to the closed drawer
            // state with no animation.
            if (Width <= 0 || Width >= 600)
            {
                SidebarOverlay.IsVisible = false;
                SidebarScrim.Opacity = 0;
                SidebarDrawer.TranslationX = DrawerClosedX;
                MainContent.TranslationX = 0;
                return;
            }

            // The overlay is shown before the open animation so the slide is visible, and is
            // hidden only after the close animation finishes.
            if (state.Main.IsSidebarOverlayOpen)
            {
                SidebarOverlay.IsVisible = true;
                await AnimateDrawerAsync(open: true);
            }
            else
            {
                await AnimateDrawerAsync(open: false);
                SidebarOverlay.IsVisible = false;
            }
        };

        // Before unlock, routes are not shown here; ApplyPostBootstrapUi shows
        // navigation.CurrentRoute once the gates clear and PageHost is empty.
        navigation.RouteChanged += (_, route) =>
        {
            if (!state.IsAppUnlocked)
                return;
            state.Main.IsSidebarOverlayOpen = false;
            ShowRoute(route);
        };

        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainPageState.ShowLicenseGate)
                or nameof(MainPageState.ShowSetupWizardGate)
                or nameof(MainPageState.ShowSetupWizardOverlay)
                or nameof(MainPageState.ShowLoginGate)
                or nameof(MainPageState.IsAppUnlocked))
                ScheduleApplyPostBootstrapUi();

            if (e.PropertyName == nameof(MainPageState.ShowInAppBrowserOverlay))
                ApplyInAppBrowserOverlay();
        };

        // An empty PageHost is what ApplyPostBootstrapUi reads as "no route shown yet".
        PageHost.Content = null;
        plugins.LoadPlugins(PluginHost);
    }

    /// <summary>
    /// Examples: width 500 uses the drawer with column 0; width 800 docks at 72; width 1200 docks
    /// at 240. Each resize resets the expanded flag from width, overriding a manual toggle.
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        if (Width <= 0)
            return;

        state.ShowHamburger = true;
        state.UseOverlayDrawer = Width < 600;
        if (state.UseOverlayDrawer)
        {
            SidebarColumn.Width = 0;
            Sidebar.IsVisible = false;
            state.Main.IsSidebarOverlayOpen = false;
            // The expanded flag stays true in drawer mode; the handler above ignores it because
            // width is under 600.
            state.Main.IsSidebarExpanded = true;
            return;
        }

        Sidebar.IsVisible = true;
        SidebarOverlay.IsVisible = false;
        SidebarScrim.Opacity = 0;
        SidebarDrawer.TranslationX = DrawerClosedX;
        MainContent.TranslationX = 0;

        state.Main.IsSidebarExpanded = Width >= 1024;
        SidebarColumn.Width = state.Main.IsSidebarExpanded ? SidebarExpanded : SidebarCollapsed;
    }

    private void ScheduleApplyPostBootstrapUi()
    {
        if (bootstrapUiScheduled)
            return;

        bootstrapUiScheduled = true;
        Dispatcher.Dispatch(() =>
        {
            bootstrapUiScheduled = false;
            ApplyPostBootstrapUi();
        });
    }

    /// <summary>
    /// The wizard is resolved only when the overlay is requested and not already hosted.
    /// OnShownAsync's task is not awaited, so this returns before it completes.
    /// </summary>
    private void EnsureSetupWizardHost()
    {
        if (!state.ShowSetupWizardOverlay)
            return;

        if (SetupWizardHost.Content is SetupWizardPage)
            return;

        var page = services.GetService(typeof(SetupWizardPage)) as SetupWizardPage;
        SetupWizardHost.Content = page;
        page?.OnShownAsync();
    }

    /// <summary>
    /// Closing clears the content, so the help page is resolved again from the container the next
    /// time the overlay opens.
    /// </summary>
    private void ApplyInAppBrowserOverlay()
    {
        if (!state.ShowInAppBrowserOverlay)
        {
            BrowserOverlayContent.Content = null;
            return;
        }

        if (BrowserOverlayContent.Content is HelpTopicsPage)
            return;

        BrowserOverlayContent.Content = services.GetService(typeof(HelpTopicsPage)) as View;
    }

    /// <summary>
    /// Settings and Billing get OnPageShown on every display, cached reuse included.
    /// </summary>
    private void ShowRoute(string route)
    {
        var page = GetOrCreateHostedPage(route);
        PageHost.Content = page;

        if (page is SettingsPage settings)
            settings.OnPageShown();
        else if (page is BillingPage billing)
            billing.OnPageShown();
    }

    private View GetOrCreateHostedPage(string route)
    {
        if (hostedPages.TryGetValue(route, out var existing))
        {
            // A cached BuyRenewPage is put back into menu mode on every reuse, just as it was when
            // it was created.
            if (existing is BuyRenewPage bp)
                bp.PrepareMenuPage();
            return existing;
        }

        var created = CreateViewForRoute(route);
        hostedPages[route] = created;
        return created;
    }

    /// <summary>
    /// Unknown routes fall back to BillingPage and are still cached under their own key. A null or
    /// non-View result from the container becomes a placeholder label.
    /// </summary>
    private View CreateViewForRoute(string route)
    {
        View? page = route switch
        {
            "Dashboard" => services.GetService(typeof(DashboardPage)) as View,
            "Billing" => services.GetService(typeof(BillingPage)) as View,
            "Inventory" => services.GetService(typeof(InventoryPage)) as View,
            "Contacts" => services.GetService(typeof(ContactsPage)) as View,
            "Reports" => services.GetService(typeof(ReportsPage)) as View,
            "Settings" => services.GetService(typeof(SettingsPage)) as View,
            "Profile" => services.GetService(typeof(ProfilePage)) as View,
            "BuyRenew" => CreateBuyRenewMenuView(),
            "HelpTopics" => services.GetService(typeof(HelpTopicsPage)) as View,
            "About" => services.GetService(typeof(AboutPage)) as View,
            _ => services.GetService(typeof(BillingPage)) as View
        };

        if (page is not null)
            return page;

        return new ContentView { Content = new Label { Text = "View not available for route: " + route, Margin = new Thickness(16) } };
    }

    private View? CreateBuyRenewMenuView()
    {
        var page = services.GetService(typeof(BuyRenewPage)) as BuyRenewPage;
        page?.PrepareMenuPage();
        return page;
    }

    /// <summary>
    /// On a repeat load after bootstrap has finished, the UI is applied directly. Failures from
    /// InitializeAsync or starting the upload service are swallowed so the gates are still applied;
    /// if InitializeAsync throws, the upload service is not started.
    /// </summary>
    private async void OnShellLoaded(object? sender, EventArgs e)
    {
        if (bootstrap.IsInitialized)
        {
            ApplyPostBootstrapUi();
            return;
        }

        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            (services.GetService(typeof(IPeriodicSummaryUploadService)) as IPeriodicSummaryUploadService)?.Start();
        }
        catch
        {
        }

        // ConfigureAwait(false) may resume off the UI thread, so the UI update is marshalled back
        // to the main thread.
        await MainThread.InvokeOnMainThreadAsync(ApplyPostBootstrapUi);
    }

    /// <summary>
    /// Precedence is license gate, then setup wizard gate, then login gate, then routed content;
    /// each active gate clears the hosts beneath it and returns.
    /// </summary>
    private void ApplyPostBootstrapUi()
    {
        if (applyingBootstrapUi)
            return;

        applyingBootstrapUi = true;
        try
        {
            if (state.ShowLicenseGate)
            {
                if (LicenseHost.Content is not BuyRenewPage)
                {
                    var page = services.GetService(typeof(BuyRenewPage)) as BuyRenewPage;
                    page?.PrepareFirstLaunchGate();
                    LicenseHost.Content = page;
                }

                LoginHost.Content = null;
                PageHost.Content = null;
                return;
            }

            LicenseHost.Content = null;
            EnsureSetupWizardHost();

            if (state.ShowSetupWizardGate)
            {
                LoginHost.Content = null;
                PageHost.Content = null;
                return;
            }

            // The wizard overlay, unlike the wizard gate, can stay over the login or routed
            // content.
            if (!state.ShowSetupWizardOverlay)
                SetupWizardHost.Content = null;

            if (state.ShowLoginGate)
            {
                // ??= keeps an existing login view instead of resolving a new one.
                LoginHost.Content ??= services.GetService(typeof(LoginPage)) as View;
                PageHost.Content = null;
                return;
            }

            LoginHost.Content = null;

            if (PageHost.Content is null)
                ShowRoute(navigation.CurrentRoute);
        }
        finally
        {
            applyingBootstrapUi = false;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        if (HandleHardwareBack())
            return true;

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// A press within 300 ms of the last handled press is swallowed (true) without action. The
    /// timestamp updates only when a step handles the press. Returning false lets
    /// base.OnBackButtonPressed apply the platform default.
    /// </summary>
    public bool HandleHardwareBack()
    {
        var now = Environment.TickCount64;
        if (now - lastHandledBackTicks < 300)
            return true;

        if (state.ShowInAppBrowserOverlay)
        {
            // The browser's own history is tried first; the overlay closes only when nothing is
            // left to go back to.
            if (TryGoBackInHost(BrowserOverlayContent.Content))
            {
                lastHandledBackTicks = now;
                return true;
            }

            state.CloseInAppBrowserOverlay();
            lastHandledBackTicks = now;
            return true;
        }

        // Only a manually opened wizard overlay is dismissed by back; one shown for other reasons
        // stays.
        if (state.ShowSetupWizardOverlay && state.AppState.IsSetupWizardManuallyOpen)
        {
            state.AppState.DismissSetupWizardOverlay();
            SetupWizardHost.Content = null;
            lastHandledBackTicks = now;
            return true;
        }

        // While locked, the drawer, page and navigation steps are skipped and the platform default
        // runs.
        if (!state.IsAppUnlocked)
            return false;

        if (state.Main.IsSidebarOverlayOpen)
        {
            state.Main.IsSidebarOverlayOpen = false;
            lastHandledBackTicks = now;
            return true;
        }

        if (TryGoBackInHost(PageHost.Content))
        {
            lastHandledBackTicks = now;
            return true;
        }

        if (!navigation.TryGoBack())
            return false;

        lastHandledBackTicks = now;
        return true;
    }

    /// <summary>
    /// False for a null host or a view that does not implement IBackNavigable.
    /// </summary>
    private static bool TryGoBackInHost(View? host)
    {
        return host is IBackNavigable navigable && navigable.TryGoBack();
    }

    /// <summary>
    /// Steps every 16 ms for 160 ms; example: 72 to 240 gives delta 168, so at v = 0.5 the width is
    /// 156. Gaps under 1 are set directly. The task completes in the finished callback.
    /// </summary>
    private async Task AnimateSidebarWidthAsync(double targetWidth)
    {
        var start = SidebarColumn.Width.Value;
        var delta = targetWidth - start;
        if (Math.Abs(delta) < 1)
        {
            SidebarColumn.Width = targetWidth;
            return;
        }

        const uint duration = 160;
        var tcs = new TaskCompletionSource();
        this.Animate("SidebarWidth", (v) =>
        {
            SidebarColumn.Width = start + (delta * v);
        }, 16, duration, Easing.CubicInOut, (_, __) => tcs.TrySetResult(), null);

        await tcs.Task;
    }

    /// <summary>
    /// Same scheme as the sidebar width, applied to MainContent's horizontal offset.
    /// </summary>
    private async Task AnimateMainContentShiftAsync(double targetX)
    {
        var start = MainContent.TranslationX;
        var delta = targetX - start;
        if (Math.Abs(delta) < 1)
        {
            MainContent.TranslationX = targetX;
            return;
        }

        const uint duration = 160;
        var tcs = new TaskCompletionSource();
        this.Animate("MainContentShift", (v) =>
        {
            MainContent.TranslationX = start + (delta * v);
        }, 16, duration, Easing.CubicInOut, (_, __) => tcs.TrySetResult(), null);

        await tcs.Task;
    }

    /// <summary>
    /// Drawer, content and scrim animate in parallel. Opening moves the drawer from -280 to 0, the
    /// content from 0 to 280 and the scrim opacity from 0 to 1, over 120 ms on Android and 180 ms
    /// on other platforms.
    /// </summary>
    private async Task AnimateDrawerAsync(bool open)
    {
        var toDrawerX = open ? DrawerOpenX : DrawerClosedX;
        var toMainX = open ? DrawerWidthOverlay : 0;
        var toOpacity = open ? 1d : 0d;
        var duration = (uint)(DeviceInfo.Platform == DevicePlatform.Android ? 120 : 180);

        await Task.WhenAll(
            SidebarDrawer.TranslateTo(toDrawerX, 0, duration, Easing.CubicInOut),
            MainContent.TranslateTo(toMainX, 0, duration, Easing.CubicInOut),
            SidebarScrim.FadeTo(toOpacity, duration, Easing.CubicInOut));
    }
}
