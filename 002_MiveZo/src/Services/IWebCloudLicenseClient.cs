/*
 * Cloud licensing calls: resolve a product id from a subscription id, then pass that product id to
 * query the current license or to register a new one. A separate call asks whether OAuth signup is
 * supported.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public interface IWebCloudLicenseClient
{
    Task<string> GetProductIdBySubscriptionAsync(string subscriptionId, CancellationToken ct = default);

    /// <summary>
    /// Returns success, remaining days and the registered email together as one tuple.
    /// </summary>
    Task<(bool Success, int DaysRemaining, string? RegisteredEmail)> GetCurrentLicenseAsync(
        string productId,
        string registrationName,
        CancellationToken ct = default);

    Task<LicenseOperationResult> RegisterNewLicenseAsync(
        string productId,
        string registrationName,
        string email,
        string customerName,
        CancellationToken ct = default);

    Task<bool> GetOAuthSignupSupportAsync(CancellationToken ct = default);
}
