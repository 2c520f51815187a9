/*
 * Delays an async action and runs only the latest one, because each call cancels the previous
 * call's wait. With the 350 ms default, calls at 0 and 200 ms run only the second action, at about
 * 550 ms. A superseded call returns quietly.
 */
namespace MiveZo.Services;

public sealed class SearchDebouncer : IDisposable
{
    private readonly object _sync = new();
    private CancellationTokenSource? _pending;

    public async Task RunAsync(Func<Task> action, int delayMilliseconds = 350)
    {
        CancellationTokenSource current;
        lock (_sync)
        {
            _pending?.Cancel();
            _pending?.Dispose();
            _pending = new CancellationTokenSource();
            current = _pending;
        }

        try
        {
            await Task.Delay(delayMilliseconds, current.Token).ConfigureAwait(false);
            await action().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested)
        {
        }
    }

    public void Cancel()
    {
        lock (_sync)
        {
            _pending?.Cancel();
            _pending?.Dispose();
            _pending = null;
        }
    }

    public void Dispose()
    {
        Cancel();
    }
}
