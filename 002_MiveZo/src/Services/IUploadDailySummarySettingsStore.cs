/*
 * Persists the daily-summary upload settings, either as a whole or by field group: the credentials
 * with the location list, the selected location, the periodic options, and the time of the last
 * periodic upload in UTC.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public interface IUploadDailySummarySettingsStore
{
    UploadDailySummarySettings Load();

    void Save(UploadDailySummarySettings settings);

    void SaveCredentials(string userId, string authToken, string locationList);

    void SaveSelectedLocation(string selectedLocation);

    void SavePeriodicOptions(bool uploadPeriodically, int intervalHours);

    void SetLastPeriodicUploadUtc(DateTime utc);
}
