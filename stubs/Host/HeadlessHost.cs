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

        /// <summary>The app package (where its bundled raw assets are). Default: the app's output folder.</summary>
        public string? PackageDirectory { get; set; }

        /// <summary>
        /// Let dialogs (when standard input is a terminal) and the file picker (a line, terminal or piped)
        /// read standard input. The console start sets it; tests leave it off.
        /// </summary>
        public bool UseStandardInput { get; set; }

        /// <summary>Where the host prints what happens (dialogs, launches, shares, the screen). Default: Console.Out.</summary>
        public TextWriter? Output { get; set; }
    }

    /// <summary>A file or text the app shared (the share sheet).</summary>
    public sealed record SharedItem(string? Title, string? Text, string? Uri, string? SourcePath, string? SharedPath)
    {
        public bool IsFile => SharedPath is not null;
    }

    /// <summary>A started app: what the WinUI host holds after start.</summary>
    public sealed class HostSession : IDisposable
    {
        private readonly PageAttacher _pages;
        private readonly IServiceScope _windowScope;
        private int _disposed;

        internal HostSession(MauiApp app, IApplication application, Window window, PageAttacher pages, IServiceScope windowScope)
        {
            App = app;
            Application = application;
            Window = window;
            _pages = pages;
            _windowScope = windowScope;
        }

        /// <summary>What MauiProgram.CreateMauiApp() returned.</summary>
        public MauiApp App { get; }

        /// <summary>The app's services (MauiApp.Services).</summary>
        public IServiceProvider Services => App.Services;

        /// <summary>The app's Application (its App class).</summary>
        public IApplication Application { get; }

        /// <summary>The window the app created.</summary>
        public Window Window { get; }

        /// <summary>The page the window shows now.</summary>
        public Page? Page => Window.Page;

        public T GetRequiredService<T>() where T : notnull => Services.GetRequiredService<T>();

        /// <summary>Text of what the window shows (read on the UI thread).</summary>
        public string DescribeScreen() => HeadlessHost.RunOnUi(() => ScreenText.Describe(Window));

        /// <summary>
        /// Closes the window and disposes the app (as closing the app does). Answers and picked files
        /// still queued are dropped.
        /// </summary>
        public void Dispose() => Stop(clearQueuedInput: true);

        internal void Stop(bool clearQueuedInput)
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
                    (Window as IWindow).Destroying();
                });
            }
            catch (Exception ex)
            {
                HeadlessHost.ReportUnhandled(ex);
            }

            try
            {
                // Async disposal covers services that are only IAsyncDisposable.
                if (_windowScope is IAsyncDisposable asyncScope)
                {
                    asyncScope.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
                else
                {
                    _windowScope.Dispose();
                }

                App.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                HeadlessHost.ReportUnhandled(ex);
            }

            HeadlessHost.SessionEnded(this, clearQueuedInput);
        }
    }

    /// <summary>The host stand-in: starts the app as the WinUI host does, and the hooks tests use.</summary>
    public static class HeadlessHost
    {
        public const string DataDirectoryVariable = "MIVEZO_DATA_DIR";
        public const string PickFileVariable = "MIVEZO_PICK_FILE";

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
        private static string? _packageDirectory;

        /// <summary>The running app, if any.</summary>
        public static HostSession? Current => _current;

        /// <summary>Root of the host's data (see <see cref="HostOptions.DataDirectory"/>).</summary>
        public static string DataDirectory => _dataDirectory ??= DefaultDataDirectory();

        /// <summary>FileSystem.AppDataDirectory: &lt;data&gt;/data.</summary>
        public static string AppDataDirectory => Path.Combine(DataDirectory, "data");

        /// <summary>FileSystem.CacheDirectory: &lt;data&gt;/cache.</summary>
        public static string CacheDirectory => Path.Combine(DataDirectory, "cache");

        /// <summary>Where shared files are copied: &lt;data&gt;/shared.</summary>
        public static string SharedDirectory => Path.Combine(DataDirectory, "shared");

        /// <summary>Preferences file: &lt;data&gt;/data/preferences.json.</summary>
        public static string PreferencesFile => Path.Combine(AppDataDirectory, "preferences.json");

        /// <summary>Log of unhandled UI exceptions (as the WinUI host's startup-error.log): &lt;data&gt;/startup-error.log.</summary>
        public static string ErrorLogFile => Path.Combine(DataDirectory, "startup-error.log");

        /// <summary>The app package: the folder its bundled raw assets are read from (FileSystem.OpenAppPackageFileAsync).</summary>
        public static string PackageDirectory => _packageDirectory ??= DefaultPackageDirectory();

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
        public static IReadOnlyList<Exception> UnhandledExceptions
        {
            get { lock (Gate) return Unhandled.ToList(); }
        }

        /// <summary>Answers dialogs when no answer is queued (before standard input and the defaults). Return as for <see cref="Answer"/>.</summary>
        public static Func<HostDialog, string?>? DialogResponder { get; set; }

        /// <summary>Decides Launcher.CanOpenAsync / TryOpenAsync (default: every URI can be opened).</summary>
        public static Func<Uri, bool>? CanOpenUri { get; set; }

        /// <summary>Raised (on the thread that showed it) after a dialog was answered.</summary>
        public static event Action<HostDialog>? DialogShown;

        internal static bool CanAskStandardInput => _useStandardInput && !Console.IsInputRedirected;

        /// <summary>A dialog or the file picker is waiting for a line of standard input.</summary>
        internal static bool IsWaitingForUser => Volatile.Read(ref _waitingForUser) > 0;

        /// <summary>
        /// Starts the app as the WinUI host does and returns it once its window is attached and Loaded
        /// has been raised. Stops a previous session first (the app's statics, such as
        /// Application.Current, are process-wide). Answers and picked files queued before the start
        /// are kept (the app may ask while it starts); the records (launches, shares, dialogs,
        /// unhandled exceptions) start empty. Call it from any thread but the UI thread.
        /// </summary>
        public static HostSession Start(HostOptions? options = null)
        {
            options ??= new HostOptions();
            var ui = UiThread.Instance;
            if (ui.IsCurrent)
            {
                throw new InvalidOperationException("HeadlessHost.Start can not be called on the UI thread.");
            }

            // A new start stops the previous app; what was queued for the new start stays.
            _current?.Stop(clearQueuedInput: false);

            lock (Gate)
            {
                _output = options.Output ?? Console.Out;
                _useStandardInput = options.UseStandardInput;
                _dataDirectory = Path.GetFullPath(options.DataDirectory ?? DefaultDataDirectory());
                _packageDirectory = Path.GetFullPath(options.PackageDirectory ?? DefaultPackageDirectory());
                Launched.Clear();
                Shared.Clear();
                DialogList.Clear();
                Unhandled.Clear();
            }

            // Answers and picked files queued before the start stay: the app may ask while it starts.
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
            var windowScope = app.Services.CreateScope();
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
            return new HostSession(app, application, window, pages, windowScope);
        }

        // ----- hooks for tests -----

        /// <summary>Queues the answer to the next alert: true clicks the accept button, false the cancel button.</summary>
        public static void AnswerAlert(bool accept) => Answers.Enqueue(new QueuedAnswer(DialogKind.Alert, accept ? "true" : "false"));

        /// <summary>Queues the button to click in the next action sheet (null dismisses it).</summary>
        public static void AnswerActionSheet(string? button) => Answers.Enqueue(new QueuedAnswer(DialogKind.ActionSheet, button));

        /// <summary>Queues the text to type in the next prompt and accept (null clicks cancel).</summary>
        public static void AnswerPrompt(string? text) => Answers.Enqueue(new QueuedAnswer(DialogKind.Prompt, text));

        /// <summary>
        /// Queues an answer to the next dialog of any kind: the text of the button to click (an alert's
        /// accept or cancel, an action sheet's option) or the text to type in a prompt.
        /// </summary>
        public static void Answer(string? buttonOrText) => Answers.Enqueue(new QueuedAnswer(null, buttonOrText));

        /// <summary>Queued answers not used yet.</summary>
        public static int PendingAnswers => Answers.Count;

        /// <summary>Drops queued answers and picked files (also done when a session ends).</summary>
        public static void ClearQueuedInput()
        {
            Answers.Clear();
            PickedFiles.Clear();
        }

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

        /// <summary>Runs async test code on the UI thread (its awaits come back to it) and waits for it to finish (60 s at most).</summary>
        public static void RunOnUi(Func<Task> work) => RunOnUi(work, TimeSpan.FromSeconds(60));

        /// <summary>Runs async test code on the UI thread and waits for it to finish.</summary>
        public static void RunOnUi(Func<Task> work, TimeSpan timeout)
        {
            if (UiThread.Instance.IsCurrent)
            {
                throw new InvalidOperationException("Waiting on the UI thread for UI work would deadlock; await RunOnUiAsync instead.");
            }

            Wait(RunOnUiAsync(work), timeout);
        }

        /// <summary>Runs async test code on the UI thread and waits for its result (60 s at most).</summary>
        public static T RunOnUi<T>(Func<Task<T>> work) => RunOnUi(work, TimeSpan.FromSeconds(60));

        /// <summary>Runs async test code on the UI thread and waits for its result.</summary>
        public static T RunOnUi<T>(Func<Task<T>> work, TimeSpan timeout)
        {
            if (UiThread.Instance.IsCurrent)
            {
                throw new InvalidOperationException("Waiting on the UI thread for UI work would deadlock; await RunOnUiAsync instead.");
            }

            var task = RunOnUiAsync(work);
            Wait(task, timeout);
            return task.Result;
        }

        /// <summary>Runs async code on the UI thread; the returned task completes when it has finished.</summary>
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

            if (item.IsFile)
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

            DialogShown?.Invoke(dialog);
        }

        internal static bool TryDequeueAnswer(DialogKind kind, out string? value)
        {
            if (Answers.TryDequeue(out var answer))
            {
                if (answer.Kind is { } expected && expected != kind)
                {
                    ReportUnhandled(new InvalidOperationException($"The queued answer was for a {expected} dialog, but the app showed a {kind} dialog; the answer '{answer.Value}' is used as typed."));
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

        internal static void SessionEnded(HostSession session, bool clearQueuedInput)
        {
            lock (Gate)
            {
                if (ReferenceEquals(_current, session))
                {
                    _current = null;
                }
            }

            // Unused answers and picked files do not carry over to the next start.
            if (clearQueuedInput)
            {
                ClearQueuedInput();
            }
        }

        private static void Wait(Task task, TimeSpan timeout)
        {
            if (!task.Wait(timeout))
            {
                throw new TimeoutException("The UI work did not finish in time.");
            }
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

        private static string DefaultPackageDirectory()
        {
            var appAssembly = typeof(MauiProgram).Assembly.Location;
            return string.IsNullOrEmpty(appAssembly) ? AppContext.BaseDirectory : Path.GetDirectoryName(appAssembly)!;
        }
    }
}
