/*
 * Defines the stock list and reorder list inventory subtypes, in menu order, with a description
 * and hint for each. Unmatched strings fall through to an empty description and the default hint.
 */
namespace MiveZo.Constants;

public static class InventorySubTypes
{
    public const string StockList = "Stock List";
    public const string ReorderList = "Reorder List";

    public static IReadOnlyList<string> All { get; } = [StockList, ReorderList];

    public static string GetDescription(string subType)
    {
        return subType switch
        {
            StockList => "Full stock list with quantities and valuation.",
            ReorderList => "Items at or below reorder level.",
            _ => ""
        };
    }

    public static string GetPhaseHint(string subType)
    {
        return subType switch
        {
            StockList => "Implemented: Phase 7d",
            ReorderList => "Implemented: Phase 6a",
            _ => "See ROADMAP.md"
        };
    }
}
