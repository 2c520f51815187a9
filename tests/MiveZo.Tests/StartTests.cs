/*
 * Headless xUnit tests of the app's first run, covering its start, the licence gate, the setup
 * wizard, login, profile, navigation and the top bar. Each test starts a fresh AppSession, which
 * the using declaration disposes, and pulls its services and view states from it. Any property
 * change, command or control read goes to the UI thread through the private helpers. Commands
 * whose work finishes later are followed by Until, which waits on the state before the test
 * asserts. The tests check the view states, the database through Scalar, and named controls inside
 * the shell page.
 */
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using MiveZo.BLL.Suppliers;
using MiveZo.BLL.Users;
using MiveZo.Controllers;
using MiveZo.Controls;
using MiveZo.DS.Entities;
using MiveZo.Host;
using MiveZo.Services;
using MiveZo.Views;
using Xunit;

namespace MiveZo.Tests;

/// <summary>
/// The start, the licence gate, the setup wizard, login, profile, navigation and the top
/// bar, from the program's start (no licence is registered, so every test begins at the gate).
/// </summary>
public sealed class StartTests
{
    /// <summary>
    /// Executes the command with a null parameter on the UI thread. Where a command's work finishes
    /// after Execute returns, the tests follow the click with Until. Where they assert right after
    /// it, as with NextCommand or NavigateCommand, the effect is expected to be in place on return.
    /// </summary>
    private static void Click(ICommand command) => HeadlessHost.RunOnUi(() => command.Execute(null));

    private static void OnUi(Action action) => HeadlessHost.RunOnUi(action);

    /// <summary>
    /// Fails the test through Assert.True if the condition is still false after 20 seconds. Many
    /// waits also require a changed message or !IsBusy, so that a message left over from an earlier
    /// step is not taken as the result.
    /// </summary>
    private static void Until(Func<bool> condition) => Assert.True(HeadlessHost.WaitUntil(condition, TimeSpan.FromSeconds(20)));

    /// <summary>
    /// A direct cast, so a host page of any other type throws InvalidCastException; the
    /// null-forgiving operator only silences the compiler.
    /// </summary>
    private static MainPage Shell(AppSession app) => (MainPage)app.Host.Page!;

    /// <summary>
    /// FindByName searches the scope's name scope on the UI thread. Because T is a class, a name
    /// that is not found gives null rather than an exception, while a control of the wrong type
    /// throws on the cast.
    /// </summary>
    private static T Named<T>(Element scope, string name) where T : class =>
        HeadlessHost.RunOnUi(() => (T)scope.FindByName(name));

    [Fact]
    public async Task Start_copies_the_bundle_ensures_reference_tables_and_shows_the_licence_gate()
    {
        using var app = await AppSession.StartAsync();
        var state = app.Get<AppState>();

        // The bundled database and ini file must be present in the session's data directory after
        // start.
        Assert.True(File.Exists(Path.Combine(app.DataDirectory, "MiveZo.db")));
        Assert.True(File.Exists(Path.Combine(app.DataDirectory, "SMPPOS.ini")));
        // The version row's Reserved1 column carries the schema marker, and the state table must
        // hold rows, showing the reference data is in place.
        Assert.Contains("MiveZoLiteSchema=1", (string)app.Scalar("SELECT Reserved1 FROM SM_POS_VERSION_INFO_TB")!);
        Assert.True(Convert.ToInt32(app.Scalar("SELECT COUNT(*) FROM SM_POS_STATE_INFO_TB")) > 0);

        Assert.True(app.Get<IAppBootstrapService>().IsInitialized);
        Assert.True(state.IsDatabaseReady);
        Assert.Equal("GST", state.BillTaxModeLabel);
        // A fresh bundle has no shop saved and no licence, so setup is still needed and the gate
        // is shown.
        Assert.True(state.NeedsShopSetup);
        Assert.True(state.ShowLicenseGate);
        Assert.False(state.IsLicenseValid);
        Assert.False(state.IsAppUnlocked);
        Assert.Equal("Not registered", state.LicenseStatusText);

        var shell = Shell(app);
        var gate = Named<ContentView>(shell, "LicenseHost");
        // The gate's host shows BuyRenewPage while PageHost stays empty, so no route's page is
        // reachable yet.
        Assert.IsType<BuyRenewPage>(HeadlessHost.RunOnUi(() => gate.Content));
        Assert.Null(HeadlessHost.RunOnUi(() => Named<ContentView>(shell, "PageHost").Content));
        var buyRenew = app.Get<BuyRenewState>();
        Assert.True(buyRenew.IsFirstLaunchGate);
        Assert.Equal("Not registered", buyRenew.StatusMessage);
        // DescribeScreen is checked for the same status text that the view state reports.
        Assert.Contains("Not registered", app.Host.DescribeScreen());
    }

    [Fact]
    public async Task Licence_gate_trial_is_refused_without_the_server_a_file_is_refused_and_the_site_opens()
    {
        using var app = await AppSession.StartAsync();
        var buyRenew = app.Get<BuyRenewState>();
        var shell = app.Get<MainPageState>();

        // The gate opened the site's sign-up page in the in-app browser; Close leaves it.
        Assert.True(shell.ShowInAppBrowserOverlay);
        Assert.Contains("/Signup.aspx", shell.InAppBrowserAddress);
        Click(shell.CloseInAppBrowserOverlayCommand);
        Assert.False(shell.ShowInAppBrowserOverlay);
        Assert.Null(HeadlessHost.RunOnUi(() => Named<ContentView>(Shell(app), "BrowserOverlayContent").Content));

        // Trial mode needs both the site user ID and a name, as the last licence test shows, so
        // both are filled in to get past the entry check.
        OnUi(() =>
        {
            buyRenew.SelectedLicenseMode = "Trial";
            buyRenew.SiteUserId = "owner@shop.example";
            buyRenew.YourName = "Owner";
        });
        Click(buyRenew.ValidateCommand);
        // Waits until the status leaves its initial text, which marks the end of the attempt.
        Until(() => !buyRenew.IsBusy && buyRenew.StatusMessage != "Not registered");
        // With no licence server to answer, the trial check stops when the subscription ID cannot
        // be resolved.
        Assert.Equal("Unable to resolve product subscription ID from license service.", buyRenew.StatusMessage);
        Assert.True(buyRenew.StatusIsError);

        var licence = Path.Combine(app.DataDirectory, "shop.lic");
        // The file has licence XML elements but cannot be decoded, which exercises the file path's
        // refusal.
        File.WriteAllText(licence, "<License><licensetype>OneTime</licensetype><HardwareId>X</HardwareId><RegistrationKey>Y</RegistrationKey></License>");
        HeadlessHost.PickFile(licence);
        Click(buyRenew.LicenseFromFileCommand);
        // The previous error is still shown, so the wait requires the message to change away from
        // it.
        Until(() => !buyRenew.IsBusy && buyRenew.StatusMessage != "Unable to resolve product subscription ID from license service.");
        Assert.Equal("Unable to decode license file.", buyRenew.StatusMessage);

        // The site's pages open in the app's own browser, or, with that unticked, in the system's.
        Click(buyRenew.CreateAccountCommand);
        Until(() => shell.ShowInAppBrowserOverlay);
        Assert.Contains("/Signup.aspx", shell.InAppBrowserAddress);
        Click(shell.CloseInAppBrowserOverlayCommand);
        // With the in-app browser turned off, the address goes to the platform launcher, which the
        // headless host records in LaunchedUris.
        OnUi(() => buyRenew.LaunchOwnBrowser = false);
        Click(buyRenew.CreateAccountCommand);
        Until(() => HeadlessHost.LaunchedUris.Any(u => u.EndsWith("/UserInfo.aspx")));

        var state = app.Get<AppState>();
        Assert.True(state.ShowLicenseGate);
        Assert.False(state.IsLicenseValid);
        // Reloading from the store and evaluating again confirms that none of the refused attempts
        // left a valid licence behind.
        OnUi(() => app.Get<ILicenseService>().Reload());
        Assert.False(app.Get<ILicenseService>().Evaluate().IsValid);
    }

    [Fact]
    public async Task Setup_wizard_saves_the_shop_and_clears_the_setup_need_behind_the_gate()
    {
        using var app = await AppSession.StartAsync();
        var wizard = app.Get<SetupWizardState>();
        // Showing the page loads the wizard's settings; the login test calls InitializeAsync
        // directly instead.
        await app.RunOnUiAsync(() => app.Get<SetupWizardPage>().OnShownAsync());

        OnUi(() =>
        {
            wizard.Settings.ShopName = "Green Grocers";
            wizard.Settings.ShopAddress = "12 Market Road";
        });
        // Starting at step 0, StepCount - 1 clicks reach the last step. Each click validates the
        // current step, so the name and address are set first.
        for (var step = 0; step < SetupWizardState.StepCount - 1; step++)
            Click(wizard.NextCommand);
        Assert.True(wizard.IsLastStep);
        Click(wizard.FinishCommand);
        Until(() => !wizard.IsBusy && wizard.HasStatusMessage);

        Assert.Equal("Setup complete.", wizard.StatusMessage);
        Assert.False(app.Get<AppState>().NeedsShopSetup);
        // The wizard stores the shop name and address in the StudioName and StudioAddress columns.
        Assert.Equal("Green Grocers", app.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
        Assert.Equal("12 Market Road", app.Scalar("SELECT StudioAddress FROM SM_SETTINGS_TB"));
        // Finishing setup does not lift the licence gate.
        Assert.True(app.Get<AppState>().ShowLicenseGate);
    }

    [Fact]
    public async Task Admin_login_refuses_a_wrong_password_and_signs_in_with_the_right_one()
    {
        using var app = await AppSession.StartAsync();
        var wizard = app.Get<SetupWizardState>();
        await app.RunOnUiAsync(() => wizard.InitializeAsync());
        OnUi(() =>
        {
            wizard.Settings.ShopName = "Green Grocers";
            wizard.Settings.ShopAddress = "12 Market Road";
            // Turning BypassLogin off makes the saved settings require a login on the next start.
            wizard.Settings.BypassLogin = false;
        });
        for (var step = 0; step < SetupWizardState.StepCount - 1; step++)
            Click(wizard.NextCommand);
        Click(wizard.FinishCommand);
        Until(() => !wizard.IsBusy && wizard.HasStatusMessage);

        // The next start reads "login required" from the saved settings.
        var root = Directory.GetParent(app.DataDirectory)!.FullName;
        using var restarted = HeadlessHost.Start(new HostOptions { DataDirectory = root, Output = TextWriter.Null });
        // Bootstrap has to finish before RequiresLogin is read, because it is the bootstrap that
        // loads the saved settings.
        await HeadlessHost.RunOnUiAsync(() => restarted.GetRequiredService<IAppBootstrapService>().InitializeAsync());
        var state = restarted.GetRequiredService<AppState>();
        var login = restarted.GetRequiredService<LoginState>();
        var navigation = restarted.GetRequiredService<INavigationService>();
        Assert.True(state.RequiresLogin);

        // An empty password is refused before any check against the stored one.
        Click(login.LoginCommand);
        Until(() => !login.IsBusy);
        Assert.Equal("Enter the Admin password.", login.ErrorMessage);

        OnUi(() => login.Password = "wrong");
        Click(login.LoginCommand);
        Until(() => !login.IsBusy && login.ErrorMessage == "Incorrect password.");
        Assert.False(state.IsAuthenticated);

        // Moving to About before logging in shows that a successful login resets the route to
        // Dashboard and clears the back stack.
        OnUi(() => navigation.NavigateTo("About"));
        OnUi(() => login.Password = "admin");
        Click(login.LoginCommand);
        Until(() => state.IsAuthenticated);
        Assert.False(login.HasError);
        // The password field is cleared once the sign-in succeeds.
        Assert.Equal("", login.Password);
        Assert.Equal("Dashboard", navigation.CurrentRoute);
        Assert.False(navigation.CanGoBack);
    }

    [Fact]
    public async Task Profile_loads_when_shown_saves_the_full_name_and_changes_the_password()
    {
        using var app = await AppSession.StartAsync();
        var profile = app.Get<ProfileState>();

        // The page is placed in a standalone ContentView. Attaching it is what starts its load,
        // which the wait then observes through the status message.
        var host = new ContentView();
        OnUi(() => host.Content = app.Get<ProfilePage>());
        Until(() => profile.StatusMessage == "Profile loaded.");
        Assert.Equal("Admin", profile.UserId);

        OnUi(() => profile.UserName = "Shop Owner");
        Click(profile.SaveProfileCommand);
        Until(() => profile.StatusMessage == "Profile saved.");
        // The full name is saved to FullName in SM_MANAGE_USERS_TB, in the row for the Admin user.
        Assert.Equal("Shop Owner", app.Scalar("SELECT FullName FROM SM_MANAGE_USERS_TB WHERE UserName = 'Admin'"));

        OnUi(() =>
        {
            profile.CurrentPassword = "admin";
            profile.NewPassword = "till-42";
            profile.ConfirmPassword = "till-42";
        });
        Click(profile.ChangePasswordCommand);
        Until(() => profile.StatusMessage == "Password changed.");
        // ValidatePassword accepts only the new password afterwards; its out value is not needed
        // here.
        Assert.True(app.Get<UsersBLL>().ValidatePassword("Admin", "till-42", out _));
        Assert.False(app.Get<UsersBLL>().ValidatePassword("Admin", "admin", out _));
    }

    [Fact]
    public async Task Navigation_moves_the_route_marks_the_items_and_goes_back_while_the_gate_holds_the_pages()
    {
        using var app = await AppSession.StartAsync();
        var main = app.Get<MainState>();
        var shellState = app.Get<MainPageState>();
        var navigation = app.Get<INavigationService>();
        var shell = Shell(app);

        // Clicking a menu item's own command moves the shared route, and the assertions check that
        // the service and MainState agree on it.
        var inventory = main.MenuItems.Single(i => i.Route == "Inventory");
        Click(inventory.NavigateCommand);
        Assert.Equal("Inventory", navigation.CurrentRoute);
        Assert.Equal("Inventory", main.CurrentRoute);
        Assert.True(inventory.IsActive);
        Assert.False(main.MenuItems.Single(i => i.Route == "Dashboard").IsActive);
        // The bottom navigation items follow the same active route as the sidebar menu.
        Assert.True(shellState.BottomNavItems.Single(i => i.Route == "Inventory").IsActive);

        var sidebar = Named<Sidebar>(shell, "Sidebar");
        // The sidebar is bound to the same MenuItems collection instance, not to a copy.
        Assert.Same(main.MenuItems, HeadlessHost.RunOnUi(() => sidebar.ItemsSource));

        // Locked: the hamburger does nothing and no route's page is shown behind the gate.
        var expanded = main.IsSidebarExpanded;
        Click(shellState.HamburgerCommand);
        Assert.Equal(expanded, main.IsSidebarExpanded);
        Assert.Null(HeadlessHost.RunOnUi(() => Named<ContentView>(shell, "PageHost").Content));

        // Back first closes the browser overlay the gate opened; behind the gate back goes to the platform.
        Assert.True(HeadlessHost.RunOnUi(() => shell.HandleHardwareBack()));
        Assert.False(shellState.ShowInAppBrowserOverlay);
        // From Inventory, TryGoBack reports success, returns to Dashboard and marks its menu item
        // active again.
        Assert.True(OnUiResult(() => navigation.TryGoBack()));
        Assert.Equal("Dashboard", navigation.CurrentRoute);
        Assert.True(main.MenuItems.Single(i => i.Route == "Dashboard").IsActive);
    }

    [Fact]
    public async Task Top_bar_search_finds_a_supplier_dark_mode_switch_sets_the_theme_and_the_badge_shows_the_tax_mode()
    {
        using var app = await AppSession.StartAsync();
        var state = app.Get<AppState>();
        var suppliers = app.Get<SuppliersBLL>();
        // The error text is passed as the assertion message, so a failed save shows why it failed.
        Assert.True(suppliers.SaveSupplier(
            new SupplierRecord(suppliers.GenerateNextRegNo(), "Acme Wholesale", "1 Dock St", "5550101", "", 0, "", "Kerala"),
            true,
            out var error), error);

        // Searching for the supplier's name switches the route to Contacts and leaves the contact
        // type and query pending on AppState.
        await app.RunOnUiAsync(() => app.Get<IGlobalSearchService>().SearchAsync("Acme"));
        Assert.Equal("Contacts", app.Get<INavigationService>().CurrentRoute);
        Assert.True(state.TryTakePendingContactType(out var type));
        Assert.Equal("Suppliers", type);
        Assert.True(state.TryTakePendingSuppliersSearch(out var query));
        Assert.Equal("Acme", query);

        var topBar = Named<TopBar>(Shell(app), "TopBar");
        // The top bar's badge shows the same "GST" label that AppState reports for the tax mode.
        Assert.Equal("GST", HeadlessHost.RunOnUi(() => Named<Label>(topBar, "TaxModeBadgeValue").Text));

        var about = app.Get<MainState>().MenuItems.Single(i => i.Route == "About");
        // The About item is inactive here, so its title colour is captured to show that the theme
        // change recomputes it.
        var inactiveText = about.TitleTextColor;
        // The switch is the only Switch child of the DarkModeSwitchHost grid; Single throws if
        // there is not exactly one.
        var darkSwitch = HeadlessHost.RunOnUi(() =>
            ((Grid)topBar.FindByName("DarkModeSwitchHost")).Children.OfType<Switch>().Single());
        // Toggling the control itself, rather than the state, checks the whole path: the state
        // flag, the application theme and the stored preference.
        OnUi(() => darkSwitch.IsToggled = true);
        Assert.True(state.DarkModeEnabled);
        Assert.Equal(AppTheme.Dark, HeadlessHost.RunOnUi(() => Application.Current!.UserAppTheme));
        Assert.True(HeadlessHost.RunOnUi(() => Preferences.Default.Get("DarkModeEnabled", false)));
        Assert.NotEqual(inactiveText, about.TitleTextColor);
    }

    [Fact]
    public async Task Bootstrap_runs_once_for_all_its_callers()
    {
        using var app = await AppSession.StartAsync();
        var bootstrap = app.Get<IAppBootstrapService>();
        // Both calls must return the same task instance, so callers share one initialization
        // instead of running it again.
        Assert.Same(bootstrap.InitializeAsync(), bootstrap.InitializeAsync());
    }

    [Fact]
    public async Task Licence_entries_are_checked_before_anything_is_saved()
    {
        using var app = await AppSession.StartAsync();
        var buyRenew = app.Get<BuyRenewState>();

        OnUi(() =>
        {
            // OneTime mode checks the registration key against the registration name, and this key
            // fails that check.
            buyRenew.SelectedLicenseMode = "OneTime";
            buyRenew.RegistrationKey = "1234-5678";
        });
        Click(buyRenew.ValidateCommand);
        Until(() => !buyRenew.IsBusy);
        Assert.Equal("Invalid registration key for the given registration name.", buyRenew.StatusMessage);

        // A refused check reloads the page from the store and rebuilds the mode list under the
        // picker; the picked mode stays.
        Assert.Equal("OneTime", buyRenew.SelectedLicenseMode);
        // A blank key is refused by the required-field check before any key validation.
        OnUi(() => buyRenew.RegistrationKey = "");
        Click(buyRenew.ValidateCommand);
        Until(() => !buyRenew.IsBusy);
        Assert.Equal("Registration Name and Registration Key are required.", buyRenew.StatusMessage);

        OnUi(() =>
        {
            buyRenew.SelectedLicenseMode = "Trial";
            buyRenew.SiteUserId = "";
        });
        Click(buyRenew.ValidateCommand);
        Until(() => !buyRenew.IsBusy);
        Assert.Equal("Site User ID and Your Name are required.", buyRenew.StatusMessage);

        Assert.True(buyRenew.StatusIsError);
        Assert.True(app.Get<AppState>().ShowLicenseGate);
        // An empty effective mode shows that none of the three refused entries saved anything.
        Assert.Equal("", app.Get<ILicenseService>().Current.EffectiveMode);
    }

    [Fact]
    public async Task Setup_wizard_refuses_the_placeholder_name_and_a_blank_address()
    {
        using var app = await AppSession.StartAsync();
        var wizard = app.Get<SetupWizardState>();
        await app.RunOnUiAsync(() => wizard.InitializeAsync());

        // The placeholder name "Shop Name" is refused just as a blank name would be, and the
        // wizard stays on step 0.
        OnUi(() => wizard.Settings.ShopName = "Shop Name");
        Click(wizard.NextCommand);
        Assert.Equal("Enter your shop name.", wizard.StatusMessage);
        Assert.Equal(0, wizard.CurrentStep);

        OnUi(() =>
        {
            wizard.Settings.ShopName = "Green Grocers";
            // An address of only spaces counts as blank.
            wizard.Settings.ShopAddress = "   ";
        });
        Click(wizard.NextCommand);
        Assert.Equal("Enter your shop address.", wizard.StatusMessage);
        Assert.Equal(0, wizard.CurrentStep);

        Assert.True(app.Get<AppState>().NeedsShopSetup);
        // StudioName is still an empty string, so the refused steps wrote nothing.
        Assert.Equal("", app.Scalar("SELECT StudioName FROM SM_SETTINGS_TB"));
    }

    [Fact]
    public async Task Profile_password_change_needs_a_matching_confirmation_the_current_password_and_four_characters()
    {
        using var app = await AppSession.StartAsync();
        var profile = app.Get<ProfileState>();
        // The profile is loaded first, so the password checks run against the Admin user.
        await app.RunOnUiAsync(() => profile.LoadAsync());

        // Sets all three password fields together, runs the change and waits for the exact
        // expected message, then requires it to be flagged as an error.
        void Change(string current, string next, string confirm, string expected)
        {
            OnUi(() =>
            {
                profile.CurrentPassword = current;
                profile.NewPassword = next;
                profile.ConfirmPassword = confirm;
            });
            Click(profile.ChangePasswordCommand);
            Until(() => !profile.IsBusy && profile.StatusMessage == expected);
            Assert.True(profile.StatusIsError);
        }

        // Each case breaks one rule and keeps the others valid. The last uses "abc", which is
        // three characters, one short of the four-character minimum.
        Change("admin", "till-42", "till-43", "New password and confirmation do not match.");
        Change("nope", "till-42", "till-42", "Incorrect password.");
        Change("admin", "abc", "abc", "New password must be at least 4 characters.");
        // After all three refusals the original password still validates.
        Assert.True(app.Get<UsersBLL>().ValidatePassword("Admin", "admin", out _));
    }

    /// <summary>
    /// The value-returning form of OnUi, used where an assertion needs the result of a call made on
    /// the UI thread.
    /// </summary>
    private static T OnUiResult<T>(Func<T> func) => HeadlessHost.RunOnUi(func);
}
