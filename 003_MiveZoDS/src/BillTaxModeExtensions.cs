/*
 * Converts between BillTaxMode and its text forms. Parse reads stored or typed text,
 * ToWindowsValue writes the upper-case stored form, and the two label methods give display text.
 * Parse and ToWindowsValue round-trip for Gst, Vat and General.
 */
namespace MiveZo.DS;

public static class BillTaxModeExtensions
{
    public static BillTaxMode Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return BillTaxMode.General;

        // Matching ignores case and surrounding spaces, so " vat " yields Vat. Unknown text falls
        // back to General instead of throwing.
        return value.Trim().ToUpperInvariant() switch
        {
            "GST" => BillTaxMode.Gst,
            "VAT" => BillTaxMode.Vat,
            "GENERAL" => BillTaxMode.General,
            _ => BillTaxMode.General
        };
    }

    public static string ToWindowsValue(this BillTaxMode mode) => mode switch
    {
        BillTaxMode.Vat => "VAT",
        BillTaxMode.Gst => "GST",
        _ => "GENERAL",
    };

    public static string ToDisplayLabel(this BillTaxMode mode) => mode switch
    {
        BillTaxMode.Gst => "GST",
        BillTaxMode.Vat => "VAT",
        BillTaxMode.General => "General",
        _ => "General",
    };

    public static string ToTaxTypeGridLabel(this BillTaxMode mode) => mode switch
    {
        BillTaxMode.Vat => "VAT",
        BillTaxMode.Gst => "GST",
        _ => "General",
    };
}
