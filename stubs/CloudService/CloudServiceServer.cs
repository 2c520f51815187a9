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
/// <see cref="Uploads"/> or, from another process, with <see cref="ReadUploads"/>.
/// </summary>
public sealed class CloudServiceServer : IDisposable
{
    public const string ServicePath = "/LorveRelWebService.asmx";
    public const string UploadsFileName = "uploads.jsonl";

    public const string ValidateRequestType = "ValidateSellevexUser";
    public const string UploadRequestType = "UploadSellevexDailySummary";

    public const string StatusSuccess = "Success";
    public const string StatusFailed = "Failed";

    public const string MissingCredentialsMessage = "User name and authentication token are required.";
    public const string InvalidCredentialsMessage = "Invalid user name or authentication token.";
    public const string ValidatedMessage = "User validated.";

    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace TempUri = "http://tempuri.org/";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private const int MaxLineBytes = 16 * 1024;
    private const int MaxBodyBytes = 8 * 1024 * 1024;

    private readonly TcpListener listener;
    private readonly IReadOnlyList<CloudAccount> accounts;
    private readonly List<CloudUpload> uploads = new();
    private readonly object gate = new();
    private readonly CancellationTokenSource stopping = new();
    private Task acceptLoop = Task.CompletedTask;
    private int stopped;

    private CloudServiceServer(int port, IEnumerable<CloudAccount> accounts, string dataDir, Action<string>? log)
    {
        this.accounts = accounts.ToArray();
        DataDir = Path.GetFullPath(dataDir);
        Log = log;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>The port listened on (the one chosen by the system when started with port 0).</summary>
    public int Port { get; private set; }

    /// <summary>The value for MIVEZO_CLOUD_URL, e.g. http://127.0.0.1:5079.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public string ServiceUrl => BaseUrl + ServicePath;

    public string DataDir { get; }

    /// <summary>The file each accepted upload is appended to, one JSON object per line.</summary>
    public string UploadsFile => Path.Combine(DataDir, UploadsFileName);

    public IReadOnlyList<CloudAccount> Accounts => accounts;

    /// <summary>Receives one line per request handled; null to stay quiet.</summary>
    public Action<string>? Log { get; set; }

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
    /// <paramref name="dataDir"/>, which is created if needed.
    /// </summary>
    public static CloudServiceServer Start(
        int port,
        IEnumerable<CloudAccount> accounts,
        string dataDir,
        Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);

        var server = new CloudServiceServer(port, accounts, dataDir, log);
        Directory.CreateDirectory(server.DataDir);
        server.listener.Start();
        server.Port = ((IPEndPoint)server.listener.LocalEndpoint).Port;
        server.acceptLoop = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    /// <summary>Reads every upload kept in uploads.jsonl of <paramref name="dataDir"/>, oldest first.</summary>
    public static IReadOnlyList<CloudUpload> ReadUploads(string dataDir)
    {
        var file = Path.Combine(dataDir, UploadsFileName);
        if (!File.Exists(file))
        {
            return Array.Empty<CloudUpload>();
        }

        return File.ReadAllLines(file)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => JsonSerializer.Deserialize<CloudUpload>(line, JsonOptions)!)
            .ToArray();
    }

    public void Stop()
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0)
        {
            return;
        }

        stopping.Cancel();
        listener.Stop();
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
                Log?.Invoke($"GetWSTData {requestType} user '{user}': {Describe(inner)}");
                return (200, Envelope("GetWSTData", inner));
            }

            case "GetWSTDataEx":
            {
                var inner = Upload(user, token, requestType, Parameter("strXMLParameters"));
                Log?.Invoke($"GetWSTDataEx {requestType} user '{user}': {Describe(inner)}");
                return (200, Envelope("GetWSTDataEx", inner));
            }

            default:
                Log?.Invoke($"unknown operation '{operation.Name.LocalName}' (SOAPAction {soapAction})");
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

    // ---- HTTP (one request per connection, answered with Connection: close) ---------------------

    private async Task AcceptLoopAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stopping.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                if (stopping.IsCancellationRequested)
                {
                    break;
                }

                continue;
            }

            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var ct = timeout.Token;
        try
        {
            var stream = client.GetStream();
            var reader = new RequestReader(stream);

            var requestLine = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(requestLine))
            {
                return;
            }

            var parts = requestLine.Split(' ');
            if (parts.Length != 3)
            {
                await WriteAsync(stream, 400, "text/plain", "Bad request line.", ct).ConfigureAwait(false);
                return;
            }

            var method = parts[0];
            var path = parts[1].Split('?')[0];
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null)
                {
                    return;
                }

                if (line.Length == 0)
                {
                    break;
                }

                var colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }
            }

            var isService = path.EndsWith(ServicePath, StringComparison.OrdinalIgnoreCase);
            if (method == "GET")
            {
                await WriteAsync(
                        stream,
                        isService ? 200 : 404,
                        "text/plain",
                        isService
                            ? "MiveZo cloud service stand-in (daily summary upload). POST SOAP 1.1 GetWSTData / GetWSTDataEx here.\n"
                            : "Not found. The service is at " + ServicePath + "\n",
                        ct)
                    .ConfigureAwait(false);
                return;
            }

            if (method != "POST")
            {
                await WriteAsync(stream, 405, "text/plain", "Only GET and POST are answered.\n", ct).ConfigureAwait(false);
                return;
            }

            if (!isService)
            {
                await WriteAsync(stream, 404, "text/plain", "Not found. The service is at " + ServicePath + "\n", ct).ConfigureAwait(false);
                return;
            }

            if (headers.TryGetValue("Expect", out var expect)
                && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await stream.WriteAsync(cont, ct).ConfigureAwait(false);
            }

            byte[] body;
            if (headers.TryGetValue("Transfer-Encoding", out var te)
                && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                body = await reader.ReadChunkedAsync(MaxBodyBytes, ct).ConfigureAwait(false);
            }
            else
            {
                var length = headers.TryGetValue("Content-Length", out var cl) && int.TryParse(cl, out var n) ? n : 0;
                if (length < 0 || length > MaxBodyBytes)
                {
                    await WriteAsync(stream, 413, "text/plain", "Request too large.\n", ct).ConfigureAwait(false);
                    return;
                }

                body = await reader.ReadExactAsync(length, ct).ConfigureAwait(false);
            }

            headers.TryGetValue("SOAPAction", out var soapAction);
            var (status, xml) = HandleSoap(Encoding.UTF8.GetString(body), soapAction);
            await WriteAsync(stream, status, "text/xml; charset=utf-8", xml, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException or FormatException)
        {
            Log?.Invoke("connection dropped: " + ex.Message);
        }
    }

    private static async Task WriteAsync(Stream stream, int status, string contentType, string body, CancellationToken ct)
    {
        var reason = status switch
        {
            200 => "OK",
            400 => "Bad Request",
            404 => "Not Found",
            405 => "Method Not Allowed",
            413 => "Payload Too Large",
            _ => "Internal Server Error",
        };
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status} {reason}\r\n"
            + $"Content-Type: {contentType}\r\n"
            + $"Content-Length: {bytes.Length}\r\n"
            + "Connection: close\r\n"
            + "\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Reads CRLF lines and body bytes from the connection through one buffer.</summary>
    private sealed class RequestReader
    {
        private readonly Stream stream;
        private byte[] buffer = new byte[8192];
        private int start;
        private int end;

        public RequestReader(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>One line without its CRLF; null when the connection ends first.</summary>
        public async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            var scanned = 0;
            while (true)
            {
                var newline = Array.IndexOf(buffer, (byte)'\n', start + scanned, end - start - scanned);
                if (newline >= 0)
                {
                    var lineEnd = newline > start && buffer[newline - 1] == '\r' ? newline - 1 : newline;
                    var line = Encoding.Latin1.GetString(buffer, start, lineEnd - start);
                    start = newline + 1;
                    return line;
                }

                scanned = end - start;
                if (scanned > MaxLineBytes)
                {
                    throw new InvalidDataException("Header line too long.");
                }

                if (!await FillAsync(ct).ConfigureAwait(false))
                {
                    return null;
                }
            }
        }

        public async Task<byte[]> ReadExactAsync(int count, CancellationToken ct)
        {
            while (end - start < count)
            {
                if (!await FillAsync(ct).ConfigureAwait(false))
                {
                    throw new IOException("The connection closed before the whole body arrived.");
                }
            }

            var result = buffer.AsSpan(start, count).ToArray();
            start += count;
            return result;
        }

        public async Task<byte[]> ReadChunkedAsync(int max, CancellationToken ct)
        {
            using var body = new MemoryStream();
            while (true)
            {
                var sizeLine = await ReadLineAsync(ct).ConfigureAwait(false)
                    ?? throw new IOException("The connection closed inside a chunked body.");
                var size = Convert.ToInt32(sizeLine.Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    // Trailers, up to the empty line.
                    while (!string.IsNullOrEmpty(await ReadLineAsync(ct).ConfigureAwait(false)))
                    {
                    }

                    return body.ToArray();
                }

                if (body.Length + size > max)
                {
                    throw new InvalidDataException("Request too large.");
                }

                body.Write(await ReadExactAsync(size, ct).ConfigureAwait(false));
                await ReadLineAsync(ct).ConfigureAwait(false);
            }
        }

        private async Task<bool> FillAsync(CancellationToken ct)
        {
            if (start > 0)
            {
                Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }

            if (end == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }

            var read = await stream.ReadAsync(buffer.AsMemory(end), ct).ConfigureAwait(false);
            end += read;
            return read > 0;
        }
    }
}
