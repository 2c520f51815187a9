/*
 * Read-only stock row whose values are fixed at construction. StockValue is recomputed on every
 * read, so with tracking on, 4 units at 25 give 100.
 */
namespace MiveZo.DS.Entities;

public sealed class StockListItem
{
    public string ItemId { get; init; } = "";
    public string ItemName { get; init; } = "";
    public string StockTypeName { get; init; } = "";
    public double Quantity { get; init; }
    public double PurchasePrice { get; init; }
    public double SellingPrice { get; init; }
    public bool TrackQuantity { get; init; }

    /// <summary>Quantity × purchase price; 0 when tracking is turned off.</summary>
    public double StockValue => TrackQuantity ? PurchasePrice * Quantity : 0;
}
