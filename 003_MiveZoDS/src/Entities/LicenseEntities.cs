/*
 * Plain data for licensing: the settings read from the ini's License section, the result of
 * checking a licence, and the outcome of a licence operation with its message, remaining days and
 * any registered email.
 */
namespace MiveZo.DS.Entities;

/// <summary>
/// The licence fields kept in the ini's [License] section.
/// </summary>
public sealed class LicenseSettings
{
    /// <summary>
    /// EffectiveMode uses LicenseMode only when it holds non-whitespace text; for example,
    /// LicenseMode "  " with RegistrationType "A" gives "A".
    /// </summary>
    public string LicenseMode { get; set; } = "";

    public string RegistrationType { get; set; } = "";

    public string RegistrationKey { get; set; } = "";

    public string RegistrationName { get; set; } = "";

    public string SmpUser { get; set; } = "";

    public string CloudAppId { get; set; } = "";

    public string CloudUserId { get; set; } = "";

    /// <summary>Plain expiry date as "year#month#day".</summary>
    public string CloudExpiryDate { get; set; } = "";

    public string YourName { get; set; } = "";

    public bool EnableCloud { get; set; }

    public bool HideRegisterDialog { get; set; }

    /// <summary>The licence mode, else the registration type.</summary>
    public string EffectiveMode =>
        string.IsNullOrWhiteSpace(LicenseMode) ? RegistrationType : LicenseMode;
}

public sealed class LicenseCheckResult
{
    public bool IsValid { get; set; }

    public bool NeedsRegistration { get; set; }

    public int DaysRemaining { get; set; }

    public string StatusText { get; set; } = "";
}

public sealed class LicenseOperationResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = "";

    public int DaysRemaining { get; set; }

    public string? RegisteredEmail { get; set; }
}
