/*
 * License contract: Current holds the loaded settings, Evaluate checks them or a supplied set, and
 * Reload reads them again. The registration and validation methods return operation results, and
 * the URL builders produce website addresses for the account, purchase and help pages.
 */
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public interface ILicenseService
{
    LicenseSettings Current { get; }

    LicenseCheckResult Evaluate(LicenseSettings? settings = null);

    void Reload();

    Task<LicenseOperationResult> RegisterTrialAsync(
        string siteUserId,
        string yourName,
        string? registrationName = null);

    Task<LicenseOperationResult> ValidateSubscriptionAsync(
        string siteUserId,
        string? registrationName = null);

    LicenseOperationResult ValidateOneTime(string registrationName, string registrationKey);

    LicenseOperationResult ApplyLicenseFromFile(string fileContents);

    string BuildCreateAccountUrl();

    string BuildLoginUrl();

    string BuildSignupUrl();

    string BuildBuyRenewUrl(string licenseMode, string registrationName, string siteUserId);

    string BuildHelpUrl();

    Task<bool> PreferWizardSignupAsync();
}
