/*
 * Bindable state behind the dialog that uploads one day's summary to a remote server. LoadAsync
 * fills the form from the saved upload settings and the date format from the POS settings.
 * VerifyAsync checks the credentials and saves them with the returned location list. UploadAsync
 * validates the form, saves every setting, builds the day's payload and sends it. Property setters
 * for location, the periodic flag and the interval save at once and restart the periodic uploader.
 * IsBusy gates all four commands, and calls from background continuations reach the UI through
 * MainThread.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MiveZo.BLL.Reports;
using MiveZo.BLL.Settings;
using MiveZo.DS;
using MiveZo.DS.Entities;
using MiveZo.Services;

namespace MiveZo.Controllers;

/// <summary>Upload Daily Summary to Server dialog state.</summary>
public sealed class UploadDailySummaryState : NotifyBase
{
    /// <summary>
    /// Shown as the first location entry; UploadAsync treats it as no selection.
    /// </summary>
    public const string SelectLocationPlaceholder = "---Select Location---";
    /// <summary>
    /// Used when the interval text is missing or invalid, and as the value the form resets to.
    /// </summary>
    private const int DefaultIntervalHours = 12;

    private readonly IDatabaseService database;
    private readonly IAppBootstrapService bootstrap;
    private readonly ReportsBLL reportsBll;
    private readonly SettingsBLL settingsBll;
    private readonly AppState appState;
    private readonly ILorveRelSellevexClient lorveRel;
    private readonly IUploadDailySummarySettingsStore settingsStore;
    private readonly IPeriodicSummaryUploadService periodicUpload;
    private bool uploadPeriodically;
    private bool isBusy;
    private bool isLoading;
    /// <summary>
    /// True only while ReloadLocations rebuilds Locations, so the SelectedLocation setter ignores
    /// writes made during that time.
    /// </summary>
    private bool reloadingLocations;
    private bool statusIsError;
    private string userId = "";
    private string authToken = "";
    private string selectedLocation = SelectLocationPlaceholder;
    private DateTime selectedDate = DateTime.Today;
    private string dateFormat = "dd/MM/yyyy";
    private string intervalHoursText = DefaultIntervalHours.ToString(CultureInfo.InvariantCulture);
    private string statusMessage = "";

    public UploadDailySummaryState(
        IDatabaseService database,
        IAppBootstrapService bootstrap,
        ReportsBLL reportsBll,
        SettingsBLL settingsBll,
        AppState appState,
        ILorveRelSellevexClient lorveRel,
        IUploadDailySummarySettingsStore settingsStore,
        IPeriodicSummaryUploadService periodicUpload)
    {
        this.database = database;
        this.bootstrap = bootstrap;
        this.reportsBll = reportsBll;
        this.settingsBll = settingsBll;
        this.appState = appState;
        this.lorveRel = lorveRel;
        this.settingsStore = settingsStore;
        this.periodicUpload = periodicUpload;
        Locations = new ObservableCollection<string> { SelectLocationPlaceholder };
        // Verify and Retrieve Location run the same check, since a successful verification is also
        // what fetches the locations. Each command is enabled only while IsBusy is false.
        VerifyCommand = new Command(async () => await VerifyAsync(), () => !IsBusy);
        RetrieveLocationCommand = new Command(async () => await VerifyAsync(), () => !IsBusy);
        UploadCommand = new Command(async () => await UploadAsync(), () => !IsBusy);
        ClearCommand = new Command(ClearForm, () => !IsBusy);
    }

    public ObservableCollection<string> Locations { get; }

    public ICommand VerifyCommand { get; }

    public ICommand RetrieveLocationCommand { get; }

    public ICommand UploadCommand { get; }

    public ICommand ClearCommand { get; }

    public string UserId
    {
        get => userId;
        set => Set(ref userId, value ?? "");
    }

    public string AuthToken
    {
        get => authToken;
        set => Set(ref authToken, value ?? "");
    }

    public string SelectedLocation
    {
        get => selectedLocation;
        set
        {
            // While the list is rebuilt the bound Picker writes back its cleared selection; that is
            // not a user's choice and must not be saved.
            if (reloadingLocations)
                return;
            // Null or blank input becomes the placeholder, so the field never holds an empty
            // string. Nothing is saved when the value is unchanged.
            var next = string.IsNullOrWhiteSpace(value) ? SelectLocationPlaceholder : value;
            if (!Set(ref selectedLocation, next))
                return;
            PersistPeriodicAndLocation();
        }
    }

    public DateTime SelectedDate
    {
        get => selectedDate;
        set => Set(ref selectedDate, value);
    }

    public string DatePickerFormat => dateFormat;

    public bool UploadPeriodically
    {
        get => uploadPeriodically;
        set
        {
            // Turning the option on or off saves it, then the uploader re-reads the saved
            // settings. Saving first matters because RestartFromSettings works from what is
            // stored.
            if (!Set(ref uploadPeriodically, value))
                return;
            OnPropertyChanged(nameof(ShowIntervalHours));
            PersistPeriodicAndLocation();
            periodicUpload.RestartFromSettings();
        }
    }

    public bool ShowIntervalHours => UploadPeriodically;

    public string IntervalHoursText
    {
        get => intervalHoursText;
        set
        {
            // The text is kept as typed, after trimming, even if it is not a valid number;
            // PersistPeriodicAndLocation saves 12 in that case. For example "0" or "abc" stores 12
            // hours, while "6" stores 6.
            var next = (value ?? "").Trim();
            if (!Set(ref intervalHoursText, next))
                return;
            PersistPeriodicAndLocation();
            periodicUpload.RestartFromSettings();
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (!Set(ref isBusy, value))
                return;
            // CanExecute is re-raised so buttons bound to the commands enable or disable with the
            // busy flag.
            RefreshCommands();
        }
    }

    private void RefreshCommands()
    {
        (VerifyCommand as Command)?.ChangeCanExecute();
        (RetrieveLocationCommand as Command)?.ChangeCanExecute();
        (UploadCommand as Command)?.ChangeCanExecute();
        (ClearCommand as Command)?.ChangeCanExecute();
    }

    /// <summary>
    /// IsBusy raises change notices and CanExecute updates, which must happen on the UI thread.
    /// Callers may be running on a pool thread after ConfigureAwait(false).
    /// </summary>
    private async Task SetBusyAsync(bool busy)
    {
        if (MainThread.IsMainThread)
            IsBusy = busy;
        else
            await MainThread.InvokeOnMainThreadAsync(() => IsBusy = busy);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set => Set(ref statusMessage, value);
    }

    public bool StatusIsError
    {
        get => statusIsError;
        private set => Set(ref statusIsError, value);
    }

    /// <summary>
    /// Computed, so SetStatus raises its change notice by hand.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Replaces the https scheme of the portal address with a www prefix for display, ignoring
    /// case.
    /// </summary>
    public string WebsiteHint => $"Enter {"https://shop-portal.example".Replace("https://", "www.", StringComparison.OrdinalIgnoreCase)} User Account Details";

    public async Task LoadAsync()
    {
        // A second call while a load is running returns at once instead of loading twice.
        if (isLoading)
            return;
        isLoading = true;
        try
        {
            // Bootstrap runs off the UI thread. Everything that touches bound properties is then
            // marshalled back in one block.
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // If the database is not ready, the previous date format stays, which is
                // dd/MM/yyyy at first.
                if (database.IsReady)
                {
                    var settings = settingsBll.Load(database.PosIniPath);
                    dateFormat = string.IsNullOrWhiteSpace(settings.DateFormat) ? "dd/MM/yyyy" : settings.DateFormat;
                    OnPropertyChanged(nameof(DatePickerFormat));
                }

                LoadSettingsIntoUi();
                SetStatus("Enter account details, verify, then upload the selected date.", false);
            });
        }
        catch (Exception ex)
        {
            // Any failure, including bootstrap, becomes an error status instead of propagating to
            // the page.
            SetStatus(ex.Message, true);
        }
        finally
        {
            isLoading = false;
        }
    }

    private void LoadSettingsIntoUi()
    {
        var saved = settingsStore.Load();
        UserId = saved.UserId;
        AuthToken = saved.AuthToken;
        // Writes the periodic flag and interval fields directly, so their setters do not save them
        // back or restart the uploader while loading. A stored interval below 1 is shown as 1.
        uploadPeriodically = saved.UploadPeriodically;
        intervalHoursText = Math.Max(1, saved.IntervalHours).ToString(CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(UploadPeriodically));
        OnPropertyChanged(nameof(ShowIntervalHours));
        OnPropertyChanged(nameof(IntervalHoursText));
        ReloadLocations(saved.LocationList, saved.SelectedLocation);
    }

    /// <summary>
    /// Rebuilds the list from a comma-separated string, trimming entries and dropping empty ones.
    /// For example "A, B,,C" gives the placeholder, then A, B and C. The preferred location is kept
    /// only if it is still in the new list; otherwise the placeholder is chosen. The field is set
    /// directly, so this choice is not saved. The change notice is raised after the guard is
    /// cleared so the Picker shows the new selection.
    /// </summary>
    private void ReloadLocations(string locationList, string preferredLocation)
    {
        reloadingLocations = true;
        try
        {
            Locations.Clear();
            Locations.Add(SelectLocationPlaceholder);
            foreach (var part in (locationList ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!string.IsNullOrWhiteSpace(part))
                    Locations.Add(part);
            }
        }
        finally
        {
            reloadingLocations = false;
        }

        if (!string.IsNullOrWhiteSpace(preferredLocation) && Locations.Contains(preferredLocation))
            selectedLocation = preferredLocation;
        else
            selectedLocation = SelectLocationPlaceholder;
        OnPropertyChanged(nameof(SelectedLocation));
    }

    private async Task VerifyAsync()
    {
        // Validation runs before the busy flag is set, so an empty field never disables the
        // buttons.
        if (string.IsNullOrWhiteSpace(UserId) || string.IsNullOrWhiteSpace(AuthToken))
        {
            SetStatus("UserId and Authentication Token are required.", true);
            return;
        }

        await SetBusyAsync(true);
        try
        {
            await MainThread.InvokeOnMainThreadAsync(() => SetStatus("Verifying account...", false));
            var response = await lorveRel.ValidateUserAsync(UserId.Trim(), AuthToken.Trim()).ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (response.IsSuccess)
                {
                    // Credentials are saved only after a successful check, together with the
                    // returned location list. The current selection survives the reload if the
                    // server still lists it.
                    settingsStore.SaveCredentials(UserId.Trim(), AuthToken.Trim(), response.LocationList);
                    ReloadLocations(response.LocationList, SelectedLocation);
                    SetStatus("Successfully validated.", false);
                }
                else
                {
                    // On failure the server's message is shown; if that is blank, the status text;
                    // if both are missing, "Failed".
                    SetStatus(
                        !string.IsNullOrWhiteSpace(response.ResponseMessage)
                            ? response.ResponseMessage!
                            : response.ResponseStatus ?? "Failed",
                        true);
                }
            });
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() => SetStatus(ex.Message, true));
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    private async Task UploadAsync()
    {
        if (string.IsNullOrWhiteSpace(UserId) || string.IsNullOrWhiteSpace(AuthToken))
        {
            SetStatus("UserId and Authentication Token are required.", true);
            return;
        }

        // Checks run in order credentials, location, then interval, and the first failure is the
        // one reported.
        if (string.IsNullOrWhiteSpace(SelectedLocation) ||
            string.Equals(SelectedLocation, SelectLocationPlaceholder, StringComparison.Ordinal))
        {
            SetStatus("Please Select Your Shop Location.", true);
            return;
        }

        if (!TryGetIntervalHours(out var intervalHours))
        {
            SetStatus("Interval hours must be a whole number of 1 or greater.", true);
            return;
        }

        await SetBusyAsync(true);
        try
        {
            await bootstrap.InitializeAsync().ConfigureAwait(false);
            if (!database.IsReady)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    SetStatus(database.LastError ?? "Database not ready.", true));
                return;
            }

            // Settings are saved and the uploader restarted before the upload itself, so they are
            // kept even if building or sending the summary fails.
            PersistAllSettings(intervalHours);
            periodicUpload.RestartFromSettings();

            // The same date is formatted two ways: with the POS date format for the local report
            // query, and month first with a space after each slash for the server call.
            var localSalesDate = SelectedDate.ToString(dateFormat, CultureInfo.InvariantCulture);
            var sellevexDate = SelectedDate.ToString("MM/ dd/ yyyy", CultureInfo.InvariantCulture);

            await MainThread.InvokeOnMainThreadAsync(() =>
                SetStatus($"Uploading summary for {localSalesDate}...", false));

            // A null payload means the summary could not be built; buildError explains why, with a
            // generic message when it is null.
            var payload = reportsBll.BuildDailySummaryUploadPayload(localSalesDate, appState.BillTaxMode, out var buildError);
            if (payload == null)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                    SetStatus(buildError ?? "Unable to build daily summary.", true));
                return;
            }

            var response = await lorveRel.UploadDailyReportAsync(
                    UserId.Trim(),
                    AuthToken.Trim(),
                    SelectedLocation,
                    sellevexDate,
                    payload)
                .ConfigureAwait(false);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                if (response.IsSuccess)
                    SetStatus("Successfully uploaded.", false);
                else
                    SetStatus(
                        !string.IsNullOrWhiteSpace(response.ResponseMessage)
                            ? response.ResponseMessage!
                            : response.ResponseStatus ?? "Failed",
                        true);
            });
        }
        catch (Exception ex)
        {
            await MainThread.InvokeOnMainThreadAsync(() => SetStatus(ex.Message, true));
        }
        finally
        {
            await SetBusyAsync(false);
        }
    }

    /// <summary>
    /// Goes through the property setters, so the periodic flag and the default interval are saved
    /// and the uploader restarts. UserId and AuthToken setters do not save, so the stored
    /// credentials remain. The stored location is also left as it was, because ReloadLocations sets
    /// the placeholder without saving.
    /// </summary>
    private void ClearForm()
    {
        UserId = "";
        AuthToken = "";
        SelectedDate = DateTime.Today;
        UploadPeriodically = false;
        IntervalHoursText = DefaultIntervalHours.ToString(CultureInfo.InvariantCulture);
        ReloadLocations(settingsStore.Load().LocationList, SelectLocationPlaceholder);
        SetStatus("Form cleared.", false);
    }

    private void PersistPeriodicAndLocation()
    {
        // An invalid interval saves 12 here instead of blocking, unlike UploadAsync, which rejects
        // it.
        var hours = TryGetIntervalHours(out var parsed) ? parsed : DefaultIntervalHours;
        settingsStore.SaveSelectedLocation(SelectedLocation);
        settingsStore.SavePeriodicOptions(UploadPeriodically, hours);
    }

    private void PersistAllSettings(int intervalHours)
    {
        // Loads the stored settings and overwrites only the form's fields, so values not on the
        // form, such as the saved location list, are kept.
        var saved = settingsStore.Load();
        saved.UserId = UserId.Trim();
        saved.AuthToken = AuthToken.Trim();
        saved.SelectedLocation = SelectedLocation;
        saved.UploadPeriodically = UploadPeriodically;
        saved.IntervalHours = intervalHours;
        settingsStore.Save(saved);
    }

    private bool TryGetIntervalHours(out int hours)
    {
        // Accepts only plain integers of at least 1 in invariant culture. On failure hours is
        // still set to 12 so callers can use it as a fallback.
        if (int.TryParse(IntervalHoursText, NumberStyles.Integer, CultureInfo.InvariantCulture, out hours) && hours >= 1)
            return true;

        hours = DefaultIntervalHours;
        return false;
    }

    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        StatusIsError = isError;
        OnPropertyChanged(nameof(HasStatusMessage));
    }
}
