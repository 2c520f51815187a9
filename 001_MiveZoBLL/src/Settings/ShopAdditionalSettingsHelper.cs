using System;
using System.Text.RegularExpressions;

namespace MiveZo.BLL.Settings;

/// <summary>
/// Reads/writes the <c>reserved1</c> XML payload. The payload uses the
/// &lt;CPOSShopAdditionalSettings&gt; root tag.
/// </summary>
public static class ShopAdditionalSettingsHelper
{
    /// <summary>
    /// Holds the four fields of the payload. Read never yields null members, but the two Serialize
    /// helpers may place a null from their callers here.
    /// </summary>
    public sealed record AdditionalSettings(
        string Gstin,
        string BankAccountNo,
        string BankIfsc,
        string ShopUpiVpa);

    /// <summary>
    /// Lazy, case-insensitive and Singleline, so each pattern takes the first matching pair even
    /// when its value spans lines.
    /// </summary>
    private static readonly Regex GstinRegex =
        new("<ShopGSTIN>(.*?)</ShopGSTIN>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex BankAccountRegex =
        new("<BankAccountNo>(.*?)</BankAccountNo>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex BankIfscRegex =
        new("<BankIFSC>(.*?)</BankIFSC>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex ShopUpiVpaRegex =
        new("<ShopUpiVpa>(.*?)</ShopUpiVpa>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>
    /// A null, blank or tag-missing payload gives empty strings for every field, never nulls.
    /// </summary>
    public static AdditionalSettings Read(string? reserved1)
    {
        var gstin = ReadTag(reserved1, GstinRegex) ?? "";
        var bankAccount = ReadTag(reserved1, BankAccountRegex) ?? "";
        var bankIfsc = ReadTag(reserved1, BankIfscRegex) ?? "";
        var shopUpi = ReadTag(reserved1, ShopUpiVpaRegex) ?? "";
        return new AdditionalSettings(gstin, bankAccount, bankIfsc, shopUpi);
    }

    /// <summary>
    /// Unlike Read, this returns null when the tag is absent, so callers can tell "not set" from
    /// "set to empty".
    /// </summary>
    public static string? ReadGstin(string? reserved1) => ReadTag(reserved1, GstinRegex);

    /// <summary>
    /// Round-trips an existing reserved1 XML payload, only overriding the GSTIN field.
    /// </summary>
    public static string? SerializeGstin(string? gstin, string? existingReserved1)
    {
        // Reading first keeps the other three fields, so saving one field never wipes the rest.
        var existing = Read(existingReserved1);
        return Serialize(existing with { Gstin = gstin });
    }

    /// <summary>
    /// Round-trips an existing reserved1 XML payload, only overriding the Shop UPI VPA
    /// field.
    /// </summary>
    public static string? SerializeUpiVpa(string? shopUpiVpa, string? existingReserved1)
    {
        var existing = Read(existingReserved1);
        return Serialize(existing with { ShopUpiVpa = shopUpiVpa });
    }

    /// <summary>
    /// Builds the XML payload from the given settings.
    /// </summary>
    public static string Serialize(AdditionalSettings settings) =>
        $"<CPOSShopAdditionalSettings>\r\n"
        + $"<ShopGSTIN>{EscapeXml(settings.Gstin)}</ShopGSTIN>\r\n"
        + $"<BankAccountNo>{EscapeXml(settings.BankAccountNo)}</BankAccountNo>\r\n"
        + $"<BankIFSC>{EscapeXml(settings.BankIfsc)}</BankIFSC>\r\n"
        + $"<ShopUpiVpa>{EscapeXml(settings.ShopUpiVpa)}</ShopUpiVpa>\r\n"
        + $"</CPOSShopAdditionalSettings>";

    private static string? ReadTag(string? xml, Regex regex)
    {
        // Whitespace-only input counts as no payload.
        if (string.IsNullOrWhiteSpace(xml)) return null;
        var match = regex.Match(xml);
        // Entities written by EscapeXml, such as &amp;, are turned back so each save escapes only once.
        return match.Success
            ? match.Groups[1].Value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&")
            : null;
    }

    /// <summary>
    /// Only &amp;, &lt; and &gt; are escaped, enough to keep a value from closing its own tag on
    /// re-read.
    /// </summary>
    private static string EscapeXml(string value) =>
        (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
