// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): the start. Starts the app
// as the WinUI host does (HeadlessHost.Start), prints what the window shows whenever it changes, and
// keeps running until stopped (Ctrl+C or a signal). `--once` prints the screen once the start has
// settled and exits (exit code 1 when the start failed or the UI had unhandled exceptions).
// Environment: MIVEZO_DATA_DIR (data folder), MIVEZO_PICK_FILE (the file the file picker returns).
namespace MiveZo.Host
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            var once = args.Contains("--once");
            HostSession session;
            try
            {
                session = HeadlessHost.Start(new HostOptions { UseStandardInput = true });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[host] the app did not start: {ex}");
                return 1;
            }

            using var stop = new ManualResetEventSlim();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
            void Stop(PosixSignalContext context)
            {
                context.Cancel = true;
                stop.Set();
            }

            // Settled: the UI thread idle for a second and no dialog waiting for the user; at most a
            // minute, unless a dialog is waiting for the user's answer.
            while (!HeadlessHost.WaitForIdle(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60)) && HeadlessHost.IsWaitingForUser && !stop.IsSet)
            {
            }
            var shown = Show(session, null);
            if (once)
            {
                var failed = HeadlessHost.UnhandledExceptions.Count > 0;
                session.Dispose();
                return failed ? 1 : 0;
            }

            Console.WriteLine("[host] running; Ctrl+C stops.");
            while (!stop.Wait(TimeSpan.FromSeconds(1)))
            {
                shown = Show(session, shown);
            }

            Console.WriteLine("[host] stopping.");
            session.Dispose();
            return 0;
        }

        private static string? Show(HostSession session, string? previous)
        {
            string screen;
            try
            {
                screen = session.DescribeScreen();
            }
            catch (Exception ex)
            {
                screen = $"(the screen could not be read: {ex.Message})";
            }

            if (screen != previous)
            {
                Console.WriteLine("----- screen -----");
                Console.WriteLine(screen);
                Console.WriteLine("------------------");
            }

            return screen;
        }
    }
}
