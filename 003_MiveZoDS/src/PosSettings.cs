/*
 * Holds POS billing settings as an immutable record, so changes are made by copying with a
 * with-expression, and two instances are equal when all values match. Format fields default to the
 * codes "TOTAL" and "RETAILERS", and the currency to "Rs.".
 */
namespace MiveZo.DS;

/// <summary>POS billing settings.</summary>
public sealed record PosSettings
{
    public BillTaxMode BillTaxMode { get; init; }
    public string GeneralBillFormat { get; init; } = GeneralBillFormatOptions.Total;
    public string VatBillFormat { get; init; } = VatBillFormatOptions.Retailers;
    public string ShopName { get; init; } = "";
    public string ShopCity { get; init; } = "";
    public string CurrencySymbol { get; init; } = CurrencyFormatter.DefaultSymbol;
    public string DateFormat { get; init; } = "";
    public string DefaultCounter { get; init; } = "Counter1";
    public string PaymentMethods { get; init; } = "";
    /// <summary>When set, the login step is skipped.</summary>
    public bool BypassLogin { get; init; }
}
