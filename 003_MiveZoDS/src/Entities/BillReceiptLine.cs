/*
 * Holds one printed bill row as fixed values. Every amount, including the CGST, SGST and IGST
 * split, is supplied by the creator and never recomputed here, so Amount need not equal Qty times
 * Price.
 */
namespace MiveZo.DS.Entities;

/// <summary>Bill detail row as it appears on print / PDF.</summary>
public sealed class BillReceiptLine
{
    public string ItemId { get; init; } = "";
    public string ItemName { get; init; } = "";
    public string HsnOrSac { get; init; } = "";
    public decimal Qty { get; init; }
    public string Unit { get; init; } = "";
    public decimal Price { get; init; }
    public decimal Discount { get; init; }
    public decimal TaxPercent { get; init; }
    public decimal TaxableAmount { get; init; }
    public decimal TaxAmount { get; init; }
    public decimal CgstAmount { get; init; }
    public decimal SgstAmount { get; init; }
    public decimal IgstAmount { get; init; }
    public decimal Amount { get; init; }
    public decimal GrossAmount { get; init; }
}
