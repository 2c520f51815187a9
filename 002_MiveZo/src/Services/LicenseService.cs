/*
 * Holds the license settings loaded from the store and decides whether the app is licensed.
 * Evaluate judges settings by their effective mode: no mode means unregistered, OneTime means the
 * registration key is checked against the name, and any other mode counts the days left until the
 * stored cloud expiry. Trial registration and subscription validation ask the web license client
 * for a product ID and for this registration name's license. SaveTimedLicense then turns the days
 * the server reports into an expiry date, saves it and reloads. One-time keys and license files
 * are validated locally, and the Build methods compose portal page URLs.
 */
using MiveZo.DS;
using MiveZo.DS.Entities;

namespace MiveZo.Services;

public sealed class LicenseService : ILicenseService
{
    private readonly ILicenseSettingsStore store;
    private readonly IWebCloudLicenseClient client;

    public LicenseService(ILicenseSettingsStore store, IWebCloudLicenseClient client)
    {
        this.store = store;
        this.client = client;
        // Changes made to Current persist only through store.Save, and Reload swaps in a new
        // instance from the store.
        Current = store.Load();
    }

    public LicenseSettings Current { get; private set; }

    public void Reload() => Current = store.Load();

    /// <summary>
    /// Passing settings lets a caller evaluate values that have not been saved; otherwise Current
    /// is used.
    /// </summary>
    public LicenseCheckResult Evaluate(LicenseSettings? settings = null)
    {
        var s = settings ?? Current;
        var mode = s.EffectiveMode?.Trim() ?? "";

        // With no mode, the registration prompt is requested unless HideRegisterDialog suppresses
        // it.
        if (string.IsNullOrWhiteSpace(mode))
        {
            return new LicenseCheckResult
            {
                IsValid = false,
                NeedsRegistration = !s.HideRegisterDialog,
                DaysRemaining = 0,
                StatusText = "Not registered"
            };
        }

        if (string.Equals(mode, "OneTime", StringComparison.OrdinalIgnoreCase))
        {
            // The key is checked against RegistrationName, or against SmpUser when the name is
            // blank. A valid key reports int.MaxValue days, meaning no expiry.
            var valid = MiveZoRegistrationFormula.ValidateKey(
                string.IsNullOrWhiteSpace(s.RegistrationName) ? s.SmpUser : s.RegistrationName,
                s.RegistrationKey);
            return new LicenseCheckResult
            {
                IsValid = valid,
                NeedsRegistration = !valid && !s.HideRegisterDialog,
                DaysRemaining = valid ? int.MaxValue : 0,
                StatusText = valid ? "One-time license active" : "Invalid one-time registration key"
            };
        }

        // The license needs at least one day left, so an expiry dated today gives 0 days and
        // counts as expired.
        var days = GetDaysRemaining(s.CloudExpiryDate);
        var isValid = days > 0;
        return new LicenseCheckResult
        {
            IsValid = isValid,
            NeedsRegistration = !isValid && !s.HideRegisterDialog,
            DaysRemaining = Math.Max(0, days),
            StatusText = isValid ? $"{mode} license — {days} day(s) remaining" : $"{mode} license expired or missing"
        };
    }

    public async Task<LicenseOperationResult> RegisterTrialAsync(string siteUserId, string yourName, string? registrationName = null)
    {
        siteUserId = (siteUserId ?? "").Trim();
        yourName = (yourName ?? "").Trim();
        // Without an explicit name, the device's hardware-based registration name is used, the
        // same value the license file importer compares against.
        var regName = string.IsNullOrWhiteSpace(registrationName) ? HardwareIdHelper.GetRegistrationName() : registrationName.Trim();
        if (string.IsNullOrWhiteSpace(siteUserId) || string.IsNullOrWhiteSpace(yourName))
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "Site User ID and Your Name are required."
            };
        }

        // Every server call needs the product ID looked up by the fixed app ID; an empty answer
        // stops registration.
        var productId = await client.GetProductIdBySubscriptionAsync("SmpCloudLite").ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(productId))
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "Unable to resolve product subscription ID from license service."
            };
        }

        var existing = await client.GetCurrentLicenseAsync(productId, regName).ConfigureAwait(false);
        // If the server already knows this registration name, nothing new is registered. Settings
        // are saved only when days remain, and a license with 0 days reports "Already registered"
        // as a failure.
        if (existing.Success)
        {
            var days = Math.Max(0, existing.DaysRemaining);
            var registeredEmail = existing.RegisteredEmail ?? siteUserId;
            if (days > 0)
                SaveTimedLicense("Trial", regName, registeredEmail, yourName, days);

            return new LicenseOperationResult
            {
                Success = days > 0,
                Message = "Already registered",
                DaysRemaining = days,
                RegisteredEmail = registeredEmail
            };
        }

        var result = await client.RegisterNewLicenseAsync(productId, regName, siteUserId, yourName).ConfigureAwait(false);
        // After a failed registration, the server is queried again. If it now reports an active
        // license for this name, that license is saved and counted as success; otherwise the
        // original failure is returned unchanged.
        if (!result.Success)
        {
            var retry = await client.GetCurrentLicenseAsync(productId, regName).ConfigureAwait(false);
            if (retry.Success && retry.DaysRemaining > 0)
            {
                var registeredEmail = retry.RegisteredEmail ?? siteUserId;
                SaveTimedLicense("Trial", regName, registeredEmail, yourName, retry.DaysRemaining);
                return new LicenseOperationResult
                {
                    Success = true,
                    Message = "Already registered",
                    DaysRemaining = retry.DaysRemaining,
                    RegisteredEmail = registeredEmail
                };
            }

            return result;
        }

        var email = result.RegisteredEmail ?? siteUserId;
        // When the server reports no positive day count, a 30-day trial is assumed. A reply of 0
        // is saved as an expiry 30 days from today.
        var savedDays = result.DaysRemaining > 0 ? result.DaysRemaining : 30;
        SaveTimedLicense("Trial", regName, email, yourName, savedDays);
        return new LicenseOperationResult
        {
            Success = true,
            Message = string.IsNullOrWhiteSpace(result.Message) ? "Registered successfully." : result.Message,
            DaysRemaining = savedDays,
            RegisteredEmail = email
        };
    }

    public async Task<LicenseOperationResult> ValidateSubscriptionAsync(string siteUserId, string? registrationName = null)
    {
        siteUserId = (siteUserId ?? "").Trim();
        var regName = string.IsNullOrWhiteSpace(registrationName) ? HardwareIdHelper.GetRegistrationName() : registrationName.Trim();
        if (string.IsNullOrWhiteSpace(siteUserId))
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "Site User ID / Email is required."
            };
        }

        var productId = await client.GetProductIdBySubscriptionAsync("SmpCloudLite").ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(productId))
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "Unable to resolve product subscription ID from license service."
            };
        }

        var check = await client.GetCurrentLicenseAsync(productId, regName).ConfigureAwait(false);
        // A missing license or one with no days left is rejected, and the stored settings are not
        // changed.
        if (!check.Success || check.DaysRemaining <= 0)
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "No active subscription found for this registration name."
            };
        }

        var email = check.RegisteredEmail ?? siteUserId;
        // The name already stored is kept, since this call has no name parameter.
        SaveTimedLicense("Subscription", regName, email, Current.YourName, check.DaysRemaining);

        return new LicenseOperationResult
        {
            Success = true,
            Message = "Subscription validated successfully.",
            DaysRemaining = check.DaysRemaining,
            RegisteredEmail = email
        };
    }

    public LicenseOperationResult ValidateOneTime(string registrationName, string registrationKey)
    {
        registrationName = (registrationName ?? "").Trim();
        registrationKey = (registrationKey ?? "").Trim();
        if (string.IsNullOrWhiteSpace(registrationName) || string.IsNullOrWhiteSpace(registrationKey))
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "Registration Name and Registration Key are required."
            };
        }

        if (!MiveZoRegistrationFormula.ValidateKey(registrationName, registrationKey))
        {
            return new LicenseOperationResult
            {
                Success = false,
                Message = "Invalid registration key for the given registration name."
            };
        }

        // Cloud expiry and user ID are cleared, so later Evaluate calls in OneTime mode depend
        // only on the name and key.
        Current.LicenseMode = "OneTime";
        Current.RegistrationType = "OneTime";
        Current.RegistrationName = registrationName;
        Current.SmpUser = registrationName;
        Current.RegistrationKey = registrationKey;
        Current.CloudExpiryDate = "";
        Current.CloudUserId = "";
        Current.CloudAppId = "SmpCloudLite";
        Current.EnableCloud = true;
        store.Save(Current);
        Reload();

        return new LicenseOperationResult
        {
            Success = true,
            Message = "One-time license registered successfully."
        };
    }

    /// <summary>
    /// The service passes itself so the importer can use Current, Reload and ValidateOneTime on
    /// this same instance.
    /// </summary>
    public LicenseOperationResult ApplyLicenseFromFile(string fileContents) =>
        LicenseFileImporter.Apply(fileContents, this, store);

    public string BuildCreateAccountUrl()
    {
        var site = "https://license-portal.example".TrimEnd('/');
        return site + "/UserInfo.aspx";
    }

    public string BuildLoginUrl()
    {
        var site = "https://license-portal.example".TrimEnd('/');
        return site + "/Login.aspx";
    }

    public string BuildSignupUrl()
    {
        var site = "https://license-portal.example".TrimEnd('/');
        return site + "/Signup.aspx";
    }

    public string BuildHelpUrl()
    {
        var site = "https://license-portal.example".TrimEnd('/');
        return site + "/buy-renew-help.aspx";
    }

    /// <summary>
    /// Every value is URL-escaped. The one-time form sends only the registration name, while the
    /// other form sends it as HardwareID together with the user ID and the machine name.
    /// </summary>
    public string BuildBuyRenewUrl(string licenseMode, string registrationName, string siteUserId)
    {
        var site = "https://license-portal.example".TrimEnd('/');
        var root = site + "/";
        var appId = Uri.EscapeDataString("SmpCloudLite");
        var regName = Uri.EscapeDataString(registrationName ?? "");
        var userId = Uri.EscapeDataString(siteUserId ?? "");
        var machine = Uri.EscapeDataString(HardwareIdHelper.GetMachineName());

        if (string.Equals(licenseMode, "OneTime", StringComparison.OrdinalIgnoreCase))
        {
            return $"{root}buy-renew.aspx?OneTime=1&productsubid={appId}&RegistrationName={regName}&PID=1";
        }

        return $"{root}buy-renew.aspx?productsubid={appId}&HardwareID={regName}&userid={userId}&ComputerName={machine}";
    }

    public Task<bool> PreferWizardSignupAsync() => client.GetOAuthSignupSupportAsync();

    private void SaveTimedLicense(string mode, string registrationName, string email, string yourName, int daysRemaining)
    {
        // Negative day counts clamp to 0, which gives an expiry of today, and Evaluate treats that
        // as expired. A value of 14 is stored as today plus 14 days, and GetDaysRemaining returns
        // 14 on the same day.
        var expiry = DateTime.Today.AddDays(Math.Max(0, daysRemaining));
        Current.LicenseMode = mode;
        Current.RegistrationType = mode;
        Current.RegistrationName = registrationName;
        Current.SmpUser = registrationName;
        Current.RegistrationKey = "";
        Current.CloudUserId = email;
        Current.YourName = yourName ?? "";
        Current.CloudAppId = "SmpCloudLite";
        Current.CloudExpiryDate = $"{expiry.Year}#{expiry.Month:D2}#{expiry.Day:D2}";
        Current.EnableCloud = true;
        store.Save(Current);
        Reload();
    }

    /// <summary>
    /// Reads the year#MM#dd form written by SaveTimedLicense and the importer. Impossible dates
    /// give 0, and a bare integer is taken directly as the day count, clamped at 0, so "7" always
    /// means 7.
    /// </summary>
    private static int GetDaysRemaining(string expiry)
    {
        if (string.IsNullOrWhiteSpace(expiry))
            return 0;

        var parts = expiry.Split('#');
        if (parts.Length >= 3
            && int.TryParse(parts[0], out var year)
            && int.TryParse(parts[1], out var month)
            && int.TryParse(parts[2], out var day))
        {
            try
            {
                var date = new DateTime(year, month, day);
                return Math.Max(0, (date.Date - DateTime.Today).Days);
            }
            catch
            {
                return 0;
            }
        }

        if (int.TryParse(expiry, out var daysOnly))
            return Math.Max(0, daysOnly);

        return 0;
    }
}
