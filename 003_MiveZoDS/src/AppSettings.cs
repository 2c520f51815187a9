/*
 * An immutable record of shop identity, tax numbers, billing formats, document prefixes and
 * feature switches, with defaults set on every property. Instances are built with object
 * initializers or `with` expressions. ToPosSettings passes a subset of these values on to
 * point-of-sale code.
 */
namespace MiveZo.DS;

public sealed record AppSettings
{
    public string ShopName { get; init; } = "";
    public string ShopCity { get; init; } = "";
    public string ShopAddress { get; init; } = "";
    public string ShopEmail { get; init; } = "";
    public string ShopPhone { get; init; } = "";
    public string ShopLogoData { get; init; } = "";
    public double OpeningBalance { get; init; }
    /// <summary>
    /// The default currency symbol and the MainCurrencyWord and SubCurrencyWord defaults below set
    /// the Indian rupee as the starting currency.
    /// </summary>
    public string CurrencySymbol { get; init; } = "Rs.";
    public string DateFormat { get; init; } = "dd/MM/yyyy";
    public string PaymentMethods { get; init; } = "";
    public bool BypassLogin { get; init; }
    public string ReceiptFooterText { get; init; } = "Have a nice day";
    public int TopListingNumber { get; init; } = 15;
    public string Gstin { get; init; } = "";
    public string TinNo { get; init; } = "";
    public string CstNo { get; init; } = "";
    public string SsiNo { get; init; } = "";
    public string Country { get; init; } = "India";
    public string State { get; init; } = "";
    public string Website { get; init; } = "";
    public string MainCurrencyWord { get; init; } = "Rupees";
    public string SubCurrencyWord { get; init; } = "Paise";
    public string ShopUpiVpa { get; init; } = "";
    /// <summary>
    /// With the General default, BillPrintLayout.Resolve takes the general-format path unless a
    /// sales category id is given. There, any normalized format other than SIMPLE or SEPERATE gives
    /// category 0 and a TOTAL layout.
    /// </summary>
    public BillTaxMode BillTaxMode { get; init; } = BillTaxMode.General;
    public string GeneralBillFormat { get; init; } = "TOTAL";
    public string VatBillFormat { get; init; } = "RETAILERS";
    public string InvoiceHeading { get; init; } = "";
    public string Declaration { get; init; } = "";
    public string DefaultCounter { get; init; } = "Counter1";
    public string InvoicePrefix { get; init; } = "";
    public string QuotationPrefix { get; init; } = "";
    public string PurchasePrefix { get; init; } = "";
    public string ServiceInvoicePrefix { get; init; } = "";
    public bool IncludeCustomerDetails { get; init; } = true;
    public bool AllowDiscount { get; init; } = true;
    public bool AllowHandlingCharge { get; init; }
    public bool EnablePurchaseTax { get; init; }

    /// <summary>
    /// Only the ten assigned values reach PosSettings. Prefixes, tax numbers, receipt footer, logo
    /// and the customer, discount and charge switches stay here.
    /// </summary>
    public PosSettings ToPosSettings() => new()
    {
        BillTaxMode = BillTaxMode,
        GeneralBillFormat = GeneralBillFormat,
        VatBillFormat = VatBillFormat,
        ShopName = ShopName,
        ShopCity = ShopCity,
        CurrencySymbol = CurrencySymbol,
        DateFormat = DateFormat,
        DefaultCounter = DefaultCounter,
        PaymentMethods = PaymentMethods,
        BypassLogin = BypassLogin
    };
}
