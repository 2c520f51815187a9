/*
 * Mutable stock record in which every field is settable and nothing is derived, so PurchasePrice,
 * ProfitPercentage and SellingPrice are stored independently. Tax, TaxPercentage and the integer
 * TaxType are also unrelated here. Unit defaults to "Nil", and StockDate and ImageData are plain
 * strings.
 */
using MiveZo.DS.Entities;

namespace MiveZo.DS.Entities;
public sealed class StockItem
{
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string StockTypeId { get; set; } = "";
    public string StockTypeName { get; set; } = "";
    public string Company { get; set; } = "";
    public double PurchasePrice { get; set; }
    public double ProfitPercentage { get; set; }
    public double SellingPrice { get; set; }
    public string Unit { get; set; } = "Nil";
    public bool TrackQuantity { get; set; }
    public string StockDate { get; set; } = "";
    public double Quantity { get; set; }
    public double ReorderLevel { get; set; }
    public double Tax { get; set; }
    public double TaxPercentage { get; set; }
    public int TaxType { get; set; }
    public double Mrp { get; set; }
    public string Description { get; set; } = "";
    public string ImageData { get; set; } = "";
    public string Location { get; set; } = "";
}
