/*
 * Two statistics periods, Monthly and Annual, each have a description and a status hint. Unknown
 * values yield an empty description and the roadmap pointer.
 */
namespace MiveZo.Constants;

/// <summary>Statistics sub-menu.</summary>
public static class StatisticsSubTypes
{
    public const string Monthly = "Monthly";
    public const string Annual = "Annual";

    public static IReadOnlyList<string> All { get; } =
    [
        Monthly,
        Annual
    ];

    public static string GetDescription(string subType) => subType switch
    {
        Monthly => "Monthly POS statistics (purchases, discounts, cancellations).",
        Annual => "Annual POS statistics (purchases, discounts, cancellations).",
        _ => string.Empty
    };

    /// <summary>
    /// Both periods share one hint through the or pattern.
    /// </summary>
    public static string GetPhaseHint(string subType) => subType switch
    {
        Monthly or Annual => "Implemented: Phase 8f",
        _ => "See ROADMAP.md"
    };
}
