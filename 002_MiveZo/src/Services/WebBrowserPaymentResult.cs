/*
 * Parses a payment-success page title into its bar-separated fields. It returns false with an
 * empty result when the prefix, the user id or the registration name is missing.
 */
using System;

namespace MiveZo.Services;

/// <summary>
/// Parsed from a portal page title after a successful purchase:
/// <c>Payment Successful|{userId}|{buyerName}|{registrationName}|{transactionId}</c>.
/// </summary>
public sealed class WebBrowserPaymentResult
{
    public string Status { get; init; } = "";
    public string UserId { get; init; } = "";
    public string BuyerName { get; init; } = "";
    public string RegistrationName { get; init; } = "";
    public string TransactionId { get; init; } = "";

    public static bool TryParse(string? pageTitle, out WebBrowserPaymentResult result)
    {
        result = new WebBrowserPaymentResult();
        var t = (pageTitle ?? "").Trim();
        if (string.IsNullOrWhiteSpace(t))
            return false;

        // Full-width bars count as separators too.
        t = t.Replace('｜', '|');
        if (!t.StartsWith("Payment Successful", StringComparison.OrdinalIgnoreCase))
            return false;

        // The split has no limit. Four parts are required, the buyer name may be blank, the
        // transaction id is optional and extra parts are ignored; Payment Successful|u|b|r gives
        // an empty transaction id.
        var parts = t.Split('|');
        if (parts.Length < 4)
            return false;

        var userId = parts[1].Trim();
        var regName = parts[3].Trim();
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(regName))
            return false;

        result = new WebBrowserPaymentResult
        {
            Status = parts[0].Trim(),
            UserId = userId,
            BuyerName = parts[2].Trim(),
            RegistrationName = regName,
            TransactionId = parts.Length > 4 ? parts[4].Trim() : ""
        };
        return true;
    }
}
