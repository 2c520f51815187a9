/*
 * Names the inventory and master screens by their display strings. All lists the five names in
 * menu order so a picker can bind to it, while code compares against the individual constants.
 */
namespace MiveZo.Constants;

/// <summary>Inventory / master screen types.</summary>
public static class InventoryTypes
{
    public const string Products = "Products";
    public const string Stock = "Stock";
    public const string StockTypeMaster = "Stock Type Master";
    public const string MiscTransactionType = "Misc Transaction Type";
    public const string ServiceMaster = "Service Master";

    public static IReadOnlyList<string> All { get; } =
    [
        Products,
        Stock,
        StockTypeMaster,
        MiscTransactionType,
        ServiceMaster
    ];
}
