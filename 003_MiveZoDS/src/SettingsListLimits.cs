namespace MiveZo.DS;

/// <summary>Limits for settings that cap how many items appear in searches or lookups.</summary>
public static class SettingsListLimits
{
    public const int DefaultTopListingNumber = 15;
    public const int MaxTopListingNumber = 500;

    /// <summary>
    /// Zero or negative input gives 15, and values above 500 are capped, e.g. 800 gives 500.
    /// </summary>
    public static int NormalizeTopListingNumber(int value) =>
        value is < 1
            ? DefaultTopListingNumber
            : Math.Min(value, MaxTopListingNumber);
}
