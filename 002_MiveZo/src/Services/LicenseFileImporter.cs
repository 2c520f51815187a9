/*
 * Turns the contents of a license file into an applied license. Apply decodes the text with
 * DecodeLicenseFile, parses it as XML and branches on the licensetype element. OneTime hands the
 * file's hardware ID and key to the license service's ValidateOneTime. Every other value goes
 * through the subscription path, which checks the file's HardwareId against this device, writes
 * subscription fields into the service's Current settings and saves them through the store.
 * Decode, parse and validation failures all come back as an unsuccessful result with a message
 * rather than as an exception.
 */
using MiveZo.DS;
using MiveZo.DS.Entities;
using System.Xml.Linq;

namespace MiveZo.Services;

public static partial class LicenseFileImporter
{
    public static LicenseOperationResult Apply(string fileContents, ILicenseService license, ILicenseSettingsStore store)
    {
        if (string.IsNullOrWhiteSpace(fileContents))
            return Fail("Please Enter License File");

        string xmlText;
        try
        {
            // A decoding exception is turned into a failure whose message carries the exception
            // text.
            xmlText = DecodeLicenseFile(fileContents);
        }
        catch (Exception ex)
        {
            return Fail("Error opening license file: " + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(xmlText))
            return Fail("Unable to decode license file.");

        try
        {
            var doc = XDocument.Parse(xmlText);
            var root = doc.Root;
            if (root is null)
                return Fail("Unable to load XML document into the parser");

            var licenseType = ReadElement(root, "licensetype");
            // Any licensetype other than OneTime, including a missing one, is treated as a
            // subscription.
            if (string.Equals(licenseType, "OneTime", StringComparison.OrdinalIgnoreCase))
                return ApplyOneTime(root, license);

            return ApplySubscription(root, license, store);
        }
        catch (Exception ex)
        {
            return Fail("Unable to process license file: " + ex.Message);
        }
    }

    private static LicenseOperationResult ApplyOneTime(XElement root, ILicenseService license)
    {
        var hardwareId = ReadElement(root, "HardwareId");
        var key = ReadElement(root, "RegistrationKey");
        // licenseDays is read and ignored on this path; one-time licenses have no expiry.
        _ = ReadElement(root, "licenseDays");

        // This path does not compare the hardware ID with this device; acceptance depends only on
        // ValidateOneTime accepting the name and key pair.
        if (string.IsNullOrWhiteSpace(hardwareId) || string.IsNullOrWhiteSpace(key))
            return Fail("Failed to get the Registration Name or Registration Key");

        // Registration Name is the hardware/registration ID; Registration Key validates locally.
        return license.ValidateOneTime(hardwareId, key);
    }

    private static LicenseOperationResult ApplySubscription(XElement root, ILicenseService license, ILicenseSettingsStore store)
    {
        var hardwareId = ReadElement(root, "HardwareId");
        var userId = ReadElement(root, "userId");
        var expiryRaw = ReadElement(root, "licenseDays");

        if (string.IsNullOrWhiteSpace(hardwareId))
            return Fail("Failed to get the Registration Name | Hardware ID");
        if (string.IsNullOrWhiteSpace(userId))
            return Fail("Failed to get the User ID");
        if (string.IsNullOrWhiteSpace(expiryRaw))
            return Fail("Failed to get the License Expiration Date");

        var deviceId = HardwareIdHelper.GetRegistrationName();
        // The file's value is trimmed and compared without regard to case against this device's
        // registration name, meaning either the MAC hex or the hashed fallback.
        if (!string.Equals(hardwareId.Trim(), deviceId, StringComparison.OrdinalIgnoreCase))
            return Fail("Hardware ID Did not Match.Please enter the Correct License File ");

        if (!TryParseLicenseExpiry(expiryRaw, out var expiry))
            return Fail("Failed to get the License Expiration Date");

        // The reload before editing makes the changes land on freshly stored settings, and the
        // reload after saving makes Current match what was saved.
        license.Reload();
        var settings = license.Current;
        settings.LicenseMode = "Subscription";
        settings.RegistrationType = "Subscription";
        // An existing registration name is kept; the device ID fills it only when it is blank.
        settings.RegistrationName = string.IsNullOrWhiteSpace(settings.RegistrationName) ? deviceId : settings.RegistrationName;
        settings.SmpUser = settings.RegistrationName;
        settings.RegistrationKey = "";
        settings.CloudUserId = userId.Trim();
        settings.CloudAppId = "SmpCloudLite";
        // The expiry is stored as year#MM#dd with month and day zero-padded, the form that
        // LicenseService.GetDaysRemaining parses.
        settings.CloudExpiryDate = $"{expiry.Year}#{expiry.Month:D2}#{expiry.Day:D2}";
        settings.EnableCloud = true;
        store.Save(settings);
        license.Reload();

        // An expiry already in the past still reports success, with 0 days. An expiry 10 days from
        // today gives 10.
        var days = Math.Max(0, (expiry.Date - DateTime.Today).Days);
        return new LicenseOperationResult
        {
            Success = true,
            Message = "New License Applied...",
            DaysRemaining = days,
            RegisteredEmail = userId.Trim()
        };
    }

    /// <summary>
    /// Formats are tried in order: exact month-first dates with - or / separators, then
    /// year#month#day, then a general invariant-culture parse, and last a non-negative integer read
    /// as days from today (30 becomes today plus 30).
    /// </summary>
    private static bool TryParseLicenseExpiry(string raw, out DateTime expiry)
    {
        expiry = default;
        var trimmed = raw.Trim();

        if (DateTime.TryParseExact(
                trimmed,
                new[] { "MM-dd-yyyy", "M-d-yyyy", "MM/dd/yyyy", "M/d/yyyy" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out expiry))
        {
            return true;
        }

        var parts = trimmed.Split('#');
        if (parts.Length >= 3
            && int.TryParse(parts[0], out var year)
            && int.TryParse(parts[1], out var month)
            && int.TryParse(parts[2], out var day))
        {
            try
            {
                // Numbers that form no real date, such as month 13, throw here and fail at once
                // without trying the later formats.
                expiry = new DateTime(year, month, day);
                return true;
            }
            catch
            {
                return false;
            }
        }

        if (DateTime.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out expiry))
            return true;

        if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var daysRemaining) && daysRemaining >= 0)
        {
            expiry = DateTime.Today.AddDays(daysRemaining);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Matches the first descendant at any depth by local name, ignoring case and namespace. The
    /// root itself is not checked, and a missing element yields "".
    /// </summary>
    private static string ReadElement(XElement root, string name) =>
        root.Descendants()
            .FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value?.Trim()
        ?? "";

    private static LicenseOperationResult Fail(string message) =>
        new() { Success = false, Message = message };
}
