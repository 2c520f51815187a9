/*
 * Opens URLs in an in-app browser or externally. Pages report their title, and account or payment
 * outcomes, through the Notify methods, which pair with the two completion events.
 */
namespace MiveZo.Services;

public interface IWebBrowserService
{
    event EventHandler<WebBrowserAccountResult>? AccountFlowCompleted;

    event EventHandler<WebBrowserPaymentResult>? PaymentFlowCompleted;

    Task OpenAsync(string url, bool useInAppBrowser = true);

    void CloseInAppBrowser();

    void NotifyDocumentTitle(string? pageTitle);

    void NotifyAccountFlowCompleted(WebBrowserAccountResult result);

    void NotifyPaymentFlowCompleted(WebBrowserPaymentResult result);
}
