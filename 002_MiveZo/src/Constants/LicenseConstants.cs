/*
 * Holds the license identifiers: the subscription id used as the product key, the three license
 * mode values, and the section and key names under which license settings are stored.
 */
namespace MiveZo.Constants;

public static class LicenseConstants
{
    public const string ProductSubscriptionId = "SmpCloudLite";
    public const string WebsiteBaseUrl = "https://mivezo.example";
    public const string LicenseModeTrial = "Trial";
    public const string LicenseModeOneTime = "OneTime";
    public const string LicenseModeSubscription = "Subscription";
    /// <summary>
    /// Each Key constant below names an entry inside this section. The spellings must stay exactly
    /// as they are, because settings saved under an earlier spelling would no longer be found by a
    /// lookup using a new one.
    /// </summary>
    public const string IniSectionName = "License";
    public const string KeyLicenseMode = "LicenseMode";
    public const string KeyRegistrationType = "RegistrationType";
    public const string KeyRegistrationKey = "RegistrationKey";
    public const string KeyRegistrationName = "RegistrationName";
    public const string KeySmpUser = "SMPUser";
    public const string KeyCloudAppId = "CloudAppID";
    public const string KeyCloudUserId = "CloudUserID";
    public const string KeyCloudExpiryDate = "CloudExpiryDate";
    public const string KeyEnableCloud = "EnableCloud";
    public const string KeyYourName = "YourName";
    public const string KeyHideRegisterDialog = "HideRegsiterDialog";
}
