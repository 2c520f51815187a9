// Stands in for the cloud service that the daily summary is uploaded to (SOAP over HTTP,
// LorveRelWebService.asmx, calls GetWSTData and GetWSTDataEx), which cannot be had here: a small
// local HTTP server on 127.0.0.1 that checks the user id and token it is given against the accounts
// it is configured with, answers with that user's locations, and keeps each upload it receives.

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace MiveZo.CloudService;

/// <summary>
/// The replacement server. Start it with <see cref="Start"/>, point the client at
/// <see cref="BaseUrl"/> (environment variable MIVEZO_CLOUD_URL) and read what it kept from
/// <see cref="Uploads"/> or from uploads.jsonl.
/// </summary>
public sealed class CloudServiceServer : IDisposable
{
    public const string InvalidCredentialsMessage = "Invalid user name or authentication token.";

    private const string ServicePath = "/LorveRelWebService.asmx";

    private const string ValidateRequestType = "ValidateSellevexUser";
    private const string UploadRequestType = "UploadSellevexDailySummary";

    private const string StatusSuccess = "Success";
    private const string StatusFailed = "Failed";

    private const string MissingCredentialsMessage = "User name and authentication token are required.";
    private const string ValidatedMessage = "User validated.";

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace TempUri = "http://tempuri.org/";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly HttpListener listener = new();
    private readonly IReadOnlyList<CloudAccount> accounts;
    private readonly string dataDir;
    private readonly Action<string>? log;
    private readonly List<CloudUpload> uploads = new();
    private readonly object gate = new();
    private Task acceptLoop = Task.CompletedTask;
    private int stopped;

    private CloudServiceServer(int port, IEnumerable<CloudAccount> accounts, string dataDir, Action<string>? log)
    {
        this.accounts = accounts.ToArray();
        this.dataDir = Path.GetFullPath(dataDir);
        this.log = log;
        Port = port;
    }

    /// <summary>The port listened on (the one chosen by the system when started with port 0).</summary>
    public int Port { get; }

    /// <summary>The value for MIVEZO_CLOUD_URL, e.g. http://127.0.0.1:5079.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public string ServiceUrl => BaseUrl + ServicePath;

    /// <summary>The file each accepted upload is appended to, one JSON object per line.</summary>
    public string UploadsFile => Path.Combine(dataDir, "uploads.jsonl");

    /// <summary>The uploads accepted since this server was started, oldest first.</summary>
    public IReadOnlyList<CloudUpload> Uploads
    {
        get
        {
            lock (gate)
            {
                return uploads.ToArray();
            }
        }
    }

    /// <summary>
    /// Starts listening on 127.0.0.1:<paramref name="port"/> (0 picks a free port; see
    /// <see cref="Port"/>). Accepted uploads are appended to uploads.jsonl in
    /// <paramref name="dataDir"/>, which is created if needed; <paramref name="log"/> receives one
    /// line per request handled.
    /// </summary>
    public static CloudServiceServer Start(
        int port,
        IEnumerable<CloudAccount> accounts,
        string dataDir,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        if (port == 0)
        {
            // HttpListener takes no port 0: a free one is asked of the system first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        var server = new CloudServiceServer(port, accounts, dataDir, log);
        Directory.CreateDirectory(server.dataDir);
        server.listener.Prefixes.Add(server.BaseUrl + "/");
        server.listener.Start();
        server.acceptLoop = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    public void Stop()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0)
        {
            return;
        }

        listener.Close();
        try
        {
            acceptLoop.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
        }
    }

    public void Dispose() => Stop();

    // ---- SOAP ----------------------------------------------------------------------------------

    /// <summary>Answers one SOAP request body; returns the HTTP status code and the response XML.</summary>
    private (int Status, string Xml) HandleSoap(string body, string? soapAction)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(body);
        }
        catch (XmlException ex)
        {
            return (500, Fault("soap:Client", "Server was unable to read request. " + ex.Message));
        }

        var operation = doc.Root?.Element(Soap + "Body")?.Elements().FirstOrDefault();
        if (operation is null)
        {
            return (500, Fault("soap:Client", "The request has no SOAP body."));
        }

        string Parameter(string name) =>
            operation.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";

        var user = Parameter("strUserName").Trim();
        var token = Parameter("strPassword").Trim();
        var requestType = Parameter("strRequestType").Trim();

        switch (operation.Name.LocalName)
        {
            case "GetWSTData":
            {
                var inner = Validate(user, token, requestType);
                log?.Invoke($"GetWSTData {requestType} user '{user}': {Describe(inner)}");
                return (200, Envelope("GetWSTData", inner));
            }

            case "GetWSTDataEx":
            {
                var inner = Upload(user, token, requestType, Parameter("strXMLParameters"));
                log?.Invoke($"GetWSTDataEx {requestType} user '{user}': {Describe(inner)}");
                return (200, Envelope("GetWSTDataEx", inner));
            }

            default:
                log?.Invoke($"unknown operation '{operation.Name.LocalName}' (SOAPAction {soapAction})");
                return (500, Fault(
                    "soap:Client",
                    $"Server did not recognize the value of HTTP Header SOAPAction: {soapAction}."));
        }
    }

    private XElement Validate(string user, string token, string requestType)
    {
        if (!string.Equals(requestType, ValidateRequestType, StringComparison.Ordinal))
        {
            return Result(StatusFailed, $"Unsupported request type '{requestType}' for GetWSTData.");
        }

        if (!TryAuthenticate(user, token, out var account, out var error))
        {
            return Result(StatusFailed, error);
        }

        return Result(
            StatusSuccess,
            ValidatedMessage,
            new XElement("SellevexLocationList", account.Locations.Select(l => new XElement("string", l))));
    }

    private XElement Upload(string user, string token, string requestType, string parametersXml)
    {
        if (!string.Equals(requestType, UploadRequestType, StringComparison.Ordinal))
        {
            return Result(StatusFailed, $"Unsupported request type '{requestType}' for GetWSTDataEx.");
        }

        if (!TryAuthenticate(user, token, out var account, out var error))
        {
            return Result(StatusFailed, error);
        }

        XElement summary;
        try
        {
            // The client declares utf-16 in text it sends as utf-8; parsed from a string the
            // declaration is only characters.
            summary = XDocument.Parse(parametersXml).Root
                ?? throw new XmlException("The document has no root element.");
        }
        catch (XmlException ex)
        {
            return Result(StatusFailed, "Invalid upload parameters: " + ex.Message);
        }

        if (summary.Name.LocalName != "UploadDailySummary")
        {
            return Result(StatusFailed, $"Invalid upload parameters: expected UploadDailySummary, got {summary.Name.LocalName}.");
        }

        var location = summary.Element("SelectedLocation")?.Value.Trim() ?? "";
        var date = summary.Element("SelectedDate")?.Value.Trim() ?? "";
        if (location.Length == 0)
        {
            return Result(StatusFailed, "No location was selected.");
        }

        var known = account.Locations.FirstOrDefault(l => string.Equals(l, location, StringComparison.OrdinalIgnoreCase));
        if (known is null)
        {
            return Result(StatusFailed, $"Location '{location}' is not assigned to user '{account.UserId}'.");
        }

        if (date.Length == 0)
        {
            return Result(StatusFailed, "No date was given.");
        }

        Keep(new CloudUpload(DateTime.UtcNow, account.UserId, known, date, parametersXml));
        return Result(StatusSuccess, $"Daily summary for {date} at {known} uploaded.");
    }

    private bool TryAuthenticate(string user, string token, out CloudAccount account, out string error)
    {
        account = null!;
        if (user.Length == 0 || token.Length == 0)
        {
            error = MissingCredentialsMessage;
            return false;
        }

        var match = accounts.FirstOrDefault(a =>
            string.Equals(a.UserId, user, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Token, token, StringComparison.Ordinal));
        if (match is null)
        {
            error = InvalidCredentialsMessage;
            return false;
        }

        account = match;
        error = "";
        return true;
    }

    private void Keep(CloudUpload upload)
    {
        var line = JsonSerializer.Serialize(upload, JsonOptions) + "\n";
        lock (gate)
        {
            uploads.Add(upload);
            File.AppendAllText(UploadsFile, line, new UTF8Encoding(false));
        }
    }

    /// <summary>The inner result document: ResponseStatus, ResponseData and any extra elements.</summary>
    private static XElement Result(string status, string message, params object[] extra) =>
        new("SellevexResponse",
            new XElement("ResponseStatus", status),
            new XElement("ResponseData", message),
            extra);

    private static string Describe(XElement result) =>
        $"{result.Element("ResponseStatus")?.Value} - {result.Element("ResponseData")?.Value}";

    /// <summary>
    /// The SOAP 1.1 answer: &lt;{op}Response&gt;&lt;{op}Result&gt; holding the inner result document
    /// as escaped text, the way an .asmx string-returning method answers.
    /// </summary>
    private static string Envelope(string operation, XElement inner)
    {
        var innerText = "<?xml version=\"1.0\" encoding=\"utf-16\"?>" + inner.ToString(SaveOptions.DisableFormatting);
        var envelope = new XElement(
            Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
            new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
            new XElement(
                Soap + "Body",
                new XElement(
                    TempUri + (operation + "Response"),
                    new XElement(TempUri + (operation + "Result"), innerText))));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
    }

    private static string Fault(string code, string message)
    {
        var envelope = new XElement(
            Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XElement(
                Soap + "Body",
                new XElement(
                    Soap + "Fault",
                    new XElement("faultcode", code),
                    new XElement("faultstring", message),
                    new XElement("detail"))));
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
    }

    // ---- HTTP ----------------------------------------------------------------------------------

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }

            _ = Task.Run(() => Serve(context));
        }
    }

    /// <summary>Answers one POST to the service path with the SOAP result; anything else with 404.</summary>
    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            var status = 404;
            var xml = "";
            if (request.HttpMethod == "POST"
                && request.Url?.AbsolutePath.EndsWith(ServicePath, StringComparison.OrdinalIgnoreCase) == true)
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                (status, xml) = HandleSoap(reader.ReadToEnd(), request.Headers["SOAPAction"]);
            }

            var bytes = Encoding.UTF8.GetBytes(xml);
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException)
        {
            log?.Invoke("connection dropped: " + ex.Message);
        }
    }
}
