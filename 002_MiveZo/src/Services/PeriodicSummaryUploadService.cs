/*
 * Runs a background loop that uploads the daily sales summary to the remote service while periodic
 * upload is enabled in the upload settings store. Start and RestartFromSettings cancel any running
 * loop under a lock and start a new one only if periodic upload is on, while Stop and Dispose only
 * cancel. The loop wakes at a fixed short period, and TryUploadIfDueAsync uses the stored
 * last-success time to decide whether an upload is due. It then builds the payload from the
 * reports layer and records the time only after a successful response.
 */
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.Controllers;
using MiveZo.DS.Entities;

namespace MiveZo.Services;

/// <summary>
/// Background uploader like desktop <c>UploadSalesman_DailySummary</c> periodic mode. Waits
/// <see cref="UploadDailySummarySettings.IntervalHours"/> between successful uploads and shows an alert
/// when the service reports a failure.
/// </summary>
public sealed class PeriodicSummaryUploadService : IPeriodicSummaryUploadService, IDisposable
{
    private readonly IUploadDailySummarySettingsStore _settingsStore;
    private readonly ILorveRelSellevexClient _lorveRel;
    private readonly IDatabaseService _database;
    private readonly IAppBootstrapService _bootstrap;
    private readonly ReportsBLL _reportsBll;
    private readonly SettingsBLL _settingsBll;
    private readonly AppState _appState;

    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private bool _disposed;

    private readonly object _gate = new();

    public PeriodicSummaryUploadService(
        IUploadDailySummarySettingsStore settingsStore,
        ILorveRelSellevexClient lorveRel,
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        ReportsBLL reportsBll,
        SettingsBLL settingsBll,
        AppState appState)
    {
        _settingsStore = settingsStore;
        _lorveRel = lorveRel;
        _database = database;
        _bootstrap = bootstrap;
        _reportsBll = reportsBll;
        _settingsBll = settingsBll;
        _appState = appState;
    }

    public void Start()
    {
        RestartFromSettings();
    }

    public void RestartFromSettings()
    {
        lock (_gate)
        {
            // The previous loop is cancelled before settings are read, so calling this again
            // applies changed settings; the old task is not awaited.
            StopLocked();
            var settings = _settingsStore.Load();
            if (!settings.UploadPeriodically)
                return;

            _loopCts = new CancellationTokenSource();
            var token = _loopCts.Token;
            _loopTask = Task.Run(() => RunLoopAsync(token));
        }
    }

    public void Stop()
    {
        lock (_gate)
            StopLocked();
    }

    private void StopLocked()
    {
        try
        {
            _loopCts?.Cancel();
        }
        catch
        {
            // ignored
        }

        _loopCts?.Dispose();
        _loopCts = null;
        _loopTask = null;
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            // The first attempt waits 15 seconds, and cancelling during that wait ends the loop
            // without uploading.
            await Task.Delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TryUploadIfDueAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Swallow unexpected errors so one failed attempt does not kill the loop.
            }

            // Settings are re-read each round, so turning periodic upload off ends the loop after
            // the current attempt.
            var settings = _settingsStore.Load();
            if (!settings.UploadPeriodically)
                return;

            var intervalHours = Math.Max(1, settings.IntervalHours);
            try
            {
                // The interval is at least one hour, so this is 60 or more minutes capped to 30,
                // and the loop wakes every 30 minutes; the due check sets the real spacing.
                // Example: with a 12-hour interval and the last success 11.5 hours ago, this wake
                // skips and the next one uploads.
                await Task.Delay(TimeSpan.FromMinutes(Math.Min(30, intervalHours * 60)), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task TryUploadIfDueAsync(CancellationToken ct)
    {
        var settings = _settingsStore.Load();
        if (!settings.UploadPeriodically)
            return;

        if (string.IsNullOrWhiteSpace(settings.UserId)
            || string.IsNullOrWhiteSpace(settings.AuthToken)
            || string.IsNullOrWhiteSpace(settings.SelectedLocation)
            || string.Equals(settings.SelectedLocation, "---Select Location---", StringComparison.Ordinal))
        {
            return;
        }

        var interval = TimeSpan.FromHours(Math.Max(1, settings.IntervalHours));
        // With no recorded success, an upload is due at once.
        if (settings.LastPeriodicUploadUtc is { } last && DateTime.UtcNow - last < interval)
            return;

        await _bootstrap.InitializeAsync().ConfigureAwait(false);
        if (!_database.IsReady)
            return;

        var app = _settingsBll.Load(_database.PosIniPath);
        var fmt = string.IsNullOrWhiteSpace(app.DateFormat) ? "dd/MM/yyyy" : app.DateFormat;
        var dateYmd = DateTime.Today.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        // The report date follows the app's date format, dd/MM/yyyy when none is set, while the
        // web API date uses its own fixed pattern; both come from today's local date in invariant
        // culture.
        var dateWebApi = DateTime.Today.ToString("MM/ dd/ yyyy", System.Globalization.CultureInfo.InvariantCulture);

        var payload = _reportsBll.BuildDailySummaryUploadPayload(dateYmd, _appState.BillTaxMode, out _);
        // Without a payload nothing is sent and no time is recorded, so the next wake tries again.
        if (payload is null)
            return;

        var response = await _lorveRel
            .UploadDailyReportAsync(
                settings.UserId,
                settings.AuthToken,
                settings.SelectedLocation,
                dateWebApi,
                payload,
                ct)
            .ConfigureAwait(false);

        // Only success moves the last-upload time, so a failed attempt is retried about 30 minutes
        // later instead of after the full interval.
        if (response.IsSuccess)
        {
            _settingsStore.SetLastPeriodicUploadUtc(DateTime.UtcNow);
        }
        else if (string.Equals(response.ResponseStatus, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            var msg = string.IsNullOrWhiteSpace(response.ResponseMessage)
                ? "Periodic upload of daily summary failed."
                : $"Periodic upload of daily summary failed.\nReason: {response.ResponseMessage}";
            // A response with status Failed shows an alert on the UI thread, on the first window's
            // page; other non-success responses pass silently.
            await MainThread
                .InvokeOnMainThreadAsync(async () =>
                {
                    var page = Application.Current?.Windows.FirstOrDefault()?.Page;
                    if (page is not null)
                        await page.DisplayAlert("Failed", msg, "OK");
                })
                .ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Repeated calls stop only once.
        if (_disposed)
            return;
        _disposed = true;
        Stop();
    }
}
