// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs), which needs the Windows
// App SDK. The one place that does the host's part, shared by the start (Program.cs) and the tests:
//   1. gives MAUI what the platform would, before the app is created: MainThread (internal
//      MainThread.SetCustomImplementation), DispatcherProvider.SetCurrent with the UI thread's
//      dispatcher, and the Essentials services (Essentials.cs);
//   2. calls MauiProgram.CreateMauiApp(), takes the IApplication from its services and calls
//      CreateWindow, as MauiWinUIApplication does;
//   3. attaches the window as the platform would (PlatformStandIn.cs): handler and MauiContext with the
//      dialog functions, AlertManager.Subscribe(), IsPlatformEnabled on its page, Loaded.
namespace MiveZo.Host
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Maui;
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Dispatching;
    using Microsoft.Maui.Hosting;

    /// <summary>Options of a start.</summary>
    public sealed class HostOptions
    {
        /// <summary>
        /// Folder for app data, cache, preferences, shared files and the error log. Default: the
        /// environment variable MIVEZO_DATA_DIR, else &lt;LocalApplicationData&gt;/MiveZo (~/.local/share/MiveZo).
        /// </summary>
        public string? DataDirectory { get; set; }

        /// <summary>
        /// Let dialogs (when standard input is a terminal) and the file picker (a line, terminal or piped)
        /// read standard input. The console start sets it; tests leave it off.
        /// </summary>
        public bool UseStandardInput { get; set; }

        /// <summary>Where the host prints what happens (dialogs, launches, shares, the screen). Default: Console.Out.</summary>
        public TextWriter? Output { get; set; }
    }

    /// <summary>A file or text the app shared (the share sheet).</summary>
    public sealed record SharedItem(string? Title, string? Text, string? SourcePath, string? SharedPath);

    /// <summary>A started app: what the WinUI host holds after start.</summary>
    public sealed class HostSession : IDisposable
    {
        private readonly MauiApp _app;
        private readonly Window _window;
        private readonly PageAttacher _pages;
        private readonly AsyncServiceScope _windowScope;
        private int _disposed;

        internal HostSession(MauiApp app, Window window, PageAttacher pages, AsyncServiceScope windowScope)
        {
            _app = app;
            _window = window;
            _pages = pages;
            _windowScope = windowScope;
        }

        /// <summary>The app's services (MauiApp.Services).</summary>
        public IServiceProvider Services => _app.Services;

        /// <summary>The page the window shows now.</summary>
        public Page? Page => _window.Page;

        public T GetRequiredService<T>() where T : notnull => Services.GetRequiredService<T>();

        /// <summary>Text of what the window shows (read on the UI thread).</summary>
        public string DescribeScreen() => HeadlessHost.RunOnUi(() => ScreenText.Describe(_window));

        /// <summary>
        /// Closes the window and disposes the app (as closing the app does). Answers and picked files
        /// still queued are dropped.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                HeadlessHost.RunOnUi(() =>
                {
                    _pages.Detach();
                    (_window as IWindow).Destroying();
                });
            }
            catch (Exception ex)
            {
                HeadlessHost.ReportUnhandled(ex);
            }

            try
            {
                // Async disposal covers services that are only IAsyncDisposable.
                _windowScope.DisposeAsync().AsTask().GetAwaiter().GetResult();
                _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                HeadlessHost.ReportUnhandled(ex);
            }

            HeadlessHost.SessionEnded(this);
        }
    }

    /// <summary>The host stand-in: starts the app as the WinUI host does, and the hooks tests use.</summary>
    public static class HeadlessHost
    {
        private const string DataDirectoryVariable = "MIVEZO_DATA_DIR";
        private const string PickFileVariable = "MIVEZO_PICK_FILE";

        private static readonly object Gate = new();
        private static readonly ConcurrentQueue<QueuedAnswer> Answers = new();
        private static readonly ConcurrentQueue<string?> PickedFiles = new();
        private static readonly List<string> Launched = new();
        private static readonly List<SharedItem> Shared = new();
        private static readonly List<HostDialog> DialogList = new();
        private static readonly List<Exception> Unhandled = new();
        private static readonly SemaphoreSlim StandardInput = new(1, 1);
        private static bool _platformInstalled;
        private static int _waitingForUser;
        private static HostSession? _current;
        private static TextWriter _output = Console.Out;
        private static bool _useStandardInput;
        private static string? _dataDirectory;

        /// <summary>Root of the host's data (see <see cref="HostOptions.DataDirectory"/>).</summary>
        internal static string DataDirectory => _dataDirectory ??= DefaultDataDirectory();

        /// <summary>FileSystem.AppDataDirectory: &lt;data&gt;/data.</summary>
        internal static string AppDataDirectory => Path.Combine(DataDirectory, "data");

        /// <summary>FileSystem.CacheDirectory: &lt;data&gt;/cache.</summary>
        internal static string CacheDirectory => Path.Combine(DataDirectory, "cache");

        /// <summary>Where shared files are copied: &lt;data&gt;/shared.</summary>
        internal static string SharedDirectory => Path.Combine(DataDirectory, "shared");

        /// <summary>Preferences file: &lt;data&gt;/data/preferences.json.</summary>
        internal static string PreferencesFile => Path.Combine(AppDataDirectory, "preferences.json");

        /// <summary>Log of unhandled UI exceptions (as the WinUI host's startup-error.log): &lt;data&gt;/startup-error.log.</summary>
        private static string ErrorLogFile => Path.Combine(DataDirectory, "startup-error.log");

        /// <summary>The app package: the app's output folder, where its bundled raw assets are (FileSystem.OpenAppPackageFileAsync).</summary>
        internal static string PackageDirectory => Path.GetDirectoryName(typeof(MauiProgram).Assembly.Location)!;

        /// <summary>URIs (and file:// URIs of files) the app opened through Launcher, in order.</summary>
        public static IReadOnlyList<string> LaunchedUris
        {
            get { lock (Gate) return Launched.ToList(); }
        }

        /// <summary>What the app shared, in order; shared files are copied into <see cref="SharedDirectory"/>.</summary>
        public static IReadOnlyList<SharedItem> SharedItems
        {
            get { lock (Gate) return Shared.ToList(); }
        }

        /// <summary>Dialogs the app showed, with the answers given, in order.</summary>
        public static IReadOnlyList<HostDialog> Dialogs
        {
            get { lock (Gate) return DialogList.ToList(); }
        }

        /// <summary>Unhandled UI exceptions (logged and marked handled, as the WinUI host does).</summary>
        internal static IReadOnlyList<Exception> UnhandledExceptions
        {
            get { lock (Gate) return Unhandled.ToList(); }
        }

        /// <summary>Decides Launcher.CanOpenAsync (default: every URI can be opened).</summary>
        public static Func<Uri, bool>? CanOpenUri { get; set; }

        internal static bool CanAskStandardInput => _useStandardInput && !Console.IsInputRedirected;

        /// <summary>A dialog or the file picker is waiting for a line of standard input.</summary>
        internal static bool IsWaitingForUser => Volatile.Read(ref _waitingForUser) > 0;

        /// <summary>
        /// Starts the app as the WinUI host does and returns it once its window is attached and Loaded
        /// has been raised. Stops a previous session first (the app's statics, such as
        /// Application.Current, are process-wide), which drops the answers and picked files queued for
        /// it; the records (launches, shares, dialogs, unhandled exceptions) start empty. Call it from
        /// any thread but the UI thread.
        /// </summary>
        public static HostSession Start(HostOptions options)
        {
            var ui = UiThread.Instance;
            if (ui.IsCurrent)
            {
                throw new InvalidOperationException("HeadlessHost.Start can not be called on the UI thread.");
            }

            // A new start stops the previous app.
            _current?.Dispose();

            lock (Gate)
            {
                _output = options.Output ?? Console.Out;
                _useStandardInput = options.UseStandardInput;
                _dataDirectory = Path.GetFullPath(options.DataDirectory ?? DefaultDataDirectory());
                Launched.Clear();
                Shared.Clear();
                DialogList.Clear();
                Unhandled.Clear();
            }

            Directory.CreateDirectory(AppDataDirectory);
            Directory.CreateDirectory(CacheDirectory);

            // 1. What the platform gives MAUI before the app is created.
            InstallPlatform(ui);
            Print($"[host] data folder {DataDirectory}; app package {PackageDirectory}");

            // 2 and 3, on the UI thread as on the platform.
            var session = RunOnUi(() => CreateAndAttach(ui));
            lock (Gate)
            {
                _current = session;
            }

            return session;
        }

        private static void InstallPlatform(UiThread ui)
        {
            lock (Gate)
            {
                if (_platformInstalled)
                {
                    return;
                }

                // MainThread: only the internal MainThread.SetCustomImplementation(Func<bool>, Action<Action>)
                // makes MainThread.* work on plain net10.0.
                var setMainThread = typeof(MainThread).GetMethod(
                        "SetCustomImplementation",
                        BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                        null,
                        new[] { typeof(Func<bool>), typeof(Action<Action>) },
                        null)
                    ?? throw new MissingMethodException(typeof(MainThread).FullName, "SetCustomImplementation(Func<bool>, Action<Action>)");
                setMainThread.Invoke(null, new object[] { (Func<bool>)(() => ui.IsCurrent), (Action<Action>)ui.Post });

                // Bound values, Dispatcher.Dispatch and CreateTimer: the UI thread's dispatcher.
                DispatcherProvider.SetCurrent(new UiDispatcherProvider(ui));

                // Preferences, FileSystem, Launcher, Share, FilePicker, DeviceInfo.
                EssentialsInstaller.Install();
                _platformInstalled = true;
            }
        }

        private static HostSession CreateAndAttach(UiThread ui)
        {
            // MauiWinUIApplication.OnLaunched: CreateMauiApp(), the application from the services, its handler.
            var app = MauiProgram.CreateMauiApp();
            var application = app.Services.GetRequiredService<IApplication>();
            var applicationContext = new MauiContext(new PlatformServiceProvider(app.Services, ui.Dispatcher));
            if (application is Element applicationElement)
            {
                applicationElement.Handler = new StandInHandler(applicationContext, "Application (host stand-in)");
            }

            // CreatePlatformWindow: IApplication.CreateWindow(activation state), a window scope, the window handler.
            var window = application.CreateWindow(new ActivationState(applicationContext)) as Window
                ?? throw new InvalidOperationException("The app's CreateWindow did not return a Microsoft.Maui.Controls.Window.");
            var pages = new PageAttacher(window);
            var windowScope = app.Services.CreateAsyncScope();
            var windowContext = new MauiContext(new PlatformServiceProvider(windowScope.ServiceProvider, ui.Dispatcher));
            foreach (var service in windowScope.ServiceProvider.GetServices<IMauiInitializeScopedService>())
            {
                service.Initialize(windowScope.ServiceProvider);
            }

            // The window's lifecycle as the platform reports it (Created starts the app: App.OnStart).
            var windowLifecycle = (IWindow)window;
            windowLifecycle.Created();
            windowLifecycle.Activated();

            // The window handler. When it connects: the alert subscription (AlertManager.Subscribe(),
            // which finds the dialog functions in the handler's MauiContext) and IsPlatformEnabled on the
            // page, which sends out alerts the page held back (MAUI raised the page's Loaded when the
            // app's CreateWindow gave it the window).
            var windowHandler = new StandInHandler(windowContext, "Window (host stand-in)", _ =>
            {
                MauiInternals.SubscribeAlertManager(window);
                pages.EnableAll();
            });
            try
            {
                window.Handler = windowHandler;
            }
            catch (Exception ex) when (window.Handler == windowHandler)
            {
                // A handler of the window's events threw: an unhandled UI exception, logged and handled
                // as the WinUI host does.
                ReportUnhandled(ex);
            }

            // Loaded on the page where MAUI has not raised it.
            pages.LoadAll();

            Print($"[host] window '{window.Title}' shows {window.Page?.GetType().FullName ?? "(no page)"}");
            return new HostSession(app, window, pages, windowScope);
        }

        // ----- hooks for tests -----

        /// <summary>Queues the answer to the next alert: true clicks the accept button, false the cancel button.</summary>
        public static void AnswerAlert(bool accept) => Answers.Enqueue(new QueuedAnswer(DialogKind.Alert, accept ? "true" : "false"));

        /// <summary>Queues the button to click in the next action sheet (null dismisses it).</summary>
        public static void AnswerActionSheet(string? button) => Answers.Enqueue(new QueuedAnswer(DialogKind.ActionSheet, button));

        /// <summary>Sets the file the next file picker returns (null: the user cancels). Queue several for several picks.</summary>
        public static void PickFile(string? path) => PickedFiles.Enqueue(path);

        /// <summary>Runs <paramref name="action"/> on the UI thread and waits (inline when on it).</summary>
        public static void RunOnUi(Action action) => UiThread.Instance.Invoke(action);

        /// <summary>Runs <paramref name="func"/> on the UI thread, waits and returns its result.</summary>
        public static T RunOnUi<T>(Func<T> func)
        {
            T result = default!;
            UiThread.Instance.Invoke(() => result = func());
            return result;
        }

        /// <summary>Runs async code on the UI thread (its awaits come back to it); the returned task completes when it has finished.</summary>
        public static Task RunOnUiAsync(Func<Task> work)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            UiThread.Instance.Post(async () =>
            {
                try
                {
                    await work();
                    done.SetResult();
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        /// <summary>Runs async code on the UI thread and returns its result.</summary>
        public static Task<T> RunOnUiAsync<T>(Func<Task<T>> work)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            UiThread.Instance.Post(async () =>
            {
                try
                {
                    done.SetResult(await work());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        /// <summary>Waits until <paramref name="condition"/> (checked on the UI thread) holds; false on timeout (default 30 s).</summary>
        public static bool WaitUntil(Func<bool> condition, TimeSpan? timeout = null)
        {
            var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
            while (true)
            {
                if (RunOnUi(condition))
                {
                    return true;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Waits until the UI thread has had nothing to do, and no dialog has waited for the user, for
        /// <paramref name="quiet"/> (default 300 ms); false on timeout (default 30 s). Work on other
        /// threads is not seen until it posts back.
        /// </summary>
        public static bool WaitForIdle(TimeSpan? quiet = null, TimeSpan? timeout = null)
        {
            var quietFor = quiet ?? TimeSpan.FromMilliseconds(300);
            var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
            var idleSince = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline)
            {
                if (!UiThread.Instance.IsIdle || Volatile.Read(ref _waitingForUser) > 0)
                {
                    idleSince = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - idleSince >= quietFor)
                {
                    return true;
                }

                Thread.Sleep(10);
            }

            return false;
        }

        // ----- used by the stand-ins -----

        internal static void Print(string line)
        {
            var output = _output;
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        internal static void ReportUnhandled(Exception ex)
        {
            lock (Gate)
            {
                Unhandled.Add(ex);
            }

            // As the WinUI host: logged to startup-error.log (failures to log are swallowed), then handled.
            try
            {
                Directory.CreateDirectory(DataDirectory);
                File.AppendAllText(ErrorLogFile, $"{DateTime.Now:O}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch
            {
            }

            try
            {
                Console.Error.WriteLine($"[host] unhandled UI exception (logged, handled): {ex}");
            }
            catch
            {
            }
        }

        internal static void RecordLaunch(string uri)
        {
            lock (Gate)
            {
                Launched.Add(uri);
            }

            Print($"[launcher] opened {uri}");
        }

        internal static void RecordShare(SharedItem item)
        {
            lock (Gate)
            {
                Shared.Add(item);
            }

            if (item.SharedPath is not null)
            {
                Print($"[share] file '{item.Title}': {item.SourcePath} (copied to {item.SharedPath})");
            }
            else
            {
                Print($"[share] text '{item.Title}': {item.Text}");
            }
        }

        internal static void RecordDialog(HostDialog dialog)
        {
            lock (Gate)
            {
                DialogList.Add(dialog);
            }
        }

        internal static bool TryDequeueAnswer(DialogKind kind, out string? value)
        {
            if (Answers.TryDequeue(out var answer))
            {
                if (answer.Kind != kind)
                {
                    ReportUnhandled(new InvalidOperationException($"The queued answer was for a {answer.Kind} dialog, but the app showed a {kind} dialog; the answer '{answer.Value}' is used as typed."));
                }

                value = answer.Value;
                return true;
            }

            value = null;
            return false;
        }

        internal static async Task<string?> NextPickedFileAsync()
        {
            if (PickedFiles.TryDequeue(out var queued))
            {
                return queued;
            }

            var fromEnvironment = Environment.GetEnvironmentVariable(PickFileVariable);
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
            {
                return fromEnvironment;
            }

            if (_useStandardInput)
            {
                return await ReadStandardInputLineAsync("[file picker] path of the file (empty = cancel): ").ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>Reads a line of standard input off the UI thread (a dialog does not block it); null at its end.</summary>
        internal static async Task<string?> ReadStandardInputLineAsync(string prompt)
        {
            // A dialog waiting for the user keeps the host from counting as idle.
            Interlocked.Increment(ref _waitingForUser);
            await StandardInput.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!Console.IsInputRedirected)
                {
                    Print(prompt);
                }

                return await Task.Run(Console.ReadLine).ConfigureAwait(false);
            }
            finally
            {
                StandardInput.Release();
                Interlocked.Decrement(ref _waitingForUser);
            }
        }

        internal static void SessionEnded(HostSession session)
        {
            lock (Gate)
            {
                if (ReferenceEquals(_current, session))
                {
                    _current = null;
                }
            }

            // Unused answers and picked files do not carry over to the next start.
            Answers.Clear();
            PickedFiles.Clear();
        }

        private static string DefaultDataDirectory()
        {
            var fromEnvironment = Environment.GetEnvironmentVariable(DataDirectoryVariable);
            if (!string.IsNullOrWhiteSpace(fromEnvironment))
            {
                return fromEnvironment;
            }

            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local))
            {
                local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }

            return Path.Combine(local, "MiveZo");
        }
    }
}
