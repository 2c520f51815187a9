/*
 * Turns a tax mode, receipt type and bill format strings into a numeric sales category id, then
 * turns that id into a set of print flags. Resolve uses an explicit category id when one is given.
 * Otherwise it goes through the same mode-to-id mapping as ResolveSalesCategoryId, so a stored id
 * and a freshly resolved one print alike. Derived properties such as HideTax and
 * ShowItemTaxColumns read the flags and GeneralFormat. ResolveTitle then chooses the bold heading
 * from those flags.
 */
namespace MiveZo.DS;

/// <summary>
/// Maps sales category ids to print behaviour.
/// </summary>
public sealed class BillPrintLayout
{
    public bool IsGst { get; init; }
    public bool IsVat { get; init; }
    public bool IsGeneral { get; init; }

    /// <summary>VAT detailed formats, category ids 3–5.</summary>
    public bool IsVatDetailed { get; init; }

    /// <summary>VAT Manufactures, category id 5.</summary>
    public bool IsVatManufactures { get; init; }

    public string GeneralFormat { get; init; } = "TOTAL";
    public string VatFormat { get; init; } = "RETAILERS";

    /// <summary>
    /// This is the id ResolveSalesCategoryId returns in GST mode. It lies in the 7–12 range that
    /// FromCategoryId maps back to the GST layout.
    /// </summary>
    public const int GstBasicRetailers = 10;

    /// <summary>
    /// These comparisons need the exact strings that FromCategoryId assigns, including the
    /// "SEPERATE" spelling. A different spelling would turn both flags off.
    /// </summary>
    public bool HideTax => IsGeneral && GeneralFormat == "SIMPLE";
    public bool ShowSeparateTax => IsGeneral && GeneralFormat == "SEPERATE";
    public bool ShowCustomer => true;
    /// <summary>
    /// This is false only for the general SIMPLE layout. GST and VAT layouts always show customer
    /// details.
    /// </summary>
    public bool ShowCustomerDetails => !HideTax;
    public bool ShowItemTaxColumns => ShowSeparateTax;

    public static BillPrintLayout Resolve(
        BillTaxMode taxMode,
        PosReceiptType receiptType,
        string? generalBillFormat = null,
        string? vatBillFormat = null,
        int? salesCategoryId = null)
    {
        // A given id overrides taxMode and receiptType completely, for example a category saved
        // with an earlier bill.
        if (salesCategoryId is { } sid)
            return FromCategoryId(sid, generalBillFormat, vatBillFormat);

        // The GST layout takes no format strings, so both bill formats are ignored in this mode.
        if (taxMode == BillTaxMode.Gst)
            return Gst();

        if (taxMode == BillTaxMode.Vat)
            return FromCategoryId(ResolveVatCategoryId(vatBillFormat, receiptType), generalBillFormat, vatBillFormat);

        return FromCategoryId(ResolveGeneralCategoryId(generalBillFormat), generalBillFormat, vatBillFormat);
    }

    public static int ResolveSalesCategoryId(
        BillTaxMode taxMode,
        string? generalBillFormat,
        string? vatBillFormat,
        PosReceiptType receiptType)
    {
        if (taxMode == BillTaxMode.Gst)
            return GstBasicRetailers;
        if (taxMode == BillTaxMode.Vat)
            return ResolveVatCategoryId(vatBillFormat, receiptType);
        return ResolveGeneralCategoryId(generalBillFormat);
    }

    private static int ResolveVatCategoryId(string? vatBillFormat, PosReceiptType receiptType)
    {
        // Any non-Detailed receipt maps to 13, the plain VAT layout, whatever vatBillFormat holds.
        if (receiptType != PosReceiptType.Detailed)
            return 13;

        var f = VatBillFormatOptions.Normalize(vatBillFormat);
        // Example: a Detailed receipt with a format that normalizes to "DEALERS" gives 4.
        // FromCategoryId then builds a detailed VAT layout with VatFormat "DEALERS".
        return f switch
        {
            "MANUFACTURES" => 5,
            "DEALERS" => 4,
            _ => 3
        };
    }

    private static int ResolveGeneralCategoryId(string? generalBillFormat)
    {
        var f = GeneralBillFormatOptions.Normalize(generalBillFormat);
        return f switch
        {
            "SIMPLE" => 1,
            "SEPERATE" => 2,
            _ => 0
        };
    }

    private static BillPrintLayout Gst() => new() { IsGst = true };

    /// <summary>
    /// Ids fall into these bands: 7–12 are GST, 3–5 detailed VAT, 13–14 plain VAT, and 1 and 2 are
    /// general SIMPLE and SEPERATE. Any other id, such as 0, 6, 15 or a negative, becomes general
    /// TOTAL.
    /// </summary>
    private static BillPrintLayout FromCategoryId(int id, string? generalBillFormat, string? vatBillFormat)
    {
        if (id is >= 7 and <= 12)
            return Gst();

        var vatFmt = VatBillFormatOptions.Normalize(vatBillFormat);

        if (id is >= 3 and <= 5)
        {
            // For detailed VAT the format comes from the id, not from vatBillFormat. A stored id
            // therefore reproduces its own format.
            return new BillPrintLayout
            {
                IsVat = true,
                IsVatDetailed = true,
                IsVatManufactures = id == 5,
                VatFormat = id == 5
                    ? "MANUFACTURES"
                    : id == 4
                        ? "DEALERS"
                        : "RETAILERS"
            };
        }

        if (id is >= 13 and <= 14)
        {
            return new BillPrintLayout
            {
                IsVat = true,
                IsVatDetailed = false,
                VatFormat = vatFmt
            };
        }

        if (id == 1)
            return new BillPrintLayout { IsGeneral = true, GeneralFormat = "SIMPLE" };
        if (id == 2)
            return new BillPrintLayout { IsGeneral = true, GeneralFormat = "SEPERATE" };

        return new BillPrintLayout { IsGeneral = true, GeneralFormat = "TOTAL" };
    }

    /// <summary>Bold bill title from category (or saved snapshot).</summary>
    public string ResolveTitle(string? snapshotTitle, string? invoiceHeading)
    {
        // Only GST uses the snapshot title. VAT and general bills use invoiceHeading, and SIMPLE
        // general bills always print "BILL".
        if (IsGst)
            return string.IsNullOrWhiteSpace(snapshotTitle) ? "TAX INVOICE" : snapshotTitle.Trim();
        if (IsVat)
            return string.IsNullOrWhiteSpace(invoiceHeading) ? "Invoice" : invoiceHeading.Trim();
        if (HideTax)
            return "BILL";
        return string.IsNullOrWhiteSpace(invoiceHeading) ? "INVOICE" : invoiceHeading.Trim();
    }
}
