/*
 * Hosts an in-app web view for help pages and watches it for the end of a site sign-in or payment
 * flow. Addresses come from the shared shell state, at construction and through its
 * HelpTopicsUrlRequested event while the view is loaded. A sign-in-like address turns on the
 * shared watch flag. After each finished navigation, and on a 1.2-second timer, the page reads the
 * document title and, failing that, scrapes the control-panel page for an email. The first result
 * found stops the timer and goes to the browser service, at most once until the next requested
 * address resets the capture flags.
 */
using Microsoft.Maui.Controls;
using MiveZo.Controllers;
using MiveZo.Services;
using System.Text.Json;

namespace MiveZo.Views;

public partial class HelpTopicsPage : ContentView, IBackNavigable
{
    /// <summary>
    /// Returns a JSON string with email and name, either possibly empty. The name comes from the
    /// contact panel, else the first line of a user widget. The email comes from a contact element,
    /// else an input whose id or name holds "email" and whose value has '@' past its first
    /// character, else the first email-like text in the body. If the name contains '@', the email
    /// is removed from it.
    /// </summary>
    const string ScrapeControlPanelProfileJs =
        "(function(){" +
        "function t(el){return el?(el.innerText||el.textContent||'').trim():'';}" +
        "var email='',name='';" +
        "var em=document.querySelector('#divContactInfo [id$=\"EmailId\"],[id$=\"EmailId\"]');" +
        "if(em)email=t(em);" +
        "var pn=document.querySelector('#divContactInfo .panel-title,#divContactInfo [id$=\"Name\"]');" +
        "if(pn)name=t(pn);" +
        "if(!name){var w=document.querySelector('.widget-user-username,[id$=\"widUserName\"],[id$=\"leftPanelUserName\"]');if(w)name=t(w).split('\\n')[0];}" +
        "if(!email){var inp=document.querySelectorAll('input');for(var i=0;i<inp.length;i++){var id=((inp[i].id||'')+' '+(inp[i].name||'')).toLowerCase();var v=(inp[i].value||'').trim();if(id.indexOf('email')>=0&&v.indexOf('@')>0){email=v;break;}}}" +
        "if(!email){var m=((document.body&&document.body.innerText)||'').match(/[A-Z0-9._%+-]+@[A-Z0-9.-]+\\.[A-Z]{2,}/i);if(m)email=m[0];}" +
        "if(name&&email&&name.indexOf('@')>=0)name=name.replace(email,'').trim();" +
        "return JSON.stringify({email:email||'',name:name||''});" +
        "})();";

    readonly MainPageState shellState;
    readonly IWebBrowserService webBrowser;
    /// <summary>
    /// Keeps Loaded and Unloaded from subscribing twice or unsubscribing when not subscribed.
    /// </summary>
    bool listeningForAddresses;
    /// <summary>
    /// Capture flags are set once a result has been handed on; they stop polling and block a second
    /// notification.
    /// </summary>
    bool accountFlowCaptured;
    bool paymentFlowCaptured;
    /// <summary>
    /// Null whenever no polling is running.
    /// </summary>
    IDispatcherTimer? titlePollTimer;

    public HelpTopicsPage(MainPageState shellState, IWebBrowserService webBrowser)
    {
        InitializeComponent();
        this.shellState = shellState;
        this.webBrowser = webBrowser;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Navigation starts before Loaded; OnLoaded navigates to the stored address again unless
        // the overlay flag is set.
        NavigateTo(shellState.CurrentHelpTopicsUrl);
    }

    void OnLoaded(object? sender, EventArgs e)
    {
        if (!listeningForAddresses)
        {
            shellState.HelpTopicsUrlRequested += OnHelpTopicsUrlRequested;
            listeningForAddresses = true;
        }
        if (!shellState.ShowInAppBrowserOverlay && !string.IsNullOrWhiteSpace(shellState.CurrentHelpTopicsUrl))
            NavigateTo(shellState.CurrentHelpTopicsUrl);
        StartTitlePolling();
    }

    void OnUnloaded(object? sender, EventArgs e)
    {
        StopTitlePolling();
        if (!listeningForAddresses) return;

        shellState.HelpTopicsUrlRequested -= OnHelpTopicsUrlRequested;
        listeningForAddresses = false;
    }

    /// <summary>
    /// Restarts polling, which an earlier capture may have stopped.
    /// </summary>
    void OnHelpTopicsUrlRequested(object? sender, string url)
    {
        accountFlowCaptured = false;
        paymentFlowCaptured = false;
        NavigateTo(url);
        StartTitlePolling();
    }

    public bool TryGoBack()
    {
        // Returning false lets the caller handle back navigation itself.
        if (!HelpBrowser.CanGoBack) return false;
        HelpBrowser.GoBack();
        return true;
    }

    void NavigateTo(string url)
    {
        accountFlowCaptured = false;
        paymentFlowCaptured = false;
        // Only ever sets the watch flag; it is cleared solely in CompleteAccountFlow.
        if (IsAuthEntryUrl(url))
            shellState.WatchingForSiteAccountCompletion = true;

        HelpBrowser.Source = url;
        shellState.InAppBrowserAddress = url;
        BrowserStatus.IsVisible = false;
    }

    void OnBrowserNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // Links the launcher opens outside the app are cancelled, so the web view stays on its
        // current page.
        if (ExternalUriLauncher.TryOpenExternalAppUrl(e.Url))
        {
            e.Cancel = true;
            BrowserStatus.IsVisible = false;
            return;
        }

        // A null URL keeps the previous address.
        shellState.InAppBrowserAddress = e.Url ?? shellState.InAppBrowserAddress;
        if (IsAuthEntryUrl(e.Url))
            shellState.WatchingForSiteAccountCompletion = true;

        ShowStatus("Loading...", false);
    }

    async void OnBrowserNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Url))
        {
            // Storing the address means a later OnLoaded reloads this page rather than the first
            // one.
            shellState.SetCurrentHelpTopicsUrl(e.Url);
            shellState.InAppBrowserAddress = e.Url;
            if (IsAuthEntryUrl(e.Url))
                shellState.WatchingForSiteAccountCompletion = true;
        }

        if (e.Result != WebNavigationResult.Success)
        {
            ShowStatus($"Unable to load this page ({e.Result}).", true);
            return;
        }

        // A control-panel address shows the sign-in message only while watching; an ecommerce
        // response address shows the license message; anything else hides the status.
        if (IsBuyerControlPanelUrl(e.Url) && shellState.WatchingForSiteAccountCompletion)
            ShowStatus("Signed in to SelleVex+ site — validating registration…", false);
        else if (IsEcommerceResponseUrl(e.Url))
            ShowStatus("Validating license...", false);
        else
            BrowserStatus.IsVisible = false;

        // Checks at once instead of waiting for the next tick; continuing on the captured context
        // keeps the UI updates on the UI thread.
        await PollAccountCompletionOnceAsync().ConfigureAwait(true);
    }

    void StartTitlePolling()
    {
        StopTitlePolling();
        titlePollTimer = Dispatcher.CreateTimer();
        titlePollTimer.Interval = TimeSpan.FromMilliseconds(1200);
        titlePollTimer.Tick += OnTitlePollTick;
        titlePollTimer.Start();
    }

    void StopTitlePolling()
    {
        if (titlePollTimer is null) return;
        titlePollTimer.Stop();
        titlePollTimer.Tick -= OnTitlePollTick;
        titlePollTimer = null;
    }

    void OnTitlePollTick(object? sender, EventArgs e)
    {
        if (accountFlowCaptured || paymentFlowCaptured)
        {
            StopTitlePolling();
            return;
        }

        // The task is discarded; PollAccountCompletionOnceAsync catches its own exceptions. Ticks
        // can overlap if a script call runs past 1200 ms, and the capture checks in the completion
        // methods keep that from notifying twice.
        _ = PollAccountCompletionOnceAsync();
    }

    async Task PollAccountCompletionOnceAsync()
    {
        if (accountFlowCaptured || paymentFlowCaptured) return;

        try
        {
            // The title is tried as a payment result first, so a title that parses as both is
            // treated as a payment.
            string? title = DecodeJsString(
                await HelpBrowser.EvaluateJavaScriptAsync("document.title").ConfigureAwait(true));

            if (WebBrowserPaymentResult.TryParse(title, out var payment))
            {
                CompletePaymentFlow(payment);
                return;
            }

            if (WebBrowserAccountResult.TryParse(title, out var signup))
            {
                CompleteAccountFlow(signup, $"{signup.Status} — activating trial…");
                return;
            }

            // Scraping runs only while watching and only when the current address is a buyer
            // control panel page.
            if (!shellState.WatchingForSiteAccountCompletion || !IsBuyerControlPanelUrl(shellState.InAppBrowserAddress))
                return;

            string? profileJson = DecodeJsString(
                await HelpBrowser.EvaluateJavaScriptAsync(ScrapeControlPanelProfileJs).ConfigureAwait(true));

            // A profile without a non-blank email is ignored, and the next tick tries again.
            if (string.IsNullOrWhiteSpace(profileJson)
                || !TryParseProfileJson(profileJson, out var email, out var name)
                || string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            var result = WebBrowserAccountResult.FromExistingSiteSession(email, name);
            CompleteAccountFlow(result, "Signed in to SelleVex+ site — validating registration…");
        }
        catch
        {
            // Page still loading or title/DOM not ready yet.
        }
    }

    void CompleteAccountFlow(WebBrowserAccountResult result, string statusMessage)
    {
        // Repeated calls after the first do nothing.
        if (accountFlowCaptured) return;

        accountFlowCaptured = true;
        // Clearing the watch flag stops control-panel scraping until an auth address sets it
        // again.
        shellState.WatchingForSiteAccountCompletion = false;
        StopTitlePolling();
        ShowStatus(statusMessage, false);
        webBrowser.NotifyAccountFlowCompleted(result);
    }

    void CompletePaymentFlow(WebBrowserPaymentResult result)
    {
        // An account result blocks a payment result, but not the reverse.
        if (paymentFlowCaptured || accountFlowCaptured) return;

        paymentFlowCaptured = true;
        StopTitlePolling();
        ShowValidatingLicenseStatus();
        webBrowser.NotifyPaymentFlowCompleted(result);
    }

    void ShowValidatingLicenseStatus()
    {
        // Skips rewriting a status that already shows this text, compared trimmed and ignoring
        // case.
        if (BrowserStatus.IsVisible
            && string.Equals(BrowserStatus.Text?.Trim(), "Validating license...", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ShowStatus("Validating license...", false);
    }

    static bool TryParseProfileJson(string json, out string email, out string name)
    {
        email = "";
        name = "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("email", out var em))
                email = em.GetString()?.Trim() ?? "";
            if (doc.RootElement.TryGetProperty("name", out var nm))
                name = nm.GetString()?.Trim() ?? "";
            // True only when the email is non-blank; the name may be empty. Malformed JSON returns
            // false with both outputs empty.
            return !string.IsNullOrWhiteSpace(email);
        }
        catch
        {
            return false;
        }
    }

    static bool IsSignupUrl(string? url) =>
        (url ?? "").Contains("/signup.aspx", StringComparison.OrdinalIgnoreCase);

    static bool IsLoginUrl(string? url) =>
        (url ?? "").Contains("/login.aspx", StringComparison.OrdinalIgnoreCase);

    static bool IsOAuthResponseUrl(string? url) =>
        (url ?? "").Contains("/oauthresponse.aspx", StringComparison.OrdinalIgnoreCase);

    static bool IsGoogleOAuthUrl(string? url) =>
        (url ?? "").Contains("accounts.google.com", StringComparison.OrdinalIgnoreCase);

    static bool IsAuthEntryUrl(string? url) =>
        IsSignupUrl(url) || IsLoginUrl(url) || IsOAuthResponseUrl(url) || IsGoogleOAuthUrl(url);

    static bool IsBuyerControlPanelUrl(string? url)
    {
        var u = url ?? "";
        return u.Contains("/wstbuyercp.aspx", StringComparison.OrdinalIgnoreCase)
               || u.Contains("/buyercp.aspx", StringComparison.OrdinalIgnoreCase);
    }

    static bool IsEcommerceResponseUrl(string? url) =>
        (url ?? "").Contains("/ecommerceresponsehandling.aspx", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Script results may arrive JSON-quoted: "\"a\\nb\"" deserializes to a, a newline, then b; if
    /// that fails, the surrounding quotes are just stripped. Blank input and the literals null and
    /// undefined give null.
    /// </summary>
    static string? DecodeJsString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "null" || raw == "undefined")
            return null;
        var s = raw.Trim();

        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
        {
            try
            {
                return JsonSerializer.Deserialize<string>(s);
            }
            catch
            {
                return s.Trim('"');
            }
        }

        return s;
    }

    void ShowStatus(string message, bool isError)
    {
        BrowserStatus.Text = message;
        // Errors use the red color; other messages use one of two grays, chosen by whether the app
        // theme is dark.
        BrowserStatus.TextColor = isError
            ? Color.FromArgb("#DC2626")
            : (Application.Current?.RequestedTheme == AppTheme.Dark
                ? Color.FromArgb("#D1D5DB")
                : Color.FromArgb("#4B5563"));
        BrowserStatus.IsVisible = true;
    }
}
