/*
 * View state for the license page, which offers Trial, OneTime and Subscription modes.
 * LoadFromStore reloads the stored license, fills the fields, picks a mode and hands the evaluated
 * check to AppState. The validate, file and browser-callback flows each set IsBusy, call
 * ILicenseService, reload from the store and post a status. On the first-launch gate a valid
 * result then leads to OnContinue. Browser events arrive without a caller waiting on them, so
 * their handlers move their UI work onto the main thread and clear IsBusy there.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

public sealed class BuyRenewState : NotifyBase
{
    private readonly ILicenseService license;
    private readonly AppState appState;
    private readonly INavigationService navigation;
    private readonly DashboardState dashboard;
    private readonly IWebBrowserService webBrowser;
    private bool statusIsError;
    private bool isBusy;
    /// <summary>
    /// Selects the gate title and warning, lets a successful validation or activation continue past
    /// the gate, and stops the post-payment and post-signup flows from navigating to BuyRenew.
    /// </summary>
    private bool isFirstLaunchGate;
    /// <summary>
    /// Lets PrepareFirstLaunchGate open the signup page by itself at most once for the life of this
    /// instance.
    /// </summary>
    private bool autoOpenedSignupForGate;
    private string selectedLicenseMode = "Trial";
    private string registrationName = "";
    private string registrationKey = "";
    private string siteUserId = "";
    private string yourName = "";
    private string statusMessage = "";
    /// <summary>
    /// Passed as the second argument of webBrowser.OpenAsync, and also decides between the signup
    /// and the create-account or login URLs.
    /// </summary>
    private bool launchOwnBrowser = true;

    /// <summary>
    /// Written only by LoadFromStore, which raises its change notice by hand.
    /// </summary>
    public string LicenseStatusText { get; private set; } = "";

    public BuyRenewState(
        ILicenseService license,
        AppState appState,
        INavigationService navigation,
        DashboardState dashboard,
        IWebBrowserService webBrowser)
    {
        this.license = license;
        this.appState = appState;
        this.navigation = navigation;
        this.dashboard = dashboard;
        this.webBrowser = webBrowser;

        LicenseModes = new ObservableCollection<string>();
        // An empty stored mode matches none of the three, so the list starts as Trial, OneTime,
        // Subscription.
        RebuildLicenseModes("");

        CreateAccountCommand = new Command(async () => await OpenCreateAccountOrLoginAsync());
        // Buy, validate and license-file commands are disabled while busy; the IsBusy setter asks
        // them to re-check. The other commands stay enabled.
        BuyRenewCommand = new Command(async () => await OpenBuyRenewAsync(), () => !IsBusy);
        ValidateCommand = new Command(async () => await ValidateOrRegisterAsync(), () => !IsBusy);
        LicenseFromFileCommand = new Command(async () => await LicenseFromFileAsync(), () => !IsBusy);
        HelpCommand = new Command(async () => await OpenUrlAsync(license.BuildHelpUrl()));
        OpenWebsiteCommand = new Command(async () => await OpenUrlAsync(WebsiteUrl));
        ReloadCommand = new Command(LoadFromStore);

        // Both handlers start async work and do not wait for it.
        webBrowser.AccountFlowCompleted += OnAccountFlowCompleted;
        webBrowser.PaymentFlowCompleted += OnPaymentFlowCompleted;
    }

    public ObservableCollection<string> LicenseModes { get; }

    public string SelectedLicenseMode
    {
        get => selectedLicenseMode;
        set
        {
            if (!Set(ref selectedLicenseMode, value))
            {
                return;
            }

            // Every property that depends on the mode is computed, so all of them are raised again
            // together.
            NotifyModeProperties();
            ((Command)BuyRenewCommand).ChangeCanExecute();
        }
    }

    public string RegistrationName
    {
        get => registrationName;
        set => Set(ref registrationName, value);
    }

    public string RegistrationKey
    {
        get => registrationKey;
        set => Set(ref registrationKey, value);
    }

    public string SiteUserId
    {
        get => siteUserId;
        set => Set(ref siteUserId, value);
    }

    public string YourName
    {
        get => yourName;
        set => Set(ref yourName, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    /// <summary>
    /// Computed, so SetStatus raises it after every status change.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            // The commands are only asked to re-check when the busy flag actually changes.
            if (!Set(ref isBusy, value))
            {
                return;
            }

            ((Command)BuyRenewCommand).ChangeCanExecute();
            ((Command)ValidateCommand).ChangeCanExecute();
            ((Command)LicenseFromFileCommand).ChangeCanExecute();
        }
    }

    public bool IsFirstLaunchGate
    {
        get => isFirstLaunchGate;
        set
        {
            if (!Set(ref isFirstLaunchGate, value))
            {
                return;
            }

            OnPropertyChanged(nameof(PageTitle));
        }
    }

    public bool LaunchOwnBrowser
    {
        get => launchOwnBrowser;
        set => Set(ref launchOwnBrowser, value);
    }

    /// <summary>
    /// The comparisons ignore case, so a mode of "trial" still counts as Trial.
    /// </summary>
    public bool IsTrialMode => string.Equals(SelectedLicenseMode, "Trial", StringComparison.OrdinalIgnoreCase);
    public bool IsOneTimeMode => string.Equals(SelectedLicenseMode, "OneTime", StringComparison.OrdinalIgnoreCase);
    public bool IsSubscriptionMode => string.Equals(SelectedLicenseMode, "Subscription", StringComparison.OrdinalIgnoreCase);
    public bool ShowSiteUserFields => IsTrialMode || IsSubscriptionMode;
    public bool ShowYourName => IsTrialMode;
    public bool ShowRegistrationKey => IsOneTimeMode;
    public bool ShowBuyRenewButton => !IsTrialMode;

    public string SiteUserIdLabel => IsTrialMode
        ? "Site Email ID / User ID:*"
        : "Site User ID / Email:*";

    public string CreateAccountButtonText => IsTrialMode ? "Create New Site Account" : "Login | Signup";
    public string CreateAccountButtonTextMobile => IsTrialMode ? "Create New..." : "Login";
    public string ValidateButtonText => IsTrialMode ? "Register & Activate Trial" : "Validate";
    public string ValidateButtonTextMobile => IsTrialMode ? "Register Trial" : "Validate";

    public string BuyRenewButtonText => "Buy | Renew";
    public string BuyRenewButtonTextMobile => "Buy / Renew";

    /// <summary>
    /// Depends on AppState, which this class does not watch, so LoadFromStore raises it and the
    /// Show properties that depend on it.
    /// </summary>
    public bool IsTrialActive => IsTrialMode && appState.IsLicenseValid;
    public bool ShowCreateAccountButton => !IsTrialActive;
    public bool ShowValidateButton => !IsTrialActive;
    public bool ShowHowToText => !IsTrialActive;

    public string HowToText
    {
        get
        {
            if (IsTrialMode)
            {
                return "Activate Trial Period : Enter Email and Name and Click Register & Activate Trial";
            }

            if (IsOneTimeMode)
            {
                return "How to Purchase License  ⇒  1. Login | Signup   2. Buy | Renew   3. Enter License and Validate";
            }

            return "How to Purchase License  ⇒  1. Login | Signup   2. Enter Email ID, Buy | Renew   3. Validate";
        }
    }

    public string GateWarningText
    {
        get
        {
            if (!IsTrialMode)
            {
                return "Trial or Subscription Period Expired. Please Buy | Renew...";
            }

            return "Activate Trial Period : Enter Email and Name and Click Register & Activate Trial";
        }
    }

    /// <summary>
    /// The warning appears only on the gate, and only while no trial is active.
    /// </summary>
    public bool ShowGateWarning => IsFirstLaunchGate && !IsTrialActive;

    public string PageTitle => IsFirstLaunchGate
        ? "Register SelleVex + Lite"
        : "Buy / Renew";

    public string WebsiteUrl => "https://mivezo.com";

    public ICommand CreateAccountCommand { get; }
    public ICommand BuyRenewCommand { get; }
    public ICommand ValidateCommand { get; }
    public ICommand LicenseFromFileCommand { get; }
    public ICommand HelpCommand { get; }
    public ICommand OpenWebsiteCommand { get; }
    public ICommand ReloadCommand { get; }

    /// <summary>
    /// Call order matters here. The gate flag is set before loading so that a validation triggered
    /// later can continue past the gate.
    /// </summary>
    public void PrepareFirstLaunchGate()
    {
        IsFirstLaunchGate = true;
        LoadFromStore();

        // Trial stays in the list only when no known mode is stored. So this forces Trial just for
        // an unregistered machine with no valid license.
        if (!appState.IsLicenseValid && LicenseModes.Contains("Trial"))
        {
            SelectedLicenseMode = "Trial";
        }

        // A machine with no stored mode gets the signup page opened for it once, without a click.
        if (!IsAlreadyRegisteredOrActivated() && !autoOpenedSignupForGate)
        {
            autoOpenedSignupForGate = true;
            // Queued for the main thread and not awaited; a failure to open shows up only as a
            // status message.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await webBrowser.OpenAsync(license.BuildSignupUrl(), true).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    SetStatus("Unable to open site account: " + ex.Message, true);
                }
            });
        }
    }

    /// <summary>
    /// Turns off the gate behaviour before reloading, so successes stay on this page.
    /// </summary>
    public void PrepareMenuPage()
    {
        IsFirstLaunchGate = false;
        LoadFromStore();
    }

    /// <summary>
    /// Reloads the license, evaluates it and copies the stored values into the fields. It then
    /// chooses a mode and pushes the check result into AppState.
    /// </summary>
    private void LoadFromStore()
    {
        license.Reload();
        var settings = license.Current;
        var check = license.Evaluate(settings);
        var storedMode = settings.EffectiveMode?.Trim() ?? "";

        // With no stored name, the registration name comes from HardwareIdHelper.
        registrationName = string.IsNullOrWhiteSpace(settings.RegistrationName)
            ? HardwareIdHelper.GetRegistrationName()
            : settings.RegistrationName;
        // The backing fields are set directly and the notice is raised every time, so the fields
        // refresh even when the value is equal.
        OnPropertyChanged(nameof(RegistrationName));

        registrationKey = settings.RegistrationKey ?? "";
        OnPropertyChanged(nameof(RegistrationKey));

        siteUserId = settings.CloudUserId ?? "";
        OnPropertyChanged(nameof(SiteUserId));

        yourName = settings.YourName ?? "";
        OnPropertyChanged(nameof(YourName));

        // Trial is dropped from the list whenever a known mode is already stored.
        RebuildLicenseModes(storedMode);

        // A stored Trial means Trial is no longer offered, so Subscription is shown next. For
        // example, a stored "trial" gives the list OneTime, Subscription, and Subscription is
        // selected.
        if (string.Equals(storedMode, "Trial", StringComparison.OrdinalIgnoreCase))
        {
            SelectedLicenseMode = LicenseModes.Contains("Subscription")
                ? "Subscription"
                : LicenseModes.FirstOrDefault() ?? "Subscription";
        }
        else if (!string.IsNullOrWhiteSpace(storedMode) && LicenseModes.Contains(storedMode))
        {
            // Contains is case-sensitive. A stored "onetime" drops Trial from the list but is not
            // selected here; it falls through to the next branch.
            SelectedLicenseMode = storedMode;
        }
        else if (string.IsNullOrWhiteSpace(SelectedLicenseMode) || !LicenseModes.Contains(SelectedLicenseMode))
        {
            // Keeps the current mode if it is still offered, and otherwise takes the first one in
            // the list.
            SelectedLicenseMode = LicenseModes.FirstOrDefault() ?? "Trial";
        }

        LicenseStatusText = check.StatusText;
        OnPropertyChanged(nameof(LicenseStatusText));

        OnPropertyChanged(nameof(IsTrialActive));
        OnPropertyChanged(nameof(ShowCreateAccountButton));
        OnPropertyChanged(nameof(ShowValidateButton));
        OnPropertyChanged(nameof(ShowHowToText));
        OnPropertyChanged(nameof(ShowGateWarning));
        OnPropertyChanged(nameof(HowToText));
        OnPropertyChanged(nameof(GateWarningText));

        // Shares the check result with the rest of the app; OnContinue and IsTrialActive later
        // read IsLicenseValid from AppState.
        appState.ApplyLicenseCheck(check);

        // An existing status, such as an operation result, is left in place; only an empty status
        // gets the check's text.
        if (!HasStatusMessage)
        {
            SetStatus(check.StatusText, !check.IsValid);
        }
    }

    /// <summary>
    /// Rebuilds the mode list. Trial is offered only while the stored mode is not one of Trial,
    /// OneTime or Subscription.
    /// </summary>
    private void RebuildLicenseModes(string storedMode)
    {
        var preserve = string.Equals(storedMode, "Trial", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(storedMode, "OneTime", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(storedMode, "Subscription", StringComparison.OrdinalIgnoreCase);

        // Clearing the list makes the bound Picker push null into SelectedLicenseMode, so the
        // picked mode is put back once the list is filled again.
        var keepMode = SelectedLicenseMode;
        LicenseModes.Clear();

        if (!preserve)
        {
            LicenseModes.Add("Trial");
        }

        LicenseModes.Add("OneTime");
        LicenseModes.Add("Subscription");
        // May put back "Trial" after Trial has been dropped from the list; LoadFromStore's mode
        // choice runs right after and replaces it.
        SelectedLicenseMode = keepMode;
    }

    private async Task OpenBuyRenewAsync()
    {
        var url = license.BuildBuyRenewUrl(SelectedLicenseMode, RegistrationName, SiteUserId);
        await OpenUrlAsync(url).ConfigureAwait(true);
    }

    /// <summary>
    /// Registers a trial, validates a one-time key, or validates a subscription, depending on the
    /// mode. The payment flow passes false so it does not leave the gate.
    /// </summary>
    private async Task ValidateOrRegisterAsync(bool continueAfterGateSuccess = true)
    {
        // Stops a second run while one is still in progress.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            LicenseOperationResult result;
            if (IsTrialMode)
            {
                result = await license
                    .RegisterTrialAsync(SiteUserId, YourName, RegistrationName)
                    .ConfigureAwait(true);
            }
            else if (IsOneTimeMode)
            {
                result = license.ValidateOneTime(RegistrationName, RegistrationKey);
            }
            else
            {
                result = await license.ValidateSubscriptionAsync(SiteUserId, RegistrationName).ConfigureAwait(true);
            }

            // The reload comes before the status and gate check so that AppState.IsLicenseValid
            // reflects the result. The status set just after then replaces the reload's text.
            LoadFromStore();
            SetStatus(result.Success ? FormatSuccess(result) : result.Message, !result.Success);

            if (continueAfterGateSuccess && result.Success && IsFirstLaunchGate && appState.IsLicenseValid)
            {
                OnContinue();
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
    /// The busy flag is set only after a file is picked, so a cancelled picker never disables the
    /// commands.
    /// </summary>
    private async Task LicenseFromFileAsync()
    {
        if (IsBusy)
        {
            return;
        }

        try
        {
            // WinUI filters by extension, while the other platforms filter by MIME type or type
            // identifier.
            var file = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Select License File (.lic)",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".lic" } },
                    { DevicePlatform.Android, new[] { "application/octet-stream", "text/plain" } },
                    { DevicePlatform.iOS, new[] { "public.data", "public.item" } },
                    { DevicePlatform.MacCatalyst, new[] { "lic", "public.data" } },
                })
            }).ConfigureAwait(true);

            // A null result means the user cancelled, so nothing else happens.
            if (file is null)
            {
                return;
            }

            IsBusy = true;
            string contents;
            // A picked file with a readable path is read from it, as the restore does; only the
            // platform builds have a stream behind OpenReadAsync.
            await using (var stream = File.Exists(file.FullPath) ? File.OpenRead(file.FullPath) : await file.OpenReadAsync().ConfigureAwait(true))
            using (var reader = new StreamReader(stream))
            {
                contents = await reader.ReadToEndAsync().ConfigureAwait(true);
            }

            if (string.IsNullOrWhiteSpace(contents))
            {
                SetStatus("Please Enter License File", true);
                return;
            }

            // Applying the file runs on a pool thread. ConfigureAwait(true) brings the reload and
            // status updates back to the calling context.
            var result = await Task.Run(() => license.ApplyLicenseFromFile(contents)).ConfigureAwait(true);
            LoadFromStore();
            SetStatus(result.Success ? FormatSuccess(result) : result.Message, !result.Success);

            // Unlike the validate command, this always continues past the gate on success.
            if (result.Success && IsFirstLaunchGate && appState.IsLicenseValid)
            {
                OnContinue();
            }
        }
        catch (Exception ex)
        {
            SetStatus("License From File failed: " + ex.Message, true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adds the days only for values from 1 to 1073741822 (int.MaxValue / 2 minus one). For
    /// example, 30 gives "… Days remaining: 30.", while 0 or a huge value leaves the message
    /// unchanged.
    /// </summary>
    private static string FormatSuccess(LicenseOperationResult result)
    {
        if (result.DaysRemaining > 0 && result.DaysRemaining < int.MaxValue / 2)
        {
            return $"{result.Message} Days remaining: {result.DaysRemaining}.";
        }

        return result.Message;
    }

    /// <summary>
    /// Continues past the license gate only when AppState holds a valid license. It asks the
    /// dashboard for the license banner and goes to the Dashboard only when no login is required.
    /// </summary>
    private void OnContinue()
    {
        if (!appState.IsLicenseValid)
        {
            SetStatus("Please register or validate a license before continuing.", true);
            return;
        }

        dashboard.RequestLicenseStatusBanner();

        if (!appState.RequiresLogin)
        {
            navigation.NavigateTo("Dashboard", false);
        }

        // The gate is dismissed even when navigation is left to a login step.
        appState.DismissLicenseGate();
    }

    /// <summary>
    /// Browser failures become an error status and are not thrown.
    /// </summary>
    private async Task OpenUrlAsync(string url)
    {
        try
        {
            await webBrowser.OpenAsync(url, LaunchOwnBrowser).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SetStatus("Unable to open browser: " + ex.Message, true);
        }
    }

    private void NotifyModeProperties()
    {
        OnPropertyChanged(nameof(IsTrialMode));
        OnPropertyChanged(nameof(IsOneTimeMode));
        OnPropertyChanged(nameof(IsSubscriptionMode));
        OnPropertyChanged(nameof(ShowSiteUserFields));
        OnPropertyChanged(nameof(ShowYourName));
        OnPropertyChanged(nameof(ShowRegistrationKey));
        OnPropertyChanged(nameof(ShowBuyRenewButton));
        OnPropertyChanged(nameof(SiteUserIdLabel));
        OnPropertyChanged(nameof(CreateAccountButtonText));
        OnPropertyChanged(nameof(CreateAccountButtonTextMobile));
        OnPropertyChanged(nameof(ValidateButtonText));
        OnPropertyChanged(nameof(ValidateButtonTextMobile));
        OnPropertyChanged(nameof(BuyRenewButtonText));
        OnPropertyChanged(nameof(BuyRenewButtonTextMobile));
        OnPropertyChanged(nameof(HowToText));
        OnPropertyChanged(nameof(GateWarningText));
        OnPropertyChanged(nameof(IsTrialActive));
        OnPropertyChanged(nameof(ShowCreateAccountButton));
        OnPropertyChanged(nameof(ShowValidateButton));
        OnPropertyChanged(nameof(ShowHowToText));
        OnPropertyChanged(nameof(ShowGateWarning));
        ((Command)BuyRenewCommand).ChangeCanExecute();
    }

    /// <summary>
    /// In Trial mode, using the own browser picks the signup URL, and otherwise the create-account
    /// URL. In the other modes, signup is used only when no mode is stored and the own browser is
    /// used; otherwise login is used.
    /// </summary>
    private async Task OpenCreateAccountOrLoginAsync()
    {
        if (IsTrialMode)
        {
            var createUrl = LaunchOwnBrowser
                ? license.BuildSignupUrl()
                : license.BuildCreateAccountUrl();
            await OpenUrlAsync(createUrl).ConfigureAwait(true);
            return;
        }

        var useSignup = !IsAlreadyRegisteredOrActivated() && LaunchOwnBrowser;
        var url = useSignup ? license.BuildSignupUrl() : license.BuildLoginUrl();
        await OpenUrlAsync(url).ConfigureAwait(true);
    }

    /// <summary>
    /// True when the stored mode, trimmed and compared ignoring case, is any of the three known
    /// modes.
    /// </summary>
    private bool IsAlreadyRegisteredOrActivated()
    {
        var storedMode = license.Current.EffectiveMode?.Trim() ?? "";
        return string.Equals(storedMode, "Trial", StringComparison.OrdinalIgnoreCase)
               || string.Equals(storedMode, "Subscription", StringComparison.OrdinalIgnoreCase)
               || string.Equals(storedMode, "OneTime", StringComparison.OrdinalIgnoreCase);
    }

    private void OnAccountFlowCompleted(object? sender, WebBrowserAccountResult result)
    {
        // The task is discarded, so errors not caught inside it are not seen here.
        _ = ActivateAfterSignupLoginAsync(result);
    }

    private void OnPaymentFlowCompleted(object? sender, WebBrowserPaymentResult result)
    {
        _ = CheckEMailAndRegistrationNameAndValidate(result);
    }

    /// <summary>
    /// Checks that the payment's user ID and registration name match this page, both trimmed and
    /// compared ignoring case. Only then does it validate, without leaving the gate. A mismatch
    /// posts an error and skips validation.
    /// </summary>
    public async Task CheckEMailAndRegistrationNameAndValidate(WebBrowserPaymentResult payment)
    {
        if (payment is null)
        {
            return;
        }

        var shouldValidate = false;

        // The comparison runs on the main thread because it reads bound properties and may set the
        // status.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var paymentEmail = (payment.UserId ?? "").Trim();
            var registrationNameMatches = string.Equals(
                (payment.RegistrationName ?? "").Trim(),
                (RegistrationName ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
            var emailMatches = string.Equals(
                paymentEmail,
                (SiteUserId ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);

            if (!registrationNameMatches || !emailMatches)
            {
                SetStatus("Payment successful, but the Email / User ID or Registration Name does not match this computer. Please verify the details and click Validate.", true);
                return;
            }

            shouldValidate = true;
        }).ConfigureAwait(false);

        if (shouldValidate)
        {
            // Runs on the main thread like the validate command. Passing false keeps the gate open
            // after a payment.
            await MainThread.InvokeOnMainThreadAsync(() => ValidateOrRegisterAsync(continueAfterGateSuccess: false)).ConfigureAwait(false);
        }

        // Runs whether or not validation happened, so the in-app browser always closes.
        await ShowBuyRenewAfterPaymentAsync().ConfigureAwait(false);
    }

    private async Task ShowBuyRenewAfterPaymentAsync()
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            webBrowser.CloseInAppBrowser();
            if (!IsFirstLaunchGate)
            {
                navigation.NavigateTo("BuyRenew", true);
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles a completed signup or login. It fills the email and name, forces Trial when offered,
    /// then registers a trial with the returned email and name.
    /// </summary>
    private async Task ActivateAfterSignupLoginAsync(WebBrowserAccountResult result)
    {
        var email = result.Email;
        var name = result.Name;
        string registrationName = "";
        var runActivation = false;
        var isExistingSiteAccount = result.IsLoginSuccess;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            SiteUserId = email;
            if (!string.IsNullOrWhiteSpace(name))
            {
                YourName = name;
            }

            webBrowser.CloseInAppBrowser();

            if (!IsFirstLaunchGate)
            {
                navigation.NavigateTo("BuyRenew", true);
            }

            if (LicenseModes.Contains("Trial"))
            {
                SelectedLicenseMode = "Trial";
            }

            // The registration name is read on the main thread and used later by the call that
            // runs off it.
            registrationName = RegistrationName;
            SetStatus(isExistingSiteAccount
                    ? "Please wait — validating existing registration for this computer..."
                    : "Please wait — activating your trial license...",
                false);

            // When another operation is running, the wait message stays but no activation is
            // started.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            runActivation = true;
        }).ConfigureAwait(false);

        if (!runActivation)
        {
            return;
        }

        LicenseOperationResult activation;
        try
        {
            // ConfigureAwait(false) means the code after this may run off the UI thread, so every
            // UI change below is sent back to the main thread.
            activation = await license
                .RegisterTrialAsync(email, name, registrationName)
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                LoadFromStore();
                if (!activation.Success)
                {
                    var msg = string.IsNullOrWhiteSpace(activation.Message)
                        ? "Registration validation failed."
                        : activation.Message;
                    // "Already registered" with zero or fewer days left is shown as an expiry
                    // message.
                    if (string.Equals(activation.Message, "Already registered", StringComparison.OrdinalIgnoreCase)
                        && activation.DaysRemaining <= 0)
                    {
                        msg = "This computer is already registered but the trial/subscription has expired. "
                              + "Please Buy | Renew and Validate.";
                    }

                    SetStatus(msg, true);
                    return;
                }

                // When the server returns a different registered email, it takes the place of the
                // one the browser supplied.
                if (!string.IsNullOrWhiteSpace(activation.RegisteredEmail)
                    && !string.Equals(activation.RegisteredEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    SiteUserId = activation.RegisteredEmail;
                    SetStatus(
                        "Site is already registered with another email for this Registration Name. "
                        + "Using the registered email. Contact support via the website if it needs to change.\n"
                        + FormatActivationSuccess(activation, isExistingSiteAccount),
                        false);
                }
                else
                {
                    SetStatus(
                        FormatActivationSuccess(activation, isExistingSiteAccount),
                        false);
                }

                if (IsFirstLaunchGate && appState.IsLicenseValid)
                {
                    OnContinue();
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                SetStatus("Registration validation failed: " + ex.Message, true);
            }).ConfigureAwait(false);
        }
        finally
        {
            // Cleared on the main thread because the setter makes the commands re-check whether
            // they can run.
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Chooses one of four messages, depending on whether the result says "Already registered" and
    /// whether the account already existed. It then adds the days under the same range rule as
    /// FormatSuccess.
    /// </summary>
    private static string FormatActivationSuccess(LicenseOperationResult result, bool existingSiteAccount)
    {
        var baseMessage = string.Equals(result.Message, "Already registered", StringComparison.OrdinalIgnoreCase)
            ? existingSiteAccount
                ? "Existing site account validated. You have already registered on this computer."
                : "Trial Activation Successful (already registered)."
            : existingSiteAccount
                ? "Existing site account validated. Trial license activated on this computer."
                : "Trial Activation Successful.";
        if (result.DaysRemaining > 0 && result.DaysRemaining < int.MaxValue / 2)
        {
            return $"{baseMessage} Days remaining: {result.DaysRemaining}.";
        }

        return baseMessage;
    }

    /// <summary>
    /// HasStatusMessage is raised here because it is computed from StatusMessage.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
