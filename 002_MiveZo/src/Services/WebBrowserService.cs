/*
 * Opens web pages either in the app's own browser overlay, through MainPageState, or in the system
 * browser. It also turns page titles passed to NotifyDocumentTitle into account or payment
 * completion events. The two Notify methods drop incomplete results before raising their events.
 */
using MiveZo.Controllers;

namespace MiveZo.Services;

public sealed class WebBrowserService : IWebBrowserService
{
    private readonly MainPageState shell;

    public WebBrowserService(MainPageState shell)
    {
        this.shell = shell;
    }

    public event EventHandler<WebBrowserAccountResult>? AccountFlowCompleted;

    public event EventHandler<WebBrowserPaymentResult>? PaymentFlowCompleted;

    /// <summary>
    /// Throws ArgumentException for input that does not normalize to an http or https address.
    /// ConfigureAwait(true) keeps the continuation on the captured context.
    /// </summary>
    public async Task OpenAsync(string url, bool useInAppBrowser = true)
    {
        if (!TryNormalizeWebAddress(url, out var normalized))
        {
            throw new ArgumentException("A valid http(s) URL is required.", nameof(url));
        }

        if (useInAppBrowser)
        {
            shell.OpenInAppBrowser(normalized);
            return;
        }

        await Launcher.Default.OpenAsync(new Uri(normalized)).ConfigureAwait(true);
    }

    public void CloseInAppBrowser() => shell.CloseInAppBrowserOverlay();

    /// <summary>
    /// Payment parsing is tried first, so a title that satisfies both parsers raises only the
    /// payment event. Titles matching neither are ignored.
    /// </summary>
    public void NotifyDocumentTitle(string? pageTitle)
    {
        if (WebBrowserPaymentResult.TryParse(pageTitle, out var payment))
        {
            NotifyPaymentFlowCompleted(payment);
            return;
        }

        if (!WebBrowserAccountResult.TryParse(pageTitle, out var account))
        {
            return;
        }

        NotifyAccountFlowCompleted(account);
    }

    public void NotifyAccountFlowCompleted(WebBrowserAccountResult result)
    {
        if (result is null || string.IsNullOrWhiteSpace(result.Email) || string.IsNullOrWhiteSpace(result.Name))
        {
            return;
        }

        AccountFlowCompleted?.Invoke(this, result);
    }

    public void NotifyPaymentFlowCompleted(WebBrowserPaymentResult result)
    {
        if (result is null || string.IsNullOrWhiteSpace(result.UserId) || string.IsNullOrWhiteSpace(result.RegistrationName))
        {
            return;
        }

        PaymentFlowCompleted?.Invoke(this, result);
    }

    private static bool TryNormalizeWebAddress(string? input, out string url)
    {
        url = "";
        var raw = input?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        if (!raw.Contains("://", StringComparison.Ordinal))
        {
            raw = "https://" + raw;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        url = uri.AbsoluteUri;
        return true;
    }
}
