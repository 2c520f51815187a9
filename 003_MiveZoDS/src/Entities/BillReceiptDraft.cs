/*
 * Carries every value a printed or PDF bill needs as init-only properties: tax mode and format
 * choices, shop and customer header text, money totals and the detail rows. A draft is therefore
 * fully set up in its object initializer and cannot be changed afterwards.
 */
namespace MiveZo.DS.Entities;

/// <summary>
/// Receipt formatting state.
/// </summary>
public sealed class BillReceiptDraft
{
    public PosReceiptType ReceiptType { get; init; }
    public bool ShowDetailedTaxInfo { get; init; }

    /// <summary>
    /// Both format defaults are stored-form codes ("TOTAL", "RETAILERS"), not display labels such
    /// as "Show Total Tax On Bill".
    /// </summary>
    public string GeneralBillFormat { get; init; } = GeneralBillFormatOptions.Total;

    public string VatBillFormat { get; init; } = VatBillFormatOptions.Retailers;

    /// <summary>
    /// IsGstMode and TaxMode are independent properties. Nothing here keeps them consistent, so the
    /// code building the draft must set both.
    /// </summary>
    public bool IsGstMode { get; init; }

    public BillTaxMode TaxMode { get; init; }

    /// <summary>Intra-state supply.</summary>
    public bool IsInsideStateSupply { get; init; }

    /// <summary>
    /// Every text field defaults to empty except the title, which defaults to "TAX INVOICE".
    /// </summary>
    public string DocumentTitle { get; init; } = "TAX INVOICE";
    public string DocumentNo { get; init; } = "";
    public string DocumentDate { get; init; } = "";
    public string ShopName { get; init; } = "";
    public string ShopAddress { get; init; } = "";
    public string ShopPhone { get; init; } = "";
    public string ShopGstin { get; init; } = "";
    public string ShopTin { get; init; } = "";
    public string ShopCst { get; init; } = "";
    public string ShopSsi { get; init; } = "";
    public string ShopCity { get; init; } = "";
    public string InvoiceHeading { get; init; } = "";
    public string Declaration { get; init; } = "";
    public string AmountInWords { get; init; } = "";
    public string SeparateTaxDescription { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
    public string CustomerAddress { get; init; } = "";
    public string CustomerState { get; init; } = "";
    public string CustomerTin { get; init; } = "";
    public string PaymentType { get; init; } = "";
    public string SalesPerson { get; init; } = "";
    public string TaxModeLabel { get; init; } = "";
    public string FooterText { get; init; } = "";

    /// <summary>
    /// Money fields are decimal and start at zero. None is computed from the others, so GrandTotal
    /// or TaxTotal will not follow Lines or the per-tax totals unless they are set to match.
    /// </summary>
    public decimal SubTotal { get; init; }
    public decimal DiscountTotal { get; init; }
    public decimal Cgst { get; init; }
    public decimal Sgst { get; init; }
    public decimal Igst { get; init; }
    public decimal VatTotal { get; init; }
    public decimal TaxTotal { get; init; }
    public decimal CessTotal { get; init; }
    public decimal HandlingCharges { get; init; }
    public decimal GrandTotal { get; init; }
    public decimal AmountPayable { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a draft without rows enumerates nothing instead of throwing
    /// on null.
    /// </summary>
    public IReadOnlyList<BillReceiptLine> Lines { get; init; } = Array.Empty<BillReceiptLine>();
}
