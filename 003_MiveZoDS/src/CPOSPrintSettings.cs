/*
 * Holds print and document-numbering options as strings, with defaults of one copy and state-code
 * digits shown. Clone gives a separate object that can be edited without changing the source.
 */
namespace MiveZo.DS;

/// <summary>POS print options from the POS Settings window (CPOSPrintSettings).</summary>
public sealed class CPOSPrintSettings
{
    public string BillFormat { get; set; } = "";

    public string GenFormat { get; set; } = "";

    public string VatFormat { get; set; } = "";

    public string PrinterPort { get; set; } = "";

    /// <summary>
    /// NoofCopies and ShowStateCodeDigit are kept as text ("1" and "true"), so readers must parse
    /// them. Nothing here checks their format.
    /// </summary>
    public string NoofCopies { get; set; } = "1";

    public string NoofCopiesHeading { get; set; } = "";

    public string VatField1 { get; set; } = "";

    public string VatField2 { get; set; } = "";

    public string Header2 { get; set; } = "";

    public string Declaration { get; set; } = "";

    public string OperatorStatus { get; set; } = "";

    public string BankOnRecipt { get; set; } = "";

    public string InvoicePrefix { get; set; } = "";

    public string ServiceInvoicePrefix { get; set; } = "";

    public string ItemNoPrefix { get; set; } = "";

    public string QuotationPrefix { get; set; } = "";

    public string PurchasePrefix { get; set; } = "";

    public string ShowStateCodeDigit { get; set; } = "true";

    /// <summary>
    /// Copies every property by assignment. Because strings are immutable, this shallow copy shares
    /// nothing that can change. A property added to the class must also be added here, or clones
    /// will hold its default instead.
    /// </summary>
    public CPOSPrintSettings Clone() => new()
    {
        BillFormat = BillFormat,
        GenFormat = GenFormat,
        VatFormat = VatFormat,
        PrinterPort = PrinterPort,
        NoofCopies = NoofCopies,
        NoofCopiesHeading = NoofCopiesHeading,
        VatField1 = VatField1,
        VatField2 = VatField2,
        Header2 = Header2,
        Declaration = Declaration,
        OperatorStatus = OperatorStatus,
        BankOnRecipt = BankOnRecipt,
        InvoicePrefix = InvoicePrefix,
        ServiceInvoicePrefix = ServiceInvoicePrefix,
        ItemNoPrefix = ItemNoPrefix,
        QuotationPrefix = QuotationPrefix,
        PurchasePrefix = PurchasePrefix,
        ShowStateCodeDigit = ShowStateCodeDigit,
    };
}
