/*
 * Web client contract: it validates a user by id and token, and uploads a daily summary payload
 * for a chosen location and date. Both calls return the service's response object.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public interface ILorveRelSellevexClient
{
    Task<SellevexWebResponse> ValidateUserAsync(string userId, string authToken, CancellationToken ct = default);

    Task<SellevexWebResponse> UploadDailyReportAsync(
        string userId,
        string authToken,
        string selectedLocation,
        string selectedDate,
        DailySummaryUploadPayload payload,
        CancellationToken ct = default);
}
