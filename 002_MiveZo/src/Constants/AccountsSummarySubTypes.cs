/*
 * Defines the account summary report subtypes as the display strings used to pick and match them,
 * lists them in menu order, and maps each one to a description and a phase hint. Matching is by
 * exact string, so any other value gets an empty description and the default hint.
 */
namespace MiveZo.Constants;

public static class AccountsSummarySubTypes
{
    public const string Daily = "Daily";
    public const string Monthly = "Monthly";
    public const string Annual = "Annual";
    public const string SpecificPeriod = "Specific Period";

    /// <summary>
    /// Order here is the order shown to the user, from Daily to the custom range.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        [Daily, Monthly, Annual, SpecificPeriod];

    public static string GetDescription(string subType)
    {
        return subType switch
        {
            Daily => "Daily account summary aligned with Windows POS daily accounts.",
            Monthly => "Monthly gross, discount, tax, and handling aggregates.",
            Annual => "Annual gross, discount, tax, and handling aggregates.",
            SpecificPeriod => "Account summary for a custom date range.",
            _ => ""
        };
    }

    /// <summary>
    /// Monthly, Annual and Specific Period share one hint through an or-pattern.
    /// </summary>
    public static string GetPhaseHint(string subType)
    {
        return subType switch
        {
            Daily => "Implemented: Phase 6b",
            Monthly or Annual or SpecificPeriod => "Implemented: Phase 8f",
            _ => "See ROADMAP.md"
        };
    }
}
