using MiveZo.BLL.Settings;
using MiveZo.Controllers;

namespace MiveZo.Services;

/// <summary>
/// The start's one-time setup: database and ini in place, reference tables ensured, settings and
/// the licence applied to AppState. Every caller shares the same task, so it runs once. It depends
/// on no screen state, since the states themselves wait for it.
/// </summary>
public sealed class AppBootstrapService : IAppBootstrapService
{
    private readonly IDatabaseService database;
    private readonly DatabaseSchemaEnsure schemaEnsure;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private readonly ILicenseService license;
    private readonly object sync = new();
    private Task? initializeTask;

    public AppBootstrapService(
        IDatabaseService database,
        DatabaseSchemaEnsure schemaEnsure,
        SettingsBLL settingsBll,
        AppState appState,
        ILicenseService license)
    {
        this.database = database;
        this.schemaEnsure = schemaEnsure;
        this.settingsBll = settingsBll;
        this.appState = appState;
        this.license = license;
    }

    public bool IsInitialized { get; private set; }

    public Task InitializeAsync()
    {
        lock (sync)
        {
            return initializeTask ??= InitializeCoreAsync();
        }
    }

    private async Task InitializeCoreAsync()
    {
        await database.InitializeAsync().ConfigureAwait(false);
        if (!database.IsReady)
        {
            await MainThread.InvokeOnMainThreadAsync(() => appState.ApplyDatabaseUnavailable(database.LastError))
                .ConfigureAwait(false);
        }
        else
        {
            schemaEnsure.EnsureReferenceTablesIfRequired();
            var settings = settingsBll.Load(database.PosIniPath);
            await MainThread.InvokeOnMainThreadAsync(() => appState.ApplyAppSettings(settings)).ConfigureAwait(false);
        }

        // The licence service read the ini before its path was known, so it reads it again here.
        license.Reload();
        var check = license.Evaluate();
        await MainThread.InvokeOnMainThreadAsync(() => appState.ApplyLicenseCheck(check)).ConfigureAwait(false);
        IsInitialized = database.IsReady;
    }
}
