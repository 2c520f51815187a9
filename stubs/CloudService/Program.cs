// Stands in for the cloud service that the daily summary is uploaded to (SOAP over HTTP,
// LorveRelWebService.asmx), which cannot be had here: the command line around CloudServiceServer.
//
//   dotnet run --project stubs/CloudService -- --port 5079 --user shop1 --token secret1 --locations "Main Shop,Branch"
//
// then start the app (or a test) with MIVEZO_CLOUD_URL=http://127.0.0.1:5079.

namespace MiveZo.CloudService;

internal static class Program
{
    private const string Usage =
        "Usage: MiveZo.CloudService [--port N] --user ID --token TOKEN [--locations \"A,B\"]\n" +
        "  --port N        port on 127.0.0.1 (default 5079; 0 picks a free one)\n" +
        "  --user ID       the account's user id\n" +
        "  --token TOKEN   the account's authentication token\n" +
        "  --locations L   the account's locations, comma separated\n" +
        "Each accepted upload is kept in ./cloud-uploads/uploads.jsonl.";

    private static int Main(string[] args)
    {
        var port = 5079;
        string user = "", token = "", locations = "";

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg is "-h" or "--help")
            {
                Console.WriteLine(Usage);
                return 0;
            }

            if (i + 1 >= args.Length)
            {
                return Fail($"{arg} needs a value.");
            }

            var value = args[++i];
            switch (arg)
            {
                case "--port":
                    if (!int.TryParse(value, out port) || port < 0 || port > 65535)
                    {
                        return Fail($"Bad port '{value}'.");
                    }

                    break;
                case "--user":
                    user = value.Trim();
                    break;
                case "--token":
                    token = value.Trim();
                    break;
                case "--locations":
                    locations = value;
                    break;
                default:
                    return Fail($"Unknown option '{arg}'.");
            }
        }

        if (user.Length == 0 || token.Length == 0)
        {
            return Fail("--user and --token are required.");
        }

        var account = new CloudAccount(user, token, locations.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        CloudServiceServer server;
        try
        {
            server = CloudServiceServer.Start(port, new[] { account }, "cloud-uploads", line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"));
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or System.Net.HttpListenerException)
        {
            return Fail($"Cannot listen on 127.0.0.1:{port}: {ex.Message}");
        }

        using (server)
        {
            // Ctrl+C (SIGINT) and SIGTERM both stop it cleanly.
            var stop = new ManualResetEventSlim();
            using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM,
                context =>
                {
                    context.Cancel = true;
                    stop.Set();
                });
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };

            Console.WriteLine($"MiveZo cloud service stand-in listening on {server.ServiceUrl}");
            Console.WriteLine($"Account: {account.UserId} [{string.Join(", ", account.Locations)}]");
            Console.WriteLine($"Uploads kept in {server.UploadsFile}");
            Console.WriteLine($"Point the client at it: MIVEZO_CLOUD_URL={server.BaseUrl}");
            stop.Wait();
            Console.WriteLine("Stopping.");
        }

        return 0;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
