// Stands in for the cloud service that the daily summary is uploaded to (SOAP over HTTP,
// LorveRelWebService.asmx), which cannot be had here: the command line around CloudServiceServer.
//
//   dotnet run --project stubs/CloudService -- --port 5079 --data ./cloud-uploads \
//       --user shop1 --token secret1 --locations "Main Shop,Branch" [--user ... --token ... --locations ...]
//
// then start the app (or a test) with MIVEZO_CLOUD_URL=http://127.0.0.1:5079.

namespace MiveZo.CloudService;

internal static class Program
{
    private const string Usage =
        "Usage: MiveZo.CloudService [--port N] [--data DIR] (--user ID --token TOKEN [--locations \"A,B\"])...\n" +
        "  --port N        port on 127.0.0.1 (default 5079; 0 picks a free one)\n" +
        "  --data DIR      folder whose uploads.jsonl keeps each accepted upload (default ./cloud-uploads)\n" +
        "  --user ID       starts an account; --token and --locations that follow belong to it\n" +
        "  --token TOKEN   the account's authentication token\n" +
        "  --locations L   the account's locations, comma separated";

    private static int Main(string[] args)
    {
        var port = 5079;
        var dataDir = "cloud-uploads";
        var accounts = new List<(string User, string Token, string Locations)>();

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
                case "--data":
                    dataDir = value;
                    break;
                case "--user":
                    accounts.Add((value.Trim(), "", ""));
                    break;
                case "--token" when accounts.Count > 0:
                    accounts[^1] = accounts[^1] with { Token = value.Trim() };
                    break;
                case "--locations" when accounts.Count > 0:
                    accounts[^1] = accounts[^1] with { Locations = value };
                    break;
                case "--token" or "--locations":
                    return Fail($"{arg} must follow --user.");
                default:
                    return Fail($"Unknown option '{arg}'.");
            }
        }

        if (accounts.Any(a => a.User.Length == 0 || a.Token.Length == 0))
        {
            return Fail("Each --user needs a non-empty id and a --token.");
        }

        if (accounts.Count == 0)
        {
            Console.WriteLine("warning: no accounts given (--user/--token); every user will be refused.");
        }

        CloudServiceServer server;
        try
        {
            server = CloudServiceServer.Start(
                port,
                accounts.Select(a => new CloudAccount(a.User, a.Token, CloudAccount.ParseLocations(a.Locations))),
                dataDir,
                line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"));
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
            Console.WriteLine($"Accounts: {string.Join("; ", server.Accounts.Select(a => $"{a.UserId} [{string.Join(", ", a.Locations)}]"))}");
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
