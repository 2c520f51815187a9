/*
 * Stores the daily-summary upload options in the app's key/value preferences. Load returns a full
 * settings object, with empty strings, periodic upload off and a 12-hour interval as defaults. It
 * gives the last success time as UTC, or null. Save writes every field, while the narrower setters
 * write only their own group. This lets credentials, location or periodic options change without
 * touching the rest.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Services;

/// <summary>
/// Persists desktop <c>UploadSalesman_DailySummary</c> prefs and the last successful periodic upload instant.
/// </summary>
public sealed class UploadDailySummarySettingsStore : IUploadDailySummarySettingsStore
{
    private const string UserIdKey = "UploadSummary.UserId";
    private const string AuthTokenKey = "UploadSummary.AuthToken";
    private const string LocationListKey = "UploadSummary.LocationList";
    private const string SelectedLocationKey = "UploadSummary.SelectedLocation";
    private const string PeriodicUploadKey = "UploadSummary.PeriodicUpload";
    private const string IntervalHoursKey = "UploadSummary.IntervalHours";
    private const string LastUploadUtcKey = "UploadSummary.LastPeriodicUploadUtc";

    private const int DefaultIntervalHours = 12;

    public UploadDailySummarySettings Load()
    {
        DateTime? last = null;
        var raw = Preferences.Default.Get(LastUploadUtcKey, "");
        // The time is stored as an ISO round-trip string; a blank or unparsable value gives null,
        // which the uploader treats as due now.
        if (!string.IsNullOrWhiteSpace(raw) && DateTime.TryParse(
                raw,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var ts))
        {
            // Converted and marked as UTC, so subtracting it from DateTime.UtcNow gives the real
            // elapsed time.
            last = DateTime.SpecifyKind(ts.ToUniversalTime(), DateTimeKind.Utc);
        }

        var interval = Preferences.Default.Get(IntervalHoursKey, DefaultIntervalHours);
        // A zero or negative stored interval falls back to 12 hours, matching the check on save.
        if (interval < 1)
            interval = DefaultIntervalHours;

        return new UploadDailySummarySettings
        {
            UserId = Preferences.Default.Get(UserIdKey, "") ?? "",
            AuthToken = Preferences.Default.Get(AuthTokenKey, "") ?? "",
            LocationList = Preferences.Default.Get(LocationListKey, "") ?? "",
            SelectedLocation = Preferences.Default.Get(SelectedLocationKey, "") ?? "",
            UploadPeriodically = Preferences.Default.Get(PeriodicUploadKey, false),
            IntervalHours = interval,
            LastPeriodicUploadUtc = last
        };
    }

    public void Save(UploadDailySummarySettings settings)
    {
        // Only the user id and token are trimmed; the location list and selection are stored as
        // given, with null becoming empty.
        Preferences.Default.Set(UserIdKey, settings.UserId?.Trim() ?? "");
        Preferences.Default.Set(AuthTokenKey, settings.AuthToken?.Trim() ?? "");
        Preferences.Default.Set(LocationListKey, settings.LocationList ?? "");
        Preferences.Default.Set(SelectedLocationKey, settings.SelectedLocation ?? "");
        Preferences.Default.Set(PeriodicUploadKey, settings.UploadPeriodically);
        Preferences.Default.Set(IntervalHoursKey, settings.IntervalHours < 1 ? DefaultIntervalHours : settings.IntervalHours);

        // A null last-upload time leaves the stored value in place rather than clearing it.
        if (settings.LastPeriodicUploadUtc is { } utc)
            Preferences.Default.Set(LastUploadUtcKey, utc.ToUniversalTime().ToString("O"));
    }

    public void SaveCredentials(string userId, string authToken, string locationList)
    {
        Preferences.Default.Set(UserIdKey, userId?.Trim() ?? "");
        Preferences.Default.Set(AuthTokenKey, authToken?.Trim() ?? "");
        Preferences.Default.Set(LocationListKey, locationList ?? "");
    }

    public void SaveSelectedLocation(string selectedLocation)
    {
        Preferences.Default.Set(SelectedLocationKey, selectedLocation ?? "");
    }

    public void SavePeriodicOptions(bool uploadPeriodically, int intervalHours)
    {
        Preferences.Default.Set(PeriodicUploadKey, uploadPeriodically);
        Preferences.Default.Set(IntervalHoursKey, intervalHours < 1 ? DefaultIntervalHours : intervalHours);
    }

    public void SetLastPeriodicUploadUtc(DateTime utc)
    {
        // Converted to UTC first, so a local time passed in is stored as the same instant.
        Preferences.Default.Set(LastUploadUtcKey, utc.ToUniversalTime().ToString("O"));
    }
}
