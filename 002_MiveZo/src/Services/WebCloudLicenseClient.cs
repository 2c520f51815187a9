/*
 * Talks to the WebCloudLicenseService SOAP endpoint to map a subscription to a product, read the
 * current license and register a new one. It also makes one JSON GET that reports whether
 * third-party OAuth signup is supported. Each SOAP call builds an envelope, posts it with
 * PostSoapAsync, and reads result fields by local name through Child, ParseBool and ParseInt.
 * Network, HTTP and parse failures in PostSoapAsync surface as null, a default tuple or a failed
 * LicenseOperationResult rather than exceptions. After a successful registration,
 * RegisterNewLicenseAsync calls GetCurrentLicenseAsync to fill in the days remaining.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public sealed class WebCloudLicenseClient : IWebCloudLicenseClient
{
    private readonly HttpClient http;

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace TempUri = "http://tempuri.org/";

    public WebCloudLicenseClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// Also the host for the JSON settings request, not only the SOAP service.
    /// </summary>
    private string BaseUrl => "https://cloud.example".TrimEnd('/');

    private string ServiceUrl => BaseUrl + "/WebCloudLicenseService.asmx";

    /// <summary>
    /// Returns null when the service cannot be reached or returns a non-success status. The result
    /// is looked up first by its full tempuri name, then by local name alone, so a reply in another
    /// namespace still matches. A reply with neither gives null.
    /// </summary>
    public async Task<string?> GetProductIdBySubscriptionAsync(string subscriptionId, CancellationToken ct = default)
    {
        var envelope = BuildEnvelope(
            "GetLicenseInfoBySubscriptionId",
            new XElement(TempUri + "strPdtSubscriptionId", subscriptionId ?? ""));

        var doc = await PostSoapAsync("GetLicenseInfoBySubscriptionId", envelope, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return null;
        }

        var result = doc.Descendants(TempUri + "GetLicenseInfoBySubscriptionIdResult").FirstOrDefault();
        return result?.Value ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "GetLicenseInfoBySubscriptionIdResult")?.Value;
    }

    /// <summary>
    /// Registered counts as true only for "true" in any case or "1". A missing or non-numeric
    /// NoOfDays gives 0. The email is read from RegiseredEMailID before RegisteredEMailID, and a
    /// blank one is returned as null. Success carries the Registered flag.
    /// </summary>
    public async Task<(bool Success, int DaysRemaining, string? RegisteredEmail)> GetCurrentLicenseAsync(
        string productId,
        string registrationName,
        CancellationToken ct = default)
    {
        var envelope = BuildEnvelope(
            "GetCurrentLicense",
            new XElement(TempUri + "strProductID", productId ?? ""),
            new XElement(TempUri + "strUniqueRegistrationId", registrationName ?? ""));

        var doc = await PostSoapAsync("GetCurrentLicense", envelope, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return (false, 0, null);
        }

        var result = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "GetCurrentLicenseResult");
        if (result is null)
        {
            return (false, 0, null);
        }

        var registered = ParseBool(Child(result, "Registered"));
        var days = ParseInt(Child(result, "NoOfDays"));
        var email = Child(result, "RegiseredEMailID") ?? Child(result, "RegisteredEMailID");
        return (registered, days, string.IsNullOrWhiteSpace(email) ? null : email);
    }

    /// <summary>
    /// Success comes from the Success element, or is forced true when Result reads "Succeeded" in
    /// any case. On success, a second call to GetCurrentLicenseAsync supplies DaysRemaining and,
    /// only when the reply carried none, the registered email; on failure, days stay 0. A blank
    /// Message is replaced by a default text chosen from the outcome.
    /// </summary>
    public async Task<LicenseOperationResult> RegisterNewLicenseAsync(
        string productId,
        string registrationName,
        string email,
        string customerName,
        CancellationToken ct = default)
    {
        var envelope = BuildEnvelope(
            "RegisterNewLicense",
            new XElement(TempUri + "strProductID", productId ?? ""),
            new XElement(TempUri + "strUniqueRegistrationId", registrationName ?? ""),
            new XElement(TempUri + "strCustomerEmailID", email ?? ""),
            new XElement(TempUri + "strCustomerName", customerName ?? ""));

        var doc = await PostSoapAsync("RegisterNewLicense", envelope, ct).ConfigureAwait(false);
        if (doc is null)
        {
            return new LicenseOperationResult { Success = false, Message = "Unable to reach license service." };
        }

        var result = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "RegisterNewLicenseResult");
        if (result is null)
        {
            return new LicenseOperationResult { Success = false, Message = "Unexpected license service response." };
        }

        var success = ParseBool(Child(result, "Success"));
        var message = Child(result, "Message") ?? "";
        var resultText = Child(result, "Result");
        if (string.Equals(resultText, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            success = true;
        }

        var registeredEmail = Child(result, "RegiseredEMailID") ?? Child(result, "RegisteredEMailID");
        var days = 0;
        if (success)
        {
            var info = await GetCurrentLicenseAsync(productId, registrationName, ct).ConfigureAwait(false);
            days = info.DaysRemaining;
            registeredEmail ??= info.RegisteredEmail;
        }

        return new LicenseOperationResult
        {
            Success = success,
            Message = string.IsNullOrWhiteSpace(message) ? (success ? "Registered successfully." : "Registration failed.") : message,
            DaysRemaining = days,
            RegisteredEmail = registeredEmail,
        };
    }

    /// <summary>
    /// The JSON is not parsed. It returns true when the body mentions
    /// OAuthThirdPartyAppSignupSupport and also contains "true" or ":1" anywhere, so
    /// {"OAuthThirdPartyAppSignupSupport":true} gives true. Any non-success status or exception,
    /// including cancellation, gives false.
    /// </summary>
    public async Task<bool> GetOAuthSignupSupportAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await http.GetAsync(BaseUrl + "/api/Auth/GetCloudApiSettings", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return json.Contains("OAuthThirdPartyAppSignupSupport", StringComparison.OrdinalIgnoreCase)
                && (json.Contains("true", StringComparison.OrdinalIgnoreCase) || json.Contains(":1", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any non-success status returns null without reading a fault body. An empty or malformed body
    /// on success makes XDocument.Parse throw, which is caught and also yields null.
    /// </summary>
    private async Task<XDocument?> PostSoapAsync(string action, string body, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl);
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + action + "\"");
            request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var xml = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? XDocument.Parse(xml) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// XElement.ToString omits the declaration, so it is prepended. The operation element sits in
    /// the tempuri namespace inside a SOAP 1.1 Body.
    /// </summary>
    private static string BuildEnvelope(string operation, params XElement[] parameters)
    {
        var body = new XElement(TempUri + operation, parameters);
        var envelope = new XElement(
            Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
            new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XElement(Soap + "Body", body));

        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + envelope;
    }

    /// <summary>
    /// Searches direct children only, matched by local name, and returns null when absent.
    /// </summary>
    private static string? Child(XElement parent, string localName)
    {
        return parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
    }

    /// <summary>
    /// Anything other than case-insensitive "true" or exactly "1", including null and "yes", is
    /// false.
    /// </summary>
    private static bool ParseBool(string? value)
    {
        return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
    }

    /// <summary>
    /// Null, blank, non-numeric or out-of-range text yields 0.
    /// </summary>
    private static int ParseInt(string? value)
    {
        return int.TryParse(value, out var i) ? i : 0;
    }
}
