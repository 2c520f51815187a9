namespace MiveZo.DS.Entities;

/// <summary>Customer tax fields for GST/VAT bill receipts.</summary>
public sealed class CustomerPosInfo
{
    /// <summary>
    /// Text fields default to empty, not null, when not supplied.
    /// </summary>
    public string CustomerId { get; init; } = "";
    public string TinNo { get; init; } = "";
    public string CstNo { get; init; } = "";
    public string Gstin { get; init; } = "";
    public string CustomerState { get; init; } = "";
}
