namespace MiveZo.DS;

/// <summary>
/// How bill tax is calculated.
/// </summary>
public enum BillTaxMode
{
    /// <summary>
    /// Explicit numbers keep stored tax-mode values stable if members are reordered.
    /// </summary>
    General = 0,
    Vat = 1,
    Gst = 2
}
