/*
 * Maps the [License] section of the POS.INI file, found through the database service, onto a
 * LicenseSettings object and back. Load reads the section once and fills each field from it. Save
 * builds a case-insensitive key/value map and hands it to the INI writer in one call. The cloud
 * expiry date goes through the user-password cipher on save. On load it is used as-is when it
 * already looks plain, and deciphered otherwise.
 */
using MiveZo.BLL.Utils;
using MiveZo.BLL.Settings;
using MiveZo.DS.Entities;

namespace MiveZo.Services;

/// <summary>
/// Reads/writes licence fields in <c>POS.INI</c> section <c>[License]</c> (desktop-compatible keys).
/// </summary>
public sealed class LicenseSettingsStore : ILicenseSettingsStore
{
    private const string LicenseSectionName = "License";

    private readonly IDatabaseService _database;

    public LicenseSettingsStore(IDatabaseService database)
    {
        _database = database;
    }

    public LicenseSettings Load()
    {
        var path = _database.PosIniPath;
        var section = PosIniReader.ReadNamedSection(path, LicenseSectionName);

        // Missing keys read as empty strings rather than null.
        string Get(string key) => section.TryGetValue(key, out var v) ? v : "";

        // EnableCloud is on unless the key says 0 or FALSE in any letter case, so a missing key
        // means on, while HideRegisterDialog is on only for TRUE. A blank CloudAppID falls back to
        // the same default that Save writes. The HideRegsiterDialog key text here must match the
        // one in Save.
        return new LicenseSettings
        {
            LicenseMode = Get("LicenseMode"),
            RegistrationType = Get("RegistrationType"),
            RegistrationKey = Get("RegistrationKey"),
            RegistrationName = Get("RegistrationName"),
            SmpUser = Get("SMPUser"),
            CloudAppId = string.IsNullOrWhiteSpace(Get("CloudAppID")) ? "SmpCloudLite" : Get("CloudAppID"),
            CloudUserId = Get("CloudUserID"),
            CloudExpiryDate = DecryptExpiryDate(Get("CloudExpiryDate")),
            EnableCloud = !string.Equals(Get("EnableCloud"), "0", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Get("EnableCloud"), "FALSE", StringComparison.OrdinalIgnoreCase),
            YourName = Get("YourName"),
            HideRegisterDialog = string.Equals(Get("HideRegsiterDialog"), "TRUE", StringComparison.OrdinalIgnoreCase)
        };
    }

    public void Save(LicenseSettings settings)
    {
        var path = _database.PosIniPath;
        // RegistrationType falls back to LicenseMode only when it is null, not when it is empty.
        // Booleans are written as TRUE/FALSE, which Load reads back to the same values.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["LicenseMode"] = settings.LicenseMode ?? "",
            ["RegistrationType"] = settings.RegistrationType ?? settings.LicenseMode ?? "",
            ["RegistrationKey"] = settings.RegistrationKey ?? "",
            ["RegistrationName"] = settings.RegistrationName ?? "",
            ["SMPUser"] = settings.SmpUser ?? "",
            ["CloudAppID"] = string.IsNullOrWhiteSpace(settings.CloudAppId) ? "SmpCloudLite" : settings.CloudAppId,
            ["CloudUserID"] = settings.CloudUserId ?? "",
            ["CloudExpiryDate"] = EncryptExpiryDate(settings.CloudExpiryDate),
            ["EnableCloud"] = settings.EnableCloud ? "TRUE" : "FALSE",
            ["YourName"] = settings.YourName ?? "",
            ["HideRegsiterDialog"] = settings.HideRegisterDialog ? "TRUE" : "FALSE"
        };

        PosIniWriter.WriteNamedSectionValues(path, LicenseSectionName, values);
    }

    private static string EncryptExpiryDate(string plainExpiry)
    {
        if (string.IsNullOrWhiteSpace(plainExpiry))
            return "";

        return BLL.Users.UserPasswordCryptography.EncryptPassword(plainExpiry.Trim());
    }

    private static string DecryptExpiryDate(string storedExpiry)
    {
        if (string.IsNullOrWhiteSpace(storedExpiry))
            return "";

        var trimmed = storedExpiry.Trim();
        // A value that parses as a whole integer, or whose first three '#'-separated parts are
        // integers such as 1#2#3, is returned untouched; anything else goes to the cipher.
        if (LooksLikePlainExpiryDate(trimmed))
            return trimmed;

        return BLL.Users.UserPasswordCryptography.DecryptPassword(trimmed);
    }

    private static bool LooksLikePlainExpiryDate(string value)
    {
        var parts = value.Split('#', StringSplitOptions.None);
        if (parts.Length >= 3
            && int.TryParse(parts[0], out _)
            && int.TryParse(parts[1], out _)
            && int.TryParse(parts[2], out _))
        {
            return true;
        }

        return int.TryParse(value, out _);
    }
}
