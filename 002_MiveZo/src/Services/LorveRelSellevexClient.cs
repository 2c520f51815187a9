/*
 * Calls the LorveRel SOAP web service for two requests, user validation and a daily-summary
 * upload. Both go through a generic operation that takes user name, password, user type and
 * request type. Each public method builds an envelope, posts it with PostSoapAsync, extracts the
 * result string with GetResultText, then parses that string as a second XML document in
 * ParseSellevexResponse. Unreachable service, empty result, SOAP fault and bad XML all come back
 * as a SellevexWebResponse with status "Failed" rather than as exceptions. The HttpClient is
 * supplied through the constructor and used for every request.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public sealed class LorveRelSellevexClient : ILorveRelSellevexClient
{
    private readonly HttpClient http;

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace TempUri = "http://tempuri.org/";

    public LorveRelSellevexClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// Not the endpoint: this value only travels inside the upload payload as the SellevexURL
    /// element.
    /// </summary>
    private string BaseUrl => "http://www.cloud.example";

    /// <summary>
    /// Read on every access, so a change to MIVEZO_CLOUD_URL takes effect on the next call. An
    /// unset or empty variable falls back to the built-in host. Trailing slashes are trimmed before
    /// the path is added, so a value ending in "/" gives no double slash before
    /// LorveRelWebService.asmx.
    /// </summary>
    private string ServiceUrl => (Environment.GetEnvironmentVariable("MIVEZO_CLOUD_URL") is { Length: > 0 } url ? url : "https://cloud.example").TrimEnd('/') + "/LorveRelWebService.asmx";

    /// <summary>
    /// Sends the ValidateSellevexUser request type through GetWSTData with an empty user type. Null
    /// credentials are sent as empty elements rather than rejected. Location collection is on, so a
    /// reply can also yield the comma-separated location list.
    /// </summary>
    public async Task<SellevexWebResponse> ValidateUserAsync(string userId, string authToken, CancellationToken ct = default)
    {
        try
        {
            var envelope = BuildEnvelope(
                "GetWSTData",
                new XElement(TempUri + "strUserName", userId ?? ""),
                new XElement(TempUri + "strPassword", authToken ?? ""),
                new XElement(TempUri + "strUserType", ""),
                new XElement(TempUri + "strRequestType", "ValidateSellevexUser"));

            var doc = await PostSoapAsync("GetWSTData", envelope, ct).ConfigureAwait(false);
            if (doc is null)
            {
                return Failed("Unable to reach LorveRelWebService.");
            }

            var resultXml = GetResultText(doc, "GetWSTDataResult");
            if (string.IsNullOrWhiteSpace(resultXml))
            {
                return Failed("Empty LorveRel result.");
            }

            return ParseSellevexResponse(resultXml, collectLocations: true);
        }
        catch (Exception ex)
        {
            // Also reached when GetResultText throws on a SOAP fault, so the fault text becomes
            // the ResponseMessage.
            return Failed(ex.Message);
        }
    }

    public async Task<SellevexWebResponse> UploadDailyReportAsync(
        string userId,
        string authToken,
        string selectedLocation,
        string selectedDate,
        DailySummaryUploadPayload payload,
        CancellationToken ct = default)
    {
        try
        {
            // The summary is serialized to its own XML string first. It then becomes the text of
            // strXMLParameters, so the envelope serializer escapes its markup again and the
            // service receives it as a string, not as nested elements.
            var parametersXml = SerializeUploadDailySummary(
                BaseUrl,
                userId,
                authToken,
                selectedLocation,
                selectedDate,
                payload);

            var envelope = BuildEnvelope(
                "GetWSTDataEx",
                new XElement(TempUri + "strUserName", userId ?? ""),
                new XElement(TempUri + "strPassword", authToken ?? ""),
                new XElement(TempUri + "strUserType", ""),
                new XElement(TempUri + "strRequestType", "UploadSellevexDailySummary"),
                new XElement(TempUri + "strXMLParameters", parametersXml));

            var doc = await PostSoapAsync("GetWSTDataEx", envelope, ct).ConfigureAwait(false);
            if (doc is null)
            {
                return Failed("Unable to reach LorveRelWebService.");
            }

            // GetWSTDataEx replies under GetWSTDataExResult. GetResultText still falls back to the
            // first string element if that name is absent.
            var resultXml = GetResultText(doc, "GetWSTDataExResult");
            if (string.IsNullOrWhiteSpace(resultXml))
            {
                return Failed("Empty LorveRel result.");
            }

            // Upload replies skip SellevexLocationList, but a plain LocationList element is still
            // read if present.
            return ParseSellevexResponse(resultXml, collectLocations: false);
        }
        catch (Exception ex)
        {
            return Failed(ex.Message);
        }
    }

    /// <summary>
    /// Returns null instead of throwing for network errors, cancellation, an empty body or
    /// unparsable XML. The HTTP status is not checked, so a non-success reply carrying a SOAP fault
    /// body is still parsed and passed on for GetResultText to report.
    /// </summary>
    private async Task<XDocument?> PostSoapAsync(string action, string body, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ServiceUrl);
            // The quoted action is the tempuri namespace plus the operation name, the same name
            // BuildEnvelope uses for the body element.
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + action + "\"");
            request.Content = new StringContent(body, Encoding.UTF8, "text/xml");
            // Replaces the content type set by StringContent so the header reads text/xml with an
            // explicit utf-8 charset.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/xml") { CharSet = "utf-8" };

            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var xml = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            return XDocument.Parse(xml);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Wraps the parameters in an element named after the operation in the tempuri namespace,
    /// inside a SOAP 1.1 Body. The xmlns attributes fix the prefixes to xsi, xsd and soap.
    /// XElement's string form has no XML declaration, so one is prepended.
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
    /// A faultstring anywhere in the reply takes precedence over any result and is thrown, to be
    /// turned into a Failed response by the caller's catch. The result element's text comes back
    /// unescaped, so it is itself an XML document. An empty string is returned as is and rejected
    /// by the caller.
    /// </summary>
    private static string? GetResultText(XDocument xml, string resultLocalName)
    {
        var fault = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value;
        if (!string.IsNullOrWhiteSpace(fault))
        {
            throw new InvalidOperationException(fault);
        }

        var result = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == resultLocalName)?.Value;
        if (result is not null)
        {
            return result;
        }

        // Last resort for replies that wrap the result in a bare string element instead of the
        // named result element. Returns null when neither exists.
        var firstString = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "string")?.Value;
        return firstString;
    }

    /// <summary>
    /// Each field is looked up by local name anywhere in the inner document, trying alternative
    /// names in order, e.g. ResponseStatus before strResponseStatus. Missing fields become empty
    /// strings rather than failures, so a well-formed document with none of them yields an empty
    /// status.
    /// </summary>
    private static SellevexWebResponse ParseSellevexResponse(string xmlText, bool collectLocations)
    {
        try
        {
            var inner = XDocument.Parse(xmlText);
            var status = FirstLocalValue(inner, "ResponseStatus") ?? FirstLocalValue(inner, "strResponseStatus") ?? "";
            var data = FirstLocalValue(inner, "ResponseData") ?? FirstLocalValue(inner, "strResponseData") ?? FirstLocalValue(inner, "strResponseMessage") ?? "";
            // If collection is off, or SellevexLocationList gives a blank result, a plain
            // LocationList element is used instead.
            var locations = collectLocations ? CollectLocationList(inner) : "";
            if (string.IsNullOrWhiteSpace(locations))
            {
                locations = FirstLocalValue(inner, "LocationList") ?? "";
            }

            // Trailing commas are removed after trimming, so a LocationList of "A,B, " becomes
            // "A,B".
            return new SellevexWebResponse
            {
                ResponseStatus = status.Trim(),
                ResponseMessage = data.Trim(),
                LocationList = locations.Trim().TrimEnd(','),
            };
        }
        catch (Exception ex)
        {
            return Failed(ex.Message);
        }
    }

    private static string CollectLocationList(XDocument doc)
    {
        // Only direct string children of the first SellevexLocationList are taken, trimmed, with
        // blanks skipped: " A ", "", "B" give "A,B".
        var list = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "SellevexLocationList");
        if (list is null)
        {
            return "";
        }

        var values = list.Elements()
            .Where(e => e.Name.LocalName == "string")
            .Select(e => e.Value?.Trim() ?? "")
            .Where(v => !string.IsNullOrWhiteSpace(v));
        return string.Join(",", values);
    }

    /// <summary>
    /// Builds the upload payload by hand as a string of elements in a fixed order, each value
    /// escaped through Tag. The document is embedded as text in the envelope, so its utf-16
    /// declaration does not govern how the request itself is encoded.
    /// </summary>
    private static string SerializeUploadDailySummary(
        string sellevexUrl,
        string userId,
        string authToken,
        string selectedLocation,
        string selectedDate,
        DailySummaryUploadPayload payload)
    {
        // SecurityElement.Escape replaces <, >, &, quote and apostrophe with entities, so "A&B" is
        // written as "A&amp;B". A null value becomes an empty element.
        string Tag(string name, string value) => $"<{name}>{SecurityElement.Escape(value) ?? ""}</{name}>";

        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
        sb.Append("<UploadDailySummary xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
        sb.Append("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">");
        sb.Append(Tag("SellevexURL", sellevexUrl));
        sb.Append(Tag("UserId", userId ?? ""));
        sb.Append(Tag("AuthToken", authToken ?? ""));
        sb.Append(Tag("SelectedLocation", selectedLocation ?? ""));
        sb.Append(Tag("SelectedDate", selectedDate ?? ""));
        // Payload figures are written as the strings the payload holds, so their number format is
        // whatever the payload supplies.
        sb.Append(Tag("NoOfSales", payload.NoOfSales));
        sb.Append(Tag("CanceledSales", payload.CanceledSales));
        sb.Append(Tag("NoOfTransactions", payload.NoOfTransactions));
        sb.Append(Tag("MiscTransctions", payload.MiscTransactions));
        sb.Append(Tag("NewStockItems", payload.NewStockItems));
        sb.Append(Tag("NoOfNewCustomers", payload.NoOfNewCustomers));
        sb.Append(Tag("HandlingChrges", payload.HandlingCharges));
        sb.Append(Tag("PurchaseTotal", payload.PurchaseTotal));
        sb.Append(Tag("TotalSalesProfit", payload.TotalSalesProfit));
        sb.Append(Tag("DiscountSales", payload.DiscountSales));
        sb.Append(Tag("CurrentShopBalance", payload.CurrentShopBalance));
        sb.Append("</UploadDailySummary>");

        return sb.ToString();
    }

    /// <summary>
    /// Searches all descendants, so the first match in document order wins regardless of nesting or
    /// namespace.
    /// </summary>
    private static string? FirstLocalValue(XDocument doc, string localName)
    {
        return doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value;
    }

    /// <summary>
    /// A null message becomes "Unknown error."; LocationList is not set here.
    /// </summary>
    private static SellevexWebResponse Failed(string message)
    {
        return new SellevexWebResponse
        {
            ResponseStatus = "Failed",
            ResponseMessage = message ?? "Unknown error.",
        };
    }
}
