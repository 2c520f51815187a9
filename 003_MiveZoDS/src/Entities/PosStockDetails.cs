/*
 * Mutable purchase-cost row for one stock item; every property is settable, and nothing here
 * derives TotalPrice or the tax figures from the others.
 */
namespace MiveZo.DS.Entities
{
    public sealed class PosStockDetails
    {
        public string ItemId { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string HsnCode { get; set; } = "";
        public double PurchasePrice { get; set; }
        public double PurchaseTaxRate { get; set; }
        public double PurchaseTaxAmount { get; set; }
        public double TotalPrice { get; set; }
    }
}
