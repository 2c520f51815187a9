// Stands in for the WinUI host's part (002_MiveZo/src/WinUI/app.windows.cs): the UI thread and its
// dispatcher, which WinUI supplies on Windows. One dedicated thread runs a queue of work in order;
// MainThread, the MAUI dispatcher, its timers and the thread's SynchronizationContext (so that an
// `await` on the UI thread comes back to it) all post to that queue.
namespace MiveZo.Host
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Maui.Dispatching;

    /// <summary>The stand-in host's one UI thread.</summary>
    internal sealed class UiThread
    {
        private readonly BlockingCollection<Action> _queue = new();
        private readonly Thread _thread;
        private int _pending;

        private UiThread()
        {
            Dispatcher = new UiDispatcher(this);
            _thread = new Thread(Run) { IsBackground = true, Name = "MiveZo UI thread (host stand-in)" };
            _thread.Start();
        }

        public static UiThread Instance { get; } = new();

        public UiDispatcher Dispatcher { get; }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        /// <summary>True when no queued work is waiting or running.</summary>
        public bool IsIdle => Volatile.Read(ref _pending) == 0;

        public void Post(Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            Interlocked.Increment(ref _pending);
            _queue.Add(action);
        }

        /// <summary>Runs <paramref name="action"/> on the UI thread and waits for it (inline when already on it).</summary>
        public void Invoke(Action action)
        {
            if (IsCurrent)
            {
                action();
                return;
            }

            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { action(); done.SetResult(); }
                catch (Exception ex) { done.SetException(ex); }
            });
            done.Task.GetAwaiter().GetResult();
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext(this));
            foreach (var work in _queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    // As the WinUI host does: an unhandled UI exception is logged and marked handled,
                    // so the app keeps running.
                    HeadlessHost.ReportUnhandled(ex);
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            }
        }
    }

    internal sealed class UiSynchronizationContext : SynchronizationContext
    {
        private readonly UiThread _ui;

        public UiSynchronizationContext(UiThread ui) => _ui = ui;

        public override void Post(SendOrPostCallback d, object? state) => _ui.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => _ui.Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>The dispatcher of the UI thread (what WinUI's DispatcherQueue is on Windows).</summary>
    internal sealed class UiDispatcher : IDispatcher
    {
        private readonly UiThread _ui;

        public UiDispatcher(UiThread ui) => _ui = ui;

        public bool IsDispatchRequired => !_ui.IsCurrent;

        public bool Dispatch(Action action)
        {
            _ui.Post(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            ArgumentNullException.ThrowIfNull(action);
            Timer? timer = null;
            timer = new Timer(
                _ =>
                {
                    timer?.Dispose();
                    _ui.Post(action);
                },
                null,
                Timeout.Infinite,
                Timeout.Infinite);
            timer.Change(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);
            return true;
        }

        public IDispatcherTimer CreateTimer() => new UiDispatcherTimer(_ui);
    }

    /// <summary>A dispatcher timer whose Tick runs on the UI thread (started and stopped there, as the app does).</summary>
    internal sealed class UiDispatcherTimer : IDispatcherTimer
    {
        private readonly UiThread _ui;
        private Timer? _timer;

        public UiDispatcherTimer(UiThread ui) => _ui = ui;

        public event EventHandler? Tick;

        public TimeSpan Interval { get; set; }

        public bool IsRepeating { get; set; } = true;

        public bool IsRunning => _timer is not null;

        public void Start()
        {
            if (_timer is not null)
            {
                return;
            }

            Timer? timer = null;
            var interval = Interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : Interval;
            timer = new Timer(_ => _ui.Post(() => OnTick(timer!)), null, interval, IsRepeating ? interval : Timeout.InfiniteTimeSpan);
            _timer = timer;
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick(Timer timer)
        {
            // A tick queued before Stop (or before a new Start) is dropped.
            if (!ReferenceEquals(timer, _timer))
            {
                return;
            }

            if (!IsRepeating)
            {
                Stop();
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Gives MAUI the UI thread's dispatcher on the UI thread (none elsewhere, as on a platform).</summary>
    internal sealed class UiDispatcherProvider : IDispatcherProvider
    {
        private readonly UiThread _ui;

        public UiDispatcherProvider(UiThread ui) => _ui = ui;

        public IDispatcher? GetForCurrentThread() => _ui.IsCurrent ? _ui.Dispatcher : null;
    }
}
